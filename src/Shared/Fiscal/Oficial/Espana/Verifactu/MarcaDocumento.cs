namespace SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu;

/// <summary>Marca que lleva impresa un documento ya registrado.</summary>
public enum MarcaDocumento
{
    Ninguna,
    Anulada,
    Sustituida,
}
