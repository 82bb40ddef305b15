// Stands in for Internet Explorer's driver, IEDriverServer.exe, which Selenium starts as "IEDriverServer.exe --port=N".
// It drives Debian's headless Chromium through Debian's chromedriver instead: it starts chromedriver on another free
// local port, relays every WebDriver request and answer between Selenium and chromedriver, and in the new-session
// request puts Chromium's capabilities in place of Internet Explorer's. Chromium resolves the portal's host name
// (ftp.uploads.example) to the UploadPortal stand-in at 127.0.0.1 and the port named by UPLOAD_PORTAL_PORT.
// chromedriver is ended when the session is deleted or /shutdown is asked; the program exits on /shutdown, which
// Selenium sends after deleting the session, or 10 seconds after the session was deleted.
namespace IEDriverServer
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;

    internal class Program
    {
        private const string PORTAL_HOST = "ftp.uploads.example";
        private const string PORTAL_PORT_VARIABLE = "UPLOAD_PORTAL_PORT";

        private static int Main(string[] args)
        {
            int port = 5555;
            // Only --port= is read here, and the default of 5555 is used otherwise. Other switches
            // that the real IEDriverServer accepts, such as --host, --log-level or --log-file, are
            // ignored.
            foreach (string arg in args)
            {
                if (arg.StartsWith("--port="))
                {
                    port = int.Parse(arg.Substring("--port=".Length));
                }
            }

            string portalPort = Environment.GetEnvironmentVariable(PORTAL_PORT_VARIABLE) ?? "443";
            string userDataDir = Path.Combine(Path.GetTempPath(), "IEDriverServer-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(userDataDir);

            string chromeDriverUrl = "http://127.0.0.1:" + FreePort();
            Process chromeDriver = Process.Start(new ProcessStartInfo("chromedriver", "--port=" + new Uri(chromeDriverUrl).Port) { UseShellExecute = false });
            HttpListener listener = new HttpListener();

            try
            {
                listener.Prefixes.Add("http://localhost:" + port + "/");
                listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                listener.Start();
                WaitUntilReady(chromeDriverUrl);
                Console.WriteLine("IEDriverServer stand-in listening on port {0}, relaying to chromedriver at {1}", port, chromeDriverUrl);

                bool sessionDeleted = false;
                while (true)
                {
                    // Once the session is deleted, Selenium asks /shutdown next: wait a little for it, then exit anyway.
                    IAsyncResult next = listener.BeginGetContext(null, null);
                    if (sessionDeleted && !next.AsyncWaitHandle.WaitOne(10000))
                    {
                        break;
                    }

                    HttpListenerContext context = listener.EndGetContext(next);
                    string method = context.Request.HttpMethod;
                    string path = context.Request.Url.AbsolutePath.TrimEnd('/');

                    if (path == "/shutdown")
                    {
                        Answer(context.Response, 200, "text/plain", Encoding.UTF8.GetBytes("Shutting down"));
                        break;
                    }

                    byte[] body;
                    using (MemoryStream buffer = new MemoryStream())
                    {
                        context.Request.InputStream.CopyTo(buffer);
                        body = buffer.ToArray();
                    }

                    if (method == "POST" && path == "/session")
                    {
                        // The capabilities that Selenium sent are dropped whole and replaced. The
                        // real IEDriverServer reads the requested capabilities, such as Internet
                        // Explorer options, from this request, so none of them take effect here.
                        body = Encoding.UTF8.GetBytes(ChromiumCapabilities(portalPort, userDataDir));
                    }

                    Relay(chromeDriverUrl + context.Request.Url.PathAndQuery, method, context.Request.ContentType, body, context.Response);

                    if (method == "DELETE" && Regex.IsMatch(path, "^/session/[^/]+$"))
                    {
                        StopChromeDriver(chromeDriver, chromeDriverUrl);
                        sessionDeleted = true;
                    }
                }
            }
            finally
            {
                StopChromeDriver(chromeDriver, chromeDriverUrl);
                listener.Close();
                try
                {
                    Directory.Delete(userDataDir, true);
                }
                catch (IOException)
                {
                }
            }

            return 0;
        }

        /// <summary>
        /// New-session request for chromedriver in place of the Internet Explorer one.
        /// </summary>
        private static string ChromiumCapabilities(string portalPort, string userDataDir)
        {
            string[] arguments =
            {
                "--headless", "--no-sandbox", "--disable-gpu", "--no-first-run", "--disable-background-networking",
                "--disable-component-update", "--disable-sync", "--ignore-certificate-errors",
                "--user-data-dir=" + userDataDir,
                "--host-resolver-rules=MAP " + PORTAL_HOST + " 127.0.0.1:" + portalPort,
            };

            return "{\"capabilities\":{\"alwaysMatch\":{\"browserName\":\"chrome\",\"goog:chromeOptions\":{"
                + "\"binary\":\"/usr/bin/chromium\",\"args\":[\"" + string.Join("\",\"", arguments) + "\"]}}}}";
        }

        /// <summary>
        /// Passes one request on to chromedriver and its answer back to Selenium.
        /// </summary>
        private static void Relay(string url, string method, string contentType, byte[] body, HttpListenerResponse response)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            request.Proxy = null;
            request.KeepAlive = false;
            request.Timeout = Timeout.Infinite;
            request.ReadWriteTimeout = Timeout.Infinite;
            if (method == "POST" || method == "PUT")
            {
                request.ContentType = contentType ?? "application/json; charset=utf-8";
                request.ContentLength = body.Length;
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }
            }

            HttpWebResponse answer;
            try
            {
                answer = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException exc)
            {
                answer = (HttpWebResponse)exc.Response;
                if (answer == null)
                {
                    Answer(response, 500, "text/plain", Encoding.UTF8.GetBytes(exc.Message));
                    return;
                }
            }

            using (answer)
            using (MemoryStream buffer = new MemoryStream())
            {
                answer.GetResponseStream().CopyTo(buffer);
                Answer(response, (int)answer.StatusCode, answer.ContentType, buffer.ToArray());
            }
        }

        private static void Answer(HttpListenerResponse response, int status, string contentType, byte[] body)
        {
            response.StatusCode = status;
            response.ContentType = contentType;
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
            response.Close();
        }

        private static void WaitUntilReady(string chromeDriverUrl)
        {
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(chromeDriverUrl + "/status");
                    request.Proxy = null;
                    request.GetResponse().Close();
                    return;
                }
                catch (WebException)
                {
                    Thread.Sleep(200);
                }
            }

            throw new TimeoutException("chromedriver did not start at " + chromeDriverUrl);
        }

        private static void StopChromeDriver(Process chromeDriver, string chromeDriverUrl)
        {
            if (chromeDriver.HasExited)
            {
                return;
            }

            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(chromeDriverUrl + "/shutdown");
                request.Proxy = null;
                request.GetResponse().Close();
            }
            catch (WebException)
            {
            }

            if (!chromeDriver.WaitForExit(5000))
            {
                chromeDriver.Kill();
            }
        }

        private static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }
}
