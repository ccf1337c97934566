/*
 * One breakdown line for the XML message; every value is text, so numbers and codes must come
 * already formatted from the caller.
 */
using System.Xml.Serialization;

namespace SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu.Modelos;

/// <summary>Una línea del desglose. Los campos que no se ponen quedan null y no se escriben.</summary>
[XmlType(Namespace = "https://www2.agenciatributaria.gob.es/static_files/common/internet/dep/aplicaciones/es/aeat/tike/cont/ws/SuministroInformacion.xsd")]
public sealed class DetalleType
{
    public string Impuesto                      { get; set; }
    public string ClaveRegimen                  { get; set; }
    public string CalificacionOperacion         { get; set; }
    public string OperacionExenta               { get; set; }
    public string TipoImpositivo                { get; set; }
    /// <summary>
    /// This is the one field that starts empty instead of null, so it is written on every line even
    /// when left unset.
    /// </summary>
    public string BaseImponibleOimporteNoSujeto { get; set; } = "";
    public string BaseImponibleACoste           { get; set; }
    public string CuotaRepercutida              { get; set; }
    /// <summary>
    /// The surcharge type and the surcharge fee are separate fields; setting one does not set the
    /// other.
    /// </summary>
    public string TipoRecargoEquivalencia       { get; set; }
    public string CuotaRecargoEquivalencia      { get; set; }
}
