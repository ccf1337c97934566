/*
 * Undoes the effects of a document on the database: it adjusts stock or forecast counters for each
 * line, deletes header and line rows, clears the order flag so an order becomes a quote, and
 * reopens the source orders named in delivery note lines. Every command runs on the caller's
 * connection and transaction, so all of these writes commit or roll back together. Table and
 * column names are looked up in the live schema before the SQL is built. Most steps end early and
 * write nothing when a table or a needed column is missing. The order-reopening path also appends
 * diagnostic lines to a text file beside the executable.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using SolvaDor.Modules.Articulos.Models;
using SolvaDor.Modules.Articulos.Repositories;
using SolvaDor.Modules.Clientes.Models;
using SolvaDor.Modules.Clientes.Repositories;
using SolvaDor.Modules.Documentos.Models;
using SolvaDor.Modules.Documentos.Services;
using SolvaDor.Modules.Proveedores.Models;
using SolvaDor.Modules.Proveedores.Repositories;
using SolvaDor.Shared.Data;

namespace SolvaDor.Modules.Documentos.Repositories;

public partial class AccessDocumentoRepository : IDocumentoRepository
{
    /// <summary>
    /// Adds cantidad × signo to the column named by campo in the stock table, for each line. For
    /// example, a quantity of 5 with signo -1 gives a delta of -5, which is added to the current
    /// value. Lot and size/colour movements happen only when campo is StockActual. When no stock
    /// row exists for the warehouse and article, a row is inserted with the delta as its starting
    /// value. The document fields are passed only to the movement record.
    /// </summary>
    private static void RegularizarStockOPrevisionDocumento(DbConnection connection, DbTransaction transaction, string campo, int signo, IReadOnlyList<DocumentoLinea> lineas, string origen, int? numDocumento = null, string? seccion = null, string? tipoDocumento = null)
    {
        // An empty line list returns before any schema lookup or query.
        if (lineas.Count == 0) return;
        // Either candidate name may be the table. If neither resolves, no stock is adjusted at
        // all.
        var tablaJunta = ResolverTablaExistente(connection, ["Stocks", "Stock"]); // La tabla única en ERP
        if (string.IsNullOrWhiteSpace(tablaJunta)) return;

        var columnasJunta = ObtenerCamposTabla(connection, tablaJunta);
        // campo is itself checked against the table's columns. If the table lacks it, the whole
        // method returns without touching any line.
        var campoJunta = ResolverCampoOpcional(columnasJunta, [campo]);
        var campoArticuloJunta = ResolverCampoOpcional(columnasJunta, ["CodArticulo", "CodigoArticulo", "Articulo"]);
        var campoAlmacenJunta = ResolverCampoOpcional(columnasJunta, ["CodAlmacen", "Almacen", "CodigoAlmacen", "CodAlm"]);

        if (campoJunta is null || campoArticuloJunta is null || campoAlmacenJunta is null) return;

        // Artículos para los que NO hay que mover stock (servicios/sin control).
        var noLlevanStock = AccessStockRepository.LosQueNoLlevanStock(connection, transaction);
        // The lot set and the size set are loaded only for StockActual. For any other field both
        // are empty, so only the aggregate row moves.
        var llevanLotes = string.Equals(campo, "StockActual", StringComparison.OrdinalIgnoreCase)
            ? AccessLotesRepository.LosQueLlevanLotes(connection, transaction)
            : [];
        var llevanTallas = string.Equals(campo, "StockActual", StringComparison.OrdinalIgnoreCase)
            ? AccessVariantesRepository.LosQueLlevanTallas(connection, transaction)
            : [];

        foreach (var linea in lineas)
        {
            // A null article code becomes empty here and is then skipped by the check below.
            var codArticulo = linea.CodArticulo?.Trim() ?? string.Empty;
            if (noLlevanStock.Contains(codArticulo)) continue;

            // The warehouse code is trimmed and then passed to RecortarTextoEliminar with a limit
            // of 3 before it is used in the WHERE and INSERT.
            var codAlmacen = RecortarTextoEliminar(linea.CodAlmacen?.Trim() ?? string.Empty, 3);
            var cantidad = ParseDecimalEliminar(linea.Cantidad);

            // Lines with no article, no warehouse or a zero quantity are skipped, so no zero-sized
            // movement is ever recorded.
            if (string.IsNullOrWhiteSpace(codArticulo) || string.IsNullOrWhiteSpace(codAlmacen) || cantidad == 0) continue;

            var delta = cantidad * signo;
            // The SQL parameter uses a double, while the lot, variant and movement calls receive
            // the decimal delta.
            var deltaJunta = Convert.ToDouble(delta, CultureInfo.InvariantCulture);

            // The lot movement is made in addition to the aggregate update, not instead of it. The
            // same holds for the size/colour movement below.
            if (llevanLotes.Contains(codArticulo))
            {
                AccessLotesRepository.Mover(connection, transaction, codArticulo, codAlmacen, linea.Lote, delta);
            }

            if (llevanTallas.Contains(codArticulo))
            {
                AccessVariantesRepository.Mover(
                    connection, transaction, codArticulo, codAlmacen, linea.CodTalla, linea.CodColor, delta);
            }

            using var updateJunta = connection.CreateCommand();
            // The delta is added to the stored value through ExpresionCeroSiNulo rather than
            // overwriting it, so repeated calls accumulate.
            updateJunta.CommandText = DbEngineHelper.NumerarPlaceholders($"""
                UPDATE {C(tablaJunta)}
                SET {C(campoJunta)} = {DbEngineHelper.ExpresionCeroSiNulo(campoJunta)} + ?
                WHERE {C(campoAlmacenJunta)} = ? AND {C(campoArticuloJunta)} = ?
                """);
            // Parameters are bound by position, so they must be added in placeholder order: delta,
            // then warehouse, then article.
            int i = 1;
            updateJunta.Transaction = transaction;
            DbEngineHelper.AgregarParametro(updateJunta, DbEngineHelper.NombreParametro(i++), deltaJunta);
            DbEngineHelper.AgregarParametro(updateJunta, DbEngineHelper.NombreParametro(i++), codAlmacen);
            DbEngineHelper.AgregarParametro(updateJunta, DbEngineHelper.NombreParametro(i++), codArticulo);

            // Zero affected rows means there is no stock row yet for this warehouse and article
            // pair.
            var filasAfectadas = updateJunta.ExecuteNonQuery();
            if (filasAfectadas > 0)
            {
                AccessStockRepository.RegistrarMovimientoDocumento(connection, transaction, codArticulo, codAlmacen, campo, delta, origen, numDocumento, seccion, tipoDocumento);
            }
            else
            {
                // Inserting requires the literal column names CodAlmacen and CodArticulo. A table
                // that was matched earlier through alternative names such as Articulo or CodAlm
                // gets no new row, and the line is skipped silently.
                var columnasAlm = ObtenerCamposTabla(connection, tablaJunta);
                if (columnasAlm.Contains("CodAlmacen") && columnasAlm.Contains("CodArticulo"))
                {
                    // Si el campo es StockActual, verificar que existe
                    var destCampo = string.Equals(campoJunta, "StockActual", StringComparison.OrdinalIgnoreCase) ? "StockActual" : campoJunta;
                    if (columnasAlm.Contains(destCampo))
                    {
                        using var insertJunta = connection.CreateCommand();
                        // The new row holds only the warehouse, the article and the delta. For
                        // example, a delta of -3 creates a row whose value starts at -3.
                        insertJunta.CommandText = DbEngineHelper.NumerarPlaceholders($"INSERT INTO {C(tablaJunta)} ({C("CodAlmacen")}, {C("CodArticulo")}, {C(destCampo)}) VALUES (?, ?, ?)");
                        int j = 1;
                        insertJunta.Transaction = transaction;
                        DbEngineHelper.AgregarParametro(insertJunta, DbEngineHelper.NombreParametro(j++), codAlmacen);
                        DbEngineHelper.AgregarParametro(insertJunta, DbEngineHelper.NombreParametro(j++), codArticulo);
                        DbEngineHelper.AgregarParametro(insertJunta, DbEngineHelper.NombreParametro(j++), deltaJunta);
                        insertJunta.ExecuteNonQuery();
                        // A movement is recorded only after an update or insert actually touched
                        // the stock table. A line that fails both paths leaves no movement record.
                        AccessStockRepository.RegistrarMovimientoDocumento(connection, transaction, codArticulo, codAlmacen, campo, delta, origen, numDocumento, seccion, tipoDocumento);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Deletes every line row of the document that matches its third-party code and number, and its
    /// order flag when one applies. Returns the number of rows deleted, or 0 when there is no lines
    /// table or no usable number column.
    /// </summary>
    private static int BorrarLineasFisicas(DbConnection connection, DbTransaction transaction, DocumentoConfig config, DocumentoCabecera cabecera)
    {
        if (string.IsNullOrWhiteSpace(config.TablaLineas))
        {
            return 0;
        }

        var columnas = ObtenerCamposTabla(connection, config.TablaLineas);
        var campoTercero = ResolverCampoTercero(columnas);
        // The result can be empty when none of the candidate number columns exists. In that case
        // nothing is deleted, which avoids a DELETE filtered only by third party.
        var camposNumero = ResolverCamposNumeroBorrado(columnas, CampoNumeroLinea(config));
        if (camposNumero.Length == 0)
        {
            return 0;
        }

        // The WHERE pieces and the values list must stay aligned. With number columns NumDoc and
        // Numero and document 42, the clause is tercero = ? AND (NumDoc = ? OR Numero = ?) with
        // values [client, "42", "42"].
        var where = new List<string> { CrearWhereTextoFlexible(campoTercero), CrearWhereNumeroFlexible(camposNumero) };
        var valores = new List<object?>
        {
            (cabecera.CodCliente ?? string.Empty).Trim()
        };
        // The number is sent as an invariant-culture string, once for each number column, to match
        // the text-tolerant expressions built for those columns.
        valores.AddRange(camposNumero.Select(_ => cabecera.Numero.ToString(CultureInfo.InvariantCulture)));

        var campoPedido = ResolverCampoOpcional(columnas, [config.CampoPedido, "Pedido", "EsPedido"]);
        // The flag filter is added only when both the column and a value exist. Without it, every
        // line with the same third party and number is deleted, whatever its flag.
        var valorPedido = ResolverValorPedidoParaGuardar(config);
        if (campoPedido is not null && valorPedido.HasValue)
        {
            where.Add($"{C(campoPedido)} = ?");
            valores.Add(valorPedido.Value);
        }

        using var command = connection.CreateCommand();
        command.CommandText = DbEngineHelper.NumerarPlaceholders($"DELETE FROM {C(config.TablaLineas)} WHERE {string.Join(" AND ", where)}");
        int i = 1;
        command.Transaction = transaction;
        foreach (var v in valores)
        {
            // Null values are bound as DBNull.Value.
            DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(i++), v ?? DBNull.Value);
        }
        return command.ExecuteNonQuery();
    }

    /// <summary>
    /// Works the same way as the line deletion, but the order-flag filter depends on
    /// config.UsaCampoPedido and binds config.ValorPedido directly. The header and line filters can
    /// therefore differ for the same document.
    /// </summary>
    private static int BorrarCabeceraFisica(DbConnection connection, DbTransaction transaction, DocumentoConfig config, DocumentoCabecera cabecera)
    {
        if (string.IsNullOrWhiteSpace(config.TablaCabecera))
        {
            return 0;
        }

        var columnas = ObtenerCamposTabla(connection, config.TablaCabecera);
        var campoTercero = ResolverCampoTercero(columnas);
        var camposNumero = ResolverCamposNumeroBorrado(columnas, CampoNumeroCabecera(config));
        if (camposNumero.Length == 0)
        {
            return 0;
        }

        var where = new List<string> { CrearWhereTextoFlexible(campoTercero), CrearWhereNumeroFlexible(camposNumero) };
        var valores = new List<object?>
        {
            (cabecera.CodCliente ?? string.Empty).Trim()
        };
        valores.AddRange(camposNumero.Select(_ => cabecera.Numero.ToString(CultureInfo.InvariantCulture)));

        var campoPedido = ResolverCampoOpcional(columnas, [config.CampoPedido, "Pedido", "EsPedido"]);
        if (campoPedido is not null && config.UsaCampoPedido)
        {
            where.Add($"{C(campoPedido)} = ?");
            valores.Add(config.ValorPedido);
        }

        using var command = connection.CreateCommand();
        command.CommandText = DbEngineHelper.NumerarPlaceholders($"DELETE FROM {C(config.TablaCabecera)} WHERE {string.Join(" AND ", where)}");
        int i = 1;
        command.Transaction = transaction;
        foreach (var v in valores)
        {
            DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(i++), v ?? DBNull.Value);
        }
        return command.ExecuteNonQuery();
    }

    /// <summary>
    /// Uses the set's Contains as the existence test, so only columns present in the table are
    /// returned. The result may be empty, and callers treat that as nothing to delete.
    /// </summary>
    private static string[] ResolverCamposNumeroBorrado(HashSet<string> campos, string campoPreferido)
        => DesgloseDocumentoTraspasado.CamposNumeroDelDocumento(campoPreferido, campos.Contains).ToArray();

    /// <summary>
    /// Builds, for example, "(expr(A) = ? OR expr(B) = ?)". The parentheses stop the OR from mixing
    /// with the surrounding AND conditions, and each column takes one placeholder.
    /// </summary>
    private static string CrearWhereNumeroFlexible(IEnumerable<string> camposNumero)
        => $"({string.Join(" OR ", camposNumero.Select(c => DbEngineHelper.ExpresionTextoTolerante(c) + " = ?"))})";

    /// <summary>
    /// Uses the same text-tolerant comparison as the number columns, so codes stored as text or
    /// number both match.
    /// </summary>
    private static string CrearWhereTextoFlexible(string campo)
        => DbEngineHelper.ExpresionTextoTolerante(campo) + " = ?";

    /// <summary>
    /// Pasa un PEDIDO (maqueta de venta) a PRESUPUESTO conservando cabecera y líneas: solo
    /// apaga el indicador de pedido (campo Pedido True→False) en la cabecera y en las líneas.
    /// </summary>
    private static void ConvertirPedidoAPresupuesto(DbConnection connection, DbTransaction transaction, DocumentoConfig config, DocumentoCabecera cabecera)
    {
        // Unlike the deletions, these updates compare the third-party and number columns with
        // plain equality, and the number is bound with its own type rather than as a string. The
        // header is changed only if a flag column is found and the configured number column
        // exists.
        var columnasCab = ObtenerCamposTabla(connection, config.TablaCabecera);
        var campoTerceroCab = ResolverCampoTercero(columnasCab);
        var campoNumeroCab = CampoNumeroCabecera(config);
        var campoPedido = ResolverCampoOpcional(columnasCab, [config.CampoPedido, "Pedido", "EsPedido"]);

        if (campoPedido is not null && columnasCab.Contains(campoNumeroCab))
        {
            using var updateCab = connection.CreateCommand();
            updateCab.CommandText = DbEngineHelper.NumerarPlaceholders($"UPDATE {C(config.TablaCabecera)} SET {C(campoPedido)} = ? WHERE {C(campoTerceroCab)} = ? AND {C(campoNumeroCab)} = ?");
            int i = 1;
            updateCab.Transaction = transaction;
            DbEngineHelper.AgregarParametro(updateCab, DbEngineHelper.NombreParametro(i++), false);
            DbEngineHelper.AgregarParametro(updateCab, DbEngineHelper.NombreParametro(i++), cabecera.CodCliente);
            DbEngineHelper.AgregarParametro(updateCab, DbEngineHelper.NombreParametro(i++), cabecera.Numero);
            updateCab.ExecuteNonQuery();
        }

        // The lines step is independent of the header step. It runs even when the header had no
        // flag column, and it is skipped when there is no lines table.
        if (!string.IsNullOrWhiteSpace(config.TablaLineas))
        {
            var columnasLin = ObtenerCamposTabla(connection, config.TablaLineas);
            var campoPedidoLin = ResolverCampoOpcional(columnasLin, [config.CampoPedido, "Pedido", "EsPedido"]);
            var campoTerceroLin = ResolverCampoTercero(columnasLin);
            var campoNumeroLin = CampoNumeroLinea(config);
            if (campoPedidoLin is not null && columnasLin.Contains(campoNumeroLin))
            {
                using var updateLin = connection.CreateCommand();
                updateLin.CommandText = DbEngineHelper.NumerarPlaceholders($"UPDATE {C(config.TablaLineas)} SET {C(campoPedidoLin)} = ? WHERE {C(campoTerceroLin)} = ? AND {C(campoNumeroLin)} = ?");
                int j = 1;
                updateLin.Transaction = transaction;
                DbEngineHelper.AgregarParametro(updateLin, DbEngineHelper.NombreParametro(j++), false);
                DbEngineHelper.AgregarParametro(updateLin, DbEngineHelper.NombreParametro(j++), cabecera.CodCliente);
                DbEngineHelper.AgregarParametro(updateLin, DbEngineHelper.NombreParametro(j++), cabecera.Numero);
                updateLin.ExecuteNonQuery();
            }
        }
    }

    /// <summary>
    /// Appends a timestamped line (HH:mm:ss.fff) to diagnostico_retroceder.txt in the application's
    /// base directory. Any I/O exception is swallowed.
    /// </summary>
    private static void EscribirLogRetroceder(string texto)
    {
        try
        {
            File.AppendAllText(
                Path.Combine(AppContext.BaseDirectory, "diagnostico_retroceder.txt"),
                $"{DateTime.Now:HH:mm:ss.fff} {texto}{Environment.NewLine}");
        }
        catch
        {
            // El diagnóstico nunca interrumpe la operación.
        }
    }

    /// <summary>
    /// Marks the orders referenced by the lines' NumPedido as open again and unserved. It then
    /// reduces the served quantity of those orders' lines by each delivery line's quantity. Returns
    /// the reopened order numbers joined by ", ", or an empty string when none changed.
    /// </summary>
    private static string ReabrirPedidoOrigenDesdeAlbaran(DbConnection connection, DbTransaction transaction, bool proveedor, DocumentoCabecera cabecera, IReadOnlyList<DocumentoLinea> lineas)
    {
        EscribirLogRetroceder($"--- ReabrirPedidoOrigenDesdeAlbaran llamado. Cliente={cabecera.CodCliente}, Albaran={cabecera.Numero}, Lineas.Count={lineas.Count}");
        foreach (var linea in lineas)
        {
            EscribirLogRetroceder($"    Linea NumLinea={linea.NumLinea} CodArticulo={linea.CodArticulo} NumPedido='{linea.NumPedido}' Cantidad={linea.Cantidad}");
        }

        // Numbers are trimmed, and empty or zero-document values are dropped. Duplicates are
        // removed case-insensitively, so the lines "12" and " 12" yield a single order 12.
        var numerosPedido = lineas
            .Select(l => l.NumPedido?.Trim() ?? string.Empty)
            .Where(n => !string.IsNullOrWhiteSpace(n) && !EsCeroDocumento(n))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        EscribirLogRetroceder("    numerosPedido encontrados: [" + string.Join(", ", numerosPedido) + "]");
        if (numerosPedido.Length == 0)
        {
            EscribirLogRetroceder("    SALIDA TEMPRANA: no hay ningún NumPedido en las líneas del albarán. No se reabre ningún pedido.");
            return string.Empty;
        }

        // Supplier documents look in ComPrev and customer documents in VenPrev.
        var tablaCabPedido = ResolverTablaExistente(connection, [proveedor ? "ComPrev" : "VenPrev"]);
        if (string.IsNullOrWhiteSpace(tablaCabPedido))
        {
            EscribirLogRetroceder("    SALIDA TEMPRANA: no se ha encontrado la tabla de cabecera del pedido.");
            return string.Empty;
        }

        var columnasCabPedido = ObtenerCamposTabla(connection, tablaCabPedido);
        var campoTerceroCab = ResolverCampoTercero(columnasCabPedido);
        var campoPedidoCab = ResolverCampoOpcional(columnasCabPedido, ["Pedido", "EsPedido"]);
        var campoServidoCab = ResolverCampoOpcional(columnasCabPedido, ["Servido"]);
        // El pedido se busca únicamente por Cliente + NumPedido (del maestro).
        // Se incluyen todos los campos numéricos que pueda tener la tabla por si el
        // albarán fue importado con NumPedido relleno (campo de cabecera del maestro)
        // pero NumDoc vacío.
        var allNumCabCampos = new[] { "NumPedido", "Numero", "NumDoc", "NumPresupuesto", "NumPrev" };
        // Every candidate number column present in the order header is kept, and the number is
        // matched against any of them.
        var camposNumeroCabPedido = allNumCabCampos.Where(columnasCabPedido.Contains).ToArray();
        EscribirLogRetroceder($"    tablaCab={tablaCabPedido}, campoTercero={campoTerceroCab}, campoPedido={campoPedidoCab ?? "<null>"}, campoServido={campoServidoCab ?? "<null>"}, camposNumero=[{string.Join(",", camposNumeroCabPedido)}]");

        // This listing is for diagnosis only. Its results are just logged, and any exception is
        // caught and logged so it cannot stop the reopening.
        try
        {
            using var listado = connection.CreateCommand();
            listado.CommandText = DbEngineHelper.NumerarPlaceholders($"SELECT {string.Join(", ", camposNumeroCabPedido.Select(c => C(c) ?? ""))}, {C(campoPedidoCab)} FROM {C(tablaCabPedido)} WHERE {C(campoTerceroCab)} = ?");
            int r = 1;
            listado.Transaction = transaction;
            DbEngineHelper.AgregarParametro(listado, DbEngineHelper.NombreParametro(r++), cabecera.CodCliente);
            using var reader = listado.ExecuteReader();
            EscribirLogRetroceder($"    --- Listado de TODOS los documentos en {tablaCabPedido} para Cliente={cabecera.CodCliente} ---");
            while (reader.Read())
            {
                var valoresFila = new List<string>();
                for (int v = 0; v < reader.FieldCount; v++)
                {
                    valoresFila.Add($"{reader.GetName(v)}={(reader.IsDBNull(v) ? "<null>" : reader.GetValue(v))}");
                }
                EscribirLogRetroceder("        " + string.Join(", ", valoresFila));
            }
        }
        catch (Exception ex)
        {
            EscribirLogRetroceder("    ERROR al listar documentos: " + ex.Message);
        }

        // This check runs after the diagnostic listing, so the listing is attempted even when no
        // number column was found.
        if (camposNumeroCabPedido.Length == 0)
        {
            EscribirLogRetroceder("    SALIDA TEMPRANA: no se ha encontrado ningún campo de número en la cabecera del pedido.");
            return string.Empty;
        }

        var pedidosReabiertos = new List<string>();
        foreach (var numeroPedido in numerosPedido)
        {
            // Despite its name, this list becomes the SET clause: order flag = true and served =
            // false. If the table has neither column, the order number is skipped.
            var whereCabecera = new List<string>();
            if (campoPedidoCab is not null)
            {
                whereCabecera.Add($"{C(campoPedidoCab)} = ?");
            }
            if (campoServidoCab is not null)
            {
                whereCabecera.Add($"{C(campoServidoCab)} = ?");
            }
            if (whereCabecera.Count == 0)
            {
                continue;
            }

            var whereNums = $"({string.Join(" OR ", camposNumeroCabPedido.Select(f => DbEngineHelper.ExpresionTextoTolerante(f) + " = ?"))})";
            using var updateCabecera = connection.CreateCommand();
            // El filtro de cliente usa igualdad directa (el maestro-detalle garantiza
            // que ambos comparten el mismo CodCliente).
            updateCabecera.CommandText = DbEngineHelper.NumerarPlaceholders($"UPDATE {C(tablaCabPedido)} SET {string.Join(", ", whereCabecera)} WHERE {C(campoTerceroCab)} = ? AND {whereNums}");
            int i = 1;
            updateCabecera.Transaction = transaction;
            // Values follow the SET order, then the client, then the order number once for each
            // number column.
            if (campoPedidoCab is not null)
            {
                DbEngineHelper.AgregarParametro(updateCabecera, DbEngineHelper.NombreParametro(i++), true);
            }
            if (campoServidoCab is not null)
            {
                DbEngineHelper.AgregarParametro(updateCabecera, DbEngineHelper.NombreParametro(i++), false);
            }
            DbEngineHelper.AgregarParametro(updateCabecera, DbEngineHelper.NombreParametro(i++), cabecera.CodCliente);
            foreach (var _ in camposNumeroCabPedido)
            {
                DbEngineHelper.AgregarParametro(updateCabecera, DbEngineHelper.NombreParametro(i++), numeroPedido);
            }
            var filasCabecera = updateCabecera.ExecuteNonQuery();
            EscribirLogRetroceder($"    UPDATE cabecera pedido={numeroPedido}: {filasCabecera} fila(s) afectada(s).");
            // Only orders whose header row actually changed count as reopened and get their lines
            // adjusted.
            if (filasCabecera > 0)
            {
                pedidosReabiertos.Add(numeroPedido);
            }
        }

        // When no order header was updated, the order lines are left untouched.
        if (pedidosReabiertos.Count == 0)
        {
            EscribirLogRetroceder("    SALIDA: ningún NumPedido de las líneas correspondía a un pedido real. No se toca ningún stock adicional.");
            return string.Empty;
        }

        var tablaLinPedido = ResolverTablaExistente(connection, [proveedor ? "ComPrevLin" : "VenPrevLin"]);
        EscribirLogRetroceder("    tablaLin=" + tablaLinPedido);
        if (!string.IsNullOrWhiteSpace(tablaLinPedido))
        {
            var columnasLinPedido = ObtenerCamposTabla(connection, tablaLinPedido);
            var campoTerceroLin = ResolverCampoTercero(columnasLinPedido);
            var campoCantidadServida = ResolverCampoOpcional(columnasLinPedido, ["CantidadServida", "Servida", "CantidadAlbaranada"]);
            var campoArticuloLin = ResolverCampoOpcional(columnasLinPedido, ["CodArticulo", "CodigoArticulo", "Articulo"]);
            // The configured line number column for orders is preferred. If the table lacks it,
            // the code falls back to every header candidate column that the lines table has.
            var campoNumeroLinFiable = CampoNumeroLinea(proveedor ? DocumentoConfig.PedidoProveedor : DocumentoConfig.PedidoCliente);
            var camposNumeroLin = columnasLinPedido.Contains(campoNumeroLinFiable)
                ? new[] { campoNumeroLinFiable }
                : allNumCabCampos.Where(columnasLinPedido.Contains).ToArray();
            EscribirLogRetroceder($"    campoTerceroLin={campoTerceroLin}, campoCantidadServida={campoCantidadServida ?? "<null>"}, campoNumeroLinFiable={campoNumeroLinFiable}, camposNumeroLin=[{string.Join(",", camposNumeroLin)}]");

            if (campoCantidadServida is not null && campoArticuloLin is not null && camposNumeroLin.Length != 0)
            {
                foreach (var numeroPedido in pedidosReabiertos)
                {
                    var whereNumsLin = $"({string.Join(" OR ", camposNumeroLin.Select(f => DbEngineHelper.ExpresionTextoTolerante(f) + " = ?"))})";
                    // Delivery lines are matched to the order case-insensitively. Each matching
                    // line subtracts its quantity from every order line of that article in that
                    // order. For example, a served quantity of 10 with a delivery line of 4
                    // becomes 6, and two order lines for the same article are both reduced.
                    foreach (var linea in lineas.Where(l => string.Equals(l.NumPedido?.Trim(), numeroPedido, StringComparison.OrdinalIgnoreCase)))
                    {
                        var cantidadLinea = ParseDecimalEliminar(linea.Cantidad);
                        var codArticuloLinea = linea.CodArticulo?.Trim() ?? string.Empty;
                        // Zero quantities and missing articles are skipped, so no update is issued
                        // for them.
                        if (cantidadLinea == 0 || string.IsNullOrWhiteSpace(codArticuloLinea)) continue;
                        using var updateLineas = connection.CreateCommand();
                        // The served quantity of the order lines for this article is reduced by
                        // what this delivery note line served.
                        updateLineas.CommandText = DbEngineHelper.NumerarPlaceholders($"UPDATE {C(tablaLinPedido)} SET {C(campoCantidadServida)} = {DbEngineHelper.ExpresionCeroSiNulo(campoCantidadServida)} - ? WHERE {C(campoTerceroLin)} = ? AND {whereNumsLin} AND {C(campoArticuloLin)} = ?");
                        int j = 1;
                        updateLineas.Transaction = transaction;
                        DbEngineHelper.AgregarParametro(updateLineas, DbEngineHelper.NombreParametro(j++), Convert.ToDouble(cantidadLinea, CultureInfo.InvariantCulture));
                        DbEngineHelper.AgregarParametro(updateLineas, DbEngineHelper.NombreParametro(j++), cabecera.CodCliente);
                        foreach (var _ in camposNumeroLin)
                        {
                            DbEngineHelper.AgregarParametro(updateLineas, DbEngineHelper.NombreParametro(j++), numeroPedido);
                        }
                        DbEngineHelper.AgregarParametro(updateLineas, DbEngineHelper.NombreParametro(j++), codArticuloLinea);
                        var filasLineas = updateLineas.ExecuteNonQuery();
                        EscribirLogRetroceder($"    UPDATE lineas pedido={numeroPedido} articulo={codArticuloLinea}: {filasLineas} fila(s) afectada(s) (CantidadServida reducida en {cantidadLinea}).");
                    }
                }
            }
            else
            {
                EscribirLogRetroceder("    ADVERTENCIA: no se ha encontrado campoCantidadServida, campo de artículo o camposNumeroLin en la tabla de líneas. Las líneas NO se han actualizado.");
            }
        }

        // Multiple reopened orders are returned like "12, 15". This string is produced even when
        // the order lines could not be updated.
        return string.Join(", ", pedidosReabiertos);
    }

    /// <summary>
    /// Convenience overload that calls the overload with an out parameter and discards that extra
    /// output.
    /// </summary>
    public List<DocumentoCabecera> ObtenerAlbaranesOrigenDeFactura(DocumentoCabecera factura,
            bool esProveedor = false)
            => ObtenerAlbaranesOrigenDeFactura(factura, esProveedor, out _);
}
