using System.Data.Common;
using SolvaDor.Modules.Articulos.Models;
using SolvaDor.Shared.Articulos;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Documentos;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Articulos.Repositories;

/// <summary>
/// Tablas <c>Tallas</c>, <c>Colores</c> y <c>StockVariantes</c> (Bloque 2).
/// </summary>
public static class AccessVariantesRepository
{
    private const string Tabla = "StockVariantes";

    /// <summary>
    /// Every table and column name goes through this so the SQL quoting matches whichever engine
    /// the company connection uses.
    /// </summary>
    private static string C(string nombre) => DbEngineHelper.Comillas(nombre);

    /// <summary>
    /// The table-name comparison ignores case, so "stockvariantes" and "StockVariantes" both count
    /// as present.
    /// </summary>
    private static bool HayTabla(DbConnection cn, string tabla)
        => DbEngineHelper.ObtenerNombresTablas(cn).Contains(tabla, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The table is checked first, so asking for a column of a missing table returns false instead
    /// of reading its columns.
    /// </summary>
    private static bool HayColumna(DbConnection cn, string tabla, string columna)
        => HayTabla(cn, tabla) && DbEngineHelper.ObtenerColumnasTabla(cn, tabla).ContainsKey(columna);

    /// <summary>
    /// The SQL is written with "?" placeholders, and values bind in order as parameters 1..n. A
    /// null value is sent as DBNull, so each placeholder still gets exactly one parameter.
    /// </summary>
    private static DbCommand Orden(DbConnection cn, DbTransaction? tx, string sql, params object[] valores)
    {
        var cmd = cn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = DbEngineHelper.NumerarPlaceholders(sql);

        for (var i = 0; i < valores.Length; i++)
        {
            DbEngineHelper.AgregarParametro(
                cmd,
                DbEngineHelper.NombreParametro(i + 1),
                valores[i] ?? DBNull.Value);
        }

        return cmd;
    }

    // ------------------------------------------------------------------
    // ¿Está activa la gestión de tallas y colores?
    // ------------------------------------------------------------------

    /// <summary>
    /// Toda la presentación y el movimiento de estas variantes dependen de
    /// <c>Configuracion.UsaTallas</c>. Sin ese interruptor no debe aparecer la columna Talla,
    /// bloquearse productos ni descontar packs: el programa sigue sirviendo cantidad plana.
    /// </summary>
    public static bool EstaActivo(DbConnection cn, DbTransaction? tx = null)
    {
        // Older databases without the switch column or the variants table count as "not active"
        // and make no query.
        if (!HayColumna(cn, "Configuracion", "UsaTallas") || !HayTabla(cn, Tabla))
            return false;

        using var cmd = Orden(cn, tx, $"SELECT {C("UsaTallas")} FROM {C("Configuracion")}");
        using var rd = cmd.ExecuteReader();
        // An empty Configuracion table or a null UsaTallas both read as false. Only the first row
        // is looked at.
        return rd.Read() && !rd.IsDBNull(0) && Convert.ToBoolean(rd.GetValue(0));
    }

    /// <summary>
    /// Any failure to open or read, a missing company database included, is swallowed and treated
    /// as inactive.
    /// </summary>
    public static bool EstaActivo()
    {
        try
        {
            using var cn = AppSession.CrearConexionEmpresa();
            cn.Open();
            return EstaActivo(cn);
        }
        catch (Exception) { return false; }
    }

    // ------------------------------------------------------------------
    // Artículos que llevan tallas
    // ------------------------------------------------------------------

    /// <summary>
    /// Artículos cuyo control ocupa <c>Talla</c>+<c>Color</c> (no lote): llevan stock POR talla
    /// y por color, no en <c>StockAlmacenes</c>. Hay que quitarlos del total de stock y del
    /// origen de lo servido, o un artículo de talla también contaría como cantidad plana.
    /// </summary>
    public static HashSet<string> LosQueLlevanTallas(DbConnection cn, DbTransaction? tx = null)
    {
        // Codes are compared without regard to case, so callers can test codes whatever their
        // case.
        var resultado = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // With the feature off, the result is always empty, even for articles marked LlevaTallas.
        if (!EstaActivo(cn, tx) || !HayColumna(cn, "Articulos", "LlevaTallas"))
            return resultado;

        using (var cmd = Orden(cn, tx,
                   $"SELECT {C("CodArticulo")} FROM {C("Articulos")} WHERE {C("LlevaTallas")} = ?", true))
        using (var rd = cmd.ExecuteReader())
        {
            // Codes are trimmed before they are stored, so padded values from fixed-width columns
            // still match.
            while (rd.Read())
                if (!rd.IsDBNull(0))
                    resultado.Add((rd.GetValue(0)?.ToString() ?? "").Trim());
        }

        // Un artículo de lote es por lote/caducidad aunque también lleve talla.
        resultado.ExceptWith(AccessLotesRepository.LosQueLlevanLotes(cn, tx));

        // Si el artículo no controla stock no debe aparecer en el movimiento ni contar en servido.
        resultado.ExceptWith(AccessStockRepository.LosQueNoLlevanStock(cn, tx));

        // The result holds only articles with sizes that are not lot-controlled and that do
        // control stock.
        return resultado;
    }

    // ------------------------------------------------------------------
    // Movimiento del stock por variante
    // ------------------------------------------------------------------

    /// <summary>
    /// Suma o resta en <c>StockVariantes</c>. Usa diferencia sobre el valor actual y, si no
    /// hay fila, la crea. No toca <c>StockAlmacenes</c>: el llamador decide a cuál va el
    /// movimiento.
    /// </summary>
    public static void Mover(DbConnection cn, DbTransaction tx,
        string codArticulo, string codAlmacen, string talla, string color, decimal delta)
    {
        // An empty size and colour, a zero delta or a missing table make this a no-op, with no row
        // created.
        if (!ReglasTallasYColores.TieneVariante(talla, color) || delta == 0 || !HayTabla(cn, Tabla))
            return;

        var codTalla = ReglasTallasYColores.ParaGuardar(talla);
        var codColor = ReglasTallasYColores.ParaGuardar(color);
        // The quantity is bound as a double, so a decimal delta may lose precision past double's
        // range of significant digits.
        var valor = Convert.ToDouble(delta, System.Globalization.CultureInfo.InvariantCulture);

        // Actualizar primero y crear solo si no existe. Varias líneas de un mismo albarán suman
        // sobre la misma fila.
        using (var upd = Orden(cn, tx,
            $"UPDATE {C(Tabla)} SET {C("Cantidad")} = {C("Cantidad")} + ? " +
            $"WHERE {C("CodArticulo")} = ? AND {C("CodAlmacen")} = ? " +
            $"AND {C("CodTalla")} = ? AND {C("CodColor")} = ?",
            valor, codArticulo.Trim(), codAlmacen.Trim(), codTalla, codColor))
        {
            // The update adds to the stored amount, so concurrent lines add up instead of
            // overwriting. An insert happens only when no row matched.
            if (upd.ExecuteNonQuery() > 0)
                return;
        }

        // A new row starts at the delta itself, so a first movement of -3 leaves the quantity at
        // -3.
        using var ins = Orden(cn, tx,
            $"INSERT INTO {C(Tabla)} ({C("CodArticulo")}, {C("CodAlmacen")}, {C("CodTalla")}, " +
            $"{C("CodColor")}, {C("Cantidad")}) VALUES (?, ?, ?, ?, ?)",
            codArticulo.Trim(), codAlmacen.Trim(), codTalla, codColor, valor);
        ins.ExecuteNonQuery();
    }

    /// <summary>Lee el stock de una variante; no existir la fila equivale a 0, no a error.</summary>
    public static decimal Cantidad(DbConnection cn, DbTransaction? tx,
        string codArticulo, string codAlmacen, string talla, string color)
    {
        // A missing table reads as zero stock, not as an error.
        if (!HayTabla(cn, Tabla))
            return 0m;

        using var cmd = Orden(cn, tx,
            $"SELECT {C("Cantidad")} FROM {C(Tabla)} WHERE {C("CodArticulo")} = ? AND {C("CodAlmacen")} = ? " +
            $"AND {C("CodTalla")} = ? AND {C("CodColor")} = ?",
            codArticulo.Trim(), codAlmacen.Trim(),
            ReglasTallasYColores.ParaGuardar(talla), ReglasTallasYColores.ParaGuardar(color));

        // A missing row returns null and a null column returns DBNull. Both map to 0.
        var valor = cmd.ExecuteScalar();
        return valor == null || valor is DBNull
            ? 0m
            : Convert.ToDecimal(valor, System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Stock de todas las variantes de varios artículos en una sola consulta. Sirve para las
    /// pantallas de Pedido/Albarán: si un artículo de tallas se contara como stock plano, se
    /// podría vender un código que la línea guarda <b>vacío</b> en lugar de su talla.
    /// </summary>
    public static Dictionary<string, decimal> StockDe(DbConnection cn, IEnumerable<string> codigosArticulo)
    {
        // The key is whatever ReglasStockAlServir.Clave builds from article, warehouse, size and
        // colour. Callers must build lookups with the same function.
        var resultado = new Dictionary<string, decimal>();
        // Blank codes are dropped and duplicates are removed without regard to case, so each code
        // binds one IN parameter.
        var codigos = codigosArticulo
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Select(c => c.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // An empty list returns early, because "IN ()" is not valid SQL.
        if (codigos.Count == 0 || !HayTabla(cn, Tabla))
            return resultado;

        // The command is created without a transaction, so it must not be used on a connection
        // with a pending transaction.
        using var cmd = cn.CreateCommand();
        var lista = string.Join(", ", Enumerable.Range(1, codigos.Count).Select(DbEngineHelper.Placeholder));
        cmd.CommandText =
            $"SELECT {C("CodArticulo")}, {C("CodAlmacen")}, {C("CodTalla")}, {C("CodColor")}, {C("Cantidad")} " +
            $"FROM {C(Tabla)} WHERE {C("CodArticulo")} IN ({lista})";

        for (var i = 0; i < codigos.Count; i++)
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(i + 1), codigos[i]);

        using var rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            var clave = ReglasStockAlServir.Clave(
                rd.GetValue(0)?.ToString(), rd.GetValue(1)?.ToString(),
                rd.GetValue(2)?.ToString(), rd.GetValue(3)?.ToString());

            resultado[clave] = rd.IsDBNull(4) ? 0m : Convert.ToDecimal(rd.GetValue(4), System.Globalization.CultureInfo.InvariantCulture);
        }

        return resultado;
    }

    // ------------------------------------------------------------------
    // CRUD del catálogo (usado por los formularios)
    // ------------------------------------------------------------------

    /// <summary>¿Existe ya ese código?</summary>
    public static bool ExisteElCodigo(DbConnection cn, string tabla, string campo, string codigo)
    {
        // A missing table answers "exists", so callers treat the code as taken and do not insert
        // into it.
        if (!HayTabla(cn, tabla))
            return true;

        using var cmd = Orden(cn, null, $"SELECT COUNT(*) FROM {C(tabla)} WHERE {C(campo)} = ?", codigo.Trim());
        return Convert.ToInt32(cmd.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture) > 0;
    }

    /// <summary>Stock del artículo repartido en sus tallas y colores, ya con sus nombres.</summary>
    public static List<VarianteDeArticulo> LosDelArticulo(string codArticulo)
    {
        var resultado = new List<VarianteDeArticulo>();

        if (string.IsNullOrWhiteSpace(codArticulo))
            return resultado;

        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();

        // A missing variants table gives an empty list, with no error.
        if (!HayTabla(cn, Tabla))
            return resultado;

        var tallas = Nombres(cn, "Tallas", "CodTalla");
        var colores = Nombres(cn, "Colores", "CodColor");

        using var cmd = Orden(cn, null,
            $"SELECT {C("CodAlmacen")}, {C("CodTalla")}, {C("CodColor")}, {C("Cantidad")} " +
            $"FROM {C(Tabla)} WHERE {C("CodArticulo")} = ?",
            codArticulo.Trim());

        using var rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            // The display form of the stored size and colour is also the key for the name lookup.
            // An unknown code shows an empty description.
            var talla = ReglasTallasYColores.ParaEnsenar(rd.GetValue(1)?.ToString());
            var color = ReglasTallasYColores.ParaEnsenar(rd.GetValue(2)?.ToString());

            resultado.Add(new VarianteDeArticulo
            {
                CodAlmacen = (rd.GetValue(0)?.ToString() ?? "").Trim(),
                CodTalla = talla,
                DescripcionTalla = tallas.GetValueOrDefault(talla, ""),
                CodColor = color,
                DescripcionColor = colores.GetValueOrDefault(color, ""),
                Cantidad = (rd.IsDBNull(3) ? 0m : Convert.ToDecimal(rd.GetValue(3), System.Globalization.CultureInfo.InvariantCulture))
                    .ToString("0.####", System.Globalization.CultureInfo.CurrentCulture)
            });
        }

        // Warehouse order uses the default comparer, while size and colour order ignore case.
        return resultado
            .OrderBy(v => v.CodAlmacen)
            .ThenBy(v => v.CodTalla, StringComparer.OrdinalIgnoreCase)
            .ThenBy(v => v.CodColor, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Keys are trimmed and matched without regard to case. A repeated code keeps the last
    /// description read.
    /// </summary>
    private static Dictionary<string, string> Nombres(DbConnection cn, string tabla, string campo)
    {
        var resultado = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        if (!HayTabla(cn, tabla))
            return resultado;

        using var cmd = Orden(cn, null, $"SELECT {C(campo)}, {C("Descripcion")} FROM {C(tabla)}");
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
            resultado[(rd.GetValue(0)?.ToString() ?? "").Trim()] = (rd.GetValue(1)?.ToString() ?? "").Trim();

        return resultado;
    }

    /// <summary>
    /// Guarda el control convertido en los dos interruptores que usan albarán, caducidades y stock.
    /// No deja a la vez lote y talla; ese error habría abierto dos modos de movimiento.
    /// </summary>
    public static void GuardarControl(string codArticulo, bool llevaLotes, bool llevaTallas)
    {
        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();

        // Control decides the final mode, so the two flags written here are never both true.
        var control = ReglasTallasYColores.Control(llevaLotes, llevaTallas);
        foreach (var (columna, valor) in new (string, bool)[]
        {
            ("LlevaLotes", control == ControlDeArticulo.Lotes),
            ("LlevaTallas", control == ControlDeArticulo.TallasYColores)
        })
        {
            // A missing column is skipped, so databases without lots or without sizes still save
            // the other flag.
            if (!HayColumna(cn, "Articulos", columna))
                continue;
            using var cmd = Orden(cn, null,
                $"UPDATE {C("Articulos")} SET {C(columna)} = ? WHERE {C("CodArticulo")} = ?",
                valor, codArticulo.Trim());
            // The two updates run on no transaction, so a failure in between leaves only the first
            // flag changed.
            cmd.ExecuteNonQuery();
        }
    }
}
