// Se compila cuando entra en la compilación BaseDatosMantenimientoService (espera a RegistroOficialRepository, AccessAnaliticaRepository y AccessConciliacionBancariaRepository): entonces se quita este #if.
using Npgsql;
using SolvaDor.Modules.Seguridad.Repositories;
using SolvaDor.Modules.Seguridad.Services;
using SolvaDor.Shared.Config;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Models;
using SolvaDor.Tests.Comun;
using Xunit;

namespace SolvaDor.Tests.Seguridad;

/// <summary>SEG-05, SEG-06, SEG-07 y SEG-08: dar de alta, modificar, compactar y sembrar empresas de PostgreSQL.</summary>
[Collection(EmpresaDemo.Coleccion)]
public class MantenimientoPruebas(EmpresaDemo demo)
{
    private readonly BaseDatosMantenimientoService _servicio = new();
    private readonly PermisosRepository _permisos = new();

    /// <summary>
    /// Drops a test database through the server's "postgres" maintenance database; IF EXISTS makes
    /// it a no-op when the database is absent.
    /// </summary>
    private static void Borrar(string db)
    {
        // Closes this process's pooled idle connections, and WITH (FORCE) ends other sessions, so
        // an open connection does not block the drop.
        NpgsqlConnection.ClearAllPools();
        using var cn = new NpgsqlConnection(DbEngineHelper.CalcularCadenaConexionPostgres(EmpresaDemo.Servidor, EmpresaDemo.Puerto, "postgres", "", "postgres"));
        cn.Open();
        new NpgsqlCommand($"DROP DATABASE IF EXISTS {db} WITH (FORCE)", cn).ExecuteNonQuery();
    }

    [Fact]
    public void UnaEmpresaNuevaSeCreaSeModificaYSeDesconectaSinPerderSusDatos()
    {
        // Clears both the database and the catalog row first, so the test starts from the same
        // state even after an earlier run that stopped midway.
        Borrar("seguridad_nueva");
        _permisos.BorrarEmpresa("SEGNUEVA");
        string carpeta = Directory.CreateTempSubdirectory("seguridad_nueva").FullName;

        // CrearPostgres returns a text report; the asserts below check that it mentions the
        // applied structure and that it wrote LEEME.txt under WELBEVIO_Listados.
        string creada = _servicio.CrearPostgres("seguridad_nueva", carpeta);
        var empresa = new EmpresaInfo { Codigo = "SEGNUEVA", NombreEmpresa = "Nueva", PathFicheros = carpeta, BaseDatosPostgres = "seguridad_nueva", Motor = MotorBaseDatos.Postgres };
        Assert.True(_permisos.CrearEmpresa(empresa));
        Assert.Contains("Estructura aplicada", creada);
        Assert.True(File.Exists(Path.Combine(carpeta, "WELBEVIO_Listados", "LEEME.txt")));

        empresa.NombreEmpresa = "Nueva, con otro nombre";
        _permisos.ActualizarEmpresa(empresa);
        Assert.Equal("Nueva, con otro nombre", _permisos.ObtenerEmpresas().Single(e => e.Codigo == "SEGNUEVA").NombreEmpresa);

        // On PostgreSQL, compacting is only checked by its report mentioning VACUUM.
        Assert.Contains("VACUUM", _servicio.CompactarReparar(empresa));

        _servicio.Desconectar();
        // Removing the catalog row leaves the database seguridad_nueva on the server, which is
        // what ConectarPostgres then finds; the next run's Borrar drops it.
        _permisos.BorrarEmpresa("SEGNUEVA");
        Assert.DoesNotContain(_permisos.ObtenerEmpresas(), e => e.Codigo == "SEGNUEVA");
        // "Conectar empresa" vuelve a dar de alta la base que se ha quedado en el servidor.
        Assert.StartsWith("Conectada", _servicio.ConectarPostgres("seguridad_nueva", carpeta));
    }

    [Fact]
    public void UnNombreDeBaseConEspaciosSeRechaza()
    {
        // A database name with a space must throw InvalidOperationException with "sin espacios" in
        // its message.
        var ex = Assert.Throws<InvalidOperationException>(() => _servicio.CrearPostgres("mi empresa", Path.GetTempPath()));
        Assert.Contains("sin espacios", ex.Message);
    }

    [Fact]
    public void LaEmpresaComunTieneLosDatosDeDemostracion()
    {
        using var cn = DbEngineHelper.CrearConexionEmpresa(demo.Empresa);
        cn.Open();
        using var cmd = cn.CreateCommand();
        // Sums the row counts of two tables in one scalar; the names are quoted because PostgreSQL
        // folds unquoted identifiers to lower case.
        cmd.CommandText = "SELECT (SELECT COUNT(*) FROM \"Clientes\") + (SELECT COUNT(*) FROM \"VenFacturas\")";
        // COUNT(*) is bigint, hence Convert.ToInt32; more than 200 rows shows the demo data was
        // seeded.
        Assert.True(Convert.ToInt32(cmd.ExecuteScalar()) > 200);
    }
}
