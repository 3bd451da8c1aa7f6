/*
 * Tests the uninstaller and the guard against a running kit, all through the real executables
 * inside a Sandbox. Install does the quiet local install that each test starts from. The tests
 * then uninstall through the installed Uninstall.exe, refuse a folder that holds no kit, and show
 * that a running WraeclastKit.exe blocks both install and uninstall.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace WraeclastKitSetup.Tests {
    public class UninstallTests {
        static void Install(Sandbox box) {
            var run = box.Run(Sandbox.Setup, "--quiet", "--zip", box.Zip("r.zip", Sandbox.KitFiles()), "--target", box.Target, "--shortcut-dir", Path.Combine(box.Root, "shortcuts"));
            Assert.Equal(0, run.Code);
        }

        [Fact]
        public void InstalledUninstallerRemovesKitThroughItsTempCopy() {
            using (var box = new Sandbox()) {
                Install(box);
                string apps = Path.GetDirectoryName(box.Target), data = Path.Combine(box.Home, ".local", "share", "WraeclastKit");
                // An update marker beside the target, to show the uninstaller removes it too.
                File.WriteAllText(Path.Combine(apps, ".WraeclastKit-update.json"), "{}");
                // User data under the home folder must survive the uninstall.
                Directory.CreateDirectory(data);

                // The output is read to its end, so this returns once the relaunched copy, which
                // shares it, is done too.
                var run = box.Run(Path.Combine(apps, "WraeclastKit-Uninstall", "Uninstall.exe"), "--uninstall", "--target", box.Target, "--quiet");
                Assert.Equal(0, run.Code);
                Assert.Contains("Uninstalled " + box.Target, run.Output);
                // Nothing may remain in the apps folder: the target, the marker and the
                // uninstaller's own folder are all gone.
                Assert.Empty(Directory.GetFileSystemEntries(apps));
                Assert.False(File.Exists(box.RegistryEntry));
                Assert.True(Directory.Exists(data));
                // The log shows the uninstaller relaunched itself with these flags.
                Assert.Contains("--relaunched --wait-pid", File.ReadAllText(Path.Combine(box.Temp, "WraeclastKit-Setup.log")));
            }
        }

        [Fact]
        public void ForeignFolderIsNotUninstalled() {
            using (var box = new Sandbox()) {
                Directory.CreateDirectory(box.Target);
                File.WriteAllText(Path.Combine(box.Target, "notes.txt"), "mine");
                var run = box.Run(Sandbox.Setup, "--uninstall", "--target", box.Target, "--quiet");
                // A folder without the kit is refused, and its files are kept.
                Assert.Equal(1, run.Code);
                Assert.Contains("does not contain Wraeclast Kit", run.Error);
                Assert.True(File.Exists(Path.Combine(box.Target, "notes.txt")));
            }
        }

        [Fact]
        public void RunningKitStopsInstallAndUninstall() {
            using (var box = new Sandbox()) {
                Install(box);
                string kit = Path.Combine(box.Target, "WraeclastKit.exe");
                File.Delete(kit);
                // Copying /bin/sleep in as the kit gives a process that runs from the kit's path
                // for 60 seconds.
                File.Copy("/bin/sleep", kit);
                Process.Start("chmod", "+x \"" + kit + "\"").WaitForExit();
                using (Process running = Process.Start(kit, "60"))
                    try {
                        // Reuses the r.zip that Install created.
                        var install = box.Run(Sandbox.Setup, "--quiet", "--zip", Path.Combine(box.Root, "r.zip"), "--target", box.Target, "--no-shortcuts");
                        Assert.Equal(1, install.Code);
                        Assert.Contains("Kit is running", install.Error);
                        var uninstall = box.Run(Sandbox.Setup, "--uninstall", "--target", box.Target, "--quiet");
                        Assert.Equal(1, uninstall.Code);
                        Assert.Contains("still running", uninstall.Error);
                        Assert.True(File.Exists(kit));
                    } finally {
                        // Killed in finally so a failed assert does not leave the process running.
                        running.Kill();
                    }
            }
        }
    }
}
