/*
 * Finds the documents linked to a given document and reads stored invoice data from the tables
 * reached through CrearConexion. The linked documents are the delivery notes behind an invoice,
 * the orders behind a delivery note and the delivery notes made from an order; the stored data is
 * an invoice's accounting state, its saved amounts and whether a supplier invoice number already
 * exists. Each lookup opens a connection, picks the real table from candidate names and reads its
 * column set. It then chooses columns from candidate lists and binds values to ? markers in marker
 * order. The two order/delivery-note lookups reuse ObtenerCabeceraPorNumero once per number found.
 */
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.Globalization;
using SolvaDor.Modules.Documentos.Models;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Documentos;
using SolvaDor.Shared.Models;

namespace SolvaDor.Modules.Documentos.Repositories
{
    public partial class AccessDocumentoRepository : IDocumentoRepository
    {
        /// <summary>
        /// The result holds delivery notes for the same customer or supplier whose invoice-number
        /// column equals the invoice number, plus notes matched through the substitute-invoice
        /// column when that column exists. diagnostico is set on every path and records the table
        /// and columns used. When nothing matches, it also summarises what the table holds for that
        /// customer. The list is returned sorted by note number.
        /// </summary>
        public List<DocumentoCabecera> ObtenerAlbaranesOrigenDeFactura(DocumentoCabecera factura, bool esProveedor, out string diagnostico)
        {
            diagnostico = string.Empty;
            List<DocumentoCabecera> resultado = new();

            // A missing header or a number of zero or below stops the lookup before any connection
            // is opened; the message shows the number or "(sin cabecera)".
            if (factura == null || factura.Numero <= 0)
            {
                diagnostico = "No se ha buscado: el número de factura cargado es " + (factura != null ? factura.Numero.ToString(CultureInfo.InvariantCulture) : "(sin cabecera)") + ".";
                return resultado;
            }

            using DbConnection connection = CrearConexion();
            connection.Open();

            // There is one candidate per side, ComAlba for purchases and VenAlba for sales; a
            // blank result means the table was not found.
            string nombreTablaAlbaranes = ResolverTablaExistente(connection, esProveedor ? new[] { "ComAlba" } : new[] { "VenAlba" });
            if (string.IsNullOrWhiteSpace(nombreTablaAlbaranes))
            {
                diagnostico = "No se ha encontrado la tabla de albaranes esperada (" + (esProveedor ? "ComAlba" : "VenAlba") + ").";
                return resultado;
            }

            HashSet<string> columnas = ObtenerCamposTabla(connection, nombreTablaAlbaranes);
            // The customer/supplier column is resolved without a null check, while the optional
            // resolvers below yield null when none of their candidates is among the columns.
            string campoTercero = ResolverCampoTercero(columnas);
            string campoNumFactura = ResolverCampoOpcional(columnas, "NumFactura", "NFactura");
            string campoNumeroOrigen = ResolverCampoOpcional(columnas, "NumAlbaran", "NAlbaran", "Numero");
            string campoFechaAlbaran = ResolverCampoOpcional(columnas, "Fecha");
            string campoSeccion = ResolverCampoOpcional(columnas, "Seccion", "Sección");

            // Both columns are required: without the invoice-number column no note can be linked,
            // and without the note-number column the results could not be numbered. The message
            // lists every column seen to help pick the right candidates.
            if (campoNumFactura is null || campoNumeroOrigen is null)
            {
                diagnostico = $"En la tabla {nombreTablaAlbaranes} no se ha encontrado el campo de número de factura ni/o el de número de albarán (campos vistos: {string.Join(", ", columnas)}).";
                return resultado;
            }

            string campoNumFacturaSustitutiva = ResolverCampoOpcional(columnas, CampoNumFacturaSustitutiva);

            string clienteBuscado = factura.CodCliente ?? string.Empty;
            // The number is compared as invariant text, e.g. 1234 becomes "1234", against the
            // column wrapped in ExpresionTextoTolerante.
            string numeroBuscado = factura.Numero.ToString(CultureInfo.InvariantCulture);
            diagnostico = $"Tabla={nombreTablaAlbaranes}, campo cliente/proveedor usado=\"{campoTercero}\" (buscando \"{clienteBuscado}\"), campo número factura usado=\"{campoNumFactura}\" (buscando \"{numeroBuscado}\").";

            // The OR branch is added only when the substitute-invoice column exists, and its
            // section test only when a section column also exists. The parameters bound below must
            // follow this same marker order: customer, number, substitute number, section.
            string condicionCancelacion = campoNumFacturaSustitutiva is null ? "" : " OR (" + DbEngineHelper.ExpresionTextoTolerante(campoNumFacturaSustitutiva) + " = ?" + (campoSeccion is null ? "" : " AND " + DbEngineHelper.ExpresionTextoTolerante(campoSeccion) + " = ?") + ")";

            // The substitute-invoice branch has no customer condition, so a row matches on
            // substitute number (and section) alone.
            string sql = $"SELECT * FROM {C(nombreTablaAlbaranes)} WHERE (({C(campoTercero)} = ? AND {DbEngineHelper.ExpresionTextoTolerante(campoNumFactura)} = ?){condicionCancelacion})";

            using (DbCommand command = connection.CreateCommand())
            {
                // Parameters are named through NombreParametro with a 1-based counter that
                // advances once per ? marker, so each value lands on the marker in the same
                // position.
                command.CommandText = DbEngineHelper.NumerarPlaceholders(sql);
                int finderParameter = 1;
                DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(finderParameter++), clienteBuscado);
                DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(finderParameter++), numeroBuscado);
                if (campoNumFacturaSustitutiva is not null)
                {
                    DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(finderParameter++), numeroBuscado);
                    if (campoSeccion is not null)
                    {
                        // A header without a section binds an empty string to the section marker.
                        DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(finderParameter++), factura.Seccion ?? string.Empty);
                    }
                }

                using DbDataReader rawReader = command.ExecuteReader();
                while (rawReader.Read())
                {
                    // Column names are keyed case-insensitively so FirstValue finds them whatever
                    // case the reader reports; DBNull is stored as null.
                    Dictionary<string, object?> row = new(StringComparer.OrdinalIgnoreCase);
                    for (int i = 0; i < rawReader.FieldCount; i++)
                    {
                        row[rawReader.GetName(i)] = rawReader.IsDBNull(i) ? null : rawReader.GetValue(i);
                    }

                    // When the row's customer/supplier value is empty the invoice's code is used
                    // instead. The name always comes from the invoice, and section and date fall
                    // back to the invoice's section or an empty string when their columns are
                    // missing.
                    string codTercero = FirstValue(row, campoTercero);
                    resultado.Add(new DocumentoCabecera
                    {
                        CodCliente = codTercero.Length > 0 ? codTercero : factura.CodCliente,
                        NombreCliente = factura.NombreCliente,
                        Numero = ToInt(FirstValue(row, campoNumeroOrigen)),
                        Seccion = campoSeccion is not null ? FirstValue(row, campoSeccion) : factura.Seccion,
                        Fecha = campoFechaAlbaran is not null ? FirstValue(row, campoFechaAlbaran) : string.Empty,
                        ImportePorte = FirstValue(row, "ImportePorte")
                    });
                }
            }

            // The follow-up query runs only when the main query returned nothing. It counts every
            // note for the customer but keeps only the first 8 pairs: with 12 rows the message
            // shows 8 pairs followed by "; ...". A failure here is caught and only appended to the
            // message, so the empty list is still returned.
            if (resultado.Count == 0)
            {
                // Diagnóstico extra: si no hay nada, indicar si es porque no se encuentra el tercero en absoluto en
                // esa tabla o porque ninguna fila apunta a la factura.
                try
                {
                    // This runs on the same open connection after the main reader has been
                    // disposed at the end of its using block.
                    string diagSql = $"SELECT {C(campoNumeroOrigen)}, {C(campoNumFactura)} FROM {C(nombreTablaAlbaranes)} WHERE {C(campoTercero)} = ?";
                    using DbCommand diagCmd = connection.CreateCommand();
                    diagCmd.CommandText = DbEngineHelper.NumerarPlaceholders(diagSql);
                    DbEngineHelper.AgregarParametro(diagCmd, DbEngineHelper.NombreParametro(1), clienteBuscado);
                    using DbDataReader diagReader = diagCmd.ExecuteReader();
                    List<string> resumen = new();
                    int total = 0;
                    while (diagReader.Read())
                    {
                        total++;
                        if (resumen.Count >= 8)
                        {
                            continue;
                        }

                        object? origen = diagReader.IsDBNull(0) ? null : diagReader.GetValue(0);
                        object? enDestino = diagReader.IsDBNull(1) ? null : diagReader.GetValue(1);
                        resumen.Add($"Albarán {origen} → {campoNumFactura}=\"{enDestino}\"");
                    }

                    diagnostico += total == 0
                        ? $" No se ha encontrado ningún registro en {nombreTablaAlbaranes} con {campoTercero}=\"{clienteBuscado}\" -- puede que el campo de proveedor resuelto no sea el correcto para esta tabla."
                        : $" Se han encontrado {total} albarán(es) con {campoTercero}=\"{clienteBuscado}\", ninguno con {campoNumFactura}=\"{numeroBuscado}\". Valores reales vistos: {string.Join("; ", resumen)}{(total > resumen.Count ? "; ..." : string.Empty)}.";
                }
                catch (Exception diagEx)
                {
                    diagnostico += " (No se ha podido obtener el diagnóstico adicional: " + diagEx.Message + ")";
                }
            }

            // Notes are returned in ascending note-number order, whichever branch matched them.
            return resultado.OrderBy(a => a.Numero).ToList();
        }

        /// <summary>
        /// The tuple is (false, "", "") when the number is blank, when none of the three table
        /// candidates exists, when no number column resolves or when no row matches. Contabilizada
        /// stays false when that column is missing, and a missing entry or entry-date column yields
        /// an empty string.
        /// </summary>
        public (bool Contabilizada, string Asiento, string FechaAsiento) ObtenerEstadoContableFactura(string codTercero, string numFactura, string? seccion, bool esProveedor)
        {
            (bool Contabilizada, string Asiento, string FechaAsiento) resultado = (false, string.Empty, string.Empty);
            if (string.IsNullOrWhiteSpace(numFactura))
            {
                return resultado;
            }

            using DbConnection connection = CrearConexion();
            connection.Open();
            // Three spellings are tried per side, chosen by esProveedor.
            string tabla = ResolverTablaExistente(connection, esProveedor ? ["ComFacturas", "ComFactura", "ComFact"] : ["VenFacturas", "VenFactura", "VenFact"]);
            if (string.IsNullOrWhiteSpace(tabla))
            {
                return resultado;
            }

            HashSet<string> columnas = ObtenerCamposTabla(connection, tabla);
            string campoTercero = ResolverCampoTercero(columnas);
            string campoNumero = ResolverCampoOpcional(columnas, "NumFactura", "NFactura", "Factura", "Numero");
            string campoCont = ResolverCampoOpcional(columnas, "Contabilizada");
            string campoAsiento = ResolverCampoOpcional(columnas, "Asiento");
            string campoFechaAsiento = ResolverCampoOpcional(columnas, "FechaAsiento");
            string campoSeccion = ResolverCampoOpcional(columnas, "Seccion", "Sección");
            if (campoNumero is null)
            {
                return resultado;
            }

            List<string> condiciones = [
                $"{C(campoTercero)} = ?",
                $"{DbEngineHelper.ExpresionTextoTolerante(campoNumero)} = ?"
            ];
            // The values are kept in the same order as condiciones so the counter below binds them
            // to the right markers; a null customer code becomes an empty string.
            List<object> parametros = [codTercero ?? string.Empty, numFactura];
            // The section filter is added only when both the column exists and a non-blank section
            // was passed; otherwise invoices in any section can match.
            if (campoSeccion is not null && !string.IsNullOrWhiteSpace(seccion))
            {
                condiciones.Add($"{C(campoSeccion)} = ?");
                parametros.Add(seccion);
            }

            string sql = "SELECT * FROM " + C(tabla) + " WHERE " + string.Join(" AND ", condiciones);
            using DbCommand command = connection.CreateCommand();
            command.CommandText = DbEngineHelper.NumerarPlaceholders(sql);
            int index = 1;
            foreach (object param in parametros)
            {
                DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(index++), param ?? DBNull.Value);
            }

            using DbDataReader? reader = command.ExecuteReader();
            // Only the first matching row is read, and any further rows are ignored.
            if (reader == null || !reader.Read())
            {
                return resultado;
            }

            Dictionary<string, object?> row = ReaderToDictionary(reader);
            // The flag goes through ToBool, and the entry number and date are trimmed.
            bool cont = campoCont is not null && ToBool(FirstValue(row, campoCont));
            string asiento = campoAsiento is not null ? FirstValue(row, campoAsiento).Trim() : string.Empty;
            string fechaAsiento = campoFechaAsiento is not null ? FirstValue(row, campoFechaAsiento).Trim() : string.Empty;
            return (cont, asiento, fechaAsiento);
        }

        /// <summary>
        /// Unlike the other lookups, this one throws InvalidOperationException instead of returning
        /// an empty value. It throws when the sales invoice table or its number column is missing,
        /// when a required amount column is missing, or when anything other than exactly one row
        /// matches.
        /// </summary>
        public ImportesGuardadosFactura LeerImportesGuardadosFacturaCliente(string codCliente, int numeroFactura, string? seccion)
        {
            // Se lee la fila entera en vez de asumir un orden de columnas concreto.
            using DbConnection connection = CrearConexion();
            connection.Open();
            string tabla = ResolverTablaExistente(connection, ["VenFacturas", "VenFactura", "VenFact"]);
            if (string.IsNullOrWhiteSpace(tabla))
            {
                throw new InvalidOperationException("No se ha encontrado la tabla VenFacturas.");
            }
            HashSet<string> campos = ObtenerCamposTabla(connection, tabla);
            string campoTercero = ResolverCampoTercero(campos);
            string campoNumFactura = ResolverCampoOpcional(campos, "NumFactura", "NFactura")
                ?? throw new InvalidOperationException($"La tabla {tabla} no tiene la columna del número de factura.");
            string? campoSeccion = ResolverCampoOpcional(campos, "Seccion", "Sección");

            // Total, BaseImponible1, Iva1 and TIva1 must exist in the table. The remaining amounts
            // are read through ToDecimalNullable and fall back to 0m whenever that returns null.
            string[] faltantes = new[] { "Total", "BaseImponible1", "Iva1", "TIva1" }.Where(c => !campos.Contains(c)).ToArray();
            if (faltantes.Length > 0)
            {
                throw new InvalidOperationException($"La tabla {tabla} no tiene las columnas {string.Join(", ", faltantes)}.");
            }

            string sql = $"SELECT * FROM {C(tabla)} WHERE {C(campoTercero)} = ? AND {DbEngineHelper.ExpresionTextoTolerante(campoNumFactura)} = ?"
                + (campoSeccion is null ? "" : $" AND {DbEngineHelper.ExpresionTextoTolerante(campoSeccion)} = ?");
            List<LookupRow> filas = new();
            using (DbCommand command = connection.CreateCommand())
            {
                command.CommandText = DbEngineHelper.NumerarPlaceholders(sql);
                int parameter = 1;
                // The customer code is trimmed and the invoice number is bound as invariant text.
                DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(parameter++), (codCliente ?? string.Empty).Trim());
                DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(parameter++), numeroFactura.ToString(CultureInfo.InvariantCulture));
                if (campoSeccion is not null)
                {
                    // A blank section is bound as "0", so a call without a section looks for the
                    // invoice stored under section "0".
                    DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(parameter++), string.IsNullOrWhiteSpace(seccion) ? "0" : seccion.Trim());
                }
                using DbDataReader reader = command.ExecuteReader();
                while (reader.Read())
                {
                    LookupRow row = new();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                    }
                    filas.Add(row);
                }
            }

            // Zero rows and duplicate rows both raise the error, and the message gives the count
            // found.
            if (filas.Count != 1)
            {
                throw new InvalidOperationException($"Se esperaba una factura {numeroFactura} (sección {seccion}) del cliente {codCliente} y se han encontrado {filas.Count}.");
            }

            LookupRow row2 = filas[0];

            // The loop builds three VAT brackets from columns suffixed 1 to 3; for i = 2 it reads
            // Iva2, RE2, BaseImponible2, TIva2 and TRE2. IRPF values are looked up under two names
            // each. The retention total counts only when the RetencionGarantia flag is true, and
            // is otherwise 0 even if TotalRetenGarantia holds an amount.
            return new ImportesGuardadosFactura
            {
                // Un tramo sin usar se guarda con NULL (ImporteONulo), así que cuenta como cero.
                Tramos = Enumerable.Range(1, 3).Select(i => new TramoIvaGuardado(
                    Iva: ToDecimalNullable(FirstValue(row2, "Iva" + i)) ?? 0m,
                    Re: ToDecimalNullable(FirstValue(row2, "RE" + i)) ?? 0m,
                    Base: ToDecimalNullable(FirstValue(row2, "BaseImponible" + i)) ?? 0m,
                    CuotaIva: ToDecimalNullable(FirstValue(row2, "TIva" + i)) ?? 0m,
                    CuotaRe: ToDecimalNullable(FirstValue(row2, "TRE" + i)) ?? 0m)).ToList(),
                Descuento1 = ToDecimalNullable(FirstValue(row2, "Descuento1")) ?? 0m,
                Descuento2 = ToDecimalNullable(FirstValue(row2, "Descuento2")) ?? 0m,
                Descuento3 = ToDecimalNullable(FirstValue(row2, "Descuento3")) ?? 0m,
                TotalDescuentoComercial = ToDecimalNullable(FirstValue(row2, "TDesCo")) ?? 0m,
                DescuentoPP = ToDecimalNullable(FirstValue(row2, "DescuentoPP")) ?? 0m,
                TotalDescuentoPP = ToDecimalNullable(FirstValue(row2, "TDesPP")) ?? 0m,
                PorcentajeIrpf = ToDecimalNullable(FirstValue(row2, "PorcentajeIRPF", "IRPF")) ?? 0m,
                TotalIrpf = ToDecimalNullable(FirstValue(row2, "TIRPF", "TotalIRPF")) ?? 0m,
                PorcentajeRetencionGarantia = ToDecimalNullable(FirstValue(row2, "PorCientoRetenGarantia")) ?? 0m,
                TotalRetencionGarantia = ToBool(FirstValue(row2, "RetencionGarantia")) ? (ToDecimalNullable(FirstValue(row2, "TotalRetenGarantia")) ?? 0m) : 0m,
                Total = ToDecimalNullable(FirstValue(row2, "Total")) ?? 0m
            };
        }

        /// <summary>
        /// The method returns null for a null config, a blank customer, a number of zero or below,
        /// a missing table, no usable number column, no chosen row or any exception. It matches the
        /// number against every known number column with OR. It then lets
        /// ReglasNumeroDeDocumento.LaFilaDelNumero choose among the rows using the config's own
        /// number column and the section.
        /// </summary>
        public DocumentoCabecera? ObtenerCabeceraPorNumero(DocumentoConfig config, string codCliente, int numero, string? seccion = null)
        {
            if (config is null || string.IsNullOrWhiteSpace(codCliente) || numero <= 0)
            {
                return null;
            }

            try
            {
                using DbConnection connection = CrearConexion();
                connection.Open();
                string nombreTabla = ResolverTablaExistente(connection, config.TablaCabecera);
                if (string.IsNullOrWhiteSpace(nombreTabla))
                {
                    return null;
                }

                HashSet<string> campos = ObtenerCamposTabla(connection, nombreTabla);
                string campoTercero = ResolverCampoTercero(campos);
                // Se busca por el campo de número del tipo de documento y, además, por los campos de número
                // habituales que existan en la tabla.
                string[] nombres = string.Equals(config.CampoNumero, "NumFactura", StringComparison.OrdinalIgnoreCase)
                    ? new[] { "Numero", "NumPresupuesto", "NumPrev", "NumPedido", "NumAlbaran", "NAlbaran", "NumFactura", "NFactura" }
                    : new[] { "Numero", "NumPresupuesto", "NumPrev", "NumPedido", "NumAlbaran", "NAlbaran", "NFactura" };
                // Candidates absent from the table are dropped and duplicates are removed ignoring
                // case. With CampoNumero "NumAlbaran" and columns Numero and NumAlbaran, the array
                // becomes NumAlbaran, Numero.
                string[] campoBusquedaArray = new[] { config.CampoNumero }.Concat(nombres)
                    .Where(c => !string.IsNullOrWhiteSpace(c) && campos.Contains(c))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                // Without any number column there is nothing to search on, so null is returned.
                if (campoBusquedaArray.Length == 0)
                {
                    return null;
                }

                // With NumAlbaran and Numero this builds "(x = ? OR y = ?)" from the two tolerant
                // expressions; the loop below binds the same number text once per column.
                string campoBusqueda = "(" + string.Join(" OR ", campoBusquedaArray.Select(c => DbEngineHelper.ExpresionTextoTolerante(c) + " = ?")) + ")";
                // The order/not-order filter is applied only when the config uses it and a column
                // resolves from config.CampoPedido, "Pedido" or "EsPedido"; config.ValorPedido is
                // bound last, matching the final marker.
                string? campoPedido = config.UsaCampoPedido ? ResolverCampoOpcional(campos, config.CampoPedido, "Pedido", "EsPedido") : null;
                string filtroAdicional = campoPedido is not null ? " AND " + C(campoPedido) + " = ?" : string.Empty;
                string sql = $"SELECT * FROM {C(nombreTabla)} WHERE {C(campoTercero)} = ? AND {campoBusqueda}{filtroAdicional}";
                using DbCommand command = connection.CreateCommand();
                command.CommandText = DbEngineHelper.NumerarPlaceholders(sql);
                int parameter = 1;
                DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(parameter++), codCliente.Trim());
                foreach (string c in campoBusquedaArray)
                {
                    DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(parameter++), numero.ToString(CultureInfo.InvariantCulture));
                }
                if (campoPedido is not null)
                {
                    DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(parameter++), config.ValorPedido);
                }

                using DbDataReader reader = command.ExecuteReader();
                if (reader == null)
                {
                    return null;
                }

                List<LookupRow> filas = new();
                while (reader.Read())
                {
                    LookupRow row = new();
                    for (int ix = 0; ix < reader.FieldCount; ix++)
                    {
                        row[reader.GetName(ix)] = reader.IsDBNull(ix) ? null : reader.GetValue(ix);
                    }
                    filas.Add(row);
                }

                // Because several columns were OR-ed, a row may have matched on a different
                // column. The chooser receives parallel lists of each row's own-number value and
                // section so it can pick the right one; a negative index means none fits.
                string campoPropio = CampoNumeroCabecera(config);
                int indice = ReglasNumeroDeDocumento.LaFilaDelNumero(
                    filas.Select(f => ToInt(FirstValue(f, campoPropio))).ToList(),
                    filas.Select(f => FirstValue(f, "Seccion", "Sección")).ToList(),
                    numero,
                    seccion);
                return indice < 0 ? null : MapCabecera(filas[indice], config);
            }
            catch
            {
                // Every failure becomes null, so callers see an error the same way as a missing
                // document.
                return null;
            }
        }

        /// <summary>
        /// NumPedido values are taken from the note's lines, converted with ToInt, stripped of
        /// non-positive results and deduplicated. Each remaining number is then looked up through
        /// ObtenerCabeceraPorNumero without a section. Lines with "15", "15" and "" lead to a
        /// single lookup for 15, and orders that are not found are skipped.
        /// </summary>
        public List<DocumentoCabecera> ObtenerPedidosOrigenDeAlbaran(DocumentoConfig configPedido, string codCliente, IReadOnlyList<DocumentoLinea> lineasAlbaran)
        {
            List<DocumentoCabecera> resultado = new();
            if (lineasAlbaran is null || lineasAlbaran.Count == 0)
            {
                return resultado;
            }

            IEnumerable<string> referencias = lineasAlbaran
                .Select(l => l.NumPedido)
                .Where(n => !string.IsNullOrWhiteSpace(n));
            foreach (int numero in referencias.Select(n => ToInt(n)).Where(n => n > 0).Distinct())
            {
                DocumentoCabecera? pedido = ObtenerCabeceraPorNumero(configPedido, codCliente, numero);
                if (pedido is not null)
                {
                    resultado.Add(pedido);
                }
            }

            return resultado;
        }

        /// <summary>
        /// The method returns the delivery notes whose lines cite this order's number for the given
        /// customer, sorted by note number. It returns an empty list for bad input, a missing line
        /// table or missing columns.
        /// </summary>
        public List<DocumentoCabecera> ObtenerAlbaranesDestinoDePedido(DocumentoConfig configAlbaran, string codCliente, DocumentoCabecera pedido)
        {
            List<DocumentoCabecera> resultado = new();
            if (configAlbaran is null || pedido is null || pedido.Numero <= 0 || string.IsNullOrWhiteSpace(codCliente))
            {
                return resultado;
            }

            try
            {
                using DbConnection connection = CrearConexion();
                connection.Open();

                // El NumPedido va en las líneas del albarán, no en la cabecera, por lo que se busca por líneas.
                string? nombreTablaLineas = ResolverTablaExistente(connection, configAlbaran.TablaLineas);
                if (string.IsNullOrWhiteSpace(nombreTablaLineas))
                {
                    return resultado;
                }

                HashSet<string> columnasLineas = ObtenerCamposTabla(connection, nombreTablaLineas);
                string campoTerceroLineas = ResolverCampoTercero(columnasLineas);
                // Both the line's document-number column and its NumPedido column are needed to
                // link lines to note headers.
                string? campoNumDocumentoLineas = ResolverCampoOpcional(columnasLineas, "NumDocumento", "NumAlbaran", "NAlbaran", "Numero");
                string? campoNumPedidoLineas = ResolverCampoOpcional(columnasLineas, "NumPedido");
                if (campoNumDocumentoLineas is null || campoNumPedidoLineas is null)
                {
                    return resultado;
                }

                // DISTINCT collapses the many lines of one note into a single number; NumPedido is
                // compared through the tolerant text expression against the order number as
                // invariant text.
                string sql = $"SELECT DISTINCT {C(campoNumDocumentoLineas)} FROM {C(nombreTablaLineas)} WHERE {C(campoTerceroLineas)} = ? AND {DbEngineHelper.ExpresionTextoTolerante(campoNumPedidoLineas)} = ?";
                using DbCommand command = connection.CreateCommand();
                command.CommandText = DbEngineHelper.NumerarPlaceholders(sql);
                int parameter = 1;
                DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(parameter++), codCliente);
                DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(parameter++), pedido.Numero.ToString(CultureInfo.InvariantCulture));

                List<int> numerosAlbaran = new();
                using (DbDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // A NULL becomes an empty string before ToInt, and non-positive results
                        // are discarded.
                        int numero = ToInt(reader.IsDBNull(0) ? string.Empty : reader.GetValue(0)?.ToString() ?? string.Empty);
                        if (numero > 0)
                        {
                            numerosAlbaran.Add(numero);
                        }
                    }
                }

                // Each number is looked up with the order's section, so the row chooser in
                // ObtenerCabeceraPorNumero can prefer notes in that section. Every call opens its
                // own connection while this one stays open.
                foreach (int numeroAlbaran in numerosAlbaran.Distinct())
                {
                    DocumentoCabecera? albaran = ObtenerCabeceraPorNumero(configAlbaran, codCliente, numeroAlbaran, pedido.Seccion);
                    if (albaran is not null)
                    {
                        resultado.Add(albaran);
                    }
                }
            }
            catch
            {
            }

            // After an exception the notes collected so far are still returned, sorted, because
            // the catch above swallows the error.
            return resultado.OrderBy(a => a.Numero).ToList();
        }

        /// <summary>
        /// The method counts purchase invoices for the supplier whose NumFactura equals the trimmed
        /// external number and reports whether there is at least one. Blank input, a missing table
        /// or column, or any exception yields false.
        /// </summary>
        public bool ExisteFacturaProveedorConNumeroExterno(string codProveedor, string numFacturaProveedorExterno)
        {
            if (string.IsNullOrWhiteSpace(codProveedor) || string.IsNullOrWhiteSpace(numFacturaProveedorExterno))
            {
                return false;
            }

            try
            {
                using DbConnection connection = CrearConexion();
                connection.Open();
                string tabla = ResolverTablaExistente(connection, ["ComFacturas", "ComFactura", "ComFact"]);
                if (string.IsNullOrWhiteSpace(tabla))
                {
                    return false;
                }

                HashSet<string> campos = ObtenerCamposTabla(connection, tabla);
                string? campoCodigoExterno = ResolverCampoOpcional(campos, "NumFactura");
                if (campoCodigoExterno is null)
                {
                    return false;
                }

                string campoTercero = ResolverCampoTercero(campos);
                string sql = $"SELECT COUNT(*) FROM {C(tabla)} WHERE {C(campoTercero)} = ? AND {DbEngineHelper.ExpresionTextoTolerante(campoCodigoExterno)} = ?";
                using DbCommand command = connection.CreateCommand();
                command.CommandText = DbEngineHelper.NumerarPlaceholders(sql);
                int parameter = 1;
                DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(parameter++), codProveedor.Trim());
                DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(parameter++), numFacturaProveedorExterno.Trim());
                // ExecuteScalar returns the COUNT(*) value, which Convert.ToInt32 turns into an
                // int before the comparison.
                return Convert.ToInt32(command.ExecuteScalar()) > 0;
            }
            catch
            {
                return false;
            }
        }
    }
}
