/*
 * Starts the splash. It parses the launcher's arguments, ends other processes with the same name,
 * turns on DPI awareness and visual styles, and runs SplashForm until it closes. It returns 0 on a
 * normal exit and 1 when an exception escapes, after logging it. Options holds the parsed flags,
 * and Log gives every part a way to record errors without ever throwing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace RentaNo
{
    static class Program
    {
        // The app declares itself DPI-aware so Windows does not bitmap-scale the window.
        [DllImport("user32.dll")] static extern bool SetProcessDPIAware();

        [STAThread]
        static int Main(string[] args)
        {
            var opts = Options.Parse(args);

            // At most one splash at a time: other running instances are closed.
            try
            {
                int mine = Process.GetCurrentProcess().Id;
                // Matching is by process name only; the current process is skipped by its id.
                foreach (var p in Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName))
                {
                    if (p.Id != mine)
                    {
                        // A process that has already exited or cannot be killed is skipped so the
                        // splash still starts.
                        try { p.Kill(); } catch { }
                    }
                }
            }
            catch { }

            // This runs before any form is created; a failure is ignored and the window is then
            // bitmap-scaled.
            try { SetProcessDPIAware(); } catch { }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try
            {
                using (var form = new SplashForm(opts))
                    Application.Run(form);
                return 0;
            }
            catch (Exception ex)
            {
                Log.Write("fatal: " + ex);
                return 1;
            }
        }
    }

    /// <summary>Arguments from the launching installer / updater.</summary>
    internal sealed class Options
    {
        public bool Install = true;     // --mode install | update
        public int Pid = 0;             // --pid <n>
        public bool ExpectWindow = true;// --expect window | tray
        public bool? Dark = null;       // --theme dark | light
        public string State = "";       // --state <n>
        public bool Setup = false;

        public static Options Parse(string[] args)
        {
            var o = new Options();
            for (int i = 0; i < args.Length; i++)
            {
                // v is the next argument, or "" at the end. Each known flag consumes its value
                // with i++, and unknown arguments are ignored. Only "update" clears Install, only
                // "tray" clears ExpectWindow, and a --theme value other than dark or light gives
                // null. A non-numeric --pid leaves Pid at 0 through TryParse.
                string a = args[i], v = i + 1 < args.Length ? args[i + 1] : "";
                if (a == "--mode") { o.Install = v != "update"; i++; }
                else if (a == "--pid") { int.TryParse(v, out o.Pid); i++; }
                else if (a == "--expect") { o.ExpectWindow = v != "tray"; i++; }
                else if (a == "--theme") { o.Dark = v == "dark" ? true : v == "light" ? false : (bool?)null; i++; }
                else if (a == "--state") { o.State = v; i++; }
            }
            return o;
        }
    }

    /// <summary>Tiny append-only log in the user's temp folder.</summary>
    internal static class Log
    {
        public static void Write(string line)
        {
            try
            {
                // The log lives at %TEMP%\rentano\splash.log. Each line starts with a local,
                // sortable timestamp.
                string dir = Path.Combine(Path.GetTempPath(), "rentano");
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "splash.log"),
                    DateTime.Now.ToString("s", System.Globalization.CultureInfo.InvariantCulture) + " " + line + Environment.NewLine);
            }
            catch { }
        }
    }
}
