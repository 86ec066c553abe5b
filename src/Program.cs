/*
 * Parses command-line switches, then takes a named local mutex so only one launcher runs the
 * update-and-play flow. A second instance carrying a valid opentie: link hands it to the running
 * instance by writing it to a request file under the root, then exits. The check modes update or
 * read the installed client and write a report instead of showing a window. Render mode draws the
 * form to an image file, and otherwise the form runs normally. Exit codes are 0 for success or
 * handoff, 1 for an error, 2 for a bad argument and 3 when another launcher is running.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

static class LauncherVersion
{
    public const string Text = "2026.11.20.1813";
}

namespace OpenTIELauncher
{
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            string root = GameLaunch.DefaultRoot(AppDomain.CurrentDomain.BaseDirectory, Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
            string resultPath = null;
            string renderPath = null;
            string webLaunch = null;
            bool checkOnly = false, offline = false;
            // Any unrecognised argument, or a value switch given last without its value, falls
            // through to the final else and exits with 2 before the mutex is touched.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i].StartsWith("opentie:", StringComparison.OrdinalIgnoreCase)) webLaunch = args[i];
                else if (args[i] == "--check-only") checkOnly = true;
                else if (args[i] == "--offline-check") { checkOnly = true; offline = true; }
                else if (args[i] == "--root" && i + 1 < args.Length) root = args[++i];
                else if (args[i] == "--result" && i + 1 < args.Length) resultPath = args[++i];
                else if (args[i] == "--render-ui" && i + 1 < args.Length) renderPath = args[++i];
                else if (args[i] == "--wait-pid" && i + 1 < args.Length)
                {
                    // Waits at most 15 seconds for the given process; an id with no running
                    // process raises ArgumentException, which is ignored.
                    try { using (Process p = Process.GetProcessById(int.Parse(args[++i]))) p.WaitForExit(15000); }
                    catch (ArgumentException) { }
                }
                else return 2;
            }
            using (Mutex single = new Mutex(false, "Local\\OpenTIEUpdateLauncher"))
            {
                bool acquired = false;
                try
                {
                    // On a plain launch, a link may be built from the executable's own file name
                    // plus the saved callsign. It is used only if it parses and ConsumeFileJoin
                    // accepts its room for this root. Because this runs before the mutex check,
                    // such a launch can also be handed off.
                    if (webLaunch == null && !checkOnly && renderPath == null)
                    {
                        string fileLink = WebLaunch.FromFileName(Path.GetFileName(Application.ExecutablePath),
                            WebLaunch.SavedCallsign(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)));
                        WebLaunch parsed = WebLaunch.Parse(fileLink);
                        if (parsed != null && WebLaunch.ConsumeFileJoin(root, parsed.Room)) webLaunch = fileLink;
                    }
                    // WaitOne(0) does not block; a mutex abandoned by an owner that exited without
                    // releasing it still counts as acquired, and the finally block releases it
                    // only in that case.
                    try { acquired = single.WaitOne(0); }
                    catch (AbandonedMutexException) { acquired = true; }
                    if (!acquired && webLaunch != null && WebLaunch.Parse(webLaunch) != null)
                    {
                        Directory.CreateDirectory(root);
                        File.WriteAllText(Path.Combine(root, LauncherForm.WebRequestFile), webLaunch);
                        return 0;
                    }
                    if (!acquired) { if (resultPath != null) File.WriteAllText(resultPath, "Launcher already running."); return 3; }
                    // Old-launcher cleanup and protocol registration run only in the instance that
                    // owns the mutex.
                    UpdateCore.CleanOldLauncher(Application.ExecutablePath);
                    if (!checkOnly && renderPath == null)
                    {
                        // A registration failure is swallowed so the launcher still opens.
                        try { WebLaunch.Register(Application.ExecutablePath); }
                        catch (Exception) { }
                    }
                    string publicKey;
                    using (Stream s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("update-public-key.xml"))
                    using (StreamReader r = new StreamReader(s)) publicKey = r.ReadToEnd();
                    // OPENTIE_UPDATE_SERVER overrides the default update server, and the public
                    // key comes from an embedded resource.
                    UpdateCore core = new UpdateCore(root, publicKey, new Uri(Environment.GetEnvironmentVariable("OPENTIE_UPDATE_SERVER") ?? "https://updates.example/opentie-updates/"), null);
                    if (checkOnly)
                    {
                        if (!offline) GameLaunch.ProtectSettings();
                        // The report's first line is "Verified" plus the version and the second is
                        // the version path. Offline mode reads the installed release rather than
                        // updating, and adds a third line with the game arguments for HD graphics
                        // off.
                        Release installed = offline ? core.Installed() : core.Update();
                        if (installed == null) throw new InvalidDataException("No installed client is available.");
                        if (resultPath != null) File.WriteAllText(resultPath, "Verified " + installed.Version + "\n" + core.VersionPath(installed) +
                            (offline ? "\n" + GameLaunch.Create(core.VersionPath(installed), true, AppDomain.CurrentDomain.BaseDirectory, GameLaunch.HdGraphicsMode.Off).Arguments : ""));
                        return 0;
                    }
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    using (LauncherForm form = new LauncherForm(core, WebLaunch.Parse(webLaunch), webLaunch))
                    {
                        if (renderPath != null)
                        {
                            form.Show();
                            // The form is shown but never enters a message loop, so each visible
                            // child control is drawn onto a bitmap cleared to the form's back
                            // colour.
                            using (Bitmap b = new Bitmap(form.ClientSize.Width, form.ClientSize.Height))
                            {
                                using (Graphics g = Graphics.FromImage(b)) g.Clear(form.BackColor);
                                foreach (Control c in form.Controls) if (c.Visible) c.DrawToBitmap(b, c.Bounds);
                                b.Save(renderPath);
                            }
                        }
                        else Application.Run(form);
                    }
                    return 0;
                }
                catch (Exception e)
                {
                    // Without a result file, a check-only failure shows no dialog and is reported
                    // only through exit code 1.
                    if (resultPath != null) File.WriteAllText(resultPath, e.GetBaseException().Message);
                    else if (!checkOnly) MessageBox.Show(e.GetBaseException().Message, "OpenTIE Launcher", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return 1;
                }
                finally { if (acquired) single.ReleaseMutex(); }
            }
        }
    }
}
