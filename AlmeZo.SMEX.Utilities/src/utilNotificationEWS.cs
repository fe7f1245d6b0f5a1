using System;
using System.Linq;
using System.Runtime.InteropServices; // for Guid attribute
using System.Management.Automation; // for Windows PowerShell managed API
using Microsoft.Exchange.WebServices.Data; //for EWS API
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Runtime.Serialization.Json;
using System.Management;

namespace AlmeZo.SMEX.Utilities
{
  /// <summary>
  /// Adapter that lets the EWS library's tracing be routed into the component's debug log instead
  /// of its own output.
  /// </summary>
  internal class TraceListener : ITraceListener
  {
    public TraceListener()
    {
    }
    
    public void Trace( string traceType, string traceMessage )
    {
      // Every trace line is tagged with the same source name, so trace output from this listener
      // is not told apart by file.
      utilDebug.LogMsg( "traceType=" + traceType + "\t traceMessage" + traceMessage, "NotificationEWS.cs" );
    }
  }
  
  /// <summary>
  /// The fixed Guid gives the interface a stable identity for COM callers; changing it breaks
  /// existing clients.
  /// </summary>
  [Guid( "E0D6F502-316B-42e9-9CF1-8D97BC597F0B" )]
  public interface INotification
  {
    bool PutFrom( string strFrom );   /* Email from */
    bool PutTo( string strTo );       /* Email to */
    bool PutCc( string strCc );       /* Email CC */
    bool PutBcc( string strBcc );     /* Email BCC */
    bool PutSubject( string strSubject ); /* Email Subject */
    bool PutBody( string strBody );       /* Email Body that could contain token */
    bool AddAttachment( string strAttachmentFullPathName, string strDisplayName, string strContentType ); /* Attachement needs Attachement file path on disk to get loaded. */
    bool CreateMHTMLBody( string strHtmlFileName ); /* Create inline MIME-HTML-Body attachment */
    bool AddTo( string strTo );     /* Email To.  */
    bool SetXHeader( string strHeaderName, string strHeaderValue ); /* Set Email message header */
    bool AddCc( string strCc ); /* Email Cc.  */
    bool AddBcc( string strBcc ); /* Email Bcc. */
    bool Send();  /* Send email out */
    bool SetMsgClass( string strClass ); /* this function should be called after PutTo */
    /* Init EWS Service with Exchnage Impersonation! */
    bool GetEWSPosition( bool bForceUsePowershell, ref bool bEWSHiddenKeySet, ref string strEWSPosition ); /* strEWSPositon: real/outlook/powershell */
    bool InitEWS( bool isSupportTLS12 ); /* Init EWS... */
  }
}
