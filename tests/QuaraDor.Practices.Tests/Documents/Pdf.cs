using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;

namespace QuaraDor.Practices.Tests.Documents;

// Reads a PDF with poppler-utils: its text (pdftotext) and its page size (pdfinfo).
internal static class Pdf
{
    /// <summary>
    /// The "-" argument makes pdftotext write the text to standard output.
    /// </summary>
    public static string Text(string path) => Run("pdftotext", path, "-");

    // Width and height of the first page in whole points (Chromium prints A4 as 596 x 842).
    public static (int, int) PageSize(string path)
    {
        // pdfinfo can report fractional points with '.' as the decimal mark. Hence the invariant
        // parse and the rounding.
        var size = Regex.Match(Run("pdfinfo", path), @"Page size:\s+([\d.]+) x ([\d.]+) pts");
        return ((int)Math.Round(double.Parse(size.Groups[1].Value, CultureInfo.InvariantCulture)),
            (int)Math.Round(double.Parse(size.Groups[2].Value, CultureInfo.InvariantCulture)));
    }

    private static string Run(string tool, params string[] args)
    {
        var start = new ProcessStartInfo(tool) { RedirectStandardOutput = true };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start);
        // Standard output is read to the end before waiting, so a full pipe cannot stall the tool.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0) throw new InvalidOperationException(tool + " failed");
        return output;
    }
}
