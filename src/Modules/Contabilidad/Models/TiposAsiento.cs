namespace SolvaDor.Modules.Contabilidad.Models;

/// <summary>Convención única de tipos de asiento, compartida por Diario, Balances y Cierre.</summary>
public static class TiposAsiento
{
    /// <summary>
    /// The empty string is stored as-is, so a normal entry has an empty Tipo and not a null one.
    /// </summary>
    public const string Normal        = "";  // por defecto
    public const string Apertura      = "A";
    public const string Regularizacion = "R";
    public const string Cierre        = "C";

    /// <summary>Ayuda del campo Tipo del asiento (diario, balances oficiales, amortizaciones).</summary>
    public const string Ayuda =
        "Tipo de asiento: vacío = normal; A = apertura; R = regularización (grupos 6 y 7 a la 129); C = cierre. Balances Oficiales no tiene en cuenta los asientos R y C.";

    /// <summary>Asientos de estos tipos no entran en Balances Oficiales.</summary>
    public static readonly string[] ExcluidosDeBalances = [Regularizacion, Cierre];
}
