using System.IO;
using System.Linq;
using Xunit;

namespace WraeclastKitSetup.Tests {
    public class CommandLineTests {
        [Fact]
        public void SelfTestPasses() {
            using (var box = new Sandbox()) {
                var run = box.Run(Sandbox.Setup, "--selftest");
                Assert.Equal(0, run.Code);
                string[] lines = run.Output.Trim().Split('\n');
                Assert.All(lines.Take(lines.Length - 1), line => Assert.StartsWith("ok ", line));
                Assert.Equal("selftest passed", lines.Last().Trim());
            }
        }

        [Fact]
        public void UnknownFlagPrintsMessageAndUsage() {
            using (var box = new Sandbox()) {
                var run = box.Run(Sandbox.Setup, "--frobnicate");
                Assert.Equal(1, run.Code);
                Assert.Contains("--frobnicate", run.Error);
                Assert.Contains("Usage: WraeclastKit-Setup.exe", run.Error);
            }
        }

        [Fact]
        public void QuietInstallFromFileThenUpdate() {
            using (var box = new Sandbox()) {
                string shortcuts = Path.Combine(box.Root, "shortcuts");
                var run = box.Run(Sandbox.Setup, "--quiet", "--zip", box.Zip("1.zip", Sandbox.KitFiles()), "--target", box.Target, "--shortcut-dir", shortcuts);
                Assert.Equal(0, run.Code);
                Assert.Contains("Extract 100%", run.Output);
                Assert.Contains("installed 1.2.3 -> " + box.Target, run.Output);
                Assert.Equal("kit 1.2.3", File.ReadAllText(Path.Combine(box.Target, "WraeclastKit.exe")));
                Assert.True(File.Exists(Path.Combine(box.Root, "apps", "WraeclastKit-Uninstall", "Uninstall.exe")));
                Assert.Contains(box.Target, File.ReadAllText(box.RegistryEntry));
                Assert.True(File.Exists(Path.Combine(box.Temp, "WraeclastKit-Setup.log")));

                run = box.Run(Sandbox.Setup, "--quiet", "--zip", box.Zip("2.zip", Sandbox.KitFiles("1.2.4")), "--target", box.Target, "--shortcut-dir", shortcuts);
                Assert.Equal(0, run.Code);
                Assert.Contains("installed 1.2.4 -> " + box.Target, run.Output);
                Assert.Equal("kit 1.2.4", File.ReadAllText(Path.Combine(box.Target, "WraeclastKit.exe")));
                Assert.Contains("1.2.4", File.ReadAllText(box.RegistryEntry));
                Assert.Empty(Directory.GetDirectories(Path.Combine(box.Root, "apps"), ".WraeclastKit-setup-*"));
            }
        }
    }
}
