/*
 * Immutable snapshot of a tercero's record, whose values fill a document. Every property is
 * init-only and every text property defaults to empty. Two derived flags summarise when IVA
 * doesn't apply.
 */
namespace SolvaDor.Modules.Documentos.Models;

public sealed class DocumentoTerceroInfo
{
    /// <summary>
    /// Shows only the code when Nombre is blank: Codigo "C01" with Nombre "Norte" gives "C01 -
    /// Norte", and with Nombre "  " gives "C01".
    /// </summary>
    public override string ToString() => string.IsNullOrWhiteSpace(Nombre) ? Codigo : $"{Codigo} - {Nombre}";

    public string Codigo { get; init; } = string.Empty;
    public string Nombre { get; init; } = string.Empty;

    // Datos fiscales y administrativos que viven en la ficha del tercero.
    public string Nif { get; init; } = string.Empty;
    public string Apellidos { get; init; } = string.Empty;
    public string NombrePersonaFisica { get; init; } = string.Empty;
    public bool PersonaFisica { get; init; }
    public bool ReEquivalencia { get; init; }
    public string OficinaContable { get; init; } = string.Empty;
    public string OrganoGestor { get; init; } = string.Empty;
    public string UnidadTramitadora { get; init; } = string.Empty;

    // Datos heredados por el documento al escoger el tercero y su dirección.
    public string Direccion { get; init; } = string.Empty;
    public string CodPostal { get; init; } = string.Empty;
    public string Poblacion { get; init; } = string.Empty;
    public string Provincia { get; init; } = string.Empty;
    public string CodPais { get; init; } = string.Empty;
    public string CodDireccion { get; init; } = string.Empty;
    public string CodFormaPago { get; init; } = string.Empty;
    public string CodTipoPago { get; init; } = string.Empty;
    public string CodAgencia { get; init; } = string.Empty;
    public string CodMoneda { get; init; } = string.Empty;
    public string CodIva { get; init; } = string.Empty;
    public string TipoTarifa { get; init; } = string.Empty;
    public string CodRepresentante { get; init; } = string.Empty;

    public bool Comunitario { get; init; }
    public bool ExtraComunitario { get; init; }
    public bool SujetoPasivo { get; init; }
    public bool TerritorioSinIva { get; init; }
    /// <summary>
    /// True when any of the four flags is set; recomputed on each read.
    /// </summary>
    public bool OperacionSinIva => Comunitario || ExtraComunitario || SujetoPasivo || TerritorioSinIva;
    /// <summary>
    /// Same as OperacionSinIva but without SujetoPasivo: a tercero flagged only SujetoPasivo has
    /// OperacionSinIva true but PortesSinIva false.
    /// </summary>
    public bool PortesSinIva => Comunitario || ExtraComunitario || TerritorioSinIva;

    // Descuentos e IRPF del tercero.
    public string DescuentoEnLinea { get; init; } = string.Empty;
    public string DescuentoComercial { get; init; } = string.Empty;
    public string DescuentoPP { get; init; } = string.Empty;
    /// <summary>
    /// UsaIrpf and PorcentajeIrpf are independent values; nothing here ties the percentage to the
    /// flag.
    /// </summary>
    public bool UsaIrpf { get; init; }
    public decimal PorcentajeIrpf { get; init; }
}
