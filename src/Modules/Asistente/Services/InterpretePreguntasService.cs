/*
 * Answers a typed question by reading table rows through a generic lookup repository. Interpretar
 * normalizes the text and tries each family of trigger phrases in a fixed order. The first family
 * whose trigger starts the question passes the rest of the text to its Responder method. Each
 * responder finds one row with BuscarPorTexto, or falls back to NoEncontrado or Ambiguo, which
 * offer clickable suggested questions built from a Busqueda template. Otherwise it builds a
 * message, and sometimes an action for the caller. Phrase lists and messages go through
 * LanguageService.T, and all matching runs on lowercase, accent-free text.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using SolvaDor.Modules.Clientes.Repositories;
using SolvaDor.Modules.Documentos.Services;
using SolvaDor.Modules.Impresos.Models;
using SolvaDor.Modules.Impresos.Services;
using SolvaDor.Modules.Tablas.Configuracion.Repositories;
using SolvaDor.Shared.Welbevio;
using SolvaDor.Shared.Models;
using SolvaDor.Shared.Repositories;

namespace SolvaDor.Modules.Asistente.Services;

/// <summary>
/// "Preguntar a Mía": interpreta una pregunta en lenguaje natural y la contesta con
/// los datos reales de las tablas de Access (artículos, clientes, proveedores, facturas,
/// albaranes, recibos, stocks y pedidos).
///
/// Los disparadores, el relleno y las palabras que indican la tabla salen del idioma
/// activo (LanguageService.T), con los valores en castellano de este archivo como
/// respaldo. Las respuestas también se traducen con LanguageService.T.
/// </summary>
public class InterpretePreguntasService
{
    // Valores por defecto: si el idioma activo no tiene alguna de estas claves, se
    // siguen entendiendo las preguntas en castellano.

    private const string FallbackDisparadoresPrecio =
        "a que precio esta|a como esta|cuanto cuesta|cuanto vale|precio de|precio";

    /// <summary>
    /// Every fallback list is pipe-separated. CargarLista normalizes its entries and sorts them
    /// longest first, so the order written here does not decide which trigger wins. Entries must
    /// stay free of accents and punctuation to read as intended, although normalization would strip
    /// those anyway.
    /// </summary>
    private const string FallbackDisparadoresPoblacion =
        "en que poblacion esta|en que ciudad esta|poblacion de|poblacion del|ciudad de|ciudad del|direccion de|direccion del|donde esta";

    private const string FallbackDisparadoresImprimir =
        "imprimeme|imprimir|imprime|sacame|saca";

    private const string FallbackDisparadoresAbrir =
        "buscame|abreme|abrir|busca|abre|ver";

    /// <summary>
    /// CargarDisparadores adds preposition variants to entries that end in de/del/a/al. Because of
    /// that, a phrase such as "ultima factura al" is recognised too, although it is not written
    /// here.
    /// </summary>
    private const string FallbackDisparadoresUltimaVenta =
        "cual es la ultima venta de|cual es la ultima venta del|cuando fue la ultima venta a|cuando fue la ultima venta al|ultima venta de|ultima venta del|ultima venta a|ultima venta al|ultima factura de|ultima factura del";

    private const string FallbackDisparadoresPrecioVentaTercero =
        "a que precio se le vendio|a que precio se vendio|a como se le vendio|a como se vendio|cuanto se le vendio|cuanto le vendimos";

    private const string FallbackDisparadoresPrecioCompraTercero =
        "a que precio le compramos|a que precio se compro|a como le compramos|a como se compro|cuanto le compramos|cuanto pagamos por";

    private const string FallbackDisparadoresUltimaCompra =
        "a cuanto y a quien compramos|a quien compramos|de quien compramos|quien nos vende|quien nos suministra|a como compramos";

    /// <summary>
    /// Stock is the first family Interpretar tries. A question that starts with any of these
    /// phrases is answered as a stock question, even if later words would also fit another family.
    /// </summary>
    private const string FallbackDisparadoresStock =
        "cuanto stock hay de|cuantas unidades hay de|cuantas unidades tenemos de|cuanto stock tenemos de|que stock hay de|que stock tenemos de|cuantos hay de|cuantas hay de|cuanto queda de|cuantos quedan de|stock de|stock del|existencias de|existencias del|hay stock de";

    private const string FallbackDisparadoresDeudaCliente =
        "cuanto me debe el cliente|cuanto me debe la clienta|que me debe el cliente|cuanto nos debe el cliente|cuanto me debe|que me debe|cuanto nos debe|que nos debe|saldo pendiente de|saldo pendiente del|que tiene pendiente|cuanto tiene pendiente|deuda de|deuda del";

    private const string FallbackDisparadoresDeudaProveedor =
        "cuanto le debo al proveedor|cuanto le debemos al proveedor|que le debo al proveedor|cuanto le debo|que le debo|cuanto le debemos|que le debemos";

    /// <summary>
    /// Bare words such as "vencimientos" also count: TryExtraer accepts a question equal to a
    /// trigger, with an empty remainder. The period is then read from the whole question by
    /// InterpretarPeriodo.
    /// </summary>
    private const string FallbackDisparadoresVencimientos =
        "que facturas estan vencidas|que facturas vencidas tengo|que facturas vencidas hay|que recibos estan vencidos|que recibos vencidos hay|que tengo vencido|que hay vencido|facturas vencidas|recibos vencidos|que facturas vencidas|que facturas vencen|que recibos vencen|que vencimientos hay|que facturas me vencen|que tengo que cobrar|que cobro|que vence|que me vence|vencimientos de|vencimientos";

    private const string FallbackDisparadoresTelefono =
        "cual es el telefono de|cual es el telefono del|cual es el movil de|dame el telefono de|el telefono de|el telefono del|el movil de|el movil del|telefono de|telefono del|movil de|movil del";

    private const string FallbackDisparadoresCorreo =
        "cual es el correo de|cual es el correo del|cual es el email de|dame el correo de|el correo de|el correo del|el email de|el email del|el mail de|el mail del|correo de|correo del|email de|email del|mail de|mail del";

    private const string FallbackDisparadoresVendidoAcumulado =
        "cuanto le he vendido a|cuanto le he vendido al|cuanto le hemos vendido a|cuanto le hemos vendido al|cuanto he vendido a|cuanto he vendido al|cuanto hemos vendido a|cuanto hemos vendido al|cuanto le he facturado a|cuanto le he facturado al|cuanto le hemos facturado a|cuanto he facturado a|cuanto hemos facturado a|total vendido a|total facturado a|ventas de";

    private const string FallbackDisparadoresPendienteServir =
        "que me falta por servir de|que me falta por servir al|que me falta servir de|que nos falta por servir de|que le falta por servir a|que falta por servir de|que falta por servir a|que tengo pendiente de servir a|que hay pendiente de servir de|pendiente de servir de|pedidos pendientes de|pedidos pendientes del|que le debo servir a";

    /// <summary>
    /// LimpiarRelleno removes these words only from the start of an extracted remainder, and keeps
    /// doing so until none matches. Worked case: "la ficha del cliente garcia" loses "la ficha
    /// del", then "cliente", and leaves "garcia". Because the table words are filler, responders
    /// that need them read the capture taken before cleaning.
    /// </summary>
    private const string FallbackRelleno =
        "de la proveedora|del proveedor|el proveedor|la proveedora|proveedor|de la clienta|del cliente|el cliente|la clienta|cliente|del articulo|el articulo|articulo|la ficha de|la ficha del|la ficha|ficha de|ficha|el informe de|el informe|el listado de|el listado|informe de|informe|la lista de|la lista|listado|lista|de los|de las|de la|del|de|los|las|el|la|un|una|al";

    /// <summary>
    /// CargarDisparadores uses this list. If it holds fewer than two entries after loading, no
    /// variants are generated and triggers are used exactly as written.
    /// </summary>
    private const string FallbackPreposicionesIntercambiables = "de|del|a|al";

    /// <summary>
    /// These markers split "article + customer" text in DividirEnDosPartes. Unlike CargarLista,
    /// CargarMarcadores does not sort them, so they are tried in written order. "al cliente" must
    /// come before the bare "al", or the split would leave "cliente" attached to the third party.
    /// CargarLista would then strip it as filler anyway.
    /// </summary>
    private const string FallbackMarcadoresCliente = "al cliente|a el cliente|a la clienta|al|a";

    private const string FallbackMarcadoresProveedor = "al proveedor|a el proveedor|a la proveedora|al|a";

    /// <summary>
    /// These words choose the table in ResponderAbrir, ResponderPoblacion and
    /// TryReconocerFiltroEntidad. TipoProveedor and TipoCliente also use the matching constant as
    /// default message text, so changing it changes both matching and wording.
    /// </summary>
    private const string FallbackPalabraProveedor = "proveedor";

    private const string FallbackPalabraArticulo = "articulo";

    private const string FallbackPalabraCliente = "cliente";

    // Cuántas opciones se enseñan como máximo; si hay más, se dice cuántas faltan.
    private const int MaximoSugerencias = 10;

    // Por debajo de este parecido no se sugiere nada: se responde que no se ha encontrado.
    private const double ParecidoMinimo = 0.34;

    /// <summary>
    /// This one lookup repository serves all table reads of the responders. ResolverNombreTabla
    /// also asks it for a table's fields to decide whether that table exists.
    /// </summary>
    private readonly GenericAccessLookupRepository _generico = new();
    /// <summary>
    /// Used only for shipping addresses: the town in ResponderPoblacion and a fallback phone in
    /// TelefonoDeAlgunaDireccion. Both callers catch its exceptions and treat a failure as "no
    /// data".
    /// </summary>
    private readonly AccessDireccionClienteRepository _direcciones = new();

    /// <summary>
    /// Spanish culture used first when parsing text dates, for the quantity in purchase/sale price
    /// messages, and as the fallback in ObtenerCulturaNumerica.
    /// </summary>
    private static readonly System.Globalization.CultureInfo CulturaImporte = new("es-ES");

    /// <summary>
    /// Entiende una pregunta en lenguaje natural y devuelve la respuesta (y, si procede,
    /// la acción a realizar: abrir una ficha, una ventana, un listado o un filtro).
    /// </summary>
    public RespuestaAsistente Interpretar(string preguntaOriginal)
    {
        // A null question becomes empty. Empty or whitespace-only input gets the prompt and never
        // reaches the trigger families.
        var capturaOriginal = (preguntaOriginal ?? "").Trim();
        if (capturaOriginal.Length == 0)
        {
            return new RespuestaAsistente
            {
                Mensaje = SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.Vacio", "Escribe algo para que pueda ayudarte — por ejemplo, \"a qué precio está...\".")
            };
        }
        // Normalized once here. Every trigger is compared with this form, so "¿A qué precio está
        // el tornillo?" is matched as "a que precio esta el tornillo".
        var normalizada = Normalizar(capturaOriginal);
        // Loaded once and shared by every TryExtraer call below and by ResponderPrecioTransaccion,
        // which cleans both halves of its split with it.
        var relleno = CargarLista("Asistente.Relleno", FallbackRelleno);

        // Families are tried in this fixed order, and the first trigger that starts the question
        // decides the answer. A question that fits triggers of two families is answered by the
        // earlier one, so moving a block changes how such questions are read.
        try
        {
            var disparadoresStock = CargarDisparadores("Asistente.Disparadores.Stock", FallbackDisparadoresStock);
            if (TryExtraer(normalizada, disparadoresStock, relleno, out var restoStock, out _))
                return ResponderStock(restoStock);

            var disparadoresVendidoAcumulado = CargarDisparadores("Asistente.Disparadores.VendidoAcumulado", FallbackDisparadoresVendidoAcumulado);
            if (TryExtraer(normalizada, disparadoresVendidoAcumulado, relleno, out var restoVendidoAcumulado, out _))
                return ResponderVendidoAcumulado(restoVendidoAcumulado);

            var disparadoresDeudaProveedor = CargarDisparadores("Asistente.Disparadores.DeudaProveedor", FallbackDisparadoresDeudaProveedor);
            if (TryExtraer(normalizada, disparadoresDeudaProveedor, relleno, out var restoDeudaProveedor, out _))
                return ResponderDeuda(restoDeudaProveedor, esCliente: false);

            var disparadoresDeudaCliente = CargarDisparadores("Asistente.Disparadores.DeudaCliente", FallbackDisparadoresDeudaCliente);
            if (TryExtraer(normalizada, disparadoresDeudaCliente, relleno, out var restoDeudaCliente, out _))
                return ResponderDeuda(restoDeudaCliente, esCliente: true);

            var disparadoresPendienteServir = CargarDisparadores("Asistente.Disparadores.PendienteServir", FallbackDisparadoresPendienteServir);
            if (TryExtraer(normalizada, disparadoresPendienteServir, relleno, out var restoPendienteServir, out _))
                return ResponderPendienteServir(restoPendienteServir);

            var disparadoresVencimientos = CargarDisparadores("Asistente.Disparadores.Vencimientos", FallbackDisparadoresVencimientos);
            // The period is read from the full normalized question plus the capture, not from the
            // cleaned remainder. Words like "vencidas" or "esta semana" often belong to the
            // trigger itself. For example, "facturas vencidas" is consumed whole by a trigger, yet
            // InterpretarPeriodo still sees "vencid".
            if (TryExtraer(normalizada, disparadoresVencimientos, relleno, out _, out var periodoVencimientos))
                return ResponderVencimientos(normalizada + " " + periodoVencimientos);

            var disparadoresCorreo = CargarDisparadores("Asistente.Disparadores.Correo", FallbackDisparadoresCorreo);
            if (TryExtraer(normalizada, disparadoresCorreo, relleno, out var restoCorreo, out _))
                return ResponderContacto(restoCorreo, quiereCorreo: true);

            var disparadoresTelefono = CargarDisparadores("Asistente.Disparadores.Telefono", FallbackDisparadoresTelefono);
            if (TryExtraer(normalizada, disparadoresTelefono, relleno, out var restoTelefono, out _))
                return ResponderContacto(restoTelefono, quiereCorreo: false);

            var disparadoresPrecioVentaTercero = CargarDisparadores("Asistente.Disparadores.PrecioVentaTercero", FallbackDisparadoresPrecioVentaTercero);
            if (TryExtraer(normalizada, disparadoresPrecioVentaTercero, relleno, out var restoPrecioVentaTercero, out _))
                return ResponderPrecioTransaccion(restoPrecioVentaTercero, esCliente: true, relleno);

            var disparadoresPrecioCompraTercero = CargarDisparadores("Asistente.Disparadores.PrecioCompraTercero", FallbackDisparadoresPrecioCompraTercero);
            if (TryExtraer(normalizada, disparadoresPrecioCompraTercero, relleno, out var restoPrecioCompraTercero, out _))
                return ResponderPrecioTransaccion(restoPrecioCompraTercero, esCliente: false, relleno);

            var disparadoresUltimaVenta = CargarDisparadores("Asistente.Disparadores.UltimaVenta", FallbackDisparadoresUltimaVenta);
            if (TryExtraer(normalizada, disparadoresUltimaVenta, relleno, out var restoUltimaVenta, out _))
                return ResponderUltimaVenta(restoUltimaVenta);

            var disparadoresUltimaCompra = CargarDisparadores("Asistente.Disparadores.UltimaCompra", FallbackDisparadoresUltimaCompra);
            if (TryExtraer(normalizada, disparadoresUltimaCompra, relleno, out var restoUltimaCompra, out _))
                return ResponderUltimaCompraArticulo(restoUltimaCompra);

            var disparadoresPrecio = CargarDisparadores("Asistente.Disparadores.Precio", FallbackDisparadoresPrecio);
            if (TryExtraer(normalizada, disparadoresPrecio, relleno, out var restoPrecio, out _))
                return ResponderPrecio(restoPrecio);

            var disparadoresPoblacion = CargarDisparadores("Asistente.Disparadores.Poblacion", FallbackDisparadoresPoblacion);
            // The raw capture is passed along because the word "proveedor" that selects the table
            // is filler, so it is already gone from the cleaned remainder.
            if (TryExtraer(normalizada, disparadoresPoblacion, relleno, out var restoPoblacion, out var capturaPoblacion))
                return ResponderPoblacion(restoPoblacion, capturaPoblacion);

            var disparadoresImprimir = CargarDisparadores("Asistente.Disparadores.Imprimir", FallbackDisparadoresImprimir);
            if (TryExtraer(normalizada, disparadoresImprimir, relleno, out var restoImprimir, out _))
                return ResponderImprimir(restoImprimir);

            var disparadoresAbrir = CargarDisparadores("Asistente.Disparadores.Abrir", FallbackDisparadoresAbrir);
            // As with population, the raw capture keeps the table words that ResponderAbrir needs
            // to pick clients, suppliers or articles.
            if (TryExtraer(normalizada, disparadoresAbrir, relleno, out var restoAbrir, out var capturaAbrir))
                return ResponderAbrir(restoAbrir, capturaAbrir);

            // "Cliente Juan" / "Proveedor acero" / "Articulo tornillo": sin verbo, la palabra
            // de la tabla indica qué maestro abrir y el resto es el texto del filtro.
            if (TryReconocerFiltroEntidad(normalizada, out var tipoFiltroEntidad, out var textoFiltroEntidad))
                return ResponderFiltroEntidad(tipoFiltroEntidad, textoFiltroEntidad);
        }
        catch (Exception ex)
        {
            // Any exception thrown while answering, such as a failed table read, becomes a message
            // with the exception's type name and text instead of reaching the caller.
            return new RespuestaAsistente
            {
                Mensaje = string.Format(
                    SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.ErrorConsulta", "No he podido completar la consulta. Motivo: {0}"),
                    ex.GetType().Name + ": " + ex.Message)
            };
        }

        // The examples are one pipe-separated, translatable string. Each entry is shown as a
        // quoted bullet under the not-understood header.
        var ejemplos = SolvaDor.Shared.I18n.LanguageService.T(
                "Asistente.Ejemplos",
                "a qué precio está [artículo]|en qué población está [cliente o proveedor]|cuál es la última venta de [cliente]|a qué precio se vendió [artículo] al cliente [cliente]|a qué precio le compramos [artículo] al proveedor [proveedor]|a quién compramos [artículo]|cuánto stock hay de [artículo]|qué me debe [cliente]|qué facturas vencen esta semana|el teléfono de [cliente o proveedor]|el correo de [cliente o proveedor]|cuánto le he vendido a [cliente] este año|qué me falta por servir de [cliente]|imprime [nombre del listado]|abre la ficha de [cliente / proveedor / artículo]|cliente [texto] / proveedor [texto] / articulo [texto] (para abrir filtrado por ese texto)")
            .Split('|', StringSplitOptions.RemoveEmptyEntries);
        var lista = string.Join(Environment.NewLine, ejemplos.Select(e => "  • \"" + e + "\""));

        // Reached only when no family and no "table word + text" filter matched. The response also
        // carries the flag that marks the question as not understood.
        return new RespuestaAsistente
        {
            Mensaje = SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.NoEntendidoHeader", "No he entendido la pregunta. Prueba con algo como:") + Environment.NewLine + lista,
            WelbevioPuede = WelbevioPuedeIntentarlo.NoEntendida,
        };
    }

    /// <summary>
    /// Finds one article by code or name and reports its PVP1 tariff. PVP2 to PVP4 are added only
    /// when PVP1 is set.
    /// </summary>
    private RespuestaAsistente ResponderPrecio(string textoArticulo)
    {
        if (string.IsNullOrWhiteSpace(textoArticulo))
        {
            return new RespuestaAsistente
            {
                Mensaje = SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.PrecioQueArticulo", "¿El precio de qué artículo? Dime el nombre o el código.")
            };
        }
        var articulos = _generico.ObtenerRegistros("Articulos");
        // An empty article table is reported as unreadable, before any search is tried.
        if (articulos.Count == 0)
        {
            return new RespuestaAsistente { Mensaje = SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.NoTablaArticulos", "No he podido leer la tabla de Artículos.") };
        }

        // BuscarPorTexto returns the first non-empty tier: exact code, exact name, name prefix,
        // then name substring. One row means an answer, several mean the ambiguity list.
        var encontrados = BuscarPorTexto(articulos, textoArticulo, "CodArticulo", "CodigoArticulo", "Descripcion", "NombreArticulo");
        // The template's {0} is filled with each suggestion's code. Clicking a suggestion for code
        // "T06" therefore asks "a que precio esta T06", which resolves by exact code.
        var b = DeArticulo(SolvaDor.Shared.I18n.LanguageService.T("Asistente.Plantilla.Precio", "a que precio esta {0}"));
        if (encontrados.Count == 0)
        {
            return NoEncontrado(articulos, textoArticulo, b);
        }
        if (encontrados.Count > 1)
        {
            return Ambiguo(encontrados, textoArticulo, b);
        }

        var fila = encontrados[0];
        var codigo = PrimerValor(fila, "CodArticulo", "CodigoArticulo");
        var descripcion = PrimerValor(fila, "Descripcion", "NombreArticulo");
        // ParsearDecimal yields 0 for empty or unreadable text, so an unset tariff reads as 0 and
        // is left out of the message.
        var pvp1 = ParsearDecimal(fila.GetString("PVP1"));
        var pvp2 = ParsearDecimal(fila.GetString("PVP2"));
        var pvp3 = ParsearDecimal(fila.GetString("PVP3"));
        var pvp4 = ParsearDecimal(fila.GetString("PVP4"));

        var sb = new StringBuilder();
        sb.Append(string.Format(
            SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.PrecioIntro", "El artículo \"{0}\" (código {1})"),
            descripcion, codigo));
        // Other tariffs are listed only inside this branch. An article with PVP2 set but PVP1 at 0
        // is reported as having no sale price.
        if (pvp1 > 0)
        {
            sb.Append(string.Format(
                SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.PrecioConPvp", " tiene un PVP de {0}."),
                FormatearImporte(pvp1)));
            var otros = new List<string>();
            if (pvp2 > 0) otros.Add("PVP2: " + FormatearImporte(pvp2));
            if (pvp3 > 0) otros.Add("PVP3: " + FormatearImporte(pvp3));
            if (pvp4 > 0) otros.Add("PVP4: " + FormatearImporte(pvp4));
            if (otros.Count > 0)
            {
                sb.Append(string.Format(
                    SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.PrecioOtrasTarifas", " También tiene otras tarifas: {0}."),
                    string.Join(", ", otros)));
            }
        }
        else
        {
            sb.Append(SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.PrecioSinPvp", " no tiene un precio de venta (PVP1) registrado."));
        }

        return new RespuestaAsistente { Mensaje = sb.ToString() };
    }

    /// <summary>
    /// Finds one customer, then takes the most recent dated sales invoice carrying that customer's
    /// code, and reports its number, date and total.
    /// </summary>
    private RespuestaAsistente ResponderUltimaVenta(string textoCliente)
    {
        if (string.IsNullOrWhiteSpace(textoCliente))
        {
            return new RespuestaAsistente
            {
                Mensaje = SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.UltimaVentaQueCliente", "¿La última venta de qué cliente? Dime el nombre o el código.")
            };
        }
        var clientes = _generico.ObtenerRegistros("Clientes");
        var b = DeCliente(SolvaDor.Shared.I18n.LanguageService.T("Asistente.Plantilla.UltimaVenta", "cual es la ultima venta de {0}"));
        var encontrados = BuscarPorTexto(clientes, textoCliente, "CodCliente", "CodigoCliente", "Nombre", "NombreFiscal");
        if (encontrados.Count == 0)
        {
            return NoEncontrado(clientes, textoCliente, b);
        }
        if (encontrados.Count > 1)
        {
            return Ambiguo(encontrados, textoCliente, b);
        }

        var cliente = encontrados[0];
        var codigoCliente = PrimerValor(cliente, "CodCliente", "CodigoCliente");
        var nombreCliente = PrimerValor(cliente, "Nombre", "NombreFiscal");

        // Candidates are tried in order, and the first one the repository reports fields for is
        // used.
        var tablaFacturas = ResolverNombreTabla("VenFacturas", "VenFactura", "VenFact");
        if (tablaFacturas is null)
        {
            return new RespuestaAsistente { Mensaje = string.Format(SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.NoTablaGenerica", "No he podido leer la tabla de {0}."), SolvaDor.Shared.I18n.LanguageService.T("Asistente.Tipo.FacturasVentaCap", "Facturas de Venta")) };
        }

        // The whole invoice table is read and codes are compared after normalization. "C-001" and
        // "c 001" therefore both match a customer coded "C 001".
        var facturas = _generico.ObtenerRegistros(tablaFacturas)
            .Where(f => string.Equals(Normalizar(PrimerValor(f, "CodCliente", "CodigoCliente")), Normalizar(codigoCliente), StringComparison.Ordinal))
            .ToList();
        if (facturas.Count == 0)
        {
            return new RespuestaAsistente
            {
                Mensaje = string.Format(
                    SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.SinFacturasVenta", "No he encontrado ninguna factura de venta del cliente \"{0}\" (código {1})."),
                    nombreCliente, codigoCliente)
            };
        }

        // Invoices with no readable date in either field are left out of the ordering. If none is
        // dated, the first invoice in table order is reported and the date fragment stays empty.
        var conFecha = facturas
            .Select(f => (Fila: f, Fecha: ObtenerFecha(f, "FechaFactura", "Fecha")))
            .Where(x => x.Fecha.HasValue)
            .OrderByDescending(x => x.Fecha)
            .ToList();
        var ultima = conFecha.Count > 0 ? conFecha[0].Fila : facturas[0];
        var fecha = conFecha.Count > 0 ? conFecha[0].Fecha : null;

        var numFactura = PrimerValor(ultima, "NumFactura", "NumeroFactura");
        // A missing or unreadable Total shows as zero rather than stopping the answer.
        var total = ParsearDecimal(ultima.GetString("Total"));
        var fechaTexto = fecha.HasValue
            ? string.Format(SolvaDor.Shared.I18n.LanguageService.T("Asistente.Frag.FechaDel", " del {0}"), FormatearFecha(fecha.Value))
            : "";
        var numTexto = string.IsNullOrWhiteSpace(numFactura)
            ? ""
            : string.Format(SolvaDor.Shared.I18n.LanguageService.T("Asistente.Frag.NumFactura", " (factura {0})"), numFactura);

        var mensaje = string.Format(
            SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.UltimaVenta", "La última venta al cliente \"{0}\" (código {1}) fue{2}{3}, por un importe de {4}."),
            nombreCliente, codigoCliente, fechaTexto, numTexto, FormatearImporte(total));
        // The count covers every invoice of the customer, dated or not, not only those that took
        // part in the ordering.
        if (facturas.Count > 1)
        {
            mensaje += string.Format(
                SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.UltimaVentaExtra", " En total tiene {0} facturas de venta registradas."),
                facturas.Count);
        }

        return new RespuestaAsistente { Mensaje = mensaje };
    }

    /// <summary>
    /// Handles "price sold to customer" and "price bought from supplier". It splits the text into
    /// article and third party, resolves each to one row, then reports the newest delivery-note
    /// line that joins both.
    /// </summary>
    private RespuestaAsistente ResponderPrecioTransaccion(string resto, bool esCliente, string[] relleno)
    {
        var verbo = esCliente
            ? SolvaDor.Shared.I18n.LanguageService.T("Asistente.Verbo.Vendio", "vendió")
            : SolvaDor.Shared.I18n.LanguageService.T("Asistente.Verbo.Compro", "compró");
        var verboPregunta = esCliente
            ? SolvaDor.Shared.I18n.LanguageService.T("Asistente.Verbo.VendioPregunta", "vendió")
            : SolvaDor.Shared.I18n.LanguageService.T("Asistente.Verbo.CompraPregunta", "compró");
        var tipoTercero = esCliente ? TipoCliente() : TipoProveedor();

        // With nothing after the trigger, the reply shows an example question instead of
        // searching.
        if (string.IsNullOrWhiteSpace(resto))
        {
            var tipoEntidad = esCliente ? SolvaDor.Shared.I18n.LanguageService.T("Asistente.Tipo.ElCliente", "el cliente") : SolvaDor.Shared.I18n.LanguageService.T("Asistente.Tipo.ElProveedor", "el proveedor");
            return new RespuestaAsistente
            {
                Mensaje = string.Format(
                    SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.PrecioTransDimeArticuloTercero", "Dime el artículo y {0} — por ejemplo: \"a qué precio se {1} el tornillo M6 al {2} García\"."),
                    tipoEntidad, verboPregunta, tipoTercero)
            };
        }

        // Customer questions split on customer markers and supplier questions on supplier markers.
        // Both lists are padded with spaces by CargarMarcadores, so they only match whole words.
        var marcadores = esCliente ? CargarMarcadores("Asistente.Marcadores.Cliente", FallbackMarcadoresCliente) : CargarMarcadores("Asistente.Marcadores.Proveedor", FallbackMarcadoresProveedor);
        // Worked case: "tornillo m6 al cliente garcia" splits at " al cliente " into "tornillo m6"
        // and "garcia". Each part is then cleaned of leading filler.
        var (textoArticulo, textoTercero) = DividirEnDosPartes(resto, marcadores, relleno);
        // When no marker splits the text, DividirEnDosPartes returns the whole text with an empty
        // third party, which lands here.
        if (textoArticulo.Length == 0 || textoTercero.Length == 0)
        {
            return new RespuestaAsistente
            {
                Mensaje = string.Format(
                    SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.NoSepararArticuloTercero", "No he sabido separar el artículo del {0} en la pregunta. Prueba con: \"a qué precio se {1} [artículo] al {2} [nombre]\"."),
                    tipoTercero, verboPregunta, tipoTercero)
            };
        }

        var articulos = _generico.ObtenerRegistros("Articulos");
        // The third party's text is appended after {0}, so a suggestion keeps the customer or
        // supplier part and only swaps in the article code. For example: "a que precio se le
        // vendio T06 al cliente garcia".
        var b = DeArticulo((esCliente ? SolvaDor.Shared.I18n.LanguageService.T("Asistente.Plantilla.PrecioVenta", "a que precio se le vendio {0} al cliente ") : SolvaDor.Shared.I18n.LanguageService.T("Asistente.Plantilla.PrecioCompra", "a que precio le compramos {0} al proveedor ")) + textoTercero);
        var encontradosArticulo = BuscarPorTexto(articulos, textoArticulo, "CodArticulo", "CodigoArticulo", "Descripcion", "NombreArticulo");
        if (encontradosArticulo.Count == 0)
        {
            return NoEncontrado(articulos, textoArticulo, b);
        }
        if (encontradosArticulo.Count > 1)
        {
            return Ambiguo(encontradosArticulo, textoArticulo, b);
        }

        var articulo = encontradosArticulo[0];
        var codArticulo = PrimerValor(articulo, "CodArticulo", "CodigoArticulo");
        var descArticulo = PrimerValor(articulo, "Descripcion", "NombreArticulo");

        var tablaTercero = esCliente ? "Clientes" : "Proveedores";
        var campoCodTercero = esCliente ? "CodCliente" : "CodProveedor";
        var campoCodigoTercero = esCliente ? "CodigoCliente" : "CodigoProveedor";
        var maestros = _generico.ObtenerRegistros(tablaTercero);
        // A with-expression copies the customer or supplier search settings and replaces only the
        // template. The article text stays fixed and {0} receives the third party's code.
        var bTercero = (esCliente ? DeCliente("") : DeProveedor("")) with
        {
            PlantillaPregunta = (esCliente ? SolvaDor.Shared.I18n.LanguageService.T("Asistente.Plantilla.PrecioVentaTercero", "a que precio se le vendio ") : SolvaDor.Shared.I18n.LanguageService.T("Asistente.Plantilla.PrecioCompraTercero", "a que precio le compramos "))
                + textoArticulo + (esCliente ? SolvaDor.Shared.I18n.LanguageService.T("Asistente.Plantilla.AlCliente", " al cliente {0}") : SolvaDor.Shared.I18n.LanguageService.T("Asistente.Plantilla.AlProveedor", " al proveedor {0}"))
        };
        var encontradosTercero = BuscarPorTexto(maestros, textoTercero, campoCodTercero, campoCodigoTercero, "Nombre", "NombreFiscal");
        if (encontradosTercero.Count == 0)
        {
            return NoEncontrado(maestros, textoTercero, bTercero);
        }
        if (encontradosTercero.Count > 1)
        {
            return Ambiguo(encontradosTercero, textoTercero, bTercero);
        }

        var tercero = encontradosTercero[0];
        var codTerceroOk = PrimerValor(tercero, campoCodTercero, campoCodigoTercero);
        var nombreTerceroOk = PrimerValor(tercero, "Nombre", "NombreFiscal");

        // Lines are filtered by article and by this third party's code. Their dates come from the
        // matching delivery-note headers.
        var lineas = LeerLineasPorArticulo(esCliente, codArticulo, codTerceroOk);
        if (lineas.Count == 0)
        {
            string sustantivo = esCliente ? SolvaDor.Shared.I18n.LanguageService.T("Asistente.Sustantivo.Venta", "venta") : SolvaDor.Shared.I18n.LanguageService.T("Asistente.Sustantivo.Compra", "compra");
            string tipoTerceroTexto = esCliente ? SolvaDor.Shared.I18n.LanguageService.T("Asistente.Tipo.AlCliente", "al cliente") : SolvaDor.Shared.I18n.LanguageService.T("Asistente.Tipo.AlProveedor", "al proveedor");
            return new RespuestaAsistente
            {
                Mensaje = string.Format(
                    SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.SinMovimiento", "No he encontrado ninguna {0} del artículo \"{1}\" {2} \"{3}\"."),
                    sustantivo, descArticulo, tipoTerceroTexto, nombreTerceroOk)
            };
        }

        // Undated lines sort as DateTime.MinValue, so they lose to any dated line.
        // OrderByDescending is stable, so among all-undated lines the first one read wins.
        var elegida = lineas.OrderByDescending(l => l.Fecha ?? DateTime.MinValue).First();

        var fechaTexto = elegida.Fecha.HasValue
            ? string.Format(SolvaDor.Shared.I18n.LanguageService.T("Asistente.Frag.FechaEl", " el {0}"), FormatearFecha(elegida.Fecha.Value))
            : "";

        string mensajeBase;
        // The unit price is derived only when the quantity is positive. Worked case: total 30 and
        // quantity 12 give 2.50 per unit. The quantity is printed with "0.##", so 12 shows as "12"
        // and 2.5 as "2,5".
        if (elegida.Cantidad > 0)
        {
            var precioUnitario = elegida.Total / elegida.Cantidad;
            mensajeBase = string.Format(
                SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.PrecioTransConCantidad", "Se {0} el artículo \"{1}\" {2} \"{3}\"{4} a {5}/unidad (cantidad: {6}, importe total {7})."),
                verbo, descArticulo, esCliente ? SolvaDor.Shared.I18n.LanguageService.T("Asistente.Tipo.AlCliente", "al cliente") : SolvaDor.Shared.I18n.LanguageService.T("Asistente.Tipo.AlProveedor", "al proveedor"), nombreTerceroOk,
                fechaTexto, FormatearImporte(precioUnitario), elegida.Cantidad.ToString("0.##", CulturaImporte), FormatearImporte(elegida.Total));
        }
        else
        {
            mensajeBase = string.Format(
                SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.PrecioTransSinCantidad", "Se {0} el artículo \"{1}\" {2} \"{3}\"{4} por un importe de {5} (no he podido calcular el precio unitario porque no tengo la cantidad)."),
                verbo, descArticulo, esCliente ? SolvaDor.Shared.I18n.LanguageService.T("Asistente.Tipo.AlCliente", "al cliente") : SolvaDor.Shared.I18n.LanguageService.T("Asistente.Tipo.AlProveedor", "al proveedor"), nombreTerceroOk,
                fechaTexto, FormatearImporte(elegida.Total));
        }

        // The count is of matching lines, not of documents. Two lines of the same article in one
        // delivery note count twice.
        if (lineas.Count > 1)
        {
            var esteAlgo = esCliente ? SolvaDor.Shared.I18n.LanguageService.T("Asistente.Tipo.EsteCliente", "este cliente") : SolvaDor.Shared.I18n.LanguageService.T("Asistente.Tipo.EsteProveedor", "este proveedor");
            mensajeBase += string.Format(SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.PrecioTransExtra", " Hay {0} movimientos de este artículo con {1} — te muestro el más reciente."), lineas.Count, esteAlgo);
        }

        return new RespuestaAsistente { Mensaje = mensajeBase };
    }

    /// <summary>
    /// Reports who the article was last bought from and at what price, looking across purchase
    /// delivery notes from all suppliers.
    /// </summary>
    private RespuestaAsistente ResponderUltimaCompraArticulo(string textoArticulo)
    {
        if (string.IsNullOrWhiteSpace(textoArticulo))
        {
            return new RespuestaAsistente
            {
                Mensaje = SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.UltimaCompraQueArticulo", "¿De qué artículo quieres saber a quién se lo compramos? Dime el nombre o el código.")
            };
        }
        var articulos = _generico.ObtenerRegistros("Articulos");
        var b = DeArticulo(SolvaDor.Shared.I18n.LanguageService.T("Asistente.Plantilla.UltimaCompra", "a quien compramos {0}"));
        var encontrados = BuscarPorTexto(articulos, textoArticulo, "CodArticulo", "CodigoArticulo", "Descripcion", "NombreArticulo");
        if (encontrados.Count == 0)
        {
            return NoEncontrado(articulos, textoArticulo, b);
        }
        if (encontrados.Count > 1)
        {
            return Ambiguo(encontrados, textoArticulo, b);
        }

        var articulo = encontrados[0];
        var codArticulo = PrimerValor(articulo, "CodArticulo", "CodigoArticulo");
        var descArticulo = PrimerValor(articulo, "Descripcion", "NombreArticulo");

        // A null filter keeps purchase lines from every supplier. That is also what lets the
        // method count how many distinct suppliers appear.
        var lineas = LeerLineasPorArticulo(esCliente: false, codArticulo, codTerceroFiltro: null);
        if (lineas.Count == 0)
        {
            return new RespuestaAsistente
            {
                Mensaje = string.Format(SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.SinComprasArticulo", "No he encontrado ninguna compra registrada del artículo \"{0}\"."), descArticulo)
            };
        }

        var elegida = lineas.OrderByDescending(l => l.Fecha ?? DateTime.MinValue).First();
        // The supplier code comes from the chosen line's own third-party field. It is shown as the
        // name as well when no supplier row matches.
        var codProveedor = elegida.CodTercero;

        // Saca el nombre del proveedor si lo podemos localizar, aunque no es
        // imprescindible: si no está en la tabla Proveedores, dejamos el código tal
        // cual en la respuesta.
        var nombreProveedor = codProveedor;
        var fechaTexto = elegida.Fecha.HasValue ? string.Format(SolvaDor.Shared.I18n.LanguageService.T("Asistente.Frag.FechaEl", " el {0}"), FormatearFecha(elegida.Fecha.Value)) : "";
        // Any failure while reading suppliers is swallowed, and the answer goes out with the code
        // standing in as the name.
        try
        {
            var proveedor = _generico.ObtenerRegistros("Proveedores")
                .FirstOrDefault(p => string.Equals(Normalizar(PrimerValor(p, "CodProveedor", "CodigoProveedor")), Normalizar(codProveedor), StringComparison.Ordinal));
            if (proveedor is not null)
            {
                nombreProveedor = PrimerValor(proveedor, "Nombre", "NombreFiscal");
            }
        }
        catch { }

        string mensajeBase;
        if (elegida.Cantidad > 0)
        {
            var precioUnitario = elegida.Total / elegida.Cantidad;
            mensajeBase = string.Format(
                SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.UltimaCompraConCantidad", "El artículo \"{0}\" se compró por última vez{1} al proveedor \"{2}\" (código {3}) a {4}/unidad."),
                descArticulo, fechaTexto, nombreProveedor, codProveedor, FormatearImporte(precioUnitario));
        }
        else
        {
            mensajeBase = string.Format(
                SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.UltimaCompraSinCantidad", "El artículo \"{0}\" se compró por última vez{1} al proveedor \"{2}\" (código {3}) por un importe de {4}."),
                descArticulo, fechaTexto, nombreProveedor, codProveedor, FormatearImporte(elegida.Total));
        }

        // Codes are normalized before Distinct. "P-01" and "p 01" count as one supplier.
        var proveedoresDistintos = lineas.Select(l => Normalizar(l.CodTercero)).Distinct().Count();
        if (proveedoresDistintos > 1)
        {
            mensajeBase += SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.UltimaCompraVariosProveedores", " Se le ha comprado a más de un proveedor — te muestro el más reciente.");
        }

        return new RespuestaAsistente { Mensaje = mensajeBase };
    }

    /// <summary>
    /// Joins delivery-note lines to their headers to give each line a date. The header map key is
    /// "third-party code|number|section". A line whose key has no header keeps a null date.
    /// </summary>
    private List<LineaVentaCompra> LeerLineasPorArticulo(bool esCliente, string codArticulo, string? codTerceroFiltro)
    {
        var tablaLineas = esCliente ? "VenAlbaLin" : "ComAlbaLin";
        var tablaCabeceras = esCliente ? "VenAlba" : "ComAlba";
        var campoCodTercero = esCliente ? "CodCliente" : "CodProveedor";
        var campoCodigoTercero = esCliente ? "CodigoCliente" : "CodigoProveedor";

        var lineas = _generico.ObtenerRegistros(tablaLineas);
        var cabeceras = _generico.ObtenerRegistros(tablaCabeceras);

        // The key is compared case-insensitively. A later header with the same key overwrites the
        // earlier one's date.
        var cabeceraPorClave = new Dictionary<string, DateTime?>(StringComparer.OrdinalIgnoreCase);
        foreach (var cab in cabeceras)
        {
            var clave = ClaveDocumento(cab);
            // A key of just "|" (no number and no section) is skipped, so lines without a document
            // number do not all share one date.
            // The number repeats between third parties, so the key also carries the third party's
            // code; the date is the delivery note's own.
            if (clave.Length > 1)
                cabeceraPorClave[PrimerValor(cab, campoCodTercero, campoCodigoTercero) + "|" + clave] = ObtenerFecha(cab, "FechaAlbaran", "FechaFact", "FechaFactura", "Fecha");
        }

        // The search codes are normalized once, and each line's codes are normalized the same way
        // before comparing.
        var codigoArticuloBuscado = Normalizar(codArticulo);
        var codTerceroBuscado = string.IsNullOrWhiteSpace(codTerceroFiltro) ? null : Normalizar(codTerceroFiltro);

        var resultado = new List<LineaVentaCompra>();
        foreach (var linea in lineas)
        {
            var codArticuloLinea = PrimerValor(linea, "CodArticulo", "CodigoArticulo");
            if (!string.Equals(Normalizar(codArticuloLinea), codigoArticuloBuscado, StringComparison.Ordinal))
                continue;

            var codTercero = PrimerValor(linea, campoCodTercero, campoCodigoTercero);
            if (codTerceroBuscado is not null && !string.Equals(Normalizar(codTercero), codTerceroBuscado, StringComparison.Ordinal))
                continue;

            var clave = ClaveDocumento(linea);
            // The lookup key is built from the line's trimmed third-party code as read, not
            // normalized. It only finds a header whose code has the same text up to letter case.
            var fecha = cabeceraPorClave.TryGetValue(codTercero + "|" + clave, out var f) ? f : null;
            var cantidad = ParsearDecimal(linea.GetString("Cantidad"));
            // A line whose Total is empty falls back to LineaNeta. Both missing gives an amount of
            // zero.
            var total = ParsearDecimal(PrimerValor(linea, "Total", "LineaNeta"));

            resultado.Add(new LineaVentaCompra { CodTercero = codTercero, Cantidad = cantidad, Total = total, Fecha = fecha });
        }
        return resultado;
    }

    /// <summary>
    /// Clave de un documento dentro de VenAlba/ComAlba y de VenAlbaLin/ComAlbaLin:
    /// el nº de albarán + la sección. Las cabeceras y sus líneas enlazan así.
    /// </summary>
    private static string ClaveDocumento(LookupRow fila)
    {
        // Worked case: number "123" and section "a" give "123|A". With neither present the key is
        // "|", which the header loop skips.
        var numero = PrimerValor(fila, "NumAlbaran", "NumeroAlbaran");
        var seccion = fila.GetString("Seccion").Trim();
        return (numero + "|" + seccion).ToUpperInvariant();
    }

    /// <summary>
    /// Parte el resto de la pregunta en (artículo, tercero) usando el primer marcador
    /// de la lista que aparece en él ("al cliente", "a la clienta", "al"...), buscando
    /// su última aparición.
    ///
    /// El relleno se limpia de cada una de las dos partes después de partir.
    /// </summary>
    private static (string Articulo, string Tercero) DividirEnDosPartes(string texto, string[] marcadores, string[] relleno)
    {
        // Markers are tried in list order. LastIndexOf takes the marker's last occurrence, so an
        // article name containing the marker word stays whole. Worked case: "cable al aire al
        // garcia" with " al " splits into "cable al aire" and "garcia".
        foreach (var marcador in marcadores)
        {
            var indice = texto.LastIndexOf(marcador, StringComparison.Ordinal);
            if (indice > 0)
            {
                // The filler is removed after splitting, so "el tornillo" becomes "tornillo" while
                // the marker itself is already gone.
                var articulo = LimpiarRelleno(texto.Substring(0, indice).Trim(), relleno);
                var tercero = LimpiarRelleno(texto.Substring(indice + marcador.Length).Trim(), relleno);
                // A marker that leaves either side empty once filler is removed is not accepted.
                // The next marker is tried instead.
                if (articulo.Length > 0 && tercero.Length > 0)
                {
                    return (articulo, tercero);
                }
            }
        }
        // Only when no marker gives two non-empty parts. The empty third party tells the caller
        // the split failed.
        return (texto, "");
    }

    /// <summary>
    /// Tries each field in order. A real DateTime is returned as is; text is parsed the Spanish way
    /// first (day before month), then with the invariant culture. A field whose text parses under
    /// neither culture is passed over for the next one, and null means none gave a date.
    /// </summary>
    private static DateTime? ObtenerFecha(LookupRow fila, params string[] campos)
    {
        foreach (var campo in campos)
        {
            var valor = fila[campo];
            if (valor is DateTime directo)
            {
                return directo;
            }
            var texto = valor?.ToString() ?? "";
            if (!string.IsNullOrWhiteSpace(texto))
            {
                if (DateTime.TryParse(texto, CulturaImporte, System.Globalization.DateTimeStyles.None, out var parsed))
                {
                    return parsed;
                }
                if (DateTime.TryParse(texto, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out parsed))
                {
                    return parsed;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// A candidate counts as existing only if ObtenerCampos reports at least one field for it. Null
    /// means none of the names did.
    /// </summary>
    private string? ResolverNombreTabla(params string[] candidatos)
    {
        foreach (var candidato in candidatos)
        {
            if (_generico.ObtenerCampos(candidato).Count > 0)
            {
                return candidato;
            }
        }
        return null;
    }

    /// <summary>
    /// Chooses the supplier table when the raw capture holds a supplier word, and the customer
    /// table otherwise. It then reports the town of the resolved row.
    /// </summary>
    private RespuestaAsistente ResponderPoblacion(string textoEntidad, string capturaCompleta)
    {
        if (string.IsNullOrWhiteSpace(textoEntidad))
        {
            return new RespuestaAsistente
            {
                Mensaje = SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.PoblacionQueEntidad", "¿La población de qué cliente o proveedor? Dime el nombre o el código.")
            };
        }

        var palabrasProveedor = CargarLista("Asistente.Palabra.Proveedor", FallbackPalabraProveedor);
        // The check is a substring test on the raw capture, so "proveedora" also selects
        // suppliers.
        var esProveedor = palabrasProveedor.Any(p => capturaCompleta.Contains(p, StringComparison.Ordinal));
        var tabla = esProveedor ? "Proveedores" : "Clientes";
        var tipo = esProveedor ? TipoProveedoresCap() : TipoClientesCap();
        var campoCodigo1 = esProveedor ? "CodProveedor" : "CodCliente";
        var campoCodigo2 = esProveedor ? "CodigoProveedor" : "CodigoCliente";

        var maestros = _generico.ObtenerRegistros(tabla);
        if (maestros.Count == 0)
        {
            return new RespuestaAsistente { Mensaje = string.Format(SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.NoTablaGenerica", "No he podido leer la tabla de {0}."), tipo) };
        }

        // {0} of the template receives the code of each suggestion, as in the other responders.
        var b = (esProveedor ? DeProveedor("") : DeCliente("")) with { PlantillaPregunta = SolvaDor.Shared.I18n.LanguageService.T("Asistente.Plantilla.Poblacion", "en que poblacion esta {0}") };
        var encontrados = BuscarPorTexto(maestros, textoEntidad, campoCodigo1, campoCodigo2, "Nombre", "NombreFiscal");
        var tipoEntidad = esProveedor ? TipoProveedor() : TipoCliente();
        if (encontrados.Count == 0)
        {
            return NoEncontrado(maestros, textoEntidad, b);
        }
        if (encontrados.Count > 1)
        {
            return Ambiguo(encontrados, textoEntidad, b);
        }

        var fila = encontrados[0];
        var codigo = PrimerValor(fila, campoCodigo1, campoCodigo2);
        var nombre = PrimerValor(fila, "Nombre", "NombreFiscal");
        var poblacion = "";
        try
        {
            // The row's code goes to the address repository, and the address with the lowest
            // CodDireccion supplies the town. Any exception leaves the town empty, which yields
            // the "no population registered" message.
            var direcciones = _direcciones.ObtenerPorCliente(codigo);
            var sinPago = direcciones.OrderBy(d => d.CodDireccion).FirstOrDefault();
            poblacion = sinPago?.Poblacion ?? "";
        }
        catch { }

        string mensaje;
        if (!string.IsNullOrWhiteSpace(poblacion))
        {
            mensaje = string.Format(
                SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.PoblacionConDatos", "El {0} \"{1}\" (código {2}) está en {3}."),
                tipoEntidad, nombre, codigo, poblacion);
        }
        else
        {
            mensaje = string.Format(
                SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.PoblacionSinDatos", "No tengo registrada la población del {0} \"{1}\" (código {2})."),
                tipoEntidad, nombre, codigo);
        }

        return new RespuestaAsistente { Mensaje = mensaje };
    }

    /// <summary>
    /// Finds a printable report by its menu title and returns an action carrying the report's file
    /// name. The menu file is parsed into a tree and flattened to its selectable nodes.
    /// </summary>
    private RespuestaAsistente ResponderImprimir(string textoInforme)
    {
        if (string.IsNullOrWhiteSpace(textoInforme))
        {
            return new RespuestaAsistente { Mensaje = SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.ImprimirQueInforme", "¿Qué informe o listado quieres imprimir? Dime su nombre.") };
        }

        // Null means no menu file could be found, and no parsing is attempted.
        var rutaMenu = LocalizarZNodeList();
        if (rutaMenu is null)
        {
            return new RespuestaAsistente { Mensaje = SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.NoCarpetaListados", "No he encontrado la carpeta de Listados (Znodelistmn.txt) para poder buscar informes.") };
        }

        List<ListadoTreeNode> planos;
        try
        {
            var parser = new ZNodeListParser();
            // Parsing failures are reported with their message. They are not left to the general
            // catch in Interpretar.
            planos = Aplanar(parser.ParseFile(rutaMenu)).ToList();
        }
        catch (Exception ex)
        {
            return new RespuestaAsistente { Mensaje = string.Format(SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.NoLeerListados", "No he podido leer la lista de informes. Motivo: {0}"), ex.Message) };
        }

        var buscado = Normalizar(textoInforme);
        // Titles lose symbols other than letters, digits, spaces, '-' and '_' and are then
        // normalized. A normalized exact title match wins; only when there is none are substring
        // matches used.
        var exactos = planos.Where(h => Normalizar(QuitarSimbolos(h.Title)) == buscado).ToList();
        var parciales = exactos.Count > 0
            ? exactos
            : planos.Where(h => Normalizar(QuitarSimbolos(h.Title)).Contains(buscado)).ToList();

        if (parciales.Count == 0)
        {
            return new RespuestaAsistente { Mensaje = string.Format(SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.InformeNoEncontrado", "No he encontrado ningún listado llamado \"{0}\". Puedes verlos todos en Listados."), textoInforme) };
        }
        if (parciales.Count > 1)
        {
            // At most eight titles are listed, followed by a line giving how many more matched.
            var lista = string.Join(Environment.NewLine, parciales.Take(8).Select(n => "  • " + n.Title));
            var extra = parciales.Count > 8 ? Environment.NewLine + string.Format(SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.AmbiguedadExtra", "  ... y {0} más."), parciales.Count - 8) : "";
            return new RespuestaAsistente
            {
                Mensaje = string.Format(SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.InformeAmbiguedad", "Hay {0} listados que coinciden. Sé más concreto:"), parciales.Count) + Environment.NewLine + lista + extra
            };
        }

        var encontrado = parciales[0];
        // The action carries the node's FileName, while the message shows its Title.
        return new RespuestaAsistente
        {
            Mensaje = string.Format(SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.AbriendoListado", "Abriendo \"{0}\"..."), encontrado.Title),
            Accion = new AccionAsistente
            {
                Tipo = TipoAccionAsistente.Imprimir,
                NombreListado = encontrado.FileName,
            }
        };
    }

    /// <summary>
    /// Depth-first, parents before children. Selectable nodes are returned at any depth, including
    /// those under non-selectable folders.
    /// </summary>
    private static IEnumerable<ListadoTreeNode> Aplanar(ListadoTreeNode nodo)
    {
        if (nodo.IsSelectable)
        {
            yield return nodo;
        }
        foreach (var hijo in nodo.Children)
        {
            foreach (var descendiente in Aplanar(hijo))
            {
                yield return descendiente;
            }
        }
    }

    private static string? LocalizarZNodeList()
        => DocumentoImpresionLegacyService.BuscarMenuDeListados();

    /// <summary>
    /// Letters, digits, whitespace, '-' and '_' survive. Normalizar later turns '-' into a space
    /// anyway.
    /// </summary>
    private static string QuitarSimbolos(string texto)
    {
        var sb = new StringBuilder();
        foreach (var c in texto)
        {
            if (char.IsLetterOrDigit(c) || char.IsWhiteSpace(c) || c == '-' || c == '_')
            {
                sb.Append(c);
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Opens a customer, supplier or article record, or a program window. A table word in the raw
    /// capture chooses where to look; without one, the tables are searched in turn.
    /// </summary>
    private RespuestaAsistente ResponderAbrir(string textoEntidad, string capturaCompleta)
    {
        if (string.IsNullOrWhiteSpace(textoEntidad))
        {
            return new RespuestaAsistente { Mensaje = SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.AbrirQueFicha", "¿La ficha de quién o de qué quieres abrir? Dime un cliente, un proveedor o un artículo.") };
        }

        var palabrasProveedor = CargarLista("Asistente.Palabra.Proveedor", FallbackPalabraProveedor);
        var palabrasArticulo = CargarLista("Asistente.Palabra.Articulo", FallbackPalabraArticulo);
        var palabrasCliente = CargarLista("Asistente.Palabra.Cliente", FallbackPalabraCliente);
        // The flags come from the raw capture with substring tests, so several can be true at
        // once. The checks below give suppliers priority, then articles, then customers.
        var esProveedor = palabrasProveedor.Any(p => capturaCompleta.Contains(p, StringComparison.Ordinal));
        var esArticulo = palabrasArticulo.Any(p => capturaCompleta.Contains(p, StringComparison.Ordinal));
        var esCliente = palabrasCliente.Any(p => capturaCompleta.Contains(p, StringComparison.Ordinal));

        // «abre clientes», «abre grupos de clientes»: la palabra de la tabla está en el propio texto,
        // que nombra una ventana del programa; se prueba antes que buscar la ficha.
        if (palabrasProveedor.Concat(palabrasArticulo).Concat(palabrasCliente).Any(p => textoEntidad.Contains(p, StringComparison.Ordinal))
            && AbrirVentanaDelPrograma(textoEntidad) is { } ventanaDelPrograma)
        {
            return ventanaDelPrograma;
        }

        // With a table word present, only that table is searched, and not finding anything gives
        // that table's own not-found reply.
        if (esProveedor)
        {
            // In non-silent mode the method never returns null, since every path builds a
            // response; hence the '!'.
            return AbrirEnProveedores(textoEntidad, silencioso: false)!;
        }
        if (esArticulo)
        {
            return AbrirEnArticulos(textoEntidad, silencioso: false)!;
        }
        if (esCliente)
        {
            return AbrirEnClientes(textoEntidad, silencioso: false)!;
        }

        // Silent mode returns null only when there are no matches. An ambiguous match in customers
        // is returned as it is, even if the text would match exactly in suppliers or articles.
        var respuesta = AbrirEnClientes(textoEntidad, silencioso: true);
        if (respuesta is null)
        {
            respuesta = AbrirEnProveedores(textoEntidad, silencioso: true);
        }
        if (respuesta is null)
        {
            respuesta = AbrirEnArticulos(textoEntidad, silencioso: true);
        }
        if (respuesta is null)
        {
            respuesta = AbrirVentanaDelPrograma(textoEntidad);
        }
        // Nothing matched in any table or window, so the reply offers the closest rows of all
        // three tables together, capped at MaximoSugerencias.
        return respuesta ?? NoEncontradoEnVariasTablas(
            string.Format(
                SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.NoEncontradoNinguno", "No he encontrado \"{0}\" ni en {1}, ni en {2}, ni en {3}, ni ninguna ventana del programa con ese nombre."),
                textoEntidad, TipoClientesCap(), TipoProveedoresCap(), TipoArticulosCap()),
            ParecidosDeVariasTablas(new[]
            {
                (_generico.ObtenerRegistros("Clientes"), DeCliente(SolvaDor.Shared.I18n.LanguageService.T("Asistente.Plantilla.AbrirCliente", "abre la ficha del cliente {0}"))),
                (_generico.ObtenerRegistros("Proveedores"), DeProveedor(SolvaDor.Shared.I18n.LanguageService.T("Asistente.Plantilla.AbrirProveedor", "abre la ficha del proveedor {0}"))),
                (_generico.ObtenerRegistros("Articulos"), DeArticulo(SolvaDor.Shared.I18n.LanguageService.T("Asistente.Plantilla.AbrirArticulo", "abre la ficha del articulo {0}"))),
            }, textoEntidad, MaximoSugerencias), SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.NiParecidoNada", "Ni nada que se parezca."));
    }

    /// <summary>
    /// "Abrir la ventana de pedidos" / "abre stock" / "compras": no está en ninguna
    /// tabla de Access, está en el catálogo de ventanas del programa
    /// (CatalogoVentanasPrograma).
    /// </summary>
    private static RespuestaAsistente? AbrirVentanaDelPrograma(string textoEntidad)
    {
        // Null means no window matched, so callers can go on to other searches. Several matches
        // give a list without an action.
        var coincidencias = CatalogoVentanasPrograma.Buscar(textoEntidad);
        if (coincidencias.Count == 0)
        {
            return null;
        }
        if (coincidencias.Count > 1)
        {
            var nombres = string.Join(", ", coincidencias.Select(c => "\"" + c.NombreMostrar + "\""));
            return new RespuestaAsistente
            {
                Mensaje = string.Format(
                    SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.VentanaAmbigua", "Hay varias ventanas que coinciden con \"{0}\": {1}. Escribe el nombre completo de la que quieras abrir."),
                    textoEntidad, nombres)
            };
        }

        var ventana = coincidencias[0];
        return new RespuestaAsistente
        {
            Mensaje = string.Format(SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.AbriendoVentana", "Abriendo \"{0}\"..."), ventana.NombreMostrar),
            Accion = new AccionAsistente { Tipo = TipoAccionAsistente.AbrirVentana, ClaveVentana = ventana.Clave },
        };
    }

    /// <summary>
    /// Silent mode only changes the zero-match case, where it returns null instead of a not-found
    /// reply.
    /// </summary>
    private RespuestaAsistente? AbrirEnClientes(string texto, bool silencioso)
    {
        var clientes = _generico.ObtenerRegistros("Clientes");
        var b = DeCliente(SolvaDor.Shared.I18n.LanguageService.T("Asistente.Plantilla.AbrirCliente", "abre la ficha del cliente {0}"));
        var encontrados = BuscarPorTexto(clientes, texto, "CodCliente", "CodigoCliente", "Nombre", "NombreFiscal");
        if (encontrados.Count == 0)
        {
            return silencioso ? null : NoEncontrado(clientes, texto, b);
        }
        if (encontrados.Count > 1)
        {
            return Ambiguo(encontrados, texto, b);
        }

        var codigo = PrimerValor(encontrados[0], "CodCliente", "CodigoCliente");
        var nombre = PrimerValor(encontrados[0], "Nombre", "NombreFiscal");
        return new RespuestaAsistente
        {
            Mensaje = MsgAbriendoFicha(TipoCliente(), nombre, codigo),
            Accion = new AccionAsistente { Tipo = TipoAccionAsistente.AbrirCliente, Codigo = codigo }
        };
    }

    private RespuestaAsistente? AbrirEnProveedores(string texto, bool silencioso)
    {
        var proveedores = _generico.ObtenerRegistros("Proveedores");
        var b = DeProveedor(SolvaDor.Shared.I18n.LanguageService.T("Asistente.Plantilla.AbrirProveedor", "abre la ficha del proveedor {0}"));
        var encontrados = BuscarPorTexto(proveedores, texto, "CodProveedor", "CodigoProveedor", "Nombre", "NombreFiscal");
        if (encontrados.Count == 0)
        {
            return silencioso ? null : NoEncontrado(proveedores, texto, b);
        }
        if (encontrados.Count > 1)
        {
            return Ambiguo(encontrados, texto, b);
        }

        var codigo = PrimerValor(encontrados[0], "CodProveedor", "CodigoProveedor");
        var nombre = PrimerValor(encontrados[0], "Nombre", "NombreFiscal");
        return new RespuestaAsistente
        {
            Mensaje = MsgAbriendoFicha(TipoProveedor(), nombre, codigo),
            Accion = new AccionAsistente { Tipo = TipoAccionAsistente.AbrirProveedor, Codigo = codigo }
        };
    }

    private RespuestaAsistente? AbrirEnArticulos(string texto, bool silencioso)
    {
        var articulos = _generico.ObtenerRegistros("Articulos");
        var b = DeArticulo(SolvaDor.Shared.I18n.LanguageService.T("Asistente.Plantilla.AbrirArticulo", "abre la ficha del articulo {0}"));
        var encontrados = BuscarPorTexto(articulos, texto, "CodArticulo", "CodigoArticulo", "Descripcion", "NombreArticulo");
        if (encontrados.Count == 0)
        {
            return silencioso ? null : NoEncontrado(articulos, texto, b);
        }
        if (encontrados.Count > 1)
        {
            return Ambiguo(encontrados, texto, b);
        }

        var codigo = PrimerValor(encontrados[0], "CodArticulo", "CodigoArticulo");
        var nombre = PrimerValor(encontrados[0], "Descripcion", "NombreArticulo");
        return new RespuestaAsistente
        {
            Mensaje = MsgAbriendoFicha(TipoArticulo(), nombre, codigo),
            Accion = new AccionAsistente { Tipo = TipoAccionAsistente.AbrirArticulo, Codigo = codigo }
        };
    }

    /// <summary>
    /// Recognises a question that starts with a table word and has text after it. Worked case:
    /// "cliente juan" gives FiltrarClientes with "juan". Customer words are tried first, then
    /// supplier, then article. The filter text is not cleaned of filler, so "cliente de madrid"
    /// filters by "de madrid".
    /// </summary>
    private static bool TryReconocerFiltroEntidad(string normalizada, out TipoAccionAsistente tipo, out string textoFiltro)
    {
        var palabrasCliente = CargarLista("Asistente.Palabra.Cliente", FallbackPalabraCliente);
        var palabrasProveedor = CargarLista("Asistente.Palabra.Proveedor", FallbackPalabraProveedor);
        var palabrasArticulo = CargarLista("Asistente.Palabra.Articulo", FallbackPalabraArticulo);

        if (TryExtraerPrefijo(normalizada, palabrasCliente, out textoFiltro) && textoFiltro.Length > 0)
        {
            tipo = TipoAccionAsistente.FiltrarClientes;
            return true;
        }
        if (TryExtraerPrefijo(normalizada, palabrasProveedor, out textoFiltro) && textoFiltro.Length > 0)
        {
            tipo = TipoAccionAsistente.FiltrarProveedores;
            return true;
        }
        if (TryExtraerPrefijo(normalizada, palabrasArticulo, out textoFiltro) && textoFiltro.Length > 0)
        {
            tipo = TipoAccionAsistente.FiltrarArticulos;
            return true;
        }

        tipo = TipoAccionAsistente.Ninguna;
        textoFiltro = "";
        return false;
    }

    /// <summary>
    /// Prefixes are tried in their given order. CargarLista has already sorted them longest first.
    /// The prefix must be followed by a space, so "clientes juan" does not match "cliente".
    /// </summary>
    private static bool TryExtraerPrefijo(string normalizada, string[] prefijos, out string resto)
    {
        foreach (var prefijo in prefijos)
        {
            if (normalizada.StartsWith(prefijo + " ", StringComparison.Ordinal))
            {
                resto = normalizada[prefijo.Length..].Trim();
                return true;
            }
        }
        resto = "";
        return false;
    }

    /// <summary>
    /// Any type other than the customer and supplier filters is named as articles in the message.
    /// </summary>
    private RespuestaAsistente ResponderFiltroEntidad(TipoAccionAsistente tipo, string textoFiltro)
    {
        var nombreTabla = tipo switch
        {
            TipoAccionAsistente.FiltrarClientes => TipoClientesCap(),
            TipoAccionAsistente.FiltrarProveedores => TipoProveedoresCap(),
            _ => TipoArticulosCap()
        };
        return new RespuestaAsistente
        {
            Mensaje = string.Format(
                SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.AbriendoFiltro", "Abriendo {0} filtrado por \"{1}\"..."),
                nombreTabla, textoFiltro),
            Accion = new AccionAsistente { Tipo = tipo, TextoFiltro = textoFiltro }
        };
    }

    // ---- Utilidades ----

    /// <summary>
    /// Separa por '|' la lista del idioma activo (o la de respaldo), normaliza cada
    /// entrada, descarta las vacías y la ordena de la más larga a la más corta para que
    /// el primer acierto sea el mejor.
    /// </summary>
    private static string[] CargarLista(string clave, string fallbackPipe)
    {
        // Entries are normalized, so "Artículo" and "articulo" are the same entry. An entry that
        // normalizes to nothing is dropped. The sort is stable, so entries of equal length keep
        // their written order.
        return OrdenarPorLongitud(SolvaDor.Shared.I18n.LanguageService.T(clave, fallbackPipe)
            .Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(Normalizar)
            .Where(p => p.Length > 0)
            .ToArray());
    }

    // Igual que CargarLista, pero a cada disparador que termina en una de las
    // preposiciones intercambiables (por defecto 'de|del|a|al') le añade las variantes
    // con las demás, para que "precio de/del/a/al" se reconozcan todas. Con menos de
    // dos preposiciones devuelve la lista tal cual.
    private static string[] CargarDisparadores(string clave, string fallbackPipe)
    {
        // Worked case: "precio de" has the last word "de", which is a preposition, so "precio
        // del", "precio a" and "precio al" are added. One-word triggers have no space and are left
        // alone. Variants already present are not duplicated, and the result is re-sorted longest
        // first.
        var simples = CargarLista(clave, fallbackPipe);
        var preposiciones = CargarLista("Asistente.PreposicionesIntercambiables", FallbackPreposicionesIntercambiables);
        if (preposiciones.Length < 2)
            return simples;
        var disparadores = new List<string>(simples);
        foreach (var disparador in simples)
        {
            var ultimoEspacio = disparador.LastIndexOf(' ');
            if (ultimoEspacio <= 0)
                continue;
            var prefijo = disparador[..ultimoEspacio];
            var ultimaPalabra = disparador[(ultimoEspacio + 1)..];
            if (!Array.Exists(preposiciones, p => string.Equals(p, ultimaPalabra, StringComparison.Ordinal)))
                continue;
            foreach (var alterna in preposiciones)
            {
                var candidata = prefijo + " " + alterna;
                if (!disparadores.Contains(candidata, StringComparer.Ordinal))
                    disparadores.Add(candidata);
            }
        }
        return OrdenarPorLongitud(disparadores.ToArray());
    }

    /// <summary>
    /// Marcadores que separan el artículo del tercero ("al cliente", "a la clienta",
    /// "al"...). Se rodean de espacios para que solo casen como palabras completas.
    /// </summary>
    private static string[] CargarMarcadores(string clave, string fallbackPipe)
    {
        // No length sort is done here, unlike CargarLista, so the order in the source string is
        // the order DividirEnDosPartes tries.
        return SolvaDor.Shared.I18n.LanguageService.T(clave, fallbackPipe)
            .Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(m => " " + Normalizar(m) + " ")
            .ToArray();
    }

    /// <summary>
    /// The customer and supplier labels default to the same constants used to detect those words in
    /// questions.
    /// </summary>
    private static string TipoCliente() => SolvaDor.Shared.I18n.LanguageService.T("Asistente.Tipo.Cliente", FallbackPalabraCliente);
    private static string TipoProveedor() => SolvaDor.Shared.I18n.LanguageService.T("Asistente.Tipo.Proveedor", FallbackPalabraProveedor);
    private static string TipoArticulo() => SolvaDor.Shared.I18n.LanguageService.T("Asistente.Tipo.Articulo", "artículo");
    private static string TipoClientes() => SolvaDor.Shared.I18n.LanguageService.T("Asistente.Tipo.Clientes", "clientes");
    private static string TipoProveedores() => SolvaDor.Shared.I18n.LanguageService.T("Asistente.Tipo.Proveedores", "proveedores");
    private static string TipoArticulos() => SolvaDor.Shared.I18n.LanguageService.T("Asistente.Tipo.Articulos", "artículos");
    private static string TipoClientesCap() => SolvaDor.Shared.I18n.LanguageService.T("Asistente.Tipo.ClientesCap", "Clientes");
    private static string TipoProveedoresCap() => SolvaDor.Shared.I18n.LanguageService.T("Asistente.Tipo.ProveedoresCap", "Proveedores");
    private static string TipoArticulosCap() => SolvaDor.Shared.I18n.LanguageService.T("Asistente.Tipo.ArticulosCap", "Artículos");
    private static string MsgAbriendoFicha(string tipo, string nombre, string codigo) =>
        string.Format(SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.AbriendoFicha", "Abriendo la ficha del {0} \"{1}\" (código {2})..."), tipo, nombre, codigo);

    /// <summary>
    /// Returns the first non-empty tier: exact code on either code field, exact name, name prefix,
    /// then name substring. A code hit hides every name hit. Worked case: searching "12" when one
    /// row's code is "12" returns only that row, even if several names contain "12". Empty search
    /// text returns nothing.
    /// </summary>
    private static List<LookupRow> BuscarPorTexto(List<LookupRow> filas, string texto, string campoCodigo1, string campoCodigo2, params string[] camposNombre)
    {
        var buscado = Normalizar(texto);
        if (buscado.Length == 0)
        {
            return new List<LookupRow>();
        }

        bool CoincideCodigo(LookupRow f)
        {
            var c1 = Normalizar(f.GetString(campoCodigo1));
            if (string.Equals(c1, buscado, StringComparison.Ordinal))
            {
                return true;
            }
            // The second code field is optional; an empty field name is skipped.
            return !string.IsNullOrEmpty(campoCodigo2)
                && string.Equals(Normalizar(f.GetString(campoCodigo2)), buscado, StringComparison.Ordinal);
        }

        var exactoCodigo = filas.Where(CoincideCodigo).ToList();
        if (exactoCodigo.Count > 0)
        {
            return exactoCodigo;
        }

        // The name of each row is the first non-empty of the name fields. Rows with no name drop
        // out of every name tier.
        var candidatos = filas.Select(f => (Fila: f, Nombre: Normalizar(PrimerValor(f, camposNombre)))).Where(x => x.Nombre.Length > 0).ToList();

        var exacto = candidatos.Where(x => x.Nombre == buscado).Select(x => x.Fila).ToList();
        if (exacto.Count > 0)
        {
            return exacto;
        }
        var inicio = candidatos.Where(x => x.Nombre.StartsWith(buscado, StringComparison.Ordinal)).Select(x => x.Fila).ToList();
        if (inicio.Count > 0)
        {
            return inicio;
        }
        // May be empty, and callers treat that as "not found" and go on to suggestions.
        return candidatos.Where(x => x.Nombre.Contains(buscado, StringComparison.Ordinal)).Select(x => x.Fila).ToList();
    }

    /// <summary>
    /// Comprueba si el texto empieza por alguno de los disparadores (o es solo el
    /// disparador). Si es así devuelve true, con lo que va detrás del disparador en
    /// capturaCompleta y eso mismo sin relleno en resto.
    /// </summary>
    private static bool TryExtraer(string normalizada, string[] disparadores, string[] relleno, out string resto, out string capturaCompleta)
    {
        // Triggers arrive longest first, so "cuanto stock hay de" is tried before "stock de". A
        // trigger must be followed by a space or be the whole text, so "precios del tornillo" does
        // not match "precio".
        foreach (var disparador in disparadores)
        {
            if (normalizada.StartsWith(disparador + " ", StringComparison.Ordinal))
            {
                // The capture keeps filler and table words for callers that need them, while resto
                // drops leading filler.
                capturaCompleta = normalizada[disparador.Length..].Trim();
                resto = LimpiarRelleno(capturaCompleta, relleno);
                return true;
            }
            if (normalizada.Equals(disparador, StringComparison.Ordinal))
            {
                capturaCompleta = "";
                resto = "";
                return true;
            }
        }
        resto = "";
        capturaCompleta = "";
        return false;
    }

    /// <summary>
    /// Le quita del principio las palabras sueltas de relleno. Las más largas van
    /// primero, para que "de la proveedora" no se descomponga en "de la" + "proveedora".
    /// </summary>
    private static string LimpiarRelleno(string texto, string[] relleno)
    {
        // Each pass removes the first matching entry from the start and then rescans from the
        // longest entry. The loop stops at the first word that is not filler. Worked case: "la
        // ficha de los tornillos" loses "la ficha de", then "los", leaving "tornillos". Text that
        // is only filler becomes empty.
        texto = texto.Trim();
        bool cambio = true;
        while (cambio && texto.Length > 0)
        {
            cambio = false;
            foreach (var r in relleno)
            {
                if (texto.StartsWith(r + " ", StringComparison.Ordinal))
                {
                    texto = texto[r.Length..].Trim();
                    cambio = true;
                    break;
                }
                if (texto.Equals(r, StringComparison.Ordinal))
                {
                    texto = "";
                    cambio = true;
                    break;
                }
            }
        }
        return texto.Trim();
    }

    /// <summary>
    /// OrderByDescending is stable, so values of equal length keep their incoming order.
    /// </summary>
    private static string[] OrdenarPorLongitud(params string[] valores) => valores.OrderByDescending(v => v.Length).ToArray();

    /// <summary>
    /// Quita acentos y diacríticos, pasa todo a minúsculas y deja la pregunta en letras
    /// y números con espacios sencillos entre ellos.
    /// </summary>
    private static string Normalizar(string texto)
    {
        // Worked case: "Tornillería, S.L." becomes "tornilleria s l". Every character that is not
        // a letter, digit or space becomes a space, so "M-6" turns into "m 6". Runs of spaces then
        // collapse to one.
        if (string.IsNullOrWhiteSpace(texto))
        {
            return "";
        }
        var sinAcentos = QuitarAcentos(texto.ToLowerInvariant().Trim());
        var solo = Regex.Replace(sinAcentos, @"[^\p{L}\p{Nd}\s]", " ");
        return Regex.Replace(solo, @"\s+", " ").Trim();
    }

    private static string QuitarAcentos(string texto)
    {
        // FormD splits an accented letter into its base letter plus a combining mark. The marks
        // are dropped and the rest recomposed. That turns "ñ" into "n", which is why phrases here
        // are written "manana" and "ano".
        var descompuesto = texto.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder();
        foreach (var car in descompuesto)
        {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(car) != System.Globalization.UnicodeCategory.NonSpacingMark)
            {
                sb.Append(car);
            }
        }
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>
    /// Returns the first field whose value is not blank, trimmed. If all are blank it returns an
    /// empty string.
    /// </summary>
    private static string PrimerValor(LookupRow fila, params string[] campos)
    {
        foreach (var campo in campos)
        {
            var valor = fila.GetString(campo);
            if (!string.IsNullOrWhiteSpace(valor))
            {
                return valor.Trim();
            }
        }
        return "";
    }

    /// <summary>
    /// Acepta tanto "123.45" (formato con punto, esperado en estas columnas) como
    /// "123,45" o "1.234,56" (formato al estilo europeo).
    /// </summary>
    private static decimal ParsearDecimal(string? texto)
    {
        // Whichever of ',' and '.' comes last is the decimal separator. Worked cases: "1.234,56"
        // has its comma last, giving 1234.56; "1,234.56" has its dot last, giving 1234.56; a lone
        // comma as in "123,45" is decimal, giving 123.45. A lone dot is also read as decimal, so
        // "1.234" gives 1.234. Text that still fails to parse gives 0.
        if (string.IsNullOrWhiteSpace(texto))
        {
            return 0m;
        }
        var limpio = texto.Trim();
        var ultimaComa = limpio.LastIndexOf(',');
        var ultimoPunto = limpio.LastIndexOf('.');
        char separadorDecimal;
        char separadorMiles;
        if (ultimaComa >= 0 && ultimoPunto >= 0)
        {
            separadorDecimal = ultimaComa > ultimoPunto ? ',' : '.';
            separadorMiles = ultimaComa > ultimoPunto ? '.' : ',';
        }
        else if (ultimaComa >= 0)
        {
            separadorDecimal = ',';
            separadorMiles = '.';
        }
        else
        {
            separadorDecimal = '.';
            separadorMiles = ',';
        }
        var sinMiles = limpio.Replace(separadorMiles.ToString(), "", StringComparison.Ordinal).Replace(separadorDecimal, '.');
        return decimal.TryParse(sinMiles, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var valor) ? valor : 0m;
    }

    // Mes/día/año en inglés de EE. UU.; día/mes/año en el resto de idiomas.
    private static string FormatearFecha(DateTime fecha)
    {
        // Only an exact "en-US" culture gets month-first order. The invariant culture keeps '/' as
        // the literal separator.
        var patron = SolvaDor.Shared.I18n.LanguageService.CurrentCulture == "en-US" ? "MM/dd/yyyy" : "dd/MM/yyyy";
        return fecha.ToString(patron, System.Globalization.CultureInfo.InvariantCulture);
    }

    // Importe con los separadores del idioma activo; el símbolo del euro va delante en en-US.
    private static string FormatearImporte(decimal valor)
    {
        // Worked case: 1234.5 shows as "1.234,50 €" in Spanish and "€1,234.50" in en-US.
        var culturaActual = ObtenerCulturaNumerica(SolvaDor.Shared.I18n.LanguageService.CurrentCulture);
        var numero = valor.ToString("N2", culturaActual);
        return SolvaDor.Shared.I18n.LanguageService.CurrentCulture == "en-US" ? "€" + numero : numero + " €";
    }

    /// <summary>
    /// Four cultures are mapped by name, and any other falls back to Spanish. A culture the machine
    /// does not know also falls back to Spanish instead of throwing.
    /// </summary>
    private static System.Globalization.CultureInfo ObtenerCulturaNumerica(string culture)
    {
        try
        {
            return culture switch
            {
                "en-US" => System.Globalization.CultureInfo.GetCultureInfo("en-US"),
                "fr-FR" => System.Globalization.CultureInfo.GetCultureInfo("fr-FR"),
                "ca-ES" => System.Globalization.CultureInfo.GetCultureInfo("ca-ES"),
                "gl-ES" => System.Globalization.CultureInfo.GetCultureInfo("gl-ES"),
                _ => CulturaImporte
            };
        }
        catch (System.Globalization.CultureNotFoundException)
        {
            return CulturaImporte;
        }
    }

    /// <summary>Cantidades de stock y similar: sin decimales cuando no los lleva (un 12 no se queda en 12,00).</summary>
    private static string FormatearCantidad(decimal valor)
    {
        // "#,0.###" keeps grouping and up to three decimals. 12 shows as "12" and 1234.5 as
        // "1.234,5" in Spanish.
        var culturaActual = ObtenerCulturaNumerica(SolvaDor.Shared.I18n.LanguageService.CurrentCulture);
        return valor.ToString("#,0.###", culturaActual);
    }

    /// <summary>
    /// Adds up an article's stock over all its stock rows. It then adds a per-warehouse breakdown
    /// or a location, plus the two forecast fields when they are non-zero.
    /// </summary>
    private RespuestaAsistente ResponderStock(string textoArticulo)
    {
        if (string.IsNullOrWhiteSpace(textoArticulo))
        {
            return new RespuestaAsistente
            {
                Mensaje = SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.StockQueArticulo", "¿Cuánto stock hay de qué artículo? Dime el nombre o el código.")
            };
        }
        var articulos = _generico.ObtenerRegistros("Articulos");
        if (articulos.Count == 0)
        {
            return new RespuestaAsistente { Mensaje = SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.NoTablaArticulos", "No he podido leer la tabla de Artículos.") };
        }
        var b = DeArticulo(SolvaDor.Shared.I18n.LanguageService.T("Asistente.Plantilla.Stock", "cuanto stock hay de {0}"));
        var encontrados = BuscarPorTexto(articulos, textoArticulo, "CodArticulo", "CodigoArticulo", "Descripcion", "NombreArticulo");
        if (encontrados.Count == 0)
        {
            return NoEncontrado(articulos, textoArticulo, b);
        }
        if (encontrados.Count > 1)
        {
            return Ambiguo(encontrados, textoArticulo, b);
        }

        var articulo = encontrados[0];
        var codArticulo = PrimerValor(articulo, "CodArticulo", "CodigoArticulo");
        var descripcion = PrimerValor(articulo, "Descripcion", "NombreArticulo");

        // Tries the three table names in order and uses the first that has fields.
        var tablaStocks = ResolverNombreTabla("Stocks", "Stock", "Existencias");
        if (tablaStocks is null)
        {
            return new RespuestaAsistente { Mensaje = SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.NoTablaStocks", "No he podido leer la tabla de Stocks.") };
        }

        // El artículo puede tener una ficha de existencias en cada almacén: se suman todas.
        var filas = _generico.ObtenerRegistrosFiltrados(tablaStocks, "CodArticulo", codArticulo);
        if (filas.Count == 0)
        {
            return new RespuestaAsistente
            {
                Mensaje = string.Format(
                    SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.StockSinFilas", "El artículo \"{0}\" (código {1}) no tiene ninguna ficha de stock — nunca se le ha dado entrada en ningún almacén."),
                    descripcion, codArticulo)
            };
        }

        // viene adds up PrevisionVentas, reported as stock committed to sales. esperado adds up
        // PrevisionCompras, reported as stock expected from suppliers.
        decimal stockTotal = 0, viene = 0, esperado = 0;
        var porAlmacen = new List<(string Almacen, decimal Actual, string Localizacion)>();
        foreach (var fila in filas)
        {
            // The current stock of each row is the first non-empty of four fields, so tables that
            // name the column differently still add up.
            var actual = ParsearDecimal(PrimerValor(fila, "StockActual", "Stock", "Existencias", "Actual"));
            stockTotal += actual;
            viene += ParsearDecimal(fila.GetString("PrevisionVentas"));
            esperado += ParsearDecimal(fila.GetString("PrevisionCompras"));
            porAlmacen.Add((PrimerValor(fila, "CodAlmacen", "Almacen"), actual, fila.GetString("Localizacion").Trim()));
        }

        var sb = new StringBuilder();
        sb.Append(string.Format(
            SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.StockTotal", "Del artículo \"{0}\" (código {1}) hay {2} unidades en total."),
            descripcion, codArticulo, FormatearCantidad(stockTotal)));

        // Solo desglosa si hay más de una ficha o más de un almacén con stock.
        var conStock = porAlmacen.Where(a => a.Actual != 0).ToList();
        // Worked case: rows A with 10 and B with 0 give a total of 10 and, having two rows, the
        // breakdown "A: 10; B: 0", largest first. With a single row, only its location is added,
        // and only if its stock is not zero.
        if (porAlmacen.Count > 1 || conStock.Count > 1)
        {
            var desglose = new List<string>();
            foreach (var a in porAlmacen.OrderByDescending(a => a.Actual))
            {
                var loc = string.IsNullOrWhiteSpace(a.Localizacion) ? "" : " [" + a.Localizacion + "]";
                desglose.Add(a.Almacen + ": " + FormatearCantidad(a.Actual) + loc);
            }
            sb.Append(string.Format(
                SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.StockPorAlmacen", " Repartidas así — {0}."),
                string.Join("; ", desglose)));
        }
        else if (conStock.Count == 1 && !string.IsNullOrWhiteSpace(conStock[0].Localizacion))
        {
            sb.Append(string.Format(
                SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.StockLocalizacion", " Está en {0}."),
                conStock[0].Localizacion));
        }

        // Each forecast sentence appears only when its sum is not zero.
        if (viene != 0)
        {
            sb.Append(string.Format(
                SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.StockComprometido", " De esas, {0} están comprometidas en pedidos o albaranes sin facturar (previsión de ventas)."),
                FormatearCantidad(viene)));
        }
        if (esperado != 0)
        {
            sb.Append(string.Format(
                SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.StockEnCamino", " Y hay {0} pendientes de recibir de proveedor (previsión de compras)."),
                FormatearCantidad(esperado)));
        }

        return new RespuestaAsistente { Mensaje = sb.ToString() };
    }

    /// <summary>
    /// Adds up the unaccounted receipts of one customer or supplier. It reports the total, the
    /// overdue part with its oldest due date, and the next upcoming due date.
    /// </summary>
    private RespuestaAsistente ResponderDeuda(string textoTercero, bool esCliente)
    {
        if (string.IsNullOrWhiteSpace(textoTercero))
        {
            return new RespuestaAsistente
            {
                Mensaje = esCliente
                    ? SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.DeudaQueCliente", "¿Qué te debe qué cliente? Dime el nombre o el código.")
                    : SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.DeudaQueProveedor", "¿Qué le debes a qué proveedor? Dime el nombre o el código.")
            };
        }
        // On failure queja holds the not-found or ambiguity reply; the template's {0} receives
        // suggestion codes.
        if (!TryResolverTercero(textoTercero, esCliente, esCliente ? SolvaDor.Shared.I18n.LanguageService.T("Asistente.Plantilla.Deuda", "que me debe {0}") : SolvaDor.Shared.I18n.LanguageService.T("Asistente.Plantilla.DeudaProveedor", "cuanto le debo al proveedor {0}"), out var _, out var codigo, out var nombre, out var queja))
        {
            return queja!;
        }

        var tablaRecibos = esCliente ? "VenRecibos" : "ComRecibos";
        var campoCodigo = esCliente ? "CodCliente" : "CodProveedor";
        // Only checks that the receipt table exists; the rows are read filtered by code just
        // below.
        if (ResolverNombreTabla(tablaRecibos) is null)
        {
            return new RespuestaAsistente { Mensaje = string.Format(SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.NoTablaGenerica", "No he podido leer la tabla de {0}."), tablaRecibos) };
        }

        // "Pendiente" son los recibos que todavía no se han contabilizado.
        var pendientes = _generico.ObtenerRegistrosFiltrados(tablaRecibos, campoCodigo, codigo)
            .Where(r => !EsVerdadero(r, "Contabilizado"))
            .ToList();

        // No unaccounted receipts gives the "owes nothing" message, before any amounts are added
        // up.
        if (pendientes.Count == 0)
        {
            return new RespuestaAsistente
            {
                Mensaje = string.Format(esCliente
                    ? SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.DeudaCero", "El cliente \"{0}\" (código {1}) no tiene ningún recibo pendiente: no te debe nada.")
                    : SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.DeudaCeroProveedor", "Al proveedor \"{0}\" (código {1}) no le queda ningún recibo pendiente: no le debes nada."),
                    nombre, codigo)
            };
        }

        // Worked case: 100 due yesterday, 50 due next week and 20 with no date give a total of
        // 170, overdue 100 in one receipt, and next week's date as the next due date. A receipt
        // due today counts as overdue.
        var hoy = DateTime.Today;
        decimal total = 0, vencido = 0;
        int conVencimiento = 0;
        DateTime? masAntiguo = null, masProximo = null;
        foreach (var recibo in pendientes)
        {
            var importe = ParsearDecimal(recibo.GetString("Importe"));
            total += importe;
            // Falls back to FechaEmision when there is no due date. A receipt with neither date
            // adds to the total only.
            var vence = ObtenerFecha(recibo, "FechaVencimiento", "FechaEmision");
            if (vence is null) continue;
            if (vence.Value.Date <= hoy)
            {
                vencido += importe;
                conVencimiento++;
                if (masAntiguo is null || vence < masAntiguo) masAntiguo = vence;
            }
            else
            {
                if (masProximo is null || vence < masProximo) masProximo = vence;
            }
        }

        var sb = new StringBuilder();
        sb.Append(string.Format(esCliente
            ? SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.DeudaTotal", "El cliente \"{0}\" (código {1}) te debe {2}, en {3} recibo(s) pendiente(s).")
            : SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.DeudaTotalProveedor", "Al proveedor \"{0}\" (código {1}) le debes {2}, en {3} recibo(s) pendiente(s)."),
            nombre, codigo, FormatearImporte(total), pendientes.Count));
        if (conVencimiento > 0)
        {
            sb.Append(string.Format(
                SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.DeudaVencida", " De eso, {0} ya está VENCIDO ({1} recibo(s)), el más antiguo del {2}."),
                FormatearImporte(vencido), conVencimiento, masAntiguo.HasValue ? FormatearFecha(masAntiguo.Value) : "?"));
        }
        if (masProximo.HasValue)
        {
            sb.Append(string.Format(SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.DeudaProximo", " El próximo vencimiento es el {0}."), FormatearFecha(masProximo.Value)));
        }
        sb.Append(SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.DeudaComoLoSe", " (Cuento como pendiente lo que la Cartera cuenta como pendiente: los recibos sin contabilizar.)"));

        return new RespuestaAsistente { Mensaje = sb.ToString() };
    }

    /// <summary>
    /// Lists unaccounted customer receipts whose FechaVencimiento falls in the period read from the
    /// question. Receipts without that field are skipped; there is no fallback to the issue date
    /// here.
    /// </summary>
    private RespuestaAsistente ResponderVencimientos(string resto)
    {
        // despuesDeHoy is true only for the "already overdue" period, whose lower bound is
        // DateTime.MinValue.
        var (desde, hasta, periodo, despuesDeHoy) = InterpretarPeriodo(resto);
        var tablaRecibos = "VenRecibos"; // Solo se consultan los cobros de cliente.
        if (ResolverNombreTabla(tablaRecibos) is null)
        {
            return new RespuestaAsistente { Mensaje = string.Format(SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.NoTablaGenerica", "No he podido leer la tabla de {0}."), tablaRecibos) };
        }

        var todos = _generico.ObtenerRegistros(tablaRecibos);
        var vencen = new List<(LookupRow Fila, DateTime Vence, decimal Importe)>();
        foreach (var recibo in todos)
        {
            if (EsVerdadero(recibo, "Contabilizado"))
            {
                continue;
            }
            var vence = ObtenerFecha(recibo, "FechaVencimiento");
            if (vence is null)
            {
                continue;
            }
            var dia = vence.Value.Date;
            if (dia < desde || dia > hasta)
            {
                continue;
            }
            vencen.Add((recibo, dia, ParsearDecimal(recibo.GetString("Importe"))));
        }

        // The overdue period names only its upper bound, because its lower bound has no meaning to
        // the user.
        string textoPeriodo = despuesDeHoy ? string.Format(SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.VencePeriodoVencido", "vencido hasta el {0}"), FormatearFecha(hasta)) : string.Format(SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.VencePeriodo", "{0} (del {1} al {2})"), periodo, FormatearFecha(desde), FormatearFecha(hasta));
        if (vencen.Count == 0)
        {
            return new RespuestaAsistente { Mensaje = string.Format(SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.VenceNada", "No hay ningún recibo pendiente que venza {0}."), textoPeriodo) };
        }

        // Nombre de cada cliente: una sola lectura de la tabla y un diccionario,
        // no una consulta por recibo.
        var nombrePorCliente = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Codes are compared ignoring case, and the first row for a code keeps its name.
        foreach (var c in _generico.ObtenerRegistros("Clientes"))
        {
            var cod = PrimerValor(c, "CodCliente", "CodigoCliente");
            if (cod.Length > 0 && !nombrePorCliente.ContainsKey(cod))
                nombrePorCliente[cod] = PrimerValor(c, "Nombre", "NombreFiscal");
        }

        var totalPeriodo = vencen.Sum(x => x.Importe);
        var sb = new StringBuilder();
        sb.Append(string.Format(SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.VenceResumen", "Vencen {0} recibo(s) {1}, por un total de {2}:"), vencen.Count, textoPeriodo, FormatearImporte(totalPeriodo)));
        // Como mucho se listan veinte recibos, por fecha de vencimiento.
        foreach (var (recibo, dia, importe) in vencen.OrderBy(x => x.Vence).Take(20))
        {
            // Each listed receipt shows its own customer code mapped to a name. The code itself is
            // shown when the customer has no name or is not in the map.
            var cod = PrimerValor(recibo, "CodCliente", "CodigoCliente");
            var nombreCliente = nombrePorCliente.TryGetValue(cod, out var n) && n.Length > 0 ? n : cod;
            var factura = PrimerValor(recibo, "NumFactura", "NumeroFactura");
            sb.Append(Environment.NewLine);
            sb.Append(string.Format(SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.VenceLinea", "  • {0} — {1} — factura {2} — {3}"), FormatearFecha(dia), nombreCliente, factura, FormatearImporte(importe)));
        }
        // Only the first twenty lines are printed; this adds how many receipts were left out.
        if (vencen.Count > 20)
        {
            sb.Append(Environment.NewLine);
            sb.Append(string.Format(SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.VenceYMas", "  … y {0} más. Para verlos todos: Cartera → Efectos, filtrando por fecha de vencimiento."), vencen.Count - 20));
        }

        return new RespuestaAsistente { Mensaje = sb.ToString() };
    }

    /// <summary>
    /// Looks in customers first, then suppliers. The first table with any match decides the answer,
    /// so an ambiguous customer match is returned even when the text is exact in suppliers. It
    /// reports the phone or email asked for, plus the other one and, for phone questions, a fax.
    /// </summary>
    private RespuestaAsistente ResponderContacto(string textoEntidad, bool quiereCorreo)
    {
        if (string.IsNullOrWhiteSpace(textoEntidad))
        {
            return new RespuestaAsistente
            {
                Mensaje = quiereCorreo ? SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.ContactoQueCorreo", "¿El correo de quién? Dime el nombre o el código del cliente o del proveedor.") : SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.ContactoQueTelefono", "¿El teléfono de quién? Dime el nombre o el código del cliente o del proveedor.")
            };
        }

        foreach (var esCliente in new[] { true, false })
        {
            var tabla = esCliente ? "Clientes" : "Proveedores";
            var campoCodigo = esCliente ? "CodCliente" : "CodProveedor";
            var maestros = _generico.ObtenerRegistros(tabla);
            // The suggestion settings use the same code fields as the search below, so suggested
            // questions and matching read the same columns.
            var b = (esCliente ? DeCliente("") : DeProveedor("")) with { CampoCodigo2 = campoCodigo + "s", PlantillaPregunta = quiereCorreo ? SolvaDor.Shared.I18n.LanguageService.T("Asistente.Plantilla.Correo", "el correo de {0}") : SolvaDor.Shared.I18n.LanguageService.T("Asistente.Plantilla.Telefono", "el telefono de {0}") };
            var encontrados = BuscarPorTexto(maestros, textoEntidad, campoCodigo, campoCodigo + "s", "Nombre", "NombreFiscal");
            if (encontrados.Count == 0)
            {
                continue;
            }
            if (encontrados.Count > 1)
            {
                return Ambiguo(encontrados, textoEntidad, b);
            }

            var fila = encontrados[0];
            // The reported code comes from the first code field only.
            var codigo = PrimerValor(fila, campoCodigo);
            var nombre = PrimerValor(fila, "Nombre", "NombreFiscal");
            // Phone and email are each the first non-empty of several column spellings, so a row
            // filled under either spelling still answers.
            var telefono = PrimerValor(fila, "Telefono", "Teléfono", "Telefono1", "Movil");
            var correo = PrimerValor(fila, "Mail", "eMail", "Email", "E-Mail");
            var fax = PrimerValor(fila, "FAX", "Fax");
            var dato = quiereCorreo ? correo : telefono;
            var alternativo = quiereCorreo ? telefono : correo;
            var queEs = quiereCorreo ? SolvaDor.Shared.I18n.LanguageService.T("Asistente.Frag.Correo", "correo") : SolvaDor.Shared.I18n.LanguageService.T("Asistente.Frag.Telefono", "teléfono");
            var queEsElAlternativo = quiereCorreo ? SolvaDor.Shared.I18n.LanguageService.T("Asistente.Frag.Telefono", "teléfono") : SolvaDor.Shared.I18n.LanguageService.T("Asistente.Frag.Correo", "correo");

            var sb = new StringBuilder();
            // When the value asked for exists, the other contact value follows, and for phone
            // questions the fax too.
            if (dato.Length > 0)
            {
                sb.Append(string.Format(SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.ContactoDato", "El {0} de \"{1}\" (código {2}) es {3}."), queEs, nombre, codigo, dato));
                if (alternativo.Length > 0)
                {
                    sb.Append(string.Format(SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.ContactoOtro", " Su {0} es {1}."), queEsElAlternativo, alternativo));
                }
                if (!quiereCorreo && fax.Length > 0)
                {
                    sb.Append(string.Format(SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.ContactoFax", " Y tiene fax: {0}."), fax));
                }
            }
            else
            {
                // Si la ficha no tiene teléfono, se ofrece el de alguna dirección de envío,
                // avisando de que es el de ese domicilio y no necesariamente el de la empresa.
                if (!quiereCorreo)
                {
                    // Customers only: for suppliers this returns an empty string and the reply
                    // says no phone is stored.
                    var deDireccion = TelefonoDeAlgunaDireccion(codigo, esCliente);
                    if (deDireccion.Length > 0)
                    {
                        return new RespuestaAsistente
                        {
                            Mensaje = string.Format(
                                SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.ContactoSoloDireccion", "La ficha de \"{0}\" (código {1}) no tiene teléfono. En una de sus DIRECCIONES de envío hay {2}, que es el de ese domicilio, no necesariamente el de la empresa."),
                                nombre, codigo, deDireccion)
                        };
                    }
                }
                sb.Append(string.Format(SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.ContactoSinDato", "La ficha de \"{0}\" (código {1}) no tiene {2} guardado."), nombre, codigo, queEs));
                if (alternativo.Length > 0)
                {
                    sb.Append(string.Format(SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.ContactoOtro", " Su {0} es {1}."), queEsElAlternativo, alternativo));
                }
            }
            return new RespuestaAsistente { Mensaje = sb.ToString() };
        }

        // Neither table matched, so the closest customers and suppliers are offered together,
        // capped at MaximoSugerencias.
        var a = quiereCorreo ? SolvaDor.Shared.I18n.LanguageService.T("Asistente.Plantilla.Correo", "el correo de {0}") : SolvaDor.Shared.I18n.LanguageService.T("Asistente.Plantilla.Telefono", "el telefono de {0}");
        var sugeridos = ParecidosDeVariasTablas(new[]
        {
            (_generico.ObtenerRegistros("Clientes"), DeCliente(a)),
            (_generico.ObtenerRegistros("Proveedores"), DeProveedor(a)),
        }, textoEntidad, MaximoSugerencias);
        return NoEncontradoEnVariasTablas(
            string.Format(SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.NoEncontradoTercero", "No he encontrado ningún cliente ni proveedor que se llame \"{0}\"."), textoEntidad),
            sugeridos, SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.NiParecidoNada", "Ni nada que se parezca."));
    }

    /// <summary>
    /// Returns the trimmed phone of the first shipping address, in repository order, that has one.
    /// Any exception, or no such address, returns an empty string.
    /// </summary>
    private string TelefonoDeAlgunaDireccion(string codigo, bool esCliente)
    {
        if (!esCliente) return "";     // Las direcciones de envío son solo de clientes.
        try
        {
            foreach (var d in _direcciones.ObtenerPorCliente(codigo))
            {
                if (!string.IsNullOrWhiteSpace(d.Telefono))
                {
                    return d.Telefono.Trim();
                }
            }
        }
        catch { }
        return "";
    }

    /// <summary>
    /// "Cuánto le he vendido a [cliente] este año": suma las facturas de venta del
    /// cliente cuya fecha es del año pedido (o del actual).
    ///
    /// Los tickets que se canjearon por una factura a nombre del cliente están ya en esa
    /// factura: se detectan como sustituidos, no se suman y se dice cuántos son.
    /// </summary>
    private RespuestaAsistente ResponderVendidoAcumulado(string resto)
    {
        // Worked case: "garcia este ano" gives no explicit year, so the current year is used, and
        // the name text becomes "garcia".
        var (anyo, restoTexto) = SepararAnyo(resto);
        var año = anyo ?? DateTime.Today.Year;
        var año2 = año.ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (string.IsNullOrWhiteSpace(restoTexto)) return new RespuestaAsistente
            { Mensaje = SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.VendidoQueCliente", "¿Cuánto le has vendido a qué cliente? Dime el nombre o el código.") };

        // The year text is added after the template, so suggested questions keep the year that was
        // asked about.
        if (!TryResolverTercero(restoTexto, true,
                SolvaDor.Shared.I18n.LanguageService.T("Asistente.Plantilla.Vendido", "cuanto le he vendido a {0} en ") + año2,
                out _, out var codigo, out var nombre, out var queja)) return queja!;

        var tabla = ResolverNombreTabla("VenFacturas", "VenFactura", "VenFact");
        if (tabla is null) return new RespuestaAsistente
            { Mensaje = string.Format(SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.NoTablaGenerica", "No he podido leer la tabla de {0}."), SolvaDor.Shared.I18n.LanguageService.T("Asistente.Tipo.FacturasVentaCap", "Facturas de Venta")) };

        var filas = _generico.ObtenerRegistrosFiltrados(tabla, "CodCliente", codigo);
        // The replaced ticket numbers are read once and checked for every invoice below.
        var tickets = TicketsSustituidos();

        decimal total = 0, baseImponible = 0;
        int cuantas = 0, enTickets = 0;
        DateTime? primera = null, ultima = null;
        foreach (var f in filas)
        {
            var fecha = ObtenerFecha(f, "FechaFactura", "Fecha");
            // Only invoices with a readable date in the chosen year count; undated ones are left
            // out entirely.
            if (fecha is null || fecha.Value.Year != año) continue;
            var serie = PrimerValor(f, "NumSerieFactura");
            // An invoice whose series number is in the replaced-ticket set is counted in enTickets
            // and left out of both totals.
            if (serie.Length > 0 && tickets.Contains(serie)) { enTickets++; continue; }

            total += ParsearDecimal(f.GetString("Total"));
            // The net amount adds up to three tax bases, each taken from the first non-empty of
            // its field spellings.
            baseImponible += ParsearDecimal(PrimerValor(f, "BaseImponible1", "Base1", "BaseImponible"))
                  + ParsearDecimal(PrimerValor(f, "BaseImponible2", "Base2"))
                  + ParsearDecimal(PrimerValor(f, "BaseImponible3", "Base3"));
            cuantas++;
            if (primera is null || fecha < primera) primera = fecha;
            if (ultima is null || fecha > ultima) ultima = fecha;
        }

        if (cuantas == 0) return new RespuestaAsistente
            { Mensaje = string.Format(SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.VendidoNada", "Al cliente \"{0}\" (código {1}) no le has facturado nada en {2}."), nombre, codigo, año) };

        var sb = new StringBuilder();
        sb.Append(string.Format(
            SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.VendidoTotal", "Al cliente \"{0}\" (código {1}) le has facturado {2} en {3}, en {4} factura(s)."),
            nombre, codigo, FormatearImporte(total), año, cuantas));
        if (baseImponible > 0)
            sb.Append(string.Format(SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.VendidoBase", " Sin IVA son {0}."), FormatearImporte(baseImponible)));
        if (primera is not null && ultima is not null)
            sb.Append(string.Format(SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.VendidoDesdeHasta", " De la primera ({0}) a la última ({1})."), FormatearFecha(primera.Value), FormatearFecha(ultima.Value)));
        if (enTickets > 0)
            sb.Append(string.Format(SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.VendidoTicketsFuera", " No cuento {0} ticket(s) que se canjearon por una factura a su nombre: la venta ya está en la factura que los sustituyó, y sumarlos sería contarla dos veces."), enTickets));
        return new RespuestaAsistente { Mensaje = sb.ToString() };
    }

    /// <summary>
    /// Números de ticket que ya están sustituidos por una factura. Si no se pudiera
    /// leer se devuelve vacío y los tickets se suman.
    /// </summary>
    private HashSet<string> TicketsSustituidos()
    {
        // Any failure gives an empty set that compares ignoring case, so every ticket is then
        // added to the totals.
        try { return new AccessSustitucionesRepository().NumerosDeTicketsSustituidos(); }
        catch { return new HashSet<string>(StringComparer.OrdinalIgnoreCase); }
    }

    /// <summary>
    /// "Qué me falta por servir de [cliente]": pedidos del cliente en VenPrev con líneas
    /// pendientes de servir. Lo pendiente no se guarda suelto: es la cantidad pedida
    /// menos la servida.
    /// </summary>
    private RespuestaAsistente ResponderPendienteServir(string textoCliente)
    {
        // Lists the order lines of one customer that still have quantity left to deliver, oldest
        // orders first.
        if (string.IsNullOrWhiteSpace(textoCliente)) return new RespuestaAsistente
            { Mensaje = SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.ServirQueCliente", "¿Qué te falta por servir de qué cliente? Dime el nombre o el código.") };

        if (!TryResolverTercero(textoCliente, true,
                SolvaDor.Shared.I18n.LanguageService.T("Asistente.Plantilla.Servir", "que me falta por servir de {0}"),
                out _, out var codigo, out var nombre, out var queja)) return queja!;

        // Both the order header table and its lines must exist, or the "cannot read" message names
        // VenPrev.
        if (ResolverNombreTabla("VenPrev") is null || ResolverNombreTabla("VenPrevLin") is null)
            return new RespuestaAsistente { Mensaje = string.Format(SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.NoTablaGenerica", "No he podido leer la tabla de {0}."), "VenPrev") };

        // Only header rows whose Pedido field EsVerdadero reads as true count as orders.
        var pedidos = _generico.ObtenerRegistrosFiltrados("VenPrev", "CodCliente", codigo)
            .Where(p => EsVerdadero(p, "Pedido"))
            .ToList();
        if (pedidos.Count == 0) return new RespuestaAsistente
            { Mensaje = string.Format(SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.ServirSinPedidos", "El cliente \"{0}\" (código {1}) no tiene ningún pedido registrado."), nombre, codigo) };

        var pendientes = new List<(string Pedido, DateTime? Fecha, string Articulo, string Descripcion, decimal Falta)>();
        foreach (var pedido in pedidos)
        {
            var numero = PrimerValor(pedido, "Numero", "NumPedido", "NumPrev");
            // Orders with no number are skipped, since their lines cannot be fetched.
            if (numero.Length == 0) continue;
            var fecha = ObtenerFecha(pedido, "Fecha", "FechaPedido");
            // Lines are read one query per order, filtered by Numero.
            foreach (var linea in _generico.ObtenerRegistrosFiltrados("VenPrevLin", "Numero", numero))
            {
                // Las líneas llevan su cliente y su sección: se filtra también por ahí,
                // porque el mismo número puede repetirse en otra sección.
                var codLinea = PrimerValor(linea, "CodCliente", "CodigoCliente");
                // Lines with an empty customer code are kept; only a different, non-empty code
                // excludes a line. The section check below works the same way.
                if (codLinea.Length > 0
                    && !string.Equals(Normalizar(codLinea), Normalizar(codigo), StringComparison.Ordinal)) continue;
                var seccion = PrimerValor(linea, "Seccion");
                var seccionPedido = PrimerValor(pedido, "Seccion");
                if (seccion.Length > 0 && seccionPedido.Length > 0
                    && !string.Equals(Normalizar(seccion), Normalizar(seccionPedido), StringComparison.Ordinal)) continue;

                var cantidad = ParsearDecimal(PrimerValor(linea, "Cantidad"));
                var servida = ParsearDecimal(PrimerValor(linea, "CantidadServida", "Servida", "CantidadAlbaranada"));
                // Worked case: ordered 10 and served 4 leaves 6. A line served in full, or
                // over-served, is skipped.
                var falta = cantidad - servida;
                if (falta <= 0) continue;

                pendientes.Add((numero, fecha,
                    PrimerValor(linea, "CodArticulo", "CodigoArticulo"),
                    PrimerValor(linea, "Descripcion", "DescripcionArticulo"),
                    falta));
            }
        }

        if (pendientes.Count == 0) return new RespuestaAsistente
            { Mensaje = string.Format(SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.ServirNadaPendiente", "Al cliente \"{0}\" (código {1}) no le falta nada por servir: sus {2} pedido(s) están entregados."), nombre, codigo, pedidos.Count) };

        var sb = new StringBuilder();
        // Counts distinct order numbers with something left, ignoring case.
        int pedidosConPendiente = pendientes.Select(x => x.Pedido).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        sb.Append(string.Format(
            SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.ServirResumen", "Al cliente \"{0}\" (código {1}) le faltan por servir {2} línea(s) de {3} pedido(s):"),
            nombre, codigo, pendientes.Count, pedidosConPendiente));
        // Undated orders sort last, then by order number. At most twenty lines are printed.
        foreach (var p in pendientes.OrderBy(x => x.Fecha ?? DateTime.MaxValue).ThenBy(x => x.Pedido, StringComparer.OrdinalIgnoreCase).Take(20))
        {
            var desc = p.Descripcion.Length > 0 ? p.Descripcion : p.Articulo;
            var fechaTxt = p.Fecha.HasValue ? " (" + FormatearFecha(p.Fecha.Value) + ")" : "";
            sb.Append(Environment.NewLine);
            sb.Append(string.Format(SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.ServirLinea", "  • Pedido {0}{1} — {2} — faltan {3}"),
                p.Pedido, fechaTxt, desc, FormatearCantidad(p.Falta)));
        }
        if (pendientes.Count > 20)
        {
            sb.Append(Environment.NewLine);
            sb.Append(string.Format(SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.ServirYMas", "  … y {0} línea(s) más."), pendientes.Count - 20));
        }
        return new RespuestaAsistente { Mensaje = sb.ToString() };
    }

    /// <summary>
    /// Resuelve un texto a un cliente o un proveedor. Si no hay uno solo, devuelve false
    /// y deja en queja la respuesta de "no encontrado" o de ambigüedad.
    /// </summary>
    private bool TryResolverTercero(string texto, bool esCliente, string plantillaPregunta,
        out LookupRow? fila, out string codigo, out string nombre, out RespuestaAsistente? queja)
    {
        // All outputs are set first, so callers can read them after a false return.
        fila = null; codigo = ""; nombre = ""; queja = null;
        var tabla = esCliente ? "Clientes" : "Proveedores";
        var campoCodigo = esCliente ? "CodCliente" : "CodProveedor";
        var maestros = _generico.ObtenerRegistros(tabla);
        var b = (esCliente ? DeCliente("") : DeProveedor("")) with
            { CampoCodigo2 = campoCodigo + "s", PlantillaPregunta = plantillaPregunta };
        var encontrados = BuscarPorTexto(maestros, texto, campoCodigo, campoCodigo + "s", "Nombre", "NombreFiscal");
        if (encontrados.Count == 0) { queja = NoEncontrado(maestros, texto, b); return false; }
        if (encontrados.Count > 1) { queja = Ambiguo(encontrados, texto, b); return false; }
        fila = encontrados[0];
        // The code comes from the first code field only, matching the code used by the callers'
        // filtered reads.
        codigo = PrimerValor(fila, campoCodigo);
        nombre = PrimerValor(fila, "Nombre", "NombreFiscal");
        return true;
    }

    /// <summary>
    /// Lee un campo sí/no que puede venir como booleano, número, "true"/"false" o
    /// S/SI/Y.
    /// </summary>
    private static bool EsVerdadero(LookupRow fila, string campo)
    {
        // Worked cases: a bool is returned as is; null or blank is false; "true" or "false" are
        // parsed; a number is true when not zero, so "-1" is true and "0" false; otherwise only S,
        // SI or Y, in any case, are true.
        var valor = fila[campo];
        if (valor is bool b) return b;
        if (valor is null) return false;
        var texto = (valor.ToString() ?? "").Trim();
        if (texto.Length == 0) return false;
        if (bool.TryParse(texto, out var desdeTexto)) return desdeTexto;
        if (decimal.TryParse(texto, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var numero))
            return numero != 0;
        return texto.Equals("S", StringComparison.OrdinalIgnoreCase)
            || texto.Equals("SI", StringComparison.OrdinalIgnoreCase)
            || texto.Equals("Y", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Convierte la parte de fechas de una pregunta en un rango [desde, hasta] y una
    /// frase para nombrarlo: ya vencido, hoy, mañana, este mes / el que viene, o esta
    /// semana / la que viene (por defecto).
    /// </summary>
    private static (DateTime Desde, DateTime Hasta, string Periodo, bool DespuesDeHoy) InterpretarPeriodo(string resto)
    {
        // Checks run in order: "vencid", "hoy", "manana", "mes", then the week by default. The
        // text is already normalized, so "mañana" arrives as "manana".
        var hoy = DateTime.Today;
        var texto = resto ?? "";

        // "Facturas vencidas": todo lo que vence hasta hoy.
        if (texto.Contains("vencid", StringComparison.Ordinal))
        {
            // From DateTime.MinValue to today, so every past and current due date qualifies.
            return (DateTime.MinValue, hoy, SolvaDor.Shared.I18n.LanguageService.T("Asistente.Periodo.Vencido", "ya vencido"), true);
        }

        if (texto.Contains("hoy", StringComparison.Ordinal))
        {
            return (hoy, hoy, SolvaDor.Shared.I18n.LanguageService.T("Asistente.Periodo.Hoy", "hoy"), false);
        }

        if (texto.Contains("manana", StringComparison.Ordinal))
        {
            var m = hoy.AddDays(1);
            return (m, m, SolvaDor.Shared.I18n.LanguageService.T("Asistente.Periodo.Manana", "mañana"), false);
        }

        if (texto.Contains("mes", StringComparison.Ordinal))
        {
            // "que viene" or "proximo" moves the month forward by one.
            var proximo = texto.Contains("que viene", StringComparison.Ordinal) || texto.Contains("proximo", StringComparison.Ordinal);
            // Del día 1 al último día de este mes, o del mes que viene.
            var inicio = new DateTime(hoy.Year, hoy.Month, 1).AddMonths(proximo ? 1 : 0);
            // The month's last day is the day before the first of the next month, so a month's
            // real length is always respected.
            var fin = inicio.AddMonths(1).AddDays(-1);
            return (inicio, fin, proximo ? SolvaDor.Shared.I18n.LanguageService.T("Asistente.Periodo.MesQueViene", "el mes que viene") : SolvaDor.Shared.I18n.LanguageService.T("Asistente.Periodo.EsteMes", "este mes"), false);
        }

        // Por defecto, la semana actual (o la que viene), de lunes a domingo.
        var queVieneSemana = texto.Contains("que viene", StringComparison.Ordinal) || texto.Contains("proxima", StringComparison.Ordinal);
        // DayOfWeek counts Sunday as 0. Sunday maps to (0+6)%7 = 6 and Monday to 0. On a Wednesday
        // (3) the value is 2, so Monday is two days back.
        var diaSemana = ((int)hoy.DayOfWeek + 6) % 7; // lunes = 0 … domingo = 6
        // "que viene" or "proxima" moves the Monday-to-Sunday window one week forward.
        var lunes = hoy.AddDays(-diaSemana).AddDays(queVieneSemana ? 7 : 0);
        return (lunes, lunes.AddDays(6), queVieneSemana ? SolvaDor.Shared.I18n.LanguageService.T("Asistente.Periodo.SemanaQueViene", "la semana que viene") : SolvaDor.Shared.I18n.LanguageService.T("Asistente.Periodo.EstaSemana", "esta semana"), false);
    }

    /// <summary>
    /// Separa el año de la pregunta ("2025", "el año pasado") y quita las palabras de
    /// fecha ("este año", "en"...), devolviendo el resto para BuscarPorTexto. Solo cuenta
    /// como año un número de 4 cifras que empiece por 19 o 20.
    /// </summary>
    private static (int? Año, string Resto) SepararAnyo(string resto)
    {
        // Returns the year found, or null for "use the current year", with date words removed from
        // the name text.
        var t = (resto ?? "").Trim();
        int? anyo = null;
        // Only the first standalone four-digit year starting with 19 or 20 is taken, and it is cut
        // out of the text.
        var m = System.Text.RegularExpressions.Regex.Match(t, @"\b(19|20)\d{2}\b");
        if (m.Success)
        {
            anyo = int.Parse(m.Value, System.Globalization.CultureInfo.InvariantCulture);
            t = t.Remove(m.Index, m.Length);
        }
        else if (t.Contains("ano pasado", StringComparison.Ordinal) || t.Contains("anyo pasado", StringComparison.Ordinal))
        {
            anyo = DateTime.Today.Year - 1;
        }
        // Each phrase is replaced as a whole word wherever it appears, longer phrases first. The
        // single words "en" and "este" are removed even from inside a name.
        foreach (var palabra in new[] { "este ano", "este anyo", "el ano pasado", "ano pasado", "el anyo pasado", "anyo pasado", "en el ano", "en el anyo", "en", "este" })
        {
            t = System.Text.RegularExpressions.Regex.Replace(t, @"\b" + System.Text.RegularExpressions.Regex.Escape(palabra) + @"\b", " ");
        }
        return (anyo, System.Text.RegularExpressions.Regex.Replace(t, @"\s+", " ").Trim());
    }

    /// <summary>
    /// Bundles the labels, code fields, name fields and question template for article searches.
    /// Callers change the template with a with-expression.
    /// </summary>
    private static Busqueda DeArticulo(string plantillaPregunta) => new(
        TipoSingular: TipoArticulo(), TipoPlural: TipoArticulos(), CampoCodigo1: "CodArticulo", CampoCodigo2: "CodigoArticulo", CamposNombre: new[] { "Descripcion", "NombreArticulo" }, PlantillaPregunta: plantillaPregunta);

    private static Busqueda DeCliente(string plantillaPregunta) => new(
        TipoSingular: TipoCliente(), TipoPlural: TipoClientes(), CampoCodigo1: "CodCliente", CampoCodigo2: "CodigoCliente", CamposNombre: new[] { "Nombre", "NombreFiscal" }, PlantillaPregunta: plantillaPregunta);

    private static Busqueda DeProveedor(string plantillaPregunta) => new(
        TipoSingular: TipoProveedor(), TipoPlural: TipoProveedores(), CampoCodigo1: "CodProveedor", CampoCodigo2: "CodigoProveedor", CamposNombre: new[] { "Nombre", "NombreFiscal" }, PlantillaPregunta: plantillaPregunta);

    /// <summary>
    /// One value per search kind. It is read by NoEncontrado, Ambiguo, MasParecidos, ASugerencias
    /// and ListaEnTexto to label rows and build suggested questions.
    /// </summary>
    private sealed record Busqueda(
        string TipoSingular,
        string TipoPlural,
        string CampoCodigo1,
        string CampoCodigo2,
        string[] CamposNombre,
        string PlantillaPregunta);

    /// <summary>
    /// One sale or purchase delivery-note line reduced to what the price answers need. Fecha is
    /// null when no header matched the line.
    /// </summary>
    private sealed class LineaVentaCompra
    {
        public string CodTercero { get; init; } = "";
        public decimal Cantidad { get; init; }
        public decimal Total { get; init; }
        public DateTime? Fecha { get; init; }
    }

    /// <summary>
    /// Las filas que más se parecen al texto, por nombre o por código, de la más
    /// parecida a la menos; se usan para sugerir cuando no hay ninguna coincidencia.
    /// </summary>
    private static List<LookupRow> MasParecidos(List<LookupRow> filas, string texto, Busqueda b, int cuantos)
    {
        // Each row's score is the higher of its name and code similarity. Rows below
        // ParecidoMinimo are dropped; the rest are ordered by score, then by name ignoring case,
        // and cut to the given count.
        var buscado = Normalizar(texto);
        if (buscado.Length == 0 || filas.Count == 0)
        {
            return new List<LookupRow>();
        }
        return filas
            .Select(f => (Fila: f, Nombre: PrimerValor(f, b.CamposNombre), Codigo: PrimerValor(f, b.CampoCodigo1, b.CampoCodigo2)))
            .Select(x => (x.Fila, x.Nombre, Puntos: Math.Max(Parecido(buscado, Normalizar(x.Nombre)), Parecido(buscado, Normalizar(x.Codigo)))))
            .Where(x => x.Puntos >= ParecidoMinimo)
            .OrderByDescending(x => x.Puntos)
            .ThenBy(x => x.Nombre, StringComparer.OrdinalIgnoreCase)
            .Take(cuantos)
            .Select(x => x.Fila)
            .ToList();
    }

    /// <summary>
    /// 0 = no se parece en nada, 1 = idéntico. Si uno contiene al otro puntúa alto; si
    /// no, se compara palabra por palabra, de modo que "garcia juan" se parece a
    /// "juan garcia".
    /// </summary>
    private static double Parecido(string buscado, string candidato)
    {
        // Worked cases: "garcia" inside "garcia lopez" scores 0.90 + 0.09 × 6/12 = 0.945.
        // Otherwise words are compared: "garcia juan" against "juan garcia" gives 1 for each word,
        // averaging 1.
        if (buscado.Length == 0 || candidato.Length == 0)
        {
            return 0;
        }
        if (buscado == candidato)
        {
            return 1;
        }
        if (candidato.Contains(buscado, StringComparison.Ordinal))
        {
            return 0.90 + 0.09 * ((double)buscado.Length / candidato.Length);
        }
        if (buscado.Contains(candidato, StringComparison.Ordinal))
        {
            // The search text containing the candidate scores a little lower than the reverse. For
            // "garcia lopez sl" against "garcia lopez" it is 0.85 + 0.09 × 12/15 = 0.922.
            return 0.85 + 0.09 * ((double)candidato.Length / buscado.Length);
        }
        var palabrasBuscado = buscado.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var palabrasCandidato = candidato.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (palabrasBuscado.Length == 0 || palabrasCandidato.Length == 0)
        {
            return 0;
        }
        double suma = 0;
        foreach (var bp in palabrasBuscado)
        {
            double mejor = 0;
            foreach (var cp in palabrasCandidato)
            {
                mejor = Math.Max(mejor, ParecidoPalabras(bp, cp));
                if (mejor >= 1) break;
            }
            suma += mejor;
        }
        // Se penaliza un poco al candidato que tiene palabras de más.
        double puntos = suma / palabrasBuscado.Length;
        if (palabrasCandidato.Length > palabrasBuscado.Length)
        {
            double quedaDeMas = (double)(palabrasCandidato.Length - palabrasBuscado.Length) / palabrasCandidato.Length;
            puntos *= 1 - 0.25 * quedaDeMas;
        }
        return puntos;
    }

    /// <summary>
    /// Parecido entre dos palabras: 1 si son iguales; si una empieza por la otra
    /// ("telef" → "telefono"), entre 0.55 y 1 según la longitud; si no, según la
    /// distancia de edición.
    /// </summary>
    private static double ParecidoPalabras(string a, string b)
    {
        // Worked cases: "telef" is a prefix of "telefono", scoring 0.55 + 0.45 × 5/8 ≈ 0.83.
        // "tornilo" against "tornillo" is not a prefix, has distance 1 and length 8, and scores
        // 0.875.
        if (a == b) return 1;
        if (a.Length == 0 || b.Length == 0) return 0;
        if (b.StartsWith(a, StringComparison.Ordinal) || a.StartsWith(b, StringComparison.Ordinal))
        {
            int corto = Math.Min(a.Length, b.Length), largo = Math.Max(a.Length, b.Length);
            return 0.55 + 0.45 * ((double)corto / largo);
        }
        // Distancia de edición (Levenshtein) para cubrir errores de tecleo: cuanto más
        // distintas, más baja la puntuación.
        int dist = Distancia(a, b);
        int mayor = Math.Max(a.Length, b.Length);
        return Math.Max(0, 1 - dist / (double)mayor);
    }

    /// <summary>Distancia de edición (Levenshtein) clásica, dos filas rodantes.</summary>
    private static int Distancia(string a, string b)
    {
        // Only two rows of length b+1 are kept and swapped after each character of a. After the
        // loop, previa holds the last row, and its final cell is the distance.
        var previa = new int[b.Length + 1];
        var actual = new int[b.Length + 1];
        for (int j = 0; j <= b.Length; j++) previa[j] = j;
        for (int i = 1; i <= a.Length; i++)
        {
            actual[0] = i;
            for (int j = 1; j <= b.Length; j++)
            {
                int coste = a[i - 1] == b[j - 1] ? 0 : 1;
                actual[j] = Math.Min(Math.Min(actual[j - 1] + 1, previa[j] + 1), previa[j - 1] + coste);
            }
            (previa, actual) = (actual, previa);
        }
        return previa[b.Length];
    }

    /// <summary>
    /// Rows with neither code nor name are skipped. The label is "code — name" or whichever part
    /// exists. The template is formatted with the invariant culture, and {0} gets the code, or the
    /// name when there is no code.
    /// </summary>
    private static List<SugerenciaAsistente> ASugerencias(List<LookupRow> filas, Busqueda b)
    {
        var sugerencias = new List<SugerenciaAsistente>();
        foreach (var f in filas)
        {
            var codigo = PrimerValor(f, b.CampoCodigo1, b.CampoCodigo2);
            var nombre = PrimerValor(f, b.CamposNombre);
            if (codigo.Length == 0 && nombre.Length == 0)
            {
                continue;
            }
            var etiqueta = codigo.Length > 0 && nombre.Length > 0 ? codigo + " — " + nombre
                : codigo.Length > 0 ? codigo
                : nombre;
            // La pregunta sugerida lleva el código, que identifica la fila sin duda.
            var referencia = codigo.Length > 0 ? codigo : nombre;
            sugerencias.Add(new SugerenciaAsistente
            {
                Etiqueta = etiqueta,
                PreguntaSugerida = string.Format(System.Globalization.CultureInfo.InvariantCulture, b.PlantillaPregunta, referencia)
            });
        }
        return sugerencias;
    }

    /// <summary>
    /// Suggestions come from the whole table, not only from the tiered matches. With none above the
    /// threshold, the reply points to the full list of that type instead.
    /// </summary>
    private RespuestaAsistente NoEncontrado(List<LookupRow> filas, string texto, Busqueda b)
    {
        var parecidos = MasParecidos(filas, texto, b, MaximoSugerencias);
        var encabezado = string.Format(
            SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.NoEncontrado", "No he encontrado ningún {0} que se llame \"{1}\"."),
            b.TipoSingular, texto);
        if (parecidos.Count == 0)
        {
            return new RespuestaAsistente
            {
                Mensaje = encabezado + " " + string.Format(SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.NiParecido", "Ni ninguno que se parezca. Puedes verlos todos en {0}."), b.TipoPlural),
                WelbevioPuede = WelbevioPuedeIntentarlo.NoEncontrada,
            };
        }

        return new RespuestaAsistente
        {
            Mensaje = encabezado + " " + SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.QuizasEstos", "¿Alguno de estos? Pulsa uno y te lo contesto:") + Environment.NewLine + ListaEnTexto(parecidos, b),
            Sugerencias = ASugerencias(parecidos, b),
            WelbevioPuede = WelbevioPuedeIntentarlo.NoEncontrada,
        };
    }

    /// <summary>
    /// Rows are ordered by similarity to the text, then by name. The count in the message covers
    /// every candidate, but only MaximoSugerencias of them are listed and made clickable, with a
    /// note giving how many more there are.
    /// </summary>
    private RespuestaAsistente Ambiguo(List<LookupRow> candidatos, string texto, Busqueda b)
    {
        // Los candidatos que más se parecen a lo escrito van delante; a igualdad de
        // parecido, por orden alfabético del nombre.
        var buscado = Normalizar(texto);
        var ordenados = candidatos
            .OrderByDescending(f => Math.Max(
                Parecido(buscado, Normalizar(PrimerValor(f, b.CamposNombre))),
                Parecido(buscado, Normalizar(PrimerValor(f, b.CampoCodigo1, b.CampoCodigo2)))))
            .ThenBy(f => PrimerValor(f, b.CamposNombre), StringComparer.OrdinalIgnoreCase)
            .ToList();

        var encontrados = ordenados.Take(MaximoSugerencias).ToList();
        var extra = ordenados.Count > MaximoSugerencias ? Environment.NewLine + string.Format(SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.AmbiguedadExtra", "  ... y {0} más."), ordenados.Count - MaximoSugerencias) : "";
        return new RespuestaAsistente
        {
            Mensaje = string.Format(SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.Ambiguedad2", "Hay {0} {1} que coinciden. Pulsa el que quieras y te lo contesto:"), ordenados.Count, b.TipoPlural) + Environment.NewLine + ListaEnTexto(encontrados, b) + extra,
            Sugerencias = ASugerencias(encontrados, b)
        };
    }

    /// <summary>
    /// Los parecidos de varias tablas a la vez, mezclados y ordenados del más parecido
    /// al menos, hasta el máximo indicado.
    /// </summary>
    private static List<SugerenciaAsistente> ParecidosDeVariasTablas(
        IEnumerable<(List<LookupRow> Filas, Busqueda B)> fuentes, string texto, int cuantos)
    {
        // Each row keeps its own search settings, so a supplier suggestion uses the supplier
        // template even when mixed with customers. Scores from all tables share one ranking and
        // one cap.
        var buscado = Normalizar(texto);
        if (buscado.Length == 0)
        {
            return new List<SugerenciaAsistente>();
        }
        var puntuados = new List<(double Puntos, string Nombre, LookupRow Fila, Busqueda B)>();
        foreach (var (filas, b) in fuentes)
        {
            foreach (var f in filas)
            {
                var nombre = PrimerValor(f, b.CamposNombre);
                var puntos = Math.Max(
                    Parecido(buscado, Normalizar(nombre)),
                    Parecido(buscado, Normalizar(PrimerValor(f, b.CampoCodigo1, b.CampoCodigo2))));
                if (puntos >= ParecidoMinimo)
                {
                    puntuados.Add((puntos, nombre, f, b));
                }
            }
        }
        return puntuados
            .OrderByDescending(x => x.Puntos)
            .ThenBy(x => x.Nombre, StringComparer.OrdinalIgnoreCase)
            .Take(cuantos)
            .SelectMany(x => ASugerencias(new List<LookupRow> { x.Fila }, x.B))
            .ToList();
    }

    /// <summary>
    /// Builds the reply from a header plus either the given "nothing similar" text or a bullet list
    /// of the suggestion labels, and sets the not-found flag.
    /// </summary>
    private static RespuestaAsistente NoEncontradoEnVariasTablas(
        string cabecera, List<SugerenciaAsistente> sugerencias, string sinNada)
    {
        if (sugerencias.Count == 0)
        {
            return new RespuestaAsistente { Mensaje = cabecera + " " + sinNada, WelbevioPuede = WelbevioPuedeIntentarlo.NoEncontrada };
        }
        return new RespuestaAsistente
        {
            Mensaje = cabecera + " " + SolvaDor.Shared.I18n.LanguageService.T("Asistente.Msg.QuizasEstos", "¿Alguno de estos? Pulsa uno y te lo contesto:") + Environment.NewLine
                      + string.Join(Environment.NewLine, sugerencias.Select(g => "  • " + g.Etiqueta)),
            Sugerencias = sugerencias,
            WelbevioPuede = WelbevioPuedeIntentarlo.NoEncontrada
        };
    }

    /// <summary>
    /// When code or name is empty, the concatenation shows only the part that exists, without the
    /// dash.
    /// </summary>
    private static string ListaEnTexto(List<LookupRow> filas, Busqueda b)
    {
        return string.Join(Environment.NewLine, filas.Select(f =>
        {
            var codigo = PrimerValor(f, b.CampoCodigo1, b.CampoCodigo2);
            var nombre = PrimerValor(f, b.CamposNombre);
            return codigo.Length > 0 && nombre.Length > 0 ? "  • " + codigo + " — " + nombre : "  • " + codigo + nombre;
        }));
    }
}
