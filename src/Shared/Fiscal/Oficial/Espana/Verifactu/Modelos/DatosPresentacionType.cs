/*
 * XML block telling who submitted a shipment and when.
 */
using System.Xml.Serialization;

namespace SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu.Modelos;

/// <summary>Quién presentó el envío y cuándo.</summary>
[XmlType(Namespace = "https://www2.agenciatributaria.gob.es/static_files/common/internet/dep/aplicaciones/es/aeat/tike/cont/ws/SuministroInformacion.xsd")]
public sealed class DatosPresentacionType
{
    /// <summary>
    /// No default value: if left null, XmlSerializer writes no element for it.
    /// </summary>
    public string NIFPresentador { get; set; }
    /// <summary>
    /// Kept as text, so the caller must format the timestamp before serializing.
    /// </summary>
    public string TimestampPresentacion { get; set; }
}
