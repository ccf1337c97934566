using Npgsql;
using SolvaDor.Shared.Config;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Models;
using SolvaDor.Shared.Services;

namespace SolvaDor.Tests.Comun;

/// <summary>
/// Una empresa de PostgreSQL propia de unas pruebas, con solo las tablas que usan: se crea de cero
/// la primera vez que se activa en la ejecución y queda como empresa activa de la sesión.
/// </summary>
public static class EmpresaDePrueba
{
    private static readonly HashSet<string> Creadas = new();

    public static void Activar(string codigo, string nombre, string baseDatos, string estructura)
    {
        lock (Creadas)
        {
            AppConfig.EstablecerMotorEmpresaActiva(MotorBaseDatos.Postgres);
            AppSession.SetCompany(new EmpresaInfo { Codigo = codigo, NombreEmpresa = nombre, Motor = MotorBaseDatos.Postgres, BaseDatosPostgres = baseDatos });
            if (Creadas.Contains(baseDatos)) return;

            using (var cn = new NpgsqlConnection($"Host={EmpresaDemo.Servidor};Port={EmpresaDemo.Puerto};Username=postgres;Database=postgres"))
            {
                cn.Open();
                using var cmd = cn.CreateCommand();
                cmd.CommandText = $"DROP DATABASE IF EXISTS {baseDatos} WITH (FORCE)";
                cmd.ExecuteNonQuery();
                cmd.CommandText = $"CREATE DATABASE {baseDatos}";
                cmd.ExecuteNonQuery();
            }
            Ejecutar(estructura);
            Creadas.Add(baseDatos);
        }
    }

    /// <summary>Ejecuta el SQL en la empresa activa, con sus valores como parámetros ({0}, {1}… en el texto).</summary>
    public static void Ejecutar(string sql, params object?[] valores)
    {
        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = valores.Length == 0 ? sql
            : string.Format(sql, [.. Enumerable.Range(1, valores.Length).Select(i => (object)DbEngineHelper.Placeholder(i))]);
        for (int i = 0; i < valores.Length; i++)
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(i + 1), valores[i]);
        cmd.ExecuteNonQuery();
    }
}
