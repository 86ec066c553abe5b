/*
 * Exercises the launcher end to end. Each test builds a Rig, which serves signed releases and
 * packs from memory and gives the user settings folders of its own. The test then drives
 * Program.Main or a LauncherForm and checks status labels, installed files, or the line the game
 * executable logs when launched. Rig.Done and Rig.LaunchLog wait by pumping the message loop,
 * since the form's work runs on background workers. Tests that change process environment
 * variables, the current folder or the registry put them back in finally blocks or through
 * Rig.Dispose.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace OpenTIELauncher.Tests
{
    /// <summary>One test a job of the launcher, through Program and LauncherForm.</summary>
    public class JobTests
    {
        /// <summary>
        /// Expects the first start to copy config.yaml into exactly one
        /// settings-backups/config-*.yaml, install the published release and fill every status
        /// label. The client fact is a seven-character lowercase hex id, and no game data or HD
        /// pack is present yet.
        /// </summary>
        [Fact]
        public void WindowStartBacksUpSettingsInstallsReleaseAndShowsStatus()
        {
            using (var rig = new Rig())
            {
                File.WriteAllText(Path.Combine(rig.Settings, "config.yaml"), Rig.Config);
                Form form = rig.Ready(rig.Release());
                Assert.Single(Directory.GetFiles(Path.Combine(rig.Settings, "settings-backups"), "config-*.yaml"));
                Assert.StartsWith("SERVER    play.server.example", Rig.Text(form, "serverFact"));
                Assert.Matches("^CLIENT    [0-9a-f]{7}$", Rig.Text(form, "clientFact"));
                Assert.Equal("GAME DATA    Not found. Use Get game files", Rig.Text(form, "dataFact"));
                Assert.Equal("HD PACK    not installed    preference off", Rig.Text(form, "hdFact"));
                Assert.Matches(@"^LAUNCHER 2026\.11\.20\.1813    GAME 2026\.12\.10\.2019 \([0-9a-f]{7}\)$", Rig.Text(form, "version"));
            }
        }

        /// <summary>
        /// Installs a release through Update and then makes every fetch fail. The window must still
        /// call the installed version ready and enable Play.
        /// </summary>
        [Fact]
        public void UnreachableServerLeavesInstalledClientReady()
        {
            using (var rig = new Rig())
            {
                rig.Publish(rig.Release());
                rig.Core().Update();
                // Clearing Served also removes latest.json, so the start check hits the same
                // WebException as with an unreachable server.
                rig.Served.Clear();
                Form form = rig.Show(rig.Core());
                Rig.Done(form, "Update check unavailable. The installed version is ready.");
                Assert.True(Rig.Field<Button>(form, "play").Enabled);
            }
        }

        /// <summary>
        /// --offline-check writes a result file and returns an exit code. With nothing installed it
        /// returns 1 and a message. Once Update has installed a release it returns 0 and three
        /// lines: the verified version, the installed path and the --coop game argument.
        /// </summary>
        [Fact]
        public void OfflineCheckWritesVersionPathAndGameArguments()
        {
            using (var rig = new Rig())
            {
                string result = Path.Combine(rig.Home, "result.txt");
                Assert.Equal(1, Program.Main(new[] { "--offline-check", "--root", rig.Root, "--result", result }));
                Assert.Equal("No installed client is available.", File.ReadAllText(result));
                rig.Publish(rig.Release());
                Release installed = rig.Core().Update();
                Assert.Equal(0, Program.Main(new[] { "--offline-check", "--root", rig.Root, "--result", result }));
                Assert.Equal(new[] { "Verified " + installed.Version, rig.Core().VersionPath(installed), "--coop" }, File.ReadAllLines(result));
            }
        }

        /// <summary>
        /// Stale COOP_SERVER and OPENTIE_COOP_WEB_ROOM values in this process would be inherited by
        /// the game. The log pattern allows only --coop and the server variable, so either value
        /// leaking through fails the test.
        /// </summary>
        [Fact]
        public void PlayMultiplayerStartsCoopClientWithoutStaleVariables()
        {
            using (var rig = new Rig())
            {
                Environment.SetEnvironmentVariable("COOP_SERVER", "stale");
                Environment.SetEnvironmentVariable("OPENTIE_COOP_WEB_ROOM", "0A1B2C3D");
                try
                {
                    Rig.Click(rig.Ready(rig.Release()), "Play multiplayer");
                    Assert.Matches(@"^\S+ --coop OPENTIE_COOP_SERVER=203\.0\.113\.10:27961$", rig.LaunchLog());
                }
                finally
                {
                    // Environment variables are process-wide and later tests read the launch log,
                    // so they are cleared even when the assertion fails.
                    Environment.SetEnvironmentVariable("COOP_SERVER", null);
                    Environment.SetEnvironmentVariable("OPENTIE_COOP_WEB_ROOM", null);
                }
            }
        }

        /// <summary>
        /// Single player passes no arguments to the game but still sets the server variable.
        /// </summary>
        [Fact]
        public void SinglePlayerStartsClientWithoutCoop()
        {
            using (var rig = new Rig())
            {
                Rig.Click(rig.Ready(rig.Release()), "Single player");
                // \S+ matches the timestamp the game writes before its arguments.
                Assert.Matches(@"^\S+ OPENTIE_COOP_SERVER=203\.0\.113\.10:27961$", rig.LaunchLog());
            }
        }

        /// <summary>
        /// A ten-byte .zip.part already sits in the root. The download must resume at offset 10,
        /// which Rig's TestFileFetch records, and then unpack the data into game-data/remastered.
        /// </summary>
        [Fact]
        public void GetGameFilesResumesDownloadAndInstallsGameData()
        {
            using (var rig = new Rig())
            {
                var payload = rig.Release();
                var data = rig.Pack("data", Rig.GameFiles);
                payload["data"] = data;
                Form form = rig.Ready(payload);
                // The part file is named data-<sha256>.zip.part, and its ten bytes are the start
                // of the real archive, so resuming from it yields the full zip.
                File.WriteAllBytes(Path.Combine(rig.Root, "data-" + data["sha256"] + ".zip.part"), File.ReadAllBytes(rig.Save(data)).Take(10).ToArray());
                Rig.Click(form, "Get game files");
                Rig.Done(form, "Game files ready. Choose HD 4:3 or HD 16:9 for the HD pack.");
                Assert.Equal(new long[] { 10 }, rig.Resumes);
                Assert.Equal("remastered/STRINGS.DAT", File.ReadAllText(Path.Combine(rig.Remastered, "STRINGS.DAT")));
                Assert.Equal("GAME DATA    Downloaded by this launcher", Rig.Text(form, "dataFact"));
            }
        }

        /// <summary>
        /// The tie98 path in config.yaml points at a retail folder holding STRINGS.DAT and MISSION.
        /// Choosing HD 16:9 must copy those files, install the HD pack, switch models to remastered
        /// and store the 16:9 preference.
        /// </summary>
        [Fact]
        public void HdWideCopiesConfiguredRetailFilesInstallsPackAndSwitchesModels()
        {
            using (var rig = new Rig())
            {
                // Mono reads the tie98 path relative to the working folder: the launcher turns '/' into '\'.
                Environment.CurrentDirectory = rig.Home;
                Directory.CreateDirectory(Path.Combine(rig.Home, "retail", "MISSION"));
                File.WriteAllText(Path.Combine(rig.Home, "retail", "STRINGS.DAT"), "retail");
                File.WriteAllText(Path.Combine(rig.Settings, "config.yaml"), Rig.Config + "paths:\n  tie98: \"retail\"\n");
                var payload = rig.Release();
                payload["hd"] = rig.Pack("hd", Rig.HdFiles);
                Form form = rig.Ready(payload);
                Assert.Equal("GAME DATA    Found " + Path.Combine(rig.Home, "retail"), Rig.Text(form, "dataFact"));
                Rig.Click(form, "HD 16:9");
                Rig.Done(form, "HD graphics pack ready (16:9).");
                // STRINGS.DAT holds "retail", so it came from the configured install rather than
                // from a downloaded pack.
                Assert.Equal("retail", File.ReadAllText(Path.Combine(rig.Remastered, "STRINGS.DAT")));
                Assert.True(GameLaunch.HdPackPresent(rig.Remastered));
                Assert.Contains("source: \"remastered\"", rig.ConfigText);
                Assert.Equal(GameLaunch.HdGraphicsMode.SixteenByNine, GameLaunch.ReadHdMode(rig.Local));
                Assert.Equal("GAME DATA    Copied from your install for HD", Rig.Text(form, "dataFact"));
                Assert.Equal("HD PACK    installed    preference 16:9", Rig.Text(form, "hdFact"));
            }
        }

        /// <summary>
        /// Starts with game data, an HD pack, remastered models and the 4:3 preference. HD off must
        /// delete the pack's remaster and tie_remaster folders but keep the base remastered data.
        /// It must also set models back to original and write "off" as the preference.
        /// </summary>
        [Fact]
        public void HdOffRemovesDownloadedPackAndRestoresOriginalModels()
        {
            using (var rig = new Rig())
            {
                UpdateCore core = rig.Core();
                rig.InstallGameFiles();
                core.InstallHdPack(rig.Save(rig.Pack("hd", Rig.HdFiles)), rig.Remastered);
                // Swapping original for remastered lets the test see the source switched back.
                File.WriteAllText(Path.Combine(rig.Settings, "config.yaml"), Rig.Config.Replace("original", "remastered"));
                GameLaunch.WriteHdMode(rig.Local, GameLaunch.HdGraphicsMode.FourByThree);
                Form form = rig.Ready(rig.Release());
                Rig.Click(form, "HD off");
                Rig.Done(form, "HD graphics pack is off.");
                Assert.False(Directory.Exists(Path.Combine(rig.Remastered, "tie_remaster")) || Directory.Exists(Path.Combine(rig.Remastered, "remaster")));
                Assert.True(GameLaunch.HasRemastered(rig.Remastered));
                Assert.Contains("source: \"original\"", rig.ConfigText);
                Assert.Equal("off", File.ReadAllText(GameLaunch.HdPreferencePath(rig.Local)).Trim());
            }
        }

        /// <summary>
        /// An HD pack installed under one sha256 differs from the feed's pack, whose files carry
        /// the " refreshed" variant. The start check must replace it, after which the
        /// .opentie-hd-downloaded marker holds the feed's hash.
        /// </summary>
        [Fact]
        public void UpdateReplacesDownloadedHdPackThatDiffersFromFeed()
        {
            using (var rig = new Rig())
            {
                UpdateCore core = rig.Core();
                rig.InstallGameFiles();
                var old = rig.Pack("hd", Rig.HdFiles);
                core.InstallHdPack(rig.Save(old), rig.Remastered, (string)old["sha256"]);
                GameLaunch.WriteHdMode(rig.Local, GameLaunch.HdGraphicsMode.SixteenByNine);
                var payload = rig.Release();
                var feed = rig.Pack("hd", Rig.HdFiles, " refreshed");
                payload["hd"] = feed;
                rig.Publish(payload);
                Rig.Done(rig.Show(rig.Core()), "HD graphics pack updated.");
                Assert.Equal((string)feed["sha256"], File.ReadAllText(Path.Combine(rig.Remastered, ".opentie-hd-downloaded")).Trim());
            }
        }

        /// <summary>
        /// A join link arrives with no game files. Every 200 ms a timer presses the AcceptButton of
        /// each open window titled OpenTIE, answering the prompts. The game must then start with
        /// --coop --tie95-data, the join variables and a 16:9 aspect.
        /// </summary>
        [Fact]
        public void RoomLinkWithoutGameFilesDownloadsThemThenJoins()
        {
            using (var rig = new Rig())
            using (var accept = new System.Windows.Forms.Timer { Interval = 200 })
            {
                var payload = rig.Release();
                payload["data"] = rig.Pack("data", Rig.GameFiles);
                payload["hd"] = rig.Pack("hd", Rig.HdFiles);
                rig.Publish(payload);
                accept.Tick += (sender, args) =>
                {
                    // ToArray takes a copy first, because a click can close a form and change
                    // Application.OpenForms during enumeration.
                    foreach (Form ask in Application.OpenForms.Cast<Form>().Where(f => f.Text == "OpenTIE").ToArray()) ((Button)ask.AcceptButton).PerformClick();
                };
                accept.Start();
                rig.Show(rig.Core(), "opentie://join?room=0A1B2C3D&callsign=Red+Leader");
                string line = rig.LaunchLog();
                Assert.Contains("--coop --tie95-data", line);
                // The game sorts the variables it logs, so the expected tail is in alphabetical
                // order.
                Assert.EndsWith("OPENTIE_COOP_CALLSIGN=Red Leader OPENTIE_COOP_SERVER=203.0.113.10:27961 OPENTIE_COOP_WEB_ROLE=join OPENTIE_COOP_WEB_ROOM=0A1B2C3D OPENTIE_HD_ASPECT=16:9", line);
            }
        }

        /// <summary>
        /// A second launcher, started with a link while another launcher holds the single-instance
        /// mutex, must return 0 after writing the link to web-launch.txt. A window opened later on
        /// the same root then hosts that room with every host variable.
        /// </summary>
        [Fact]
        public void LinkForOpenLauncherIsHandedOverAndHosted()
        {
            using (var rig = new Rig())
            using (var held = new ManualResetEvent(false))
            using (var finished = new ManualResetEvent(false))
            {
                const string link = "opentie://host?room=0A1B2C3E&callsign=Gold+Two&mission=tod1m1&title=Pilot+Night&seats=4";
                // This thread plays the already open launcher. A mutex belongs to the thread that
                // takes it, so it is taken and released here and held until finished is set.
                var running = new Thread(() =>
                {
                    using (var single = new Mutex(false, "Local\\OpenTIEUpdateLauncher")) { single.WaitOne(); held.Set(); finished.WaitOne(); single.ReleaseMutex(); }
                });
                running.Start();
                // Waiting on held guarantees the mutex is owned before Program.Main runs.
                held.WaitOne();
                try { Assert.Equal(0, Program.Main(new[] { link, "--root", rig.Root })); }
                finally { finished.Set(); running.Join(); }
                Assert.Equal(link, File.ReadAllText(Path.Combine(rig.Root, "web-launch.txt")));
                // Game files and a release are supplied only after the handoff, so the launch seen
                // next comes from the stored link.
                rig.InstallGameFiles();
                rig.Publish(rig.Release());
                rig.Show(rig.Core());
                Assert.EndsWith("OPENTIE_COOP_CALLSIGN=Gold Two OPENTIE_COOP_LAUNCH_MISSION=tod1m1 OPENTIE_COOP_PLAYERS=4 OPENTIE_COOP_ROOM_NAME=Pilot Night OPENTIE_COOP_SERVER=203.0.113.10:27961 OPENTIE_COOP_WEB_ROLE=host OPENTIE_COOP_WEB_ROOM=0A1B2C3E", rig.LaunchLog());
            }
        }

        /// <summary>
        /// FromFileName must turn a lowercase room, Red_Leader and a " (2)" suffix into an escaped
        /// join link. It must use the saved callsign when the name has none and reject a plain
        /// launcher name. ConsumeFileJoin must accept a room once, whatever its case.
        /// </summary>
        [Fact]
        public void RenamedLauncherJoinsItsRoomOnce()
        {
            using (var rig = new Rig())
            {
                string link = WebLaunch.FromFileName("OpenTIE-Launcher-join-0a1b2c3d-Red_Leader (2).exe", "Saved");
                Assert.Equal("opentie://join?room=0A1B2C3D&callsign=Red%20Leader", link);
                Assert.Equal("opentie://join?room=0A1B2C3D&callsign=Saved", WebLaunch.FromFileName("OpenTIE-Launcher-join-0A1B2C3D.exe", "Saved"));
                Assert.Null(WebLaunch.FromFileName("OpenTIE-Launcher.exe", "Saved"));
                Assert.True(WebLaunch.ConsumeFileJoin(rig.Root, "0A1B2C3D"));
                Assert.False(WebLaunch.ConsumeFileJoin(rig.Root, "0a1b2c3d"));
            }
        }

        /// <summary>
        /// The finally deletes the whole opentie tree under the current user's classes. Passing
        /// false avoids an error if the key was never created.
        /// </summary>
        [Fact]
        public void RegisterPointsOpentieLinksAtLauncher()
        {
            try
            {
                WebLaunch.Register("/games/OpenTIE-Launcher.exe");
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Classes\opentie"))
                {
                    Assert.Equal("", key.GetValue("URL Protocol"));
                    Assert.Equal("\"/games/OpenTIE-Launcher.exe\" \"%1\"", key.OpenSubKey(@"shell\open\command").GetValue(""));
                }
            }
            finally { Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\opentie", false); }
        }

        /// <summary>
        /// A signed feed names a launcher URL, hash and size. SelfUpdate must replace the exe with
        /// the served bytes and keep the old bytes as .old. A second call must report no update,
        /// and CleanOldLauncher must remove the .old file.
        /// </summary>
        [Fact]
        public void SelfUpdateReplacesLauncherNamedBySignedRelease()
        {
            using (var rig = new Rig())
            {
                byte[] launcher = { 1, 2, 3 };
                string sha = UpdateCore.Hash(launcher), exe = Path.Combine(rig.Home, "OpenTIE-Launcher.exe");
                // The served path embeds the first twelve hex characters of the launcher's hash.
                rig.Served["/opentie-updates/launchers/" + sha.Substring(0, 12) + "/OpenTIE-Launcher.exe"] = launcher;
                var payload = rig.Release();
                payload["launcher_url"] = Rig.Base + "launchers/" + sha.Substring(0, 12) + "/OpenTIE-Launcher.exe";
                payload["launcher_sha256"] = sha;
                payload["launcher_bytes"] = launcher.Length;
                rig.Publish(payload);
                UpdateCore core = rig.Core();
                core.Latest();
                File.WriteAllBytes(exe, new byte[] { 9 });
                Assert.True(core.SelfUpdate(exe));
                Assert.Equal(launcher, File.ReadAllBytes(exe));
                Assert.Equal(new byte[] { 9 }, File.ReadAllBytes(exe + ".old"));
                Assert.False(core.SelfUpdate(exe));
                UpdateCore.CleanOldLauncher(exe);
                Assert.False(File.Exists(exe + ".old"));
            }
        }

        /// <summary>
        /// More switches the visible buttons. Player guide then writes PLAYER-GUIDE.txt into the
        /// root, and Back shows More again and hides the guide button.
        /// </summary>
        [Fact]
        public void MoreShowsToolsAndWritesPlayerGuide()
        {
            using (var rig = new Rig())
            {
                Form form = rig.Show(rig.Core());
                Rig.Click(form, "More");
                Assert.True(Rig.Field<Button>(form, "guide").Visible);
                Rig.Click(form, "Player guide");
                Assert.StartsWith("OpenTIE Player Guide", File.ReadAllText(Path.Combine(rig.Root, "PLAYER-GUIDE.txt")));
                Rig.Click(form, "Back");
                Assert.True(Rig.Field<Button>(form, "more").Visible);
                Assert.False(Rig.Field<Button>(form, "guide").Visible);
            }
        }

        /// <summary>
        /// --render-ui saves the window as an image and returns 0. The test checks fixed pixels for
        /// exact colours, and requires that some pixel on row 45, from x = 30 to 229 (Range(30,
        /// 200)), differs from the colour found at (300, 390).
        /// </summary>
        [Fact]
        public void RenderUiSavesPictureOfWindow()
        {
            using (var rig = new Rig())
            {
                string picture = Path.Combine(rig.Home, "ui.png");
                Assert.Equal(0, Program.Main(new[] { "--render-ui", picture, "--root", rig.Root }));
                using (var image = new Bitmap(picture))
                {
                    Assert.Equal(Color.FromArgb(154, 39, 35).ToArgb(), image.GetPixel(40, 290).ToArgb());
                    Assert.Equal(Color.FromArgb(35, 41, 42).ToArgb(), image.GetPixel(40, 390).ToArgb());
                    Assert.Equal(Color.FromArgb(21, 24, 25).ToArgb(), image.GetPixel(300, 390).ToArgb());
                    Assert.Contains(Enumerable.Range(30, 200), x => image.GetPixel(x, 45).ToArgb() != Color.FromArgb(21, 24, 25).ToArgb());
                }
            }
        }

        /// <summary>
        /// Builds a library layout on disk. A registry SteamPath points at a folder whose
        /// libraryfolders.vdf names a second library, and that library holds an app manifest with
        /// installdir TIE. FindRetailRemastered must follow this chain to common/TIE/remastered.
        /// </summary>
        [Fact]
        public void RetailInstallIsFoundThroughSteamLibraries()
        {
            using (var rig = new Rig())
            {
                string steam = Path.Combine(rig.Home, "steam"), library = Path.Combine(rig.Home, "library", "steamapps");
                Directory.CreateDirectory(Path.Combine(steam, "steamapps"));
                Directory.CreateDirectory(Path.Combine(library, "common", "TIE", "remastered", "MISSION"));
                File.WriteAllText(Path.Combine(library, "common", "TIE", "remastered", "STRINGS.DAT"), "");
                // The library entry is the parent of steamapps, that is Home/library.
                File.WriteAllText(Path.Combine(steam, "steamapps", "libraryfolders.vdf"), "\"0\" { \"path\" \"" + Path.GetDirectoryName(library) + "\" }");
                File.WriteAllText(Path.Combine(library, "appmanifest_355250.acf"), "\"name\" \"STAR WARS: TIE Fighter Special Edition\"\n\"installdir\" \"TIE\"");
                Registry.SetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", steam);
                try { Assert.Equal(Path.Combine(library, "common", "TIE", "remastered"), GameLaunch.FindRetailRemastered()); }
                finally { using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam", true)) key.DeleteValue("SteamPath"); }
            }
        }
    }
}
