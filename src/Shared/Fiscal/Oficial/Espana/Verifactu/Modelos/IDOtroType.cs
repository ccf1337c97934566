/*
 * Identifies a foreign party by country, kind of document and number.
 */
using System.Xml.Serialization;

namespace SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu.Modelos;

/// <summary>Identificación de un extranjero.</summary>
[XmlType(Namespace = "https://www2.agenciatributaria.gob.es/static_files/common/internet/dep/aplicaciones/es/aeat/tike/cont/ws/SuministroInformacion.xsd")]
public sealed class IDOtroType
{
    /// <summary>
    /// Only CodigoPais starts null, so it is left out unless set; IDType and ID are always written.
    /// </summary>
    public string CodigoPais { get; set; }
    public string IDType     { get; set; } = "";
    public string ID         { get; set; } = "";
}
