using System;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Fiscal.Oficial;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Seguridad.Repositories;

/// <summary>
/// El acuse de que el usuario ha leído la lista de lo que el programa no hace todavía
/// (<see cref="LimitacionesDelPrograma"/>), guardado en la base de la empresa, uno por usuario,
/// en la tabla <c>AcuseLimitaciones</c> (Usuario, Acuse). El texto del acuse lleva el número de la
/// lista, así que una lista nueva se vuelve a preguntar.
/// </summary>
public sealed class AccessAcuseLimitacionesRepository
{
    private const string Tabla = "AcuseLimitaciones";

    /// <summary>El acuse del usuario de la sesión en la empresa abierta; "" si no hay ninguno.</summary>
    public string Leer()
    {
        string usuario = (AppSession.CurrentUser?.Usuario ?? "").Trim();
        try
        {
            using var connection = AppSession.CrearConexionEmpresa();
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = $"SELECT {DbEngineHelper.Comillas("Acuse")} FROM {DbEngineHelper.Comillas(Tabla)} " +
                                  $"WHERE {DbEngineHelper.Comillas("Usuario")} = {DbEngineHelper.Placeholder(1)}";
            DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(1), usuario);
            object? valor = command.ExecuteScalar();
            return valor is null || valor == DBNull.Value ? "" : valor.ToString() ?? "";
        }
        catch
        {
            // Sin acuse que leer se vuelve a preguntar, que es lo prudente.
            return "";
        }
    }

    /// <summary>
    /// Guarda que <paramref name="usuario"/> ha leído la lista con esta versión del programa.
    /// Devuelve "" si se ha guardado, o el mensaje para el usuario si no.
    /// </summary>
    public string Guardar(string usuario, string versionPrograma)
    {
        try
        {
            string acuse = LimitacionesDelPrograma.ComponerAcuse(usuario, DateTime.Now, versionPrograma);
            using var connection = AppSession.CrearConexionEmpresa();
            connection.Open();
            using (var borrar = connection.CreateCommand())
            {
                borrar.CommandText = $"DELETE FROM {DbEngineHelper.Comillas(Tabla)} WHERE {DbEngineHelper.Comillas("Usuario")} = {DbEngineHelper.Placeholder(1)}";
                DbEngineHelper.AgregarParametro(borrar, DbEngineHelper.NombreParametro(1), (usuario ?? "").Trim());
                borrar.ExecuteNonQuery();
            }
            using var insertar = connection.CreateCommand();
            insertar.CommandText = $"INSERT INTO {DbEngineHelper.Comillas(Tabla)} ({DbEngineHelper.Comillas("Usuario")}, {DbEngineHelper.Comillas("Acuse")}) " +
                                   $"VALUES ({DbEngineHelper.Placeholder(1)}, {DbEngineHelper.Placeholder(2)})";
            DbEngineHelper.AgregarParametro(insertar, DbEngineHelper.NombreParametro(1), (usuario ?? "").Trim());
            DbEngineHelper.AgregarParametro(insertar, DbEngineHelper.NombreParametro(2), acuse);
            insertar.ExecuteNonQuery();
            return "";
        }
        catch (Exception ex)
        {
            return "La próxima vez que entres te la volverá a enseñar, porque no se ha podido guardar en la base de datos de la empresa: "
                   + DbEngineHelper.ExtraerDetalleError(ex);
        }
    }
}
