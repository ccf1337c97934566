/*
 * The operation of one line in the AEAT reply, held as four text fields.
 */
using System.Xml.Serialization;

namespace SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu.Modelos;

/// <summary>Tipo de operación de la línea respondida.</summary>
[XmlType(Namespace = "https://www2.agenciatributaria.gob.es/static_files/common/internet/dep/aplicaciones/es/aeat/tike/cont/ws/SuministroInformacion.xsd")]
public sealed class OperacionType
{
    /// <summary>
    /// All four start null, so an unset field writes no element, and a field absent from a read
    /// reply stays null.
    /// </summary>
    public string TipoOperacion { get; set; }
    public string Subsanacion { get; set; }
    public string RechazoPrevio { get; set; }
    public string SinRegistroPrevio { get; set; }
}
