using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using SolvaDor.Modules.Articulos.Models;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Articulos.Repositories;

/// <summary>
/// «A qué proveedor se compra» cada artículo (ArticulosProveedores), tal y como lo
/// usa GestionIN: apuntaba a la tabla Proveedores, se ponía por defecto con un botón
/// y al guardar el artículo se escribía en la columna CodProveedor de siempre, de modo
/// que el Bloc de Pedidos sugiere ese proveedor. Además, al confirmar un albarán se
/// guarda allí la última compra y su coste.
/// </summary>
public static class AccessArticuloProveedoresRepository
{
    private const string Tabla = "ArticulosProveedores";

    /// <summary>Comillas para el motor de esta empresa.</summary>
    private static string C(string nombre) => DbEngineHelper.Comillas(nombre);

    private static bool HayTabla(DbConnection cn) =>
        DbEngineHelper.ObtenerNombresTablas(cn).Contains(Tabla, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Placeholders are written as "?" and renumbered for the engine in use; parameters are named
    /// 1, 2, … in the order given, so the order of values must match the order of "?" in the SQL.
    /// Null values go to the database as DBNull.
    /// </summary>
    private static DbCommand Orden(DbConnection cn, DbTransaction? tx, string sql, params object?[] valores)
    {
        var cmd = cn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = DbEngineHelper.NumerarPlaceholders(sql);
        for (var i = 0; i < valores.Length; i++)
        {
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(i + 1), valores[i] ?? DBNull.Value);
        }
        return cmd;
    }

    /// <summary>
    /// Null becomes "", and anything else is converted to text and trimmed, so padded fixed-width
    /// columns still compare equal to trimmed codes.
    /// </summary>
    private static string Texto(DbDataReader r, int i) =>
        r.IsDBNull(i) ? "" : (r.GetValue(i)?.ToString() ?? "").Trim();

    /// <summary>
    /// Numbers are read without culture, then shown in the current culture with up to four decimals
    /// and no trailing zeros, so 12.5000 shows as "12,5" under a comma culture. A null value gives
    /// "".
    /// </summary>
    private static string Numero(object? valor)
    {
        if (valor is null || valor is DBNull)
        {
            return "";
        }
        var d = Convert.ToDecimal(valor, CultureInfo.InvariantCulture);
        return d.ToString("0.####", CultureInfo.CurrentCulture);
    }

    /// <summary>¿Esta empresa tiene ya la tabla de proveedores por artículo?</summary>
    public static bool HayLaTabla()
    {
        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        return HayTabla(cn);
    }

    /// <summary>Código → nombre de los proveedores (para mostrar el nombre y no solo el código).</summary>
    private static Dictionary<string, string> NombresDeProveedores(DbConnection cn)
    {
        var salida = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // All suppliers are loaded because the purchase lines may name any supplier, not only the
        // ones linked to this item.
        using var cmd = Orden(cn, null, $"SELECT {C("CodProveedor")}, {C("Nombre")} FROM {C("Proveedores")}");
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            salida[Texto(r, 0)] = Texto(r, 1);
        }
        return salida;
    }

    /// <summary>
    /// Los proveedores del artículo. El de por defecto (el de la columna CodProveedor)
    /// se incluye siempre aunque la tabla estuviera vacía o no lo listara, y va el
    /// primero — como en GestionIN.
    /// </summary>
    public static List<ArticuloProveedor> LosDelArticulo(
        string codArticulo, string? codProveedorDefecto, string? referenciaDefecto, string? costeDefecto)
    {
        var salida = new List<ArticuloProveedor>();
        if (string.IsNullOrWhiteSpace(codArticulo))
        {
            return salida;
        }

        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();

        if (HayTabla(cn))
        {
            using var cmd = Orden(cn, null,
                $"SELECT {C("CodProveedor")}, {C("Referencia")}, {C("Descripcion")}, {C("PrecioCoste")}, {C("FechaUltimaCompra")} " +
                $"FROM {C(Tabla)} WHERE {C("CodArticulo")} = ?", codArticulo.Trim());
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                salida.Add(new ArticuloProveedor
                {
                    CodArticulo = codArticulo.Trim(),
                    CodProveedor = Texto(r, 0),
                    Referencia = Texto(r, 1),
                    Descripcion = Texto(r, 2),
                    PrecioCoste = Numero(r.GetValue(3)),
                    FechaUltimaCompra = r.IsDBNull(4) ? "" : Convert.ToDateTime(r.GetValue(4), CultureInfo.InvariantCulture).ToString("dd/MM/yyyy", CultureInfo.CurrentCulture)
                });
            }
        }

        // El de por defecto del artículo: si ya está en la lista de la tabla, se le marca
        // por defecto; si no, se añade (para que al guardar no se pierda).
        var defecto = (codProveedorDefecto ?? "").Trim();
        if (defecto.Length > 0)
        {
            var ya = salida.FirstOrDefault(p => string.Equals(p.CodProveedor, defecto, StringComparison.OrdinalIgnoreCase));
            // The default supplier is added even if the table is missing or has no row for it,
            // taking the reference and cost from the item itself, so saving the list afterwards
            // does not lose it.
            if (ya is null)
            {
                ya = new ArticuloProveedor
                {
                    CodArticulo = codArticulo.Trim(),
                    CodProveedor = defecto,
                    Referencia = referenciaDefecto ?? "",
                    PrecioCoste = costeDefecto ?? ""
                };
                salida.Add(ya);
            }
            // Case is ignored when matching, so a table row "p01" picks up the default mark for a
            // default of "P01" and no second row is added.
            ya.PorDefecto = true;
        }

        // Nombre de cada proveedor de la lista.
        if (salida.Count > 0)
        {
            // One placeholder per listed supplier, so three suppliers give "?, ?, ?". This only
            // runs when the list has at least one entry, because an empty IN () list is not valid
            // SQL.
            var codigos = string.Join(", ", salida.Select(_ => "?"));
            var nombres = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            using (var cmd = Orden(cn, null,
                $"SELECT {C("CodProveedor")}, {C("Nombre")} FROM {C("Proveedores")} WHERE {C("CodProveedor")} IN ({codigos})",
                salida.Select(p => (object?)p.CodProveedor).ToArray()))
            using (var r = cmd.ExecuteReader())
            {
                while (r.Read())
                {
                    nombres[Texto(r, 0)] = Texto(r, 1);
                }
            }
            foreach (var p in salida)
            {
                p.NombreProveedor = nombres.TryGetValue(p.CodProveedor, out var n) ? n : "";
            }
        }

        // Defaults go first because true sorts after false and the order is descending; the rest
        // follow by supplier code, ignoring case. With no default, the list is simply by code.
        return salida.OrderByDescending(p => p.PorDefecto).ThenBy(p => p.CodProveedor, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static decimal? LeerCoste(string? texto)
    {
        var limpio = (texto ?? "").Trim();
        return limpio.Length > 0 && decimal.TryParse(limpio, System.Globalization.NumberStyles.Number, CultureInfo.CurrentCulture, out var n)
            ? n
            : null;
    }

    /// <summary>
    /// Guarda un renglón: actualiza si ya está y, si no, lo inserta. El precio se
    /// guarda como número (REAL), que es como casan con la tabla ArticulosProveedores
    /// de GestionIN; la referencia y la descripción, como texto.
    /// </summary>
    public static void Guardar(ArticuloProveedor fila)
    {
        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        if (!HayTabla(cn))
        {
            throw new InvalidOperationException("Falta la tabla de proveedores por artículo: pulsa «Actualizar» en esta empresa.");
        }

        var coste = LeerCoste(fila.PrecioCoste);
        // An empty cost is allowed and stored as null; only text that is not empty and does not
        // parse as a number in the current culture is rejected.
        if (fila.PrecioCoste.Trim().Length > 0 && coste is null)
        {
            throw new InvalidOperationException("El precio de coste «" + fila.PrecioCoste + "» no es un número.");
        }

        // The cost is written as a double so that it fits the numeric REAL column; the reference
        // and description go through Vacio, so blank text is stored as null.
        object? costeBd = coste.HasValue ? Convert.ToDouble(coste.Value, CultureInfo.InvariantCulture) : null;

        using (var upd = Orden(cn, null,
                   $"UPDATE {C(Tabla)} SET {C("Referencia")} = ?, {C("Descripcion")} = ?, {C("PrecioCoste")} = ? " +
                   $"WHERE {C("CodArticulo")} = ? AND {C("CodProveedor")} = ?",
                   Vacio(fila.Referencia), Vacio(fila.Descripcion), costeBd, fila.CodArticulo.Trim(), fila.CodProveedor.Trim()))
        {
            // An update that touches no row means the pair is not stored yet, so the insert runs.
            // If two writers do this at once, both can reach the insert.
            if (upd.ExecuteNonQuery() > 0)
            {
                return;
            }
        }

        using var ins = Orden(cn, null,
            $"INSERT INTO {C(Tabla)} ({C("CodArticulo")}, {C("CodProveedor")}, {C("Referencia")}, {C("Descripcion")}, {C("PrecioCoste")}) " +
            $"VALUES (?, ?, ?, ?, ?)",
            fila.CodArticulo.Trim(), fila.CodProveedor.Trim(), Vacio(fila.Referencia), Vacio(fila.Descripcion), costeBd);
        ins.ExecuteNonQuery();
    }

    private static object? Vacio(string? texto) => string.IsNullOrWhiteSpace(texto) ? null : texto.Trim();

    /// <summary>Quita una fila de la tabla.</summary>
    public static void Quitar(string codArticulo, string codProveedor)
    {
        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        // When the table is missing there is nothing to remove, so this returns quietly, while
        // Guardar throws in the same case.
        if (!HayTabla(cn))
        {
            return;
        }
        using var cmd = Orden(cn, null,
            $"DELETE FROM {C(Tabla)} WHERE {C("CodArticulo")} = ? AND {C("CodProveedor")} = ?",
            codArticulo.Trim(), codProveedor.Trim());
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Pone un proveedor (y su referencia) por defecto en el artículo — el mismo
    /// efecto que el botón «por defecto» de GestionIN. Es una orden suelta: no
    /// requiere guardar el artículo entero.
    /// </summary>
    public static void PonerPorDefecto(string codArticulo, string codProveedor, string? referencia)
    {
        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        // This writes only to the Articulos row and does not touch ArticulosProveedores; a blank
        // reference is stored as null.
        using var cmd = Orden(cn, null,
            $"UPDATE {C("Articulos")} SET {C("CodProveedor")} = ?, {C("CodArticuloProveedor")} = ? WHERE {C("CodArticulo")} = ?",
            codProveedor.Trim(), Vacio(referencia), codArticulo.Trim());
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// El precio de coste al que este artículo se compra a este proveedor (el último).
    /// </summary>
    public static decimal? CosteDe(string codArticulo, string codProveedor)
    {
        try
        {
            using var cn = AppSession.CrearConexionEmpresa();
            cn.Open();
            if (!HayTabla(cn))
            {
                return null;
            }
            using var cmd = Orden(cn, null,
                $"SELECT {C("PrecioCoste")} FROM {C(Tabla)} WHERE {C("CodArticulo")} = ? AND {C("CodProveedor")} = ?",
                codArticulo.Trim(), codProveedor.Trim());
            var valor = cmd.ExecuteScalar();
            if (valor is null || valor is DBNull)
            {
                return null;
            }
            var d = Convert.ToDecimal(valor, CultureInfo.InvariantCulture);
            // A stored cost of zero or less counts as no cost, the same as a missing row, a
            // missing table or any error.
            return d > 0 ? d : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Anota en la tabla la última compra de esos artículos a ese proveedor (fecha y,
    /// si vino, precio del albarán). Como en GestionIN: actualiza el renglón si ya
    /// existe y crea uno nuevo si no. Nunca lanza: si falla, el albarán queda guardado
    /// y esto se queda en nada.
    /// </summary>
    public static void RegistrarCompras(string codProveedor, IEnumerable<(string CodArticulo, decimal Precio)> lineas, DateTime fecha)
    {
        if (string.IsNullOrWhiteSpace(codProveedor))
        {
            return;
        }
        try
        {
            using var cn = AppSession.CrearConexionEmpresa();
            cn.Open();
            if (!HayTabla(cn))
            {
                return;
            }

            // Existing rows for this supplier are read once before the loop, so each item decides
            // between update and insert without its own lookup.
            var yaExisten = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var cmd = Orden(cn, null, $"SELECT {C("CodArticulo")} FROM {C(Tabla)} WHERE {C("CodProveedor")} = ?", codProveedor.Trim()))
            using (var r = cmd.ExecuteReader())
            {
                while (r.Read())
                {
                    yaExisten.Add(Texto(r, 0));
                }
            }

            // Un artículo puede venir repetido en el albarán: nos quedamos con su precio.
            var soloUnaVez = lineas
                .Where(l => !string.IsNullOrWhiteSpace(l.CodArticulo))
                .GroupBy(l => l.CodArticulo.Trim(), StringComparer.OrdinalIgnoreCase)
                .Select(g => (CodArticulo: g.Key, Precio: g.Last().Precio));

            foreach (var (codArticulo, precio) in soloUnaVez)
            {
                // A price of zero or less is stored as null. On an existing row it is not written
                // at all, so the last known cost stays; a new row gets a null cost.
                object? costeBd = precio > 0 ? Convert.ToDouble(precio, CultureInfo.InvariantCulture) : null;
                if (yaExisten.Contains(codArticulo))
                {
                    // The SET list and the values must stay in the same order: the date, then the
                    // cost only when there is one, then the two key values for the WHERE.
                    var set = costeBd is null
                        ? C("FechaUltimaCompra") + " = ?"
                        : C("FechaUltimaCompra") + " = ?, " + C("PrecioCoste") + " = ?";
                    var valores = new List<object?> { fecha.Date };
                    if (costeBd is not null)
                    {
                        valores.Add(costeBd);
                    }
                    valores.Add(codArticulo);
                    valores.Add(codProveedor.Trim());
                    using var upd = Orden(cn, null,
                        $"UPDATE {C(Tabla)} SET {set} WHERE {C("CodArticulo")} = ? AND {C("CodProveedor")} = ?", valores.ToArray());
                    upd.ExecuteNonQuery();
                }
                else
                {
                    using var ins = Orden(cn, null,
                        $"INSERT INTO {C(Tabla)} ({C("CodArticulo")}, {C("CodProveedor")}, {C("PrecioCoste")}, {C("FechaUltimaCompra")}) VALUES (?, ?, ?, ?)",
                        codArticulo, codProveedor.Trim(), costeBd, fecha.Date);
                    ins.ExecuteNonQuery();
                }
            }
        }
        catch (Exception)
        {
            // A propósito: la compra ya está hecha; la memoria de proveedores no puede
            // tumbar la firma.
        }
    }

    /// <summary>
    /// Las compras del artículo, línea a línea de los albaranes de compra, con el
    /// proveedor, su referencia y descripción, y de la más reciente a la más antigua.
    /// </summary>
    public static List<CompraDeArticulo> ComprasDelArticulo(string codArticulo)
    {
        if (string.IsNullOrWhiteSpace(codArticulo))
        {
            return new List<CompraDeArticulo>();
        }

        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();

        var nombres = NombresDeProveedores(cn);
        var referencias = new Dictionary<string, (string Referencia, string Descripcion)>(StringComparer.OrdinalIgnoreCase);
        if (HayTabla(cn))
        {
            using var cmd = Orden(cn, null,
                $"SELECT {C("CodProveedor")}, {C("Referencia")}, {C("Descripcion")} FROM {C(Tabla)} WHERE {C("CodArticulo")} = ?",
                codArticulo.Trim());
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                // Keyed by supplier code only, because the query is already limited to this item;
                // a later duplicate row replaces an earlier one.
                referencias[Texto(r, 0)] = (Texto(r, 1), Texto(r, 2));
            }
        }

        // No todas las empresas tienen la columna de lote en las líneas de albarán.
        var lote = DbEngineHelper.ObtenerColumnasTabla(cn, "ComAlbaLin").ContainsKey("Lote") ? "L." + C("Lote") : "''";
        var sql =
            $"SELECT L.{C("CodProveedor")}, L.{C("NumAlbaran")}, L.{C("Cantidad")}, L.{C("Precio")}, {lote}, A.{C("FechaAlbaran")} " +
            $"FROM {C("ComAlbaLin")} AS L INNER JOIN {C("ComAlba")} AS A ON (L.{C("CodProveedor")} = A.{C("CodProveedor")} AND L.{C("NumAlbaran")} = A.{C("NumAlbaran")}) " +
            $"WHERE L.{C("CodArticulo")} = ?";

        var compras = new List<(DateTime? Fecha, CompraDeArticulo Compra)>();
        using (var cmd = Orden(cn, null, sql, codArticulo.Trim()))
        using (var r = cmd.ExecuteReader())
        {
            while (r.Read())
            {
                var codProveedor = Texto(r, 0);
                // When the supplier has no row, the tuple stays default and its null fields become
                // "" just below.
                referencias.TryGetValue(codProveedor, out var referencia);
                DateTime? fecha = r.IsDBNull(5) ? null : Convert.ToDateTime(r.GetValue(5), CultureInfo.InvariantCulture);
                compras.Add((fecha, new CompraDeArticulo
                {
                    CodProveedor = codProveedor,
                    NombreProveedor = nombres.TryGetValue(codProveedor, out var nombre) ? nombre : "",
                    Referencia = referencia.Referencia ?? "",
                    DescripcionProveedor = referencia.Descripcion ?? "",
                    Albaran = Texto(r, 1),
                    Cantidad = Numero(r.GetValue(2)),
                    Precio = Numero(r.GetValue(3)),
                    Lote = Texto(r, 4),
                    Fecha = fecha?.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture) ?? ""
                }));
            }
        }

        // Lines with no delivery-note date count as the oldest and go last.
        return compras.OrderByDescending(c => c.Fecha ?? DateTime.MinValue).Select(c => c.Compra).ToList();
    }
}
