namespace SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu;

/// <summary>
/// Datos del SistemaInformatico (SF) que el programa declara en cada registro.
/// </summary>
public static class VersionSistemaInformatico
{
    /// <summary>Versión actual del programa.</summary>
    public const string Actual = "1.1.000";

    /// <summary>
    /// Declared as the SistemaInformatico data in every record, so a change alters what each record
    /// reports.
    /// </summary>
    public const string Nombre = "DorneMex";
    public const string Id = "ME";

    /// <summary>
    /// Keep in step with Actual when the version changes.
    /// </summary>
    public static readonly DateOnly FechaPublicacion = new(2026, 10, 29);
}
