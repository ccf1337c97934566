using System.Xml.Serialization;

namespace SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu.Modelos;

/// <summary>Respuesta de la AEAT para un registro.</summary>
[XmlType(Namespace = "https://www2.agenciatributaria.gob.es/static_files/common/internet/dep/aplicaciones/es/aeat/tike/cont/ws/RespuestaSuministro.xsd")]
public sealed class RespuestaExpedidaType
{
    public IDFacturaExpedidaType IDFactura { get; set; }
    public OperacionType Operacion { get; set; }
    public string RefExterna { get; set; }
    public string EstadoRegistro { get; set; }
    public string CodigoErrorRegistro { get; set; }
    public string DescripcionErrorRegistro { get; set; }
    public RegistroDuplicadoType RegistroDuplicado { get; set; }
}
