/*
 * Each test starts a Server on a free loopback port, with a temp folder as the current directory.
 * It then makes plain HTTP GETs and checks the text answered for each path and the last message
 * sent to the log callback. Dispose stops the server and restores the previous directory before
 * deleting the folder, so later tests do not run in a deleted folder.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Ionic.Zip;
using Xunit;

namespace FC_MOD_Manager_Server.Tests
{
    // A real Server on 127.0.0.1, its working folder holding Users.sdf and Mods/X.
    public class ServerTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        private readonly string previous = Directory.GetCurrentDirectory(), url;

        private readonly Server server;

        private string log = "";

        public ServerTests()
        {
            DBTests.MakeDatabase(folder);
            Directory.CreateDirectory(Path.Combine(folder, "Mods", "X"));
            File.WriteAllText(Path.Combine(folder, "Mods", "X", "mod.txt"), "mod");
            // RPC finds Mods relative to the current directory, so the folder is made current
            // before the server starts.
            Directory.SetCurrentDirectory(folder);

            // Binding to port 0 lets the system pick a free port. The probe is stopped again so
            // that the server can take that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();

            // The callback keeps only the latest message, so assertions see the most recent log
            // text.
            server = new Server(text => log = text);
            server.Url = url;
            server.Response = "Welcome";
            server.Start();
        }

        public void Dispose()
        {
            server.Stop();
            Directory.SetCurrentDirectory(previous);
            Directory.Delete(folder, true);
        }

        private byte[] Get(string path)
        {
            using (WebClient client = new WebClient { Proxy = null })
            {
                return client.DownloadData(url + path);
            }
        }

        private string GetText(string path)
        {
            return Encoding.UTF8.GetString(Get(path));
        }

        [Fact]
        public void ConnectAnswersOkAndOtherPathsTheResponseText()
        {
            Assert.Contains("Start Server: " + url, log);
            Assert.Equal("OK", GetText("connect"));
            // A path that matches no handler is answered with the configured Response text.
            Assert.Equal("Welcome", GetText("news"));
            Assert.Contains("Message Sended...", log);
        }

        [Fact]
        public void RegisterLoginAndUpdate()
        {
            Assert.Equal("OK", GetText("register?email=ann@x&password=pw&first_name=Ann&last_name=Lee"));
            Assert.Equal("OK:Ann Lee", GetText("login?email=ann@x&password=pw"));
            Assert.Equal("OK", GetText("update?email=ann@x&first_name=Anna"));
            Assert.Equal("OK:Anna Lee", GetText("login?email=ann@x&password=pw"));
        }

        [Fact]
        public void DownloadZipsTheModFolder()
        {
            using (ZipFile zip = ZipFile.Read(new MemoryStream(Get("download?name=X"))))
            {
                Assert.True(zip.ContainsEntry("mod.txt"));
            }
            Assert.Empty(Get("download?name=missing"));
            // Handler names must match exactly: "downloads" is not "download", so it gets the
            // Response text.
            Assert.Equal("Welcome", GetText("downloads"));
            // With no name in the query the handler fails, and the server answers with text
            // starting "Error: ".
            Assert.StartsWith("Error: ", GetText("download"));
        }

        [Fact]
        public void StartWithABadUrlLogsTheFailure()
        {
            Server bad = new Server(text => log = text);
            bad.Url = "no url";
            // Start does not throw on a URL it cannot use; it reports the failure through the log
            // callback instead.
            bad.Start();
            Assert.StartsWith("Start Fail: ", log);
        }
    }
}
