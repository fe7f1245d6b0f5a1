// Stand-in for the EWS Managed API (Microsoft.Exchange.WebServices.Data), written for this project from
// its callers: only the members it calls. EmailMessage.Send() really posts a CreateItem (SendOnly)
// request to ExchangeService.Url and throws when the request fails or the server refuses it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;

namespace Microsoft.Exchange.WebServices.Data
{
    /// <summary>
    /// Serializes an EmailMessage into one SOAP envelope. The envelope's header carries the
    /// requested server version and, when ImpersonatedUserId is set, an element named after its
    /// IdType that holds the id. WriteMessage then writes the message fields, attachments, extended
    /// properties and mailboxes, and an item attachment nests its own message through the same
    /// method. File attachment contents are read from disk only while the request is written.
    /// Request and response text reach the trace listener only when TraceEnabled is on and the
    /// matching TraceFlags bit is set.
    /// </summary>
    public enum ExchangeVersion { Exchange2010 }
    public enum BodyType { HTML, Text }
    public enum ConnectingIdType { PrincipalName, SmtpAddress }
    public enum ConflictResolutionMode { AlwaysOverwrite }
    public enum DefaultExtendedPropertySet { InternetHeaders }
    public enum MapiPropertyType { String }

    [Flags]
    public enum TraceFlags { EwsRequest = 1, EwsResponse = 2 }

    public interface ITraceListener
    {
        void Trace(string traceType, string traceMessage);
    }

    public class ImpersonatedUserId
    {
        public ImpersonatedUserId(ConnectingIdType idType, string id) { IdType = idType; Id = id; }
        public ConnectingIdType IdType { get; set; }
        public string Id { get; set; }
    }

    public class ExchangeService
    {
        public ExchangeService(ExchangeVersion requestedServerVersion) { RequestedServerVersion = requestedServerVersion; }
        public ExchangeVersion RequestedServerVersion { get; private set; }
        public Uri Url { get; set; }
        public ImpersonatedUserId ImpersonatedUserId { get; set; }
        public ITraceListener TraceListener { get; set; }
        public TraceFlags TraceFlags { get; set; }
        public bool TraceEnabled { get; set; }

        internal void Trace(TraceFlags flag, string message)
        {
            if (TraceEnabled && TraceListener != null && (TraceFlags & flag) != 0)
            {
                TraceListener.Trace(flag.ToString(), message);
            }
        }
    }

    public class EmailAddress
    {
        public EmailAddress(string address) { Address = address; }
        public string Address { get; set; }
        public static implicit operator EmailAddress(string address) { return new EmailAddress(address); }
    }

    public class EmailAddressCollection : List<EmailAddress>
    {
        public EmailAddress Add(string address)
        {
            EmailAddress emailAddress = new EmailAddress(address);
            Add(emailAddress);
            return emailAddress;
        }
    }

    public class MessageBody
    {
        public MessageBody(BodyType bodyType, string text) { BodyType = bodyType; Text = text; }
        public BodyType BodyType { get; set; }
        public string Text { get; set; }
    }

    public class MimeContent
    {
        public MimeContent(string characterSet, byte[] content) { CharacterSet = characterSet; Content = content; }
        public string CharacterSet { get; set; }
        public byte[] Content { get; set; }
    }

    public class ExtendedPropertyDefinition
    {
        public ExtendedPropertyDefinition(DefaultExtendedPropertySet propertySet, string name, MapiPropertyType mapiType)
        {
            PropertySet = propertySet;
            Name = name;
            MapiType = mapiType;
        }
        public DefaultExtendedPropertySet PropertySet { get; private set; }
        public string Name { get; private set; }
        public MapiPropertyType MapiType { get; private set; }
    }

    public abstract class Attachment
    {
        public string Name { get; set; }
        internal abstract void WriteTo(XmlWriter writer);
    }

    public class FileAttachment : Attachment
    {
        public string FileName { get; set; }
        public string ContentId { get; set; }
        public string ContentLocation { get; set; }

        internal override void WriteTo(XmlWriter writer)
        {
            writer.WriteStartElement("t", "FileAttachment", EmailMessage.Types);
            writer.WriteElementString("t", "Name", EmailMessage.Types, Name);
            if (ContentId != null) writer.WriteElementString("t", "ContentId", EmailMessage.Types, ContentId);
            if (ContentLocation != null) writer.WriteElementString("t", "ContentLocation", EmailMessage.Types, ContentLocation);
            writer.WriteElementString("t", "Content", EmailMessage.Types, Convert.ToBase64String(File.ReadAllBytes(FileName)));
            writer.WriteEndElement();
        }
    }

    public class ItemAttachment<TItem> : Attachment where TItem : EmailMessage
    {
        public TItem Item { get; internal set; }

        internal override void WriteTo(XmlWriter writer)
        {
            writer.WriteStartElement("t", "ItemAttachment", EmailMessage.Types);
            writer.WriteElementString("t", "Name", EmailMessage.Types, Name);
            Item.WriteMessage(writer);
            writer.WriteEndElement();
        }
    }

    public class AttachmentCollection : List<Attachment>
    {
        public FileAttachment AddFileAttachment(string fileName)
        {
            return AddFileAttachment(Path.GetFileName(fileName.Replace('\\', '/')), fileName);
        }

        public FileAttachment AddFileAttachment(string name, string fileName)
        {
            FileAttachment attachment = new FileAttachment { Name = name, FileName = fileName };
            Add(attachment);
            return attachment;
        }

        public ItemAttachment<TItem> AddItemAttachment<TItem>() where TItem : EmailMessage
        {
            ItemAttachment<TItem> attachment = new ItemAttachment<TItem> { Item = (TItem)Activator.CreateInstance(typeof(TItem), (ExchangeService)null) };
            Add(attachment);
            return attachment;
        }
    }

    public class EmailMessage
    {
        internal const string Types = "http://schemas.microsoft.com/exchange/services/2006/types";
        private const string Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";
        private const string Soap = "http://schemas.xmlsoap.org/soap/envelope/";

        private ExchangeService m_service;
        private List<KeyValuePair<ExtendedPropertyDefinition, object>> m_extendedProperties = new List<KeyValuePair<ExtendedPropertyDefinition, object>>();

        public EmailMessage(ExchangeService service)
        {
            m_service = service;
            ToRecipients = new EmailAddressCollection();
            CcRecipients = new EmailAddressCollection();
            BccRecipients = new EmailAddressCollection();
            Attachments = new AttachmentCollection();
        }

        public EmailAddress From { get; set; }
        public EmailAddressCollection ToRecipients { get; private set; }
        public EmailAddressCollection CcRecipients { get; private set; }
        public EmailAddressCollection BccRecipients { get; private set; }
        public string Subject { get; set; }
        public MessageBody Body { get; set; }
        public string ItemClass { get; set; }
        public AttachmentCollection Attachments { get; private set; }
        public MimeContent MimeContent { get; set; }

        public void SetExtendedProperty(ExtendedPropertyDefinition definition, object value)
        {
            m_extendedProperties.RemoveAll(p => p.Key.PropertySet == definition.PropertySet && p.Key.Name == definition.Name);
            m_extendedProperties.Add(new KeyValuePair<ExtendedPropertyDefinition, object>(definition, value));
        }

        /// <summary>
        /// This stand-in only sends (CreateItem with SendOnly) and never saves a message, so none has an id.
        /// </summary>
        public bool IsNew
        {
            get { return true; }
        }

        public void Update(ConflictResolutionMode conflictResolutionMode)
        {
            throw new InvalidOperationException("The message has no id to update: it was never saved.");
        }

        public void Send()
        {
            // Failures here differ from the library, which raises its own ServiceLocalException,
            // ServiceRequestException or ServiceResponseException. This stub throws
            // InvalidOperationException for a missing URL or a refused message, and lets the
            // WebException of a failed HTTP call pass through.
            if (m_service == null || m_service.Url == null)
            {
                throw new InvalidOperationException("The service has no URL.");
            }

            StringBuilder request = new StringBuilder();
            using (XmlWriter writer = XmlWriter.Create(request, new XmlWriterSettings { Indent = true, OmitXmlDeclaration = true }))
            {
                writer.WriteStartElement("soap", "Envelope", Soap);
                writer.WriteStartElement("soap", "Header", Soap);
                writer.WriteStartElement("t", "RequestServerVersion", Types);
                writer.WriteAttributeString("Version", m_service.RequestedServerVersion.ToString());
                writer.WriteEndElement();
                if (m_service.ImpersonatedUserId != null)
                {
                    writer.WriteStartElement("t", "ExchangeImpersonation", Types);
                    writer.WriteStartElement("t", "ConnectingSID", Types);
                    writer.WriteElementString("t", m_service.ImpersonatedUserId.IdType.ToString(), Types, m_service.ImpersonatedUserId.Id);
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
                writer.WriteStartElement("soap", "Body", Soap);
                writer.WriteStartElement("m", "CreateItem", Messages);
                writer.WriteAttributeString("MessageDisposition", "SendOnly");
                writer.WriteStartElement("m", "Items", Messages);
                WriteMessage(writer);
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
            m_service.Trace(TraceFlags.EwsRequest, request.ToString());

            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(m_service.Url);
            webRequest.Method = "POST";
            webRequest.ContentType = "text/xml; charset=utf-8";
            byte[] body = Encoding.UTF8.GetBytes(request.ToString());
            using (Stream requestStream = webRequest.GetRequestStream())
            {
                requestStream.Write(body, 0, body.Length);
            }

            string response;
            using (WebResponse webResponse = webRequest.GetResponse())
            using (StreamReader reader = new StreamReader(webResponse.GetResponseStream()))
            {
                response = reader.ReadToEnd();
            }
            m_service.Trace(TraceFlags.EwsResponse, response);

            XmlDocument responseDocument = new XmlDocument();
            responseDocument.LoadXml(response);
            XmlNamespaceManager ns = new XmlNamespaceManager(responseDocument.NameTable);
            ns.AddNamespace("m", Messages);
            XmlElement message = (XmlElement)responseDocument.SelectSingleNode("//m:CreateItemResponseMessage", ns);
            if (message == null || message.GetAttribute("ResponseClass") != "Success")
            {
                XmlNode text = responseDocument.SelectSingleNode("//m:MessageText", ns);
                throw new InvalidOperationException("The server refused the message: " + (text != null ? text.InnerText : response));
            }
        }

        internal void WriteMessage(XmlWriter writer)
        {
            writer.WriteStartElement("t", "Message", Types);
            if (MimeContent != null)
            {
                writer.WriteStartElement("t", "MimeContent", Types);
                writer.WriteAttributeString("CharacterSet", MimeContent.CharacterSet);
                writer.WriteString(Convert.ToBase64String(MimeContent.Content));
                writer.WriteEndElement();
            }
            if (ItemClass != null) writer.WriteElementString("t", "ItemClass", Types, ItemClass);
            if (Subject != null) writer.WriteElementString("t", "Subject", Types, Subject);
            if (Body != null)
            {
                writer.WriteStartElement("t", "Body", Types);
                writer.WriteAttributeString("BodyType", Body.BodyType.ToString());
                writer.WriteString(Body.Text);
                writer.WriteEndElement();
            }
            if (Attachments.Count > 0)
            {
                writer.WriteStartElement("t", "Attachments", Types);
                foreach (Attachment attachment in Attachments)
                {
                    attachment.WriteTo(writer);
                }
                writer.WriteEndElement();
            }
            foreach (KeyValuePair<ExtendedPropertyDefinition, object> property in m_extendedProperties)
            {
                writer.WriteStartElement("t", "ExtendedProperty", Types);
                writer.WriteStartElement("t", "ExtendedFieldURI", Types);
                writer.WriteAttributeString("DistinguishedPropertySetId", property.Key.PropertySet.ToString());
                writer.WriteAttributeString("PropertyName", property.Key.Name);
                writer.WriteAttributeString("PropertyType", property.Key.MapiType.ToString());
                writer.WriteEndElement();
                writer.WriteElementString("t", "Value", Types, Convert.ToString(property.Value));
                writer.WriteEndElement();
            }
            WriteMailboxes(writer, "ToRecipients", ToRecipients);
            WriteMailboxes(writer, "CcRecipients", CcRecipients);
            WriteMailboxes(writer, "BccRecipients", BccRecipients);
            if (From != null)
            {
                WriteMailboxes(writer, "From", new List<EmailAddress> { From });
            }
            writer.WriteEndElement();
        }

        private static void WriteMailboxes(XmlWriter writer, string name, List<EmailAddress> addresses)
        {
            if (addresses.Count == 0)
            {
                return;
            }
            writer.WriteStartElement("t", name, Types);
            foreach (EmailAddress address in addresses)
            {
                writer.WriteStartElement("t", "Mailbox", Types);
                writer.WriteElementString("t", "EmailAddress", Types, address.Address);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }
    }
}
