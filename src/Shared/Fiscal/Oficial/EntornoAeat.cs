namespace SolvaDor.Shared.Fiscal.Oficial;

/// <summary>Entorno de la AEAT al que van los registros oficiales.</summary>
public enum EntornoAeat
{
    Pruebas,
    Produccion,
}
