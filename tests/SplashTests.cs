using System.Diagnostics;
using System.IO;
using RentaNo;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class SplashTests
{
    static readonly string Bin = Path.GetDirectoryName(typeof(SplashTests).Assembly.Location);

    static Process Start(string file, string args)
    {
        return Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false });
    }

    static Process Splash(Process watched)
    {
        string exe = Path.Combine(Bin, "ObtaFen");
        return Start(exe, exe + ".exe --mode update --theme light --pid " + watched.Id);
    }

    [Fact]
    public void ClosesOnceThePidHasExited()
    {
        Process installer = Start("sleep", "4");
        Process splash = Splash(installer);
        Assert.True(splash.WaitForExit(20000));
        Assert.True(installer.HasExited);
        Assert.Equal(0, splash.ExitCode);
    }

    [Fact]
    public void ASecondSplashClosesTheFirst()
    {
        Process first = Splash(Process.GetCurrentProcess());
        Assert.False(first.WaitForExit(3000));
        Process second = Splash(Start("sleep", "1"));
        Assert.True(first.WaitForExit(10000));
        Assert.True(second.WaitForExit(20000));
        Assert.Equal(0, second.ExitCode);
    }

    [Fact]
    public void LogsAMissingEngineAndRunsWithoutTheOrb()
    {
        string temp = Path.Combine(Path.GetTempPath(), "splash-test-" + Process.GetCurrentProcess().Id);
        Directory.CreateDirectory(temp);
        File.Copy(Path.Combine(Bin, "ObtaFen.exe"), Path.Combine(temp, "ObtaFen.exe"), true);
        var start = new ProcessStartInfo(Path.Combine(Bin, "ObtaFen"), Path.Combine(temp, "ObtaFen.exe") + " --pid " + Start("sleep", "1").Id) { UseShellExecute = false };
        start.EnvironmentVariables["TMPDIR"] = temp;
        Process splash = Process.Start(start);
        Assert.True(splash.WaitForExit(20000));
        Assert.Equal(0, splash.ExitCode);
        Assert.Contains("chakra.dll not found", File.ReadAllText(Path.Combine(temp, "rentano", "splash.log")));
        Directory.Delete(temp, true);
    }

    [Fact]
    public void ParsesEachOptionAndIgnoresAWrongValue()
    {
        Options o = Options.Parse(new[] { "--mode", "update", "--pid", "42", "--expect", "tray", "--theme", "dark", "--state", "1200" });
        Assert.False(o.Install);
        Assert.Equal(42, o.Pid);
        Assert.False(o.ExpectWindow);
        Assert.True(o.Dark);
        Assert.Equal("1200", o.State);

        o = Options.Parse(new[] { "--mode", "install", "--pid", "x", "--expect", "window", "--theme", "blue" });
        Assert.True(o.Install);
        Assert.Equal(0, o.Pid);
        Assert.True(o.ExpectWindow);
        Assert.Null(o.Dark);
        Assert.Equal("", o.State);
    }
}
