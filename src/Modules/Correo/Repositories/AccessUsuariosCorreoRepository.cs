/*
 * Reads and writes one mail account per user in the UsuariosCorreo table, on whichever engine
 * DbEngineHelper reports, either PostgreSQL or Access-style SQL. Every public call opens its own
 * connection, creates the table if it is missing, and then reads the table's actual column names.
 * All SQL is built from those names through alias lookup, so differences in column spelling and
 * case are absorbed. Reads tolerate missing columns and yield null or false for them. Writes
 * require every column they touch and throw otherwise. Passwords are protected before writing
 * unless they already look protected.
 */
using System.Data;
using System.Data.Common;
using SolvaDor.Modules.Correo.Models;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Correo;
namespace SolvaDor.Modules.Correo.Repositories;
public sealed class AccessUsuariosCorreoRepository
{
    /// <summary>
    /// This name is used both in the SQL and in the metadata lookups; the CREATE statements in
    /// AsegurarTabla spell it literally.
    /// </summary>
    private const string TablaUsuariosCorreo = "UsuariosCorreo";

    /// <summary>
    /// Every table and column name placed in SQL passes through here, so it gets the quoting of the
    /// active engine.
    /// </summary>
    private static string C(string identificador)
    {
        return DbEngineHelper.Comillas(identificador);
    }

    /// <summary>
    /// Returns null when no row matches. If several rows share the same CodUsuario, only the first
    /// one read is used.
    /// </summary>
    public CuentaCorreoUsuario? ObtenerPorUsuario(int codUsuario)
    {
        using var conexion = DbEngineHelper.CrearConexionPermisos();
        conexion.Open();

        // This must run before ObtenerCamposTabla, so that on first use the column lookup finds
        // the newly created table.
        AsegurarTabla(conexion);
        var campos = ObtenerCamposTabla(conexion, TablaUsuariosCorreo);

        // CodUsuario is the only column this read requires; ResolverCampo throws
        // InvalidOperationException if it is absent.
        var colCodUsuario = ResolverCampo(campos, "CodUsuario");
        var sql = $"SELECT * FROM {C(TablaUsuariosCorreo)} WHERE {C(colCodUsuario)} = {DbEngineHelper.Placeholder(1)}";

        using var cmd = conexion.CreateCommand();
        cmd.CommandText = sql;
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), codUsuario);

        using var reader = cmd.ExecuteReader();
        if (reader == null || !reader.Read())
            return null;

        // Each column is resolved optionally, so a missing column yields "" and the getter returns
        // null or false. The password is looked up under four names, tried in the order given. The
        // password is returned as stored, without unprotecting it. TipoAuth becomes "Manual" when
        // its column is missing or null.
        return new CuentaCorreoUsuario
        {
            CodUsuario = codUsuario,
            SmtpServer = GetStringOrNull(reader, ResolverCampoOpcional(campos, "SmtpServer")),
            PuertoSmtp = GetIntOrNull(reader, ResolverCampoOpcional(campos, "PuertoSmtp")),
            Ssl = GetBool(reader, ResolverCampoOpcional(campos, "Ssl")),
            DeNombre = GetStringOrNull(reader, ResolverCampoOpcional(campos, "DeNombre")),
            DeEmail = GetStringOrNull(reader, ResolverCampoOpcional(campos, "DeEmail")),
            Usuario = GetStringOrNull(reader, ResolverCampoOpcional(campos, "Usuario")),
            ContrasenaAlmacenada = GetStringOrNull(reader, ResolverCampoOpcional(campos, "ContrasenaCifrada", "Contrasena", "Contraseña", "Password")),
            CcEmail = GetStringOrNull(reader, ResolverCampoOpcional(campos, "CcEmail")),
            BccEmail = GetStringOrNull(reader, ResolverCampoOpcional(campos, "BccEmail")),
            Firma = GetStringOrNull(reader, ResolverCampoOpcional(campos, "Firma")),
            AcuseDeRecibo = GetBool(reader, ResolverCampoOpcional(campos, "AcuseDeRecibo")),
            TipoAuth = GetStringOrNull(reader, ResolverCampoOpcional(campos, "TipoAuth")) ?? "Manual",
            RefreshTokenCifrado = GetStringOrNull(reader, ResolverCampoOpcional(campos, "RefreshTokenCifrado", "RefreshToken")),
            FechaCaducidadToken = GetDateOrNull(reader, ResolverCampoOpcional(campos, "FechaCaducidadToken"))
        };
    }

    /// <summary>
    /// Performs an upsert keyed on CodUsuario: it counts the matching rows, then runs an UPDATE or
    /// an INSERT. Unlike the read, every written column must exist or ResolverCampo throws.
    /// TipoAuth and the token fields are not part of either statement.
    /// </summary>
    public void Guardar(CuentaCorreoUsuario cuenta)
    {
        var contrasenaAGuardar = cuenta.ContrasenaAlmacenada;
        // A null or empty password is written unchanged, and null becomes DBNull. A value that is
        // already protected is not protected again, so an account loaded by ObtenerPorUsuario can
        // be saved back as it is.
        if (!string.IsNullOrEmpty(contrasenaAGuardar)
            && !CredencialCorreoProtector.EstaCifrado(contrasenaAGuardar))
        {
            contrasenaAGuardar = CredencialCorreoProtector.Proteger(contrasenaAGuardar);
        }

        using var conexion = DbEngineHelper.CrearConexionPermisos();
        conexion.Open();

        AsegurarTabla(conexion);
        var campos = ObtenerCamposTabla(conexion, TablaUsuariosCorreo);

        var colCodUsuario = ResolverCampo(campos, "CodUsuario");
        var colContrasena = ResolverCampo(campos, "ContrasenaCifrada", "Contrasena", "Contraseña", "Password");

        // ¿Ya existe fila para este usuario?
        bool existe;
        using (var cmdExiste = conexion.CreateCommand())
        {
            cmdExiste.CommandText = $"SELECT COUNT(*) FROM {C(TablaUsuariosCorreo)} WHERE {C(colCodUsuario)} = {DbEngineHelper.Placeholder(1)}";
            DbEngineHelper.AgregarParametro(cmdExiste, DbEngineHelper.NombreParametro(1), cuenta.CodUsuario);
            var resultado = cmdExiste.ExecuteScalar();
            // ExecuteScalar can return null or DBNull, and the count's numeric type varies by
            // engine, hence Convert.ToInt32.
            existe = resultado != null && resultado != DBNull.Value && Convert.ToInt32(resultado) > 0;
        }

        if (existe)
        {
            // Placeholders 1 to 11 must follow the parameter order of AgregarParametrosCuenta, and
            // placeholder 12 is the WHERE key. Reordering a SET line without reordering the
            // parameters would store values in the wrong columns.
            var sqlUpdate = $@"UPDATE {C(TablaUsuariosCorreo)} SET
                {C(ResolverCampo(campos, "SmtpServer"))} = {DbEngineHelper.Placeholder(1)},
                {C(ResolverCampo(campos, "PuertoSmtp"))} = {DbEngineHelper.Placeholder(2)},
                {C(ResolverCampo(campos, "Ssl"))} = {DbEngineHelper.Placeholder(3)},
                {C(ResolverCampo(campos, "DeNombre"))} = {DbEngineHelper.Placeholder(4)},
                {C(ResolverCampo(campos, "DeEmail"))} = {DbEngineHelper.Placeholder(5)},
                {C(ResolverCampo(campos, "Usuario"))} = {DbEngineHelper.Placeholder(6)},
                {C(colContrasena)} = {DbEngineHelper.Placeholder(7)},
                {C(ResolverCampo(campos, "CcEmail"))} = {DbEngineHelper.Placeholder(8)},
                {C(ResolverCampo(campos, "BccEmail"))} = {DbEngineHelper.Placeholder(9)},
                {C(ResolverCampo(campos, "Firma"))} = {DbEngineHelper.Placeholder(10)},
                {C(ResolverCampo(campos, "AcuseDeRecibo"))} = {DbEngineHelper.Placeholder(11)}
                WHERE {C(colCodUsuario)} = {DbEngineHelper.Placeholder(12)}";
            using var cmdUpdate = conexion.CreateCommand();
            cmdUpdate.CommandText = sqlUpdate;
            AgregarParametrosCuenta(cmdUpdate, cuenta, contrasenaAGuardar);
            // The key is added after the eleven account values so that its name matches
            // Placeholder(12); providers that bind by position also depend on this order.
            DbEngineHelper.AgregarParametro(cmdUpdate, DbEngineHelper.NombreParametro(12), cuenta.CodUsuario);
            cmdUpdate.ExecuteNonQuery();
        }
        else
        {
            // CodUsuario takes placeholder 1 and the account values take 2 to 12.
            // Enumerable.Range(1, 12) yields exactly those twelve placeholders.
            var sqlInsert = $@"INSERT INTO {C(TablaUsuariosCorreo)}
                ({C(colCodUsuario)}, {C(ResolverCampo(campos, "SmtpServer"))}, {C(ResolverCampo(campos, "PuertoSmtp"))},
                 {C(ResolverCampo(campos, "Ssl"))}, {C(ResolverCampo(campos, "DeNombre"))}, {C(ResolverCampo(campos, "DeEmail"))},
                 {C(ResolverCampo(campos, "Usuario"))}, {C(colContrasena)},
                 {C(ResolverCampo(campos, "CcEmail"))}, {C(ResolverCampo(campos, "BccEmail"))}, {C(ResolverCampo(campos, "Firma"))},
                 {C(ResolverCampo(campos, "AcuseDeRecibo"))})
                VALUES ({string.Join(", ", Enumerable.Range(1, 12).Select(DbEngineHelper.Placeholder))})";
            using var cmdInsert = conexion.CreateCommand();
            cmdInsert.CommandText = sqlInsert;
            DbEngineHelper.AgregarParametro(cmdInsert, DbEngineHelper.NombreParametro(1), cuenta.CodUsuario);
            // Starting at 2 shifts the eleven parameter names to 2 through 12, continuing after
            // CodUsuario.
            AgregarParametrosCuenta(cmdInsert, cuenta, contrasenaAGuardar, indiceInicial: 2);
            cmdInsert.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Adds eleven parameters in a fixed order, incrementing the index after each one; for example,
    /// indiceInicial 1 produces names 1 to 11. Null strings and a null port are sent as
    /// DBNull.Value. Ssl and AcuseDeRecibo are sent as plain booleans.
    /// </summary>
    private static void AgregarParametrosCuenta(DbCommand cmd, CuentaCorreoUsuario cuenta, string? contrasenaAGuardar, int indiceInicial = 1)
    {
        var i = indiceInicial;
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(i++), cuenta.SmtpServer ?? (object)DBNull.Value);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(i++), cuenta.PuertoSmtp.HasValue ? cuenta.PuertoSmtp.Value : (object)DBNull.Value);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(i++), cuenta.Ssl);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(i++), cuenta.DeNombre ?? (object)DBNull.Value);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(i++), cuenta.DeEmail ?? (object)DBNull.Value);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(i++), cuenta.Usuario ?? (object)DBNull.Value);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(i++), contrasenaAGuardar ?? (object)DBNull.Value);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(i++), cuenta.CcEmail ?? (object)DBNull.Value);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(i++), cuenta.BccEmail ?? (object)DBNull.Value);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(i++), cuenta.Firma ?? (object)DBNull.Value);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(i++), cuenta.AcuseDeRecibo);
    }

    /// <summary>
    /// Does nothing when the table already exists, compared case-insensitively. Otherwise it
    /// creates the table with DDL for the active engine and then calls
    /// CatalogoDeLaBaseDatos.OlvidarLaBaseDatos with the connection string.
    /// </summary>
    private static void AsegurarTabla(DbConnection connection)
    {
        if (ExisteTabla(connection, TablaUsuariosCorreo))
            return;

        // Both branches create the same column names, with an auto-numbered Id (SERIAL or
        // COUNTER). They differ only in quoting and in type names. CodUsuario has no uniqueness
        // constraint; Guardar's count check is what keeps it to one row per user.
        var sql = DbEngineHelper.EsPostgres
            ? @"CREATE TABLE ""UsuariosCorreo"" (
            ""Id"" SERIAL PRIMARY KEY,
            ""CodUsuario"" INTEGER,
            ""SmtpServer"" VARCHAR(255),
            ""PuertoSmtp"" INTEGER,
            ""Ssl"" BOOLEAN,
            ""DeNombre"" VARCHAR(100),
            ""DeEmail"" VARCHAR(255),
            ""Usuario"" VARCHAR(255),
            ""ContrasenaCifrada"" VARCHAR(500),
            ""CcEmail"" VARCHAR(255),
            ""BccEmail"" VARCHAR(255),
            ""Firma"" TEXT,
            ""AcuseDeRecibo"" BOOLEAN,
            ""TipoAuth"" VARCHAR(20),
            ""RefreshTokenCifrado"" VARCHAR(1000),
            ""FechaCaducidadToken"" TIMESTAMP
        )"
            : @"CREATE TABLE [UsuariosCorreo] (
            [Id] COUNTER PRIMARY KEY,
            [CodUsuario] LONG,
            [SmtpServer] TEXT(255),
            [PuertoSmtp] LONG,
            [Ssl] YESNO,
            [DeNombre] TEXT(100),
            [DeEmail] TEXT(255),
            [Usuario] TEXT(255),
            [ContrasenaCifrada] TEXT(500),
            [CcEmail] TEXT(255),
            [BccEmail] TEXT(255),
            [Firma] MEMO,
            [AcuseDeRecibo] YESNO,
            [TipoAuth] TEXT(20),
            [RefreshTokenCifrado] TEXT(1000),
            [FechaCaducidadToken] DATETIME
        )";

        using var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
        CatalogoDeLaBaseDatos.OlvidarLaBaseDatos(connection.ConnectionString);
    }

    private static bool ExisteTabla(DbConnection connection, string tableName)
    {
        return DbEngineHelper.ObtenerNombresTablas(connection)
            .Any(n => n.Equals(tableName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Only the column names are kept, from the keys of the helper's result. The case-insensitive
    /// comparer makes later lookups ignore case.
    /// </summary>
    private static HashSet<string> ObtenerCamposTabla(DbConnection connection, string tableName)
    {
        var columnas = DbEngineHelper.ObtenerColumnasTabla(connection, tableName);
        var campos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var col in columnas.Keys)
        {
            campos.Add(col);
        }

        return campos;
    }

    /// <summary>
    /// Throws InvalidOperationException listing every alias when none is present; Guardar uses it
    /// for required columns.
    /// </summary>
    private static string ResolverCampo(HashSet<string> campos, params string[] aliases)
    {
        var resuelto = ResolverCampoOpcional(campos, aliases);
        if (string.IsNullOrWhiteSpace(resuelto))
        {
            throw new InvalidOperationException(
                "No se encontró ninguno de estos campos en UsuariosCorreo: " + string.Join(", ", aliases));
        }

        return resuelto;
    }

    /// <summary>
    /// Aliases are tried in order, and the first present one wins, returned in the spelling stored
    /// in the table. For example, with columns "contraseña" and "Password", the aliases
    /// ContrasenaCifrada, Contrasena, Contraseña, Password resolve to "contraseña". Returns "" when
    /// none match.
    /// </summary>
    private static string ResolverCampoOpcional(HashSet<string> campos, params string[] aliases)
    {
        foreach (var alias in aliases)
        {
            var resuelto = campos.FirstOrDefault(c => c.Equals(alias, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(resuelto))
            {
                return resuelto;
            }
        }

        return "";
    }

    /// <summary>
    /// An empty field name gives null, which is how a missing column reaches the typed getters.
    /// DBNull gives null, and any exception from the indexer is swallowed into null.
    /// </summary>
    private static string? GetStringOrNull(DbDataReader reader, string fieldName)
    {
        if (string.IsNullOrWhiteSpace(fieldName))
            return null;
        try
        {
            var value = reader[fieldName];
            return value == DBNull.Value ? null : value.ToString();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Parses the value's text, so "587" gives 587, while null or non-integer text such as "587.0"
    /// gives null.
    /// </summary>
    private static int? GetIntOrNull(DbDataReader reader, string fieldName)
    {
        var s = GetStringOrNull(reader, fieldName);
        return int.TryParse(s, out var v) ? v : null;
    }

    /// <summary>
    /// Parses the value's string form with the current culture; unparseable or missing values give
    /// null.
    /// </summary>
    private static DateTime? GetDateOrNull(DbDataReader reader, string fieldName)
    {
        var s = GetStringOrNull(reader, fieldName);
        return DateTime.TryParse(s, out var v) ? v : null;
    }

    /// <summary>
    /// Text is trimmed first, and empty or missing values are false. Boolean text parses directly.
    /// Integers are true when non-zero, so "-1" gives true and "0" gives false. Remaining text is
    /// true only for Sí, Si or Yes, ignoring case.
    /// </summary>
    private static bool GetBool(DbDataReader reader, string fieldName)
    {
        var s = (GetStringOrNull(reader, fieldName) ?? "").Trim();
        if (string.IsNullOrWhiteSpace(s))
            return false;
        if (bool.TryParse(s, out var b))
            return b;
        if (int.TryParse(s, out var i))
            return i != 0;
        return s.Equals("Sí", StringComparison.OrdinalIgnoreCase)
            || s.Equals("Si", StringComparison.OrdinalIgnoreCase)
            || s.Equals("Yes", StringComparison.OrdinalIgnoreCase)
            || s.Equals("True", StringComparison.OrdinalIgnoreCase);
    }
}
