using System;

namespace SolvaDor.Modules.Contabilidad.Models;

/// <summary>
/// Journal entry header; the allowed Tipo values are in TiposAsiento.
/// </summary>
public sealed class AsientoCabecera
{
    public int Asiento { get; set; }
    public DateTime FechaAsiento { get; set; } = DateTime.Today;
    public string Seccion { get; set; } = "0";
    /// <summary>Tipo (VB lo guarda tal cual en Asientos.Tipo): vacío=normal; "A"=apertura; "R"=regularización; "C"=cierre.</summary>
    public string Tipo { get; set; } = "";

    public AsientoCabecera Clone() => (AsientoCabecera)MemberwiseClone();
}
