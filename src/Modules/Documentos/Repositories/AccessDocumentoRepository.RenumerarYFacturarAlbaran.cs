/*
 * Fills blank address fields on a supplier invoice, summarises and rewrites supplier invoice
 * numbering (NOrden), works out how far an order has been served from its lines, finds the origin
 * quote of an order in the activity log, and starts a customer invoice from a delivery note. Each
 * database method opens its own connection with CrearConexion and looks up the table and columns
 * among several candidate names, so older schemas without some columns still work. SQL is built
 * with ? marks that DbEngineHelper numbers, and parameters are added with one counter in the same
 * order as the marks. Most methods swallow errors and return a default, while
 * RenumerarFacturasProveedor throws and runs its updates in one transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using SolvaDor.Modules.Documentos.Models;
using SolvaDor.Modules.Documentos.ViewModels;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Documentos;
using SolvaDor.Shared.Models;
using SolvaDor.Shared.ViewModels;

namespace SolvaDor.Modules.Documentos.Repositories
{
    public partial class AccessDocumentoRepository : IDocumentoRepository
    {
        /// <summary>
        /// Rellena la dirección de envío de la factura de proveedor (ComFacturas) si sus campos de dirección
        /// están vacíos y se conoce la dirección del albarán/pedido vinculado. No sobreescribe datos existentes.
        /// Es tolerante a esquemas antiguos (campos de dirección opcionales) y a cualquier error.
        /// </summary>
        public void ActualizarDireccionFacturaProveedorSiVacia(string codProveedor, int numeroFactura, string? seccion, string? destinatario, string? direccion, string? codPostal, string? codPais, string? provincia = "", string? codDireccion = "")
        {
            // Without a supplier code and a positive invoice number there is no row to match, so
            // nothing is read or written.
            if (string.IsNullOrWhiteSpace(codProveedor) || numeroFactura <= 0)
            {
                return;
            }

            // Leaves at once when every address value is blank, since Agregar would skip each of
            // them and no UPDATE could result.
            if (string.IsNullOrWhiteSpace(destinatario) && string.IsNullOrWhiteSpace(direccion) && string.IsNullOrWhiteSpace(codPostal) && string.IsNullOrWhiteSpace(codPais) && string.IsNullOrWhiteSpace(provincia) && string.IsNullOrWhiteSpace(codDireccion))
            {
                return;
            }

            try
            {
                using var dbConn = CrearConexion();
                dbConn.Open();
                // The table is looked up under three possible names; when the lookup gives back no
                // name the method quietly does nothing.
                var table = ResolverTablaExistente(dbConn, "ComFacturas", "ComFactura", "ComFact");
                if (string.IsNullOrWhiteSpace(table))
                {
                    return;
                }

                var columns = ObtenerCamposTabla(dbConn, table);
                var tercero = ResolverCampoTercero(columns);
                // The invoice number column is the first of these candidates that the table has;
                // without one the row cannot be located.
                var col = ResolverCampoOpcional(columns, "NOrden", "NFactura", "Factura", "Numero");
                if (col == null)
                {
                    return;
                }

                var seccionCol = ResolverCampoOpcional(columns, "Seccion", "Sección");
                var destinatarioCol = ResolverCampoOpcional(columns, "Destinatario");
                var direccionCol = ResolverCampoOpcional(columns, "Direccion", "Dirección");
                var codPostalCol = ResolverCampoOpcional(columns, "CodPostal", "CodigoPostal");
                var codPaisCol = ResolverCampoOpcional(columns, "CodPais", "Pais");
                var provinciaCol = ResolverCampoOpcional(columns, "Provincia");
                var codDireccionCol = ResolverCampoOpcional(columns, "CodDireccion");
                // Only the address columns that exist are read and filled, so a schema lacking
                // some of them still works; with none of them there is nothing to do.
                if (destinatarioCol == null && direccionCol == null && codPostalCol == null && codPaisCol == null && provinciaCol == null && codDireccionCol == null)
                {
                    return;
                }

                // The number is compared as text through the tolerant expression, which is why it
                // is passed as an invariant-culture string: invoice 42 is matched as "42".
                var where = new List<string> { $"{Bracket(tercero)} = ?", DbEngineHelper.ExpresionTextoTolerante(col) + " = ?" };
                var whereParams = new List<object?> { codProveedor.Trim(), numeroFactura.ToString(CultureInfo.InvariantCulture) };
                // The section narrows the match only when the table has that column and a section
                // was given; otherwise every section with that supplier and number matches.
                if (seccionCol != null && !string.IsNullOrWhiteSpace(seccion))
                {
                    where.Add($"{Bracket(seccionCol)} = ?");
                    whereParams.Add(seccion.Trim());
                }
                var whereClause = string.Join(" AND ", where);

                var leerCampos = new List<string>();
                if (destinatarioCol != null) leerCampos.Add(destinatarioCol);
                if (direccionCol != null) leerCampos.Add(direccionCol);
                if (codPostalCol != null) leerCampos.Add(codPostalCol);
                if (codPaisCol != null) leerCampos.Add(codPaisCol);
                if (provinciaCol != null) leerCampos.Add(provinciaCol);
                if (codDireccionCol != null) leerCampos.Add(codDireccionCol);
                var sqlRead = $"SELECT {string.Join(", ", leerCampos.Select(Bracket))} FROM {Bracket(table)} WHERE {whereClause}";

                // Holds the current trimmed value of each address column, with NULL stored as an
                // empty string so that Agregar treats NULL and blank alike.
                var valoresActuales = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                using (var read = dbConn.CreateCommand())
                {
                    // Parameters are named by a counter starting at 1, so they must be added in
                    // the same order as the ? marks appear in the WHERE clause.
                    read.CommandText = DbEngineHelper.NumerarPlaceholders(sqlRead);
                    int i = 1;
                    foreach (var wp in whereParams)
                    {
                        DbEngineHelper.AgregarParametro(read, DbEngineHelper.NombreParametro(i++), wp ?? DBNull.Value);
                    }
                    using var reader = read.ExecuteReader();
                    // No matching invoice means there is nothing to enrich; only the first
                    // matching row's values are read.
                    if (!reader.Read())
                    {
                        return;
                    }

                    foreach (var c in leerCampos)
                    {
                        var ord = reader.GetOrdinal(c);
                        valoresActuales[c] = reader.IsDBNull(ord) ? string.Empty : reader.GetValue(ord)?.ToString()?.Trim() ?? string.Empty;
                    }
                }

                var sets = new List<string>();
                var setParams = new List<object?>();
                // Adds a SET clause only for a column that exists, a non-blank new value and a
                // blank current value, so existing data is never overwritten. Example:
                // Destinatario already holds text and Direccion is empty; with both given, only
                // Direccion gets a SET, with the trimmed new value.
                void Agregar(string? campo, string? valor)
                {
                    if (campo == null || string.IsNullOrWhiteSpace(valor))
                    {
                        return;
                    }

                    if (!string.IsNullOrWhiteSpace(valoresActuales.GetValueOrDefault(campo)))
                    {
                        return; // ya tiene valor, no se toca
                    }

                    sets.Add($"{Bracket(campo)} = ?");
                    setParams.Add(valor.Trim());
                }

                Agregar(destinatarioCol, destinatario);
                Agregar(direccionCol, direccion);
                Agregar(codPostalCol, codPostal);
                Agregar(codPaisCol, codPais);
                Agregar(provinciaCol, provincia);
                Agregar(codDireccionCol, codDireccion);

                if (sets.Count == 0)
                {
                    return;
                }

                // The WHERE clause is reused from the read, so the update targets the same match
                // the current values were taken from.
                var sqlUpdate = $"UPDATE {Bracket(table)} SET {string.Join(", ", sets)} WHERE {whereClause}";
                using var update = dbConn.CreateCommand();
                update.CommandText = DbEngineHelper.NumerarPlaceholders(sqlUpdate);
                // One counter runs over both lists: SET values take the first numbers and WHERE
                // values follow, as in the UPDATE text. With one SET and a section, 1 is the
                // address, 2 the supplier, 3 the number and 4 the section.
                int j = 1;
                foreach (var v in setParams)
                {
                    DbEngineHelper.AgregarParametro(update, DbEngineHelper.NombreParametro(j++), v ?? DBNull.Value);
                }
                foreach (var v in whereParams)
                {
                    DbEngineHelper.AgregarParametro(update, DbEngineHelper.NombreParametro(j++), v ?? DBNull.Value);
                }
                update.ExecuteNonQuery();
            }
            catch (Exception)
            {
                // Es un enriquecimiento secundario: nunca debe romper el guardado de la factura.
            }
        }

        /// <summary>
        /// Resumen sobre la numeración de las facturas de proveedor: la última ya numerada (la de fecha de
        /// factura más reciente y, a igualdad de fecha, la de NOrden más alto) y la primera pendiente de
        /// número, por si se decide renumerar tomando esta última como base.
        /// </summary>
        public ResumenNumeracionFacturasProveedor ObtenerResumenNumeracionFacturasProveedor()
        {
            // This empty summary is the result when the table or its NOrden/FechaFactura columns
            // are missing, and on any error.
            var resumen = new ResumenNumeracionFacturasProveedor();
            try
            {
                using var dbConn = CrearConexion();
                dbConn.Open();
                var table = ResolverTablaExistente(dbConn, "ComFacturas", "ComFactura", "ComFact");
                if (string.IsNullOrWhiteSpace(table))
                {
                    return resumen;
                }

                var columns = ObtenerCamposTabla(dbConn, table);
                var norden = ResolverCampoOpcional(columns, "NOrden");
                var fecha = ResolverCampoOpcional(columns, "FechaFactura");
                if (norden == null || fecha == null)
                {
                    return resumen;
                }

                // NumFactura is optional; without it both reported invoice numbers stay empty.
                var numFactura = ResolverCampoOpcional(columns, "NumFactura");
                var leer = new List<string> { Bracket(fecha), Bracket(norden) };
                if (numFactura != null)
                {
                    leer.Add(Bracket(numFactura));
                }

                DateTime? ultimaFecha = null;
                long ultimoOrden = 0;
                string ultimaNumFactura = string.Empty;
                DateTime? primeraSinFecha = null;
                string primeraSinNum = string.Empty;

                using (var cmd = dbConn.CreateCommand())
                {
                    // Every row of the table is read and the choice is made in memory, so the
                    // query has no WHERE or ORDER BY.
                    cmd.CommandText = $"SELECT {string.Join(", ", leer)} FROM {Bracket(table)}";
                    using var reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        var f = LeerFechaOpcional(reader, fecha);
                        var okTxt = LeerTextoOpcional(reader, norden);
                        var num = numFactura == null ? string.Empty : LeerTextoOpcional(reader, numFactura);
                        // A row counts as numbered only when NOrden parses as a positive integer;
                        // text, zero, negative or empty NOrden sends it to the pending branch.
                        if (long.TryParse(okTxt.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var nOrden) && nOrden > 0)
                        {
                            // The latest numbered row wins by date, with ties going to the higher
                            // NOrden. Rows (day 2, 5), (day 2, 7), (day 1, 9) leave day 2 with
                            // NOrden 7: the second replaces the first on the tie, and the third is
                            // earlier. A numbered row without a date sets ultimaFecha to null, so
                            // the next numbered row replaces it whatever its date.
                            if (!ultimaFecha.HasValue || (f.HasValue && (f > ultimaFecha || (f == ultimaFecha && nOrden > ultimoOrden))))
                            {
                                ultimaFecha = f;
                                ultimoOrden = nOrden;
                                ultimaNumFactura = num;
                            }
                        }
                        else if (!primeraSinFecha.HasValue || (f.HasValue && f < primeraSinFecha))
                        {
                            // Among pending rows the earliest date is kept; as with numbered rows,
                            // a pending row without a date leaves the slot open for the next one.
                            primeraSinFecha = f;
                            primeraSinNum = num;
                        }
                    }
                }

                // The presence flags depend on whether a date was kept, so a numbered row without
                // a date is not reported. Dates are written as dd/MM/yyyy with the invariant
                // culture.
                return new ResumenNumeracionFacturasProveedor
                {
                    UltimaNumerada = ultimaFecha.HasValue,
                    UltimaFechaFactura = ultimaFecha?.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) ?? string.Empty,
                    UltimaNumFactura = ultimaNumFactura,
                    UltimoNOrden = ultimoOrden,
                    HayPrimeraSinNumerar = primeraSinFecha.HasValue,
                    PrimeraSinNumerarFechaFactura = primeraSinFecha?.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) ?? string.Empty,
                    PrimeraSinNumerarNumFactura = primeraSinNum
                };
            }
            catch (Exception)
            {
                return resumen;
            }
        }

        /// <summary>
        /// Renumera las Facturas de Proveedor cuya fecha esté en el rango dado, por NOrden creciente en el
        /// mismo orden en que estaban (fecha, y a igualdad de fecha, por NumFactura), a
        /// partir de <paramref name="numeroInicial"/>. No toca otros campos. Lo controla el usuario:
        /// renumerar implica, en general, rehacer asientos y datos relacionados con las facturas.
        /// </summary>
        public int RenumerarFacturasProveedor(DateTime desde, DateTime hasta, bool soloSinNumero, int numeroInicial)
        {
            // Both checks run before any connection is opened, so bad arguments fail without
            // touching the database.
            if (numeroInicial <= 0)
            {
                throw new InvalidOperationException("El número de orden inicial debe ser mayor que 0.");
            }

            if (hasta.Date < desde.Date)
            {
                throw new InvalidOperationException("La fecha \"hasta\" no puede ser anterior a la fecha \"desde\".");
            }

            using var dbConn = CrearConexion();
            dbConn.Open();
            var table = ResolverTablaExistente(dbConn, "ComFacturas", "ComFactura", "ComFact");
            if (string.IsNullOrWhiteSpace(table))
            {
                throw new InvalidOperationException("No se ha encontrado la tabla ComFacturas.");
            }

            var columns = ObtenerCamposTabla(dbConn, table);
            var fecha = ResolverCampoOpcional(columns, "FechaFactura");
            var norden = ResolverCampoOpcional(columns, "NOrden");
            // NFactura is preferred as the key; where it is missing, NumFactura serves as both the
            // key and the sort value.
            var numProv = ResolverCampoOpcional(columns, "NFactura", "NumFactura");
            var numCliente = ResolverCampoOpcional(columns, "NumFactura");
            var seccionCol = ResolverCampoOpcional(columns, "Seccion", "Sección");
            var proveedorCol = ResolverCampoOpcional(columns, "CodProveedor");
            // The supplier's number (NFactura, or NumFactura where there is none) is required because the
            // updates are keyed on it. NumCliente and the section are optional.
            if (fecha == null || norden == null || numProv == null)
            {
                throw new InvalidOperationException("No se han encontrado los campos FechaFactura/NOrden/NFactura en ComFacturas.");
            }

            var leer = new List<string> { Bracket(fecha), Bracket(numProv) };
            if (numCliente != null)
            {
                leer.Add(Bracket(numCliente));
            }
            if (seccionCol != null)
            {
                leer.Add(Bracket(seccionCol));
            }
            if (proveedorCol != null)
            {
                leer.Add(Bracket(proveedorCol));
            }

            // Both bounds are inclusive and are passed as the date part only, at midnight.
            var where = new List<string> { $"{Bracket(fecha)} >= ?", $"{Bracket(fecha)} <= ?" };
            var whereParams = new List<object?> { desde.Date, hasta.Date };
            // With soloSinNumero only rows whose NOrden is '0', empty or NULL are chosen, so
            // invoices that already have a number keep it.
            if (soloSinNumero)
            {
                where.Add("(" + DbEngineHelper.ExpresionTextoTolerante(norden) + " = '0' OR " + Bracket(norden) + " IS NULL OR " + DbEngineHelper.ExpresionTextoTolerante(norden) + " = '')");
            }

            var sqlSelect = $"SELECT {string.Join(", ", leer)} FROM {Bracket(table)} WHERE {string.Join(" AND ", where)}";

            var filas = new List<(DateTime Fecha, string NumProv, string NumCliente, string Seccion, string Proveedor)>();
            using (var cmd = dbConn.CreateCommand())
            {
                cmd.CommandText = DbEngineHelper.NumerarPlaceholders(sqlSelect);
                int i = 1;
                foreach (var p in whereParams)
                {
                    DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(i++), p ?? DBNull.Value);
                }

                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    // A missing or unreadable date becomes DateTime.MinValue, which puts that row
                    // first when sorting.
                    var f = LeerFechaOpcional(reader, fecha) ?? DateTime.MinValue;
                    var np = LeerTextoOpcional(reader, numProv);
                    var nc = numCliente == null ? string.Empty : LeerTextoOpcional(reader, numCliente);
                    var sec = seccionCol == null ? string.Empty : LeerTextoOpcional(reader, seccionCol);
                    var prov = proveedorCol == null ? string.Empty : LeerTextoOpcional(reader, proveedorCol);
                    // Rows without a key number are left out because the update could not find
                    // them again; they get no NOrden and use up no number.
                    if (string.IsNullOrWhiteSpace(np))
                    {
                        continue;
                    }

                    filas.Add((f, np, nc, sec, prov));
                }
            }

            // When nothing matched, no transaction is opened and no log entry is written.
            if (filas.Count == 0)
            {
                return 0;
            }

            // NumCliente is compared as text, not as a number, so on the same date "10" sorts
            // before "9". Without that column every row of a date ties, and the stable sort keeps
            // them in the order the reader returned them.
            var orden = filas.OrderBy(f => f.Fecha).ThenBy(f => f.NumCliente, StringComparer.OrdinalIgnoreCase).ToList();

            // All updates share one transaction, so a failure part-way leaves none of the invoices
            // renumbered.
            using var tx = dbConn.BeginTransaction();
            try
            {
                int siguiente = numeroInicial;
                int actualizadas = 0;
                foreach (var f in orden)
                {
                    // The update matches on NFactura, the supplier and the section (when there are
                    // such columns): two suppliers' invoices with the same number get their own NOrden.
                    // También se limita al rango de fechas de la consulta, para no tocar una factura
                    // con el mismo número de fuera del rango.
                    var where2 = new List<string> { $"{DbEngineHelper.ExpresionTextoTolerante(numProv)} = ?", $"{Bracket(fecha)} >= ?", $"{Bracket(fecha)} <= ?" };
                    // Each update repeats the date range and takes its key values from the sorted
                    // row.
                    var p2 = new List<object?> { f.NumProv, desde.Date, hasta.Date };
                    // The section is added only when the row has one, while the supplier condition
                    // is added whenever the column exists, even with an empty value.
                    if (seccionCol != null && !string.IsNullOrWhiteSpace(f.Seccion))
                    {
                        where2.Add($"{Bracket(seccionCol)} = ?");
                        p2.Add(f.Seccion);
                    }
                    if (proveedorCol != null)
                    {
                        where2.Add($"{Bracket(proveedorCol)} = ?");
                        p2.Add(f.Proveedor);
                    }

                    using var upd = dbConn.CreateCommand();
                    // Ties the command to the open transaction, so a rollback also undoes this
                    // update.
                    upd.Transaction = tx;
                    upd.CommandText = DbEngineHelper.NumerarPlaceholders($"UPDATE {Bracket(table)} SET {Bracket(norden)} = ? WHERE {string.Join(" AND ", where2)}");
                    int j = 1;
                    // The new NOrden is written as the text of the counter and takes the first
                    // placeholder; the WHERE values follow in order.
                    DbEngineHelper.AgregarParametro(upd, DbEngineHelper.NombreParametro(j++), siguiente.ToString(CultureInfo.InvariantCulture));
                    foreach (var p in p2)
                    {
                        DbEngineHelper.AgregarParametro(upd, DbEngineHelper.NombreParametro(j++), p ?? DBNull.Value);
                    }

                    // The counter moves on once per sorted row, not per affected row. An update
                    // that matched nothing still uses up a number. Rows that share number,
                    // supplier and section within the range are all hit by each of their updates
                    // and end with the last number given to them.
                    actualizadas += upd.ExecuteNonQuery();
                    siguiente++;
                }

                tx.Commit();
                // The log entry is written only after the commit; the NOrden span comes from the
                // counter, so 3 rows starting at 100 log "NOrden 100 a 102".
                _vitacora.Registrar(VitacoraAccion.Modificacion, DocumentoConfig.FacturaProveedor, $"Renumeradas {orden.Count} Factura(s) de Proveedor entre {desde:dd/MM/yyyy} y {hasta:dd/MM/yyyy} (NOrden {numeroInicial} a {siguiente - 1}, {(soloSinNumero ? "solo sin número" : "todas")}).");
                // Returns the number of sorted rows, not the count of affected rows.
                return orden.Count;
            }
            catch
            {
                // Rollback errors are swallowed so that the original exception is the one
                // rethrown.
                try { tx.Rollback(); } catch { }
                throw;
            }
        }

        private static DateTime? LeerFechaOpcional(DbDataReader reader, string campo)
        {
            try
            {
                // GetOrdinal throws for an unknown column; the catch turns that, like any other
                // read error, into null.
                var ord = reader.GetOrdinal(campo);
                if (reader.IsDBNull(ord))
                {
                    return null;
                }

                var val = reader.GetValue(ord);
                if (val is DateTime d)
                {
                    return d;
                }
                // A value that is not a DateTime is parsed as text with the current culture, so
                // how day and month order is read depends on the machine; unparseable text gives
                // null.
                return DateTime.TryParse(val.ToString(), CultureInfo.CurrentCulture, DateTimeStyles.None, out var parsed) ? parsed : null;
            }
            catch
            {
                return null;
            }
        }

        private static string LeerTextoOpcional(DbDataReader reader, string campo)
        {
            try
            {
                var ord = reader.GetOrdinal(campo);
                // The text is returned untrimmed; callers trim where it matters, as the NOrden
                // parse does.
                return reader.IsDBNull(ord) ? string.Empty : (reader.GetValue(ord)?.ToString() ?? string.Empty);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Comprueba si un pedido ha sido servido, leyendo SIEMPRE de los PedidosLin reales (sin
        /// fiarse únicamente del campo Servido del encabezado, que puede ser poco fiable en datos
        /// antiguos):
        ///  - Todas las líneas con CantidadServida >= Cantidad -> Servido.
        ///  - Alguna línea con CantidadServida > 0 pero no todas al 100% -> ServidoParcial.
        ///  - Ninguna línea con CantidadServida > 0 -> Pendiente.
        /// Si el encabezado ya tiene Servido = true se devuelve Servido sin más comprobaciones.
        /// Nunca devuelve nulo; ante cualquier error devuelve Pendiente.
        /// </summary>
        public EstadoServidoPedido ObtenerEstadoServidoPedido(DocumentoConfig configPedido, DocumentoCabecera pedido)
        {
            if (pedido == null)
            {
                return EstadoServidoPedido.Pendiente;
            }

            // The header flag short-circuits: when it is set, the lines are not read at all.
            if (pedido.Servido)
            {
                return EstadoServidoPedido.Servido;
            }

            try
            {
                var lineas = ObtenerLineas(configPedido, pedido);
                // An order without lines counts as Pendiente.
                if (lineas.Count == 0)
                {
                    return EstadoServidoPedido.Pendiente;
                }

                bool algunaConServicio = false;
                bool todasCompletas = true;
                // todasCompletas holds only while every line has servida >= cantidad, so
                // over-delivery counts as complete. Lines (10 ordered, 10 served) and (5, 0) give
                // algunaConServicio true and todasCompletas false, so ServidoParcial.
                foreach (var linea in lineas)
                {
                    decimal cantidad = ParseDecimalTolerante(linea.Cantidad);
                    decimal servida = ParseDecimalTolerante(linea.CantidadServida);
                    if (servida > 0)
                    {
                        algunaConServicio = true;
                    }

                    if (servida < cantidad)
                    {
                        todasCompletas = false;
                    }
                }

                // Both flags are needed: if every line has zero ordered and zero served,
                // todasCompletas stays true but nothing was served, so the result is Pendiente.
                if (todasCompletas && algunaConServicio)
                {
                    return EstadoServidoPedido.Servido;
                }

                if (algunaConServicio)
                {
                    return EstadoServidoPedido.ServidoParcial;
                }

                return EstadoServidoPedido.Pendiente;
            }
            catch (Exception)
            {
                // Nunca se puede permitir que un fallo leyendo el estado impida seguir trabajando con
                // el pedido: ante cualquier error se devuelve Pendiente.
                return EstadoServidoPedido.Pendiente;
            }
        }

        /// <summary>
        /// Parsea un decimal de forma tolerante: devuelve 0 si el texto está vacío o no es un número
        /// válido, en vez de lanzar excepción.
        /// </summary>
        private static decimal ParseDecimalTolerante(string valor)
        {
            // Blank text gives 0 here; anything else is passed to ParseDecimalEliminar.
            if (string.IsNullOrWhiteSpace(valor))
            {
                return 0m;
            }

            return ParseDecimalEliminar(valor);
        }

        /// <summary>
        /// Busca en la vitácora el registro del pedido indicado (por su número y cliente) y devuelve el
        /// número de presupuesto de origen que indica la vitácora. Devuelve null si no se encuentra
        /// referencia alguna o ante cualquier error.
        /// </summary>
        public int? BuscarNumeroPresupuestoOrigenEnVitacora(DocumentoConfig configPedido, string codCliente, int numeroPedido)
        {
            if (string.IsNullOrWhiteSpace(codCliente) || numeroPedido <= 0)
            {
                return null;
            }

            try
            {
                var codigoTipoDocumento = AccessVitacoraRepository.ObtenerCodigoTipoDocumento(configPedido);
                // The suffix is "Nº " plus the invariant number and the trimmed client code: order
                // 57 for client " C1 " gives "Nº 57 (Cliente C1)", which is looked up together
                // with the document type code.
                var sufijo = $"Nº {numeroPedido.ToString(CultureInfo.InvariantCulture)} (Cliente {codCliente.Trim()})";
                return AccessVitacoraRepository.BuscarNumeroOrigenPorSufijo(codigoTipoDocumento, sufijo);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public int CrearFacturaClienteDesdeAlbaran(DocumentoConfig config, DocumentoCabecera albaran, IReadOnlyList<DocumentoLinea> lineas)
        {
            // A blank section, or no delivery note at all, falls back to section "0".
            var seccion = string.IsNullOrWhiteSpace(albaran?.Seccion) ? "0" : albaran.Seccion.Trim();
            using var dbConn = CrearConexion();
            dbConn.Open();
            var configFactura = CrearConfigFacturaDesdeAlbaran(config);
            // The next number is taken on this connection for the invoice config derived from the
            // delivery note config, within the chosen section.
            var numero = ObtenerSiguienteNumeroDocumentoDesdeConexion(dbConn, configFactura, seccion);
            // Supplier documents take today's date from the system clock; the rest get it from
            // FechaDeLaFacturaDeCliente.LaDeHoy.
            var fechaFactura = EsDocumentoProveedor(config) ? DateTime.Today : FechaDeLaFacturaDeCliente.LaDeHoy();
            // The connection stays open until this call returns, because it is disposed only at
            // the end of the method.
            return CrearFacturaClienteDesdeAlbaran(config, albaran, lineas, numero, fechaFactura, seccion, true);
        }

        private static void ExigirLaFechaDeLaFacturaDeCliente(DateTime fechaFactura)
        {
            // PorQueNoVale receives the current time as its reference and returns a reason text,
            // or null when the date is accepted; the text becomes the exception message.
            var motivo = FechaDeLaFacturaDeCliente.PorQueNoVale(fechaFactura, DateTime.Now);
            if (motivo != null)
            {
                throw new InvalidOperationException(motivo);
            }
        }
    }
}
