/*
 * Checks that the PC runs 64-bit Windows 10 or later, then shows a splash card while a background
 * thread reads latest.yml from the feed, downloads the named installer into a per-process temp
 * folder, and runs it silently once its SHA-512 matches. The card's Shown and Retry events each
 * start a new worker. Closing the card cancels a download in progress but not an installer that
 * has started. The volatile fields are shared between the UI thread and the worker, and Main
 * returns 0 only when Run reports no failure message.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using RentaNo;

namespace AlriTra {
    internal static class Program {
        // enables HiDPI scaling: without it the card renders at 96 dpi and gets stretched.
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        [STAThread]
        static int Main()
        {
            // The empty catch lets setup go on where this call can't be made.
            try { SetProcessDPIAware(); } catch {}
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            string unsupported = Unsupported();
            if (unsupported != null) {
                MessageBox.Show(unsupported, "ObtaFen", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return 1;
            }

            // Using |= adds TLS 1.2 to the enabled protocols without removing the others, and it
            // is set before any request goes to the feed.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

            string failure = new Setup().Run();
            return failure == null ? 0 : 1;
        }

        /// <summary>
        /// Returns a message for the user when the PC is unsupported, or null when it is supported.
        /// A missing or non-integer value fails the is int test and is rejected in the same way as
        /// a major version below 10 or a 32-bit OS.
        /// </summary>
        private static string Unsupported()
        {
            object major = Registry.GetValue(
                @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion",
                "CurrentMajorVersionNumber", null);
            if (!(major is int) || (int)major < 10 || !Environment.Is64BitOperatingSystem) {
                return "Drarolio needs 64-bit Windows 10 or later, so it can't be installed on this PC.";
            }
            return null;
        }
    }

    internal sealed class Release {
        // DRAROLIO_FEED points the setup at another feed (ending in /), such as stubs/feed on this machine.
        public static string Feed { get { return Environment.GetEnvironmentVariable("DRAROLIO_FEED") ?? "https://download.drarolio.example/"; } }
        public const string UserAgent = "ObtaFen/1.0";

        public string File;
        public string Sha512;
        public long Size;

        public static Release Fetch()
        {
            // The UTC ticks in the query give each fetch a distinct URL, so a cache can't serve an
            // older latest.yml.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(
                Feed + "latest.yml?noCache=" + DateTime.UtcNow.Ticks);
            request.UserAgent = UserAgent;
            request.Timeout = request.ReadWriteTimeout = 30000;
            using (WebResponse response = request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream())) {
                return Parse(reader.ReadToEnd());
            }
        }

        // latest.yml is flat: top-level keys, plus a files: list whose entries sit one level in.
        public static Release Parse(string yml)
        {
            // Only top-level path and sha512 are taken, so keys with the same names under files:
            // are ignored. A size key counts at any level, and the first one that parses to a
            // nonzero number wins.
            Release release = new Release();
            foreach (string raw in yml.Split('\n')) {
                string line = raw.TrimEnd('\r');
                int colon = line.IndexOf(':');
                if (colon <= 0) continue;
                bool topLevel = line[0] != ' ' && line[0] != '-';
                // The line is split at its first colon only. For example, "  - url: x.exe" gives
                // the key url, and a colon inside the value is kept.
                string key = line.Substring(0, colon).Trim().TrimStart('-').Trim();
                string value = line.Substring(colon + 1).Trim().Trim('\'', '"');
                if (topLevel && key == "path") release.File = value;
                else if (topLevel && key == "sha512") release.Sha512 = value;
                else if (key == "size" && release.Size == 0) long.TryParse(value, out release.Size);
            }
            // A feed with no top-level path or sha512 throws InvalidDataException, which Work
            // reports as a damaged download.
            if (string.IsNullOrEmpty(release.File) || string.IsNullOrEmpty(release.Sha512)) {
                throw new InvalidDataException("latest.yml names no installer");
            }
            return release;
        }
    }

    internal sealed class Setup {
        private SplashForm card;
        private Thread worker;
        /// <summary>
        /// The folder name includes this process id and is deleted with its contents when Run ends.
        /// </summary>
        private string folder;
        private volatile bool cancelled;
        private volatile HttpWebRequest request;
        private volatile Process installer;
        private volatile string failure;

        public string Run()
        {
            folder = System.IO.Path.Combine(
                System.IO.Path.GetTempPath(), "alritra-" + Process.GetCurrentProcess().Id);
            card = new SplashForm(new Options { Install = true, Setup = true, ExpectWindow = true, State = "" });
            card.Shown += delegate { Start(); };
            card.Retry += Start;
            // Once the installer has started, closing does nothing here. Before that, closing sets
            // cancelled and aborts the current request, so a blocked read throws and Work stays
            // silent.
            card.FormClosing += delegate {
                if (installer != null) return;
                cancelled = true;
                HttpWebRequest current = request;
                if (current != null) { try { current.Abort(); } catch {} }
            };
            Application.Run(card);
            card.Dispose();
            // After the message loop ends, Run waits up to 3 s for the worker and up to 60 s for a
            // started installer, then deletes the folder.
            if (worker.IsAlive) worker.Join(3000);
            Process running = installer;
            if (running != null) { try { running.WaitForExit(60000); } catch {} }
            try { System.IO.Directory.Delete(folder, true); } catch {}
            return failure;
        }

        private void Start()
        {
            // Clears the previous attempt's state so a retry starts fresh.
            failure = null;
            installer = null;
            card.Status = "Downloading";
            worker = new Thread(Work);
            worker.IsBackground = true;
            worker.Start();
        }

        private void Work()
        {
            Release release;
            string file;
            try {
                release = Release.Fetch();
                System.IO.Directory.CreateDirectory(folder);
                file = System.IO.Path.Combine(folder, System.IO.Path.GetFileName(release.File));
                Download(release, file);
            } catch (Exception e) {
                // Errors after cancellation are not reported, because aborting the request is
                // expected to throw.
                if (!cancelled) Fail(e is InvalidDataException ? "Drarolio's download arrived damaged. Try again."
                    : e is WebException || e is System.IO.IOException ? "Couldn't download Drarolio. Check your internet connection, then try again."
                    : "Couldn't download Drarolio. " + e.Message);
                return;
            }
            // Checked again so that a close that came after the download finished doesn't go on to
            // start the installer.
            if (cancelled) return;

            Process started;
            try {
                started = Process.Start(new ProcessStartInfo(file, "/S --force-run"));
            } catch (Exception e) {
                Fail("Couldn't start the Drarolio installer. " + e.Message);
                return;
            }
            // Setting installer before the wait makes later closes skip cancellation, and Run then
            // waits for this process.
            installer = started;
            card.Status = "Installing";
            card.HandOff(started.Id);
            started.WaitForExit();
            if (started.ExitCode != 0) {
                Fail("Drarolio couldn't be installed (setup error " + started.ExitCode
                    + "). If Drarolio is open, close it, then try again.");
            }
        }

        private void Download(Release release, string file)
        {
            // The file name is escaped as one URL segment, so a space becomes %20.
            HttpWebRequest current = (HttpWebRequest)WebRequest.Create(Release.Feed + Uri.EscapeDataString(release.File));
            current.UserAgent = Release.UserAgent;
            current.Timeout = current.ReadWriteTimeout = 30000;
            // The request is published before cancelled is checked. A close in between is then
            // caught either by the handler aborting this request or by this check.
            request = current;
            if (cancelled) throw new OperationCanceledException();

            try {
                using (WebResponse response = current.GetResponse())
                using (Stream source = response.GetResponseStream())
                using (FileStream target = System.IO.File.Create(file))
                using (SHA512 hash = SHA512.Create()) {
                    // The total comes from Content-Length, or from the size in latest.yml if that
                    // is missing. With neither, next stays -1 and no percentage is shown.
                    long total = response.ContentLength > 0 ? response.ContentLength : release.Size;
                    byte[] buffer = new byte[81920];
                    long done = 0;
                    int percent = -1;
                    for (int read; (read = source.Read(buffer, 0, buffer.Length)) > 0; ) {
                        target.Write(buffer, 0, read);
                        hash.TransformBlock(buffer, 0, read, null, 0);
                        done += read;
                        // For example, done 40960000 of total 102400000 gives 40. The status
                        // changes only when the whole percent changes.
                        int next = total > 0 ? (int)(done * 100 / total) : -1;
                        if (next != percent && next >= 0) {
                            percent = next;
                            card.Status = "Downloading " + next + "%";
                        }
                    }
                    // The base64 of the final digest must exactly equal the sha512 text from
                    // latest.yml.
                    hash.TransformFinalBlock(buffer, 0, 0);
                    if (Convert.ToBase64String(hash.Hash) != release.Sha512) {
                        throw new InvalidDataException("the download does not match latest.yml");
                    }
                }
            } catch {
                // Any failure, including an abort or a hash mismatch, deletes the partial file and
                // rethrows to Work.
                try { System.IO.File.Delete(file); } catch {}
                throw;
            }
        }

        /// <summary>
        /// Runs on the worker thread. It stores the message for Run to return and passes it to the
        /// card.
        /// </summary>
        private void Fail(string message)
        {
            failure = message;
            card.Fail(message);
        }
    }
}
