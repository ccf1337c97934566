/*
 * Amounts of a rectification by substitution, carried as text so the caller formats each number.
 */
using System.Xml.Serialization;

namespace SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu.Modelos;

/// <summary>Importes de la rectificación por sustitución.</summary>
[XmlType(Namespace = "https://www2.agenciatributaria.gob.es/static_files/common/internet/dep/aplicaciones/es/aeat/tike/cont/ws/SuministroInformacion.xsd")]
public sealed class DesgloseRectificacionType
{
    public string BaseRectificada         { get; set; } = "";
    public string CuotaRectificada        { get; set; } = "";
    /// <summary>
    /// Unlike the two above, this starts null, so the element is left out unless a surcharge is
    /// set.
    /// </summary>
    public string CuotaRecargoRectificado { get; set; }
}
