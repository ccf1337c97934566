using System;
using System.Collections.Generic;
using System.Linq;
using SolvaDor.Shared.Importacion.Destinos;
using SolvaDor.Shared.Importacion.Emparejado;

namespace SolvaDor.Shared.Importacion.Proceso;

/// <summary>
/// The result of reading an Excel against a destination: every row
/// converted and validated, so that the user sees the result and chooses
/// before anything touches the database.
/// </summary>
public sealed class VistaPrevia
{
    /// <summary>Destination the file is imported into.</summary>
    public required DefinicionDestino Destino { get; init; }

    /// <summary>The user's decisions.</summary>
    public required OpcionesImportacion Opciones { get; init; }

    /// <summary>The Excel's column headers.</summary>
    public string[] Titulos { get; init; } = System.Array.Empty<string>();

    /// <summary>The rows.</summary>
    public List<FilaVistaPrevia> Filas { get; } = new();

    /// <summary>Problems that are not of a row but of the whole file.</summary>
    public List<string> ProblemasGenerales { get; } = new();

    /// <summary>Rows that can be imported as they are.</summary>
    public int Verdes => Filas.Count(f => f.Estado == EstadoFila.Verde);

    /// <summary>Rows with warnings.</summary>
    public int Amarillas => Filas.Count(f => f.Estado == EstadoFila.Amarillo);

    /// <summary>Erroneous rows, not imported as they stand.</summary>
    public int Rojas => Filas.Count(f => f.Estado == EstadoFila.Rojo);
}
