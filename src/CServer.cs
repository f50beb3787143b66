/*
 * Runs an HTTP server that turns each request path into a method name and passes it to
 * CInvoker.InvokeMethod with the type name "FC_MOD_Manager_Server.RPC". It sends the result back
 * as raw bytes or as text. Url must be set before Start, because Start registers that prefix and
 * arms the first asynchronous accept; every callback then re-arms the next one. Log lines build up
 * in one string, and the whole text goes to the Update delegate after each change.
 */
using System;
using System.Net;
using System.Text;
using System.IO;

namespace FC_MOD_Manager_Server
{
    /// <summary>
    /// Receives the full log so far, not just the newest line.
    /// </summary>
    public delegate void Update(string log);

    class Server
    {
        private Update logUpdate;

        private HttpListener listener;

        private CInvoker invoker = new CInvoker();

        /// <summary>
        /// szResponse is the body sent when the invoked method returns null; szSended is the log
        /// line written after each reply.
        /// </summary>
        private string szResponse, szUrl, szSended = "Message Sended...";

        private string szLog = "";
        
        public Server(Update logUpdate)
        {
            this.logUpdate = logUpdate;
        }

        public void Start()
        {
            try
            {
                if (listener == null)
                {
                    listener = new HttpListener();
                }

                // Clearing first means a restart only listens on the current szUrl, not on
                // prefixes added by an earlier Start.
                listener.Prefixes.Clear();
                listener.Prefixes.Add(szUrl);
                listener.Start();
                // Only one BeginGetContext is pending at a time, so requests are handled one after
                // another.
                receive();
                WriteLog("Start Server: " + szUrl);
            } catch (SystemException ex)
            {
                WriteLog("Start Fail: " + ex.Message);
            }
        }

        private void receive()
        {
            listener.BeginGetContext(new AsyncCallback(ListenerCallback), listener);
        }

        private void ListenerCallback(IAsyncResult result)
        {
            // Stop still fires the pending callback; returning here ends the accept loop without
            // calling EndGetContext or re-arming.
            if (!listener.IsListening)
            {
                return;
            }

            HttpListenerContext context = listener.EndGetContext(result);
            HttpListenerRequest request = context.Request;

            // Slashes become underscores before the query is split off, so "/login?email=a" gives
            // "_login" as the method name.
            string[] urlParts = request.RawUrl.Replace('/', '_').Split('?');

            object response;
            try
            {
                response = invoker.InvokeMethod(
                    "FC_MOD_Manager_Server.RPC", urlParts[0],
                    new object[] { request.QueryString, request.InputStream });
            } catch (Exception ex)
            {
                // GetBaseException gives the innermost exception, so the reply carries the root
                // message; the status is still 200 below.
                response = "Error: " + ex.GetBaseException().Message;
            }

            HttpListenerResponse r = context.Response;
            context.Response.StatusCode = (int)System.Net.HttpStatusCode.OK;
            Stream output = r.OutputStream;

            // Raw bytes are sent only when the URL contains "download" and the result is a byte
            // array; any other result is written as text.
            if (request.RawUrl.IndexOf("download") > -1 && response is byte[])
            {
                byte[] data = (byte[])response;

                r.ContentType = "application/octet-stream";
                r.ContentLength64 = data.Length;
                output.Write(data, 0, data.Length);
            } else
            {
                string szText = szResponse;
                if (response != null)
                {
                    szText = (string)response;
                }

                // StreamWriter(Stream) writes UTF-8 without a byte-order mark, so this byte count
                // matches what is written.
                context.Response.ContentLength64 = Encoding.UTF8.GetByteCount(szText);

                using (StreamWriter writer = new StreamWriter(output))
                {
                    writer.Write(szText);
                    writer.Close();
                }
            }

            output.Close();
            WriteLog(szSended);
            // Re-arming after each reply keeps the server accepting the next request.
            receive();
        }

        public void Stop()
        {
            if (listener != null && listener.IsListening)
            {
                listener.Stop();
            }
        }

        private void WriteLog(string szMessage)
        {
            this.szLog = (this.szLog + szMessage + "\n");
            logUpdate(this.szLog);
        }

        public string GetLocalIP()
        {
            IPHostEntry host = Dns.GetHostEntry(
                Dns.GetHostName());
            foreach (IPAddress ip in host.AddressList)
            {
                // "InterNetwork" is the IPv4 family, so the first IPv4 address of this host is
                // returned; with none, "localhost".
                if (ip.AddressFamily.ToString() == "InterNetwork")
                {
                    return ip.ToString();
                }
            }
            return "localhost";
        }

        public string GetPublicIP()
        {
            String address = "";
            WebRequest request =
                WebRequest.Create("http://checkip.dyndns.org/");
            using (WebResponse response = request.GetResponse())
            using (StreamReader stream =
                new StreamReader(response.GetResponseStream()))
            {
                address = stream.ReadToEnd();
            }

            // The 9 is the length of "Address: ", so the substring runs from just after it up to
            // "</body>".
            int first = address.IndexOf("Address: ") + 9;
            int last = address.LastIndexOf("</body>");
            address = address.Substring(first, last - first);

            return address;
        }

        public string Url
        {
            set { this.szUrl = value; }
        }

        public string Response
        {
            set { this.szResponse = value; }
        }
    }
}
