/*
 * Answers WhatsApp support messages for customers whose phone has access, and logs every exchange
 * through IDatosSoporteWhatsApp. Atender identifies the phone, settles which customer account is
 * meant when the phone belongs to several, interprets the text and sends it to one Responder*
 * method per intent. Those methods read sales lines, documents, pending receipts or orders and
 * build localized replies. A remembered account choice per phone is shared across calls under a
 * lock. A document resend is only prepared here; ConfirmarReenvio later logs the outcome and words
 * the final reply.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace SolvaDor.Shared.SoporteWhatsApp
{
    /// <summary>
    /// Stateful: the per-phone account choices live in this instance, so one instance must serve
    /// successive messages from the same phone for a choice to persist.
    /// </summary>
    public sealed class MotorSoporteWhatsApp
    {
        /// <summary>
        /// Lists show at most MaximoDocumentos items, and price answers at most MaximoArticulos
        /// groups; headers still give the full count.
        /// </summary>
        private const int MaximoDocumentos = 10;
        private const int MaximoArticulos = 5;
        /// <summary>
        /// Limits applied by Recortar when writing a log entry: 255 characters for the message and
        /// 128 for the message id.
        /// </summary>
        private const int MaximoMensajeRegistrado = 255;
        public const int MaximoIdMensaje = 128;
        /// <summary>
        /// Once ContarReenviosDesde reports 20 for the phone and the current date, ResponderReenvio
        /// refuses further resends until the next day.
        /// </summary>
        public const int MaximoReenviosAlDia = 20;
        /// <summary>
        /// Result strings written to the log by ConfirmarReenvio, separate from the
        /// ResultadoSoporte names that Atender logs.
        /// </summary>
        public const string ResultadoReenvioEnviado = "ReenvioEnviado";
        public const string ResultadoReenvioFallido = "ReenvioFallido";

        private readonly IDatosSoporteWhatsApp _datos;
        /// <summary>
        /// Translator taking a resource key and a default text; it must return a usable string,
        /// since its output often feeds string.Format with placeholders.
        /// </summary>
        private readonly Func<string, string, string> _t;
        private readonly CultureInfo _cultura;
        private readonly Func<DateTime> _ahora;
        private readonly Action<Exception>? _alFallar;
        private readonly string _origen;
        /// <summary>
        /// Maps the normalized incoming phone to the trimmed CodCliente chosen from a numbered
        /// list; compared ordinally, so it depends on NormalizarEntrante producing one form per
        /// phone.
        /// </summary>
        private readonly Dictionary<string, string> _clienteElegido = new(StringComparer.Ordinal);
        /// <summary>
        /// Guards _clienteElegido, since concurrent messages may read and update it at once.
        /// </summary>
        private readonly object _candado = new();

        public MotorSoporteWhatsApp(
            IDatosSoporteWhatsApp datos,
            Func<string, string, string>? traducir = null,
            CultureInfo? cultura = null,
            Func<DateTime>? ahora = null,
            Action<Exception>? alFallar = null,
            string origen = "WhatsApp")
        {
            // Only datos is required; the defaults below echo the default text untranslated,
            // format with es-ES, read the local clock and tag log entries "WhatsApp".
            _datos = datos ?? throw new ArgumentNullException(nameof(datos));
            _t = traducir ?? ((_, textoPorDefecto) => textoPorDefecto);
            _cultura = cultura ?? CultureInfo.GetCultureInfo("es-ES");
            _ahora = ahora ?? (() => DateTime.Now);
            _alFallar = alFallar;
            _origen = origen;
        }

        /// <summary>
        /// Never throws for data failures: any exception while answering yields the NoDisponible
        /// reply, and a failure while logging also replaces the answer with NoDisponible, so no
        /// reply goes out unlogged.
        /// </summary>
        public RespuestaSoporte Atender(string numero, string mensaje, string idMensaje = "")
        {
            var telefono = numero?.Trim() ?? string.Empty;
            // Stays null when access is denied or an error occurs, so the log then carries empty
            // customer and contact codes and an empty intent.
            ContactoWhatsApp contacto = null;
            var intencion = string.Empty;
            RespuestaSoporte respuesta;
            try
            {
                // Access is checked against the raw trimmed text, before normalization, and the
                // number logged below is that raw text too.
                var identificacion = ReglasAccesoWhatsApp.Identificar(telefono, _datos.LeerContactosConAcceso());
                if (identificacion.Resultado == ResultadoIdentificacion.SinAcceso)
                {
                    respuesta = SinAcceso();
                }
                else
                {
                    var normalizado = ReglasAccesoWhatsApp.NormalizarEntrante(telefono);
                    (contacto, var elecciones) = ResolverCliente(normalizado, identificacion.Contactos, mensaje);
                    if (elecciones != null)
                    {
                        intencion = nameof(ResultadoSoporte.ElegirCliente);
                        respuesta = elecciones;
                    }
                    else
                    {
                        var peticion = InterpreteWhatsApp.Interpretar(mensaje);
                        intencion = peticion.Intencion.ToString();
                        respuesta = Responder(contacto!, peticion, normalizado);
                    }
                }
            }
            catch (Exception error)
            {
                _alFallar?.Invoke(error);
                respuesta = NoDisponible();
            }

            try
            {
                // Runs after both the success and the error path, so every message, including
                // denied ones, gets one log entry.
                _datos.Registrar(new RegistroSoporte(
                    _ahora(),
                    Recortar(telefono, MaximoReenviosAlDia),
                    contacto?.CodCliente ?? string.Empty,
                    contacto?.CodContacto ?? string.Empty,
                    Recortar(mensaje?.Trim() ?? string.Empty, MaximoMensajeRegistrado),
                    intencion,
                    respuesta.Resultado.ToString(),
                    Recortar(respuesta.Reenvio?.NumeroVisible ?? string.Empty, 40),
                    respuesta.Reenvio?.Correo ?? string.Empty,
                    _origen,
                    Recortar(idMensaje, MaximoIdMensaje)));
            }
            catch (Exception error)
            {
                _alFallar?.Invoke(error);
                return NoDisponible();
            }

            return respuesta;
        }

        /// <summary>
        /// Logs the resend outcome, then builds the user reply; a logging failure is only reported
        /// to _alFallar and does not change the reply.
        /// </summary>
        public RespuestaSoporte ConfirmarReenvio(string numero, ReenvioDocumento reenvio, bool enviado)
        {
            try
            {
                _datos.Registrar(new RegistroSoporte(
                    _ahora(),
                    Recortar(ReglasAccesoWhatsApp.NormalizarEntrante(numero) ?? numero?.Trim() ?? string.Empty, MaximoReenviosAlDia),
                    reenvio.CodCliente,
                    string.Empty,
                    string.Empty,
                    nameof(IntencionWhatsApp.ReenviarDocumento),
                    enviado ? ResultadoReenvioEnviado : ResultadoReenvioFallido,
                    Recortar(reenvio.NumeroVisible, 40),
                    reenvio.Correo,
                    _origen,
                    string.Empty));
            }
            catch (Exception error)
            {
                _alFallar?.Invoke(error);
            }

            // A failed send is reported as NoDisponible with the document named; a successful one
            // as Contestado with the address shown through OcultarCorreo.
            if (!enviado)
            {
                return new RespuestaSoporte(
                    ResultadoSoporte.NoDisponible,
                    string.Format(_cultura, _t("SoporteWhatsApp.Resp.ReenvioFallo", "No he podido enviarte {0} {1}. Inténtalo más tarde."), NombreTipo(reenvio.Tipo), reenvio.NumeroVisible));
            }

            return new RespuestaSoporte(
                ResultadoSoporte.Contestado,
                string.Format(_cultura, _t("SoporteWhatsApp.Resp.Reenviado", "Te he enviado {0} {1} a {2}."), NombreTipo(reenvio.Tipo), reenvio.NumeroVisible, ReglasAccesoWhatsApp.OcultarCorreo(reenvio.Correo)));
        }

        /// <summary>
        /// Decides which customer account a phone speaks for, returning either that contact with a
        /// null reply or a reply to send instead. Order matters: a lone contact wins outright; a
        /// one-word "cambiar" or "cliente" forgets the stored choice; a stored choice still among
        /// the contacts is reused; then a bare number picks from the sorted list; anything else
        /// gets the list. While a choice is stored, replying "2" reaches the stored account and is
        /// interpreted, so switching needs "cambiar" first.
        /// </summary>
        private (ContactoWhatsApp Contacto, RespuestaSoporte Respuesta) ResolverCliente(
            string numero,
            IReadOnlyList<ContactoWhatsApp> contactos,
            string mensaje)
        {
            lock (_candado)
            {
                if (contactos.Count == 1)
                {
                    // Drops any stale choice so it cannot resurface if the phone later belongs to
                    // several customers again.
                    _clienteElegido.Remove(numero);
                    return (contactos[0], null!);
                }

                // Sorting by CodCliente ignoring case keeps the numbering stable between the list
                // message and the reply; e.g. codes "B02" and "a01" list as 1. a01, 2. B02, so "2"
                // picks B02.
                var varios = contactos
                    .OrderBy(c => c.CodCliente, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                var palabras = InterpreteWhatsApp.Palabras(mensaje);
                if (palabras.Count == 1 && palabras[0] is "cambiar" or "cliente")
                {
                    _clienteElegido.Remove(numero);
                }
                else if (_clienteElegido.TryGetValue(numero, out var elegido))
                {
                    // The stored code is matched against trimmed codes; if that customer no longer
                    // appears for this phone, the entry is forgotten and the flow continues as if
                    // none was stored.
                    var actual = varios.FirstOrDefault(c => string.Equals(c.CodCliente.Trim(), elegido, StringComparison.OrdinalIgnoreCase));
                    if (actual != null)
                    {
                        return (actual, null!);
                    }

                    _clienteElegido.Remove(numero);
                }

                // NumberStyles.None accepts digits only, no sign or spaces; values outside
                // 1..count, such as "0" or "7" with three accounts, fall through to the list.
                if (palabras.Count == 1 &&
                    int.TryParse(palabras[0], NumberStyles.None, CultureInfo.InvariantCulture, out var indice) &&
                    indice >= 1 &&
                    indice <= varios.Count)
                {
                    var elegido = varios[indice - 1];
                    _clienteElegido[numero] = elegido.CodCliente.Trim();
                    var texto = string.Format(
                        _cultura,
                        _t("SoporteWhatsApp.Resp.ClienteElegido", "De acuerdo, cuenta de {0}\nEscribe «cambiar» para elegir otra.\n\n{1}"),
                        Nombre(elegido),
                        TextoOpciones());
                    // Both values are set: the contact lets Atender log the chosen customer, while
                    // the non-null reply stops interpretation of the digit as a request.
                    return (elegido, new RespuestaSoporte(ResultadoSoporte.ClienteElegido, texto));
                }

                var opciones = new StringBuilder(_t("SoporteWhatsApp.Resp.ElegirCliente", "Este teléfono está en varios clientes. Responde con el número del que quieres consultar:"));
                for (var i = 0; i < varios.Count; i++)
                {
                    opciones.Append('\n').Append((i + 1).ToString(CultureInfo.InvariantCulture)).Append(". ").Append(Nombre(varios[i]));
                }
                // No contact is returned here, so the log entry for this message carries no
                // customer code.
                return (null!, new RespuestaSoporte(ResultadoSoporte.ElegirCliente, opciones.ToString()));
            }
        }

        /// <summary>
        /// Dispatches on the interpreted intent; any intent without its own case, including
        /// unrecognised text, gets NoEntendido plus the options list.
        /// </summary>
        private RespuestaSoporte Responder(ContactoWhatsApp contacto, PeticionWhatsApp peticion, string telefono)
        {
            switch (peticion.Intencion)
            {
                case IntencionWhatsApp.Menu:
                    return new RespuestaSoporte(
                        ResultadoSoporte.Menu,
                        string.Format(_cultura, _t("SoporteWhatsApp.Resp.Menu", "Hola, {0}. Cuenta de {1}\n\n{2}"), contacto.Nombre.Trim(), Nombre(contacto), TextoOpciones()));
                case IntencionWhatsApp.HablarConPersona:
                    return new RespuestaSoporte(ResultadoSoporte.Persona, TextoPersona());
                case IntencionWhatsApp.PrecioVendido:
                    return ResponderPrecio(contacto, peticion.Articulo ?? string.Empty);
                case IntencionWhatsApp.ListarDocumentos:
                    return ResponderLista(contacto, peticion);
                case IntencionWhatsApp.ReenviarDocumento:
                    return ResponderReenvio(contacto, peticion, telefono);
                case IntencionWhatsApp.FacturasPendientes:
                    return ResponderPendientes(contacto, peticion);
                case IntencionWhatsApp.EntregasPrevistas:
                    return ResponderEntregas(contacto, peticion);
                default:
                    return new RespuestaSoporte(
                        ResultadoSoporte.NoEntendido,
                        string.Format(_cultura, _t("SoporteWhatsApp.Resp.NoEntendido", "No te he entendido.\n\n{0}"), TextoOpciones()));
            }
        }

        /// <summary>
        /// Searches the customer's sales history, groups matching lines by article code (or
        /// description when the code is blank, ignoring case) and orders the groups by their most
        /// recent sale, undated lines counting as oldest. One group gets the full sale description;
        /// several get one line each with net unit price when computable, else list price, capped
        /// at five plus a hint to narrow the search.
        /// </summary>
        private RespuestaSoporte ResponderPrecio(ContactoWhatsApp contacto, string articuloBuscado)
        {
            var grupos = BuscarEnHistorial(_datos.LeerLineasVendidas(contacto.CodCliente), articuloBuscado)
                .GroupBy(l => (string.IsNullOrWhiteSpace(l.CodArticulo) ? l.Descripcion : l.CodArticulo).Trim(), StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(g => g.Max(l => l.Fecha ?? DateTime.MinValue))
                .ToList();
            if (grupos.Count == 0)
            {
                return new RespuestaSoporte(
                    ResultadoSoporte.NoEncontrado,
                    string.Format(_cultura, _t("SoporteWhatsApp.Resp.ArticuloNoEncontrado", "No encuentro «{0}» entre lo que te hemos vendido. Prueba con otra palabra o con el código."), articuloBuscado));
            }

            if (grupos.Count == 1)
            {
                var linea = UltimaVenta(grupos[0]);
                return new RespuestaSoporte(ResultadoSoporte.Contestado, DescribirVenta(linea));
            }

            var texto = new StringBuilder(string.Format(_cultura, _t("SoporteWhatsApp.Resp.VariosArticulos", "He encontrado {0} artículos. Última venta de cada uno:"), grupos.Count));
            foreach (var grupo in grupos.Take(MaximoArticulos))
            {
                var linea = UltimaVenta(grupo);
                var neto = NetoUnitario(linea);
                texto.Append("\n- ").Append(linea.Descripcion.Trim()).Append(": ")
                    .Append(Importe(neto ?? linea.Precio, linea.Moneda, true))
                    .Append(" (").Append(Fecha(linea.Fecha)).Append(')');
            }

            if (grupos.Count > MaximoArticulos)
            {
                texto.Append('\n').Append(_t("SoporteWhatsApp.Resp.AfinarArticulo", "Dime algo más del artículo para afinar."));
            }

            return new RespuestaSoporte(ResultadoSoporte.Contestado, texto.ToString());
        }

        /// <summary>
        /// Undated lines sort as oldest, so a dated sale is preferred when one exists; the sequence
        /// must not be empty.
        /// </summary>
        private static LineaVendida UltimaVenta(IEnumerable<LineaVendida> lineas)
        {
            return lineas.OrderByDescending(l => l.Fecha ?? DateTime.MinValue).First();
        }

        /// <summary>
        /// Builds a sentence from the latest sale: quantity with up to three decimals, list price,
        /// the first discount only when non-zero, then the net unit price, or a plain full stop
        /// when it cannot be computed.
        /// </summary>
        private string DescribirVenta(LineaVendida linea)
        {
            var texto = new StringBuilder(string.Format(
                _cultura,
                _t("SoporteWhatsApp.Resp.UltimaVenta", "La última venta de {0} fue el {1}, albarán {2}: {3} ud. a {4}"),
                NombreArticulo(linea),
                Fecha(linea.Fecha),
                linea.NumeroAlbaran.Trim(),
                linea.Cantidad.ToString("0.###", _cultura),
                Importe(linea.Precio, linea.Moneda, true)));
            if (linea.Descuento1 != 0m)
            {
                texto.Append(string.Format(
                    _cultura,
                    _t("SoporteWhatsApp.Resp.ConDescuento", " con un {0} % de descuento"),
                    linea.Descuento1.ToString("0.##", _cultura)));
            }

            var neto = NetoUnitario(linea);
            if (neto.HasValue)
            {
                texto.Append(string.Format(
                    _cultura,
                    _t("SoporteWhatsApp.Resp.Neto", ". Te quedó a {0} la unidad, sin IVA."),
                    Importe(neto.Value, linea.Moneda, true)));
            }
            else
            {
                texto.Append('.');
            }

            return texto.ToString();
        }

        /// <summary>
        /// Quotes the description and appends the code in parentheses only when there is one.
        /// </summary>
        private static string NombreArticulo(LineaVendida linea)
        {
            var descripcion = linea.Descripcion.Trim();
            var codigo = linea.CodArticulo.Trim();
            return codigo.Length == 0
                ? $"«{descripcion}»"
                : $"«{descripcion}» ({codigo})";
        }

        /// <summary>Precio unitario neto, calculado como la base imponible de la línea entre sus unidades.</summary>
        public static decimal? NetoUnitario(LineaVendida linea)
        {
            // Null for zero or negative quantities and for lines without a taxable base, which
            // avoids dividing by zero.
            if (linea.Cantidad <= 0 || linea.BaseImponible == null)
            {
                return null;
            }

            // Rounded to four decimals, midpoints away from zero; e.g. a base of 10 over 3 units
            // gives 3.3333, and 45 over 4 gives 11.25.
            return Math.Round(linea.BaseImponible.Value / linea.Cantidad, 4, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Keeps lines whose code-plus-description contains every search word; an empty or wordless
        /// search returns nothing rather than the whole history. Results are lazy, so the source is
        /// enumerated when the caller iterates.
        /// </summary>
        public static IEnumerable<LineaVendida> BuscarEnHistorial(IEnumerable<LineaVendida> lineas, string buscado)
        {
            var palabras = InterpreteWhatsApp.Palabras(buscado);
            if (palabras.Count == 0)
            {
                return Enumerable.Empty<LineaVendida>();
            }

            return lineas.Where(l =>
            {
                // Lines with zero or negative quantity never match.
                if (l.Cantidad <= 0)
                {
                    return false;
                }

                // Matching is by substring on the normalized words, not whole words, so "tor"
                // matches "tornillo".
                var texto = " " + string.Join(" ", InterpreteWhatsApp.Palabras(l.CodArticulo + " " + l.Descripcion)) + " ";
                // A word longer than three letters ending in "s" also matches without the s; e.g.
                // "tornillos" finds lines containing "tornillo".
                return palabras.All(p => texto.Contains(p, StringComparison.Ordinal) ||
                                         (p.Length > 3 && p.EndsWith('s') && texto.Contains(p[..^1], StringComparison.Ordinal)));
            });
        }

        /// <summary>
        /// Assumes the interpreter set TipoDocumento for this intent. Documents are ordered newest
        /// first, undated last, then filtered by year; a given number overrides ElUltimo, which
        /// keeps only the newest one.
        /// </summary>
        private RespuestaSoporte ResponderLista(ContactoWhatsApp contacto, PeticionWhatsApp peticion)
        {
            var tipo = peticion.TipoDocumento!.Value;
            var documentos = Ordenar(_datos.LeerDocumentos(contacto.CodCliente, tipo))
                .Where(d => peticion.Anio == null || d.Fecha?.Year == peticion.Anio)
                .ToList();
            if (peticion.NumeroDocumento != null)
            {
                documentos = documentos.Where(d => EsElNumero(d, peticion.NumeroDocumento)).ToList();
            }
            else if (peticion.ElUltimo)
            {
                documentos = documentos.Take(1).ToList();
            }

            if (documentos.Count == 0)
            {
                return NoEncontrado(tipo, peticion.NumeroDocumento);
            }

            // The header shows the full filtered count while at most ten documents are listed.
            var texto = new StringBuilder(string.Format(_cultura, _t("SoporteWhatsApp.Resp.ListaCabecera", "{0} ({1} en total):"), NombreTipoPlural(tipo), documentos.Count));
            foreach (var documento in documentos.Take(MaximoDocumentos))
            {
                texto.Append("\n- ").Append(DescribirDocumento(documento));
            }

            texto.Append("\n\n").Append(string.Format(_cultura, _t("SoporteWhatsApp.Resp.ComoReenviar", "Para recibir uno por correo, escribe: reenvíame {0} y su número."), NombreTipo(tipo)));
            return new RespuestaSoporte(
                ResultadoSoporte.Contestado,
                texto.ToString());
        }

        /// <summary>
        /// Answers only when ContestarPagosPendientes allows it; otherwise a fixed refusal is given
        /// without reading any receipts.
        /// </summary>
        private RespuestaSoporte ResponderPendientes(ContactoWhatsApp contacto, PeticionWhatsApp peticion)
        {
            if (!_datos.ContestarPagosPendientes())
            {
                return new RespuestaSoporte(ResultadoSoporte.PagosNoDisponibles, _t("SoporteWhatsApp.Resp.PagosNoDisponibles", "Por aquí no puedo informarte de pagos pendientes. Habla con tu contacto habitual."));
            }

            // Today's date is taken once so that filtering and the "(vencido)" marks use the same
            // day; a receipt is overdue only when its due date is strictly before today.
            var hoy = _ahora().Date;
            var recibos = _datos.LeerRecibosPendientes(contacto.CodCliente)
                .Where(r => peticion.NumeroDocumento == null ||
                            string.Equals(r.NumeroFactura.Trim(), peticion.NumeroDocumento, StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(r.NumeroVisible.Trim(), peticion.NumeroDocumento, StringComparison.OrdinalIgnoreCase))
                .Where(r => peticion.Anio == null || r.FechaVencimiento?.Year == peticion.Anio)
                .Where(r => !peticion.SoloVencidas || (r.FechaVencimiento != null && r.FechaVencimiento.Value.Date < hoy))
                .OrderBy(r => r.FechaVencimiento ?? DateTime.MaxValue)
                .ToList();
            if (recibos.Count == 0)
            {
                return new RespuestaSoporte(ResultadoSoporte.NoEncontrado, _t("SoporteWhatsApp.Resp.SinPendientes", "No me consta nada pendiente de pago en tu cuenta."));
            }

            // Currencies are normalized so blank counts as EUR and case is ignored; a total is
            // only shown when all receipts share one currency, as summing mixed currencies would
            // be meaningless.
            var monedas = recibos.Select(r => NormalizarMoneda(r.Moneda)).Distinct().ToList();
            var texto = new StringBuilder(monedas.Count == 1
                ? string.Format(_cultura, _t("SoporteWhatsApp.Resp.PendientesCabecera", "Recibos pendientes: {0}, por {1}:"), recibos.Count, Importe(recibos.Sum(r => r.Importe), monedas[0], false))
                : string.Format(_cultura, _t("SoporteWhatsApp.Resp.PendientesCabeceraSinTotal", "Recibos pendientes: {0}"), recibos.Count));
            foreach (var recibo in recibos.Take(MaximoDocumentos))
            {
                texto.Append("\n- ").Append(recibo.NumeroVisible.Trim())
                    .Append(" · ")
                    .Append(string.Format(_cultura, _t("SoporteWhatsApp.Resp.Vence", "vence el {0}"), Fecha(recibo.FechaVencimiento)))
                    .Append(" · ")
                    .Append(Importe(recibo.Importe, recibo.Moneda, false));
                if (recibo.FechaVencimiento.HasValue && recibo.FechaVencimiento.Value.Date < hoy)
                {
                    texto.Append(_t("SoporteWhatsApp.Resp.Vencido", " (vencido)"));
                }
            }

            if (recibos.Count > MaximoDocumentos)
            {
                texto.Append('\n').Append(string.Format(_cultura, _t("SoporteWhatsApp.Resp.YMas", "… y {0} más."), recibos.Count - MaximoDocumentos));
            }

            texto.Append("\n\n").Append(_t("SoporteWhatsApp.Resp.PendientesAviso", "Si lo has pagado hace poco, puede que aún no conste."));
            return new RespuestaSoporte(ResultadoSoporte.Contestado, texto.ToString());
        }

        /// <summary>
        /// With a number, reports that one order's state whether served or not; without, lists only
        /// unserved orders by expected delivery, undated ones last, capped at ten with a count of
        /// the rest.
        /// </summary>
        private RespuestaSoporte ResponderEntregas(ContactoWhatsApp contacto, PeticionWhatsApp peticion)
        {
            var pedidos = _datos.LeerPedidos(contacto.CodCliente);
            if (peticion.NumeroDocumento != null)
            {
                // Takes the first order whose trimmed number matches ignoring case; any further
                // matches are ignored.
                var pedido = pedidos.FirstOrDefault(p => string.Equals(p.Numero.Trim(), peticion.NumeroDocumento, StringComparison.OrdinalIgnoreCase));
                if (pedido == null)
                {
                    return NoEncontrado(TipoDocumentoWhatsApp.Pedido, peticion.NumeroDocumento);
                }

                return new RespuestaSoporte(
                    ResultadoSoporte.Contestado,
                    pedido.Servido
                        ? string.Format(_cultura, _t("SoporteWhatsApp.Resp.PedidoServido", "El pedido {0} ya está servido."), pedido.Numero.Trim())
                        : string.Format(_cultura, _t("SoporteWhatsApp.Resp.PedidoPendiente", "El pedido {0} está pendiente: {1}."), pedido.Numero.Trim(), TextoEntrega(pedido)));
            }

            var pendientes = pedidos.Where(p => !p.Servido)
                .OrderBy(p => p.FechaEntrega ?? DateTime.MaxValue)
                .ToList();
            if (pendientes.Count == 0)
            {
                return new RespuestaSoporte(ResultadoSoporte.NoEncontrado, _t("SoporteWhatsApp.Resp.SinEntregas", "No tienes pedidos pendientes de entrega."));
            }

            var texto = new StringBuilder(string.Format(_cultura, _t("SoporteWhatsApp.Resp.EntregasCabecera", "Pedidos pendientes de entrega: {0}"), pendientes.Count));
            foreach (var pedido in pendientes.Take(MaximoDocumentos))
            {
                texto.Append("\n- ").Append(pedido.Numero.Trim())
                    .Append(" · ")
                    .Append(TextoEntrega(pedido))
                    .Append(" · ")
                    .Append(Importe(pedido.Total, pedido.Moneda, false));
            }

            if (pendientes.Count > MaximoDocumentos)
            {
                texto.Append('\n').Append(string.Format(_cultura, _t("SoporteWhatsApp.Resp.YMas", "… y {0} más."), pendientes.Count - MaximoDocumentos));
            }

            return new RespuestaSoporte(ResultadoSoporte.Contestado, texto.ToString());
        }

        /// <summary>
        /// Gives the expected delivery date or a "no date" text.
        /// </summary>
        private string TextoEntrega(PedidoCliente pedido)
        {
            return pedido.FechaEntrega.HasValue
                ? string.Format(_cultura, _t("SoporteWhatsApp.Resp.EntregaPrevista", "entrega prevista el {0}"), Fecha(pedido.FechaEntrega))
                : _t("SoporteWhatsApp.Resp.SinFechaEntrega", "sin fecha de entrega");
        }

        /// <summary>
        /// Blank or null becomes "EUR"; anything else is trimmed and upper-cased, e.g. " eur"
        /// becomes "EUR".
        /// </summary>
        private static string NormalizarMoneda(string moneda)
        {
            var valor = moneda?.Trim() ?? string.Empty;
            return valor.Length == 0 ? "EUR" : valor.ToUpperInvariant();
        }

        /// <summary>
        /// Checks the phone's daily quota first, then picks the document by number or else the
        /// newest one. Several matches ask the user to choose, a missing address yields SinCorreo,
        /// and only a single match with an address yields ReenvioPreparado. Nothing is sent here;
        /// the attached ReenvioDocumento carries what ConfirmarReenvio needs afterwards.
        /// </summary>
        private RespuestaSoporte ResponderReenvio(ContactoWhatsApp contacto, PeticionWhatsApp peticion, string telefono)
        {
            // The phone here is the normalized number, and the quota is counted for the current
            // local day.
            if (_datos.ContarReenviosDesde(telefono, _ahora().Date) >= MaximoReenviosAlDia)
            {
                return new RespuestaSoporte(ResultadoSoporte.LimiteReenvios, _t("SoporteWhatsApp.Resp.LimiteReenvios", "Hoy ya has pedido muchos documentos. Vuelve a intentarlo mañana o habla con tu contacto habitual."));
            }

            var tipo = peticion.TipoDocumento!.Value;
            var documentos = Ordenar(_datos.LeerDocumentos(contacto.CodCliente, tipo)).ToList();
            var seleccion = peticion.NumeroDocumento != null
                ? documentos.Where(d => EsElNumero(d, peticion.NumeroDocumento)).ToList()
                : documentos.Take(1).ToList();
            if (seleccion.Count == 0)
            {
                return NoEncontrado(tipo, peticion.NumeroDocumento);
            }

            // Several documents can match because EsElNumero accepts the internal or the visible
            // number, and either may repeat across sections.
            if (seleccion.Count > 1)
            {
                var texto = new StringBuilder(_t("SoporteWhatsApp.Resp.Ambiguo", "Hay varios con ese número. Dime cuál:"));
                foreach (var documento in seleccion.Take(MaximoDocumentos))
                {
                    texto.Append("\n- ").Append(DescribirDocumento(documento));
                }
                return new RespuestaSoporte(ResultadoSoporte.Ambiguo, texto.ToString());
            }

            // The choice among the contact and the two customer addresses is left to
            // CorreoDestino; only a null result blocks the resend.
            var correo = ReglasAccesoWhatsApp.CorreoDestino(contacto, contacto.MailEnvioCliente, contacto.MailCliente);
            if (correo == null)
            {
                return new RespuestaSoporte(ResultadoSoporte.SinCorreo, _t("SoporteWhatsApp.Resp.SinCorreo", "No tenemos ningún correo tuyo guardado, así que no te lo puedo enviar. Pídenos que lo añadamos a tu ficha."));
            }

            // The section, the internal number and the visible number are all kept, so the
            // document can be located again when it is sent.
            var encontrado = seleccion[0];
            return new RespuestaSoporte(
                ResultadoSoporte.ReenvioPreparado,
                string.Format(_cultura, _t("SoporteWhatsApp.Resp.Reenvio", "Te envío {0} {1} a {2}."), NombreTipo(tipo), encontrado.NumeroVisible, ReglasAccesoWhatsApp.OcultarCorreo(correo)),
                new ReenvioDocumento(contacto.CodCliente, tipo, encontrado.Seccion, encontrado.Numero, encontrado.NumeroVisible, correo));
        }

        private static IEnumerable<DocumentoCliente> Ordenar(IEnumerable<DocumentoCliente> documentos)
        {
            // Newest first; documents without a date sort last.
            return documentos.OrderByDescending(d => d.Fecha ?? DateTime.MinValue);
        }

        /// <summary>
        /// Compares the trimmed request with both the internal and the visible number, ignoring
        /// case.
        /// </summary>
        private static bool EsElNumero(DocumentoCliente documento, string numero)
        {
            return string.Equals(documento.Numero.Trim(), numero.Trim(), StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(documento.NumeroVisible.Trim(), numero.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Without a number the plural type name is lower-cased for mid-sentence use, e.g. "No
        /// encuentro facturas en tu cuenta."; with one, the singular with its article and the
        /// number.
        /// </summary>
        private RespuestaSoporte NoEncontrado(TipoDocumentoWhatsApp tipo, string numero)
        {
            return new RespuestaSoporte(
                ResultadoSoporte.NoEncontrado,
                numero == null
                    ? string.Format(_cultura, _t("SoporteWhatsApp.Resp.SinDocumentos", "No encuentro {0} en tu cuenta."), NombreTipoPlural(tipo).ToLower(_cultura))
                    : string.Format(_cultura, _t("SoporteWhatsApp.Resp.DocumentoNoEncontrado", "No encuentro {0} {1} en tu cuenta."), NombreTipo(tipo), numero));
        }

        private string DescribirDocumento(DocumentoCliente documento)
        {
            return documento.NumeroVisible.Trim() + " · " + Fecha(documento.Fecha) + " · " + Importe(documento.Total, documento.Moneda, false);
        }

        /// <summary>
        /// Falls back to a generic text when the company contact is blank.
        /// </summary>
        private string TextoPersona()
        {
            var contacto = _datos.ContactoDeLaEmpresa().Trim();
            return contacto.Length == 0
                ? _t("SoporteWhatsApp.Resp.PersonaSinDatos", "Para hablar con una persona, llama a tu contacto habitual.")
                : string.Format(_cultura, _t("SoporteWhatsApp.Resp.Persona", "Para hablar con una persona: {0}"), contacto);
        }

        /// <summary>
        /// Reads ContestarPagosPendientes on each call, so the pending-payments option appears only
        /// while that answer is enabled, and always ends with how to reach a person.
        /// </summary>
        private string TextoOpciones()
        {
            var opciones = _t("SoporteWhatsApp.Resp.Opciones",
                "Puedes escribirme, por ejemplo:\n- a cuánto me vendisteis el tornillo M8\n- mis facturas de 2026\n- cuándo llega mi pedido\n- reenvíame la última factura\n- reenvíame el albarán 123");
            if (_datos.ContestarPagosPendientes())
            {
                opciones += "\n" + _t("SoporteWhatsApp.Resp.OpcionPagos", "- facturas pendientes de pago");
            }

            return opciones + "\n\n" + TextoPersona();
        }

        /// <summary>
        /// Any type other than the three named ones is worded as a quote.
        /// </summary>
        private string NombreTipo(TipoDocumentoWhatsApp tipo) => tipo switch
        {
            TipoDocumentoWhatsApp.Factura => _t("SoporteWhatsApp.Tipo.Factura", "la factura"),
            TipoDocumentoWhatsApp.Albaran => _t("SoporteWhatsApp.Tipo.Albaran", "el albarán"),
            TipoDocumentoWhatsApp.Pedido => _t("SoporteWhatsApp.Tipo.Pedido", "el pedido"),
            _ => _t("SoporteWhatsApp.Tipo.Presupuesto", "el presupuesto")
        };

        private string NombreTipoPlural(TipoDocumentoWhatsApp tipo) => tipo switch
        {
            TipoDocumentoWhatsApp.Factura => _t("SoporteWhatsApp.Tipos.Factura", "Facturas"),
            TipoDocumentoWhatsApp.Albaran => _t("SoporteWhatsApp.Tipos.Albaran", "Albaranes"),
            TipoDocumentoWhatsApp.Pedido => _t("SoporteWhatsApp.Tipos.Pedido", "Pedidos"),
            _ => _t("SoporteWhatsApp.Tipos.Presupuesto", "Presupuestos")
        };

        private RespuestaSoporte SinAcceso()
        {
            return new RespuestaSoporte(ResultadoSoporte.SinAcceso, _t("SoporteWhatsApp.Resp.SinAcceso", "Este teléfono no tiene acceso a este servicio. Si crees que debería, habla con tu contacto habitual."));
        }

        private RespuestaSoporte NoDisponible()
        {
            return new RespuestaSoporte(ResultadoSoporte.NoDisponible, _t("SoporteWhatsApp.Resp.NoDisponible", "Ahora mismo no puedo consultarlo. Inténtalo más tarde."));
        }

        /// <summary>
        /// Uses the customer name, or the trimmed code when the name is blank.
        /// </summary>
        private static string Nombre(ContactoWhatsApp contacto)
        {
            return string.IsNullOrWhiteSpace(contacto.NombreCliente)
                ? contacto.CodCliente.Trim()
                : contacto.NombreCliente.Trim();
        }

        private string Fecha(DateTime? fecha)
        {
            // Always day/month/year with invariant digits, whatever the reply culture; a null date
            // gives the translated "sin fecha".
            return fecha?.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) ?? _t("SoporteWhatsApp.Resp.SinFecha", "sin fecha");
        }

        /// <summary>
        /// Prices keep two to four decimals and totals exactly two. Blank or "EUR" in any case
        /// becomes the euro sign, other codes are shown as given; e.g. with es-ES, 12345.5 EUR
        /// prints "12.345,50 €" and 3.125 as a price "3,125 €".
        /// </summary>
        private string Importe(decimal importe, string moneda, bool decimalesDePrecio)
        {
            var formato = decimalesDePrecio ? "#,##0.00##" : "#,##0.00";
            var valor = moneda?.Trim() ?? string.Empty;
            var simbolo = valor.Length == 0 || valor.Equals("EUR", StringComparison.OrdinalIgnoreCase) ? "€" : valor;
            return importe.ToString(formato, _cultura) + " " + simbolo;
        }

        /// <summary>
        /// Keeps the first maximo characters; e.g. a 300-character message is logged as its first
        /// 255.
        /// </summary>
        private static string Recortar(string texto, int maximo)
        {
            return texto.Length <= maximo ? texto : texto[..maximo];
        }
    }
}
