/*
 * Wraps the invoices that a registration rectifies.
 */
using System.Xml.Serialization;

namespace SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu.Modelos;

/// <summary>Las facturas que rectifica un alta.</summary>
[XmlType(Namespace = "https://www2.agenciatributaria.gob.es/static_files/common/internet/dep/aplicaciones/es/aeat/tike/cont/ws/SuministroInformacion.xsd")]
public sealed class FacturasRectificadasType
{
    /// <summary>
    /// Each item is written as a repeated IDFacturaRectificada element directly inside this block;
    /// an empty list writes none.
    /// </summary>
    [XmlElement("IDFacturaRectificada")]
    public List<IDFacturaARType> IDFacturaRectificada { get; set; } = new();
}
