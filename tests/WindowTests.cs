using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace WraeclastKitSetup.Tests {
    /// <summary>
    /// Needs a display: the README's test command runs under xvfb-run.
    /// </summary>
    public class WindowTests {
        static T Find<T>(Control parent, Func<T, bool> match) where T : Control {
            return parent.Controls.OfType<T>().FirstOrDefault(match)
                ?? parent.Controls.Cast<Control>().Select(c => Find(c, match)).FirstOrDefault(c => c != null);
        }

        static Button Button(Control parent, string text) {
            return Find<Button>(parent, b => b.Text == text);
        }

        /// <summary>
        /// Shows a setup window on a UI thread and, once it is shown, clicks the button named click.
        /// Every 100 ms, until it returns true or 30 s have passed, tick looks at the window; then it
        /// is closed.
        /// </summary>
        static SetupForm Show(Options options, string click, Func<SetupForm, bool> tick) {
            SetupForm form = null;
            var thread = new Thread(() => {
                form = new SetupForm(options);
                var timer = new System.Windows.Forms.Timer { Interval = 100 };
                int ticks = 0;
                timer.Tick += delegate {
                    if (!tick(form) && ++ticks < 300) return;
                    timer.Stop();
                    form.Close();
                };
                form.Shown += delegate { timer.Start(); Button(form, click).PerformClick(); };
                Application.Run(form);
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            Assert.True(thread.Join(60000));
            return form;
        }

        [Fact]
        public void InstallFromZipInTheWindow() {
            using (var box = new Sandbox()) {
                var options = new Options { Zip = box.Zip("r.zip", Sandbox.KitFiles()), Target = box.Target, NoShortcuts = true, NoRegister = true };
                Button launch = null;
                SetupForm form = Show(options, "Install", f => (launch = Button(f, "Launch Wraeclast Kit")) != null);

                Assert.NotNull(launch);
                Assert.Equal(0, form.ExitCode);
                Assert.Equal("kit 1.2.3", File.ReadAllText(Path.Combine(box.Target, "WraeclastKit.exe")));
            }
        }

        [Fact]
        public void BrowsingToAForeignFolderAddsAKitFolder() {
            using (var box = new Sandbox()) {
                string games = Path.Combine(box.Root, "games");
                Directory.CreateDirectory(games);
                File.WriteAllText(Path.Combine(games, "other.txt"), "x");
                string chosen = null;
                // The folder dialog opens on the folder in the box and is answered with OK.
                Show(new Options { Target = games, Zip = "r.zip" }, "Browse…", f => {
                    Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(d => d != f);
                    if (dialog != null) Button(dialog, "OK")?.PerformClick();
                    chosen = Find<TextBox>(f, t => true).Text;
                    return dialog == null && chosen != games;
                });
                Assert.Equal(Path.Combine(games, "WraeclastKit"), chosen);
            }
        }
    }
}
