/*
 * Backup, restore, company copy, table explorer and Access migration tests, each working on its
 * own database on the local PostgreSQL server so they do not disturb each other. BaseConUnaFila
 * drops and recreates a database holding Clientes with one row, which the restores later read
 * back. The copy test hands PostgreSqlBackupService to CopiaSeguridadService as delegates that
 * write and restore the dump.
 */
using Npgsql;
using SolvaDor.Modules.BaseDatos.Models;
using SolvaDor.Modules.BaseDatos.Services;
using SolvaDor.Shared.Data;
using SolvaDor.Tests.Comun;
using Xunit;

namespace SolvaDor.Tests.Seguridad;

/// <summary>BD-01, BD-02, BD-04, BD-05 y BD-06 sobre bases propias del PostgreSQL local.</summary>
public class BaseDatosPruebas
{
    private static string Cadena(string db) => DbEngineHelper.CalcularCadenaConexionPostgres(EmpresaDemo.Servidor, EmpresaDemo.Puerto, "postgres", "", db);

    /// <summary>Una base con una tabla y una fila, recién hecha.</summary>
    private static void BaseConUnaFila(string db)
    {
        // The forced drop below ends server sessions, so idle pooled connections are cleared first
        // rather than being handed out broken later.
        NpgsqlConnection.ClearAllPools();
        using (var cn = new NpgsqlConnection(Cadena("postgres")))
        {
            cn.Open();
            new NpgsqlCommand($"DROP DATABASE IF EXISTS {db} WITH (FORCE)", cn).ExecuteNonQuery();
            new NpgsqlCommand($"CREATE DATABASE {db}", cn).ExecuteNonQuery();
        }
        using var c = new NpgsqlConnection(Cadena(db));
        c.Open();
        // This single row, with Nombre 'Uno', is what the restore tests look for: "Uno" by value
        // and a count of 1.
        new NpgsqlCommand("CREATE TABLE \"Clientes\" (\"CodCliente\" varchar(10), \"Nombre\" varchar(100)); INSERT INTO \"Clientes\" VALUES ('4300000001', 'Uno')", c).ExecuteNonQuery();
    }

    /// <summary>
    /// Argument order is server, port, database, user, password.
    /// </summary>
    private static PostgreSqlBackupOptions Opciones(string db) => new(EmpresaDemo.Servidor, EmpresaDemo.Puerto, db, "postgres", "");

    [Fact]
    public async Task UnVolcadoSeRestauraEnOtraBaseQueSeCrea()
    {
        BaseConUnaFila("seguridad_bk");
        string volcado = Path.Combine(Path.GetTempPath(), "seguridad_bk.dump");
        var servicio = new PostgreSqlBackupService();

        await servicio.CreateBackupAsync(Opciones("seguridad_bk"), volcado);
        using (var cn = new NpgsqlConnection(Cadena("postgres")))
        {
            cn.Open();
            // The target is removed so that crearBase: true creates it fresh and nothing from an
            // earlier run remains in it.
            new NpgsqlCommand("DROP DATABASE IF EXISTS seguridad_bk2 WITH (FORCE)", cn).ExecuteNonQuery();
        }
        await servicio.RestoreBackupAsync(Opciones("seguridad_bk2"), volcado, crearBase: true, limpiar: false);

        using var c2 = new NpgsqlConnection(Cadena("seguridad_bk2"));
        c2.Open();
        Assert.Equal("Uno", new NpgsqlCommand("SELECT \"Nombre\" FROM \"Clientes\"", c2).ExecuteScalar());
    }

    [Fact]
    public async Task RestaurarUnFicheroQueNoExisteDiceCual()
    {
        // A missing dump must fail with FileNotFoundException whose FileName is the exact path
        // given.
        var ex = await Assert.ThrowsAsync<FileNotFoundException>(() =>
            new PostgreSqlBackupService().RestoreBackupAsync(Opciones("seguridad_bk3"), "/no/existe.dump", true, false));
        Assert.Equal("/no/existe.dump", ex.FileName);
    }

    [Fact]
    public void LaCopiaDeUnaEmpresaPostgresSeCompruebaYSeRestauraEnUnaBaseAparte()
    {
        BaseConUnaFila("seguridad_copia");
        string carpeta = Directory.CreateTempSubdirectory("seguridad_copias").FullName;
        var origen = new OrigenCopia { EsPostgres = true, CodigoEmpresa = "SEGCOP", NombreEmpresa = "Copia", BaseDatosPostgres = "seguridad_copia", CarpetaEmpresa = carpeta, VersionPrograma = "1.1.000" };
        // Every optional part is switched off, so the copy rests only on the delegate that writes
        // the database dump.
        var contenido = new ContenidoCopia { Adjuntos = false, Listados = false, Remesas = false, ImagenesArticulos = false, CatalogoYConfiguracion = false };
        var servicio = new CopiaSeguridadService();

        // The delegate receives the path where the dump goes and runs the asynchronous backup
        // synchronously.
        var copia = servicio.CrearCopia(origen, contenido, Path.Combine(carpeta, "destino"), "prueba",
            destino => { new PostgreSqlBackupService().CreateBackupAsync(Opciones("seguridad_copia"), destino).GetAwaiter().GetResult(); return ""; });

        Assert.True(copia.Correcto, copia.Mensaje);
        Assert.True(servicio.VerificarCopia(copia.RutaZip).Correcto);

        using (var cn = new NpgsqlConnection(Cadena("postgres")))
        {
            cn.Open();
            new NpgsqlCommand("DROP DATABASE IF EXISTS seguridad_copia_rest WITH (FORCE)", cn).ExecuteNonQuery();
        }
        // Restaurar hands the delegate the dump taken from the ZIP, and the delegate restores it
        // into seguridad_copia_rest, a database separate from the origin.
        var restaurada = servicio.Restaurar(copia.RutaZip, new DestinoRestauracion { CarpetaEmpresa = Path.Combine(carpeta, "restaurada") },
            volcado => { new PostgreSqlBackupService().RestoreBackupAsync(Opciones("seguridad_copia_rest"), volcado, true, false).GetAwaiter().GetResult(); return ""; });
        Assert.True(restaurada.Correcto, restaurada.Mensaje);
        using var c2 = new NpgsqlConnection(Cadena("seguridad_copia_rest"));
        c2.Open();
        // COUNT(*) is bigint in PostgreSQL, so Npgsql returns a long and the expected value has to
        // be 1L.
        Assert.Equal(1L, new NpgsqlCommand("SELECT COUNT(*) FROM \"Clientes\"", c2).ExecuteScalar());
    }

    [Fact]
    public async Task ElExploradorVeLasTablasYLasColumnas()
    {
        BaseConUnaFila("seguridad_explorar");
        var opciones = new PostgreSqlExplorerOptions(EmpresaDemo.Servidor, EmpresaDemo.Puerto, "seguridad_explorar", "public", "postgres", "");
        var explorador = new PostgreSqlExplorerService();

        var tablas = await explorador.ListTablesAsync(opciones, CancellationToken.None);
        var columnas = await explorador.GetColumnsAsync(opciones, "Clientes", CancellationToken.None);

        Assert.Contains("Clientes", tablas);
        // The assertion requires the columns in creation order, CodCliente then Nombre.
        Assert.Equal(new[] { "CodCliente", "Nombre" }, columnas.Select(c => c.Name));
    }

    [Fact]
    public void LaMigracionDesdeAccessFueraDeWindowsLoDice()
    {
        var opciones = new MigrationOptions { AccessPath = "empresa.accdb", TargetDatabase = "seguridad_migrada" };
        // Validate is passed as a method group; expecting PlatformNotSupportedException makes this
        // a test for runs outside Windows.
        Assert.Throws<PlatformNotSupportedException>(opciones.Validate);
    }
}
