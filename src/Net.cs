/*
 * Fetches the release manifest over HTTPS, validates it into a Release, and streams the release
 * archive to disk while hashing it. InitTls changes the process-wide protocol set and so must run
 * before any request. FetchManifest reads the whole response as text and hands it to
 * ParseEnvelope. The Release it returns then drives Download, which takes its URL, expected byte
 * count and SHA-256 from that Release. Both network calls register the cancellation token to abort
 * their request, so cancelling also interrupts a blocked read, not just the loop's own checks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace WraeclastKitSetup {
    /// <summary>
    /// The release a manifest describes.
    /// </summary>
    internal class Release {
        /// <summary>
        /// Filled only by ParseEnvelope; Sha256 may be hex of either case, since Download compares
        /// it case-insensitively.
        /// </summary>
        public string Version, Url, Sha256;
        /// <summary>
        /// ParseEnvelope refuses anything outside 1..Const.MaxArchive, so Download can treat Size
        /// as the exact number of bytes to expect.
        /// </summary>
        public long Size;
    }

    internal static class Net {
        /// <summary>
        /// 30 s without a response or without data ends a request.
        /// </summary>
        const int TimeoutMs = 30000;

        public static void InitTls() {
            // OR-ing keeps the protocols the runtime already enables instead of replacing them.
            SecurityProtocolType tls12 = ServicePointManager.SecurityProtocol | SecurityProtocolType.Tls12;
            // A runtime without TLS 1.3 refuses the flag, and then TLS 1.2 is used alone.
            try { ServicePointManager.SecurityProtocol = tls12 | SecurityProtocolType.Tls13; }
            catch (NotSupportedException) { ServicePointManager.SecurityProtocol = tls12; }
        }

        /// <summary>
        /// The manifest is {"payload": "JSON text", "signature": "..."}. The signature is not
        /// verified: setup holds no key for it. Everything else is checked, and any refusal is a
        /// SetupException.
        /// </summary>
        public static Release ParseEnvelope(string json) {
            // Built once so that every refusal below throws this same exception with the same
            // message.
            var bad = new SetupException(Localizer.Localize(
                "Сервер загрузки прислал некорректное описание релиза. Нажми «Повторить» позже.",
                "The download server sent an invalid release description. Press Retry later."), true);
            Dictionary<string, object> payload;
            try {
                var serializer = new JavaScriptSerializer();
                // The payload is JSON text nested inside the envelope, so it is deserialized
                // twice; the as-casts turn a non-object envelope or a non-string payload into null
                // rather than an exception, e.g. a payload sent as a nested object gives text ==
                // null.
                var envelope = serializer.DeserializeObject(json) as Dictionary<string, object>;
                string text = envelope == null ? null : Field(envelope, "payload") as string;
                payload = text == null ? null : serializer.DeserializeObject(text) as Dictionary<string, object>;
            } catch (Exception) {
                // Any deserializer error, such as malformed JSON, becomes the single
                // invalid-description error.
                throw bad;
            }
            // Reached when the JSON is valid but the envelope or payload is not an object, or
            // "payload" is missing or not a string.
            if (payload == null) throw bad;

            var release = new Release {
                Version = Field(payload, "version") as string,
                Url = Field(payload, "url") as string,
                Sha256 = Field(payload, "sha256") as string
            };
            // The serializer yields int for small numbers and long for larger ones; any other
            // type, or a missing field, leaves Size at 0, which the range check below refuses.
            object size = Field(payload, "size");
            if (size is int) release.Size = (int)size;
            else if (size is long) release.Size = (long)size;
            Uri url;
            // Version must be three dotted numbers with an optional -dev (1.2.3 passes, 1.2
            // fails); the URL must be absolute HTTPS on the manifest URL's host, compared
            // case-insensitively; the hash must be 64 hex digits; profile must be exactly
            // "network". The || chain short-circuits, so url is assigned before its Scheme is
            // read.
            if (release.Version == null || !Regex.IsMatch(release.Version, @"^\d+\.\d+\.\d+(-dev)?$") ||
                release.Url == null || !Uri.TryCreate(release.Url, UriKind.Absolute, out url) || url.Scheme != Uri.UriSchemeHttps ||
                !string.Equals(url.Host, new Uri(Const.ManifestUrl).Host, StringComparison.OrdinalIgnoreCase) ||
                release.Sha256 == null || !Regex.IsMatch(release.Sha256, "^[0-9a-fA-F]{64}$") ||
                release.Size < 1 || release.Size > Const.MaxArchive ||
                !"network".Equals(Field(payload, "profile")))
                throw bad;
            return release;
        }

        /// <summary>
        /// Returns null for a missing key, which callers' as-casts and checks treat the same as a
        /// wrong type.
        /// </summary>
        static object Field(Dictionary<string, object> payload, string name) {
            object value;
            payload.TryGetValue(name, out value);
            return value;
        }

        static HttpWebRequest Request(string url) {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.UserAgent = Const.UserAgent;
            // Timeout bounds waiting for the response; ReadWriteTimeout bounds each read, so a
            // body that stalls midway also ends after 30 s.
            request.Timeout = TimeoutMs;
            request.ReadWriteTimeout = TimeoutMs;
            return request;
        }

        public static Release FetchManifest(CancellationToken cancel) {
            HttpWebRequest request = Request(Const.ManifestUrl);
            // The registration is disposed with the using block, so a cancel after the call
            // returns no longer aborts anything.
            using (cancel.Register(request.Abort))
            using (WebResponse response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                return ParseEnvelope(reader.ReadToEnd());
        }

        /// <summary>
        /// Streams the release into path while hashing it. Reports (bytes done, total, bytes per
        /// second). A size or SHA-256 other than the manifest's ends in a SetupException.
        /// </summary>
        public static void Download(Release release, string path, CancellationToken cancel, Action<long, long, double> progress) {
            // Size and hash failures throw this one exception, so both read as damage.
            var damaged = new SetupException(Localizer.Localize(
                "Скачанный файл повреждён (не совпал размер или SHA-256). Нажми «Повторить».",
                "The downloaded file is damaged (size or SHA-256 mismatch). Press Retry."), true);
            HttpWebRequest request = Request(release.Url);
            using (cancel.Register(request.Abort))
            using (WebResponse response = request.GetResponse())
            using (Stream input = response.GetResponseStream())
            using (var output = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16))
            using (SHA256 sha = SHA256.Create()) {
                byte[] buffer = new byte[1 << 16];
                long done = 0;
                Stopwatch clock = Stopwatch.StartNew();
                int n;
                while ((n = input.Read(buffer, 0, buffer.Length)) > 0) {
                    cancel.ThrowIfCancellationRequested();
                    done += n;
                    // Checked before hashing and writing, so a server sending more than the
                    // manifest's size is stopped at the first oversize chunk, and that chunk is
                    // not written.
                    if (done > release.Size) throw damaged;
                    sha.TransformBlock(buffer, 0, n, null, 0);
                    output.Write(buffer, 0, n);
                    // The speed is the average since the start; the 0.001 s floor avoids dividing
                    // by zero when the first chunk arrives at once.
                    progress(done, release.Size, done / Math.Max(clock.Elapsed.TotalSeconds, 0.001));
                }
                // A cancel that lands during the final read, after which Read returned 0, is still
                // honoured before the file is accepted.
                cancel.ThrowIfCancellationRequested();
                sha.TransformFinalBlock(new byte[0], 0, 0);
                // Gives uppercase hex without dashes; the comparison below ignores case, so a
                // lowercase manifest hash matches.
                string actual = BitConverter.ToString(sha.Hash).Replace("-", "");
                // done != Size catches a body that ended short, because the loop itself only stops
                // on oversize.
                if (done != release.Size || !string.Equals(actual, release.Sha256, StringComparison.OrdinalIgnoreCase)) throw damaged;
            }
        }
    }
}
