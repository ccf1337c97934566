/*
 * Reads and writes a company's WhatsApp support data with plain ADO.NET. Every public method opens
 * its own connection from AppSession.CrearConexionEmpresa and quotes each table and column name
 * through C. It binds values by position through Orden and reads columns through the Texto,
 * Logico, Numero and Fecha helpers, which turn database nulls into empty text, false, or null
 * numbers and dates. Methods that read one customer's data first reject a blank code with
 * ExigirCliente. Registrar writes the RegistroWhatsApp log, and YaAtendido, ContarMensajesDesde
 * and ContarReenviosDesde count rows in that same log.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Data.Common;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Seguridad;
using SolvaDor.Shared.Services;
using SolvaDor.Shared.SoporteWhatsApp;

namespace SolvaDor.Modules.SoporteWhatsApp.Repositories;

// Implementación de ADO.NET puro: cada identificador se escapa con C()
// y se usa la conexión de la empresa (AppSession.CrearConexionEmpresa()).
public sealed class AccessSoporteWhatsAppRepository : IDatosServicioWhatsApp, IDatosSoporteWhatsApp
{
    /// <summary>
    /// Every identifier in this class goes through DbEngineHelper.Comillas, including names such as
    /// "E-Mail" that would not parse bare.
    /// </summary>
    static String C(String identificador) => DbEngineHelper.Comillas(identificador);

    static DbCommand Orden(DbConnection conexion, String sql, params Object?[] valores)
    {
        var orden = conexion.CreateCommand();
        // The SQL is written with plain ? marks, which NumerarPlaceholders renumbers; values are
        // then bound as parameters 1..n in array order, so the order of valores must match the
        // order of the ? marks in the text.
        orden.CommandText = DbEngineHelper.NumerarPlaceholders(sql);
        for (var i = 0; i < valores.Length; i++)
            DbEngineHelper.AgregarParametro(orden, DbEngineHelper.NombreParametro(i + 1), valores[i] ?? DBNull.Value);
        return orden;
    }

    /// <summary>
    /// Throws ArgumentException for null, empty or whitespace-only codes; callers use it only as a
    /// guard and ignore the returned code.
    /// </summary>
    static String ExigirCliente(String? codCliente)
        => String.IsNullOrWhiteSpace(codCliente)
            ? throw new ArgumentException("Una consulta del soporte por WhatsApp necesita un cliente.", nameof(codCliente))
            : codCliente;

    public IReadOnlyList<ContactoWhatsApp> LeerContactosConAcceso()
    {
        // Joins each contact to its customer row so that one pass returns both the contact's and
        // the customer's DadoDeBaja flags (columns 6 and 7) along with the customer's name and
        // mail fields.
        var sql = $"SELECT c.{C("CodCliente")}, c.{C("CodContacto")}, c.{C("Nombre")}, c.{C("Telefono")}, c.{C("Movil")}, c.{C("eMail")}, " +
                  $"c.{C("DadoDeBaja")}, k.{C("DadoDeBaja")}, k.{C("Nombre")}, k.{C("mailEnvio")}, k.{C("Mail")} " +
                  $"FROM {C("ContactosClientes")} c INNER JOIN {C("Clientes")} k ON c.{C("CodCliente")} = k.{C("CodCliente")} " +
                  $"WHERE c.{C("AccesoWhatsApp")} = ?";
        var contactos = new List<ContactoWhatsApp>();
        using var conexion = AppSession.CrearConexionEmpresa();
        conexion.Open();
        using var orden = Orden(conexion, sql, true);
        using var lector = orden.ExecuteReader();
        // The seventh argument is always true because the WHERE clause only returns contacts whose
        // AccesoWhatsApp is true.
        while (lector.Read())
            contactos.Add(new ContactoWhatsApp(
                Texto(lector, 0), Texto(lector, 1), Texto(lector, 2), Texto(lector, 3), Texto(lector, 4),
                Texto(lector, 5), true, Logico(lector, 6), Logico(lector, 7),
                Texto(lector, 8), Texto(lector, 9), Texto(lector, 10)));
        return contactos;
    }

    public IReadOnlyList<LineaVendida> LeerLineasVendidas(String codCliente)
    {
        ExigirCliente(codCliente);
        // Lines are joined to their delivery-note header on customer, number and section, because
        // the date and currency live only on the header.
        var sql = $"SELECT l.{C("CodArticulo")}, l.{C("Descripcion")}, l.{C("Cantidad")}, l.{C("Precio")}, l.{C("Descuento1")}, l.{C("BaseImponible")}, " +
                  $"a.{C("FechaAlbaran")}, l.{C("NumAlbaran")}, a.{C("CodMoneda")} " +
                  $"FROM {C("VenAlbaLin")} l INNER JOIN {C("VenAlba")} a ON l.{C("CodCliente")} = a.{C("CodCliente")} " +
                  $"AND l.{C("NumAlbaran")} = a.{C("NumAlbaran")} AND l.{C("Seccion")} = a.{C("Seccion")} " +
                  $"WHERE l.{C("CodCliente")} = ?";
        var lineas = new List<LineaVendida>();
        using var conexion = AppSession.CrearConexionEmpresa();
        conexion.Open();
        using var orden = Orden(conexion, sql, codCliente);
        using var lector = orden.ExecuteReader();
        // Quantity, price and first discount fall back to 0 when null, while BaseImponible stays
        // nullable.
        while (lector.Read())
            lineas.Add(new LineaVendida(
                Texto(lector, 0), Texto(lector, 1), Numero(lector, 2) ?? 0, Numero(lector, 3) ?? 0, Numero(lector, 4) ?? 0,
                Numero(lector, 5), Fecha(lector, 6), Texto(lector, 7), Texto(lector, 8)));
        return lineas;
    }

    public IReadOnlyList<DocumentoCliente> LeerDocumentos(String codCliente, TipoDocumentoWhatsApp tipo)
    {
        ExigirCliente(codCliente);
        String sql;
        Object?[] valores;
        // Only Factura and Albaran have their own cases; every other type reads VenPrev, and the
        // second value is true only for Pedido, so any other type is read as a quote.
        switch (tipo)
        {
            case TipoDocumentoWhatsApp.Factura:
                sql = $"SELECT {C("Seccion")}, {C("NumFactura")}, {C("NumSerieFactura")}, {C("FechaFactura")}, {C("Total")}, {C("CodMoneda")} " +
                      $"FROM {C("VenFacturas")} WHERE {C("CodCliente")} = ?";
                valores = new Object?[] { codCliente };
                break;
            case TipoDocumentoWhatsApp.Albaran:
                // Delivery notes have no separate series, so NumAlbaran is selected twice to fill
                // both the internal-number column and the series column.
                sql = $"SELECT {C("Seccion")}, {C("NumAlbaran")}, {C("NumAlbaran")}, {C("FechaAlbaran")}, {C("Total")}, {C("CodMoneda")} " +
                      $"FROM {C("VenAlba")} WHERE {C("CodCliente")} = ?";
                valores = new Object?[] { codCliente };
                break;
            default:
                // La columna Pedido de VenPrev distingue un pedido de un
                // presupuesto, que comparten tabla y clave.
                sql = $"SELECT {C("Seccion")}, {C("Numero")}, {C("Numero")}, {C("Fecha")}, {C("Total")}, {C("CodMoneda")} " +
                      $"FROM {C("VenPrev")} WHERE {C("CodCliente")} = ? AND {C("Pedido")} = ?";
                valores = new Object?[] { codCliente, tipo == TipoDocumentoWhatsApp.Pedido };
                break;
        }
        var documentos = new List<DocumentoCliente>();
        using var conexion = AppSession.CrearConexionEmpresa();
        conexion.Open();
        using var orden = Orden(conexion, sql, valores);
        using var lector = orden.ExecuteReader();
        while (lector.Read())
        {
            // El número de presentación es la serie con que los conoce el
            // cliente; para los documentos sin serie es el mismo número.
            var inclusion = Texto(lector, 1);
            var serie = Texto(lector, 2);
            // A blank or whitespace-only series falls back to the internal number; for example,
            // number "1532" with series "  " is displayed as "1532".
            documentos.Add(new DocumentoCliente(
                tipo, Texto(lector, 0), inclusion, serie.Trim().Length == 0 ? inclusion : serie, Fecha(lector, 3), Numero(lector, 4) ?? 0, Texto(lector, 5)));
        }
        return documentos;
    }

    public Boolean ContestarPagosPendientes()
    {
        var sql = $"SELECT {C("WhatsAppPagosPendientes")} FROM {C("Configuracion")}";
        using var conexion = AppSession.CrearConexionEmpresa();
        conexion.Open();
        using var orden = Orden(conexion, sql);
        using var lector = orden.ExecuteReader();
        // Only the first row is read; no row or a null column gives false.
        return lector.Read() && Logico(lector, 0);
    }

    public String ContactoDeLaEmpresa()
    {
        var consulta = $"SELECT {C("Telefono1")}, {C("E-Mail")} FROM {C("Configuracion")}";
        using var conexion = AppSession.CrearConexionEmpresa();
        conexion.Open();
        using var orden = Orden(conexion, consulta);
        using var lector = orden.ExecuteReader();
        if (!lector.Read())
            return String.Empty;
        var telefono = Texto(lector, 0).Trim();
        var correo = Texto(lector, 1).Trim();
        // Both parts are joined with " · " only when both are present; phone "600" and an empty
        // mail give just "600", and an empty row gives an empty string.
        return telefono.Length > 0 && correo.Length > 0 ? telefono + " · " + correo : telefono + correo;
    }

    public ConfiguracionServicioWhatsApp LeerConfiguracionServicio()
    {
        // Una sola fila (Configuracion): el encendido, la URL y la clave
        // del relé y los datos de Meta (identificador del número, token y
        // secreto del webhook).
        var sql = $"SELECT {C("WhatsAppActivo")}, {C("WhatsAppReleUrl")}, {C("WhatsAppReleClave")}, {C("WhatsAppPhoneNumberId")}, {C("WhatsAppToken")}, {C("WhatsAppSecreto")} FROM {C("Configuracion")}";
        using var conexion = AppSession.CrearConexionEmpresa();
        conexion.Open();
        using var orden = Orden(conexion, sql);
        using var lector = orden.ExecuteReader();
        // With no configuration row the service is reported as inactive, with every text field
        // empty.
        if (!lector.Read())
            return new ConfiguracionServicioWhatsApp(false, String.Empty, String.Empty, String.Empty, String.Empty, String.Empty);
        // The relay key, the token and the webhook secret are stored protected and are passed
        // through Desproteger before trimming; the URL and the phone number id are only trimmed.
        return new ConfiguracionServicioWhatsApp(Logico(lector, 0), Texto(lector, 1).Trim(),
            CredencialConfiguracionProtector.Desproteger(Texto(lector, 2)).Trim(), Texto(lector, 3).Trim(),
            CredencialConfiguracionProtector.Desproteger(Texto(lector, 4)).Trim(), CredencialConfiguracionProtector.Desproteger(Texto(lector, 5)).Trim());
    }

    public Boolean YaAtendido(String idMensaje)
    {
        // Ids longer than 128 characters are compared by their first 128 characters.
        if (idMensaje.Length > 128)
            idMensaje = idMensaje[..128];
        var sql = $"SELECT COUNT(*) FROM {C("RegistroWhatsApp")} WHERE {C("IdMensaje")} = ?";
        using var conexion = AppSession.CrearConexionEmpresa();
        conexion.Open();
        using var orden = Orden(conexion, sql, idMensaje);
        // COUNT(*) comes back as a provider-specific numeric type, so it is converted before the
        // comparison; any matching row means the message was already handled.
        return Convert.ToInt32(orden.ExecuteScalar(), CultureInfo.InvariantCulture) > 0;
    }

    public Int32 ContarMensajesDesde(String telefono, String? resultado, DateTime desde)
    {
        // Drops the fractional seconds but keeps Kind, so 10:15:30.750 becomes 10:15:30, the same
        // precision Registrar uses when it stores Fecha.
        var corte = new DateTime(desde.Year, desde.Month, desde.Day, desde.Hour, desde.Minute, desde.Second, desde.Kind);

        var builder = new System.Text.StringBuilder();
        builder.Append("SELECT COUNT(*) FROM ").Append(C("RegistroWhatsApp"))
            .Append(" WHERE ").Append(C("Telefono")).Append(" = ? AND ")
            .Append(C("Origen")).Append(" = ? AND ")
            .Append(C("Fecha")).Append(" >= ? AND ").Append(C("IdMensaje"))
            .Append(" IS NOT NULL");
        // The optional Resultado filter adds a fourth ? mark, which is why the command below binds
        // four values only when resultado is not null; rows without an IdMensaje are never
        // counted.
        if (resultado != null)
            builder.Append(" AND ").Append(C("Resultado")).Append(" = ?");
        var sql = builder.ToString();

        using var conexion = AppSession.CrearConexionEmpresa();
        conexion.Open();
        using var orden = resultado is null
            ? Orden(conexion, sql, telefono, "WhatsApp", corte)
            : Orden(conexion, sql, telefono, "WhatsApp", corte, resultado);
        return Convert.ToInt32(orden.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    public IReadOnlyList<ReciboPendiente> LeerRecibosPendientes(String codCliente)
    {
        ExigirCliente(codCliente);
        // LEFT JOIN porque un recibo sin factura asociada no debe quedarse
        // fuera de la lista. El NumFactura del recibo es texto y el de la factura un número: se
        // comparan los dos como texto.
        var sql = $"SELECT r.{C("NumFactura")}, f.{C("NumSerieFactura")}, r.{C("FechaVencimiento")}, r.{C("Importe")}, r.{C("CodMoneda")} " +
                  $"FROM {C("VenRecibos")} r LEFT JOIN {C("VenFacturas")} f " +
                  $"ON r.{C("Seccion")} = f.{C("Seccion")} AND {DbEngineHelper.ExpresionTextoTolerante("r." + C("NumFactura"))} = {DbEngineHelper.ExpresionTextoTolerante("f." + C("NumFactura"))} " +
                  $"WHERE r.{C("CodCliente")} = ? AND r.{C("Contabilizado")} = ?";
        var recibos = new List<ReciboPendiente>();
        using var conexion = AppSession.CrearConexionEmpresa();
        conexion.Open();
        // Only receipts with Contabilizado false count as pending.
        using var orden = Orden(conexion, sql, codCliente, false);
        using var lector = orden.ExecuteReader();
        while (lector.Read())
        {
            // Mismo número de presentación que en los demás documentos; si
            // el cruce con VenFacturas no encuentra serie, el interno vale
            // de respaldo.
            var inclusion = Texto(lector, 0);
            // When no invoice matches in the LEFT JOIN, the series is null, Texto turns it into
            // empty text, and the receipt's own number is shown instead.
            var serie = Texto(lector, 1);
            recibos.Add(new ReciboPendiente(
                inclusion, serie.Trim().Length == 0 ? inclusion : serie, Fecha(lector, 2),
                Numero(lector, 3) ?? 0, Texto(lector, 4)));
        }
        return recibos;
    }

    public IReadOnlyList<PedidoCliente> LeerPedidos(String codCliente)
    {
        ExigirCliente(codCliente);
        using var conexion = AppSession.CrearConexionEmpresa();
        conexion.Open();

        // Maps each trimmed (Numero, Seccion) pair to whether every line of that order has been
        // fully served.
        var asignado = new Dictionary<(String Numero, String Seccion), Boolean>();
        var sqlLineas = $"SELECT {C("Numero")}, {C("Seccion")}, {C("Cantidad")}, {C("CantidadServida")} " +
                        $"FROM {C("VenPrevLin")} WHERE {C("CodCliente")} = ?";
        using (var orden = Orden(conexion, sqlLineas, codCliente))
        using (var lector = orden.ExecuteReader())
        {
            while (lector.Read())
            {
                var clave = (Texto(lector, 0).Trim(), Texto(lector, 1).Trim());
                // A line counts as served when CantidadServida is at least Cantidad, with nulls
                // read as 0, so a line with both values null counts as served.
                var lineaServida = (Numero(lector, 3) ?? 0) >= (Numero(lector, 2) ?? 0);
                // A logical AND across the lines: the first line stores its own value, and each
                // later line keeps true only if all earlier lines were true. Lines that are
                // served, then not served, then served give true, then false, then false.
                asignado[clave] = lineaServida && (!asignado.TryGetValue(clave, out var ya) || ya);
            }
        }

        var pedidos = new List<PedidoCliente>();
        var sql = $"SELECT {C("Numero")}, {C("Seccion")}, {C("Fecha")}, {C("FechaEntrega")}, {C("Total")}, {C("CodMoneda")} " +
                  $"FROM {C("VenPrev")} WHERE {C("CodCliente")} = ? AND {C("Pedido")} = ?";
        // Both queries share the one connection opened above; the first reader is disposed by its
        // using block before this command runs.
        using (var orden = Orden(conexion, sql, codCliente, true))
        using (var lector = orden.ExecuteReader())
        {
            while (lector.Read())
            {
                var numero = Texto(lector, 0);
                // An order with no rows in VenPrevLin is missing from the dictionary and is
                // reported as not served.
                pedidos.Add(new PedidoCliente(
                    numero, Fecha(lector, 2), Fecha(lector, 3), Numero(lector, 4) ?? 0, Texto(lector, 5),
                    asignado.TryGetValue((numero.Trim(), Texto(lector, 1).Trim()), out var servido) && servido));
            }
        }
        return pedidos;
    }

    public Int32 ContarReenviosDesde(String telefono, DateTime desde)
    {
        var sql = $"SELECT COUNT(*) FROM {C("RegistroWhatsApp")} " +
                  $"WHERE {C("Telefono")} = ? AND {C("Resultado")} = ? AND {C("Fecha")} >= ?";

        using var conexion = AppSession.CrearConexionEmpresa();
        conexion.Open();
        // desde.Date counts from midnight of that day; a desde of 15:40 counts every forward since
        // 00:00, unlike ContarMensajesDesde, which keeps the time.
        using var orden = Orden(conexion, sql, telefono, "ReenvioEnviado", desde.Date);
        return Convert.ToInt32(orden.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    public void Registrar(RegistroSoporte registro)
    {
        // Twelve columns and twelve ? marks; the value array below must follow the same column
        // order.
        var sql = "INSERT INTO " + C("RegistroWhatsApp") + " (" +
                  C("IdRegistro") + ", " + C("Fecha") + ", " + C("Telefono") + ", " + C("CodCliente") + ", " +
                  C("CodContacto") + ", " + C("Mensaje") + ", " + C("Intencion") + ", " +
                  C("Resultado") + ", " + C("Documento") + ", " + C("CorreoDestino") + ", " +
                  C("Origen") + ", " + C("IdMensaje") + ") " +
                  "VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)";
        // Truncated to whole seconds with Kind kept, matching the cut-off that ContarMensajesDesde
        // compares against.
        var fecha = new DateTime(registro.Fecha.Year, registro.Fecha.Month, registro.Fecha.Day, registro.Fecha.Hour,
            registro.Fecha.Minute, registro.Fecha.Second, registro.Fecha.Kind);
        using var conexion = AppSession.CrearConexionEmpresa();
        conexion.Open();
        // The id is a new Guid in "N" format, 32 hex digits without hyphens; empty texts become
        // NULL through Vacio, and Origen is stored as given.
        using var orden = Orden(conexion, sql, new Object?[] {
            Guid.NewGuid().ToString("N"), fecha,
            Vacio(registro.Telefono), Vacio(registro.CodCliente), Vacio(registro.CodContacto),
            Vacio(registro.Mensaje), Vacio(registro.Intencion), Vacio(registro.Resultado), Vacio(registro.Documento),
            Vacio(registro.CorreoDestino), registro.Origen, Vacio(registro.IdMensaje)
        });
        // Anything other than exactly one inserted row is raised as an error, so a lost log entry
        // does not go unnoticed.
        if (orden.ExecuteNonQuery() != 1)
            throw new InvalidOperationException("El registro del soporte por WhatsApp no se ha guardado.");
    }

    /// <summary>
    /// Only a zero-length string becomes null, which Orden then binds as DBNull; whitespace-only
    /// text is stored unchanged.
    /// </summary>
    static Object? Vacio(String texto) =>
        texto.Length == 0
            ? null
            : texto;
    /// <summary>
    /// Any non-null value becomes invariant text, so a numeric NumFactura of 1532 reads as "1532",
    /// which is what lets mixed column types be compared and displayed alike.
    /// </summary>
    static String Texto(DbDataReader lector, Int32 i) => lector.IsDBNull(i) ? String.Empty : Convert.ToString(lector.GetValue(i), CultureInfo.InvariantCulture) ?? String.Empty;
    static Boolean Logico(DbDataReader lector, Int32 i) => !lector.IsDBNull(i) && Convert.ToBoolean(lector.GetValue(i), CultureInfo.InvariantCulture);
    static Decimal? Numero(DbDataReader lector, Int32 i) => lector.IsDBNull(i) ? null : Convert.ToDecimal(lector.GetValue(i), CultureInfo.InvariantCulture);
    /// <summary>
    /// Returns null unless the provider hands back an actual DateTime; a date stored as text is not
    /// parsed.
    /// </summary>
    static DateTime? Fecha(DbDataReader lector, Int32 i) => !lector.IsDBNull(i) && lector.GetValue(i) is DateTime valor ? valor : null;
}
