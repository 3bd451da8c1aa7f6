/*
 * Parses setup's command line into an Options record in one left-to-right pass. Switches set
 * booleans, and flags that take a value consume the next argument through Value. Anything
 * unrecognised stops parsing with a localized ArgumentException. A repeated flag overwrites its
 * earlier value.
 */
using System;
using System.Globalization;

namespace WraeclastKitSetup {
    /// <summary>
    /// The command line. --relaunched and --wait-pid are passed by the uninstaller to its temp copy.
    /// </summary>
    internal class Options {
        /// <summary>
        /// Each stays null when its flag is absent.
        /// </summary>
        public string Target, Zip, ShortcutDir;
        public bool Quiet, NoShortcuts, NoDesktop, NoRegister, Uninstall, CheckManifest, SelfTest, Relaunched;
        /// <summary>
        /// Stays 0 when --wait-pid is absent.
        /// </summary>
        public int WaitPid;

        /// <summary>
        /// Throws ArgumentException naming an unknown argument, a flag without its value or a bad number.
        /// </summary>
        public static Options Parse(string[] args) {
            var options = new Options();
            for (int i = 0; i < args.Length; i++) {
                switch (args[i]) {
                    // Value advances i past the consumed argument, so the loop's i++ then lands on
                    // the next flag.
                    case "--target": options.Target = Value(args, ref i); break;
                    case "--zip": options.Zip = Value(args, ref i); break;
                    case "--shortcut-dir": options.ShortcutDir = Value(args, ref i); break;
                    case "--quiet": options.Quiet = true; break;
                    case "--no-shortcuts": options.NoShortcuts = true; break;
                    case "--no-desktop": options.NoDesktop = true; break;
                    case "--no-register": options.NoRegister = true; break;
                    case "--uninstall": options.Uninstall = true; break;
                    case "--check-manifest": options.CheckManifest = true; break;
                    case "--selftest": options.SelfTest = true; break;
                    case "--relaunched": options.Relaunched = true; break;
                    case "--wait-pid":
                        string value = Value(args, ref i);
                        // NumberStyles.None accepts digits only, with no sign, spaces or
                        // separators, so "12x" and "-1" are refused, as is any value above
                        // int.MaxValue.
                        if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out options.WaitPid))
                            throw new ArgumentException(Localizer.Localize("Неверное число для --wait-pid: ", "Bad number for --wait-pid: ") + value);
                        break;
                    default:
                        // Matching is exact and case-sensitive, so "-x" or "--Quiet" land here.
                        throw new ArgumentException(Localizer.Localize("Неизвестный аргумент: ", "Unknown argument: ") + args[i]);
                }
            }
            return options;
        }

        static string Value(string[] args, ref int i) {
            // For args {"--target"}, i is 0 and the length is 1, so the message names --target.
            if (i + 1 >= args.Length)
                throw new ArgumentException(Localizer.Localize("Не хватает значения для ", "Missing value for ") + args[i]);
            return args[++i];
        }
    }
}
