/*
 * Wraps the invoices that an F3 registration substitutes.
 */
using System.Xml.Serialization;

namespace SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu.Modelos;

/// <summary>Las facturas que sustituye un alta F3.</summary>
[XmlType(Namespace = "https://www2.agenciatributaria.gob.es/static_files/common/internet/dep/aplicaciones/es/aeat/tike/cont/ws/SuministroInformacion.xsd")]
public sealed class FacturasSustituidasType
{
    /// <summary>
    /// Each item becomes a repeated IDFacturaSustituida element with no wrapper; it uses the same
    /// type as the rectified list.
    /// </summary>
    [XmlElement("IDFacturaSustituida")]
    public List<IDFacturaARType> IDFacturaSustituida { get; set; } = new();
}
