/*
 * Tests the updater, the game-data and HD-pack installers, launch setup, settings editing and web
 * link parsing, mostly by checking the exact message of each refusal. Most tests build a
 * disposable Rig that supplies a temporary root, signed release payloads and a dictionary of
 * served files keyed by URL path. UpdateCore instances come from rig.Core() or are built directly
 * with a fetch delegate that reads that dictionary. A test changes one input at a time, such as a
 * payload field, a served archive or a file on disk, and asserts the message that change produces.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

namespace OpenTIELauncher.Tests
{
    /// <summary>The rules and error paths that the jobs rest on.</summary>
    public class RuleTests
    {
        /// <summary>
        /// Returns the message of the InvalidDataException the action throws; Assert.Throws fails
        /// the test if nothing is thrown or if the type is anything other than exactly
        /// InvalidDataException.
        /// </summary>
        static string Refusal(Action action) { return Assert.Throws<InvalidDataException>(action).Message; }

        /// <summary>
        /// Builds a zip with one empty entry marked as a Unix symbolic link.
        /// </summary>
        static byte[] LinkZip(string name)
        {
            var data = new MemoryStream();
            // The high 16 bits of ExternalAttributes hold the Unix mode: 0xA000 is the symlink
            // file type and 0x1FF the 0777 permissions. The archive must be disposed before
            // ToArray so its central directory is written.
            using (var zip = new ZipArchive(data, ZipArchiveMode.Create)) zip.CreateEntry(name).ExternalAttributes = 0xA1FF << 16;
            return data.ToArray();
        }

        /// <summary>
        /// Every entry gets the same one-byte body, so these archives differ only in their paths.
        /// </summary>
        static byte[] Zip(params string[] names) { return Rig.Zip(names.ToDictionary(n => n, n => new byte[] { 1 })); }

        [Fact]
        public void VerifyRefusesTamperedAndForeignManifests()
        {
            using (var rig = new Rig())
            {
                UpdateCore core = rig.Core();
                var release = rig.Release();
                // Copies the release, applies one change and signs it again, so the signature
                // passes and only the metadata rule under test can refuse it.
                Func<Action<Dictionary<string, object>>, string> changed = change =>
                {
                    var payload = new Dictionary<string, object>(release);
                    change(payload);
                    return Refusal(() => core.Verify(Rig.Sign(payload)));
                };
                // The signed envelope is JSON whose "payload" field holds the base64 of the
                // payload JSON.
                var json = new JavaScriptSerializer();
                var envelope = json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(Rig.Sign(release)));
                // Swaps in a payload with a higher sequence but keeps the old signature, so only
                // the signature check can catch it.
                envelope["payload"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(json.Serialize(new Dictionary<string, object>(release) { ["sequence"] = Rig.Sequence + 1 })));
                Assert.Equal("Update signature is invalid.", Refusal(() => core.Verify(Encoding.UTF8.GetBytes(json.Serialize(envelope)))));
                // The host differs from the release server while the path keeps the expected
                // shape.
                Assert.Equal("Update URL is outside the release server.", changed(p => p["url"] = "https://mirror.example/opentie-updates/releases/" + p["sha256"] + ".zip"));
                Assert.Equal("This release requires a newer launcher.", changed(p => p["min_launcher"] = 2));
                Assert.Equal("Invalid release sequence.", changed(p => p["sequence"] = 0));
                // A ".." in the entry name is reported as generic invalid metadata.
                Assert.Equal("Invalid update metadata.", changed(p => p["entry"] = "../OpenTIE"));
                // Setting launcher_sha256 without the other launcher fields counts as an
                // incomplete launcher update.
                Assert.Equal("Launcher update fields are incomplete.", changed(p => p["launcher_sha256"] = new string('a', 64)));
                // The URL is on the release server but under data/ with a hash that is not the
                // pack's, and it is still reported as outside the release server.
                Assert.Equal("HD pack URL is outside the release server.", changed(p => p["hd"] = new Dictionary<string, object>(rig.Pack("data", Rig.GameFiles))
                    { ["url"] = Rig.Base + "data/" + new string('a', 64) + ".zip" }));
            }
        }

        [Fact]
        public void UpdateReusesSameFilesRefusesOlderSequenceAndRepairsBrokenInstall()
        {
            using (var rig = new Rig())
            {
                UpdateCore core = rig.Core();
                var payload = rig.Release();
                // Keeps the archive path so the archive can be withdrawn from the served files and
                // put back later.
                string archive = new Uri((string)payload["url"]).AbsolutePath;
                rig.Publish(payload);
                Release first = core.Update();
                byte[] zip = rig.Served[archive];
                // With the archive no longer served, the update to the higher sequence must reuse
                // the folder that is already installed.
                rig.Served.Remove(archive);
                payload["sequence"] = Rig.Sequence + 1;
                rig.Publish(payload);
                Assert.Equal(first.Folder, core.Update().Folder);
                Assert.Equal(Rig.Sequence + 1, core.Installed().Sequence);
                payload["sequence"] = Rig.Sequence;
                rig.Publish(payload);
                // A lower sequence than the installed one is refused, and the installed release
                // stays in place.
                Assert.Equal("The server returned an older release. Keep using the installed version.", Refusal(() => core.Update()));
                // Damaging an installed file makes the next update reinstall into a new folder
                // named after the version plus a "-" suffix, which then becomes the installed
                // release.
                File.WriteAllText(Path.Combine(core.VersionPath(first), "OpenTIE.exe"), "broken");
                rig.Served[archive] = zip;
                payload["sequence"] = Rig.Sequence + 2;
                rig.Publish(payload);
                Release repaired = core.Update();
                Assert.StartsWith(first.Version + "-", repaired.Folder);
                Assert.Equal(repaired.Folder, core.Installed().Folder);
            }
        }

        [Fact]
        public void LegacyServerManifestVerifiesOnlyForDefaultServer()
        {
            using (var rig = new Rig())
            {
                var payload = rig.Release();
                rig.Publish(payload);
                Release installed = rig.Core().Update();
                // A current.json that points at the legacy host is signed validly; only the
                // default server accepts it.
                payload["url"] = ((string)payload["url"]).Replace("https://updates.example/", "https://legacy-updates.example/");
                File.WriteAllBytes(Path.Combine(rig.Root, "current.json"), Rig.Sign(payload));
                Assert.Equal(installed.Version, rig.Core().Installed().Version);
                // A Core built on a custom server base reads the same file and refuses it.
                Assert.Equal("Update URL is outside the release server.", Refusal(() => rig.Core("https://localhost:8443/opentie-updates/").Installed()));
            }
        }

        [Fact]
        public void LatestRetriesTransientFailures()
        {
            using (var rig = new Rig())
            {
                int calls = 0;
                rig.Publish(rig.Release());
                // The fetch delegate fails on its first call and serves the file afterwards;
                // RetryDelayMs = 0 keeps the retry from waiting.
                var core = new UpdateCore(rig.Root, Rig.PublicKey, new Uri(Rig.Base),
                    (url, maximum) => ++calls == 1 ? throw new WebException("reset") : rig.Served[url.AbsolutePath]) { RetryDelayMs = 0 };
                Assert.Equal(Rig.Sequence, core.Latest().Sequence);
                // Two calls mean exactly one retry followed the transient failure.
                Assert.Equal(2, calls);
            }
        }

        [Fact]
        public void ExtractRefusesForeignRootsUnsafePathsAndLinks()
        {
            using (var rig = new Rig())
            {
                // Each extraction goes to a fresh GUID folder so earlier attempts cannot affect
                // later ones, and the expected root folder is "OpenTIE-test".
                Func<byte[], string> extract = zip => Refusal(() => UpdateCore.Extract(zip, Path.Combine(rig.Home, Guid.NewGuid().ToString("N")), "OpenTIE-test"));
                // An archive rooted in any other folder is refused.
                Assert.Equal("Unexpected update root.", extract(Zip("Other/OpenTIE.exe")));
                Assert.Equal("Unsafe update path.", extract(Zip("OpenTIE-test/../evil.exe")));
                Assert.Equal("Links are not allowed in updates.", extract(LinkZip("OpenTIE-test/OpenTIE.exe")));
            }
        }

        [Fact]
        public void DownloadVerifiedFileRefusesForeignUrlsAndCorruptDownloads()
        {
            using (var rig = new Rig())
            {
                UpdateCore core = rig.Core();
                var pack = rig.Pack("data", Rig.GameFiles);
                string sha = (string)pack["sha256"], destination = Path.Combine(rig.Root, "data.zip");
                long size = Convert.ToInt64(pack["size"]);
                Assert.Equal("Download URL is outside the release server.",
                    Refusal(() => core.DownloadVerifiedFile(new Uri("https://mirror.example/opentie-updates/data/" + sha + ".zip"), size, sha, destination, size)));
                string path = new Uri((string)pack["url"]).AbsolutePath;
                // Inverting every byte keeps the length, so the download gets past the size and
                // fails on the hash.
                rig.Served[path] = rig.Served[path].Select(b => (byte)~b).ToArray();
                Assert.Equal("Download hash does not match the signed manifest.", Refusal(() => core.DownloadVerifiedFile(new Uri((string)pack["url"]), size, sha, destination, size)));
                // After the hash failure exactly one resume is recorded and no .part file is left
                // behind.
                Assert.Single(rig.Resumes);
                Assert.False(File.Exists(destination + ".part"));
            }
        }

        [Fact]
        public void GameDataInstallRefusesHdTreesLinksAndExistingFiles()
        {
            using (var rig = new Rig())
            {
                UpdateCore core = rig.Core();
                string target = Path.Combine(rig.Root, "game-data"), archive = Path.Combine(rig.Home, "data.zip");
                File.WriteAllBytes(archive, Zip("remastered/STRINGS.DAT", "remastered/tie_remaster/flight/assets.yaml"));
                // Each refusal below uses a different bad archive for the same target: HD trees,
                // then a link, then a missing STRINGS.DAT.
                Assert.Equal("Game file archive must not contain the HD pack.", Refusal(() => core.InstallGameData(archive, target)));
                File.WriteAllBytes(archive, LinkZip("collectors_cd/game.ins"));
                Assert.Equal("Links are not allowed in game files.", Refusal(() => core.InstallGameData(archive, target)));
                File.WriteAllBytes(archive, Zip("collectors_cd/game.ins"));
                Assert.Equal("Game file archive is missing remastered/STRINGS.DAT.", Refusal(() => core.InstallGameData(archive, target)));
                // A real game-data pack installs, after which the target exists.
                core.InstallGameData(rig.Save(rig.Pack("data", Rig.GameFiles)), target);
                // The bad archive is refused for the existing target before its contents are
                // checked, so the existence check runs first.
                Assert.Equal("Game files already exist at " + target + ".", Refusal(() => core.InstallGameData(archive, target)));
            }
        }

        [Fact]
        public void CopyGameDataLeavesOutHdTreesAndHiddenFiles()
        {
            using (var rig = new Rig())
            {
                string retail = Path.Combine(rig.Home, "retail");
                // The retail tree mixes ordinary files, an HD tree and a hidden file.
                foreach (string file in new[] { "STRINGS.DAT", "MISSION/TOD1M1.TIE", "tie_remaster/flight/assets.yaml", ".hidden" })
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(retail, file)));
                    File.WriteAllText(Path.Combine(retail, file), file);
                }
                string target = Path.Combine(rig.Root, "game-data");
                rig.Core().CopyGameData(retail, target);
                Assert.True(File.Exists(Path.Combine(rig.Remastered, "MISSION", "TOD1M1.TIE")));
                // The copy keeps the normal files but leaves out the tie_remaster tree and
                // dot-files.
                Assert.False(Directory.Exists(Path.Combine(rig.Remastered, "tie_remaster")) || File.Exists(Path.Combine(rig.Remastered, ".hidden")));
                // After the copy, the target is recognised as game data that was copied.
                Assert.True(UpdateCore.GameDataWasCopied(target));
            }
        }

        [Fact]
        public void HdPackInstallRefusesUnexpectedPathsAndExistingTrees()
        {
            using (var rig = new Rig())
            {
                UpdateCore core = rig.Core();
                string archive = Path.Combine(rig.Home, "hd.zip");
                // Any top-level folder other than those expected in an HD pack is refused.
                File.WriteAllBytes(archive, Zip("remaster/a", "other/b"));
                Assert.Equal("HD pack has an unexpected path.", Refusal(() => core.InstallHdPack(archive, rig.Remastered)));
                File.WriteAllBytes(archive, Zip("remaster/a"));
                Assert.Equal("HD pack is missing tie_remaster/flight/assets.yaml.", Refusal(() => core.InstallHdPack(archive, rig.Remastered)));
                Directory.CreateDirectory(Path.Combine(rig.Remastered, "remaster"));
                // A valid HD pack is refused when its remaster tree already exists in the
                // destination.
                Assert.StartsWith("HD graphics install would replace existing files", Refusal(() => core.InstallHdPack(rig.Save(rig.Pack("hd", Rig.HdFiles)), rig.Remastered)));
            }
        }

        [Fact]
        public void LaunchFallsBackToRetailFilesWithFourByThree()
        {
            using (var rig = new Rig())
            {
                string retail = Path.Combine(rig.Home, "retail");
                Directory.CreateDirectory(retail);
                File.WriteAllText(Path.Combine(retail, "STRINGS.DAT"), "");
                // The game-data folder was never created, so only the retail folder holding
                // STRINGS.DAT can supply the data.
                var start = GameLaunch.CreateWithData(rig.Root, false, Path.Combine(rig.Root, "game-data"), retail, GameLaunch.HdGraphicsMode.FourByThree);
                // The retail path is passed quoted after --tie98-data.
                Assert.Equal("--tie98-data \"" + retail + "\"", start.Arguments);
                // FourByThree is passed to the game as the environment value "4:3".
                Assert.Equal("4:3", start.EnvironmentVariables["OPENTIE_HD_ASPECT"]);
            }
        }

        [Fact]
        public void SettingsBackupAndFlightSwitchKeepHandWrittenSettings()
        {
            using (var rig = new Rig())
            {
                string config = Path.Combine(rig.Settings, "config.yaml");
                File.WriteAllText(config, "flight:\n  fov: 90\n  models:\n    source: original\ncontrols: joystick\n");
                string backup = GameLaunch.BackupSettings(rig.Settings);
                // Repeating the backup while the settings are unchanged returns the same path.
                Assert.Equal(backup, GameLaunch.BackupSettings(rig.Settings));
                GameLaunch.SetFlightModelSource(rig.Settings, true);
                // Only the source value changes; indentation, other keys and the trailing newline
                // stay as they were.
                Assert.Equal("flight:\n  fov: 90\n  models:\n    source: remastered\ncontrols: joystick\n", rig.ConfigText);
                File.WriteAllText(backup, "changed");
                // config.yaml is restored from config.yaml.bak while the earlier backup now holds
                // other text, so a further backup must refuse.
                File.WriteAllText(config, File.ReadAllText(config + ".bak"));
                Assert.Equal("The settings backup differs from the saved controls.", Refusal(() => GameLaunch.BackupSettings(rig.Settings)));
                // models sits under video rather than flight, so the flight.models.source path is
                // missing.
                File.WriteAllText(config, "flight:\n  fov: 90\nvideo:\n  models:\n    source: original\n");
                Assert.Equal("flight.models.source is missing from the settings file.", Refusal(() => GameLaunch.SetFlightModelSource(rig.Settings, true)));
            }
        }

        [Fact]
        public void WebLinksOutsideTheRulesAreRefused()
        {
            // Parse returns null for a lowercase room code, an unknown action, a scheme other than
            // opentie and a host link with seats=13.
            Assert.Null(WebLaunch.Parse("opentie://join?room=0a1b2c3d&callsign=Red"));
            Assert.Null(WebLaunch.Parse("opentie://watch?room=0A1B2C3D&callsign=Red"));
            Assert.Null(WebLaunch.Parse("https://join?room=0A1B2C3D&callsign=Red"));
            Assert.Null(WebLaunch.Parse("opentie://host?room=0A1B2C3D&callsign=Red&mission=tod1m1&title=Night&seats=13"));
        }
    }
}
