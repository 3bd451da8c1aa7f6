/*
 * End-to-end tests that run the built setup inside a Sandbox and check its exit code, console
 * output and the files it leaves. They cover the self test, an unknown argument, message language,
 * and a quiet install from a local archive followed by an update into the same target.
 */
using System;
using System.Globalization;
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
                // Every line but the last must start with "ok "; Trim comes first so a trailing
                // newline does not leave an empty last line.
                Assert.All(lines.Take(lines.Length - 1), line => Assert.StartsWith("ok ", line));
                Assert.Equal("selftest passed", lines.Last().Trim());
            }
        }

        [Fact]
        public void UnknownFlagPrintsMessageAndUsage() {
            using (var box = new Sandbox()) {
                var run = box.Run(Sandbox.Setup, "--frobnicate");
                // Exit code 1, with both the offending argument and the usage text on standard
                // error.
                Assert.Equal(1, run.Code);
                Assert.Contains("--frobnicate", run.Error);
                Assert.Contains("Usage: WraeclastKit-Setup.exe", run.Error);
            }
        }

        [Fact]
        public void TextFollowsTheUiLanguage() {
            // CurrentUICulture is per thread, so it is restored in finally to leave later tests on
            // this thread unaffected.
            CultureInfo saved = CultureInfo.CurrentUICulture;
            try {
                CultureInfo.CurrentUICulture = new CultureInfo("ru-RU");
                Assert.StartsWith("Неизвестный аргумент", Assert.Throws<ArgumentException>(() => Options.Parse(new[] { "-x" })).Message);
                // Any culture other than Russian gets the English text, as de-DE shows here.
                CultureInfo.CurrentUICulture = new CultureInfo("de-DE");
                Assert.StartsWith("Unknown argument", Assert.Throws<ArgumentException>(() => Options.Parse(new[] { "-x" })).Message);
            } finally {
                CultureInfo.CurrentUICulture = saved;
            }
        }

        [Fact]
        public void QuietInstallFromFileThenUpdate() {
            using (var box = new Sandbox()) {
                string shortcuts = Path.Combine(box.Root, "shortcuts");
                // --shortcut-dir keeps the created shortcuts inside the sandbox.
                var run = box.Run(Sandbox.Setup, "--quiet", "--zip", box.Zip("1.zip", Sandbox.KitFiles()), "--target", box.Target, "--shortcut-dir", shortcuts);
                Assert.Equal(0, run.Code);
                // The sandbox home has no runtime key yet, so the first run warns but still
                // installs.
                Assert.Contains("warning: Microsoft Edge WebView2 Runtime is not installed", run.Output);
                Assert.Contains("Extract 100%", run.Output);
                Assert.Contains("installed 1.2.3 -> " + box.Target, run.Output);
                Assert.Equal("kit 1.2.3", File.ReadAllText(Path.Combine(box.Target, "WraeclastKit.exe")));
                Assert.True(File.Exists(Path.Combine(box.Root, "apps", "WraeclastKit-Uninstall", "Uninstall.exe")));
                Assert.Contains(box.Target, File.ReadAllText(box.RegistryEntry));
                Assert.True(File.Exists(Path.Combine(box.Temp, "WraeclastKit-Setup.log")));

                // The runtime's key as Mono's registry keeps it: the update finds WebView2 and warns no more.
                string key = Path.Combine(box.Home, ".mono", "registry", "CurrentUser", "software", "microsoft", "edgeupdate", "clients", "{f3017226-fe2a-4295-8bdf-00c3a9a7e4c5}");
                Directory.CreateDirectory(key);
                File.WriteAllText(Path.Combine(key, "values.xml"), "<values><value name=\"pv\" type=\"string\">120.0.1.0</value></values>");
                run = box.Run(Sandbox.Setup, "--quiet", "--zip", box.Zip("2.zip", Sandbox.KitFiles("1.2.4")), "--target", box.Target, "--shortcut-dir", shortcuts);
                Assert.Equal(0, run.Code);
                Assert.DoesNotContain("WebView2", run.Output);
                Assert.Contains("installed 1.2.4 -> " + box.Target, run.Output);
                Assert.Equal("kit 1.2.4", File.ReadAllText(Path.Combine(box.Target, "WraeclastKit.exe")));
                Assert.Contains("1.2.4", File.ReadAllText(box.RegistryEntry));
                // Folders matching .WraeclastKit-setup-* are setup's working folders beside the
                // target; none may remain after a successful update.
                Assert.Empty(Directory.GetDirectories(Path.Combine(box.Root, "apps"), ".WraeclastKit-setup-*"));
            }
        }
    }
}
