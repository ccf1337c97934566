using Npgsql;
using SolvaDor.Shared.Config;
using SolvaDor.Shared.Models;
using SolvaDor.Shared.Services;
using SolvaDor.Tests.Comun;
using Xunit;

namespace SolvaDor.Tests.Tablas;

/// <summary>
/// Una empresa de PostgreSQL propia de estas pruebas (base <c>tablas_pruebas</c>) con las tablas
/// que usan: se crea de cero una vez por ejecución y queda como empresa activa de la sesión.
/// </summary>
public static class EmpresaTablas
{
    public const string BaseDatos = "tablas_pruebas";

    private const string Estructura = """
        CREATE TABLE "Configuracion" ("NIF" varchar(20), "CodMoneda" varchar(3), "LOPD1" varchar(255), "ModoFacturacion" varchar(20), "EntornoAeat" varchar(20),
            "FechaModoOficial" timestamp, "FechaEntornoProduccion" timestamp, "NifProductor" varchar(20), "NombreProductor" varchar(120),
            "NumeroInstalacionSif" varchar(100), "CertificadoRuta" varchar(255), "CertificadoPassword" varchar(255));
        CREATE TABLE "Defecto" ("Seccion" varchar(10), "CodAlmacen" varchar(10), "ColorBarra" varchar(20), "UsarIRPF" boolean NOT NULL DEFAULT false);
        CREATE TABLE "Agencias" ("CodAgencia" varchar(10) PRIMARY KEY, "NombreAgencia" varchar(50));
        CREATE TABLE "Ivas" ("CodIva" varchar(20), "Descripcion" varchar(50), "Iva" numeric(18,4), "Recargo" numeric(18,4));
        CREATE TABLE "Paises" ("CodPais" varchar(10) PRIMARY KEY, "Pais" varchar(50), "CodHacienda" varchar(3), "CodMoneda" varchar(3));
        CREATE TABLE "Clientes" ("CodCliente" varchar(10) PRIMARY KEY, "NombreFiscal" varchar(100), "NIF" varchar(20), "CodPais" varchar(10),
            "Comunitario" boolean NOT NULL DEFAULT false, "ExtraComunitario" boolean NOT NULL DEFAULT false, "SujetoPasivo" boolean NOT NULL DEFAULT false);
        CREATE TABLE "Secciones" ("Seccion" varchar(10) PRIMARY KEY, "NombreSeccion" varchar(50));
        CREATE TABLE "Documentos" ("Seccion" varchar(10), "TipoDoc" integer, "Documento" varchar(100), "Cabecera" boolean NOT NULL DEFAULT false,
            "Diseño" boolean NOT NULL DEFAULT false, "Dispositivo" varchar(255), "Agujas" boolean NOT NULL DEFAULT false, "NumCopias" integer, "Usuario" varchar(50));
        CREATE TABLE "RegistrosOficiales" ("Orden" integer, "Entorno" varchar(20), "NifEmisor" varchar(20), "TipoRegistro" varchar(20),
            "NumSerieFactura" varchar(60), "FechaExpedicion" varchar(10), "Huella" varchar(64), "FechaHoraGeneracion" varchar(30), "Estado" varchar(30), "Xml" text, "Intentos" integer,
            "ProximoIntento" timestamp, "CsvAeat" varchar(60), "CodigoErrorAeat" varchar(20), "ErrorAeat" text, "FechaEnvio" timestamp);
        """;

    /// <summary>Deja la empresa activa; la primera vez, la crea.</summary>
    public static void Activar() => EmpresaDePrueba.Activar("TAB", "Tablas", BaseDatos, Estructura);

    public static void Ejecutar(string sql) => EmpresaDePrueba.Ejecutar(sql);
}

/// <summary>
/// Las pruebas que usan esta empresa no corren a la vez que otras: comparten la sesión. La empresa
/// de demostración común (Comun/EmpresaDemo) aún se queda en una base vacía, y estas pruebas
/// borran y escriben filas: por eso usan una base propia.
/// </summary>
[CollectionDefinition("EmpresaTablas", DisableParallelization = true)]
public sealed class ColeccionEmpresaTablas;

/// <summary>Base de las pruebas sobre esa empresa: al acabar dejan la empresa que había.</summary>
[Collection("EmpresaTablas")]
public abstract class PruebaEnEmpresaTablas : IDisposable
{
    private readonly EmpresaInfo? _anterior = AppSession.CurrentCompany;

    protected PruebaEnEmpresaTablas() => EmpresaTablas.Activar();

    public void Dispose()
    {
        if (_anterior is not null) AppSession.SetCompany(_anterior);
        GC.SuppressFinalize(this);
    }
}
