namespace SolvaDor.Shared.Contabilidad;

/// <summary>
/// Un grupo de la agrupación de centros de coste, de dos niveles: el eje y, por debajo de él,
/// el grupo, del que cuelga el <see cref="CentroDeCoste"/>. <see cref="GrupoPadre"/> dice a qué
/// grupo pertenece.
/// </summary>
public sealed class GrupoDeCentros
{
    public string CodEje { get; init; } = "";

    /// <summary>
    /// Groups are identified by CodEje together with CodGrupo.
    /// </summary>
    public string CodGrupo { get; init; } = "";

    public string Nombre { get; init; } = "";

    /// <summary>El eje (o el grupo) al que pertenece.</summary>
    public string GrupoPadre { get; init; } = "";

    /// <summary>El orden del grupo dentro de su eje; cero si no lo trae.</summary>
    public int Orden { get; init; }
}
