/*
 * Installs Kit from a release zip, either a local archive or one fetched through a manifest and
 * downloaded. It checks the target folder, unpacks and hash-checks every file into a hidden
 * staging folder beside the target, then swaps that folder into place. InstallJob.Run drives the
 * sequence: Extract sets InstalledVersion and returns the unpacked byte total, and Shell.Register
 * later writes both into the per-user Add/Remove Programs entry. Shell also creates shortcuts
 * through late-bound WScript.Shell calls. A downloaded zip is kept in cachedZip across failed
 * runs, so Retry skips the download, and Cancellable turns false just before the swap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace WraeclastKitSetup
{
    // Shortcuts via WScript.Shell (no COM reference needed) and the Add/Remove Programs entry.

    internal static class Shell
    {
        /// <summary>
        /// Late-bound dispatch through reflection, so WScript.Shell members are reached by name;
        /// kind selects a method call, a property set or a property get.
        /// </summary>
        private static object Call(object target, string member,
                                   System.Reflection.BindingFlags kind, params object[] args)
        {
            return target.GetType().InvokeMember(member, kind, null, target, args);
        }

        /// <summary>
        /// Creates the .lnk file's folder first, then has WScript.Shell build the shortcut object,
        /// sets its target, working folder, icon (the exe's icon at index 0) and description, and
        /// saves it. Both COM objects are released in finally blocks, the link before the shell,
        /// even when a call throws.
        /// </summary>
        public static void CreateShortcut(string lnk, string exe, string workingDir)
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(lnk));
            // Passing true makes GetTypeFromProgID throw when the ProgID is not registered,
            // instead of returning null.
            object shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true));
            try
            {
                object link = Call(shell, "CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, lnk);
                try
                {
                    Call(link, "TargetPath", System.Reflection.BindingFlags.SetProperty, exe);
                    Call(link, "WorkingDirectory", System.Reflection.BindingFlags.SetProperty, workingDir);
                    Call(link, "IconLocation", System.Reflection.BindingFlags.SetProperty, exe + ",0");
                    Call(link, "Description", System.Reflection.BindingFlags.SetProperty, "Wraeclast Kit");
                    Call(link, "Save", System.Reflection.BindingFlags.InvokeMethod);
                }
                finally { Marshal.FinalReleaseComObject(link); }
            }
            finally { Marshal.FinalReleaseComObject(shell); }
        }

        /// <summary>
        /// Reads the target of an existing shortcut by opening it through the same CreateShortcut
        /// call; nothing is saved. Returns null if the property value is not a string.
        /// </summary>
        public static string ShortcutTarget(string lnk)
        {
            object shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true));
            try
            {
                object link = Call(shell, "CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, lnk);
                try
                {
                    return Call(link, "TargetPath", System.Reflection.BindingFlags.GetProperty) as string;
                }
                finally { Marshal.FinalReleaseComObject(link); }
            }
            finally { Marshal.FinalReleaseComObject(shell); }
        }

        /// <summary>
        /// With ShortcutDir set, shortcuts go under its StartMenu and Desktop subfolders instead of
        /// the user's Start Menu Programs and desktop folders. The Start Menu path always comes
        /// first, and the desktop path is added only when includeDesktop is true, so the list has
        /// one or two entries.
        /// </summary>
        public static List<string> ShortcutPaths(Options options, bool includeDesktop)
        {
            List<string> paths = new List<string>();
            if (!string.IsNullOrEmpty(options.ShortcutDir))
            {
                paths.Add(System.IO.Path.Combine(Paths.Full(options.ShortcutDir), "StartMenu", Const.ShortcutName));
                if (includeDesktop)
                    paths.Add(System.IO.Path.Combine(Paths.Full(options.ShortcutDir), "Desktop", Const.ShortcutName));
            }
            else
            {
                paths.Add(System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.Programs), Const.ShortcutName));
                if (includeDesktop)
                    paths.Add(System.IO.Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Const.ShortcutName));
            }
            return paths;
        }

        /// <summary>
        /// Returns the InstallLocation written by Register, or null when the key or value is
        /// missing, is not a string, or reading throws.
        /// </summary>
        public static string RegisteredLocation()
        {
            try
            {
                using (Microsoft.Win32.RegistryKey key =
                    Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Const.UninstallKey))
                    return key == null ? null : key.GetValue("InstallLocation") as string;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Writes the uninstall entry under HKEY_CURRENT_USER. CreateSubKey also opens an existing
        /// key, so a reinstall overwrites the same values.
        /// </summary>
        public static void Register(string target, string version, long bytes)
        {
            string uninstaller = Paths.UninstallExe(target);
            // Both paths are quoted so folders containing spaces stay single arguments; the quiet
            // variant only appends --quiet.
            string cmd = "\"" + uninstaller + "\" --uninstall --target \"" + target + "\"";
            using (Microsoft.Win32.RegistryKey key =
                Microsoft.Win32.Registry.CurrentUser.CreateSubKey(Const.UninstallKey))
            {
                key.SetValue("DisplayName", Const.DisplayName);
                key.SetValue("DisplayVersion", version);
                key.SetValue("Publisher", Const.Publisher);
                key.SetValue("DisplayIcon", System.IO.Path.Combine(target, "WraeclastKit.exe") + ",0");
                key.SetValue("InstallLocation", target);
                // Invariant culture keeps the yyyyMMdd digits independent of the user's locale.
                key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture));
                // EstimatedSize is stored in KB as a DWORD, so 314572800 bytes becomes 307200; Min
                // clamps any value above int.MaxValue before the cast.
                key.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, bytes / 1024), Microsoft.Win32.RegistryValueKind.DWord);
                key.SetValue("NoModify", 1, Microsoft.Win32.RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, Microsoft.Win32.RegistryValueKind.DWord);
                key.SetValue("UninstallString", cmd);
                key.SetValue("QuietUninstallString", cmd + " --quiet");
            }
        }
    }

    // ------------------------------------------------------------------
    // The install itself: verify, extract to a staging directory, then move it
    // into place. Old files are never removed before the new ones are ready.
    // ------------------------------------------------------------------

    internal class InstallJob
    {
        /// <summary>
        /// Install folder as chosen; Run passes it through Paths.CheckTarget before any use.
        /// </summary>
        public string Target;
        /// <summary>
        /// When set, this archive is used instead of the manifest and download, and it must exist.
        /// </summary>
        public string LocalZip;
        /// <summary>
        /// Passed to Shell.ShortcutPaths; null or empty means the user's real Start Menu and
        /// desktop folders.
        /// </summary>
        public string ShortcutDir;
        public bool Shortcuts = true;
        public bool Desktop = true;
        public bool Register = true;

        /// <summary>
        /// Receives the phase, bytes done, total and speed. The no-op default lets Run call it
        /// without a null check, and only the download phase passes a speed.
        /// </summary>
        public Action<Phase, long, long, double> Progress = delegate { };
        /// <summary>
        /// Set by Extract from app-version.json, then used for the log and the registry
        /// DisplayVersion.
        /// </summary>
        public string InstalledVersion;

        private string cachedZip;   // the verified downloaded release, reused on retry
        /// <summary>
        /// Manifest version of the cached download, compared with InstalledVersion after extraction
        /// only to log a note.
        /// </summary>
        private string cachedVersion;

        /// <summary>
        /// Volatile so a reader on another thread sees each change. It stays true until just before
        /// Swap, after the last cancellation check in Run.
        /// </summary>
        public volatile bool Cancellable = true;

        /// <summary>
        /// Deletes the cached download if possible; the field is cleared even when the delete
        /// fails, so that file is not reused.
        /// </summary>
        public void DeleteCachedZip()
        {
            if (cachedZip == null) return;
            try { System.IO.File.Delete(cachedZip); } catch (Exception) { }
            cachedZip = null;
        }

        /// <summary>
        /// Runs in this order: validate the target, clean leftovers, obtain the archive, extract
        /// into staging, then swap. An exception before Swap leaves an existing install in place.
        /// After Swap, shortcut failures are only logged, while uninstaller copy and registry
        /// errors propagate.
        /// </summary>
        public void Run(System.Threading.CancellationToken cancel)
        {
            // Reset on every call, so a retry after a run that got past the swap can be cancelled
            // again.
            Cancellable = true;
            string dest = Paths.CheckTarget(Target);
            string parent = System.IO.Path.GetDirectoryName(dest);
            string name = System.IO.Path.GetFileName(dest);

            Log.Write("Install to " + dest);

            // Only UnauthorizedAccessException becomes the friendly message; other errors
            // propagate unchanged.
            try { System.IO.Directory.CreateDirectory(parent); }
            catch (UnauthorizedAccessException)
            { throw new SetupException(Localizer.Localize(
                "Нет прав на запись в эту папку — выбери другую (по умолчанию: ",
                "No permission to write to this folder; choose another one (default: ")
                + Paths.DefaultTarget + ")."); }

            // Refuse to treat an arbitrary folder as the install target.
            if (System.IO.File.Exists(dest))
                throw new SetupException(Localizer.Localize("По этому пути лежит файл, а не папка.",
                    "This path is a file, not a folder."));
            // An existing folder is accepted only if it is not a link and is either empty or
            // recognised by Paths.LooksLikeKit.
            if (System.IO.Directory.Exists(dest))
            {
                if (Paths.IsLink(dest))
                    throw new SetupException(Localizer.Localize(
                        "Папка установки — ссылка (junction/symlink). Выбери обычную папку.",
                        "The install folder is a link (junction/symlink). Choose a normal folder."));
                if (!Paths.IsEmptyDir(dest) && !Paths.LooksLikeKit(dest))
                    throw new SetupException(Localizer.Localize(
                        "Папка не пустая и в ней нет Kit — выбери пустую папку, чтобы ничего не затереть.",
                        "The folder is not empty and does not contain Kit; choose an empty folder so nothing gets overwritten."));
            }
            // For target C:\Apps\Kit this looks for C:\Apps\.Kit-update.json beside the target
            // folder.
            if (System.IO.File.Exists(System.IO.Path.Combine(parent, "." + name + "-update.json")))
                throw new SetupException(Localizer.Localize(
                    "Kit не закончил своё обновление. Запусти Kit один раз, закрой его и повтори установку.",
                    "Kit has an unfinished update. Start Kit once, close it, then run setup again."));
            if (KitProcesses.Running(dest).Count > 0)
                throw new SetupException(Localizer.Localize("Kit запущен — закрой его и нажми «Повторить».",
                    "Kit is running — close it and press Retry."), true);

            // Runs before a new staging folder is made, so leftovers from earlier runs never match
            // the new name. A restored "-old" folder makes dest exist again.
            CleanStale(parent, name, dest);

            string zipPath = LocalZip;
            if (zipPath == null)
            {
                // Retry path: the cached zip is reused and the manifest and download are skipped,
                // so cachedVersion keeps the value from that earlier manifest.
                if (cachedZip != null && System.IO.File.Exists(cachedZip)) { /* verified before */ }
                else
                {
                    Progress(Phase.Manifest, 0, 0, 0);
                    Release rel = Net.FetchManifest(cancel);
                    Log.Write("Manifest: " + rel.Version + " " + rel.Size + " " + rel.Url);
                    // Requires the release size plus a 64 MB margin on the temp drive.
                    RequireSpace(System.IO.Path.GetTempPath(), rel.Size + 64 * Const.Mb);
                    // Twelve hex characters from a new GUID keep the name distinct from other
                    // runs.
                    string tmp = System.IO.Path.Combine(
                        System.IO.Path.GetTempPath(),
                        "WraeclastKit-Setup-" + Guid.NewGuid().ToString("N").Substring(0, 12) + ".zip");
                    // On any failure, including cancellation, the partial file is deleted and the
                    // exception rethrown, so cachedZip is only set after Download returns
                    // normally.
                    try { Net.Download(rel, tmp, cancel, (done, total, speed) => Progress(Phase.Download, done, total, speed)); }
                    catch (Exception) { try { System.IO.File.Delete(tmp); } catch (Exception) { } throw; }
                    Log.Write("Downloaded and SHA-256 verified: " + tmp);
                    cachedZip = tmp;
                    cachedVersion = rel.Version;
                }
                zipPath = cachedZip;
            }
            else if (!System.IO.File.Exists(zipPath))
                throw new SetupException(Localizer.Localize("Архив не найден: ", "Archive not found: ") + zipPath);

            // Staging lives in the target's parent, so Swap is a rename within one volume. Its
            // name fits CleanStale's pattern, so a crashed run's staging is removed next time.
            string staging = System.IO.Path.Combine(parent,
                "." + name + "-setup-" + Guid.NewGuid().ToString("N").Substring(0, 12));
            long total;
            // A failed extraction removes staging but keeps the cached zip for a retry.
            try { total = Extract(zipPath, staging, dest, cancel); }
            catch (Exception) { TryDelete(staging); throw; }

            // A mismatch is only logged; the archive's version is what gets installed and
            // registered.
            if (cachedVersion != null && cachedVersion != InstalledVersion)
                Log.Write("Note: manifest version " + cachedVersion + " differs from archive version " + InstalledVersion);

            // Last cancellation point; from here on the swap and post-install steps run to
            // completion or fail.
            cancel.ThrowIfCancellationRequested();
            Cancellable = false;
            Progress(Phase.Finish, 0, 0, 0);
            Swap(staging, dest);

            Log.Write("Installed " + InstalledVersion + " into " + dest);
            // Runs after the swap so the uninstaller lands inside the new folder.
            CopyUninstaller(dest);

            if (Shortcuts)
            {
                string exe = System.IO.Path.Combine(dest, "WraeclastKit.exe");
                // A fresh Options carries only ShortcutDir, which is all ShortcutPaths reads.
                foreach (string lnk in Shell.ShortcutPaths(new Options { ShortcutDir = ShortcutDir }, Desktop))
                {
                    try { Shell.CreateShortcut(lnk, exe, dest); Log.Write("Shortcut " + lnk); }
                    catch (Exception ex) { Log.Write("Shortcut failed " + lnk + ": " + ex.Message); }
                }
            }
            if (Register)
            {
                // total is the uncompressed byte count Extract returned.
                Shell.Register(dest, InstalledVersion, total);
                Log.Write("Registered in Apps & Features");
            }
            // Reached only after every earlier step succeeded, so a failed run keeps the download
            // for Retry.
            DeleteCachedZip();
        }

        /// <summary>
        /// Deletion errors are logged and swallowed, so cleanup never replaces the exception a
        /// caller is rethrowing.
        /// </summary>
        private static void TryDelete(string dir)
        {
            try { Paths.DeleteTree(dir); }
            catch (Exception e) { Log.Write("Could not delete " + dir + ": " + e.Message); }
        }

        // A crashed or cancelled previous run must not silently consume disk forever.
        private static void CleanStale(string parent, string name, string target)
        {
            // Matches Run's staging names and Swap's "-old" folders; Escape keeps dots in the name
            // literal. For name Kit, ".Kit-setup-0123456789ab-old" matches.
            System.Text.RegularExpressions.Regex rx = new System.Text.RegularExpressions.Regex(
                "^" + System.Text.RegularExpressions.Regex.Escape("." + name)
                + "-setup-[0-9a-f]{12}(-old)?$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // Only immediate subfolders of the parent are examined.
            foreach (string dir in System.IO.Directory.GetDirectories(parent))
            {
                string folderName = System.IO.Path.GetFileName(dir);
                if (!rx.IsMatch(folderName)) continue;
                // A "-old" folder is an install Swap moved aside. If the target is gone and the
                // folder looks like Kit, it is moved back instead of deleted, or kept if that fails.
                if (folderName.EndsWith("-old", StringComparison.OrdinalIgnoreCase) &&
                    !System.IO.Directory.Exists(target) && Paths.LooksLikeKit(dir))
                {
                    // After one restore the target exists, so any further "-old" folders fail the
                    // check and are deleted; a failed move leaves the folder in place.
                    try { System.IO.Directory.Move(dir, target); Log.Write("Restored previous install from " + dir); continue; }
                    catch (Exception) { continue; }
                }
                TryDelete(dir);
            }
        }

        /// <summary>
        /// If free space cannot be read, the check is skipped. The shortfall shown is integer MB
        /// plus one, so 1.5 MB missing is reported as 2.
        /// </summary>
        private static void RequireSpace(string folder, long needed)
        {
            long free;
            try { free = new System.IO.DriveInfo(System.IO.Path.GetPathRoot(Paths.Full(folder))).AvailableFreeSpace; }
            catch (Exception) { return; }
            if (free < needed)
                throw new SetupException(string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    Localizer.Localize("Не хватает места на диске {0}: нужно ещё {1:N0} МБ. Освободи место и нажми «Повторить».",
                        "Not enough space on drive {0}: {1:N0} MB more needed. Free some space and press Retry."),
                    System.IO.Path.GetPathRoot(Paths.Full(folder)), (needed - free) / Const.Mb + 1), true);
        }

        /// <summary>
        /// Rejects an entry whose declared length exceeds limit before reading it. MaxJsonLength is
        /// raised because limit already bounds the size. A top-level value that is not an object
        /// also throws InvalidDataException, which Extract turns into its generic archive error.
        /// </summary>
        private static Dictionary<string, object> ReadJson(
            System.IO.Compression.ZipArchiveEntry entry, int limit)
        {
            if (entry.Length > limit)
                throw new System.IO.InvalidDataException(entry.FullName + " is too large");
            using (System.IO.StreamReader r = new System.IO.StreamReader(entry.Open(), System.Text.Encoding.UTF8))
            {
                System.Web.Script.Serialization.JavaScriptSerializer js =
                    new System.Web.Script.Serialization.JavaScriptSerializer();
                js.MaxJsonLength = int.MaxValue;
                Dictionary<string, object> d =
                    js.DeserializeObject(r.ReadToEnd()) as Dictionary<string, object>;
                if (d == null) throw new System.IO.InvalidDataException(entry.FullName + " is not a JSON object");
                return d;
            }
        }

        private long Extract(string zipPath, string staging, string target,
                             System.Threading.CancellationToken cancel)
        {
            // One exception object is built up front and thrown for every structural problem found
            // below.
            SetupException bad = new SetupException(Localizer.Localize(
                "Архив релиза некорректный или неполный. Нажми «Повторить»; если не поможет — скачай заново.",
                "The release archive is invalid or incomplete. Press Retry; if that does not help, download again."), true);
            Log.Write("Extracting " + zipPath);
            // Two passes: validate the entry list and metadata, then stream each file to disk
            // while hashing it.
            try { using (System.IO.Compression.ZipArchive zip = System.IO.Compression.ZipFile.OpenRead(zipPath)) {
            // entries is case-sensitive, but seen ignores case, so two names differing only in
            // case are rejected before both could land on the same Windows file.
            Dictionary<string, System.IO.Compression.ZipArchiveEntry> entries =
                new Dictionary<string, System.IO.Compression.ZipArchiveEntry>(StringComparer.Ordinal);
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long total = 0;
            int longest = 0;
            if (zip.Entries.Count > Const.MaxFiles) throw bad;
            foreach (System.IO.Compression.ZipArchiveEntry e in zip.Entries)
            {
                string full = e.FullName;
                // Every entry must sit under the WraeclastKit/ top folder.
                if (!full.StartsWith("WraeclastKit/", StringComparison.Ordinal)) throw bad;
                string rel = full.Substring("WraeclastKit/".Length);
                if (rel.Length == 0) continue;            // the top folder itself
                bool isDir = rel.EndsWith("/");
                // "WraeclastKit/_internal/" becomes "_internal", which is recorded in seen but not
                // extracted; folders are created as files need them.
                if (isDir) rel = rel.TrimEnd('/');
                if (!Paths.SafeRelative(rel)) throw bad;
                if (!seen.Add(rel)) throw bad;            // duplicate entry
                if (isDir) continue;
                entries[rel] = e;
                // Uses declared lengths; the copy loop enforces them exactly.
                total += e.Length;
                longest = Math.Max(longest, rel.Length);
            }
            if (total > Const.MaxUnpacked) throw bad;
            if (!entries.ContainsKey("WraeclastKit.exe") || !entries.ContainsKey("sha256.json") ||
                !entries.ContainsKey("_internal/data/app-version.json"))
                throw bad;
            // The longer of staging and target, plus a separator, plus the longest relative path
            // must stay under 259; a 60-character staging path and a 200-character file gives 261
            // and is rejected.
            if (Math.Max(staging.Length, target.Length) + 1 + longest >= 259)
                throw new SetupException(Localizer.Localize(
                    "Путь установки слишком длинный для файлов Kit — выбери папку покороче.",
                    "The install path is too long for Kit's files; choose a shorter folder."));

            // Must be the network build, and its per-file hashes drive verification.
            Dictionary<string, object> vinfo = ReadJson(entries["_internal/data/app-version.json"], 65536);
            object profile, version;
            vinfo.TryGetValue("profile", out profile);
            vinfo.TryGetValue("version", out version);
            // Fails when profile is missing or is anything other than the string "network".
            if (!"network".Equals(profile))
                throw new SetupException(Localizer.Localize(
                    "Этот архив — не сетевая сборка Kit, установка отменена.",
                    "This archive is not the network build of Kit; setup cancelled."));
            InstalledVersion = version as string;
            // Accepts versions such as 1.4.2 or 1.4.2-dev; 1.4 is rejected.
            if (InstalledVersion == null || !System.Text.RegularExpressions.Regex.IsMatch(InstalledVersion, @"^\d+\.\d+\.\d+(-dev)?$"))
                throw bad;

            Dictionary<string, string> hashes = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, object> kv in
                     ReadJson(entries["sha256.json"], 4 * 1024 * 1024))
            {
                string h = kv.Value as string;
                // Only lowercase hex is accepted, matching the format built for each computed
                // hash.
                if (h == null || !System.Text.RegularExpressions.Regex.IsMatch(h, "^[0-9a-f]{64}$")) throw bad;
                hashes[kv.Key] = h;
            }
            // Together these make the hash keys exactly the file set minus sha256.json, so the
            // lookup during the copy always finds a hash.
            if (hashes.Count != entries.Count - 1 || !hashes.Keys.All(entries.ContainsKey) ||
                hashes.ContainsKey("sha256.json"))
                throw bad;

            // Requires the unpacked size plus a 100 MB margin on the drive that holds staging and
            // target.
            RequireSpace(System.IO.Path.GetDirectoryName(target), total + 100 * Const.Mb);
            System.IO.Directory.CreateDirectory(staging);

            long done = 0;
            // One 1 MB buffer is shared by all files.
            byte[] buffer = new byte[1 << 20];
            foreach (KeyValuePair<string, System.IO.Compression.ZipArchiveEntry> item in entries)
            {
                cancel.ThrowIfCancellationRequested();
                string path = System.IO.Path.Combine(staging, item.Key.Replace('/', System.IO.Path.DirectorySeparatorChar));
                // The combined path must lie inside staging and must not be staging itself, or the
                // archive is rejected.
                if (!Paths.Inside(path, staging) || string.Equals(Paths.Full(path), Paths.Full(staging), StringComparison.OrdinalIgnoreCase))
                    throw bad;
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));

                long got = 0;
                using (System.IO.Stream input = item.Value.Open())
                using (System.IO.FileStream output = new System.IO.FileStream(
                    path, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write, System.IO.FileShare.None, 1 << 16))
                using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
                {
                    int n;
                    while ((n = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        got += n;
                        // Stops as soon as a stream yields more than its declared length, so total
                        // bounds the bytes written.
                        if (got > item.Value.Length) throw bad;   // more data than declared
                        sha.TransformBlock(buffer, 0, n, null, 0);
                        output.Write(buffer, 0, n);
                        done += n;
                        Progress(Phase.Extract, done, total, 0);
                    }
                    sha.TransformFinalBlock(new byte[0], 0, 0);
                    // A stream shorter than declared is rejected too.
                    if (got != item.Value.Length) throw bad;
                    // Formats the digest as 64 lowercase hex characters to compare with
                    // sha256.json.
                    string actual = BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
                    if (item.Key != "sha256.json" && actual != hashes[item.Key])
                    {
                        Log.Write("Hash mismatch: " + item.Key);
                        throw bad;
                    }
                }
            }
            Progress(Phase.Extract, total, total, 0);
            Log.Write("Extracted and verified " + entries.Count + " files, " + total + " bytes");
            return total;
            } } catch (System.IO.InvalidDataException e) { Log.Write("Archive: " + e.Message); throw bad; }
        }

        /// <summary>
        /// Without an existing target, staging is renamed in. Otherwise the target moves to staging
        /// plus "-old", staging moves in, and the old folder is deleted. If moving staging in
        /// fails, the old folder is moved back; if that also throws, the "-old" folder stays for
        /// CleanStale to restore.
        /// </summary>
        private static void Swap(string staging, string target)
        {
            if (!System.IO.Directory.Exists(target))
            {
                Paths.Retry(() => System.IO.Directory.Move(staging, target), 40, 250);
                return;
            }
            // Checked again because Kit may have started since Run's check; the unused staging
            // folder is removed.
            if (KitProcesses.Running(target).Count > 0)
            {
                TryDelete(staging);
                throw new SetupException(Localizer.Localize("Kit запущен — закрой его и нажми «Повторить».",
                    "Kit is running — close it and press Retry."), true);
            }
            string old = staging + "-old";
            try { Paths.Retry(() => System.IO.Directory.Move(target, old), 40, 250); }
            catch (Exception)
            {
                TryDelete(staging);
                throw new SetupException(Localizer.Localize(
                    "Папку Kit занимает другая программа (Kit, Проводник или антивирус). Закрой её и нажми «Повторить».",
                    "Another program is using the Kit folder (Kit, Explorer or antivirus). Close it and press Retry."), true);
            }
            try { Paths.Retry(() => System.IO.Directory.Move(staging, target), 40, 250); }
            catch (Exception)
            {
                Paths.Retry(() => System.IO.Directory.Move(old, target), 40, 250);  // put the old one back
                TryDelete(staging);
                throw;
            }
            // Uses TryDelete so a stuck old folder does not fail a finished install; CleanStale
            // deletes it later because the target now exists.
            TryDelete(old);
        }

        /// <summary>
        /// Copies the running setup executable to the path Paths.UninstallExe gives, unless it is
        /// already running from there. It writes a .tmp copy first, so the existing file is removed
        /// only after the new copy is complete.
        /// </summary>
        private static void CopyUninstaller(string target)
        {
            string self = Paths.Full(System.Reflection.Assembly.GetExecutingAssembly().Location);
            string dest = Paths.UninstallExe(target);
            if (string.Equals(self, dest, StringComparison.OrdinalIgnoreCase)) return;
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(dest));
            string tmp = dest + ".tmp";
            System.IO.File.Copy(self, tmp, true);
            if (System.IO.File.Exists(dest)) System.IO.File.Delete(dest);
            System.IO.File.Move(tmp, dest);
            Log.Write("Uninstaller " + dest);
        }
    }
}
