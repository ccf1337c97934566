/*
 * Identifies one invoice by issuer, series-number and issue date, and serves both the rectified
 * list and the substituted list.
 */
using System.Xml.Serialization;

namespace SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu.Modelos;

/// <summary>Factura rectificada o sustituida.</summary>
[XmlType(Namespace = "https://www2.agenciatributaria.gob.es/static_files/common/internet/dep/aplicaciones/es/aeat/tike/cont/ws/SuministroInformacion.xsd")]
public sealed class IDFacturaARType
{
    /// <summary>
    /// All three start empty, so they are always serialized; the date is text the caller must
    /// format.
    /// </summary>
    public string IDEmisorFactura        { get; set; } = "";
    public string NumSerieFactura        { get; set; } = "";
    public string FechaExpedicionFactura { get; set; } = "";
}
