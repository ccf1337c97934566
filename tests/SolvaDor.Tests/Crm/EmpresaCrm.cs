/*
 * Sets up a separate PostgreSQL test company for the CRM, import, assistant and WhatsApp tests,
 * built from a schema-and-seed script and handed to EmpresaDePrueba together with a code, a
 * display name and the database name. The two SQL helpers run raw statements against whichever
 * company AppSession currently holds. So Activar must have run before them, or they hit a
 * different company. PruebaConEmpresaCrm ties this to the xUnit lifecycle: it switches the global
 * session company to this one when each test instance is built and back to the demo company when
 * it is disposed.
 */
using Npgsql;
using SolvaDor.Shared.Config;
using SolvaDor.Shared.Models;
using SolvaDor.Shared.Services;
using SolvaDor.Tests.Comun;

namespace SolvaDor.Tests.Crm;

/// <summary>
/// La empresa de las pruebas del CRM, la importación, el asistente y WhatsApp: una base PostgreSQL
/// propia (crm_pruebas) con las tablas de la empresa que tocan estos trabajos, tal como las define
/// EstructuraInicial.dbq. Las del CRM (CRMEstados, CRMOportunidades…) las crea el propio programa.
/// </summary>
public static class EmpresaCrm
{
    /// <summary>
    /// Database name passed to EmpresaDePrueba.Activar. The tables in Estructura are created inside
    /// it.
    /// </summary>
    public const string BaseDatos = "crm_pruebas";
    /// <summary>
    /// Read once, when the type is initialized: the SOLVADOR_PG_HOST variable, or the loopback
    /// address if it is unset. Changing the variable later in the same process does not change this
    /// value.
    /// </summary>
    public static readonly string Servidor = Environment.GetEnvironmentVariable("SOLVADOR_PG_HOST") ?? "127.0.0.1";

    /// <summary>
    /// The tests assert on several seed rows here. Client 43000001 is named 'Ferretería Ruiz'.
    /// Estados has PEN as open and HEC as closed, which is where a completed activity gets HEC.
    /// Quote VenPrev 501 has total 1452 and IdOportunidad 0, which the tests treat as not linked.
    /// The VenAlba total of 162 matches its lines: 400 × 0.10 = 40 plus 10 × 12.20 = 122. The
    /// positional inserts into Configuracion and Defecto give fewer values than there are columns.
    /// PostgreSQL fills the trailing columns with their defaults, so WhatsAppActivo starts false.
    /// </summary>
    private const string Estructura = """
        CREATE TABLE "Clientes" ("CodCliente" varchar(10) PRIMARY KEY, "Nombre" varchar(50), "NombreFiscal" varchar(50), "NIF" varchar(20),
            "Telefono" varchar(30), "Mail" varchar(100), "mailEnvio" varchar(100), "CodDireccion" varchar(10), "DadoDeBaja" boolean NOT NULL DEFAULT false);
        CREATE TABLE "Incidencias" ("IdActividad" integer, "CodCliente" varchar(10), "Tipo" varchar(3), "Crea" varchar(20), "Realiza" varchar(20),
            "Fecha" timestamp, "Hora" timestamp, "Duracion" varchar(10), "Estado" varchar(3), "Asunto" varchar(255), "Contacto" varchar(100),
            "Tel" varchar(30), "Pass" varchar(20), "Observaciones" text, "IdOportunidad" integer, "FechaVencimiento" timestamp,
            "Completada" boolean NOT NULL DEFAULT false, "FechaCompletada" timestamp, "Prioridad" integer);
        CREATE TABLE "IncidenciaTipo" ("Tipo" varchar(3) PRIMARY KEY, "Descripcion" varchar(50));
        CREATE TABLE "Estados" ("Estado" varchar(3) PRIMARY KEY, "Descripcion" varchar(50), "Cerrado" boolean NOT NULL DEFAULT false);
        INSERT INTO "Estados" VALUES ('PEN', 'Pendiente', false), ('HEC', 'Hecha', true);
        CREATE TABLE "Direcciones" ("CodCliente" varchar(10), "CodDireccion" varchar(10), "Direccion" varchar(140), "CodPostal" varchar(10),
            "CodPais" varchar(3), "DniCif" varchar(20), "Ciudad" varchar(100));
        CREATE TABLE "Paises" ("CodPais" varchar(3) PRIMARY KEY, "Pais" varchar(50), "CodMoneda" varchar(3), "CodHacienda" varchar(3));
        CREATE TABLE "CodigosPostales" ("CodPais" varchar(3), "CodPostal" varchar(10), "Ciudad" varchar(100), "CodProvincia" varchar(3));
        CREATE TABLE "Configuracion" ("NIF" varchar(20), "NumDigCuentas" integer, "WhatsAppActivo" boolean NOT NULL DEFAULT false,
            "WhatsAppReleUrl" varchar(255), "WhatsAppReleClave" varchar(255), "WhatsAppPhoneNumberId" varchar(30), "WhatsAppToken" text,
            "WhatsAppSecreto" varchar(255), "WhatsAppPagosPendientes" boolean NOT NULL DEFAULT false, "Telefono1" varchar(30), "E-Mail" varchar(100));
        CREATE TABLE "ContactosClientes" ("CodCliente" varchar(10), "CodContacto" varchar(10), "Nombre" varchar(100), "Telefono" varchar(30),
            "Movil" varchar(30), "eMail" varchar(100), "DadoDeBaja" boolean NOT NULL DEFAULT false, "AccesoWhatsApp" boolean NOT NULL DEFAULT false);
        CREATE TABLE "RegistroWhatsApp" ("IdRegistro" varchar(32), "Fecha" timestamp, "Telefono" varchar(20), "CodCliente" varchar(10),
            "CodContacto" varchar(10), "Mensaje" varchar(255), "Intencion" varchar(50), "Resultado" varchar(50), "Documento" varchar(60),
            "CorreoDestino" varchar(100), "Origen" varchar(20), "IdMensaje" varchar(128));
        INSERT INTO "ContactosClientes" VALUES ('43000001', '1', 'Ana', '', '600111222', 'ana@ruiz.es', false, true);
        CREATE TABLE "Defecto" ("Seccion" varchar(3), "CodAlmacen" varchar(3), "CodMoneda" varchar(3), "WelbevioUrl" varchar(255),
            "WelbevioClave" varchar(255), "WelbevioTiempoMaximo" integer, "CargarVozAlIniciar" boolean NOT NULL DEFAULT false);
        CREATE TABLE "Familias" ("CodFamilia" varchar(10) PRIMARY KEY, "Descripcion" varchar(50));
        CREATE TABLE "Articulos" ("CodArticulo" varchar(20) PRIMARY KEY, "Descripcion" varchar(100), "CodFamilia" varchar(10), "PVP1" numeric(18,4));
        CREATE TABLE "Stocks" ("CodAlmacen" varchar(3), "CodArticulo" varchar(20), "StockActual" numeric(18,4), "StockMinimo" numeric(18,4), "StockMaximo" numeric(18,4));
        CREATE TABLE "VenAlba" ("CodCliente" varchar(10), "NumAlbaran" integer, "FechaAlbaran" timestamp, "Seccion" varchar(3), "Total" numeric(18,4),
            "NumFactura" varchar(15), "FechaFactura" timestamp);
        CREATE TABLE "VenAlbaLin" ("CodCliente" varchar(10), "NumAlbaran" integer, "NumLinea" integer, "Seccion" varchar(3), "CodArticulo" varchar(20),
            "Descripcion" varchar(100), "Cantidad" numeric(18,4), "Precio" numeric(18,4), "Descuento1" numeric(18,4), "BaseImponible" numeric(18,4));
        INSERT INTO "Familias" VALUES ('TOR', 'Tornillería'), ('HER', 'Herramientas');
        INSERT INTO "Articulos" VALUES ('T-6', 'Tornillo de 6 mm', 'TOR', 0.10), ('MAR', 'Martillo', 'HER', 12.50);
        INSERT INTO "Stocks" VALUES ('1', 'MAR', 7, 2, 20);
        INSERT INTO "VenAlba" VALUES ('43000001', 1, '2026-03-10', '1', 162.00, '', NULL);
        INSERT INTO "VenAlbaLin" VALUES ('43000001', 1, 1, '1', 'T-6', 'Tornillo de 6 mm', 400, 0.10, 0, 40.00), ('43000001', 1, 2, '1', 'MAR', 'Martillo', 10, 12.20, 0, 122.00);
        CREATE TABLE "VenPrev" ("CodCliente" varchar(20), "Numero" integer, "Fecha" timestamp, "NombreCliente" varchar(100), "Pedido" boolean NOT NULL DEFAULT false,
            "Total" numeric(18,4), "IdOportunidad" integer, "Observaciones" text);
        INSERT INTO "VenPrev" VALUES ('43000001', 501, '2026-03-02', 'Ferretería Ruiz', false, 1452.00, 0, 'Mostrador y estanterías');
        CREATE TABLE "Secciones" ("Seccion" varchar(3) PRIMARY KEY, "NombreSeccion" varchar(50));
        CREATE TABLE "Vitacora" ("Usuario" varchar(20), "Fecha" timestamp, "Accion" varchar(2), "TipoDocumento" varchar(2), "Observaciones" varchar(255));
        CREATE TABLE "VenRecibos" ("Seccion" varchar(3), "NumFactura" varchar(15), "NumRecibo" integer, "CodCliente" varchar(10),
            "FechaEmision" timestamp, "FechaVencimiento" timestamp, "Importe" numeric(18,4), "CodMoneda" varchar(3), "CodPago" varchar(3),
            "Emitido" boolean NOT NULL DEFAULT false, "Realizado" boolean NOT NULL DEFAULT false, "Contabilizado" boolean NOT NULL DEFAULT false,
            "Manual" boolean NOT NULL DEFAULT false, "Cambio" numeric(18,6), "ConceptoManual" varchar(50));
        CREATE TABLE "SubCuentas08" ("CodCuenta" varchar(10), "Titulo" varchar(100), "DebeHaber" varchar(1), "CentroCosteDefecto" varchar(20));
        CREATE TABLE "CentrosCoste" ("CodCentroCoste" varchar(10) PRIMARY KEY, "Descripcion" varchar(100), "Activo" boolean NOT NULL DEFAULT true);
        INSERT INTO "CentrosCoste" VALUES ('TIENDA', 'Tienda', true);
        CREATE TABLE "ImportacionPlantillas" ("Destino" varchar(30), "Nombre" varchar(100), "Contenido" text, "Usuario" varchar(50), "Fecha" timestamp);
        CREATE TABLE "ImportacionLotes" ("Id" varchar(30), "Fecha" timestamp, "Usuario" varchar(50), "Destino" varchar(30), "Fichero" varchar(255),
            "Contenido" text, "Deshecho" timestamp);
        INSERT INTO "Paises" VALUES ('ES', 'España', 'EUR', 'ES');
        INSERT INTO "Configuracion" VALUES ('B00000000', 8);
        INSERT INTO "Defecto" VALUES ('1', '1', 'EUR');
        INSERT INTO "Secciones" VALUES ('1', 'Principal');
        INSERT INTO "Clientes" ("CodCliente", "Nombre", "NombreFiscal", "NIF") VALUES ('43000001', 'Ferretería Ruiz', 'Ruiz e Hijos SL', 'B12345674');
        """;

    /// <summary>Deja la empresa activa; la primera vez, la crea desde cero.</summary>
    public static void Activar() => EmpresaDePrueba.Activar("CRM", "Pruebas CRM", BaseDatos, Estructura);

    /// <summary>
    /// Runs a statement through EmpresaDePrueba and returns nothing. Use Valor when a result is
    /// needed.
    /// </summary>
    public static void Ejecutar(string sql) => EmpresaDePrueba.Ejecutar(sql);

    /// <summary>
    /// Returns the first column of the first row. The result is null when the query yields no rows
    /// and DBNull.Value when that cell is SQL NULL. The .NET type comes from the provider: COUNT(*)
    /// comes back as long, which is why callers compare it with 1L, while integer columns come back
    /// as int. The SQL is run exactly as given, with no parameters, so callers build literals into
    /// the string themselves.
    /// </summary>
    public static object? Valor(string sql)
    {
        // A new connection to the session's current company, not a fixed one to BaseDatos, so the
        // result depends on Activar having set the session first.
        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        // The using declarations close the command and the connection when the method returns,
        // after the scalar has been read.
        using var cmd = cn.CreateCommand();
        cmd.CommandText = sql;
        return cmd.ExecuteScalar();
    }
}

/// <summary>
/// Base de las clases de pruebas de esta parte: van en la colección de la empresa de demostración
/// (así no corren a la vez que las demás que cambian la empresa de la sesión), trabajan sobre
/// <see cref="EmpresaCrm"/> y al acabar dejan en la sesión la empresa de demostración.
/// </summary>
public abstract class PruebaConEmpresaCrm : IDisposable
{
    /// <summary>
    /// Kept only so Dispose knows which company to put back into the session.
    /// </summary>
    private readonly EmpresaDemo _demo;

    protected PruebaConEmpresaCrm(EmpresaDemo demo)
    {
        _demo = demo;
        // xUnit builds a new instance for each test, so this activation runs before every test in
        // a derived class, not once per class.
        EmpresaCrm.Activar();
    }

    /// <summary>
    /// xUnit calls this after each test. It restores the demo company so the other test classes in
    /// the same collection find the session as they expect.
    /// </summary>
    public void Dispose() => AppSession.SetCompany(_demo.Empresa);
}
