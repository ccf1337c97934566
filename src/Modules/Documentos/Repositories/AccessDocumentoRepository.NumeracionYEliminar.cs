/*
 * Checks and reserves invoice numbers, turns a stored quote into an order, and deletes documents
 * while undoing their effect on stock or forecasts, using ADO.NET commands built from column names
 * found at run time. The invoice helpers share the caller's transaction.
 * ExigirNumeroDeFacturaLibre and PrimerNumeroDeFacturaLibreConElTurno both call
 * ExisteYaUnaFacturaConEseNumero, the second starts from the section counter read by
 * ContadorDeFacturasDeLaSeccionAlDia, and ActualizarNumeradorSeccionSiProcedeTransaccion moves
 * that counter past a number once it is used. Each public operation opens its own connection and
 * transaction, does every write inside it and rolls back on any exception. Only after commit does
 * it update the in-memory objects and write the vitácora entry. Deletion chooses its path by
 * matching substrings of the document's config text.
 */
using System.Data.Common;
using SolvaDor.Modules.Documentos.Models;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.I18n;

namespace SolvaDor.Modules.Documentos.Repositories;

public partial class AccessDocumentoRepository : IDocumentoRepository
{
    /// <summary>¿Ya existe una factura con ese número en esa tabla y en esa sección?</summary>
    /// <param name="alDia">
    /// Si es true y el motor no es Postgres, la comprobación se hace con un UPDATE que deja el
    /// número como estaba, en lugar de con un <c>SELECT TOP 1</c>.
    /// </param>
    private static bool ExisteYaUnaFacturaConEseNumero(
        DbConnection connection,
        DbTransaction? transaction,
        string tablaFacturas,
        string seccion,
        int numeroFactura,
        bool alDia = false)
    {
        // A blank table name, or a number of zero or below, counts as not existing, so 0 is never
        // reported as taken and the database is not touched.
        if (string.IsNullOrWhiteSpace(tablaFacturas) || numeroFactura <= 0) return false;

        var camposFacturas = ObtenerCamposTabla(connection, tablaFacturas);
        // The number column is the first of these candidate names that the table has.
        var campoNumero    = ResolverCampoOpcional(camposFacturas, "NumFactura", "NFactura", "Numero", "NOrden");
        if (campoNumero == null) return false; // la tabla no tiene número de factura: nada que comprobar

        // The section filter is added only when the table has a section column; without one, the
        // number is checked across the whole table.
        var campoSeccion = ResolverCampoOpcional(camposFacturas, "Seccion", "Sección");

        var parametros = new List<object?>();
        // ComparacionDeNumeroPorTipo receives parametros before the section value is added, which
        // keeps the section value last, after whatever the number comparison needs.
        var filtro     = DbEngineHelper.ComparacionDeNumeroPorTipo(connection, tablaFacturas, campoNumero, numeroFactura, parametros);
        if (campoSeccion != null)
        {
            filtro += $" AND {DbEngineHelper.ExpresionTextoTolerante(campoSeccion)} = ?";
            // A blank section is searched as "0" and any other section is trimmed, so " B "
            // becomes "B". The same rule is used throughout this file so the filters agree.
            parametros.Add(string.IsNullOrWhiteSpace(seccion) ? "0" : seccion.Trim());
        }

        using var command = connection.CreateCommand();
        command.Transaction = transaction;

        // On Postgres this branch is skipped and the plain SELECT below runs even when alDia is
        // true.
        if (alDia && !DbEngineHelper.EsPostgres)
        {
            // Se escribe el propio campo sobre sí mismo: las filas afectadas dicen si el número existe.
            command.CommandText = DbEngineHelper.NumerarPlaceholders(
                $"UPDATE {C(tablaFacturas)} SET {C(campoNumero)} = {C(campoNumero)} WHERE {filtro}");
            for (int i = 0; i < parametros.Count; i++)
                DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(i + 1), parametros[i]);
            // Any positive affected-row count means at least one invoice with that number, and
            // that section when filtered, exists.
            return command.ExecuteNonQuery() > 0;
        }

        command.CommandText = DbEngineHelper.NumerarPlaceholders(
            ConTope($"SELECT TOP 1 {C(campoNumero)} FROM {C(tablaFacturas)} WHERE {filtro}", 1));
        // Parameters are named from 1 upward in the order of parametros, following the ? marks in
        // filtro.
        for (int i = 0; i < parametros.Count; i++)
            DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(i + 1), parametros[i]);

        var valor = command.ExecuteScalar();
        // A row whose number column is NULL counts as not found, the same as no row at all.
        return valor != null && valor != DBNull.Value;
    }

    /// <summary>
    /// Lanza <see cref="InvalidOperationException"/> si ya hay una factura con ese número en
    /// esa sección.
    /// </summary>
    private static void ExigirNumeroDeFacturaLibre(
        DbConnection connection,
        DbTransaction transaction,
        string tablaFacturas,
        string seccion,
        int numeroFactura)
    {
        // alDia is true, so outside Postgres the check runs as the self-assigning UPDATE inside
        // the emission's transaction.
        if (!ExisteYaUnaFacturaConEseNumero(connection, transaction, tablaFacturas, seccion, numeroFactura, alDia: true))
            return;

        var seccionTexto = string.IsNullOrWhiteSpace(seccion) ? "0" : seccion.Trim();
        // The text comes through LanguageService.T with this Spanish default, and the placeholders
        // are filled with Replace. A translation therefore only has to keep the literal {0} and
        // {1}. The number is written with invariant culture, so 1234 stays "1234" with no group
        // separator.
        throw new InvalidOperationException(
            LanguageService.T(
                "Factura.Numero.YaExiste",
                "Ya hay una factura con el número {0} en la sección {1}. No se puede crear otra con el mismo número: la numeración interna es lo que enlaza la factura con sus recibos, con su impreso y con el control que detecta si una factura se ha tocado por fuera. Deja el número en «*» para que lo ponga el programa, o escribe uno libre.")
                .Replace("{0}", numeroFactura.ToString(System.Globalization.CultureInfo.InvariantCulture))
                .Replace("{1}", seccionTexto));
    }

    /// <summary>
    /// Calcula el primer número de factura libre de esta sección, partiendo del mayor entre el
    /// número propuesto y el numerador de la sección, dentro de la propia transacción de la emisión.
    /// </summary>
    private static int PrimerNumeroDeFacturaLibreConElTurno(
        DbConnection connection,
        DbTransaction transaction,
        string tablaFacturas,
        string seccion,
        int numeroPropuesto)
    {
        // The start is the larger of the proposal and the counter. Proposing 120 while the counter
        // says 125 starts at 125. A missing or unreadable counter gives 0, so the proposal wins.
        var numero = Math.Max(numeroPropuesto, ContadorDeFacturasDeLaSeccionAlDia(connection, transaction, seccion));
        // Each number that is taken moves the search up by one: if 125 and 126 exist and 127 does
        // not, the result is 127. The loop stops after 1000 probes and returns the number it has
        // reached without probing it again.
        for (int intentos = 0; intentos < 1000 && ExisteYaUnaFacturaConEseNumero(connection, transaction, tablaFacturas, seccion, numero, alDia: true); numero++, intentos++) { }
        return numero;
    }

    /// <summary>
    /// Número de la próxima factura de esta sección según su numerador.
    /// </summary>
    private static int ContadorDeFacturasDeLaSeccionAlDia(DbConnection connection, DbTransaction transaction, string seccion)
    {
        // Every early return gives 0, which lets the proposed number decide in
        // PrimerNumeroDeFacturaLibreConElTurno.
        string? tablaSecciones = ResolverTablaExistente(connection, "Secciones");
        if (string.IsNullOrWhiteSpace(tablaSecciones)) return 0;

        var camposDeSeccion = ObtenerCamposTabla(connection, tablaSecciones);
        // The counter column is always resolved for customer invoices, whatever invoice table the
        // caller is checking.
        var columnaNumerador = ResolverCampoNumeroSeccion(DocumentoConfig.FacturaCliente, camposDeSeccion);
        if (columnaNumerador == null) return 0;

        // If neither spelling is found, the literal name Seccion is used.
        var columnaDeSeccion = ResolverCampoOpcional(camposDeSeccion, "Seccion", "Sección") ?? "Seccion";
        var seccionFiltro    = string.IsNullOrWhiteSpace(seccion) ? "0" : seccion.Trim();

        if (!DbEngineHelper.EsPostgres)
        {
            // Fuera de Postgres se toca la fila del numerador dentro de la transacción antes de leerla.
            using var marcar = connection.CreateCommand();
            marcar.Transaction = transaction;
            marcar.CommandText = DbEngineHelper.NumerarPlaceholders(
                $"UPDATE {C(tablaSecciones)} SET {C(columnaNumerador)} = {C(columnaNumerador)} WHERE {C(columnaDeSeccion)} = ?");
            DbEngineHelper.AgregarParametro(marcar, DbEngineHelper.NombreParametro(1), seccionFiltro);
            // The affected-row count is ignored; the write only has to happen before the SELECT in
            // the same transaction.
            marcar.ExecuteNonQuery();
        }

        using var command = connection.CreateCommand();
        command.CommandText = DbEngineHelper.NumerarPlaceholders(
            ConTope(
                $"SELECT TOP 1 {C(columnaNumerador)} FROM {C(tablaSecciones)} WHERE {C(columnaDeSeccion)} = ?", 1));
        command.Transaction = transaction;
        DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(1), seccionFiltro);

        var valor = command.ExecuteScalar();
        if (valor == null || valor == DBNull.Value) return 0;

        // The value is converted to invariant text and parsed as an integer. A decimal such as
        // "12.5" or any non-numeric text gives 0.
        return int.TryParse(
            Convert.ToString(valor, System.Globalization.CultureInfo.InvariantCulture),
            System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture,
            out var numero) ? numero : 0;
    }

    /// <summary>
    /// Keeps the counter of config's document type in the section one above the highest number
    /// used. With the counter at 50, number 50 sets it to 51 and number 60 sets it to 61, while
    /// number 49 leaves it alone. Nothing is written when there is no Secciones table, when numero
    /// is 0 or below, or when the type has no counter column.
    /// </summary>
    private static void ActualizarNumeradorSeccionSiProcedeTransaccion(
        DbConnection connection,
        DbTransaction transaction,
        DocumentoConfig config,
        int numero,
        string seccion)
    {
        var tablaSecciones = ResolverTablaExistente(connection, "Secciones");
        if (string.IsNullOrWhiteSpace(tablaSecciones) || numero <= 0) return;

        var camposDeSeccion = ObtenerCamposTabla(connection, tablaSecciones);
        var columnaNumerador = ResolverCampoNumeroSeccion(config, camposDeSeccion);
        if (columnaNumerador == null) return; // sección sin numerador propio para este tipo de documento

        var columnaDeSeccion = ResolverCampoOpcional(camposDeSeccion, "Seccion", "Sección") ?? "Seccion";
        var seccionFiltro = string.IsNullOrWhiteSpace(seccion) ? "0" : seccion.Trim();

        // This stays 0 when the row is missing, NULL or not an integer, so any positive numero
        // then passes the check below.
        int numeradorActual = 0;
        using (var consulta = connection.CreateCommand())
        {
            consulta.CommandText = DbEngineHelper.NumerarPlaceholders(
                ConTope($"SELECT TOP 1 {C(columnaNumerador)} FROM {C(tablaSecciones)} WHERE {C(columnaDeSeccion)} = ?", 1));
            int consultaIndice = 1;
            consulta.Transaction = transaction;
            DbEngineHelper.AgregarParametro(consulta, DbEngineHelper.NombreParametro(consultaIndice++), seccionFiltro);
            var valor = consulta.ExecuteScalar();
            if (valor != null && valor != DBNull.Value)
                int.TryParse(valor.ToString(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out numeradorActual);
        }

        // Equal values still update, because the counter stores the next free number, not the last
        // one used.
        if (numero < numeradorActual) return; // el numerador ya está por encima

        using var command = connection.CreateCommand();
        command.CommandText = DbEngineHelper.NumerarPlaceholders(
            $"UPDATE {C(tablaSecciones)} SET {C(columnaNumerador)} = ? WHERE {C(columnaDeSeccion)} = ?");
        int index = 1;
        command.Transaction = transaction;
        // Parameter order follows the placeholders: the new counter value first, then the section.
        DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(index++), numero + 1);
        DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(index++), seccionFiltro);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Turns a stored quote into an order in place. The same header and line rows get the order
    /// flag and the new order number, the forecast grows by the lines, and the section counter is
    /// moved forward. Returns a summary for the user, and throws and rolls back when the header row
    /// is not found.
    /// </summary>
    public string ConvertirPresupuestoAPedido(
        DocumentoConfig config,
        DocumentoCabecera cabecera,
        IReadOnlyList<DocumentoLinea> lineas)
    {
        if (config == null) throw new ArgumentNullException(nameof(config));
        if (cabecera == null) throw new ArgumentNullException(nameof(cabecera));

        using var connection = CrearConexion();
        connection.Open();

        // configPedido describes the target order type and is used for the creation check, the
        // numbering, the forecast label and the log.
        var configPedido = CrearConfigPedidoDesdePresupuesto(config);

        // Se comprueba antes de convertir que el pedido se puede crear.
        ComprobarQueSePuedeCrear(configPedido, cabecera.CodCliente);

        // El número del nuevo pedido se pide antes de abrir la transacción.
        int numeroOriginal = cabecera.Numero;
        // The number is read on the bare connection; its use is recorded by the counter update
        // inside the transaction near the end.
        int numeroNuevoPedido = ObtenerSiguienteNumeroDocumentoDesdeConexion(connection, configPedido, cabecera.Seccion);

        using var transaction = connection.BeginTransaction();
        try
        {
            // A blank header table name falls back to VenPrev, and a blank lines table name falls
            // back to VenPrevLin further down.
            var tablaCabecera = string.IsNullOrWhiteSpace(config.TablaCabecera) ? "VenPrev" : config.TablaCabecera;
            var camposCab = ObtenerCamposTabla(connection, tablaCabecera);

            // The order flag column is looked up first under the config's own name and then under
            // the usual names; without one the conversion throws just below.
            var campoPedido = ResolverCampoOpcional(camposCab, config.CampoPedido, "Pedido", "EsPedido");
            var campoTercero = ResolverCampoTercero(camposCab);

            // Uses the config's header number column when the table has it, otherwise Numero,
            // which the filter below drops if that column is absent too.
            var numeroCabecera = camposCab.Contains(CampoNumeroCabecera(config)) ? CampoNumeroCabecera(config) : "Numero";

            if (campoPedido == null)
                throw new InvalidOperationException($"No se ha encontrado el campo Pedido en la cabecera del documento (tabla {tablaCabecera}).");

            // Every number-like column present in the header is rewritten, matched
            // case-insensitively and each only once. This keeps all of them equal to the new order
            // number. NumPresupuesto is not one of them: in the order it points back to its quote.
            var camposNumeroCabDestino = (new[] { numeroCabecera, "Numero", "NumPrev", "Presupuesto", "NumPedido", "NumDoc" })
                .Where(c => !string.IsNullOrWhiteSpace(c) && camposCab.Contains(c))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            if (camposNumeroCabDestino.Length == 0)
            {
                throw new InvalidOperationException($"No se ha encontrado un campo de número válido en {tablaCabecera}.");
            }
            // A header row matches when any of these columns, read through
            // ExpresionTextoTolerante, equals the original number as text. Quote 37 therefore
            // supplies one "37" per column.
            var whereNumeroCab = "(" + string.Join(" OR ", camposNumeroCabDestino.Select(c => $"{DbEngineHelper.ExpresionTextoTolerante(c)} = ?")) + ")";
            var enlacePresupuesto = camposCab.Contains("NumPresupuesto");
            // When NumPresupuesto exists it receives the original quote number, so the order keeps
            // a link to its quote.
            var setNumeroCab = string.Join(", ", camposNumeroCabDestino.Select(c => $"{C(c)} = ?")) + (enlacePresupuesto ? $", {C("NumPresupuesto")} = ?" : "");

            using (var updateCab = connection.CreateCommand())
            {
                updateCab.CommandText = DbEngineHelper.NumerarPlaceholders(
                    $"UPDATE {C(tablaCabecera)} SET {C(campoPedido)} = ?, {setNumeroCab} WHERE {C(campoTercero!)} = ? AND {whereNumeroCab}");
                int index = 1;
                updateCab.Transaction = transaction;

                // Parameters must follow placeholder order: the order flag, one new number per SET
                // column, the quote's number for NumPresupuesto, the customer, then one original
                // number per WHERE column.
                DbEngineHelper.AgregarParametro(updateCab, DbEngineHelper.NombreParametro(index++), true);
                foreach (var campoNumero in camposNumeroCabDestino)
                    DbEngineHelper.AgregarParametro(updateCab, DbEngineHelper.NombreParametro(index++), numeroNuevoPedido);
                if (enlacePresupuesto)
                    DbEngineHelper.AgregarParametro(updateCab, DbEngineHelper.NombreParametro(index++), numeroOriginal);
                DbEngineHelper.AgregarParametro(updateCab, DbEngineHelper.NombreParametro(index++), cabecera.CodCliente);
                foreach (var campoNumero in camposNumeroCabDestino)
                    DbEngineHelper.AgregarParametro(updateCab, DbEngineHelper.NombreParametro(index++), numeroOriginal.ToString(System.Globalization.CultureInfo.InvariantCulture));

                // Zero affected rows means there is no header for this customer and number; the
                // exception then rolls the transaction back.
                if (updateCab.ExecuteNonQuery() == 0)
                {
                    throw new InvalidOperationException(
                        $"No se ha encontrado la cabecera del presupuesto para convertir. Cliente={cabecera.CodCliente}, Numero={numeroOriginal}, Tabla={tablaCabecera}, CamposNumero={string.Join("/", camposNumeroCabDestino)}.");
                }
            }

            var tablaLineas = string.IsNullOrWhiteSpace(config.TablaLineas) ? "VenPrevLin" : config.TablaLineas;
            var camposLin = ObtenerCamposTabla(connection, tablaLineas);

            // Unlike the header, a lines table with no order flag column is accepted, and only its
            // numbers are rewritten.
            var campoPedidoLinea = ResolverCampoOpcional(camposLin, config.CampoPedido, "Pedido", "EsPedido");
            var campoTerceroLinea = ResolverCampoTercero(camposLin);

            var numeroLineas = camposLin.Contains(CampoNumeroLinea(config)) ? CampoNumeroLinea(config) : "Numero";

            // Here NumPresupuesto is among the rewritten columns, so the lines carry the new order
            // number in it as well.
            var camposNumeroLinDestino = (new[] { numeroLineas, "Numero", "NumPresupuesto", "NumPrev", "Presupuesto", "NumPedido", "NumDoc" })
                .Where(c => !string.IsNullOrWhiteSpace(c) && camposLin.Contains(c))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();

            // With no number column in the lines table the lines are left untouched, and zero
            // affected line rows is not an error.
            if (camposNumeroLinDestino.Length > 0)
            {
                var whereNumeroLin = "(" + string.Join(" OR ", camposNumeroLinDestino.Select(c => $"{DbEngineHelper.ExpresionTextoTolerante(c)} = ?")) + ")";
                var setNumeroLin = string.Join(", ", camposNumeroLinDestino.Select(c => $"{C(c)} = ?"));

                using var updateLin = connection.CreateCommand();
                updateLin.CommandText = DbEngineHelper.NumerarPlaceholders(
                    $"UPDATE {C(tablaLineas)} SET {(campoPedidoLinea == null ? string.Empty : C(campoPedidoLinea) + " = ?, ")}{setNumeroLin} WHERE {C(campoTerceroLinea!)} = ? AND {whereNumeroLin}");
                int index = 1;
                updateLin.Transaction = transaction;

                if (campoPedidoLinea != null)
                    DbEngineHelper.AgregarParametro(updateLin, DbEngineHelper.NombreParametro(index++), true);
                foreach (var campoNumero in camposNumeroLinDestino)
                    DbEngineHelper.AgregarParametro(updateLin, DbEngineHelper.NombreParametro(index++), numeroNuevoPedido);
                DbEngineHelper.AgregarParametro(updateLin, DbEngineHelper.NombreParametro(index++), cabecera.CodCliente);
                foreach (var campoNumero in camposNumeroLinDestino)
                    DbEngineHelper.AgregarParametro(updateLin, DbEngineHelper.NombreParametro(index++), numeroOriginal.ToString(System.Globalization.CultureInfo.InvariantCulture));

                updateLin.ExecuteNonQuery();
            }

            // Pasar el presupuesto a pedido suma sus líneas a la previsión de ventas o,
            // si es de proveedor, a la de compras.
            var documentoProveedor = EsDocumentoProveedor(config);
            // The +1 direction adds the lines to the forecast. A null list is treated as empty, so
            // it moves nothing.
            RegularizarStockOPrevisionDocumento(connection, transaction,
                documentoProveedor ? "PrevisionCompras" : "PrevisionVentas", +1, lineas ?? Array.Empty<DocumentoLinea>(),
                $"Presupuesto Nº {numeroOriginal} pasado a Pedido Nº {numeroNuevoPedido}", numeroNuevoPedido,
                cabecera.Seccion, AccessVitacoraRepository.ObtenerNombreTipoDocumento(configPedido));

            // El numerador de la sección nunca se queda por debajo del número del nuevo pedido.
            ActualizarNumeradorSeccionSiProcedeTransaccion(connection, transaction, configPedido, numeroNuevoPedido, cabecera.Seccion);

            // The in-memory header and lines change only after commit, so on failure the caller's
            // objects keep the quote number.
            transaction.Commit();

            cabecera.Numero = numeroNuevoPedido;
            foreach (var linea in lineas ?? Array.Empty<DocumentoLinea>())
                linea.NumDocumento = numeroNuevoPedido;
            // The log entry is written after commit, so a conversion that is rolled back leaves no
            // entry.
            _vitacora.Registrar(
                VitacoraAccion.Alta,
                configPedido,
                $"Traspasa {AccessVitacoraRepository.ObtenerNombreTipoDocumento(config)} Nº {numeroOriginal} a {AccessVitacoraRepository.ObtenerNombreTipoDocumento(configPedido)} Nº {numeroNuevoPedido} (Cliente {cabecera.CodCliente})");

            return documentoProveedor
                ? $"Presupuesto proveedor {numeroOriginal} convertido a pedido {numeroNuevoPedido}. Se ha actualizado PrevisionCompras."
                : $"Presupuesto cliente {numeroOriginal} convertido a pedido {numeroNuevoPedido}. Se ha actualizado PrevisionVentas.";
        }
        catch
        {
            // Errors raised by Rollback are swallowed so that the rethrow keeps the original
            // exception.
            try { transaction.Rollback(); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Elimina un documento y revierte los efectos que dejó en el stock o en las previsiones:
    ///  - Factura: no se puede eliminar.
    ///  - Albarán: si ya está facturado no se elimina; si no, regulariza StockActual en sentido
    ///    contrario y, si es de cliente, reabre el pedido origen y devuelve su previsión.
    ///  - Pedido: regulariza PrevisionVentas o PrevisionCompras y, si se pide, vuelve a ser presupuesto.
    ///  - Presupuesto: elimina solo sus líneas y su cabecera; no regulariza nada.
    /// La eliminación deja el hueco de numeración. La vitácora solo se anota cuando la operación termina bien.
    /// </summary>
    public string EliminarDocumento(
        DocumentoConfig config,
        DocumentoCabecera cabecera,
        IReadOnlyList<DocumentoLinea> lineas,
        bool convertirPedidoAPresupuesto = false)
    {
        if (config == null) throw new ArgumentNullException(nameof(config));
        if (cabecera == null) throw new ArgumentNullException(nameof(cabecera));
        // Invoices are refused before any connection is opened; the test looks only at the config
        // text.
        if (EsEliminacionFactura(config))
        {
            throw new InvalidOperationException("No se puede eliminar una factura emitida. Si es incorrecta, hay que emitir una factura rectificativa.");
        }

        using var connection = CrearConexion();
        connection.Open();
        using var transaction = connection.BeginTransaction();

        try
        {
            if (EsEliminacionAlbaran(config))
            {
                // The invoiced check runs inside the same transaction as the deletion that
                // follows.
                if (AlbaranYaFacturado(connection, transaction, config, cabecera, out var numFactura))
                {
                    throw new InvalidOperationException(
                        $"El albarán nº {cabecera.Numero} ya está facturado (factura {numFactura}) y no se puede eliminar ni retroceder: " +
                        "sus líneas forman parte de esa factura. Si hay que corregirla, hay que emitir una factura rectificativa.");
                }
            }

            // A null line list becomes empty, so the regularizations inside move nothing for
            // lines.
            var mensaje = EliminarDocumentoInterno(connection, transaction, config, cabecera, lineas ?? Array.Empty<DocumentoLinea>(), convertirPedidoAPresupuesto);
            transaction.Commit();

            // The log wording follows the convertirPedidoAPresupuesto flag alone. A true flag
            // records an Alta with "Retrocede" wording; otherwise a Baja is recorded with the
            // returned message appended.
            if (convertirPedidoAPresupuesto)
            {
                _vitacora.Registrar(
                    VitacoraAccion.Alta,
                    config,
                    $"Retrocede {AccessVitacoraRepository.ObtenerNombreTipoDocumento(config)} Nº {cabecera.Numero} a Presupuesto (Cliente {cabecera.CodCliente}, Sección {cabecera.Seccion})");
            }
            else
            {
                var nombreTipo = AccessVitacoraRepository.ObtenerNombreTipoDocumento(config);
                _vitacora.Registrar(
                    VitacoraAccion.Baja,
                    config,
                    $"Baja de {nombreTipo} Nº {cabecera.Numero} (Cliente {cabecera.CodCliente}, Sección {cabecera.Seccion}). {mensaje}");
            }

            return mensaje;
        }
        catch
        {
            try { transaction.Rollback(); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Reports whether the delivery note's header row shows an invoice, and gives its number in
    /// numFactura. Returns false without querying when the table has neither NumFactura/NFactura
    /// nor Facturado, or has no number column for deletion.
    /// </summary>
    private static bool AlbaranYaFacturado(DbConnection connection, DbTransaction? transaction, DocumentoConfig config, DocumentoCabecera cabecera, out string numFactura)
    {
        numFactura = "";
        var camposCab = ObtenerCamposTabla(connection, config.TablaCabecera);
        var campoNumFactura = ResolverCampoOpcional(camposCab, "NumFactura", "NFactura");
        var campoFacturado = ResolverCampoOpcional(camposCab, "Facturado");
        if (campoNumFactura == null && campoFacturado == null) return false;

        var campoTercero = ResolverCampoTercero(camposCab);
        var camposNumero = ResolverCamposNumeroBorrado(camposCab, CampoNumeroCabecera(config));
        if (camposNumero.Length == 0) return false;

        // The select order fixes column positions: the invoice number, when present, comes first,
        // and the col counter in the read loop follows that order.
        var selects = new List<string>();
        if (campoNumFactura != null) selects.Add(C(campoNumFactura));
        if (campoFacturado != null) selects.Add(C(campoFacturado));

        var where = new List<string> { C(campoTercero!) + " = ?", CrearWhereNumeroFlexible(camposNumero) };
        var parametros = new List<object?> { cabecera.CodCliente };
        // Parameters follow the WHERE order: the customer, then the note number as invariant text
        // once per number column, then the section if it is filtered.
        parametros.AddRange(camposNumero.Select(_ => cabecera.Numero.ToString(System.Globalization.CultureInfo.InvariantCulture)));

        var campoSeccion = ResolverCampoOpcional(camposCab, "Seccion", "Sección");
        // When the header has no section value or the table has no section column, every section
        // matches.
        if (campoSeccion != null && !string.IsNullOrWhiteSpace(cabecera.Seccion))
        {
            where.Add(DbEngineHelper.ExpresionTextoTolerante(campoSeccion) + " = ?");
            parametros.Add(cabecera.Seccion.Trim());
        }

        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = DbEngineHelper.NumerarPlaceholders(
            $"SELECT {string.Join(", ", selects)} FROM {C(config.TablaCabecera)} WHERE {string.Join(" AND ", where)}");
        int index = 1;
        foreach (var parametro in parametros)
            DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(index++), parametro ?? DBNull.Value);

        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            int col = 0;
            var nf = "";
            if (campoNumFactura != null)
            {
                nf = reader.IsDBNull(col) ? "" : Convert.ToString(reader.GetValue(col), System.Globalization.CultureInfo.InvariantCulture)?.Trim() ?? "";
                col++;
            }
            var facturado = campoFacturado != null && !reader.IsDBNull(col) && ToBool(Convert.ToString(reader.GetValue(col), System.Globalization.CultureInfo.InvariantCulture) ?? "");
            // For example, NumFactura "A-12" is reported as that number, while a NULL NumFactura
            // with Facturado true is reported as "(sin número)".
            var tieneFactura = nf.Length > 0 && !EsCeroDocumento(nf);
            // The first matching row with either sign ends the scan; rows without either are
            // skipped.
            if (facturado || tieneFactura)
            {
                numFactura = tieneFactura ? nf : "(sin número)";
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Lines are deleted first and then the header. If no header row is deleted, the exception
    /// makes the caller roll back, which also restores the lines and every regularization done
    /// earlier in the transaction.
    /// </summary>
    private static void BorrarLineasYCabeceraOFallar(DbConnection connection, DbTransaction transaction, DocumentoConfig config, DocumentoCabecera cabecera)
    {
        BorrarLineasFisicas(connection, transaction, config, cabecera);
        var borradas = BorrarCabeceraFisica(connection, transaction, config, cabecera);
        if (borradas == 0)
        {
            throw new InvalidOperationException(
                $"No se ha encontrado en la base de datos ningún documento con Cliente='{cabecera.CodCliente}' y Número={cabecera.Numero}. " +
                "Puede que ya estuviera eliminado o que nunca se llegara a guardar.");
        }
    }

    /// <summary>
    /// Branch order matters because the substring tests can overlap. A config that matches both
    /// delivery-note and order text is handled as a delivery note, and one that matches none is
    /// simply deleted. Each branch moves stock or forecasts before deleting, so a failed delete
    /// rolls those moves back too.
    /// </summary>
    private string EliminarDocumentoInterno(
        DbConnection connection,
        DbTransaction transaction,
        DocumentoConfig config,
        DocumentoCabecera cabecera,
        IReadOnlyList<DocumentoLinea> lineas,
        bool convertirPedidoAPresupuesto = false)
    {
        var documentoProveedor = EsDocumentoProveedor(config);
        var eliminarComoAlbaran = EsEliminacionAlbaran(config);
        var eliminarComoPedido = EsEliminacionPedido(config);
        var eliminarComoPresupuesto = EsEliminacionPresupuesto(config);
        var nombreTipo = AccessVitacoraRepository.ObtenerNombreTipoDocumento(config);

        if (eliminarComoAlbaran)
        {
            // Deleting a customer note puts stock back with +1; deleting a supplier note takes it
            // out with -1.
            RegularizarStockOPrevisionDocumento(
                connection,
                transaction,
                "StockActual",
                documentoProveedor ? -1 : +1,
                lineas,
                $"Baja de {nombreTipo} Nº {cabecera.Numero}",
                cabecera.Numero,
                cabecera.Seccion,
                nombreTipo);

            // Customer and supplier notes both reopen their source order.
            var pedidoReabierto = ReabrirPedidoOrigenDesdeAlbaran(connection, transaction, documentoProveedor, cabecera, lineas);

            // The forecast is restored only when a source order was actually reopened, and it is
            // labelled with the order type's name.
            if (!string.IsNullOrWhiteSpace(pedidoReabierto))
            {
                RegularizarStockOPrevisionDocumento(
                    connection,
                    transaction,
                    documentoProveedor ? "PrevisionCompras" : "PrevisionVentas",
                    +1,
                    lineas,
                    $"Reapertura de Pedido tras baja de Albarán Nº {cabecera.Numero}",
                    cabecera.Numero,
                    cabecera.Seccion,
                    AccessVitacoraRepository.ObtenerNombreTipoDocumento(documentoProveedor ? DocumentoConfig.PedidoProveedor : DocumentoConfig.PedidoCliente));
            }

            BorrarLineasYCabeceraOFallar(connection, transaction, config, cabecera);

            if (!string.IsNullOrWhiteSpace(pedidoReabierto))
            {
                return "Documento eliminado correctamente. " +
                       "Se ha regularizado StockActual, se ha reabierto el pedido origen y se mantiene el hueco de numeracion.";
            }

            return "Documento eliminado correctamente. Se ha regularizado StockActual y se mantiene el hueco de numeracion.";
        }

        if (eliminarComoPedido)
        {
            // Removing an order takes its lines out of the matching forecast with -1, whether the
            // order is then deleted or reverted.
            RegularizarStockOPrevisionDocumento(
                connection,
                transaction,
                documentoProveedor ? "PrevisionCompras" : "PrevisionVentas",
                -1,
                lineas,
                $"Baja de {nombreTipo} Nº {cabecera.Numero}",
                cabecera.Numero,
                cabecera.Seccion,
                nombreTipo);

            // Reverting needs both the request and a config that marks orders through the order
            // flag; otherwise the order is deleted outright.
            if (convertirPedidoAPresupuesto && config.UsaCampoPedido && config.ValorPedido)
            {
                // The rows stay in the database on this path, so nothing is deleted.
                ConvertirPedidoAPresupuesto(connection, transaction, config, cabecera);

                if (!documentoProveedor)
                {
                    return "Pedido cliente eliminado como pedido. Se ha regularizado PrevisionVentas y ahora vuelve a ser presupuesto cliente. Se mantiene el hueco de numeracion.";
                }

                return "Pedido proveedor eliminado como pedido. Se ha regularizado PrevisionCompras y ahora vuelve a ser presupuesto proveedor. Se mantiene el hueco de numeracion.";
            }

            BorrarLineasYCabeceraOFallar(connection, transaction, config, cabecera);

            if (!documentoProveedor)
            {
                return "Pedido cliente eliminado correctamente. Se ha regularizado PrevisionVentas y se mantiene el hueco de numeracion.";
            }

            return "Pedido proveedor eliminado correctamente. Se ha regularizado PrevisionCompras y se mantiene el hueco de numeracion.";
        }

        if (eliminarComoPresupuesto)
        {
            // Quotes move no stock or forecast.
            BorrarLineasYCabeceraOFallar(connection, transaction, config, cabecera);
            return "Presupuesto eliminado correctamente. Se mantiene el hueco de numeracion.";
        }

        // Reached only when no type text matched; the document is deleted without any
        // regularization.
        BorrarLineasYCabeceraOFallar(connection, transaction, config, cabecera);
        return "Documento eliminado correctamente. Se mantiene el hueco de numeracion.";
    }

    private static bool EsEliminacionFactura(DocumentoConfig config)
    {
        // Any occurrence of "fact" anywhere in the combined config text counts as an invoice.
        return ContextoDocumento(config).Contains(
            "fact", StringComparison.OrdinalIgnoreCase);
    }

    private static bool EsEliminacionAlbaran(DocumentoConfig config)
    {
        return ContextoDocumento(config).Contains(
            "alba", StringComparison.OrdinalIgnoreCase);
    }

    private static bool EsEliminacionPedido(DocumentoConfig config)
    {
        // This is also true for any config that uses the order flag with ValorPedido set, even if
        // its texts say nothing about orders.
        return ContextoDocumento(config).Contains(
            "pedido", StringComparison.OrdinalIgnoreCase) ||
            (config.UsaCampoPedido && config.ValorPedido);
    }

    private static bool EsEliminacionPresupuesto(DocumentoConfig config)
    {
        var ctx = ContextoDocumento(config);
        // "prev" also matches table names such as VenPrev, so a quote table is recognized even
        // when its titles are generic.
        return ctx.Contains("presup", StringComparison.OrdinalIgnoreCase) ||
               ctx.Contains("prev", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Builds one lower-case string from the type, titles, labels, table names and number field,
    /// with acute vowels replaced by plain ones; null parts become empty. "Albarán" and "ALBARÁN"
    /// both become "albaran", because lower-casing comes before the replacements.
    /// </summary>
    private static string ContextoDocumento(DocumentoConfig config)
    {
        return string.Join(
            " ",
            config.TipoDocumento.ToString(),
            config.TituloVentana ?? string.Empty,
            config.EtiquetaNumero ?? string.Empty,
            config.TextoTipoDocumento ?? string.Empty,
            config.TablaCabecera ?? string.Empty,
            config.TablaLineas ?? string.Empty,
            config.CampoNumero ?? string.Empty)
            .ToLowerInvariant()
            .Replace("á", "a")
            .Replace("é", "e")
            .Replace("í", "i")
            .Replace("ó", "o")
            .Replace("ú", "u");
    }
}
