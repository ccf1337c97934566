namespace SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu;

/// <summary>Territorio español fuera del IVA (Canarias, Ceuta, Melilla).</summary>
public enum TerritorioEspanolSinIva
{
    Ninguno,
    Canarias,
    Ceuta,
    Melilla,
}
