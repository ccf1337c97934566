/*
 * Tests over the report files shipped in Listados/ next to the test binaries: the listing menu
 * tree and its selector, parsing and running report definitions, SVG rendering, the designer's
 * save check, the VERI*FACTU check on invoice layouts, negating rectifying-invoice quantities, and
 * the paper layout of wide reports. No test here touches the database. Rows come from
 * InMemoryImpresoDataProvider, and the group name given to AddGroup must match a group of the
 * definition for its fields to be filled.
 */
using Avalonia.Headless.XUnit;
using SolvaDor.Modules.Impresos.Data;
using SolvaDor.Modules.Impresos.Engine;
using SolvaDor.Modules.Impresos.Models;
using SolvaDor.Modules.Impresos.Parser;
using SolvaDor.Modules.Impresos.Renderers;
using SolvaDor.Modules.Impresos.Services;
using SolvaDor.Modules.Impresos.Views;
using Xunit;

namespace SolvaDor.Tests.Impresos;

/// <summary>IMP-01 y IMP-06: el árbol de listados, el motor de impresos y el diseñador, con la carpeta Listados/ que se entrega.</summary>
public class ListadosPruebas
{
    /// <summary>
    /// The shipped report files are expected to be copied to the test output directory.
    /// </summary>
    private static string Listados => Path.Combine(AppContext.BaseDirectory, "Listados");

    /// <summary>
    /// Keys compare without case, so a definition asking for "NIF" still finds "Nif"; a repeated
    /// field name makes ToDictionary throw.
    /// </summary>
    private static Dictionary<string, object?> Fila(params (string Campo, object? Valor)[] valores)
        => valores.ToDictionary(v => v.Campo, v => v.Valor, StringComparer.OrdinalIgnoreCase);

    [AvaloniaFact]
    public void Listado_de_clientes_desde_el_arbol_sale_con_sus_filas()
    {
        ListadoTreeNode raiz = new ZNodeListParser().ParseFile(Path.Combine(Listados, "Znodelistmn.txt"));
        // Top-level nodes are folders; the first whose title contains "Clientes" is taken.
        ListadoTreeNode clientes = raiz.Children.First(n => n.Title.Contains("Clientes"));
        var selector = new ListadoSelectorWindow(clientes);

        Assert.False(selector.Elegir(clientes));               // una carpeta no es un listado
        // Its first child is a listing and not a folder, so it can be chosen, and the choice sets
        // SelectedFileName.
        Assert.True(selector.Elegir(clientes.Children[0]));
        Assert.Equal("ListadoClientes.txt", selector.SelectedFileName);

        LegacyImpresoDefinition definicion = new LegacyImpresoParser().ParseFile(Path.Combine(Listados, selector.SelectedFileName));
        var filas = new InMemoryImpresoDataProvider().AddGroup("CLIENTES", new[]
        {
            Fila(("CodCliente", "4300000001"), ("NombreFiscal", "Ferretería Ruiz"), ("Nif", "B12345678")),
            Fila(("CodCliente", "4300000002"), ("NombreFiscal", "Panadería Sol"), ("Nif", "B87654321")),
        });
        IReadOnlyList<LegacyRenderPage> paginas = new LegacyImpresoExecutionService(filas).ExecutePages(definicion);

        // Only text commands are kept, since other command types do not carry the printed values.
        var textos = paginas.SelectMany(p => p.Commands).Where(c => c.Type == LegacyRenderCommandType.Text).Select(c => c.Text).ToList();
        Assert.Contains("Listado de clientes", textos);
        Assert.Contains("Ferretería Ruiz", textos);
        Assert.Contains("B87654321", textos);
        // The SVG can escape characters such as the accented "í", so it is decoded before
        // searching for the name.
        Assert.Contains("Panadería Sol", System.Net.WebUtility.HtmlDecode(new SvgLegacyImpresoRenderer().Render(paginas[0])));
    }

    [AvaloniaFact]
    public void El_disenador_no_guarda_un_impreso_que_no_se_puede_leer()
    {
        // The designer writes to a temporary copy so the shipped ListadoProveedores.txt is never
        // changed.
        string copia = Path.Combine(Path.GetTempPath(), "impresos_" + Guid.NewGuid().ToString("N") + ".txt");
        File.Copy(Path.Combine(Listados, "ListadoProveedores.txt"), copia);
        try
        {
            var diseno = new LegacyImpresoDesignerWindow(new LegacyImpresoParser().ParseFile(copia), copia);
            string original = diseno.Texto;

            // Renaming the [DOCUM] section makes the text unreadable for the parser, so Guardar
            // returns false and sets the status message.
            diseno.Texto = original.Replace("[DOCUM]", "[DOCUMENTO]");
            Assert.False(diseno.Guardar());
            Assert.StartsWith("El impreso no se puede leer", diseno.Estado);

            diseno.Texto = original.Replace("Listado de proveedores", "Proveedores activos");
            Assert.True(diseno.Guardar());
            // Parsing the copy again from disk shows the valid edit was written.
            Assert.Equal("Proveedores activos", new LegacyImpresoParser().ParseFile(copia).Descripcion);
        }
        finally
        {
            File.Delete(copia);
        }
    }
}

/// <summary>IMP-02: los impresos de documento que se entregan; las facturas pasan la comprobación de VERI*FACTU y un impreso sin QR no.</summary>
public class ImpresoDocumentoPruebas
{
    private static string Listados => Path.Combine(AppContext.BaseDirectory, "Listados");

    [Fact]
    public void El_albaran_sale_con_su_cabecera_y_sus_lineas()
    {
        var definicion = new LegacyImpresoParser().ParseFile(Path.Combine(Listados, "AlbCliModerno.txt"));
        var filas = new InMemoryImpresoDataProvider()
            .AddGroup("DOC", new[] { (IReadOnlyDictionary<string, object?>)new Dictionary<string, object?> { ["NumAlbaran"] = "A-17", ["NombreFiscal"] = "Ferretería Ruiz", ["Total"] = 121m } })
            .AddGroup("LINEAS", new[] { (IReadOnlyDictionary<string, object?>)new Dictionary<string, object?> { ["CodArticulo"] = "TORN", ["Descripcion"] = "Tornillo", ["Cantidad"] = 100m, ["Precio"] = 1m, ["Total"] = 100m } });

        var textos = new LegacyImpresoExecutionService(filas).ExecutePages(definicion)
            .SelectMany(p => p.Commands).Where(c => c.Type == LegacyRenderCommandType.Text).Select(c => c.Text).ToList();

        Assert.Contains("A-17", textos);
        Assert.Contains("Tornillo", textos);
        // The total is formatted like the report does, with two decimals in the current culture:
        // "121,00" under es-ES and "121.00" under en-US.
        Assert.Contains(121m.ToString("N2", System.Globalization.CultureInfo.CurrentCulture), textos);
    }

    [Theory]
    [InlineData("FacCliModernoQRCen.txt")]
    [InlineData("ticket.txt")]
    public void La_factura_lleva_QR_rotulo_frase_y_numero_oficial(string impreso)
    {
        var factura = new LegacyImpresoParser().ParseFile(Path.Combine(Listados, impreso));
        // Problema returns null when the layout passes; both shipped invoice layouts are checked
        // in official mode as issued invoices.
        Assert.Null(ComprobadorImpresoFactura.Problema(impreso, factura, modoOficial: true, documentoEsFacturaEmitida: true));
    }

    [Fact]
    public void La_rectificativa_niega_uno_y_medio_escrito_con_punto()
    {
        var antes = System.Globalization.CultureInfo.CurrentCulture;
        // The culture is forced to es-ES and restored in finally, so the expected decimal comma
        // does not depend on the machine running the test.
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("es-ES");
        try
        {
            // Input written with a point, 1.5, comes back negated with the culture's comma:
            // "-1,5".
            Assert.Equal("-1,5", LineasDeLaRectificativa.Negar("1.5"));
        }
        finally { System.Globalization.CultureInfo.CurrentCulture = antes; }
    }

    [Fact]
    public void Un_impreso_sin_QR_no_vale_para_factura()
    {
        var listado = new LegacyImpresoParser().ParseFile(Path.Combine(Listados, "ListadoClientes.txt"));
        // The customer listing has no QR, so checking it under an invoice file name must report
        // the missing VERI*FACTU code.
        Assert.Contains("El código QR de VERI*FACTU", ComprobadorImpresoFactura.Problema("FacCliListado.txt", listado, modoOficial: true));
    }
}

/// <summary>Los impresos que se entregan en Listados/ se leen todos, y el del CRM sale con las filas que le da su ventana.</summary>
public class ImpresosEntregadosPruebas
{
    private static string Listados => Path.Combine(AppContext.BaseDirectory, "Listados");

    [Fact]
    public void Todos_los_impresos_se_leen_y_el_menu_los_nombra_bien()
    {
        // Znodelistmn.txt is the menu tree and not a report, so it is left out of the parse loop.
        foreach (string fichero in Directory.EnumerateFiles(Listados, "*.txt").Where(f => !f.EndsWith("Znodelistmn.txt")))
        {
            var impreso = new LegacyImpresoParser().ParseFile(fichero);
            Assert.NotEmpty(impreso.Groups);
            // Nada se sale del papel: la caja de cada campo (X cuenta desde el margen) acaba antes del margen derecho.
            foreach (var campo in impreso.Groups.SelectMany(g => g.Header.Elements.Concat(g.Footer.Elements)).OfType<LegacyTextField>())
                Assert.True(impreso.MarginXMm + campo.Xmm + campo.WidthMm <= impreso.PageWidthMm - impreso.MarginXMm, $"{Path.GetFileName(fichero)}: {campo.FieldOrText}");
        }

        ListadoTreeNode menu = new ZNodeListParser().ParseFile(Path.Combine(Listados, "Znodelistmn.txt"));
        // Listings are the second level of the tree, the children of each folder.
        var hojas = menu.Children.SelectMany(n => n.Children).ToList();
        Assert.Equal(new[] { "Clientes", "Proveedores", "Artículos", "Contabilidad" }, menu.Children.Select(n => n.Title));
        // Every leaf of the menu must name a file that exists in Listados/.
        Assert.All(hojas, h => Assert.True(File.Exists(Path.Combine(Listados, h.FileName)), h.FileName));
    }

    [Fact]
    public void Informe_del_CRM_con_sus_grupos()
    {
        var definicion = new LegacyImpresoParser().ParseFile(Path.Combine(Listados, "CrmInformeComercial.txt"));
        // Unlike the Fila of ListadosPruebas, this dictionary uses the default comparer, so keys
        // must match the definition's field names exactly.
        IReadOnlyDictionary<string, object?> Fila(params (string, object?)[] v) => v.ToDictionary(x => x.Item1, x => x.Item2);
        var filas = new InMemoryImpresoDataProvider()
            .AddGroup("CABECERA", new[] { Fila(("NombreFiscal", "Empresa de prueba")) })
            .AddGroup("CAB 1", new[] { Fila(("Titulo", "Por comercial"), ("TotalNombre", "TOTAL"), ("TotalCuantas", "7")) })
            .AddGroup("COS", new[] { Fila(("Nombre", "Marta"), ("Cuantas", "4")), Fila(("Nombre", "Luis"), ("Cuantas", "3")) });

        // All command texts are taken here, without filtering by type.
        var textos = new LegacyImpresoExecutionService(filas).ExecutePages(definicion)
            .SelectMany(p => p.Commands).Select(c => c.Text).ToList();

        Assert.Contains("Por comercial", textos);
        Assert.Contains("Luis", textos);
        Assert.Contains("TOTAL", textos);
    }
}

/// <summary>La maqueta de los informes que se llevan a PDF (la usan los informes de analítica): hojas, tramos de columnas y números de hoja.</summary>
public class MaquetaDeInformePruebas
{
    [Fact]
    public void Un_informe_ancho_y_largo_se_reparte_en_tramos_y_hojas()
    {
        // Sixteen long column titles and sixty rows, every tenth highlighted, are more than one
        // sheet can hold in either direction.
        var informe = new SolvaDor.Shared.Informes.InformeParaPapel
        {
            Empresa = "Empresa de prueba",
            Titulo = "Analítica por centro",
            Titulos = Enumerable.Range(1, 16).Select(c => "Centro de coste número " + c).ToList(),
            Filas = Enumerable.Range(1, 60).Select(f => new SolvaDor.Shared.Informes.FilaDePapel(
                Enumerable.Range(1, 16).Select(c => (f * c).ToString("N2")).ToList(), Resaltada: f % 10 == 0)).ToList(),
            Pie = "Fin del informe"
        };

        var hojas = SolvaDor.Shared.Informes.MaquetaDeInforme.Maquetar(informe);

        Assert.True(hojas.Count >= 4, "16 columnas anchas y 60 filas no caben en una hoja");
        // The first sheet carries its page number over the total, such as "1 / 5".
        Assert.Contains(hojas[0], d => d.Texto == $"1 / {hojas.Count}");
        // It also carries the label of the column range it shows, such as "1 - 6 / 16".
        Assert.Contains(hojas[0], d => d.Texto.StartsWith("1 - ") && d.Texto.EndsWith("/ 16"));
        // No drawn item may pass 297 by 210 mm, the size of an A4 sheet in landscape.
        Assert.All(hojas.SelectMany(h => h), d => Assert.True(d.X + d.W <= 297 && d.Y <= 210, d.Texto));
        // Each distinct column-range label is one range of columns, so the count tells how many
        // ranges the layout made.
        int tramos = hojas.SelectMany(h => h).Where(d => d.Texto.EndsWith("/ 16")).Select(d => d.Texto).Distinct().Count();
        Assert.True(tramos > 1);
        Assert.Equal(tramos, hojas.SelectMany(h => h).Count(d => d.Texto == "Fin del informe"));   // el pie, una vez por tramo
    }
}
