using System.Runtime.CompilerServices;
using Npgsql;
using SolvaDor.Modules.Seguridad.Repositories;
using SolvaDor.Modules.Seguridad.Services;
using SolvaDor.Shared.Config;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Models;
using SolvaDor.Shared.Services;
using Xunit;

namespace SolvaDor.Tests.Comun;

/// <summary>
/// La empresa de demostración que comparten las pruebas, sobre el PostgreSQL local: el catálogo
/// <c>WELBEVIO_permisos</c> (se crea si falta), la empresa <see cref="Codigo"/> con sus datos de
/// demostración (se crea una vez y luego se reutiliza) y la sesión con el usuario Administrador en ella.
/// Para usarla: <c>[Collection(EmpresaDemo.Coleccion)]</c> en la clase de pruebas (y, si hace falta,
/// <c>EmpresaDemo</c> en su constructor).
/// </summary>
public sealed class EmpresaDemo
{
    public const string Coleccion = "EmpresaDemo";
    public const string Codigo = "DEMO";
    public const string BaseDatos = "comun_demo";

    public static string Servidor => Environment.GetEnvironmentVariable("SOLVADOR_PG_HOST") ?? "127.0.0.1";
    public static int Puerto => int.TryParse(Environment.GetEnvironmentVariable("SOLVADOR_PG_PORT"), out var p) ? p : 5432;

    public EmpresaInfo Empresa { get; }
    public AppUser Usuario { get; }

    /// <summary>
    /// BBDD.txt junto a las pruebas antes de que nada toque <see cref="AppConfig"/>, que lo lee una sola vez.
    /// </summary>
    [ModuleInitializer]
    internal static void EscribirBbddTxt() =>
        File.WriteAllLines(Path.Combine(AppContext.BaseDirectory, "BBDD.txt"),
            ["Postgres", "", Servidor, EmpresaDemo.Puerto.ToString(), "postgres", ""]);

    public EmpresaDemo()
    {
        // Varias pruebas (de varias partes) pueden arrancar a la vez contra el mismo servidor: la
        // creación va bajo un cerrojo del propio PostgreSQL.
        using var cerrojo = new NpgsqlConnection(CadenaDe("postgres"));
        cerrojo.Open();
        using (var cmd = new NpgsqlCommand("SELECT pg_advisory_lock(7451)", cerrojo)) cmd.ExecuteNonQuery();
        try
        {
            if (CatalogoPermisosPostgresService.Existe(Servidor, EmpresaDemo.Puerto, "postgres", "") != true)
                CatalogoPermisosPostgresService.Crear(Servidor, EmpresaDemo.Puerto, "postgres", "");

            var permisos = new PermisosRepository();
            Empresa = permisos.ObtenerEmpresas().FirstOrDefault(e => e.Codigo == Codigo) ?? CrearLaEmpresa(permisos);
            if (!TieneClientes())
                MeterLaDemostracion(Empresa);
            Usuario = permisos.ValidarUsuario("Administrador", "")
                      ?? throw new InvalidOperationException("El catálogo no deja entrar al Administrador sin contraseña.");
        }
        finally
        {
            using var cmd = new NpgsqlCommand("SELECT pg_advisory_unlock(7451)", cerrojo);
            cmd.ExecuteNonQuery();
        }
        AppSession.SetUser(Usuario);
        AppSession.SetCompany(Empresa);
    }

    /// <summary>
    /// Los datos de demostración como los mete «Datos de demostración»: con el
    /// <c>BaseDatosMantenimientoService</c> del programa si ya está en la compilación; si no, con las
    /// mismas piezas suyas que ya están (estructura, datos iniciales, catálogo, documentos y CRM).
    /// </summary>
    private static void MeterLaDemostracion(EmpresaInfo empresa)
    {
        if (Mantenimiento() is { } servicio)
        {
            servicio.MeterDatosDeDemostracion(empresa, null);
            return;
        }
        foreach (var fichero in new[] { "EstructuraInicial.dbq", "Actualiza.dbq" })
        {
            var estructura = new DbEstructuraUpdateService();
            estructura.ActualizarEmpresa(empresa, estructura.LeerInstrucciones(Path.Combine(AppContext.BaseDirectory, fichero)));
        }
        new SembradoDatosInicialesService().Sembrar(empresa, DateTime.Today.Year);
        new SembradoDemostracionService().Sembrar(empresa, null);
        new SembradoDocumentosDemostracionService().Sembrar(empresa, DateTime.Today, null);
        new SembradoCrmDemostracionService().Sembrar(empresa, DateTime.Today, null);
    }

    private static string CadenaDe(string baseDatos) =>
        DbEngineHelper.CalcularCadenaConexionPostgres(Servidor, EmpresaDemo.Puerto, "postgres", "", baseDatos);

    /// <summary>
    /// El <c>BaseDatosMantenimientoService</c> del programa, cuando ya está en la compilación (espera a
    /// otras partes).
    /// </summary>
    private static dynamic? Mantenimiento() =>
        typeof(PermisosRepository).Assembly.GetType("SolvaDor.Modules.Seguridad.Services.BaseDatosMantenimientoService") is { } tipo
            ? Activator.CreateInstance(tipo)
            : null;

    private static bool TieneClientes()
    {
        using var cn = new NpgsqlConnection(CadenaDe(BaseDatos));
        cn.Open();
        using var cmd = new NpgsqlCommand("SELECT to_regclass('public.\"Clientes\"') IS NOT NULL AND EXISTS (SELECT 1 FROM \"Clientes\")", cn);
        try { return cmd.ExecuteScalar() is true; }
        catch (PostgresException) { return false; }
    }

    private static EmpresaInfo CrearLaEmpresa(PermisosRepository permisos)
    {
        string carpeta = Path.Combine(Path.GetTempPath(), "solvador_" + BaseDatos);
        var empresa = new EmpresaInfo
        {
            Codigo = Codigo,
            NombreEmpresa = "Empresa de demostración",
            PathFicheros = carpeta,
            BaseDatosPostgres = BaseDatos,
            Motor = MotorBaseDatos.Postgres
        };
        using (var cn = new NpgsqlConnection(CadenaDe("postgres")))
        {
            cn.Open();
            using var existe = new NpgsqlCommand("SELECT 1 FROM pg_database WHERE datname = @n", cn);
            existe.Parameters.AddWithValue("n", BaseDatos);
            // Una base que ya está (de una vuelta anterior) se vuelve a dar de alta tal cual.
            if (existe.ExecuteScalar() is null)
            {
                if (Mantenimiento() is { } servicio)
                    servicio.CrearPostgres(BaseDatos, carpeta, null);
                else
                {
                    using var crear = new NpgsqlCommand($"CREATE DATABASE \"{BaseDatos}\"", cn);
                    crear.ExecuteNonQuery();
                }
            }
        }
        Directory.CreateDirectory(carpeta);
        permisos.CrearEmpresa(empresa);
        return empresa;
    }
}

[CollectionDefinition(EmpresaDemo.Coleccion)]
public sealed class ColeccionEmpresaDemo : ICollectionFixture<EmpresaDemo>;
