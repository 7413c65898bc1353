using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The programs share printers, the update server's port and the window system, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalvoVio.Tests;

/// <summary>Runs a form's message loop on an STA thread, as the program's Main does.</summary>
internal static class Ui
{
    /// <summary>
    /// Every 100 ms <paramref name="tick"/> sees the form; returning true closes it. Returns false
    /// when the form had to be closed after <paramref name="seconds"/>.
    /// </summary>
    public static bool Run(Func<Form> create, Func<Form, bool> tick, int seconds = 60)
    {
        ExceptionDispatchInfo? error = null;
        var closedInTime = true;
        var thread = new Thread(() =>
        {
            try
            {
                var form = create();
                var deadline = DateTime.UtcNow.AddSeconds(seconds);
                using var timer = new System.Windows.Forms.Timer { Interval = 100 };
                timer.Tick += (_, _) =>
                {
                    try
                    {
                        closedInTime = DateTime.UtcNow < deadline;
                        if (tick(form) || !closedInTime)
                        {
                            timer.Stop();
                            form.Close();
                        }
                    }
                    catch (Exception e)
                    {
                        error = ExceptionDispatchInfo.Capture(e);
                        timer.Stop();
                        form.Close();
                    }
                };
                timer.Start();
                Application.Run(form);
            }
            catch (Exception e)
            {
                error = ExceptionDispatchInfo.Capture(e);
            }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        error?.Throw();
        return closedInTime;
    }

    /// <summary>The open message box with this caption, if any.</summary>
    public static Form? MessageBox(string caption) =>
        Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != null && f.Text == caption && f.GetType().Name == "MessageBoxForm");

    public static string[] Buttons(Form form) => form.Controls.OfType<Button>().Select(b => b.Text).ToArray();

    public static void Click(Form form, string button) =>
        form.Controls.OfType<Button>().First(b => b.Text == button).PerformClick();
}

/// <summary>Processes that run an exe under Mono, found by their command line: Mono names them all mono-sgen.</summary>
internal static class Running
{
    public static int[] Processes(string exe) => Directory.GetDirectories("/proc")
        .Where(d => int.TryParse(Path.GetFileName(d), out _))
        .Where(d =>
        {
            try
            {
                return File.ReadAllText(Path.Combine(d, "cmdline")).Contains(exe);
            }
            catch (IOException)
            {
                return false;
            }
        })
        .Select(d => int.Parse(Path.GetFileName(d)))
        .ToArray();

    public static void Kill(string exe)
    {
        foreach (var id in Processes(exe))
        {
            try
            {
                Process.GetProcessById(id).Kill();
            }
            catch (Exception e) when (e is ArgumentException or InvalidOperationException)
            {
                // It ended meanwhile.
            }
        }
    }
}

/// <summary>TalveVan.exe started under Mono as a user starts it; the page's messages go to its standard input.</summary>
internal sealed class TalveVanProcess : IDisposable
{
    private readonly Process _process = Process.Start(new ProcessStartInfo("mono", Path.Combine(AppContext.BaseDirectory, "TalveVan.exe"))
    {
        UseShellExecute = false,
        RedirectStandardInput = true,
        RedirectStandardOutput = true,
    })!;

    public JsonElement Ask(string message)
    {
        _process.StandardInput.WriteLine(message);
        _process.StandardInput.Flush();
        var answer = _process.StandardOutput.ReadLineAsync();
        Assert.True(answer.Wait(60000), "TalveVan did not answer " + message);
        return JsonDocument.Parse(answer.Result).RootElement;
    }

    public void Dispose()
    {
        _process.Kill();
        _process.Dispose();
    }
}

/// <summary>Plays the label printer on the raw port of the CUPS queue Labels.</summary>
internal sealed class LabelPrinter : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 9100);
    private readonly BlockingCollection<byte[]> _jobs = new();

    public LabelPrinter()
    {
        _listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        _listener.Start();
        new Thread(() =>
        {
            try
            {
                while (true)
                {
                    using var client = _listener.AcceptTcpClient();
                    var job = new MemoryStream();
                    client.GetStream().CopyTo(job);
                    _jobs.Add(job.ToArray());
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }) { IsBackground = true }.Start();
    }

    public byte[] NextJob()
    {
        Assert.True(_jobs.TryTake(out var job, 60000), "The label printer received nothing.");
        return job!;
    }

    public void Dispose() => _listener.Stop();
}

/// <summary>Test PDFs, and the PDFs that the CUPS queue PDF writes to $HOME/PDF.</summary>
internal static class Pdf
{
    /// <summary>One page of width x height points whose content stream draws black rectangles ("x y w h re f").</summary>
    public static byte[] Page(int width, int height, string content)
    {
        var objects = new[]
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            $"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {width} {height}] /Contents 4 0 R >>",
            $"<< /Length {content.Length + 8} >>\nstream\n0 0 0 rg {content}\nendstream",
        };
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Length; i++)
        {
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }

        var xref = pdf.Length;
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        offsets.ForEach(o => pdf.Append($"{o:D10} 00000 n \n"));
        pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(pdf.ToString());
    }

    private static string Folder => Path.Combine(Environment.GetEnvironmentVariable("HOME")!, "PDF");

    /// <summary>Runs the print and returns the PDF that it made.</summary>
    public static string Printed(Action print)
    {
        string[] Files() => Directory.Exists(Folder) ? Directory.GetFiles(Folder) : new string[0];
        var before = Files();
        print();
        for (var i = 0; i < 600; i++, Thread.Sleep(100))
        {
            var made = Files().Except(before).FirstOrDefault();
            if (made != null && Info(made).Contains("Page size"))
            {
                return made;
            }
        }

        throw new TimeoutException("No PDF arrived in " + Folder);
    }

    /// <summary>The first page's size in points.</summary>
    public static (int Width, int Height) Size(string pdf)
    {
        var size = Info(pdf).Split('\n').First(l => l.StartsWith("Page size:")).Split(' ').Where(w => w.Length > 0).ToArray();
        return ((int)Math.Round(double.Parse(size[2])), (int)Math.Round(double.Parse(size[4])));
    }

    /// <summary>
    /// Checks the box of dark pixels on the first page at 72 dpi, in points from the top left, to a
    /// point for the edges that rendering smooths.
    /// </summary>
    public static void AssertInk((int Left, int Top, int Right, int Bottom) expected, string pdf)
    {
        var pgm = Run("pdftoppm", $"-gray -r 72 -singlefile -f 1 -l 1 \"{pdf}\"");
        var header = Encoding.ASCII.GetString(pgm, 0, 20).Split('\n');
        var size = header[1].Split(' ');
        int width = int.Parse(size[0]), height = int.Parse(size[1]);
        var start = header[0].Length + header[1].Length + header[2].Length + 3;
        var dark = Enumerable.Range(0, width * height).Where(i => pgm[start + i] < 128).ToArray();
        var ink = new[] { dark.Min(i => i % width), dark.Min(i => i / width), dark.Max(i => i % width) + 1, dark.Max(i => i / width) + 1 };
        Assert.All(new[] { expected.Left, expected.Top, expected.Right, expected.Bottom }.Zip(ink, (e, i) => Math.Abs(e - i)), d => Assert.InRange(d, 0, 1));
    }

    private static string Info(string pdf) => Encoding.UTF8.GetString(Run("pdfinfo", $"\"{pdf}\""));

    private static byte[] Run(string tool, string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(tool, arguments)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
        })!;
        var output = new MemoryStream();
        process.StandardOutput.BaseStream.CopyTo(output);
        process.WaitForExit();
        return output.ToArray();
    }
}
