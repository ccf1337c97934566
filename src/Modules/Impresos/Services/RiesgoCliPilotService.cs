/*
 * Renders the first page of a legacy print definition to SVG using sample data from
 * RiesgoCliSampleDataProvider rather than a database. It fixes two parameters: a client code and
 * today's date. The file variant writes that SVG as UTF-8, overwriting the output.
 */
using SolvaDor.Modules.Impresos.Data;
using SolvaDor.Modules.Impresos.Engine;
using SolvaDor.Modules.Impresos.Parser;
using SolvaDor.Modules.Impresos.Renderers;
using System.Data.OleDb;
using System.Text;

namespace SolvaDor.Modules.Impresos.Services;

public sealed class RiesgoCliPilotService
{
    private readonly LegacyImpresoParser _parser = new();
    private readonly SvgLegacyImpresoRenderer _renderer = new();

    public string GenerateSampleSvg(string riesgoCliPath)
    {
        var definition = _parser.ParseFile(riesgoCliPath);
        var executionService = new LegacyImpresoExecutionService(RiesgoCliSampleDataProvider.Create(), 2);
        // DateTime.Today is read on every call, so the rendered date changes from one day to the
        // next.
        var page = executionService.ExecuteFirstPage(definition, new Dictionary<string, object?>
        {
            ["CodClienteI"] = "4300000008",
            ["FechaI"] = DateTime.Today
        });

        return _renderer.Render(page);
    }

    public void GenerateSampleSvgFile(string riesgoCliPath, string outputSvgPath)
    {
        var svg = GenerateSampleSvg(riesgoCliPath);
        File.WriteAllText(outputSvgPath, svg, Encoding.UTF8);
    }
}
