using System.Xml.Serialization;

namespace SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu.Modelos;

/// <summary>Encadenamiento: o es el primer registro, o lleva el anterior.</summary>
[XmlType(Namespace = "https://www2.agenciatributaria.gob.es/static_files/common/internet/dep/aplicaciones/es/aeat/tike/cont/ws/SuministroInformacion.xsd")]
public sealed class EncadenamientoType
{
    public string PrimerRegistro { get; set; }
    public EncadenamientoFacturaAnteriorType RegistroAnterior { get; set; }
}
