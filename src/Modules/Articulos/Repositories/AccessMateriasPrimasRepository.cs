/*
 * Reads and maintains the rows of the MateriasPrimas table, each linking a parent article code to
 * a component code with a quantity, and works out a parent's total cost from its components. Each
 * public method that reaches the database opens its own company connection through AppSession. It
 * builds SQL from quoted identifiers and numbered parameters, and disposes the connection, command
 * and reader before returning. Writes run Validar first, and Insertar and key-changing updates
 * check Existe on the same connection before writing. Updates and deletes throw unless exactly one
 * row is affected. ToText, ToDecimal and SafeRead turn reader values into trimmed strings or
 * decimals, with nulls becoming empty or zero.
 */
using SolvaDor.Modules.Articulos.Models;
using SolvaDor.Shared.Articulos;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Services;
using System.Data.Common;
using System.Globalization;

namespace SolvaDor.Modules.Articulos.Repositories
{
    public sealed class AccessMateriasPrimasRepository
    {
        /// <summary>
        /// Every table and column name passes through DbEngineHelper.Comillas before being spliced
        /// into SQL text; only these fixed literals are interpolated, and all caller values go
        /// through parameters.
        /// </summary>
        private static string C(string identificador) => DbEngineHelper.Comillas(identificador);

        /// <summary>
        /// Lists every article as code and description, ordered by code, for use as a pick list.
        /// </summary>
        public List<(string CodArticulo, string Descripcion)> ObtenerArticulos()
        {
            using DbConnection cn = AppSession.CrearConexionEmpresa();
            cn.Open();

            using DbCommand cmd = cn.CreateCommand();
            cmd.CommandText = $"SELECT {C("CodArticulo")}, {C("Descripcion")} FROM {C("Articulos")} ORDER BY {C("CodArticulo")}";

            using DbDataReader rd = cmd.ExecuteReader();
            List<(string CodArticulo, string Descripcion)> items = new List<(string, string)>();

            while (rd.Read())
            {
                string codigo = ToText(rd["CodArticulo"]);
                // Rows whose code is blank after trimming are dropped, while a missing description
                // is kept as an empty string.
                if (!string.IsNullOrWhiteSpace(codigo))
                    items.Add((codigo, ToText(rd["Descripcion"])));
            }

            return items;
        }

        /// <summary>
        /// Returns the trimmed description, or an empty string when the code is blank, no row
        /// matches (ExecuteScalar gives null) or the column holds a database null.
        /// </summary>
        public string ObtenerDescripcionArticulo(string codArticulo)
        {
            if (string.IsNullOrWhiteSpace(codArticulo))
                return string.Empty;

            using DbConnection cn = AppSession.CrearConexionEmpresa();
            cn.Open();

            using DbCommand cmd = cn.CreateCommand();
            cmd.CommandText = $"SELECT {C("Descripcion")} FROM {C("Articulos")} WHERE {C("CodArticulo")} = {DbEngineHelper.Placeholder(1)}";
            // The code is trimmed before matching, so " A1 " looks up "A1"; every other query and
            // write in this class trims its keys the same way.
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), codArticulo.Trim());

            object? value = cmd.ExecuteScalar();
            return value == null || value == DBNull.Value ? string.Empty : Convert.ToString(value)?.Trim() ?? string.Empty;
        }

        /// <summary>
        /// Returns the components of one parent article, ordered by component code, with each
        /// component's own description. A blank code returns an empty list without touching the
        /// database.
        /// </summary>
        public List<MateriaPrimaArticulo> ObtenerPorArticulo(string codArticulo)
        {
            List<MateriaPrimaArticulo> items = new List<MateriaPrimaArticulo>();

            if (string.IsNullOrWhiteSpace(codArticulo))
                return items;

            using DbConnection cn = AppSession.CrearConexionEmpresa();
            cn.Open();

            // The LEFT JOIN keeps component rows whose code has no matching article; their
            // description comes back as null and ends up empty.
            string sql =
 $@"
SELECT mp.{C("CodArticulo")}, mp.{C("CodMP")}, mp.{C("Cantidad")}, a.{C("Descripcion")}
FROM {C("MateriasPrimas")} AS mp
LEFT JOIN {C("Articulos")} AS a ON mp.{C("CodMP")} = a.{C("CodArticulo")}
WHERE mp.{C("CodArticulo")} = {DbEngineHelper.Placeholder(1)}
ORDER BY mp.{C("CodMP")}";

            using DbCommand cmd = cn.CreateCommand();
            cmd.CommandText = sql;
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), codArticulo.Trim());

            using DbDataReader rd = cmd.ExecuteReader();

            while (rd.Read())
            {
                // SafeRead is used for the joined description, so a missing column or failed read
                // yields an empty string instead of an exception.
                items.Add(new MateriaPrimaArticulo
                {
                    CodArticulo = ToText(rd["CodArticulo"]),
                    CodMP = ToText(rd["CodMP"]),
                    Cantidad = ToDecimal(rd["Cantidad"]),
                    DescripcionMP = SafeRead(rd, "Descripcion")
                });
            }

            return items;
        }

        /// <summary>
        /// Sums quantity times unit cost over all components, taking each unit cost from
        /// ReglasValorDeStock.ElCosteDelArticulo given the calculated average cost and the stored
        /// PrecioCoste. For example, quantities 2 and 0.5 with unit costs 1.50 and 4.00 give 3.00 +
        /// 2.00 = 5.00. A blank code or an article with no components gives 0.
        /// </summary>
        public decimal ObtenerPrecioCosteTotal(string codArticulo)
        {
            if (string.IsNullOrWhiteSpace(codArticulo))
                return 0m;

            using DbConnection cn = AppSession.CrearConexionEmpresa();
            cn.Open();

            string sql =
 $@"
SELECT mp.{C("CodMP")}, mp.{C("Cantidad")}, a.{C("PrecioCoste")}
FROM {C("MateriasPrimas")} AS mp
LEFT JOIN {C("Articulos")} AS a ON mp.{C("CodMP")} = a.{C("CodArticulo")}
WHERE mp.{C("CodArticulo")} = {DbEngineHelper.Placeholder(1)}";

            using DbCommand cmd = cn.CreateCommand();
            cmd.CommandText = sql;
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), codArticulo.Trim());

            List<(string Codigo, decimal Cantidad, decimal CosteSinIva)> componentes = new();

            // The reader is closed in its own block so the connection has no open reader when it
            // is handed to CostesYVentasCalculados below.
            using (DbDataReader rd = cmd.ExecuteReader())
            {
                while (rd.Read())
                {
                    componentes.Add(
                        (
                            Codigo: Convert.ToString(rd["CodMP"], CultureInfo.InvariantCulture)?.Trim() ?? "",
                            Cantidad: ToDecimal(rd["Cantidad"]),
                            CosteSinIva: rd["PrecioCoste"] is DBNull ? 0m : ToDecimal(rd["PrecioCoste"])
                        ));
                }
            }

            // Calculated costs are requested for every component code as of today; a code missing
            // from the result gives null through GetValueOrDefault, so ElCosteDelArticulo receives
            // a null average cost for it.
            Dictionary<string, CosteYVentaCalculados> calculados =
                AccessArticuloRepository.CostesYVentasCalculados(cn, componentes.Select(c => c.Codigo), DateTime.Today);

            return componentes.Sum(c => c.Cantidad * ReglasValorDeStock.ElCosteDelArticulo(calculados.GetValueOrDefault(c.Codigo)?.CosteMedio, c.CosteSinIva));
        }

        /// <summary>
        /// Validates, refuses a duplicate parent and component pair with an
        /// InvalidOperationException, then inserts the trimmed codes and the quantity.
        /// </summary>
        public void Insertar(MateriaPrimaArticulo item)
        {
            Validar(item, alta: true);

            using DbConnection cn = AppSession.CrearConexionEmpresa();
            cn.Open();

            if (Existe(cn, item.CodArticulo, item.CodMP))
                throw new InvalidOperationException($"Ya existe la materia prima '{item.CodMP}' para el artículo '{item.CodArticulo}'.");

            using DbCommand cmd = cn.CreateCommand();
            cmd.CommandText =
 $"INSERT INTO {C("MateriasPrimas")} ({C("CodArticulo")}, {C("CodMP")}, {C("Cantidad")}) VALUES ({DbEngineHelper.Placeholder(1)}, {DbEngineHelper.Placeholder(2)}, {DbEngineHelper.Placeholder(3)})";

            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), item.CodArticulo.Trim());
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), item.CodMP.Trim());
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(3), item.Cantidad);

            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// The original codes locate the row, and the item supplies the new values, which may
        /// include a different key.
        /// </summary>
        public void Actualizar(string codArticuloOriginal, string codMpOriginal, MateriaPrimaArticulo item)
        {
            Validar(item, alta: false);

            using DbConnection cn = AppSession.CrearConexionEmpresa();
            cn.Open();

            // Keys are compared trimmed and ignoring case, so changing only Cantidad, or turning
            // "a1" into "A1", is not a key change. This skips Existe, which would otherwise find
            // the row itself and reject the update.
            bool cambioClave =
                !string.Equals(codArticuloOriginal?.Trim(), item.CodArticulo?.Trim(), StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(codMpOriginal?.Trim(), item.CodMP?.Trim(), StringComparison.OrdinalIgnoreCase);

            if (cambioClave && Existe(cn, item.CodArticulo, item.CodMP))
                throw new InvalidOperationException($"Ya existe la materia prima '{item.CodMP}' para el artículo '{item.CodArticulo}'.");

            using DbCommand cmd = cn.CreateCommand();
            cmd.CommandText =
 $@"
UPDATE {C("MateriasPrimas")}
SET {C("CodArticulo")} = {DbEngineHelper.Placeholder(1)}, {C("CodMP")} = {DbEngineHelper.Placeholder(2)}, {C("Cantidad")} = {DbEngineHelper.Placeholder(3)}
WHERE {C("CodArticulo")} = {DbEngineHelper.Placeholder(4)} AND {C("CodMP")} = {DbEngineHelper.Placeholder(5)}";

            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), item.CodArticulo.Trim());
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), item.CodMP.Trim());
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(3), item.Cantidad);
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(4), codArticuloOriginal.Trim());
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(5), codMpOriginal.Trim());

            // Zero rows means no row matched the original keys any more, for example after another
            // user deleted or changed it.
            int afectados = cmd.ExecuteNonQuery();
            if (afectados == 0)
                throw new InvalidOperationException("No se ha actualizado ningún registro. Es posible que otro usuario lo haya modificado o eliminado.");

            // Defensa en profundidad: nunca esperamos más de una fila con la misma clave compuesta.
            if (afectados > 1)
                throw new InvalidOperationException($"Protección activada: la actualización habría afectado {afectados} registros.");
        }

        /// <summary>
        /// Both codes are required, and the delete must remove exactly one row or it throws,
        /// matching the checks in Actualizar.
        /// </summary>
        public void Eliminar(string codArticulo, string codMp)
        {
            if (string.IsNullOrWhiteSpace(codArticulo) || string.IsNullOrWhiteSpace(codMp))
                throw new InvalidOperationException("No se puede eliminar: faltan claves del registro.");

            using DbConnection cn = AppSession.CrearConexionEmpresa();
            cn.Open();

            using DbCommand cmd = cn.CreateCommand();
            cmd.CommandText =
 $"DELETE FROM {C("MateriasPrimas")} WHERE {C("CodArticulo")} = {DbEngineHelper.Placeholder(1)} AND {C("CodMP")} = {DbEngineHelper.Placeholder(2)}";

            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), codArticulo.Trim());
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), codMp.Trim());

            int afectados = cmd.ExecuteNonQuery();
            if (afectados == 0)
                throw new InvalidOperationException("No se ha eliminado ningún registro. Es posible que otro usuario lo haya modificado o eliminado.");

            // Defensa en profundidad: la clave es compuesta, no puede borrar más de una fila.
            if (afectados > 1)
                throw new InvalidOperationException($"Protección activada: el borrado habría afectado {afectados} registros.");
        }

        /// <summary>
        /// Runs on the caller's already open connection and reports whether at least one row has
        /// these trimmed codes.
        /// </summary>
        private static bool Existe(DbConnection cn, string codArticulo, string codMp)
        {
            using DbCommand cmd = cn.CreateCommand();
            cmd.CommandText =
 $"SELECT COUNT(*) FROM {C("MateriasPrimas")} WHERE {C("CodArticulo")} = {DbEngineHelper.Placeholder(1)} AND {C("CodMP")} = {DbEngineHelper.Placeholder(2)}";

            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), codArticulo.Trim());
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), codMp.Trim());
            return Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) > 0;
        }

        /// <summary>
        /// Both codes are required and must differ once trimmed and compared ignoring case, so
        /// "MP1" cannot list "mp1" as its own component. The quantity must be strictly positive, so
        /// 0 and negative amounts are rejected.
        /// </summary>
        private static void Validar(MateriaPrimaArticulo item, bool alta)
        {
            if (string.IsNullOrWhiteSpace(item.CodArticulo))
                throw new InvalidOperationException("El código de artículo principal es obligatorio.");

            if (string.IsNullOrWhiteSpace(item.CodMP))
                throw new InvalidOperationException("El código de materia prima es obligatorio.");

            if (string.Equals(item.CodArticulo.Trim(), item.CodMP.Trim(), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Un artículo no puede componerse de sí mismo.");

            if (item.Cantidad <= 0)
                throw new InvalidOperationException("La cantidad debe ser mayor que cero.");
        }

        /// <summary>
        /// Any failure, such as the column not being in the result, is swallowed and returns an
        /// empty string; a database null also becomes empty.
        /// </summary>
        private static string SafeRead(DbDataReader rd, string field)
        {
            try
            {
                int ordinal = rd.GetOrdinal(field);
                object value = rd.GetValue(ordinal);
                return value == DBNull.Value ? string.Empty : Convert.ToString(value)?.Trim() ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Null and database null become an empty string; anything else is converted to text and
        /// trimmed.
        /// </summary>
        private static string ToText(object value)
        {
            return value == null || value == DBNull.Value ? string.Empty : Convert.ToString(value)?.Trim() ?? string.Empty;
        }

        /// <summary>
        /// Decimals are returned as they are, and doubles and floats are converted directly. Other
        /// values are parsed as text, and null, database null or unparseable text give 0.
        /// </summary>
        private static decimal ToDecimal(object value)
        {
            if (value == null || value == DBNull.Value)
                return 0m;

            if (value is decimal d)
                return d;

            if (value is double dbl)
                return Convert.ToDecimal(dbl, CultureInfo.InvariantCulture);

            if (value is float flt)
                return Convert.ToDecimal(flt, CultureInfo.InvariantCulture);

            // The current culture is tried before the invariant one, so with a culture whose
            // decimal separator is a comma, the text "1,5" parses as 1.5 on this first attempt.
            if (decimal.TryParse(Convert.ToString(value), NumberStyles.Any, CultureInfo.CurrentCulture, out d))
                return d;

            if (decimal.TryParse(Convert.ToString(value), NumberStyles.Any, CultureInfo.InvariantCulture, out d))
                return d;

            return 0m;
        }
    }
}
