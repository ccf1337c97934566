using System.Xml.Serialization;

namespace SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu.Modelos;

/// <summary>Estado del registro que la AEAT ya tenía.</summary>
[XmlType(Namespace = "https://www2.agenciatributaria.gob.es/static_files/common/internet/dep/aplicaciones/es/aeat/tike/cont/ws/SuministroInformacion.xsd")]
public sealed class RegistroDuplicadoType
{
    public string IdPeticionRegistroDuplicado { get; set; }
    public string EstadoRegistroDuplicado { get; set; }
    public string CodigoErrorRegistro { get; set; }
    public string DescripcionErrorRegistro { get; set; }
}
