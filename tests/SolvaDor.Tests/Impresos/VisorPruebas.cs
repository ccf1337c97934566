// Entra cuando LegacyImpresoPreviewWindow esté en la compilación (espera a que exista SolvaDor.Modules.Proveedores.Views, de ProveedoresWindow): quitar el #if.
using System.Text;
using Avalonia.Headless.XUnit;
using SolvaDor.Modules.Impresos.Data;
using SolvaDor.Modules.Impresos.Parser;
using SolvaDor.Modules.Impresos.Views;
using Xunit;

namespace SolvaDor.Tests.Impresos;

/// <summary>
/// IMP-03: el visor pinta las páginas del listado y la impresión directa manda el PDF que escribe el
/// programa a la impresora con lp (cola PDF de cups-pdf, tests/SolvaDor.Tests/Impresos/impresora.sh).
/// </summary>
public class VisorPruebas
{
    [AvaloniaFact]
    public void Impresion_directa_manda_el_PDF_del_listado_a_la_impresora()
    {
        string ruta = Path.Combine(AppContext.BaseDirectory, "Listados", "ListadoClientes.txt");
        var filas = new InMemoryImpresoDataProvider().AddGroup("CLIENTES", Enumerable.Range(1, 80).Select(i =>
            (IReadOnlyDictionary<string, object?>)new Dictionary<string, object?>
            {
                ["CodCliente"] = "43000000" + i.ToString("00"), ["NombreFiscal"] = "Cliente " + i, ["Nif"] = "B000000" + i.ToString("00")
            }));
        var visor = new LegacyImpresoPreviewWindow(new LegacyImpresoParser().ParseFile(ruta), ruta, "", "", "",
            new Dictionary<string, object> { ["__ListadoImpresora"] = "PDF" }, filas);
        string salida = Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? "/root", "PDF");
        var antes = Directory.Exists(salida) ? Directory.GetFiles(salida).ToHashSet() : new HashSet<string>();

        var resultado = visor.ImprimirDirecta();

        Assert.True(resultado.Enviado, resultado.Texto);
        Assert.Equal("PDF", resultado.Impresora);
        string? impreso = null;
        for (int i = 0; i < 100 && impreso is null; i++)
        {
            impreso = Directory.Exists(salida) ? Directory.GetFiles(salida).FirstOrDefault(f => !antes.Contains(f)) : null;
            if (impreso is null) Thread.Sleep(100);
        }
        Assert.NotNull(impreso);
        // cups-pdf lo va escribiendo: se lee cuando deja de crecer.
        for (long tam = -1; tam != new FileInfo(impreso!).Length; Thread.Sleep(300)) tam = new FileInfo(impreso!).Length;
        string pdf = Encoding.Latin1.GetString(File.ReadAllBytes(impreso!));
        Assert.StartsWith("%PDF", pdf);
        Assert.True(System.Text.RegularExpressions.Regex.Matches(pdf, @"/Type\s*/Page\b").Count >= 2, "80 clientes no caben en una página");
    }

    /// <summary>IMP-03: un impreso con el papel en mm en su [DOCUM] (el ticket, "80,297,0") sale en un PDF de ese ancho, no en A4.</summary>
    [AvaloniaFact]
    public void El_ticket_sale_en_papel_de_80_mm()
    {
        string ruta = Path.Combine(AppContext.BaseDirectory, "Listados", "ticket.txt");
        var filas = new InMemoryImpresoDataProvider().AddGroup("DOC", new[]
        {
            (IReadOnlyDictionary<string, object?>)new Dictionary<string, object?> { ["NumFactura"] = "17", ["NombreFiscal"] = "Ferretería Ruiz", ["Total"] = 121m }
        });
        var visor = new LegacyImpresoPreviewWindow(new LegacyImpresoParser().ParseFile(ruta), ruta, "", "", "", new Dictionary<string, object>(), filas);
        string pdf = "";

        visor.ImprimirDirecta((temporal, impresora) => { pdf = Encoding.Latin1.GetString(File.ReadAllBytes(temporal)); return new(true, impresora, ""); });

        Assert.Contains("/MediaBox [0 0 226.772 841.89]", pdf);   // 80 x 297 mm en puntos
        Assert.Contains("(Ferretería Ruiz) Tj", pdf);
    }

    /// <summary>IMP-03: el CSV del visor de un listado lleva sus filas (un listado no trae __Lineas: salen de su grupo de líneas).</summary>
    [AvaloniaFact]
    public async Task El_CSV_del_listado_lleva_sus_filas()
    {
        string ruta = Path.Combine(AppContext.BaseDirectory, "Listados", "ListadoClientes.txt");
        var definicion = new LegacyImpresoParser().ParseFile(ruta);
        var filas = new InMemoryImpresoDataProvider().AddGroup("CLIENTES", new[]
        {
            (IReadOnlyDictionary<string, object?>)new Dictionary<string, object?> { ["CodCliente"] = "4300000001", ["NombreFiscal"] = "Ferretería Ruiz", ["Nif"] = "B12345678" },
            new Dictionary<string, object?> { ["CodCliente"] = "4300000002", ["NombreFiscal"] = "Panadería Sol", ["Nif"] = "B87654321" },
        });
        var visor = new LegacyImpresoPreviewWindow(definicion, ruta, "", "", "", new ConfiguracionListadoWindow(definicion, ruta).BuildParameters(), filas);
        var csv = new MemoryStream();

        await visor.EscribirCsvAsync(csv);

        Assert.Equal(new[] { "CodCliente;NombreFiscal;Nif", "4300000001;Ferretería Ruiz;B12345678", "4300000002;Panadería Sol;B87654321" },
            Encoding.UTF8.GetString(csv.ToArray()).TrimStart('\uFEFF').Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
    }
}
