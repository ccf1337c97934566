using System.Xml.Serialization;

namespace SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu.Modelos;

/// <summary>Mensaje de remisión de registros (SuministroLR).</summary>
[XmlRoot("RegFactuSistemaFacturacion", Namespace = "https://www2.agenciatributaria.gob.es/static_files/common/internet/dep/aplicaciones/es/aeat/tike/cont/ws/SuministroLR.xsd")]
[XmlType(Namespace = "https://www2.agenciatributaria.gob.es/static_files/common/internet/dep/aplicaciones/es/aeat/tike/cont/ws/SuministroLR.xsd")]
public sealed class RegFactuSistemaFacturacion
{
    public CabeceraType Cabecera { get; set; } = new();
    [XmlElement("RegistroFactura")]
    public List<RegistroFacturaType> RegistroFactura { get; set; } = new();
}
