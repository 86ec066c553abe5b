/*
 * Builds the process start info for the game client and manages the launcher's files around it. It
 * finds the settings folder, game data and retail remastered installs, and it backs up and edits
 * the user settings file. Create hands off to CreateWithData, which adds data-folder arguments
 * only when marker files exist, then clears inherited variables and sets new ones. Retail installs
 * are found by scanning Steam library manifests and GOG registry keys, and each probe swallows its
 * own errors. SetFlightModelSource calls BackupSettings before rewriting config.yaml, and it and
 * WriteHdMode both write a temporary file and then replace or move it into place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace OpenTIELauncher
{
    public static class GameLaunch
    {
        public static string SettingsDirectory(string applicationData)
        {
            return Path.Combine(applicationData, "TorneLor", "OpenTIE");
        }

        /// <summary>
        /// Makes a backup named after the content: identical config.yaml bytes always map to the
        /// same backup file. Returns null when there is no settings file, and otherwise returns the
        /// backup path.
        /// </summary>
        public static string BackupSettings(string directory)
        {
            string configuration = Path.Combine(directory, "config.yaml");
            if (!File.Exists(configuration)) return null;
            byte[] bytes = File.ReadAllBytes(configuration);
            // The cap is 4,194,304 bytes, and a larger file throws before any hashing or writing.
            if (bytes.Length > 4 * 1024 * 1024) throw new InvalidDataException("The user settings file exceeds its backup limit.");
            string hash;
            // BitConverter yields "AB-CD-…", so removing the dashes and lowering the case gives 64
            // lowercase hex characters.
            using (var sha = System.Security.Cryptography.SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
            string backups = Path.Combine(directory, "settings-backups");
            Directory.CreateDirectory(backups);
            string backup = Path.Combine(backups, "config-" + hash + ".yaml");
            // When the backup already exists, its bytes must match the current file exactly, and a
            // mismatch under the same hash name throws rather than overwriting it.
            if (!File.Exists(backup))
            {
                // Writing to a unique pending name and then moving it means a partly written file
                // never carries the final hash name.
                string pending = Path.Combine(backups, "pending-" + Guid.NewGuid().ToString("N"));
                File.WriteAllBytes(pending, bytes);
                // If the move fails, for example because the backup name now exists, finally
                // removes the leftover pending file while the exception still propagates.
                try { File.Move(pending, backup); } finally { if (File.Exists(pending)) File.Delete(pending); }
            }
            else if (!File.ReadAllBytes(backup).SequenceEqual(bytes)) throw new InvalidDataException("The settings backup differs from the saved controls.");
            return backup;
        }

        public static void ProtectSettings()
        {
            BackupSettings(SettingsDirectory(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)));
        }

        public static string DefaultRoot(string launcherDirectory, string localApplicationData)
        {
            string portable = Path.Combine(launcherDirectory, "client");
            // The portable layout wins when client/current.json exists beside the launcher, and
            // otherwise the per-user local application data folder is used.
            return File.Exists(Path.Combine(portable, "current.json")) ? portable : Path.Combine(localApplicationData, "TorneLor", "OpenTIE Launcher");
        }

        public static System.Diagnostics.ProcessStartInfo Create(string clientDirectory, bool multiplayer, string launcherDirectory, HdGraphicsMode hdMode = HdGraphicsMode.Off)
        {
            return CreateWithData(clientDirectory, multiplayer, Path.Combine(launcherDirectory, "game-data"), null, hdMode);
        }

        public static System.Diagnostics.ProcessStartInfo CreateWithData(string clientDirectory, bool multiplayer, string gameData, string retailRemastered, HdGraphicsMode hdMode)
        {
            // The builder starts with "--coop" or empty, and the Trim below drops the leading
            // space in the single-player case. For example, single-player with both data sets
            // gives `--tie95-data "…" --tie98-data "…"`.
            var arguments = new System.Text.StringBuilder(multiplayer ? "--coop" : "");
            string originalData = Path.GetFullPath(Path.Combine(gameData, "collectors_cd"));
            string remasteredData = Path.GetFullPath(Path.Combine(gameData, "remastered"));
            // Original data is passed only when both game.ins and game.fil are present.
            if (File.Exists(Path.Combine(originalData, "game.ins")) && File.Exists(Path.Combine(originalData, "game.fil"))) arguments.Append(" --tie95-data \"").Append(originalData).Append('"');
            // Bundled remastered data takes precedence, and the retail path is used only when it
            // is non-null and contains STRINGS.DAT.
            if (HasRemastered(remasteredData)) arguments.Append(" --tie98-data \"").Append(remasteredData).Append('"');
            else if (retailRemastered != null && HasRemastered(retailRemastered)) arguments.Append(" --tie98-data \"").Append(Path.GetFullPath(retailRemastered)).Append('"');
            // With UseShellExecute false, the EnvironmentVariables collection is applied to the
            // started process.
            var start = new System.Diagnostics.ProcessStartInfo(Path.Combine(clientDirectory, "OpenTIE.exe"), arguments.ToString().Trim()) { WorkingDirectory = clientDirectory, UseShellExecute = false };
            // Local play must not inherit stale web-room or co-op controls.
            foreach (string variable in start.EnvironmentVariables.Keys.Cast<string>().ToArray())
            {
                // The keys are copied into an array first so that removing entries does not change
                // the collection being looped over. Prefixes match case-insensitively.
                if (variable.StartsWith("OPENTIE_", StringComparison.OrdinalIgnoreCase) || variable.StartsWith("COOP_", StringComparison.OrdinalIgnoreCase)) start.EnvironmentVariables.Remove(variable);
            }
            // This is set after the scrub, so the variable is present on every launch,
            // single-player included.
            start.EnvironmentVariables["OPENTIE_COOP_SERVER"] = "203.0.113.10:27961";
            // HdGraphicsMode.Off sets no aspect variable at all.
            if (hdMode == HdGraphicsMode.FourByThree) start.EnvironmentVariables["OPENTIE_HD_ASPECT"] = "4:3";
            if (hdMode == HdGraphicsMode.SixteenByNine) start.EnvironmentVariables["OPENTIE_HD_ASPECT"] = "16:9";
            return start;
        }

        public static string HdPreferencePath(string localApplicationData)
        {
            return Path.Combine(localApplicationData, "TorneLor", "OpenTIE Launcher", "hd-pack.txt");
        }

        public static HdGraphicsMode ReadHdMode(string localApplicationData)
        {
            string path = HdPreferencePath(localApplicationData);
            if (!File.Exists(path)) return HdGraphicsMode.Off;
            // Trim tolerates the trailing newline that WriteHdMode adds, and any unrecognised
            // text, "off" included, reads as Off.
            string value = File.ReadAllText(path).Trim();
            if (value == "4:3") return HdGraphicsMode.FourByThree;
            if (value == "16:9") return HdGraphicsMode.SixteenByNine;
            return HdGraphicsMode.Off;
        }

        public static void WriteHdMode(string localApplicationData, HdGraphicsMode mode)
        {
            string path = HdPreferencePath(localApplicationData);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Off, and any value outside the two aspect modes, is stored as "off".
            string value = mode == HdGraphicsMode.FourByThree ? "4:3" : mode == HdGraphicsMode.SixteenByNine ? "16:9" : "off";
            string temporary = path + ".tmp";
            File.WriteAllText(temporary, value + "\n", new System.Text.UTF8Encoding(false));
            // File.Replace needs the destination to exist, so the first write uses Move instead,
            // and the null backup name keeps no copy of the old file.
            if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path);
        }

        public static string RemasteredDataRoot(string launcherDirectory)
        {
            return Path.GetFullPath(Path.Combine(launcherDirectory, "game-data", "remastered"));
        }

        public static bool HdPackPresent(string remasteredRoot)
        {
            // The HD pack counts as present when this single flight assets file exists under
            // tie_remaster.
            return File.Exists(Path.Combine(remasteredRoot, "tie_remaster", "flight", "assets.yaml"));
        }

        public static bool HasRemastered(string remasteredRoot)
        {
            // STRINGS.DAT is the only marker checked for remastered data.
            return File.Exists(Path.Combine(remasteredRoot, "STRINGS.DAT"));
        }

        // Preserve the historical launcher-root data when this profile has none.
        public static string GameDataDirectory(string launcherDirectory, string launcherRoot)
        {
            string installed = Path.GetFullPath(Path.Combine(launcherDirectory, "game-data"));
            // The launcher's own game-data wins only when its remastered folder has STRINGS.DAT.
            // Otherwise the root's game-data path is returned without any check.
            if (HasRemastered(Path.Combine(installed, "remastered"))) return installed;
            return Path.GetFullPath(Path.Combine(launcherRoot, "game-data"));
        }

        public static string ConfiguredRemastered(string settingsDirectory)
        {
            try
            {
                string configuration = Path.Combine(settingsDirectory, "config.yaml");
                if (!File.Exists(configuration)) return null;
                // The regex takes the first indented line of the form tie98: "path", where the
                // value must be quoted and the line must start with whitespace. Any exception
                // along the way yields null.
                var match = System.Text.RegularExpressions.Regex.Match(File.ReadAllText(configuration), "(?m)^\\s+tie98:\\s*\"([^\"]+)\"");
                if (!match.Success) return null;
                string configured = match.Groups[1].Value.Replace('/', '\\');
                // Forward slashes were turned into backslashes above, and the folder is accepted
                // only if it holds STRINGS.DAT.
                return HasRemastered(configured) ? Path.GetFullPath(configured) : null;
            }
            catch (Exception) { return null; }
        }

        public static string FindRetailRemastered()
        {
            foreach (string retail in RetailFolders())
            {
                // For each install root, the remastered subfolder is tried before the root itself,
                // and a candidate needs both STRINGS.DAT and a MISSION directory.
                foreach (string candidate in new[] { Path.Combine(retail, "remastered"), retail })
                    try { if (HasRemastered(candidate) && Directory.Exists(Path.Combine(candidate, "MISSION"))) return Path.GetFullPath(candidate); }
                    catch (Exception) { }
            }
            return null;
        }

        private static List<string> RetailFolders()
        {
            var roots = new List<string>();
            // The whole Steam scan shares one try, so an error ends the Steam results found so
            // far, while the GOG keys below are still searched.
            try
            {
                string steam = Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", null) as string;
                if (!string.IsNullOrEmpty(steam))
                {
                    var libraryRoots = new List<string> { steam.Replace('/', '\\') };
                    string libraries = Path.Combine(steam, "steamapps", "libraryfolders.vdf");
                    // Doubled backslashes in the VDF text are collapsed, so a stored `D:\\Games`
                    // becomes `D:\Games`.
                    if (File.Exists(libraries)) foreach (System.Text.RegularExpressions.Match match in System.Text.RegularExpressions.Regex.Matches(File.ReadAllText(libraries), "\"path\"\\s+\"([^\"]+)\"")) libraryRoots.Add(match.Groups[1].Value.Replace("\\\\", @"\"));
                    // The comparison ignores case, so the main Steam folder listed twice is
                    // scanned once.
                    foreach (string library in libraryRoots.Distinct(StringComparer.OrdinalIgnoreCase))
                    {
                        string apps = Path.Combine(library, "steamapps"); if (!Directory.Exists(apps)) continue;
                        foreach (string manifest in Directory.GetFiles(apps, "appmanifest_*.acf"))
                        {
                            string content = File.ReadAllText(manifest);
                            var name = System.Text.RegularExpressions.Regex.Match(content, "\"name\"\\s+\"([^\"]+)\"");
                            var directory = System.Text.RegularExpressions.Regex.Match(content, "\"installdir\"\\s+\"([^\"]+)\"");
                            // A manifest counts when its name contains the title, and the root
                            // then becomes steamapps/common/<installdir>.
                            if (name.Success && directory.Success && name.Groups[1].Value.IndexOf("TIE Fighter", StringComparison.OrdinalIgnoreCase) >= 0) roots.Add(Path.Combine(apps, "common", directory.Groups[1].Value));
                        }
                    }
                }
            }
            catch (Exception) { }
            // Both registry views are read, so the same game can appear twice, and Steam results
            // always come before GOG ones.
            foreach (string key in new[] { @"SOFTWARE\WOW6432Node\GOG.com\Games", @"SOFTWARE\GOG.com\Games" })
            {
                try
                {
                    using (var games = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(key)) {
                        if (games == null) { continue; }
                        foreach (string subkey in games.GetSubKeyNames()) using (var game = games.OpenSubKey(subkey))
                        {
                            string name = game == null ? null : game.GetValue("gameName") as string;
                            string path = game == null ? null : game.GetValue("path") as string;
                            if (name != null && path != null && name.IndexOf("TIE Fighter", StringComparison.OrdinalIgnoreCase) >= 0) roots.Add(path);
                        }
                    }
                }
                catch (Exception) { }
            }
            return roots;
        }

        public static void SetFlightModelSource(string settingsDirectory, bool remastered)
        {
            Directory.CreateDirectory(settingsDirectory);
            // An error here, such as a mismatched backup or an oversized file, aborts the edit
            // before config.yaml is touched.
            BackupSettings(settingsDirectory);
            string configuration = Path.Combine(settingsDirectory, "config.yaml");
            if (!File.Exists(configuration)) throw new InvalidDataException("The user settings file is missing.");
            string yaml = File.ReadAllText(configuration);
            // Keep every hand-written profile setting.
            string replacement = remastered ? "remastered" : "original";
            // The pattern needs a top-level flight: line, then two-space-indented lines up to
            // models:, then source: at four spaces, with optional quotes around original or
            // remastered.
            var flight = System.Text.RegularExpressions.Regex.Match(yaml,
                "(?m)^flight:\\s*\\n(?:  .*\\n)*?  models:\\s*\\n    source:\\s*\"?(original|remastered)\"?");
            if (!flight.Success) throw new InvalidDataException("flight.models.source is missing from the settings file.");
            // Only the captured value is spliced in, so the quotes, indentation and every other
            // line stay byte-for-byte the same.
            string updated = yaml.Substring(0, flight.Groups[1].Index) + replacement + yaml.Substring(flight.Groups[1].Index + flight.Groups[1].Length);
            // When the value is already the requested one, nothing is written.
            if (updated == yaml) return;
            string temporary = configuration + ".tmp";
            File.WriteAllText(temporary, updated, new System.Text.UTF8Encoding(false));
            // Replace swaps in the new text and keeps the previous file as config.yaml.bak.
            File.Replace(temporary, configuration, configuration + ".bak");
        }

        /// <summary>
        /// Off is the first member, so it is the enum's default value.
        /// </summary>
        public enum HdGraphicsMode { Off, FourByThree, SixteenByNine }
    }
}
