/*
 * Reads and writes the security tables Usuarios, Empresas and Permisos through connections from
 * DbEngineHelper.CrearConexionPermisos, with quoting, placeholders and parameter names taken from
 * DbEngineHelper for the configured AppConfig.Motor. Every public method opens its own connection,
 * resolves the real table name and column set, then maps each logical field to the first alias the
 * table actually has. This lets the same code run against tables whose column spellings differ.
 * Values are read through tolerant helpers that turn nulls, absent columns and read errors into
 * "", 0 or false. Inserts and updates build an ordered list of (column, value) pairs, so
 * placeholder i always pairs with parameter i.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using SolvaDor.Modules.Seguridad.Models;
using SolvaDor.Modules.Tablas.Configuracion.Services;
using SolvaDor.Shared.Config;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Models;
using SolvaDor.Shared.Seguridad;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Seguridad.Repositories;

/// <summary>
/// Acceso a las tablas de permisos del formulario maestro de seguridad (Usuarios, Empresas,
/// Permisos). Los nombres de columna se resuelven de forma tolerante (ignorando mayúsculas)
/// y contra el esquema real de la tabla.
/// </summary>
public class PermisosRepository
{
    /// <summary>
    /// Valida un usuario contra la tabla <c>Usuarios</c>.
    /// </summary>
    public AppUser? ValidarUsuario(string usuario, string password)
    {
        // A blank or whitespace user name returns null before any connection is opened, the same
        // result as an unknown user.
        if (string.IsNullOrWhiteSpace(usuario))
        {
            return null;
        }

        // The connection stays open for the whole method because a plain-text password migration
        // reuses it after the read.
        using var connection = DbEngineHelper.CrearConexionPermisos();
        connection.Open();

        // ResolverTabla throws InvalidOperationException when the table does not exist, so a
        // missing table surfaces as an exception rather than a failed login.
        string tabla = ResolverTabla(connection, "Usuarios");
        var campos = ObtenerCamposTabla(connection, tabla);

        // The Usuario column is mandatory and ResolverCampo throws if absent; the password column
        // is optional and resolves to "" when none of the aliases match.
        string campoUsuario = ResolverCampo(campos, "Usuario");
        string campoPassword = ResolverCampoOpcional(campos, "Contraseña", "Contrasena", "Password");
        bool esPostgres = AppConfig.Motor == MotorBaseDatos.Postgres;
        // Despite its name, predicadoTopPostgres holds "TOP 1 " only when the engine is not
        // Postgres, while Postgres gets a trailing LIMIT 1 instead. For Postgres the text ends
        // "WHERE <col> = <placeholder 1> LIMIT 1"; for other engines it starts "SELECT TOP 1 *".
        string predicadoTopPostgres = esPostgres ? "" : "TOP 1 ";
        string limitePostgres = esPostgres ? " LIMIT 1" : "";
        string sql = $"SELECT {predicadoTopPostgres}* FROM {DbEngineHelper.Comillas(tabla, AppConfig.Motor)} " +
                     $"WHERE {DbEngineHelper.Comillas(campoUsuario, AppConfig.Motor)} = {DbEngineHelper.Placeholder(1, AppConfig.Motor)}{limitePostgres}";
        // IdUsuario con su grafía real si la tabla lo trae.
        string campoId = ResolverCampoOpcional(campos, "IdUsuario");

        // Declared outside the using block so the values survive after the reader is disposed. The
        // reader must be closed before MigrarContrasenaAHash runs a second command on the same
        // connection.
        string contrasenaAlmacenada;
        AppUser? resultado;
        using (DbCommand command = connection.CreateCommand())
        {
            command.CommandText = sql;
            // The typed name is trimmed before it becomes parameter 1; the returned Usuario is the
            // value stored in the row, not the typed one.
            DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(1), usuario.Trim());

            using DbDataReader reader = command.ExecuteReader();
            // No matching row returns null, the same as a wrong password, so callers cannot tell
            // the two apart.
            if (!reader.Read())
            {
                return null;
            }

            // When the table has no password column the stored password is taken as "".
            contrasenaAlmacenada = campoPassword == "" ? "" : GetString(reader, campoPassword);
            // Each optional field is resolved by alias here; a column that does not exist resolves
            // to "", which the Get helpers turn into "", false or 0. IdUsuario becomes 0 when the
            // table has no IdUsuario column.
            resultado = new AppUser
            {
                IdUsuario = GetInt(reader, campoId),
                Usuario = GetString(reader, campoUsuario),
                Administrador = GetBool(reader, ResolverCampoOpcional(campos, "Administrac", "Administrador", "Admin")),
                Idioma = GetString(reader, ResolverCampoOpcional(campos, "Idioma")),
                Impresoras = GetBool(reader, ResolverCampoOpcional(campos, "Impresoras", "Impresorasl")),
                CodAlmacen = GetString(reader, ResolverCampoOpcional(campos, "CodAlmacen", "CodAlmacer"))
            };
        }

        // La contraseña puede estar guardada como hash o, en instalaciones viejas, en
        // claro. Si está en claro y coincide, se migra a hash en la misma conexión.
        if (PasswordHasher.EsHash(contrasenaAlmacenada))
        {
            // A stored hash is checked only through PasswordHasher.Verificar and is never
            // rewritten here.
            return PasswordHasher.Verificar(password, contrasenaAlmacenada) ? resultado : null;
        }

        // Plain-text comparison is ordinal and case-sensitive, so "Secret" against a stored
        // "secret" returns null. A null on either side is treated as "".
        if (!string.Equals(contrasenaAlmacenada ?? "", password ?? "", StringComparison.Ordinal))
        {
            return null;
        }

        // The password is migrated only when there is a non-empty stored value, a password column
        // and a positive id. The UPDATE locates the row by IdUsuario, so an id of 0 would leave it
        // with no usable key.
        if (!string.IsNullOrEmpty(contrasenaAlmacenada) && campoPassword != "" && resultado.IdUsuario > 0)
        {
            // Any failure while migrating is swallowed and the user is still returned, so a
            // read-only or locked table does not block login.
            try
            {
                MigrarContrasenaAHash(connection, tabla, campoId, campoPassword, resultado.IdUsuario, contrasenaAlmacenada);
            }
            catch
            {
                // Si no se puede migrar ahora, el login sigue siendo válido.
            }
        }

        return resultado;
    }

    /// <summary>
    /// Replaces one user's password column with PasswordHasher.Hash of the plain text, locating the
    /// row by the id column, on the caller's already open connection.
    /// </summary>
    private static void MigrarContrasenaAHash(DbConnection connection, string tabla, string campoId, string campoPassword, int idUsuario, string contrasenaEnClaro)
    {
        string hash = PasswordHasher.Hash(contrasenaEnClaro);
        // An empty hash leaves the stored plain-text value untouched.
        if (hash == "")
        {
            return;
        }

        // Before writing, asks DbEngineHelper to make the password column able to hold 100
        // characters, so a short legacy column can receive the hash.
        DbEngineHelper.AsegurarLongitudCampoTexto(connection, tabla, campoPassword, 100, AppConfig.Motor);
        using DbCommand command = connection.CreateCommand();
        command.CommandText = $"UPDATE {DbEngineHelper.Comillas(tabla, AppConfig.Motor)} SET {DbEngineHelper.Comillas(campoPassword, AppConfig.Motor)} = {DbEngineHelper.Placeholder(1, AppConfig.Motor)} " +
                              $"WHERE {DbEngineHelper.Comillas(campoId, AppConfig.Motor)} = {DbEngineHelper.Placeholder(2, AppConfig.Motor)}";
        // The hash is parameter 1 and the id is parameter 2, matching the placeholder order in the
        // SET and WHERE clauses.
        DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(1), hash);
        DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(2), idUsuario);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Lee todas las empresas de la tabla <c>Empresas</c>, en el orden en que estén (alfabético
    /// por código si la tabla lo tiene).
    /// </summary>
    public List<EmpresaInfo> ObtenerEmpresas()
    {
        using var connection = DbEngineHelper.CrearConexionPermisos();
        connection.Open();

        string tabla = ResolverTabla(connection, "Empresas");
        var campos = ObtenerCamposTabla(connection, tabla);

        // "Código" con tilde incluido: la comparación ignora mayúsculas pero no acentos.
        string campoCodigo = ResolverCampoOpcional(campos, "CodEmpresa", "CodEmp", "Codigo", "Código", "Code", "Cod");
        // The Empresa name column is mandatory; ResolverCampo throws listing the alias when it is
        // missing.
        string campoNombre = ResolverCampo(campos, "Empresa");
        string campoPath = ResolverCampoOpcional(campos, "Path", "PathFicheros", "Path ficheros", "Ruta", "Carpeta");
        string campoBdPostgres = ResolverCampoOpcional(campos, "BaseDatosPostgres", "BaseDatosPg", "BaseDatos");
        string campoMotor = ResolverCampoOpcional(campos, "Motor", "MotorBD", "MotorBaseDatos");

        // ORDER BY is added only when a code column was found; otherwise rows come back in
        // whatever order the engine returns them.
        string sql = "SELECT * FROM " + DbEngineHelper.Comillas(tabla, AppConfig.Motor);
        if (!string.IsNullOrWhiteSpace(campoCodigo))
        {
            sql += " ORDER BY " + DbEngineHelper.Comillas(campoCodigo, AppConfig.Motor);
        }

        using DbCommand command = connection.CreateCommand();
        command.CommandText = sql;

        using DbDataReader reader = command.ExecuteReader();
        var resultado = new List<EmpresaInfo>();
        // Numero is a 1-based position in read order, not a stored value: the third row read gets
        // Numero 3.
        int numero = 1;
        while (reader.Read())
        {
            // With no motor column every company takes AppConfig.Motor; otherwise the stored
            // number goes through MotorDesdeNumero.
            resultado.Add(new EmpresaInfo
            {
                Numero = numero++,
                Codigo = GetString(reader, campoCodigo),
                NombreEmpresa = GetString(reader, campoNombre),
                PathFicheros = GetString(reader, campoPath),
                BaseDatosPostgres = GetString(reader, campoBdPostgres),
                Motor = campoMotor == "" ? AppConfig.Motor : MotorDesdeNumero(GetInt(reader, campoMotor))
            });
        }

        return resultado;
    }

    /// <summary>
    /// Maps the stored engine number: 1 gives Access, 2 gives Postgres, and anything else,
    /// including the 0 that GetInt returns for null or non-numeric text, falls back to
    /// AppConfig.Motor.
    /// </summary>
    private static MotorBaseDatos MotorDesdeNumero(int numero) =>
        numero switch
        {
            1 => MotorBaseDatos.Access,
            2 => MotorBaseDatos.Postgres,
            _ => AppConfig.Motor
        };

    /// <summary>
    /// Inverse of MotorDesdeNumero for writing: Postgres becomes 2 and every other engine becomes
    /// 1, so Access round-trips as 1 and reads back as Access.
    /// </summary>
    private static int NumeroDesdeMotor(MotorBaseDatos motor) =>
        motor == MotorBaseDatos.Postgres ? 2 : 1;

    /// <summary>
    /// Da de alta una empresa en la tabla <c>Empresas</c>. Lanza <see cref="InvalidOperationException"/>
    /// si ya existe una con el mismo código, para que el formulario pueda decírselo al usuario.
    /// </summary>
    /// <remarks>
    /// Responde true cuando la tabla tiene columna de motor y por tanto se ha grabado el motor
    /// de la empresa nueva.
    /// </remarks>
    public bool CrearEmpresa(EmpresaInfo nueva)
    {
        using var connection = DbEngineHelper.CrearConexionPermisos();
        connection.Open();

        string tabla = ResolverTabla(connection, "Empresas");
        var campos = ObtenerCamposTabla(connection, tabla);

        string campoCodigo = ResolverCampoOpcional(campos, "CodEmpresa", "CodEmp", "Codigo", "Código", "Code", "Cod");
        string campoNombre = ResolverCampo(campos, "Empresa");
        string campoPath = ResolverCampoOpcional(campos, "Path", "PathFicheros", "Path ficheros", "Ruta", "Carpeta");
        // Las columnas de base de datos Postgres y de motor son opcionales: las tablas que no
        // las tengan se siguen tolerando.
        string campoBdPostgres = ResolverCampoOpcional(campos, "BaseDatosPostgres", "BaseDatosPg", "BaseDatos");
        string campoMotor = ResolverCampoOpcional(campos, "Motor", "MotorBD", "MotorBaseDatos");

        // The code column is required here because it drives both the duplicate check and the
        // inserted key.
        if (campoCodigo == "")
        {
            throw new InvalidOperationException("La tabla Empresas no tiene ningún campo de código de empresa reconocible.");
        }

        // Comprueba que no exista ya una empresa con ese código.
        string sqlExiste = $"SELECT {DbEngineHelper.Comillas(campoCodigo, AppConfig.Motor)} FROM {DbEngineHelper.Comillas(tabla, AppConfig.Motor)} " +
                           $"WHERE {DbEngineHelper.Comillas(campoCodigo, AppConfig.Motor)} = {DbEngineHelper.Placeholder(1, AppConfig.Motor)}";
        // The duplicate check runs as its own SELECT, and its reader is disposed before the INSERT
        // command is created on the same connection.
        using (DbCommand existe = connection.CreateCommand())
        {
            existe.CommandText = sqlExiste;
            DbEngineHelper.AgregarParametro(existe, DbEngineHelper.NombreParametro(1), nueva.Codigo);
            using DbDataReader reader = existe.ExecuteReader();
            if (reader.Read())
            {
                // The message carries the code so the form can show it directly.
                throw new InvalidOperationException($"Ya existe una empresa con el código \"{nueva.Codigo}\".");
            }
        }

        // Code and name are always written; path, Postgres database and motor are appended only
        // when resolved, so the list holds two to five pairs. A table with a path and motor column
        // but no Postgres database column gives four pairs and placeholders 1 to 4.
        var columnas = new List<(string Campo, object Valor)>
        {
            (campoCodigo, nueva.Codigo),
            (campoNombre, nueva.NombreEmpresa)
        };
        if (campoPath != "")
        {
            columnas.Add((campoPath, nueva.PathFicheros));
        }
        if (campoBdPostgres != "")
        {
            columnas.Add((campoBdPostgres, nueva.BaseDatosPostgres));
        }
        if (campoMotor != "")
        {
            // The engine is stored as its number from NumeroDesdeMotor, not as the enum value.
            columnas.Add((campoMotor, NumeroDesdeMotor(nueva.Motor)));
        }

        // Ensancha las columnas de texto que se hayan quedado cortas para los valores a grabar.
        foreach (var (campo, valor) in columnas)
        {
            // Only non-empty strings trigger the length check, with their own length; the numeric
            // motor value and empty texts are skipped.
            if (valor is string texto && texto.Length > 0)
            {
                DbEngineHelper.AsegurarLongitudCampoTexto(connection, tabla, campo, texto.Length, AppConfig.Motor);
            }
        }

        // Columns and placeholders are built from the same list in the same order, so the n-th
        // column always gets placeholder n.
        string listaColumnas = string.Join(", ", columnas.Select(c => DbEngineHelper.Comillas(c.Campo, AppConfig.Motor)));
        string listaValores = string.Join(", ", Enumerable.Range(1, columnas.Count).Select(i => DbEngineHelper.Placeholder(i, AppConfig.Motor)));

        using DbCommand command = connection.CreateCommand();
        command.CommandText = $"INSERT INTO {DbEngineHelper.Comillas(tabla, AppConfig.Motor)} ({listaColumnas}) VALUES ({listaValores})";

        for (int i = 0; i < columnas.Count; i++)
        {
            // Parameter names are 1-based to match the placeholders generated from
            // Enumerable.Range(1, Count).
            DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(i + 1), columnas[i].Valor);
        }

        command.ExecuteNonQuery();
        // La nueva empresa tiene que aparecer al instante sin esperar a que caduque la caché
        // de los obligados de la instalación.
        ObligadosDeLaInstalacion.Olvidar();
        // True means the table has a motor column, so the chosen engine was stored along with the
        // company.
        return campoMotor != "";
    }

    /// <summary>
    /// Graba los datos editables de una empresa existente, localizándola por código.
    /// El código no se modifica (es la clave de correlación con el resto de tablas). Lanza
    /// <see cref="InvalidOperationException"/> si la empresa ya no existe.
    /// Responde true cuando la tabla tiene columna de motor y por tanto se ha grabado el motor.
    /// </summary>
    public bool ActualizarEmpresa(EmpresaInfo empresa)
    {
        // A null argument throws ArgumentNullException and a blank code throws
        // InvalidOperationException, both before any connection is opened.
        ArgumentNullException.ThrowIfNull(empresa);
        if (string.IsNullOrWhiteSpace(empresa.Codigo))
        {
            throw new InvalidOperationException("No se puede modificar una empresa sin código.");
        }

        using var connection = DbEngineHelper.CrearConexionPermisos();
        connection.Open();

        string tabla = ResolverTabla(connection, "Empresas");
        var campos = ObtenerCamposTabla(connection, tabla);

        string campoCodigo = ResolverCampoOpcional(campos, "CodEmpresa", "CodEmp", "Codigo", "Código", "Code", "Cod");
        string campoNombre = ResolverCampo(campos, "Empresa");
        string campoPath = ResolverCampoOpcional(campos, "Path", "PathFicheros", "Path ficheros", "Ruta", "Carpeta");
        string campoBdPostgres = ResolverCampoOpcional(campos, "BaseDatosPostgres", "BaseDatosPg", "BaseDatos");
        string campoMotor = ResolverCampoOpcional(campos, "Motor", "MotorBD", "MotorBaseDatos");

        if (campoCodigo == "")
        {
            throw new InvalidOperationException("La tabla Empresas no tiene ningún campo de código de empresa reconocible.");
        }

        // The code is deliberately left out of SET because it is the WHERE key; the name is always
        // written and the optional columns follow the same rules as in CrearEmpresa.
        var columnas = new List<(string Campo, object Valor)>
        {
            (campoNombre, empresa.NombreEmpresa)
        };
        if (campoPath != "")
        {
            columnas.Add((campoPath, empresa.PathFicheros));
        }
        if (campoBdPostgres != "")
        {
            columnas.Add((campoBdPostgres, empresa.BaseDatosPostgres));
        }
        if (campoMotor != "")
        {
            columnas.Add((campoMotor, NumeroDesdeMotor(empresa.Motor)));
        }

        foreach (var (campo, valor) in columnas)
        {
            if (valor is string texto && texto.Length > 0)
            {
                DbEngineHelper.AsegurarLongitudCampoTexto(connection, tabla, campo, texto.Length, AppConfig.Motor);
            }
        }

        // With name, path and motor this produces three assignments using placeholders 1 to 3, and
        // the WHERE clause then uses placeholder 4 for the code.
        string sets = string.Join(", ", columnas.Select((c, i) =>
            $"{DbEngineHelper.Comillas(c.Campo, AppConfig.Motor)} = {DbEngineHelper.Placeholder(i + 1, AppConfig.Motor)}"));

        using DbCommand command = connection.CreateCommand();
        command.CommandText = $"UPDATE {DbEngineHelper.Comillas(tabla, AppConfig.Motor)} SET {sets} " +
                              $"WHERE {DbEngineHelper.Comillas(campoCodigo, AppConfig.Motor)} = {DbEngineHelper.Placeholder(columnas.Count + 1, AppConfig.Motor)}";

        for (int i = 0; i < columnas.Count; i++)
        {
            DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(i + 1), columnas[i].Valor);
        }
        // The code is bound last, with index Count + 1, matching the WHERE placeholder built
        // above.
        DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(columnas.Count + 1), empresa.Codigo);

        // Zero affected rows means no row has that code, which is reported as an exception instead
        // of a silent no-op.
        if (command.ExecuteNonQuery() == 0)
        {
            throw new InvalidOperationException($"No se ha encontrado la empresa con código \"{empresa.Codigo}\" en el catálogo.");
        }

        return campoMotor != "";
    }

    /// <summary>
    /// Borra una empresa de la tabla <c>Empresas</c>, localizándola por código. Es la contraparte
    /// de <see cref="CrearEmpresa"/>.
    /// </summary>
    public void BorrarEmpresa(string codigoEmpresa)
    {
        using var connection = DbEngineHelper.CrearConexionPermisos();
        connection.Open();

        string tabla = ResolverTabla(connection, "Empresas");
        // Only the code column is needed to delete, so the other Empresas columns are not
        // resolved.
        string campoCodigo = ResolverCampoOpcional(ObtenerCamposTabla(connection, tabla),
            "CodEmpresa", "CodEmp", "Codigo", "Código", "Code", "Cod");

        if (campoCodigo == "")
        {
            throw new InvalidOperationException("La tabla Empresas no tiene ningún campo de código de empresa reconocible.");
        }

        using DbCommand command = connection.CreateCommand();
        command.CommandText = $"DELETE FROM {DbEngineHelper.Comillas(tabla, AppConfig.Motor)} " +
                              $"WHERE {DbEngineHelper.Comillas(campoCodigo, AppConfig.Motor)} = {DbEngineHelper.Placeholder(1, AppConfig.Motor)}";
        DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(1), codigoEmpresa);
        // The affected row count is not checked, so deleting an unknown code completes without
        // error.
        command.ExecuteNonQuery();
        // Called after a delete just as after CrearEmpresa, so the removed company disappears from
        // that cache immediately.
        ObligadosDeLaInstalacion.Olvidar();
    }

    /// <summary>
    /// Looks up the table among the connection's table names case-insensitively and returns the
    /// name as the database spells it, which is then quoted in SQL. If none matches, it throws with
    /// a location message that depends on the engine.
    /// </summary>
    private static string ResolverTabla(DbConnection connection, string tableName)
    {
        string? nombre = DbEngineHelper.ObtenerNombresTablas(connection)
            .FirstOrDefault(name => name.Equals(tableName, StringComparison.OrdinalIgnoreCase));

        if (string.IsNullOrWhiteSpace(nombre))
        {
            string ubicacion = AppConfig.Motor == MotorBaseDatos.Postgres
                ? "la base de datos Postgres 'WELBEVIO_permisos'"
                : "permisos.accdb";
            throw new InvalidOperationException($"No existe la tabla '{tableName}' en {ubicacion}.");
        }

        return nombre;
    }

    /// <summary>
    /// Takes the column names from DbEngineHelper's column map and stores them in a
    /// case-insensitive set, so later lookups ignore letter case.
    /// </summary>
    private static HashSet<string> ObtenerCamposTabla(DbConnection connection, string tableName)
    {
        // El orden de las columnas no importa para ninguna de las tablas de seguridad.
        return DbEngineHelper.ObtenerColumnasTabla(connection, tableName)
            .Keys
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Same lookup as ResolverCampoOpcional, but throws an exception listing every alias tried when
    /// none of them matches.
    /// </summary>
    private static string ResolverCampo(HashSet<string> campos, params string[] aliases)
    {
        string resuelto = ResolverCampoOpcional(campos, aliases);
        if (string.IsNullOrWhiteSpace(resuelto))
        {
            throw new InvalidOperationException("No se encontró ninguno de estos campos: " + string.Join(", ", aliases));
        }

        return resuelto;
    }

    /// <summary>
    /// Tries the aliases in the given order, and the first one the table has wins, returned with
    /// the table's own spelling. A table with both "Codigo" and "Cod" resolves to "Codigo" because
    /// it is listed earlier. The method returns "" when no alias matches.
    /// </summary>
    private static string ResolverCampoOpcional(HashSet<string> campos, params string[] aliases)
    {
        foreach (string alias in aliases)
        {
            string? coincidencia = campos.FirstOrDefault(c => c.Equals(alias, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(coincidencia))
            {
                return coincidencia;
            }
        }

        return "";
    }

    /// <summary>
    /// Returns "" for an empty field name, for DBNull and for any exception while reading, such as
    /// a column absent from the result set; callers rely on this to pass unresolved "" names
    /// freely.
    /// </summary>
    private static string GetString(DbDataReader reader, string fieldName)
    {
        if (string.IsNullOrWhiteSpace(fieldName))
        {
            return "";
        }

        try
        {
            object value = reader[fieldName];
            return value == DBNull.Value ? "" : value.ToString() ?? "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Parses the text from GetString: "12" gives 12, while "", null or "1.5" give 0.
    /// </summary>
    private static int GetInt(DbDataReader reader, string fieldName)
    {
        return int.TryParse(GetString(reader, fieldName), out int value) ? value : 0;
    }

    /// <summary>
    /// Checks in order: empty gives false, then bool.TryParse ("true"/"False"), then any non-zero
    /// integer counts as true (so -1 is true), then the listed words; any other text is false.
    /// </summary>
    private static bool GetBool(DbDataReader reader, string fieldName)
    {
        string value = GetString(reader, fieldName).Trim();
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        if (bool.TryParse(value, out bool boolValue))
        {
            return boolValue;
        }

        if (int.TryParse(value, out int numericValue))
        {
            return numericValue != 0;
        }

        return value.Equals("Sí", StringComparison.OrdinalIgnoreCase)
               || value.Equals("Si", StringComparison.OrdinalIgnoreCase)
               || value.Equals("Yes", StringComparison.OrdinalIgnoreCase)
               || value.Equals("True", StringComparison.OrdinalIgnoreCase)
               || value.Equals("Verdadero", StringComparison.OrdinalIgnoreCase);
    }

    // ===============================
    // USUARIOS (lectura y escritura)
    // ===============================

    /// <summary>
    /// Lee todos los usuarios de la tabla <c>Usuarios</c>, ordenados por nombre.
    /// </summary>
    public List<UsuarioRegistro> ObtenerUsuarios()
    {
        using var connection = DbEngineHelper.CrearConexionPermisos();
        connection.Open();

        string tabla = ResolverTabla(connection, "Usuarios");
        var campos = ObtenerCamposTabla(connection, tabla);
        string campoUsuario = ResolverCampo(campos, "Usuario");
        // IdUsuario is optional when reading, so rows read as id 0 when the column is missing,
        // whereas GuardarUsuario requires it.
        string campoId = ResolverCampoOpcional(campos, "IdUsuario");
        string campoPassword = ResolverCampoOpcional(campos, "Contraseña", "Contrasena", "Password");
        string campoAdministrador = ResolverCampoOpcional(campos, "Administrac", "Administrador", "Admin");
        string campoIdioma = ResolverCampoOpcional(campos, "Idioma");
        // This alias list includes CodAlmacenDefecto, which the lookup in ValidarUsuario does not
        // try.
        string campoAlmacen = ResolverCampoOpcional(campos, "CodAlmacen", "CodAlmacenDefecto", "CodAlmacer");

        using DbCommand command = connection.CreateCommand();
        command.CommandText = "SELECT * FROM " + DbEngineHelper.Comillas(tabla, AppConfig.Motor);

        using DbDataReader reader = command.ExecuteReader();
        var resultado = new List<UsuarioRegistro>();
        while (reader.Read())
        {
            // The stored password is returned as it is, hash included; passing it back to
            // GuardarUsuario keeps it unchanged when PasswordHasher.EsHash recognises it.
            resultado.Add(new UsuarioRegistro
            {
                IdUsuario = GetInt(reader, campoId),
                Usuario = GetString(reader, campoUsuario),
                Contrasena = GetString(reader, campoPassword),
                Administrador = GetBool(reader, campoAdministrador),
                Idioma = GetString(reader, campoIdioma),
                CodAlmacenDefecto = GetString(reader, campoAlmacen)
            });
        }

        // Sorting happens in memory with a current-culture, case-insensitive comparer, and the
        // spread builds a new list from the ordered sequence.
        return [.. resultado.OrderBy(u => u.Usuario, StringComparer.CurrentCultureIgnoreCase)];
    }

    /// <summary>
    /// Crea o actualiza un usuario. Si <see cref="UsuarioRegistro.IdUsuario"/> es 0 se inserta
    /// con el siguiente identificador libre (la tabla no lo autonumera); si no, se actualiza.
    /// </summary>
    public void GuardarUsuario(UsuarioRegistro usuario)
    {
        using var connection = DbEngineHelper.CrearConexionPermisos();
        connection.Open();

        string tabla = ResolverTabla(connection, "Usuarios");
        var campos = ObtenerCamposTabla(connection, tabla);
        string campoUsuario = ResolverCampo(campos, "Usuario");
        // IdUsuario is mandatory here because it keys the UPDATE and must be generated for an
        // INSERT.
        string campoId = ResolverCampo(campos, "IdUsuario");
        string campoPassword = ResolverCampoOpcional(campos, "Contraseña", "Contrasena", "Password");
        string campoAdministrador = ResolverCampoOpcional(campos, "Administrac", "Administrador", "Admin");
        string campoIdioma = ResolverCampoOpcional(campos, "Idioma");
        string campoAlmacen = ResolverCampoOpcional(campos, "CodAlmacen", "CodAlmacenDefecto", "CodAlmacer");

        // Zero or negative means a new user. The generated id is written back onto the passed
        // object, so the caller sees the new id after saving.
        bool esNuevo = usuario.IdUsuario <= 0;
        if (esNuevo)
        {
            // The new id is the current maximum plus one, read on this same connection just before
            // the insert.
            usuario.IdUsuario = SiguienteEntero(connection, tabla, campoId);
        }

        // Si la contraseña ya es un hash se guarda tal cual; si no, se guarda como hash.
        string contrasena = PasswordHasher.EsHash(usuario.Contrasena)
            ? usuario.Contrasena
            : PasswordHasher.Hash(usuario.Contrasena);

        // The user name is always written; each other column is added only when the table has it.
        var columnas = new List<(string Campo, object Valor)>
        {
            (campoUsuario, usuario.Usuario)
        };
        if (campoPassword != "")
        {
            columnas.Add((campoPassword, contrasena));
        }
        if (campoAdministrador != "")
        {
            // Administrador is passed as a bool value, so the length-widening loop below skips it.
            columnas.Add((campoAdministrador, usuario.Administrador));
        }
        if (campoIdioma != "")
        {
            columnas.Add((campoIdioma, usuario.Idioma));
        }
        if (campoAlmacen != "")
        {
            columnas.Add((campoAlmacen, usuario.CodAlmacenDefecto));
        }

        // Ensancha las columnas de texto que se hayan quedado cortas para los valores a grabar.
        foreach (var (campo, valor) in columnas)
        {
            if (valor is string texto && texto.Length > 0)
            {
                DbEngineHelper.AsegurarLongitudCampoTexto(connection, tabla, campo, texto.Length, AppConfig.Motor);
            }
        }

        using DbCommand command = connection.CreateCommand();
        if (esNuevo)
        {
            // The id is put first only for inserts, so it takes placeholder 1: id, user and
            // password become columns 1, 2 and 3.
            columnas.Insert(0, (campoId, usuario.IdUsuario));
            string campos0 = string.Join(", ", columnas.Select(c => DbEngineHelper.Comillas(c.Campo, AppConfig.Motor)));
            string valores = string.Join(", ", Enumerable.Range(1, columnas.Count).Select(i => DbEngineHelper.Placeholder(i, AppConfig.Motor)));
            command.CommandText = $"INSERT INTO {DbEngineHelper.Comillas(tabla, AppConfig.Motor)} ({campos0}) VALUES ({valores})";
        }
        else
        {
            // For updates the id stays out of SET and is matched in WHERE with placeholder Count +
            // 1.
            string sets = string.Join(", ", columnas.Select((c, i) =>
                $"{DbEngineHelper.Comillas(c.Campo, AppConfig.Motor)} = {DbEngineHelper.Placeholder(i + 1, AppConfig.Motor)}"));
            command.CommandText = $"UPDATE {DbEngineHelper.Comillas(tabla, AppConfig.Motor)} SET {sets} " +
                                  $"WHERE {DbEngineHelper.Comillas(campoId, AppConfig.Motor)} = {DbEngineHelper.Placeholder(columnas.Count + 1, AppConfig.Motor)}";
        }

        for (int i = 0; i < columnas.Count; i++)
        {
            DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(i + 1), columnas[i].Valor);
        }
        if (!esNuevo)
        {
            // Only the update needs the extra id parameter; for an insert the id is already in the
            // column list.
            DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(columnas.Count + 1), usuario.IdUsuario);
        }

        // An update whose id matches no row affects nothing and raises no error here.
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Borra un usuario por su identificador.
    /// </summary>
    public void BorrarUsuario(int idUsuario)
    {
        using var connection = DbEngineHelper.CrearConexionPermisos();
        connection.Open();

        string tabla = ResolverTabla(connection, "Usuarios");
        // Only the id column is resolved, and it is mandatory.
        string campoId = ResolverCampo(ObtenerCamposTabla(connection, tabla), "IdUsuario");

        using DbCommand command = connection.CreateCommand();
        command.CommandText = $"DELETE FROM {DbEngineHelper.Comillas(tabla, AppConfig.Motor)} WHERE {DbEngineHelper.Comillas(campoId, AppConfig.Motor)} = {DbEngineHelper.Placeholder(1, AppConfig.Motor)}";
        DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(1), idUsuario);
        // Only the Usuarios row is deleted; this method does not touch Permisos rows for that
        // user.
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Reads every id, skips nulls and returns the maximum plus one: ids 1, 4 and 2 give 5, and an
    /// empty table gives 1. Convert.ToInt32 throws on values that cannot be converted.
    /// </summary>
    private static int SiguienteEntero(DbConnection connection, string tabla, string campoId)
    {
        using DbCommand command = connection.CreateCommand();
        command.CommandText = "SELECT " + DbEngineHelper.Comillas(campoId, AppConfig.Motor) + " FROM " + DbEngineHelper.Comillas(tabla, AppConfig.Motor);
        using DbDataReader reader = command.ExecuteReader();
        int maximo = 0;
        while (reader.Read())
        {
            if (!reader.IsDBNull(0))
            {
                int actual = Convert.ToInt32(reader.GetValue(0));
                if (actual > maximo) maximo = actual;
            }
        }

        return maximo + 1;
    }

    // ========================================
    // PERMISOS (lectura y escritura)
    // ========================================

    /// <summary>
    /// Lee los permisos de un usuario en una empresa (todos los formularios y sub-formularios
    /// concedidos).
    /// </summary>
    public List<PermisoRegistro> ObtenerPermisos(string codEmpresa, int codUsuario)
    {
        using var connection = DbEngineHelper.CrearConexionPermisos();
        connection.Open();

        string tabla = ResolverTabla(connection, "Permisos");
        // All six column names are resolved at once; a missing mandatory column throws before any
        // query runs.
        var (cEmpresa, cUsuario, cFormulario, cSubForm, cItemSub, cPermiso) = ResolverColumnasPermisos(connection, tabla);

        using DbCommand command = connection.CreateCommand();
        // Filters by both company code and user id, bound as parameters 1 and 2.
        command.CommandText = $"SELECT * FROM {DbEngineHelper.Comillas(tabla, AppConfig.Motor)} " +
                              $"WHERE {DbEngineHelper.Comillas(cEmpresa, AppConfig.Motor)} = {DbEngineHelper.Placeholder(1, AppConfig.Motor)} " +
                              $"AND {DbEngineHelper.Comillas(cUsuario, AppConfig.Motor)} = {DbEngineHelper.Placeholder(2, AppConfig.Motor)}";
        DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(1), codEmpresa);
        DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(2), codUsuario);

        using DbDataReader reader = command.ExecuteReader();
        var resultado = new List<PermisoRegistro>();
        while (reader.Read())
        {
            // Optional sub-form columns that are missing resolve to "" and read as 0 through
            // GetInt.
            resultado.Add(new PermisoRegistro
            {
                CodEmpresa = GetString(reader, cEmpresa),
                CodUsuario = GetInt(reader, cUsuario),
                CodFormulario = GetInt(reader, cFormulario),
                CodSubFormulario = GetInt(reader, cSubForm),
                CodItemSubFormulario = GetInt(reader, cItemSub),
                CodPermiso = GetString(reader, cPermiso)
            });
        }

        return resultado;
    }

    /// <summary>
    /// Sustituye el permiso exacto de un formulario y de su sub-formulario por otro (elimina
    /// primero el existente y luego inserta). Así no se acumulan duplicados.
    /// </summary>
    public void GuardarPermiso(PermisoRegistro permiso)
    {
        // Delete and insert run on separate connections, one after the other. Both use the same
        // key columns, so an existing row for this key is replaced rather than duplicated.
        BorrarPermiso(permiso.CodEmpresa, permiso.CodUsuario, permiso.CodFormulario, permiso.CodSubFormulario, permiso.CodItemSubFormulario);

        using var connection = DbEngineHelper.CrearConexionPermisos();
        connection.Open();

        string tabla = ResolverTabla(connection, "Permisos");
        var (cEmpresa, cUsuario, cFormulario, cSubForm, cItemSub, cPermiso) = ResolverColumnasPermisos(connection, tabla);

        using DbCommand command = connection.CreateCommand();
        // Company, user and form are always part of the key; the optional columns are added after
        // them.
        var columnas = new List<(string Campo, object Valor)>
        {
            (cEmpresa, permiso.CodEmpresa),
            (cUsuario, permiso.CodUsuario),
            (cFormulario, permiso.CodFormulario)
        };
        // Sub-form and item columns join the insert only when the table has them.
        if (cSubForm != "")
        {
            columnas.Add((cSubForm, permiso.CodSubFormulario));
        }
        if (cItemSub != "")
        {
            columnas.Add((cItemSub, permiso.CodItemSubFormulario));
        }
        // The permission code is appended last, so it takes the highest placeholder in the INSERT.
        columnas.Add((cPermiso, permiso.CodPermiso));
        string listaColumnas = string.Join(", ", columnas.Select(c => DbEngineHelper.Comillas(c.Campo, AppConfig.Motor)));
        string listaValores = string.Join(", ", Enumerable.Range(1, columnas.Count).Select(i => DbEngineHelper.Placeholder(i, AppConfig.Motor)));
        command.CommandText = $"INSERT INTO {DbEngineHelper.Comillas(tabla, AppConfig.Motor)} ({listaColumnas}) VALUES ({listaValores})";
        for (int i = 0; i < columnas.Count; i++)
        {
            DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(i + 1), columnas[i].Valor);
        }
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Elimina todos los permisos de un usuario en una empresa.
    /// </summary>
    public void BorrarTodosLosPermisos(string codEmpresa, int codUsuario)
    {
        using var connection = DbEngineHelper.CrearConexionPermisos();
        connection.Open();

        string tabla = ResolverTabla(connection, "Permisos");
        // Only company and user are used, but ResolverColumnasPermisos still throws if the form or
        // permission column is missing.
        var (cEmpresa, cUsuario, _, _, _, _) = ResolverColumnasPermisos(connection, tabla);

        using DbCommand command = connection.CreateCommand();
        command.CommandText = $"DELETE FROM {DbEngineHelper.Comillas(tabla, AppConfig.Motor)} " +
                              $"WHERE {DbEngineHelper.Comillas(cEmpresa, AppConfig.Motor)} = {DbEngineHelper.Placeholder(1, AppConfig.Motor)} " +
                              $"AND {DbEngineHelper.Comillas(cUsuario, AppConfig.Motor)} = {DbEngineHelper.Placeholder(2, AppConfig.Motor)}";
        DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(1), codEmpresa);
        DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(2), codUsuario);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Elimina un permiso concreto.
    /// </summary>
    public void BorrarPermiso(string codEmpresa, int codUsuario, int codFormulario, int codSubFormulario, int codItemSubFormulario)
    {
        using var connection = DbEngineHelper.CrearConexionPermisos();
        connection.Open();

        string tabla = ResolverTabla(connection, "Permisos");
        var (cEmpresa, cUsuario, cFormulario, cSubForm, cItemSub, _) = ResolverColumnasPermisos(connection, tabla);

        using DbCommand command = connection.CreateCommand();
        // Uses the same key columns that GuardarPermiso inserts. When the table lacks the sub-form
        // columns, the key is just company, user and form, so every row for that form is removed.
        var filtros = new List<(string Campo, object Valor)>
        {
            (cEmpresa, codEmpresa),
            (cUsuario, codUsuario),
            (cFormulario, codFormulario)
        };
        // Sub-form and item columns filter only when the table has them.
        if (cSubForm != "")
        {
            filtros.Add((cSubForm, codSubFormulario));
        }
        if (cItemSub != "")
        {
            filtros.Add((cItemSub, codItemSubFormulario));
        }
        // Predicates are joined with AND and numbered in list order: with all five keys the WHERE
        // clause uses placeholders 1 to 5.
        string condiciones = string.Join(" AND ", filtros.Select((f, i) =>
            $"{DbEngineHelper.Comillas(f.Campo, AppConfig.Motor)} = {DbEngineHelper.Placeholder(i + 1, AppConfig.Motor)}"));
        command.CommandText = $"DELETE FROM {DbEngineHelper.Comillas(tabla, AppConfig.Motor)} WHERE {condiciones}";
        for (int i = 0; i < filtros.Count; i++)
        {
            DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(i + 1), filtros[i].Valor);
        }
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Resolves the Permisos columns: company, user, form and permission are mandatory and throw
    /// when absent, while the sub-form and item columns are optional and come back as "" when
    /// missing.
    /// </summary>
    private static (string cEmpresa, string cUsuario, string cFormulario, string cSubForm, string cItemSub, string cPermiso) ResolverColumnasPermisos(DbConnection connection, string tabla)
    {
        var campos = ObtenerCamposTabla(connection, tabla);
        return (
            ResolverCampo(campos, "CodEmpresa"),
            ResolverCampo(campos, "CodUsuario"),
            ResolverCampo(campos, "CodFormulario"),
            ResolverCampoOpcional(campos, "CodSubFormulario", "CodSubForm"),
            ResolverCampoOpcional(campos, "CodItemSubFormulario", "CodItemSub"),
            ResolverCampo(campos, "CodPermiso")
        );
    }
}
