/*
 * Reads and writes stock per warehouse and article in the Stocks table, and stock movements in the
 * Movimientos table. Each statement adapts to whichever of the expected columns the connected
 * database actually has. Table and column names are resolved case-insensitively from the schema
 * that DbEngineHelper reports, and every value travels as a numbered parameter. Transfers and
 * regularizations share one transaction for all their steps: reject articles flagged as carrying
 * no stock, read the current level, move the lot or variant detail, change StockActual, record the
 * movements, and roll back if any step throws. The plain list, insert, update and delete
 * operations each open their own connection, and amounts reach the caller as text in Spanish
 * number format.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using SolvaDor.Modules.Articulos.Models;
using SolvaDor.Shared.Articulos;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Documentos;
using SolvaDor.Shared.Repositories;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Articulos.Repositories
{
    /// <summary>
    /// Instance methods open their own company connection through AppSession on every call. The
    /// static helpers instead receive a connection, and usually a transaction, from the caller, so
    /// they can take part in a larger unit of work.
    /// </summary>
    public class AccessStockRepository
    {
        /// <summary>
        /// Used only by the two description lookups near the end of the class; it is the only
        /// instance state and keeps no per-call data.
        /// </summary>
        private readonly GenericAccessLookupRepository _lookupRepository = new();

        /// <summary>
        /// Stock actual de varios artículos, agrupado por artículo y almacén. Una sola consulta
        /// sobre <c>Stocks</c> (no una por artículo). Los artículos sin registro de stock
        /// simplemente no aparecen en el resultado (stock 0).
        /// </summary>
        public static Dictionary<string, decimal> StockDe(DbConnection connection, IEnumerable<string> codigosArticulo)
        {
            // Keys are built by ReglasStockAlServir.Clave from the article and warehouse values
            // read back, so callers must look entries up with that same method.
            var resultado = new Dictionary<string, decimal>();
            // Blank codes are dropped, and the rest are trimmed and de-duplicated ignoring case. '
            // A1 ', 'a1' and 'A1' therefore produce a single parameter.
            var codigos = codigosArticulo
                .Where(c => !string.IsNullOrWhiteSpace(c))
                .Select(c => c.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // An empty list would otherwise produce 'IN ()', which is not valid SQL, so the empty
            // dictionary is returned without querying.
            if (codigos.Count == 0)
            {
                return resultado;
            }

            // One placeholder per code, numbered from 1. For three codes this gives placeholders
            // 1, 2 and 3 joined by commas, matching the parameters added below in the same order.
            string enLista = string.Join(", ", Enumerable.Range(1, codigos.Count).Select(DbEngineHelper.Placeholder));
            using var command = connection.CreateCommand();
            // Unlike the other readers, names here are quoted directly without being looked up in
            // the schema, and no transaction is attached to the command.
            command.CommandText = $"SELECT {DbEngineHelper.Comillas("CodArticulo")}, {DbEngineHelper.Comillas("CodAlmacen")}, {DbEngineHelper.Comillas("StockActual")} FROM {DbEngineHelper.Comillas("Stocks")} WHERE {DbEngineHelper.Comillas("CodArticulo")} IN ({enLista})";
            for (int i = 0; i < codigos.Count; i++)
            {
                DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(i + 1), codigos[i]);
            }

            using DbDataReader reader = command.ExecuteReader();
            while (reader.Read())
            {
                // When several rows map to the same key their amounts add up. For example, rows of
                // 3 and 4.5 give 7.5.
                string clave = ReglasStockAlServir.Clave(reader.GetValue(0)?.ToString(), reader.GetValue(1)?.ToString());
                // A NULL StockActual counts as 0, so such a row still creates the key with a zero
                // amount.
                decimal stockActual = reader.IsDBNull(2) ? 0 : Convert.ToDecimal(reader.GetValue(2), CultureInfo.InvariantCulture);
                resultado[clave] = resultado.GetValueOrDefault(clave) + stockActual;
            }

            return resultado;
        }

        /// <summary>
        /// Códigos de artículo que no llevan stock (los que cumplen <c>Articulos.Stockable = True</c>).
        /// </summary>
        public static HashSet<string> LosQueNoLlevanStock(DbConnection connection, DbTransaction? transaction)
        {
            // Case-insensitive, so a lookup with a differently cased code still matches.
            var resultado = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string tablaArticulos = ResolverTabla(connection, "Articulos");
            HashSet<string> campos = ObtenerCamposTabla(connection, tablaArticulos);
            // If the article table lacks either column, no article is treated as stock-free and an
            // empty set is returned instead of failing.
            if (!campos.Contains("Stockable", StringComparer.OrdinalIgnoreCase) || !campos.Contains("CodArticulo", StringComparer.OrdinalIgnoreCase))
            {
                return resultado;
            }

            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = $"SELECT {C("CodArticulo")} FROM {C(tablaArticulos)} WHERE {C("Stockable")} = {DbEngineHelper.Placeholder(1)}";
            // The flag is bound as a boolean parameter, and the rows whose Stockable equals true
            // are the ones reported.
            DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(1), true);
            using DbDataReader reader = command.ExecuteReader();
            while (reader.Read())
            {
                if (!reader.IsDBNull(0))
                {
                    // Codes are trimmed so they compare equal to the trimmed codes the callers
                    // pass in.
                    resultado.Add((reader.GetValue(0)?.ToString() ?? string.Empty).Trim());
                }
            }

            return resultado;
        }

        private static void ExigirQueLleveStock(DbConnection connection, DbTransaction transaction, string? codArticulo)
        {
            // Runs on the caller's transaction before any write, so a rejected article leaves
            // nothing to roll back. A null code is checked as an empty string.
            if (LosQueNoLlevanStock(connection, transaction).Contains(codArticulo?.Trim() ?? string.Empty))
            {
                throw new InvalidOperationException($"El artículo {codArticulo?.Trim()} está marcado «Sin stocks»: no lleva stock. Si tiene que llevarlo, desmarca la casilla en su ficha.");
            }
        }

        /// <summary>
        /// Lists every stock row of every warehouse, leaving out articles flagged as carrying no
        /// stock.
        /// </summary>
        public List<StockArticulo> ObtenerTodos()
        {
            using DbConnection connection = AppSession.CrearConexionEmpresa();
            connection.Open();

            // Loaded once up front, so each stock row is filtered with an in-memory lookup instead
            // of a query per row.
            HashSet<string> noLlevanStock = LosQueNoLlevanStock(connection, null);

            string tableName = ResolverTabla(connection, "Stocks");
            var campos = ObtenerCamposTabla(connection, tableName);
            // Only the wanted columns that exist are selected, using the database's own casing.
            // Missing ones later read as the fallback in Get, because GetOrdinal fails for them.
            var selectedFields = (new[] { "CodAlmacen", "CodArticulo", "StockActual", "PrevisionCompras", "PrevisionVentas", "StockMaximo", "StockMinimo", "Localizacion" })
                .Select(w => campos.FirstOrDefault(c => c.Equals(w, StringComparison.OrdinalIgnoreCase)))
                .Where(c => !string.IsNullOrWhiteSpace(c))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // With no recognised column the SELECT list would be empty, so the method throws
            // instead of sending an invalid statement.
            if (selectedFields.Count == 0)
            {
                throw new InvalidOperationException("No se han encontrado campos válidos en la tabla Stocks.");
            }

            // Orders by article and then warehouse, skipping whichever of the two is absent; with
            // neither, no ORDER BY is added.
            string order = BuildOrder(campos, "CodArticulo", "CodAlmacen");
            string sql = "SELECT " + string.Join(", ", selectedFields.Select(C)) + " FROM " + C(tableName) + order;

            using DbCommand command = connection.CreateCommand();
            command.CommandText = sql;
            using DbDataReader reader = command.ExecuteReader();
            var lista = new List<StockArticulo>();

            while (reader.Read())
            {
                var item = new StockArticulo
                {
                    CodAlmacen = Get(reader, "CodAlmacen"),
                    CodArticulo = Get(reader, "CodArticulo"),
                    StockActual = Get(reader, "StockActual", "0"),
                    PrevisionCompras = Get(reader, "PrevisionCompras", "0"),
                    PrevisionVentas = Get(reader, "PrevisionVentas", "0"),
                    StockMaximo = Get(reader, "StockMaximo", "0"),
                    StockMinimo = Get(reader, "StockMinimo", "0"),
                    Localizacion = Get(reader, "Localizacion")
                };

                // Rows of stock-free articles are left out. The code is trimmed so it matches the
                // trimmed entries of the set.
                if (!noLlevanStock.Contains((item.CodArticulo ?? string.Empty).Trim()))
                {
                    lista.Add(item);
                }
            }

            return lista;
        }

        public List<StockArticulo> ObtenerPorArticulo(string codArticulo)
        {
            using DbConnection connection = AppSession.CrearConexionEmpresa();
            connection.Open();

            string tableName = ResolverTabla(connection, "Stocks");
            var campos = ObtenerCamposTabla(connection, tableName);
            // Unlike ObtenerTodos, this throws when the table has no CodArticulo column, because
            // the filter needs it, and so the field list can never be empty. Stock-free articles
            // are not filtered out here.
            string campoCodArticulo = ResolverCampo(campos, "CodArticulo");

            var selectedFields = (new[] { "CodAlmacen", "CodArticulo", "StockActual", "PrevisionCompras", "PrevisionVentas", "StockMaximo", "StockMinimo", "Localizacion" })
                .Select(w => campos.FirstOrDefault(c => c.Equals(w, StringComparison.OrdinalIgnoreCase)))
                .Where(c => !string.IsNullOrWhiteSpace(c))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            string sql =
                $"SELECT {string.Join(", ", selectedFields.Select(C))} " +
                $"FROM {C(tableName)} " +
                $"WHERE {C(campoCodArticulo)} = {DbEngineHelper.Placeholder(1)}" +
                BuildOrder(campos, "CodAlmacen");

            using DbCommand command = connection.CreateCommand();
            command.CommandText = sql;
            // codArticulo must not be null, since it is trimmed before being bound.
            DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(1), codArticulo.Trim());

            using DbDataReader reader = command.ExecuteReader();
            var lista = new List<StockArticulo>();

            while (reader.Read())
            {
                lista.Add(new StockArticulo
                {
                    CodAlmacen = Get(reader, "CodAlmacen"),
                    CodArticulo = Get(reader, "CodArticulo"),
                    StockActual = Get(reader, "StockActual", "0"),
                    PrevisionCompras = Get(reader, "PrevisionCompras", "0"),
                    PrevisionVentas = Get(reader, "PrevisionVentas", "0"),
                    StockMaximo = Get(reader, "StockMaximo", "0"),
                    StockMinimo = Get(reader, "StockMinimo", "0"),
                    Localizacion = Get(reader, "Localizacion")
                });
            }

            return lista;
        }

        /// <summary>
        /// Pasa stock del almacén de origen al de destino: descuenta del stock actual del origen
        /// y de su detalle (lote / variante), suma al destino y a su detalle, y deja el
        /// movimiento negativo en el origen y el positivo en el destino.
        /// </summary>
        public void Traspasar(string? codArticulo, string? codAlmacenOrigen, string? codAlmacenDestino, decimal cantidad, string? codTipoMovimiento, string? lote = null, string? talla = null, string? color = null)
        {
            if (string.IsNullOrWhiteSpace(codArticulo))
            {
                throw new InvalidOperationException("Falta el artículo.");
            }

            if (string.IsNullOrWhiteSpace(codAlmacenOrigen) || string.IsNullOrWhiteSpace(codAlmacenDestino))
            {
                throw new InvalidOperationException("Indica almacén de origen y de destino.");
            }

            // Compared after trimming and ignoring case, so ' a01' and 'A01' count as the same
            // warehouse.
            if (codAlmacenOrigen!.Trim().Equals(codAlmacenDestino!.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("El almacén de origen y el de destino no pueden ser el mismo.");
            }

            // Zero and negative amounts are refused; the direction of the move comes only from
            // origin and destination.
            if (cantidad <= 0)
            {
                throw new InvalidOperationException("La cantidad a traspasar debe ser mayor que 0.");
            }

            using DbConnection connection = AppSession.CrearConexionEmpresa();
            connection.Open();
            using DbTransaction transaction = connection.BeginTransaction();

            try
            {
                // Every check and write below shares this transaction, so an exception at any
                // point leaves both warehouses as they were.
                ExigirQueLleveStock(connection, transaction, codArticulo);

                string tableName = ResolverTabla(connection, "Stocks");
                HashSet<string> campos = ObtenerCamposTabla(connection, tableName);
                string campoCodAlmacen = ResolverCampo(campos, "CodAlmacen");
                string campoCodArticulo = ResolverCampo(campos, "CodArticulo");
                string campoStockActual = ResolverCampo(campos, "StockActual");

                // A warehouse with no Stocks row reads as 0, so transferring from it always fails
                // this check.
                decimal actualOrigen = LeerStockActual(connection, transaction, tableName, campoCodAlmacen, campoCodArticulo, campoStockActual, codAlmacenOrigen!, codArticulo!);
                if (actualOrigen < cantidad)
                {
                    throw new InvalidOperationException($"No hay suficiente stock en el almacén de origen ({actualOrigen:0.####}) para traspasar {cantidad:0.####}.");
                }

                var quedaDetalleOrigen = LoQueQuedaDelDetalle(connection, transaction, codArticulo!, codAlmacenOrigen!, lote, talla, color);
                // With no lot or variant the detail is null and the coalesce makes this comparison
                // pass, leaving only the StockActual check. For example, if lot L1 holds 3 and 5
                // are requested, the transfer is refused even when StockActual is 10.
                if ((quedaDetalleOrigen ?? cantidad) < cantidad)
                {
                    throw new InvalidOperationException($"No hay suficiente de eso en el almacén de origen ({quedaDetalleOrigen:0.####}) para traspasar {cantidad:0.####}.");
                }

                // Detail first, then totals, then movements; the origin loses the amount and the
                // destination gains it. For example, origin 10, a destination with no row, and a
                // transfer of 4 give origin 6, a new destination row with 4, and movements of -4
                // and +4.
                MoverElDetalle(connection, transaction, codArticulo!, codAlmacenOrigen!, lote, talla, color, -cantidad);
                MoverElDetalle(connection, transaction, codArticulo!, codAlmacenDestino!, lote, talla, color, cantidad);

                AjustarStockActual(connection, transaction, tableName, campos, codArticulo!, codAlmacenOrigen!, -cantidad);
                AjustarStockActual(connection, transaction, tableName, campos, codArticulo!, codAlmacenDestino!, cantidad);

                // Movements are written last. RegistrarMovimiento swallows its own errors, so a
                // failed movement insert does not cancel the transfer.
                RegistrarMovimiento(connection, transaction, codArticulo!, codTipoMovimiento, codAlmacenOrigen!, -cantidad, origen: "Traspaso a almacén " + codAlmacenDestino!.Trim(), tipoDocumento: "Traspaso");
                RegistrarMovimiento(connection, transaction, codArticulo!, codTipoMovimiento, codAlmacenDestino!, cantidad, origen: "Traspaso desde almacén " + codAlmacenOrigen!.Trim(), tipoDocumento: "Traspaso");

                transaction.Commit();
            }
            catch
            {
                // A failing rollback is ignored so the original exception, not the rollback error,
                // reaches the caller.
                try { transaction.Rollback(); } catch { }
                throw;
            }
        }

        /// <summary>
        /// Regularización de inventario: el recuento físico da un stock bueno y se iguala el
        /// sistema a eso. Sin lote ni variante, pone el <c>StockActual</c> del almacén a
        /// <paramref name="nuevoStockActual"/>; con lote o variante, el recuento es el de ese
        /// detalle y el stock actual se mueve la misma diferencia. Deja un movimiento de la
        /// diferencia cuando la hay.
        /// </summary>
        public void Regularizar(string? codArticulo, string? codAlmacen, string? codTipoMovimiento, decimal nuevoStockActual, string? lote = null, string? talla = null, string? color = null)
        {
            if (string.IsNullOrWhiteSpace(codArticulo))
            {
                throw new InvalidOperationException("Falta el artículo.");
            }

            if (string.IsNullOrWhiteSpace(codAlmacen))
            {
                throw new InvalidOperationException("Indica el almacén a regularizar.");
            }

            using DbConnection connection = AppSession.CrearConexionEmpresa();
            connection.Open();
            using DbTransaction transaction = connection.BeginTransaction();

            try
            {
                // Same stock-free check as in Traspasar, made before any read or write.
                ExigirQueLleveStock(connection, transaction, codArticulo);

                string tableName = ResolverTabla(connection, "Stocks");
                HashSet<string> campos = ObtenerCamposTabla(connection, tableName);
                string campoCodAlmacen = ResolverCampo(campos, "CodAlmacen");
                string campoCodArticulo = ResolverCampo(campos, "CodArticulo");
                string campoStockActual = ResolverCampo(campos, "StockActual");

                // The current total, read before any change, is the base both for the detail case
                // and for the movement difference.
                decimal actual = LeerStockActual(connection, transaction, tableName, campoCodAlmacen, campoCodArticulo, campoStockActual, codAlmacen!, codArticulo!);

                // “Casa” con el detalle del artículo en ese almacén (el lote o la variante indicada).
                // Sin lote ni variante, la regularización va directamente al stock.
                var quedaDelDetalle = LoQueQuedaDelDetalle(connection, transaction, codArticulo!, codAlmacen!, lote, talla, color);
                // With a lot or variant, the count refers to that detail. The detail moves by the
                // count minus what it holds, and the total moves by the same difference. For
                // example, total 20, a lot holding 5 and a count of 8 give a detail move of +3 and
                // a new total of 23.
                if (quedaDelDetalle.HasValue)
                {
                    MoverElDetalle(connection, transaction, codArticulo!, codAlmacen!, lote, talla, color, nuevoStockActual - quedaDelDetalle.Value);
                    nuevoStockActual = actual + (nuevoStockActual - quedaDelDetalle.Value);
                }

                // Without detail this is simply the count minus the total. For example, total 20
                // and a count of 18 give -2.
                decimal diferencia = nuevoStockActual - actual;
                // Writes the absolute value, creating the row when the article has none in this
                // warehouse yet.
                EstablecerStockActual(connection, transaction, tableName, campos, codArticulo!, codAlmacen!, nuevoStockActual);

                // A count equal to the current stock writes no movement, although the value is
                // still stored.
                if (diferencia != 0)
                {
                    RegistrarMovimiento(connection, transaction, codArticulo!, codTipoMovimiento, codAlmacen!, diferencia, origen: "Regularización (recuento de inventario)", tipoDocumento: "Regularización");
                }

                transaction.Commit();
            }
            catch
            {
                try { transaction.Rollback(); } catch { }
                throw;
            }
        }

        /// <summary>
        /// Lo que queda del detalle (lote o variante) de <paramref name="codArticulo"/> en
        /// <paramref name="codAlmacen"/>. Si no se ha indicado lote ni variante talla/color,
        /// devuelve null — sin detalle, lo único que hay que mover es el stock actual.
        /// </summary>
        private static decimal? LoQueQuedaDelDetalle(DbConnection connection, DbTransaction transaction, string codArticulo, string codAlmacen, string? lote, string? talla, string? color)
        {
            if (!string.IsNullOrWhiteSpace(lote))
            {
                // A lot takes precedence over talla and color. A lot that is not among the
                // available ones reads as 0 rather than null, so it still counts as a detail.
                return AccessLotesRepository.Disponibles(connection, transaction, codArticulo, codAlmacen).FirstOrDefault(l => string.Equals(l.Lote, lote!.Trim(), StringComparison.OrdinalIgnoreCase))?.Cantidad ?? 0;
            }

            // Null means no detail applies. Traspasar treats that as no limit, and Regularizar as
            // a direct change to the total.
            if (!ReglasTallasYColores.TieneVariante(talla, color))
            {
                return null;
            }

            return AccessVariantesRepository.Cantidad(connection, transaction, codArticulo, codAlmacen, talla, color);
        }

        /// <summary>
        /// Mueve una cantidad (positiva o negativa) en el detalle de un artículo en un almacén
        /// concreto: las existencias por lote, si se indica lote, o por variante talla/color.
        /// El stock actual (<c>Stocks</c>) se mueve aparte.
        /// </summary>
        private static void MoverElDetalle(DbConnection connection, DbTransaction transaction, string codArticulo, string codAlmacen, string? lote, string? talla, string? color, decimal delta)
        {
            // The lot branch returns early, so a lot movement never also reaches the variant
            // quantities.
            if (!string.IsNullOrWhiteSpace(lote))
            {
                AccessLotesRepository.Mover(connection, transaction, codArticulo, codAlmacen, lote!, delta);
                return;
            }

            // Reached whenever no lot is given, with talla and color passed exactly as received.
            AccessVariantesRepository.Mover(connection, transaction, codArticulo, codAlmacen, talla, color, delta);
        }

        private static decimal LeerStockActual(DbConnection connection, DbTransaction transaction, string tabla, string campoAlmacen, string campoArticulo, string campoStockActual, string codAlmacen, string codArticulo)
        {
            using DbCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = $"SELECT {C(campoStockActual)} FROM {C(tabla)} WHERE {C(campoAlmacen)} = {DbEngineHelper.Placeholder(1)} AND {C(campoArticulo)} = {DbEngineHelper.Placeholder(2)}";
            DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(1), codAlmacen.Trim());
            DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(2), codArticulo.Trim());
            object? valor = command.ExecuteScalar();
            // ExecuteScalar gives null when no row matches and DBNull for a NULL column. Both read
            // as 0, so a missing row looks the same as zero stock.
            return valor is null or DBNull ? 0 : Convert.ToDecimal(valor, CultureInfo.InvariantCulture);
        }

        private static void AjustarStockActual(DbConnection connection, DbTransaction transaction, string tabla, HashSet<string> campos, string codArticulo, string codAlmacen, decimal delta)
        {
            // Column names are resolved again from the same set, so the statements use the
            // database's casing. A missing key column throws before anything is written.
            string campoAlmacen = ResolverCampo(campos, "CodAlmacen");
            string campoArticulo = ResolverCampo(campos, "CodArticulo");
            string campoStockActual = ResolverCampo(campos, "StockActual");

            using (DbCommand update = connection.CreateCommand())
            {
                update.Transaction = transaction;
                // The delta is added in SQL rather than written as a value computed in C#, so the
                // change applies to whatever is stored when the statement runs.
                update.CommandText = $"UPDATE {C(tabla)} SET {C(campoStockActual)} = {C(campoStockActual)} + {DbEngineHelper.Placeholder(1)} WHERE {C(campoAlmacen)} = {DbEngineHelper.Placeholder(2)} AND {C(campoArticulo)} = {DbEngineHelper.Placeholder(3)}";
                DbEngineHelper.AgregarParametro(update, DbEngineHelper.NombreParametro(1), delta);
                DbEngineHelper.AgregarParametro(update, DbEngineHelper.NombreParametro(2), codAlmacen.Trim());
                DbEngineHelper.AgregarParametro(update, DbEngineHelper.NombreParametro(3), codArticulo.Trim());
                // Zero affected rows means no row exists for this warehouse and article. The
                // insert then creates one with StockActual equal to the delta, so a first transfer
                // of 4 into an empty warehouse stores 4. Columns not listed get the table's
                // defaults.
                if (update.ExecuteNonQuery() == 0)
                {
                    // No hay fila previa: hay que crearla.
                    var columns = new List<string>();
                    var values = new List<object?>();
                    AddInsert(campos, columns, values, "CodAlmacen", codAlmacen.Trim());
                    AddInsert(campos, columns, values, "CodArticulo", codArticulo.Trim());
                    AddInsert(campos, columns, values, "StockActual", delta);

                    using DbCommand insert = connection.CreateCommand();
                    insert.Transaction = transaction;
                    // AddInsert keeps columns and values in step, so the i-th placeholder binds
                    // values[i].
                    insert.CommandText = $"INSERT INTO {C(tabla)} ({string.Join(", ", columns)}) VALUES ({string.Join(", ", Enumerable.Range(1, columns.Count).Select(DbEngineHelper.Placeholder))})";
                    for (int i = 0; i < values.Count; i++)
                    {
                        DbEngineHelper.AgregarParametro(insert, DbEngineHelper.NombreParametro(i + 1), values[i]);
                    }

                    insert.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Pone <c>StockActual</c> de un artículo en un almacén a un valor total, en vez de
        /// sumarle un delta — lo que necesita la regularización, que trabaja con el recuento
        /// total, no con un incremento.
        /// </summary>
        private static void EstablecerStockActual(DbConnection connection, DbTransaction transaction, string tabla, HashSet<string> campos, string codArticulo, string codAlmacen, decimal nuevoValor)
        {
            string campoAlmacen = ResolverCampo(campos, "CodAlmacen");
            string campoArticulo = ResolverCampo(campos, "CodArticulo");
            string campoStockActual = ResolverCampo(campos, "StockActual");

            using (DbCommand update = connection.CreateCommand())
            {
                update.Transaction = transaction;
                update.CommandText = $"UPDATE {C(tabla)} SET {C(campoStockActual)} = {DbEngineHelper.Placeholder(1)} WHERE {C(campoAlmacen)} = {DbEngineHelper.Placeholder(2)} AND {C(campoArticulo)} = {DbEngineHelper.Placeholder(3)}";
                DbEngineHelper.AgregarParametro(update, DbEngineHelper.NombreParametro(1), nuevoValor);
                DbEngineHelper.AgregarParametro(update, DbEngineHelper.NombreParametro(2), codAlmacen.Trim());
                DbEngineHelper.AgregarParametro(update, DbEngineHelper.NombreParametro(3), codArticulo.Trim());
                // Same fallback as AjustarStockActual: with no existing row, the total is inserted
                // as a new row.
                if (update.ExecuteNonQuery() == 0)
                {
                    var columns = new List<string>();
                    var values = new List<object?>();
                    AddInsert(campos, columns, values, "CodAlmacen", codAlmacen.Trim());
                    AddInsert(campos, columns, values, "CodArticulo", codArticulo.Trim());
                    AddInsert(campos, columns, values, "StockActual", nuevoValor);

                    using DbCommand insert = connection.CreateCommand();
                    insert.Transaction = transaction;
                    insert.CommandText = $"INSERT INTO {C(tabla)} ({string.Join(", ", columns)}) VALUES ({string.Join(", ", Enumerable.Range(1, columns.Count).Select(DbEngineHelper.Placeholder))})";
                    for (int i = 0; i < values.Count; i++)
                    {
                        DbEngineHelper.AgregarParametro(insert, DbEngineHelper.NombreParametro(i + 1), values[i]);
                    }

                    insert.ExecuteNonQuery();
                }
            }
        }

        private static void RegistrarMovimiento(DbConnection connection, DbTransaction? transaction, string codArticulo, string? codTipoMovimiento, string codAlmacen, decimal cantidad,
            string? campoStock = null, string? origen = null,
            int? numDocumento = null, string? seccion = null, string? tipoDocumento = null)
        {
            // Everything, including the schema lookups, is inside the try, so any failure is
            // swallowed by the catch below and never reaches the caller.
            try
            {
                string tableName = ResolverTabla(connection, "Movimientos");
                HashSet<string> campos = ObtenerCamposTabla(connection, tableName);
                // When no columns are reported for Movimientos, nothing can be recorded and the
                // call returns quietly.
                if (campos.Count == 0)
                {
                    return;
                }

                var columns = new List<string>();
                var values = new List<object?>();
                AddInsert(campos, columns, values, "CodArticulo", codArticulo.Trim());
                // Each field is included only if its column exists. A null movement type or origin
                // is stored as an empty string rather than NULL.
                AddInsert(campos, columns, values, "CodMovimiento", codTipoMovimiento?.Trim() ?? string.Empty);
                AddInsert(campos, columns, values, "CodAlmacen", codAlmacen.Trim());
                AddInsert(campos, columns, values, "Cantidad", cantidad);
                // Local time of the machine running the code, not a database-side timestamp.
                AddInsert(campos, columns, values, "Fecha", DateTime.Now);
                // A blank CampoStock defaults to StockActual, the same default ObtenerMovimientos
                // applies when reading.
                AddInsert(campos, columns, values, "CampoStock", string.IsNullOrWhiteSpace(campoStock) ? "StockActual" : campoStock.Trim());
                AddInsert(campos, columns, values, "Origen", origen?.Trim() ?? string.Empty);
                // A missing document number is bound as DBNull so the column gets NULL instead of
                // 0.
                AddInsert(campos, columns, values, "NumDocumento", numDocumento.HasValue ? numDocumento.Value : DBNull.Value);
                AddInsert(campos, columns, values, "Seccion", seccion?.Trim() ?? string.Empty);
                AddInsert(campos, columns, values, "TipoDocumento", tipoDocumento?.Trim() ?? string.Empty);

                if (columns.Count == 0)
                {
                    return;
                }

                using var command = connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText =
                    $"INSERT INTO {C(tableName)} ({string.Join(", ", columns)}) VALUES ({string.Join(", ", Enumerable.Range(1, columns.Count).Select(DbEngineHelper.Placeholder))})";
                for (int i = 0; i < values.Count; i++)
                {
                    DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(i + 1), values[i]);
                }

                command.ExecuteNonQuery();
            }
            catch (Exception)
            {
                // No se debe tumbar la grabación si el movimiento no pudo guardarse.
            }
        }

        /// <summary>
        /// Graba el movimiento asociado a una línea de un documento, con tipo de movimiento
        /// «DOC», <c>TipoDocumento</c> del documento, <c>Seccion</c> y <c>NumDocumento</c>.
        /// No hace nada si falta el artículo o el almacén o si la cantidad es cero.
        /// </summary>
        public static void RegistrarMovimientoDocumento(DbConnection connection, DbTransaction? transaction, string? codArticulo, string? codAlmacen, string campoStock, decimal cantidad, string? origen,
            int? numDocumento = null, string? seccion = null, string? tipoDocumento = null)
        {
            // A zero quantity writes nothing, so a document line that does not change stock leaves
            // no movement. A null connection is also ignored here.
            if (connection == null || string.IsNullOrWhiteSpace(codArticulo) || string.IsNullOrWhiteSpace(codAlmacen) || cantidad == 0)
            {
                return;
            }

            RegistrarMovimiento(connection, transaction, codArticulo!, "DOC", codAlmacen!, cantidad, campoStock, origen, numDocumento, seccion, tipoDocumento);
        }

        public List<MovimientoStock> ObtenerMovimientos(string codArticulo)
        {
            var resultado = new List<MovimientoStock>();
            if (string.IsNullOrWhiteSpace(codArticulo))
            {
                return resultado;
            }

            using DbConnection connection = AppSession.CrearConexionEmpresa();
            connection.Open();

            string tableName = ResolverTabla(connection, "Movimientos");
            HashSet<string> campos = ObtenerCamposTabla(connection, tableName);
            if (campos.Count == 0)
            {
                return resultado;
            }

            // Without a CodArticulo column the filter cannot be built, so an empty list is
            // returned instead of an error.
            string? campoCodArticulo = campos.FirstOrDefault(c => c.Equals("CodArticulo", StringComparison.OrdinalIgnoreCase));
            if (campoCodArticulo is null)
            {
                return resultado;
            }

            var selected = (new[] { "CodAlmacen", "CodMovimiento", "Cantidad", "Fecha", "CampoStock", "Origen", "NumDocumento", "Seccion", "TipoDocumento" })
                .Select(w => campos.FirstOrDefault(c => c.Equals(w, StringComparison.OrdinalIgnoreCase)))
                .Where(c => !string.IsNullOrWhiteSpace(c))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // CodArticulo is selected first for the filter; the mapping below reads the other
            // fields by name. Rows come sorted by Fecha when that column exists, and in the
            // database's own order otherwise.
            string sql =
                $"SELECT {C(campoCodArticulo)}, {string.Join(", ", selected.Select(C))} " +
                $"FROM {C(tableName)} " +
                $"WHERE {C(campoCodArticulo)} = {DbEngineHelper.Placeholder(1)}" +
                (campos.Any(c => c.Equals("Fecha", StringComparison.OrdinalIgnoreCase)) ? " ORDER BY " + C(campos.First(c => c.Equals("Fecha", StringComparison.OrdinalIgnoreCase))) : "");

            using DbCommand command = connection.CreateCommand();
            command.CommandText = sql;
            DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(1), codArticulo.Trim());

            using DbDataReader reader = command.ExecuteReader();
            while (reader.Read())
            {
                // A blank CampoStock reads as StockActual, mirroring the default used when writing
                // movements.
                string campoStockLeido = Get(reader, "CampoStock");
                resultado.Add(new MovimientoStock
                {
                    CodAlmacen = Get(reader, "CodAlmacen"),
                    CodMovimiento = Get(reader, "CodMovimiento"),
                    Cantidad = ParseDecimalCampo(reader, "Cantidad"),
                    Fecha = ParseFechaCampo(reader, "Fecha"),
                    CampoStock = string.IsNullOrWhiteSpace(campoStockLeido) ? "StockActual" : campoStockLeido,
                    Origen = Get(reader, "Origen"),
                    NumDocumento = ParseNumDocumentoCampo(reader, "NumDocumento"),
                    Seccion = Get(reader, "Seccion"),
                    TipoDocumento = Get(reader, "TipoDocumento")
                });
            }

            return resultado;
        }

        public (decimal StockActual, decimal PrevisionCompras, decimal PrevisionVentas) ObtenerTotalesCombinados(string codArticulo)
        {
            decimal stockActual = 0;
            decimal previsionCompras = 0;
            decimal previsionVentas = 0;

            // Reuses the per-warehouse rows, whose amounts Get has already turned into es-ES text,
            // and parses them back into decimals.
            var stocks = ObtenerPorArticulo(codArticulo);
            foreach (var stock in stocks)
            {
                // For example, rows with StockActual '3,5' and '2' sum to 5.5; text that fails to
                // parse adds 0.
                stockActual += ParseDecimalTexto(stock.StockActual);
                previsionCompras += ParseDecimalTexto(stock.PrevisionCompras);
                previsionVentas += ParseDecimalTexto(stock.PrevisionVentas);
            }

            return (stockActual, previsionCompras, previsionVentas);
        }

        private static decimal ParseDecimalTexto(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return 0;
            }

            // Dots are dropped as thousands separators and the comma becomes the decimal point, so
            // '1.234,5' becomes '1234.5'. A dotted value such as '1.5' therefore reads as 15.
            string limpio = value.Trim().Replace(".", "").Replace(",", ".");
            return decimal.TryParse(limpio, NumberStyles.Any, CultureInfo.InvariantCulture, out var result)
                ? result
                : 0;
        }

        private static decimal ParseDecimalCampo(DbDataReader reader, string fieldName)
        {
            try
            {
                // GetOrdinal throws when the column is absent from the result. The catch turns
                // that, like a NULL or an unconvertible value, into 0.
                int ordinal = reader.GetOrdinal(fieldName);
                if (ordinal < 0 || reader.IsDBNull(ordinal))
                {
                    return 0;
                }

                return Convert.ToDecimal(reader.GetValue(ordinal), CultureInfo.InvariantCulture);
            }
            catch
            {
                return 0;
            }
        }

        private static DateTime? ParseFechaCampo(DbDataReader reader, string fieldName)
        {
            try
            {
                // Same pattern as ParseDecimalCampo, but a missing, NULL or unconvertible date
                // gives null instead of a default date.
                int ordinal = reader.GetOrdinal(fieldName);
                if (ordinal < 0 || reader.IsDBNull(ordinal))
                {
                    return null;
                }

                return Convert.ToDateTime(reader.GetValue(ordinal), CultureInfo.InvariantCulture);
            }
            catch
            {
                return null;
            }
        }

        private static int? ParseNumDocumentoCampo(DbDataReader reader, string fieldName)
        {
            try
            {
                int ordinal = reader.GetOrdinal(fieldName);
                if (ordinal < 0 || reader.IsDBNull(ordinal))
                {
                    return null;
                }

                // Returns null rather than 0 on failure, so a movement without a document stays
                // distinguishable from document number 0.
                return Convert.ToInt32(reader.GetValue(ordinal), CultureInfo.InvariantCulture);
            }
            catch
            {
                return null;
            }
        }

        public string ObtenerDescripcionArticulo(string? codArticulo)
        {
            // Blank codes return an empty string without calling the lookup.
            return string.IsNullOrWhiteSpace(codArticulo)
                ? string.Empty
                : _lookupRepository.ObtenerDescripcion("Articulos", "CodArticulo", codArticulo, "Descripcion");
        }

        public string ObtenerDescripcionAlmacen(string? codAlmacen)
        {
            return string.IsNullOrWhiteSpace(codAlmacen)
                ? string.Empty
                : _lookupRepository.ObtenerDescripcion("Almacenes", "CodAlmacen", codAlmacen, "Descripcion");
        }

        public void Insertar(StockArticulo stock)
        {
            // Validation throws on empty keys or unparseable amounts before any connection is
            // opened.
            Validar(stock);

            using DbConnection connection = AppSession.CrearConexionEmpresa();
            connection.Open();

            string tableName = ResolverTabla(connection, "Stocks");
            var campos = ObtenerCamposTabla(connection, tableName);

            // Checked first to give a clear message. ExecuteSafe also turns duplicate-key errors
            // from the insert into the same kind of message.
            if (Existe(connection, tableName, campos, stock.CodAlmacen, stock.CodArticulo))
            {
                throw new InvalidOperationException($"Ya existe stock para el artículo '{stock.CodArticulo}' en el almacén '{stock.CodAlmacen}'.");
            }

            var columns = new List<string>();
            var values = new List<object?>();

            AddInsert(campos, columns, values, "CodAlmacen", stock.CodAlmacen);
            AddInsert(campos, columns, values, "CodArticulo", stock.CodArticulo);
            // ParseNumber turns the Spanish-formatted text back into a decimal, with blank meaning
            // 0.
            AddInsert(campos, columns, values, "StockActual", ParseNumber(stock.StockActual));
            AddInsert(campos, columns, values, "PrevisionCompras", ParseNumber(stock.PrevisionCompras));
            AddInsert(campos, columns, values, "PrevisionVentas", ParseNumber(stock.PrevisionVentas));
            AddInsert(campos, columns, values, "StockMaximo", ParseNumber(stock.StockMaximo));
            AddInsert(campos, columns, values, "StockMinimo", ParseNumber(stock.StockMinimo));
            AddInsert(campos, columns, values, "Localizacion", stock.Localizacion);

            string sql =
                $"INSERT INTO {C(tableName)} ({string.Join(", ", columns)}) " +
                $"VALUES ({string.Join(", ", Enumerable.Range(1, columns.Count).Select(DbEngineHelper.Placeholder))})";

            using DbCommand command = connection.CreateCommand();
            command.CommandText = sql;
            for (int i = 0; i < values.Count; i++)
            {
                DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(i + 1), values[i]);
            }

            ExecuteSafe(command, "insertar", stock);
        }

        public void Actualizar(string codAlmacenOriginal, string codArticuloOriginal, StockArticulo stock)
        {
            Validar(stock);

            using DbConnection connection = AppSession.CrearConexionEmpresa();
            connection.Open();

            string tableName = ResolverTabla(connection, "Stocks");
            var campos = ObtenerCamposTabla(connection, tableName);

            // The duplicate check runs only when the key changes; keeping the same warehouse and
            // article would otherwise find the row being edited.
            if (
                (!codAlmacenOriginal.Equals(stock.CodAlmacen, StringComparison.OrdinalIgnoreCase) ||
                 !codArticuloOriginal.Equals(stock.CodArticulo, StringComparison.OrdinalIgnoreCase)) &&
                Existe(connection, tableName, campos, stock.CodAlmacen, stock.CodArticulo))
            {
                throw new InvalidOperationException($"Ya existe stock para el artículo '{stock.CodArticulo}' en el almacén '{stock.CodAlmacen}'.");
            }

            var sets = new List<string>();
            var values = new List<object?>();

            // The key columns are also in the SET list, so an edit can move the row to a different
            // warehouse or article, matched by the original keys below.
            AddSet(campos, sets, values, "CodAlmacen", stock.CodAlmacen);
            AddSet(campos, sets, values, "CodArticulo", stock.CodArticulo);
            AddSet(campos, sets, values, "StockActual", ParseNumber(stock.StockActual));
            AddSet(campos, sets, values, "PrevisionCompras", ParseNumber(stock.PrevisionCompras));
            AddSet(campos, sets, values, "PrevisionVentas", ParseNumber(stock.PrevisionVentas));
            AddSet(campos, sets, values, "StockMaximo", ParseNumber(stock.StockMaximo));
            AddSet(campos, sets, values, "StockMinimo", ParseNumber(stock.StockMinimo));
            AddSet(campos, sets, values, "Localizacion", stock.Localizacion);

            string campoCodAlmacen = ResolverCampo(campos, "CodAlmacen");
            string campoCodArticulo = ResolverCampo(campos, "CodArticulo");

            // WHERE placeholders follow the SET ones. With all eight columns present, the SET uses
            // 1 to 8 and the original keys bind to 9 and 10.
            string sql =
                $"UPDATE {C(tableName)} SET {string.Join(", ", sets)} " +
                $"WHERE {C(campoCodAlmacen)} = {DbEngineHelper.Placeholder(values.Count + 1)} " +
                $"AND {C(campoCodArticulo)} = {DbEngineHelper.Placeholder(values.Count + 2)}";

            using DbCommand command = connection.CreateCommand();
            command.CommandText = sql;
            for (int i = 0; i < values.Count; i++)
            {
                DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(i + 1), values[i]);
            }
            DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(values.Count + 1), codAlmacenOriginal.Trim());
            DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(values.Count + 2), codArticuloOriginal.Trim());

            int filas = ExecuteSafe(command, "actualizar", stock);

            // The statement is expected to touch exactly one row, and any other count raises an
            // exception.
            if (filas == 0)
            {
                throw new InvalidOperationException("No se ha actualizado ningún registro de stock.");
            }

            if (filas > 1)
            {
                throw new InvalidOperationException($"Protección activada: la actualización habría afectado {filas} registros de stock.");
            }
        }

        public void Eliminar(string codAlmacen, string codArticulo)
        {
            using DbConnection connection = AppSession.CrearConexionEmpresa();
            connection.Open();

            string tableName = ResolverTabla(connection, "Stocks");
            var campos = ObtenerCamposTabla(connection, tableName);
            string campoCodAlmacen = ResolverCampo(campos, "CodAlmacen");
            string campoCodArticulo = ResolverCampo(campos, "CodArticulo");

            string sql =
                $"DELETE FROM {C(tableName)} " +
                $"WHERE {C(campoCodAlmacen)} = {DbEngineHelper.Placeholder(1)} " +
                $"AND {C(campoCodArticulo)} = {DbEngineHelper.Placeholder(2)}";

            using DbCommand command = connection.CreateCommand();
            command.CommandText = sql;
            DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(1), codAlmacen.Trim());
            DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(2), codArticulo.Trim());

            // The affected-row count is compared against exactly one row for the warehouse and
            // article pair.
            int filas = command.ExecuteNonQuery();

            if (filas == 0)
            {
                throw new InvalidOperationException("No se ha eliminado ningún registro de stock.");
            }

            if (filas > 1)
            {
                throw new InvalidOperationException($"Protección activada: el borrado habría afectado {filas} registros de stock.");
            }
        }

        private static void Validar(StockArticulo stock)
        {
            if (string.IsNullOrWhiteSpace(stock.CodAlmacen))
            {
                throw new InvalidOperationException("El almacén no puede estar vacío.");
            }

            if (string.IsNullOrWhiteSpace(stock.CodArticulo))
            {
                throw new InvalidOperationException("El artículo no puede estar vacío.");
            }

            // Called only for the exception it may raise; the parsed values are discarded and
            // parsed again when the statement is built.
            ParseNumber(stock.StockActual);
            ParseNumber(stock.PrevisionCompras);
            ParseNumber(stock.PrevisionVentas);
            ParseNumber(stock.StockMaximo);
            ParseNumber(stock.StockMinimo);
        }

        /// <summary>
        /// Unlike ParseDecimalTexto, invalid text throws instead of becoming 0, and the result is
        /// boxed so it can go straight into the parameter list. For example, '1.250,75' gives
        /// 1250.75m.
        /// </summary>
        private static object ParseNumber(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return 0m;
            }

            string limpio = value.Trim().Replace(".", "").Replace(",", ".");
            if (decimal.TryParse(limpio, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal resultado))
            {
                return resultado;
            }

            throw new InvalidOperationException($"El valor numérico '{value}' no es válido.");
        }

        private static bool Existe(DbConnection connection, string tableName, HashSet<string> campos, string codAlmacen, string codArticulo)
        {
            string campoCodAlmacen = ResolverCampo(campos, "CodAlmacen");
            string campoCodArticulo = ResolverCampo(campos, "CodArticulo");

            string sql =
                $"SELECT COUNT(*) FROM {C(tableName)} " +
                $"WHERE {C(campoCodAlmacen)} = {DbEngineHelper.Placeholder(1)} " +
                $"AND {C(campoCodArticulo)} = {DbEngineHelper.Placeholder(2)}";

            using DbCommand command = connection.CreateCommand();
            command.CommandText = sql;
            DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(1), codAlmacen.Trim());
            DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(2), codArticulo.Trim());

            object? resultado = command.ExecuteScalar();
            // A COUNT(*) above zero means the pair exists; a null or DBNull scalar is treated as
            // not existing.
            return resultado != null && resultado != DBNull.Value &&
                   Convert.ToInt32(resultado, CultureInfo.InvariantCulture) > 0;
        }

        /// <summary>
        /// Values are turned into text with es-ES formatting and trimmed. NULL, a missing column or
        /// any read error give the fallback, which is '0' for amounts.
        /// </summary>
        private static string Get(DbDataReader reader, string fieldName, string fallback = "")
        {
            try
            {
                int ordinal = reader.GetOrdinal(fieldName);
                if (ordinal < 0 || reader.IsDBNull(ordinal))
                {
                    return fallback;
                }

                return Convert.ToString(reader.GetValue(ordinal), CultureInfo.GetCultureInfo("es-ES"))?.Trim() ?? fallback;
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// Every table and column name in the class goes through this, so quoting follows
        /// DbEngineHelper's rules for the current engine.
        /// </summary>
        private static string C(string identificador) => DbEngineHelper.Comillas(identificador);

        /// <summary>
        /// Columns absent from the table are skipped, so inserts adapt to the schema. The real name
        /// is quoted, and columns and values grow together so their positions match.
        /// </summary>
        private static void AddInsert(HashSet<string> campos, List<string> columns, List<object?> values, string campo, object? value)
        {
            string? realName = campos.FirstOrDefault(c => c.Equals(campo, StringComparison.OrdinalIgnoreCase));
            if (string.IsNullOrWhiteSpace(realName))
            {
                return;
            }

            columns.Add(C(realName));
            values.Add(value);
        }

        private static void AddSet(HashSet<string> campos, List<string> sets, List<object?> values, string campo, object? value)
        {
            string? realName = campos.FirstOrDefault(c => c.Equals(campo, StringComparison.OrdinalIgnoreCase));
            if (string.IsNullOrWhiteSpace(realName))
            {
                return;
            }

            // The placeholder is numbered before its value is added, so the first SET gets 1, the
            // second 2, and so on.
            sets.Add(C(realName) + " = " + DbEngineHelper.Placeholder(values.Count + 1));
            values.Add(value);
        }

        private static int ExecuteSafe(DbCommand command, string accion, StockArticulo stock)
        {
            try
            {
                return command.ExecuteNonQuery();
            }
            catch (DbException ex)
            {
                string mensajeOriginal = ex.Message ?? string.Empty;
                string mensaje = mensajeOriginal.ToLowerInvariant();

                // The driver's message is matched by lower-cased substrings, in English and
                // Spanish, plus the text '3022'. Any match is reported as an existing stock row;
                // anything else is wrapped with the original message.
                if (mensaje.Contains("duplicate") ||
                    mensaje.Contains("duplic") ||
                    mensaje.Contains("3022") ||
                    mensaje.Contains("unique") ||
                    mensaje.Contains("indice") ||
                    mensaje.Contains("índice"))
                {
                    throw new InvalidOperationException(
                        $"No se puede {accion}. Ya existe stock para el artículo '{stock.CodArticulo}' en el almacén '{stock.CodAlmacen}'.",
                        ex);
                }

                throw new InvalidOperationException(
                    $"No se puede {accion} el stock. La base de datos ha devuelto: {mensajeOriginal}",
                    ex);
            }
        }

        private static string BuildOrder(HashSet<string> campos, params string[] names)
        {
            var orderFields = names
                .Select(n => campos.FirstOrDefault(c => c.Equals(n, StringComparison.OrdinalIgnoreCase)))
                .Where(c => !string.IsNullOrWhiteSpace(c))
                .Select(c => C(c))
                .ToList();

            // The clause starts with a space, so it can be appended directly after the FROM or
            // WHERE part.
            return orderFields.Count == 0 ? string.Empty : " ORDER BY " + string.Join(", ", orderFields);
        }

        private static string ResolverTabla(DbConnection connection, string tableName)
        {
            var tablas = DbEngineHelper.ObtenerNombresTablas(connection);
            // Returns the schema's own casing, or the requested name when no table matches.
            return tablas.FirstOrDefault(name => name.Equals(tableName, StringComparison.OrdinalIgnoreCase)) ?? tableName;
        }

        private static HashSet<string> ObtenerCamposTabla(DbConnection connection, string tableName)
        {
            var columnas = DbEngineHelper.ObtenerColumnasTabla(connection, tableName);
            // Only the column names are kept, in a case-insensitive set. Callers still fetch the
            // exact casing with FirstOrDefault before quoting.
            return new HashSet<string>(columnas.Keys, StringComparer.OrdinalIgnoreCase);
        }

        private static string ResolverCampo(HashSet<string> campos, params string[] aliases)
        {
            // Aliases are tried in order and the first existing one wins; every caller in this
            // class passes a single name.
            var resolved = aliases
                .Select(alias => campos.FirstOrDefault(c => c.Equals(alias, StringComparison.OrdinalIgnoreCase)))
                .FirstOrDefault(c => !string.IsNullOrWhiteSpace(c));

            if (string.IsNullOrWhiteSpace(resolved))
            {
                // Throws rather than returning null, so no statement is built around a missing key
                // column.
                throw new InvalidOperationException("No se encontró ninguno de estos campos: " + string.Join(", ", aliases));
            }

            return resolved;
        }
    }
}
