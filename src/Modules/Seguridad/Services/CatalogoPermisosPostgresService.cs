using Npgsql;
using NpgsqlTypes;
using SolvaDor.Modules.BaseDatos.Models;
using SolvaDor.Modules.BaseDatos.Services;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Services;
using System.Data;
using System.Data.OleDb;
using System.Globalization;
using System.Reflection;
using System.Text.Json;

// Creación de la base de datos «WELBEVIO_permisos» en PostgreSQL a partir del catálogo
// de arranque —el `permisos.accdb` vacío de los instaladores (`instalador\datos`)—
// convertido a texto (JSON) y embebido en la aplicación.
//
// Con PostgreSQL el catálogo de permisos puede empezar VACÍO: el propio programa
// lo crea y mete los usuarios iniciales (el «Administrador» y el «Usuario 1», sin
// contraseña), sin que nadie tenga que instalar Access ni llevar un fichero hasta
// el servidor.
//
// El JSON se saca del `permisos.accdb` de arranque con
// `DorneMex --exportar-catalogo-permisos` y se vuelve a hacer cada vez que cambie el
// catálogo. Para añadir una tabla basta con añadirla al accdb y re-exportar.

namespace SolvaDor.Modules.Seguridad.Services;

public static class CatalogoPermisosPostgresService
{
    // El catálogo de arranque, convertido a texto e incrustado en el programa.
    private const string Recurso = "SolvaDor.CatalogoPermisosInicial.json";

    // Todas las tablas del catálogo se crean en este esquema (igual que el resto de
    // bases WELBEVIO).
    private const string Esquema = "public";

    // Base a la que se conecta para poder crear otra base.
    private const string BaseDeMantenimiento = "postgres";

    // ¿Ya hay una base del catálogo en este servidor? Sin error: `null` si no se ha
    // podido preguntar.
    public static bool? Existe(string host, int puerto, string usuario,
        string contrasena, string baseDatos = "WELBEVIO_permisos")
    {
        try
        {
            using var cn = new NpgsqlConnection(
                DbEngineHelper.CalcularCadenaConexionPostgres(host, puerto, usuario,
                    contrasena, BaseDeMantenimiento));
            cn.Open();
            using var cmd = new NpgsqlCommand(
                "SELECT 1 FROM pg_database WHERE datname = @n", cn);
            cmd.Parameters.AddWithValue("n", baseDatos);
            // ExecuteScalar returns null when no row matches. Any row at all means the database
            // exists.
            return cmd.ExecuteScalar() is not null;
        }
        catch { return null; }
    }

    // Crea la base del catálogo y mete la semilla. Lanza excepción ante cualquier
    // fallo, y entonces deja el servidor limpio: o queda la base completa o no queda
    // nada (R796-3).
    public static string Crear(string host, int puerto, string usuario,
        string contrasena, string baseDatos = "WELBEVIO_permisos")
    {
        // The seed is read before anything is created. A missing or malformed resource fails
        // before the server is touched.
        var semilla = LeerSemilla();

        // 1) Crear la base vacía (en su propia conexión: `CREATE DATABASE` no se
        // puede hacer dentro de una transacción).
        string cadenaMantenimiento = DbEngineHelper.CalcularCadenaConexionPostgres(
            host, puerto, usuario, contrasena, BaseDeMantenimiento);
        using (var cn = new NpgsqlConnection(cadenaMantenimiento))
        {
            cn.Open();
            using (var existe = new NpgsqlCommand(
                "SELECT 1 FROM pg_database WHERE datname = @n", cn))
            {
                existe.Parameters.AddWithValue("n", baseDatos);
                // The existence check sits outside the try block. An existing database therefore
                // raises this error without reaching the cleanup that would drop it.
                if (existe.ExecuteScalar() is not null)
                    throw new InvalidOperationException(
                        $"La base de datos «{baseDatos}» ya existe en el servidor: " +
                        $"no se toca.");
            }
            // El nombre sale por `Comillas`, como el resto del DDL.
            using var cmd = new NpgsqlCommand(
                "CREATE DATABASE " + MigrationService.Comillas(baseDatos) +
                " WITH ENCODING 'UTF8' TEMPLATE template0", cn);
            // template0 is used so that UTF8 can be requested even when template1 has a different
            // encoding or locale.
            cmd.ExecuteNonQuery();
        }

        // 2) Crear las tablas y meter la semilla (todo de una sola vez).
        try
        {
            // This count covers only the inserted seed rows. It is used in the summary message.
            int filas = 0;
            using var cn = new NpgsqlConnection(DbEngineHelper.CalcularCadenaConexionPostgres(
                host, puerto, usuario, contrasena, baseDatos));
            cn.Open();
            // PostgreSQL runs DDL inside transactions, so a rollback removes tables, rows,
            // counters, indexes and the added columns alike. Only CREATE DATABASE had to stay
            // outside.
            using var tx = cn.BeginTransaction();

            // 2.1) Todas las tablas primero.
            foreach (var t in semilla)
                Ejecutar(cn, tx, MigrationService.SqlCrearTabla(Esquema, t.Esquema));

            // 2.2) Las filas del catálogo, con los Id EXACTOS de la base de Access.
            foreach (var t in semilla) filas += MeterFilas(cn, tx, t);

            // 2.3) Contadores de los autonuméricos y demás índices.
            foreach (var t in semilla)
            {
                // Identity counters are adjusted only after every row is in. If they were adjusted
                // earlier, the next generated value could reuse an Id that was seeded explicitly.
                foreach (var c in t.Esquema.Columns.Where(MigrationService.EsIdentidad))
                    using (var cmd = MigrationService.ComandoAjustarIdentidad(cn, Esquema, t.Esquema, c))
                    {
                        cmd.Transaction = tx;
                        cmd.ExecuteScalar();
                    }
                // Primary keys are left out here because table creation already covers them. The
                // other indexes are built after the data, so each unique index is checked once
                // against the full seed.
                foreach (var ix in t.Esquema.Indexes.Where(x => !x.Primary))
                    Ejecutar(cn, tx, MigrationService.SqlCrearIndice(Esquema, t.Esquema, ix));
            }

            // 2.4) Lo que necesita el programa y que el `.accdb` de arranque puede no
            // tener todavía: el motor de base de datos de la empresa y su base en
            // PostgreSQL (se añaden a la tabla `Empresas` si faltan).
            AnadirColumnasDeEmpresa(cn, tx, semilla);

            // If the commit itself fails, the exception still reaches the catch below, and the
            // database is dropped.
            tx.Commit();
            return $"Creada la base de datos «{baseDatos}» con {semilla.Count} tablas y " +
                $"{filas} filas de partida " +
                $"(los usuarios «Administrador» y «Usuario 1», sin contraseña, y ninguna empresa).";
        }
        catch
        {
            // A medio crear la base sobraría y estorbaría: se borra (R796-3).
            BorrarLaBase(cadenaMantenimiento, baseDatos);
            // The original exception is rethrown after cleanup. A failure while dropping is only
            // logged, so it never hides the real cause.
            throw;
        }
    }

    // Columnas que el programa usa hoy y que el catálogo de arranque puede no tener
    // todavía: el motor de base de datos de la empresa y el nombre de su base en
    // PostgreSQL.
    private static void AnadirColumnasDeEmpresa(NpgsqlConnection cn, NpgsqlTransaction tx,
        List<TablaSemilla> semilla)
    {
        var e = semilla.FirstOrDefault(t => t.Esquema.Name.Equals("Empresas",
            StringComparison.OrdinalIgnoreCase));
        // If the seed has no "Empresas" table, nothing is added.
        if (e is null) return;
        string tabla = MigrationService.Comillas(Esquema) + "."
            + MigrationService.Comillas(e.Esquema.Name);
        // Names are compared without regard to case, so a column that already exists is never
        // added a second time.
        if (!e.Esquema.Columns.Any(c => c.Name.Equals("Motor", StringComparison.OrdinalIgnoreCase)))
            Ejecutar(cn, tx, "ALTER TABLE " + tabla + " ADD COLUMN \"Motor\" integer");
        if (!e.Esquema.Columns.Any(c => c.Name.Equals("BaseDatosPostgres", StringComparison.OrdinalIgnoreCase)))
            Ejecutar(cn, tx, "ALTER TABLE " + tabla + " ADD COLUMN \"BaseDatosPostgres\" varchar(100)");
    }

    // Borra la base a medio crear, si es que algo ha dejado: no se puede dejar un
    // servidor a medias. Si tampoco se puede borrar, lo registra como incidencia.
    private static void BorrarLaBase(string cadenaMantenimiento, string baseDatos)
    {
        try
        {
            // PostgreSQL refuses DROP DATABASE while any session is connected to it. Clearing the
            // pools closes idle pooled connections to the new database that were opened in step 2.
            NpgsqlConnection.ClearAllPools();
            using var cn = new NpgsqlConnection(cadenaMantenimiento);
            cn.Open();
            using var cmd = new NpgsqlCommand(
                "DROP DATABASE IF EXISTS " + MigrationService.Comillas(baseDatos), cn);
            cmd.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            IncidenciaHelper.Registrar(
                $"[CATALOGO PERMISOS R796] Falló la creación de «{baseDatos}» y no se ha podido borrar lo creado: " +
                $"{ex.Message}. Bórrala a mano antes de volver a intentarlo.");
        }
    }

    private static void Ejecutar(NpgsqlConnection cn, NpgsqlTransaction tx, string sql)
    {
        using var cmd = new NpgsqlCommand(sql, cn, tx);
        cmd.ExecuteNonQuery();
    }

    // Mete las filas de una tabla del catálogo, con sus parámetros tipados según la
    // columna (así FECHA/SI-NO/NUMÉRICO/TEXTO llegan bien, y encima se evita la
    // inyección).
    private static int MeterFilas(NpgsqlConnection cn, NpgsqlTransaction tx, TablaSemilla t)
    {
        // An empty table returns 0 straight away, before the INSERT text is built.
        if (t.Filas.Count == 0) return 0;
        var cols = t.Esquema.Columns;
        string sql = $"INSERT INTO {MigrationService.Comillas(Esquema)}.{MigrationService.Comillas(t.Esquema.Name)} " +
            $"({string.Join(",", cols.Select(c => MigrationService.Comillas(c.Name)))}) " +
            $"OVERRIDING SYSTEM VALUE VALUES ({string.Join(",", cols.Select((_, i) => "@p" + i))})";

        foreach (var fila in t.Filas)
        {
            // A new command is built for each row and reuses the same parameter names @p0, @p1,
            // and so on. Only the values change between rows.
            using var cmd = new NpgsqlCommand(sql, cn, tx);
            for (int i = 0; i < cols.Count; i++)
                cmd.Parameters.Add(Parametro("p" + i, cols[i], fila[i]));
            cmd.ExecuteNonQuery();
        }
        return t.Filas.Count;
    }

    // Un valor del catálogo convertido al parámetro del tipo de su columna.
    private static NpgsqlParameter Parametro(string nombre, ColumnSchema c, JsonElement v)
    {
        // Null is checked before the column type is looked at, so a null value works for any
        // nullable column, whatever its type.
        if (v.ValueKind == JsonValueKind.Null)
            return new NpgsqlParameter(nombre, DBNull.Value);

        switch (c.Type)
        {
            case OleDbType.Boolean:
                return new NpgsqlParameter(nombre, NpgsqlDbType.Boolean) { Value = v.GetBoolean() };
            case OleDbType.SmallInt:
            case OleDbType.Integer:
            case OleDbType.TinyInt:
                // TinyInt and SmallInt are sent as integer. GetInt32 throws if the JSON number
                // does not fit in 32 bits or has a fractional part.
                return new NpgsqlParameter(nombre, NpgsqlDbType.Integer) { Value = v.GetInt32() };
            case OleDbType.BigInt:
                return new NpgsqlParameter(nombre, NpgsqlDbType.Bigint) { Value = v.GetInt64() };
            case OleDbType.Single:
                return new NpgsqlParameter(nombre, NpgsqlDbType.Real) { Value = v.GetSingle() };
            case OleDbType.Double:
                return new NpgsqlParameter(nombre, NpgsqlDbType.Double) { Value = v.GetDouble() };
            case OleDbType.Currency:
            case OleDbType.Decimal:
            case OleDbType.Numeric:
            case OleDbType.VarNumeric:
                return new NpgsqlParameter(nombre, NpgsqlDbType.Numeric) { Value = v.GetDecimal() };
            case OleDbType.DBDate:
            case OleDbType.DBTimeStamp:
            case OleDbType.Date:
            case OleDbType.DBTime:
                // The export writes dates as yyyy-MM-ddTHH:mm:ss with no zone. RoundtripKind then
                // gives a DateTime of Unspecified kind, which matches timestamp without time zone.
                return new NpgsqlParameter(nombre, NpgsqlDbType.Timestamp)
                {
                    Value = DateTime.Parse(v.GetString()!, CultureInfo.InvariantCulture,
                        DateTimeStyles.RoundtripKind)
                };
            case OleDbType.Guid:
                return new NpgsqlParameter(nombre, NpgsqlDbType.Uuid) { Value = Guid.Parse(v.GetString()!) };
            case OleDbType.Binary:
            case OleDbType.LongVarBinary:
            case OleDbType.VarBinary:
                return new NpgsqlParameter(nombre, NpgsqlDbType.Bytea)
                {
                    Value = Convert.FromBase64String(v.GetString()!)
                };
            default:
                // Any column type not listed is sent as text. GetString throws unless the JSON
                // value is a string, which is what EscribirValor writes for these types.
                return new NpgsqlParameter(nombre, NpgsqlDbType.Text) { Value = v.GetString() ?? "" };
        }
    }

    // El catálogo de arranque, sacado del `.json` incrustado.
    private sealed class TablaSemilla
    {
        public required TableSchema Esquema { get; init; }
        public List<JsonElement[]> Filas { get; } = new();
    }

    private static List<TablaSemilla> LeerSemilla()
    {
        // The resource name must match the embedded file's logical name. Otherwise the stream is
        // null and this throws.
        using var st = typeof(CatalogoPermisosPostgresService).Assembly
            .GetManifestResourceStream(Recurso)
            ?? throw new InvalidOperationException(
                "Al programa le falta el catálogo de arranque (" + Recurso +
                "): está mal compilado.");
        using var doc = JsonDocument.Parse(st);
        var tablas = new List<TablaSemilla>();
        foreach (var t in doc.RootElement.GetProperty("Tablas").EnumerateArray())
        {
            var esquema = new TableSchema(t.GetProperty("Nombre").GetString()!);
            foreach (var c in t.GetProperty("Columnas").EnumerateArray())
                esquema.Columns.Add(new ColumnSchema(
                    c.GetProperty("Nombre").GetString()!,
                    (OleDbType)c.GetProperty("Tipo").GetInt32(),
                    c.GetProperty("Nulable").GetBoolean(),
                    c.GetProperty("Autonumerico").GetBoolean()));
            esquema.PrimaryKey.AddRange(
                t.GetProperty("ClavePrimaria").EnumerateArray().Select(x => x.GetString()!));
            foreach (var ix in t.GetProperty("Indices").EnumerateArray())
            {
                var indice = new IndexSchema(
                    ix.GetProperty("Nombre").GetString()!,
                    ix.GetProperty("Unico").GetBoolean(),
                    ix.GetProperty("Primario").GetBoolean());
                indice.Columns.AddRange(
                    ix.GetProperty("Columnas").EnumerateArray().Select(x => x.GetString()!));
                esquema.Indexes.Add(indice);
            }
            var semillaTabla = new TablaSemilla { Esquema = esquema };
            foreach (var fila in t.GetProperty("Filas").EnumerateArray())
                semillaTabla.Filas.Add(fila.EnumerateArray().Select(x => x.Clone()).ToArray());
            tablas.Add(semillaTabla);
        }
        return tablas;
    }

    // -------------------------------------------------------------------
    // Exportación: Access → texto JSON.
    // -------------------------------------------------------------------

    // Vuelca el `permisos.accdb` de arranque a un JSON con el que luego se compila
    // la semilla. Devuelve un resumen.
    public static string ExportarSemilla(string rutaAccdb, string rutaJson)
    {
        string cadena = "Provider=Microsoft.ACE.OLEDB.12.0;Data Source=" + rutaAccdb + ";";
        using var cn = new OleDbConnection(cadena);
        cn.Open();
        // The empty callback ignores the reader's progress messages.
        var esquema = new AccessSchemaReader().Read(cn, _ => { });

        int filas = 0;
        using var ms = new MemoryStream();
        using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = true }))
        {
            w.WriteStartObject();
            w.WriteString("Origen", "permisos.accdb de arranque (instalador\\datos), exportado con DorneMex --exportar-catalogo-permisos");
            // Sin sello de fecha: el JSON solo cambia cuando cambia el catálogo.
            w.WriteStartArray("Tablas");
            foreach (var tabla in esquema.Tables)
            {
                w.WriteStartObject();
                w.WriteString("Nombre", tabla.Name);
                w.WriteStartArray("Columnas");
                foreach (var c in tabla.Columns)
                {
                    w.WriteStartObject();
                    w.WriteString("Nombre", c.Name);
                    w.WriteNumber("Tipo", (int)c.Type);
                    w.WriteBoolean("Nulable", c.Nullable);
                    w.WriteBoolean("Autonumerico", c.AutoIncrement);
                    w.WriteEndObject();
                }
                w.WriteEndArray();
                w.WriteStartArray("ClavePrimaria");
                foreach (var pk in tabla.PrimaryKey) w.WriteStringValue(pk);
                w.WriteEndArray();
                w.WriteStartArray("Indices");
                foreach (var ix in tabla.Indexes)
                {
                    w.WriteStartObject();
                    w.WriteString("Nombre", ix.Name);
                    w.WriteBoolean("Unico", ix.Unique);
                    w.WriteBoolean("Primario", ix.Primary);
                    w.WriteStartArray("Columnas");
                    foreach (var c in ix.Columns) w.WriteStringValue(c);
                    w.WriteEndArray();
                    w.WriteEndObject();
                }
                w.WriteEndArray();
                w.WriteStartArray("Filas");
                using (var cmd = new OleDbCommand(
                    $"SELECT {string.Join(",", tabla.Columns.Select(c => "[" + c.Name + "]"))} FROM [{tabla.Name}]", cn))
                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        w.WriteStartArray();
                        for (int i = 0; i < tabla.Columns.Count; i++)
                            EscribirValor(w, tabla.Columns[i], r.IsDBNull(i) ? null : r.GetValue(i));
                        w.WriteEndArray();
                        filas++;
                    }
                }
                w.WriteEndArray();
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WriteEndObject();
        }
        // The buffer is read only after the writer is disposed, because disposing flushes any
        // pending output into the MemoryStream.
        File.WriteAllBytes(rutaJson, ms.ToArray());
        return $"{esquema.Tables.Count} tablas y {filas} filas exportadas a {rutaJson}";
    }

    // Un valor de Access escrito en el tipo que corresponde.
    private static void EscribirValor(Utf8JsonWriter w, ColumnSchema c, object? v)
    {
        if (v == null) { w.WriteNullValue(); return; }
        switch (c.Type)
        {
            case OleDbType.Boolean: w.WriteBooleanValue(Convert.ToBoolean(v)); break;
            case OleDbType.SmallInt:
            case OleDbType.Integer:
            case OleDbType.TinyInt:
            // All integer types are written as Int64. On import the column type decides whether
            // the value is read back with GetInt32 or GetInt64.
            case OleDbType.BigInt: w.WriteNumberValue(Convert.ToInt64(v)); break;
            case OleDbType.Single:
            case OleDbType.Double: w.WriteNumberValue(Convert.ToDouble(v)); break;
            case OleDbType.Currency:
            case OleDbType.Decimal:
            case OleDbType.Numeric:
            case OleDbType.VarNumeric: w.WriteNumberValue(Convert.ToDecimal(v)); break;
            case OleDbType.DBDate:
            case OleDbType.DBTimeStamp:
            case OleDbType.Date:
            case OleDbType.DBTime:
                // Dates are written to the second with no zone, so fractional seconds are dropped.
                // For example, 10:15:30.250 is exported as 10:15:30.
                w.WriteStringValue(Convert.ToDateTime(v).ToString("yyyy-MM-ddTHH:mm:ss",
                    CultureInfo.InvariantCulture));
                break;
            case OleDbType.Guid:
                // The provider may return a Guid or its text. Both are written in the same
                // standard string form that Guid.Parse reads on import.
                w.WriteStringValue((v is Guid g ? g : Guid.Parse(v.ToString()!)).ToString());
                break;
            case OleDbType.Binary:
            case OleDbType.LongVarBinary:
            case OleDbType.VarBinary:
                // Binary values are stored as Base64 text, which Convert.FromBase64String reverses
                // on import.
                w.WriteStringValue(Convert.ToBase64String((byte[])v));
                break;
            default:
                w.WriteStringValue(Convert.ToString(v, CultureInfo.InvariantCulture));
                break;
        }
    }
}
