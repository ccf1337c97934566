namespace SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu;

/// <summary>
/// Los datos de quien ha producido este programa: nombre o razón social y NIF.
/// </summary>
public sealed class DatosProductorSif
{
    /// <summary>El texto que marca un dato sin rellenar.</summary>
    public const string PorRellenar = "«POR RELLENAR»";

    /// <summary>Nombre o razón social de la persona o entidad productora del SIF.</summary>
    public string NombreRazon { get; init; } = PorRellenar;

    /// <summary>NIF del productor del SIF.</summary>
    public string Nif { get; init; } = PorRellenar;

    /// <summary>Domicilio del productor del SIF.</summary>
    public string Domicilio { get; init; } = PorRellenar;

    /// <summary>Lugar de firma de la declaración responsable.</summary>
    public string LugarFirma { get; init; } = PorRellenar;

    /// <summary>Los datos del productor de este programa.</summary>
    public static DatosProductorSif Actual { get; } = new()
    {
        NombreRazon = "ROMERO SALAS LUCÍA",
        Nif = "12345678Z",
        Domicilio = PorRellenar,
        LugarFirma = PorRellenar,
    };
}

/// <summary>
/// Lo que el reglamento exige a la PERSONA QUE FACTURA, y que no tiene
/// nada que ver con el productor: la declaración responsable de uso del SIF.
/// </summary>
public sealed class DeclaracionResponsable
{
    /// <summary>true si no falta nada.</summary>
    public bool EstaCompleta => QueFalta.Count == 0;

    /// <summary>El texto de la declaración.</summary>
    public string Texto { get; init; } = "";

    /// <summary>Qué falta, en la palabra que va en la ficha. Vacío cuando está completa.</summary>
    public IReadOnlyList<string> QueFalta { get; init; } = [];
}
