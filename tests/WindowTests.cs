using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Drives MainForm as ConversionHelpers.Main creates it (new MainForm()) on one UI thread, under Xvfb.
public class WindowTests : TempFolderTest
{
    const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    static readonly Type FormType = typeof(PointCloudConsole.MainForm);

    // xunit shadow-copies the program; its dwmapi stand-in must sit beside the copy, as it sits beside the program.
    static WindowTests() => File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "libdwmapi.so"), Path.Combine(Path.GetDirectoryName(FormType.Assembly.Location), "libdwmapi.so"), true);
    static string S(int index) => (string)typeof(PointCloudConsole.StringPool).GetMethod("GetString" + index, Any).Invoke(null, null);
    static T Get<T>(Form form, string field) => (T)FormType.GetField(field, Any).GetValue(form);
    static void Call(Form form, string method, params object[] args) => FormType.GetMethod(method, Any).Invoke(form, args.Length == 0 ? new object[] { null, EventArgs.Empty } : args);
    static string Status(Form form) => Get<Label>(form, "statusLabel").Text;
    static string AppData => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), S(88));

    static void Pump(Func<bool> done, int seconds = 120)
    {
        DateTime until = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            if (UiThread.HandlerError != null) ExceptionDispatchInfo.Capture(UiThread.HandlerError).Throw();
            if (DateTime.UtcNow > until) throw new TimeoutException();
            Application.DoEvents();
            Thread.Sleep(5);
        }
    }

    static void OnUiThread(Action<Form> body)
    {
        Exception error = null;
        using (var done = new ManualResetEventSlim())
        {
            UiThread.Work.Add(() =>
            {
                UiThread.HandlerError = null;
                try
                {
                    using (Form form = new PointCloudConsole.MainForm())
                    {
                        form.Show();
                        Pump(() => form.Visible && form.IsHandleCreated);
                        body(form);
                        Pump(() => form.IsDisposed || !Get<System.ComponentModel.BackgroundWorker>(form, "worker").IsBusy);
                    }
                    Application.DoEvents();
                    if (UiThread.HandlerError != null) ExceptionDispatchInfo.Capture(UiThread.HandlerError).Throw();
                }
                catch (Exception e) { error = e is TargetInvocationException ? e.InnerException : e; }
                finally { done.Set(); }
            });
            done.Wait();
        }
        if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
    }

    // Runs open() (a modal dialog or a check that shows one later), lets onDialog act on the first new form, then closes it.
    static string Dialog(Action open, Action<Form> onDialog)
    {
        var before = new HashSet<Form>(Application.OpenForms.Cast<Form>());
        Form seen = null; string seenType = null;
        var timer = new System.Windows.Forms.Timer { Interval = 200 };
        timer.Tick += (s, e) =>
        {
            Form form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => !before.Contains(f) && f.Visible);
            if (form == null || seen != null) return;
            seen = form; seenType = form.GetType().Name; timer.Stop();
            onDialog(form);
            if (!form.IsDisposed && form.Visible) form.Close();
        };
        timer.Start();
        try
        {
            open();
            Pump(() => seen != null && (seen.IsDisposed || !seen.Visible), 60);
        }
        finally { timer.Dispose(); }
        return seenType;
    }

    static Control Find(Control parent, Func<Control, bool> match) =>
        parent.Controls.Cast<Control>().Select(c => match(c) ? c : Find(c, match)).FirstOrDefault(c => c != null);

    static void Click(Form form, string text) => ((Button)Find(form, c => c is Button && c.Text == text)).PerformClick();

    string WriteXyz(string name, int count)
    {
        string path = PathOf(name);
        using (var writer = new StreamWriter(path))
            for (int i = 0; i < count; i++) writer.WriteLine(i % 100 + " " + i / 100 % 100 + " " + i / 10000);
        return path;
    }

    static void Drop(Form form, params string[] paths) =>
        Call(form, "OnDragDropFiles", null, new DragEventArgs(new DataObject(DataFormats.FileDrop, paths), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));

    [Fact]
    public void Start_OpensWithCaptionAndVersion()
    {
        OnUiThread(form =>
        {
            string version = PointCloudConsole.ConversionHelpers.Version;
            Assert.Equal(S(179) + S(226) + version, form.Text);
            Assert.NotNull(System.Version.Parse(version));
            Assert.Equal(S(121), Status(form));
            Assert.False(Get<Button>(form, "convertButton").Enabled);
        });
    }

    [Fact]
    public void Inputs_DialogDropRemoveClearAndOutputFolder()
    {
        string a = WriteXyz("a.xyz", 3), b = WriteXyz("b.xyz", 3), c = WriteXyz("c.xyz", 3);
        OnUiThread(form =>
        {
            var list = Get<ListBox>(form, "inputList");
            var output = Get<TextBox>(form, "outputDirectoryBox");
            Drop(form, a, b, PathOf("missing.xyz"), a);
            Assert.Equal(new[] { a, b }, list.Items.Cast<string>());
            Assert.Equal(PathOf(S(132)), output.Text);

            Dialog(() => Call(form, "OnAddFilesClick"), dialog =>
            {
                Assert.Equal(S(222), dialog.Text);
                Find(dialog, x => x is ComboBox && ((ComboBox)x).DropDownStyle == ComboBoxStyle.DropDown).Text = c;
                ((Button)Find(dialog, x => x is Button && x.Text == "Open")).PerformClick();
            });
            Assert.Equal(new[] { a, b, c }, list.Items.Cast<string>());

            list.SelectedIndex = 1;
            Assert.True(Get<Button>(form, "removeFilesButton").Enabled);
            Get<Button>(form, "removeFilesButton").PerformClick();
            Assert.Equal(new[] { a, c }, list.Items.Cast<string>());
            Get<Button>(form, "clearFilesButton").PerformClick();
            Assert.Empty(list.Items);
            Assert.False(Get<Button>(form, "convertButton").Enabled);

            output.Text = Dir;
            Dialog(() => Click(form, S(198)), dialog => ((Button)Find(dialog, x => x is Button && x.Text == "OK")).PerformClick());
            Assert.Equal(Dir, output.Text.TrimEnd('/'));
        });
    }

    [Fact]
    public void Validation_ErrorsShowInStatusLine()
    {
        OnUiThread(form =>
        {
            Call(form, "OnConvertClick");
            Assert.Equal(S(139) + S(133), Status(form));
            Drop(form, WriteXyz("a.xyz", 3));
            Get<TextBox>(form, "outputDirectoryBox").Text = " ";
            Call(form, "OnConvertClick");
            Assert.Equal(S(139) + S(134), Status(form));
            Get<TextBox>(form, "outputDirectoryBox").Text = Dir;
            Get<TextBox>(form, "multiplierBox").Text = "abc";
            Call(form, "OnConvertClick");
            Assert.Equal(S(139) + S(60) + S(5) + S(6), Status(form));
            Assert.True(Get<Button>(form, "convertButton").Enabled);
            Assert.False(Get<Button>(form, "cancelButton").Enabled);
            Assert.True(Get<TextBox>(form, "logBox").Visible);
        });
    }

    [Fact]
    public void Convert_TwoInputsToVpcAndAz_WithPanelOptions()
    {
        string output = PathOf("out");
        OnUiThread(form =>
        {
            Drop(form, WriteXyz("a.xyz", 5), WriteXyz("b.xyz", 7));
            Get<TextBox>(form, "outputDirectoryBox").Text = output;
            Click(form, S(203));
            Get<CheckBox>(form, "combineCheck").Checked = true;
            Get<TextBox>(form, "combinedNameBox").Text = "both";
            Get<TextBox>(form, "multiplierBox").Text = "2";
            Get<ComboBox>(form, "sourceUnitCombo").SelectedIndex = 1;
            Get<Button>(form, "convertButton").PerformClick();
            Assert.False(Get<Button>(form, "convertButton").Enabled);
            Assert.True(Get<Button>(form, "cancelButton").Enabled);
            Pump(() => Get<Button>(form, "convertButton").Enabled);
            string log = Get<TextBox>(form, "logBox").Text;
            Assert.StartsWith(S(158) + S(160) + "1" + S(161) + "0", Status(form));
            Assert.Contains(S(150) + Path.Combine(output, "both.vpc") + S(151) + "12", log);
            using (var vpc = new Elrivia.PointCloud.VpcFormat.Vpc17PagedReader(Path.Combine(output, "both.vpc")))
                Assert.Equal(6 * 0.001 * 2, Enumerable.Range(0, vpc.NodeCount).SelectMany(vpc.ReadNode).Max(p => p.X), 4); // millimetres, times 2
            Assert.Equal(100, Get<PointCloudConsole.ThemedProgressBar>(form, "progressBar").Value);
            Assert.True(Get<Button>(form, "openOutputButton").Enabled);
            string lastRun = File.ReadAllText(Path.Combine(AppData, S(167)));
            Assert.Contains(Status(form) + S(138) + log, lastRun);

            Get<RadioButton>(form, "azRadio").Checked = true;
            Get<CheckBox>(form, "combineCheck").Checked = false;
            Get<CheckBox>(form, "customNameCheck").Checked = true;
            Get<TextBox>(form, "combinedNameBox").Text = "part";
            Get<Button>(form, "convertButton").PerformClick();
            Pump(() => Get<Button>(form, "convertButton").Enabled);
            log = Get<TextBox>(form, "logBox").Text;
            Assert.True(Status(form).StartsWith(S(158) + S(160) + "2" + S(161) + "0"), log);
            Assert.Contains(S(150) + Path.Combine(output, "part-001.az") + S(151) + "5", log);
            Assert.Contains(S(150) + Path.Combine(output, "part-002.az") + S(151) + "7", log);
        });
    }

    [Fact]
    public void Cancel_ThenCloseWhileRunning()
    {
        string big = WriteXyz("big.xyz", 300000);
        OnUiThread(form =>
        {
            Drop(form, big);
            Get<Button>(form, "convertButton").PerformClick();
            Get<Button>(form, "cancelButton").PerformClick();
            Assert.Equal(S(147), Status(form));
            Pump(() => Get<Button>(form, "convertButton").Enabled);
            Assert.StartsWith(S(159) + S(160) + "0", Status(form));
            Assert.EndsWith(S(166), Get<TextBox>(form, "logBox").Text);

            Get<Button>(form, "convertButton").PerformClick();
            form.Close();
            Assert.False(form.IsDisposed);
            Assert.Equal(S(148), Status(form));
            Pump(() => form.IsDisposed);
        });
    }

    [Fact]
    public void Theme_SavedAndRestored_OptionsToggleAndReset()
    {
        string settings = Path.Combine(AppData, S(89));
        string saved = File.Exists(settings) ? File.ReadAllText(settings) : null;
        try
        {
            if (saved != null) File.Delete(settings);
            OnUiThread(form =>
            {
                Assert.Equal(S(129), Get<Button>(form, "themeButton").Text);
                Get<Button>(form, "themeButton").PerformClick();
                Assert.Equal(S(171), File.ReadAllText(settings));
            });
            OnUiThread(form =>
            {
                Assert.Equal(S(173), Get<Button>(form, "themeButton").Text);
                Assert.Equal(S(175), Get<Button>(form, "themeButton").AccessibleName);
                Get<Button>(form, "themeButton").PerformClick();
                Assert.Equal(S(172), File.ReadAllText(settings));

                var options = Get<TableLayoutPanel>(form, "optionsPanel");
                Assert.False(options.Visible);
                Click(form, S(203));
                Assert.True(options.Visible);
                Get<TextBox>(form, "multiplierBox").Text = "3";
                Get<CheckBox>(form, "combineCheck").Checked = true;
                Assert.Equal(S(178), Get<Label>(form, "namingHintLabel").Text);
                Click(form, S(215));
                Assert.Equal(S(107), Get<TextBox>(form, "multiplierBox").Text);
                Assert.False(Get<CheckBox>(form, "combineCheck").Checked);
                Assert.Equal(S(176), Get<Label>(form, "namingHintLabel").Text);
                Click(form, S(227));
                Assert.False(options.Visible);
            });
        }
        finally
        {
            if (saved != null) File.WriteAllText(settings, saved); else File.Delete(settings);
        }
    }

    [Fact]
    public void Links_HelpDocument_LoginAndUpdates()
    {
        string bin = Dir, opened = FakeXdgOpen();
        string path = Environment.GetEnvironmentVariable("PATH");
        string help = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, S(217), S(218));
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            OnUiThread(form =>
            {
                Call(form, "OnHelpLinkClicked", null, null);
                Pump(() => File.Exists(opened) && File.ReadAllText(opened).EndsWith("\n"), 20);
                Assert.Equal(help, File.ReadAllText(opened).Trim());
                Assert.Equal(S(121), Status(form));
                File.Move(help, help + ".moved");
                try { Call(form, "OnHelpLinkClicked", null, null); }
                finally { File.Move(help + ".moved", help); }
                Assert.Equal(S(220) + S(219), Status(form));

                Assert.Equal("ActivationForm", Dialog(() => Get<Button>(form, "loginButton").PerformClick(), dialog => { }));
                Assert.Equal("MessageBoxForm", Dialog(() => Get<Button>(form, "updatesButton").PerformClick(), dialog => { }));
            });
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }
}
