using System.Text.RegularExpressions;
using Npgsql;
using SolvaDor.Modules.Seguridad.Services;
using SolvaDor.Shared.Config;
using SolvaDor.Shared.Models;
using SolvaDor.Shared.Services;
using SolvaDor.Tests.Comun;
using Xunit;

namespace SolvaDor.Tests.Contabilidad;

/// <summary>
/// Una empresa de PostgreSQL propia de estas pruebas (base <c>contabilidad_pruebas</c>), con las
/// tablas de EstructuraInicial.dbq del programa (SqlDeEstructuraDbq): se crea de cero una vez por
/// ejecución y queda como empresa activa de la sesión.
/// </summary>
public static class EmpresaContabilidad
{
    public const string BaseDatos = "contabilidad_pruebas";
    /// <summary>La de las pruebas de la analítica, que la encienden.</summary>
    public const string BaseDatosAnalitica = "contabilidad_analitica_pruebas";
    private static readonly string Servidor = Environment.GetEnvironmentVariable("SOLVADOR_PG_HOST") ?? "127.0.0.1";
    private static readonly object Bloqueo = new();
    private static readonly HashSet<string> Creadas = new();

    public static void Activar(string baseDatos = BaseDatos)
    {
        lock (Bloqueo)
        {
            var bbdd = Path.Combine(AppContext.BaseDirectory, "BBDD.txt");
            if (!File.Exists(bbdd)) File.WriteAllLines(bbdd, ["Postgres", "", Servidor, EmpresaDemo.Puerto.ToString(), "postgres", ""]);
            AppConfig.EstablecerMotorEmpresaActiva(MotorBaseDatos.Postgres);
            AppSession.SetCompany(new EmpresaInfo { Codigo = "CON", NombreEmpresa = "Contabilidad", Motor = MotorBaseDatos.Postgres, BaseDatosPostgres = baseDatos });
            if (Creadas.Contains(baseDatos)) return;

            using (var cn = new NpgsqlConnection($"Host={Servidor};Port={EmpresaDemo.Puerto};Username=postgres;Database=postgres"))
            {
                cn.Open();
                using var cmd = cn.CreateCommand();
                cmd.CommandText = $"DROP DATABASE IF EXISTS {baseDatos} WITH (FORCE)";
                cmd.ExecuteNonQuery();
                cmd.CommandText = $"CREATE DATABASE {baseDatos}";
                cmd.ExecuteNonQuery();
            }
            foreach (var sql in SqlDeLaEstructura(Path.Combine(AppContext.BaseDirectory, "EstructuraInicial.dbq")))
                Ejecutar(sql);
            Creadas.Add(baseDatos);
        }
    }

    /// <summary>Las sentencias de las líneas TABLA/AddCAMPO/AddKEY del fichero .dbq.</summary>
    private static IEnumerable<string> SqlDeLaEstructura(string fichero)
    {
        var tablas = new List<(string Tabla, List<(string, int, int)> Campos)>();
        var indices = new List<string>();
        // En PostgreSQL el nombre de un índice no se puede repetir en toda la base.
        var usados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var linea in File.ReadAllLines(fichero))
        {
            var p = Regex.Matches(linea, "\"[^\"]*\"|[^,]+").Select(m => m.Value.Trim('"')).ToList();
            if (p.Count == 0) continue;
            switch (p[0])
            {
                case "TABLA": tablas.Add((p[1], new())); break;
                case "AddCAMPO": tablas.First(t => t.Tabla == p[1]).Campos.Add((p[2], int.Parse(p[3]), int.Parse(p[4]))); break;
                case "AddKEY":
                case "AddKEYUnica":
                    var campos = p.Skip(3).ToList();
                    var nombre = NombreDeIndiceDbq.Calcular(p[1], p[2], campos, usados);
                    usados.Add(nombre);
                    indices.Add(SqlDeEstructuraDbq.CrearIndice(nombre, p[1], campos, true, p[0] == "AddKEYUnica"));
                    break;
            }
        }
        return tablas.Select(t => SqlDeEstructuraDbq.CrearTabla(t.Tabla, t.Campos, true)).Concat(indices);
    }

    public static void Ejecutar(string sql)
    {
        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }
}

/// <summary>Las pruebas que usan la empresa de arriba no corren a la vez: comparten la sesión.</summary>
[CollectionDefinition("EmpresaContabilidad", DisableParallelization = true)]
public sealed class ColeccionEmpresaContabilidad;
