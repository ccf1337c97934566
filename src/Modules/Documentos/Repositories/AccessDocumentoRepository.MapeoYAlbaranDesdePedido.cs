/*
 * Turns rows read from document header and line tables into DocumentoCabecera and DocumentoLinea
 * objects, and creates a delivery note (albarán) from an order (pedido). The row mappers try
 * several possible column names for each field through FirstValue, then normalise the raw text
 * with ToInt, ToBool, SoloFecha and the number helpers, which accept Spanish comma decimals, point
 * decimals and mixed separators. CrearAlbaranClienteDesdePedido gets a new number, builds the
 * header and the renumbered lines, and saves them. Only after that does it link the order, update
 * served quantities, move stock and previsión, and write one vitácora entry, in that fixed order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using SolvaDor.Shared.Articulos;
using SolvaDor.Shared.Models;
using SolvaDor.Modules.Documentos.Models;
using SolvaDor.Shared.Services;
using Npgsql;

namespace SolvaDor.Modules.Documentos.Repositories
{
    public partial class AccessDocumentoRepository : IDocumentoRepository
    {
        /// <summary>
        /// Builds a header from one row, where each property takes the first non-blank column among
        /// its candidates. When none of the candidate columns has a value, the property gets an
        /// empty string, or 0 after ToInt, or false after ToBool. The document number is the
        /// exception: it is not read from a fixed column but chosen by
        /// ResolverNumeroCabeceraDocumento according to the document type in config.
        /// </summary>
        private static DocumentoCabecera MapCabecera(LookupRow row, DocumentoConfig config)
        {
            // The number column depends on the document type, so it is resolved first and only
            // converted to int inside the initializer.
            string numeroDocumentoCabecera = ResolverNumeroCabeceraDocumento(row, config);

            // Candidate columns are tried left to right. A row that has both FechaAlbaran and
            // FechaPedido therefore takes the albarán date, and Total falls back to TotalBruto,
            // Bruto and ImporteBruto only while the earlier columns are blank. Only the tax and
            // IRPF breakdown goes through ParseDecimalTolerante here. Other amounts, such as
            // ImportePorte, DescuentoPP or Total, keep the raw text of the row.
            return new DocumentoCabecera
            {
                CodCliente = FirstValue(row,
                    "CodCliente",
                    "CodProveedor"),

                Numero = ToInt(numeroDocumentoCabecera),

                // la tabla de cabecera guarda las fechas con hora (DATETIME); se muestran y se
                // usan solo con la fecha.
                Fecha = SoloFecha(FirstValue(row,
                    "FechaAlbaran",
                    "FAlbaran",
                    "FechaPedido",
                    "FechaPresupuesto",
                    "FechaFactura",
                    "Fecha")),

                Seccion = FirstValue(row,
                    "Seccion"),

                CodAlmacen = FirstValue(row,
                    "CodAlmacen"),

                CodRepresentante = FirstValue(row,
                    "CodRepresentante"),

                CodTecnico = FirstValue(row,
                    "CodTecnico"),

                NumPresupuesto = ToInt(FirstValue(row,
                    "NumPresupuesto")),

                FechaPresupuesto = SoloFecha(FirstValue(row,
                    "FechaPresupuesto")),

                FechaEntrega = SoloFecha(FirstValue(row,
                    "FechaEntrega")),

                NombreCliente = FirstValue(row,
                    "NombreCliente",
                    "NombreProveedor",
                    "NombreFiscal"),

                TipoPortes = FirstValue(row,
                    "TipoPortes"),

                ImportePorte = FirstValue(row,
                    "ImportePorte"),

                Bultos = FirstValue(row,
                    "Bultos"),

                Peso = FirstValue(row,
                    "Peso"),

                Volumen = FirstValue(row,
                    "Volumen"),

                CodFormaPago = FirstValue(row,
                    "CodFormaPago"),

                CodTipoPago = FirstValue(row,
                    "CodTipoPago"),

                CodCuentaBancaria = FirstValue(row,
                    "CodCuentaBancaria"),

                Emitido = ToBool(FirstValue(row,
                    "Emitido")),

                Pedido = ToBool(FirstValue(row,
                    "Pedido")),

                Servido = ToBool(FirstValue(row,
                    "Servido")),

                Etiquetas = ToBool(FirstValue(row,
                    "Etiquetas")),

                DescuentoEnLinea = FirstValue(row,
                    "DescuentoEnLinea"),

                TipoTarifa = FirstValue(row,
                    "TipoTarifa"),

                DescuentoComercial = FirstValue(row,
                    "DescuentoComercial"),

                DescuentoPP = FirstValue(row,
                    "DescuentoPP"),

                CodMoneda = FirstValue(row,
                    "CodMoneda"),

                CodDireccion = FirstValue(row,
                    "CodDireccion"),

                CodDireccionEnvio = FirstValue(row,
                    "CodDireccionEnvio"),

                Destinatario = FirstValue(row,
                    "Destinatario"),

                Direccion = FirstValue(row,
                    "Direccion"),

                CodPais = FirstValue(row,
                    "CodPais",
                    "Pais"),

                CodPostal = FirstValue(row,
                    "CodPostal",
                    "CodigoPostal"),

                Provincia = FirstValue(row,
                    "Provincia"),

                CodAgenciaTransporte = FirstValue(row,
                    "CodAgenciaTransporte"),

                CodIva = FirstValue(row,
                    "CodIva"),

                Total = FirstValue(row,
                    "Total",
                    "TotalBruto",
                    "Bruto",
                    "ImporteBruto"),

                // desglose IVA y retenciones de la cabecera.
                BaseImponible1 = ParseDecimalTolerante(FirstValue(row, "BaseImponible1")),
                BaseImponible2 = ParseDecimalTolerante(FirstValue(row, "BaseImponible2")),
                BaseImponible3 = ParseDecimalTolerante(FirstValue(row, "BaseImponible3")),
                TIva1 = ParseDecimalTolerante(FirstValue(row, "TIva1")),
                TIva2 = ParseDecimalTolerante(FirstValue(row, "TIva2")),
                TIva3 = ParseDecimalTolerante(FirstValue(row, "TIva3")),
                RE1 = ParseDecimalTolerante(FirstValue(row, "RE1")),
                RE2 = ParseDecimalTolerante(FirstValue(row, "RE2")),
                RE3 = ParseDecimalTolerante(FirstValue(row, "RE3")),
                TRE1 = ParseDecimalTolerante(FirstValue(row, "TRE1")),
                TRE2 = ParseDecimalTolerante(FirstValue(row, "TRE2")),
                TRE3 = ParseDecimalTolerante(FirstValue(row, "TRE3")),
                TotalIrpf = ParseDecimalTolerante(FirstValue(row, "TIRPF", "TotalIRPF")),
                PorcentajeIrpf = ParseDecimalTolerante(FirstValue(row, "PorcentajeIRPF", "IRPF")),

                // pestaña Observaciones y campos extra.
                Observacions = FirstValue(row, "Observacions", "Observaciones", "Observaciones1"),
                NumEtiquetas = FirstValue(row, "NumEtiquetas"),
                NumDoc = FirstValue(row, "NumDoc"),
                RetencionGarantia = ToBool(FirstValue(row, "RetencionGarantia")),
                PorCientoRetenGarantia = FirstValue(row, "PorCientoRetenGarantia"),
                CriterioCaja = ToBool(FirstValue(row, "CriterioCaja")),
                Comunitario = ToBool(FirstValue(row, "Comunitario")),
                ExtraComunitario = ToBool(FirstValue(row, "ExtraComunitario")),
                SujetoPasivo = ToBool(FirstValue(row, "SujetoPasivo")),
                Rectificativa = ToBool(FirstValue(row, "Rectificativa")),
                CliProRelacionadoEC = FirstValue(row, "CliProRelacionadoEC"),
                DocRelacionadoEC = FirstValue(row, "DocRelacionadoEC"),
                DescripcionOperacion = FirstValue(row, CampoDescripcionOperacionFactura),
                CodContacto = FirstValue(row, "CodContacto"),

                // pestaña "Otros" (factura) lee el nº y serie de factura de los campos de la
                // cabecera.
                FechaFactura = SoloFecha(FirstValue(row, "FechaFact", "FechaFactura")),
                NumFactura = FirstValue(row, "NumFactura", "NFactura"),
                NumSerieFactura = FirstValue(row, CampoNumSerieFactura)
            };
        }

        /// <summary>
        /// Picks the number column by searching the joined config texts for type keywords,
        /// case-insensitively, in a fixed priority: "Alba", then "Fact", then "Pedido", then
        /// "Prev"/"Presup", then config.CampoNumero, then a generic list. The first keyword found
        /// wins. A config whose window title mentions both a pedido and an albarán is therefore
        /// read as an albarán.
        /// </summary>
        private static string ResolverNumeroCabeceraDocumento(LookupRow row, DocumentoConfig config)
        {
            // Joins the type, table, number field, label, window title and type text with spaces,
            // so a keyword appearing in any of them selects the branch. Null parts become empty
            // strings so the concatenation never fails.
            string contexto =
                (config.TipoDocumento.ToString() ?? string.Empty) + " " +
                (config.TablaCabecera ?? string.Empty) + " " +
                (config.CampoNumero ?? string.Empty) + " " +
                (config.EtiquetaNumero ?? string.Empty) + " " +
                (config.TituloVentana ?? string.Empty) + " " +
                (config.TextoTipoDocumento ?? string.Empty);

            if (contexto.Contains("Alba", StringComparison.OrdinalIgnoreCase))
            {
                return FirstValue(row, "NumAlbaran", "NAlbaran", "NumAlba", "Numero");
            }

            // A header table whose name starts with "Com" reads NOrden before the invoice number
            // columns. Every other invoice table reads NumFactura first.
            if (contexto.Contains("Fact", StringComparison.OrdinalIgnoreCase))
            {
                if ((config.TablaCabecera ?? string.Empty)
                    .StartsWith("Com", StringComparison.OrdinalIgnoreCase))
                {
                    return FirstValue(row, "NOrden", "NFactura", "NumFactura", "Factura", "Numero");
                }

                return FirstValue(row, "NumFactura", "NFactura", "Factura", "Numero");
            }

            // Uses FirstValueNonZero so a stored "0" in NumPedido does not hide a real number in a
            // later column. For example, NumPedido "0" and Numero "15" give "15".
            if (contexto.Contains("Pedido", StringComparison.OrdinalIgnoreCase))
            {
                return FirstValueNonZero(row,
                    "NumPedido",
                    "Numero",
                    "NumDoc",
                    "NumPrev",
                    "NumPresupuesto");
            }

            // For quotes, Numero is tried first and NumPedido last, the reverse of the pedido
            // branch above.
            if (contexto.Contains("Prev", StringComparison.OrdinalIgnoreCase)
                || contexto.Contains("Presup", StringComparison.OrdinalIgnoreCase))
            {
                return FirstValueNonZero(row,
                    "Numero",
                    "NumPresupuesto",
                    "NumPrev",
                    "Presupuesto",
                    "NumDoc",
                    "NumPedido");
            }

            // Reached only when no keyword matched. The configured number column is used only when
            // it holds a non-blank, non-zero value.
            string campoPrincipal = FirstValue(row, config.CampoNumero);

            if (!string.IsNullOrWhiteSpace(campoPrincipal) && !EsCeroDocumento(campoPrincipal))
            {
                return campoPrincipal;
            }

            // Last resort, with no zero check: this can return "0", or an empty string when every
            // listed column is blank.
            return FirstValue(row,
                "NumAlbaran",
                "NAlbaran",
                "NumAlba",
                "NumFactura",
                "NFactura",
                "NumPresupuesto",
                "NumPrev",
                "NumPedido",
                "Numero");
        }

        /// <summary>
        /// Returns the first listed column whose value is non-blank and not zero. If every
        /// non-blank value is zero, it returns the first non-blank one, and if all are blank it
        /// returns an empty string. Example: NumPedido "0", Numero blank and NumDoc "0" give "0",
        /// taken from NumPedido.
        /// </summary>
        private static string FirstValueNonZero(LookupRow row, params string[] names)
        {
            string primeraNoVacia = string.Empty;

            foreach (var name in names)
            {
                string valor = FirstValue(row, name);
                if (string.IsNullOrWhiteSpace(valor))
                {
                    continue;
                }

                // Remembers only the first non-blank value, so a zero found early is what comes
                // back when nothing non-zero follows.
                if (string.IsNullOrWhiteSpace(primeraNoVacia))
                {
                    primeraNoVacia = valor;
                }

                if (!EsCeroDocumento(valor))
                {
                    return valor;
                }
            }

            return primeraNoVacia;
        }

        /// <summary>
        /// Treats blank text as zero. Otherwise the first parse that succeeds decides: an integer
        /// with the invariant culture, then a decimal with the invariant culture, then a decimal
        /// with the current culture. Text that none of these parse, such as "A12", counts as a real
        /// non-zero number.
        /// </summary>
        private static bool EsCeroDocumento(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return true;
            }

            string texto = value.Trim();

            // NumberStyles.Any also accepts signs, currency symbols, thousands separators and
            // exponents, so formatted numbers reach the zero comparison instead of failing the
            // parse.
            if (int.TryParse(
                texto,
                NumberStyles.Any,
                CultureInfo.InvariantCulture,
                out int intValue))
            {
                return intValue == 0;
            }

            if (decimal.TryParse(
                texto,
                NumberStyles.Any,
                CultureInfo.InvariantCulture,
                out decimal decimalValue))
            {
                return decimalValue == 0;
            }

            // Last chance for text that only the current culture can read. A parse failure here
            // returns false, not true.
            return decimal.TryParse(
                       texto,
                       NumberStyles.Any,
                       CultureInfo.CurrentCulture,
                       out decimalValue) &&
                   decimalValue == 0;
        }

        /// <summary>
        /// Maps one line row. Precio is normalised to Spanish formatting first, then multiplied by
        /// the raw Cantidad to give the line Total. Example: Cantidad "2" and Precio "1.5" make
        /// Precio "1,5", which TryParseNumeroDocumento reads as 1.5, giving Total "3". The stored
        /// Total column is used only when either value cannot be parsed.
        /// </summary>
        private static DocumentoLinea MapLinea(LookupRow row, DocumentoConfig config)
        {
            int numLinea = ToInt(FirstValue(row,
                "NumLinea",
                "Linea"));

            string cantidadOriginal = FirstValue(row,
                "Cantidad");

            // Normalising here means the multiplication below and the Precio shown on the line use
            // the same text.
            string precioOriginal = FormatearNumeroTexto(FirstValue(row,
                "Precio"));

            // Returns null when either value does not parse. That null is what triggers the
            // fallback to the stored Total in the initializer.
            string totalLineaCalculado = CalcularTotalLineaDesdeCantidadPrecio(
                cantidadOriginal,
                precioOriginal);

            // NumDocumento tries the configured number column before the generic ones. Unlike the
            // header, a zero here is not skipped.
            return new DocumentoLinea
            {
                CodCliente = FirstValue(row,
                    "CodCliente",
                    "CodProveedor"),

                NumDocumento = ToInt(FirstValue(row,
                    config.CampoNumero,
                    "NumAlbaran",
                    "NAlbaran",
                    "NumAlba",
                    "NumPresupuesto",
                    "NumPrev",
                    "NumPedido",
                    "Numero")),

                NumLinea = numLinea,
                OriginalNumLinea = numLinea,

                LineaNeta = ToBool(FirstValue(row,
                    "LineaNeta")),

                Seccion = FirstValue(row,
                    "Seccion"),

                CodAlmacen = FirstValue(row,
                    "CodAlmacen"),

                CodArticulo = FirstValue(row,
                    "CodArticulo"),

                Lote = FirstValue(row,
                    "Lote"),

                CodTalla = FirstValue(row,
                    "CodTalla"),

                CodColor = FirstValue(row,
                    "CodColor"),

                Descripcion = FirstValue(row,
                    "Descripcion"),

                Cantidad = cantidadOriginal,

                CantidadServida = FirstValue(row,
                    "CantidadServida"),

                Precio = precioOriginal,

                NumPedido = FirstValue(row,
                    "NumPedido"),

                Comision = FirstValue(row,
                    "Comision"),

                CodDescuento = FirstValue(row,
                    "CodDescuento"),

                Descuento1 = FirstValue(row,
                    "Descuento1"),

                Descuento2 = FirstValue(row,
                    "Descuento2"),

                Descuento3 = FirstValue(row,
                    "Descuento3"),

                CodIVA = FirstValue(row,
                    "CodIVA",
                    "CodIva"),

                Iva = FirstValue(row,
                    "Iva"),

                Recargo = FirstValue(row,
                    "Recargo"),

                // El Total mostrado/grabado se deriva de Cantidad * Precio
                // y NO del campo Total histórico de la línea si este viene incoherente.
                Total = totalLineaCalculado ?? FormatearNumeroTexto(FirstValue(row,
                    "Total")),

                PrecioCosteMedio = FirstValue(row,
                    "PrecioCosteMedio"),

                CodEstado = FirstValue(row,
                    "CodEstado"),

                ImporteBruto = FirstValue(row,
                    "ImporteBruto"),

                ImporteDescuento = FirstValue(row,
                    "ImporteDescuento"),

                BaseImponible = FirstValue(row,
                    "BaseImponible"),

                CuotaIva = FirstValue(row,
                    "CuotaIva"),

                CuotaRecargo = FirstValue(row,
                    "CuotaRecargo"),

                ImporteComision = FirstValue(row,
                    "ImporteComision"),

                FechaEntrega = SoloFecha(FirstValue(row,
                    "FechaEntrega")),

                CodCentroCoste = FirstValue(row,
                    "CodCentroCoste")
            };
        }

        /// <summary>
        /// Multiplies the two texts after parsing them with TryParseNumeroDocumento, and formats
        /// the product with FormatearDecimalLegacy. Blank or unparseable input gives null rather
        /// than "0". Example: "3" times "2,5" gives 7.5, returned as "7,5".
        /// </summary>
        private static string? CalcularTotalLineaDesdeCantidadPrecio(
            string cantidad,
            string precio)
        {
            // Null inputs become empty strings, because TryParseNumeroDocumento calls Contains on
            // its text and needs a non-null value. An empty string then fails to parse and yields
            // null.
            string cantidadTexto = cantidad?.Trim() ?? string.Empty;
            string precioTexto = precio?.Trim() ?? string.Empty;

            if (!TryParseNumeroDocumento(cantidadTexto, out decimal cantidadDecimal))
            {
                return null;
            }

            if (!TryParseNumeroDocumento(precioTexto, out decimal precioDecimal))
            {
                return null;
            }

            decimal total = cantidadDecimal * precioDecimal;

            return FormatearDecimalLegacy(total);
        }

        /// <summary>
        /// Rewrites a number written in any of the accepted styles as Spanish text with up to four
        /// decimals, and returns blank input as an empty string. Text that no branch can parse
        /// comes back trimmed and without spaces, but otherwise unchanged.
        /// </summary>
        private static string FormatearNumeroTexto(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            // Removes only ordinary spaces, so a value such as "1 234,5" is read as "1234,5".
            string texto = value.Trim().Replace(" ", string.Empty);

            bool tieneComa = texto.Contains(',');
            bool tienePunto = texto.Contains('.');

            // With only commas, the comma is the decimal mark. "12,5" gives "12,5", and "1,000" is
            // read as 1 and gives "1".
            if (tieneComa && !tienePunto
                && decimal.TryParse(
                    texto.Replace(".", string.Empty).Replace(",", "."),
                    NumberStyles.Number,
                    CultureInfo.InvariantCulture,
                    out decimal decimalInvariantesComa))
            {
                return FormatearDecimalLegacy(decimalInvariantesComa);
            }

            // With only points, the invariant culture reads the point as decimal. "1.5" gives
            // "1,5", and "1.000" gives "1".
            if (tienePunto && !tieneComa
                && decimal.TryParse(
                    texto,
                    NumberStyles.Number,
                    CultureInfo.InvariantCulture,
                    out decimal decimalInvariantesPunto))
            {
                return FormatearDecimalLegacy(decimalInvariantesPunto);
            }

            // With both separators, whichever comes last is the decimal mark and the other is
            // removed. "1.234,56" and "1,234.56" both give "1234,56".
            if (tieneComa && tienePunto)
            {
                int ultimaComa = texto.LastIndexOf(',');
                int ultimoPunto = texto.LastIndexOf('.');

                string textoNormalizado = ultimaComa > ultimoPunto
                    ? texto.Replace(".", string.Empty).Replace(",", ".")
                    : texto.Replace(",", string.Empty);

                if (decimal.TryParse(
                    textoNormalizado,
                    NumberStyles.Number,
                    CultureInfo.InvariantCulture,
                    out decimal decimalMixto))
                {
                    return FormatearDecimalLegacy(decimalMixto);
                }
            }

            // Reached when there are no separators, or when an earlier parse failed.
            // NumberStyles.Number does not allow exponents, so "1e3" falls through and is returned
            // as it is.
            if (decimal.TryParse(
                texto,
                NumberStyles.Number,
                CultureInfo.CurrentCulture,
                out decimal decimalCurrent))
            {
                return FormatearDecimalLegacy(decimalCurrent);
            }

            return texto;
        }

        /// <summary>
        /// Formats the number with a Spanish comma decimal, no thousands grouping and at most four
        /// decimals, rounding the rest. For example, 1234.56789 becomes "1234,5679" and 7.50
        /// becomes "7,5".
        /// </summary>
        private static string FormatearDecimalLegacy(decimal value)
        {
            return value.ToString("0.####", new CultureInfo("es-ES"));
        }

        /// <summary>
        /// reduce un valor de fecha (posiblemente con hora, "dd/MM/yyyy HH:mm:ss") a solo la
        /// fecha "dd/MM/yyyy".
        /// </summary>
        internal static string SoloFecha(string valor)
        {
            // Null and blank values give an empty string. Text that cannot be read as a date is
            // returned trimmed but otherwise unchanged.
            string texto = (valor ?? "").Trim();
            if (texto.Length == 0)
            {
                return "";
            }

            // Exact formats are tried first, so pure dates in these layouts are read the same way
            // whatever the culture's default date order.
            string[] formatosExactos =
            [
                "dd/MM/yyyy",
                "d/M/yyyy",
                "yyyy-MM-dd",
                "dd-MM-yyyy"
            ];

            if (DateTime.TryParseExact(
                    texto,
                    formatosExactos,
                    CultureInfo.CurrentCulture,
                    DateTimeStyles.None,
                    out var soloFecha))
            {
                // The "/" in the output pattern is the current culture's date separator, so the
                // text shown follows the machine's culture.
                return soloFecha.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture);
            }

            // Catches values that include a time, or other layouts the current culture accepts.
            // Any time part is dropped from the result.
            if (DateTime.TryParse(
                    texto,
                    CultureInfo.CurrentCulture,
                    DateTimeStyles.None,
                    out var fechaHora))
            {
                return fechaHora.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture);
            }

            return texto;
        }

        /// <summary>
        /// Returns the raw value, not trimmed, of the first listed column whose text is not blank,
        /// checking the columns in the order given. If every column is blank it returns an empty
        /// string.
        /// </summary>
        private static string FirstValue(LookupRow row, params string[] names)
        {
            foreach (var name in names)
            {
                string value = row.GetString(name);

                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
            }

            return "";
        }

        /// <summary>
        /// Blank text gives DBNull.Value. Text that TryParseNumeroDocumento can read gives a
        /// double, for example "1.234,5" gives 1234.5. Any other text is returned trimmed, as a
        /// string.
        /// </summary>
        private static object ParseNumberOrDbNull(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return DBNull.Value;
            }

            string texto = value.Trim().Replace(" ", string.Empty);

            if (string.IsNullOrWhiteSpace(texto))
            {
                return DBNull.Value;
            }

            if (TryParseNumeroDocumento(texto, out decimal numero))
            {
                return Convert.ToDouble(numero, CultureInfo.InvariantCulture);
            }

            // Returns the trimmed original rather than the version with spaces removed, so inner
            // spaces in non-numeric text are kept.
            return value.Trim();
        }

        /// <summary>
        /// Parses document numbers and amounts written in Spanish or invariant style; the text must
        /// not be null. Only commas means a comma decimal. Only points means a decimal point when
        /// there is exactly one point followed by one or two digits, and thousands points
        /// otherwise. Both separators means the last one is the decimal mark. No separator at all
        /// uses the current culture, then the invariant culture.
        /// </summary>
        private static bool TryParseNumeroDocumento(string text, out decimal value)
        {
            bool tieneComa = text.Contains(',');
            bool tienePunto = text.Contains('.');

            // With only commas, the comma is always the decimal mark: "12,5" gives 12.5, and
            // "1,000" gives 1.
            if (tieneComa && !tienePunto)
            {
                return decimal.TryParse(
                    text.Replace(".", string.Empty).Replace(",", "."),
                    NumberStyles.Number,
                    CultureInfo.InvariantCulture,
                    out value);
            }

            if (tienePunto && !tieneComa)
            {
                // Examples: "1.50" splits into two parts with two digits after the point, so it
                // gives 1.5. "1.000" gives 1000, "1.2345" gives 12345, and "1.234.567" gives
                // 1234567. A trailing point, as in "7.", leaves an empty second part and reads as
                // 7.
                string[] partes = text.Split('.');

                // Compatibilidad con Access español:
                // 1 o 2 decimales tras el punto (1.00) -> el punto es separador decimal.
                // Cantidad = 1.000 -> 3 decimales, se toma como separador de miles.
                if (partes.Length == 2 &&
                    partes[1].Length >= 1 &&
                    partes[1].Length <= 2)
                {
                    return decimal.TryParse(
                        text,
                        NumberStyles.Number,
                        CultureInfo.InvariantCulture,
                        out value);
                }

                return decimal.TryParse(
                    text.Replace(".", string.Empty),
                    NumberStyles.Number,
                    CultureInfo.InvariantCulture,
                    out value);
            }

            if (tieneComa && tienePunto)
            {
                int ultimaComa = text.LastIndexOf(',');
                int ultimoPunto = text.LastIndexOf('.');

                // "1.234,56" drops the points and turns the comma into a point, giving 1234.56.
                // "1,234.56" drops the commas, giving the same value.
                string textoNormalizado = ultimaComa > ultimoPunto
                    ? text.Replace(".", string.Empty).Replace(",", ".")
                    : text.Replace(",", string.Empty);

                return decimal.TryParse(
                    textoNormalizado,
                    NumberStyles.Number,
                    CultureInfo.InvariantCulture,
                    out value);
            }

            // Only plain integers or culture-specific text reach here. The invariant retry below
            // is a second chance when the current culture rejects the text.
            if (decimal.TryParse(
                text,
                NumberStyles.Number,
                CultureInfo.CurrentCulture,
                out value))
            {
                return true;
            }

            return decimal.TryParse(
                text,
                NumberStyles.Number,
                CultureInfo.InvariantCulture,
                out value);
        }

        /// <summary>
        /// Returns the exact-name value when ToBool reads it as true. Otherwise it scans every
        /// entry of the dictionary, normalising the key and each name by removing spaces and
        /// underscores and lowering the case. It accepts the first true value whose key equals a
        /// name, contains it, or is contained in it. Example: the name "Comunitario" matches the
        /// key "Es_Comunitario". If nothing true is found, the original exact-name value is
        /// returned, which may be blank or "0".
        /// </summary>
        private static string FirstValueTrueAware(Dictionary<string, object> row, params string[] names)
        {
            string valor = FirstValue(row, names);
            if (ToBool(valor))
            {
                return valor;
            }

            foreach (var campo in row)
            {
                string clave = (campo.Key ?? string.Empty)
                    .Replace(" ", string.Empty)
                    .Replace("_", string.Empty)
                    .ToLowerInvariant();

                foreach (var name in names)
                {
                    string buscado = (name ?? string.Empty)
                        .Replace(" ", string.Empty)
                        .Replace("_", string.Empty)
                        .ToLowerInvariant();

                    // The containment test runs both ways, so a short key that is part of a name
                    // also matches. Which match wins follows the dictionary's enumeration order.
                    if (clave.Equals(buscado, StringComparison.OrdinalIgnoreCase) ||
                        clave.Contains(buscado, StringComparison.OrdinalIgnoreCase) ||
                        buscado.Contains(clave, StringComparison.OrdinalIgnoreCase))
                    {
                        string candidato = Convert.ToString(campo.Value, CultureInfo.CurrentCulture) ?? string.Empty;
                        if (ToBool(candidato))
                        {
                            return candidato;
                        }
                    }
                }
            }

            return valor;
        }

        /// <summary>
        /// Writes to the debug output only the entries whose key mentions Comunit, Sujeto, IRPF,
        /// Reten, Iva or Mandato. It sorts them by key, ignoring case, and shows each value with
        /// its runtime type name. Debug.WriteLine is compiled only in DEBUG builds.
        /// </summary>
        private static void DebugDumpClienteFiscal(Dictionary<string, object> row, string codCliente)
        {
            // Every exception is swallowed, so the dump can never interrupt the caller.
            try
            {
                foreach (var campo in row.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase))
                {
                    string clave = campo.Key ?? string.Empty;

                    if (!(clave.Contains("Comunit", StringComparison.OrdinalIgnoreCase) ||
                          clave.Contains("Sujeto", StringComparison.OrdinalIgnoreCase) ||
                          clave.Contains("IRPF", StringComparison.OrdinalIgnoreCase) ||
                          clave.Contains("Reten", StringComparison.OrdinalIgnoreCase) ||
                          clave.Contains("Iva", StringComparison.OrdinalIgnoreCase) ||
                          clave.Contains("Mandato", StringComparison.OrdinalIgnoreCase)))
                    {
                        continue;
                    }

                    string valor = Convert.ToString(campo.Value, CultureInfo.CurrentCulture) ?? string.Empty;
                    string? tipo = campo.Value?.GetType().Name;

                    Debug.WriteLine($"Cliente {codCliente}: {clave} = '{valor}' ({tipo})");
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Only "true", "sí", "si", "1" and "-1" count as true, ignoring case and surrounding
        /// spaces. "-1" is how Access stores a Yes/No field set to yes. Any other text, such as
        /// "yes", "2" or "S", is false, and so is blank input.
        /// </summary>
        private static bool ToBool(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            value = value.Trim();

            return value.Equals("true", StringComparison.OrdinalIgnoreCase) ||
                   value.Equals("sí", StringComparison.OrdinalIgnoreCase) ||
                   value.Equals("si", StringComparison.OrdinalIgnoreCase) ||
                   value.Equals("1", StringComparison.OrdinalIgnoreCase) ||
                   value.Equals("-1", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Tries an integer parse with the current culture, then the invariant culture, then the
        /// same two cultures as decimals. Decimals are truncated toward zero and clamped to the int
        /// range. Unparseable or blank input returns 0. Example with a Spanish current culture:
        /// "12,7" fails as an integer but parses as the decimal 12.7, giving 12.
        /// </summary>
        private static int ToInt(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return 0;
            }

            value = value.Trim();

            if (int.TryParse(
                value,
                NumberStyles.Any,
                CultureInfo.CurrentCulture,
                out int result))
            {
                return result;
            }

            if (int.TryParse(
                value,
                NumberStyles.Any,
                CultureInfo.InvariantCulture,
                out result))
            {
                return result;
            }

            if (decimal.TryParse(
                value,
                NumberStyles.Any,
                CultureInfo.CurrentCulture,
                out decimal decRes))
            {
                return SafeDecimalToInt(decRes);
            }

            if (decimal.TryParse(
                value,
                NumberStyles.Any,
                CultureInfo.InvariantCulture,
                out decRes))
            {
                return SafeDecimalToInt(decRes);
            }

            return 0;
        }

        /// <summary>
        /// Clamps values outside the int range instead of overflowing: 3e10 becomes int.MaxValue.
        /// The cast truncates, so -2.9 becomes -2.
        /// </summary>
        private static int SafeDecimalToInt(decimal dec)
        {
            if (dec > int.MaxValue)
            {
                return int.MaxValue;
            }

            if (dec < int.MinValue)
            {
                return int.MinValue;
            }

            return (int)dec;
        }

        /// <summary>
        /// Creates a customer albarán, or a supplier one when esProveedor is true, from the lines
        /// to serve of an order, and returns its new number. The header and lines are saved first.
        /// The order link, served quantities, stock, previsión and vitácora updates follow, because
        /// they use the saved number and lines. Throws when pedido is null or when there are no
        /// lines to serve.
        /// </summary>
        public int CrearAlbaranClienteDesdePedido(
            DocumentoCabecera pedido,
            IReadOnlyList<DocumentoLinea> lineasAServir,
            bool esProveedor = false)
        {
            if (pedido == null)
            {
                throw new ArgumentNullException(nameof(pedido));
            }

            // An albarán without lines is refused before any number is consumed or anything is
            // written.
            if (lineasAServir == null || lineasAServir.Count == 0)
            {
                throw new InvalidOperationException("No hay líneas con cantidad a servir para generar el albarán.");
            }

            EscribirLogRetroceder(
                $"=== CrearAlbaranClienteDesdePedido llamado. pedido.Numero (recibido)={pedido.Numero}, pedido.CodCliente={pedido.CodCliente}, pedido.Seccion={pedido.Seccion}, esProveedor={esProveedor}");

            // The destination config decides the tables, the number series and the document type
            // name used in the stock movement text.
            var configDestino = esProveedor
                ? DocumentoConfig.AlbaranProveedor
                : DocumentoConfig.AlbaranCliente;

            // A blank section becomes "0", and that section is used for both the number series and
            // every line of the albarán.
            string seccion = string.IsNullOrWhiteSpace(pedido.Seccion)
                ? "0"
                : pedido.Seccion.Trim();

            // The number is obtained before the header is built, because the header, every line
            // and the stock movements all carry it.
            int numeroAlbaran = ObtenerSiguienteNumeroDocumento(configDestino, seccion);

            EscribirLogRetroceder(
                $"    numeroAlbaran calculado={numeroAlbaran}. pedido.Numero (justo antes de usarlo en NumPedido)={pedido.Numero}");

            // The date is today rather than the order date. Total is computed from the lines to
            // serve, not copied from the order. Order fields not listed here, such as Provincia,
            // ExtraComunitario or the invoice fields, are left unset on the new header.
            var cabeceraAlbaran = new DocumentoCabecera
            {
                CodCliente = pedido.CodCliente,
                NombreCliente = pedido.NombreCliente,
                Numero = numeroAlbaran,

                Fecha = DateTime.Today.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture),
                Seccion = seccion,
                CodAlmacen = pedido.CodAlmacen,
                CodRepresentante = pedido.CodRepresentante,
                CodTecnico = pedido.CodTecnico,
                TipoTarifa = pedido.TipoTarifa,
                DescuentoEnLinea = pedido.DescuentoEnLinea,
                DescuentoComercial = pedido.DescuentoComercial,
                DescuentoPP = pedido.DescuentoPP,
                CodFormaPago = pedido.CodFormaPago,
                CodTipoPago = pedido.CodTipoPago,
                CodMoneda = pedido.CodMoneda,
                CodIva = pedido.CodIva,
                CodDireccion = pedido.CodDireccion,
                CodDireccionEnvio = pedido.CodDireccionEnvio,
                Destinatario = pedido.Destinatario,
                Direccion = pedido.Direccion,
                CodPostal = pedido.CodPostal,
                CodPais = pedido.CodPais,
                CodAgenciaTransporte = pedido.CodAgenciaTransporte,
                TipoPortes = pedido.TipoPortes,
                ImportePorte = pedido.ImportePorte,
                Bultos = pedido.Bultos,
                Peso = pedido.Peso,
                Volumen = pedido.Volumen,
                CodContacto = pedido.CodContacto,
                Observacions = pedido.Observacions,
                Comunitario = pedido.Comunitario,
                SujetoPasivo = pedido.SujetoPasivo,
                RetencionGarantia = pedido.RetencionGarantia,
                PorCientoRetenGarantia = pedido.PorCientoRetenGarantia,
                Total = CalcularTotalLineasComoTexto(lineasAServir)
            };

            // En ventas, las líneas a servir se reparten por lotes antes de crear el albarán;
            // cada línea del albarán hereda el lote asignado.
            var lineasConLote = esProveedor
                ? lineasAServir.ToList()
                : PartirPorLotes(lineasAServir, new Dictionary<string, List<LoteDisponible>>());

            // Only customer albaranes go through ComprobarQueSePuedeCrear, and the call comes
            // before any save, so its effect happens before the header or lines are written.
            if (!esProveedor)
            {
                ComprobarQueSePuedeCrear(DocumentoConfig.AlbaranCliente, pedido.CodCliente);
            }

            // el modo de comisión se calcula una vez, fuera del bucle de líneas,
            // a partir del representante de la cabecera del documento.
            bool comisionSobreTotal = !esProveedor &&
                ComisionDelRepresentante(pedido.CodRepresentante).baseComision;

            // Lines are numbered 1..n in the order produced by the lot split, which for sales may
            // differ from the order's own lines. Each line records the order number in NumPedido,
            // starts with CantidadServida "0", and gets its Total recalculated from Cantidad times
            // Precio.
            var lineasAlbaran = lineasConLote.Select((linea, index) =>
            {
                var lineaAlbaran = new DocumentoLinea
                {
                    CodCliente = pedido.CodCliente,
                    NumDocumento = numeroAlbaran,
                    NumLinea = index + 1,
                    OriginalNumLinea = index + 1,
                    LineaNeta = linea.LineaNeta,

                    Seccion = seccion,
                    CodAlmacen = linea.CodAlmacen,
                    CodArticulo = linea.CodArticulo,
                    Descripcion = linea.Descripcion,
                    Cantidad = linea.Cantidad,
                    CantidadServida = "0",
                    Precio = linea.Precio,
                    NumPedido = pedido.Numero.ToString(CultureInfo.InvariantCulture),
                    Comision = linea.Comision,
                    CodDescuento = linea.CodDescuento,
                    Descuento1 = linea.Descuento1,
                    Descuento2 = linea.Descuento2,
                    Descuento3 = linea.Descuento3,
                    CodIVA = linea.CodIVA,
                    Iva = linea.Iva,
                    Recargo = linea.Recargo,
                    Total = CalcularTotalLineaTexto(linea.Cantidad, linea.Precio),
                    PrecioCosteMedio = linea.PrecioCosteMedio,
                    CodEstado = linea.CodEstado,
                    FechaEntrega = linea.FechaEntrega,
                    CodCentroCoste = linea.CodCentroCoste,
                    // la línea del albarán conserva el lote asignado.
                    Lote = linea.Lote,
                    CodTalla = linea.CodTalla,
                    CodColor = linea.CodColor,
                    ComisionSobreTotal = comisionSobreTotal
                };

                // Runs after the initializer, so the amount calculation sees the line's final
                // quantity, price, discounts, tax and commission mode.
                CalcularImportesLinea(lineaAlbaran);
                return lineaAlbaran;
            }).ToList();

            // The header is saved before its lines. The header save skips its own vitácora entry,
            // because this method records a single "Traspasa" entry at the end.
            GuardarCabecera(configDestino, cabeceraAlbaran, registrarVitacora: false);
            GuardarLineas(configDestino, cabeceraAlbaran, lineasAlbaran);

            // al servir un albarán de PROVEEDOR también hay que actualizar las compras de la
            // ficha.
            if (esProveedor)
            {
                // Only supplier albaranes update the purchase figures of the supplier record, and
                // this uses the lines as saved.
                ApuntarCompras(cabeceraAlbaran.CodCliente, lineasAlbaran);
            }

            // The VAT breakdown of the header is built from the albarán lines after they have been
            // saved.
            GrabarDesgloseCabeceraDesdeLineas(configDestino, cabeceraAlbaran, lineasAlbaran);

            ActualizarPedidoOrigenAlbaran(
                configDestino,
                cabeceraAlbaran,
                pedido.Numero,
                pedido.Fecha);

            // Uses the original lines to serve rather than the lot-split lines, so the served
            // quantities match the order's own lines.
            ActualizarCantidadServidaPedidoCliente(
                pedido,
                lineasAServir,
                esProveedor);

            // Stock rises (+1) for supplier albaranes and falls (-1) for customer ones. It uses
            // the lot-split lines, so each lot moves its own quantity.
            RegularizarStockOPrevisionDocumentoSinTransaccion(
                "StockActual",
                esProveedor ? 1 : -1,
                lineasConLote,
                $"Servido Pedido Nº {pedido.Numero} como Albarán Nº {numeroAlbaran}",
                // deja constancia del número de documento y su origen en el movimiento de stock.
                numeroAlbaran,
                cabeceraAlbaran.Seccion,
                AccessVitacoraRepository.ObtenerNombreTipoDocumento(configDestino));

            // al servir el albarán se cancela la reserva que el pedido había dejado en
            // la previsión de ventas o de compras.
            RegularizarStockOPrevisionDocumentoSinTransaccion(
                esProveedor ? "PrevisionCompras" : "PrevisionVentas",
                -1,
                lineasAServir,
                $"Cancelada reserva de Pedido Nº {pedido.Numero} al servir Albarán Nº {numeroAlbaran}",
                // deja constancia del número de documento del pedido que se cancela.
                pedido.Numero,
                pedido.Seccion,
                AccessVitacoraRepository.ObtenerNombreTipoDocumento(esProveedor
                    ? DocumentoConfig.PedidoProveedor
                    : DocumentoConfig.PedidoCliente));

            // registra en la vitácora que el pedido se ha convertido en albarán.
            _vitacora.Registrar(
                VitacoraAccion.Alta,
                configDestino,
                $"Traspasa Pedido Nº {pedido.Numero} a Albarán Nº {numeroAlbaran} (Cliente {pedido.CodCliente})");

            // The caller receives the number actually saved, which is the same one written into
            // the stock and vitácora texts.
            return numeroAlbaran;
        }
    }
}
