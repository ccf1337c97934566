/*
 * Declares two immutable positional records holding sample data; each ActividadDemostracion points
 * to an OportunidadDemostracion only through the integer IndiceOportunidad.
 */
namespace SolvaDor.Shared.Datos;

/// <summary>
/// Record equality compares all seventeen values, including the nullable close dates.
/// </summary>
public sealed record OportunidadDemostracion(
    string CodCliente,
    string Titulo,
    string Descripcion,
    string IdEstado,
    decimal ImporteEstimado,
    decimal Probabilidad,
    DateTime FechaAlta,
    DateTime? FechaCierrePrevista,
    DateTime? FechaCierreReal,
    string UsuarioResponsable,
    string CodRepresentante,
    string IdOrigen,
    int Prioridad,
    string IdMotivoPerdida,
    string Competidor,
    bool Archivada,
    DateTime FechaModificacion);

/// <summary>
/// Nothing here checks IndiceOportunidad against any collection, so an out-of-range index is
/// accepted.
/// </summary>
public sealed record ActividadDemostracion(
    int IndiceOportunidad,
    string CodCliente,
    string Tipo,
    string Asunto,
    string Observaciones,
    DateTime Fecha,
    DateTime? FechaVencimiento,
    bool Completada,
    DateTime? FechaCompletada,
    int Prioridad,
    string Realiza);
