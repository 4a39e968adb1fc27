using System.Text.RegularExpressions;

namespace Breeze.HardwareProbe;

/// <summary>Takes out of a hardware report what identifies the machine or its owner.</summary>
public static class Privacy
{
    private const string Removed = "<removed>";

    public static string Scrub(string report)
    {
        // Serial numbers are the value after the colon on any line that names one.
        report = Regex.Replace(report, @"(?im)^([^:\r\n]*serial[^:\r\n]*:[ \t]*)[^\r\n]*", "${1}" + Removed);
        foreach (var name in new[] { Environment.MachineName, Environment.UserName }.Where(n => n.Length > 0))
            report = Regex.Replace(report, $@"\b{Regex.Escape(name)}\b", Removed, RegexOptions.IgnoreCase);
        return report;
    }
}
