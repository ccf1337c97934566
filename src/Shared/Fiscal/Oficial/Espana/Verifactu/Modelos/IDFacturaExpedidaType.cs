/*
 * Identifies the registered invoice by issuer, series-number and issue date.
 */
using System.Xml.Serialization;

namespace SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu.Modelos;

/// <summary>Identificación de la factura registrada.</summary>
[XmlType(Namespace = "https://www2.agenciatributaria.gob.es/static_files/common/internet/dep/aplicaciones/es/aeat/tike/cont/ws/SuministroInformacion.xsd")]
public sealed class IDFacturaExpedidaType
{
    /// <summary>
    /// Each defaults to empty, so all three elements are always written; the date travels as
    /// preformatted text.
    /// </summary>
    public string IDEmisorFactura        { get; set; } = "";
    public string NumSerieFactura        { get; set; } = "";
    public string FechaExpedicionFactura { get; set; } = "";
}
