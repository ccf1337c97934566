using System.Xml.Serialization;

namespace SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu.Modelos;

/// <summary>Persona con NIF español o identificada en IDOtro (solo uno de los dos).</summary>
[XmlType(Namespace = "https://www2.agenciatributaria.gob.es/static_files/common/internet/dep/aplicaciones/es/aeat/tike/cont/ws/SuministroInformacion.xsd")]
public sealed class PersonaFisicaJuridicaType
{
    public string     NombreRazon { get; set; } = "";
    public string     NIF         { get; set; }
    public IDOtroType IDOtro      { get; set; }
}
