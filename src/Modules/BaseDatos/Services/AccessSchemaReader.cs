using System.Data;
using System.Data.OleDb;
using System.Globalization;

namespace SolvaDor.Modules.BaseDatos.Services;

// Lee metadatos de Access tirando de GetOleDbSchemaTable (rápido y nativo). Un aviso de metadato
// no interrumpe la migración.
public sealed class AccessSchemaReader
{
    /// <summary>
    /// Columns are always read first and must succeed; the later steps only adjust them, and a
    /// failure in any of those is logged as a warning for that table while the reading continues.
    /// </summary>
    public SolvaDor.Modules.BaseDatos.Models.DatabaseSchema Read(OleDbConnection cn, Action<string> log)
    {
        var result = new SolvaDor.Modules.BaseDatos.Models.DatabaseSchema();
        // The "TABLE" restriction keeps views and system tables out, and names starting with
        // "MSys" are dropped as a second filter for Access system tables.
        foreach(var r in Rows(cn.GetOleDbSchemaTable(OleDbSchemaGuid.Tables,new object?[]{null,null,null,"TABLE"})))
        { var n=S(r,"TABLE_NAME"); if(n.Length>0 && !n.StartsWith("MSys",StringComparison.OrdinalIgnoreCase)) result.Tables.Add(new(n)); }
        // Sorting makes the table order stable and case-insensitive, so two readings of the same
        // file give the same order.
        result.Tables.Sort((a,b)=>string.Compare(a.Name,b.Name,StringComparison.OrdinalIgnoreCase));
        foreach(var t in result.Tables)
        {
            ReadColumns(cn,t);
            Try(()=>ReadReaderMetadata(cn,t),x=>log("Aviso metadatos "+t.Name+": "+x.Message));
            Try(()=>ReadPk(cn,t),x=>log("Aviso PK "+t.Name+": "+x.Message));
            // This has to run after ReadPk, because primary key columns are never relaxed to
            // nullable and the key is only known at this point.
            Try(()=>CorrectNullabilityFromData(cn,t,log),x=>log("Aviso nulabilidad "+t.Name+": "+x.Message));
            Try(()=>ReadIndexes(cn,t),x=>log("Aviso índices "+t.Name+": "+x.Message));
        }
        Try(()=>ReadRelations(cn,result),x=>log("Aviso relaciones: "+x.Message));
        return result;
    }

    private static void ReadColumns(OleDbConnection cn,SolvaDor.Modules.BaseDatos.Models.TableSchema t)
    {
        // Columns go in ORDINAL_POSITION order; a row without a position counts as 0 and sorts
        // first.
        foreach(var r in Rows(cn.GetOleDbSchemaTable(OleDbSchemaGuid.Columns,new object?[]{null,null,t.Name,null})).OrderBy(x=>I(x,"ORDINAL_POSITION")))
        {
            // El esquema puede marcar como requeridas columnas que en realidad contienen NULL.
            // La inspección real de datos corrige este dato una a una antes de construir el DDL.
            int flags=I(r,"COLUMN_FLAGS");
            bool auto=B(r,"AUTOINCREMENT");
            // A column is nullable if IS_NULLABLE is set or either of the 0x20 and 0x40 bits is
            // set in COLUMN_FLAGS.
            bool nullable=B(r,"IS_NULLABLE") || (flags & 0x20)!=0 || (flags & 0x40)!=0;
            t.Columns.Add(new(S(r,"COLUMN_NAME"),(OleDbType)I(r,"DATA_TYPE"),nullable,auto));
        }
    }

    // Este SELECT WHERE 1=0 no lee datos; sirve para leer los metadatos del lector
    // (autonumérico y nulabilidad) y completar los del esquema.
    private static void ReadReaderMetadata(OleDbConnection cn,SolvaDor.Modules.BaseDatos.Models.TableSchema t)
    {
        // The table name passes through AQ so that spaces or "]" in it do not break the statement.
        using var command=new OleDbCommand("SELECT * FROM "+AQ(t.Name)+" WHERE 1=0",cn){CommandTimeout=0};
        using var reader=command.ExecuteReader(CommandBehavior.KeyInfo);
        var schema=reader.GetSchemaTable();
        if(schema==null)return;
        foreach(DataRow row in schema.Rows)
        {
            string name=S(row,"ColumnName");
            if(name.Length==0)continue;
            int index=t.Columns.FindIndex(c=>c.Name.Equals(name,StringComparison.OrdinalIgnoreCase));
            if(index<0)continue;
            var column=t.Columns[index];
            // Se suma lo que diga el lector a lo ya leído del esquema.
            bool auto=column.AutoIncrement||B(row,"IsAutoIncrement");
            // El lector puede indicar que el campo acepta Null aunque el esquema no lo diga.
            bool nullable=column.Nullable||B(row,"AllowDBNull");
            // Both flags are OR-combined, so this step can only turn AutoIncrement or Nullable on,
            // never off.
            t.Columns[index]=column with{AutoIncrement=auto,Nullable=nullable};
        }
    }
    private static void ReadPk(OleDbConnection cn,SolvaDor.Modules.BaseDatos.Models.TableSchema t)
    {
        var d=cn.GetOleDbSchemaTable(OleDbSchemaGuid.Primary_Keys,new object?[]{null,null,t.Name});
        // Key columns keep their ORDINAL order, and rows with an empty name are dropped.
        t.PrimaryKey.AddRange(Rows(d).OrderBy(x=>I(x,"ORDINAL")).Select(x=>S(x,"COLUMN_NAME")).Where(x=>x.Length>0));
    }

    // Access puede marcar como requerida una columna que contiene NULL. Antes de construir
    // el DDL se consultan los datos y solo se relajan las columnas que contienen NULL y no
    // son PK; las demás se siguen migrando con NOT NULL.
    private static void CorrectNullabilityFromData(OleDbConnection cn,SolvaDor.Modules.BaseDatos.Models.TableSchema t,
        Action<string> log)
    {
        var primaryKey=new HashSet<string>(t.PrimaryKey,StringComparer.OrdinalIgnoreCase);
        // The original index is kept with each candidate so that MarkNullable can replace the
        // correct entry in t.Columns.
        var candidates=t.Columns
            .Select((column,index)=>(column,index))
            .Where(x=>!x.column.Nullable && !primaryKey.Contains(x.column.Name))
            .ToList();
        // When every column is already nullable or part of the key, no query is sent.
        if(candidates.Count==0)return;

        try
        {
            // Una sola lectura por tabla. Si tiene demasiadas columnas, el error del SQL
            // activa el respaldo columna a columna sin perder el resto del esquema.
            string counters=string.Join(",",candidates.Select((x,i)=>$"COUNT({AQ(x.column.Name)}) AS [C{i}]"));
            using var command=new OleDbCommand("SELECT COUNT(*) AS [__all],"+counters+
                " FROM "+AQ(t.Name),cn){CommandTimeout=0};
            using var reader=command.ExecuteReader();
            // With no result row, nothing is changed and the columns stay NOT NULL.
            if(reader==null || !reader.Read())return;
            long total=Convert.ToInt64(reader.GetValue(0),CultureInfo.InvariantCulture);
            for(int i=0;i<candidates.Count;i++)
            {
                // Value i+1 belongs to candidate i, because value 0 is the [__all] total.
                long populated=Convert.ToInt64(reader.GetValue(i+1),CultureInfo.InvariantCulture);
                if(populated<total)MarkNullable(t,candidates[i].index,log);
            }
        }
        catch(Exception small)
        {
            log($"Aviso: comprobación agrupada de NULL falló en {t.Name}; se usa comprobación individual ({small.Message}).");
            foreach(var candidate in candidates)
            {
                var column=candidate.column;
                int index=candidate.index;
                try
                {
                    using var command=new OleDbCommand(
                        $"SELECT COUNT(*) FROM {AQ(t.Name)} WHERE {AQ(column.Name)} IS NULL",cn)
                    {CommandTimeout=0};
                    // A null scalar counts as 0, which leaves the column NOT NULL.
                    if(Convert.ToInt64(command.ExecuteScalar()??0)>0)MarkNullable(t,index,log);
                }
                catch(Exception x)
                {
                    // Si tampoco se puede inspeccionar, en PostgreSQL se ajusta el objetivo
                    // para que pueda importarse inmediatamente; el fichero de origen queda intacto.
                    t.Columns[index]=column with{Nullable=true};
                    log($"Aviso: no se pudo verificar nulabilidad de {t.Name}.{column.Name}; se migrará como NULLABLE ({x.Message}).");
                }
            }
        }
    }
    private static void MarkNullable(SolvaDor.Modules.BaseDatos.Models.TableSchema t,int index,Action<string> log)
    {
        var column=t.Columns[index];
        // A column that is already nullable is neither rewritten nor logged again.
        if(column.Nullable)return;
        t.Columns[index]=column with{Nullable=true};
        log($"Nulabilidad ajustada: {t.Name}.{column.Name} contiene NULL en Access; se creará como NULLABLE en PostgreSQL.");
    }
    private static void ReadIndexes(OleDbConnection cn,SolvaDor.Modules.BaseDatos.Models.TableSchema t)
    {
        foreach(var g in Rows(cn.GetOleDbSchemaTable(OleDbSchemaGuid.Indexes,new object?[]{null,null,null,null,t.Name}))
            .Where(x=>S(x,"INDEX_NAME").Length>0).GroupBy(x=>S(x,"INDEX_NAME"),StringComparer.OrdinalIgnoreCase))
        {
            // An index is unique or primary if any of its rows says so.
            var ix=new SolvaDor.Modules.BaseDatos.Models.IndexSchema(g.Key,g.Any(x=>B(x,"UNIQUE")),g.Any(x=>B(x,"PRIMARY_KEY")));
            ix.Columns.AddRange(g.OrderBy(x=>I(x,"ORDINAL_POSITION")).Select(x=>S(x,"COLUMN_NAME")).Where(x=>x.Length>0));
            // Indexes whose column names all came back empty are left out.
            if(ix.Columns.Count>0)t.Indexes.Add(ix);
        }
    }
    private static void ReadRelations(OleDbConnection cn,SolvaDor.Modules.BaseDatos.Models.DatabaseSchema s)
    {
        // Passing null as the restriction reads all foreign keys in one call; a key without a name
        // is grouped as FK_child_parent, so unnamed keys between the same two tables end up in one
        // relation.
        foreach(var g in Rows(cn.GetOleDbSchemaTable(OleDbSchemaGuid.Foreign_Keys,null))
            .GroupBy(x=>S(x,"FK_NAME").Length>0?S(x,"FK_NAME"):"FK_"+S(x,"FK_TABLE_NAME")+"_"+S(x,"PK_TABLE_NAME")))
        {
            var f=g.First();
            var rel=new SolvaDor.Modules.BaseDatos.Models.RelationSchema(g.Key,S(f,"FK_TABLE_NAME"),S(f,"PK_TABLE_NAME"));
            foreach(var x in g.OrderBy(y=>I(y,"ORDINAL")))
            {
                rel.ChildColumns.Add(S(x,"FK_COLUMN_NAME"));
                rel.ParentColumns.Add(S(x,"PK_COLUMN_NAME"));
            }
            // A relation is kept only if both tables and every column pair have names.
            if(rel.ChildTable.Length>0 && rel.ParentTable.Length>0 &&
                rel.ChildColumns.All(x=>x.Length>0) && rel.ParentColumns.All(x=>x.Length>0))s.Relations.Add(rel);
        }
    }
    /// <summary>
    /// Each "]" is doubled inside the brackets, so a name like a]b becomes [a]]b].
    /// </summary>
    private static string AQ(string n)=>"["+n.Replace("]","]]",StringComparison.Ordinal)+"]";
    private static IEnumerable<DataRow> Rows(DataTable? t)=>t?.Rows.Cast<DataRow>()??Enumerable.Empty<DataRow>();
    /// <summary>
    /// A missing column or DBNull gives "" rather than null, which lets callers test Length without
    /// a null check.
    /// </summary>
    private static string S(DataRow r,string n)=>r.Table.Columns.Contains(n)&&r[n]!=DBNull.Value?Convert.ToString(r[n])??"":"";
    /// <summary>
    /// A missing column or DBNull gives 0.
    /// </summary>
    private static int I(DataRow r,string n)=>r.Table.Columns.Contains(n)&&r[n]!=DBNull.Value?Convert.ToInt32(r[n],CultureInfo.InvariantCulture):0;
    /// <summary>
    /// A missing column or DBNull gives false.
    /// </summary>
    private static bool B(DataRow r,string n)=>r.Table.Columns.Contains(n)&&r[n]!=DBNull.Value&&Convert.ToBoolean(r[n],CultureInfo.InvariantCulture);
    private static void Try(Action a,Action<Exception> fail){try{a();}catch(Exception x){fail(x);}}
}
