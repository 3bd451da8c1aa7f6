/*
 * Builds the setup window and the small helpers it leans on: `Ui` scales pixel sizes to the screen
 * DPI and formats byte counts, and `Dialogs.Ask` shows a yes/no box. `SetupForm` collects the
 * folder and checkbox choices, copies them into an `InstallJob` and runs it on a background
 * thread. The job reports back through `OnProgress` and then `Finished`, and each of these
 * marshals onto the UI thread with `BeginInvoke`. The flags `busy`, `done` and `closeAfterCancel`
 * let the Install/Cancel buttons and window closing cooperate with a running job. The cached zip
 * is deleted when the form closes.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace WraeclastKitSetup {
    static class Ui {
        static float scale; // 1.25 at 120 DPI etc.

        /// <summary>
        /// Works out the scale once, on the first call, from the horizontal DPI of the screen
        /// device context, taking 96 DPI as 1.0. For example, at 144 DPI the scale is 1.5, so 440
        /// becomes 660.
        /// </summary>
        public static int ScaleToDpi(int value) {
            if (scale == 0f)
                using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
                    scale = g.DpiX / 96f;
            return (int)Math.Round(value * scale);
        }

        /// <summary>
        /// Divides by `Const.Mb` as a floating-point value and formats with "N0". The result is
        /// rounded to a whole number and uses the current culture's digit grouping.
        /// </summary>
        public static string FormatMegabytes(long bytes) {
            return (bytes / (double)Const.Mb).ToString("N0", System.Globalization.CultureInfo.CurrentCulture);
        }
    }

    static class Dialogs {
        // Centered on the owner when there is one, so it never appears half-off or behind the setup window.
        public static bool Ask(IWin32Window owner, string text, string yes, string no) {
            // Returns true only when the OK button closes the form. Enter maps to OK through
            // `AcceptButton`, while Esc and the title-bar close button yield Cancel.
            using (Form f = new Form()) {
                f.Text = "Wraeclast Kit"; f.Font = SystemFonts.MessageBoxFont;
                f.FormBorderStyle = FormBorderStyle.FixedDialog; f.MinimizeBox = f.MaximizeBox = false;
                // With no owner, the dialog is centred on screen and gets a taskbar button, so an
                // ownerless prompt can still be found.
                f.ShowInTaskbar = owner == null; f.StartPosition = owner == null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;
                f.AutoSize = true; f.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                var layout = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Padding = new Padding(Ui.ScaleToDpi(14)) };
                layout.Controls.Add(new Label { Text = text, AutoSize = true, MaximumSize = new Size(Ui.ScaleToDpi(400), 0), Margin = new Padding(0, 0, 0, Ui.ScaleToDpi(12)) });
                // In right-to-left flow the first control added sits at the far right, so Cancel
                // ends up rightmost and OK to its left.
                var actions = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Anchor = AnchorStyles.Right, Margin = Padding.Empty };
                var cancel = new Button { Text = no, AutoSize = true, DialogResult = DialogResult.Cancel, MinimumSize = new Size(Ui.ScaleToDpi(90), 0) };
                var ok = new Button { Text = yes, AutoSize = true, DialogResult = DialogResult.OK, MinimumSize = new Size(Ui.ScaleToDpi(90), 0) };
                actions.Controls.Add(cancel); actions.Controls.Add(ok);
                layout.Controls.Add(actions);
                f.Controls.Add(layout);
                f.AcceptButton = ok; f.CancelButton = cancel;
                return f.ShowDialog(owner) == DialogResult.OK;
            }
        }
    }

    class SetupForm : Form {
        /// <summary>
        /// `options` supplies the command-line choices: target folder, local zip and
        /// shortcut/registration flags. They seed the controls and are copied into `job` on each
        /// run.
        /// </summary>
        readonly Options options;
        readonly TextBox folder = new TextBox();
        readonly Button browse = new Button(), primary = new Button(), secondary = new Button();
        readonly CheckBox desktop = new CheckBox(), launch = new CheckBox();
        readonly ProgressBar bar = new ProgressBar();
        readonly Label info = new Label(), status = new Label();
        readonly InstallJob job = new InstallJob();
        /// <summary>
        /// WebView2 presence is checked only once, when the form is created. It drives the warning
        /// banner, the default of the launch box and whether auto-launch happens.
        /// </summary>
        readonly bool webView2 = WebView2.Installed();
        CancellationTokenSource cancel;
        /// <summary>
        /// `busy` is true while the job thread runs, and `done` is set after a successful install.
        /// `closeAfterCancel` records that the user tried to close during a cancellable run, so
        /// `Finished` closes the form once the job stops.
        /// </summary>
        bool busy, done, closeAfterCancel;
        string installedTarget;
        /// <summary>
        /// Tick count of the last progress update let through, used to throttle redraws to one per
        /// 100 ms.
        /// </summary>
        int lastUpdate;
        /// <summary>
        /// Stays 1 unless an install succeeds or the user launches Kit from the finished state.
        /// </summary>
        public int ExitCode = 1;

        public SetupForm(Options options) {
            this.options = options;
            Text = Localizer.Localize("Установка Wraeclast Kit", "Wraeclast Kit Setup"); Font = SystemFonts.MessageBoxFont;
            FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen; AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink;
            // A failure to extract the icon is ignored, and the form keeps the default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch (Exception) { }

            int width = Ui.ScaleToDpi(440);
            var layout = new TableLayoutPanel {
                ColumnCount = 1, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(Ui.ScaleToDpi(14))
            };
            layout.Controls.Add(new Label { Text = "Wraeclast Kit", AutoSize = true, Font = new Font(Font.FontFamily, Font.SizeInPoints * 1.4f, FontStyle.Bold) });
            info.AutoSize = true; info.ForeColor = SystemColors.GrayText; info.MaximumSize = new Size(width, 0); info.Margin = new Padding(3, 0, 3, Ui.ScaleToDpi(10));
            info.Text = options.Zip == null
                ? Localizer.Localize("Скачает и установит последнюю версию.", "Downloads and installs the latest version.")
                : Localizer.Localize("Установка из файла: ", "Installing from file: ") + Path.GetFileName(options.Zip);
            layout.Controls.Add(info);

            if (!webView2) {
                var banner = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, BackColor = SystemColors.Info, Padding = new Padding(Ui.ScaleToDpi(6)), Margin = new Padding(3, 0, 3, Ui.ScaleToDpi(10)) };
                banner.Controls.Add(new Label { AutoSize = true, MaximumSize = new Size(width - Ui.ScaleToDpi(170), 0), ForeColor = SystemColors.InfoText, Anchor = AnchorStyles.Left,
                    Text = Localizer.Localize("Для Kit нужен Microsoft Edge WebView2 Runtime — его нет на этом компьютере. Установи его, иначе окно Kit не откроется.", "Kit needs the Microsoft Edge WebView2 Runtime, which is missing on this PC. Install it or Kit's window will not open.") });
                var gobtn = new Button { Text = Localizer.Localize("Скачать WebView2", "Get WebView2"), AutoSize = true, Anchor = AnchorStyles.Right };
                gobtn.Click += delegate { WebView2.OpenDownloadPage(); };
                banner.Controls.Add(gobtn);
                layout.Controls.Add(banner);
            }

            layout.Controls.Add(new Label { Text = Localizer.Localize("Папка установки", "Install folder"), AutoSize = true });
            var folderRow = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Margin = Padding.Empty };
            folder.Width = width - Ui.ScaleToDpi(100);
            // Prefers the explicit target option, then the registered install location, then the
            // default path.
            folder.Text = options.Target ?? Shell.RegisteredLocation() ?? Paths.DefaultTarget;
            browse.Text = Localizer.Localize("Обзор…", "Browse…"); browse.AutoSize = true; browse.MinimumSize = new Size(Ui.ScaleToDpi(90), 0);
            browse.Click += delegate { Browse(); };
            folderRow.Controls.Add(folder); folderRow.Controls.Add(browse);
            layout.Controls.Add(folderRow);

            desktop.Text = Localizer.Localize("Ярлык на рабочем столе", "Desktop shortcut"); desktop.AutoSize = true;
            // Shortcuts disabled by option force the desktop box off and lock it. `NoDesktop` only
            // unchecks it, so the user can still turn it back on.
            desktop.Checked = !options.NoDesktop && !options.NoShortcuts; desktop.Enabled = !options.NoShortcuts;
            launch.Text = Localizer.Localize("Запустить Kit после установки", "Launch Kit after setup"); launch.AutoSize = true;
            // Auto-launch defaults to on only when WebView2 is present, since Kit's window cannot
            // open without it.
            launch.Checked = webView2;
            layout.Controls.Add(desktop); layout.Controls.Add(launch);

            bar.Width = width; bar.Height = Ui.ScaleToDpi(14); bar.Margin = new Padding(3, Ui.ScaleToDpi(10), 3, 3);
            layout.Controls.Add(bar);
            status.AutoSize = true; status.MaximumSize = new Size(width, 0); status.MinimumSize = new Size(width, 0);
            status.Text = Localizer.Localize("Нажми «Установить».", "Press Install.");
            layout.Controls.Add(status);

            var actions = new FlowLayoutPanel {
                FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Anchor = AnchorStyles.Right, Margin = new Padding(0, Ui.ScaleToDpi(10), 0, 0)
            };
            secondary.Text = Localizer.Localize("Отмена", "Cancel"); secondary.AutoSize = true; secondary.MinimumSize = new Size(Ui.ScaleToDpi(90), 0);
            primary.Text = Localizer.Localize("Установить", "Install"); primary.AutoSize = true; primary.MinimumSize = new Size(Ui.ScaleToDpi(110), 0);
            primary.Click += delegate { OnPrimary(); };
            secondary.Click += delegate { OnSecondary(); };
            actions.Controls.Add(secondary); actions.Controls.Add(primary);
            layout.Controls.Add(actions);

            Controls.Add(layout);
            AcceptButton = primary;
            // The job calls `OnProgress` from its worker thread, which is why that method marshals
            // to the UI thread.
            job.Progress = OnProgress;
            // Prefetching starts on `Shown`, when the window handle exists, because the prefetch
            // result is delivered with `BeginInvoke`.
            Shown += delegate { primary.Focus(); PrefetchVersion(); };
        }

        // Shows the version and download size in the header before the click.
        void PrefetchVersion() {
            // Skipped for a local zip, where no download size applies.
            if (options.Zip != null) return;
            ThreadPool.QueueUserWorkItem(delegate {
                try {
                    Release release = Net.FetchManifest(CancellationToken.None);
                    BeginInvoke((Action)delegate {
                        info.Text = string.Format(Localizer.Localize("Последняя версия: {0} · загрузка {1} МБ", "Latest version: {0} · {1} MB download"), release.Version, Ui.FormatMegabytes(release.Size));
                    });
                } catch (Exception) { }
            });
        }

        void Browse() {
            using (var dialog = new FolderBrowserDialog { Description = Localizer.Localize("Куда установить Wraeclast Kit", "Where to install Wraeclast Kit"), ShowNewFolderButton = true }) {
                string start = folder.Text;
                while (!string.IsNullOrEmpty(start) && !Directory.Exists(start)) start = Path.GetDirectoryName(start);
                if (!string.IsNullOrEmpty(start)) dialog.SelectedPath = start;
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                string chosen = dialog.SelectedPath;
                // Appends a WraeclastKit subfolder unless the choice is already named that,
                // already holds Kit, or is empty. For example, picking a non-empty D:\Games gives
                // D:\Games\WraeclastKit.
                if (!string.Equals(Path.GetFileName(chosen), "WraeclastKit", StringComparison.OrdinalIgnoreCase) && !Paths.LooksLikeKit(chosen) && !Paths.IsEmptyDir(chosen))
                    chosen = Path.Combine(chosen, "WraeclastKit");
                folder.Text = chosen;
            }
        }

        void SetStatus(string text, bool error) {
            status.Text = text;
            status.ForeColor = error ? Color.Firebrick : SystemColors.ControlText;
        }

        void OnProgress(Phase phase, long done, long total, double speed) {
            int now = Environment.TickCount;
            // Intermediate updates within 100 ms of the last are dropped. Manifest, Finish and the
            // last chunk (done >= total) always pass, so the final figures are shown.
            if (phase != Phase.Manifest && phase != Phase.Finish && done < total && now - lastUpdate < 100) return;
            lastUpdate = now;
            bool online = options.Zip == null;
            int percent;
            string text;
            switch (phase) {
                case Phase.Manifest: percent = 0; text = Localizer.Localize("Проверяю последнюю версию…", "Checking the latest version…"); break;
                case Phase.Download:
                    // Online installs give downloading 0–70% of the bar, and `Math.Max(total, 1)`
                    // avoids dividing by zero when the total is 0. For example, 35 of 70 MB gives
                    // 70*35/70 = 35%.
                    percent = (int)(70 * done / Math.Max(total, 1));
                    text = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                        Localizer.Localize("Скачивание: {0} из {1} МБ · {2:N1} МБ/с", "Downloading: {0} of {1} MB · {2:N1} MB/s"), Ui.FormatMegabytes(done), Ui.FormatMegabytes(total), speed / Const.Mb);
                    break;
                case Phase.Extract:
                    // Extraction fills 70–98% after a download, or 0–97% from a local zip. For
                    // example, offline at half done, 97*50/100 gives 48%.
                    percent = (online ? 70 : 0) + (int)((online ? 28 : 97) * done / Math.Max(total, 1));
                    text = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                        Localizer.Localize("Распаковка и проверка файлов: {0} из {1} МБ", "Unpacking and verifying files: {0} of {1} MB"), Ui.FormatMegabytes(done), Ui.FormatMegabytes(total));
                    break;
                default: percent = 98; text = Localizer.Localize("Завершение установки…", "Finishing setup…"); break;
            }
            BeginInvoke((Action)delegate {
                // Updates queued before `Finished` ran are discarded so they cannot overwrite the
                // final status or bar.
                if (!busy) return;
                bar.Value = Math.Max(0, Math.Min(100, percent));
                SetStatus(text, false);
                // Cancel is enabled only while the job reports that it can still be cancelled.
                secondary.Enabled = job.Cancellable;
            });
        }

        void SetBusy(bool value) {
            busy = value;
            folder.Enabled = browse.Enabled = launch.Enabled = !value;
            desktop.Enabled = !value && !options.NoShortcuts;
            primary.Enabled = !value;
            // The secondary button stays usable in both states: it means Cancel during a run, and
            // Cancel or Close afterwards.
            secondary.Enabled = true;
            secondary.Text = value || !done ? Localizer.Localize("Отмена", "Cancel") : Localizer.Localize("Закрыть", "Close");
            UseWaitCursor = value;
        }

        void OnPrimary() {
            // Once installed, the primary button acts as "Launch": it starts Kit, reports success
            // and closes.
            if (done) { Launch(); ExitCode = 0; Close(); return; }

            string target;
            // `CheckTarget` normalises the folder or throws a `SetupException`, whose message is
            // shown without starting anything.
            try { target = Paths.CheckTarget(folder.Text); }
            catch (SetupException e) { SetStatus(e.Message, true); return; }
            folder.Text = target;
            // If Kit from this folder is still running, the run is not started and the button
            // changes to Retry.
            if (!KitProcesses.EnsureClosed(target, false, this)) {
                SetStatus(Localizer.Localize("Kit всё ещё запущен — закрой его и нажми «Повторить».", "Kit is still running — close it and press Retry."), true);
                primary.Text = Localizer.Localize("Повторить", "Retry");
                return;
            }

            job.Target = target;
            job.LocalZip = options.Zip;
            job.ShortcutDir = options.ShortcutDir;
            job.Shortcuts = !options.NoShortcuts;
            job.Desktop = desktop.Checked;
            job.Register = !options.NoRegister;
            // A fresh token source for each run, so a cancel from an earlier attempt does not
            // carry over.
            cancel = new CancellationTokenSource();
            bar.Value = 0;
            SetBusy(true);
            SetStatus(Localizer.Localize("Подготовка…", "Preparing…"), false);

            CancellationToken token = cancel.Token;
            var thread = new Thread(delegate() {
                Exception failure = null;
                // Every exception from the job is captured and passed to `Finished`, so the thread
                // itself never throws.
                try { job.Run(token); } catch (Exception e) { failure = e; }
                // `BeginInvoke` throws `InvalidOperationException` once the form's handle is gone,
                // and that case is ignored.
                try { BeginInvoke((Action)delegate { Finished(failure, target); }); }
                catch (InvalidOperationException) { }
            });
            // A background thread does not keep the process alive once the window has closed.
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        void Finished(Exception failure, string target) {
            SetBusy(false);
            if (failure == null) {
                // `installedTarget` is set only here, and `Launch` relies on it.
                done = true; installedTarget = target; ExitCode = 0;
                bar.Value = 100;
                string message = string.Format(Localizer.Localize("Готово: Wraeclast Kit {0} установлен в {1}.", "Done: Wraeclast Kit {0} is installed in {1}."), job.InstalledVersion, target);
                if (!webView2) message += Localizer.Localize(" Перед запуском установи WebView2 (кнопка выше).", " Install WebView2 (button above) before launching.");
                SetStatus(message, false);
                folder.Enabled = browse.Enabled = desktop.Enabled = launch.Enabled = false;
                primary.Text = Localizer.Localize("Запустить Wraeclast Kit", "Launch Wraeclast Kit");
                secondary.Text = Localizer.Localize("Закрыть", "Close");
                // Auto-launch happens only when the box is checked and WebView2 is present.
                // Otherwise the form stays open with a Launch button.
                if (launch.Checked && webView2) { Launch(); Close(); }
            } else if (failure is OperationCanceledException || (cancel != null && cancel.IsCancellationRequested)) {
                Log.Write("Cancelled");
                // A close attempt made during the run is completed now that `busy` is false.
                if (closeAfterCancel) { Close(); return; }
                bar.Value = 0;
                SetStatus(Localizer.Localize("Установка отменена. Ничего не изменено.", "Setup cancelled. Nothing was changed."), false);
                primary.Text = Localizer.Localize("Установить", "Install");
            } else {
                // `Errors.Friendly` supplies a readable message and whether retrying makes sense,
                // which picks the button label.
                SetupException friendly = Errors.Friendly(failure);
                Log.Write("Error: " + failure);
                SetStatus(friendly.Message, true);
                primary.Text = friendly.Retry ? Localizer.Localize("Повторить", "Retry") : Localizer.Localize("Установить", "Install");
            }
        }

        void Launch() {
            try {
                string exe = Path.Combine(installedTarget, "WraeclastKit.exe");
                Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = installedTarget, UseShellExecute = true });
            } catch (Exception e) {
                // A launch failure is reported in a message box instead of propagating.
                MessageBox.Show(this, e.Message, "Wraeclast Kit", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        void OnSecondary() {
            if (busy) {
                // During a run, Cancel acts only while the job is cancellable. The button is then
                // disabled so the request is sent once.
                if (job.Cancellable && cancel != null) {
                    cancel.Cancel();
                    SetStatus(Localizer.Localize("Отмена…", "Cancelling…"), false);
                    secondary.Enabled = false;
                }
                return;
            }
            Close();
        }

        protected override void OnFormClosing(FormClosingEventArgs e) {
            if (busy) {
                // Closing is refused while busy. A cancellable job is cancelled and the form
                // closes in `Finished`; otherwise the user is asked to wait.
                e.Cancel = true;
                if (job.Cancellable && cancel != null) {
                    closeAfterCancel = true;
                    cancel.Cancel();
                    SetStatus(Localizer.Localize("Отмена…", "Cancelling…"), false);
                } else {
                    SetStatus(Localizer.Localize("Подожди пару секунд — установка завершается…", "Wait a few seconds; setup is finishing…"), false);
                }
                return;
            }
            base.OnFormClosing(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e) {
            // Runs on every close, after success, failure or cancellation alike.
            job.DeleteCachedZip();
            base.OnFormClosed(e);
        }
    }
}
