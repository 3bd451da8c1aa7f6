/*
 * Holds the setup's fixed names, addresses, registry key and size limits as compile-time
 * constants, plus the ordered phases an install reports progress through.
 */
namespace WraeclastKitSetup {
    internal static class Const {
        public const string ManifestUrl = "https://downloads.example/network/latest.json";
        public const string Product = "WraeclastKit";
        public const string Legacy = "EmberPoE2";
        public const string DisplayName = "Wraeclast Kit";
        public const string Publisher = "Wraeclast Kit";
        public const string UninstallKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\WraeclastKit";
        public const string UserAgent = "WraeclastKit/Setup";
        public const string WebView2Url = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";
        public const string WebView2Guid = "{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";
        public const string ShortcutName = "Wraeclast Kit.lnk";
        /// <summary>
        /// 1073741824 is 1024^3 bytes, so 1 GiB; the self-test expects a manifest size of
        /// 2147483648 to be refused.
        /// </summary>
        public const long MaxArchive = 1073741824L;
        /// <summary>
        /// 2147483648 is 2 GiB, twice the archive limit.
        /// </summary>
        public const long MaxUnpacked = 2147483648L;
        public const int MaxFiles = 30000;
        /// <summary>
        /// 1048576 is 1024 * 1024 bytes.
        /// </summary>
        public const long Mb = 1048576L;
    }

    /// <summary>
    /// Quiet installs print these phase names as their progress labels.
    /// </summary>
    internal enum Phase {
        Manifest,
        Download,
        Extract,
        Finish
    }
}
