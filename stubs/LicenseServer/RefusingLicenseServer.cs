// Stand-in for the licence server that LanleRel.Licensing.LicenseServiceClient talks to.
// A small HttpListener on 127.0.0.1 that refuses every request (activate, validate, deactivate,
// anything else) with HTTP 403 and a JSON error body in the form the client reads:
// {"error":"invalid_license","message":"..."}. It never grants a licence.
// Run: LicenseServer.StandIn.exe <port>   (tests may also start it in-process).
using System;
using System.Net;
using System.Text;
using System.Threading;

namespace LanleRel.LicenseServer
{
    public sealed class RefusingLicenseServer : IDisposable
    {
        public const string RefusalMessage = "The licence server stand-in refuses every request.";

        private static readonly byte[] Body = Encoding.UTF8.GetBytes(
            "{\"error\":\"invalid_license\",\"message\":\"" + RefusalMessage + "\"}");

        private readonly HttpListener listener = new HttpListener();
        private readonly Thread worker;
        private volatile bool stopped;

        public RefusingLicenseServer(int port)
        {
            Port = port;
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            worker = new Thread(Serve) { IsBackground = true, Name = "LicenseServer.StandIn" };
            worker.Start();
        }

        public int Port { get; }

        public Uri BaseUri => new Uri("http://127.0.0.1:" + Port + "/");

        public void Dispose()
        {
            stopped = true;
            listener.Close();
        }

        private void Serve()
        {
            while (!stopped)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception) when (stopped)
                {
                    return;
                }
                catch (HttpListenerException)
                {
                    continue;
                }

                using (var response = context.Response)
                {
                    response.StatusCode = 403;
                    response.ContentType = "application/json";
                    response.ContentLength64 = Body.Length;
                    response.OutputStream.Write(Body, 0, Body.Length);
                }
            }
        }

        public static int Main(string[] args)
        {
            if (args.Length != 1 || !int.TryParse(args[0], out int port) || port < 1 || port > 65535)
            {
                Console.Error.WriteLine("usage: LicenseServer.StandIn <port>");
                return 2;
            }

            using (new RefusingLicenseServer(port))
            {
                Console.WriteLine("Licence server stand-in refusing on http://127.0.0.1:" + port + "/ (Enter or end of input stops it).");
                Console.ReadLine();
            }

            return 0;
        }
    }
}
