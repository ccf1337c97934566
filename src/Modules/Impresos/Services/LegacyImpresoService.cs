/*
 * Turns a legacy print definition file into an SVG design preview. The parser loads the
 * definition, the layout service builds a preview page from it, and the SVG renderer serializes
 * that page; the file variant writes the result to disk.
 */
using SolvaDor.Modules.Impresos.Engine;
using SolvaDor.Modules.Impresos.Models;
using SolvaDor.Modules.Impresos.Parser;
using SolvaDor.Modules.Impresos.Renderers;
using System.Data.OleDb;
using System.Text;

namespace SolvaDor.Modules.Impresos.Services;

public sealed class LegacyImpresoService
{
    private readonly LegacyImpresoParser _parser = new();
    private readonly LegacyImpresoLayoutService _layout = new();
    private readonly SvgLegacyImpresoRenderer _svg = new();

    public LegacyImpresoDefinition Load(string path)
    {
        return _parser.ParseFile(path);
    }

    public string GenerateDesignSvg(string legacyImpresoPath)
    {
        var definition = Load(legacyImpresoPath);
        var page = _layout.BuildDesignPreview(definition);
        return _svg.Render(page);
    }

    public void GenerateDesignSvgFile(string legacyImpresoPath, string outputSvgPath)
    {
        var svg = GenerateDesignSvg(legacyImpresoPath);
        // Any existing file at the output path is overwritten, and Encoding.UTF8 makes the file
        // begin with a byte order mark.
        File.WriteAllText(outputSvgPath, svg, Encoding.UTF8);
    }

}
