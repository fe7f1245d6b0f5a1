/*
 * Builds one notification email through Exchange Web Services and sends it while impersonating the
 * sender, finding the endpoint URL either in a registry value or from a PowerShell script that
 * runs asynchronously. Callers set up the PowerShell pipeline with InitEWS, then fill the
 * per-instance message with the Put, Add and Set methods, then call Send. Send tries candidate
 * URLs from GetEWSPosition one by one and marks each URL that fails as invalid in a five-slot
 * cache. The pipeline, its invoke state, the URL cache and the last good URL are static and
 * guarded by one lock, so all instances share them. A certificate callback installed for the whole
 * process decides which server certificates are accepted and writes event-log entries at most once
 * per calendar day.
 */
using Microsoft.Exchange.WebServices.Data;

using System;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Net;
using System.Net.Security;
using System.Management.Automation; // reference System.Manage
using System.Management.Automation.Runspaces;
using System.IO;  // for DLL include
using System.Collections.ObjectModel; // include DLL FrameWork for Collection
using System.Runtime.InteropServices;
using AlmeZo.SMEX.Utilities;
using Microsoft.Win32;

using resE12Hook;

namespace AlmeZo.SMEX.Utilities
{
    /// <summary>
    /// A fixed GUID gives this class a stable identity when it is exposed through COM interop.
    /// </summary>
    [Guid("1B8F3344-F7FE-4c14-BEC0-3DF9E99E09B0")]
	public class NotificationEWS : INotification
    {
        /// <summary>
        /// EWS client bound to the Exchange 2010 request schema; Send sets its Url and
        /// ImpersonatedUserId again on every attempt.
        /// </summary>
        protected Microsoft.Exchange.WebServices.Data.ExchangeService m_service;
        /// <summary>
        /// The single message that the Put, Add and Set methods build up and Send sends; it is
        /// created against m_service, so sending uses that service's URL and impersonation.
        /// </summary>
        protected Microsoft.Exchange.WebServices.Data.EmailMessage m_message;
		/// <summary>
		/// Key under HKEY_LOCAL_MACHINE that holds the install home directory and an optional fixed
		/// EWS URL.
		/// </summary>
		const string smexRegCV = @"SOFTWARE\AlmeZo\ScanMail for Exchange\CurrentVersion";
		const string smexRegHomeDir = "HomeDir";
        /// <summary>
        /// Registry value name for a fixed EWS URL; when it is non-empty, GetEWSPosition returns it
        /// without touching PowerShell.
        /// </summary>
        const string smexRegEWSInternalUrl = "EWSInternalUrl";
        /// <summary>
        /// Name of the side copy of the rewritten HTML; it is placed in the home directory when
        /// that is found, and otherwise resolved against the current directory.
        /// </summary>
        private const string mhtmlFileName = "MHtmlBody_CS_modified.txt";
        /// <summary>
        /// Running counter for inline-image content IDs; it starts at zero and is never reset, so
        /// numbering continues across CreateMHTMLBody calls on the same instance.
        /// </summary>
        private int m_iImageNum;
        /// <summary>
        /// Shared guard so that only the first of PutBody or CreateMHTMLBody sets the body; any
        /// later attempt returns false.
        /// </summary>
        private bool m_bAlreadySetBody;

		public NotificationEWS()
		{
            // This assignment replaces the callback for every HTTPS request in the process,
            // including TestConnection, not just this instance's EWS calls.
            ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(CertificateValidationCallBack);
            m_service = new Microsoft.Exchange.WebServices.Data.ExchangeService(Microsoft.Exchange.WebServices.Data.ExchangeVersion.Exchange2010);
            // The message must be built after m_service, because it keeps a reference to that
            // service for Send.
            m_message = new Microsoft.Exchange.WebServices.Data.EmailMessage(m_service);
            m_bAlreadySetBody = false;
		}

        /// <summary>
        /// Chooses which script InitEWS loads; it only matters on the call that first creates the
        /// shared pipeline.
        /// </summary>
        private bool m_bSupportTLS12 = false;

        /// <summary>
        /// Creates the static PowerShell pipeline once per process under the shared lock; the
        /// script only runs later, when GetEWSPosition calls BeginInvoke. Once the pipeline exists,
        /// any further call from any instance just logs and returns false, so false does not always
        /// mean the pipeline is missing.
        /// </summary>
        public bool InitEWS(bool isSupportTLS12=false)
        {
            bool bResult = false;
            m_bSupportTLS12 = isSupportTLS12;
            lock (m_LockObject)
            {
                if (null == m_psEWS)
                {
                    try
                    {
                        // If the key or the HomeDir value is missing, the null result makes the
                        // next line throw; the catch below logs it and returns false, and m_psEWS
                        // stays null, so a later call can try again.
                        RegistryKey cvKey = Registry.LocalMachine.OpenSubKey(smexRegCV);
                        //SMEX_Path is stored under Registry
                        string homeDir = cvKey.GetValue(smexRegHomeDir).ToString();
                        cvKey.Close();
                        // The home directory is joined without a separator, so it has to end with
                        // a backslash; for example, "D:\Home\" gives
                        // "D:\Home\PSScript\GetEWSInternalURL.ps1".
                        string strPowershellPath = homeDir;
                        if (m_bSupportTLS12)
                            strPowershellPath += "PSScript\\GetEWSInternalURL4TLS12.ps1";
                        else
                            strPowershellPath += "PSScript\\GetEWSInternalURL.ps1";

                        string ewsCommand = strPowershellPath;
                        utilDebug.LogMsg("EWS Command:" + ewsCommand, "NotificationEWS.cs");
                        
                        // The script path is queued as a command but not run; m_psEWS is assigned
                        // here, so even if the snap-in load below fails, later InitEWS calls will
                        // not rebuild the pipeline.
                        m_psEWS = PowerShell.Create().AddCommand(ewsCommand);
                        PSSnapInException snapInException = null;
                        // Loads the Exchange management snap-in into the pipeline's runspace so
                        // the script can call Exchange cmdlets; a load problem comes back through
                        // the out parameter, not as an exception.
                        m_psEWS.Runspace.RunspaceConfiguration.AddPSSnapIn("Microsoft.Exchange.Management.Powershell.E2010", out snapInException);
                        bResult = true;
                        if (null != snapInException)
                        {
                            utilDebug.LogOpFail("Can not add ps snapin: Microsoft.Exchange.Management.Powershell.E2010", "NotificationEWS.cs");
                            bResult = false;
                        }
                    }
                    catch (Exception e)
                    {
                        utilDebug.LogException(e, "NotificationEWS.cs");
                        // Clears the running flag so GetEWSPosition will try BeginInvoke again
                        // rather than waiting on a run that never started.
                        m_bInvoked = false;
                        bResult = false;
                    }
                }
                else
                {
                    utilDebug.LogMsg("PowerShell EWS object has been created", "NotificationEWS.cs");
                }
            }
            return bResult;
        }
       	
    	// Put sender to outgoing mail
        public bool PutFrom( String strFrom)
        {
            bool bResult = false;

            try
            {
                if (strFrom == null)
                {
                    bResult = false;
                }
                else
                {
                    String[] arr = strFrom.Split(new char[] { ';', ',' });
                    for (int i = 0; i < arr.Length; i++)
                    {
                        String strFromItem = arr[i].Trim();
                        string strAddress;

                        //strFrom like this: SMEX Scan Server <mailbox address>

                        int iLeftBracketPos = strFromItem.IndexOf('<');
                        // Both positions are the first occurrence; if '>' comes before '<', the
                        // Substring length turns negative and the exception is caught, so the
                        // method returns false.
                        int iRightBracketPos = strFromItem.IndexOf('>');
                        if (iLeftBracketPos == -1 || iRightBracketPos == -1)
                        {
                            //Can't find < or >, using all strFromItem;
                            strAddress = strFromItem.Trim();
                            utilDebug.LogOpFail("Parsed sender fail, Origin name = " + strFromItem + "; Left pos = " + iLeftBracketPos + "; Right pos = " + iRightBracketPos, "Notification.cs");
                        }
                        else
                        {
                            //the display name
                            string strDisplayName = strFromItem.Substring(0, iLeftBracketPos).Trim();
                            //the mailbox name
                            string strMailboxName = strFromItem.Substring(iLeftBracketPos + 1, iRightBracketPos - iLeftBracketPos - 1).Trim();
                            utilDebug.LogMsg("strDisplayName = " + strDisplayName + "; strMailboxName = " + strMailboxName, "Notification.cs");
                            strAddress = strMailboxName.Trim();
                        }

                        // This exact address is replaced with the bare name "administrator", which
                        // has no '@', so Send impersonates it by principal name instead of by SMTP
                        // address.
                        if (strAddress == "administrator@do.not.reply")
                        {
                            strAddress = "administrator";
                        }

                        // From is assigned from a string through EmailAddress's implicit
                        // conversion; later entries are never looked at once one address is
                        // accepted.
                        if (strAddress != null && strAddress.Length > 0)
                        {
                            //Put information about sender
                            m_message.From = strAddress;

                            //Only put first email address into source email
                            bResult = true;
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                utilDebug.LogOpFail("Exception in Notification::PutFrom(), Exception: " + e.Message, "Notification.cs");
                bResult = false;
            }

            return bResult;
        }

        // Put internal mail address list(to, ccm bcc) to outoging mail
        public bool PutTo(String strTo)
        {
            // Replaces the To list with the entries split on ';' or ','; empty pieces such as
            // those from "a@x;;b@x" are skipped. Null or empty input returns false before Clear
            // runs, so the existing recipients stay as they were. AddTo is the appending form.
            bool bResult = false;

            try
            {
                if (strTo != null && strTo.Length > 0)
                {
                    String[] arr = strTo.Split(new char[] { ';', ',' });
                    // Clearing first is what separates PutTo from AddTo; calling PutTo twice keeps
                    // only the second list.
                    m_message.ToRecipients.Clear();
                    for (int i = 0; i < arr.Length; i++)
                    {
                        String strToItem = arr[i].Trim();

                        if (strToItem.Length > 0)
                        {
                            m_message.ToRecipients.Add(strToItem);
                        }
                    }

                    bResult = true;
                }
                else
                {
                    bResult = false;
                }

            }
            catch (Exception e)
            {
                utilDebug.LogOpFail("Exception in Notification::PutTo(), Exception: " + e.Message, "Notification.cs");
                bResult = false;
            }

            return bResult;
        }
        public bool PutCc(String strCc)
        {
            // Same pattern as PutTo, but it replaces the Cc list; null or empty input leaves the
            // current list alone and returns false.
            bool bResult = false;

            try
            {
                if (strCc != null && strCc.Length > 0)
                {
                    String[] arr = strCc.Split(new char[] { ';', ',' });
                    m_message.CcRecipients.Clear();
                    for (int i = 0; i < arr.Length; i++)
                    {
                        String strCcItem = arr[i].Trim();

                        if (strCcItem.Length > 0)
                        {
                            m_message.CcRecipients.Add(strCcItem);
                        }
                    }

                    bResult = true;
                }
                else
                {
                    bResult = false;
                }

            }
            catch (Exception e)
            {
                utilDebug.LogOpFail("Exception in Notification::PutCc(), Exception: " + e.Message, "Notification.cs");
                bResult = false;
            }

            return bResult;
        }
        public bool PutBcc(String strBcc)
        {
            // Same pattern as PutTo, but it replaces the Bcc list; null or empty input leaves the
            // current list alone and returns false.
            bool bResult = false;

            try
            {
                if (strBcc != null && strBcc.Length > 0)
                {
                    String[] arr = strBcc.Split(new char[] { ';', ',' });
                    m_message.BccRecipients.Clear();
                    for (int i = 0; i < arr.Length; i++)
                    {
                        String strBccItem = arr[i].Trim();

                        if (strBccItem.Length > 0)
                        {
                            m_message.BccRecipients.Add(strBccItem);
                        }
                    }

                    bResult = true;
                }
                else
                {
                    bResult = false;
                }

            }
            catch (Exception e)
            {
                utilDebug.LogOpFail("Exception in Notification::PutBcc(), Exception: " + e.Message, "Notification.cs");
                bResult = false;
            }

            return bResult;
        }
        public bool PutSubject(String strSubject)
        {
            // Only null is rejected; an empty string is accepted and sets an empty subject.
            bool bResult = false;

            try
            {
                if (strSubject == null)
                {
                    bResult = false;
                }
                else
                {
                    m_message.Subject = strSubject;
                    bResult = true;
                }
            }
            catch (Exception e)
            {
                utilDebug.LogOpFail("Exception in Notification::PutSubject(), Exception: " + e.Message, "Notification.cs");
                bResult = false;
            }

            return bResult;
        }
        public bool PutBody(String strBody)
        {
            // Sets a plain-text body once per instance; the check shares its flag with
            // CreateMHTMLBody, so whichever body method runs first wins.
            bool bResult = false;

            try
            {
                if (m_bAlreadySetBody)
                {
                    utilDebug.LogOpFail("NotificationEWS::PutBody() Message already has body.", "NotificationEWS.cs");
                    bResult = false;
                }
                else if (strBody == null)
                {
                    bResult = false;
                }
                else
                {
                    // U+FFFE and U+FFFF are Unicode noncharacters and cannot appear in XML 1.0
                    // text, so they are removed before the body goes into the EWS SOAP request.
                    char[] toBeRemoved = { Convert.ToChar(0xFFFE), Convert.ToChar(0xFFFF) };
                    foreach (char a in toBeRemoved)
                    {
                        String s = a.ToString();
                        strBody = strBody.Replace(s, "");
                    }


                    // A BodyType.Text body means that any markup in the string is sent as literal
                    // text.
                    m_message.Body = new MessageBody(BodyType.Text, strBody);
                    m_bAlreadySetBody = true;
                    bResult = true;
                }

            }
            catch (Exception e)
            {
                utilDebug.LogOpFail("Exception in Notification::PutBody(), Exception: " + e.Message, "Notification.cs");
                bResult = false;
            }

            return bResult;
        }
        public bool AddAttachment(String strAttachmentFullPathName, String strDisplayName, String strContentType)
        {
            // Attaches a file in one of two ways: content type "message/rfc822" reads the file as
            // raw MIME into an item attachment, so it arrives as an embedded email; any other type
            // is added as an ordinary file attachment. A null path or display name returns false;
            // a null content type throws on CompareTo and is caught, which also returns false.
            bool bResult = false;
            const String strContentTypeMsg = "message/rfc822";
            try
            {
                if (strAttachmentFullPathName == null || strDisplayName == null)
                {
                    bResult = false;
                }
                else if (strContentType.CompareTo(strContentTypeMsg) == 0)
                {
                    // is a email fail

                    FileStream fs = new FileStream(strAttachmentFullPathName, FileMode.Open, FileAccess.Read, FileShare.Read);
                    // The whole file is read into one buffer whose size comes from the stream
                    // length cast to int.
                    int iNumBytes = (int)fs.Length;
                    byte[] mimeContent = new byte[iNumBytes];
                    fs.Read(mimeContent, 0, iNumBytes);
                    fs.Close();

                    utilDebug.LogMsg("updatedMimeContent=" + mimeContent.ToString(), "NotificationEWS.cs");
                   
                    // The item attachment holds a new EmailMessage whose content comes from the
                    // MIME bytes, not from separate properties.
                    ItemAttachment<EmailMessage> attach = m_message.Attachments.AddItemAttachment<EmailMessage>();
                    // "US-ASCII" is the character set the MIME bytes are labelled with.
                    MimeContent content = new MimeContent("US-ASCII", mimeContent);
                    attach.Name = strDisplayName;
                    attach.Item.MimeContent= content;
                    bResult = true;
                }
                else
                {
                    // The display name becomes the attachment's name; the file is read from the
                    // given path when the message is sent.
                    m_message.Attachments.AddFileAttachment(strDisplayName, strAttachmentFullPathName);
                    bResult = true;
                }
            }
            catch (Exception e)
            {
                utilDebug.LogOpFail("Exception in Notification::AddAttachment(), Exception: " + e.Message, "Notification.cs");
                bResult = false;
            }
            return bResult;
        }
        public bool CreateMHTMLBody(String strHtmlFileName)
        {
            // Turns a local HTML report into an HTML body with inline images. Each src="..." value
            // is replaced with cid:imageN.ext, and the file it names is attached with a matching
            // ContentId, so mail clients show the image inline. The rewritten HTML is also written
            // to a side file, and then it is set as the body. It fails if a body is already set.
            bool bResult = false;

            try
            {
                if (m_bAlreadySetBody)
                {
                    utilDebug.LogOpFail("NotificationEWS::CreateMHTMLBody() Message already has body.", "NotificationEWS.cs");
                    bResult = false;
                }
                else
                {
                    //1 Read HTML file to string
                    StreamReader sr = new StreamReader(strHtmlFileName, Encoding.Default);
                    String strHtml = sr.ReadToEnd();
                    sr.Close();

                    String strModifiedHtml = "";
                    int iBegin = 0, iEnd = 0;
                    // Each pass uses up the text through one src attribute. For `<img
                    // src="a.png">` iBegin is 5, then 10 after skipping the prefix, and iEnd is
                    // 15. The path is "a.png", the output gains `<img src=` plus
                    // `"cid:image0.png"`, and strHtml becomes ">". Every src=" is rewritten,
                    // whatever element it belongs to.
                    while (strHtml != null && strHtml.Length > 0) // reparse if <IMG shat, finding src=" tag
                    {
                        //2 Replace local image file name with special tags
                        iBegin = strHtml.IndexOf("src=\"");
                        if (iBegin != -1)
                        {
                            // Five is the length of `src="`, so iBegin now points at the first
                            // character of the path.
                            iBegin += 5;
                            iEnd = strHtml.IndexOf("\"", iBegin);
                            if (iEnd != -1)
                            {
                                String strImagePath = strHtml.Substring(iBegin, iEnd - iBegin);
                                utilDebug.LogMsg("Image pathname=" + strImagePath, "NotificationEWS.cs");

                                // Copies up to but not including the opening quote, because the
                                // new value below brings its own quotes.
                                strModifiedHtml += strHtml.Substring(0, iBegin - 1);

                                String strImageNewTag = "";
                                GetNewTag(strImagePath, ref strImageNewTag);

                                strModifiedHtml += "\"cid:" + strImageNewTag + "\"";
                                //3 Add images as attachments and modify HTML file

                                int iLastSlash = strHtmlFileName.LastIndexOf('\\');
                                String strReportDirectory = strHtmlFileName.Substring(0, iLastSlash + 1);
                                utilDebug.LogMsg("strReportDirectory=" + strReportDirectory, "NotificationEWS.cs");
                                // The src value is joined straight onto the report directory, so
                                // it is expected to be a relative file name such as
                                // "img\chart.png".
                                FileAttachment attach = m_message.Attachments.AddFileAttachment(strReportDirectory + strImagePath);
                                // ContentId has to equal the cid: name written into the HTML for
                                // the client to link the attachment to the image.
                                attach.ContentId = strImageNewTag;
                                attach.ContentLocation = strImageNewTag;

                                // Carries on after the closing quote, so text that has already
                                // been scanned is never matched again.
                                strHtml = strHtml.Substring(iEnd + 1);
                                iBegin = iEnd = 0;
                            }
                            else
                            {
                                // An opening src=" without a closing quote ends the scan; the rest
                                // of the text is added unchanged after the loop.
                                break;
                            }
                        }
                        else
                        {
                            break;
                        }

                    }
                    // Whatever is left after the last src attribute, or the whole file if none was
                    // found, is added unchanged.
                    strModifiedHtml += strHtml;

                    RegistryKey cvKey = Registry.LocalMachine.OpenSubKey(smexRegCV);

                    //SMEX_Path is stored under Registry
                    String tmpFile = mhtmlFileName;

                    // A missing key or HomeDir value leaves tmpFile as the bare file name, which
                    // is then written relative to the current directory.
                    if (null != cvKey)
                    {
                        if (null != cvKey.GetValue(smexRegHomeDir))
                        {
                            string homeDir = cvKey.GetValue(smexRegHomeDir).ToString();
                            tmpFile = homeDir + tmpFile;
                        }

                        cvKey.Close();
                    }
                    

                    //write the modified html to file
                    FileInfo finfo = new FileInfo(tmpFile);

                    // CreateText overwrites any earlier copy, so only the latest rewritten HTML is
                    // kept on disk.
                    StreamWriter fStream = finfo.CreateText();

                    fStream.Write(strModifiedHtml);

                    fStream.Close();

                    //4 Create MIME content to be sent
                    utilDebug.LogMsg("strModifiedHtml=" + strModifiedHtml, "NotificationEWS.cs");
                    // The body comes from the in-memory string; the file written above is not read
                    // back.
                    m_message.Body = new MessageBody(BodyType.HTML, strModifiedHtml);
                    m_bAlreadySetBody = true;
                    
                    bResult = true;
                }
            }
            catch (Exception e)
            {
                utilDebug.LogOpFail("Exception in Notification::CreateMHTMLBody(), Exception: " + e.Message, "Notification.cs");
                bResult = false;
            }

            return bResult;
        }
        
        // Append external receipient list to outgoing mail
        public bool AddTo(String strTo)
        {
            // Appends entries split on ';' or ',' to the To list without clearing it, skipping
            // empty pieces; null or empty input returns false.
            bool bResult = false;

            try
            {
                if (strTo != null && strTo.Length > 0)
                {
                    String[] arr = strTo.Split(new char[] { ';', ',' });
                    for (int i = 0; i < arr.Length; i++)
                    {
                        String strToItem = arr[i].Trim();

                        if (strToItem.Length > 0)
                        {
                            m_message.ToRecipients.Add(strToItem);
                        }
                    }
                    bResult = true;
                }
                else
                {
                    bResult = false;
                }

            }
            catch (Exception e)
            {
                utilDebug.LogOpFail("Exception in Notification::AddTo(), Exception: " + e.Message, "Notification.cs");
                bResult = false;
            }

            return bResult;
        }
        public bool AddCc(String strCc)
        {
            // Appends to the Cc list without clearing it, skipping empty pieces; null or empty
            // input returns false.
            bool bResult = false;

            try
            {
                if (strCc != null && strCc.Length > 0)
                {
                    String[] arr = strCc.Split(new char[] { ';', ',' });
                    for (int i = 0; i < arr.Length; i++)
                    {
                        String strCcItem = arr[i].Trim();

                        if (strCcItem.Length > 0)
                        {
                            m_message.CcRecipients.Add(strCcItem);
                        }
                    }
                    bResult = true;
                }
                else
                {
                    bResult = false;
                }
            }
            catch (Exception e)
            {
                utilDebug.LogOpFail("Exception in Notification::AddCc(), Exception: " + e.Message, "Notification.cs");
                bResult = false;
            }

            return bResult;
        }
        public bool AddBcc(String strBcc)
        {
            // Appends to the Bcc list without clearing it, skipping empty pieces; null or empty
            // input returns false.
            bool bResult = false;

            try
            {
                if (strBcc != null && strBcc.Length > 0)
                {
                    String[] arr = strBcc.Split(new char[] { ';', ',' });
                    for (int i = 0; i < arr.Length; i++)
                    {
                        String strBccItem = arr[i].Trim();

                        if (strBccItem.Length > 0)
                        {
                            m_message.BccRecipients.Add(strBccItem);
                        }
                    }
                    bResult = true;
                }
                else
                {
                    bResult = false;
                }
            }
            catch (Exception e)
            {
                utilDebug.LogOpFail("Exception in Notification::AddBcc(), Exception: " + e.Message, "Notification.cs");
                bResult = false;
            }

            return bResult;
        }
        /// <summary>
        /// Builds "image" plus the counter plus the text after the last dot. For "img\logo.gif"
        /// with the counter at 2 the tag is "image2.gif", and the counter becomes 3. With no dot
        /// the tag is just "image2". It always returns true, and the counter advances on every
        /// call.
        /// </summary>
        private bool GetNewTag(String strFilename, ref String strNewTag)
        {
            int iDot = strFilename.LastIndexOf('.');
            if (iDot == -1)
            {
                utilDebug.LogOpFail("NotificationEWS::GetNewTag() An image doesn't have extension, possible HTML parse error.", "NotificationEWS.cs");
                strNewTag = "image";
                strNewTag += m_iImageNum;
            }
            else
            {
                String strFilenameExt = strFilename.Substring(iDot + 1);
                strNewTag = "image";
                strNewTag += m_iImageNum;
                strNewTag = strNewTag + "." + strFilenameExt;
            }
            
            ++m_iImageNum;
            return true;
        }
        
        /// <summary>
        /// Sets impersonation from From and then tries EWS URLs until one send succeeds. After each
        /// failure it marks that URL invalid in the shared cache and asks GetEWSPosition for
        /// another. It returns true only after m_message.Send completes; every exception is logged
        /// and turned into false.
        /// </summary>
        public bool Send()
        {
            bool bResult = false;
            bool bFound = false;
            
            try
            {

                utilDebug.LogFuncCallIn("NotificationEWS::Send()", "NotificationEWS.cs");

                // Sets the process-wide certificate callback again before connecting, so this send
                // uses this class's rules even if other code replaced it after the constructor.
                ServicePointManager.ServerCertificateValidationCallback = CertificateValidationCallBack;

                // Send needs From to be set, normally by PutFrom; an empty address aborts through
                // the outer catch, which returns false.
                if (m_message.From.Address == null || m_message.From.Address.Length == 0)
                {
                    throw new Exception("Invalid sender setting, abort NotificationEWS::Send()");
                }
                // A value without '@', such as "administrator", is treated as a principal name;
                // anything else is treated as an SMTP address.
                if (-1 == m_message.From.Address.IndexOf('@'))
                {
                    m_service.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.PrincipalName, m_message.From.Address);
                }
                else
                {
                    m_service.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, m_message.From.Address);
                }

                m_service.TraceListener = new TraceListener();
                m_service.TraceFlags = TraceFlags.EwsRequest | TraceFlags.EwsResponse;
                // Trace flags and a listener are set, but TraceEnabled is false, so no request or
                // response traces are produced.
                m_service.TraceEnabled = false;

                utilDebug.LogMsg("Subject=" + m_message.Subject, "NotificationEWS.cs");
                utilDebug.LogMsg("Body=" + m_message.Body.Text, "NotificationEWS.cs");
                utilDebug.LogMsg("From=" + m_message.From.Address, "NotificationEWS.cs");
                
                for (int i = 0; i < m_message.ToRecipients.Count; i++)
                {
                    string strTo=m_message.ToRecipients[i].Address;
                    utilDebug.LogMsg("To:" + strTo, "NotificationEWS.cs");
                }

                string strEWSPosition = "";
                string strFailedEWSPosition = "";
                bool bEWSHiddenKeySet = false;
                // The first lookup may return the registry URL, and it sets bEWSHiddenKeySet when
                // it does.
                bFound = GetEWSPosition(false, ref bEWSHiddenKeySet, ref strEWSPosition);

                // The loop stops once a lookup hands back the URL that has just failed, so one bad
                // URL is never retried straight away.
                while (bFound && strEWSPosition != strFailedEWSPosition)
                {
                    try
                    {
                        m_service.Url = new Uri(strEWSPosition);
                        utilDebug.LogMsg("URL:" + m_service.Url, "NotificationEWS.cs");
                        m_message.Send();
                        utilDebug.LogMsg("Send successfully", "NotificationEWS.cs");
                        // The static last-good URL is the fallback that GetEWSPosition checks with
                        // TestConnection when nothing else is available.
                        m_strEWSPosition = strEWSPosition;
                        bResult = true;

                        break;
                    }
                    catch(Exception e)
                    {
                        utilDebug.LogOpFail("Failed to call NotificationEWS::Send(), Error Description:" + e.Message, "NotificationEWS.cs");
                        utilDebug.LogOpFail(e.StackTrace, "NotificationEWS.cs");
                        strFailedEWSPosition = strEWSPosition;
                        int iURLNums = arrayEWSURLInfo.Length;
                        // The cache is static and shared with GetEWSPosition in other threads and
                        // instances, so it is changed only under the lock.
                        lock (m_LockObject)
                        {
                            for (int i = 0; i < iURLNums; ++i)
                            {
                                // Only the first valid slot holding this URL is cleared;
                                // duplicates in later slots stay valid.
                                if (true == arrayEWSURLInfo[i].m_bValid && arrayEWSURLInfo[i].m_strEWSURL == strEWSPosition)
                                {
                                    arrayEWSURLInfo[i].m_bValid = false;
                                    utilDebug.LogMsg("Failed to use this EWS URL to send mail, set it to invalid. " + strEWSPosition, "NotificationEWS.cs");
                                    break;
                                }
                            }
                        }

                        // Cleared so that GetEWSPosition's last-good fallback, which runs only
                        // when no URL was chosen, can take effect.
                        strEWSPosition = "";
                        // If the failed URL came from the registry, the next lookup forces the
                        // PowerShell path so the same registry value is not returned again.
                        if (true == bEWSHiddenKeySet)
                        {
                            bFound = GetEWSPosition(true, ref bEWSHiddenKeySet, ref strEWSPosition);
                            utilDebug.LogOpFail("The EWS URL set in hidden key is invalid, try to receive URL from cmdlet.", "NotificationEWS.cs");
                        }
                        else
                        {
                            bFound = GetEWSPosition(false, ref bEWSHiddenKeySet, ref strEWSPosition);
                        }

                        if (bFound)
                        {
                            utilDebug.LogOpFail("Try to use another EWS URL to send mail.", "NotificationEWS.cs");
                        }
                        else
                        {
                            utilDebug.LogOpFail("Send mail using EWS failed, no more valid EWS URL.", "NotificationEWS.cs");
                            break;
                        }
                    }

                }
            }
            catch (Exception e)
            {
               utilDebug.LogOpFail("Failed to call NotificationEWS::Send(), Error Description:" + e.Message, "NotificationEWS.cs");
                utilDebug.LogOpFail(e.StackTrace, "NotificationEWS.cs");
            }

            utilDebug.LogFuncCallOut("NotificationEWS::Send()", "NotificationEWS.cs");

            return bResult;
        }



        // this method will first use the Powershell method to get EWS position
        // Powershell method need about 30 seconds (the first time loading).
        // Using registry method need < 1 second
        // the powershell method will read the registry first, if the registry value
        // is set, then we not need call scripts and save 29 seconds time ^O^
        // This method is all thread safe

        public static long ticksLast = 0;
        /// <summary>
        /// True from BeginInvoke until the matching EndInvoke, so only one script run is pending at
        /// a time.
        /// </summary>
        private static bool m_bInvoked = false;
        /// <summary>
        /// Created by InitEWS; if it is null, BeginInvoke in GetEWSPosition throws and is caught,
        /// so only the registry and cached paths can yield a URL.
        /// </summary>
        private static PowerShell m_psEWS = null;
        /// <summary>
        /// Handle for the pending script run; EndInvoke blocks on it until the script finishes.
        /// </summary>
        private static System.IAsyncResult m_asyncEWS = null;
        /// <summary>
        /// One cache slot: a URL from the script and whether Send has not yet failed with it.
        /// </summary>
        private struct stEWSInfo
        {
            // EWS URL
            public String m_strEWSURL;

            // indicate whether this URL is valid
            public bool m_bValid;
            public stEWSInfo(String strEWSURL, bool bValid)
            {
                m_strEWSURL = strEWSURL;
                m_bValid = bValid;
            }
        };

        /// <summary>
        /// Exactly five slots; URLs in the script output beyond the fifth are ignored.
        /// </summary>
        private static stEWSInfo[] arrayEWSURLInfo
            = new stEWSInfo[]{new stEWSInfo("", false),
                              new stEWSInfo("", false),
                              new stEWSInfo("", false),
                              new stEWSInfo("", false),
                              new stEWSInfo("", false)};
        /// <summary>
        /// The last URL that was stored from script output or sent through successfully; while it
        /// is empty, GetEWSPosition blocks to collect script results.
        /// </summary>
        private static String m_strEWSPosition = "";
        /// <summary>
        /// Static lock shared by InitEWS, GetEWSPosition and Send's cache updates.
        /// </summary>
        private static Object m_LockObject =new object();
        /// <summary>
        /// Puts a URL into strEWSPosition and returns whether one was found. Unless
        /// bForceUsePowershell is set, a non-empty registry value wins immediately and sets
        /// bEWSHiddenKeySet. Otherwise, under the lock, it starts or collects the script run,
        /// prefers a local URL from new results or else the first valid cached slot, and lastly
        /// tests the last-good URL. The caller should pass an empty strEWSPosition, because the
        /// final fallback only runs when it is still empty.
        /// </summary>
        public bool GetEWSPosition(bool bForceUsePowershell, ref bool bEWSHiddenKeySet, ref string strEWSPosition)
        {
            utilDebug.LogFuncCallIn("GetEWSPosition", "NotificationEWS.cs");
            bool bFound = false;

            if (!bForceUsePowershell)
            {
                // read from registry first
                RegistryKey cvKey = Registry.LocalMachine.OpenSubKey(smexRegCV);
                if (null != cvKey)
                {
                    if (null != cvKey.GetValue(smexRegEWSInternalUrl))
                    {
                        strEWSPosition = cvKey.GetValue(smexRegEWSInternalUrl).ToString();
                        if (strEWSPosition.Length > 0)
                        {
                            bFound = true;

                            utilDebug.LogMsg("Read EWS Internal Url from registry key, value: " + strEWSPosition, "NotificationEWS.cs");
                            // The key is closed on this early-return path too, since the return
                            // skips the Close further down.
                            cvKey.Close();
                            utilDebug.LogFuncCallOut("GetEWSPosition", "NotificationEWS.cs");
                            bEWSHiddenKeySet = true;

                            return bFound;
                        }
                    }
                    cvKey.Close();
                }
            }

            lock (m_LockObject)
            {
                // The time since the last BeginInvoke decides whether a pending run is collected;
                // dTicks goes negative if the clock was set back.
                DateTime now = DateTime.Now;
                long ticksNow = now.Ticks;
                long dTicks = ticksNow - ticksLast;
                TimeSpan tsElapsed = new TimeSpan(dTicks);

                bool bNewEWSObtained = false;
                bool bBeginInvoke = false;
                // A new script run starts only when none is pending; ticksLast records when it
                // started.
                if (!m_bInvoked)
                {
                    try
                    {
                        m_asyncEWS = m_psEWS.BeginInvoke();

                        utilDebug.LogMsg("BeginInvoke for search EWS search", "NotificationEWS.cs");
                        m_bInvoked = true;
                        bBeginInvoke = true;
                        ticksLast = ticksNow;
                    }
                    catch (Exception e)
                    {
                        utilDebug.LogException(e, "NotificationEWS.cs");
                        m_bInvoked = false;
                    }
                }

               // This reads as (a run started in an earlier call is pending) or (no run ever
               // started) or (no URL known yet).
               if (m_bInvoked && !bBeginInvoke || 0 == ticksLast || 0 == m_strEWSPosition.Length)
                {
                    // if ticksLast == 0, it means that EndInvoke has not been called
                    if (tsElapsed.TotalSeconds > 600 || dTicks < 0 || 0 == m_strEWSPosition.Length)
                    {
                        try
                        {
                            utilDebug.LogMsg("It will call EndInvoke for EWS search", "NotificationEWS.cs");
                            // EndInvoke blocks until the script finishes; any script or pipeline
                            // exception is caught below, and the cache keeps its earlier contents.
                            PSDataCollection<PSObject> resultEWS = m_psEWS.EndInvoke(m_asyncEWS);

                            utilDebug.LogMsg("EndInvoke for EWS search", "NotificationEWS.cs");

                            // Only the first output object is used (see the break below); its text
                            // is split on ';', and non-empty entries fill slots 0 to 4 in order as
                            // valid. Slots past the new count keep their earlier contents and
                            // validity.
                            foreach (PSObject result in resultEWS)
                            {
                                strEWSPosition = result.ToString();
                                utilDebug.LogMsg("Got the EWS urls from cmdlet: " + strEWSPosition, "NotificationEWS.cs");

                                string[] arrayEWSPosition = strEWSPosition.Split(new char[] { ';' });

                                int i = 0;
                                foreach (string strEWSItem in arrayEWSPosition)
                                {
                                    if (strEWSItem.Length > 0 && i < 5)
                                    {
                                        arrayEWSURLInfo[i].m_strEWSURL = strEWSItem;
                                        arrayEWSURLInfo[i].m_bValid = true;
                                        // After the loop, this holds the last URL inserted, which
                                        // becomes the last-good fallback.
                                        m_strEWSPosition = strEWSItem;
                                        bNewEWSObtained = true;
                                        bFound = true;
                                        ++i;

                                        utilDebug.LogMsg("Insert EWS URL into cache: " + strEWSItem, "NotificationEWS.cs");
                                    }
                                }
                                break;
                            }
                        }
                        catch (Exception e)
                        {
                            utilDebug.LogException(e, "NotificationEWS.cs");
                            //May be there are something wrong in powershell, just ignore
                        }

                        // Reset whether or not collection worked, so the next call starts a fresh
                        // run.
                        m_bInvoked = false;
                    }
                }

                int iURLNums = arrayEWSURLInfo.Length;
                for (int i = 0; i < iURLNums; ++i)
                {
                    if (bNewEWSObtained)
                    {
                        // if we can get new EWS URL, we need to make sure to get a local EWS URL
                        // because the remote EWS URL is not a safe channel.
                        // the other problem is self-signed certificate

                        string localFQDN = System.Net.Dns.GetHostEntry("localhost").HostName;
                        utilDebug.LogMsg("local host FQDN: " + localFQDN, "NotificationEWS.cs");

                        // Overwritten on every pass, so if no slot matches, strEWSPosition is left
                        // holding the fifth slot's URL, and bFound stays true from the collection
                        // step.
                        strEWSPosition = arrayEWSURLInfo[i].m_strEWSURL;
                        if (strEWSPosition.IndexOf(localFQDN, StringComparison.OrdinalIgnoreCase) >= 0
                            || strEWSPosition.IndexOf("localhost", StringComparison.OrdinalIgnoreCase) >= 0
                            || strEWSPosition.IndexOf("127.0.0.1", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            bFound = true;
                            utilDebug.LogMsg("Got the local EWS url from cmdlet: " + strEWSPosition, "NotificationEWS.cs");
                            break;
                        }
                    }
                    else
                    {
                        if (arrayEWSURLInfo[i].m_bValid)
                        {
                            strEWSPosition = arrayEWSURLInfo[i].m_strEWSURL;
                            bFound = true;
                            utilDebug.LogMsg("Got the EWS url from cache: " + strEWSPosition, "NotificationEWS.cs");
                            break;
                        }
                    }
                }

                // Used only when no URL was chosen above and a last-good URL exists; it is
                // accepted only if TestConnection gets an answer from it.
                if (strEWSPosition.Length == 0 && m_strEWSPosition.Length != 0)
                {
                    // if a EWS position didn't pass above, but we have a historical EWS position
                    // then let's test whether this URL will be usable

                    utilDebug.LogMsg("Failed to get EWS from cmdlet, test cached url: " + m_strEWSPosition, "NotificationEWS.cs");
                    if (TestConnection(m_strEWSPosition))
                    {
                        utilDebug.LogMsg("Cached URL is OK, use cached url" + m_strEWSPosition, "NotificationEWS.cs");
                        strEWSPosition = m_strEWSPosition;
                        bFound = true;
                    }
                }
            }// end lock

            utilDebug.LogFuncCallOut("GetEWSPosition", "NotificationEWS.cs");

            return bFound;
        }




        // just to test this url can be connected
       private bool TestConnection(string url)
        {
            utilDebug.LogMsg("TestConnection: " + url, "NotificationEWS.cs");

            bool bConnected = false;
            try
            {
                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(url);
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                // This status line goes to the console, not to the debug log.
                Console.WriteLine("response: status code = " + response.StatusCode);
                if (HttpStatusCode.OK == response.StatusCode)
                {
                    response.Close();

                    bConnected = true;
                }
            }
            catch (WebException e)
            {
                if (WebExceptionStatus.TrustFailure == e.Status)
                {
                    utilDebug.LogMsg("TestConnection ok.", "NotificationEWS.cs");
                    bConnected = true;
                }
                else if(WebExceptionStatus.ProtocolError == e.Status)
                {
                    // A 401 from the endpoint still shows that a server answered at that URL.
                    if (HttpStatusCode.Unauthorized == ((HttpWebResponse)e.Response).StatusCode)
                    {
                        bConnected = true;
                    }
                }
                else
                {
                    utilDebug.LogMsg("TestConnection failed. " + e.Message, "NotificationEWS.cs");
                }
            }
            return bConnected;
        }


        /// <summary>
        /// Sets the message's item class to the given text; only null is rejected.
        /// </summary>
        public bool SetMsgClass(String strClass)
        {
            bool bResult = false;


            try
            {
                if (strClass == null)
                {
                    bResult = false;
                }
                else
                {
                    m_message.ItemClass = strClass;
                    bResult = true;
                }
            }
            catch (Exception e)
            {
                utilDebug.LogOpFail("Exception in Notification::SetMsgClass(), Exception: " + e.Message, "Notification.cs");
                bResult = false;
            }

            return bResult;
        }

    //delegate for SSL connction validation 
        private static string s_previousDate = "";
        /// <summary>
        /// Static event-log writer shared by every callback call; its source name comes from the
        /// resource strings.
        /// </summary>
        private static utilEventLog s_eventLog = new utilEventLog(resE12Hook.strings.IDS_SMEX_EVENT_LOG_SOURCE);

        /// <summary>
        /// Event IDs written for each certificate outcome; each one goes with the resource message
        /// logged next to it.
        /// </summary>
        private const uint evtIdSslCertificateMismatch = 0xCFFF3007u;
        private const uint evtIdSelfSignedCertificate = 0x8FFF3008u;
        private const uint evtIdNoSslCertificate = 0xCFFF3009u;
        private const uint evtIdUnknownSslCertificateProblem = 0xCFFF300Au;

        /// <summary>
        /// Accepts the server certificate only with no policy errors at all, or when the only chain
        /// problems come from a self-signed untrusted root and the name matches. It rejects a bare
        /// name mismatch, a missing certificate and anything else. A local log line is written on
        /// every call; event-log entries are written only when bNeedLog is set.
        /// </summary>
        private static bool CertificateValidationCallBack(
            object sender,
            System.Security.Cryptography.X509Certificates.X509Certificate certificate,
            System.Security.Cryptography.X509Certificates.X509Chain chain,
            System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            // Write event log and local log everyday
            DateTime now = DateTime.Now;
            // The date is compared as a culture-formatted string, so the daily log flag changes
            // whenever that string changes.
            string strToday = now.ToShortDateString();
            bool bNeedLog = false;
            // The first callback of each day clears the day's flag whatever its outcome, so
            // event-log entries appear only when that first callback takes one of the failure or
            // self-signed branches.
            if (s_previousDate != strToday)
            {
                s_previousDate = strToday;
                bNeedLog = true;
            }

            if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.None)
            {
                // certificate is absolutely fine and trusted
                String strLog1 = "Server certificate success, normal SSL certificates";
                utilDebug.LogMsg(strLog1, "NotificationEWS::CertificateValidationCallBack()");
                return true;
            }
            else if ((sslPolicyErrors & System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors) != 0)
            {
                // certificate is issued by an untrusted or invalid certificate authority

                if (chain != null && chain.ChainStatus != null)
                {
                    foreach (System.Security.Cryptography.X509Certificates.X509ChainStatus status in chain.ChainStatus)
                    {
                        // A certificate whose Subject equals its Issuer is treated as self-signed,
                        // and an UntrustedRoot status for it is skipped.
                        if ((certificate.Subject == certificate.Issuer)
                            && (status.Status == System.Security.Cryptography.X509Certificates.X509ChainStatusFlags.UntrustedRoot))
                        {
                            // Self-signed certificates with an untrusted root are valid. 
                            continue;
                        }
                        else
                        {
                            // Any other status except NoError rejects the certificate at once.
                            if (status.Status != System.Security.Cryptography.X509Certificates.X509ChainStatusFlags.NoError)
                            {
                                if (bNeedLog)
                                    s_eventLog.WriteEventLog(evtIdUnknownSslCertificateProblem, resE12Hook.strings.IDS_EVTID_UNKNOWN_SSL_CERTIFICATE_PROBLEM);
                                utilDebug.LogOpFail(resE12Hook.strings.IDS_EVTID_UNKNOWN_SSL_CERTIFICATE_PROBLEM, "NotificationEWS::CertificateValidationCallBack()");
                                return false;
                            }
                        }
                    }
                }

                if (bNeedLog)
                    s_eventLog.WriteEventLog(evtIdSelfSignedCertificate, resE12Hook.strings.IDS_EVTID_SELF_SIGNED_CERTIFICATE);

                utilDebug.LogMsg(resE12Hook.strings.IDS_EVTID_SELF_SIGNED_CERTIFICATE, "NotificationEWS::CertificateValidationCallBack()");
                // a self-signed certificate must still be issued to the server's name
                return (sslPolicyErrors & System.Net.Security.SslPolicyErrors.RemoteCertificateNameMismatch) == 0;
            }
            else if ((sslPolicyErrors & System.Net.Security.SslPolicyErrors.RemoteCertificateNameMismatch) != 0)
            {
                // certificate was not issued to the correct name
                if (bNeedLog)
                    s_eventLog.WriteEventLog(evtIdSslCertificateMismatch, resE12Hook.strings.IDS_EVTID_SSL_CERTIFICATE_MISMATCH);

                utilDebug.LogOpFail(resE12Hook.strings.IDS_EVTID_SSL_CERTIFICATE_MISMATCH, "NotificationEWS::CertificateValidationCallBack()");
                // Reached only when there are no chain errors, so a name mismatch alone always
                // fails.
                return false;
            }
            else if ((sslPolicyErrors & System.Net.Security.SslPolicyErrors.RemoteCertificateNotAvailable) != 0)
            {
                // no certificate was supplied
                if (bNeedLog)
                    s_eventLog.WriteEventLog(evtIdNoSslCertificate, resE12Hook.strings.IDS_EVTID_NO_SSL_CERTIFICATE);

                utilDebug.LogOpFail(resE12Hook.strings.IDS_EVTID_NO_SSL_CERTIFICATE, "NotificationEWS::CertificateValidationCallBack()");
                return false;
            }
            else
            {
                if (bNeedLog)
                    s_eventLog.WriteEventLog(evtIdUnknownSslCertificateProblem, resE12Hook.strings.IDS_EVTID_UNKNOWN_SSL_CERTIFICATE_PROBLEM);

                utilDebug.LogOpFail(resE12Hook.strings.IDS_EVTID_UNKNOWN_SSL_CERTIFICATE_PROBLEM, "NotificationEWS::CertificateValidationCallBack()");
                return false;
            }

        }

        public bool SetXHeader(string strHeaderName, string strHeaderValue)
        {
            // Sets an internet header as an extended property in the internet-headers property
            // set. An empty value returns false; a null name or value throws, which is caught and
            // returns false.
            bool bResult = false;

            try
            {
                int iHeaderLength = strHeaderName.Length;

                if (strHeaderValue.Length > 0)
                {
                    // will set extend property GUID to PS_INTERNET_HEADERS

                    var exProp = new ExtendedPropertyDefinition(DefaultExtendedPropertySet.InternetHeaders, strHeaderName, MapiPropertyType.String);
                    m_message.SetExtendedProperty(exProp, strHeaderValue);
                    // A message that is not yet saved carries the property when Send creates it;
                    // only an item that already exists on the server is updated here, overwriting
                    // any conflict.
                    if (!m_message.IsNew)
                        m_message.Update(ConflictResolutionMode.AlwaysOverwrite);

                    bResult = true;
                }
                else
                {
                    bResult = false;
                }
            }
            catch (Exception e)
            {
                utilDebug.LogOpFail("Exception in Notification::SetXHeader(), Exception: " + e.Message, "Notification.cs");
                bResult = false;
            }

            return bResult;
        }
    }
}
