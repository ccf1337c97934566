namespace SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu;

/// <summary>Entorno de VERI*FACTU (direcciones del cotejo y del QR).</summary>
public enum EntornoVerifactu
{
    Pruebas,
    Produccion,
}
