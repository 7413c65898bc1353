/*
 * Checks a remote JSON version record in the background and, when it reports a higher version code
 * than AppSettings.VersionCode, offers an update on the UI thread. CheckAsync fetches and parses
 * off the UI thread through ParseVersion, then posts PromptUpdate to the form with BeginInvoke.
 * PromptUpdate calls BeginDownloadAndApply when the user accepts or the update is forced. The
 * download streams the setup program into a local application-data folder while posting progress
 * to a small dialog, then launches it and exits the application. Two static flags stop a second
 * prompt or a second download from starting while one is under way.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Windows.Forms;

namespace ZalvoVio;

internal static class AppUpdateChecker
{
    /// <summary>
    /// When Force is true the dialog offers only OK and the download starts whatever the user
    /// clicks.
    /// </summary>
    private sealed record VersionInfo(int VersionCode, string VersionName, string ExeUrl, string Notes, bool Force);

    /// <summary>
    /// Set and cleared only on the UI thread in PromptUpdate, so a result that arrives while the
    /// modal box is open is dropped.
    /// </summary>
    private static bool _promptOpen;
    /// <summary>
    /// Set on the UI thread when a download starts and cleared in the background task's finally, so
    /// accepting again mid-download returns at once.
    /// </summary>
    private static bool _downloading;

    public static void CheckAsync(Form owner)
    {
        // Fire-and-forget: the caller returns immediately and every failure is swallowed inside
        // the task.
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            try
            {
                using var http = new HttpClient();
                http.Timeout = TimeSpan.FromSeconds(12);
                // No-cache headers keep proxies from serving a stale version record.
                http.DefaultRequestHeaders.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true, NoStore = true };

                var json = await http.GetStringAsync(AppSettings.VersionCheckUrl)
                    .ConfigureAwait(false);

                var info = ParseVersion(json);
                // Example: a local code of 12 and a server code of 12 ends here, while 13 prompts;
                // null from bad JSON or a missing or non-positive code also ends quietly.
                if (info is null || info.VersionCode <= AppSettings.VersionCode)
                {
                    return;
                }

                // The check runs on a pool thread, so the prompt is posted to the form's thread;
                // if BeginInvoke throws, the silent catch absorbs it.
                owner.BeginInvoke(new Action(() => PromptUpdate(owner, info)));
            }
            catch
            {
                // Silent: app still runs if server is unreachable.
            }
        });
    }

    private static VersionInfo? ParseVersion(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A missing versionCode gives 0, which is rejected next; a non-integer value makes
            // GetInt32 throw, and the catch returns null.
            var code = root.TryGetProperty("versionCode", out var vc) ? vc.GetInt32() : 0;
            if (code <= 0)
            {
                return null;
            }

            // Falls back to the code's digits, e.g. "13", when versionName is absent or null.
            var name = root.TryGetProperty("versionName", out var vn) ? vn.GetString() ?? code.ToString() : code.ToString();
            var exe = root.TryGetProperty("exeUrl", out var eu) ? eu.GetString() : null;
            // Only an absolute https URL from the server is kept; a relative path or an http link
            // is replaced by AppSettings.ExeDownloadUrl.
            if (string.IsNullOrWhiteSpace(exe)
                || !Uri.TryCreate(exe, UriKind.Absolute, out var exeUri)
                || exeUri.Scheme != Uri.UriSchemeHttps)
            {
                exe = AppSettings.ExeDownloadUrl;
            }

            var notes = root.TryGetProperty("notes", out var n) ? n.GetString() ?? "" : "";
            // Only a literal JSON true counts; the string "true" or the number 1 gives false.
            var force = root.TryGetProperty("force", out var f) && f.ValueKind == JsonValueKind.True;
            return new VersionInfo(code, name, exe, notes, force);
        }
        catch
        {
            return null;
        }
    }

    private static void PromptUpdate(Form owner, VersionInfo info)
    {
        if (_promptOpen || owner.IsDisposed)
        {
            return;
        }

        _promptOpen = true;
        var msg = "Please update to the latest TalveVan app.\n\n" +
                  "Installed:  v" + AppSettings.VersionName + "\n" +
                  "Latest:       v" + info.VersionName + "\n\n" +
                  (string.IsNullOrWhiteSpace(info.Notes) ? "This update includes fixes and improvements." : info.Notes) +
                  (info.Force ? "" : "\n\nUpdate now?");

        var buttons = info.Force ? MessageBoxButtons.OK : MessageBoxButtons.YesNo;
        var result = MessageBox.Show(owner, msg, "Update available", buttons, MessageBoxIcon.Information);
        _promptOpen = false;

        // With Force the only button is OK, so any result proceeds.
        if (info.Force || result == DialogResult.Yes || result == DialogResult.OK)
        {
            BeginDownloadAndApply(owner, info);
        }
    }

    private static void BeginDownloadAndApply(Form owner, VersionInfo info)
    {
        if (_downloading)
        {
            return;
        }

        _downloading = true;
        // With ControlBox off the user cannot close this dialog; only the completion or failure
        // callbacks close it.
        var progressForm = new Form
        {
            Text = "Installing update",
            Width = 420,
            Height = 170,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MaximizeBox = false,
            MinimizeBox = false,
            ShowInTaskbar = false,
            ControlBox = false,
        };
        var status = new Label { Text = "Preparing download…", Left = 16, Top = 16, Width = 370, Height = 24 };
        var bar = new ProgressBar { Left = 16, Top = 48, Width = 370, Height = 22, Style = ProgressBarStyle.Marquee };
        var hint = new Label { Text = "Keep this window open. Setup will start when the download finishes.", Left = 16, Top = 80, Width = 370, Height = 36 };
        progressForm.Controls.Add(status);
        progressForm.Controls.Add(bar);
        progressForm.Controls.Add(hint);
        progressForm.Show(owner);

        // The download runs off the UI thread; the controls are touched only through
        // owner.BeginInvoke.
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            try
            {
                var updateDir = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "TalveVan",
                    "update");
                System.IO.Directory.CreateDirectory(updateDir);

                var targetSetup = System.IO.Path.Combine(updateDir, "TalveVan-Setup.exe");
                if (System.IO.File.Exists(targetSetup))
                {
                    System.IO.File.Delete(targetSetup);
                }

                using var http = new HttpClient
                {
                    Timeout = TimeSpan.FromMinutes(10),
                };

                // ResponseHeadersRead streams the body instead of buffering the whole file, which
                // lets progress be shown as chunks arrive.
                using var response = await http.GetAsync(info.ExeUrl, HttpCompletionOption.ResponseHeadersRead)
                    .ConfigureAwait(false);
                response.EnsureSuccessStatusCode();

                // -1 when the server sends no Content-Length, which switches the display to
                // kilobytes.
                var total = response.Content.Headers.ContentLength ?? -1L;
                using var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
                using (var output = System.IO.File.Create(targetSetup))
                {
                    var buffer = new byte[81920];
                    long copied = 0;
                    while (true)
                    {
                        var read = await input.ReadAsync(buffer.AsMemory(0, buffer.Length)).ConfigureAwait(false);
                        if (read == 0)
                        {
                            break;
                        }

                        await output.WriteAsync(buffer.AsMemory(0, read)).ConfigureAwait(false);
                        copied += read;

                        // A per-chunk copy, so each posted callback shows the count for its own
                        // chunk rather than a later value.
                        var copiedNow = copied;
                        owner.BeginInvoke(new Action(() =>
                        {
                            if (total > 0)
                            {
                                bar.Style = ProgressBarStyle.Continuous;
                                bar.Maximum = 100;
                                // Example: 40,960 of 163,840 bytes gives 25; Math.Min caps the
                                // value at 100 if more bytes arrive than announced.
                                var pct = (int)Math.Min(100, copiedNow * 100 / total);
                                bar.Value = pct;
                                status.Text = "Downloading update… " + pct + "%";
                            }
                            else
                            {
                                // Example: 204,800 bytes shows as 200 KB.
                                status.Text = "Downloading update… " + (copiedNow / 1024) + " KB";
                            }
                        }));
                    }
                }

                owner.BeginInvoke(new Action(() =>
                {
                    bar.Style = ProgressBarStyle.Continuous;
                    bar.Value = 100;
                    status.Text = "Download complete. Starting setup…";
                    hint.Text = "Follow the setup screens, then reopen the app.";
                }));

                // UseShellExecute has the shell start the downloaded program from the update
                // folder.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = targetSetup,
                    UseShellExecute = true,
                    WorkingDirectory = updateDir,
                });

                owner.BeginInvoke(new Action(() =>
                {
                    progressForm.Close();
                    // Close the app after the installer is launched so it can overwrite the EXE.
                    Application.Exit();
                }));
            }
            catch (Exception ex)
            {
                // Any failure, whether network, status code, file I/O or launch, closes the dialog
                // and shows the exception message.
                owner.BeginInvoke(new Action(() =>
                {
                    progressForm.Close();
                    MessageBox.Show(owner,
                        "Update failed: " + ex.Message,
                        "TalveVan",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                }));
            }
            finally
            {
                // Cleared on both success and failure so a later prompt can start a new download.
                _downloading = false;
            }
        });
    }
}
