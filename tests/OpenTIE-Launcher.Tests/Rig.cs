/*
 * Gives each test a fresh temporary Home, with the XDG config and data folders inside it, and an
 * in-memory server. Served maps URL paths to bytes, and Core builds an UpdateCore whose fetcher
 * reads that map and throws WebException for anything absent. Release and Pack zip files, add them
 * to Served and return the feed entries that describe them. Publish signs a payload into
 * latest.json, so it must come before Show or Update for a release to be seen. Show and Ready open
 * LauncherForms that Dispose closes, and Until pumps messages while polling. The assembly
 * attribute runs tests one at a time, since they share environment variables, the current folder
 * and the registry.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using OpenTIELauncher;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace OpenTIELauncher.Tests
{
    /// <summary>A release server in memory (signed with the stand-in server's key), and settings
    /// folders of a user of its own, for one test.</summary>
    public sealed class Rig : IDisposable
    {
        /// <summary>
        /// Feed URLs are built as Base plus a relative name, so their AbsolutePath starts with
        /// /opentie-updates/, the prefix every Served key uses.
        /// </summary>
        public const string Base = "https://updates.example/opentie-updates/";
        public const long Sequence = 1796962777490L;
        /// <summary>
        /// A minimal config.yaml with models set to original. Tests append a paths block or swap
        /// original for remastered.
        /// </summary>
        public const string Config = "flight:\n  models:\n    source: \"original\"\n";
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Archive entry names for the game data and HD packs. Pack writes each file's own name as
        /// its content, so a test can tell where a file came from.
        /// </summary>
        public static readonly string[] GameFiles = { "collectors_cd/game.ins", "collectors_cd/game.fil", "remastered/STRINGS.DAT", "remastered/MISSION/TOD1M1.TIE" };
        public static readonly string[] HdFiles = { "remaster/FLIGHT/TIEFTR.opt", "tie_remaster/flight/assets.yaml" };
        /// <summary>
        /// A new GUID for each Rig keeps its folder apart from leftovers of earlier runs.
        /// </summary>
        public readonly string Home = Path.Combine(Path.GetTempPath(), "opentie-test-" + Guid.NewGuid().ToString("N"));
        public readonly Dictionary<string, byte[]> Served = new Dictionary<string, byte[]>();
        /// <summary>
        /// The have offsets passed to TestFileFetch, in call order, so a test can check where a
        /// download resumed.
        /// </summary>
        public readonly List<long> Resumes = new List<long>();
        readonly List<Form> forms = new List<Form>();
        /// <summary>
        /// The current folder at construction. Dispose restores it, because some tests change it.
        /// </summary>
        readonly string directory = Environment.CurrentDirectory;

        static Rig()
        {
            // Mono knows only IANA zone ids; the launcher asks for the Windows id of the Pacific zone.
            string zone = "/usr/share/zoneinfo/America/Los_Angeles", zones = Path.Combine(Path.GetTempPath(), "opentie-zoneinfo");
            // Skipped when the zone file is missing or TZDIR is already set, so an existing
            // setting is not overridden.
            if (!File.Exists(zone) || Environment.GetEnvironmentVariable("TZDIR") != null) return;
            Directory.CreateDirectory(zones);
            // The IANA file is copied under the Windows id as its file name, so a lookup of that
            // id finds it in TZDIR.
            File.Copy(zone, Path.Combine(zones, "Pacific Standard Time"), true);
            Environment.SetEnvironmentVariable("TZDIR", zones);
        }

        public Rig()
        {
            // On Mono, ApplicationData and LocalApplicationData follow XDG_CONFIG_HOME and
            // XDG_DATA_HOME, so Settings and Local resolve inside this test's Home.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, "data"));
            // Settings exists up front so a test can write config.yaml before any launcher code
            // runs.
            Directory.CreateDirectory(Settings);
        }

        public string Root { get { return Path.Combine(Home, "root"); } }
        public string Remastered { get { return Path.Combine(Root, "game-data", "remastered"); } }
        public string Settings { get { return GameLaunch.SettingsDirectory(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)); } }
        public string Local { get { return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); } }
        public string ConfigText { get { return File.ReadAllText(Path.Combine(Settings, "config.yaml")); } }

        public static string PublicKey
        {
            // The public key embedded in the launcher assembly, which every UpdateCore built here
            // receives.
            get { using (var reader = new StreamReader(typeof(UpdateCore).Assembly.GetManifestResourceStream("update-public-key.xml"))) return reader.ReadToEnd(); }
        }

        /// <summary>
        /// The fetcher looks only at the URL's path, so the server's host does not matter.
        /// </summary>
        public UpdateCore Core(string server = Base)
        {
            return new UpdateCore(Root, PublicKey, new Uri(server), (url, maximum) =>
            {
                byte[] data;
                // A missing path behaves like an unreachable server.
                if (!Served.TryGetValue(url.AbsolutePath, out data)) throw new WebException("The server is not reachable.");
                return data;
            })
            {
                RetryDelayMs = 0,
                TestFileFetch = (url, part, have) =>
                {
                    // have is the length already in the .part file, and only the bytes after it
                    // are appended. For example, a 10-byte part of a 500-byte zip receives the
                    // last 490.
                    Resumes.Add(have);
                    byte[] data = Served[url.AbsolutePath];
                    using (var output = new FileStream(part, FileMode.Append)) output.Write(data, (int)have, data.Length - (int)have);
                }
            };
        }

        /// <summary>
        /// Serializes the payload to JSON and signs those exact UTF-8 bytes with RSA over SHA-256.
        /// It then wraps the body and the signature, both base64, in an outer JSON object.
        /// </summary>
        public static byte[] Sign(Dictionary<string, object> payload)
        {
            var json = new JavaScriptSerializer();
            byte[] body = Encoding.UTF8.GetBytes(json.Serialize(payload)), signature;
            using (var key = new RSACryptoServiceProvider())
            {
                key.FromXmlString(File.ReadAllText(Path.Combine(Bin, "update-private-key.xml")));
                // MapNameToOID supplies the SHA-256 object identifier that this SignData overload
                // takes.
                signature = key.SignData(body, CryptoConfig.MapNameToOID("SHA256"));
            }
            return Encoding.UTF8.GetBytes(json.Serialize(new Dictionary<string, object> { { "payload", Convert.ToBase64String(body) }, { "signature", Convert.ToBase64String(signature) } }));
        }

        public static byte[] Zip(IEnumerable<KeyValuePair<string, byte[]>> entries)
        {
            var data = new MemoryStream();
            using (var zip = new ZipArchive(data, ZipArchiveMode.Create))
                foreach (var entry in entries)
                    using (Stream output = zip.CreateEntry(entry.Key).Open()) output.Write(entry.Value, 0, entry.Value.Length);
            // The archive is disposed before ToArray because ZipArchive writes its central
            // directory on dispose. Without that, the bytes would not form a complete zip.
            return data.ToArray();
        }

        /// <summary>A served client release holding the stand-in game.</summary>
        public Dictionary<string, object> Release(long sequence = Sequence)
        {
            // SHA256SUMS.txt uses the "hash  name" layout with two spaces and a trailing newline,
            // and lists the one exe.
            byte[] exe = File.ReadAllBytes(Path.Combine(Bin, "OpenTIE.exe")), sums = Encoding.ASCII.GetBytes(UpdateCore.Hash(exe) + "  OpenTIE.exe\n");
            byte[] zip = Zip(new Dictionary<string, byte[]> { { "OpenTIE-test/OpenTIE.exe", exe }, { "OpenTIE-test/SHA256SUMS.txt", sums } });
            string sha = UpdateCore.Hash(zip);
            Served["/opentie-updates/releases/" + sha + ".zip"] = zip;
            // version is the first 40 hex characters of the sums file's hash, and files_sha256 is
            // the full hash. The zip is served under releases/<its sha>.zip, which matches url.
            return new Dictionary<string, object> {
                { "schema", 1 }, { "min_launcher", 1 }, { "version", UpdateCore.Hash(sums).Substring(0, 40) }, { "sha256", sha },
                { "files_sha256", UpdateCore.Hash(sums) }, { "exe_sha256", UpdateCore.Hash(exe) }, { "entry", "OpenTIE-test" },
                { "size", zip.Length }, { "sequence", sequence }, { "url", Base + "releases/" + sha + ".zip" } };
        }

        /// <summary>A served pack whose files hold their names and the variant.</summary>
        public Dictionary<string, object> Pack(string kind, string[] files, string variant = "")
        {
            // variant is appended to every file's content, so the same file list with another
            // variant gives a different zip and sha256.
            byte[] zip = Zip(files.ToDictionary(f => f, f => Encoding.ASCII.GetBytes(f + variant)));
            string sha = UpdateCore.Hash(zip);
            Served["/opentie-updates/" + kind + "/" + sha + ".zip"] = zip;
            return new Dictionary<string, object> { { "url", Base + kind + "/" + sha + ".zip" }, { "sha256", sha }, { "size", zip.Length } };
        }

        public string Save(Dictionary<string, object> pack)
        {
            // Writes the served bytes to Home/<sha256>.zip, for tests that install a pack directly
            // through UpdateCore.
            string path = Path.Combine(Home, (string)pack["sha256"] + ".zip");
            File.WriteAllBytes(path, Served[new Uri((string)pack["url"]).AbsolutePath]);
            return path;
        }

        public void InstallGameFiles()
        {
            Core().InstallGameData(Save(Pack("data", GameFiles)), Path.Combine(Root, "game-data"));
        }

        public void Publish(Dictionary<string, object> payload)
        {
            Served["/opentie-updates/latest.json"] = Sign(payload);
        }

        public LauncherForm Show(UpdateCore core, string link = null)
        {
            // Parse gives null for a null or invalid link, so the form then gets no launch but
            // still receives the raw link text.
            var form = new LauncherForm(core, WebLaunch.Parse(link), link);
            // Tracked so that Dispose closes it.
            forms.Add(form);
            form.Show();
            return form;
        }

        /// <summary>Shows the window over a published release and waits for its start check.</summary>
        public LauncherForm Ready(Dictionary<string, object> payload)
        {
            Publish(payload);
            LauncherForm form = Show(Core());
            Done(form, "Ready to fly.");
            return form;
        }

        /// <summary>
        /// Reads a private instance field of LauncherForm through reflection. A name that matches
        /// no field makes GetValue fail with a NullReferenceException, and a wrong T fails the
        /// cast.
        /// </summary>
        public static T Field<T>(Form form, string name)
        {
            return (T)typeof(LauncherForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        public static string Text(Form form, string label) { return Field<Control>(form, label).Text; }

        public static void Click(Form form, string text)
        {
            // Searches only the form's direct children. First throws when no button shows that
            // text.
            form.Controls.OfType<Button>().First(b => b.Text == text).PerformClick();
        }

        /// <summary>
        /// Polls every 20 ms and throws after 60 seconds. Between checks, Application.DoEvents runs
        /// queued window messages on this thread, including work results posted back to the form.
        /// </summary>
        public static void Until(Func<bool> done)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                if (clock.Elapsed.TotalSeconds > 60) throw new TimeoutException("Timed out waiting for the launcher.");
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        /// <summary>Waits until the window is idle and says the given state.</summary>
        public static void Done(Form form, string state)
        {
            // Matching state text alone is not enough: the worker and the job must both be idle as
            // well.
            Until(() => Text(form, "state") == state && !Field<BackgroundWorker>(form, "worker").IsBusy && !Field<BackgroundWorker>(form, "job").IsBusy);
        }

        /// <summary>The last line that the stand-in game wrote when the launcher started it.</summary>
        public string LaunchLog()
        {
            string log = null;
            // Waits until exactly one folder exists under versions (Single throws otherwise) and
            // its Logs/launch.log ends in a newline, so a line still being written is not read.
            Until(() => Directory.Exists(Path.Combine(Root, "versions")) &&
                File.Exists(log = Path.Combine(Directory.GetDirectories(Path.Combine(Root, "versions")).Single(), "Logs", "launch.log")) &&
                File.ReadAllText(log).EndsWith("\n"));
            // Last picks the newest launch when the game was started more than once.
            return File.ReadAllLines(log).Last();
        }

        public void Dispose()
        {
            foreach (Form form in forms) { form.Close(); form.Dispose(); }
            Application.DoEvents();
            // Restores the folder saved at construction, undoing tests that moved into Home.
            Environment.CurrentDirectory = directory;
            // A folder still in use makes Delete throw IOException. That error is ignored, and
            // Home then stays in the temp folder.
            try { Directory.Delete(Home, true); } catch (IOException) { }
        }
    }
}
