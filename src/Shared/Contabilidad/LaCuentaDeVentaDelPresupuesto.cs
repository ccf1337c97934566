namespace SolvaDor.Shared.Contabilidad;

/// <summary>
/// La cuenta con la que se contabiliza y, si se ha saltado alguna, cuál era y por qué.
/// </summary>
public sealed class LaCuentaQueSeUsa
{
    public LoQueLePasaALaCuenta PorQueSeDescarto { get; init; }
    /// <summary>
    /// A blank account means there is nothing to post with.
    /// </summary>
    public bool SePuedeContabilizar => Cuenta.Length > 0;
    /// <summary>
    /// True whenever a reason was set, i.e. any value other than the enum default.
    /// </summary>
    public bool SeHaSaltadoAlguna => PorQueSeDescarto != default;
    public string Cuenta { get; init; } = "";
    public string DeDonde { get; init; } = "";
    /// <summary>
    /// Keeps the account that was skipped and where it came from, so the reason can be shown next
    /// to the one actually used.
    /// </summary>
    public string Descartada { get; init; } = "";
    public string DeDondeVeniaLaDescartada { get; init; } = "";
}

/// <summary>
/// La cuenta de un artículo que no sirve, y por qué.
/// </summary>
public sealed class CuentaDeArticuloDescartada
{
    public LoQueLePasaALaCuenta PorQue { get; init; }
    public string CodArticulo { get; init; } = "";
    public string Cuenta { get; init; } = "";
}

/// <summary>
/// El mapa artículo → cuenta.
/// </summary>
public sealed class LasCuentasDeLosArticulos
{
    /// <summary>
    /// Article codes are matched ignoring case.
    /// </summary>
    public Dictionary<string, string> LasQueSirven { get; } = new(StringComparer.OrdinalIgnoreCase); // Las que sirven
    public List<CuentaDeArticuloDescartada> LasQueNoSirven { get; } = new();  // y las que no sirven y por qué.
}
