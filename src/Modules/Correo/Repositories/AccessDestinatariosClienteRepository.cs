/*
 * Looks up a customer's name and email, and the list of contacts with an email, for a given
 * customer code. Each public method opens its own company connection, finds the table by
 * case-insensitive name and picks the first existing column from a list of aliases, so the queries
 * follow whichever column names the schema uses. The summary tries Clientes first and falls back
 * to Proveedores. Errors never reach the caller: the summary becomes null and the contact list
 * keeps whatever was read before the failure.
 */
using SolvaDor.Modules.Correo.Models;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Services;
using System.Data.Common;

namespace SolvaDor.Modules.Correo.Repositories;

public sealed class AccessDestinatariosClienteRepository
{
    /// <summary>
    /// Every table and column name placed into the SQL text goes through this quoting, while the
    /// customer code itself is always sent as a parameter.
    /// </summary>
    private static string C(string identificador) => DbEngineHelper.Comillas(identificador);

    /// <summary>
    /// Obtiene el resumen de un cliente (Nombre y Email).
    /// Intenta primero la tabla Clientes y, si no se encuentra, la tabla Proveedores.
    /// </summary>
    public FichaClienteResumen? ObtenerFichaResumen(string codCliente)
    {
        // A blank or whitespace code returns null without opening a connection.
        if (string.IsNullOrWhiteSpace(codCliente)) return null;
        // Proveedores is queried whenever the Clientes lookup gives null: a missing code column,
        // no matching row, both fields blank, or any exception.
        return ObtenerFichaDeTabla(codCliente, "Clientes")
            ?? ObtenerFichaDeTabla(codCliente, "Proveedores");
    }

    private static FichaClienteResumen? ObtenerFichaDeTabla(string codCliente, string nombreTablaBase)
    {
        try
        {
            using var connection = AppSession.CrearConexionEmpresa();
            connection.Open();

            string nombreTabla = ResolverTabla(connection, nombreTablaBase);
            var campos = ObtenerCamposTabla(connection, nombreTabla);

            // The alias list also holds supplier column names, so the same lookup works on the
            // Proveedores table.
            string? campoCodigo = ResolverCampoOpcional(campos, "CodCliente", "CodigoCliente", "Cliente", "CodProveedor", "CodigoProveedor", "Proveedor");
            if (campoCodigo == null) return null;

            string? campoNombre = ResolverCampoOpcional(campos, "Nombre", "NombreFiscal", "RazonSocial");
            string? campoEmail = ResolverCampoOpcional(campos, "Mail", "eMail", "Email", "E-Mail", "mailEnvio");
            // At least one of the name or email columns must exist, otherwise there would be
            // nothing to select.
            if (campoNombre == null && campoEmail == null) return null;

            var columnas = new List<string>();
            if (campoNombre != null) columnas.Add(C(campoNombre));
            if (campoEmail != null) columnas.Add(C(campoEmail));

            using var command = connection.CreateCommand();
            // For example, with Nombre and Email found this gives SELECT quoted Nombre, quoted
            // Email FROM quoted Clientes WHERE quoted CodCliente = placeholder 1. Only the first
            // matching row is read.
            command.CommandText = $"SELECT {string.Join(", ", columnas)} FROM {C(nombreTabla)} WHERE {C(campoCodigo)} = {DbEngineHelper.Placeholder(1)}";
            DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(1), codCliente);

            using var reader = command.ExecuteReader();
            if (reader == null || !reader.Read()) return null;

            string? nombre = campoNombre != null ? LimpiarTexto(reader[campoNombre]?.ToString()) : null;
            string? email = campoEmail != null ? LimpiarTexto(reader[campoEmail]?.ToString()) : null;

            // A row whose name and email are both blank counts as not found, which lets the caller
            // fall back to the next table.
            if (nombre == null && email == null) return null;

            return new FichaClienteResumen { Nombre = nombre, Email = email };
        }
        catch
        {
            // Any failure, such as a table that does not exist, is reported as null and so also
            // triggers the fallback.
            return null;
        }
    }

    /// <summary>
    /// Whitespace-only text becomes null and other text is trimmed, so "  Ana  " becomes "Ana".
    /// </summary>
    private static string? LimpiarTexto(string? valor) => string.IsNullOrWhiteSpace(valor) ? null : valor.Trim();

    public List<ContactoCorreoDisponible> ObtenerContactos(string codCliente)
    {
        var contactos = new List<ContactoCorreoDisponible>();
        if (string.IsNullOrWhiteSpace(codCliente)) return contactos;

        try
        {
            using var connection = AppSession.CrearConexionEmpresa();
            connection.Open();
            string nombreTabla = ResolverTabla(connection, "ContactosClientes");
            var campos = ObtenerCamposTabla(connection, nombreTabla);
            string? campoCliente = ResolverCampoOpcional(campos, "CodCliente", "Cliente", "CodigoCliente");
            if (campoCliente == null) return contactos;

            // SELECT * is used because each field is then read by trying its aliases in Get.
            string sql = $"SELECT * FROM {C(nombreTabla)} WHERE {C(campoCliente)} = {DbEngineHelper.Placeholder(1)}";
            string? campoContacto = ResolverCampoOpcional(campos, "CodContacto", "CodigoContacto", "Contacto");
            // Rows are ordered by contact code only when such a column exists.
            if (campoContacto != null) sql += " ORDER BY " + C(campoContacto);

            using var command = connection.CreateCommand();
            command.CommandText = sql;
            DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(1), codCliente);

            using var reader = command.ExecuteReader();
            if (reader == null) return contactos;

            while (reader.Read())
            {
                string email = Get(reader, "eMail", "Email", "Mail", "E-Mail");
                // Rows without an email are skipped; the email is trimmed but the code and name
                // are kept as read.
                if (string.IsNullOrWhiteSpace(email)) continue;
                contactos.Add(new ContactoCorreoDisponible
                {
                    CodContacto = Get(reader, "CodContacto", "CodigoContacto", "Contacto"),
                    Nombre = Get(reader, "Nombre"),
                    Email = email.Trim()
                });
            }
        }
        catch
        {
            // Se ignoran errores y se devuelven los contactos leídos.
        }

        return contactos;
    }

    /// <summary>
    /// Tries each name in order. GetOrdinal throws IndexOutOfRangeException for a missing column,
    /// which moves on to the next alias, and an existing column holding NULL also moves on. Returns
    /// an empty string when no alias gives a value.
    /// </summary>
    private static string Get(DbDataReader reader, params string[] names)
    {
        foreach (var name in names)
        {
            try
            {
                int ordinal = reader.GetOrdinal(name);
                if (ordinal >= 0 && !reader.IsDBNull(ordinal))
                    return reader.GetValue(ordinal)?.ToString() ?? string.Empty;
            }
            catch (IndexOutOfRangeException)
            {
                // Probar el siguiente alias o nombre de columna.
            }
        }
        return string.Empty;
    }

    /// <summary>
    /// Returns the table name as the database spells it, or the given name unchanged when it is not
    /// listed.
    /// </summary>
    private static string ResolverTabla(System.Data.Common.DbConnection connection, string tableName)
    {
        return DbEngineHelper.ObtenerNombresTablas(connection)
            .FirstOrDefault(n => n.Equals(tableName, StringComparison.OrdinalIgnoreCase))
            ?? tableName;
    }

    private static HashSet<string> ObtenerCamposTabla(System.Data.Common.DbConnection connection, string tableName)
    {
        var campos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var columnas = DbEngineHelper.ObtenerColumnasTabla(connection, tableName);

        foreach (var columna in columnas.Keys)
        {
            campos.Add(columna);
        }

        return campos;
    }

    /// <summary>
    /// Alias order sets the priority, and the set's own spelling is returned for later quoting and
    /// reader lookups. For example, with columns {"EMAIL", "Mail"} and aliases Mail, eMail, the
    /// result is "Mail".
    /// </summary>
    private static string? ResolverCampoOpcional(HashSet<string> campos, params string[] aliases)
    {
        foreach (var alias in aliases)
        {
            var campo = campos.FirstOrDefault(c => c.Equals(alias, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(campo))
            {
                return campo;
            }
        }
        return null;
    }
}
