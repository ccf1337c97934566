namespace SolvaDor.Shared.Datos;

// El código de moneda del euro en ISO 4217.
//
//   · Vacío, o el viejo "EU", se dice EUR.
//   · Cualquier otro código se deja tal cual, en mayúsculas y sin espacios.
public static class MonedaIso
{
    // El euro en ISO 4217.
    public const string Euro = "EUR";

    // El código viejo que se usaba para el euro.
    public const string EuroLegacy = "EU";

    public static string Normalizar(string codigo)
    {
        // Only letters are uppercased and spaces trimmed; no length or ISO check is made, so "usd
        // " becomes USD.
        string moneda = (codigo ?? "").Trim().ToUpperInvariant();
        if (moneda.Length == 0) return Euro;
        if (moneda == EuroLegacy) return Euro;   // alias viejo del euro, no es una moneda de verdad
        return moneda;
    }
}
