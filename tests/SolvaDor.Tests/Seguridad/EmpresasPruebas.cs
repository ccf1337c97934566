/*
 * Applies the .dbq structure scripts to freshly created company databases and checks what they
 * report: tables created, fields added, errors, and whether anything changed. EmpresaVacia drops
 * and recreates a database and returns an EmpresaInfo that points at it, with a temporary folder.
 * Aplicar reads a script placed next to the test binaries and runs it against that company. The
 * last test switches the session company to store a per-user acknowledgement and always restores
 * the demo company afterwards.
 */
using Npgsql;
using SolvaDor.Modules.Seguridad.Repositories;
using SolvaDor.Modules.Seguridad.Services;
using SolvaDor.Shared.Config;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Fiscal.Oficial;
using SolvaDor.Shared.Models;
using SolvaDor.Shared.Services;
using SolvaDor.Tests.Comun;
using Xunit;

namespace SolvaDor.Tests.Seguridad;

/// <summary>SEG-02, SEG-04 y SEG-08 sobre una empresa propia (seguridad_empresa) y la común.</summary>
[Collection(EmpresaDemo.Coleccion)]
public class EmpresasPruebas(EmpresaDemo demo)
{
    private static EmpresaInfo EmpresaVacia(string db)
    {
        NpgsqlConnection.ClearAllPools();
        using (var cn = new NpgsqlConnection(DbEngineHelper.CalcularCadenaConexionPostgres(EmpresaDemo.Servidor, EmpresaDemo.Puerto, "postgres", "", "postgres")))
        {
            cn.Open();
            new NpgsqlCommand($"DROP DATABASE IF EXISTS {db} WITH (FORCE)", cn).ExecuteNonQuery();
            new NpgsqlCommand($"CREATE DATABASE {db}", cn).ExecuteNonQuery();
        }
        // The code is the database name in upper case, for example seguridad_empresa gives
        // SEGURIDAD_EMPRESA.
        return new EmpresaInfo { Codigo = db.ToUpperInvariant(), NombreEmpresa = db, PathFicheros = Directory.CreateTempSubdirectory(db).FullName, BaseDatosPostgres = db, Motor = MotorBaseDatos.Postgres };
    }

    private static DbEstructuraUpdateService.ResultadoActualizacion Aplicar(EmpresaInfo e, string fichero)
    {
        var servicio = new DbEstructuraUpdateService();
        return servicio.ActualizarEmpresa(e, servicio.LeerInstrucciones(Path.Combine(AppContext.BaseDirectory, fichero)));
    }

    [Fact]
    public void LaEstructuraYLosDatosInicialesEntranEnUnaEmpresaVacia()
    {
        var e = EmpresaVacia("seguridad_empresa");

        // The order matters: the initial structure first, then Actualiza, and the seeding last,
        // over the tables those scripts made.
        var estructura = Aplicar(e, "EstructuraInicial.dbq");
        Aplicar(e, "Actualiza.dbq");
        var iniciales = new SembradoDatosInicialesService().Sembrar(e, 2026);

        Assert.Empty(estructura.Errores);
        Assert.Contains("Clientes", estructura.TablasCreadas);
        Assert.Empty(iniciales.Errores);
        Assert.Contains(iniciales.Sembradas, s => s.StartsWith("Configuracion"));
        // Actualiza.dbq otra vez, con la empresa ya al día, no cambia nada.
        Assert.False(Aplicar(e, "Actualiza.dbq").HuboCambios);
    }

    [Fact]
    public void ActualizaAnadeLoQueLeFaltaAUnaEmpresaVieja()
    {
        var e = EmpresaVacia("seguridad_vieja");
        using (var cn = DbEngineHelper.CrearConexionEmpresa(e))
        {
            cn.Open();
            using var cmd = cn.CreateCommand();
            // An old company is simulated by a lone VenFacturas table with no NumSerieFactura
            // column and no AcuseLimitaciones table; Actualiza must add both.
            cmd.CommandText = "CREATE TABLE \"VenFacturas\" (\"CodCliente\" varchar(10), \"NumFactura\" integer)";
            cmd.ExecuteNonQuery();
        }

        var r = Aplicar(e, "Actualiza.dbq");

        Assert.Contains("VenFacturas.NumSerieFactura", r.CamposAnadidos);
        Assert.Contains("AcuseLimitaciones", r.TablasCreadas);
    }

    [Fact]
    public void UnIndiceSobreUnCampoQueNoEstaSaleComoErrorYNoComoYaExistia()
    {
        var e = EmpresaVacia("seguridad_indice");
        using (var cn = DbEngineHelper.CrearConexionEmpresa(e))
        {
            cn.Open();
            using var cmd = cn.CreateCommand();
            cmd.CommandText = "CREATE TABLE \"VenFacturas\" (\"CodCliente\" varchar(10))";
            cmd.ExecuteNonQuery();
        }

        // A single AddKEY instruction over NumFactura, a field the table lacks. It must be
        // reported as one error naming the field, not as an instruction that was not applied.
        var r = new DbEstructuraUpdateService().ActualizarEmpresa(e,
            [new DbEstructuraUpdateService.Instruccion("AddKEY", "VenFacturas", "NumFactura", 0, 0, "NumFactura")]);

        Assert.Contains("NumFactura", Assert.Single(r.Errores));
        Assert.Empty(r.NoAplicaron);
    }

    [Fact]
    public void ElAcuseDeLasLimitacionesSeGuardaPorUsuarioYNoSeVuelveAPreguntar()
    {
        var e = EmpresaVacia("seguridad_acuse");
        Aplicar(e, "EstructuraInicial.dbq");
        var repo = new AccessAcuseLimitacionesRepository();
        // Leer and Guardar take no company argument, so the session is pointed at the new database
        // first; the finally block puts back the demo company that the other tests in the
        // collection use.
        AppSession.SetCompany(e);
        try
        {
            Assert.True(LimitacionesDelPrograma.HayQuePreguntar(repo.Leer()));
            // After the acknowledgement is stored for the demo user, reading it again must no
            // longer trigger the question.
            Assert.Equal("", repo.Guardar(demo.Usuario.Usuario, "1.1.000"));
            Assert.False(LimitacionesDelPrograma.HayQuePreguntar(repo.Leer()));
        }
        finally { AppSession.SetCompany(demo.Empresa); }
    }
}
