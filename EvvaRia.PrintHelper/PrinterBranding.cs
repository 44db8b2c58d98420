/*
 * Loads the embedded brand icon at a requested square size and returns a copy that the caller must
 * dispose.
 */
using System;
using System.Drawing;
using System.Reflection;

namespace EvvaRia.PrintHelper;

internal static class PrinterBranding
{
    private const string ResourceName = "EvvaRia.PrintHelper.BrandIcon.ico";

    public static Icon CreateIcon(int size)
    {
        using var icon = typeof(PrinterBranding).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException("Het EvvaRia-pictogram ontbreekt in deze levering.");
        using var source = new Icon(icon, new Size(size, size));
        // Cloning lets the returned icon outlive the disposed stream and source icon.
        return (Icon)source.Clone();
    }
}
