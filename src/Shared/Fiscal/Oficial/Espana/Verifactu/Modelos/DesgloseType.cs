using System.Xml.Serialization;

namespace SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu.Modelos;

/// <summary>Desglose de la factura: una línea por tipo impositivo.</summary>
[XmlType(Namespace = "https://www2.agenciatributaria.gob.es/static_files/common/internet/dep/aplicaciones/es/aeat/tike/cont/ws/SuministroInformacion.xsd")]
public sealed class DesgloseType
{
    [XmlElement("DetalleDesglose")]
    public List<DetalleType> DetalleDesglose { get; set; } = new();
}
