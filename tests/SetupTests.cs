using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using AlriTra;
using RentaNo;
using Xunit;

public class SetupTests : IDisposable
{
    const string Url = "http://127.0.0.1:8766/";
    static readonly string Bin = Path.GetDirectoryName(typeof(SetupTests).Assembly.Location);
    static readonly byte[] Installer = File.ReadAllBytes(Path.Combine(Bin, "Drarolio-Setup.exe"));
    static readonly HttpListener Feed = Listen();
    static string sha512;
    static int downloads;
    static bool slow;
    readonly string folder = Path.Combine(Path.GetTempPath(), "alritra-" + Process.GetCurrentProcess().Id);
    readonly List<string> seen = new List<string>();

    public SetupTests()
    {
        sha512 = Convert.ToBase64String(SHA512.Create().ComputeHash(Installer));
        downloads = 0;
        slow = false;
        Environment.SetEnvironmentVariable("DRAROLIO_FEED", Url);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("INSTALLER_EXIT", null);
    }

    // The feed: latest.yml for Installer, and Installer itself, sent slowly when asked.
    static HttpListener Listen()
    {
        var listener = new HttpListener();
        listener.Prefixes.Add(Url);
        listener.Start();
        new Thread(() =>
        {
            while (true)
            {
                HttpListenerContext c = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Answer(c));
            }
        }) { IsBackground = true }.Start();
        return listener;
    }

    static void Answer(HttpListenerContext c)
    {
        try
        {
            byte[] body = Installer;
            if (c.Request.Url.AbsolutePath == "/latest.yml")
                body = Encoding.UTF8.GetBytes("version: 1.0.0\nfiles:\n  - url: Drarolio-Setup.exe\n    sha512: " + sha512
                    + "\n    size: " + Installer.Length + "\npath: Drarolio-Setup.exe\nsha512: " + sha512 + "\n");
            else Interlocked.Increment(ref downloads);
            c.Response.ContentLength64 = body.Length;
            using (Stream o = c.Response.OutputStream)
                for (int i = 0; i < body.Length; i += 256)
                {
                    if (slow) Thread.Sleep(300);
                    o.Write(body, i, Math.Min(256, body.Length - i));
                }
        }
        catch { }
    }

    // Runs the setup as Main does, noting each text the card shows; act may click or close it.
    object Run(Action<SplashForm> act, Func<object> run)
    {
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        var watch = Stopwatch.StartNew();
        timer.Tick += delegate
        {
            foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
            {
                var card = form as SplashForm;
                if (card == null || watch.ElapsedMilliseconds > 30000) { form.Close(); continue; }
                string text = string.Join("|", card.Controls.Cast<Control>().Where(c => c.Visible).Select(c => c.Text));
                if (seen.LastOrDefault() != text) seen.Add(text);
                act(card);
            }
        };
        timer.Start();
        try { return run(); }
        finally { timer.Dispose(); }
    }

    string Run(Action<SplashForm> act)
    {
        return (string)Run(act, () => new Setup().Run());
    }

    static Button TryAgain(SplashForm card)
    {
        return card.Controls.OfType<Button>().FirstOrDefault(b => b.Visible && b.Text == "Try again");
    }

    [Fact]
    public void ParsesLatestYmlAndRefusesOneWithoutAnInstaller()
    {
        Release r = Release.Parse("version: 2.1.0\r\nfiles:\r\n  - url: Other.exe\r\n    sha512: aaa\r\n    size: 123\r\n"
            + "path: 'Drarolio Setup.exe'\r\nsha512: \"bbb\"\r\nsize: 456\r\n");
        Assert.Equal("Drarolio Setup.exe", r.File);
        Assert.Equal("bbb", r.Sha512);
        Assert.Equal(123, r.Size);
        Assert.Throws<InvalidDataException>(() => Release.Parse("files:\n  - url: a.exe\n    sha512: aaa\npath: a.exe\n"));
        Assert.Throws<InvalidDataException>(() => Release.Parse("sha512: aaa\n"));
    }

    // The test process reads Mono's own registry, which names no Windows version.
    [Fact]
    public void RefusesWhatIsNotWindows10()
    {
        Assert.Equal(1, Run(card => { }, () => typeof(Release).Assembly.EntryPoint.Invoke(null, null)));
        Assert.Empty(seen);
    }

    [Fact]
    public void DownloadsRunsTheInstallerAndExits0()
    {
        var start = new ProcessStartInfo("mono", Path.Combine(Bin, "web-setup.exe")) { UseShellExecute = false };
        start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Bin, "..", "stubs", "registry");
        start.EnvironmentVariables["DRAROLIO_FEED"] = Url;
        Process setup = Process.Start(start);
        Assert.True(setup.WaitForExit(30000));
        Assert.Equal(0, setup.ExitCode);
        Assert.Equal(1, downloads);
        Assert.False(Directory.Exists(Path.Combine(Path.GetTempPath(), "alritra-" + setup.Id)));
    }

    [Fact]
    public void ADamagedDownloadIsDeletedAndTryAgainDownloadsAgain()
    {
        sha512 = "d2Vyb25n";
        bool fileLeft = false;
        string failure = Run(card =>
        {
            if (TryAgain(card) == null) return;
            fileLeft |= File.Exists(Path.Combine(folder, "Drarolio-Setup.exe"));
            if (downloads == 1) TryAgain(card).PerformClick();
            else card.Close();
        });
        Assert.Contains("arrived damaged", failure);
        Assert.Equal(2, downloads);
        Assert.False(fileLeft);
    }

    [Fact]
    public void NoFeedAsksToCheckTheConnection()
    {
        Environment.SetEnvironmentVariable("DRAROLIO_FEED", "http://127.0.0.1:1/");
        string failure = Run(card => { if (TryAgain(card) != null) card.Close(); });
        Assert.Contains("Check your internet connection", failure);
    }

    [Fact]
    public void AnInstallersExitCodeIsShown()
    {
        Environment.SetEnvironmentVariable("INSTALLER_EXIT", "3");
        string failure = Run(card => { if (TryAgain(card) != null) card.Close(); });
        Assert.Contains("setup error 3", failure);
        Assert.Contains(seen, s => s.Contains("|Installing|"));
        Assert.Contains(seen, s => s.Contains("setup error 3") && s.Contains("Try again"));
    }

    [Fact]
    public void ClosingMidDownloadAbortsItAndRemovesTheFolder()
    {
        slow = true;
        var watch = Stopwatch.StartNew();
        Assert.Null(Run(card => { if (seen.Last().Contains("%")) card.Close(); }));
        Assert.InRange(watch.ElapsedMilliseconds, 0, 2500);
        Assert.DoesNotContain(seen, s => s.Contains("|Installing|"));
        Assert.False(Directory.Exists(folder));
    }
}
