using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using Elrivia.PointCloud.Online;

namespace Licensing.Ui {
    internal sealed class LicenseCache : IDisposable {

        readonly Client client;
        readonly string cachePath;
        readonly Func<DateTime> clock;
        readonly Func<bool> canSync;

        readonly object syncLock = new object();
        string lastCheckedStamp;
        string lastRenewedStamp;
        long lastSyncTicks;
        int syncScheduled;
        volatile bool disposed;
        CancellationTokenSource syncCancel;

        internal LicenseCache(Client client, string directory, Func<DateTime> clock, Func<bool> canSync) {
            this.client = client;
            this.clock = clock;
            this.canSync = canSync;
            cachePath = Path.Combine(directory, client.Product + Resources.StringPool.GetString87());
        }

        internal bool Enabled {
            get {
                CacheEntry entry = ReadEntry();
                return entry != null && entry.isActive;
            }
        }

        CacheEntry ReadEntry() {
            try {
                using (FileStream stream = new FileStream(cachePath, FileMode.Open, FileAccess.Read,
                        FileShare.Read | FileShare.Delete))
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8)) {
                    if (stream.Length > 4096L) {
                        return null;
                    }
                    Dictionary<string, object> values = Client.ParseJson(reader.ReadToEnd());
                    Guid machineGuid;
                    if (!Guid.TryParseExact(Client.GetStringValue(values, Resources.StringPool.GetString88()), Resources.StringPool.GetString2(), out machineGuid)) {
                        return null;
                    }
                    CacheEntry entry = new CacheEntry();
                    entry.isActive = String.Equals(Client.GetStringValue(values, Resources.StringPool.GetString89()), Resources.StringPool.GetString90(),
                        StringComparison.OrdinalIgnoreCase);
                    entry.machineId = machineGuid.ToString(Resources.StringPool.GetString2());
                    entry.lastCheckedDate = ReadDate(values, Resources.StringPool.GetString91());
                    entry.lastRenewedDate = ReadDate(values, Resources.StringPool.GetString92());
                    entry.previousCheckedDate = ReadDate(values, Resources.StringPool.GetString93());
                    entry.previousRenewedDate = ReadDate(values, Resources.StringPool.GetString94());
                    return entry;
                }
            } catch (Exception) {
                return null;
            }
        }

        static string ReadDate(Dictionary<string, object> values, string key) {
            string text = Client.GetStringValue(values, key);
            DateTime parsed;
            if (!DateTime.TryParseExact(text, Resources.StringPool.GetString95(), CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out parsed)) {
                return Resources.StringPool.GetString28();
            }
            return text;
        }

        static string Later(string first, string second) {
            return String.CompareOrdinal(first, second) < 0 ? second : first;
        }

        FileStream AcquireLock() {
            int attempts = 0;
            while (true) {
                try {
                    return new FileStream(cachePath + Resources.StringPool.GetString96(), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                } catch (IOException) {
                    if (attempts == 3) {
                        throw;
                    }
                    Thread.Sleep(10);
                }
                attempts++;
            }
        }

        void WriteEntry(CacheEntry entry) {
            string tempPath = cachePath + Resources.StringPool.GetString46() + Guid.NewGuid().ToString(Resources.StringPool.GetString2()) + Resources.StringPool.GetString47();
            try {
                File.WriteAllText(tempPath, Client.ToJson(new Dictionary<string, object> {
                    { Resources.StringPool.GetString89(), entry.isActive },
                    { Resources.StringPool.GetString88(), entry.machineId },
                    { Resources.StringPool.GetString91(), entry.lastCheckedDate },
                    { Resources.StringPool.GetString92(), entry.lastRenewedDate },
                    { Resources.StringPool.GetString93(), entry.previousCheckedDate },
                    { Resources.StringPool.GetString94(), entry.previousRenewedDate }
                }), Encoding.UTF8);
                if (File.Exists(cachePath)) {
                    File.Replace(tempPath, cachePath, null);
                } else {
                    File.Move(tempPath, cachePath);
                }
            } finally {
                if (File.Exists(tempPath)) {
                    File.Delete(tempPath);
                }
            }
        }

        internal void SetEnabled(bool enabled) {
            if (this.disposed) {
                throw new ObjectDisposedException(Resources.StringPool.GetString97());
            }
            if (!enabled && !File.Exists(cachePath)) {
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(cachePath));
            using (this.AcquireLock()) {
                CacheEntry entry = this.ReadEntry();
                if (entry == null) {
                    if (File.Exists(cachePath)) {
                        throw new IOException(Resources.StringPool.GetString98());
                    }
                    entry = new CacheEntry {
                        machineId = Guid.NewGuid().ToString(Resources.StringPool.GetString2())
                    };
                }
                entry.isActive = enabled;
                if (!enabled) {
                    entry.lastCheckedDate = entry.lastRenewedDate = entry.previousCheckedDate = entry.previousRenewedDate = Resources.StringPool.GetString28();
                }
                this.WriteEntry(entry);
                this.lastCheckedStamp = this.lastRenewedStamp = null;
            }

            if (!enabled) {
                lock (this.syncLock) {
                    if (this.syncCancel != null) {
                        this.syncCancel.Cancel();
                    }
                }
            }
        }

        internal void RefreshCache() {
            if (this.disposed || !File.Exists(cachePath)) {
                return;
            }
            try {
                DateTime now = this.clock();
                string today = now.AddHours(8).ToString(Resources.StringPool.GetString95(), CultureInfo.InvariantCulture);
                bool offline = !this.canSync();
                if (this.lastCheckedStamp == today && (!offline || this.lastRenewedStamp == today)) {
                    if (!offline) {
                        this.ScheduleSync();
                    }
                    return;
                }
                using (this.AcquireLock()) {
                    CacheEntry entry = this.ReadEntry();
                    if (entry == null || !entry.isActive) {
                        return;
                    }
                    entry.lastCheckedDate = Later(entry.lastCheckedDate, today);
                    if (offline) {
                        entry.lastRenewedDate = Later(entry.lastRenewedDate, today);
                    }
                    this.WriteEntry(entry);
                    this.lastCheckedStamp = today;
                    if (offline) {
                        this.lastRenewedStamp = today;
                    }
                }
                if (!offline) {
                    this.ScheduleSync();
                }
            } catch (Exception) {
            }
        }

        internal void ScheduleSync() {
            if (this.disposed || !File.Exists(cachePath) || Interlocked.CompareExchange(ref this.syncScheduled, 1, 0) != 0) {
                return;
            }
            ThreadPool.QueueUserWorkItem(new WaitCallback(this.SyncWorker));
        }

        void SyncWithServer() {
            if (this.disposed || !this.canSync()) {
                return;
            }
            CacheEntry entry = this.ReadEntry();
            if (entry == null || !entry.isActive || String.IsNullOrEmpty(entry.lastCheckedDate)
                || (entry.lastCheckedDate == entry.previousCheckedDate && entry.lastRenewedDate == entry.previousRenewedDate)) {
                return;
            }
            DateTime now = this.clock();
            // Prevent repeated sweeps after a failed sync or network outage.
            if (this.lastSyncTicks != 0L && now.Ticks >= this.lastSyncTicks && now.Ticks - this.lastSyncTicks < TimeSpan.FromMinutes(2d).Ticks) {
                return;
            }

            DateTime localNow = now.AddHours(8);
            string cutoff = localNow.AddDays(-365d).ToString(Resources.StringPool.GetString95(), CultureInfo.InvariantCulture);
            if (String.CompareOrdinal(entry.lastCheckedDate, cutoff) < 0) {
                return;
            }
            string renewedDate = String.CompareOrdinal(entry.lastRenewedDate, cutoff) < 0 ? null : entry.lastRenewedDate;
            using (CancellationTokenSource cancel = new CancellationTokenSource()) {
                lock (this.syncLock) {
                    CacheEntry current = this.ReadEntry();
                    if (this.disposed || current == null || !current.isActive || current.machineId != entry.machineId) {
                        return;
                    }
                    this.lastSyncTicks = now.Ticks;
                    this.syncCancel = cancel;
                }
                try {
                    Dictionary<string, object> response = this.client.PostJson(Resources.StringPool.GetString99(), new Dictionary<string, object> {
                        { Resources.StringPool.GetString60(), this.client.Product },
                        { Resources.StringPool.GetString88(), entry.machineId },
                        { Resources.StringPool.GetString100(), 1 },
                        { Resources.StringPool.GetString91(), entry.lastCheckedDate },
                        { Resources.StringPool.GetString92(), renewedDate }
                    }, null, cancel.Token);
                    if (!String.Equals(Client.GetStringValue(response, Resources.StringPool.GetString101()), Resources.StringPool.GetString90(),
                            StringComparison.OrdinalIgnoreCase)) {
                        return;
                    }
                    CacheEntry latest = null;
                    using (this.AcquireLock()) {
                        latest = this.ReadEntry();
                        if (latest == null || !latest.isActive || latest.machineId != entry.machineId) {
                            return;
                        }
                        if (String.CompareOrdinal(latest.lastCheckedDate, entry.lastCheckedDate) >= 0) {
                            latest.previousCheckedDate = Later(latest.previousCheckedDate, entry.lastCheckedDate);
                        }
                        if (String.CompareOrdinal(latest.lastRenewedDate, entry.lastRenewedDate) >= 0) {
                            latest.previousRenewedDate = Later(latest.previousRenewedDate, entry.lastRenewedDate);
                        }
                        this.WriteEntry(latest);
                    }
                } finally {
                    bool lockTaken = false;
                    try {
                        Monitor.Enter(syncLock, ref lockTaken);
                        syncCancel = null;
                    } finally {
                        if (lockTaken) {
                            Monitor.Exit(syncLock);
                        }
                    }
                }
            }
        }

        public void Dispose() {
            lock (this.syncLock) {
                this.disposed = true;
                if (this.syncCancel != null) {
                    this.syncCancel.Cancel();
                }
            }
        }

        void SyncWorker(object state) {
            try {
                this.SyncWithServer();
            } catch (Exception) {
            } finally {
                Interlocked.Exchange(ref this.syncScheduled, 0);
            }
        }

        private sealed class CacheEntry {
            public bool isActive;
            public string machineId;
            public string lastCheckedDate;
            public string lastRenewedDate;
            public string previousCheckedDate;
            public string previousRenewedDate;
        }
    }
}
