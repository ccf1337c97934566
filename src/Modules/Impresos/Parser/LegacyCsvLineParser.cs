/*
 * Splits one comma-separated line into trimmed fields, treating double-quoted sections as literal
 * text where commas do not split and a doubled quote inside quotes yields one literal quote.
 */
using System.Text;

namespace SolvaDor.Modules.Impresos.Parser;

public static class LegacyCsvLineParser
{
    public static List<string> Parse(string line)
    {
        var parts = new List<string>();
        // A null, empty or all-whitespace line yields an empty list; any other input yields at
        // least one field.
        if (string.IsNullOrWhiteSpace(line))
        {
            return parts;
        }

        var input = line.Trim();
        var sb = new StringBuilder();
        var inQuotes = false;
        for (var i = 0; i < input.Length; i++)
        {
            var c = input[i];
            if (c == '"')
            {
                // Inside quotes, a pair of quotes emits one quote and skips the second; any other
                // quote only toggles quoting and is dropped.
                if (inQuotes && i + 1 < input.Length && input[i + 1] == '"')
                {
                    sb.Append('"');
                    i++;
                }
                else
                {
                    inQuotes = !inQuotes;
                }
            }
            else if (c == ',' && !inQuotes)
            {
                // Fields are trimmed after unquoting, so spaces inside quotes at a field's edges
                // are lost too.
                parts.Add(sb.ToString().Trim());
                sb.Clear();
            }
            else
            {
                sb.Append(c);
            }
        }

        // The last field is added after the loop, so "a,b," gives three fields, the last one
        // empty.
        parts.Add(sb.ToString().Trim());
        return parts;
    }
}
