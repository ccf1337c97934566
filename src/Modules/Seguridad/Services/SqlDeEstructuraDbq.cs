using System;
using System.Collections.Generic;
using System.Linq;

namespace SolvaDor.Modules.Seguridad.Services;

/// <summary>
/// El SQL de las líneas de un fichero .dbq, para Access o para PostgreSQL.
///
/// <para>Los códigos de tipo son los de DAO (<c>DataTypeEnum</c>) del programa de siempre:
/// 1 Sí/No, 2 Byte, 3 Entero, 4 Entero largo, 5 Moneda, 6 Simple, 7 Doble, 8 Fecha/Hora,
/// 9 Binario, 10 Texto (el tamaño es su longitud), 11 Objeto OLE, 12 Memo (texto largo),
/// 15 GUID, 16 Entero grande y 20 Decimal. Un código que no está en la lista se crea como texto.</para>
/// </summary>
public static class SqlDeEstructuraDbq
{
    /// <summary>Longitud de un texto al que el fichero no le pone tamaño.</summary>
    private const int TamanoTextoPorDefecto = 255;

    public static string Comillas(string nombre, bool esPostgres) =>
        esPostgres ? "\"" + nombre.Replace("\"", "\"\"") + "\"" : "[" + nombre.Replace("]", "]]") + "]";

    /// <summary>El tipo de la columna en el motor, para un código de tipo DAO y su tamaño.</summary>
    public static string TipoDe(int tipoCodigo, int tamano, bool esPostgres)
    {
        int largo = tamano > 0 ? tamano : TamanoTextoPorDefecto;
        return tipoCodigo switch
        {
            1 => esPostgres ? "boolean" : "YESNO",
            2 => esPostgres ? "smallint" : "BYTE",
            3 => esPostgres ? "smallint" : "SHORT",
            4 => esPostgres ? "integer" : "LONG",
            5 => esPostgres ? "numeric(19,4)" : "CURRENCY",
            6 => esPostgres ? "real" : "SINGLE",
            7 => esPostgres ? "double precision" : "DOUBLE",
            8 => esPostgres ? "timestamp" : "DATETIME",
            9 => esPostgres ? "bytea" : $"BINARY({Math.Min(largo, 255)})",
            11 => esPostgres ? "bytea" : "LONGBINARY",
            12 => esPostgres ? "text" : "LONGTEXT",
            15 => esPostgres ? "uuid" : "GUID",
            16 => esPostgres ? "bigint" : "DECIMAL(19,0)",
            20 => esPostgres ? "numeric(28,6)" : "DECIMAL(28,6)",
            // Access no admite textos cortos de más de 255: el resto va como texto largo.
            _ => esPostgres ? $"varchar({largo})" : (largo > 255 ? "LONGTEXT" : $"TEXT({largo})")
        };
    }

    public static string CrearTabla(string tabla, IEnumerable<(string Campo, int TipoCodigo, int Tamano)> campos, bool esPostgres)
    {
        // Un mismo campo repetido en el fichero se crea una sola vez (la primera).
        var vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var columnas = campos
            .Where(c => !string.IsNullOrWhiteSpace(c.Campo) && vistos.Add(c.Campo))
            .Select(c => Comillas(c.Campo, esPostgres) + " " + TipoDe(c.TipoCodigo, c.Tamano, esPostgres));
        return $"CREATE TABLE {Comillas(tabla, esPostgres)} ({string.Join(", ", columnas)})";
    }

    public static string AnadirColumna(string tabla, string campo, int tipoCodigo, int tamano, bool esPostgres) =>
        $"ALTER TABLE {Comillas(tabla, esPostgres)} ADD COLUMN {Comillas(campo, esPostgres)} {TipoDe(tipoCodigo, tamano, esPostgres)}";

    public static string CrearIndice(string nombreIndice, string tabla, List<string> camposClave, bool esPostgres, bool unico) =>
        $"CREATE {(unico ? "UNIQUE " : "")}INDEX {Comillas(nombreIndice, esPostgres)} ON {Comillas(tabla, esPostgres)} " +
        $"({string.Join(", ", camposClave.Select(c => Comillas(c, esPostgres)))})";

    /// <summary>
    /// PostgreSQL: las casillas Sí/No de una tabla como las de Access, que valen «No» si no se dice
    /// nada y nunca están vacías. Primero se rellenan las vacías, luego el valor por defecto y el NOT NULL.
    /// </summary>
    public static List<string> SiNoComoEnAccess(string tabla, List<string> columnas)
    {
        var sql = new List<string>();
        string t = Comillas(tabla, true);
        foreach (string columna in columnas)
        {
            string c = Comillas(columna, true);
            sql.Add($"UPDATE {t} SET {c} = false WHERE {c} IS NULL");
            sql.Add($"ALTER TABLE {t} ALTER COLUMN {c} SET DEFAULT false");
            sql.Add($"ALTER TABLE {t} ALTER COLUMN {c} SET NOT NULL");
        }
        return sql;
    }
}
