using System.Xml.Serialization;

namespace SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu.Modelos;

/// <summary>Respuesta de la AEAT a una remisión.</summary>
[XmlRoot("RespuestaRegFactuSistemaFacturacion", Namespace = "https://www2.agenciatributaria.gob.es/static_files/common/internet/dep/aplicaciones/es/aeat/tike/cont/ws/RespuestaSuministro.xsd")]
[XmlType(Namespace = "https://www2.agenciatributaria.gob.es/static_files/common/internet/dep/aplicaciones/es/aeat/tike/cont/ws/RespuestaSuministro.xsd")]
public sealed class RespuestaRegFactuSistemaFacturacion
{
    public string CSV { get; set; }
    public DatosPresentacionType DatosPresentacion { get; set; }
    public CabeceraType Cabecera { get; set; }
    public string TiempoEsperaEnvio { get; set; }
    public string EstadoEnvio { get; set; }
    [XmlElement("RespuestaLinea")]
    public List<RespuestaExpedidaType> RespuestaLinea { get; set; } = new();
}
