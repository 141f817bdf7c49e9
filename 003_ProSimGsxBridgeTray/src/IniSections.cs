/*
 * Parses INI text line by line with regular expressions into a map from section name to a map of
 * key/value pairs, both keyed case-insensitively.
 */
using System.Text.RegularExpressions;

namespace ProSimGsxBridge.Tray;

internal static class IniSections
{
    public static Dictionary<string, Dictionary<string, string>> Parse(string text)
    {
        var sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string>? current = null;

        foreach (var line in text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
        {
            var sectionMatch = Regex.Match(line, @"^\s*\[([^\]]+)\]\s*(?:[;#].*)?$");
            if (sectionMatch.Success)
            {
                var name = sectionMatch.Groups[1].Value.Trim();
                // A repeated section header reuses the existing map, so its keys merge.
                if (!sections.TryGetValue(name, out current))
                {
                    sections.Add(name, current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
                }
                continue;
            }

            var keyMatch = Regex.Match(line, @"^\s*([^;#=\s]+)\s*=\s*(.*)$");
            // Keys before the first header are ignored; a later duplicate key overwrites the
            // earlier value.
            if (keyMatch.Success && current is not null)
            {
                // An inline comment is cut only when whitespace precedes it, then quotes are
                // stripped: `path = "C:\A" ; x` becomes C:\A.
                var value = Regex.Replace(keyMatch.Groups[2].Value, @"\s+[;#].*$", "").Trim().Trim('"');
                current[keyMatch.Groups[1].Value] = value;
            }
        }

        return sections;
    }
}
