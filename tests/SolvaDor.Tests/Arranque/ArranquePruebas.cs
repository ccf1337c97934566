using SolvaDor.Modules.Seguridad.Services;
using SolvaDor.Shared.Config;
using SolvaDor.Shared.Data;
using SolvaDor.Tests.Comun;
using Xunit;

namespace SolvaDor.Tests.Arranque;

/// <summary>
/// ARR-01: la decisión del arranque con PostgreSQL, con las mismas comprobaciones que le pasa App
/// (catálogo en el servidor y prueba de conexión), contra el PostgreSQL local.
/// </summary>
public class ArranquePruebas
{
    private static readonly string Servidor = Environment.GetEnvironmentVariable("SOLVADOR_PG_HOST") ?? "127.0.0.1";

    /// <summary>
    /// Fixes every other input to Decidir, so only the password flag and the two delegates change
    /// between tests. Both delegates connect as user "postgres" with an empty password to the
    /// catalog they are given.
    /// </summary>
    private static (QueHacerAlArrancar, string) Decidir(string servidor, int puerto, string catalogo, bool hayContrasena) =>
        ArranqueConPostgres.Decidir(
            permisosConPostgres: true, esWindows: false, hayFichero: true, hayServidor: true, hayContrasena: hayContrasena,
            existeElCatalogo: () => CatalogoPermisosPostgresService.Existe(servidor, puerto, "postgres", "", catalogo),
            errorAlEntrarEnElCatalogo: () => DbEngineHelper.ProbarConexionPostgres(servidor, puerto, "postgres", "", catalogo));

    [Fact]
    public void SinCatalogoEnElServidorOfreceCrearlo()
    {
        var (que, _) = Decidir(Servidor, EmpresaDemo.Puerto, "arranque_catalogo_que_no_existe", hayContrasena: false);
        Assert.Equal(QueHacerAlArrancar.CrearCatalogo, que);
    }

    [Fact]
    public void ServidorQueNoRespondeConContrasenaGuardadaPideLaConexionDiciendoPorQue()
    {
        // The test name says the server does not answer here, so with port 1 the connection check
        // fails. The reason returned with the decision must not be empty.
        var (que, porQue) = Decidir(Servidor, 1, "WELBEVIO_permisos", hayContrasena: true);
        Assert.Equal(QueHacerAlArrancar.PedirConexionConAviso, que);
        Assert.False(string.IsNullOrWhiteSpace(porQue));
    }

    [Fact]
    public void LosMarcadoresSeNumeranFueraDeLasComillas()
    {
        SolvaDor.Shared.Services.AppConfig.EstablecerMotorEmpresaActiva(MotorBaseDatos.Postgres);
        using var cn = DbEngineHelper.CrearConexionEmpresa("", "postgres");
        cn.Open();
        using var cmd = cn.CreateCommand();
        // Only the two bare ? are numbered as parameters 1 and 2. The ? inside '¿?' is part of a
        // string literal and is kept, so the query gives '¿?' || 'a' || 'b' = "¿?ab".
        cmd.CommandText = DbEngineHelper.NumerarPlaceholders("SELECT '¿?' || ? || \"x\" FROM (SELECT ? AS x) t");
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), "a");
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), "b");
        Assert.Equal("¿?ab", cmd.ExecuteScalar());
    }
}
