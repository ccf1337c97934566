/*
 * Turns a sales or purchase document, or a listing, into a preview window, a direct print or a
 * PDF, using legacy text print layouts read by LegacyImpresoParser. For a document, the type name
 * becomes a numeric legacy type. The layout row is then picked from the Documentos table (client
 * override, then section, then section 0) and the layout file is found through an ordered list of
 * folders. Values are gathered by reflection from the owner window's DataContext, and totals,
 * number aliases and fiscal mentions are added. Invoices and tickets also get the VERI*FACTU
 * official number, QR address and watermark, and a layout or invoice that fails those checks is
 * refused. Each problem goes to an avisar callback, which is a modal message box or, on the
 * windowless PDF path, a captured string.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.OleDb;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using SolvaDor.Modules.Impresos.Data;
using SolvaDor.Modules.Impresos.Engine;
using SolvaDor.Modules.Impresos.Models;
using SolvaDor.Modules.Impresos.Parser;
using SolvaDor.Modules.Impresos.Services;
using SolvaDor.Modules.Impresos.Views;
using SolvaDor.Modules.Dashboard.Models;
using SolvaDor.Modules.Dashboard.Views;
using SolvaDor.Modules.Documentos.Repositories;
using SolvaDor.Modules.Tablas.Configuracion.Repositories;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Services;
using SolvaDor.Shared.I18n;
using SolvaDor.Shared.Fiscal.Oficial;
using SolvaDor.Shared.Fiscal.Oficial.Espana;
using SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu;

namespace SolvaDor.Modules.Documentos.Services;

/// <summary>
/// Holds no mutable state: each call opens its own database connections and creates new parsers,
/// repositories and windows, so nothing carries over from one print to the next.
/// </summary>
public static class DocumentoImpresionLegacyService
{
    // Nombre de fichero que el selector de listados usa para el nodo de Dashboard en lugar de un
    // fichero .txt de impresion legacy. Puede llevar detras ":" + departamento
    // (por ejemplo "__DASHBOARD__:Ventas"); sin departamento se abre el Dashboard general.
    private const string DashboardSentinel = "__DASHBOARD__";
    /// <summary>
    /// The prefix has no trailing underscores, so the StartsWith test in
    /// MostrarSelectorListadosAsync matches both the bare sentinel and the form with a departamento
    /// after the colon.
    /// </summary>
    private const string DashboardSentinelPrefijo = "__DASHBOARD";
    private const string AlbCliDivFileName = "AlbCliDiv.txt";
    /// <summary>
    /// The not-found message in MostrarSelectorListadosAsync names only the first entry, and
    /// DiagnosticarMenuDeListados builds its candidate list only for that first entry.
    /// </summary>
    private static readonly string[] NombresDelMenuDeListados =
    {
        "Znodelistmn.txt",
        "Zondelist.txt",
        "Zondelistmn.txt"
    };

    /// <summary>
    /// Quotes a table or column name through DbEngineHelper before it is spliced into SQL text; the
    /// names passed here come from the schema or from fixed constants, while looked-up values
    /// always go in as parameters.
    /// </summary>
    private static string C(string identificador)
    {
        return DbEngineHelper.Comillas(identificador);
    }

    // Imprime un albaran de cliente con el impreso configurado para su seccion y su cliente.
    public static async Task ImprimirAlbCliDivAsync(Window owner, string numero, string seccion, string codCliente)
    {
        // Fixed text that ResolverTipoDocLegacy maps to type 3, the client delivery note.
        await ImprimirDocumentoAsync(owner, "Albaran Cliente", numero, seccion, codCliente);
    }

    /// <summary>
    /// Accepts free text such as "Factura Cliente"; whitespace-only text becomes empty, resolves to
    /// type 0 and shows the unrecognised-type message instead of printing.
    /// </summary>
    public static async Task ImprimirDocumentoAsync(Window owner, string tipoDocumentoTexto, string numero, string seccion, string codCliente)
    {
        string tipoDocumentoNombre = string.IsNullOrWhiteSpace(tipoDocumentoTexto) ? string.Empty : tipoDocumentoTexto.Trim();
        int tipoDocLegacy = ResolverTipoDocLegacy(tipoDocumentoNombre);
        if (tipoDocLegacy <= 0)
        {
            await MostrarMensajeAsync(owner, "Impresión", $"No se reconoce el tipo de documento para impresión: {tipoDocumentoNombre}");
            return;
        }

        await ImprimirDocumentoLegacyAsync(owner, tipoDocumentoNombre, tipoDocLegacy, numero, seccion, codCliente);
    }

    /// <summary>
    /// Classifies by the enum member name, so that name must contain one of the keywords
    /// ResolverTipoDocLegacy tests, in any case and with or without accents.
    /// </summary>
    public static async Task ImprimirDocumentoAsync(Window owner, SolvaDor.Modules.Documentos.Models.TipoDocumento tipoDocumento, string numero, string seccion, string codCliente)
    {
        string tipoDocumentoNombre = tipoDocumento.ToString();
        int tipoDocLegacy = ResolverTipoDocLegacy(tipoDocumentoNombre);
        if (tipoDocLegacy <= 0)
        {
            await MostrarMensajeAsync(owner, "Impresión", $"No se reconoce el tipo de documento para impresión: {tipoDocumentoNombre}");
            return;
        }

        await ImprimirDocumentoLegacyAsync(owner, tipoDocumentoNombre, tipoDocLegacy, numero, seccion, codCliente);
    }

    private static async Task ImprimirDocumentoLegacyAsync(Window owner, string tipoDocumentoNombre, int tipoDocLegacy, string numero, string seccion, string codCliente)
    {
        // A null window means the preparation has already told the user why, so nothing else is
        // shown.
        var previewWindow = await PrepararVisorLegacyAsync(owner, tipoDocumentoNombre, tipoDocLegacy, numero, seccion, codCliente);
        if (previewWindow is not null)
        {
            await previewWindow.ShowDialog(owner);
        }
    }

    /// <summary>
    /// Same preparation as printing, but the window is returned unopened so the caller decides when
    /// to show it; null means a message has already been shown.
    /// </summary>
    public static async Task<LegacyImpresoPreviewWindow?> PrepararVisorAsync(Window owner, string tipoDocumentoTexto, string numero, string seccion, string codCliente)
    {
        string tipoDocumentoNombre = string.IsNullOrWhiteSpace(tipoDocumentoTexto) ? string.Empty : tipoDocumentoTexto.Trim();
        int tipoDocLegacy = ResolverTipoDocLegacy(tipoDocumentoNombre);
        if (tipoDocLegacy <= 0)
        {
            await MostrarMensajeAsync(owner, "Impresión", $"No se reconoce el tipo de documento para impresión: {tipoDocumentoNombre}");
            return null;
        }

        return await PrepararVisorLegacyAsync(owner, tipoDocumentoNombre, tipoDocLegacy, numero, seccion, codCliente);
    }

    private static Task<LegacyImpresoPreviewWindow?> PrepararVisorLegacyAsync(Window owner, string tipoDocumentoNombre, int tipoDocLegacy, string numero, string seccion, string codCliente)
    {
        // Adapts to the callback form: each problem becomes a modal message box owned by this
        // window.
        return PrepararVisorLegacyAsync(owner, (titulo, mensaje) => MostrarMensajeAsync(owner, titulo, mensaje), tipoDocumentoNombre, tipoDocLegacy, numero, seccion, codCliente);
    }

    // Prepara el visor SIN abrir su ventana y devuelve el PDF del documento junto con el asunto
    // para su correo. Si no se puede preparar, devuelve la razon en lugar del PDF.
    public static async Task<PdfDocumentoSinVentana> GenerarPdfSinVentanaAsync(string tipoDocumentoNombre, string numero, string seccion, string codCliente)
    {
        int tipoDocLegacy = ResolverTipoDocLegacy(tipoDocumentoNombre);
        if (tipoDocLegacy <= 0)
        {
            // The PDF slot is left null, so the caller should read only the reason text.
            return new PdfDocumentoSinVentana(null!, string.Empty, $"No se reconoce el tipo de documento: {tipoDocumentoNombre}");
        }

        // Los avisos del visor (no hay impreso definido, no se encuentra el fichero, la factura no se
        // puede imprimir...) se recogen aqui en vez de mostrarse en una ventana.
        string? problema = null;
        // A null owner means no DataContext is read, so the number and values come only from the
        // arguments. Each failure path in the preparation calls the callback once and then returns
        // null, so problema holds that single reason.
        LegacyImpresoPreviewWindow? preview = await PrepararVisorLegacyAsync(null, (_, mensaje) => { problema = mensaje; return Task.CompletedTask; }, tipoDocumentoNombre, tipoDocLegacy, numero, seccion, codCliente);
        return preview is null
            ? new PdfDocumentoSinVentana(null!, string.Empty, problema ?? "No se ha podido preparar el documento.")
            : new PdfDocumentoSinVentana(preview.GenerarPdfSinAbrir(), preview.AsuntoParaCorreo, null);
    }

    /// <summary>
    /// Builds the preview in a fixed order: real number, layout row, layout file, parse, values,
    /// fiscal data, layout check, QR check. Any exception on the way, including a missing required
    /// column in Documentos, is passed to avisar with its full text and yields null.
    /// </summary>
    private static async Task<LegacyImpresoPreviewWindow?> PrepararVisorLegacyAsync(Window? owner, Func<string, string, Task> avisar, string tipoDocumentoNombre, int tipoDocLegacy, string numero, string seccion, string codCliente)
    {

        try
        {
            // Resolved first because each later lookup (screen values, official invoice data,
            // mentions, copies) keys on this number rather than on the one passed in.
            string numeroDocumentoReal = ResolverNumeroDocumentoReal(owner, tipoDocLegacy, numero);
            ConfiguracionImpresoDocumento? config = ResolverConfiguracionImpreso(tipoDocumentoNombre, tipoDocLegacy, codCliente, seccion);

            // A row whose Documento column is blank counts the same as no row at all.
            if (config is null || string.IsNullOrWhiteSpace(config.Documento))
            {
                await avisar("Impresión", $"No hay impreso configurado para {TextoTipoDoc(tipoDocLegacy)}. Revise la tabla Documentos o la configuración del cliente.");
                return null;
            }

            string? rutaImpresoExistente = BuscarImpresoLegacy(config.Documento);
            if (rutaImpresoExistente is null)
            {
                await avisar("Impresión", $"No se ha encontrado el impreso {config.Documento} en la carpeta Listados.");
                return null;
            }

            // Written before parsing, so the diagnostic line exists even when the parse throws.
            EscribirLogImpresion(tipoDocumentoNombre, config.Documento, rutaImpresoExistente);
            var parser = new LegacyImpresoParser();
            var definition = parser.ParseFile(rutaImpresoExistente);
            // Values are gathered before the fixed keys below, so those keys replace anything of
            // the same name that came from the screen.
            var valores = ExtraerValoresDocumento(owner, numeroDocumentoReal, seccion, codCliente);
            AplicarAliasesNumeroDocumento(valores, tipoDocLegacy, numeroDocumentoReal);
            // Keys with the double underscore carry context for the preview; the rest are fields a
            // layout can print, such as the effective copy count or the device from the Documentos
            // row.
            valores["__TerceroDelDocumento"] = (codCliente ?? string.Empty).Trim();
            valores["__TipoDelDocumento"] = tipoDocLegacy;
            valores["TipoDoc"] = tipoDocLegacy;
            valores["TipoDocumento"] = TextoTipoDoc(tipoDocLegacy);
            valores["DocumentoImpresion"] = config.Documento;
            valores["SeccionImpresion"] = config.SeccionImpresion;
            valores["NumCopias"] = ResolverNumeroCopiasEfectivo(tipoDocLegacy, codCliente, config);
            valores["Dispositivo"] = config.Dispositivo;
            valores["ImpresionCabecera"] = config.Cabecera;
            valores["ImpresionDiseno"] = config.Diseno;
            valores["ImpresionAgujas"] = config.Agujas;

            // Numero oficial y direccion del QR de VERI*FACTU: para facturas y tickets se leen del
            // repositorio; para los demas documentos, de los valores extraidos de la pantalla.
            string numeroOficialDelDocumento = ValorTexto(valores, "NumSerieFactura");
            string urlQrDelDocumento = ValorTexto(valores, "UrlQrVerifactu");
            bool sabemosLaUrl = valores.Keys.Any(k => string.Equals(k, "UrlQrVerifactu", StringComparison.OrdinalIgnoreCase));
            // For types 5 and 7 (client invoice and ticket) the stored invoice data replaces all
            // three values; type 4 keeps what the screen provided.
            if (tipoDocLegacy is 5 or 7)
            {
                var datos = new AccessDocumentoRepository().LeerDatosOficialesFactura(codCliente, numeroDocumentoReal, seccion);
                numeroOficialDelDocumento = datos.Item1;
                urlQrDelDocumento = datos.Item2;
                sabemosLaUrl = datos.Item3;
            }
            // Si hay direccion del QR, de ella se deduce si la factura es de pruebas.
            bool? facturaDePruebas = urlQrDelDocumento.Length > 0
                ? MarcaDeAguaDocumento.EsUrlDePruebas(urlQrDelDocumento)
                : null;
            // With no QR address the test flag stays null, and ResolverMarcaDeAgua then falls back
            // to the configured AEAT environment, but only for type 5.
            valores["MarcaDeAgua"] = ResolverMarcaDeAgua(tipoDocLegacy, numeroDocumentoReal, seccion, codCliente, facturaDePruebas);
            // All four mention resolvers return empty text for any type other than 5 and on any
            // read error, so a failed lookup prints the invoice without the mention instead of
            // stopping it.
            valores["MencionRectificativa"] = ResolverMencionRectificativa(tipoDocLegacy, numeroDocumentoReal, seccion, codCliente);
            valores["MencionRectificada"] = ResolverMencionRectificada(tipoDocLegacy, numeroDocumentoReal, seccion, codCliente);
            valores["MencionRectificativaTitular"] = ResolverTitularRectificativa(tipoDocLegacy, numeroDocumentoReal, seccion, codCliente);
            valores["MencionRectificadaTitular"]
                = ResolverTitularRectificada(tipoDocLegacy, numeroDocumentoReal, seccion, codCliente);
            // Vertical position for the legal mentions, stored as invariant text with a dot
            // decimal, or empty when EncimaDelCuerpo returns null.
            double? yMenciones = PosicionMencionLegal.EncimaDelCuerpo(definition);
            valores["MencionYmm"]
                = yMenciones?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "";
            // Types 4, 5 and 7 are checked as issued invoices. The layout check runs before the QR
            // rule, so an unfit layout is reported first.
            if (!await ImpresoAptoParaFacturaAsync(avisar, rutaImpresoExistente, definition,
                    tipoDocLegacy is 4 or 5 or 7))
            {
                return null;
            }
            // Una factura con numero oficial pero sin direccion del QR guardada saldria sin el QR
            // obligatorio: no se imprime.
            if (tipoDocLegacy is 4 or 5 or 7
                && numeroOficialDelDocumento.Length > 0 && urlQrDelDocumento.Length == 0 && sabemosLaUrl)
            {
                // All three conditions are needed: an official number, an empty QR address and a
                // source that stores the address. A document with no official number still prints
                // normally.
                await avisar("Esta factura no se puede imprimir",
                    "La factura tiene número oficial de VERI*FACTU pero no tiene guardada la dirección de su código QR, así que saldría sin el QR obligatorio. No se imprime. Avisa a soporte con el número de la factura: la dirección se puede reconstruir a partir de su registro.");
                return null;
            }

            // The preview receives the parsed layout, its path and the full value dictionary;
            // nothing is printed until the caller shows or uses it.
            return new LegacyImpresoPreviewWindow(definition, rutaImpresoExistente, numeroDocumentoReal, seccion, codCliente, valores);
        }
        catch (Exception ex)
        {
            // ex.ToString includes the stack trace, so this text can be long; the message box
            // wraps it.
            await avisar("Error imprimiendo documento", ex.ToString());
            return null;
        }
    }

    // Valor de una clave como texto, sin distinguir mayusculas; "" si no existe o es nulo.
    private static string ValorTexto(IReadOnlyDictionary<string, object?> valores, string clave)
    {
        // Linear scan with a case-insensitive key match, so it works whatever comparer the
        // dictionary was built with. A DBNull from the database reads as empty.
        foreach (KeyValuePair<string, object?> par in valores)
        {
            if (string.Equals(par.Key, clave, StringComparison.OrdinalIgnoreCase))
            {
                return par.Value is null or DBNull ? "" : (Convert.ToString(par.Value, CultureInfo.InvariantCulture) ?? "").Trim();
            }
        }
        return "";
    }

    // La marca de agua de los documentos de pruebas y la de la situacion de la factura.
    // "" para los documentos que no son facturas ni tickets.
    // Si no se sabe por el QR si la factura es de pruebas, se mira el entorno del registro oficial.
    private static string ResolverMarcaDeAgua(int tipoDocLegacy, string numero, string seccion, string codCliente, bool? facturaDePruebas = null)
    {
        if (tipoDocLegacy is not (4 or 5 or 7))
        {
            return "";
        }
        // Here the test mark depends only on the QR flag; for types 4 and 7 that is the whole
        // answer, so with no QR address they get no mark.
        string marcaDePruebas = facturaDePruebas == true ? "DOCUMENTO DE PRUEBA - SIN VALIDEZ FISCAL" : "";
        if (tipoDocLegacy != 5)
        {
            return marcaDePruebas;
        }
        try
        {
            var registros = new AccessDocumentoRepository();
            string numeroOficial = registros.LeerNumeroOficialFactura(codCliente, numero, seccion);
            // Without an official number there is no registered situation to read, so only the
            // test mark can apply.
            if (string.IsNullOrWhiteSpace(numeroOficial))
            {
                return marcaDePruebas;
            }
            // The registered situation and whether the ticket-substitution table holds a
            // substitute for this official number are both passed to TextoDeLaMarca, with the test
            // flag.
            var situacion = new RegistrosOficialesRepository().SituacionDeLaFactura(numeroOficial);
            bool sustituida = new AccessSustitucionesRepository().SustitutaDeTicket(numeroOficial).Length > 0;
            // The flag taken from the QR address takes precedence over the company's configured
            // environment.
            bool esDePruebas = facturaDePruebas
                               ?? new RegistroOficialRepository().Leer().Entorno == EntornoAeat.Pruebas;
            string marca = MarcaDeAguaDocumento.TextoDeLaMarca(situacion, sustituida, esDePruebas);
            if (marca.Length > 0)
            {
                TrazaTiempos.Nota("impresion", $"marca de agua \"{marca}\" en la factura {numero} ({numeroOficial})");
            }
            return marca;
        }
        catch (Exception)
        {
            // Any read failure drops the mark entirely, the test mark included, and printing
            // continues.
            return "";
        }
    }

    // Mencion que lleva una factura rectificativa sobre la factura que rectifica.
    private static string ResolverMencionRectificativa(int tipoDocLegacy, string numero, string seccion, string codCliente)
    {
        if (tipoDocLegacy != 5)
        {
            return "";
        }
        try
        {
            // Null means no rectification data is stored for this invoice, so no mention is
            // printed.
            var datos = new AccessDocumentoRepository().LeerDatosDeLaRectificativa(codCliente, numero, seccion);
            if (datos is null)
            {
                return "";
            }
            string mencion = MencionRectificativa.TextoEnLaRectificativa(
                datos.Value.Item1, datos.Value.Item2, datos.Value.Item3,
                datos.Value.Item4, datos.Value.Item5);
            if (mencion.Length > 0)
            {
                // Only non-empty mentions are traced, so the trace lists just the invoices that
                // carry one.
                TrazaTiempos.Nota("impresion", $"mención de rectificativa en la factura {numero}: {mencion}");
            }
            return mencion;
        }
        catch (Exception)
        {
            return "";
        }
    }

    // Mencion que lleva una factura que ha sido rectificada. Se calcula al imprimir; si no consta
    // ninguna rectificativa, no hay mencion.
    private static string ResolverMencionRectificada(int tipoDocLegacy, string numero, string seccion, string codCliente)
    {
        if (tipoDocLegacy != 5)
        {
            return "";
        }
        try
        {
            // Looks the other way: rectifying invoices recorded against this one. Null means none
            // are recorded, so there is no note.
            var datos = new AccessDocumentoRepository().LeerRectificativasDeEstaFactura(codCliente, numero, seccion);
            if (datos is null)
            {
                return "";
            }
            // The tuple order is reversed when passed on: Item2 first, then Item1.
            string mencion = MencionRectificativa.TextoEnLaRectificada(datos.Value.Item2, datos.Value.Item1);
            if (mencion.Length > 0)
            {
                TrazaTiempos.Nota("impresion", $"nota de factura rectificada en la {numero}: {mencion}");
            }
            return mencion;
        }
        catch (Exception)
        {
            return "";
        }
    }

    // Titular que figura en las menciones de rectificativa y rectificada.
    private static string ResolverTitularRectificativa(int tipoDocLegacy, string numero, string seccion, string codCliente)
    {
        if (tipoDocLegacy != 5)
        {
            return "";
        }
        try
        {
            // Reads the same data as ResolverMencionRectificativa again, on its own repository
            // call; only Item2 and Item3 feed the holder text.
            var datos = new AccessDocumentoRepository().LeerDatosDeLaRectificativa(codCliente, numero, seccion);
            if (datos is null)
            {
                return "";
            }
            return MencionRectificativa.TitularDeLaRectificativa(datos.Value.Item2, datos.Value.Item3);
        }
        catch (Exception)
        {
            return "";
        }
    }

    private static string ResolverTitularRectificada(int tipoDocLegacy, string numero, string seccion, string codCliente)
    {
        if (tipoDocLegacy != 5)
        {
            return "";
        }
        try
        {
            // Same read as ResolverMencionRectificada; only Item2 is used for the holder text.
            var datos = new AccessDocumentoRepository().LeerRectificativasDeEstaFactura(codCliente, numero, seccion);
            if (datos is null)
            {
                return "";
            }
            return MencionRectificativa.TitularDeLaRectificada(datos.Value.Item2);
        }
        catch (Exception)
        {
            return "";
        }
    }

    /// <summary>
    /// A non-zero input number is returned trimmed. An empty or zero number is looked up on the
    /// owner's DataContext and then on its private _cabeceraActual field. When neither gives a
    /// non-zero value, the input comes back untrimmed, with null turned into empty.
    /// </summary>
    private static string ResolverNumeroDocumentoReal(Window? owner, int tipoDocLegacy, string numeroActual)
    {
        if (!EsCero(numeroActual))
        {
            return (numeroActual ?? string.Empty).Trim();
        }

        object? dataContext = owner?.DataContext;
        if (dataContext is null)
        {
            return numeroActual ?? string.Empty;
        }

        // Names are tried in order, type-specific ones first; types without their own list (4, 6,
        // 7 and every supplier type) scan all the number names.
        string[] propertyNames = tipoDocLegacy switch
        {
            1 => new[] { "NumPresupuesto", "Numero", "NumeroDocumento", "NumDoc" },
            2 => new[] { "NumPedido", "Numero", "NumeroDocumento", "NumPresupuesto", "NumDoc" },
            3 => new[] { "NumAlbaran", "Numero", "NumeroDocumento", "NumDoc" },
            5 => new[] { "NumFactura", "Numero", "NumeroDocumento", "NumDoc" },
            _ => new[] { "Numero", "NumeroDocumento", "NumDoc", "NumAlbaran", "NumPresupuesto", "NumPedido", "NumFactura" },
        };

        // FirstStringByReflection stops at the first non-blank value, even "0": if NumPresupuesto
        // holds "0", the later Numero is never read and the code moves on to the private header.
        string actual = FirstStringByReflection(dataContext, propertyNames);
        if (!EsCero(actual))
        {
            return actual.Trim();
        }

        // VentaViewModel usa _cabeceraActual para el número guardado, pero no siempre lo copia
        // inmediatamente a la propiedad de la cabecera visible.
        var privateHeader = dataContext.GetType()
            .GetField("_cabeceraActual", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
            ?.GetValue(dataContext);
        // Same name list is tried against the private header object; a zero there as well means
        // the input number is returned.
        if (privateHeader is not null)
        {
            string fromHeader = FirstStringByReflection(privateHeader, propertyNames);
            if (!EsCero(fromHeader))
            {
                return fromHeader.Trim();
            }
        }

        return numeroActual ?? string.Empty;
    }

    /// <summary>
    /// For each name in turn it tries a property and then a field, public or not. A getter that
    /// throws is skipped as if the member were absent, and a null or blank ToString result moves on
    /// to the next name.
    /// </summary>
    private static string FirstStringByReflection(object? source, params string[] names)
    {
        if (source is null)
        {
            return string.Empty;
        }

        Type t = source.GetType();
        foreach (string name in names)
        {
            var property = t.GetProperty(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            if (property is not null && property.CanRead)
            {
                try
                {
                    object? value = property.GetValue(source);
                    if (value is not null && !string.IsNullOrWhiteSpace(value.ToString()))
                    {
                        return value.ToString() ?? string.Empty;
                    }
                }
                catch
                {
                }
            }

            var field = t.GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            if (field is not null)
            {
                try
                {
                    object? value = field.GetValue(source);
                    if (value is not null && !string.IsNullOrWhiteSpace(value.ToString()))
                    {
                        return value.ToString() ?? string.Empty;
                    }
                }
                catch
                {
                }
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Runs after the screen values are extracted, so the resolved number always replaces any
    /// Numero or NumeroDocumento taken from the DataContext. For types 4, 6 and the other supplier
    /// types only the generic keys are set, and NumAlbaran keeps the number seeded by
    /// ExtraerValoresDocumento for every type.
    /// </summary>
    private static void AplicarAliasesNumeroDocumento(Dictionary<string, object?> valores, int tipoDocLegacy, string numero)
    {
        string value = (numero ?? string.Empty).Trim();
        valores["Numero"] = value;
        valores["NumeroDocumento"] = value;

        if (tipoDocLegacy == 1)
        {
            valores["NumPresupuesto"] = value;
            valores["NumPedido"] = value;
        }
        else if (tipoDocLegacy == 2)
        {
            valores["NumPedido"] = value;
            valores["NumPresupuesto"] = value;
        }
        else if (tipoDocLegacy == 3)
        {
            valores["NumAlbaran"] = value;
        }
        else if (tipoDocLegacy == 5)
        {
            valores["NumFactura"] = value;
        }
        else if (tipoDocLegacy == 7)
        {
            valores["NumFactura"] = value;
        }
        else if (tipoDocLegacy == 15)
        {
            // Sin la pantalla del documento (facturación masiva), la factura de proveedor se busca por su número.
            AddAlias(valores, "NumFactura", "Numero");
        }
    }

    /// <summary>
    /// Three lookups in order: the client's own print code with the document's section, then the
    /// document type with that section, then the document type with section 0. Example: section
    /// "2", type 3 and a client NumDocAlbaran of 21 try (2, 21), then (2, 3), then (0, 3). The
    /// client code is not retried in section 0.
    /// </summary>
    private static ConfiguracionImpresoDocumento? ResolverConfiguracionImpreso(string tipoDocumentoNombre, int tipoDocLegacy, string codCliente, string? seccionDocumento)
    {
        // Blank or zero-valued sections all become the text "0", so they go straight to the
        // general rows and skip the last fallback.
        string seccionBase = string.IsNullOrWhiteSpace(seccionDocumento) || EsCero(seccionDocumento) ? "0" : seccionDocumento.Trim();
        string seccionClienteImpresion = ObtenerSeccionImpresionCliente(tipoDocumentoNombre, codCliente);

        // Non-numeric or non-positive client values are ignored and fall through to the lookup by
        // document type.
        if (!EsCero(seccionClienteImpresion) && int.TryParse(seccionClienteImpresion, NumberStyles.Integer, CultureInfo.InvariantCulture, out int seccionCliente) && seccionCliente > 0)
        {
            ConfiguracionImpresoDocumento? configCliente = BuscarConfiguracionDocumento(seccionBase, seccionCliente);
            if (configCliente is not null)
            {
                return configCliente;
            }
        }

        ConfiguracionImpresoDocumento? configSeccion = BuscarConfiguracionDocumento(seccionBase, tipoDocLegacy);
        if (configSeccion is null && seccionBase != "0")
        {
            configSeccion = BuscarConfiguracionDocumento("0", tipoDocLegacy);
        }

        return configSeccion;
    }

    /// <summary>
    /// Reads the client's or supplier's print code from a column named after the document kind,
    /// such as NumDocAlbaran. "0" means no override and is returned on every failure: unknown kind,
    /// no code, missing column, no row or any database error.
    /// </summary>
    private static string ObtenerSeccionImpresionCliente(string tipoDocumentoNombre, string codCliente)
    {
        string campoNumDoc = ResolverCampoNumDocCliente(tipoDocumentoNombre);
        if (string.IsNullOrWhiteSpace(campoNumDoc) || string.IsNullOrWhiteSpace(codCliente))
        {
            return "0";
        }

        bool esProveedor = NormalizarTexto(tipoDocumentoNombre).Contains("proveedor", StringComparison.OrdinalIgnoreCase);

        // Client invoices never use an override and their column is not read, while supplier
        // invoices still read NumDocFactura from Proveedores.
        if (!esProveedor && campoNumDoc == "NumDocFactura")
        {
            return "0";
        }

        try
        {
            using DbConnection cn = AppSession.CrearConexionEmpresa();
            cn.Open();
            string tabla = ResolverTabla(cn, esProveedor ? "Proveedores" : "Clientes");
            var campos = ObtenerCampos(cn, tabla);
            // The code column is the first of these names present in the table, compared without
            // case.
            string? campoCodigo = ResolverCampoOpcional(campos, esProveedor ? "CodProveedor" : "CodCliente", "CodigoCliente", "Cliente", "Proveedor");
            string? campoSeccion = ResolverCampoOpcional(campos, campoNumDoc);
            if (campoCodigo is null || campoSeccion is null)
            {
                return "0";
            }

            string sql = $"SELECT {C(campoSeccion)} FROM {C(tabla)} WHERE {C(campoCodigo)} = {DbEngineHelper.Placeholder(1)}";
            using DbCommand cmd = cn.CreateCommand();
            cmd.CommandText = sql;
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), !string.IsNullOrWhiteSpace(codCliente) ? codCliente.Trim() : DBNull.Value);
            string value = ToText(cmd.ExecuteScalar());
            return string.IsNullOrWhiteSpace(value) || EsCero(value) ? "0" : value.Trim();
        }
        catch
        {
            return "0";
        }
    }

    /// <summary>
    /// Opens its own connection on each call. Seccion, TipoDoc and Documento must exist or
    /// ResolverCampo throws; that is not caught here and reaches the caller's error message. The
    /// other columns are optional and default to false, empty or 0. Only the first matching row is
    /// used.
    /// </summary>
    private static ConfiguracionImpresoDocumento? BuscarConfiguracionDocumento(string seccionImpresion, int tipoDocLegacy)
    {
        using DbConnection cn = AppSession.CrearConexionEmpresa();
        cn.Open();

        string tableName = ResolverTabla(cn, "Documentos");
        var campos = ObtenerCampos(cn, tableName);
        string campoSeccion = ResolverCampo(campos, "Seccion", "Se");
        string campoTipoDoc = ResolverCampo(campos, "TipoDoc");
        string campoDocumento = ResolverCampo(campos, "Documento");
        string? campoCabecera = ResolverCampoOpcional(campos, "Cabecera");
        // The accented column name is tried before the plain one.
        string? campoDiseno = ResolverCampoOpcional(campos, "Diseño", "Diseno");
        string? campoDispositivo = ResolverCampoOpcional(campos, "Dispositivo");
        string? campoAgujas = ResolverCampoOpcional(campos, "Agujas");
        string? campoNumCopias = ResolverCampoOpcional(campos, "NumCopias");
        string? campoUsuario = ResolverCampoOpcional(campos, "Usuario");

        string sql = $"SELECT * FROM {C(tableName)} WHERE {C(campoSeccion)} = {DbEngineHelper.Placeholder(1)} AND {C(campoTipoDoc)} = {DbEngineHelper.Placeholder(2)}";
        using DbCommand cmd = cn.CreateCommand();
        cmd.CommandText = sql;
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), !string.IsNullOrWhiteSpace(seccionImpresion) ? seccionImpresion.Trim() : DBNull.Value);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), tipoDocLegacy);
        using DbDataReader reader = cmd.ExecuteReader();
        if (reader is null || !reader.Read())
        {
            return null;
        }

        // Flags go through ToBool, so values such as -1, 1, true or si all count as set.
        return new ConfiguracionImpresoDocumento(
            ToText(reader[campoSeccion]),
            tipoDocLegacy,
            ToText(reader[campoDocumento]),
            campoCabecera is not null && ToBool(ToText(reader[campoCabecera])),
            campoDiseno is not null && ToBool(ToText(reader[campoDiseno])),
            campoDispositivo is null ? string.Empty : ToText(reader[campoDispositivo]),
            campoAgujas is not null && ToBool(ToText(reader[campoAgujas])),
            campoNumCopias is null ? 0 : ToInt(ToText(reader[campoNumCopias])),
            campoUsuario is null ? string.Empty : ToText(reader[campoUsuario]));
    }

    /// <summary>
    /// Copies come from the client record when it has a positive value for this document kind,
    /// otherwise from the Documentos row, and zero or negative counts become 1. Example: a blank
    /// client NumCopiasFra and a row NumCopias of 0 give 1.
    /// </summary>
    private static int ResolverNumeroCopiasEfectivo(int tipoDocLegacy, string codCliente, ConfiguracionImpresoDocumento? config)
    {
        int? copiasCliente = ResolverNumeroCopiasCliente(tipoDocLegacy, codCliente, config?.Documento ?? string.Empty);
        if (copiasCliente is > 0)
        {
            return copiasCliente.Value;
        }

        return config is null || config.NumCopias <= 0 ? 1 : config.NumCopias;
    }

    private static int? ResolverNumeroCopiasCliente(int tipoDocLegacy, string codCliente, string documentoImpreso)
    {
        if (string.IsNullOrWhiteSpace(codCliente) || EsCero(codCliente))
        {
            return null;
        }

        // Only delivery notes (3) and client invoices (5) have per-client copy columns; a delivery
        // layout whose name contains SV, in any case, reads NumCopiasAlbSV instead.
        string campoCopias = tipoDocLegacy switch
        {
            3 => documentoImpreso.Contains("SV", StringComparison.OrdinalIgnoreCase) ? "NumCopiasAlbSV" : "NumCopiasAlb",
            5 => "NumCopiasFra",
            _ => string.Empty,
        };

        if (campoCopias.Length == 0)
        {
            return null;
        }

        try
        {
            using DbConnection cn = AppSession.CrearConexionEmpresa();
            cn.Open();
            string tabla = ResolverTabla(cn, "Clientes");
            var campos = ObtenerCampos(cn, tabla);
            string? campoCodigo = ResolverCampoOpcional(campos, "CodCliente");
            string? campoValor = ResolverCampoOpcional(campos, campoCopias);
            if (campoCodigo is null || campoValor is null)
            {
                return null;
            }

            string sql = $"SELECT {C(campoValor)} FROM {C(tabla)} WHERE {C(campoCodigo)} = {DbEngineHelper.Placeholder(1)}";
            using DbCommand cmd = cn.CreateCommand();
            cmd.CommandText = sql;
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), codCliente.Trim());
            string valor = ToText(cmd.ExecuteScalar());
            if (string.IsNullOrWhiteSpace(valor))
            {
                return null;
            }

            // ToInt cuts fractional text to an integer; a result of 0 or less means the client has
            // no preference.
            int copias = ToInt(valor);
            return copias > 0 ? copias : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Keywords are tested in a fixed order on the normalised text, and the first one present
    /// decides: "Factura de abono" gives 4 because abono is tested before factura, and "Albarán
    /// Proveedor" gives 13 once the accent is stripped. Any text containing proveedor adds ten.
    /// Tickets exist only for clients, so a supplier ticket gives 0, the unrecognised value.
    /// </summary>
    private static int ResolverTipoDocLegacy(string tipoDocumentoNombre)
    {
        string tipo = NormalizarTexto(tipoDocumentoNombre);
        bool esProveedor = tipo.Contains("proveedor", StringComparison.OrdinalIgnoreCase);
        bool esCliente = !esProveedor;
        if (tipo.Contains("presupuesto", StringComparison.OrdinalIgnoreCase))
        {
            return esCliente ? 1 : 11;
        }

        if (tipo.Contains("pedido", StringComparison.OrdinalIgnoreCase))
        {
            return esCliente ? 2 : 12;
        }

        if (tipo.Contains("albaran", StringComparison.OrdinalIgnoreCase))
        {
            return esCliente ? 3 : 13;
        }

        if (tipo.Contains("abono", StringComparison.OrdinalIgnoreCase))
        {
            return esCliente ? 4 : 14;
        }

        if (tipo.Contains("factura", StringComparison.OrdinalIgnoreCase))
        {
            return esCliente ? 5 : 15;
        }

        if (tipo.Contains("recibo", StringComparison.OrdinalIgnoreCase))
        {
            return esCliente ? 6 : 16;
        }

        if (esCliente && tipo.Contains("ticket", StringComparison.OrdinalIgnoreCase))
        {
            return 7;
        }

        return 0;
    }

    /// <summary>
    /// Same keyword order as ResolverTipoDocLegacy but without abono, recibo or ticket, which have
    /// no override column and yield empty; "Factura de abono" therefore maps to NumDocFactura here.
    /// </summary>
    private static string ResolverCampoNumDocCliente(string tipoDocumentoNombre)
    {
        string tipo = NormalizarTexto(tipoDocumentoNombre);
        if (tipo.Contains("presupuesto", StringComparison.OrdinalIgnoreCase))
        {
            return "NumDocPresupuesto";
        }

        if (tipo.Contains("pedido", StringComparison.OrdinalIgnoreCase))
        {
            return "NumDocPedido";
        }

        if (tipo.Contains("albaran", StringComparison.OrdinalIgnoreCase))
        {
            return "NumDocAlbaran";
        }

        if (tipo.Contains("factura", StringComparison.OrdinalIgnoreCase))
        {
            return "NumDocFactura";
        }

        return string.Empty;
    }

    /// <summary>
    /// Reverse of ResolverTipoDocLegacy, used in messages and for the TipoDocumento value; an
    /// unknown number shows as "Tipo" followed by the number.
    /// </summary>
    private static string TextoTipoDoc(int tipoDoc) => tipoDoc switch
    {
        1 => "Presupuesto Cliente",
        2 => "Pedido Cliente",
        3 => "Albaran Cliente",
        4 => "Abono Cliente",
        5 => "Factura Cliente",
        6 => "Recibo Cliente",
        7 => "Ticket Cliente",
        11 => "Presupuesto Proveedor",
        12 => "Pedido Proveedor",
        13 => "Albaran Proveedor",
        14 => "Abono Proveedor",
        15 => "Factura Proveedor",
        16 => "Recibo Proveedor",
        _ => "Tipo " + tipoDoc.ToString(CultureInfo.InvariantCulture)
    };

    /// <summary>
    /// Lower-cases the text and strips the listed acute, grave and diaeresis accents so keyword
    /// tests match both Albarán and Albaran; other characters, ñ included, are left as they are.
    /// </summary>
    private static string NormalizarTexto(string? value)
    {
        return (value ?? string.Empty)
            .Trim()
            .ToLowerInvariant()
            .Replace("á", "a")
            .Replace("é", "e")
            .Replace("í", "i")
            .Replace("ó", "o")
            .Replace("ú", "u")
            .Replace("à", "a")
            .Replace("è", "e")
            .Replace("ï", "i")
            .Replace("ò", "o")
            .Replace("ü", "u");
    }

    /// <summary>
    /// Blank counts as zero. Otherwise the text is compared with zero after trying an invariant
    /// integer, then a current-culture decimal, then an invariant decimal; text that parses as none
    /// of these, such as a code with letters, is not zero.
    /// </summary>
    private static bool EsCero(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return true;
        }

        if (int.TryParse(value.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out int invariantInt))
        {
            return invariantInt == 0;
        }

        if (decimal.TryParse(value.Trim(), NumberStyles.Any, CultureInfo.CurrentCulture, out decimal currentDecimal))
        {
            return currentDecimal == 0;
        }

        if (decimal.TryParse(value.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal invariantDecimal))
        {
            return invariantDecimal == 0;
        }

        return false;
    }

    /// <summary>
    /// Returns the table name with the casing the database reports, or the requested name unchanged
    /// when no table matches.
    /// </summary>
    private static string ResolverTabla(DbConnection cn, string tableName)
    {
        var tablas = DbEngineHelper.ObtenerNombresTablas(cn);
        return tablas.FirstOrDefault(n => n.Equals(tableName, StringComparison.OrdinalIgnoreCase)) ?? tableName;
    }

    /// <summary>
    /// Column names go into a case-insensitive set, so lookups ignore case while the stored
    /// spelling is the database's own.
    /// </summary>
    private static HashSet<string> ObtenerCampos(DbConnection cn, string tabla)
    {
        var campos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string col in DbEngineHelper.ObtenerColumnasTabla(cn, tabla).Keys)
        {
            campos.Add(col);
        }
        return campos;
    }

    /// <summary>
    /// Required form: throws InvalidOperationException naming every candidate when none of them
    /// exists.
    /// </summary>
    private static string ResolverCampo(HashSet<string> campos, params string[] names)
    {
        string? campo = ResolverCampoOpcional(campos, names);
        if (string.IsNullOrWhiteSpace(campo))
        {
            throw new InvalidOperationException("No se encontró el campo: " + string.Join(", ", names));
        }

        return campo;
    }

    /// <summary>
    /// Candidates are tried in the order given and the first present wins. The returned name has
    /// the database's own casing and is used both in the SQL text and to index the reader.
    /// </summary>
    private static string? ResolverCampoOpcional(HashSet<string> campos, params string[] names)
    {
        foreach (string name in names)
        {
            string? found = campos.FirstOrDefault(c => c.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(found))
            {
                return found;
            }
        }

        return null;
    }

    /// <summary>
    /// Null and DBNull both become empty; any other value is turned into text with ToString and
    /// trimmed.
    /// </summary>
    private static string ToText(object? value)
    {
        return value == null || value == DBNull.Value ? string.Empty : value.ToString()?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Tries an integer and then a decimal, each in the current culture before the invariant one.
    /// Decimals are cut toward zero, so 3.9 read as a decimal gives 3, and text that cannot be
    /// parsed gives 0.
    /// </summary>
    private static int ToInt(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return 0;
        }

        if (int.TryParse(value.Trim(), NumberStyles.Any, CultureInfo.CurrentCulture, out int currentInt))
        {
            return currentInt;
        }

        if (int.TryParse(value.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out int invariantInt))
        {
            return invariantInt;
        }

        if (decimal.TryParse(value.Trim(), NumberStyles.Any, CultureInfo.CurrentCulture, out decimal currentDecimal))
        {
            return (int)currentDecimal;
        }

        if (decimal.TryParse(value.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal invariantDecimal))
        {
            return (int)invariantDecimal;
        }

        return 0;
    }

    /// <summary>
    /// Accepts true, yes, sí or si in any case, and 1 or -1; everything else, including false, no
    /// and 0, is false.
    /// </summary>
    private static bool ToBool(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        string normalized = value.Trim();
        return normalized.Equals("true", StringComparison.OrdinalIgnoreCase)
               || normalized.Equals("sí", StringComparison.OrdinalIgnoreCase)
               || normalized.Equals("si", StringComparison.OrdinalIgnoreCase)
               || normalized.Equals("yes", StringComparison.OrdinalIgnoreCase)
               || normalized.Equals("1")
               || normalized.Equals("-1");
    }

    /// <summary>
    /// One Documentos row as used for printing. TipoDoc holds the value that was searched for,
    /// which is the client's override code when that lookup matched.
    /// </summary>
    private sealed record ConfiguracionImpresoDocumento(
        string SeccionImpresion,
        int TipoDoc,
        string Documento,
        bool Cabecera,
        bool Diseno,
        string Dispositivo,
        bool Agujas,
        int NumCopias,
        string Usuario);

    /// <summary>
    /// Opens a listing preview whose rows come from the given provider, with no document number,
    /// section or client attached. Unlike ImprimirLegacyAccessAsync, it opens the preview without
    /// the invoice-layout check.
    /// </summary>
    public static async Task ImprimirListadoConFilasPropiasAsync(
        Window owner,
        string nombreFichero,
        IImpresoDataProvider proveedorDeFilas,
        IReadOnlyDictionary<string, object?>? valores = null)
    {
        string? rutaListado = BuscarImpresoLegacy(nombreFichero);
        if (rutaListado is null)
        {
            await MostrarMensajeAsync(owner, "Imprimir listado", "No se ha encontrado el impreso \"" + nombreFichero + "\" en las carpetas de listados. Tiene que estar en WELBEVIO_Listados o en Listados, junto al programa.");
            return;
        }

        try
        {
            var definition = new LegacyImpresoParser().ParseFile(rutaListado);
            var preview = new LegacyImpresoPreviewWindow(definition, rutaListado, string.Empty, string.Empty, string.Empty,
                valores ?? new Dictionary<string, object?>(), proveedorDeFilas);
            await preview.ShowDialog(owner);
        }
        catch (Exception ex)
        {
            await MostrarMensajeAsync(owner, "Error imprimiendo el listado", ex.ToString());
        }
    }

    /// <summary>
    /// Takes a full path, and the file must exist. It parses the layout, runs the invoice-layout
    /// check as a listing rather than as an issued invoice, then opens a modal preview; parse or
    /// window errors are shown with their full text.
    /// </summary>
    public static async Task ImprimirLegacyAccessAsync(Window? owner, string legacyImpresoPath, IReadOnlyDictionary<string, object?>? parameters = null)
    {
        if (string.IsNullOrWhiteSpace(legacyImpresoPath) || !File.Exists(legacyImpresoPath))
        {
            await MostrarMensajeAsync(owner, "Impresión legacy", "No se ha encontrado el impreso: " + legacyImpresoPath);
            return;
        }

        try
        {
            var parser = new LegacyImpresoParser();
            var definition = parser.ParseFile(legacyImpresoPath);
            // Un impreso de factura que no lleve lo que exige VERI*FACTU no se usa.
            if (!await ImpresoAptoParaFacturaAsync(owner, legacyImpresoPath, definition))
            {
                return;
            }

            var preview = new LegacyImpresoPreviewWindow(definition, legacyImpresoPath, string.Empty, string.Empty, string.Empty,
                parameters ?? new Dictionary<string, object?>());
            await preview.ShowDialog(owner);
        }
        catch (Exception ex)
        {
            await MostrarMensajeAsync(owner, "Error ejecutando impreso legacy", ex.ToString());
        }
    }

    /// <summary>
    /// Resolves a bare file name through the same folder list used for documents, then delegates.
    /// </summary>
    public static async Task ImprimirLegacyAccessPorNombreAsync(Window owner, string fileName, IReadOnlyDictionary<string, object?>? parameters = null)
    {
        string? fullPath = BuscarImpresoLegacy(fileName);
        if (fullPath is null)
        {
            await MostrarMensajeAsync(owner, "Impresión legacy", "No se ha encontrado el impreso " + fileName + " en la carpeta Listados");
            return;
        }

        await ImprimirLegacyAccessAsync(owner, fullPath, parameters);
    }

    // Comprueba con ComprobadorImpresoFactura que el impreso lleva lo que exige VERI*FACTU; si no,
    // avisa y devuelve false.
    private static async Task<bool> ImpresoAptoParaFacturaAsync(Window? owner, string ruta, LegacyImpresoDefinition definicion,
        bool documentoEsFacturaEmitida = false)
    {
        // Window-based overload that wraps the owner in a message-box callback.
        return await ImpresoAptoParaFacturaAsync(
            (t, m) => MostrarMensajeAsync(owner, t, m), ruta, definicion, documentoEsFacturaEmitida);
    }

    /// <summary>
    /// A null result from ComprobadorImpresoFactura.Problema means the layout is fit, and any other
    /// text is the reason shown to the user. An exception during the check also becomes a reason,
    /// so a layout that cannot be checked is treated as unfit.
    /// </summary>
    private static async Task<bool> ImpresoAptoParaFacturaAsync(Func<string, string, Task> avisar, string ruta,
        LegacyImpresoDefinition definicion, bool documentoEsFacturaEmitida = false)
    {
        string? problema;
        try
        {
            problema = ComprobadorImpresoFactura.Problema(ruta, definicion, true, documentoEsFacturaEmitida);
        }
        catch (Exception ex)
        {
            // Si no se puede revisar el impreso, no se imprime con el.
            problema = "No se ha podido comprobar si el impreso \"" + Path.GetFileName(ruta) + "\" lleva lo que exige VERI*FACTU, así que no se imprime con él." + Environment.NewLine + Environment.NewLine + "Detalle: " + ex.Message;
        }

        if (problema is null)
        {
            return true;
        }

        await avisar("Este impreso no vale para una factura", problema);
        return false;
    }

    /// <summary>
    /// Finds the menu file, builds the tree, optionally narrows it to a category and puts a
    /// Dashboard entry first, then lets the user pick. The pick opens a dashboard, the layout
    /// designer in edit mode, or the listing configuration followed by a preview or a print.
    /// valoresConocidos is passed only to the configuration window.
    /// </summary>
    public static async Task MostrarSelectorListadosAsync(Window owner, string? categoria = null, IReadOnlyDictionary<string, string>? valoresConocidos = null)
    {
        string? nodeListPath = BuscarMenuDeListados();
        if (nodeListPath is null)
        {
            await MostrarMensajeAsync(owner, "Selección de listados", "No se ha encontrado Listados\\Znodelistmn.txt");
            return;
        }

        try
        {
            var parser = new ZNodeListParser();
            var root = parser.ParseFile(nodeListPath);
            // A category shows only the first top-level node whose title contains it; no match
            // keeps the whole menu. The Dashboard node goes first either way, with the category as
            // its departamento (a name that is not one opens the general Dashboard).
            if (!string.IsNullOrWhiteSpace(categoria))
            {
                var match = root.Children.FirstOrDefault(n => n.Title.Contains(categoria, StringComparison.OrdinalIgnoreCase));
                if (match is not null)
                {
                    root = match;
                }
            }
            {
                // Se añade el nodo de Dashboard al principio del menu.
                var dashboardNode = new ListadoTreeNode { Title = "Dashboard", FileName = string.IsNullOrWhiteSpace(categoria) ? DashboardSentinel : DashboardSentinel + ":" + categoria };
                // The wrapper is a new node with the same title, so the parsed tree is left as it
                // was: only the top-level children are copied in, and their subtrees are shared.
                var wrapped = new ListadoTreeNode { Title = root.Title };
                wrapped.Children.Add(dashboardNode);
                foreach (var child in root.Children)
                {
                    wrapped.Children.Add(child);
                }

                root = wrapped;
            }

            var selector = new ListadoSelectorWindow(root);
            // Cancel or an empty selection ends here without any message.
            if (!await selector.ShowDialog<bool>(owner) || string.IsNullOrWhiteSpace(selector.SelectedFileName))
            {
                return;
            }

            string selectedFile = selector.SelectedFileName.Trim();
            if (selectedFile.StartsWith(DashboardSentinelPrefijo, StringComparison.Ordinal))
            {
                // The dashboard window opens non-modal, and this method returns at once.
                new DashboardWindow(ResolverDepartamentoDesdeSentinel(selectedFile)).Show();
                return;
            }

            string baseDir = Path.GetDirectoryName(nodeListPath) ?? Directory.GetCurrentDirectory();
            // rutaCandidata is only the last fallback and the path quoted in the not-found
            // message; a menu file without a directory part falls back to the working directory as
            // its base.
            string rutaCandidata = Path.IsPathRooted(selectedFile)
                ? selectedFile
                : Path.Combine(baseDir, selectedFile);

            // Los nombres de fichero del menu (p. ej. Facturas.txt) se buscan, como en el resto del
            // visor legacy, por todas las carpetas posibles; la primera que exista manda. La ruta
            // relativa a la carpeta del menu queda como plan B.
            string? selectedPath = Path.IsPathRooted(selectedFile)
                ? (File.Exists(selectedFile)
                    ? selectedFile
                    : BuscarSinDistinguirMayusculas(selectedFile))
                : BuscarImpresoLegacy(selectedFile) ?? (File.Exists(rutaCandidata) ? rutaCandidata : BuscarSinDistinguirMayusculas(rutaCandidata));
            
            if (selectedPath is null)
            {
                await MostrarMensajeAsync(owner, "Selección de listados", "No se ha encontrado el fichero seleccionado:" + Environment.NewLine + rutaCandidata);
                return;
            }

            var parserImpreso = new LegacyImpresoParser();
            var definition = parserImpreso.ParseFile(selectedPath);
            // In edit mode the designer opens on the resolved file and nothing is printed.
            if (selector.EditMode)
            {
                var designer = new LegacyImpresoDesignerWindow(definition, selectedPath);
                await designer.ShowDialog(owner);
                return;
            }

            // The header and design ticks chosen in the selector seed the configuration window.
            var config = new ConfiguracionListadoWindow(definition, selectedPath, valoresConocidos)
            {
                ConCabecera = selector.Cabecera,
                ConDiseno = selector.Diseno
            };
            if (!await config.ShowDialog<bool>(owner))
            {
                return;
            }

            await VerOImprimirListadoAsync(owner, selectedPath, config);
        }
        catch (Exception ex)
        {
            await MostrarMensajeAsync(owner, "Error abriendo selector de listados", ex.ToString());
        }
    }

    /// <summary>
    /// Example: "__DASHBOARD__:ventas" drops the trailing underscores and parses "ventas" without
    /// regard to case, giving that departamento when the enum has it. No colon, or a name the enum
    /// lacks, gives null, which opens the general Dashboard.
    /// </summary>
    private static DashboardDepartamento? ResolverDepartamentoDesdeSentinel(string selectedFile)
    {
        int separador = selectedFile.IndexOf(':');
        if (separador < 0)
        {
            return null;
        }

        return Enum.TryParse(selectedFile[(separador + 1)..].TrimEnd('_'), true, out DashboardDepartamento departamento)
            ? departamento
            : null;
    }

    /// <summary>
    /// Skips both the selector and the configuration window. The known string values become the
    /// parameters directly, in a case-insensitive dictionary, and go through
    /// ImprimirLegacyAccessAsync, so the preview still opens and the invoice-layout check still
    /// runs.
    /// </summary>
    public static async Task ImprimirListadoSinPreguntarAsync(
        Window owner,
        string nombreFichero,
        IReadOnlyDictionary<string, string> valoresConocidos)
    {
        string? rutaListado = BuscarImpresoLegacy(nombreFichero);
        if (rutaListado is null)
        {
            await MostrarMensajeAsync(owner, "Imprimir listado",
                "No se ha encontrado el listado \"" + nombreFichero + "\".");
            return;
        }

        try
        {
            var parameters = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            foreach (var par in valoresConocidos)
            {
                parameters[par.Key] = par.Value;
            }
            await ImprimirLegacyAccessAsync(owner, rutaListado, parameters);
        }
        catch (Exception ex)
        {
            await MostrarMensajeAsync(owner, "Error imprimiendo listado", ex.ToString());
        }
    }

    // Abre la configuracion de un listado conocido sin pasar por el selector de listados.
    public static async Task ImprimirListadoDirectoAsync(Window owner, string nombreFichero,
        IReadOnlyDictionary<string, string>? valoresConocidos = null)
    {
        string? selectedPath = BuscarImpresoLegacy(nombreFichero);
        if (selectedPath is null)
        {
            await MostrarMensajeAsync(owner, "Imprimir listado",
                "No se ha encontrado el listado \"" + nombreFichero + "\".");
            return;
        }

        try
        {
            var parser = new LegacyImpresoParser();
            var definition = parser.ParseFile(selectedPath);
            // ConCabecera and ConDiseno are not set here, unlike on the selector path.
            var config = new ConfiguracionListadoWindow(definition, selectedPath, valoresConocidos);
            if (!await config.ShowDialog<bool>(owner))
            {
                return;
            }

            await VerOImprimirListadoAsync(owner, selectedPath, config);
        }
        catch (Exception ex)
        {
            await MostrarMensajeAsync(owner, "Error imprimiendo listado", ex.ToString());
        }
    }

    /// <summary>
    /// Any output mode other than exactly "Impresora" (ordinal, case-sensitive) goes to the preview
    /// path. For the printer, the file is parsed again and checked, then printed directly; the
    /// result text is always shown, and the preview opens only when the send failed.
    /// </summary>
    private static async Task VerOImprimirListadoAsync(Window owner, string ruta, ConfiguracionListadoWindow config)
    {
        // Parameters are built from the configuration window's choices before the mode is checked,
        // so both paths receive the same values.
        var parameters = config.BuildParameters();
        if (!string.Equals(config.OutputMode, "Impresora", StringComparison.Ordinal))
        {
            await ImprimirLegacyAccessAsync(owner, ruta, parameters);
            return;
        }

        var definicion = new LegacyImpresoParser().ParseFile(ruta);
        if (!await ImpresoAptoParaFacturaAsync(owner, ruta, definicion))
        {
            return;
        }

        // Se imprime directamente; si no se ha podido enviar, se abre el visor.
        var visor = new LegacyImpresoPreviewWindow(definicion, ruta, string.Empty, string.Empty, string.Empty, parameters);
        var envio = visor.ImprimirDirecta(null);

        // Titulo en el idioma de la sesion.
        string titulo = LanguageService.T("Impresos.Config.Imprimir", "Imprimir");
        // The outcome text is shown whether or not the send worked, before any fallback preview
        // opens.
        await MostrarMensajeAsync(owner, titulo, envio.Texto);
        if (!envio.Enviado)
        {
            await visor.ShowDialog(owner);
        }
    }

    /// <summary>
    /// Builds a fixed 680 by 340 modal message box in code, centred on the owner, and completes
    /// when the user closes it with Aceptar or from the window frame.
    /// </summary>
    public static async Task MostrarMensajeAsync(Window? owner, string title, string message)
    {
        var text = new TextBlock
        {
            Text = message,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Margin = new Avalonia.Thickness(16)
        };

        var ok = new Button
        {
            Content = "Aceptar",
            MinWidth = 90,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Avalonia.Thickness(16, 0, 16, 16)
        };

        var panel = new DockPanel();
        DockPanel.SetDock(ok, Avalonia.Controls.Dock.Bottom);
        // The button is added before the text because a DockPanel stretches its last child over
        // the remaining space, so the text fills the area above the docked button.
        panel.Children.Add(ok);
        panel.Children.Add(text);

        var dialog = new Window
        {
            Title = title,
            Width = 680,
            Height = 340,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = panel
        };

        ok.Click += (_, _) => dialog.Close();
        await dialog.ShowDialog(owner);
    }

    /// <summary>
    /// Seeds the number, section and client under several names. It then adds the screen's public
    /// properties and lines without overwriting those seeds, fills legacy field names from the
    /// first non-empty synonym, and finally computes totals. The dictionary ignores case, so NIF
    /// and Nif are the same key. With a null owner only the seeds, aliases and zero totals are
    /// present.
    /// </summary>
    private static Dictionary<string, object?> ExtraerValoresDocumento(Window? owner, string numero, string seccion, string codCliente)
    {
        var valores = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
        {
            ["NumAlbaran"] = numero,
            ["Numero"] = numero,
            ["NumeroDocumento"] = numero,
            ["Seccion"] = seccion,
            ["CodCliente"] = codCliente,
            ["Cliente"] = codCliente
        };

        object? vm = owner?.DataContext;
        if (vm is not null)
        {
            // Properties go in first, so header values win over same-named line fields added by
            // ExtraerLineasDocumento.
            ExtraerPropiedadesPublicas(vm, valores, 0, "");
            ExtraerLineasDocumento(vm, valores);
        }

        AddAlias(valores, "FechaAlbaran", "Fecha", "FechaDocumento", "FechaDoc", "FechaAlta");
        // AddAlias never overwrites a non-empty legacy field, so a screen property already named
        // NombreFiscal is kept as it is.
        AddAlias(valores, "NombreFiscal", "NombreCliente", "ClienteNombre", "DescripcionCliente", "DescripcionNombre", "RazonSocial", "Nombre", "Entidad", "DescripcionEntidad");
        AddAlias(valores, "Direccion1", "Direccion", "Domicilio", "DireccionComercial", "DomicilioComercial", "DireccionCliente");
        AddAlias(valores, "Ciudad1", "Poblacion", "Ciudad", "Localidad");
        AddAlias(valores, "ProvPais", "ProvinciaPais", "Provincia", "Pais", "CodPais", "DescripcionPais");
        AddAlias(valores, "Nif", "Cif", "CIF", "NIF", "CifNif", "CIFNIF", "NifCliente", "CifCliente");
        AddAlias(valores, "Telefono1", "Telefono", "TelefonoCliente", "Tel", "Telef", "Tfno");
        AddAlias(valores, "eMail", "Email", "Correo", "Mail", "EmailCliente", "CorreoCliente");
        AddAlias(valores, "Web", "PaginaWeb", "WebCliente");
        AddAlias(valores, "NumPedido", "NumeroPedido", "Pedido", "Referencia", "Ref", "RefCliente");
        CalcularTotales(valores);
        return valores;
    }

    /// <summary>
    /// Copies each line object's readable public properties into its own case-insensitive row; null
    /// items and objects with no readable properties add no row. The row list and its count are
    /// always stored, even when empty, and CalcularTotales then reads that list.
    /// </summary>
    private static void ExtraerLineasDocumento(object vm, Dictionary<string, object?> valores)
    {
        object? lineas = BuscarColeccionLineas(vm);
        var filas = new List<Dictionary<string, object?>>();

        if (lineas is System.Collections.IEnumerable enumerable && lineas is not string)
        {
            foreach (object? item in enumerable)
            {
                if (item is null)
                {
                    continue;
                }

                var fila = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                foreach (var prop in item.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
                {
                    if (!prop.CanRead || prop.GetIndexParameters().Length > 0)
                    {
                        continue;
                    }

                    try
                    {
                        fila[prop.Name] = prop.GetValue(item);
                    }
                    catch
                    {
                    }
                }

                if (fila.Count > 0)
                {
                    filas.Add(fila);
                }
            }
        }

        valores["__Lineas"] = filas;
        valores["LineasDetectadas"] = filas.Count;

        if (filas.Count > 0)
        {
            // El impreso antiguo usa campos de trabajo "Linea1.Campo": se dejan resueltos
            // con los datos de la primera fila.
            foreach (var kv in filas[0])
            {
                valores["Linea1." + kv.Key] = kv.Value;

                // Si no existe una cabecera con ese nombre, tambien se expone el campo base.
                if (!valores.ContainsKey(kv.Key))
                {
                    valores[kv.Key] = kv.Value;
                }
            }
        }
    }

    /// <summary>
    /// Returns the first property from this list, matched without regard to case, whose value is a
    /// collection other than a string; a property that is null, not a collection or throws is
    /// passed over for the next name.
    /// </summary>
    private static object? BuscarColeccionLineas(object vm)
    {
        string[] nombresPosibles = { "Lineas", "LineasDocumento", "LineasAlbaran", "Detalle", "Detalles", "Items", "LineasGrid", "DocumentoLineas" };
        foreach (string nombre in nombresPosibles)
        {
            var prop = vm.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                .FirstOrDefault(p => p.Name.Equals(nombre, StringComparison.OrdinalIgnoreCase));

            if (prop is null || !prop.CanRead || prop.GetIndexParameters().Length > 0)
            {
                continue;
            }

            try
            {
                object? value = prop.GetValue(vm);
                if (value is System.Collections.IEnumerable && value is not string)
                {
                    return value;
                }
            }
            catch
            {
            }
        }

        return null;
    }

    /// <summary>
    /// Tax defaults to 21% and the rate of the last line with a non-zero rate is applied to the
    /// whole base. Example: one line 2 × 50 with 10% discount gives 90; a 5% header discount gives
    /// 4.50 off and base 85.50; at 21% the tax is 17.96 and the total 103.46.
    /// Si la pantalla del documento trae sus totales (IVA por tramos, recargo y portes), la base,
    /// el IVA, el recargo y el total son los suyos y no este cálculo.
    /// </summary>
    private static void CalcularTotales(Dictionary<string, object?> valores)
    {
        var filas = valores.TryGetValue("__Lineas", out var rawLineas) ? rawLineas as IEnumerable<Dictionary<string, object?>> : null;
        decimal bruto = 0m;
        decimal porIva = 21m;

        if (filas is not null)
        {
        foreach (var fila in filas)
        {
            // A line's own total is used when it is non-zero; otherwise it is rebuilt as quantity
            // times price less the discount percent, so 3 × 10 with a Dto of 20 gives 24.
            decimal total = FirstDecimal(fila, "Total", "TotalLinea", "Importe", "ImporteLinea");
            if (total == 0)
            {
                decimal cantidad = FirstDecimal(fila, "Cantidad", "Unidades", "Cant");
                decimal precio = FirstDecimal(fila, "Precio", "PrecioVenta", "PrecioUnitario");
                decimal dto = FirstDecimal(fila, "Descuento", "Descuento1", "Dto");
                total = cantidad * precio;
                if (dto != 0)
                {
                    total -= total * dto / 100m;
                }
            }

            bruto += total;
            decimal ivaLinea = FirstDecimal(fila, "Iva", "IVA", "PorcentajeIva");
            if (ivaLinea != 0)
            {
                porIva = ivaLinea;
            }
        }
        }

        // FirstDecimal stops at the first key that is present with a number, so a
        // DescuentoComercial of 0 means no header discount even when DescuentoPP is set. With a
        // percent, 100 at 5 gives 5.00, rounded to cents.
        decimal porDto = FirstDecimal(valores, "DescuentoComercial", "DescuentoPP", "DescuentoEnLinea");
        decimal descuentos = porDto == 0 ? 0 : Math.Round(bruto * porDto / 100m, 2);
        decimal baseImponible = bruto - descuentos;
        decimal iva = Math.Round(baseImponible * porIva / 100m, 2);
        decimal total2 = baseImponible + iva;
        // Only the presence of TotalConIvaDocumento is checked. ImpBruto and Descuentos still come
        // from the line calculation even when the screen totals replace the base, the IVA and the
        // total.
        bool conLosDeLaPantalla = valores.ContainsKey("TotalConIvaDocumento");
        if (conLosDeLaPantalla)
        {
            baseImponible = FirstDecimal(valores, "TotalBaseImponibleDocumento");
            iva = FirstDecimal(valores, "TotalCuotaIvaDocumento");
            total2 = FirstDecimal(valores, "TotalConIvaDocumento");
        }

        valores["ImpBruto"] = bruto;
        valores["Descuentos"] = descuentos;
        valores["BASE"] = baseImponible;
        valores["BaseImponible"] = baseImponible;
        valores["IVA"] = iva;
        // Sin los totales de la pantalla RE es 0; Portes solo se copia y aquí no se suma a TOTAL.
        valores["RE"] = conLosDeLaPantalla ? FirstDecimal(valores, "TotalRecargoDocumento") : 0m;
        valores["Portes"] = FirstDecimal(valores, "ImportePorte", "Portes");
        valores["TOTAL"] = total2;
    }

    /// <summary>
    /// Walks two levels: the object's own properties and the properties of any value under them
    /// that is neither simple nor a collection. A nested value is stored as Prefix.Name and also
    /// under its bare name when that is free, and existing keys are never replaced. Example: with
    /// Cliente seeded as the client code, a Cliente object adds Cliente.Nombre and Nombre but
    /// leaves Cliente as the code.
    /// </summary>
    private static void ExtraerPropiedadesPublicas(object obj, Dictionary<string, object?> valores, int depth, string prefix)
    {
        if (obj is null || depth > 1)
        {
            return;
        }

        var type = obj.GetType();
        if (IsSimple(type))
        {
            return;
        }

        foreach (var prop in type.GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
        {
            if (!prop.CanRead || prop.GetIndexParameters().Length > 0)
            {
                continue;
            }

            object? value;
            try
            {
                value = prop.GetValue(obj);
            }
            catch
            {
                continue;
            }

            string key = string.IsNullOrWhiteSpace(prefix) ? prop.Name : prefix + prop.Name;
            if (!valores.ContainsKey(key))
            {
                valores[key] = value;
            }

            if (!valores.ContainsKey(prop.Name))
            {
                valores[prop.Name] = value;
            }

            // Collections are not walked here; document lines are handled separately by
            // ExtraerLineasDocumento.
            if (value is not null && !IsSimple(value.GetType()) && value is not System.Collections.IEnumerable)
            {
                ExtraerPropiedadesPublicas(value, valores, depth + 1, prop.Name + ".");
            }
        }
    }

    /// <summary>
    /// Types treated as leaf values; other structs such as TimeSpan or DateTimeOffset are walked
    /// into like objects.
    /// </summary>
    private static bool IsSimple(Type type)
    {
        return type.IsPrimitive
               || type.IsEnum
               || type == typeof(string)
               || type == typeof(decimal)
               || type == typeof(DateTime)
               || type == typeof(Guid);
    }

    /// <summary>
    /// Leaves legacyName alone when it already has non-blank text; otherwise it copies the first
    /// candidate with non-blank text and keeps that value's type. Example: with NombreFiscal
    /// missing and every name before RazonSocial blank or absent, RazonSocial's value is used.
    /// </summary>
    private static void AddAlias(Dictionary<string, object?> valores, string legacyName, params string[] candidates)
    {
        if (valores.TryGetValue(legacyName, out var actual) && actual is not null && !string.IsNullOrWhiteSpace(Convert.ToString(actual)))
        {
            return;
        }

        foreach (string candidate in candidates)
        {
            if (valores.TryGetValue(candidate, out var value) && value is not null && !string.IsNullOrWhiteSpace(Convert.ToString(value)))
            {
                valores[legacyName] = value;
                return;
            }
        }
    }

    /// <summary>
    /// Returns the value of the first key that is present and numeric, even when that value is 0,
    /// so a later key is read only when the earlier ones are absent, null or unparsable. decimal,
    /// double, float and int convert directly; any other type goes through text, current culture
    /// first and invariant second.
    /// </summary>
    private static decimal FirstDecimal(IReadOnlyDictionary<string, object?> valores, params string[] keys)
    {
        foreach (string key in keys)
        {
            if (!valores.TryGetValue(key, out var value) || value is null)
            {
                continue;
            }

            if (value is decimal d)
            {
                return d;
            }

            if (value is double db)
            {
                return (decimal)db;
            }

            if (value is float f)
            {
                return (decimal)f;
            }

            if (value is int i)
            {
                return i;
            }

            string text = Convert.ToString(value, CultureInfo.CurrentCulture) ?? string.Empty;
            if (decimal.TryParse(text, NumberStyles.Any, CultureInfo.CurrentCulture, out var parsed))
            {
                return parsed;
            }

            if (decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out parsed))
            {
                return parsed;
            }
        }

        return 0m;
    }

    /// <summary>
    /// A name that already exists as given, relative to the working directory or as an absolute
    /// path, is used before any folder search; otherwise the ordered candidate list goes to
    /// BuscadorImpresos with disk-backed checks.
    /// </summary>
    private static string? BuscarImpresoLegacy(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return null;
        }

        if (File.Exists(fileName))
        {
            return Path.GetFullPath(fileName);
        }

        return BuscadorImpresos.PrimeraQueExista(
            ObtenerCandidatosImpresoLegacy(fileName),
            BuscadorImpresos.ExisteEnDisco,
            BuscadorImpresos.ListarCarpetaEnDisco,
            BuscadorImpresos.ListarSubcarpetasEnDisco);
    }

    /// <summary>
    /// Resuelve una ruta exacta candidata sin distinguir mayusculas/minusculas: devuelve la ruta real
    /// del fichero si solo coincide la combinacion de mayusculas y minusculas, o null si no existe.
    /// </summary>
    internal static string? BuscarSinDistinguirMayusculas(string rutaCandidata)
    {
        return BuscadorImpresos.SinDistinguirMayusculas(rutaCandidata, BuscadorImpresos.ListarCarpetaEnDisco, BuscadorImpresos.ListarSubcarpetasEnDisco);
    }

    /// <summary>
    /// Diagnóstico de impresión: anota el tipo de documento, el impreso configurado, la ruta resuelta,
    /// su fecha de modificación y si el fichero contiene la condición CodArticulo&lt;&gt;.
    /// </summary>
    private static void EscribirLogImpresion(string tipoDocumentoNombre, string documentoConfigurado, string rutaResuelta)
    {
        // Reads the whole layout file and appends one line to a text file in the program folder on
        // each document preparation; any failure is ignored, so logging can never stop printing.
        try
        {
            bool contieneCondicionPosterior = File.ReadAllText(rutaResuelta).Contains("CodArticulo<>", StringComparison.OrdinalIgnoreCase);
            string modificacion = File.GetLastWriteTime(rutaResuelta).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            string linea = $"Tipo='{tipoDocumentoNombre}' DocumentoConfigurado='{documentoConfigurado}' RutaResuelta='{rutaResuelta}' UltimaModificacion='{modificacion}' ContieneCondicionNuevaRelease416={contieneCondicionPosterior}";
            File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "diagnostico_impresion_condicion.txt"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [IMPRESION DOCUMENTO] {linea}{Environment.NewLine}");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Order matters: the first existing candidate wins, so WELBEVIO_Listados overrides Listados, the
    /// company folders come after the program's, and Samples is the last resort. Duplicates are
    /// removed after the paths are made full, keeping the first position.
    /// </summary>
    private static List<string> ObtenerCandidatosImpresoLegacy(string fileName, bool incluirLaEmpresa = true)
    {
        string baseDir = AppContext.BaseDirectory;
        // When the working directory is the program folder, each of its pairs of candidates
        // becomes one entry after the Distinct below.
        string currentDir = Directory.GetCurrentDirectory();
        string projectRoot = Path.GetFullPath(Path.Combine(baseDir, "..", "..", ".."));
        string parentRoot = Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", ".."));

        var candidates = new List<string>
        {
            Path.Combine(currentDir, "WELBEVIO_Listados", fileName),
            Path.Combine(baseDir, "WELBEVIO_Listados", fileName),
            Path.Combine(currentDir, "Listados", fileName),
            Path.Combine(baseDir, "Listados", fileName),
            Path.Combine(projectRoot, "Listados", fileName),
            Path.Combine(parentRoot, "Listados", fileName)
        };

        // Listados de la empresa: WELBEVIO_Listados\ en la carpeta de ficheros de la empresa.
        if (incluirLaEmpresa && AppSession.HasCompany)
        {
            try
            {
                // Company candidates come after the program's Listados folders and before the
                // samples; both the prefixed folder and a lower-case listados folder under the
                // company's files path are tried.
                string? pathFicheros = AppSession.CurrentCompany?.PathFicheros;
                if (!string.IsNullOrWhiteSpace(pathFicheros))
                {
                    candidates.Add(Path.Combine(pathFicheros, "WELBEVIO_Listados", fileName));
                    candidates.Add(Path.Combine(pathFicheros, "listados", fileName));
                }
            }
            catch (Exception)
            {
                // Sin empresa disponible: basta con los demás candidatos.
            }
        }

        candidates.AddRange(new[]
        {
            Path.Combine(currentDir, "Samples", "Legacy", fileName),
            Path.Combine(baseDir, "Samples", "Legacy", fileName),
            Path.Combine(projectRoot, "Samples", "Legacy", fileName),
            Path.Combine(parentRoot, "Samples", "Legacy", fileName)
        });

        return candidates
            .Select(Path.GetFullPath)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Diagnóstico interno: devuelve la primera ruta candidata que existe para el listado, junto con
    /// todos los candidatos evaluados y si cada uno existe.
    /// </summary>
    public static (string? RutaResuelta, List<(string Ruta, bool Existe)> Candidatos) DiagnosticarBusquedaListado(string fileName)
    {
        // Uses File.Exists alone and does not first try the name as a direct path the way
        // BuscarImpresoLegacy does, so its answer can differ for a name that exists relative to
        // the working directory.
        var candidatos = ObtenerCandidatosImpresoLegacy(fileName)
            .Select(ruta => (ruta, File.Exists(ruta)))
            .ToList();
        return (candidatos.FirstOrDefault(c => c.Item2).ruta, candidatos);
    }

    /// <summary>
    /// El menu se busca por las mismas carpetas que cualquier fichero de impresion, salvo la carpeta
    /// WELBEVIO_Listados de la propia empresa, que no entra aqui.
    /// </summary>
    public static string? BuscarMenuDeListados()
    {
        // Names form the outer loop, so the first name found anywhere beats a later name, even one
        // in a higher-priority folder. Example: if the second name is in the working directory's
        // Listados and the first only under Samples, the first name under Samples is returned.
        foreach (string nombre in NombresDelMenuDeListados)
        {
            var ruta = BuscadorImpresos.PrimeraQueExista(
                ObtenerCandidatosImpresoLegacy(nombre, incluirLaEmpresa: false),
                BuscadorImpresos.ExisteEnDisco,
                BuscadorImpresos.ListarCarpetaEnDisco,
                BuscadorImpresos.ListarSubcarpetasEnDisco);
            if (ruta is not null)
            {
                return ruta;
            }
        }

        return null;
    }

    /// <summary>
    /// Diagnóstico: la ruta del menu de listados que se usa, los candidatos del programa y las rutas de
    /// la empresa donde tambien existe un menu distinto del resuelto.
    /// </summary>
    public static (string? RutaResuelta, List<(string Ruta, bool Existe)> Candidatos, List<string> OtrasRutas) DiagnosticarMenuDeListados()
    {
        // The candidate list covers only the first menu name. otras gathers, across all menu
        // names, company-folder copies that exist and differ from the resolved path, compared
        // without regard to case.
        var candidatos = ObtenerCandidatosImpresoLegacy(NombresDelMenuDeListados[0], incluirLaEmpresa: false)
            .Select(ruta => (Ruta: ruta, Existe: File.Exists(ruta)))
            .ToList();
        var otras = new List<string>();
        string? resuelta = BuscarMenuDeListados();
        foreach (string nombre in NombresDelMenuDeListados)
        {
            var delPrograma = new HashSet<string>(ObtenerCandidatosImpresoLegacy(nombre, incluirLaEmpresa: false), StringComparer.OrdinalIgnoreCase);
            foreach (string candidato in ObtenerCandidatosImpresoLegacy(nombre).Where(r => !delPrograma.Contains(r)))
            {
                if (File.Exists(candidato) && !string.Equals(candidato, resuelta, StringComparison.OrdinalIgnoreCase))
                {
                    otras.Add(candidato);
                }
            }
        }
        return (resuelta, candidatos, otras);
    }

    /// <summary>
    /// Finds the client delivery-note layout by its fixed file name through the same folder search
    /// as other layouts.
    /// </summary>
    private static string? BuscarAlbCliDiv()
    {
        return BuscarImpresoLegacy(AlbCliDivFileName);
    }

}
