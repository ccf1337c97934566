using SolvaDor.Shared.Importacion.Destinos;
using SolvaDor.Shared.Importacion.Emparejado;

namespace SolvaDor.Shared.Importacion.Proceso;

/// <summary>
/// Un registro que ya existe en la base de datos y que esta fila parece
/// que representa. <see cref="Codigo"/> es su <c>CODIGO</c>.
/// </summary>
public sealed record PosibleDuplicado(string Codigo, bool Seguro, string Motivo);
