/*
 * Reads document headers and the clients or suppliers they refer to, and hands out document
 * numbers from the per-section counters in the Secciones table. Header lists come from the generic
 * repository and are filtered and sorted in memory, while client, supplier and numbering queries
 * open their own company connection and build SQL through DbEngineHelper so one text serves both
 * Access-style TOP and Postgres LIMIT. Numbering reads the section counter, skips numbers already
 * present in the document table (within the same section when that table has a section column) and
 * moves the counter past the number used. If the Secciones table, the counter column or the
 * document number column cannot be found, the code falls back to the proposed number or to one
 * more than the highest existing header number instead of failing.
 */
using System;
using SolvaDor.Modules.Tablas.Configuracion.Repositories;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using SolvaDor.Modules.Clientes.Models;
using SolvaDor.Modules.Clientes.Repositories;
using SolvaDor.Modules.Documentos.Models;
using SolvaDor.Shared.Models;
using SolvaDor.Shared.Repositories;
using SolvaDor.Shared.Services;
using SolvaDor.Shared.Data;
using DocumentoTipo = SolvaDor.Modules.Documentos.Models.TipoDocumento;

namespace SolvaDor.Modules.Documentos.Repositories;

public partial class AccessDocumentoRepository : IDocumentoRepository
{
    // Los campos se buscan por su nombre entre las columnas de la tabla.
    private const string CampoNumSerieFactura = "NumSerieFactura";
    private const string CampoNumSerieFacturaRectificada = "NumSerieFacturaRectificada";
    /// <summary>
    /// Table names, as opposed to the Campo* constants around them, which are column names.
    /// </summary>
    private const string TablaSeriesFacturacion = "SeriesFacturacion";
    private const string CampoUrlQrVerifactu = "UrlQrVerifactu";
    private const string CampoFechaOperacion = "FechaOperacion";
    private const string CampoDescripcionOperacionFactura = "DescripcionOperacion";
    private const string CampoNumFacturaSustitutiva = "NumFacturaSustitutiva";
    private const string TablaRegistrosOficiales = "RegistrosOficiales";

    /// <summary>Mensaje que se da cuando se pide deshacer una factura ya emitida: VeriFactu no admite borrarla ni alterarla.</summary>
    public const string MensajeDeshacerFacturaBloqueado =
        "Deshacer una factura ya no está permitido: la normativa de facturación (VERI*FACTU) no admite " +
        "borrar ni alterar una factura emitida. Si la factura es incorrecta, hay que emitir una factura " +
        "rectificativa.";

    /// <summary>
    /// Every table and column name put into SQL in this class goes through DbEngineHelper.Comillas,
    /// so names with accents such as "Sección" can be used as identifiers.
    /// </summary>
    private static string C(string identificador)
        => DbEngineHelper.Comillas(identificador);

    /// <summary>
    /// The n argument must match the TOP already written in the SQL: on Postgres "SELECT TOP 1 *
    /// FROM t WHERE x = ?" with n = 1 becomes "SELECT * FROM t WHERE x = ? LIMIT 1", but a
    /// mismatched n leaves TOP in place and still appends LIMIT.
    /// </summary>
    private static string ConTope(string sqlConTopN, int n)
    {
        if (!DbEngineHelper.EsPostgres)
        {
            return sqlConTopN;
        }

        return sqlConTopN.Replace($"SELECT TOP {n} ", "SELECT ") + $" LIMIT {n}";
    }

    /// <summary>
    /// Each call returns a new, unopened connection to the current company database; the caller
    /// opens it and disposes it with using.
    /// </summary>
    private static DbConnection CrearConexion()
        => AppSession.CrearConexionEmpresa();

    /// <summary>
    /// Passing null as the filter reads every header row of the table, with no client or supplier
    /// restriction.
    /// </summary>
    public List<DocumentoCabecera> ObtenerCabeceras(DocumentoConfig config)
    {
        return ObtenerCabecerasInterno(config, null);
    }

    /// <summary>
    /// Carga las cabeceras cuyo cliente o proveedor coincide con el código
    /// indicado; el filtro se aplica al leer los registros de la tabla.
    /// </summary>
    public List<DocumentoCabecera> ObtenerCabecerasDeCliente(DocumentoConfig config, string codCliente)
    {
        return ObtenerCabecerasInterno(config, codCliente);
    }

    /// <summary>
    /// A blank filter reads all rows; otherwise the trimmed code is matched in the read against the
    /// CamposClienteOProveedor columns. The pedido flag, by contrast, is filtered in memory after
    /// all matching rows are loaded.
    /// </summary>
    private List<DocumentoCabecera> ObtenerCabecerasInterno(DocumentoConfig config, string? codClienteFiltro)
    {
        var sw = Stopwatch.StartNew();

        var campos = _genericRepository.ObtenerCampos(config.TablaCabecera);
        _ = sw.ElapsedMilliseconds;

        sw.Restart();
        var filas = string.IsNullOrWhiteSpace(codClienteFiltro)
            ? _genericRepository.ObtenerRegistros(config.TablaCabecera, campos)
            : _genericRepository.ObtenerRegistros(config.TablaCabecera, campos, CamposClienteOProveedor, codClienteFiltro.Trim());
        _ = sw.ElapsedMilliseconds;

        sw.Restart();
        if (config.UsaCampoPedido)
        {
            // Only rows whose CampoPedido value, converted by ToBool, equals config.ValorPedido
            // are kept.
            filas = filas.Where(row => ToBool(row.GetString(config.CampoPedido)) == config.ValorPedido).ToList();
        }

        var cabeceras = filas.Select(row => MapCabecera(row, config)).ToList();
        _ = sw.ElapsedMilliseconds;

        return OrdenarCabeceras(config, cabeceras);
    }

    /// <summary>
    /// Date ordering is used as soon as one header has a non-blank date; headers with blank or
    /// unparsable dates then get DateTime.MinValue and sort before all dated ones.
    /// </summary>
    private static List<DocumentoCabecera> OrdenarCabeceras(DocumentoConfig config, List<DocumentoCabecera> cabeceras)
    {
        // Que quede ordenado por fecha, y si dos albaranes o facturas tienen la misma, por número de pedido/documento.
        if (cabeceras.Any(c => !string.IsNullOrWhiteSpace(c.Fecha)))
        {
            return cabeceras.OrderBy(c => ParseFechaOrden(c.Fecha))
                            .ThenBy(c => c.Numero)
                            .ThenBy(c => c.CodCliente, StringComparer.OrdinalIgnoreCase)
                            .ToList();
        }

        // With no dates at all, the order falls back to number and then client code compared
        // without case.
        return cabeceras.OrderBy(c => c.Numero)
                        .ThenBy(c => c.CodCliente, StringComparer.OrdinalIgnoreCase)
                        .ToList();
    }

    /// <summary>
    /// Returns DateTime.MinValue for blank or unreadable text, so such headers sort first instead
    /// of throwing.
    /// </summary>
    private static DateTime ParseFechaOrden(string fecha)
    {
        if (string.IsNullOrWhiteSpace(fecha))
        {
            return DateTime.MinValue;
        }

        var texto = fecha.Trim();
        // Day-first formats are tried before ISO ones; "5/3/2024" matches "d/M/yyyy" and is read
        // as 5 March 2024.
        var formatos = new[] { "dd/MM/yyyy HH:mm:ss", "dd/MM/yyyy H:mm:ss", "dd/MM/yyyy", "d/M/yyyy HH:mm:ss", "d/M/yyyy H:mm:ss", "d/M/yyyy", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd" };

        // Exact formats are tried in the current culture, then the invariant culture, and only
        // then the looser TryParse in the same two cultures.
        if (DateTime.TryParseExact(texto, formatos, CultureInfo.CurrentCulture, DateTimeStyles.None, out var fechaExacta))
        {
            return fechaExacta;
        }

        if (DateTime.TryParseExact(texto, formatos, CultureInfo.InvariantCulture, DateTimeStyles.None, out fechaExacta))
        {
            return fechaExacta;
        }

        if (DateTime.TryParse(texto, CultureInfo.CurrentCulture, DateTimeStyles.None, out var fechaGenerica))
        {
            return fechaGenerica;
        }

        if (DateTime.TryParse(texto, CultureInfo.InvariantCulture, DateTimeStyles.None, out fechaGenerica))
        {
            return fechaGenerica;
        }

        return DateTime.MinValue;
    }

    /// <summary>
    /// Devuelve hasta 500 clientes o proveedores (según el tipo de documento)
    /// de la tabla que corresponde al documento, ordenados por código.
    /// </summary>
    public List<DocumentoTerceroInfo> ObtenerTercerosDocumento(DocumentoConfig config)
    {
        using var connection = CrearConexion();
        connection.Open();

        // The table is Proveedores for supplier documents and Clientes otherwise; with no such
        // table an empty list is returned.
        var tabla = EsDocumentoProveedor(config)
            ? ResolverTablaExistente(connection, "Proveedores")
            : ResolverTablaExistente(connection, "Clientes");
        if (string.IsNullOrWhiteSpace(tabla))
        {
            return [];
        }

        var camposTabla = ObtenerCamposTabla(connection, tabla);
        // The code column is the first candidate present in the table; if none is found the
        // default name (CodProveedor or CodCliente) is used anyway.
        var campoCodigo = ResolverCampoOpcional(camposTabla, EsDocumentoProveedor(config) ? "CodProveedor" : "CodCliente", "Codigo", "CodigoCliente", "CodigoProveedor") ?? (EsDocumentoProveedor(config) ? "CodProveedor" : "CodCliente");
        // If no name-like column exists, the code column doubles as the name so each mapped entry
        // still gets a value.
        var campoNombre = ResolverCampoOpcional(camposTabla, "NombreComercial", "NombreFiscal", "RazonSocial", "RazónSocial", "Nombre", "Descripcion") ?? campoCodigo;
        // The company IRPF percentage is read once for the call and passed to every mapped entry.
        var porcentajeIrpfEmpresa = PorcentajeIrpfDeLaEmpresaV0311(connection, null);

        // Capped at 500 rows ordered by code; codes past the first 500 are not returned by this
        // list.
        var sqlTabla = ConTope($"SELECT TOP 500 * FROM {C(tabla)} ORDER BY {C(campoCodigo)}", 500);

        using var command = connection.CreateCommand();
        command.CommandText = DbEngineHelper.NumerarPlaceholders(sqlTabla);

        using var reader = command.ExecuteReader();
        var resultado = new List<DocumentoTerceroInfo>();
        if (reader is null)
        {
            return resultado;
        }

        while (reader.Read())
        {
            var row = ReaderToDictionary(reader);
            // List entries are mapped without an address; only the single-entry lookup below loads
            // one.
            resultado.Add(MapTercero(row, campoCodigo, campoNombre, null, porcentajeIrpfEmpresa));
        }

        return resultado;
    }

    /// <summary>
    /// Devuelve un único cliente o proveedor del documento por su código,
    /// consultando Proveedores o Clientes según el tipo de documento, junto
    /// con su dirección por defecto.
    /// </summary>
    public DocumentoTerceroInfo? ObtenerTerceroDocumento(DocumentoConfig config, string codigo)
    {
        // A blank code returns null without opening a connection.
        if (string.IsNullOrWhiteSpace(codigo))
        {
            return null;
        }

        using var connection = CrearConexion();
        connection.Open();

        var tabla = EsDocumentoProveedor(config)
            ? ResolverTablaExistente(connection, "Proveedores")
            : ResolverTablaExistente(connection, "Clientes");
        if (string.IsNullOrWhiteSpace(tabla))
        {
            return null;
        }

        var camposTabla = ObtenerCamposTabla(connection, tabla);
        var campoCodigo = ResolverCampoOpcional(camposTabla, EsDocumentoProveedor(config) ? "CodProveedor" : "CodCliente", "Codigo", "CodigoCliente", "CodigoProveedor") ?? (EsDocumentoProveedor(config) ? "CodProveedor" : "CodCliente");
        var campoNombre = ResolverCampoOpcional(camposTabla, "NombreComercial", "NombreFiscal", "RazonSocial", "RazónSocial", "Nombre", "Descripcion") ?? campoCodigo;

        var porcentajeIrpfEmpresa = PorcentajeIrpfDeLaEmpresaV0311(connection, null);

        // The single "?" placeholder is numbered by NumerarPlaceholders and bound to the parameter
        // named by NombreParametro(1), with the code trimmed.
        var sqlTercero = ConTope($"SELECT TOP 1 * FROM {C(tabla)} WHERE {C(campoCodigo)} = ?", 1);

        using var command = connection.CreateCommand();
        command.CommandText = DbEngineHelper.NumerarPlaceholders(sqlTercero);
        int indiceParametro = 1;
        DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(indiceParametro++), codigo.Trim());

        using var reader = command.ExecuteReader();
        if (reader is null || !reader.Read())
        {
            return null;
        }

        var row = ReaderToDictionary(reader);
        // The row's code (resolved column, then CodCliente, then CodProveedor, as given to
        // FirstValue) and its CodDireccion value are used to pick the default address.
        var direcciones = ObtenerDireccionPorDefectoTercero(FirstValue(row, campoCodigo, "CodCliente", "CodProveedor"), FirstValue(row, "CodDireccion"));
        return MapTercero(row, campoCodigo, campoNombre, direcciones, porcentajeIrpfEmpresa);
    }

    /// <summary>
    /// Localiza la dirección por defecto del cliente o proveedor: la indicada
    /// en CodDireccion si existe; si no, la dirección "1" o, en su defecto,
    /// la primera.
    /// </summary>
    private static DireccionCliente? ObtenerDireccionPorDefectoTercero(string codigoTercero, string? codDireccionPreferida)
    {
        var direcciones = ObtenerDireccionesTercero(codigoTercero);
        return SeleccionarDireccionPorDefecto(direcciones, codDireccionPreferida);
    }

    /// <summary>
    /// Returns preferido unless it is blank; then respaldo, or an empty string when respaldo is
    /// null.
    /// </summary>
    private static string Primero(string preferido, string respaldo)
        => string.IsNullOrWhiteSpace(preferido) ? respaldo ?? string.Empty : preferido;

    private static List<DireccionCliente> ObtenerDireccionesTercero(string codigoTercero)
    {
        if (string.IsNullOrWhiteSpace(codigoTercero))
        {
            return [];
        }

        // Any exception while loading addresses yields an empty list, so a failing address lookup
        // leaves the client or supplier without an address instead of failing the whole read.
        try
        {
            return _direccionRepository.ObtenerPorCliente(codigoTercero.Trim());
        }
        catch
        {
            return [];
        }
    }

    private static DireccionCliente? SeleccionarDireccionPorDefecto(List<DireccionCliente>? direcciones, string? codDireccionPreferida)
    {
        if (direcciones is null || direcciones.Count == 0)
        {
            return null;
        }

        // The preferred code is compared without case, while the fallback to "1" is an exact
        // match. For addresses "2" and "1" with no preference, "1" is returned; for "2" and "3" it
        // is "2", the first in the list.
        var preferida = string.IsNullOrWhiteSpace(codDireccionPreferida)
            ? null
            : direcciones.FirstOrDefault(d => string.Equals(d.CodDireccion, codDireccionPreferida, StringComparison.OrdinalIgnoreCase));
        return preferida ?? direcciones.FirstOrDefault(d => d.CodDireccion == "1") ?? direcciones[0];
    }

    /// <summary>
    /// Only reads the next number; the Secciones counter is not changed here.
    /// </summary>
    public int ObtenerSiguienteNumeroDocumento(DocumentoConfig config, string seccion)
    {
        using var connection = CrearConexion();
        connection.Open();
        return ObtenerSiguienteNumeroDocumentoDesdeConexion(connection, config, seccion);
    }

    // Reserva en una transacción el nº del documento nuevo: parte del mayor
    // entre el número propuesto y el contador de Secciones, salta los números
    // ya ocupados en la tabla del documento y deja el contador en el
    // siguiente al reservado.
    public int ReservarNumeroDeDocumentoNuevo(DocumentoConfig config, DocumentoCabecera cabecera)
    {
        if (config is null)
        {
            throw new ArgumentNullException(nameof(config));
        }

        if (cabecera is null)
        {
            throw new ArgumentNullException(nameof(cabecera));
        }

        // Invoices and headers without a positive number are returned unchanged and reserve
        // nothing.
        if (cabecera.Numero <= 0 || config.EsFactura)
        {
            return cabecera.Numero;
        }

        using var connection = CrearConexion();
        connection.Open();

        // Each missing piece (Secciones table, counter column, document table or its number
        // column) makes the method return the proposed number without reserving.
        var tablaSecciones = ResolverTablaExistente(connection, "Secciones");
        if (string.IsNullOrWhiteSpace(tablaSecciones))
        {
            return cabecera.Numero;
        }

        var camposSecciones = ObtenerCamposTabla(connection, tablaSecciones);
        var campoNumeroSeccion = ResolverCampoNumeroSeccion(config, camposSecciones);
        if (campoNumeroSeccion is null)
        {
            return cabecera.Numero;
        }

        var campoIdSeccion = ResolverCampoOpcional(camposSecciones, "Seccion", "Sección") ?? "Seccion";
        var tablaDocumento = ResolverTablaExistente(connection, config.TablaCabecera);
        if (string.IsNullOrWhiteSpace(tablaDocumento))
        {
            return cabecera.Numero;
        }

        var camposDocumento = ObtenerCamposTabla(connection, tablaDocumento);
        var campoNumeroDocumento = CampoNumeroCabecera(config);
        if (!camposDocumento.Contains(campoNumeroDocumento, StringComparer.OrdinalIgnoreCase))
        {
            return cabecera.Numero;
        }

        var campoSeccionDocumento = ResolverCampoOpcional(camposDocumento, "Seccion", "Sección");
        // A blank section is treated as section "0", both for the counter row and for the
        // occupied-number check.
        var seccion = string.IsNullOrWhiteSpace(cabecera.Seccion) ? "0" : cabecera.Seccion.Trim();

        using var transaccion = connection.BeginTransaction();
        try
        {
            // CadenaVerifactuEnBaseDatos.CogerElTurno is called inside the transaction before the
            // counter is read, so the read, the occupied-number checks and the update all run in
            // that same transaction.
            CadenaVerifactuEnBaseDatos.CogerElTurno(connection, transaccion);

            var contadorAnterior = 0;
            using (var commandActual = connection.CreateCommand())
            {
                commandActual.Transaction = transaccion;
                commandActual.CommandText = DbEngineHelper.NumerarPlaceholders(
                    ConTope(
                    $"SELECT TOP 1 {C(campoNumeroSeccion)} FROM {C(tablaSecciones)} " +
                    $"WHERE {C(campoIdSeccion)} = ?", 1));
                DbEngineHelper.AgregarParametro(commandActual, DbEngineHelper.NombreParametro(1), seccion);
                var valorActual = commandActual.ExecuteScalar();
                if (valorActual is not null && valorActual != DBNull.Value)
                {
                    // An unparsable counter leaves contadorAnterior at 0, so the proposed number
                    // decides the start.
                    int.TryParse(Convert.ToString(valorActual, CultureInfo.InvariantCulture),
                        NumberStyles.Integer, CultureInfo.InvariantCulture, out contadorAnterior);
                }
            }

            // Starts from the larger of the proposed number and the counter. Example: proposed 40,
            // counter 42, numbers 42 and 43 already used in the section, so 42 and 43 are skipped
            // and 44 is reserved.
            var reservado = Math.Max(cabecera.Numero, contadorAnterior);
            for (var intento = 0; intento < 1000; intento++)
            {
                using var commandExistente = connection.CreateCommand();
                commandExistente.Transaction = transaccion;
                // The number and section are compared as text through
                // DbEngineHelper.ExpresionTextoTolerante, so the number is bound as
                // invariant-culture text. Without a section column, the check covers the whole
                // table.
                var whereExistente =
                    $"{DbEngineHelper.ExpresionTextoTolerante(campoNumeroDocumento)} = ?" +
                    (campoSeccionDocumento is null
                        ? ""
                        : $" AND {DbEngineHelper.ExpresionTextoTolerante(campoSeccionDocumento)} = ?");

                commandExistente.CommandText = DbEngineHelper.NumerarPlaceholders(
                    ConTope($"SELECT TOP 1 {C(campoNumeroDocumento)} FROM {C(tablaDocumento)} WHERE {whereExistente}", 1));
                DbEngineHelper.AgregarParametro(commandExistente, DbEngineHelper.NombreParametro(1),
                    reservado.ToString(CultureInfo.InvariantCulture));

                if (campoSeccionDocumento is not null)
                {
                    DbEngineHelper.AgregarParametro(commandExistente, DbEngineHelper.NombreParametro(2), seccion);
                }

                var existente = commandExistente.ExecuteScalar();
                if (existente is null || existente == DBNull.Value)
                {
                    break;
                }

                // Each occupied number moves the candidate up by one, for at most 1000 checks.
                reservado += 1;
            }

            if (contadorAnterior <= reservado)
            {
                using var commandActualizar = connection.CreateCommand();
                commandActualizar.Transaction = transaccion;
                commandActualizar.CommandText = DbEngineHelper.NumerarPlaceholders(
                    $"UPDATE {C(tablaSecciones)} SET {C(campoNumeroSeccion)} = ? WHERE {C(campoIdSeccion)} = ?");
                // The counter is left at one past the reserved number; in the example, 44 reserved
                // leaves 45.
                DbEngineHelper.AgregarParametro(commandActualizar, DbEngineHelper.NombreParametro(1), reservado + 1);
                DbEngineHelper.AgregarParametro(commandActualizar, DbEngineHelper.NombreParametro(2), seccion);
                commandActualizar.ExecuteNonQuery();
            }

            transaccion.Commit();
            return reservado;
        }
        catch
        {
            // Any failure rolls back the counter change, ignores errors from the rollback itself,
            // and rethrows the original exception.
            try { transaccion.Rollback(); } catch { }
            throw;
        }
    }

    /// <summary>
    /// The next number is read with the pedido configuration (supplier or client, as the
    /// presupuesto is), not with the presupuesto's own.
    /// </summary>
    public int ObtenerSiguienteNumeroPedidoParaPresupuesto(DocumentoConfig config, string seccion)
    {
        using var connection = CrearConexion();
        connection.Open();
        return ObtenerSiguienteNumeroDocumentoDesdeConexion(connection, CrearConfigPedidoDesdePresupuesto(config), seccion);
    }

    /// <summary>
    /// Uses the stock albarán configuration that matches the document's side, supplier or client.
    /// </summary>
    public int ObtenerSiguienteNumeroAlbaranParaPedido(DocumentoConfig config, string seccion)
    {
        using var connection = CrearConexion();
        connection.Open();
        return ObtenerSiguienteNumeroDocumentoDesdeConexion(
            connection,
            EsDocumentoProveedor(config) ? DocumentoConfig.AlbaranProveedor : DocumentoConfig.AlbaranCliente,
            seccion);
    }

    public int ObtenerSiguienteNumeroFacturaParaAlbaran(DocumentoConfig config, string seccion)
    {
        using var connection = CrearConexion();
        connection.Open();
        return ObtenerSiguienteNumeroDocumentoDesdeConexion(connection, CrearConfigFacturaDesdeAlbaran(config), seccion);
    }

    private static DocumentoConfig CrearConfigPedidoDesdePresupuesto(DocumentoConfig config)
    {
        return EsDocumentoProveedor(config)
            ? DocumentoConfig.PedidoProveedor
            : DocumentoConfig.PedidoCliente;
    }

    /// <summary>
    /// Builds an invoice configuration whose table and number column depend on the side:
    /// ComFacturas with NOrden for suppliers, VenFacturas with NumFactura for clients. It is used
    /// only to number the invoice made from an albarán.
    /// </summary>
    private static DocumentoConfig CrearConfigFacturaDesdeAlbaran(DocumentoConfig config)
    {
        var proveedor = EsDocumentoProveedor(config);
        return new DocumentoConfig
        {
            TipoDocumento = proveedor ? DocumentoTipo.FacturaProveedor : DocumentoTipo.FacturaCliente,
            TituloVentana = proveedor ? "Factura proveedor" : "Factura cliente",
            EtiquetaNumero = "Nº Factura",
            TextoTipoDocumento = proveedor ? "Factura Proveedor" : "Factura Cliente",
            TablaCabecera = proveedor ? "ComFacturas" : "VenFacturas",
            TablaLineas = string.Empty,
            CampoNumero = proveedor ? "NOrden" : "NumFactura",
            UsaCampoPedido = false,
            ValorPedido = false,
            MuestraFacturacion = false,
            BloquearSiFacturado = true,
            EsFactura = true
        };
    }

    /// <summary>
    /// Without a Secciones table or counter column, the result is one more than
    /// ObtenerMaximoNumeroCabecera gives for the document table.
    /// </summary>
    private static int ObtenerSiguienteNumeroDocumentoDesdeConexion(DbConnection connection, DocumentoConfig config, string seccion)
    {
        var tablaSecciones = ResolverTablaExistente(connection, "Secciones");
        if (string.IsNullOrWhiteSpace(tablaSecciones))
        {
            return ObtenerMaximoNumeroCabecera(connection, config) + 1;
        }

        var camposSecciones = ObtenerCamposTabla(connection, tablaSecciones);
        var campoNumeroSeccion = ResolverCampoNumeroSeccion(config, camposSecciones);
        if (campoNumeroSeccion is null)
        {
            return ObtenerMaximoNumeroCabecera(connection, config) + 1;
        }

        var campoId = ResolverCampoOpcional(camposSecciones, "Seccion", "Sección") ?? "Seccion";

        using var command = connection.CreateCommand();
        command.CommandText = DbEngineHelper.NumerarPlaceholders(
            ConTope(
            $"SELECT TOP 1 {C(campoNumeroSeccion)} FROM {C(tablaSecciones)} " +
            $"WHERE {C(campoId)} = ?", 1));
        int indiceParametro = 1;
        DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(indiceParametro++), string.IsNullOrWhiteSpace(seccion) ? "0" : seccion.Trim());

        // A positive counter is the starting point for the free-number search, which runs outside
        // any transaction; a missing, zero, negative or unparsable counter also falls back to the
        // highest number plus one.
        var value = command.ExecuteScalar();
        if (value is not null
            && value != DBNull.Value
            && int.TryParse(value.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var siguienteSeccion)
            && siguienteSeccion > 0)
        {
            return PrimerNumeroLibre(connection, null, config, seccion, siguienteSeccion);
        }

        return ObtenerMaximoNumeroCabecera(connection, config) + 1;
    }

    /// <summary>
    /// Devuelve el primer número libre en la tabla del documento (y en su
    /// sección, si la tabla la tiene) a partir de <paramref name="numeroPropuesto"/>,
    /// consultando dentro de <paramref name="transaction"/> si se indica.
    /// Si no se puede comprobar, hay un error o no aparece un hueco en 1000
    /// intentos, devuelve el número propuesto.
    /// </summary>
    private static int PrimerNumeroLibre(DbConnection connection, DbTransaction? transaction,
        DocumentoConfig config, string? seccion, int numeroPropuesto)
    {
        // Zero or negative proposals are returned as they are, without querying.
        if (numeroPropuesto <= 0)
        {
            return numeroPropuesto;
        }

        try
        {
            if (string.IsNullOrWhiteSpace(config.TablaCabecera))
            {
                return numeroPropuesto;
            }

            var tablaDocumento = ResolverTablaExistente(connection, config.TablaCabecera);
            if (string.IsNullOrWhiteSpace(tablaDocumento))
            {
                return numeroPropuesto;
            }

            var camposDocumento = ObtenerCamposTabla(connection, tablaDocumento);
            var campoNumeroDocumento = CampoNumeroCabecera(config);
            if (!camposDocumento.Contains(campoNumeroDocumento, StringComparer.OrdinalIgnoreCase))
            {
                return numeroPropuesto;
            }

            var campoSeccionDocumento = ResolverCampoOpcional(camposDocumento, "Seccion", "Sección");
            // A blank section is checked as "0", the same default used when reading and writing
            // the Secciones row.
            var seccionResuelta = string.IsNullOrWhiteSpace(seccion) ? "0" : seccion.Trim();

            var candidato = numeroPropuesto;
            // Example: proposed 10 with 10 and 11 already in the section returns 12; the first
            // candidate with no row is returned.
            for (var intento = 0; intento < 1000; intento++)
            {
                var whereExistente =
                    $"{DbEngineHelper.ExpresionTextoTolerante(campoNumeroDocumento)} = ?" +
                    (campoSeccionDocumento is null
                        ? ""
                        : $" AND {DbEngineHelper.ExpresionTextoTolerante(campoSeccionDocumento)} = ?");

                using var commandExistente = connection.CreateCommand();
                commandExistente.Transaction = transaction;
                commandExistente.CommandText = DbEngineHelper.NumerarPlaceholders(
                    ConTope($"SELECT TOP 1 {C(campoNumeroDocumento)} FROM {C(tablaDocumento)} WHERE {whereExistente}", 1));
                int indiceParametro = 1;
                DbEngineHelper.AgregarParametro(commandExistente, DbEngineHelper.NombreParametro(indiceParametro++),
                    candidato.ToString(CultureInfo.InvariantCulture));
                if (campoSeccionDocumento is not null)
                {
                    DbEngineHelper.AgregarParametro(commandExistente, DbEngineHelper.NombreParametro(indiceParametro++),
                        seccionResuelta);
                }

                var existente = commandExistente.ExecuteScalar();
                if (existente is null || existente == DBNull.Value)
                {
                    return candidato;
                }
                candidato += 1;
            }

            // After 1000 occupied candidates the original proposal is returned, not the last
            // candidate.
            return numeroPropuesto;
        }
        catch (Exception)
        {
            return numeroPropuesto;
        }
    }

    /// <summary>
    /// Moves the section counter to the header's number plus one, but only when that number is at
    /// or past the next free number computed from the current counter; a number below it leaves the
    /// counter untouched.
    /// </summary>
    private static void ActualizarNumeradorSeccionSiProcede(DbConnection connection, DocumentoConfig config, DocumentoCabecera cabecera)
    {
        var tablaSecciones = ResolverTablaExistente(connection, "Secciones");
        if (string.IsNullOrWhiteSpace(tablaSecciones) || cabecera.Numero <= 0)
        {
            return;
        }

        var camposSecciones = ObtenerCamposTabla(connection, tablaSecciones);
        var campoNumeroSeccion = ResolverCampoNumeroSeccion(config, camposSecciones);
        if (campoNumeroSeccion is null)
        {
            return;
        }

        var campoId = ResolverCampoOpcional(camposSecciones, "Seccion", "Sección") ?? "Seccion";
        // This reuses the read path, so occupied numbers are already skipped. Example: counter 10,
        // no rows from 10 on, header saved as 15, so the next number is 10, 15 is not below it,
        // and the counter becomes 16.
        var siguienteSeccion = ObtenerSiguienteNumeroDocumentoDesdeConexion(connection, config, cabecera.Seccion);
        if (cabecera.Numero < siguienteSeccion)
        {
            return;
        }

        using var command = connection.CreateCommand();
        // The update runs on the given connection with no transaction of its own.
        command.CommandText = DbEngineHelper.NumerarPlaceholders(
            $"UPDATE {C(tablaSecciones)} SET {C(campoNumeroSeccion)} = ? WHERE {C(campoId)} = ?");
        int indiceParametro = 1;
        DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(indiceParametro++), cabecera.Numero + 1);
        // A blank section updates the row for section "0", matching the default used when the
        // counter was read.
        DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(indiceParametro++), string.IsNullOrWhiteSpace(cabecera.Seccion) ? "0" : cabecera.Seccion.Trim());
        command.ExecuteNonQuery();
    }
}
