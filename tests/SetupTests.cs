using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace ZalvoVio.Tests;

/// <summary>TalveVan-Setup as built, run as a user runs it, with HOME at a new folder whose name holds a quote.</summary>
public sealed class SetupTests : IDisposable
{
    private readonly string _home = Path.Combine(Path.GetTempPath(), "talvevan-" + Guid.NewGuid().ToString("N"), "O'Neil");
    private readonly string _path = Environment.GetEnvironmentVariable("PATH")!;

    private string Installed => Path.Combine(_home, ".local", "share", "TalveVan");

    public SetupTests() => Directory.CreateDirectory(_home);

    /// <summary>Runs the setup from the home folder, presses Enter on its message and returns its exit code.</summary>
    private int Setup(string path)
    {
        using var setup = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(AppContext.BaseDirectory, "TalveVan-Setup.exe") + "\"")
        {
            UseShellExecute = false,
            WorkingDirectory = _home,
            Environment = { ["HOME"] = _home, ["PATH"] = path },
        })!;
        using var enter = Process.Start("xdotool", "search --sync --name \"^TalveVan Setup$\" sleep 1 key --window %1 Return")!;
        Assert.True(setup.WaitForExit(120000));
        return setup.ExitCode;
    }

    private static string Stubs => Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "stubs"));

    private int[] RunningTalveVan() => Running.Processes(Path.Combine(Installed, "TalveVan.exe"));

    [Fact]
    public void SetupInstallsMakesShortcutsAndStartsTalveVan()
    {
        Assert.Equal(0, Setup(Stubs + ":" + _path));

        Assert.True(File.Exists(Path.Combine(Installed, "libwinstub.so")));
        // The desktop shortcut, and the start-menu one, which lands in the working folder here.
        foreach (var link in new[] { Path.Combine(_home, "Desktop", "TalveVan.lnk"), Path.Combine(_home, "TalveVan.lnk") })
        {
            var shortcut = File.ReadAllLines(link);
            Assert.Contains("TargetPath=" + Path.Combine(Installed, "TalveVan.exe"), shortcut);
            Assert.Contains("WorkingDirectory=" + Installed, shortcut);
        }

        var first = RunningTalveVan();
        Assert.Single(first);

        // Run again while that TalveVan runs, it installs again and starts another.
        Assert.Equal(0, Setup(Stubs + ":" + _path));
        Assert.NotEmpty(RunningTalveVan().Except(first));
    }

    [Fact]
    public void SetupWaitsForAPowerShellSlowerThanFifteenSeconds()
    {
        var slow = Path.Combine(_home, "slow");
        var powerShell = Path.Combine(slow, "powershell.exe");
        Directory.CreateDirectory(slow);
        File.WriteAllText(powerShell, "#!/bin/sh\nsleep 16\nexec \"" + Path.Combine(Stubs, "powershell.exe") + "\" \"$@\"\n");
        Process.Start("chmod", "+x \"" + powerShell + "\"")!.WaitForExit();

        Assert.Equal(0, Setup(slow + ":" + _path));
        Assert.True(File.Exists(Path.Combine(_home, "Desktop", "TalveVan.lnk")));
    }

    [Fact]
    public void SetupWithoutPowerShellFails()
    {
        Assert.Equal(1, Setup("/usr/bin:/bin"));
        Assert.False(File.Exists(Path.Combine(_home, "Desktop", "TalveVan.lnk")));
    }

    public void Dispose()
    {
        Running.Kill(Path.Combine(Installed, "TalveVan.exe"));

        Directory.Delete(Path.GetDirectoryName(_home)!, true);
    }
}
