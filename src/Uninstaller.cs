/*
 * Removes an installed Kit and exits with 0 on success and 1 on failure or refusal. When run from
 * inside the install or its uninstall folder, it copies itself to %TEMP%, relaunches the copy with
 * the same options plus the target and its own PID, and returns. The copy waits for that PID to
 * exit, then `Remove` validates the folder, asks for confirmation and closes Kit. It then deletes
 * the folder, sibling update/setup leftovers, the uninstaller, shortcuts pointing into the folder
 * and the matching registry entry. `Fail` logs, writes to stderr and shows a warning unless quiet.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace WraeclastKitSetup {
    static class Uninstaller {
        /// <summary>
        /// Wraps a path in double quotes so paths with spaces stay a single command-line argument.
        /// </summary>
        static string Quote(string value) {
            return "\"" + value + "\"";
        }

        // File, shortcuts and registration are removed in a short-lived copy of this EXE launched
        // from %TEMP%, so the process that is deleting WraeclastKit.exe is not running from inside
        // that folder.
        public static int Run(Options options) {
            string target;
            // Prefers the explicit target, then the registered location, then the default. An
            // invalid path ends with `Fail`.
            try { target = Paths.CheckTarget(options.Target ?? Shell.RegisteredLocation() ?? Paths.DefaultTarget); }
            catch (SetupException e) { return Fail(options, e.Message); }

            var self = Paths.Full(Assembly.GetExecutingAssembly().Location);
            // `--relaunched` stops the temp copy from relaunching itself again.
            if (!options.Relaunched && (Paths.Inside(self, Paths.UninstallDir(target)) || Paths.Inside(self, target))) {
                // The "WraeclastKit-Uninstall-" prefix plus 12 hex digits from a GUID gives a
                // unique name, and `ScheduleSelfDelete` checks for that prefix.
                string temp = Path.Combine(Path.GetTempPath(), "WraeclastKit-Uninstall-" + Guid.NewGuid().ToString("N").Substring(0, 12) + ".exe");
                File.Copy(self, temp);
                var args = new StringBuilder("--uninstall --relaunched --wait-pid " + Process.GetCurrentProcess().Id + " --target " + Quote(target));
                if (options.Quiet) args.Append(" --quiet");
                if (options.NoShortcuts) args.Append(" --no-shortcuts");
                if (options.NoRegister) args.Append(" --no-register");
                if (options.ShortcutDir != null) args.Append(" --shortcut-dir " + Quote(Paths.Full(options.ShortcutDir)));
                Log.Write("Relaunching uninstaller from " + temp);
                Process.Start(new ProcessStartInfo(temp, args.ToString()) {
                    UseShellExecute = false, WorkingDirectory = Path.GetTempPath()
                });
                // The original process reports success at once; the real result belongs to the
                // relaunched copy.
                return 0;
            }
            try {
                if (options.WaitPid > 0) {
                    try {
                        Process old = Process.GetProcessById(options.WaitPid);
                        // Waits at most 30 seconds. `GetProcessById` throws `ArgumentException`
                        // when that process has already exited, which counts as done.
                        try { old.WaitForExit(30000); }
                        finally { old.Dispose(); }
                    } catch (ArgumentException) { }
                }
                return Remove(options, target);
            } finally {
                // Runs even if `Remove` throws, so the temp copy is always scheduled for deletion.
                if (options.Relaunched) ScheduleSelfDelete(self);
            }
        }

        static int Remove(Options options, string target) {
            // Refuses a non-empty folder that does not look like Kit. A missing target passes and
            // only the cleanup steps run.
            if (Directory.Exists(target) && !Paths.LooksLikeKit(target) && !Paths.IsEmptyDir(target))
                return Fail(options, Localizer.Localize("В папке ", "The folder ") + target + Localizer.Localize(" нет Wraeclast Kit — ничего не удалено.", " does not contain Wraeclast Kit; nothing was removed."));
            // A junction or symlink is refused instead of being deleted through.
            if (Directory.Exists(target) && Paths.IsLink(target))
                return Fail(options, Localizer.Localize("Папка Kit — ссылка (junction/symlink); удали её вручную.", "The Kit folder is a link (junction/symlink); remove it manually."));

            if (!options.Quiet && !Dialogs.Ask(null, Localizer.Localize("Удалить Wraeclast Kit из папки\n" + target + "?\n\nНастройки и данные Kit (%LOCALAPPDATA%\\WraeclastKit) останутся на месте.", "Remove Wraeclast Kit from\n" + target + "?\n\nKit's settings and data (%LOCALAPPDATA%\\WraeclastKit) are kept."), Localizer.Localize("Удалить", "Remove"), Localizer.Localize("Отмена", "Cancel")))
                return 1;

            if (!KitProcesses.EnsureClosed(target, options.Quiet, null))
                return Fail(options, Localizer.Localize("Kit всё ещё запущен — закрой его и запусти удаление снова.", "Kit is still running; close it and run the uninstaller again."));

            try {
                Log.Write("Uninstall " + target);
                Paths.DeleteTree(target);

                // Leftovers from updates and earlier setups next to the Kit folder.
                string parent = Path.GetDirectoryName(target), folder = Path.GetFileName(target);
                // For a folder named WraeclastKit this matches, for example,
                // ".WraeclastKit-update.json", ".WraeclastKit-update-<32 hex>-x" and
                // ".WraeclastKit-setup-<12 hex>-old".
                var leftover = new Regex("^" + Regex.Escape("." + folder) + "-(update(\\.json|\\.tmp|-[0-9a-f]{32}-.+)|setup-[0-9a-f]{12}(-old)?)$", RegexOptions.IgnoreCase);
                if (Directory.Exists(parent))
                    foreach (string path in Directory.EnumerateFileSystemEntries(parent).ToList()) {
                        if (!leftover.IsMatch(Path.GetFileName(path))) continue;
                        if (Directory.Exists(path)) Paths.DeleteTree(path);
                        else Paths.Retry(delegate { File.Delete(path); });
                        Log.Write("Removed " + path);
                    }

                string uninstaller = Paths.UninstallExe(target);
                if (File.Exists(uninstaller))
                    Paths.Retry(delegate { File.Delete(uninstaller); }, 50, 200);
                if (File.Exists(uninstaller + ".tmp"))
                    File.Delete(uninstaller + ".tmp");
                // The uninstall folder is removed only once it is empty.
                if (Paths.IsEmptyDir(Paths.UninstallDir(target)))
                    Directory.Delete(Paths.UninstallDir(target));

                // Shortcuts only if they still point at this Kit — never someone else's.
                if (!options.NoShortcuts)
                    foreach (string link in Shell.ShortcutPaths(options, true)) {
                        if (!File.Exists(link)) continue;
                        string linkTarget;
                        try { linkTarget = Shell.ShortcutTarget(link); }
                        catch (Exception) { continue; }
                        if (!string.IsNullOrEmpty(linkTarget) && Paths.Inside(linkTarget, target)) {
                            File.Delete(link);
                            Log.Write("Removed " + link);
                        }
                    }

                if (!options.NoRegister) {
                    string registered = Shell.RegisteredLocation();
                    // The uninstall key is removed only when the registered location equals this
                    // target, ignoring case. The `false` argument means a missing key is not an
                    // error.
                    if (registered != null && string.Equals(Paths.Full(registered), target, StringComparison.OrdinalIgnoreCase))
                        Registry.CurrentUser.DeleteSubKeyTree(Const.UninstallKey, false);
                }
            } catch (Exception e) {
                Log.Write("Uninstall failed: " + e);
                return Fail(options, Localizer.Localize("Не удалось удалить всё: ", "Could not remove everything: ") + e.Message + Localizer.Localize("\nЗакрой программы, которые используют папку Kit, и запусти удаление снова.", "\nClose programs that use the Kit folder and run the uninstaller again."));
            }

            Log.Write("Uninstalled");
            Console.WriteLine("Uninstalled " + target);
            if (!options.Quiet)
                System.Windows.Forms.MessageBox.Show(Localizer.Localize("Wraeclast Kit удалён.\n\nНастройки и данные остались в %LOCALAPPDATA%\\WraeclastKit — удали эту папку вручную, если они больше не нужны.", "Wraeclast Kit has been removed.\n\nSettings and data remain in %LOCALAPPDATA%\\WraeclastKit; delete that folder yourself if you no longer need them."), "Wraeclast Kit", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            return 0;
        }

        static int Fail(Options options, string message) {
            Log.Write("Error: " + message);
            Console.Error.WriteLine(message);
            if (!options.Quiet)
                System.Windows.Forms.MessageBox.Show(message, "Wraeclast Kit", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            return 1;
        }

        // We run from %TEMP%, so this only ever removes our own temp copy.
        static void ScheduleSelfDelete(string self) {
            // Does nothing unless the path is in the temp folder and carries the relaunch prefix.
            if (!Paths.Inside(self, Path.GetTempPath()) || !Path.GetFileName(self).StartsWith("WraeclastKit-Uninstall-", StringComparison.OrdinalIgnoreCase))
                return;
            try {
                // `ping -n 4` makes cmd wait about three seconds, so this process can exit and
                // release its EXE before `del` runs. A start failure is ignored.
                Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "cmd.exe"), "/d /c ping -n 4 127.0.0.1 >nul & del /f /q " + Quote(self)) {
                    UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden
                });
            } catch (Exception) { }
        }
    }
}
