using SolvaDor.Modules.Seguridad.Services;
using SolvaDor.Modules.Tablas.Configuracion.Repositories;
using SolvaDor.Modules.Tablas.ValoresPorDefecto.Repositories;
using SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu;
using SolvaDor.Shared.Models;
using SolvaDor.Shared.Services;
using SolvaDor.Tests.Comun;
using Xunit;

namespace SolvaDor.Tests.Tablas;

/// <summary>
/// Una empresa de PostgreSQL (base <c>tablas_nueva</c>) con la estructura que pone el programa a una
/// empresa nueva: EstructuraInicial.dbq y Actualiza.dbq por su <c>DbEstructuraUpdateService</c>.
/// </summary>
public static class EmpresaNueva
{
    public const string BaseDatos = "tablas_nueva";
    private static bool _estructurada;

    /// <summary>Deja la empresa activa; la primera vez, la crea y le pasa los dos .dbq.</summary>
    public static void Activar()
    {
        lock (typeof(EmpresaNueva))
        {
            EmpresaDePrueba.Activar("TNU", "Tablas nueva", BaseDatos, "SELECT 1");
            if (_estructurada) return;
            var estructura = new DbEstructuraUpdateService();
            foreach (var fichero in new[] { "EstructuraInicial.dbq", "Actualiza.dbq" })
                estructura.ActualizarEmpresa(AppSession.CurrentCompany!, estructura.LeerInstrucciones(Path.Combine(AppContext.BaseDirectory, fichero)));
            _estructurada = true;
        }
    }
}

/// <summary>Lo que guardan las ventanas de Tablas cabe en la estructura de una empresa nueva.</summary>
[Collection("EmpresaTablas")]
public class EmpresaNuevaPruebas : IDisposable
{
    private readonly EmpresaInfo? _anterior = AppSession.CurrentCompany;

    public EmpresaNuevaPruebas() => EmpresaNueva.Activar();

    public void Dispose()
    {
        if (_anterior is not null) AppSession.SetCompany(_anterior);
        GC.SuppressFinalize(this);
    }

    /// <summary>TAB-01: los datos de gestión y de contabilidad de la empresa (Obs. automática, gastos, registro mercantil, existencias) y el lector de facturas con IA (COM-08) se guardan y se leen.</summary>
    [Fact]
    public void ConfiguracionGuardaLosDatosDeGestion()
    {
        var repo = new AccessConfiguracionRepository();
        repo.Save(new Dictionary<string, object?>
        {
            ["NIF"] = "B87654324", ["NombreComercial"] = "Ferretería Nueva", ["LineaObsAutomatica"] = "Gracias por su compra",
            ["GastosEstructurales"] = "15", ["RegistroMercantil"] = "RM Valencia T.1 F.2", ["ExisI"] = "3000000000",
            ["AzureDiEndpoint"] = "https://lector-de-facturas.example/", ["AzureDiKey"] = "clave-del-lector"
        });
        Assert.Equal(("https://lector-de-facturas.example/", "clave-del-lector"), repo.ObtenerCredencialesAzureDocInt());

        var leidos = repo.Load();
        Assert.Equal(("Ferretería Nueva", "Gracias por su compra", 15.0, "RM Valencia T.1 F.2", "3000000000"),
            ((string?)leidos["NombreComercial"], (string?)leidos["LineaObsAutomatica"], Convert.ToDouble(leidos["GastosEstructurales"]),
             (string?)leidos["RegistroMercantil"], (string?)leidos["ExisI"]));
    }

    /// <summary>TAB-09: el tipo de artículo, el cliente varios del TPV, el color y el modo de la Factura Directa se guardan sin avisar de que falten columnas.</summary>
    [Fact]
    public void ValoresPorDefectoCabenEnUnaEmpresaNueva()
    {
        var repo = new AccessValoresPorDefectoRepository();
        var valores = repo.Obtener();
        valores.CodTipoArticulo = "SER";
        valores.CodCliVarios = "43000099";
        valores.ColorBarra = "#336699";
        valores.ModoTotalConIvaFacturaDirecta = "E";

        Assert.Empty(repo.GuardarYAvisarDeLoQueNoCabe(valores));

        var leidos = repo.Obtener();
        Assert.Equal(("SER", "43000099", "#336699", "E"), (leidos.CodTipoArticulo, leidos.CodCliVarios, leidos.ColorBarra, leidos.ModoTotalConIvaFacturaDirecta));
    }

    /// <summary>VF-02 y VF-07: el contador de la serie oficial tiene su tabla, y «Seguir con esta base de datos» lo apunta en el testigo.</summary>
    [Fact]
    public void ElTestigoApuntaElContadorDeLaSerie()
    {
        const string nif = "B55667788";
        EmpresaDePrueba.Ejecutar("DELETE FROM \"SeriesFacturacion\"; INSERT INTO \"SeriesFacturacion\" (\"Seccion\", \"Letra\", \"Anio\", \"Ultimo\") VALUES ('01', 'F', 2026, 7); " +
            "DELETE FROM \"RegistrosOficiales\"; INSERT INTO \"RegistrosOficiales\" (\"Orden\", \"Entorno\", \"NifEmisor\", \"TipoRegistro\", \"NumSerieFactura\", \"FechaExpedicion\", \"Huella\", \"Estado\") " +
            "VALUES (1, 'Pruebas', 'B55667788', 'Alta', '01-F2026-000007', '01-12-2026', 'AAAA', 'Aceptado')");
        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();

        CadenaVerifactuEnBaseDatos.SeguirConEstaBaseDeDatos(cn, nif, "Pruebas");

        Assert.Contains(new SerieTestigo("01", "F", 2026, 7), TestigoCadenaVerifactu.Leer("TNU", nif, "Pruebas").Series);
    }
}
