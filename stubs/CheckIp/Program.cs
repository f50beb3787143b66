// Stand-in for the public IP check service that Server.GetPublicIP asks (there is no internet here).
// Reached as the HTTP proxy named by http_proxy, it listens on 127.0.0.1 (port: first argument, default 8089)
// and answers any GET, whatever host the request names, with the caller's address.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace CheckIp
{
    static class Program
    {
        static void Main(string[] args)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, args.Length > 0 ? int.Parse(args[0]) : 8089);
            listener.Start();
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                using (NetworkStream stream = client.GetStream())
                {
                    StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                    while (!string.IsNullOrEmpty(reader.ReadLine()))
                    {
                    }

                    string body = "<html><body>Current IP Address: "
                        + ((IPEndPoint)client.Client.RemoteEndPoint).Address + "</body></html>";
                    byte[] data = Encoding.ASCII.GetBytes(
                        "HTTP/1.1 200 OK\r\nContent-Type: text/html\r\nConnection: close\r\nContent-Length: "
                        + body.Length + "\r\n\r\n" + body);
                    stream.Write(data, 0, data.Length);
                }
            }
        }
    }
}
