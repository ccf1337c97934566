/*
 * Copies an Access database into a PostgreSQL schema and writes a report folder next to the Access
 * file. MigrateAsync reads the Access schema, makes sure the target database and schema exist, and
 * creates each table. It then drops relation constraints and, if requested, bulk-loads rows with
 * binary COPY. After that it adds secondary indexes and foreign keys, compares row counts and
 * checks for orphan rows. Per-table data, index, constraint and integrity failures are logged and
 * the run continues, while structure errors propagate. The internal helpers expose the SQL
 * builders and identifier quoting to other code.
 */
using System.Data;
using System.Data.OleDb;
using System.Globalization;
using System.Text;
using SolvaDor.Modules.BaseDatos.Models;
using Npgsql;
using SolvaDor.Shared.Data;
using NpgsqlTypes;

namespace SolvaDor.Modules.BaseDatos.Services;

public sealed class MigrationService
{
    /// <summary>
    /// Opens both connections and closes them again, so a failure surfaces as the exception from
    /// Open or OpenAsync; the Access message is logged before PostgreSQL is tried.
    /// </summary>
    public async Task TestAsync(MigrationOptions o,Action<string> log,CancellationToken ct)
    {
        using(var a=new OleDbConnection(o.AccessConnectionString))
        {
            a.Open();log("Access: conexión correcta.");
            await using var p=new NpgsqlConnection(o.Pg(o.AdminDatabase));
            await p.OpenAsync(ct);log("PostgreSQL: conexión correcta.");
        }
    }

    /// <summary>
    /// Progress covers 0–30 for structure and 30–70 for data, then jumps to 100 at the end.
    /// </summary>
    public async Task MigrateAsync(MigrationOptions o,Action<string> ui,IProgress<MigrationProgress> progress,CancellationToken ct)
    {
        // The folder name has a timestamp to the second, so a second run within the same second
        // reuses the folder and replaces its files.
        var dir=Path.Combine(Path.GetDirectoryName(o.AccessPath)!,$"MigrationReport_{DateTime.Now:yyyyMMdd_HHmmss}");
        Directory.CreateDirectory(dir);
        // AutoFlush keeps migration.log complete up to the last message if the run throws partway.
        var fw=new StreamWriter(Path.Combine(dir,"migration.log"),false,new UTF8Encoding(true)){AutoFlush=true};
        // Every message goes both to the caller's callback and, with a timestamp, to the log file.
        void log(string x)
        {
            ui(x);
            fw.WriteLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {x}");
        }
        // The finally only disposes the log writer; exceptions still reach the caller.
        try
        {
        using var access=new OleDbConnection(o.AccessConnectionString);
        access.Open();
        var schema=new AccessSchemaReader().Read(access,log);
        log($"Tablas detectadas: {schema.Tables.Count}.");
        await EnsureDatabase(o,log,ct);

        await using var pg=new NpgsqlConnection(o.Pg(o.TargetDatabase));
        await pg.OpenAsync(ct);
        await Sql(pg,"CREATE SCHEMA IF NOT EXISTS "+Q(o.Schema),ct);

        for(int i=0;i<schema.Tables.Count;i++)
        {
            // Math.Max guards against zero tables; with 10 tables, i=3 reports 3*30/10 = 9.
            progress.Report(new((int)(i*30.0/Math.Max(1,schema.Tables.Count)),"Estructura: "+schema.Tables[i].Name));
            await CreateTable(pg,o,schema.Tables[i],log,ct);
        }

        // Foreign keys left by an earlier run are removed before loading, so tables can load in any
        // order. They are recreated later from the relation list.
        foreach(var r in schema.Relations)
            await Sql(pg,$"ALTER TABLE IF EXISTS {Q(o.Schema)}.{Q(r.ChildTable)} DROP CONSTRAINT IF EXISTS {Q(Safe(r.Name))}",ct);

        // Validation rows are collected even when IncludeData is false.
        var validation=new List<ValidationRow>();
        if(o.IncludeData)
        {
        for(int i=0;i<schema.Tables.Count;i++)
        {
            var t=schema.Tables[i];
            // With 10 tables, i=5 reports 30+5*40/10 = 50.
            progress.Report(new((int)(30+i*40.0/Math.Max(1,schema.Tables.Count)),"Datos: "+t.Name));
            try
            {
                var rows=await CopyWithNullabilityRepair(access,pg,o,t,log,ct);
                log($"Datos: {t.Name}, {rows} filas.");
                // Identity errors are logged separately, so a table whose rows loaded is not
                // reported as a data failure.
                try{await ResetIdentity(pg,o,t,ct);}catch(Exception x){log("ERROR identidad "+t.Name+": "+x.Message);}
            }
            catch(Exception x){log("ERROR datos "+t.Name+": "+x.Message);}
        }
        }

        // Primary keys are already part of CREATE TABLE, so only secondary indexes are built here,
        // after the load.
        foreach(var t in schema.Tables)
            foreach(var ix in t.Indexes.Where(x=>!x.Primary))
                await TrySql(pg,SqlCrearIndice(o.Schema,t,ix),"índice "+ix.Name,log,ct);

        // Constraints are added after loading; one rejected because of orphan rows is logged and
        // the loop continues.
        foreach(var r in schema.Relations)
            await TrySql(pg,$"ALTER TABLE {Q(o.Schema)}.{Q(r.ChildTable)} ADD CONSTRAINT {Q(Safe(r.Name))} FOREIGN KEY ({string.Join(",",r.ChildColumns.Select(Q))}) REFERENCES {Q(o.Schema)}.{Q(r.ParentTable)} ({string.Join(",",r.ParentColumns.Select(Q))})"
                ,"relación "+r.Name,log,ct);

        foreach(var t in schema.Tables)
        {
            // When IncludeData is false, the PostgreSQL count reflects whatever rows the tables
            // already held.
            var a=CountAccess(access,t.Name); var p=await CountPg(pg,o.Schema,t.Name,ct);
            string res=a==p?"OK":"DIFERENCIA";
            validation.Add(new(t.Name,a,p,res,""));
            log($"Validación {t.Name}: Access={a}, PostgreSQL={p}, {res}.");
        }
        var bad=await ValidateRelations(pg,o.Schema,schema.Relations,log,ct);
        WriteReports(dir,schema,validation,bad);
        log("Informes: "+dir);
        CatalogoDeLaBaseDatos.OlvidarTodo();
        progress.Report(new(100,"Migración completada."));
        }
        finally{ if(fw!=null) fw.Dispose(); }
    }

    /// <summary>
    /// Without DropExistingTables, CREATE TABLE IF NOT EXISTS keeps an existing definition. When
    /// data is included, the table is then truncated with RESTART IDENTITY so the reload starts
    /// empty.
    /// </summary>
    static async Task CreateTable(NpgsqlConnection pg,MigrationOptions o,TableSchema t,Action<string> log,CancellationToken ct)
    {
        var full=Q(o.Schema)+"."+Q(t.Name);
        if(o.DropExistingTables) await Sql(pg,"DROP TABLE IF EXISTS "+full+" CASCADE",ct);
        await Sql(pg,SqlCrearTabla(o.Schema,t),ct);
        if(!o.DropExistingTables && o.IncludeData) await Sql(pg,"TRUNCATE TABLE "+full+" RESTART IDENTITY CASCADE",ct);
        log($"Estructura: {t.Name}; PK={t.PrimaryKey.Count}; índices={t.Indexes.Count}; identidades={t.Columns.Count(IsIdentity)}.");
    }

    /// <summary>
    /// SQLSTATE 23502 is a not-null violation. Each retry relaxes one distinct column and rereads
    /// the whole table, so there are at most Columns.Count+1 attempts. A failed COPY stores no
    /// rows, so each retry starts from an empty table. Primary key columns cannot be relaxed, and a
    /// column that fails twice rethrows. The schema record is updated in place so later steps see
    /// the column as nullable.
    /// </summary>
    static async Task<long> CopyWithNullabilityRepair(OleDbConnection a,NpgsqlConnection p,MigrationOptions o,TableSchema t,Action<string> log,CancellationToken ct)
    {
        var relaxed=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for(int attempt=0;attempt<=t.Columns.Count;attempt++)
        {
            try{return await Copy(a,p,o,t,ct);}
            catch(PostgresException e) when(e.SqlState=="23502" && !string.IsNullOrWhiteSpace(e.ColumnName))
            {
                var column=e.ColumnName!;
                if(t.PrimaryKey.Any(x=>x.Equals(column,StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidOperationException($"La columna {t.Name}.{column} forma parte de la clave primaria pero Access contiene NULL.",e);
                if(!relaxed.Add(column)) throw;
                await Sql(p,$"ALTER TABLE {Q(o.Schema)}.{Q(t.Name)} ALTER COLUMN {Q(column)} DROP NOT NULL",ct);
                var idx=t.Columns.FindIndex(x=>x.Name.Equals(column,StringComparison.OrdinalIgnoreCase));
                if(idx>=0) t.Columns[idx]=t.Columns[idx] with{Nullable=true};
                log($"Nulabilidad ajustada durante copia: {t.Name}.{column} contiene NULL; se elimina NOT NULL y se reintenta la tabla.");
            }
        }
        // Reached only when the attempt limit is exhausted.
        throw new InvalidOperationException("No se pudo completar "+t.Name+" tras ajustar la nulabilidad.");
    }

    /// <summary>
    /// The COPY column list follows the Access reader's field order, matched case-insensitively to
    /// schema columns. First throws if the reader returns a column absent from the schema. Brackets
    /// are escaped as ]] for Access.
    /// </summary>
    static async Task<long> Copy(OleDbConnection a,NpgsqlConnection p,MigrationOptions o,TableSchema t,CancellationToken ct)
    {
        using var cmd=new OleDbCommand("SELECT * FROM ["+t.Name.Replace("]","]]",StringComparison.Ordinal)+"]",a){CommandTimeout=0};
        using var r=cmd.ExecuteReader()??throw new InvalidOperationException("No se pudo leer "+t.Name);
        var names=Enumerable.Range(0,r.FieldCount).Select(r.GetName).ToList();
        var cols=names.Select(n=>t.Columns.First(c=>c.Name.Equals(n,StringComparison.OrdinalIgnoreCase))).ToList();
        await using var w=await p.BeginBinaryImportAsync($"COPY {Q(o.Schema)}.{Q(t.Name)} ({string.Join(",",names.Select(Q))}) FROM STDIN (FORMAT BINARY)",ct);
        long count=0;
        while(r.Read())
        {
            await w.StartRowAsync(ct);
            for(int i=0;i<r.FieldCount;i++)
            {
                // Nulls are written as NULL whatever the column type.
                if(r.IsDBNull(i)) await w.WriteNullAsync(ct); else await Write(w,r.GetValue(i),cols[i],ct);
            }
            count++;
        }
        await w.CompleteAsync(ct);
        return count;
    }

    /// <summary>
    /// The writer case must produce the CLR type that PgType declared. For example, TinyInt and
    /// SmallInt are widened to Int32 because their columns are created as integer. Unmatched types
    /// become invariant-culture text, with a null string written as an empty one.
    /// </summary>
    static async Task Write(NpgsqlBinaryImporter w,object v,ColumnSchema c,CancellationToken ct)
    {
        switch(c.Type)
        {
            case OleDbType.Boolean: await w.WriteAsync(Convert.ToBoolean(v),NpgsqlDbType.Boolean,ct);break;
            case OleDbType.SmallInt: case OleDbType.Integer: case OleDbType.TinyInt: await w.WriteAsync(Convert.ToInt32(v),NpgsqlDbType.Integer,ct);break;
            case OleDbType.BigInt: await w.WriteAsync(Convert.ToInt64(v),NpgsqlDbType.Bigint,ct);break;
            case OleDbType.Single: await w.WriteAsync(Convert.ToSingle(v),NpgsqlDbType.Real,ct);break;
            case OleDbType.Double: await w.WriteAsync(Convert.ToDouble(v),NpgsqlDbType.Double,ct);break;
            case OleDbType.Currency: case OleDbType.Decimal: case OleDbType.Numeric: case OleDbType.VarNumeric: await w.WriteAsync(Convert.ToDecimal(v),NpgsqlDbType.Numeric,ct);break;
            case OleDbType.Date: case OleDbType.DBDate: case OleDbType.DBTime: case OleDbType.DBTimeStamp: await w.WriteAsync(Convert.ToDateTime(v),NpgsqlDbType.Timestamp,ct);break;
            // Values read as text are parsed, so a malformed string throws and fails the table.
            case OleDbType.Guid: await w.WriteAsync(v is Guid g?g:Guid.Parse(v.ToString()!),NpgsqlDbType.Uuid,ct);break;
            case OleDbType.Binary: case OleDbType.LongVarBinary: case OleDbType.VarBinary: await w.WriteAsync((byte[])v,NpgsqlDbType.Bytea,ct);break;
            default: await w.WriteAsync(Convert.ToString(v,CultureInfo.InvariantCulture)??"",NpgsqlDbType.Text,ct);break;
        }
    }

    /// <summary>
    /// Only integer auto-increment columns become identities; an auto-increment column of another
    /// type gets no identity clause.
    /// </summary>
    static bool IsIdentity(ColumnSchema c)
        => c.AutoIncrement && c.Type is OleDbType.SmallInt or OleDbType.Integer or OleDbType.TinyInt or OleDbType.BigInt;

    /// <summary>
    /// Must stay aligned with Write: Currency, for instance, becomes numeric(19,4) and is written
    /// as a decimal.
    /// </summary>
    static string PgType(ColumnSchema c)=>c.Type switch
    {
        OleDbType.Boolean=>"boolean",
        OleDbType.SmallInt or OleDbType.Integer or OleDbType.TinyInt=>"integer",
        OleDbType.BigInt=>"bigint",
        OleDbType.Single=>"real",
        OleDbType.Double=>"double precision",
        OleDbType.Currency=>"numeric(19,4)",
        OleDbType.Decimal or OleDbType.Numeric or OleDbType.VarNumeric=>"numeric",
        OleDbType.Date or OleDbType.DBDate or OleDbType.DBTime or OleDbType.DBTimeStamp=>"timestamp without time zone",
        OleDbType.Guid=>"uuid",
        OleDbType.Binary or OleDbType.LongVarBinary or OleDbType.VarBinary=>"bytea",
        _=>"text"
    };

    static async Task ResetIdentity(NpgsqlConnection p,MigrationOptions o,TableSchema t,CancellationToken ct)
    {
        foreach(var c in t.Columns.Where(IsIdentity))
        {
            await using var cmd=ComandoAjustarIdentidad(p,o.Schema,t,c);
            cmd.CommandTimeout=0;
            await cmd.ExecuteScalarAsync(ct);
        }
    }

    /// <summary>
    /// For an auto-increment integer key Id in Clientes, the output contains "Id" integer GENERATED
    /// BY DEFAULT AS IDENTITY NOT NULL and CONSTRAINT "PK_Clientes" PRIMARY KEY ("Id"). BY DEFAULT
    /// lets COPY insert the Access key values explicitly.
    /// </summary>
    internal static string SqlCrearTabla(string esquema,TableSchema t)
    {
        var defs=t.Columns.Select(c=>$"{Q(c.Name)} {PgType(c)}{(IsIdentity(c)?" GENERATED BY DEFAULT AS IDENTITY":"")}{(c.Nullable?"":" NOT NULL")}").ToList();
        if(t.PrimaryKey.Count>0) defs.Add($"CONSTRAINT {Q(Safe("PK_"+t.Name))} PRIMARY KEY ({string.Join(",",t.PrimaryKey.Select(Q))})");
        return $"CREATE TABLE IF NOT EXISTS {Q(esquema)}.{Q(t.Name)} ({string.Join(",",defs)})";
    }

    internal static string SqlCrearIndice(string esquema,TableSchema t,IndexSchema ix)
        => $"CREATE {(ix.Unique?"UNIQUE ":"")}INDEX IF NOT EXISTS {Q(Safe(ix.Name))} ON {Q(esquema)}.{Q(t.Name)} ({string.Join(",",ix.Columns.Select(Q))})";

    /// <summary>
    /// The schema and table are quoted through format('%I.%I'), while pg_get_serial_sequence takes
    /// the column name literally, case preserved. setval's third argument is true only when rows
    /// exist. With MAX 57, the next value is 58; on an empty table, the value 1 with is_called
    /// false makes the next value 1.
    /// </summary>
    internal static NpgsqlCommand ComandoAjustarIdentidad(NpgsqlConnection p,string esquema,TableSchema t,ColumnSchema c)
    {
        var cmd=new NpgsqlCommand(
            $"SELECT setval(pg_get_serial_sequence(format('%I.%I', @schema, @table), @column)," +
            $"COALESCE((SELECT MAX({Q(c.Name)})::bigint FROM {Q(esquema)}.{Q(t.Name)}),1)," +
            $"EXISTS(SELECT 1 FROM {Q(esquema)}.{Q(t.Name)}))",p);
        cmd.Parameters.AddWithValue("schema",esquema);
        cmd.Parameters.AddWithValue("table",t.Name);
        cmd.Parameters.AddWithValue("column",c.Name);
        return cmd;
    }

    /// <summary>
    /// Internal wrappers expose the identity test and quoting to other code in the assembly.
    /// </summary>
    internal static bool EsIdentidad(ColumnSchema c)
        => IsIdentity(c);

    internal static string Comillas(string n)
        => Q(n);

    static long CountAccess(OleDbConnection a,string t)
    {
        // Bracket escaping matches Copy so both read the same table name.
        using var c=new OleDbCommand("SELECT COUNT(*) FROM ["+t.Replace("]","]]",StringComparison.Ordinal)+"]",a);
        return Convert.ToInt64(c.ExecuteScalar());
    }

    static async Task<long> CountPg(NpgsqlConnection p,string s,string t,CancellationToken ct)
    {
        using var c=new NpgsqlCommand("SELECT COUNT(*) FROM "+Q(s)+"."+Q(t),p);
        return Convert.ToInt64(await c.ExecuteScalarAsync(ct));
    }

    /// <summary>
    /// Returns the number of failing relations, not orphan rows. A child row counts as an orphan
    /// when its first key column is non-null and no parent matched every column pair. For example,
    /// three Pedidos rows pointing at missing Clientes give count 3 and add one to bad. Query
    /// errors are also counted.
    /// </summary>
    static async Task<int> ValidateRelations(NpgsqlConnection p,string s,List<RelationSchema> rs,Action<string> log,CancellationToken ct)
    {
        int bad=0;
        foreach(var r in rs)
        {
            try
            {
                var cond=string.Join(" AND ",Enumerable.Range(0,r.ChildColumns.Count).Select(i=>"c."+Q(r.ChildColumns[i])+"=p."+Q(r.ParentColumns[i])));
                var sql=$"SELECT COUNT(*) FROM {Q(s)}.{Q(r.ChildTable)} c LEFT JOIN {Q(s)}.{Q(r.ParentTable)} p ON {cond} WHERE c.{Q(r.ChildColumns[0])} IS NOT NULL AND p.{Q(r.ParentColumns[0])} IS NULL";
                using var c=new NpgsqlCommand(sql,p);
                long count=Convert.ToInt64(await c.ExecuteScalarAsync(ct));
                if(count>0){bad++;log($"INTEGRIDAD {r.Name}: {count} huérfanas.");}else log("INTEGRIDAD "+r.Name+": OK.");
            }
            catch(Exception x){bad++;log("ERROR integridad "+r.Name+": "+x.Message);}
        }
        return bad;
    }

    /// <summary>
    /// Text fields are quoted and semicolon-separated while counts stay bare; summary.txt totals
    /// the schema and counts the OK rows.
    /// </summary>
    static void WriteReports(string d,DatabaseSchema s,List<ValidationRow> rows,int bad)
    {
        using(var w=new StreamWriter(Path.Combine(d,"validation.csv"),false,new UTF8Encoding(true)))
        {
            w.WriteLine("Tabla;Access;PostgreSQL;Resultado;Detalle");
            foreach(var r in rows) w.WriteLine($"{Csv(r.Table)};{r.AccessRows};{r.PostgreSqlRows};{Csv(r.Result)};{Csv(r.Details)}");
        }
        File.WriteAllText(Path.Combine(d,"summary.txt"),$"Tablas: {s.Tables.Count}{Environment.NewLine}Claves primarias: {s.Tables.Count(x=>x.PrimaryKey.Count>0)}{Environment.NewLine}Índices: {s.Tables.Sum(x=>x.Indexes.Count)}{Environment.NewLine}Relaciones: {s.Relations.Count}{Environment.NewLine}Identidades: {s.Tables.Sum(x=>x.Columns.Count(IsIdentity))}{Environment.NewLine}Recuentos OK: {rows.Count(x=>x.Result=="OK")}{Environment.NewLine}Errores integridad: {bad}{Environment.NewLine}",new UTF8Encoding(true));
    }

    /// <summary>
    /// Connects to the admin database because the target may not exist yet. CREATE DATABASE runs
    /// only when pg_database has no row with that name.
    /// </summary>
    static async Task EnsureDatabase(MigrationOptions o,Action<string> log,CancellationToken ct)
    {
        await using var p=new NpgsqlConnection(o.Pg(o.AdminDatabase));
        await p.OpenAsync(ct);
        using var c=new NpgsqlCommand("SELECT 1 FROM pg_database WHERE datname=@n",p);
        c.Parameters.AddWithValue("n",o.TargetDatabase);
        if(await c.ExecuteScalarAsync(ct)==null){await Sql(p,"CREATE DATABASE "+Q(o.TargetDatabase)+" WITH ENCODING 'UTF8'",ct);log("Base creada: "+o.TargetDatabase);}
    }

    /// <summary>
    /// Failures are logged instead of thrown, so one bad index or constraint does not stop the run.
    /// </summary>
    static async Task TrySql(NpgsqlConnection p,string sql,string name,Action<string> log,CancellationToken ct)
    {
        try{await Sql(p,sql,ct);log("Creado: "+name);}
        catch(Exception e){log("ERROR "+name+": "+e.Message);}
    }

    static async Task Sql(NpgsqlConnection p,string sql,CancellationToken ct)
    {
        // CommandTimeout 0 removes the time limit for long DDL and bulk statements.
        using var c=new NpgsqlCommand(sql,p){CommandTimeout=0};
        await c.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Doubles embedded quotes, so a"b becomes "a""b".
    /// </summary>
    static string Q(string n)=>"\""+n.Replace("\"","\"\"")+"\"";
    static string Lit(string n)=>n.Replace("'","''");
    /// <summary>
    /// Names over 63 characters are cut to 54 characters plus "_" and eight hex digits of the hash,
    /// giving 63, PostgreSQL's identifier limit.
    /// </summary>
    static string Safe(string n)=>n.Length>63?n[..54]+"_"+Math.Abs(n.GetHashCode()).ToString("x8"):n;
    /// <summary>
    /// Null becomes an empty quoted field.
    /// </summary>
    static string Csv(string n)=>"\""+(n??"").Replace("\"","\"\"")+"\"";
}
