namespace SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu;

/// <summary>Lo que una factura sustitutiva (F3) sustituye, y la fecha de la operación.</summary>
public sealed class DatosSustitucionF3
{
    public List<FacturaSustituidaRef> Sustituidas { get; set; } = new();
    public DateTime? FechaOperacion { get; set; }
}
