/*
 * Installs the app for the current user by unpacking a zip embedded in this assembly into a folder
 * under local application data, then adding desktop and Start menu shortcuts and launching the
 * installed executable. Main runs the steps in a fixed order. It stops any running copy before
 * extraction so files can be overwritten, and it makes shortcuts only after the executable is
 * confirmed on disk. Shortcuts are written by piping a generated script to PowerShell, which
 * drives the WScript.Shell COM object. Any exception from a step ends the run with an error dialog
 * and exit code 1, while success shows a dialog and returns 0.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

namespace ZalvoVio.Installer;

internal static class Program
{
    /// <summary>
    /// Used both as the install folder name and as the process name to stop, since
    /// GetProcessesByName expects the name without the .exe extension.
    /// </summary>
    private const string AppFolderName = "TalveVan";
    private const string AppExeName = "TalveVan.exe";
    private const string DesktopLinkName = "TalveVan.lnk";
    private const string StartMenuLinkName = "TalveVan.lnk";

    [STAThread]
    private static int Main()
    {
        ApplicationConfiguration.Initialize();

        try
        {
            var installDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                AppFolderName);

            // CreateDirectory does nothing if the folder already exists, so installing over an
            // earlier install proceeds normally.
            Directory.CreateDirectory(installDir);

            // Must run before extraction so a running copy does not hold open the files that
            // ExtractPayload overwrites.
            TryStopRunningApp();
            ExtractPayload(installDir);

            var desktopDir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            var desktopLink = Path.Combine(desktopDir, DesktopLinkName);
            CreateShortcut(desktopLink, installDir);

            // Programs is the current user's Start menu Programs folder.
            var startMenuDir = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
            var startMenuLink = Path.Combine(startMenuDir, StartMenuLinkName);
            CreateShortcut(startMenuLink, installDir);

            // The app is launched without waiting, so the success dialog appears while it starts.
            StartApp(installDir);

            MessageBox.Show(
                "TalveVan has been installed.\r\n\r\nA desktop shortcut was created.",
                "TalveVan Setup",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);

            return 0;
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Installation failed:\r\n\r\n" + ex.Message,
                "TalveVan Setup",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);

            return 1;
        }
    }

    private static void TryStopRunningApp()
    {
        try
        {
            var processes = Process.GetProcessesByName(AppFolderName);

            foreach (var process in processes)
            {
                try
                {
                    // CloseMainWindow only posts a close request. A process that ignores it, or
                    // has no main window, is killed along with its child processes after two
                    // seconds unless it exits on its own.
                    process.CloseMainWindow();

                    if (!process.WaitForExit(2000))
                    {
                        process.Kill(entireProcessTree: true);
                    }
                }
                catch
                {
                    // Ignore. The next copy attempt will tell us if the app is really locked.
                }
            }
        }
        catch
        {
            // Ignore.
        }
    }

    private static void ExtractPayload(string installDir)
    {
        var assembly = Assembly.GetExecutingAssembly();

        // The name must match the embedded resource's manifest name exactly, including the
        // namespace prefix. A missing resource becomes an exception that Main reports.
        using var resource = assembly.GetManifestResourceStream(
            "ZalvoVio.Installer.TalveVanPayload.zip")
            ?? throw new InvalidOperationException("Installer payload was not found. Rebuild the setup package.");

        // A GUID in the name keeps separate runs from sharing one temp file. The finally block
        // removes it whether extraction succeeds or fails.
        var tempZip = Path.Combine(Path.GetTempPath(), $"elraren-oncloud-payload-{Guid.NewGuid():N}.zip");

        try
        {
            // ZipFile.OpenRead takes a path, so the stream is copied to disk first, and the using
            // block closes the file before it is opened as an archive.
            using (var fs = File.Create(tempZip))
            {
                resource.CopyTo(fs);
            }

            using (var archive = ZipFile.OpenRead(tempZip))
            {
                foreach (var entry in archive.Entries)
                {
                    var target = Path.Combine(installDir, entry.FullName);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    // Directory entries have an empty Name: an entry with FullName "bin/" has Name
                    // "", so only the folder created above is kept for it.
                    if (entry.Name.Length > 0)
                    {
                        entry.ExtractToFile(target, overwrite: true);
                    }
                }
            }

            // Confirms the archive contained the executable that the shortcuts and StartApp point
            // to, and fails before any of them are created.
            var expectedExe = Path.Combine(installDir, AppExeName);

            if (!File.Exists(expectedExe))
            {
                throw new InvalidOperationException("Expected file was not installed: " + expectedExe);
            }
        }
        finally
        {
            TryDelete(tempZip);
        }
    }

    private static void CreateShortcut(string linkPath, string installDir)
    {
        var targetPath = Path.Combine(installDir, AppExeName);
        var linkDir = Path.GetDirectoryName(linkPath);

        if (!string.IsNullOrWhiteSpace(linkDir))
        {
            Directory.CreateDirectory(linkDir);
        }

        // Every path goes inside a single-quoted PowerShell string, so each one passes through
        // EscapePowerShell first.
        var psScript = new StringBuilder();

        psScript.AppendLine("$ws = New-Object -ComObject WScript.Shell");
        psScript.AppendLine($"$lnk = $ws.CreateShortcut('{EscapePowerShell(linkPath)}')");
        psScript.AppendLine($"$lnk.TargetPath = '{EscapePowerShell(targetPath)}'");
        psScript.AppendLine($"$lnk.WorkingDirectory = '{EscapePowerShell(installDir)}'");
        psScript.AppendLine("$lnk.WindowStyle = 3");
        psScript.AppendLine("$lnk.Description = 'TalveVan'");
        // The ",0" suffix selects the first icon stored in the executable.
        psScript.AppendLine($"$lnk.IconLocation = '{EscapePowerShell(targetPath)},0'");
        psScript.AppendLine("$lnk.Save()");

        var startInfo = new ProcessStartInfo
        {
            FileName = "powershell.exe",
            Arguments = "-NoProfile -ExecutionPolicy Bypass -Command -",
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true
        };

        using var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException("Unable to start PowerShell for shortcut creation.");

        // With "-Command -", PowerShell reads its script from standard input. Closing the stream
        // marks the end of the script so PowerShell runs it and exits.
        process.StandardInput.Write(psScript.ToString());
        process.StandardInput.Close();

        // Waits until PowerShell has exited, however slowly it starts, since ExitCode on the next
        // line throws while it is still running.
        process.WaitForExit();

        // A nonzero exit code is turned into an exception so Main reports the failure.
        if (process.ExitCode != 0)
        {
            throw new InvalidOperationException("Unable to create shortcut: " + linkPath);
        }
    }

    private static void StartApp(string installDir)
    {
        var exePath = Path.Combine(installDir, AppExeName);

        // UseShellExecute launches the executable through the shell, with the install folder as
        // its working directory.
        Process.Start(new ProcessStartInfo
        {
            FileName = exePath,
            WorkingDirectory = installDir,
            UseShellExecute = true
        });
    }

    /// <summary>
    /// Doubles each quote character so it stays literal inside a single-quoted string. For example,
    /// C:\Users\O'Neil becomes C:\Users\O''Neil.
    /// </summary>
    private static string EscapePowerShell(string value)
    {
        // PowerShell also treats typographic single quotes as string delimiters.
        return value
            .Replace("'", "''")
            .Replace("\u2018", "\u2018\u2018")
            .Replace("\u2019", "\u2019\u2019")
            .Replace("\u201A", "\u201A\u201A")
            .Replace("\u201B", "\u201B\u201B");
    }

    /// <summary>
    /// Best-effort removal of the temporary zip. It is called from a finally block, so swallowing
    /// errors here keeps a cleanup failure from replacing the exception being reported.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // Ignore temp cleanup failures.
        }
    }
}
