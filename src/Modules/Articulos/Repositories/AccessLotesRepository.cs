using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using SolvaDor.Modules.Articulos.Models;
using SolvaDor.Shared.Articulos;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Services;

//Los lotes de los artículos por almacén (tabla Lotes).
//Se activan con la casilla Configuracion.UsaLotes y, por artículo, con Articulos.LlevaLotes.

namespace SolvaDor.Modules.Articulos.Repositories
{
    /// <summary>
    /// Los lotes de los artículos por almacén.
    /// Va contra la conexión de la empresa, o contra la que se le pase (con su transacción).
    /// </summary>
    public static class AccessLotesRepository
    {
        private const string Tabla = "Lotes";

        private static string C(string nombre) => DbEngineHelper.Comillas(nombre);

        // ¿Está creada la tabla o la columna? Si no, aquí no hay lotes.
        private static bool HayTabla(DbConnection cn, string tabla) =>
            DbEngineHelper.ObtenerNombresTablas(cn).Contains(tabla, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// This is false when the table itself is missing, so callers never ask for the columns of
        /// a table that does not exist.
        /// </summary>
        private static bool HayColumna(DbConnection cn, string tabla, string columna) =>
            HayTabla(cn, tabla) &&
            DbEngineHelper.ObtenerColumnasTabla(cn, tabla)
                .ContainsKey(columna);

        // Un comando que corre dentro de la transacción siempre que la haya.
        private static DbCommand Orden(DbConnection cn, DbTransaction? tx,
            string sql, params object?[] valores)
        {
            // The command is enlisted in the caller's transaction when one is given. Without that,
            // a command on a connection with an open transaction would run outside it.
            var cmd = cn.CreateCommand();
            cmd.Transaction = tx;
            // SQL is written with ? marks, which are numbered here so each one matches a parameter
            // bound in order below.
            cmd.CommandText = DbEngineHelper.NumerarPlaceholders(sql);
            for (int i = 0; i < valores.Length; i++)
                DbEngineHelper.AgregarParametro(
                    cmd, DbEngineHelper.NombreParametro(i + 1), valores[i] ?? DBNull.Value);
            return cmd;
        }

        //================ la casilla de la configuración
        /// <summary>Configuracion.UsaLotes.</summary>
        public static bool EstaActivo(DbConnection cn, DbTransaction? tx = null)
        {
            // A missing UsaLotes column or a missing Lotes table both mean lots are off, and no
            // query is run.
            if (!(HayColumna(cn, "Configuracion", "UsaLotes") && HayTabla(cn, Tabla))) return false;
            using var cmd = Orden(cn, tx, "SELECT " + C("UsaLotes") + " FROM " + C("Configuracion"));
            using var reader = cmd.ExecuteReader();
            // Y DEVUELVE EL ESTADO
            // Si true-> está activo; si false-> no está activo
            return reader.Read() && !reader.IsDBNull(0) && Convert.ToBoolean(reader.GetValue(0));
        }

        /// <summary>
        /// El mismo cálculo, pero abriendo su propia conexión de la empresa.
        /// </summary>
        public static bool EstaActivo()
        {
            try
            {
                using var cn = AppSession.CrearConexionEmpresa();
                cn.Open();
                return EstaActivo(cn);
            }
            catch (Exception)
            {
                // Any failure, including opening the connection, reads as "lots off" instead of an
                // error.
                return false;       // Sin conexión, ni caña.
            }
        }

        /// <summary>
        /// Los artículos que llevan lotes (marcados y con stock: sin el, no se sacan lotes de nada).
        /// </summary>
        public static HashSet<string> LosQueLlevanLotes(DbConnection cn,
            DbTransaction? tx = null)
        {
            var codigos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // This returns an empty set unless lots are on company-wide and the LlevaLotes column
            // exists.
            if (!(EstaActivo(cn, tx) && HayColumna(cn, "Articulos", "LlevaLotes"))) return codigos;

            using (var cmd = Orden(cn, tx,
                $"SELECT {C("CodArticulo")} FROM {C("Articulos")} WHERE {C("LlevaLotes")} = ?", true))
            {
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                        if (!reader.IsDBNull(0))
                            codigos.Add((reader.GetValue(0)?.ToString() ?? "").Trim());
                }
            }

            // Products that are marked but do not keep stock are removed from the set, so only
            // products with both marks remain.
            codigos.ExceptWith(AccessStockRepository.LosQueNoLlevanStock(cn, tx));
            return codigos;
        }

        //================ los lotes de un artículo y un almacén
        // Los que hay (para el desglose), con su caducidad y la fecha de entrada.
        public static List<LoteDisponible> Disponibles(DbConnection cn, DbTransaction? tx,
            string codArticulo, string codAlmacen)
        {
            var resultado = new List<LoteDisponible>();
            // Without the table this returns an empty list. The rows come back in whatever order
            // the engine gives.
            if (!HayTabla(cn, Tabla)) return resultado;

            using var cmd = Orden(cn, tx,
                $"SELECT {C("Lote")}, {C("Cantidad")}, {C("FechaCaducidad")}, {C("FechaEntrada")} "
              + $"FROM {C(Tabla)} WHERE {C("CodArticulo")} = ? AND {C("CodAlmacen")} = ?",
                codArticulo.Trim(), codAlmacen.Trim());
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
                resultado.Add(new LoteDisponible(
                    (reader.GetValue(0)?.ToString() ?? "").Trim(),
                    reader.IsDBNull(1) ? 0m : Convert.ToDecimal(reader.GetValue(1), CultureInfo.InvariantCulture),
                    reader.IsDBNull(2) ? null
                        : (DateTime?)Convert.ToDateTime(reader.GetValue(2), CultureInfo.InvariantCulture),
                    reader.IsDBNull(3) ? null
                        : (DateTime?)Convert.ToDateTime(reader.GetValue(3), CultureInfo.InvariantCulture)));

            return resultado;
        }

        // Mover un lote por una entrada o una salida del articulo: la cantidad (más o menos el delta)
        // y, si llega, la caducidad (la última manda). Si el lote no existe aquí, se crea con el
        // delta. El proveedor solo se pone al crearlo.
        public static void Mover(DbConnection cn, DbTransaction? tx, string codArticulo,
            string codAlmacen, string lote, decimal delta, DateTime? caducidad = null,
            string? codProveedor = null)
        {
            string l = (lote ?? "").Trim();
            // Nothing happens for a blank lot, or when there is neither a quantity change nor an
            // expiry date to set. A zero delta with a date only updates the expiry.
            if (l.Length == 0 || (delta == 0m && caducidad == null) || !HayTabla(cn, Tabla)) return;

            // The delta is added to the stored quantity. For example, 5 plus -2 leaves 3.
            double d = Convert.ToDouble(delta, CultureInfo.InvariantCulture);
            string sql = C("Cantidad") + " = " + C("Cantidad") + " + ?";
            var valores = new List<object?> { d };
            if (caducidad != null) { sql += ", " + C("FechaCaducidad") + " = ?"; valores.Add(caducidad.Value.Date); }
            valores.AddRange(new object[] { codArticulo.Trim(), codAlmacen.Trim(), l });

            using (var upd = Orden(cn, tx, $"UPDATE {C(Tabla)} SET {sql} WHERE {C("CodArticulo")} = ?"
                + $" AND {C("CodAlmacen")} = ? AND {C("Lote")} = ?", valores.ToArray()))
                if (upd.ExecuteNonQuery() > 0) return;

            // Aquí no estaba: es un lote nuevo, y en una salida se deja creado igual (negativo hasta
            // que llegue): para no perder la salida.
            using var ins = Orden(cn, tx,
                $"INSERT INTO {C(Tabla)} ({C("CodArticulo")}, {C("CodAlmacen")}, {C("Lote")}, "
              + $"{C("Cantidad")}, {C("FechaCaducidad")}, {C("FechaEntrada")}, {C("CodProveedor")}) "
              + "VALUES (?, ?, ?, ?, ?, ?, ?)",
                codArticulo.Trim(), codAlmacen.Trim(), l, d,
                (object?)(caducidad?.Date), DateTime.Today,
                string.IsNullOrWhiteSpace(codProveedor) ? null : codProveedor.Trim());
            ins.ExecuteNonQuery();
        }

        // Pone (o quita, si no llega fecha) la caducidad de un lote ya grabado.
        public static void PonerCaducidad(DbConnection cn, string codArticulo, string codAlmacen,
            string lote, DateTime? caducidad)
        {
            string l = (lote ?? "").Trim();
            if (l.Length == 0 || !HayTabla(cn, Tabla)) return;

            // A null date clears the expiry. If no matching lot exists, nothing is inserted. This
            // runs outside any transaction.
            using var cmd = Orden(cn, null, $"UPDATE {C(Tabla)} SET {C("FechaCaducidad")} = ?"
                + $" WHERE {C("CodArticulo")} = ? AND {C("CodAlmacen")} = ? AND {C("Lote")} = ?",
                caducidad?.Date, codArticulo.Trim(), codAlmacen.Trim(), l);
            cmd.ExecuteNonQuery();
        }

        //================ la consulta de lotes de un artículo
        public static List<LoteDeArticulo> LosDelArticulo(string codArticulo)
        {
            var resultado = new List<LoteDeArticulo>();
            if (string.IsNullOrWhiteSpace(codArticulo)) return resultado;

            using var cn = AppSession.CrearConexionEmpresa();
            cn.Open();
            if (!HayTabla(cn, Tabla)) return resultado;

            using var cmd = Orden(cn, null,
                $"SELECT {C("Lote")}, {C("CodAlmacen")}, {C("Cantidad")}, {C("FechaCaducidad")}, "
              + $"{C("FechaEntrada")}, {C("CodProveedor")} FROM {C(Tabla)} WHERE {C("CodArticulo")} = ?",
                codArticulo.Trim());
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
                resultado.Add(new LoteDeArticulo
                {
                    Lote = (reader.GetValue(0)?.ToString() ?? "").Trim(),
                    CodAlmacen = (reader.GetValue(1)?.ToString() ?? "").Trim(),
                    Cantidad = reader.IsDBNull(2) ? "0"
                        : Convert.ToDecimal(reader.GetValue(2), CultureInfo.InvariantCulture)
                            .ToString("0.####", CultureInfo.CurrentCulture),
                    FechaCaducidad = reader.IsDBNull(3) ? ""
                        : Convert.ToDateTime(reader.GetValue(3), CultureInfo.InvariantCulture)
                            .ToString("dd/MM/yyyy", CultureInfo.CurrentCulture),
                    FechaEntrada = reader.IsDBNull(4) ? ""
                        : Convert.ToDateTime(reader.GetValue(4), CultureInfo.InvariantCulture)
                            .ToString("dd/MM/yyyy", CultureInfo.CurrentCulture),
                    CodProveedor = reader.IsDBNull(5) ? "" : (reader.GetValue(5)?.ToString() ?? "").Trim()
                });

            // Rows are ordered by warehouse and then by lot, both ignoring case.
            return resultado
                .OrderBy(l => l.CodAlmacen, StringComparer.OrdinalIgnoreCase)
                .ThenBy(l => l.Lote, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>Articulos.LlevaLotes del artículo.</summary>
        public static void GuardarLlevaLotes(string codArticulo, bool llevaLotes)
        {
            using var cn = AppSession.CrearConexionEmpresa();
            cn.Open();
            // When the column does not exist the flag is not saved, and no error is raised.
            if (!HayColumna(cn, "Articulos", "LlevaLotes")) return;

            using var cmd = Orden(cn, null,
                $"UPDATE {C("Articulos")} SET {C("LlevaLotes")} = ? WHERE {C("CodArticulo")} = ?",
                llevaLotes, codArticulo.Trim());
            cmd.ExecuteNonQuery();
        }
    }
}
