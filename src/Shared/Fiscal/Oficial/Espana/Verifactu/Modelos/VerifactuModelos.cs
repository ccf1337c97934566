/*
 * Defines XML-serializable shapes for system-information, invoice-registration and cancellation
 * records, each placed in one schema namespace by XmlType. Amounts, dates and flags are held as
 * strings, so their text is written exactly as it is set. Some members start as empty strings or
 * new objects and others start null, and XmlSerializer leaves out null reference members, so
 * optional elements that are never set do not appear. The registration and cancellation records
 * share the same version, chain, system-information, timestamp and hash members.
 */
using System.Xml.Serialization;

namespace SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu.Modelos;

/// <summary>
/// NIF and IDOtro start null while every other member starts as an empty string, so only those two
/// can be missing from the output.
/// </summary>
[XmlType(Namespace = "https://www2.agenciatributaria.gob.es/static_files/common/internet/dep/aplicaciones/es/aeat/tike/cont/ws/SuministroInformacion.xsd")]
public sealed class SistemaInformaticoType
{
    public string NombreRazon                 { get; set; } = "";
    public string NIF                         { get; set; }
    public IDOtroType IDOtro                  { get; set; }
    public string NombreSistemaInformatico    { get; set; } = "";
    public string IdSistemaInformatico        { get; set; } = "";
    public string Version                     { get; set; } = "";
    public string NumeroInstalacion           { get; set; } = "";
    public string TipoUsoPosibleSoloVerifactu { get; set; } = "";
    public string TipoUsoPosibleMultiOT       { get; set; } = "";
    public string IndicadorMultiplesOT        { get; set; } = "";
}

/// <summary>
/// IDVersion starts as "1.0" and TipoHuella as "01", and IDFactura, Desglose, Encadenamiento and
/// SistemaInformatico are created up front, so callers can set their members without checking for
/// null first.
/// </summary>
[XmlType(Namespace = "https://www2.agenciatributaria.gob.es/static_files/common/internet/dep/aplicaciones/es/aeat/tike/cont/ws/SuministroInformacion.xsd")]
public sealed class RegistroFacturacionAltaType
{
    public string                  IDVersion           { get; set; } = "1.0";
    public IDFacturaExpedidaType   IDFactura           { get; set; } = new();
    public string                  RefExterna          { get; set; }
    public string                  NombreRazonEmisor   { get; set; } = "";
    public string                  Subsanacion         { get; set; }
    public string                  RechazoPrevio       { get; set; }
    public string                  TipoFactura         { get; set; } = "";
    public string                  TipoRectificativa   { get; set; }
    public FacturasRectificadasType FacturasRectificadas { get; set; }
    public FacturasSustituidasType  FacturasSustituidas  { get; set; }
    public DesgloseRectificacionType ImporteRectificacion { get; set; }
    public string                  FechaOperacion      { get; set; }
    public string                  DescripcionOperacion { get; set; } = "";
    /// <summary>
    /// These indicator strings start null, so they are left out of the output unless a caller sets
    /// them.
    /// </summary>
    public string                  FacturaSimplificadaArt7273   { get; set; }
    public string                  FacturaSinIdentifDestinatarioArt61d { get; set; }
    public string                  Macrodato           { get; set; }
    public string                  EmitidaPorTerceroODestinatario { get; set; }
    public PersonaFisicaJuridicaType Tercero           { get; set; }
    public DestinatariosType       Destinatarios       { get; set; }
    public string                  Cupon               { get; set; }
    public DesgloseType            Desglose            { get; set; } = new();
    public string                  CuotaTotal          { get; set; } = "";
    public string                  ImporteTotal        { get; set; } = "";
    public string                  NumRegistroAcuerdoFacturacion  { get; set; }
    public string                  IdAcuerdoSistemaInformatico    { get; set; }
    public EncadenamientoType      Encadenamiento      { get; set; } = new();
    public SistemaInformaticoType  SistemaInformatico  { get; set; } = new();
    /// <summary>
    /// Starts empty, so an empty element is written unless a caller fills it in.
    /// </summary>
    public string                  FechaHoraHusoGenRegistro { get; set; } = "";
    /// <summary>
    /// Held as the string "01" rather than a number, so the leading zero survives serialization.
    /// </summary>
    public string                  TipoHuella          { get; set; } = "01";
    /// <summary>
    /// Starts empty, so an empty element is written unless a caller sets it before serialization.
    /// </summary>
    public string                  Huella              { get; set; } = "";
}

/// <summary>
/// Uses the same defaults as the registration record for version, chain, system information and
/// hash, but identifies the invoice with IDFacturaExpedidaBajaType. Its optional flags and
/// Generador start null, so they are left out until set.
/// </summary>
[XmlType(Namespace = "https://www2.agenciatributaria.gob.es/static_files/common/internet/dep/aplicaciones/es/aeat/tike/cont/ws/SuministroInformacion.xsd")]
public sealed class RegistroFacturacionAnulacionType
{
    public string                     IDVersion      { get; set; } = "1.0";
    public IDFacturaExpedidaBajaType IDFactura      { get; set; } = new();
    public string                     RefExterna    { get; set; }
    public string                     SinRegistroPrevio { get; set; }
    public string                     RechazoPrevio  { get; set; }
    public string                     GeneradoPor    { get; set; }
    public PersonaFisicaJuridicaType  Generador      { get; set; }
    public EncadenamientoType         Encadenamiento { get; set; } = new();
    public SistemaInformaticoType     SistemaInformatico { get; set; } = new();
    public string                     FechaHoraHusoGenRegistro { get; set; } = "";
    public string                     TipoHuella     { get; set; } = "01";
    public string                     Huella         { get; set; } = "";
}
