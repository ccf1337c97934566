namespace SolvaDor.Shared.Contabilidad;

/// <summary>Lo que pasa con cada cosa al copiar la configuración.</summary>
public enum QuePasaAlCopiar
{
    SeCopia,
    YaExiste,
    NoSePuede,
    Copiado,
}
