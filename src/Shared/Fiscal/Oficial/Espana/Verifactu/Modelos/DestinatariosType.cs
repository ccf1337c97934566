/*
 * List of invoice recipients for the XML message.
 */
using System.Xml.Serialization;

namespace SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu.Modelos;

/// <summary>Los destinatarios de la factura.</summary>
[XmlType(Namespace = "https://www2.agenciatributaria.gob.es/static_files/common/internet/dep/aplicaciones/es/aeat/tike/cont/ws/SuministroInformacion.xsd")]
public sealed class DestinatariosType
{
    /// <summary>
    /// Each item is written as its own IDDestinatario element, with no wrapping element; an empty
    /// list writes none.
    /// </summary>
    [XmlElement("IDDestinatario")]
    public List<PersonaFisicaJuridicaType> IDDestinatario { get; set; } = new();
}
