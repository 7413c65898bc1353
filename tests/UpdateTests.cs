using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ZalvoVio.Tests;

/// <summary>
/// The update check against app.example served on this machine (.ci/setup makes its certificate):
/// the served setup is TalveVan-Setup.exe as built.
/// </summary>
public sealed class UpdateTests : IDisposable
{
    private static readonly string BuiltSetup = Path.Combine(AppContext.BaseDirectory, "TalveVan-Setup.exe");

    private readonly string _site = Path.Combine(Path.GetTempPath(), "talvevan-site-" + Guid.NewGuid().ToString("N"));
    private readonly string _data;
    private readonly List<string> _requests = new();
    private readonly Process _server;

    public UpdateTests()
    {
        var downloads = Directory.CreateDirectory(Path.Combine(_site, "site", "downloads")).FullName;
        File.Copy(BuiltSetup, Path.Combine(downloads, "TalveVan-Setup.exe"));
        File.Copy(BuiltSetup, Path.Combine(downloads, "OnCloud-Setup.exe"));
        _server = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(AppContext.BaseDirectory, "update-server.py")}\" \"{_site}\"")
        {
            UseShellExecute = false,
            RedirectStandardError = true,
        })!;
        _server.ErrorDataReceived += (_, e) => { lock (_requests) _requests.Add(e.Data ?? ""); };
        _server.BeginErrorReadLine();
        for (var i = 0; Requests("ready") == 0 && i < 100; i++) Thread.Sleep(100);

        // The download lands in LocalApplicationData, which Mono takes from XDG_DATA_HOME.
        _data = Path.Combine(_site, "data");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _data);
    }

    private string Downloaded => Path.Combine(_data, "TalveVan", "update", "TalveVan-Setup.exe");

    /// <summary>How many of the server's lines hold this request.</summary>
    private int Requests(string request)
    {
        lock (_requests) return _requests.Count(r => r.Contains(request));
    }

    /// <summary>
    /// Serves the version file, runs the main window and answers the prompt; returns the prompt's
    /// buttons (none when no prompt came once the check was served) and whether the window stayed.
    /// </summary>
    private (string[] Buttons, bool Stayed) Check(string versionJson, string answer, Func<bool>? settled = null)
    {
        File.WriteAllText(Path.Combine(_site, "site", "downloads", "version-windows.json"), versionJson);
        var buttons = new string[0];
        DateTime? checkedAt = null;
        var checks = Requests("GET /site/downloads/version-windows.json ");
        var stayed = false;
        Ui.Run(() => new MainForm(), form =>
        {
            var prompt = Ui.MessageBox("Update available");
            if (prompt != null && buttons.Length == 0)
            {
                buttons = Ui.Buttons(prompt);
                Ui.Click(prompt, answer);
            }

            if (checkedAt == null && Requests("GET /site/downloads/version-windows.json ") > checks)
            {
                checkedAt = DateTime.UtcNow;
            }

            // Without a prompt, after No, or once the answer settled, the window is left as it is.
            stayed = (settled?.Invoke() ?? (buttons.Length == 0 || answer == "No")) && DateTime.UtcNow > checkedAt?.AddSeconds(2);
            return stayed;
        });
        return (buttons, stayed);
    }

    [Fact]
    public void NewerVersionIsDownloadedAndItsSetupStarted()
    {
        var (buttons, stayed) = Check("{\"versionCode\":10,\"versionName\":\"1.0.9\",\"notes\":\"Fixes\",\"exeUrl\":\"https://app.example/site/downloads/TalveVan-Setup.exe\"}", "Yes");

        Assert.Equal(new[] { "Yes", "No" }, buttons);
        Assert.False(stayed);
        Assert.Equal(File.ReadAllBytes(BuiltSetup), File.ReadAllBytes(Downloaded));
        // The setup that was started unpacks TalveVan (its shortcuts then fail: no powershell.exe on PATH).
        var unpacked = Path.Combine(_data, "TalveVan", "TalveVan.exe");
        for (var i = 0; !File.Exists(unpacked) && i < 300; i++) Thread.Sleep(100);
        Assert.True(File.Exists(unpacked));
    }

    [Fact]
    public void PromptFollowsTheVersionAndForce()
    {
        var (buttons, stayed) = Check("{\"versionCode\":9,\"versionName\":\"1.0.8\"}", "Yes");
        Assert.Empty(buttons);
        Assert.True(stayed);

        (buttons, stayed) = Check("{\"versionCode\":10,\"versionName\":\"1.0.9\",\"force\":true}", "OK");
        Assert.Equal(new[] { "OK" }, buttons);
        Assert.False(stayed);
    }

    [Fact]
    public void DownloadFallsBackToTheSettingsAddressAndReportsFailure()
    {
        var (buttons, stayed) = Check("{\"versionCode\":10,\"exeUrl\":\"http://app.example/site/downloads/TalveVan-Setup.exe\"}", "Yes");
        Assert.False(stayed);
        Assert.Equal(1, Requests("GET /site/downloads/OnCloud-Setup.exe "));

        // A setup that is not there: the failure is shown and TalveVan stays.
        var failure = false;
        (_, stayed) = Check("{\"versionCode\":10,\"exeUrl\":\"https://app.example/site/downloads/missing.exe\"}", "Yes", () =>
        {
            var message = Ui.MessageBox("TalveVan");
            failure |= message != null;
            message?.Close();
            return failure;
        });
        Assert.True(failure);
        Assert.True(stayed);

        (buttons, stayed) = Check("{\"versionCode\":10}", "No");
        Assert.Equal(new[] { "Yes", "No" }, buttons);
        Assert.True(stayed);
        Assert.Equal(1, Requests("GET /site/downloads/OnCloud-Setup.exe "));
    }

    public void Dispose()
    {
        _server.Kill();
        Running.Kill(Downloaded);

        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        Directory.Delete(_site, true);
    }
}
