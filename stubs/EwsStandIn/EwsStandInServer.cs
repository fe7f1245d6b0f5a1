// Stand-in for Exchange's EWS endpoint (the host, not rebuilt): an HttpListener on loopback that keeps each
// CreateItem request it receives as a file in its folder and answers it as EWS does. Any other request
// gets a plain 200, so that a connection test sees a live server.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;

namespace EwsStandIn
{
    public class EwsStandInServer : IDisposable
    {
        private readonly HttpListener m_listener = new HttpListener();
        private readonly string m_folder;
        private int m_received;

        public EwsStandInServer(string folder)
        {
            m_folder = folder;
            Directory.CreateDirectory(folder);
            int port = FreePort();
            Url = "http://127.0.0.1:" + port + "/EWS/Exchange.asmx";
            // This serves plain HTTP and asks for no credentials, unlike Exchange's EWS, which
            // requires an authenticated user.
            m_listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            m_listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public string Url { get; private set; }

        public static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private void Serve()
        {
            while (m_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = m_listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                string answer = "<html><body>Exchange Web Services</body></html>";
                if (context.Request.HttpMethod == "POST")
                {
                    string request = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    answer = Answer(request);
                    context.Response.ContentType = "text/xml; charset=utf-8";
                }
                byte[] bytes = Encoding.UTF8.GetBytes(answer);
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        /// <summary>
        /// Only a CreateItem holding a Message succeeds here, and that item is only written to a
        /// file, not created or sent. Every other EWS operation gets ErrorInvalidRequest, unlike
        /// Exchange, which serves them.
        /// </summary>
        private string Answer(string request)
        {
            string responseClass = "Error";
            string text = "The request is not a valid CreateItem request.";
            try
            {
                XmlDocument document = new XmlDocument();
                document.LoadXml(request);
                if (document.GetElementsByTagName("CreateItem", "http://schemas.microsoft.com/exchange/services/2006/messages").Count == 1
                    && document.GetElementsByTagName("Message", "http://schemas.microsoft.com/exchange/services/2006/types").Count > 0)
                {
                    File.WriteAllText(Path.Combine(m_folder, "message" + Interlocked.Increment(ref m_received) + ".xml"), request);
                    responseClass = "Success";
                    text = "";
                }
            }
            catch (XmlException e)
            {
                text = e.Message;
            }
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>"
                + "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body>"
                + "<m:CreateItemResponse xmlns:m=\"http://schemas.microsoft.com/exchange/services/2006/messages\"><m:ResponseMessages>"
                + "<m:CreateItemResponseMessage ResponseClass=\"" + responseClass + "\"><m:MessageText>" + System.Security.SecurityElement.Escape(text) + "</m:MessageText>"
                + "<m:ResponseCode>" + (responseClass == "Success" ? "NoError" : "ErrorInvalidRequest") + "</m:ResponseCode>"
                + "</m:CreateItemResponseMessage></m:ResponseMessages></m:CreateItemResponse></s:Body></s:Envelope>";
        }

        public void Dispose()
        {
            m_listener.Close();
        }
    }
}
