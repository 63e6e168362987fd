/*
 * Fetches and checks signed update manifests, downloads update packages, and exchanges JSON with a
 * broker service, all through one guarded HTTP routine. The constructor reads a JSON configuration
 * that holds the broker endpoint and an update endpoint for each product, and every URL must pass
 * ResolveUri before it is used. CheckForUpdate downloads an RSA-signed envelope and hands it to
 * VerifyManifest, which checks the signature and the fields against the installed version and a
 * stored revision floor. DownloadPackage then streams the package to disk and checks its size and
 * SHA-256. Session data and the revision floor are stored encrypted with DPAPI for the current
 * user, and Dispose cancels a shared token and aborts every in-flight request.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Licensing.Ui;
using Resources;

namespace Elrivia.PointCloud.Online
{
    /// <summary>
    /// Holds the fields of a verified update payload as VerifyManifest fills them; the type checks
    /// nothing on its own.
    /// </summary>
    public sealed class Manifest
    {
        public string Product, Platform, Channel, Version, DownloadUrl, Sha256, Notes, PackageType;
        /// <summary>
        /// Size is the exact package length in bytes and also the download cap; Revision must not
        /// fall below the last stored revision; ExpiresUtc is in Unix seconds.
        /// </summary>
        public long Size, Revision, ExpiresUtc;
    }

    public sealed class Client : IDisposable
    {
        public readonly string Product, Version;
        /// <summary>
        /// Set at construction; VerifyManifest requires the payload channel to equal it exactly.
        /// </summary>
        internal readonly string Channel;
        /// <summary>
        /// BrokerURL and UpdateURL stay null when the configuration file is absent, which makes
        /// PostJson and CheckForUpdate throw InvalidDataException.
        /// </summary>
        private readonly string BrokerURL, UpdateURL, LoopbackAccount;
        /// <summary>
        /// True only when the caller asks for it and the configuration also carries the matching
        /// flag value; it widens what ResolveUri accepts and switches the signing key used in
        /// CheckForUpdate.
        /// </summary>
        private readonly bool allowLoopbackTest;
        private readonly string LoopbackFingerprint;
        /// <summary>
        /// Cancelled by Dispose; Request registers an abort on it for every request, and
        /// CheckForUpdate uses it as its only token.
        /// </summary>
        private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
        private readonly object requestGuard = new object();
        /// <summary>
        /// Requests currently in flight, guarded by requestGuard so that Dispose can abort them
        /// from another thread.
        /// </summary>
        private readonly List<HttpWebRequest> activeRequests = new List<HttpWebRequest>(); private bool disposed;
        public bool Disposed { get { return disposed; } private set { disposed = value; } }
        public string SessionPath { get { return Path.Combine(OnlineIntegration.UserDirectory, StringPool.GetString6(), StringPool.GetString7()); } }

        /// <summary>
        /// Reads the configuration from a path built from this assembly's folder, with loopback
        /// testing turned off.
        /// </summary>
        public Client(string product, string version) : this(product, version, Path.Combine(Path.GetDirectoryName(typeof(Client).Assembly.Location), StringPool.GetString8()), false) { }

        public Client(string product, string version, string configuration, bool allowLoopbackTest)
        {
            // Only two product names are accepted; any other name, or a version string that
            // System.Version cannot parse, fails before any file is read.
            if (product != StringPool.GetString9() && product != StringPool.GetString5()) throw new ArgumentException(StringPool.GetString10());
            Version parsed; if (!System.Version.TryParse(version, out parsed)) throw new ArgumentException(StringPool.GetString11());
            Product = product; Version = version; Channel = StringPool.GetString12();
            // Without a configuration file the client still constructs, but it has no endpoints,
            // no fingerprint and no account.
            if (!File.Exists(configuration)) return;
            Dictionary<string, object> settings = ParseJson(File.ReadAllText(configuration, Encoding.UTF8));
            // Trailing slashes are stripped so that PostJson can join a path directly onto the
            // broker URL.
            BrokerURL = GetStringValue(settings, StringPool.GetString13()).TrimEnd('/');
            Dictionary<string, object> updateObject = GetObject(settings, StringPool.GetString14());
            // The update URL is looked up under the product name inside the update section; a
            // missing section yields an empty dictionary and therefore the fallback string.
            Dictionary<string, object> productObject = GetObject(updateObject, product); UpdateURL = GetStringValue(productObject, StringPool.GetString15());
            this.allowLoopbackTest = allowLoopbackTest && GetStringValue(settings, StringPool.GetString16()) == StringPool.GetString17();
            // With loopback testing off, the fingerprint stays null and the account takes a fixed
            // value, which CheckForUpdate passes as the key id the envelope must carry.
            LoopbackFingerprint = this.allowLoopbackTest ? GetStringValue(settings, StringPool.GetString18()) : null; LoopbackAccount = this.allowLoopbackTest ? GetStringValue(settings, StringPool.GetString20()) : StringPool.GetString19();
            // Both endpoints are validated here, so a bad configuration fails the constructor
            // instead of the first request.
            if (!string.IsNullOrEmpty(BrokerURL)) ResolveUri(BrokerURL);
            if (!string.IsNullOrEmpty(UpdateURL)) ResolveUri(UpdateURL);
        }

        /// <summary>
        /// Accepts only absolute URIs that have no user info and no fragment and use the primary
        /// scheme. The second scheme is allowed only when loopback testing is on, and then only for
        /// three fixed host names. Anything else raises InvalidDataException, so the constructor,
        /// Request and CheckForUpdate all apply the same rule.
        /// </summary>
        internal Uri ResolveUri(string value)
        {
            Uri uri; if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || !string.IsNullOrEmpty(uri.UserInfo) ||
                !string.IsNullOrEmpty(uri.Fragment) || (uri.Scheme != StringPool.GetString21() && (!allowLoopbackTest || uri.Scheme != StringPool.GetString22() ||
                (uri.Host != StringPool.GetString23() && uri.Host != StringPool.GetString24() && uri.Host != StringPool.GetString25()))))
                throw new InvalidDataException(StringPool.GetString26());
            return uri;
        }

        /// <summary>
        /// Caps the input at 262144 characters and requires the top level to be a JSON object; an
        /// array or a scalar raises InvalidDataException.
        /// </summary>
        internal static Dictionary<string, object> ParseJson(string value)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            serializer.MaxJsonLength = 262144;
            Dictionary<string, object> result = serializer.DeserializeObject(value) as Dictionary<string, object>;
            if (result == null) throw new InvalidDataException(StringPool.GetString27());
            return result;
        }
        internal static string ToJson(object value) { return new JavaScriptSerializer().Serialize(value); }
        /// <summary>
        /// A missing key or a null value yields a fixed fallback string instead of throwing.
        /// </summary>
        internal static string GetStringValue(Dictionary<string, object> values, string name)
        {
            object value; return values.TryGetValue(name, out value) && value != null ? Convert.ToString(value, CultureInfo.InvariantCulture) : StringPool.GetString28();
        }
        /// <summary>
        /// Parses the text from GetStringValue, so a missing field fails the same way as text that
        /// is not a whole number.
        /// </summary>
        internal static long GetLong(Dictionary<string, object> values, string name)
        {
            long result; if (!long.TryParse(GetStringValue(values, name), out result)) throw new InvalidDataException(StringPool.GetString29());
            return result;
        }
        /// <summary>
        /// A missing value, or one that is not an object, gives a new empty dictionary, so lookups
        /// can be chained.
        /// </summary>
        internal static Dictionary<string, object> GetObject(Dictionary<string, object> values, string name)
        {
            object value; return values.TryGetValue(name, out value) && value is Dictionary<string, object> ? (Dictionary<string, object>)value : new Dictionary<string, object>();
        }
        /// <summary>
        /// Maps an exception to user-facing text. Cancellation and disposal share one message,
        /// InvalidDataException passes its own message through, cryptographic failures get a second
        /// message, and everything else gets a generic one.
        /// </summary>
        public static string SafeError(Exception error)
        {
            if (error is OperationCanceledException || error is ObjectDisposedException) return StringPool.GetString30();
            if (error is InvalidDataException) return error.Message;
            if (error is CryptographicException) return StringPool.GetString31();
            return StringPool.GetString32();
        }

        /// <summary>
        /// Buffers the whole response in memory; the callers pass small limits, 65536 bytes for
        /// broker calls and 262144 bytes for manifests.
        /// </summary>
        private byte[] Request(string url, string method, string body, string token, int maximum, CancellationToken local)
        {
            using (MemoryStream output = new MemoryStream())
            {
                Request(url, method, body, token, output, maximum, local, null);
                return output.ToArray();
            }
        }

        /// <summary>
        /// Sends one request and copies the response to output. The limit is enforced both against
        /// the declared Content-Length and against the bytes actually read, because a server may
        /// omit or understate that header. Redirects are refused, so the host contacted is the one
        /// whose URL passed ResolveUri.
        /// </summary>
        private void Request(string url, string method, string body, string token, Stream output, long limit, CancellationToken local, Action<long> progress)
        {
            if (Disposed) throw new ObjectDisposedException(StringPool.GetString33());
            // Adds TLS 1.2 to the process-wide protocol set and keeps the protocols that are
            // already enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(ResolveUri(url)); request.Method = method;
            request.AllowAutoRedirect = false; request.Timeout = 15000; request.ReadWriteTimeout = 15000; request.UserAgent = StringPool.GetString34() + Version;
            if (!string.IsNullOrEmpty(token)) request.Headers[HttpRequestHeader.Authorization] = StringPool.GetString35() + token;
            // The request is registered before any network call so that Dispose can abort it, and
            // the finally block always removes it.
            lock (requestGuard) activeRequests.Add(request);
            try
            {
                // Sets a hard overall deadline of 30 minutes when the limit exceeds 262144 bytes
                // and 30 seconds otherwise. For example, a 50000000-byte package gets 1800000 ms
                // and a broker call with a limit of 65536 gets 30000 ms. The abort shows up as a
                // WebException, which the catch block handles.
                using (Timer guard = new Timer(delegate(object ignored) { request.Abort(); }, null, limit > 262144 ? 1800000 : 30000, Timeout.Infinite))
                using (local.Register(request.Abort))
                using (cancellation.Token.Register(request.Abort))
                {
                    if (body != null)
                    {
                        byte[] bytes = Encoding.UTF8.GetBytes(body);
                        request.ContentType = StringPool.GetString36();
                        request.ContentLength = bytes.Length;
                        using (Stream stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
                    }
                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    {
                        // An unknown length is reported as -1 and passes this check, so the loop
                        // below enforces the limit instead.
                        if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > limit) throw new InvalidDataException(StringPool.GetString37());
                        using (Stream input = response.GetResponseStream())
                        {
                            byte[] buffer = new byte[65536]; long total = 0; int count;
                            while ((count = input.Read(buffer, 0, buffer.Length)) != 0)
                            {
                                // Cancellation is checked after each read of up to 65536 bytes,
                                // and progress receives the running total rather than the chunk
                                // size.
                                local.ThrowIfCancellationRequested(); cancellation.Token.ThrowIfCancellationRequested(); total += count;
                                if (total > limit) throw new InvalidDataException(StringPool.GetString38());
                                output.Write(buffer, 0, count); if (progress != null) progress(total);
                            }
                        }
                    }
                }
            }
            catch (WebException error)
            {
                // Aborts triggered by either token arrive as a WebException; they are turned back
                // into cancellation so that SafeError reports them as such.
                if (local.IsCancellationRequested || cancellation.IsCancellationRequested) throw new OperationCanceledException();
                HttpWebResponse response = error.Response as HttpWebResponse;
                if (response != null) using (response) {
                    // Only these three statuses get specific messages; timeouts, other status
                    // codes and connection failures all become a generic IOException.
                    if (response.StatusCode == (HttpStatusCode)429) throw new InvalidDataException(StringPool.GetString39());
                    if (response.StatusCode == HttpStatusCode.BadRequest) throw new InvalidDataException(StringPool.GetString40());
                    if (response.StatusCode == HttpStatusCode.Unauthorized) throw new InvalidDataException(StringPool.GetString41());
                }
                throw new IOException(StringPool.GetString42());
            }
            finally
            {
                lock (requestGuard) activeRequests.Remove(request);
            }
        }

        /// <summary>
        /// Sends body as JSON with one method when it is present, or no body with another method
        /// when it is null. The reply is capped at 65536 bytes and must parse as a JSON object.
        /// </summary>
        internal Dictionary<string, object> PostJson(string path, Dictionary<string, object> body, string token,
            CancellationToken local)
        {
            if (string.IsNullOrEmpty(BrokerURL)) throw new InvalidDataException(StringPool.GetString43());
            byte[] raw = Request(BrokerURL + path, body == null ? StringPool.GetString45() : StringPool.GetString44(), body == null ? null : ToJson(body),
                token, 65536, local);
            return ParseJson(Encoding.UTF8.GetString(raw));
        }

        internal Dictionary<string, object> LoadSession()
        {
            // Any failure, such as a missing file, data protected for another user or a corrupt
            // payload, yields an empty session instead of an exception.
            try { return ParseJson(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(SessionPath), LocalEntropy, DataProtectionScope.CurrentUser))); }
            catch { return new Dictionary<string, object>(); }
        }

        /// <summary>
        /// Writes to a uniquely named sibling file first and then replaces or moves it over the
        /// session file, so a failed write leaves the previous session intact. The finally block
        /// removes the temporary file if it still exists.
        /// </summary>
        internal void SaveSession(Dictionary<string, object> values)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SessionPath));
            byte[] protectedValues = ProtectedData.Protect(Encoding.UTF8.GetBytes(ToJson(values)), LocalEntropy, DataProtectionScope.CurrentUser);
            string temporary = SessionPath + StringPool.GetString46() + Guid.NewGuid().ToString(StringPool.GetString2()) + StringPool.GetString47();
            try
            {
                File.WriteAllBytes(temporary, protectedValues);
                if (File.Exists(SessionPath)) File.Replace(temporary, SessionPath, null); else File.Move(temporary, SessionPath);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
        /// <summary>
        /// After deletion, the next LoadSession returns an empty dictionary.
        /// </summary>
        internal void ClearSession() { if (File.Exists(SessionPath)) File.Delete(SessionPath); }
        /// <summary>
        /// Keeps one revision file per product, so each product has its own rollback floor.
        /// </summary>
        private string RevisionPath { get { return Path.Combine(OnlineIntegration.UserDirectory, StringPool.GetString48(), Product + StringPool.GetString49()); } }
        /// <summary>
        /// Returns the highest manifest revision accepted so far, or 0 when none is stored.
        /// Unreadable or non-numeric content raises CryptographicException, which stops the update
        /// check instead of resetting the floor.
        /// </summary>
        private long LastRevision()
        {
            if (!File.Exists(RevisionPath)) return 0;
            string text = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(RevisionPath), LocalEntropy, DataProtectionScope.CurrentUser));
            long result; if (!long.TryParse(text, out result)) throw new CryptographicException();
            return result;
        }

        /// <summary>
        /// Reports the verified offered version through screenedVersion even when no update is
        /// returned, so the caller can tell an equal version from an older one.
        /// </summary>
        internal Manifest CheckForUpdate(out string screenedVersion)
        {
            screenedVersion = null;
            if (string.IsNullOrEmpty(UpdateURL)) throw new InvalidDataException(StringPool.GetString50());
            // Uses only the client-wide token, so this check stops on Dispose and has no caller
            // token.
            string raw = Encoding.UTF8.GetString(Request(UpdateURL, StringPool.GetString45(), null, null, 262144, cancellation.Token));
            // For one product the version floor passed to VerifyManifest is a fixed value rather
            // than the installed version, so the comparison below decides instead.
            string expected = Product == StringPool.GetString5() ? StringPool.GetString51() : Version;
            Manifest manifest = VerifyManifest(raw, Product, expected, Channel,
                allowLoopbackTest ? LoopbackFingerprint : StringPool.GetString52(),
                LoopbackAccount,
                LastRevision(), DateTimeExtensions.ToUnixSeconds(DateTimeOffset.UtcNow));
            // The download URL must meet the same URI rules as the configured endpoints before
            // anything is recorded.
            ResolveUri(manifest.DownloadUrl);
            screenedVersion = manifest.Version;
            int comparision = new System.Version(screenedVersion).CompareTo(new System.Version(Version));
            // An older manifest returns null and leaves the stored revision untouched.
            if (comparision < 0) return null;
            Directory.CreateDirectory(Path.GetDirectoryName(RevisionPath));
            // The revision is stored for equal and newer versions alike, so a later manifest with
            // a lower revision fails VerifyManifest. For example, with 3.2.0 installed, an offer
            // of 3.2.0 at revision 14 stores 14 and returns null, while an offer of 3.3.0 at
            // revision 15 stores 15 and returns the manifest.
            File.WriteAllBytes(RevisionPath, ProtectedData.Protect(Encoding.UTF8.GetBytes(manifest.Revision.ToString(CultureInfo.InvariantCulture)), LocalEntropy, DataProtectionScope.CurrentUser));
            return comparision > 0 ? manifest : null;
        }

        /// <summary>
        /// Validates an envelope whose payload is base64-encoded JSON and whose signature covers
        /// the exact payload bytes; nothing in the payload is read until the signature checks out.
        /// The current time and the previous revision are passed in, so the method reads neither
        /// the clock nor any file.
        /// </summary>
        public static Manifest VerifyManifest(string raw, string product, string installedVersion, string channel, string publicKeyXml, string expectedKeyId, long previousRevision, long now)
        {
            Dictionary<string, object> envelope = ParseJson(raw);
            // The envelope format number must be exactly 1 and its key id must equal the expected
            // one before anything is decoded.
            if (GetLong(envelope, StringPool.GetString53()) != 1 || GetStringValue(envelope, StringPool.GetString54()) != expectedKeyId) throw new InvalidDataException(StringPool.GetString55());
            byte[] payloadBytes = Convert.FromBase64String(GetStringValue(envelope, StringPool.GetString56())), signature = Convert.FromBase64String(GetStringValue(envelope, StringPool.GetString57()));
            // The payload size is capped before verification, so oversized input is rejected
            // without being hashed.
            if (payloadBytes.Length > 65536) throw new InvalidDataException(StringPool.GetString58());
            using (RSACryptoServiceProvider verifier = new RSACryptoServiceProvider())
            {
                // Keeps the imported public key out of the persistent key store.
                verifier.PersistKeyInCsp = false;
                verifier.FromXmlString(publicKeyXml);
                // Keys shorter than 2048 bits are refused even if the signature would verify.
                if (verifier.KeySize < 2048 || !verifier.VerifyData(payloadBytes, CryptoConfig.MapNameToOID(StringPool.GetString59()), signature)) throw new CryptographicException();
            }
            Dictionary<string, object> payload = ParseJson(Encoding.UTF8.GetString(payloadBytes));
            Manifest result = new Manifest
            {
                Product = GetStringValue(payload, StringPool.GetString60()), Platform = GetStringValue(payload, StringPool.GetString61()), Channel = GetStringValue(payload, StringPool.GetString62()), Version = GetStringValue(payload, StringPool.GetString63()),
                DownloadUrl = GetStringValue(payload, StringPool.GetString64()), Sha256 = GetStringValue(payload, StringPool.GetString65()), Size = GetLong(payload, StringPool.GetString66()), PackageType = GetStringValue(payload, StringPool.GetString67()),
                Revision = GetLong(payload, StringPool.GetString68()), ExpiresUtc = GetLong(payload, StringPool.GetString69()), Notes = GetStringValue(payload, StringPool.GetString70())
            };
            long issued = GetLong(payload, StringPool.GetString71());
            Version offered, installed;
            // For example, with now = 1000000, issued may be at most 1000300 (300 seconds of clock
            // skew), the expiry must be later than both now and issued, and the expiry minus
            // issued may not exceed 7776000 seconds (90 days). Size must lie between 1 and
            // 2147483648 bytes, and the revision must be at least 1 and not below
            // previousRevision.
            if (result.Product != product || result.Platform != StringPool.GetString72() || result.Channel != channel || !System.Version.TryParse(result.Version, out offered) || !System.Version.TryParse(installedVersion, out installed) ||
                offered < installed || result.Revision < previousRevision || result.Revision < 1 ||
                issued > now + 300 || issued < 0 || result.ExpiresUtc <= now || result.ExpiresUtc <= issued ||
                result.ExpiresUtc - issued > 7776000 || result.Size < 1 || result.Size > 2147483648L ||
                !System.Text.RegularExpressions.Regex.IsMatch(result.Sha256, StringPool.GetString73()))
                throw new InvalidDataException(StringPool.GetString74());
            // Each product expects its own package type, and the download URL path must end in the
            // separator followed by that type, compared without regard to case.
            string expectedPackageType = product == StringPool.GetString9() ? StringPool.GetString76() : StringPool.GetString75();
            Uri packageUri;
            if (result.PackageType != expectedPackageType || !Uri.TryCreate(result.DownloadUrl, UriKind.Absolute, out packageUri) ||
                !string.Equals(Path.GetExtension(packageUri.AbsolutePath), StringPool.GetString46() + expectedPackageType, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(StringPool.GetString77());
            return result;
        }

        /// <summary>
        /// temporaryPath must carry the package type as its extension, and the manifest must not
        /// have expired. The body goes to a uniquely named partial file capped at manifest.Size,
        /// and only a file whose hash checks out is moved into place.
        /// </summary>
        internal void DownloadPackage(Manifest manifest, string temporaryPath, CancellationToken local, Action<long> progress)
        {
            if (!string.Equals(Path.GetExtension(temporaryPath), StringPool.GetString46() + manifest.PackageType, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(StringPool.GetString78());
            if (DateTimeExtensions.ToUnixSeconds(DateTimeOffset.UtcNow) >= manifest.ExpiresUtc) throw new InvalidDataException(StringPool.GetString79());
            string partial = temporaryPath + StringPool.GetString46() + Guid.NewGuid().ToString(StringPool.GetString2()) + StringPool.GetString80();
            try
            {
                // CreateNew fails if the partial name already exists, so a stale file is never
                // appended to.
                using (FileStream destination = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    Request(manifest.DownloadUrl, StringPool.GetString45(), null, null, destination, manifest.Size, local, progress);
                VerifyPackageHash(partial, manifest);
                local.ThrowIfCancellationRequested();
                // An existing destination is never overwritten; the finally block then removes the
                // partial file.
                if (File.Exists(temporaryPath)) throw new IOException(StringPool.GetString81());
                File.Move(partial, temporaryPath);
            }
            finally { if (File.Exists(partial)) File.Delete(partial); }
        }

        /// <summary>
        /// Compares the exact length first, then the SHA-256 as hex with separators stripped,
        /// against the manifest value without regard to case.
        /// </summary>
        internal static void VerifyPackageHash(string path, Manifest manifest)
        {
            using (FileStream input = File.OpenRead(path)) using (SHA256 hash = SHA256.Create())
                if (input.Length != manifest.Size || !string.Equals(BitConverter.ToString(hash.ComputeHash(input)).Replace(StringPool.GetString82(), StringPool.GetString28()), manifest.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException(StringPool.GetString83());
        }

        /// <summary>
        /// Can be called more than once. Cancelling the shared token fires the abort callbacks that
        /// Request registered, and the loop also aborts any request still listed.
        /// </summary>
        public void Dispose()
        {
            if (Disposed) return; Disposed = true;
            cancellation.Cancel();
            lock (requestGuard)
                foreach (HttpWebRequest request in activeRequests) request.Abort();
        }

        /// <summary>
        /// Extra entropy passed to every DPAPI protect and unprotect call for the session and
        /// revision files; both sides must use the same bytes or decryption fails.
        /// </summary>
        private static readonly byte[] LocalEntropy = Encoding.UTF8.GetBytes(StringPool.GetString84());
    }
}
