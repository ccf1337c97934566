/*
 * Builds a tree of listing entries from a line-based, comma-separated text. The file variant reads
 * lines as Latin-1, and the text variant splits on any line ending. A line "Nxx,title" opens a
 * node, "FN" closes the current one, and "title,file" adds a leaf under it. A stack tracks the
 * open nodes, with the root always at the bottom.
 */
using SolvaDor.Modules.Impresos.Models;

namespace SolvaDor.Modules.Impresos.Services;

public sealed class ZNodeListParser
{
    public ListadoTreeNode ParseFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentException("Ruta de Znodelist vacía.", nameof(path));
        if (!File.Exists(path))
            throw new FileNotFoundException("No se ha encontrado el fichero de nodos de listados.", path);

        return ParseLines(File.ReadAllLines(path, System.Text.Encoding.Latin1));
    }

    public ListadoTreeNode ParseText(string text)
    {
        return ParseLines((text ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'));
    }

    private static ListadoTreeNode ParseLines(IEnumerable<string> rawLines)
    {
        var root = new ListadoTreeNode { Title = "Listados" };
        var stack = new Stack<ListadoTreeNode>();
        stack.Push(root);

        foreach (var raw in rawLines)
        {
            var line = (raw ?? string.Empty).Trim();
            // Blank lines and lines starting with ';' are skipped.
            if (string.IsNullOrWhiteSpace(line) || line.StartsWith(";", StringComparison.Ordinal))
                continue;

            var parts = SplitLegacyCsvLine(line);
            if (parts.Count == 0)
                continue;

            var code = parts[0].Trim();
            var text = parts.Count > 1 ? parts[1].Trim() : string.Empty;
            if (code.Equals("FN", StringComparison.OrdinalIgnoreCase))
            {
                // An extra FN never pops the root, so unbalanced closes are ignored.
                if (stack.Count > 1)
                    stack.Pop();
                continue;
            }

            // Node codes are N followed only by digits, such as N12; "N" alone or "Nota" falls
            // through to leaf handling.
            if (code.StartsWith("N", StringComparison.OrdinalIgnoreCase) && code.Length > 1 && code.Substring(1).All(char.IsDigit))
            {
                var node = new ListadoTreeNode { Title = string.IsNullOrWhiteSpace(text) ? code : text };
                // An N00 before any child replaces the synthetic "Listados" root and its title; an
                // N00 appearing later is an ordinary child node.
                if (stack.Count == 1 && root.Children.Count == 0 && code.Equals("N00", StringComparison.OrdinalIgnoreCase))
                {
                    root = node;
                    stack.Clear();
                    stack.Push(root);
                }
                else
                {
                    stack.Peek().Children.Add(node);
                    stack.Push(node);
                }

                continue;
            }

            // Leaves need both a title and a file name that are not blank; fields beyond the
            // second are ignored and single-field lines are dropped.
            if (parts.Count >= 2)
            {
                var title = code;
                var fileName = text;
                if (!string.IsNullOrWhiteSpace(title) && !string.IsNullOrWhiteSpace(fileName))
                {
                    stack.Peek().Children.Add(new ListadoTreeNode
                    {
                        Title = title,
                        FileName = fileName
                    });
                }
            }
        }

        return root;
    }

    /// <summary>
    /// Each double quote toggles quoting and is removed, so "\"A, B\",x.lst" gives ["A, B",
    /// "x.lst"]. Fields are trimmed, and any line yields at least one field.
    /// </summary>
    private static List<string> SplitLegacyCsvLine(string line)
    {
        var result = new List<string>();
        if (line == null) return result;

        var current = new System.Text.StringBuilder();
        bool inQuotes = false;

        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (c == '"')
            {
                inQuotes = !inQuotes;
            }
            else if (c == ',' && !inQuotes)
            {
                result.Add(current.ToString().Trim());
                current.Clear();
            }
            else
            {
                current.Append(c);
            }
        }

        result.Add(current.ToString().Trim());
        return result;
    }
}
