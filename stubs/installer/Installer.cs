// Stand-in for Drarolio's NSIS installer: it takes "/S --force-run", waits a moment as if installing,
// and exits 0, or with the code that INSTALLER_EXIT gives (2 for other arguments).
using System;
using System.Threading;

static class Installer {
    static int Main(string[] args)
    {
        if (string.Join(" ", args) != "/S --force-run") return 2;
        Thread.Sleep(2000);
        int code;
        int.TryParse(Environment.GetEnvironmentVariable("INSTALLER_EXIT"), out code);
        return code;
    }
}
