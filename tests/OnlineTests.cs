using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Elrivia.PointCloud.Online;
using Licensing.Ui;
using Xunit;
using S = Resources.StringPool;

/// <summary>The online stand-in (stubs/OnlineService) as a child process on free ports, with the request lines it prints.</summary>
public sealed class OnlineStandIn : IDisposable
{
    readonly Process process;
    readonly List<string> requests = new List<string>();
    public readonly string Http, Https, KeyId, PublicKey;

    public OnlineStandIn()
    {
        string bin = Path.Combine(Path.GetDirectoryName(Here()), "..", "stubs", "OnlineService", "bin");
        string exe = Directory.GetFiles(bin, "OnlineService.exe", SearchOption.AllDirectories).OrderByDescending(File.GetLastWriteTimeUtc).First();
        process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
        var first = new System.Threading.Tasks.TaskCompletionSource<string>();
        process.OutputDataReceived += (sender, e) => { if (!first.TrySetResult(e.Data)) lock (requests) requests.Add(e.Data); };
        process.BeginOutputReadLine();
        Assert.True(first.Task.Wait(120000) && first.Task.Result != null, "the online stand-in did not start");
        Dictionary<string, object> ready = Client.ParseJson(first.Task.Result);
        Http = (string)ready["http"]; Https = (string)ready["https"]; KeyId = (string)ready["keyId"]; PublicKey = (string)ready["publicKey"];
    }

    internal static string Here([CallerFilePath] string path = null) { return path; }
    public bool Saw(string request) { return OnlineTests.WaitFor(() => { lock (requests) return requests.Contains(request); }); }
    public void Dispose() { process.Kill(); process.Dispose(); }
}

public class OnlineTests : TempFolderTest, IClassFixture<OnlineStandIn>
{
    const string Product = "PointCloudConsole", Version = "1.0.0";
    const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    static readonly string SettingsPath = Path.Combine(Path.GetDirectoryName(typeof(Client).Assembly.Location), S.GetString8());
    readonly OnlineStandIn standIn;
    Form host;

    public OnlineTests(OnlineStandIn standIn) { this.standIn = standIn; Clean(); }
    public override void Dispose() { Clean(); base.Dispose(); }

    static void Clean()
    {
        File.Delete(SettingsPath);
        foreach (string part in new[] { S.GetString6(), S.GetString3(), S.GetString48() })
            if (Directory.Exists(Path.Combine(OnlineIntegration.UserDirectory, part))) Directory.Delete(Path.Combine(OnlineIntegration.UserDirectory, part), true);
    }

    internal static T WaitFor<T>(Func<T> probe)
    {
        for (DateTime until = DateTime.UtcNow.AddSeconds(30); ; Thread.Sleep(50))
        {
            T value = probe();
            if (value != null && !value.Equals(false)) return value;
            if (DateTime.UtcNow > until) throw new TimeoutException();
        }
    }

    /// <summary>The settings file the program reads beside the client DLL, pointing at the stand-in's https side.</summary>
    void WriteProgramSettings()
    {
        File.WriteAllText(SettingsPath, Client.ToJson(new Dictionary<string, object> { { "brokerUrl", standIn.Https },
            { "updates", new Dictionary<string, object> { { Product, new Dictionary<string, object> { { "manifestUrl", standIn.Https + "/update/manifest.json?version=2.0.0" } } } } } }));
    }

    /// <summary>A client in its loopback test mode (plain http to 127.0.0.1, the stand-in's key) whose manifest URL asks the stand-in for <paramref name="query"/>.</summary>
    Client Loopback(string query, string product = Product, string version = Version)
    {
        string path = Write(Guid.NewGuid().ToString("N") + ".json", Client.ToJson(new Dictionary<string, object> { { "brokerUrl", standIn.Http },
            { "updates", new Dictionary<string, object> { { product, new Dictionary<string, object> { { "manifestUrl", standIn.Http + "/update/manifest.json?" + query } } } } },
            { "loopbackTest", true }, { "testPublicKey", standIn.PublicKey }, { "testKeyId", standIn.KeyId } }));
        return new Client(product, version, path, true);
    }

    void Window(Action script)
    {
        var shown = new ManualResetEventSlim(); var ended = new ManualResetEventSlim();
        UiThread.Work.Add(() => { try { host = new Form(); host.Shown += delegate { shown.Set(); }; Application.Run(host); } finally { ended.Set(); } });
        Assert.True(shown.Wait(30000));
        try { Ui(() => { OnlineIntegration.Initialize(host, Product, Version); return 0; }); Ui(() => 0); script(); }
        finally { Ui(() => { host.Close(); return 0; }); Assert.True(ended.Wait(30000)); }
    }

    T Ui<T>(Func<T> work) { return (T)host.Invoke(work); }
    TForm Open<TForm>(Action show) where TForm : Form
    {
        Ui(() => host.BeginInvoke((MethodInvoker)(() => show())));
        return WaitFor(() => Ui(() => Application.OpenForms.OfType<TForm>().FirstOrDefault()));
    }
    string Message()
    {
        Form box = WaitFor(() => Ui(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm")));
        string text = Ui(() => { box.DialogResult = DialogResult.OK; return (string)box.GetType().GetField("msgbox_text", Hidden).GetValue(box); });
        WaitFor(() => Ui(() => !box.IsHandleCreated)); // its modal loop has ended: closing the host before would leave the host's loop running
        return text;
    }
    TControl Find<TControl>(Form form, string text = null) where TControl : Control { return Ui(() => form.Controls[0].Controls.OfType<TControl>().First(c => text == null || c.Text == text)); }
    void Click(Form form, string text) { Ui(() => { Find<Button>(form, text).PerformClick(); return 0; }); }
    string Status(Form form) { return Ui(() => ((Label)typeof(BusyForm).GetField("statusLabel", Hidden).GetValue(form)).Text); }
    static string Cache(string key) { return Client.GetStringValue(Client.ParseJson(File.ReadAllText(Path.Combine(OnlineIntegration.UserDirectory, S.GetString3(), Product + S.GetString87()))), key); }

    [Fact]
    public void LoginDialogChecksAgreementAndTokenActivatesAgainstTheRefusingBrokerAndServesASavedSession()
    {
        WriteProgramSettings();
        Window(() =>
        {
            ActivationForm login = Open<ActivationForm>(() => OnlineIntegration.ShowLogin(host));
            Click(login, S.GetString115());
            Assert.Equal(S.GetString119(), Status(login));
            Ui(() => Find<CheckBox>(login).Checked = true);
            Click(login, S.GetString115());
            Assert.Equal(S.GetString120(), Status(login));
            Ui(() => Find<TextBox>(login).Text = "ABCDE-FGHIJ-KLMNO");
            Click(login, S.GetString114());
            Assert.True(standIn.Saw("POST /v1/license/activate 400"));
            WaitFor(() => Status(login) == S.GetString40());
            Click(login, S.GetString117());
            WaitFor(() => Ui(() => login.IsDisposed));

            // Behind the licence check: the test saves a session itself, as a successful registration would.
            new Client(Product, Version).SaveSession(new Dictionary<string, object> { { "token", "stand-in-token" }, { "license", "试用版" } });
            login = Open<ActivationForm>(() => OnlineIntegration.ShowLogin(host));
            Assert.Equal(S.GetString108() + "试用版", Find<Label>(login).Text);
            Ui(() => Find<CheckBox>(login, S.GetString110()).Checked = true);
            Assert.Equal("True", Cache("enabled"));
            Click(login, S.GetString112());
            Assert.True(standIn.Saw("GET /v1/license/status 401"));
            WaitFor(() => Status(login) == S.GetString41());
            Click(login, S.GetString113());
            Assert.True(standIn.Saw("POST /v1/license/deactivate 401"));
            WaitFor(() => Ui(() => login.IsDisposed));
            Assert.Equal(S.GetString41(), Status(login));
            Assert.False(File.Exists(new Client(Product, Version).SessionPath));
        });
    }

    [Fact]
    public void CheckUpdatesSaysNotConfiguredThenRefusesTheStandInManifestByTheProductSignature()
    {
        Window(() =>
        {
            Ui(() => { OnlineIntegration.CheckUpdates(host, false); return 0; });
            Assert.Equal(S.GetString126() + Version + S.GetString137() + S.GetString50() + S.GetString133(), Message());
        });
        WriteProgramSettings();
        Window(() =>
        {
            Ui(() => { OnlineIntegration.CheckUpdates(host, false); return 0; });
            Assert.Equal(S.GetString126() + Version + S.GetString137() + S.GetString31() + S.GetString133(), Message());
            Assert.True(standIn.Saw("GET /update/manifest.json 200"));
        });
    }

    [Fact]
    public void LoopbackClientTakesANewerSignedManifestTheUpdateDialogSavesItsVerifiedPackageAndTheRestIsRefused()
    {
        string screened;
        using (Client client = Loopback("version=2.0.0"))
        {
            Manifest manifest = client.CheckForUpdate(out screened);
            Assert.Equal("2.0.0", manifest.Version);
            Window(() =>
            {
                ExportForm update = Open<ExportForm>(() => { using (var form = new ExportForm(client, manifest)) form.ShowDialog(host); });
                Button saveButton = Find<Button>(update, S.GetString130());
                Ui(() => saveButton.BeginInvoke((MethodInvoker)saveButton.PerformClick)); // the save dialog is modal: not awaited
                Form save = WaitFor(() => Ui(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "DialogForm")));
                Ui(() =>
                {
                    save.Controls.OfType<ComboBox>().First(c => c.Text.StartsWith(S.GetString153())).Text = PathOf("update.zip");
                    save.Controls.OfType<Button>().First(b => b.Text == "Save").PerformClick(); return 0;
                });
                WaitFor(() => Status(update) == S.GetString155());
                string path = Environment.GetEnvironmentVariable("PATH"), opened = FakeXdgOpen();
                Environment.SetEnvironmentVariable("PATH", Dir + ":" + Path.Combine(Path.GetDirectoryName(OnlineStandIn.Here()), "..", "stubs", "explorer") + ":" + path);
                try { Click(update, S.GetString156()); WaitFor(() => File.Exists(opened) && File.ReadAllText(opened).EndsWith("\n")); }
                finally { Environment.SetEnvironmentVariable("PATH", path); }
                Assert.Equal(Dir, File.ReadAllText(opened).Trim());
                Click(update, S.GetString131());
                WaitFor(() => Ui(() => update.IsDisposed));
            });
            Client.VerifyPackageHash(PathOf("update.zip"), manifest);
        }
        foreach (string bad in new[] { "size", "hash" })
            using (Client client = Loopback("version=2.0.0&bad=" + bad))
            {
                Manifest manifest = client.CheckForUpdate(out screened);
                Assert.Equal(S.GetString83(), Assert.Throws<InvalidDataException>(() => client.DownloadPackage(manifest, PathOf(bad + ".zip"), CancellationToken.None, null)).Message);
                Assert.Empty(Directory.GetFiles(Dir, bad + "*"));
            }
        foreach (Client client in new[] { Loopback("product=PointCloudConverter&version=2.0.0", "PointCloudConverter", "3.0.0"), Loopback("version=2.0.0&bad=expired"), Loopback("product=PointCloudConverter&version=2.0.0") })
            using (client) Assert.Equal(S.GetString74(), Assert.Throws<InvalidDataException>(() => client.CheckForUpdate(out screened)).Message);
        using (Client client = Loopback("version=2.0.0&bad=tamper")) Assert.ThrowsAny<CryptographicException>(() => client.CheckForUpdate(out screened));
    }

    [Fact]
    public void RecordUsageMovesTheCacheDatesAndTheRefusedSyncLosesNothing()
    {
        WriteProgramSettings();
        Window(() =>
        {
            var cache = (LicenseCache)typeof(OnlineIntegration).GetField("service", Hidden).GetValue(null);
            cache.SetEnabled(true);
            Assert.Equal("", Cache("lastChecked"));
            OnlineIntegration.RecordUsage();
            string today = DateTime.UtcNow.AddHours(8).ToString("yyyy-MM-dd");
            Assert.Equal(today, Cache("lastChecked"));
            if (NetworkInterface.GetIsNetworkAvailable()) Assert.True(standIn.Saw("POST /v1/usage/sync 400"));
            else Assert.Equal(today, Cache("lastRenewed"));
            Thread.Sleep(200);
            Assert.Equal(today, Cache("lastChecked"));
            Assert.Equal("", Cache("previousChecked"));
        });
    }

    [Fact]
    public void ClientRefusesManifestsAndAddressesThatBreakItsRules()
    {
        long now = 1700000000;
        using (var key = new RSACryptoServiceProvider(2048))
        {
            Func<string, object, string, string> envelope = (field, value, keyId) =>
            {
                var payload = new Dictionary<string, object> { { "product", Product }, { "platform", "windows-x64" }, { "channel", "stable" }, { "version", "2.0.0" },
                    { "url", "https://localhost/p.zip" }, { "sha256", new string('a', 64) }, { "size", 10 }, { "packageType", "zip" }, { "revision", 5 },
                    { "issuedUtc", now }, { "expiresUtc", now + 3600 }, { "notes", "" } };
                if (field != null) payload[field] = value;
                byte[] bytes = Encoding.UTF8.GetBytes(Client.ToJson(payload));
                return Client.ToJson(new Dictionary<string, object> { { "format", 1 }, { "keyId", keyId }, { "payload", Convert.ToBase64String(bytes) }, { "signature", Convert.ToBase64String(key.SignData(bytes, "SHA256")) } });
            };
            Func<string, string, Manifest> verify = (raw, publicKey) => Client.VerifyManifest(raw, Product, Version, "stable", publicKey, "k", 3, now);
            Assert.Equal("2.0.0", verify(envelope(null, null, "k"), key.ToXmlString(false)).Version);
            Assert.Equal(S.GetString31(), Client.SafeError(Record.Exception(() => Client.VerifyManifest(envelope(null, null, S.GetString19()), Product, Version, "stable", S.GetString52(), S.GetString19(), 0, now))));
            var refusals = new[] {
                Tuple.Create(envelope(null, null, "other"), S.GetString55()), Tuple.Create(envelope("platform", "linux-x64", "k"), S.GetString74()),
                Tuple.Create(envelope("revision", 2, "k"), S.GetString74()), Tuple.Create(envelope("issuedUtc", now + 600, "k"), S.GetString74()),
                Tuple.Create(envelope("expiresUtc", now + 8000000, "k"), S.GetString74()), Tuple.Create(envelope("sha256", "xyz", "k"), S.GetString74()),
                Tuple.Create(envelope("version", "0.9.0", "k"), S.GetString74()), Tuple.Create(envelope("packageType", "msi", "k"), S.GetString77()),
                Tuple.Create(envelope("url", "https://localhost/p.exe", "k"), S.GetString77()) };
            foreach (var refusal in refusals) Assert.Equal(refusal.Item2, Assert.Throws<InvalidDataException>(() => verify(refusal.Item1, key.ToXmlString(false))).Message);
        }
        // The program's client speaks https only; the loopback mode only http to this machine; unknown products and versions are refused.
        Assert.Equal(S.GetString26(), Assert.Throws<InvalidDataException>(() => new Client(Product, Version, Write("http.json", "{\"brokerUrl\":\"" + standIn.Http + "\"}"), false)).Message);
        Assert.Equal(S.GetString26(), Assert.Throws<InvalidDataException>(() => new Client(Product, Version, Write("remote.json", "{\"brokerUrl\":\"http://pointcloud.invalid\",\"loopbackTest\":true}"), true)).Message);
        Assert.Equal(S.GetString10(), Assert.Throws<ArgumentException>(() => new Client("Other", Version)).Message);
        Assert.Equal(S.GetString11(), Assert.Throws<ArgumentException>(() => new Client(Product, "latest")).Message);
        using (Client bare = new Client(Product, Version, PathOf("none.json"), false))
            Assert.Equal(S.GetString43(), Assert.Throws<InvalidDataException>(() => bare.PostJson(S.GetString145(), new Dictionary<string, object>(), null, CancellationToken.None)).Message);
        string older;
        using (Client client = Loopback("version=1.2.0", Product, "1.5.0"))
        {
            Assert.Null(client.CheckForUpdate(out older));
            Assert.Equal("1.2.0", older);
        }
        using (Client client = Loopback("version=2.0.0"))
        {
            Manifest manifest = client.CheckForUpdate(out older);
            Assert.Equal(S.GetString78(), Assert.Throws<InvalidDataException>(() => client.DownloadPackage(manifest, PathOf("update.msi"), CancellationToken.None, null)).Message);
            manifest.ExpiresUtc = 1;
            Assert.Equal(S.GetString79(), Assert.Throws<InvalidDataException>(() => client.DownloadPackage(manifest, PathOf("update.zip"), CancellationToken.None, null)).Message);
        }
    }
}
