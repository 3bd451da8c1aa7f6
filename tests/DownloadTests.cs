/*
 * Tests the online path against a local download server that is started once for each test class.
 * The fixture packs a release zip, starts the server on it, and waits for its first output line
 * before any test runs. The tests then run setup without --zip, so it fetches the manifest and the
 * archive. One test alters the served zip to show a hash mismatch is refused, and a separate class
 * without the fixture checks the unreachable-server message.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Xunit;

namespace WraeclastKitSetup.Tests {
    /// <summary>
    /// Runs stubs/downloads.py, the download server's stand-in, on a release zip of its own for
    /// the tests of one class.
    /// </summary>
    public sealed class DownloadServer : IDisposable {
        public readonly Sandbox Box = new Sandbox();
        public readonly string Zip;
        readonly Process server;

        public DownloadServer() {
            // Climbs four folders from the test binaries' folder to reach the repository's stubs
            // folder.
            string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "downloads.py");
            Zip = Path.Combine(Box.Root, "WraeclastKit.zip");
            Assert.Equal(0, Box.Run("python3", script, "--pack", Zip).Code);
            // -u turns off Python's output buffering, so the readiness line arrives immediately
            // instead of when a buffer fills.
            server = Process.Start(new ProcessStartInfo("python3", "-u \"" + script + "\" --zip \"" + Zip + "\"") {
                UseShellExecute = false, RedirectStandardOutput = true
            });
            // A null line means the server's output closed before it printed anything.
            if (server.StandardOutput.ReadLine() == null) throw new InvalidOperationException("stubs/downloads.py did not start");
        }

        public void Dispose() {
            // Killed before the sandbox is removed, so the zip it serves is no longer held open.
            server.Kill();
            server.WaitForExit();
            Box.Dispose();
        }
    }

    public class DownloadTests : IClassFixture<DownloadServer> {
        readonly DownloadServer server;

        public DownloadTests(DownloadServer server) {
            this.server = server;
        }

        [Fact]
        public void CheckManifestPrintsTheServedRelease() {
            using (var box = new Sandbox())
            using (SHA256 sha = SHA256.Create()) {
                // The expected size and hash are computed from the same file the server serves.
                byte[] zip = File.ReadAllBytes(server.Zip);
                var run = box.Run(Sandbox.Setup, "--check-manifest");
                Assert.Equal(0, run.Code);
                Assert.Equal(new[] {
                    "version=1.2.3", "size=" + zip.Length,
                    "sha256=" + BitConverter.ToString(sha.ComputeHash(zip)).Replace("-", "").ToLowerInvariant(),
                    "url=https://downloads.example/network/1.2.3/WraeclastKit.zip"
                }, run.Output.Trim().Split('\n'));
            }
        }

        [Fact]
        public void QuietOnlineInstall() {
            using (var box = new Sandbox()) {
                var run = box.Run(Sandbox.Setup, "--quiet", "--target", box.Target, "--no-register", "--no-shortcuts");
                Assert.Equal(0, run.Code);
                foreach (string phase in new[] { "Manifest 0%", "Download 100%", "Extract 100%", "Finish" })
                    Assert.Contains(phase, run.Output);
                Assert.Contains("installed 1.2.3 -> " + box.Target, run.Output);
                Assert.True(File.Exists(Path.Combine(box.Target, "WraeclastKit.exe")));
                // No downloaded archive may be left in the temp folder after the install.
                Assert.Empty(Directory.GetFiles(box.Temp, "*.zip"));
            }
        }

        [Fact]
        public void ZipChangedOnServerIsRefusedAsDamaged() {
            byte[] zip = File.ReadAllBytes(server.Zip);
            using (var box = new Sandbox())
                try {
                    byte[] changed = (byte[])zip.Clone();
                    // Flipping one bit of the last byte keeps the length unchanged, so the refusal
                    // cannot come from the size check.
                    changed[changed.Length - 1] ^= 1;
                    File.WriteAllBytes(server.Zip, changed);
                    var run = box.Run(Sandbox.Setup, "--quiet", "--target", box.Target, "--no-register", "--no-shortcuts");
                    Assert.Equal(1, run.Code);
                    Assert.Contains("damaged", run.Error);
                    // A refused download leaves neither a target folder nor a zip behind.
                    Assert.False(Directory.Exists(box.Target));
                    Assert.Empty(Directory.GetFiles(box.Temp, "*.zip"));
                } finally {
                    // Restored in finally because the other tests of the class share the fixture's
                    // zip.
                    File.WriteAllBytes(server.Zip, zip);
                }
        }
    }

    public class OfflineTests {
        [Fact]
        public void CheckManifestWithoutServerSaysSo() {
            using (var box = new Sandbox()) {
                var run = box.Run(Sandbox.Setup, "--check-manifest");
                Assert.Equal(1, run.Code);
                Assert.Contains("Can't reach the download server", run.Error);
            }
        }
    }
}
