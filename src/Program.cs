/*
 * Main parses the command line, sets up TLS and then hands off to one mode: a self-test of path
 * and manifest checks, a manifest query, an uninstall, a console-only install or the windowed
 * setup. SelfTest runs fixed checks against Paths and Net and counts failures into an exit code.
 * QuietInstall builds an InstallJob from the options, prints progress at most once per tenth, and
 * deletes the cached archive whether or not the install succeeds. Logging starts only on the
 * uninstall, quiet and windowed paths.
 */
using System;
using System.IO;
using System.Threading;

namespace WraeclastKitSetup {
    internal static class SelfTest {
        /// <summary>
        /// Check increments this counter, and Run turns it into the exit code.
        /// </summary>
        static int failures;

        static void Check(bool condition, string name) {
            Console.WriteLine((condition ? "ok   " : "FAIL ") + name);
            if (!condition) failures++;
        }

        /// <summary>
        /// Returns true only when the action throws SetupException; a normal return counts as not
        /// rejected, and any other exception escapes Run.
        /// </summary>
        static bool Rejects(Func<object> action) {
            try {
                action();
                return false;
            } catch (SetupException) {
                return true;
            }
        }

        public static int Run() {
            Check(Paths.SafeRelative("_internal/data/app-version.json"), "safe path accepted");

            // Every entry must be refused: parent segments, leading slash, backslash, drive-style
            // colon, empty segment, device names, a trailing dot and a wildcard.
            string[] bad = { "../x", "a/../b", "/abs", "a\\b", "c:x", "a//b", "con.txt", "x/LPT1", "dot./x", "q?" };
            foreach (var path in bad)
                Check(!Paths.SafeRelative(path), "unsafe path rejected: " + path);

            Check(Paths.Inside("C:\\A\\b\\c.exe", "C:\\a\\B"), "inside, case-insensitive");
            // "C:\A\bc" starts with the text "C:\A\b", so a plain string-prefix test would wrongly
            // accept it.
            Check(!Paths.Inside("C:\\A\\bc", "C:\\A\\b"), "sibling prefix is not inside");

            // An accepted target comes back as its full path, and a refused one throws
            // SetupException.
            Check(Paths.CheckTarget(Paths.DefaultTarget) == Paths.Full(Paths.DefaultTarget), "default target accepted");
            Check(Rejects(() => Paths.CheckTarget("C:\\")), "drive root rejected");
            Check(Rejects(() => Paths.CheckTarget(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData))), "LOCALAPPDATA rejected");
            Check(Rejects(() => Paths.CheckTarget(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WraeclastKit", "x"))), "data folder rejected");
            Check(Rejects(() => Paths.CheckTarget("relative\\path")), "relative path rejected");
            // Replace swaps in the platform's separator so the suffix comparison matches the path
            // Paths builds.
            Check(Paths.UninstallExe(Paths.DefaultTarget).EndsWith("\\Programs\\WraeclastKit-Uninstall\\Uninstall.exe".Replace('\\', Path.DirectorySeparatorChar)), "uninstaller beside the install folder");

            // Sixty-four characters, the length of a hex SHA-256 digest.
            string hash = new string('a', 64);
            Func<string, string> envelope = (payload) => new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(
                new System.Collections.Generic.Dictionary<string, object> { { "payload", payload }, { "signature", "x" } });

            // Each following check changes a single field of this valid manifest by string
            // replacement, so a rejection comes from that one change.
            string good = "{\"version\":\"1.2.3\",\"url\":\"https://downloads.example/network/1.2.3/WraeclastKit.zip\",\"sha256\":\"" + hash + "\",\"size\":686447026,\"profile\":\"network\"}";
            Release release = Net.ParseEnvelope(envelope(good));
            Check(release.Version == "1.2.3" && release.Size == 686447026, "manifest parsed");
            Check(Rejects(() => Net.ParseEnvelope(envelope(good.Replace("https://downloads.example", "https://evil")))), "other host rejected");
            Check(Rejects(() => Net.ParseEnvelope(envelope(good.Replace("https://", "http://")))), "plain http rejected");
            Check(Rejects(() => Net.ParseEnvelope(envelope(good.Replace("686447026", "2147483648")))), "size over 1 GiB rejected");
            Check(Rejects(() => Net.ParseEnvelope(envelope(good.Replace("\"network\"", "\"standalone\"")))), "standalone profile rejected");
            Check(Rejects(() => Net.ParseEnvelope("not json")), "garbage rejected");

            Console.WriteLine(failures == 0 ? "selftest passed" : "selftest FAILED: " + failures);
            // Exit code 0 when every check passed, otherwise 1.
            return failures == 0 ? 0 : 1;
        }
    }

    internal static class Program {
        [STAThread]
        static int Main(string[] args) {
            Options options;
            try {
                options = Options.Parse(args);
            } catch (ArgumentException e) {
                Console.Error.WriteLine(e.Message);
                Console.Error.WriteLine("Usage: WraeclastKit-Setup.exe [--target DIR] [--zip FILE] [--quiet] [--no-shortcuts]" +
                    " [--no-desktop] [--no-register] [--uninstall] [--check-manifest] [--selftest]");
                return 1;
            }

            // Runs before any branch, so both the manifest query and the install paths get the
            // same TLS setup.
            Net.InitTls();
            if (options.SelfTest) return SelfTest.Run();

            if (options.CheckManifest) {
                // Prints the release fields as key=value lines and returns before logging starts;
                // any failure becomes a friendly message and exit code 1.
                try {
                    Release release = Net.FetchManifest(CancellationToken.None);
                    Console.WriteLine("version=" + release.Version);
                    Console.WriteLine("size=" + release.Size);
                    Console.WriteLine("sha256=" + release.Sha256);
                    Console.WriteLine("url=" + release.Url);
                    return 0;
                } catch (Exception e) {
                    Console.Error.WriteLine(Errors.Friendly(e).Message);
                    return 1;
                }
            }

            Log.Start(options.Relaunched);

            // Both calls must come before any form is created; they are skipped only in quiet
            // mode.
            if (!options.Quiet) {
                System.Windows.Forms.Application.EnableVisualStyles();
                System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
            }

            // Uninstall wins over quiet, and the uninstaller receives the full options, including
            // Quiet.
            if (options.Uninstall) return Uninstaller.Run(options);
            if (options.Quiet) return QuietInstall(options);

            var form = new SetupForm(options);
            System.Windows.Forms.Application.Run(form);
            // The form sets its own exit code, which is read after the message loop ends.
            return form.ExitCode;
        }

        static int QuietInstall(Options options) {
            // Missing target falls back to the default, a given archive path is made absolute, and
            // each no- flag is inverted.
            var job = new InstallJob {
                Target = options.Target ?? Paths.DefaultTarget,
                LocalZip = options.Zip == null ? null : Paths.Full(options.Zip),
                ShortcutDir = options.ShortcutDir,
                Shortcuts = !options.NoShortcuts,
                Desktop = !options.NoDesktop,
                Register = !options.NoRegister
            };

            // Casting -1 gives a phase no callback reports, so the first update always prints.
            Phase lastPhase = (Phase)(-1);
            long lastStep = -1;
            job.Progress = (phase, done, total, speed) => {
                // Step is the finished tenth: done 350 of 1000 gives 3, printed as "30%"; with an
                // unknown total it stays 0 and no megabyte count is printed.
                long step = total > 0 ? 10 * done / total : 0;
                // Skips output unless the phase or the tenth changed; the speed argument is
                // ignored.
                if (phase == lastPhase && step == lastStep) return;
                lastPhase = phase;
                lastStep = step;
                Console.WriteLine(phase + " " + (step * 10) + "%" + (total > 0 ? " (" + Ui.FormatMegabytes(done) + "/" + Ui.FormatMegabytes(total) + " MB)" : ""));
            };

            try {
                // A missing WebView2 runtime only prints a warning with the download link; the
                // install still runs.
                if (!WebView2.Installed())
                    Console.WriteLine("warning: Microsoft Edge WebView2 Runtime is not installed: " + Const.WebView2Url);

                job.Run(CancellationToken.None);
                Console.WriteLine("installed " + job.InstalledVersion + " -> " + Paths.Full(job.Target));
                return 0;
            } catch (Exception e) {
                // The full exception goes to the log, while the console gets only the friendly
                // message.
                Log.Write("Error: " + e);
                Console.Error.WriteLine(Errors.Friendly(e).Message);
                return 1;
            } finally {
                // Runs after success and failure alike, so a downloaded archive is not left
                // behind.
                job.DeleteCachedZip();
            }
        }
    }
}
