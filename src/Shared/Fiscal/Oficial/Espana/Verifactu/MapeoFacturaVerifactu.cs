using System.Globalization;
using SolvaDor.Shared.Fiscal.Oficial.Espana;

namespace SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu;

/// <summary>
/// Traduce la fila de la vista de factura del cliente (<c>ObtenerFacturasParaEmisionVerifactu</c>)
/// al modelo de la AEAT.
///
/// PURO: no toca la BD. La fila es un diccionario (nombre de columna → valor), que
/// en producción llega de la vista y en pruebas se monta a mano — así se prueba
/// toda la lógica fiscal sin instalar nada.
///
/// IVA, por línea de tipo impositivo:
/// - Inversión del sujeto pasivo → <c>S2</c>.
/// - Comunitario → exenta por <c>E5</c>.
/// - Extracomunitario o territorio sin IVA → exenta por <c>E2</c>, clave <c>02</c>.
/// - Tipo y cuota a cero con causa de exención por defecto → exenta por esa causa.
/// - Resto → <c>S1</c>, con su tipo y su recargo.
/// </summary>
public static class MapeoFacturaVerifactu
{
    /// <summary>
    /// Tipo de factura: F3 si es sustitutiva; F2 en la serie S; en la serie R, la
    /// clave rectificativa; sin letra de serie, lo que diga la fila
    /// (<c>Simplificada</c> / <c>Rectificativa</c>); F1 en cualquier otro caso.
    /// </summary>
    /// <param name="letraSerie">Serie de la que sale el número — para saber si es de simplificadas o de rectificativas.</param>
    /// <param name="fila">Fila de la vista, de la que se sacan <c>Simplificada</c> y <c>Rectificativa</c>.</param>
    /// <param name="esSustitutiva">Si la factura es sustitutiva (F3).</param>
    public static string TipoFacturaDeLaLetraYLaFila(char? letraSerie,
        IReadOnlyDictionary<string, object?> fila, bool esSustitutiva)
    {
        // A replacement flag overrides the series letter, so an S or R series number still yields
        // F3 here.
        if (esSustitutiva) return "F3";                     // sus clásicas se buscan en FacturasSustituidas
        if (letraSerie == 'S') return "F2";                 // documento aparte: simplificada de pleno derecho
        // Serie de rectificativas: la clave sale de la fila.
        if (letraSerie == 'R') return ClaveRectificativaDeLaFila(fila);
        // Una serie sin letra conocida no es de S ni de R, así que manda la fila —
        // simplificada o rectificativa, o completa por defecto.
        if (letraSerie == null)
        {
            // Simplified wins over corrective when the row flags both, because this check runs
            // first.
            if (Bool(fila, "Simplificada")) return "F2";
            if (Bool(fila, "Rectificativa")) return ClaveRectificativaDeLaFila(fila);
        }
        // Any other series letter lands here regardless of the row flags; the flags are only read
        // when there is no letter.
        return "F1";
    }

    /// <summary>
    /// Clave que marca el tipo rectificativo — R1 a R4, y R5 cuando el documento
    /// original está en una serie de simplificadas.
    /// </summary>
    private static string ClaveRectificativaDeLaFila(IReadOnlyDictionary<string, object?> fila)
    {
        // La serie de la factura que se rectifica, no la de esta — por eso mira el
        // campo, no la letra de la serie nueva.
        if (NumeracionOficial.TryParse(Texto(fila, "NumSerieFacturaRectificada"),
                out _, out var letraDeLaRectificada, out _, out _)
            && letraDeLaRectificada == 'S')
        {
            // An original from an S series forces R5 even when the row's ClaveRectificativa says
            // otherwise.
            return "R5";
        }
        // Empty, unknown or lower-case keys are upper-cased, and anything outside R1..R4 falls
        // back to R1.
        var clave = Texto(fila, "ClaveRectificativa").ToUpperInvariant();
        return clave is "R1" or "R2" or "R3" or "R4" ? clave : "R1";
    }

    /// <summary>Construye la factura de Verifactu a partir de la fila de la vista.</summary>
    /// <param name="claveOperacionPorDefecto">
    /// Clave de régimen por defecto; se resuelve con <see cref="ClaveOperacionVerifactu.Efectiva"/>.
    /// </param>
    /// <param name="sustitucion">
    /// Las facturas que esta sustituye — <c>null</c> si no lo es. Si viene, su fecha de
    /// operación es la que se usa.
    /// </param>
    public static FacturaVerifactu DesdeFila(
        IReadOnlyDictionary<string, object?> fila,
        string nifEmisor,
        string nombreEmisor,
        DateTime fechaExpedicion,
        string numSerieFactura,
        string tipoFactura,
        string? causaExencionPorDefecto,
        string? claveOperacionPorDefecto = null,
        DatosSustitucionF3? sustitucion = null)
    {
        // Lines for reverse charge take precedence over the community flag, and the community flag
        // over extra-community or no-VAT territory; a row with several flags is classified by the
        // first match in the loop below.
        var sujetoPasivo    = Bool(fila, "SujetoPasivo");
        // Three spellings of the column are accepted because the lookup is case-insensitive but
        // not spelling-tolerant.
        var intracomunitario = Bool(fila, "IntraComunitario")
                               || Bool(fila, "Intracomunitario")
                               || Bool(fila, "Comunitario");
        var extracomunitario = Bool(fila, "ExtraComunitario");
        var territorioSinIva = Bool(fila, "TerritorioSinIva");

        // -----------------------------------------------------------------
        // Desglose por tipo impositivo (BaseImponible1..3, Iva1..3 con TIva1..3,
        // RE1..3 con TRE1..3).
        // -----------------------------------------------------------------
        var lineas = new List<LineaDesgloseVerifactu>();

        // A blank default exemption cause becomes null, which disables the zero-rate exempt branch
        // below.
        var causaExenta      = string.IsNullOrWhiteSpace(causaExencionPorDefecto)
            ? null
            : causaExencionPorDefecto.Trim().ToUpperInvariant();
        var claveOperacion   = ClaveOperacionVerifactu.Efectiva(claveOperacionPorDefecto);

        for (var i = 1; i <= 3; i++)
        {
            var sufijo = i.ToString(CultureInfo.InvariantCulture);
            var baseImponible = Dec(fila, $"BaseImponible{sufijo}");
            var tipo          = Dec(fila, $"Iva{sufijo}");       // porcentaje IVA
            var cuota         = Dec(fila, $"TIva{sufijo}");      // cuota IVA
            var recargo       = Dec(fila, $"RE{sufijo}");        // porcentaje RE
            var cuotaRE       = Dec(fila, $"TRE{sufijo}");       // cuota RE

            // A slot with base, VAT amount and surcharge amount all zero is treated as unused and
            // produces no line; a slot with only a rate filled in is skipped too.
            if (baseImponible == 0m && cuota == 0m && cuotaRE == 0m) continue;

            LineaDesgloseVerifactu linea;

            if (sujetoPasivo)
            {
                // Inversión del sujeto pasivo: S2, sin tipo ni tipo de recargo.
                linea = new LineaDesgloseVerifactu
                {
                    Calificacion  = CalificacionIva.S2,
                    ClaveRegimen  = ClaveOperacionVerifactu.ParaLaLinea(claveOperacion, "S2", "", 0m),
                    Base          = baseImponible,
                    TipoIva       = 0m,
                    Cuota         = cuota,
                    TipoRecargo   = 0m,
                    CuotaRecargo  = cuotaRE,
                };
            }
            else if (intracomunitario)
            {
                // E5: exenta por aplicación del artículo 25 de la LIVA.
                linea = new LineaDesgloseVerifactu
                {
                    Calificacion  = CalificacionIva.Exenta,
                    CausaExencion = "E5",
                    ClaveRegimen  = ClaveOperacionVerifactu.ParaLaLinea(claveOperacion, "", "E5", 0m),
                    Base          = baseImponible,
                    Cuota         = cuota,
                    CuotaRecargo  = cuotaRE,
                };
            }
            else if (extracomunitario || territorioSinIva)
            {
                // E2: exenta por aplicación del artículo 21 de la LIVA, con clave 02.
                linea = new LineaDesgloseVerifactu
                {
                    Calificacion  = CalificacionIva.Exenta,
                    CausaExencion = "E2",
                    ClaveRegimen  = "02",
                    Base          = baseImponible,
                    Cuota         = cuota,
                    CuotaRecargo  = cuotaRE,
                };
            }
            else if (tipo == 0m && cuota == 0m && causaExenta != null)
            {
                // Exenta por causa legal: base y cuota a 0.
                linea = new LineaDesgloseVerifactu
                {
                    Calificacion  = CalificacionIva.Exenta,
                    CausaExencion = causaExenta,
                    ClaveRegimen  = ClaveOperacionVerifactu.ParaLaLinea(claveOperacion, "", causaExenta, 0m),
                    Base          = baseImponible,
                    Cuota         = 0m,
                    CuotaRecargo  = cuotaRE,
                };
            }
            else
            {
                // Default branch: a zero rate with no default exemption cause is still reported as
                // S1 at 0%.
                linea = new LineaDesgloseVerifactu
                {
                    Calificacion  = CalificacionIva.S1,
                    ClaveRegimen  = ClaveOperacionVerifactu.ParaLaLinea(claveOperacion, "S1", "", tipo),
                    Base          = baseImponible,
                    TipoIva       = tipo,
                    Cuota         = cuota,
                    TipoRecargo   = recargo,
                    CuotaRecargo  = cuotaRE,
                };
            }

            // Lines keep slot order 1..3, which is the order the detail entries are written in the
            // record.
            lineas.Add(linea);
        }

        // -----------------------------------------------------------------
        // Servicios: Fiscal.BaseServicios es la base (importe sin IVA) de los
        // artículos de servicio, que van como operaciones no sujetas (N2).
        // -----------------------------------------------------------------
        lineas = DesgloseConServicios.Aplicar(
            lineas, Dec(fila, "BaseServicios"), claveOperacion);

        // -----------------------------------------------------------------
        // IRPF, que es un campo aparte (TIRPF / TotalIRPF) y va como retención.
        // -----------------------------------------------------------------
        var irpf = IrpfDeLaFila(fila);

        // Destinatario, con el país normalizado de la fila.
        var pais = DestinatarioFactura.NormalizarPais(new[]
            { Texto(fila, "CodPais"), Texto(fila, "Pais") });
        // The last argument is passed as false here, whatever the row holds.
        var destinatario = DestinatarioFactura.De(Texto(fila, "NombreFiscal"), Texto(fila, "NIF"),
            pais, intracomunitario, extracomunitario, false);

        string? facturaRectificada = Texto(fila, "NumSerieFacturaRectificada");
        // When no corrected number is present, the related document column is used instead; both
        // are empty strings rather than null when missing.
        if (facturaRectificada.Length == 0) facturaRectificada = Texto(fila, "DocRelacionadoEC");

        return new FacturaVerifactu
        {
            NifEmisor             = (nifEmisor ?? "").Trim().ToUpperInvariant(),
            NombreEmisor          = (nombreEmisor ?? "").Trim(),
            NumSerieFactura       = numSerieFactura ?? "",
            FechaExpedicion       = fechaExpedicion.Date,
            TipoFactura           = string.IsNullOrWhiteSpace(tipoFactura) ? "F1" : tipoFactura.Trim().ToUpperInvariant(),
            NifDestinatario       = destinatario.Nif,
            NombreDestinatario    = destinatario.NombreFiscal,
            DestinatarioExtranjero = destinatario.Extranjero,
            CodigoPaisDestinatario = pais,
            // 02 = NIF IVA por los comunitarios; el extracomunitario se identifica por 04.
            TipoIdentificacionExtranjero = intracomunitario ? "02" : "04",
            ClienteComunitario        = intracomunitario,
            ClienteExtracomunitario   = extracomunitario,
            ClienteTerritorioSinIva   = territorioSinIva,
            Desglose              = lineas,
            ImporteTotal          = ImporteTotalDeLaFila(fila),
            RetencionIrpf         = irpf,
            FacturaRectificadaNumero = facturaRectificada,
            FacturaRectificadaFecha  = Fecha(fila, "FechaFacturaRectificada"),
            FacturasSustituidas = sustitucion == null
                ? new List<FacturaSustituidaRef>()
                : [.. sustitucion.Sustituidas],
            FechaOperacion = sustitucion != null
                ? sustitucion.FechaOperacion
                : FechaOperacionVerifactu.SiEsAnterior(Fecha(fila, "FechaOperacion"), fechaExpedicion),
        };
    }

    /// <summary>Si el código de país es el de España.</summary>
    public static bool EsPaisEspana(string? codigoPais)
        => string.Equals((codigoPais ?? "").Trim(), "ES", StringComparison.OrdinalIgnoreCase);

    // -----------------------------------------------------------------
    // Lectura de la fila: tolerante con mayúsculas/minúsculas y con DBNull/null.
    // -----------------------------------------------------------------

    private static object? Valor(IReadOnlyDictionary<string, object?> fila, string campo)
    {
        // The exact key is tried first; the case-insensitive scan is a linear fallback, and with
        // keys differing only in case the first one enumerated wins.
        if (fila.TryGetValue(campo, out var v)) return v is DBNull ? null : v;
        foreach (var kv in fila)
        {
            if (string.Equals(kv.Key, campo, StringComparison.OrdinalIgnoreCase))
                return kv.Value is DBNull ? null : kv.Value;
        }
        return null;
    }

    /// <summary>IRPF de la fila: TIRPF, o TotalIRPF si aquel viene a cero.</summary>
    public static decimal IrpfDeLaFila(IReadOnlyDictionary<string, object?> fila)
    {
        var tirpf = Dec(fila, "TIRPF");
        // A TIRPF of exactly zero means "not given", so a row with only TotalIRPF still yields the
        // withholding.
        return tirpf != 0m ? tirpf : Dec(fila, "TotalIRPF");
    }

    /// <summary>
    /// Importe total del registro: la vista resta el IRPF (Total = bases + cuotas − IRPF),
    /// pero el <c>ImporteTotal</c> de Verifactu es bases + cuotas, y la retención va
    /// aparte. Por eso se le vuelve a sumar el IRPF.
    /// </summary>
    public static decimal ImporteTotalDeLaFila(IReadOnlyDictionary<string, object?> fila)
        => Dec(fila, "Total") + IrpfDeLaFila(fila);

    /// <summary>Suma de cuotas (IVA + RE) con el mismo criterio que el desglose.</summary>
    public static decimal CuotaTotalDeLaFila(IReadOnlyDictionary<string, object?> fila)
    {
        // Slots are skipped with the same all-zero test as the breakdown loop, so this total
        // matches the sum of the line amounts.
        decimal cuota = 0m;
        for (var i = 1; i <= 3; i++)
        {
            var sufijo = i.ToString(CultureInfo.InvariantCulture);
            var baseImponible = Dec(fila, $"BaseImponible{sufijo}");
            var iva = Dec(fila, $"TIva{sufijo}");
            var re  = Dec(fila, $"TRE{sufijo}");
            if (baseImponible == 0m && iva == 0m && re == 0m) continue;
            cuota += iva + re;
        }
        return cuota;
    }

    public static decimal Dec(IReadOnlyDictionary<string, object?> fila, string campo)
    {
        var v = Valor(fila, campo);
        if (v == null) return 0m;
        try
        {
            // Values that cannot be converted, including malformed text, are caught below and read
            // as 0 rather than failing the record.
            decimal d = v switch
            {
                decimal m => m,
                double dd => (decimal)dd,
                float ff => (decimal)ff,
                int i => i,
                long l => l,
                short s => s,
                string str => ParseTexto(str),
                _ => Convert.ToDecimal(v, CultureInfo.InvariantCulture),
            };
            // Rounded to 4 decimals away from zero, e.g. 1.23455 becomes 1.2346; double inputs
            // lose their binary noise here.
            return Math.Round(d, 4, MidpointRounding.AwayFromZero);
        }
        catch { return 0m; }
    }

    /// <summary>
    /// Parseo neutro: Verifactu trabaja con punto decimal sin separador de miles, pero
    /// una fila puede venir como texto con formato es-ES ("1.234,56").
    /// </summary>
    private static decimal ParseTexto(string? s)
    {
        // Only ordinary spaces are removed; other whitespace inside the number makes the parse
        // fail, which yields 0.
        var t = (s ?? "").Trim().Replace(" ", "");
        if (t.Length == 0) return 0m;
        int ultimaComa = t.LastIndexOf(',');
        int ultimoPunto = t.LastIndexOf('.');
        // The later separator is taken as the decimal one: "1.234,56" has its comma last, giving
        // 1234.56; "1,234.56" has its dot last, giving 1234.56.
        if (ultimaComa > ultimoPunto)
        {
            // "es-ES": punto de miles, coma decimal
            t = t.Replace(".", "").Replace(',', '.');
        }
        else
        {
            // invariante o entero: solo se quitan las comas de miles
            t = t.Replace(",", "");
        }
        // No thousands separator is allowed at this point, so any stray separator makes the parse
        // throw and Dec returns 0.
        return decimal.Parse(t, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture);
    }

    public static bool Bool(IReadOnlyDictionary<string, object?> fila, string campo)
    {
        var v = Valor(fila, campo);
        // Unlisted types such as decimal 1 or byte read as false; only the listed integer types
        // and strings count as true.
        return v switch
        {
            bool b => b,
            int i => i != 0,
            short s => s != 0,
            long l => l != 0,
            string str => str.Trim() is "1" or "-1" ||
                          str.Trim().Equals("true", StringComparison.OrdinalIgnoreCase) ||
                          str.Trim().Equals("sí", StringComparison.OrdinalIgnoreCase) ||
                          str.Trim().Equals("si", StringComparison.OrdinalIgnoreCase),
            _ => false,
        };
    }

    /// <summary>
    /// Missing or null values become an empty string, never null, so callers can test Length.
    /// </summary>
    public static string Texto(IReadOnlyDictionary<string, object?> fila, string campo)
        => (Convert.ToString(Valor(fila, campo), CultureInfo.InvariantCulture) ?? "").Trim();

    /// <summary>Fecha de la fila, o null si no hay una válida.</summary>
    public static DateTime? Fecha(IReadOnlyDictionary<string, object?> fila, string campo)
    {
        var v = Valor(fila, campo);
        if (v is DateTime d) return d;
        // Text is parsed with the current culture, so the same string may read differently on
        // machines with different regional settings.
        if (v is string s && DateTime.TryParse(s, CultureInfo.CurrentCulture,
                DateTimeStyles.None, out var dt)) return dt;
        return null;
    }
}
