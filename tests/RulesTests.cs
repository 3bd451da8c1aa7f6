/*
 * Unit tests that drive InstallJob, Options, Net, Errors and Paths directly, in process, to check
 * refusals and cleanup. Each faulty-archive case builds a kit zip with one defect, runs the job,
 * and requires a SetupException with nothing left beside the target. Other cases cover refused
 * targets, an old install that cannot be renamed, bad command lines and manifests, error messages,
 * and deleting a tree that contains links.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace WraeclastKitSetup.Tests {
    /// <summary>
    /// The rules the jobs rest on that --selftest does not check.
    /// </summary>
    public class RulesTests {
        [Theory]
        [InlineData("entry outside the top folder")]
        [InlineData("names differing only in case")]
        [InlineData("app-version.json missing")]
        [InlineData("not the network build")]
        [InlineData("version not like 1.2.3")]
        [InlineData("file changed after hashing")]
        [InlineData("file missing from sha256.json")]
        public void BadArchiveIsRefusedAndLeavesNothing(string fault) {
            using (var box = new Sandbox()) {
                // Two of the faults come from KitFiles' version and profile arguments; the rest
                // edit the file map below.
                var files = Sandbox.KitFiles(fault == "version not like 1.2.3" ? "1.2" : "1.2.3", fault == "not the network build" ? "standalone" : "network");
                var after = new Dictionary<string, string>();
                if (fault == "entry outside the top folder") files["Other/readme.txt"] = "x";
                if (fault == "names differing only in case") files["WraeclastKit/wraeclastkit.exe"] = "x";
                if (fault == "app-version.json missing") files.Remove("WraeclastKit/_internal/data/app-version.json");
                // These two faults put their entries in after rather than in files, matching their
                // names: content that differs from, or is absent from, sha256.json.
                if (fault == "file changed after hashing") after["WraeclastKit/WraeclastKit.exe"] = "changed";
                if (fault == "file missing from sha256.json") after["WraeclastKit/extra.dll"] = "x";
                var job = new InstallJob { Target = box.Target, LocalZip = box.Zip("r.zip", files, after), Shortcuts = false, Register = false };

                Assert.Throws<SetupException>(() => job.Run(CancellationToken.None));
                // The folder meant to hold the target must be empty, so no partial install,
                // working folder or marker is left.
                Assert.Empty(Directory.GetFileSystemEntries(Path.GetDirectoryName(box.Target)));
            }
        }

        [Theory]
        [InlineData("folder holds other files")]
        [InlineData("unfinished update")]
        [InlineData("path is a file")]
        public void TargetIsRefusedUntouched(string fault) {
            using (var box = new Sandbox()) {
                string kept = fault == "folder holds other files" ? Path.Combine(box.Target, "notes.txt")
                    : fault == "unfinished update" ? Path.Combine(Path.GetDirectoryName(box.Target), ".WraeclastKit-update.json") : box.Target;
                Directory.CreateDirectory(Path.GetDirectoryName(kept));
                File.WriteAllText(kept, "{}");
                var job = new InstallJob { Target = box.Target, LocalZip = box.Zip("r.zip", Sandbox.KitFiles()), Shortcuts = false, Register = false };

                // These refusals are not retryable, and the kept file together with the missing
                // WraeclastKit.exe shows nothing was touched.
                Assert.False(Assert.Throws<SetupException>(() => job.Run(CancellationToken.None)).Retry);
                Assert.True(File.Exists(kept));
                Assert.False(File.Exists(Path.Combine(box.Target, "WraeclastKit.exe")));
            }
        }

        [Fact]
        public void PreviousInstallThatCannotBeMovedBackIsKept() {
            using (var box = new Sandbox()) {
                // A mount point can't be renamed, as a folder in use can't be on Windows.
                string old = Path.Combine(Path.GetDirectoryName(box.Target), ".WraeclastKit-setup-0123456789ab-old");
                Directory.CreateDirectory(old);
                // Needs permission to mount; if the mount fails, the test fails here rather than
                // later.
                Assert.Equal(0, box.Run("mount", "-t", "tmpfs", "none", old).Code);
                try {
                    File.WriteAllText(Path.Combine(old, "WraeclastKit.exe"), "kit 1.2.2");
                    new InstallJob { Target = box.Target, LocalZip = box.Zip("r.zip", Sandbox.KitFiles()), Shortcuts = false, Register = false }.Run(CancellationToken.None);
                    // The install still succeeds, and the old copy it could not move stays intact
                    // instead of being deleted.
                    Assert.Equal("kit 1.2.2", File.ReadAllText(Path.Combine(old, "WraeclastKit.exe")));
                } finally {
                    box.Run("umount", old);
                }
            }
        }

        [Theory]
        [InlineData("--target")]
        [InlineData("--wait-pid", "12x")]
        public void BadCommandLineIsRefused(params string[] args) {
            // The message must contain the last argument: "--target" for the missing value, "12x"
            // for the bad number.
            Assert.Contains(args[args.Length - 1], Assert.Throws<ArgumentException>(() => Options.Parse(args)).Message);
        }

        [Theory]
        [InlineData("sha256", "xyz")]
        [InlineData("version", "1.2")]
        [InlineData("size", 0)]
        [InlineData("url", null)]
        [InlineData(null, null)]    // the payload is an object, not JSON text
        public void BadManifestIsRefused(string field, object value) {
            var payload = new Dictionary<string, object> {
                ["version"] = "1.2.3", ["url"] = "https://downloads.example/network/1.2.3/WraeclastKit.zip",
                ["sha256"] = new string('a', 64), ["size"] = 100, ["profile"] = "network"
            };
            if (field != null) payload[field] = value;
            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            // With no field to change, the payload is embedded as an object rather than as JSON
            // text, which ParseEnvelope refuses.
            object text = field == null ? (object)payload : serializer.Serialize(payload);
            string envelope = serializer.Serialize(new Dictionary<string, object> { ["payload"] = text, ["signature"] = "x" });
            Assert.Throws<SetupException>(() => Net.ParseEnvelope(envelope));
        }

        [Fact]
        public void FailuresGetFriendlyMessages() {
            Assert.True(Errors.Friendly(new WebException("down")).Retry);
            // A socket error wrapped in an IOException must produce the same message as a
            // WebException.
            SetupException dropped = Errors.Friendly(new IOException("read failed", new SocketException(104)));
            Assert.Equal(Errors.Friendly(new WebException("down")).Message, dropped.Message);
            Assert.True(Errors.Friendly(new IOException("disk full")).Retry);
            // Access denied is not retryable, unlike the network and disk failures above.
            Assert.False(Errors.Friendly(new UnauthorizedAccessException("denied")).Retry);
            // Exception types without a special case keep their own message text.
            Assert.Contains("boom", Errors.Friendly(new InvalidOperationException("boom")).Message);
        }

        [Fact]
        public void DeleteTreeRemovesLinksWithoutFollowingThem() {
            using (var box = new Sandbox()) {
                string outside = Path.Combine(box.Root, "outside"), tree = Path.Combine(box.Root, "tree");
                Directory.CreateDirectory(outside);
                Directory.CreateDirectory(Path.Combine(tree, "sub"));
                File.WriteAllText(Path.Combine(outside, "keep.txt"), "keep");
                File.WriteAllText(Path.Combine(tree, "sub", "readonly.txt"), "x");
                File.SetAttributes(Path.Combine(tree, "sub", "readonly.txt"), FileAttributes.ReadOnly);
                // Creates a symbolic link inside the tree that points at a folder outside it.
                Process.Start("ln", "-s \"" + outside + "\" \"" + Path.Combine(tree, "sub", "link") + "\"").WaitForExit();

                Paths.DeleteTree(tree);
                Assert.False(Directory.Exists(tree));
                // The link's target and its contents survive, and the read-only file did not stop
                // the delete.
                Assert.True(File.Exists(Path.Combine(outside, "keep.txt")));
                // A second call on a tree that no longer exists must not throw.
                Paths.DeleteTree(tree);
            }
        }
    }
}
