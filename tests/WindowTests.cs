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
        static Button Find(Control parent, string text) {
            return parent.Controls.OfType<Button>().FirstOrDefault(b => b.Text == text)
                ?? parent.Controls.Cast<Control>().Select(c => Find(c, text)).FirstOrDefault(b => b != null);
        }

        [Fact]
        public void InstallFromZipInTheWindow() {
            using (var box = new Sandbox()) {
                var options = new Options { Zip = box.Zip("r.zip", Sandbox.KitFiles()), Target = box.Target, NoShortcuts = true, NoRegister = true };
                SetupForm form = null;
                string primary = null;
                var thread = new Thread(() => {
                    form = new SetupForm(options);
                    var timer = new System.Windows.Forms.Timer { Interval = 100 };
                    int ticks = 0;
                    timer.Tick += delegate {
                        if (form.ExitCode != 0 && ++ticks < 300) return;
                        timer.Stop();
                        primary = Find(form, "Launch Wraeclast Kit")?.Text;
                        form.Close();
                    };
                    form.Shown += delegate { Find(form, "Install").PerformClick(); timer.Start(); };
                    Application.Run(form);
                });
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                Assert.True(thread.Join(60000));

                Assert.Equal(0, form.ExitCode);
                Assert.Equal("Launch Wraeclast Kit", primary);
                Assert.Equal("kit 1.2.3", File.ReadAllText(Path.Combine(box.Target, "WraeclastKit.exe")));
            }
        }
    }
}
