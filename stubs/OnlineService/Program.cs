// Stand-in for the online services of Elrivia.PointCloud.Online: the licence broker and the update server.
// They are not the maker's servers (no address of those is known). Runs under mono on this machine only:
//   mono OnlineService.exe [--port N] [--settings FILE]
// http://127.0.0.1:N (the client's loopback test mode) and https://localhost:N+1 (the program's own client); with no port, two free ones.
// https: mono's HttpListener reads ~/.config/.mono/httplistener/<port>.cer and <port>.pvk; the first start makes one self-signed
// localhost certificate there with openssl and trusts it with "cert-sync --user" (which leaves it the only one the user store trusts).
// Licence broker: every request under /v1/ is refused (401 when it carries a bearer token, else 400).
// Update server: GET /update/manifest.json?product=P&version=V[&bad=expired|tamper|size|hash] gives a manifest signed with an RSA key
// made at start; GET /update/package.zip|msi?product=P&version=V gives the package whose real size and SHA-256 the manifest states.
// Prints one JSON line when ready (http, https, keyId, publicKey), then "METHOD path status" per request.
// --settings FILE writes the program's settings file (brokerUrl, updates.<product>.manifestUrl) pointing at the https side.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

static class OnlineService
{
    // The key id the product expects, so that its signature check, not the id check, is what refuses this stand-in's manifest.
    const string KeyId = "elrivia-update-2024";
    static readonly RSACryptoServiceProvider Key = new RSACryptoServiceProvider(2048) { PersistKeyInCsp = false };
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

    static int Main(string[] args)
    {
        int port = 0; string settings = null;
        for (int i = 0; i + 1 < args.Length; i += 2)
            if (args[i] == "--port") port = int.Parse(args[i + 1]); else if (args[i] == "--settings") settings = args[i + 1]; else { Console.Error.WriteLine("usage: OnlineService.exe [--port N] [--settings FILE]"); return 1; }
        int http = port == 0 ? FreePort() : port, https = port == 0 ? FreePort() : port + 1;
        PrepareCertificate(https);
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + http + "/");
        listener.Prefixes.Add("https://localhost:" + https + "/");
        listener.Start();
        File.Delete(Path.Combine(CertificateFolder, https + ".cer")); File.Delete(Path.Combine(CertificateFolder, https + ".pvk")); // read by Start
        string secure = "https://localhost:" + https;
        if (settings != null)
            File.WriteAllText(settings, Json.Serialize(new Dictionary<string, object> {
                { "brokerUrl", secure + "/" },
                { "updates", new[] { "PointCloudConsole", "PointCloudConverter" }.ToDictionary(p => p, p => (object)new Dictionary<string, object> { { "manifestUrl", secure + "/update/manifest.json?product=" + p + "&version=9.0.0" } }) } }));
        Console.WriteLine(Json.Serialize(new Dictionary<string, object> { { "http", "http://127.0.0.1:" + http }, { "https", secure }, { "keyId", KeyId }, { "publicKey", Key.ToXmlString(false) } }));
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            ThreadPool.QueueUserWorkItem(delegate { Handle(context); });
        }
    }

    static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop(); return port;
    }

    static readonly string CertificateFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "httplistener");

    static void PrepareCertificate(int port)
    {
        string dir = CertificateFolder, baseName = Path.Combine(dir, "elrivia-stand-in");
        Directory.CreateDirectory(dir);
        if (!File.Exists(baseName + ".pvk"))
        {
            Run("openssl", "req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=localhost -addext subjectAltName=DNS:localhost -keyout \"" + baseName + ".key\" -out \"" + baseName + ".pem\"");
            Run("openssl", "x509 -in \"" + baseName + ".pem\" -outform DER -out \"" + baseName + ".cer\"");
            // cert-sync makes the user store hold exactly this bundle; an older stand-in certificate under the same name is only
            // removed by the first call, so the second one adds this one.
            Run("cert-sync", "--user \"" + baseName + ".pem\""); Run("cert-sync", "--user \"" + baseName + ".pem\"");
            Run("openssl", "rsa -in \"" + baseName + ".key\" -outform PVK -pvk-none -out \"" + baseName + ".pvk\"");
        }
        File.Copy(baseName + ".cer", Path.Combine(dir, port + ".cer"), true);
        File.Copy(baseName + ".pvk", Path.Combine(dir, port + ".pvk"), true);
    }

    static void Run(string file, string arguments)
    {
        using (Process process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
        {
            string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0) throw new InvalidOperationException(file + " " + arguments + " failed: " + output);
        }
    }

    static void Handle(HttpListenerContext context)
    {
        HttpListenerRequest request = context.Request;
        string path = request.Url.AbsolutePath, product = request.QueryString["product"] ?? "PointCloudConsole", version = request.QueryString["version"] ?? "9.0.0";
        int status = 200; byte[] body;
        if (path.StartsWith("/v1/"))
        {
            status = request.Headers["Authorization"] != null ? 401 : 400;
            body = Encoding.UTF8.GetBytes("{\"error\":\"refused by the stand-in licence broker\"}");
        }
        else if (path == "/update/manifest.json") body = Manifest(request, product, version);
        else if (path.StartsWith("/update/package.")) body = Package(product, version);
        else { status = 404; body = new byte[0]; }
        Console.WriteLine(request.HttpMethod + " " + path + " " + status);
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        context.Response.ContentLength64 = body.Length;
        context.Response.OutputStream.Write(body, 0, body.Length);
        context.Response.Close();
    }

    static byte[] Package(string product, string version)
    {
        return Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("Elrivia stand-in update package " + product + " " + version + "\n", 1000)));
    }

    static byte[] Manifest(HttpListenerRequest request, string product, string version)
    {
        string bad = request.QueryString["bad"], type = product == "PointCloudConverter" ? "msi" : "zip";
        long now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds, issued = bad == "expired" ? now - 7200 : now;
        byte[] package = Package(product, version);
        string sha;
        using (SHA256 hash = SHA256.Create()) sha = BitConverter.ToString(hash.ComputeHash(bad == "hash" ? package.Concat(new byte[1]).ToArray() : package)).Replace("-", "");
        var payload = new Dictionary<string, object> {
            { "product", product }, { "platform", "windows-x64" }, { "channel", "stable" }, { "version", version },
            { "url", (request.IsSecureConnection ? "https://" : "http://") + request.Url.Authority + "/update/package." + type + "?product=" + product + "&version=" + version },
            { "sha256", sha }, { "size", package.Length + (bad == "size" ? 1 : 0) }, { "packageType", type }, { "revision", now },
            { "issuedUtc", issued }, { "expiresUtc", issued + 3600 }, { "notes", "Stand-in update " + version } };
        byte[] signed = Encoding.UTF8.GetBytes(Json.Serialize(payload));
        byte[] signature = Key.SignData(signed, "SHA256");
        if (bad == "tamper") { payload["version"] = "99.0.0"; signed = Encoding.UTF8.GetBytes(Json.Serialize(payload)); }
        return Encoding.UTF8.GetBytes(Json.Serialize(new Dictionary<string, object> {
            { "format", 1 }, { "keyId", KeyId }, { "payload", Convert.ToBase64String(signed) }, { "signature", Convert.ToBase64String(signature) } }));
    }
}
