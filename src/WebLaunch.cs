using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace OpenTIELauncher
{
    public sealed class WebLaunch
    {
        /// <summary>
        /// Role is "host" or "join". Mission, Title and Seats are set only for host links, so on a
        /// join they stay null or zero.
        /// </summary>
        public string Role;
        public string Room;
        public string Mission;
        public string Title;
        public string Callsign;
        public int Seats;

        public static WebLaunch Parse(string text)
        {
            Uri uri;
            if (text == null || text.Length > 512 || !Uri.TryCreate(text, UriKind.Absolute, out uri) || uri.Scheme != "opentie") return null;
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            // Pairs without '=', or with an empty name, are skipped, and a repeated name keeps its
            // last value. '+' becomes a space before unescaping, so an encoded %2B still yields a
            // literal plus.
            foreach (string item in uri.Query.TrimStart('?').Split('&'))
            {
                int split = item.IndexOf('=');
                if (split <= 0)
                {
                    continue;
                }
                values[item.Substring(0, split)] = Uri.UnescapeDataString(item.Substring(split + 1).Replace('+', ' '));
            }

            var launch = new WebLaunch { Role = uri.Host };
            if (launch.Role != "host" && launch.Role != "join") return null;
            // The patterns are anchored with \A and \z, so the whole value must match. The room
            // must be exactly eight uppercase hex digits, and lowercase fails. The callsign must
            // be 1 to 23 printable ASCII characters, space through tilde.
            if (!values.TryGetValue("room", out launch.Room) || !System.Text.RegularExpressions.Regex.IsMatch(launch.Room, "\\A[0-9A-F]{8}\\z")) return null;
            if (!values.TryGetValue("callsign", out launch.Callsign) || !System.Text.RegularExpressions.Regex.IsMatch(launch.Callsign, "\\A[ -~]{1,23}\\z")) return null;
            // A join needs only room and callsign. Host links must also carry a mission, a title
            // and a seat count from 2 to 12.
            if (launch.Role == "join") return launch;
            if (!values.TryGetValue("mission", out launch.Mission) || !System.Text.RegularExpressions.Regex.IsMatch(launch.Mission, "\\A[a-z0-9_]{1,15}\\z")) return null;
            if (!values.TryGetValue("title", out launch.Title) || !System.Text.RegularExpressions.Regex.IsMatch(launch.Title, "\\A[ -~]{1,22}\\z")) return null;
            string seats;
            if (!values.TryGetValue("seats", out seats) || !int.TryParse(seats, out launch.Seats) || launch.Seats < 2 || launch.Seats > 12) return null;
            return launch;
        }

        public static string FromFileName(string fileName, string savedCallsign)
        {
            System.Text.RegularExpressions.Match match = System.Text.RegularExpressions.Regex.Match(
                fileName ?? "",
                @"\AOpenTIE-Launcher-join-([0-9A-F]{8})(?:-([A-Za-z0-9_-]{1,23}))?(?: \(\d{1,3}\))?\.exe\z",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (!match.Success) return null;
            // Underscores stand for spaces in a file name. Without a callsign part the saved one
            // is used, and "Pilot" replaces any callsign that would fail Parse's check.
            string callsign = match.Groups[2].Success ? match.Groups[2].Value.Replace('_', ' ') : savedCallsign;
            if (callsign == null || !System.Text.RegularExpressions.Regex.IsMatch(callsign, "\\A[ -~]{1,23}\\z")) callsign = "Pilot";
            // Uppercasing the room and escaping the callsign make the link pass Parse.
            return "opentie://join?room=" + match.Groups[1].Value.ToUpperInvariant() + "&callsign=" + Uri.EscapeDataString(callsign);
        }

        // Returns true only the first time a room is seen, so a repeated file-name handoff cannot restart the game.
        public static bool ConsumeFileJoin(string launcherRoot, string room)
        {
            string file = Path.Combine(launcherRoot, "file-name-joins.txt");
            Directory.CreateDirectory(launcherRoot);
            // Rooms compare ignoring case, so 0a1b2c3d counts as seen once 0A1B2C3D has been
            // stored.
            if (File.Exists(file) && File.ReadAllLines(file).Contains(room, StringComparer.OrdinalIgnoreCase)) return false;
            File.AppendAllText(file, room + "\n");
            return true;
        }

        // The profile name already exists in OpenTIE's settings; reuse it to keep join-only handoffs one-step.
        public static string SavedCallsign(string applicationData)
        {
            try
            {
                string file = Path.Combine(applicationData, "TorneLor", "OpenTIE", "coop_callsign.txt");
                // Surrounding whitespace, such as a trailing newline, is trimmed. A missing file
                // gives null, which FromFileName turns into "Pilot".
                return File.Exists(file) ? File.ReadAllText(file).Trim() : null;
            }
            catch (IOException)
            {
                return null;
            }
        }

        /// <summary>
        /// Writes into the start info's environment, overwriting variables of the same name. Join
        /// launches get only role, room and callsign.
        /// </summary>
        public void Apply(System.Diagnostics.ProcessStartInfo start)
        {
            start.EnvironmentVariables["OPENTIE_COOP_WEB_ROLE"] = Role;
            start.EnvironmentVariables["OPENTIE_COOP_WEB_ROOM"] = Room;
            start.EnvironmentVariables["OPENTIE_COOP_CALLSIGN"] = Callsign;
            if (Role != "host") return;
            start.EnvironmentVariables["OPENTIE_COOP_LAUNCH_MISSION"] = Mission;
            start.EnvironmentVariables["OPENTIE_COOP_ROOM_NAME"] = Title;
            start.EnvironmentVariables["OPENTIE_COOP_PLAYERS"] = Seats.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        public static void Register(string executable)
        {
            using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Classes\opentie"))
            {
                // An empty "URL Protocol" value marks the key as a URL scheme handler. Because it
                // sits under HKEY_CURRENT_USER\Software\Classes, it applies to this user only.
                key.SetValue("", "URL:OpenTIE");
                key.SetValue("URL Protocol", "");
                // %1 is replaced by the whole link. Quoting it keeps spaces intact, so the link
                // arrives as the launcher's first argument.
                using (Microsoft.Win32.RegistryKey command = key.CreateSubKey(@"shell\open\command")) command.SetValue("", "\"" + executable + "\" \"%1\"");
            }
        }
    }
}
