/*
 * Binds one update client and one license cache to a WinForms control and drives automatic and
 * manual update checks from it. Initialize creates both, schedules a first sync and check once the
 * control has a handle, checks again after network availability returns, and tears everything down
 * when the control is disposed. Checks run on the thread pool, and their results are marshalled
 * back through Later, where the shared static flags are read and changed. A found update opens a
 * dialog at once, or waits while the host reports that it is busy.
 */
using System;
using System.IO;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Licensing.Ui;
using Resources;

namespace Elrivia.PointCloud.Online
{
    public static class OnlineIntegration
    {
        /// <summary>
        /// The control used to marshal work onto the UI thread; teardown clears it, after which
        /// Later drops any further callbacks.
        /// </summary>
        private static Control synchronization;
        private static Client client;
        private static LicenseCache service;
        /// <summary>
        /// Set before a check is queued and cleared in its marshalled callback; a request made
        /// while it is set does not start a second check.
        /// </summary>
        private static bool checking;
        /// <summary>
        /// The window of a manual request that arrived during a running check for the product
        /// CheckUpdates treats as startup; the result is shown there instead of being dropped
        /// silently.
        /// </summary>
        private static IWin32Window waitingWindow;
        /// <summary>
        /// True while the update dialog is open, so automatic checks and a second prompt are
        /// suppressed.
        /// </summary>
        private static bool showingUpdate;
        /// <summary>
        /// Time of the last automatic check; it throttles automatic checks and sets the delay of
        /// the network-triggered check.
        /// </summary>
        private static DateTime lastCheckUtc = DateTime.MinValue;
        /// <summary>
        /// Host hook that reports whether a prompt would interrupt work; Busy treats a hook that
        /// throws as busy.
        /// </summary>
        public static Func<bool> IsBusy;
        /// <summary>
        /// Clock passed to LicenseCache; the first Initialize sets it to DateTime.UtcNow if nothing
        /// else was assigned.
        /// </summary>
        private static Func<DateTime> UtcNow;

        public static string UserDirectory
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringPool.GetString0()); }
        }

        public static void Initialize(Form window, string product, string version) { Initialize((Control)window, product, version); }

        /// <summary>
        /// Runs once per live client, so a second call before the window is disposed does nothing.
        /// If building the client from the normal configuration throws, a client is built from a
        /// fresh GUID-named path under the temp folder instead. That path normally does not exist,
        /// so the client has no endpoints and its checks report its own InvalidDataException
        /// message rather than Initialize failing.
        /// </summary>
        public static void Initialize(Control window, string product, string version)
        {
            if (client != null) return;
            synchronization = window;
            try { client = new Client(product, version); }
            catch { client = new Client(product, version, Path.Combine(Path.GetTempPath(), StringPool.GetString1() + Guid.NewGuid().ToString(StringPool.GetString2())), false); }
            // The client and cache are captured in locals, so the handlers keep acting on this
            // pair even after the statics change.
            Client activeClient = client;
            service = new LicenseCache(activeClient, Path.Combine(UserDirectory, StringPool.GetString3()), UtcNow == null ? UtcNow = () => DateTime.UtcNow : UtcNow, NetworkInterface.GetIsNetworkAvailable);
            LicenseCache cache = service;
            networkHandler =
                delegate(object sender, NetworkAvailabilityEventArgs e)
                {
                    if (!e.IsAvailable || activeClient.Disposed) return;
                    // Waits until two minutes have passed since the last automatic check, but
                    // never less than 3 seconds. For example, a check 30 seconds ago gives 90000
                    // ms, and no check at all, or one more than 117 seconds ago, gives 3000 ms.
                    int delay = Math.Max(3000, (int)Math.Max(0.0, 120000 - (DateTime.UtcNow - OnlineIntegration.lastCheckUtc).TotalMilliseconds));
                    // Locks on the client to serialize with the closed handler, so no timer is
                    // created after teardown has disposed the old one.
                    lock (activeClient)
                    {
                        if (activeClient.Disposed) return;
                        // Replaces any pending wake timer, so repeated network events collapse
                        // into one check.
                        if (OnlineIntegration.networkWake != null) OnlineIntegration.networkWake.Dispose();
                        OnlineIntegration.networkWake = new System.Threading.Timer(delegate
                        {
                            Later(delegate
                            {
                                // The timer fires on a pool thread and Later moves the work to the
                                // UI thread; the reference check skips the work if the client has
                                // since been replaced.
                                if (ReferenceEquals(OnlineIntegration.client, activeClient)) { cache.ScheduleSync(); OnlineIntegration.CheckUpdates(window, true); }
                            });
                        }, null, delay, Timeout.Infinite);
                    }
                };
            // Runs when the window is disposed. Under the same lock it disposes the cache and
            // client, unhooks the network event and stops the timer, then resets the static state
            // only if it still belongs to this client.
            EventHandler closed = delegate
            {
                lock (activeClient)
                {
                    cache.Dispose(); activeClient.Dispose();
                    if (OnlineIntegration.networkHandler != null)
                        NetworkChange.NetworkAvailabilityChanged -= OnlineIntegration.networkHandler;
                    OnlineIntegration.networkHandler = null;
                    if (OnlineIntegration.networkWake != null) OnlineIntegration.networkWake.Dispose();
                    OnlineIntegration.networkWake = null;
                }
                if (OnlineIntegration.pendingPrompt != null) OnlineIntegration.pendingPrompt.Dispose();
                OnlineIntegration.pendingPrompt = null;
                if (ReferenceEquals(OnlineIntegration.client, activeClient))
                {
                    OnlineIntegration.client = null; OnlineIntegration.service = null;
                    OnlineIntegration.synchronization = null; OnlineIntegration.checking = false;
                    OnlineIntegration.waitingWindow = null; OnlineIntegration.showingUpdate = false;
                    OnlineIntegration.lastCheckUtc = DateTime.MinValue;
                }
            };
            MethodInvoker start = delegate { cache.ScheduleSync(); CheckUpdates(OnlineIntegration.synchronization, true); };
            NetworkChange.NetworkAvailabilityChanged += networkHandler;
            window.Disposed += closed;
            // BeginInvoke needs a handle, so without one the first sync and check wait for
            // HandleCreated. That handler removes itself and skips the start if the window has
            // been disposed or another window has taken over.
            if (window.IsHandleCreated) synchronization.BeginInvoke(start);
            else
            {
                EventHandler handleCreated = null;
                handleCreated = delegate
                {
                    window.HandleCreated -= handleCreated;
                    if (ReferenceEquals(synchronization, window) && !window.IsDisposed) window.BeginInvoke(start);
                };
                window.HandleCreated += handleCreated;
            }
        }

        /// <summary>
        /// Throws before Initialize has run and after the window has been disposed.
        /// </summary>
        public static void ShowLogin(IWin32Window window)
        {
            if (client == null) throw new InvalidOperationException(StringPool.GetString4());
            using (ActivationForm login = new ActivationForm(client, service)) login.ShowDialog(window);
        }

        public static void RecordUsage()
        {
            // Reads the static once, so a concurrent teardown cannot set it to null between the
            // check and the call.
            LicenseCache cache = service;
            if (cache != null) cache.RefreshCache();
        }

        private static bool Busy() { try { return IsBusy != null && IsBusy(); } catch { return true; } }
        private static System.Windows.Forms.Timer pendingPrompt;
        private static NetworkAvailabilityChangedEventHandler networkHandler;
        private static System.Threading.Timer networkWake;

        /// <summary>
        /// Posts invoker to the UI thread and drops it silently when the control is gone or has no
        /// handle, or when the client has been disposed by the time the work runs. Catching
        /// InvalidOperationException covers a handle destroyed between the check and BeginInvoke.
        /// </summary>
        private static void Later(MethodInvoker invoker)
        {
            if (synchronization == null || synchronization.IsDisposed || !synchronization.IsHandleCreated) return;
            try { synchronization.BeginInvoke((MethodInvoker)delegate { if (synchronization != null && client != null && !synchronization.IsDisposed && !client.Disposed) invoker(); }); }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Automatic checks are skipped while a prompt is shown or pending and are throttled to one
        /// per 119 seconds; manual checks are not throttled. While a check is running, a manual
        /// request for the startup product only changes where that result is shown.
        /// </summary>
        public static void CheckUpdates(IWin32Window window, bool automatic)
        {
            if (client == null || client.Disposed || (automatic && (showingUpdate || pendingPrompt != null))) return;
            bool startup = client.Product == StringPool.GetString5();
            if (checking)
            {
                if (!automatic && startup) OnlineIntegration.waitingWindow = window;
                return;
            }
            // A manual check cancels any deferred prompt, so the fresh result replaces it.
            if (!automatic && startup && pendingPrompt != null) { pendingPrompt.Dispose(); pendingPrompt = null; }
            if (automatic && (DateTime.UtcNow - lastCheckUtc).TotalSeconds < 119) return;
            if (automatic) lastCheckUtc = DateTime.UtcNow;
            Client activeClient = client;
            checking = true;
            ThreadPool.QueueUserWorkItem(delegate
            {
                Manifest available = null; string fault = null; string screenedVersion = null;
                // Any exception is reduced to a message by SafeError; screenedVersion may still be
                // set when no update is returned.
                try { available = activeClient.CheckForUpdate(out screenedVersion); } catch (Exception error) { fault = Client.SafeError(error); }
                Later(delegate
                {
                    if (!ReferenceEquals(OnlineIntegration.client, activeClient)) return;
                    OnlineIntegration.checking = false;
                    // Automatic results stay silent unless a manual request joined the running
                    // check.
                    bool quiet = automatic && OnlineIntegration.waitingWindow == null;
                    IWin32Window target = OnlineIntegration.waitingWindow == null ? window : OnlineIntegration.waitingWindow;
                    OnlineIntegration.waitingWindow = null;
                    if (fault != null || available == null)
                    {
                        if (quiet) return;
                        string message = fault == null ? StringPool.GetString134() : fault + (startup ? StringPool.GetString133() : StringPool.GetString132());
                        if (startup)
                        {
                            // When the check succeeded but the offered version is below the
                            // installed one, a different message naming the offered version is
                            // used.
                            if (fault == null && new Version(screenedVersion) < new Version(activeClient.Version))
                                message = StringPool.GetString135() + screenedVersion + StringPool.GetString136();
                            message = StringPool.GetString126() + activeClient.Version + StringPool.GetString137() + message;
                        }
                        MessageBox.Show(target, message, StringPool.GetString138(), MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                    MethodInvoker prompt = delegate
                    {
                        // Checks again at display time, because the prompt may run later from the
                        // timer.
                        if (activeClient.Disposed || showingUpdate) return;
                        showingUpdate = true;
                        try { using (ExportForm form = new ExportForm(activeClient, available)) form.ShowDialog(target); }
                        finally { showingUpdate = false; }
                    };
                    // When the result is quiet and the host is busy, a UI timer retries every 2
                    // seconds and shows the prompt on the first tick where Busy is false. While
                    // that timer exists, further automatic checks are skipped.
                    if (quiet && Busy())
                    {
                        if (pendingPrompt != null) pendingPrompt.Dispose();
                        pendingPrompt = new System.Windows.Forms.Timer();
                        pendingPrompt.Interval = 2000;
                        pendingPrompt.Tick += delegate
                        {
                            if (!Busy()) { pendingPrompt.Stop(); pendingPrompt.Dispose(); pendingPrompt = null; prompt(); }
                        };
                        pendingPrompt.Start();
                    }
                    else prompt();
                });
            });
        }
    }
}

namespace Licensing.Ui
{
    internal static class DateTimeExtensions
    {
        /// <summary>
        /// Returns whole seconds since the Unix epoch; the cast truncates toward zero.
        /// </summary>
        internal static long ToUnixSeconds(this DateTimeOffset value)
        {
            return (long)(value.UtcDateTime - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }
    }
}
