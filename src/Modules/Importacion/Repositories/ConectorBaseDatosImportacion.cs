using System;
using System.Data.Common;
using System.IO;
using Npgsql;
using SolvaDor.Modules.Importacion.ViewModels;
using SolvaDor.Shared.Config;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Importacion.Repositories;

/// <summary>
/// Abre otra base de datos para el asistente de importación (una copia en la que ensayar): la lee y
/// escribe con los mismos repositorios que la empresa, sobre su propia conexión. Las comillas y los
/// parámetros siguen al motor de la empresa abierta, así que la copia ha de ser del mismo motor.
/// </summary>
public sealed class ConectorBaseDatosImportacion : IConectorBaseDatos
{
    public bool AccessDisponible => OperatingSystem.IsWindows() && AppConfig.MotorEmpresaActiva == MotorBaseDatos.Access;

    public ConexionAbierta AbrirAccess(string ruta)
    {
        if (!File.Exists(ruta)) throw new FileNotFoundException("No existe la base de Access " + ruta, ruta);
        return Abrir(() => DbEngineHelper.CrearConexionEmpresa(ruta, null), Path.GetFileName(ruta), ruta);
    }

    public ConexionAbierta AbrirPostgres(string servidor, int puerto, string baseDatos, string usuario, string clave)
    {
        var cadena = DbEngineHelper.CalcularCadenaConexionPostgres(servidor, puerto, usuario, clave, baseDatos);
        return Abrir(() => new NpgsqlConnection(cadena), baseDatos, $"{baseDatos} en {servidor}:{puerto}");
    }

    /// <summary>Lanza si la base no se puede abrir.</summary>
    private static ConexionAbierta Abrir(Func<DbConnection> crearConexion, string nombre, string donde)
    {
        using (var cn = crearConexion()) cn.Open();
        return new ConexionAbierta(new AccessContextoImportacion(crearConexion), new AccessEscritorImportacion(crearConexion),
            nombre, "Conectado a " + donde, null, new RegistroLotesDeLaEmpresa(crearConexion));
    }
}
