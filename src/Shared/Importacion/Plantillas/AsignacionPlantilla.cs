using System.Collections.Generic;
using System.Text.Json;
using SolvaDor.Shared.Importacion.Destinos;
using SolvaDor.Shared.Importacion.Emparejado;

namespace SolvaDor.Shared.Importacion.Plantillas;

/// <summary>How one database column is filled from the Excel.</summary>
public sealed record AsignacionPlantilla
{
    /// <summary>DBF column.</summary>
    public required string Campo { get; init; }

    /// <summary>How it is filled.</summary>
    public ModoAsignacion Modo { get; init; } = ModoAsignacion.SinAsignar;

    /// <summary>For <see cref="ModoAsignacion.ColumnaExcel"/>: the column titles.</summary>
    public List<string> TitulosColumnas { get; init; } = new();

    /// <summary>The letters found in those titles, which is what is shown and stored.</summary>
    public List<string> LetrasColumnas { get; init; } = new();

    /// <summary>For <see cref="ModoAsignacion.ValorFijo"/>.</summary>
    public string ValorFijo { get; init; } = "";

    /// <summary>For <see cref="ModoAsignacion.Concatenar"/>.</summary>
    public string Separador { get; init; } = " ";
}
