using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;

// One test at a time: mono shares its file descriptors, its network-change socket and the WinForms thread across the process.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>A temporary folder per test and the program started as a user starts it.</summary>
public abstract class TempFolderTest : IDisposable
{
    protected readonly string Dir = Path.Combine(Path.GetTempPath(), "pointcloud-tests-" + Guid.NewGuid().ToString("N"));
    protected TempFolderTest() { Directory.CreateDirectory(Dir); }
    // Mono closes its netlink socket when the last NetworkChange handler goes (OnlineIntegration's, as each window closes) without
    // telling its I/O selector, and later sockets and files given that descriptor fail; one handler kept for the run keeps it open.
    static TempFolderTest() { System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += delegate { }; }
    public virtual void Dispose() { try { Directory.Delete(Dir, true); } catch (IOException) { } }
    protected string PathOf(string name) { return Path.Combine(Dir, name); }
    protected string Write(string name, string text) { string path = PathOf(name); File.WriteAllText(path, text); return path; }

    /// <summary>An <c>xdg-open</c> in the test's folder that records each target it is given; returns the record's path.</summary>
    protected string FakeXdgOpen()
    {
        string opened = PathOf("opened.txt");
        File.WriteAllText(PathOf("xdg-open"), "#!/bin/sh\necho \"$1\" >> '" + opened + "'\n");
        Process.Start("chmod", "+x " + PathOf("xdg-open")).WaitForExit();
        return opened;
    }

    /// <summary>Runs <c>PointCloudConsole.exe</c> with the arguments (under mono where the tests run on mono) and parses its JSON line.</summary>
    internal static (int Code, Dictionary<string, object> Json, string Error) Cli(params string[] arguments)
    {
        string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PointCloudConsole.exe");
        string quoted = string.Join(" ", arguments.Select(a => "\"" + a.Replace("\"", "\\\"") + "\""));
        bool mono = Type.GetType("Mono.Runtime") != null;
        var start = new ProcessStartInfo(mono ? "mono" : exe, mono ? "\"" + exe + "\" " + quoted : quoted)
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 };
        using (var process = Process.Start(start))
        {
            var error = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            string line = output.Split('\n').Select(l => l.Trim()).LastOrDefault(l => l.StartsWith("{"));
            return (process.ExitCode, line == null ? null : new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(line), output + error.Result);
        }
    }
}

/// <summary>
/// The tests' one UI thread: mono's WindowsFormsSynchronizationContext posts to the thread that made the first control
/// of the process, so every window of the tests lives here.
/// </summary>
internal static class UiThread
{
    internal static Exception HandlerError;
    internal static readonly BlockingCollection<Action> Work = Start();

    static BlockingCollection<Action> Start()
    {
        var work = new BlockingCollection<Action>();
        var thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            Application.ThreadException += (s, e) => HandlerError = HandlerError ?? e.Exception;
            foreach (Action action in work.GetConsumingEnumerable()) action();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return work;
    }
}
