/*
 * Header of the XML message, naming who is obliged to issue the invoices.
 */
using System.Xml.Serialization;

namespace SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu.Modelos;

/// <summary>Cabecera del mensaje: el obligado a emitir.</summary>
[XmlType(Namespace = "https://www2.agenciatributaria.gob.es/static_files/common/internet/dep/aplicaciones/es/aeat/tike/cont/ws/SuministroInformacion.xsd")]
public sealed class CabeceraType
{
    /// <summary>
    /// Starts as an empty object, so the element is always serialized.
    /// </summary>
    public PersonaFisicaJuridicaESType ObligadoEmision { get; set; } = new();
}
