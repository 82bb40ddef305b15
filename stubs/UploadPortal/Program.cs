// Stands in for the upload portal at https://ftp.uploads.example/portal/ that 003_AutoUpload's Uploader drives
// through the browser: the usage agreement, the login form, and the home page with the upload form and the list of
// stored files, carrying the ids, class names, names and XPath that Uploader.cs looks for.
// HTTPS on 127.0.0.1 with a self-signed certificate made at start.
// Usage: dotnet UploadPortal.dll <port> <username> <password> <storage folder>
namespace UploadPortal
{
    using System;
    using System.Collections.Concurrent;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using Microsoft.AspNetCore.Builder;
    using Microsoft.AspNetCore.Hosting;
    using Microsoft.AspNetCore.Http;

    internal class Program
    {
        private const string AGREEMENT_PAGE =
            "<html><body><h1>Usage agreement</h1><p>This system is for authorised uploads only.</p>"
            + "<form method=\"post\" action=\"/portal/accept\"><input type=\"hidden\" id=\"isAccepted\" name=\"isAccepted\" value=\"true\">"
            + "<button type=\"submit\" class=\"hpui-primary-slim-button\">Accept</button></form></body></html>";

        private const string LOGIN_PAGE =
            "<html><body><h1>Log in</h1><form method=\"post\" action=\"/portal/login\">"
            + "<input type=\"text\" id=\"username\" name=\"username\"><input type=\"password\" id=\"password\" name=\"password\">"
            + "<button type=\"submit\" class=\"hpui-critical-button\">Log in</button></form></body></html>";

        private static readonly ConcurrentDictionary<string, string> Sessions = new ConcurrentDictionary<string, string>();

        private static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            string username = args[1];
            string password = args[2];
            string storage = Path.GetFullPath(args[3]);
            Directory.CreateDirectory(storage);

            WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
            builder.WebHost.ConfigureKestrel(options => options.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(SelfSignedCertificate())));
            WebApplication app = builder.Build();

            app.MapGet("/portal/", () => Results.Content(AGREEMENT_PAGE, "text/html"));

            app.MapPost("/portal/accept", async (HttpContext context) =>
            {
                IFormCollection form = await context.Request.ReadFormAsync();
                return Results.Content(form["isAccepted"] == "true" ? LOGIN_PAGE : AGREEMENT_PAGE, "text/html");
            });

            app.MapPost("/portal/login", async (HttpContext context) =>
            {
                IFormCollection form = await context.Request.ReadFormAsync();
                if (form["username"] != username || form["password"] != password)
                {
                    return Results.Content(LOGIN_PAGE, "text/html");
                }

                string session = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
                Sessions[session] = username;
                context.Response.Cookies.Append("portal", session);
                return Results.Redirect("/portal/home");
            });

            app.MapGet("/portal/home", (HttpContext context) =>
                LoggedIn(context) ? Results.Content(HomePage(storage), "text/html") : Results.Redirect("/portal/"));

            app.MapPost("/portal/upload", async (HttpContext context) =>
            {
                if (!LoggedIn(context))
                {
                    return Results.Redirect("/portal/");
                }

                IFormCollection form = await context.Request.ReadFormAsync();
                IFormFile file = form.Files["file"];
                if (file != null && file.Length > 0)
                {
                    using (FileStream stored = File.Create(Path.Combine(storage, Path.GetFileName(file.FileName))))
                    {
                        await file.CopyToAsync(stored);
                    }
                }

                return Results.Redirect("/portal/home");
            });

            app.MapGet("/portal/files/{name}", (HttpContext context, string name) =>
                LoggedIn(context) ? Results.File(Path.Combine(storage, Path.GetFileName(name)), "application/octet-stream", Path.GetFileName(name)) : Results.Redirect("/portal/"));

            app.Run();
        }

        private static bool LoggedIn(HttpContext context)
        {
            string session = context.Request.Cookies["portal"];
            return session != null && Sessions.ContainsKey(session);
        }

        /// <summary>
        /// Home page: the stored files as links, and the upload form whose submit input sits at
        /// /html/body/table[2]/tbody/tr/td/table/tbody/tr[3]/td/table/tbody/tr/td/fieldset/table/tbody/tr[2]/td[3]/input.
        /// </summary>
        private static string HomePage(string storage)
        {
            string links = string.Concat(Directory.GetFiles(storage).OrderBy(f => f).Select(f => Path.GetFileName(f)).Select(name =>
                "<a href=\"/portal/files/" + Uri.EscapeDataString(name) + "\">" + WebUtility.HtmlEncode(name) + "</a><br>"));

            return "<html><body><h1 id=\"ftpHome\">File transfer home</h1>"
                + "<table><tbody><tr><td>Upload portal</td></tr></tbody></table>"
                + "<table><tbody><tr><td><table><tbody>"
                + "<tr><td>Stored files</td></tr>"
                + "<tr><td>" + links + "</td></tr>"
                + "<tr><td><table><tbody><tr><td><fieldset><legend>Upload a file</legend><table><tbody>"
                + "<tr><td colspan=\"3\">Choose the file to upload.</td></tr>"
                + "<tr><td>File:</td><td><input type=\"file\" name=\"file\" form=\"upload\"></td><td><input type=\"submit\" value=\"Upload\" form=\"upload\"></td></tr>"
                + "</tbody></table></fieldset></td></tr></tbody></table></td></tr>"
                + "</tbody></table></td></tr></tbody></table>"
                + "<form id=\"upload\" method=\"post\" action=\"/portal/upload\" enctype=\"multipart/form-data\"></form>"
                + "</body></html>";
        }

        private static X509Certificate2 SelfSignedCertificate()
        {
            using (RSA key = RSA.Create(2048))
            {
                CertificateRequest request = new CertificateRequest("CN=ftp.uploads.example", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                using (X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1)))
                {
                    return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
                }
            }
        }
    }
}
