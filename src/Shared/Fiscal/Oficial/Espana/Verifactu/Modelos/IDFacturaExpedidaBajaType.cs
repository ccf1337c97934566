/*
 * Identifies the voided invoice with the same three fields as IDFacturaExpedidaType, but with
 * element names ending in Anulada.
 */
using System.Xml.Serialization;

namespace SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu.Modelos;

/// <summary>Identificación de la factura anulada.</summary>
[XmlType(Namespace = "https://www2.agenciatributaria.gob.es/static_files/common/internet/dep/aplicaciones/es/aeat/tike/cont/ws/SuministroInformacion.xsd")]
public sealed class IDFacturaExpedidaBajaType
{
    /// <summary>
    /// Each starts empty, so its element is written even if left unset.
    /// </summary>
    public string IDEmisorFacturaAnulada        { get; set; } = "";
    public string NumSerieFacturaAnulada        { get; set; } = "";
    public string FechaExpedicionFacturaAnulada { get; set; } = "";
}
