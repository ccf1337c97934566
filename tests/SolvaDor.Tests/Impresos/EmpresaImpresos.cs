using Npgsql;
using SolvaDor.Shared.Config;
using SolvaDor.Shared.Models;
using SolvaDor.Shared.Services;
using SolvaDor.Tests.Comun;
using Xunit;

namespace SolvaDor.Tests.Impresos;

/// <summary>
/// Empresa de PostgreSQL de estas pruebas (base <c>impresos_pruebas</c>) con las facturas que leen el
/// dashboard y los modelos de Hacienda, un cliente con su correo y la cuenta SMTP de la empresa (el servidor de smtp.sh): se crea de cero una vez por ejecución y queda como empresa activa.
/// </summary>
public static class EmpresaImpresos
{
    public const string BaseDatos = "impresos_pruebas";

    private const string Estructura = """
        CREATE TABLE "VenFacturas" ("NumFactura" varchar(20), "Seccion" varchar(10), "FechaFactura" timestamp, "CodCliente" varchar(10),
            "NombreFiscal" varchar(100), "NIF" varchar(20), "NumSerieFactura" varchar(60), "BaseImponible1" numeric(18,2),
            "Iva1" numeric(5,2), "TIva1" numeric(18,2), "Total" numeric(18,2));
        INSERT INTO "VenFacturas" VALUES ('1', 'A', now(), '4300000001', 'Ferretería Ruiz', 'B12345678', 'A-1', 1000, 21, 210, 1210),
                                         ('2', 'A', now(), '4300000002', 'Panadería Sol', 'B87654321', 'A-2', 200, 21, 42, 242),
                                         ('3', 'A', now() - interval '1 year', '4300000001', 'Ferretería Ruiz', 'B12345678', 'A-3', 5000, 21, 1050, 6050);
        CREATE TABLE "ComFacturas" ("NumFactura" varchar(20), "Seccion" varchar(10), "FechaFactura" timestamp, "CodProveedor" varchar(10),
            "NombreFiscal" varchar(100), "NIF" varchar(20), "BaseImponible1" numeric(18,2), "Iva1" numeric(5,2), "TIva1" numeric(18,2),
            "TIRPF" numeric(18,2), "Total" numeric(18,2));
        INSERT INTO "ComFacturas" VALUES ('F-9', 'A', now(), '4000000001', 'Asesoría Pérez', 'B11111111', 500, 21, 105, 75, 530);
        CREATE TABLE "Clientes" ("CodCliente" varchar(10) PRIMARY KEY, "NombreFiscal" varchar(100), "eMail" varchar(100));
        INSERT INTO "Clientes" VALUES ('4300000001', 'Ferretería Ruiz', 'compras@ferreteria.example'), ('4300000002', 'Panadería Sol', '');
        CREATE TABLE "Configuracion" ("SMTPServer" varchar(100), "PuertoSMTP" integer, "SSLSmtp" boolean, "De" varchar(100),
            "DeMail" varchar(100), "UsuarioMail" varchar(100), "PassUsuario" varchar(100), "ConCopia" varchar(100), "ConCopiaOculta" varchar(100));
        INSERT INTO "Configuracion" VALUES ('127.0.0.1', {PUERTO}, false, 'Empresa de prueba', 'facturacion@empresa.example', '', '', '', '');
        """;

    public static void Activar() => EmpresaDePrueba.Activar("IMP", "Impresos", BaseDatos,
        Estructura.Replace("{PUERTO}", Environment.GetEnvironmentVariable("SOLVADOR_SMTP_PORT") ?? "2525"));
}

/// <summary>Las pruebas que usan la empresa de arriba no corren a la vez que otras: comparten la sesión.</summary>
[CollectionDefinition("EmpresaImpresos", DisableParallelization = true)]
public sealed class ColeccionEmpresaImpresos;
