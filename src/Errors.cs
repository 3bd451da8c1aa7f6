using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace WraeclastKitSetup {
    /// <summary>
    /// An error whose message is meant for the user. Retry says whether pressing Retry can help.
    /// </summary>
    internal class SetupException : Exception {
        public readonly bool Retry;

        public SetupException(string message, bool retry = false) : base(message) {
            Retry = retry;
        }
    }

    internal static class Errors {
        /// <summary>
        /// Maps any failure to a message for the user. A network failure may sit inside another
        /// exception (a dropped download surfaces as an IOException), so the whole chain is looked at.
        /// </summary>
        public static SetupException Friendly(Exception e) {
            if (e is SetupException) return (SetupException)e;
            for (Exception inner = e; inner != null; inner = inner.InnerException)
                if (inner is WebException || inner is SocketException || inner is TimeoutException)
                    return new SetupException(Localizer.Localize(
                        "Не удаётся связаться с сервером загрузки — проверь подключение к интернету и нажми «Повторить».",
                        "Can't reach the download server; check the connection and press Retry."), true);
            if (e is UnauthorizedAccessException)
                return new SetupException(Localizer.Localize("Нет доступа к файлу или папке: ", "No access to a file or folder: ") + e.Message);
            if (e is IOException)
                return new SetupException(Localizer.Localize("Ошибка файла или диска: ", "File or disk error: ") + e.Message, true);
            return new SetupException(Localizer.Localize("Непредвиденная ошибка: ", "Unexpected error: ") + e.Message);
        }
    }

    internal static class Localizer {
        public static string Localize(string ru, string en) {
            return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ru" ? ru : en;
        }
    }

    /// <summary>
    /// The setup log in the temp folder. Every line carries the process id, because the relaunched
    /// uninstaller continues its parent's log.
    /// </summary>
    internal static class Log {
        static readonly object gate = new object();
        static readonly int pid = System.Diagnostics.Process.GetCurrentProcess().Id;
        static string path;

        public static void Start(bool append) {
            lock (gate) {
                path = Path.Combine(Path.GetTempPath(), "WraeclastKit-Setup.log");
                try { if (!append) File.WriteAllText(path, ""); }
                catch (Exception) { }
            }
            Write("Started: " + string.Join(" ", Environment.GetCommandLineArgs()));
        }

        /// <summary>
        /// Does nothing before Start and never throws.
        /// </summary>
        public static void Write(string line) {
            lock (gate) {
                if (path == null) return;
                try {
                    File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)
                        + " [" + pid + "] " + line + Environment.NewLine);
                } catch (Exception) { }
            }
        }
    }
}
