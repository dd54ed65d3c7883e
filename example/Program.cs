/*
 * Runs one HTTP request from the command line through DotNetWebClientClass: Open, an optional
 * Content-Type header, a 10000 ms fourth timeout, an optional client certificate by name, then
 * Send, printing status, headers and response text; fewer than two arguments exits with code 2.
 */
using System;

namespace DotNetWebClient {
    // Does what a COM script does with the component: METHOD URL [BODY] [CERT-CN].
    class Program {
        static void Main(string[] args) {
            if (args.Length < 2) {
                Console.Error.WriteLine("usage: Example METHOD URL [BODY] [CERT-CN]");
                Environment.Exit(2);
            }
            // Without a third argument the body is null, which also skips the Content-Type header
            // and is passed to Send as is.
            string body = args.Length > 2 ? args[2] : null;
            var client = new DotNetWebClientClass();
            client.Open(args[0], args[1]);
            if (body != null)
                client.SetRequestHeader("Content-Type", "text/plain");
            client.SetTimeOuts(0, 0, 0, 10000);
            if (args.Length > 3)
                client.SetClientCertificate(args[3]);
            client.Send(body);
            Console.WriteLine(client.Status + " " + client.StatusText);
            // Status -1 marks a failed send, whose StatusText holds the error, so headers are
            // printed only for a real reply.
            if (client.Status != -1)
                Console.Write(client.GetAllResponseHeaders());
            Console.WriteLine();
            Console.WriteLine(client.ResponseText);
        }
    }
}
