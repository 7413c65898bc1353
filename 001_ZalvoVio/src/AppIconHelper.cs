using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace ZalvoVio;

internal static class AppIconHelper
{
    /// <summary>
    /// Tries three sources in order (embedded resource, a file beside the app, the running
    /// executable) and moves on after any exception; returns null only when all three fail.
    /// </summary>
    public static Icon? Load()
    {
        // 1) Prefer the explicit .ico resource embedded in the assembly.
        try
        {
            var asm = Assembly.GetExecutingAssembly();
            // Either test accepts a name, so the first manifest name ending in "app.ico" wins,
            // even if the exact name appears later.
            var resourceName = asm.GetManifestResourceNames()
                .FirstOrDefault(n => n.Equals("ZalvoVio.app.ico", StringComparison.OrdinalIgnoreCase)
                    || n.EndsWith("app.ico", StringComparison.OrdinalIgnoreCase));

            if (!string.IsNullOrWhiteSpace(resourceName))
            {
                using var stream = asm.GetManifestResourceStream(resourceName);
                if (stream != null)
                {
                    return new Icon(stream);
                }
            }
        }
        catch
        {
            // Try the next source.
        }

        // 2) Packaged Assets\app.ico or root app.ico.
        try
        {
            var assetsIco = Path.Combine(AppContext.BaseDirectory, "Assets", "app.ico");
            if (File.Exists(assetsIco))
            {
                return new Icon(assetsIco);
            }

            var rootIco = Path.Combine(AppContext.BaseDirectory, "app.ico");
            if (File.Exists(rootIco))
            {
                return new Icon(rootIco);
            }
        }
        catch
        {
            // Try extracted icon from the executable.
        }

        // 3) Extract the icon from the current process executable.
        try
        {
            var exePath = Environment.ProcessPath;
            // ProcessPath can be null, so this check keeps extraction from being called with no
            // path or a missing file.
            if (!string.IsNullOrWhiteSpace(exePath) && File.Exists(exePath))
            {
                return Icon.ExtractAssociatedIcon(exePath);
            }
        }
        catch
        {
            // Final fallback: no explicit icon.
        }

        return null;
    }
}
