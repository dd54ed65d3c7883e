/*
 * Tests DotNetWebClientClass against an in-process loopback server that reads raw requests and
 * writes fixed replies. Echo sends back the request it received as the response body, so a test
 * can check the request line, headers, Content-Length and body the client put on the wire. Other
 * tests cover a failed send reporting -1, a receive timeout, a client certificate taken from the
 * current user's store over TLS, and COMExceptions for calls made out of order. Tests that need a
 * server create their own and dispose it, which stops the listener and ends its accept thread.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Xunit;

namespace DotNetWebClient.Tests {
    // A server on 127.0.0.1 and a free port that hands each connection, one at a time, to serve.
    sealed class Server : IDisposable {
        /// <summary>
        /// Port 0 lets the system pick a free port; the constructor reads it back from
        /// LocalEndpoint to build Url.
        /// </summary>
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        public readonly string Url;

        public Server(Action<Stream> serve) {
            listener.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/";
            // The background thread does not keep the test process alive; it serves each accepted
            // connection to the end before accepting the next, so requests are handled one after
            // another.
            new Thread(() => {
                try {
                    while (true)
                        using (var client = listener.AcceptTcpClient())
                            try { serve(client.GetStream()); } catch (Exception) { } // a failed exchange shows in the test
                } catch (SocketException) { } // stopped
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Stopping the listener makes AcceptTcpClient throw the SocketException caught in the
        /// constructor, which is the only way the accept loop ends.
        /// </summary>
        public void Dispose() { listener.Stop(); }

        /// <summary>
        /// Code page 28591 maps each byte 0 to 255 to the char of the same value, so bytes read by
        /// Read and written by Reply pass through unchanged, a UTF-8 body included.
        /// </summary>
        static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        // Reads one request and returns its head and body as Latin-1 text, one char per byte.
        public static string Read(Stream s) {
            // Head and body go through one reader, because its buffer may already hold body bytes
            // read ahead while reading the head.
            var reader = new StreamReader(s, Latin1);
            var request = new StringBuilder();
            int length = 0;
            // ReadLine drops the "\r\n" and lines are rejoined with "\n" alone, which is why
            // assertions on ResponseText look for "\n"; the loop stops at the empty line ending
            // the head.
            for (string line; (line = reader.ReadLine()) != ""; request.Append(line).Append('\n'))
                if (line.StartsWith("Content-Length:"))
                    length = int.Parse(line.Substring(15));
            // With one char per byte, length chars are exactly the body's bytes; with no
            // Content-Length header it stays 0 and no body is read.
            var body = new char[length];
            reader.ReadBlock(body, 0, length);
            // The last head line already ends with '\n', so the extra one makes head and body meet
            // as "\n\n".
            return request.Append('\n').Append(body).ToString();
        }

        public static void Reply(Stream s, string status, string body) {
            // X-Twice is sent twice to show how repeated headers are reported, and body.Length
            // counts bytes because each Latin-1 char is one byte.
            var reply = Latin1.GetBytes("HTTP/1.1 " + status + "\r\nX-Server: echo\r\nX-Twice: a\r\nX-Twice: b\r\nConnection: close\r\n" +
                "Content-Length: " + body.Length + "\r\n\r\n" + body);
            s.Write(reply, 0, reply.Length);
        }

        // Answers with the request it received, or 404 for /404.
        public static void Echo(Stream s) {
            string request = Read(s);
            // Split(' ')[1] is the target of the request line, e.g. "/404" from "POST /404
            // HTTP/1.1".
            Reply(s, request.Split(' ')[1] == "/404" ? "404 Not Found" : "200 OK", request);
        }
    }

    public class ClientTests {
        [Fact]
        public void GetReadsStatusReplyAndHeaders() {
            using (var server = new Server(Server.Echo))
                foreach (Action<DotNetWebClientClass> send in new Action<DotNetWebClientClass>[] { c => c.Send(null), c => c.SendNothing() }) {
                    var client = new DotNetWebClientClass();
                    client.Open("GET", server.Url + "get");
                    send(client);
                    Assert.Equal(200, client.Status);
                    Assert.Equal("OK", client.StatusText);
                    Assert.StartsWith("GET /get HTTP/1.1\n", client.ResponseText);
                    Assert.DoesNotContain("Content-Length", client.ResponseText);
                    Assert.Equal("echo", client.GetResponseHeader("X-Server"));
                    // Repeated headers are expected to stay separate lines, in the server's order,
                    // each ended by "\r\n".
                    Assert.Contains("X-Server: echo\r\nX-Twice: a\r\nX-Twice: b\r\n", client.GetAllResponseHeaders());
                }
        }

        [Fact]
        public void PostSendsHeadersAndUtf8Text() {
            using (var server = new Server(Server.Echo)) {
                var client = new DotNetWebClientClass();
                client.Open("POST", server.Url + "post");
                // Names given in lower case are expected on the wire in canonical case, as the
                // Content-Type and Accept checks below show.
                client.SetRequestHeader("content-type", "text/plain");
                client.SetRequestHeader("User-Agent", "script");
                client.SetRequestHeader("accept", "text/*");
                client.SetRequestHeader("X-Custom", "yes");
                client.Send("café €");
                Assert.Equal(200, client.Status);
                Assert.StartsWith("POST /post HTTP/1.1\n", client.ResponseText);
                Assert.Contains("\nContent-Type: text/plain\n", client.ResponseText);
                Assert.Contains("\nUser-Agent: script\n", client.ResponseText);
                Assert.Contains("\nAccept: text/*\n", client.ResponseText);
                Assert.Contains("\nX-Custom: yes\n", client.ResponseText);
                // "café €" is 9 bytes in UTF-8: c, a, f and the space take one each, é takes two
                // and € three.
                Assert.Contains("\nContent-Length: 9\n", client.ResponseText);
                Assert.EndsWith("\n\ncafé €", client.ResponseText);

                // An unparsable Content-Length is sent as 0.
                client = new DotNetWebClientClass();
                client.Open("POST", server.Url + "post");
                client.SetRequestHeader("Content-Length", "many");
                client.SendNothing();
                Assert.Contains("\nContent-Length: 0\n", client.ResponseText);
            }
        }

        [Fact]
        public void FailedSendGivesMinusOneAndTheMessage() {
            using (var server = new Server(Server.Echo)) {
                var client = new DotNetWebClientClass();
                // The server answers /404 with 404, which the client is expected to report as a
                // failure rather than as status 404.
                client.Open("POST", server.Url + "404");
                client.Send("body");
                Assert.Equal(-1, client.Status);
                Assert.Contains("(404) Not Found", client.StatusText);
                // The next request on the same object reports its own status.
                client.Open("GET", server.Url);
                client.SendNothing();
                Assert.Equal(200, client.Status);
            }
            // A port taken from a listener and then released is very likely closed, so the
            // connection below is refused.
            var closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            int port = ((IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();
            var refused = new DotNetWebClientClass();
            refused.Open("GET", "http://127.0.0.1:" + port + "/");
            refused.SendNothing();
            Assert.Equal(-1, refused.Status);
            Assert.False(string.IsNullOrEmpty(refused.StatusText));
        }

        [Fact]
        public void RecvTimeoutEndsASendThatGetsNoAnswer() {
            // This server reads until the client closes and never replies, so only the timeout can
            // end Send.
            using (var server = new Server(s => new StreamReader(s).ReadToEnd())) {
                var client = new DotNetWebClientClass();
                client.Open("GET", server.Url);
                // The fourth value is the receive timeout; the 5000 ms bound leaves slack while
                // still showing Send did not wait on.
                client.SetTimeOuts(0, 0, 0, 300);
                var watch = Stopwatch.StartNew();
                client.SendNothing();
                Assert.Equal(-1, client.Status);
                Assert.InRange(watch.ElapsedMilliseconds, 0, 5000);
            }
        }

        [Fact]
        public void ClientCertificateFromTheUserStoreReachesTheServer() {
            string data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
            var serverCert = new X509Certificate2(Path.Combine(data, "server.pfx"), "test");
            var clientCert = new X509Certificate2(Path.Combine(data, "client.pfx"), "test");
            // The code opens the current user's "MY" store; Mono keeps private keys apart, where certmgr puts them.
            string keys = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "keypairs");
            // The key files present before the import are remembered so that cleanup deletes only
            // those it adds.
            string[] keysBefore = Directory.Exists(keys) ? Directory.GetFiles(keys) : new string[0];
            var store = new X509Store(StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Add(clientCert);
            Process.Start(new ProcessStartInfo("certmgr", "-importKey -c -p test My \"" + Path.Combine(data, "client.pfx") + "\"") { UseShellExecute = false }).WaitForExit();
            // The client accepts any server certificate; the finally block resets this
            // process-wide callback.
            ServicePointManager.ServerCertificateValidationCallback = (sender, cert, chain, errors) => true;
            try {
                using (var server = new Server(s => {
                    using (var tls = new SslStream(s, false, (sender, cert, chain, errors) => true)) {
                        // Passing true requires a client certificate, and the reply body is its
                        // Subject or "none", so the assertion shows which certificate arrived.
                        tls.AuthenticateAsServer(serverCert, true, SslProtocols.Tls12, false);
                        Server.Read(tls);
                        Server.Reply(tls, "200 OK", tls.RemoteCertificate == null ? "none" : tls.RemoteCertificate.Subject);
                    }
                })) {
                    var client = new DotNetWebClientClass();
                    // The same TCP server wraps each stream in TLS, so only the scheme of the URL
                    // changes.
                    client.Open("GET", server.Url.Replace("http:", "https:"));
                    client.SetClientCertificate("WebClientTest-client");
                    client.SendNothing();
                    Assert.Equal(200, client.Status);
                    Assert.Equal("CN=WebClientTest-client", client.ResponseText);
                }
            } finally {
                // Cleanup runs even when an assertion fails, removing the certificate, the
                // imported key files and the callback.
                ServicePointManager.ServerCertificateValidationCallback = null;
                store.Remove(clientCert);
                store.Close();
                foreach (string key in Directory.GetFiles(keys).Except(keysBefore))
                    File.Delete(key);
            }
        }

        [Fact]
        public void CallsOutOfOrderRaiseComExceptions() {
            var client = new DotNetWebClientClass();
            // Port 1 is never contacted, since no call here sends anything.
            Assert.Equal("You must call Open first", Assert.Throws<COMException>(() => client.SetRequestHeader("X-Custom", "yes")).Message);
            client.Open("GET", "http://127.0.0.1:1/");
            Assert.Equal("You must call Send first", Assert.Throws<COMException>(() => client.GetAllResponseHeaders()).Message);
            // Status is a property, so reading it inside the lambda is what raises the exception.
            Assert.Equal("You must call Send first", Assert.Throws<COMException>(() => client.Status).Message);
        }
    }
}
