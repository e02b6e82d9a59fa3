/*
 * Loads the embedded application icon at a given square size, throwing if the resource is missing.
 */
using System;
using System.Drawing;

namespace SystemCleaner;

public static class AppBranding
{
    public static Icon LoadIcon(int size)
    {
        using var stream = typeof(AppBranding).Assembly.GetManifestResourceStream("SystemCleaner.AppIcon.ico")
            ?? throw new InvalidOperationException("The application icon resource is missing.");
        using var icon = new Icon(stream, new Size(size, size));
        // A copy survives the using's disposal of the loaded icon.
        return (Icon)icon.Clone();
    }
}
