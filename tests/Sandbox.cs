using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

// The command-line tests share port 443, /etc/hosts and process names, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WraeclastKitSetup.Tests {
    /// <summary>
    /// A temp folder with its own HOME (Mono keeps the registry there) and TMPDIR, in which the
    /// built setup is run as a user runs it.
    /// </summary>
    public sealed class Sandbox : IDisposable {
        public static readonly string Setup = typeof(Options).Assembly.Location;
        public readonly string Root = Path.Combine(Path.GetTempPath(), "wks-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        public string Home => Path.Combine(Root, "home");
        public string Temp => Path.Combine(Root, "tmp");
        public string Target => Path.Combine(Root, "apps", "WraeclastKit");

        public Sandbox() {
            Directory.CreateDirectory(Home);
            Directory.CreateDirectory(Temp);
        }

        public string RegistryEntry => Path.Combine(Home, ".mono", "registry", "CurrentUser", "software", "microsoft",
            "windows", "currentversion", "uninstall", "wraeclastkit", "values.xml");

        /// <summary>
        /// Runs a program with English text and this sandbox's HOME and TMPDIR. Output is read to
        /// its end, so a process the program starts and that keeps the output open is waited for too.
        /// </summary>
        public (int Code, string Output, string Error) Run(string program, params string[] args) {
            var info = new ProcessStartInfo(program, string.Join(" ", args.Select(a => "\"" + a + "\""))) {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
            };
            info.EnvironmentVariables["HOME"] = Home;
            info.EnvironmentVariables["TMPDIR"] = Temp;
            info.EnvironmentVariables["LC_ALL"] = "en_US.UTF-8";
            using (Process process = Process.Start(info)) {
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output, error.Result);
            }
        }

        /// <summary>
        /// The files of a release under WraeclastKit/, without sha256.json.
        /// </summary>
        public static Dictionary<string, string> KitFiles(string version = "1.2.3", string profile = "network") {
            return new Dictionary<string, string> {
                ["WraeclastKit/WraeclastKit.exe"] = "kit " + version,
                ["WraeclastKit/_internal/data/app-version.json"] = "{\"version\": \"" + version + "\", \"profile\": \"" + profile + "\"}"
            };
        }

        /// <summary>
        /// Writes a release zip of files plus a sha256.json naming every file under WraeclastKit/;
        /// the entries of after are written as given, once the hashes are taken.
        /// </summary>
        public string Zip(string name, Dictionary<string, string> files, Dictionary<string, string> after = null) {
            string path = Path.Combine(Root, name);
            using (SHA256 sha = SHA256.Create())
                files["WraeclastKit/sha256.json"] = "{" + string.Join(",", files.Keys.Where(k => k.StartsWith("WraeclastKit/")).Select(k =>
                    "\"" + k.Substring("WraeclastKit/".Length) + "\": \"" +
                    BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(files[k]))).Replace("-", "").ToLowerInvariant() + "\"")) + "}";
            foreach (var entry in after ?? new Dictionary<string, string>()) files[entry.Key] = entry.Value;
            using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
                foreach (var file in files)
                    using (var writer = new StreamWriter(zip.CreateEntry(file.Key).Open()))
                        writer.Write(file.Value);
            return path;
        }

        public void Dispose() {
            try { Directory.Delete(Root, true); } catch (Exception) { }
        }
    }
}
