using System;
using System.Collections.Generic;
using SolvaDor.Shared.Documentos;

namespace SolvaDor.Modules.Documentos.Facturae;

/// <summary>
/// Datos de una parte de la factura -- emisor o receptor.
/// </summary>
public sealed class FacturaeParteData
{
    /// <summary>
    /// true = persona física (lleva Nombre/Apellidos en vez de razón social) ·
    /// false = persona jurídica o administración.
    /// </summary>
    public bool EsPersonaFisica { get; init; }

    public string Nif { get; init; } = string.Empty;
    public string NombreORazonSocial { get; init; } = string.Empty;
    public string Direccion { get; init; } = string.Empty;
    public string CodigoPostal { get; init; } = string.Empty;
    public string Poblacion { get; init; } = string.Empty;
    public string Provincia { get; init; } = string.Empty;
    /// <summary>
    /// Stored as ALFA-2. ResolverAlfa3 converts it for the XML.
    /// </summary>
    public string CodigoPais { get; init; } = "ES";
    public string Telefono { get; init; } = string.Empty;
    public string Email { get; init; } = string.Empty;

    /// <summary>Primer y segundo apellido. Solo persona física.</summary>
    public string Apellidos { get; init; } = string.Empty;

    /// <summary>Solo persona física.</summary>
    public string Nombre { get; init; } = string.Empty;

    /// <summary>Códigos DIR3 de este tercero.</summary>
    public CodigosDir3 Dir3 { get; init; } = CodigosDir3.Ninguno;
}

/// <summary>Datos de una línea de la factura que devuelve el repositorio.</summary>
public sealed class FacturaeLineaData
{
    public string Descripcion { get; init; } = string.Empty;
    public decimal Cantidad { get; init; }

    /// <summary>Precio unitario SIN impuestos.</summary>
    public decimal PrecioUnitarioSinImpuestos { get; init; }

    /// <summary>Base imponible de la línea (ya descontado lo que haya tocado).</summary>
    public decimal BaseImponibleLinea { get; init; }

    /// <summary>Tipo de IVA de la línea.</summary>
    public decimal TipoIva { get; init; }

    /// <summary>
    /// Tipo del recargo de equivalencia. 0 en una factura normal.
    /// </summary>
    public decimal TipoRecargo { get; init; }

    /// <summary>
    /// Porcentaje de cada uno de los descuentos de la línea (en orden).
    /// Vacía si la línea no tiene ninguno.
    /// </summary>
    public IReadOnlyList<decimal> PorcentajesDescuento { get; init; } = Array.Empty<decimal>();
}

/// <summary>
/// Un tramo del desglose de impuestos guardado: tipo, base y cuotas.
/// </summary>
public sealed class FacturaeTramoGuardado
{
    public decimal TipoIva { get; init; }
    public decimal TipoRecargo { get; init; }
    public decimal BaseImponible { get; init; }
    public decimal CuotaIva { get; init; }
    public decimal CuotaRecargo { get; init; }
}

/// <summary>
/// Los totales que se guardaron con la factura, para copiarlos tal cual al XML.
/// </summary>
public sealed class FacturaeTotalesGuardados
{
    public required IReadOnlyList<FacturaeTramoGuardado> Tramos { get; init; }
    public decimal DescuentoComercial { get; init; }
    public decimal DescuentoProntoPago { get; init; }
    public decimal PorcentajeProntoPago { get; init; }
    public decimal Portes { get; init; }

    /// <summary>Porcentaje de cada uno de los descuentos comerciales de la cabecera, en orden.</summary>
    public IReadOnlyList<decimal> PorcentajesDescuentoComercial { get; init; } = Array.Empty<decimal>();

    /// <summary>IRPF (cabecera).</summary>
    public decimal PorcentajeIrpf { get; init; }
    public decimal RetencionIrpf { get; init; }

    /// <summary>
    /// Retención de garantía (cabecera).
    /// </summary>
    public decimal PorcentajeRetencionGarantia { get; init; }
    public decimal RetencionGarantia { get; init; }

    public decimal Total { get; init; }
}

/// <summary>
/// Datos para generar una Facturae (XML).
/// 
/// El Emisor (SellerParty) y el Receptor (BuyerParty) se llenan desde Tablas en el repositorio.
/// </summary>
public sealed class FacturaeInvoiceData
{
    public required FacturaeParteData Emisor { get; init; }
    public required FacturaeParteData Receptor { get; init; }
    public string Serie { get; init; } = string.Empty;

    /// <summary>Número con prefijo de serie (p.ej. "2026F3-30").</summary>
    public string NumeroOficial { get; init; } = string.Empty;
    public int Numero { get; init; }

    public string FechaEmisionIso { get; init; } = string.Empty;
    public string CodigoMoneda { get; init; } = "EUR";
    public required IReadOnlyList<FacturaeLineaData> Lineas { get; init; }

    /// <summary>
    /// Totales guardados con la factura. Si no es null, el XML los copia tal cual en vez
    /// de recalcularlos.
    /// </summary>
    public FacturaeTotalesGuardados? TotalesGuardados { get; init; }

    /// <summary>URL del QR VERI*FACTU -- opcional.</summary>
    public string UrlQrVerifactu { get; init; } = string.Empty;
}

/// <summary>
/// Resultado de generar -- el XML y los avisos, para poder avisar al usuario.
/// </summary>
public sealed class FacturaeGenerationResult
{
    public required string Xml { get; init; }
    public required IReadOnlyList<string> Avisos { get; init; }
}

/// <summary>Resuelve códigos de país (ISO 3166-1) para el XML.</summary>
public static class FacturaePaisCodigos
{
    /// <summary>
    /// Residencia para el XML a partir del código ALFA-3: 'R' para España, 'U' para un
    /// país de la UE y 'E' para el resto.
    /// </summary>
    public static char ResolverResidencia(string codigoAlfa3)
    {
        // Compared ignoring case. ESP is also in PaisesUe, but it is caught here first, so Spain
        // is always 'R'. Only ALFA-3 is understood here: "FR" is not in PaisesUe and yields 'E'.
        if (string.Equals(codigoAlfa3, "ESP", StringComparison.OrdinalIgnoreCase)) return 'R';
        return PaisesUe.Contains(codigoAlfa3) ? 'U' : 'E';
    }

    /// <summary>
    /// El programa guarda el código de país en ALFA-2 («ES») y Facturae exige ALFA-3
    /// («ESP»). Si ya viene en ALFA-3, se mantiene; si viene en ALFA-2 conocido, se
    /// convierte; si viene vacío o no se reconoce, se devuelve ESP marcado como no
    /// reconocido.
    /// </summary>
    public static FacturaePaisResultado ResolverAlfa3(string? codPais)
    {
        var v = (codPais ?? string.Empty).Trim();
        // Any three-character value is accepted uppercased and marked as recognised, even if no
        // table lists it: "xyz" becomes "XYZ".
        if (v.Length == 3)
            return new FacturaePaisResultado(v.ToUpperInvariant(), Reconocido: true);

        // Lookup ignores case ("es" gives "ESP"). An empty or unknown code falls back to ESP with
        // Reconocido false, so the caller can warn instead of silently invoicing as Spain.
        return Alfa2AAlfa3.TryGetValue(v, out var alfa3)
            ? new FacturaePaisResultado(alfa3, Reconocido: true)
            : new FacturaePaisResultado("ESP", Reconocido: false);
    }

    /// <summary>
    /// Convierte un código ALFA-3 al ALFA-2 que guarda el programa. Si no se encuentra,
    /// un código de dos letras se devuelve en mayúsculas y cualquier otro tal cual.
    /// </summary>
    public static string ResolverAlfa2(string? codigoAlfa3)
    {
        var v = (codigoAlfa3 ?? string.Empty).Trim();
        if (v.Length == 0) return string.Empty;

        // A linear reverse search, ignoring case. GBR is listed under both GB and UK, so which key
        // comes back depends on the dictionary's enumeration order.
        foreach (var par in Alfa2AAlfa3)
            if (string.Equals(par.Value, v, StringComparison.OrdinalIgnoreCase))
                return par.Key;

        // No encontrado: se deja tal cual.
        return v.Length == 2 ? v.ToUpperInvariant() : v;
    }

    /// <summary>
    /// Also serves as the reverse table for ResolverAlfa2. Adding a country here makes it known in
    /// both directions.
    /// </summary>
    private static readonly Dictionary<string, string> Alfa2AAlfa3 = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ES"] = "ESP", ["PT"] = "PRT", ["FR"] = "FRA", ["DE"] = "DEU", ["IT"] = "ITA",
        ["GB"] = "GBR", ["UK"] = "GBR", ["IE"] = "IRL", ["NL"] = "NLD", ["BE"] = "BEL",
        ["LU"] = "LUX", ["AT"] = "AUT", ["CH"] = "CHE", ["DK"] = "DNK", ["SE"] = "SWE",
        ["FI"] = "FIN", ["NO"] = "NOR", ["PL"] = "POL", ["CZ"] = "CZE", ["SK"] = "SVK",
        ["HU"] = "HUN", ["RO"] = "ROU", ["BG"] = "BGR", ["GR"] = "GRC", ["HR"] = "HRV",
        ["SI"] = "SVN", ["EE"] = "EST", ["LV"] = "LVA", ["LT"] = "LTU", ["CY"] = "CYP",
        ["MT"] = "MLT", ["AD"] = "AND", ["MA"] = "MAR", ["US"] = "USA", ["MX"] = "MEX",
        ["AR"] = "ARG", ["BR"] = "BRA", ["CO"] = "COL", ["CL"] = "CHL", ["CN"] = "CHN",
        ["JP"] = "JPN"
    };

    /// <summary>
    /// Residence only. Table entries missing here, such as GBR, CHE, NOR or AND, resolve to 'E'.
    /// </summary>
    private static readonly HashSet<string> PaisesUe = new(StringComparer.OrdinalIgnoreCase)
    {
        "ESP", "PRT", "FRA", "DEU", "ITA", "IRL", "NLD", "BEL", "LUX", "AUT", "DNK",
        "SWE", "FIN", "POL", "CZE", "SVK", "HUN", "ROU", "BGR", "GRC", "HRV", "SVN",
        "EST", "LVA", "LTU", "CYP", "MLT"
    };
}

/// <summary>
/// Resultado de <see cref="FacturaePaisCodigos.ResolverAlfa3"/>.
/// Reconocido == false: el país no se ha reconocido y se devuelve ESP por defecto.
/// </summary>
public readonly record struct FacturaePaisResultado(string CodigoAlfa3, bool Reconocido);
