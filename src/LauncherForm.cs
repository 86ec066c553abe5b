/*
 * Runs the launcher window: it checks for and installs game releases in the background, shows
 * server, client, game-data and HD-pack status, and starts the game as single player, multiplayer
 * or a website room. Two BackgroundWorkers split the work: worker runs the update check, and job
 * runs one-off actions such as getting game files or changing the HD mode. Check and RunJob each
 * refuse to start while either worker is busy, so the two never overlap. UpdateCore reports status
 * and progress from those threads, and Ui moves each report onto the form thread. A one-second
 * timer polls for website join requests, notices when the game exits so the check runs again, and
 * keeps the buttons and status lines current.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace OpenTIELauncher
{
    public sealed class LauncherForm : Form
    {
        readonly UpdateCore updater;
        /// <summary>
        /// Status lines: serverFact, clientFact, dataFact and hdFact are rebuilt by RefreshFacts,
        /// state shows the latest message, and version shows the launcher and game versions.
        /// </summary>
        readonly Label state, version, serverFact, clientFact, dataFact;
        readonly Panel progress;
        /// <summary>
        /// Percent from 0 to 100, clamped in the Progress callback; the Paint handler fills that
        /// share of the panel's width.
        /// </summary>
        int progressValue;
        /// <summary>
        /// All buttons start disabled from the Button factory; UpdateButtons and ShowTools turn
        /// them on as the state allows.
        /// </summary>
        readonly Button play, solo, retry, more, gameFolder, settingsLogs, guide, back;
        readonly Button hdOff, hdFour, hdWide, getData;
        bool toolsOpen;
        readonly Label hdFact;
        /// <summary>
        /// worker runs only the update check; job runs an Action passed as its argument, so one
        /// worker serves every tool action.
        /// </summary>
        readonly BackgroundWorker job = new BackgroundWorker(), worker = new BackgroundWorker();
        readonly Timer monitor = new Timer { Interval = 1000 };
        /// <summary>
        /// True while the game was seen running on the last tick, so the tick where it turns false
        /// can start a fresh update check.
        /// </summary>
        bool wasRunning;
        /// <summary>
        /// Release found by the last check or launch; null means play and solo stay disabled.
        /// </summary>
        Release installed;
        /// <summary>
        /// Folder of an existing local install of the game data, taken from settings or found by
        /// search; null when neither finds one.
        /// </summary>
        string retailRemastered;
        /// <summary>
        /// The timer looks for this file in updater.Root every second and treats its trimmed text
        /// as a website room link.
        /// </summary>
        public const string WebRequestFile = "web-launch.txt";
        /// <summary>
        /// Website link waiting to be acted on once a release is installed and no worker is busy.
        /// </summary>
        string pendingWeb;
        /// <summary>
        /// Link to join once the current job finishes without error; the job's completion handler
        /// reads it and clears it.
        /// </summary>
        string joinAfterJob;

        public LauncherForm(UpdateCore core, WebLaunch web = null, string webLink = null)
        {
            updater = core;
            // The link is kept only when the caller also passed a parsed WebLaunch.
            if (web != null) pendingWeb = webLink;
            Text = "OpenTIE Launcher";
            ClientSize = new Size(640, 500);
            BackColor = Color.FromArgb(21, 24, 25);
            ForeColor = Color.FromArgb(235, 236, 232);
            Font = new Font("Bahnschrift", 12);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;

            var title = new Label { Text = "TIE FIGHTER", Font = new Font("Bahnschrift", 30), Location = new Point(30, 18), AutoSize = true };
            var status = new Label { Text = "STATUS", Location = new Point(32, 72), AutoSize = true, Font = new Font("Bahnschrift", 10), ForeColor = Color.FromArgb(184, 192, 189) };
            serverFact = Fact(32, 96);
            clientFact = Fact(32, 118);
            dataFact = Fact(32, 140);
            hdFact = Fact(32, 162);
            state = new Label { Text = "Checking for updates...", Location = new Point(32, 186), Size = new Size(575, 44) };
            version = new Label { Location = new Point(32, 232), Size = new Size(575, 22), ForeColor = Color.FromArgb(184, 192, 189), Font = new Font("Bahnschrift", 10) };
            progress = new Panel { Location = new Point(32, 260), Size = new Size(575, 4), BackColor = Color.FromArgb(35, 41, 42) };
            // With progressValue 40 and a 575-pixel panel, the fill is 575 * 40 / 100 = 230 pixels
            // wide.
            progress.Paint += (sender, args) =>
            {
                using (var brush = new SolidBrush(Color.FromArgb(154, 39, 35)))
                {
                    args.Graphics.FillRectangle(brush, 0, 0, progress.Width * progressValue / 100, progress.Height);
                }
            };
            play = Button("Play multiplayer", 32, 284, 245, true);
            solo = Button("Single player", 289, 284, 150, false);
            retry = Button("Check updates", 451, 284, 156, false);
            more = Button("More", 32, 348, 118, false);
            gameFolder = Button("Game folder", 32, 348, 150, false);
            settingsLogs = Button("Settings & logs", 194, 348, 170, false);
            guide = Button("Player guide", 376, 348, 150, false);
            back = Button("Back", 538, 348, 70, false);
            hdOff = Button("HD off", 32, 404, 118, false);
            hdFour = Button("HD 4:3", 162, 404, 118, false);
            hdWide = Button("HD 16:9", 292, 404, 150, false);
            getData = Button("Get game files", 454, 404, 154, false);
            // The only button enabled at startup, because the tools it reveals do not depend on an
            // update check.
            more.Enabled = true;
            Controls.AddRange(new Control[] { title, status, serverFact, clientFact, dataFact, hdFact, state, version, progress, play, solo, retry, more, gameFolder, settingsLogs, guide, back, hdOff, hdFour, hdWide, getData });
            // A folder configured in the settings directory takes priority; the search runs only
            // when nothing is configured.
            retailRemastered = GameLaunch.ConfiguredRemastered(GameLaunch.SettingsDirectory(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData))) ?? GameLaunch.FindRetailRemastered();
            ShowTools(false);
            RefreshFacts();

            play.Click += (sender, args) => Launch(true);
            solo.Click += (sender, args) => Launch(false);
            retry.Click += (sender, args) => Check();
            more.Click += (sender, args) => ShowTools(true);
            back.Click += (sender, args) => ShowTools(false);
            // Opens the installed version's folder, or the launcher root when no release is known
            // yet.
            gameFolder.Click += (sender, args) => Open(installed == null ? updater.Root : updater.VersionPath(installed));
            settingsLogs.Click += (sender, args) =>
            {
                string settings = GameLaunch.SettingsDirectory(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
                // Created first so the shell has a folder to open even before the game has written
                // settings.
                Directory.CreateDirectory(settings);
                Open(settings);
                if (installed != null)
                {
                    string logs = Path.Combine(updater.VersionPath(installed), "Logs");
                    if (Directory.Exists(logs)) Open(logs);
                }
            };
            guide.Click += (sender, args) => OpenGuide();
            hdOff.Click += (sender, args) => RunJob(() => ApplyHd(GameLaunch.HdGraphicsMode.Off));
            hdFour.Click += (sender, args) => RunJob(() => ApplyHd(GameLaunch.HdGraphicsMode.FourByThree));
            hdWide.Click += (sender, args) => RunJob(() => ApplyHd(GameLaunch.HdGraphicsMode.SixteenByNine));
            getData.Click += (sender, args) => RunJob(GetGameFiles);
            // Runs on a worker thread, so every UI effect must go through updater.Status and
            // updater.Progress.
            worker.DoWork += (sender, args) =>
            {
                try
                {
                    GameLaunch.ProtectSettings();
                    args.Result = updater.Update();
                }
                catch (Exception)
                {
                    // A failed check is fatal while the game is running or nothing is installed;
                    // otherwise the installed release is used so the player can still launch
                    // offline.
                    if (updater.GameRunning()) throw;
                    Release current = updater.Installed();
                    if (current == null) throw;
                    args.Result = current;
                    updater.Status("Update check unavailable. The installed version is ready.");
                    // Returning here skips the HD refresh, since the feed was not reached.
                    return;
                }
                // An HD refresh failure is only reported and does not undo a successful update.
                try { RefreshHd(); }
                catch (Exception hdError) { updater.Status("HD graphics update failed: " + hdError.GetBaseException().Message); }
            };
            // Callbacks are set before Shown starts the first check, and Ui marshals them from
            // worker threads to the form.
            updater.Status = message => Ui(() => state.Text = message);
            updater.Progress = value => Ui(() =>
            {
                // Clamps out-of-range reports, so 150 draws as 100 and -5 as 0.
                progressValue = Math.Max(0, Math.Min(100, value));
                progress.Invalidate();
            });
            worker.RunWorkerCompleted += (sender, args) =>
            {
                // On failure installed is cleared, which disables play and solo until a later
                // check or launch succeeds.
                if (args.Error != null) { state.Text = args.Error.GetBaseException().Message; installed = null; }
                else
                {
                    installed = (Release)args.Result;
                    // Self-update is tried only when the feed was actually reached this time.
                    if (updater.LastRelease != null && updater.SelfUpdate(Application.ExecutablePath))
                    {
                        state.Text = "Launcher updated. Restarting...";
                        // Quotes are stripped from the link so it stays a single quoted argument
                        // for the restarted launcher.
                        string sendBack = pendingWeb == null ? "" : " \"" + pendingWeb.Replace("\"", "") + "\"";
                        Process.Start(new ProcessStartInfo(Application.ExecutablePath,
                            "--wait-pid " + Process.GetCurrentProcess().Id + sendBack) { UseShellExecute = false }).Dispose();
                        Close(); return;
                    }
                }
                UpdateButtons();
                RefreshFacts();
            };
            // The argument is the Action that RunJob passed to RunWorkerAsync.
            job.DoWork += (sender, args) => ((Action)args.Argument)();
            job.RunWorkerCompleted += (sender, args) =>
            {
                if (args.Error != null) state.Text = args.Error.GetBaseException().Message;
                // Clears the bar whether or not the job failed.
                progressValue = 0;
                progress.Invalidate();
                UpdateButtons();
                RefreshFacts();
                string link = joinAfterJob;
                joinAfterJob = null;
                // Reads and clears joinAfterJob first so the join is tried once; a failed job
                // drops it and only shows the error.
                if (link != null && args.Error == null) Launch(true, WebLaunch.Parse(link));
            };
            monitor.Tick += (sender, args) =>
            {
                // Polled even while busy, so a request is stored in pendingWeb and acted on once
                // the workers are idle.
                TakeWebRequest();
                if (worker.IsBusy || job.IsBusy) { UpdateButtons(); return; }
                bool running = updater.GameRunning();
                // The game has just closed: a new check runs, which may install updates that
                // waited for it.
                if (!running && wasRunning)
                {
                    wasRunning = false;
                    Check();
                    return;
                }
                wasRunning = running;
                UpdateButtons();
                RefreshFacts();
                // A website join cannot start while the game runs, so the request is dropped and
                // the user is asked to try again.
                if (pendingWeb != null && running)
                {
                    pendingWeb = null;
                    state.Text = "Close the game, then press Launch on the website again.";
                }
                else if (pendingWeb != null && installed != null)
                {
                    // Cleared before StartWebJoin so the next tick does not start the same join
                    // again.
                    string link = pendingWeb;
                    pendingWeb = null;
                    StartWebJoin(link);
                }
            };
            Shown += (sender, args) =>
            {
                monitor.Start();
                Check();
            };
            // Stops the one-second polling once the window is closed.
            FormClosed += (sender, args) => monitor.Dispose();
        }

        Label Fact(int x, int y)
        {
            return new Label
            {
                Location = new Point(x, y),
                Size = new Size(575, 22),
                Font = new Font("Bahnschrift", 10),
                ForeColor = Color.FromArgb(184, 192, 189)
            };
        }

        /// <summary>
        /// More and the folder, settings, guide and back buttons share one row, so exactly one of
        /// the two groups is visible; the HD and game-file buttons are not affected.
        /// </summary>
        void ShowTools(bool open)
        {
            toolsOpen = open;
            more.Visible = !open;
            gameFolder.Visible = settingsLogs.Visible = guide.Visible = back.Visible = open;
            if (open) gameFolder.Enabled = settingsLogs.Enabled = guide.Enabled = back.Enabled = true;
        }

        /// <summary>
        /// Rebuilds every status line from the current state; it is called after each worker run,
        /// each idle tick and each launch.
        /// </summary>
        void RefreshFacts()
        {
            bool serverKnown = updater.LastRelease != null;
            serverFact.Text = "SERVER    " + (serverKnown
                ? "play.server.example  (directory 203.0.113.10:27961)"
                : (worker.IsBusy ? "Checking..." : "Not reached this session"));
            clientFact.Text = "CLIENT    " + (installed == null
                ? "Not installed" : installed.Version.Substring(0, 7) + (updater.GameRunning() ? "  (running)" : ""));
            string tieData = GameData();
            string source = Remastered();
            string dataState;
            // When the downloaded data folder lacks game data, Remastered returns the local
            // install's folder if one is known, so "Found" appears only when such an install
            // exists.
            if (!GameLaunch.HasRemastered(Path.Combine(tieData, "remastered")))
                dataState = source != null && source == retailRemastered && retailRemastered != null
                    ? "Found " + retailRemastered
                    : "Not found. Use Get game files";
            else dataState = UpdateCore.GameDataWasDownloaded(tieData)
                ? "Downloaded by this launcher"
                : (UpdateCore.GameDataWasCopied(tieData) ? "Copied from your install for HD" : "Bundled beside this launcher");
            dataFact.Text = "GAME DATA    " + dataState;
            GameLaunch.HdGraphicsMode preference = GameLaunch.ReadHdMode(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
            string hdMode = preference == GameLaunch.HdGraphicsMode.FourByThree ? "4:3"
                : (preference == GameLaunch.HdGraphicsMode.SixteenByNine ? "16:9" : "off");
            hdFact.Text = "HD PACK    " + (GameLaunch.HdPackPresent(source) ? "installed" : "not installed") +
                          "    preference " + hdMode;
            // The game version pairs the release sequence, formatted by ReleaseVersion, with the
            // short version string.
            string gameVersion = installed == null ? "-" : ReleaseVersion(installed.Sequence) +
                " (" + installed.Version.Substring(0, 7) + ")";
            version.Text = "LAUNCHER " + LauncherVersion.Text + "    GAME " + gameVersion;
        }

        /// <summary>
        /// Values below 10^12 are printed as plain integers, so a sequence of 42 shows as "42";
        /// larger values are read as Unix milliseconds and shown in Pacific time as
        /// year.month.day.hourminute.
        /// </summary>
        static string ReleaseVersion(long ms)
        {
            if (ms < 1000000000000L) return ms.ToString(System.Globalization.CultureInfo.InvariantCulture);
            DateTime utc = DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime;
            DateTime pacific = TimeZoneInfo.ConvertTimeFromUtc(utc, TimeZoneInfo.FindSystemTimeZoneById("Pacific Standard Time"));
            return pacific.ToString("yyyy.MM.dd.HHmm", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Factory for every launcher button; buttons start disabled so nothing is usable before
        /// the first state update.
        /// </summary>
        Button Button(string text, int x, int y, int width, bool primary)
        {
            var button = new ImperialButton
            {
                Text = text,
                Location = new Point(x, y),
                Size = new Size(width, 44),
                FlatStyle = FlatStyle.Flat,
                BackColor = primary ? Color.FromArgb(154, 39, 35) : Color.FromArgb(35, 41, 42),
                ForeColor = ForeColor,
                Enabled = false
            };
            button.FlatAppearance.BorderColor = Color.FromArgb(105, 119, 118);
            button.FlatAppearance.BorderSize = 1;
            return button;
        }

        void Ui(Action action)
        {
            // Reports that arrive after the window is gone are dropped.
            if (IsDisposed || Disposing) return;
            if (InvokeRequired)
            {
                // BeginInvoke queues the action without blocking the worker; the exception that
                // can occur while the handle is being torn down is ignored.
                try { BeginInvoke(action); }
                catch (InvalidOperationException) { }
            }
            else action();
        }

        void UpdateButtons()
        {
            // Nothing that installs or launches is allowed while a worker runs or the game is
            // open, since updates and the game share the same files.
            bool idle = !worker.IsBusy && !job.IsBusy && !updater.GameRunning();
            // Play and solo also need an installed release.
            play.Enabled = solo.Enabled = idle && installed != null;
            retry.Enabled = hdOff.Enabled = hdFour.Enabled = hdWide.Enabled = getData.Enabled = idle;
        }

        string GameData()
        {
            return GameLaunch.GameDataDirectory(AppDomain.CurrentDomain.BaseDirectory, updater.Root);
        }

        /// <summary>
        /// Chooses the data folder to use: the downloaded one if it holds the game data or if no
        /// local install was found, otherwise the local install's folder.
        /// </summary>
        string Remastered()
        {
            string downloaded = Path.Combine(GameData(), "remastered");
            return GameLaunch.HasRemastered(downloaded) || retailRemastered == null ? downloaded : retailRemastered;
        }

        void Check()
        {
            // Silently does nothing while either worker runs; the timer or a later click can try
            // again.
            if (worker.IsBusy || job.IsBusy) return;
            progressValue = 0;
            progress.Invalidate();
            state.Text = "Checking for updates...";
            worker.RunWorkerAsync();
            UpdateButtons();
        }

        void RunJob(Action action)
        {
            // Same guard as Check, and it also refuses while the game runs; callers find out by
            // checking job.IsBusy afterwards.
            if (worker.IsBusy || job.IsBusy || updater.GameRunning()) return;
            progressValue = 0;
            progress.Invalidate();
            job.RunWorkerAsync(action);
            UpdateButtons();
        }

        /// <summary>
        /// Runs on the job thread and throws on failure, so RunWorkerCompleted shows the error.
        /// </summary>
        void GetGameFiles()
        {
            string target = Path.Combine(updater.Root, "game-data");
            if (GameLaunch.HasRemastered(Path.Combine(GameData(), "remastered")))
            {
                updater.Status("Game files are already installed.");
                return;
            }
            Release feed = updater.LastRelease;
            if (feed == null || !feed.HasData) throw new InvalidDataException("The game files are not on the update server yet.");
            // The archive name includes the expected hash, so downloads of different releases
            // never share a file.
            string archive = Path.Combine(updater.Root, "data-" + feed.DataSha256 + ".zip");
            updater.DownloadVerifiedFile(feed.DataUrl, feed.DataSize, feed.DataSha256, archive, UpdateCore.MaxDataDownload);
            updater.Status("Installing the game files...");
            updater.InstallGameData(archive, target);
            // The archive is removed only after a successful install; an exception leaves it in
            // the root.
            File.Delete(archive);
            updater.Status("Game files ready. Choose HD 4:3 or HD 16:9 for the HD pack.");
        }

        /// <summary>
        /// Runs on the job thread; the selected mode is written to local app data only after its
        /// files are in place, so a failed install keeps the old preference.
        /// </summary>
        void ApplyHd(GameLaunch.HdGraphicsMode mode)
        {
            string settings = GameLaunch.SettingsDirectory(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string targetPack = Remastered();
            if (mode != GameLaunch.HdGraphicsMode.Off && !GameLaunch.HasRemastered(targetPack))
                throw new InvalidDataException("Get the game files first, then choose HD.");
            if (mode == GameLaunch.HdGraphicsMode.Off)
            {
                updater.Status("Using original flight models.");
                // The flight-model setting is changed only if the game has already written
                // config.yaml.
                if (File.Exists(Path.Combine(settings, "config.yaml"))) GameLaunch.SetFlightModelSource(settings, false);
                // Only a pack the launcher downloaded is removed; files that came with the game
                // data are left.
                if (UpdateCore.HdPackWasDownloaded(targetPack)) updater.UninstallHdPack(targetPack);
                GameLaunch.WriteHdMode(local, mode);
                updater.Status("HD graphics pack is off.");
                return;
            }
            if (!GameLaunch.HdPackPresent(targetPack))
            {
                Release feed = updater.LastRelease;
                if (feed == null || !feed.HasHd)
                    throw new InvalidDataException("The HD graphics pack is not on the update server yet. A complete-HD install already has the files beside the launcher.");
                // When the pack would go into the local install's folder, that data is first
                // copied into the launcher's game-data folder, and Remastered is asked again so
                // the pack goes into the copy.
                if (!GameLaunch.HasRemastered(Path.Combine(GameData(), "remastered")))
                {
                    updater.Status("Copying your TIE Fighter files for HD. Your own folder is not changed...");
                    updater.CopyGameData(targetPack, Path.Combine(updater.Root, "game-data"));
                    targetPack = Remastered();
                }
                InstallFeedHd(feed, targetPack);
            }
            if (File.Exists(Path.Combine(settings, "config.yaml"))) GameLaunch.SetFlightModelSource(settings, true);
            GameLaunch.WriteHdMode(local, mode);
            updater.Status(mode == GameLaunch.HdGraphicsMode.FourByThree ? "HD graphics pack ready (4:3)." : "HD graphics pack ready (16:9).");
        }

        /// <summary>
        /// Downloads and checks the HD archive for this feed, removes an earlier downloaded pack,
        /// then installs the new one tagged with its hash.
        /// </summary>
        void InstallFeedHd(Release feed, string remastered)
        {
            string archive = Path.Combine(updater.Root, "hd-" + feed.HdSha256 + ".zip");
            updater.DownloadVerifiedFile(feed.HdUrl, feed.HdSize, feed.HdSha256, archive, UpdateCore.MaxHdDownload);
            updater.Status("Installing the HD graphics pack...");
            if (UpdateCore.HdPackWasDownloaded(remastered)) updater.UninstallHdPack(remastered);
            updater.InstallHdPack(archive, remastered, feed.HdSha256);
            // Keeps only the current archive; the case-insensitive compare matches Windows path
            // rules.
            foreach (string old in Directory.GetFiles(updater.Root, "hd-*.zip"))
                if (!string.Equals(old, archive, StringComparison.OrdinalIgnoreCase)) File.Delete(old);
        }

        /// <summary>
        /// Runs on the update thread after a successful update and reinstalls the pack only when HD
        /// is enabled and UpdateCore reports the installed pack as older than the feed's.
        /// </summary>
        void RefreshHd()
        {
            GameLaunch.HdGraphicsMode mode = GameLaunch.ReadHdMode(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
            string current = Remastered();
            if (mode != GameLaunch.HdGraphicsMode.Off && UpdateCore.HdPackOutdated(current, updater.LastRelease))
            {
                updater.Status("Updating the HD graphics pack...");
                InstallFeedHd(updater.LastRelease, current);
                updater.Status("HD graphics pack updated.");
            }
        }

        void Open(string path)
        {
            // The shell opens folders and text files with their default handlers; a failure is
            // shown in the status line.
            try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
            catch (Exception error) { state.Text = error.Message; }
        }

        void OpenGuide()
        {
            try
            {
                // The guide is written out from an embedded resource on each click, replacing any
                // earlier copy.
                string path = Path.Combine(updater.Root, "PLAYER-GUIDE.txt");
                Directory.CreateDirectory(updater.Root);
                using (Stream stream = typeof(UpdateCore).Assembly.GetManifestResourceStream("OpenTIE.PlayerGuide"))
                {
                    if (stream == null) throw new InvalidDataException("The player guide is missing from this launcher.");
                    using (var text = new StreamReader(stream)) File.WriteAllText(path, text.ReadToEnd());
                }
                Open(path);
            }
            catch (Exception error) { state.Text = error.Message; }
        }

        /// <summary>
        /// Joins at once when game data is present; otherwise it asks first, then downloads in the
        /// background and joins when the job completes.
        /// </summary>
        void StartWebJoin(string link)
        {
            if (GameLaunch.HasRemastered(Remastered()))
            {
                Launch(true, WebLaunch.Parse(link));
                return;
            }
            bool wantHd;
            if (!AskForGameFiles(out wantHd))
            {
                state.Text = "Join cancelled. Press Get game files when you are ready, then Launch on the website.";
                return;
            }
            var hd = GameLaunch.ReadHdMode(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
            // Off is replaced by 16:9, so ticking the HD box always installs a widescreen pack
            // unless 4:3 was already chosen.
            var mode = hd == GameLaunch.HdGraphicsMode.Off ? GameLaunch.HdGraphicsMode.SixteenByNine : hd;
            joinAfterJob = link;
            RunJob(() => { GetGameFiles(); if (wantHd) ApplyHd(mode); });
            // If RunJob declined to start, the stored link is dropped so a later unrelated job
            // does not trigger a join.
            if (!job.IsBusy) joinAfterJob = null;
        }

        /// <summary>
        /// Modal question; returns true only for the accept button, and the out value carries the
        /// HD checkbox state either way.
        /// </summary>
        bool AskForGameFiles(out bool hd)
        {
            using (Form box = new Form
            {
                Text = "OpenTIE", ClientSize = new Size(520, 210),
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false, MinimizeBox = false,
                StartPosition = FormStartPosition.CenterParent,
                BackColor = BackColor, ForeColor = ForeColor,
                Font = new Font("Bahnschrift", 11)
            })
            {
                var ask = new Label
                {
                    Text = "To join this room, OpenTIE needs the TIE Fighter game files (about 600 MB). Download now?",
                    Location = new Point(24, 22), Size = new Size(472, 52)
                };
                var alsoHd = new CheckBox
                {
                    Text = "Also get the HD graphics pack (about 380 MB)", Checked = true,
                    Location = new Point(24, 84), Size = new Size(472, 30)
                };
                var yes = Button("Download and join", 24, 140, 220, true);
                var no = Button("Not now", 256, 140, 130, false);
                // Enabled by hand because the Button factory creates disabled buttons.
                yes.Enabled = no.Enabled = true;
                yes.DialogResult = DialogResult.OK;
                no.DialogResult = DialogResult.Cancel;
                box.AcceptButton = yes;
                box.CancelButton = no;
                box.Controls.AddRange(new Control[] { ask, alsoHd, yes, no });
                bool accepted = box.ShowDialog(this) == DialogResult.OK;
                hd = alsoHd.Checked;
                return accepted;
            }
        }

        /// <summary>
        /// Called each tick; a request file is consumed once, and any read or delete error leaves
        /// it in place for the next tick.
        /// </summary>
        void TakeWebRequest()
        {
            string request = Path.Combine(updater.Root, WebRequestFile);
            try
            {
                if (!File.Exists(request)) return;
                string link = File.ReadAllText(request).Trim();
                File.Delete(request);
                // The file is deleted before parsing, so an unreadable link is discarded rather
                // than retried.
                if (WebLaunch.Parse(link) == null) return;
                pendingWeb = link;
                state.Text = "Website room received. Starting when ready...";
                // Brings the window forward so the user sees that the request arrived.
                if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                Activate();
            }
            catch (IOException) { }
        }

        /// <summary>
        /// Runs on the form thread; any failure is shown in the status line instead of being
        /// thrown.
        /// </summary>
        void Launch(bool multiplayer, WebLaunch web = null)
        {
            try
            {
                if (updater.GameRunning()) { state.Text = "The game is already running."; play.Enabled = solo.Enabled = false; return; }
                // Re-read here so a release installed since the last check is used.
                installed = updater.Installed();
                if (installed == null) throw new InvalidOperationException("Install a game release first.");
                string path = updater.VersionPath(installed);
                GameLaunch.ProtectSettings();
                var hdMode = GameLaunch.ReadHdMode(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
                string writableSettings = GameLaunch.SettingsDirectory(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
                if (File.Exists(Path.Combine(writableSettings, "config.yaml")))
                    GameLaunch.SetFlightModelSource(writableSettings,
                        hdMode != GameLaunch.HdGraphicsMode.Off && GameLaunch.HdPackPresent(Remastered()));
                ProcessStartInfo start = GameLaunch.CreateWithData(path, multiplayer, GameData(), retailRemastered, hdMode);
                // Website parameters are added to the start info after the normal arguments are
                // built.
                if (web != null) web.Apply(start);
                Process.Start(start);
                // Set at once so the monitor treats the game as running and starts a check when it
                // exits.
                wasRunning = true;
                // Blocks a manual update check right away, before the next tick runs
                // UpdateButtons.
                retry.Enabled = false;
                state.Text = web == null ? "Game started. Updates will wait until it closes."
                    : (web.Role == "host" ? "Hosting website room " + web.Room + ". Start the mission when everyone is in."
                        : "Joining website room " + web.Room + "...");
                play.Enabled = solo.Enabled = false;
                RefreshFacts();
            }
            catch (Exception error) { state.Text = error.Message; }
        }
    }
}
