namespace SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu;

/// <summary>
/// Reglas de la factura simplificada (ticket, F2): el tope de importe del artículo 4 del
/// RD 1619/2012 y cuándo se registra sin destinatario.
/// </summary>
public static class FacturaSimplificada
{
    /// <summary>Tope general: 400 € con el IVA incluido.</summary>
    public const decimal TopeGeneral = 400m;

    /// <summary>Las actividades del artículo 4.1 del RD 1619/2012 que pueden llegar a 3.000 €.</summary>
    public static IReadOnlyList<string> ActividadesConTopeDe3000 { get; } = new[]
    {
        "Ventas al por menor",
        "Ventas o servicios en ambulancia",
        "Ventas o servicios a domicilio del consumidor",
        "Transporte de personas y sus equipajes",
        "Hostelería y restauración",
        "Salas de baile y discotecas",
        "Servicios telefónicos en cabinas o con tarjetas",
        "Peluquería e institutos de belleza",
        "Utilización de instalaciones deportivas",
        "Revelado de fotografías y estudios fotográficos",
        "Aparcamiento y estacionamiento de vehículos",
        "Alquiler de películas",
        "Tintorería y lavandería",
        "Utilización de autopistas de peaje",
    };

    /// <summary>
    /// Un ticket (F2, o su rectificativa R5) sin NIF del cliente se registra sin el bloque
    /// de destinatarios.
    /// </summary>
    public static bool SeRegistraSinDestinatario(string? tipoFactura, string? nifDestinatario)
    {
        var tipo = (tipoFactura ?? "").Trim().ToUpperInvariant();
        return (tipo == "F2" || tipo == "R5") && string.IsNullOrWhiteSpace(nifDestinatario);
    }

    /// <summary>
    /// Por qué la factura no puede ir como simplificada; null si puede. Sin tope conocido
    /// se aplica el general.
    /// </summary>
    public static string? PorQueNoSePuede(FacturaVerifactu f, decimal? tope)
    {
        var limite = tope is > 0m ? tope.Value : TopeGeneral;
        if (Math.Abs(f.ImporteTotal) > limite)
            return $"Un ticket (factura simplificada) no puede pasar de {limite:N2} € con el IVA incluido, " +
                   $"y este es de {f.ImporteTotal:N2} €. Emite una factura completa.";
        return null;
    }
}
