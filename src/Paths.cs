using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace WraeclastKitSetup {
    internal static class Paths {
        static string LocalAppData {
            get { return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); }
        }

        public static string DefaultTarget {
            get { return Path.Combine(LocalAppData, "Programs", Const.Product); }
        }

        /// <summary>
        /// Absolute, without a trailing separator (a root keeps its own).
        /// </summary>
        public static string Full(string path) {
            string full = Path.GetFullPath(path);
            string trimmed = full.TrimEnd('\\', '/');
            return trimmed.Length < Path.GetPathRoot(full).Length ? full : trimmed;
        }

        static bool IsSeparator(char c) {
            return c == '\\' || c == '/';
        }

        /// <summary>
        /// True when path is root or lies under it, ignoring case. Both \ and / separate, so
        /// "C:\A\bc" is not inside "C:\A\b".
        /// </summary>
        public static bool Inside(string path, string root) {
            string p = Full(path), r = Full(root);
            return p.StartsWith(r, StringComparison.OrdinalIgnoreCase) &&
                (p.Length == r.Length || IsSeparator(p[r.Length]) || IsSeparator(r[r.Length - 1]));
        }

        static readonly Regex Device = new Regex(@"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\..*)?$", RegexOptions.IgnoreCase);

        /// <summary>
        /// An archive name that is safe to create on Windows: "/"-separated and relative, with no
        /// empty, "." or ".." segment, no character Windows forbids in names, no segment ending in
        /// a dot or space and no device name.
        /// </summary>
        public static bool SafeRelative(string rel) {
            if (string.IsNullOrEmpty(rel)) return false;
            foreach (string segment in rel.Split('/')) {
                if (segment.Length == 0 || segment.EndsWith(".") || segment.EndsWith(" ") || Device.IsMatch(segment)) return false;
                if (segment.Any(c => c < ' ' || "\\:<>\"|?*".IndexOf(c) >= 0)) return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the full path of an acceptable install folder, or throws a SetupException that
        /// says why it is not.
        /// </summary>
        public static string CheckTarget(string path) {
            if (string.IsNullOrWhiteSpace(path))
                throw new SetupException(Localizer.Localize("Укажи папку установки.", "Choose an install folder."));
            // On Windows a rooted path may still lack its drive ("\x") or its root ("C:x").
            string root = Path.IsPathRooted(path) ? Path.GetPathRoot(path) : "";
            if (root == "" || (Path.DirectorySeparatorChar == '\\' && !root.StartsWith(@"\\") && !(root.Length == 3 && root[1] == ':')))
                throw new SetupException(Localizer.Localize("Укажи полный путь к папке, например ", "Give the full path of the folder, for example ") + DefaultTarget + ".");
            string full;
            try { full = Full(path); }
            catch (Exception) {
                throw new SetupException(Localizer.Localize("Путь к папке установки некорректный.", "The install folder path is not valid."));
            }
            if (full == Path.GetPathRoot(full))
                throw new SetupException(Localizer.Localize("Нельзя ставить Kit в корень диска — выбери папку.", "Kit can't be installed in the root of a drive; choose a folder."));
            if (string.Equals(full, Full(LocalAppData), StringComparison.OrdinalIgnoreCase) || Inside(full, Path.Combine(LocalAppData, Const.Product)))
                throw new SetupException(Localizer.Localize("Эта папка занята данными Kit или системой — выбери другую.", "This folder holds Kit's data or system files; choose another one."));
            return full;
        }

        public static string UninstallDir(string target) {
            return Path.Combine(Path.GetDirectoryName(Full(target)), Const.Product + "-Uninstall");
        }

        public static string UninstallExe(string target) {
            return Path.Combine(UninstallDir(target), "Uninstall.exe");
        }

        /// <summary>
        /// A junction or symbolic link.
        /// </summary>
        public static bool IsLink(string dir) {
            return (File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0;
        }

        public static bool IsEmptyDir(string dir) {
            return Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any();
        }

        public static bool LooksLikeKit(string dir) {
            return File.Exists(Path.Combine(dir, Const.Product + ".exe"));
        }

        /// <summary>
        /// Removes the folder with all in it, read-only files too. A link is removed as a link and
        /// never followed. A missing folder is no error.
        /// </summary>
        public static void DeleteTree(string dir) {
            Retry(() => DeleteTreeOnce(dir));
        }

        static void DeleteTreeOnce(string dir) {
            if (!Directory.Exists(dir)) return;
            if (!IsLink(dir))
                foreach (string entry in Directory.GetFileSystemEntries(dir)) {
                    if (Directory.Exists(entry)) { DeleteTreeOnce(entry); continue; }
                    if (!IsLink(entry)) File.SetAttributes(entry, FileAttributes.Normal);
                    File.Delete(entry);
                }
            Directory.Delete(dir);
        }

        /// <summary>
        /// Runs action, and on IOException or UnauthorizedAccessException waits and tries again,
        /// tries times in all; the last failure is rethrown.
        /// </summary>
        public static void Retry(Action action, int tries = 10, int delayMs = 200) {
            for (int attempt = 1; ; attempt++) {
                try {
                    action();
                    return;
                } catch (Exception e) when ((e is IOException || e is UnauthorizedAccessException) && attempt < tries) {
                    Thread.Sleep(delayMs);
                }
            }
        }
    }

    internal static class KitProcesses {
        /// <summary>
        /// The processes named WraeclastKit whose program lies inside dir. A process that can't be
        /// read is skipped.
        /// </summary>
        public static List<Process> Running(string dir) {
            var running = new List<Process>();
            foreach (Process process in Process.GetProcessesByName(Const.Product)) {
                try {
                    if (Paths.Inside(process.MainModule.FileName, dir)) { running.Add(process); continue; }
                } catch (Exception) { }
                process.Dispose();
            }
            return running;
        }

        /// <summary>
        /// True when no Kit runs from dir. Otherwise, unless quiet, asks the user to close it and
        /// checks once more. Nothing is killed.
        /// </summary>
        public static bool EnsureClosed(string dir, bool quiet, IWin32Window owner) {
            if (Running(dir).Count == 0) return true;
            if (quiet || !Dialogs.Ask(owner, Localizer.Localize(
                    "Wraeclast Kit запущен из этой папки. Закрой его и нажми «Продолжить».",
                    "Wraeclast Kit is running from this folder. Close it, then press Continue."),
                    Localizer.Localize("Продолжить", "Continue"), Localizer.Localize("Отмена", "Cancel")))
                return false;
            return Running(dir).Count == 0;
        }
    }
}
