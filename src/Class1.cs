/*
 * Wraps HttpWebRequest as a COM object that is used in the order Open, then the optional setters,
 * then Send or SendNothing, then the response readers. Open creates the request in the http field,
 * and every setter and send works on that request. A send stores the response in hresp and the
 * whole body as UTF-8 text in reply. A WebException during a send is kept in statusexception
 * instead of being thrown, so Status reads -1 and StatusText gives the message. Calling a setter
 * before Open, or a header reader before a completed send, throws COMException.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Runtime.InteropServices;


namespace DotNetWebClient {
    [Guid("0F3BA025-7509-4dd2-8B5F-CE6087876D80")] // IID_IDotNetWebClient 
    public interface IDotNetWebClient {
        /// <summary>
        /// COM callers that bind late call these members by DispId, so each number must stay with
        /// its member.
        /// </summary>
        [DispId(1)]
            void SetRequestHeader(string name, string value);
        [DispId(2)]
            void Open(string method, string url);
        [DispId(3)]
            void SetClientCertificate(string info);
        [DispId(4)]
            void Send(string data);
        [DispId(5)]
            void SendNothing();
        [DispId(6)]
            string GetAllResponseHeaders();
        [DispId(7)]
            string GetResponseHeader(string name);
        [DispId(8)]
            void SetTimeOuts(int dns, int connect, int send, int recv);
        [DispId(9)]
            string ResponseText { get; }
        [DispId(10)]
            long Status { get; }
        [DispId(11)]
            string StatusText { get; }
        [DispId(12)]
            string Version { get; }
    }

    [Guid("AA0F85EC-365E-460E-88E9-3088A093EA8F")] // DIID_IDotNetWebClientEvents
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IDotNetWebClientEvents {
    }

    /// <summary>
    /// ClassInterfaceType.None leaves IDotNetWebClient as the only interface COM clients see on
    /// this class.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("40E1D009-55C9-4e42-A370-D959B1EF0786")] // CLSID_DotNetWebClient
    [ComSourceInterfacesAttribute(typeof(IDotNetWebClientEvents))]
    public class DotNetWebClientClass : IDotNetWebClient {

        private string url = null;
        private string verb = null;
        private string reply = null;
        /// <summary>
        /// Open replaces this request, so headers, the timeout and the certificate must be set
        /// after Open.
        /// </summary>
        private System.Net.HttpWebRequest http = null;
        /// <summary>
        /// It is set only when GetResponse returns, and Open does not clear it.
        /// </summary>
        private System.Net.HttpWebResponse hresp = null;
        /// <summary>
        /// While this is non-null, Status and StatusText report it instead of the response.
        /// </summary>
        private Exception statusexception = null;

        public DotNetWebClientClass() {
        }

        public void Open(string method, string urli) {
            verb = method;
            url = urli;
            statusexception = null;
            // The cast gives null when WebRequest.Create returns a non-HTTP request type.
            http = System.Net.WebRequest.Create(url) as System.Net.HttpWebRequest;
            http.Method = verb;
        }
        
        private void RequireOpen() {
            if (http == null)
                throw new COMException("You must call Open first");
        }
        
        private void RequireSend() {
            // HaveResponse is also true after a non-2xx reply, but hresp is set only when
            // GetResponse returns, so header reads fail after a failed Send.
            if (http == null || !http.HaveResponse || hresp == null)
                throw new COMException("You must call Send first");
        }

        public void SetRequestHeader(string name, string value) {
            RequireOpen();
            // Content-Type, Content-Length, User-Agent and Accept are restricted headers that
            // HttpWebRequest takes only through its properties, so they are routed there instead
            // of to Headers.Set.
            if (string.Equals(name, "Content-Type", StringComparison.OrdinalIgnoreCase))
                http.ContentType = value;
            else if (string.Equals(name, "Content-Length", StringComparison.OrdinalIgnoreCase)) {
                long l;
                // A null or unparsable value such as "abc" sets a length of 0.
                if (value == null || !long.TryParse(value, out l))
                    l = 0;
                http.ContentLength = l;
            }
            else if (string.Equals(name, "User-Agent", StringComparison.OrdinalIgnoreCase))
                http.UserAgent = value;
            else if (string.Equals(name, "Accept", StringComparison.OrdinalIgnoreCase))
                http.Accept = value;
            else
                http.Headers.Set(name, value); // this method may introduce a run-time exception for restricted headers
        }

        public void SetTimeOuts(int dns, int connect, int send, int recv) {
            // dns, connect, and send are not implemented in the HttpWebRequest object.
            RequireOpen();
            // HttpWebRequest.Timeout is in milliseconds, so recv = 30000 gives 30 seconds.
            http.Timeout = recv;
        }

        private void EstablishProxy() {
            if (http == null)
                return;
            // Each send uses the system proxy with the current user's default credentials.
            http.Proxy = System.Net.WebRequest.GetSystemWebProxy();
            http.Proxy.Credentials = System.Net.CredentialCache.DefaultNetworkCredentials;
        }

        public void Send(string data) {
            // A null body is sent the same way as SendNothing, so no request stream is opened.
            if (data == null) {
                SendNothing();
                return;
            }
            RequireOpen();
            try {
                EstablishProxy();
                using(Stream writeStream = http.GetRequestStream()) {
                    // The body goes out as UTF-8.
                    byte[] bytes = Encoding.UTF8.GetBytes(data);
                    writeStream.Write(bytes, 0, bytes.Length);
                }
                hresp = http.GetResponse() as System.Net.HttpWebResponse;
                // This local MemoryStream hides the reply field, which is why the result is
                // assigned through this.reply.
                MemoryStream reply = new MemoryStream();

                using (Stream readStream = hresp.GetResponseStream()) {
                    while (true) {
                        // The body is copied one byte at a time until ReadByte returns -1 at end
                        // of stream.
                        int nextByte = readStream.ReadByte();
                        if (nextByte >= 0) {
                            reply.WriteByte((byte)nextByte);
                        } else {
                            break;
                        }
                    }
                }
                // The bytes are decoded as UTF-8 once the whole reply is in.
                this.reply = Encoding.UTF8.GetString(reply.ToArray());
                reply = null;
            } catch (WebException wce) {
                statusexception = wce;
                if (wce.Response != null)
                    wce.Response.Close();
            }
        }

        public void SendNothing() {
            RequireOpen();
            try {
                EstablishProxy();
                // No request stream is written, so the request goes out with no body.
                hresp = http.GetResponse() as System.Net.HttpWebResponse;
                MemoryStream reply = new MemoryStream();

                using (Stream readStream = hresp.GetResponseStream()) {
                    while (true) {
                        int nextByte = readStream.ReadByte();
                        if (nextByte >= 0) {
                            reply.WriteByte((byte)nextByte);
                        } else {
                            break;
                        }
                    }
                }
                this.reply = Encoding.UTF8.GetString(reply.ToArray());
                reply = null;
            }
            catch (WebException wce) {
                statusexception = wce;
                if (wce.Response != null)
                    wce.Response.Close();
            }
        }

        public void SetClientCertificate(string commonName) {
            // MUST attach the certificate BEFORE sending any data to the server
            RequireOpen();
            // StoreLocation.CurrentUser with no store name opens the user's personal store.
            var store = new System.Security.Cryptography.X509Certificates.X509Store(System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser);
            try {
                store.Open(System.Security.Cryptography.X509Certificates.OpenFlags.OpenExistingOnly);
                // Only a certificate that has not expired and whose subject has a part containing
                // "CN=" plus the name is chosen. Because Contains is used, the name "abc" also
                // matches "CN=abcd".
                var cert = store.Certificates.OfType<System.Security.Cryptography.X509Certificates.X509Certificate2>().FirstOrDefault(c => c.NotAfter > DateTime.Now && c.SubjectName.Name.Contains(commonName) && c.SubjectName.Name.Split(',').Any(s => s.Contains("CN=" + commonName)));
                store.Close();
                // When no certificate matches, the method returns silently and the request is left
                // unchanged.
                if (cert == null)
                    return;
                http.AuthenticationLevel = System.Net.Security.AuthenticationLevel.MutualAuthRequired;
                http.ClientCertificates.Add(cert);
            } catch (Exception e) {
                // Any failure, including a closed or missing store, is kept here, and until the next
                // Open Status reads -1 and StatusText gives this message, even after a successful
                // Send.
                statusexception = e;
            }
        }

        public string GetAllResponseHeaders() {
            StringBuilder result = new StringBuilder();
            RequireSend();
            var resultHeaders = hresp.Headers;
            // Each value becomes its own "Name: value\r\n" line, so a header with two values
            // yields two lines.
            foreach (var header in resultHeaders.Keys) {
                string name = header.ToString();
                string[] values = resultHeaders.GetValues(name);
                foreach(string value in values) {
                    result.Append(name);
                    result.Append(": ");
                    result.Append(value);
                    result.Append("\r\n");
                }
            }
            return result.ToString();
        }

        public string GetResponseHeader(string name) {
            RequireSend();
            // WebHeaderCollection returns null for an absent header and joins multiple values with
            // commas.
            return hresp.Headers[name];
        }

        public string ResponseText { get { return reply; } }
        /// <summary>
        /// The stored error is checked before RequireSend, so after a failed send this returns -1
        /// instead of throwing.
        /// </summary>
        public long Status { get { if (statusexception != null) return -1; RequireSend(); return (int)hresp.StatusCode; } }
        /// <summary>
        /// Like Status, this gives the stored error's message before it requires a response.
        /// </summary>
        public string StatusText { get { if (statusexception != null) return statusexception.Message; RequireSend(); return hresp.StatusDescription; } }
        /// <summary>
        /// This is a fixed string and is not read from the assembly.
        /// </summary>
        public string Version { get { return "3"; } }
    }
}
