using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.Globalization;
using System.Text;
using Npgsql;
using NpgsqlTypes;
using SolvaDor.Shared.Config;
using SolvaDor.Shared.Models;
using SolvaDor.Shared.Services;

namespace SolvaDor.Shared.Data;

/// <summary>
/// La capa de datos de los dos motores: Access (OLE DB, solo en Windows) y PostgreSQL (Npgsql).
/// Aquí se construyen todas las cadenas de conexión, las comillas de los identificadores, los
/// marcadores de parámetro y las lecturas del esquema. El motor lo decide la empresa activa
/// (<see cref="AppConfig.MotorEmpresaActiva"/>); el catálogo de permisos, el de BBDD.txt.
/// </summary>
public static class DbEngineHelper
{
    /// <summary>Base de datos del catálogo de usuarios y empresas en PostgreSQL.</summary>
    public const string BaseDatosPermisosPostgres = "WELBEVIO_permisos";

    /// <summary>Lo que se sabe de una columna para comparar, guardar o avisar de que no cabe.</summary>
    public sealed class ColumnaInfo
    {
        public string Nombre { get; init; } = "";
        public string Tipo { get; init; } = "";
        public bool EsTexto { get; init; }
        public bool EsNumerico { get; init; }
        public bool EsBooleano { get; init; }
        public bool EsFechaHora { get; init; }

        /// <summary>Caracteres que caben en una columna de texto; 0 si no tiene límite o no es texto.</summary>
        public int MaxLength { get; init; }

        public bool AdmiteNulos { get; init; }
    }

    /// <summary>La empresa activa está en PostgreSQL.</summary>
    public static bool EsPostgres => AppConfig.MotorEmpresaActiva == MotorBaseDatos.Postgres;

    // ---------------------------------------------------------------- conexiones

    public static string CalcularCadenaConexionPostgres(string host, int puerto, string usuario, string contrasena, string baseDatos)
    {
        var cadena = new NpgsqlConnectionStringBuilder
        {
            Host = string.IsNullOrWhiteSpace(host) ? ConexionPostgresEnFichero.ServidorPorDefecto : host.Trim(),
            Port = puerto > 0 ? puerto : ConexionPostgresEnFichero.PuertoPorDefecto,
            Username = string.IsNullOrWhiteSpace(usuario) ? ConexionPostgresEnFichero.UsuarioPorDefecto : usuario.Trim(),
            Database = baseDatos,
        };
        // Sin contraseña guardada se deja sin poner: así valen la confianza del servidor y ~/.pgpass.
        if (!string.IsNullOrEmpty(contrasena)) cadena.Password = contrasena;
        return cadena.ConnectionString;
    }

    /// <summary>El texto del error al conectar, o null si se puede entrar.</summary>
    public static string? ProbarConexionPostgres(string host, int puerto, string usuario, string contrasena, string baseDatos)
    {
        try
        {
            using var cn = new NpgsqlConnection(CalcularCadenaConexionPostgres(host, puerto, usuario, contrasena, baseDatos));
            cn.Open();
            return null;
        }
        catch (Exception ex)
        {
            return ExtraerDetalleError(ex);
        }
    }

    private static string CadenaPostgres(string baseDatos)
    {
        var pg = AppConfig.Postgres
                 ?? throw new InvalidOperationException("BBDD.txt no tiene los datos de conexión de PostgreSQL (servidor, puerto, usuario).");
        var clave = pg.TieneContrasenaConfigurada ? pg.ObtenerContrasenaEnClaro() : "";
        return CalcularCadenaConexionPostgres(pg.Host, pg.Puerto, pg.Usuario, clave, baseDatos);
    }

    private static string CadenaAccess(string ruta) => $"Provider={ProveedorAccess.Nombre};Data Source={ruta};";

    /// <summary>La conexión (sin abrir) al catálogo de usuarios, empresas y permisos.</summary>
    public static DbConnection CrearConexionPermisos()
    {
        if (AppConfig.Motor == MotorBaseDatos.Postgres)
            return new NpgsqlConnection(CadenaPostgres(BaseDatosPermisosPostgres));
        return new OleDbConnection(CadenaAccess(AppConfig.RutaPermisos));
    }

    /// <summary>La conexión (sin abrir) a los datos de una empresa del catálogo, según su motor.</summary>
    public static DbConnection CrearConexionEmpresa(EmpresaInfo empresa)
    {
        if (empresa is null) throw new ArgumentNullException(nameof(empresa));
        if (empresa.Motor == MotorBaseDatos.Postgres)
            return CrearConexionEmpresa("", empresa.BaseDatosPostgres);
        return CrearConexionEmpresa(AppSession.ResolverNombreArchivoEmpresa(empresa.PathFicheros), null);
    }

    /// <summary>
    /// Con nombre de base de PostgreSQL, a esa base del servidor de BBDD.txt; si no, al fichero de Access.
    /// </summary>
    public static DbConnection CrearConexionEmpresa(string rutaArchivoAccess, string? nombreBaseDatosPostgres)
    {
        if (!string.IsNullOrWhiteSpace(nombreBaseDatosPostgres))
            return new NpgsqlConnection(CadenaPostgres(nombreBaseDatosPostgres.Trim()));
        return new OleDbConnection(CadenaAccess(rutaArchivoAccess));
    }

    private static bool EsPostgresLaConexion(DbConnection cn) => cn is NpgsqlConnection;

    private static void AbrirSiHaceFalta(DbConnection cn)
    {
        if (cn.State != ConnectionState.Open) cn.Open();
    }

    // ---------------------------------------------------------------- SQL

    public static string Comillas(string identificador) => Comillas(identificador, AppConfig.MotorEmpresaActiva);

    public static string Comillas(string identificador, MotorBaseDatos motor)
    {
        var nombre = (identificador ?? "").Trim().Trim('[', ']', '"', '`');
        return motor == MotorBaseDatos.Postgres
            ? "\"" + nombre.Replace("\"", "\"\"") + "\""
            : "[" + nombre + "]";
    }

    private static string ComillasSiHaceFalta(string campo)
    {
        var c = (campo ?? "").Trim();
        return c.StartsWith('"') || c.StartsWith('[') || c.Contains('(') || c.Contains('.') ? c : Comillas(c);
    }

    /// <summary>El marcador del parámetro número <paramref name="n"/> (desde 1).</summary>
    public static string Placeholder(int n) => Placeholder(n, AppConfig.MotorEmpresaActiva);

    public static string Placeholder(int n, MotorBaseDatos motor) => motor == MotorBaseDatos.Postgres ? NombreParametro(n) : "?";

    /// <summary>El nombre del parámetro número <paramref name="n"/>; OLE DB los toma por posición.</summary>
    public static string NombreParametro(int n) => "@p" + n.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// En PostgreSQL cambia cada «?» que no está entre comillas por @p1, @p2…, en el orden en que
    /// aparecen; en Access deja la consulta como está.
    /// </summary>
    public static string NumerarPlaceholders(string sql)
    {
        if (!EsPostgres || string.IsNullOrEmpty(sql) || sql.IndexOf('?') < 0) return sql;
        var sb = new StringBuilder(sql.Length + 16);
        int n = 0;
        char? comilla = null;
        foreach (var ch in sql)
        {
            if (comilla is not null)
            {
                if (ch == comilla) comilla = null;
                sb.Append(ch);
            }
            else if (ch == '\'' || ch == '"')
            {
                comilla = ch;
                sb.Append(ch);
            }
            else if (ch == '?') sb.Append(NombreParametro(++n));
            else sb.Append(ch);
        }
        return sb.ToString();
    }

    public static void AgregarParametro(DbCommand command, string nombre, object? valor)
    {
        var p = command.CreateParameter();
        p.ParameterName = nombre;
        p.Value = valor ?? DBNull.Value;
        command.Parameters.Add(p);
    }

    /// <summary>Un texto sin límite de longitud (Memo en Access, text en PostgreSQL).</summary>
    public static void AgregarParametroTextoLargo(DbCommand command, string nombre, string? valor)
    {
        var p = command.CreateParameter();
        p.ParameterName = nombre;
        p.Value = (object?)valor ?? DBNull.Value;
        if (p is NpgsqlParameter np) np.NpgsqlDbType = NpgsqlDbType.Text;
        else if (p is OleDbParameter op) op.OleDbType = OleDbType.LongVarWChar;
        command.Parameters.Add(p);
    }

    /// <summary>La columna como texto, compare con lo que compare y sea del tipo que sea; la nula, como ''.</summary>
    public static string ExpresionTextoTolerante(string campo)
    {
        var c = ComillasSiHaceFalta(campo);
        return EsPostgres ? "COALESCE(CAST(" + c + " AS TEXT), '')" : "IIf(" + c + " Is Null, '', CStr(" + c + "))";
    }

    /// <summary>La columna, o 0 si es nula.</summary>
    public static string ExpresionCeroSiNulo(string campo)
    {
        var c = ComillasSiHaceFalta(campo);
        return EsPostgres ? "COALESCE(" + c + ", 0)" : "IIf(" + c + " Is Null, 0, " + c + ")";
    }

    public static string SiguienteCodigoDisponible(List<string> codigos, string prefijo, int digitos)
        => SolvaDor.Shared.Datos.ReglasDeCodigos.SiguienteCodigoDisponible(codigos, prefijo, digitos);

    // ---------------------------------------------------------------- esquema

    public static List<string> ObtenerNombresTablas(DbConnection cn)
    {
        AbrirSiHaceFalta(cn);
        var tablas = new List<string>();
        if (EsPostgresLaConexion(cn))
        {
            using var cmd = cn.CreateCommand();
            cmd.CommandText = "SELECT table_name FROM information_schema.tables WHERE table_schema = current_schema() AND table_type = 'BASE TABLE' ORDER BY table_name";
            using var r = cmd.ExecuteReader();
            while (r.Read()) tablas.Add(r.GetString(0));
            return tablas;
        }
        foreach (DataRow fila in cn.GetSchema("Tables").Rows)
        {
            if (string.Equals(Convert.ToString(fila["TABLE_TYPE"]), "TABLE", StringComparison.OrdinalIgnoreCase))
                tablas.Add(Convert.ToString(fila["TABLE_NAME"]) ?? "");
        }
        return tablas;
    }

    private static string NombreRealDeTabla(DbConnection cn, string tabla)
    {
        var limpio = (tabla ?? "").Trim().Trim('[', ']', '"');
        return ObtenerNombresTablas(cn).FirstOrDefault(t => string.Equals(t, limpio, StringComparison.OrdinalIgnoreCase)) ?? limpio;
    }

    /// <summary>Las columnas de la tabla (sin distinguir mayúsculas) con su longitud máxima (0 si no es de texto); vacío si la tabla no existe.</summary>
    public static Dictionary<string, int> ObtenerColumnasTabla(DbConnection cn, string tabla)
    {
        var resultado = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in LeerColumnas(cn, tabla))
            resultado.TryAdd(c.Nombre, c.MaxLength);
        return resultado;
    }

    public static Dictionary<string, ColumnaInfo> ObtenerColumnasConTipo(DbConnection cn, string tabla)
    {
        var resultado = new Dictionary<string, ColumnaInfo>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in LeerColumnas(cn, tabla))
            resultado.TryAdd(c.Nombre, c);
        return resultado;
    }

    public static bool ColumnaAdmiteNulos(DbConnection cn, string tabla, string columna)
        => ObtenerColumnasConTipo(cn, tabla).TryGetValue(columna, out var info) && info.AdmiteNulos;

    private static List<ColumnaInfo> LeerColumnas(DbConnection cn, string tabla)
    {
        AbrirSiHaceFalta(cn);
        var columnas = new List<ColumnaInfo>();
        var real = NombreRealDeTabla(cn, tabla);
        if (EsPostgresLaConexion(cn))
        {
            using var cmd = cn.CreateCommand();
            cmd.CommandText = "SELECT column_name, data_type, COALESCE(character_maximum_length, 0), is_nullable FROM information_schema.columns "
                              + "WHERE table_schema = current_schema() AND table_name = @p1 ORDER BY ordinal_position";
            AgregarParametro(cmd, NombreParametro(1), real);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var tipo = r.GetString(1).ToLowerInvariant();
                columnas.Add(new ColumnaInfo
                {
                    Nombre = r.GetString(0),
                    Tipo = tipo,
                    EsTexto = tipo.Contains("char") || tipo == "text",
                    EsNumerico = tipo is "smallint" or "integer" or "bigint" or "numeric" or "real" or "double precision" or "money",
                    EsBooleano = tipo == "boolean",
                    EsFechaHora = tipo.StartsWith("timestamp") || tipo == "date" || tipo.StartsWith("time"),
                    MaxLength = Convert.ToInt32(r.GetValue(2), CultureInfo.InvariantCulture),
                    AdmiteNulos = string.Equals(r.GetString(3), "YES", StringComparison.OrdinalIgnoreCase),
                });
            }
            return columnas;
        }

        var esquema = cn.GetSchema("Columns", new string?[] { null, null, real, null });
        foreach (DataRow fila in esquema.Rows.Cast<DataRow>().OrderBy(f => Convert.ToInt32(f["ORDINAL_POSITION"], CultureInfo.InvariantCulture)))
        {
            var tipo = (OleDbType)Convert.ToInt32(fila["DATA_TYPE"], CultureInfo.InvariantCulture);
            var largo = fila["CHARACTER_MAXIMUM_LENGTH"] is DBNull ? 0 : Convert.ToInt32(fila["CHARACTER_MAXIMUM_LENGTH"], CultureInfo.InvariantCulture);
            var esTexto = tipo is OleDbType.WChar or OleDbType.VarWChar or OleDbType.LongVarWChar or OleDbType.Char or OleDbType.VarChar or OleDbType.LongVarChar or OleDbType.BSTR;
            columnas.Add(new ColumnaInfo
            {
                Nombre = Convert.ToString(fila["COLUMN_NAME"]) ?? "",
                Tipo = tipo.ToString(),
                EsTexto = esTexto,
                EsNumerico = tipo is OleDbType.SmallInt or OleDbType.Integer or OleDbType.BigInt or OleDbType.TinyInt or OleDbType.UnsignedTinyInt
                    or OleDbType.Single or OleDbType.Double or OleDbType.Currency or OleDbType.Decimal or OleDbType.Numeric or OleDbType.VarNumeric,
                EsBooleano = tipo == OleDbType.Boolean,
                EsFechaHora = tipo is OleDbType.Date or OleDbType.DBDate or OleDbType.DBTime or OleDbType.DBTimeStamp,
                // Los memo dicen un tamaño enorme: cuentan como sin límite.
                MaxLength = esTexto && largo < 65536 ? largo : 0,
                AdmiteNulos = fila["IS_NULLABLE"] is bool b ? b : true,
            });
        }
        return columnas;
    }

    /// <summary>Ensancha la columna de texto si es más estrecha que <paramref name="longitud"/>; nunca la estrecha.</summary>
    public static void AsegurarLongitudCampoTexto(DbConnection cn, string tabla, string campo, int longitud)
        => AsegurarLongitudCampoTexto(cn, tabla, campo, longitud, EsPostgresLaConexion(cn) ? MotorBaseDatos.Postgres : MotorBaseDatos.Access);

    public static void AsegurarLongitudCampoTexto(DbConnection cn, string tabla, string campo, int longitud, MotorBaseDatos motor)
    {
        if (!ObtenerColumnasConTipo(cn, tabla).TryGetValue(campo, out var info)) return;
        if (!info.EsTexto || info.MaxLength <= 0 || info.MaxLength >= longitud) return;
        using var cmd = cn.CreateCommand();
        cmd.CommandText = motor == MotorBaseDatos.Postgres
            ? $"ALTER TABLE {Comillas(tabla, motor)} ALTER COLUMN {Comillas(info.Nombre, motor)} TYPE varchar({longitud})"
            : $"ALTER TABLE {Comillas(tabla, motor)} ALTER COLUMN {Comillas(info.Nombre, motor)} TEXT({longitud})";
        cmd.ExecuteNonQuery();
        CatalogoDeLaBaseDatos.Olvidar(cn.Database, tabla);
    }

    // ---------------------------------------------------------------- comparaciones según el tipo de la columna

    private static bool? EsNumericaLaColumna(DbConnection cn, string tabla, string columna)
        => ObtenerColumnasConTipo(cn, tabla).TryGetValue(columna, out var info) ? info.EsNumerico : null;

    /// <summary>«columna = ?» o «columna IN (…)» con los valores en el tipo que pide la columna.</summary>
    public static string ComparacionEnListaPorTipo(DbConnection cn, string tabla, string columna,
        List<string> valores, List<string> placeholders, List<object?> parametros)
    {
        var r = ComparacionPorTipoDeColumna.Construir(Comillas(columna), ExpresionTextoTolerante(columna),
            EsNumericaLaColumna(cn, tabla, columna), valores, placeholders);
        parametros.AddRange(r.Parametros);
        return r.Sql;
    }

    /// <summary>«columna = ?» para un número, como número si la columna lo es y si no como texto.</summary>
    public static string ComparacionDeNumeroPorTipo(DbConnection cn, string tabla, string columna, long numero, List<object?> parametros)
    {
        var r = ComparacionPorTipoDeColumna.ConstruirDesdeNumero(Comillas(columna), ExpresionTextoTolerante(columna),
            EsNumericaLaColumna(cn, tabla, columna), new[] { numero }, new[] { "?" });
        parametros.AddRange(r.Parametros);
        return r.Sql;
    }

    /// <summary>
    /// «columna = marcador» con el valor en el tipo de la columna. <paramref name="valorApto"/> dice si
    /// el valor encaja (un texto que no es un número no se compara con una columna numérica).
    /// </summary>
    public static string ComparacionPorTipo(DbConnection cn, string tabla, string columna, string valor,
        List<object?> parametros, string placeholder, out bool valorApto)
    {
        var numerica = EsNumericaLaColumna(cn, tabla, columna);
        if (numerica == true && !ComparacionPorTipoDeColumna.EsEnteroExacto(valor, out _)
            && !decimal.TryParse(valor, NumberStyles.Number, CultureInfo.InvariantCulture, out _))
        {
            valorApto = false;
            return "";
        }
        valorApto = true;
        var r = ComparacionPorTipoDeColumna.Construir(Comillas(columna), ExpresionTextoTolerante(columna),
            numerica, new[] { valor }, new[] { placeholder });
        parametros.AddRange(r.Parametros);
        return r.Sql;
    }

    // ---------------------------------------------------------------- SQL de los impresos

    /// <summary>
    /// Traduce la consulta de un impreso (escrita para Access) al motor de la empresa: fecha de
    /// trabajo, funciones de Access, concatenación y corchetes.
    /// </summary>
    public static string AdaptarSqlDeImpreso(string sql)
    {
        var conFecha = TraductorSqlLegacy.SustituirFechaDeTrabajo(sql, AppSession.FechaTrabajo, EsPostgres);
        return EsPostgres
            ? TraductorSqlLegacy.TraducirAPostgres(TraductorSqlLegacy.QuitarCorchetesParaPostgres(conFecha))
            : TraductorSqlLegacy.TraducirAAccess(conFecha);
    }

    /// <summary>
    /// Ajusta la consulta de un impreso a las tablas que hay de verdad en esta base (familias de
    /// tablas con otro nombre) y, en PostgreSQL, entrecomilla sus identificadores.
    /// <paramref name="aplicado"/> dice qué se ha cambiado, o null si nada.
    /// </summary>
    public static string PrepararSqlDeImpreso(string sql, DbConnection cn, out string? aplicado)
    {
        aplicado = null;
        if (string.IsNullOrWhiteSpace(sql)) return sql;
        var resultado = sql;
        if (FamiliaDeTablasLegacy.PuedeHacerFalta(resultado))
        {
            var conFamilias = FamiliaDeTablasLegacy.Aplicar(resultado, ObtenerNombresTablas(cn));
            if (!string.Equals(conFamilias, resultado, StringComparison.Ordinal))
            {
                aplicado = "se han cambiado tablas por las de su familia que existen en esta base";
                resultado = conFamilias;
            }
        }
        return ResolverIdentificadoresLegacyParaPostgres(resultado, cn);
    }

    /// <summary>
    /// En PostgreSQL, pone comillas a los nombres de tablas y columnas de la base que la consulta
    /// escribe sueltos o entre corchetes, para que conserven las mayúsculas. En Access no cambia nada.
    /// </summary>
    public static string ResolverIdentificadoresLegacyParaPostgres(string sql, DbConnection cn)
    {
        if (!EsPostgresLaConexion(cn) || string.IsNullOrWhiteSpace(sql)) return sql;
        AbrirSiHaceFalta(cn);
        var nombres = new HashSet<string>(StringComparer.Ordinal);
        using (var cmd = cn.CreateCommand())
        {
            cmd.CommandText = "SELECT table_name FROM information_schema.tables WHERE table_schema = current_schema() "
                              + "UNION SELECT column_name FROM information_schema.columns WHERE table_schema = current_schema()";
            using var r = cmd.ExecuteReader();
            while (r.Read()) nombres.Add(r.GetString(0));
        }
        // Los corchetes pasan a comillas con el nombre tal como está en la base.
        var sinLiterales = TraductorSqlLegacy.EnmascararLiterales(sql, out var literales);
        var porNombre = nombres.GroupBy(n => n, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var conComillas = System.Text.RegularExpressions.Regex.Replace(sinLiterales, @"\[([^\[\]]+)\]",
            m => "\"" + (porNombre.TryGetValue(m.Groups[1].Value, out var real) ? real : m.Groups[1].Value) + "\"");
        var resuelto = TraductorSqlLegacy.DesenmascararLiterales(conComillas, literales);
        // Los más largos primero, para que un nombre no se coma parte de otro más largo.
        return ResolutorIdentificadoresSql.Resolver(resuelto, porNombre.Values.OrderByDescending(n => n.Length), esPostgres: true);
    }

    // ---------------------------------------------------------------- errores

    /// <summary>El mensaje del error con lo que añade el motor (detalle, pista, errores internos).</summary>
    public static string ExtraerDetalleError(Exception ex)
    {
        if (ex is null) return "";
        var partes = new List<string>();
        for (var e = ex; e != null; e = e.InnerException)
        {
            if (e is PostgresException pg)
            {
                partes.Add(pg.MessageText);
                if (!string.IsNullOrWhiteSpace(pg.Detail)) partes.Add(pg.Detail);
                if (!string.IsNullOrWhiteSpace(pg.Hint)) partes.Add(pg.Hint);
            }
            else if (e is OleDbException ole && ole.Errors.Count > 0)
            {
                foreach (OleDbError err in ole.Errors) partes.Add(err.Message);
            }
            else if (!string.IsNullOrWhiteSpace(e.Message))
            {
                partes.Add(e.Message);
            }
        }
        return string.Join(" — ", partes.Distinct());
    }

    /// <summary>El valor no cabe en la columna (texto más largo que el campo).</summary>
    public static bool EsErrorDeCampoDemasiadoPequeno(Exception ex)
    {
        for (var e = ex; e != null; e = e.InnerException)
        {
            if (e is PostgresException pg && pg.SqlState == PostgresErrorCodes.StringDataRightTruncation) return true;
            var m = (e.Message ?? "").ToLowerInvariant();
            if ((m.Contains("campo") && m.Contains("demasiado pequeño")) || (m.Contains("field") && m.Contains("too small"))) return true;
        }
        return false;
    }

    /// <summary>A qué campo no le cabe el valor que se está guardando.</summary>
    public static string ExplicarCampoDemasiadoPequeno(DbConnection cn, string tabla, List<string> campos, List<object?> valores)
    {
        var tamanos = ObtenerColumnasConTipo(cn, tabla)
            .Where(kv => kv.Value.EsTexto)
            .ToDictionary(kv => kv.Key, kv => kv.Value.MaxLength, StringComparer.OrdinalIgnoreCase);
        return DiagnosticoCampos.ExplicarCampoDemasiadoPequeno(tabla, campos, valores, tamanos);
    }

    /// <summary>Por qué no se ha podido guardar, para enseñarlo a quien trabaja.</summary>
    public static string ExplicarErrorDeGuardado(Exception ex)
    {
        var detalle = ExtraerDetalleError(ex);
        if (DiagnosticoCampos.EsErrorDeRegistroDemasiadoGrande(detalle)) return DiagnosticoCampos.ExplicacionRegistroDemasiadoGrande;
        if (EsErrorDeCampoDemasiadoPequeno(ex)) return "No se ha podido guardar: un texto es más largo de lo que admite su campo. " + detalle;
        return "No se ha podido guardar: " + detalle;
    }
}
