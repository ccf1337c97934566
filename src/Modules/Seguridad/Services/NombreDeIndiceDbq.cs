using System.Collections.Generic;

namespace SolvaDor.Modules.Seguridad.Services;

/// <summary>
/// Nombre por el que se designa en una base de datos un índice que se añade.
///
/// <para>
/// Esta clase contiene lo que NO depende del motor ni de la conexión: calcular un nombre que no vaya a chocar
/// con los que ya tiene la tabla.
/// </para>
/// </summary>
public static class NombreDeIndiceDbq
{
    /// <summary>Longitud máxima del nombre de un índice.</summary>
    public const int LongitudMaxima = 60;

    /// <summary>
    /// Calcula el nombre con el que se creará el índice, buscando uno que <b>no esté ya en uso en esa tabla</b>.
    /// Se prueban los candidatos en orden y se devuelve el primero libre; si todos están ocupados, el último.
    /// </summary>
    /// <param name="tabla">Nombre de la tabla a la que se aplica el índice.</param>
    /// <param name="nombreEnElFichero">El nombre que el fichero del formulario pone al índice, o vacío si no pone ninguno.</param>
    /// <param name="camposClave">Los campos del índice.</param>
    /// <param name="nombresYaUsadosDeEstaTabla">Los nombres que ya tienen los índices de esa tabla. Si es null, no se comprueba nada.</param>
    public static string Calcular(string tabla, string nombreEnElFichero, List<string> camposClave, ISet<string> nombresYaUsadosDeEstaTabla)
    {
        var base_ = (nombreEnElFichero ?? "").Trim();

        var candidatos = new List<string>();
        // With a single key field, the table's automatic name is tried before the file's own name.
        if (camposClave != null && camposClave.Count == 1) candidatos.Add("IX_" + tabla + "_Auto");
        if (base_.Length > 0)                   candidatos.Add(base_);
        // Added again even if already first; a repeated candidate is simply skipped as taken.
        candidatos.Add("IX_" + tabla + "_Auto");
        // Example: table "Art" with fields "Cod","Fam" gives "IX_Art_Cod_Fam".
        if (camposClave != null && camposClave.Count > 0)   candidatos.Add("IX_" + tabla + "_" + string.Join("_", camposClave));

        foreach (var c in candidatos)
        {
            // The check is against the trimmed name, because that is what will be created.
            var r = Recortar(c);
            // A null set means no check, so the first candidate is always returned.
            if (nombresYaUsadosDeEstaTabla == null || !nombresYaUsadosDeEstaTabla.Contains(r))
                return r;
        }

        // Todos los candidatos están ocupados: se devuelve el último.
        return Recortar(candidatos[candidatos.Count - 1]);
    }

    /// <summary>Recorta a la longitud máxima. Se recorta, no se rechaza.</summary>
    private static string Recortar(string nombre) =>
        nombre.Length <= LongitudMaxima ? nombre : nombre[..LongitudMaxima];
}
