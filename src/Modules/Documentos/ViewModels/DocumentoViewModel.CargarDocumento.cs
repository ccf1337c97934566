/*
 * Loads an existing sales document into the view model: it copies the on-screen header onto a
 * header record, picks a header from the in-memory record list by number, section and customer,
 * and for saved documents reads the header and its lines straight from the company database.
 * CargarDocumentoExistenteInterno drives the database path: it decides whether the header already
 * on screen should be kept, optionally shows a matching in-memory record, loads the lines by
 * customer and number, overwrites the header properties from the database row, may restore the
 * captured header, and then switches to consult mode. The queries choose table and column names at
 * run time from lists of candidate names, and retry without the section filter when a filtered
 * query returns nothing. Errors while reading the header are swallowed so the screen keeps its
 * values, while errors while reading lines clear the lines and show a red warning.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolvaDor.Modules.Documentos.Models;
using SolvaDor.Modules.Documentos.Services;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Context;
using SolvaDor.Shared.Services;
using SolvaDor.Shared.ViewModels;

namespace SolvaDor.Modules.Documentos.ViewModels;

public partial class DocumentoViewModel : RegistroViewModelBase<DocumentoCabecera>
{
    /// <summary>
    /// Copies the screen-bound properties onto the given header. Blank warehouse, payment form,
    /// payment type, VAT code, country and transport agency take the runtime defaults; most other
    /// codes go through NullIfWhiteSpaceDocumento.
    /// </summary>
    private void ActualizarCabeceraDesdePantalla(DocumentoCabecera cabecera)
    {
        // The warehouse is never taken from blank screen text: a CodAlmacen of "  " is replaced by
        // the default warehouse code.
        cabecera.CodAlmacen = !string.IsNullOrWhiteSpace(CodAlmacen)
            ? CodAlmacen
            : SolvaDorRuntimeContext.ValoresDefecto.CodAlmacen;

        // ✅ FORZAR sección: la cabecera SIEMPRE debe tener sección
        if (string.IsNullOrWhiteSpace(cabecera.Seccion))
        cabecera.Seccion = SolvaDorRuntimeContext.ValoresDefecto.Seccion;

        cabecera.CodRepresentante = NullIfWhiteSpaceDocumento(CodRepresentante);
        cabecera.CodTecnico = NullIfWhiteSpaceDocumento(CodTecnico);
        cabecera.TipoTarifa = NullIfWhiteSpaceDocumento(TipoTarifa);
        cabecera.DescuentoEnLinea = NullIfWhiteSpaceDocumento(DescuentoEnLinea);
        cabecera.DescuentoComercial = NullIfWhiteSpaceDocumento(DescuentoComercial);
        cabecera.DescuentoPP = NullIfWhiteSpaceDocumento(DescuentoPP);
        // The default is chosen before NullIfWhiteSpaceDocumento runs, so it only sees a blank
        // value when the default itself is blank.
        cabecera.CodFormaPago = NullIfWhiteSpaceDocumento(
            !string.IsNullOrWhiteSpace(CodFormaPago)
                ? CodFormaPago
                : SolvaDorRuntimeContext.ValoresDefecto.CodFormaPago);

        cabecera.CodTipoPago = NullIfWhiteSpaceDocumento(
            !string.IsNullOrWhiteSpace(CodTipoPago)
                ? CodTipoPago
                : SolvaDorRuntimeContext.ValoresDefecto.CodTipoPago);

        cabecera.CodMoneda = NullIfWhiteSpaceDocumento(CodMoneda);
        cabecera.CodIva = NullIfWhiteSpaceDocumento(
            !string.IsNullOrWhiteSpace(CodIva)
                ? CodIva
                : SolvaDorRuntimeContext.ValoresDefecto.TipoIva);
        cabecera.CodDireccion = NullIfWhiteSpaceDocumento(CodDireccion);
        cabecera.CodDireccionEnvio = NullIfWhiteSpaceDocumento(CodDireccionEnvio);
        // Address fields are copied as they are, without trimming or NullIfWhiteSpaceDocumento, so
        // any whitespace typed on screen reaches the header unchanged.
        cabecera.Destinatario = Destinatario;
        cabecera.Direccion = Direccion;
        cabecera.CodPostal = CodPostal;
        cabecera.Provincia = Provincia;
        // Country falls back to the default but skips NullIfWhiteSpaceDocumento, unlike the
        // payment and VAT codes above.
        cabecera.CodPais = !string.IsNullOrWhiteSpace(CodPais)
            ? CodPais
            : SolvaDorRuntimeContext.ValoresDefecto.CodPais;

        cabecera.CodAgenciaTransporte = NullIfWhiteSpaceDocumento(
            !string.IsNullOrWhiteSpace(CodAgenciaTransporte)
                ? CodAgenciaTransporte
                : SolvaDorRuntimeContext.ValoresDefecto.CodAgencia);
        cabecera.TipoPortes = TipoPortes;
        cabecera.ImportePorte = ImportePorte;
        cabecera.Bultos = Bultos;
        cabecera.Peso = Peso;
        cabecera.Volumen = Volumen;
        cabecera.CodContacto = NullIfWhiteSpaceDocumento(CodContacto);
        // The screen property Observaciones maps onto the header property spelled Observacions.
        cabecera.Observacions = Observaciones;
        cabecera.Comunitario = Comunitario;
        cabecera.SujetoPasivo = SujetoPasivo;
        cabecera.Rectificativa = Rectificativa;
        cabecera.ACuenta = ACuenta; 
        cabecera.AsientoAC = AsientoAC;
        cabecera.FechaAC = FechaAC;
        // Any null result here is turned into an empty string, so these two related-document
        // fields are never null on the header.
        cabecera.CliProRelacionadoEC = NullIfWhiteSpaceDocumento(CliProRelacionadoEC) ?? string.Empty;
        cabecera.DocRelacionadoEC = NullIfWhiteSpaceDocumento(DocRelacionadoEC) ?? string.Empty;
        // A null description becomes an empty string, and surrounding spaces are removed.
        cabecera.DescripcionOperacion = (DescripcionOperacion ?? string.Empty).Trim();
        cabecera.RetencionGarantia = RetencionGarantia;
        cabecera.PorCientoRetenGarantia = PorcentajeRetencionGarantia;
        // The header total is whatever TotalDocumento holds on screen at the moment of the call.
        cabecera.Total = TotalDocumento;
    }
    /// <summary>
    /// Overload that filters by the customer currently on screen, trimmed, or by no customer when
    /// it is null.
    /// </summary>
    public void CargarDocumento(string tipo, string seccion, string numero)
    {
        var codCliente = (CodCliente ?? string.Empty).Trim();
        CargarDocumento(tipo, seccion, numero, codCliente);
    }

    /// <summary>
    /// Selects a header from Registros and shows it. It does nothing when the number is blank or
    /// nothing matches, and it does not use tipo in the search.
    /// </summary>
    public void CargarDocumento(string tipo, string seccion, string numero, string codCliente)
    {
        if (string.IsNullOrWhiteSpace(numero))
            return;

        var numeroBuscado = numero.Trim();
        var seccionBuscada = (seccion ?? string.Empty).Trim();
        var clienteBuscado = (codCliente ?? string.Empty).Trim();

        // First pass: the number is compared as text with Numero.ToString(), ignoring case. A
        // blank section or customer matches any value.
        var registro = Registros.FirstOrDefault(c =>
            string.Equals(c.Numero.ToString(), numeroBuscado, StringComparison.OrdinalIgnoreCase)
            && (string.IsNullOrWhiteSpace(seccionBuscada)
                || string.Equals(
                        c.Seccion?.Trim() ?? string.Empty,
                        seccionBuscada,
                        StringComparison.OrdinalIgnoreCase))
            && (string.IsNullOrWhiteSpace(clienteBuscado)
                || string.Equals(
                        c.CodCliente?.Trim() ?? string.Empty,
                        clienteBuscado,
                        StringComparison.OrdinalIgnoreCase)));

        if (registro == null && string.IsNullOrWhiteSpace(clienteBuscado))
        {
            registro = Registros.FirstOrDefault(c =>
                string.Equals(c.Numero.ToString(), numeroBuscado, StringComparison.OrdinalIgnoreCase)
                && (string.IsNullOrWhiteSpace(seccionBuscada)
                    || string.Equals(
                            c.Seccion?.Trim() ?? string.Empty,
                            seccionBuscada,
                            StringComparison.OrdinalIgnoreCase)));
        }

        // When no customer was requested, this last pass drops the section filter too. For
        // example, number "15" with section "B" then takes the first record numbered 15 in any
        // section. When a customer was given, no relaxed pass runs and a mismatch leaves the
        // screen unchanged.
        if (registro == null && string.IsNullOrWhiteSpace(clienteBuscado))
        {
            registro = Registros.FirstOrDefault(c =>
                string.Equals(c.Numero.ToString(), numeroBuscado, StringComparison.OrdinalIgnoreCase));
        }

        if (registro == null)
        {
            return;
        }

        var cabecera = registro;
        // Moves the navigation index to the found record so later next and previous steps continue
        // from it.
        var idx = Registros.IndexOf(cabecera);
        if (idx >= 0)
            IndiceActual = idx;

        MostrarRegistro(cabecera);
        // The position changed outside normal navigation, so the record counter bindings are
        // refreshed by hand.
        OnPropertyChanged(nameof(RegistroActualNumero));
        OnPropertyChanged(nameof(TotalRegistros));
    }

    /// <summary>
    /// Restricts the search to one customer's documents taken from RegistrosOriginales. A blank
    /// customer, or a customer with no documents, falls back to searching the current list.
    /// </summary>
    public void CargarDocumentoDeCliente(string tipo, string seccion, string numero, string codCliente)
    {
        if (string.IsNullOrWhiteSpace(codCliente))
        {
            CargarDocumento(tipo, seccion, numero, codCliente);
            return;
        }

        var clienteBuscado = codCliente.Trim();
        var docsCliente = RegistrosOriginales
            .Where(c => string.Equals(c.CodCliente?.Trim() ?? string.Empty, clienteBuscado, StringComparison.OrdinalIgnoreCase))
            .ToList();

        if (docsCliente.Count == 0)
        {
            CargarDocumento(tipo, seccion, numero, codCliente);
            return;
        }

        // The customer's documents are loaded without showing a record before the search runs, so
        // the only record shown is the one CargarDocumento picks.
        CargarRegistrosSinMostrar(docsCliente);
        CargarDocumento(tipo, seccion, numero, codCliente);
    }

    /// <summary>
    /// Builds the company connection used by both the header and line queries. Each caller opens
    /// and disposes its own instance.
    /// </summary>
    private static System.Data.Common.DbConnection CrearConexionLineas()
{
    return SolvaDor.Shared.Services.AppSession.CrearConexionEmpresa();
}

public void CargarDocumentoExistente(string tipo, string seccion, string numero, string codCliente)
{
        CargarDocumentoExistenteInterno(tipo, seccion, numero, codCliente);
}

/// <summary>
/// The customer is read from this view model through FirstStringDocumentoExistente, using the
/// candidate names CodCliente, CodigoCliente and Cliente.
/// </summary>
public void CargarDocumentoExistente(string tipo, string seccion, string numero)
{
    var codCliente = FirstStringDocumentoExistente(this, "CodCliente", "CodigoCliente", "Cliente");
    CargarDocumentoExistenteInterno(tipo, seccion, numero, codCliente);
}

public void CargarDocumentoExistente(string seccion, string numero)
{
    // The type is obtained from ObtenerTipoDocumentoDesdeConfigOuTitulo, because this overload
    // receives no type.
    var tipo = ObtenerTipoDocumentoDesdeConfigOuTitulo();
    var codCliente = FirstStringDocumentoExistente(this, "CodCliente", "CodigoCliente", "Cliente");
    CargarDocumentoExistenteInterno(tipo, seccion, numero, codCliente);
}

/// <summary>
/// Compatibilidad mínima para llamadas con solo número.
/// </summary>
public void CargarDocumentoExistente(string numero)
{
    var tipo = ObtenerTipoDocumentoDesdeConfigOuTitulo();
    // The section and customer are taken from what the view model currently holds, so the call
    // uses the key already on screen.
    var seccion = FirstStringDocumentoExistente(this, "Seccion", "CodigoSeccion");
    var codCliente = FirstStringDocumentoExistente(this, "CodCliente", "CodigoCliente", "Cliente");
    CargarDocumentoExistenteInterno(tipo, seccion, numero, codCliente);
}

/// <summary>
/// Decides whether a document number means "no saved document". Blank and "000" give true, "12"
/// gives false, and text that parses in neither culture, such as "A1", gives false.
/// </summary>
private static bool EsNumeroDocumentoCero(string? value)
{
    if (string.IsNullOrWhiteSpace(value))
        return true;

    // Invariant-culture parsing is tried first. Current-culture decimal parsing is the last chance
    // for numbers written with local separators.
    if (int.TryParse(value.Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var intValue))
        return intValue == 0;

    if (decimal.TryParse(value.Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var decimalValue))
        return decimalValue == 0m;

    return decimal.TryParse(value.Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out decimalValue) && decimalValue == 0m;
}

/// <summary>
/// Captures the visible header, each field read from the first matching candidate property, so it
/// can be compared with the request and put back after the database load overwrites it.
/// </summary>
private DocumentoViewModel.CabeceraDocumentoSnapshot CapturarCabeceraVisible()
{
    return new DocumentoViewModel.CabeceraDocumentoSnapshot(
        FirstStringDocumentoExistente(this, "CodCliente", "CodigoCliente", "Cliente"),
        FirstStringDocumentoExistente(this, "NombreCliente", "Nombre", "RazonSocial"),
        FirstStringDocumentoExistente(this, "NumeroDocumento", "Numero", "NumAlbaran", "NumDocumento"),
        FirstStringDocumentoExistente(this, "Fecha", "FechaDocumento", "FechaAlbaran"),
        FirstStringDocumentoExistente(this, "Seccion", "Sección", "SecciÃ³n", "CodigoSeccion"),
        FirstStringDocumentoExistente(this, "Referencia", "Ref", "ReferenciaCliente"),
        FirstStringDocumentoExistente(this, "TextoTipoDocumento", "TipoDocumento")
    );
}

/// <summary>
/// True only when the screen number equals the requested number, trimmed and ignoring case, and the
/// customer and section also agree; a blank requested customer or section counts as agreement. For
/// example, screen "15", section "a" and request "15", no customer, section "A" give true. A blank
/// number on either side gives false.
/// </summary>
private static bool CabeceraVisibleCoincideConSolicitud(
    DocumentoViewModel.CabeceraDocumentoSnapshot snapshot,
    string? codCliente,
    string? seccion,
    string? numero)
{
    if (string.IsNullOrWhiteSpace(snapshot.NumeroDocumento) || string.IsNullOrWhiteSpace(numero))
        return false;

    var mismoNumero = string.Equals(
        snapshot.NumeroDocumento.Trim(),
        numero.Trim(),
        System.StringComparison.OrdinalIgnoreCase);

    var mismoCliente = string.IsNullOrWhiteSpace(codCliente)
        || string.Equals(
            snapshot.CodCliente.Trim(),
            codCliente.Trim(),
            System.StringComparison.OrdinalIgnoreCase);

    var mismaSeccion = string.IsNullOrWhiteSpace(seccion)
        || string.Equals(
            snapshot.Seccion.Trim(),
            seccion.Trim(),
            System.StringComparison.OrdinalIgnoreCase);

    return mismoNumero && mismoCliente && mismaSeccion;
}

/// <summary>
/// Writes the snapshot back under the primary property names only, so a value captured under an
/// alternative name lands on the primary one.
/// </summary>
private void RestaurarCabeceraVisible(DocumentoViewModel.CabeceraDocumentoSnapshot snapshot)
{
    SetPropertyDocumentoExistente("CodCliente", snapshot.CodCliente);
    SetPropertyDocumentoExistente("NombreCliente", snapshot.NombreCliente);
    SetPropertyDocumentoExistente("NumeroDocumento", snapshot.NumeroDocumento);
    SetPropertyDocumentoExistente("Fecha", snapshot.Fecha);
    SetPropertyDocumentoExistente("Seccion", snapshot.Seccion);
    SetPropertyDocumentoExistente("Referencia", snapshot.Referencia);
    SetPropertyDocumentoExistente("TextoTipoDocumento", snapshot.TextoTipoDocumento);
}

/// <summary>
/// The order matters. The snapshot must be taken before any loading, because the record display and
/// the database header step both overwrite the header properties.
/// </summary>
private void CargarDocumentoExistenteInterno(string tipo, string seccion, string numero, string? codCliente)
{
    var tipoNormalizado = NormalizarTipoDocumentoLineas(tipo);
    ActivarBloqueoCabeceraDocumentoCliente(codCliente, seccion, numero);

    var cabeceraVisible = CapturarCabeceraVisible();
    // The screen has context only when it shows a customer and a non-zero number, that is, an
    // already saved document.
    var cabeceraVisibleTieneContexto =
        !string.IsNullOrWhiteSpace(cabeceraVisible.CodCliente)
        && !string.IsNullOrWhiteSpace(cabeceraVisible.NumeroDocumento)
        && !EsNumeroDocumentoCero(cabeceraVisible.NumeroDocumento);

    var cabeceraVisibleCoincideConSolicitud =
        CabeceraVisibleCoincideConSolicitud(cabeceraVisible, codCliente, seccion, numero);

    // The request is treated as incomplete when the customer or the number is missing or the
    // number is zero.
    var pedidoNuevoSinCliente = string.IsNullOrWhiteSpace(codCliente) || string.IsNullOrWhiteSpace(numero) || EsNumeroDocumentoCero(numero);
    // The visible header is kept when it shows a saved document and either matches the request or
    // the request lacks a usable key. For example, the screen shows customer C1, number 15, and
    // the request has number "0": the header is kept and loading continues with C1 and 15.
    var conservarCabeceraVisible = cabeceraVisibleTieneContexto && (cabeceraVisibleCoincideConSolicitud || pedidoNuevoSinCliente);

    if (conservarCabeceraVisible)
    {
        codCliente = cabeceraVisible.CodCliente;
        // The screen section replaces the requested one only when it is not blank.
        seccion = string.IsNullOrWhiteSpace(cabeceraVisible.Seccion)
            ? seccion
            : cabeceraVisible.Seccion;
        numero = cabeceraVisible.NumeroDocumento;
    }

    // When the visible header is kept, no in-memory record is searched or shown; only the lines
    // and the database header are reloaded.
    var registro = conservarCabeceraVisible
        ? null
        : BuscarRegistroExistentePorClave(tipoNormalizado, codCliente, seccion, numero);

    // These number values come from the request and are replaced below when a record is found.
    var numeroValues = ResolverValoresNumero(numero);

    if (registro != null)
    {
        // Non-blank values from the found record take precedence over the request, so the lines
        // are looked up with the record's own key.
        var codClienteRegistro = FirstStringDocumentoExistente(registro, "CodCliente", "CodigoCliente", "Cliente");
        var seccionRegistro = FirstStringDocumentoExistente(registro, "Seccion", "Sección", "SecciÃ³n", "CodigoSeccion");
        var numeroRegistro = ObtenerNumeroDocumentoDeCabecera(registro, tipoNormalizado, numero);

        if (!string.IsNullOrWhiteSpace(codClienteRegistro))
            codCliente = codClienteRegistro;

        if (!string.IsNullOrWhiteSpace(seccionRegistro))
            seccion = seccionRegistro;

        if (!string.IsNullOrWhiteSpace(numeroRegistro))
            numero = numeroRegistro;

        // For Albaran the number is used as one trimmed text value. The other types use the values
        // ObtenerValoresNumeroDesdeCabecera derives from the record.
        numeroValues = tipoNormalizado == "Albaran"
            ? new object[] { numero.Trim() }
            : ObtenerValoresNumeroDesdeCabecera(registro, numero);

        InvocarMostrarRegistroExistente(registro);
    }

    // Lines are loaded first, then the header is forced from the database, and then the snapshot
    // may be restored. When the header is kept, the restored visible values therefore win over the
    // database row.
    CargarLineasCorrectasPorClave(tipoNormalizado, codCliente, numeroValues, seccion);

    ForzarCabeceraExactaDesdeAccess(tipoNormalizado, codCliente, seccion, numero);

    if (conservarCabeceraVisible && cabeceraVisibleTieneContexto)
        RestaurarCabeceraVisible(cabeceraVisible);

    ForzarModoConsultaDocumentoExistente();
}

/// <summary>
/// Reads one header row straight from the database and overwrites the header properties with it. It
/// returns without changes when type, customer or number is blank, when no header table, customer
/// column or number column is found, when no row matches, or on any error.
/// </summary>
private void ForzarCabeceraExactaDesdeAccess(string tipo, string? codCliente, string? seccion, string numero)
    {
        if (string.IsNullOrWhiteSpace(tipo) || string.IsNullOrWhiteSpace(codCliente) || string.IsNullOrWhiteSpace(numero))
            return;

        try
        {
            using var connection = CrearConexionLineas();
            connection.Open();

            // Pedido and Presupuesto share VenPrev and are told apart by the order-flag column
            // further down. An unknown type yields an empty candidate list.
            var tablas = tipo switch
            {
                "Albaran" => new[] { "VenAlba" },
                "Pedido" => new[] { "VenPrev" },
                "Presupuesto" => new[] { "VenPrev" },
                "Factura" => new[] { "VenFacturas", "VenFact", "VenFactura" },
                _ => Array.Empty<string>()
            };

            var tablaCabecera = ResolverTablaExistente(connection, tablas);
            if (string.IsNullOrWhiteSpace(tablaCabecera))
                return;

            var camposCabecera = ObtenerCamposLineas(connection, tablaCabecera);
            var campoCliente = ResolverCampoOpcionalLineas(camposCabecera, "CodCliente", "CodigoCliente", "Cliente");
            var campoSeccion = ResolverCampoOpcionalLineas(camposCabecera, "Seccion", "SecciÃ³n", "CodigoSeccion");

            if (campoCliente == null)
                return;

            var camposNumero = tipo switch
            {
                "Albaran" => new[] { "NumAlbaran", "NumAlbarÃ¡n", "NAlbaran", "Numero", "NumDoc" },
                "Pedido" => new[] { "NumPedido", "Numero", "NumDoc", "NumPrev", "NumPresupuesto" },
                "Presupuesto" => new[] { "NumPresupuesto", "NumPrev", "Numero", "NumDoc", "NumPedido" },
                "Factura" => new[] { "NumFactura", "NFactura", "Factura", "Numero", "NumDoc" },
                _ => new[] { "Numero", "NumDoc" }
            };

            // Only the candidate number columns present in the table are kept, in the listed order
            // and without case-insensitive duplicates. When none remain, nothing is queried.
            camposNumero = camposNumero
                .Where(camposCabecera.Contains)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();

            if (camposNumero.Length == 0)
                return;

            var numeroValues = ResolverValoresNumero(numero);

            // Column names are quoted with Comillas, and every value is bound through a positional
            // ? placeholder.
            var where = new List<string> { $"{DbEngineHelper.Comillas(campoCliente)} = ?" };
            var parametros = new List<object?> { codCliente.Trim() };

            if (campoSeccion != null && !string.IsNullOrWhiteSpace(seccion))
            {
                where.Add($"{DbEngineHelper.Comillas(campoSeccion)} = ?");
                parametros.Add(seccion.Trim());
            }

            // Every number column is compared with every number value and the comparisons are
            // joined with OR. Two columns and two values give four comparisons, and the parameters
            // must follow the same column-then-value order.
            var numeroWhere = "(" + string.Join(" OR ",
                camposNumero.SelectMany(f => numeroValues.Select(_ => $"{DbEngineHelper.ExpresionTextoTolerante(f)} = ?"))
            ) + ")";

            where.Add(numeroWhere);

            // This nested loop matches the SelectMany order above, because the placeholders are
            // positional.
            foreach (var _ in camposNumero)
                foreach (var value in numeroValues)
                    parametros.Add(value?.ToString()?.Trim() ?? string.Empty);

            // The flag value is true for Pedido and false for Presupuesto. It is added last to
            // match the last placeholder.
            var campoPedido = ResolverCampoOpcionalLineas(camposCabecera, "Pedido", "EsPedido", "TipoPedido");
            if (campoPedido != null && (tipo == "Pedido" || tipo == "Presupuesto"))
            {
                where.Add($"{DbEngineHelper.Comillas(campoPedido)} = ?");
                parametros.Add(tipo == "Pedido");
            }

            var sql = ConTope(
                $"SELECT TOP 1 * FROM {DbEngineHelper.Comillas(tablaCabecera)} WHERE {string.Join(" AND ", where)}",
                1);

            var rows = EjecutarLineas(connection, sql, parametros);

            // When the section filter found nothing, the query is retried without it. The clause
            // and parameter lists are rebuilt in the same order, and the order flag is kept.
            if (rows.Count == 0 && campoSeccion != null && !string.IsNullOrWhiteSpace(seccion))
            {
                where = new List<string>
                {
                    $"{DbEngineHelper.Comillas(campoCliente)} = ?",
                    numeroWhere
                };

                parametros = new List<object?> { codCliente.Trim() };

                foreach (var _ in camposNumero)
                    foreach (var value in numeroValues)
                        parametros.Add(value?.ToString()?.Trim() ?? string.Empty);

                if (campoPedido != null && (tipo == "Pedido" || tipo == "Presupuesto"))
                {
                    where.Add($"{DbEngineHelper.Comillas(campoPedido)} = ?");
                    parametros.Add(tipo == "Pedido");
                }

                sql = ConTope(
                    $"SELECT TOP 1 * FROM {DbEngineHelper.Comillas(tablaCabecera)} WHERE {string.Join(" AND ", where)}",
                    1);

                rows = EjecutarLineas(connection, sql, parametros);
            }

            var row = rows.FirstOrDefault();
            if (row is null)
                return;

            // Presupuesto uses FirstNonZero and checks Numero first; the other types use First
            // with their own column order.
            var numeroExacto = tipo switch
            {
                "Albaran" => First(row, "NumAlbaran", "NumAlbarÃ¡n", "NAlbaran", "Numero", "NumDoc"),
                "Pedido" => First(row, "NumPedido", "Numero", "NumDoc", "NumPrev", "NumPresupuesto"),
                "Presupuesto" => FirstNonZero(row, "Numero", "NumPresupuesto", "NumPrev", "NumDoc", "NumPedido"),
                "Factura" => First(row, "NumFactura", "NFactura", "Factura", "Numero", "NumDoc"),
                _ => First(row, "Numero", "NumDoc")
            };

            var nombreCliente = First(row, "NombreCliente", "NombreProveedor", "NombreFiscal", "RazonSocial", "Nombre", "Entidad");
            // When the row has no name column value, the name is looked up by code in the customer
            // or supplier table, chosen by ContextoEsProveedor.
            if (string.IsNullOrWhiteSpace(nombreCliente))
                nombreCliente = ResolverNombreClienteDesdeAccess(connection, codCliente, ContextoEsProveedor);
            var codClienteExacto = First(row, "CodCliente", "CodigoCliente", "Cliente");
            var fechaExacta = tipo switch
            {
                "Albaran" => First(row, "FechaAlbaran", "FAlbaran", "Fecha"),
                "Pedido" => First(row, "FechaPedido", "Fecha", "FechaPresupuesto"),
                "Presupuesto" => First(row, "FechaPresupuesto", "Fecha", "FechaPedido"),
                "Factura" => First(row, "FechaFactura", "FechaFact", "Fecha"),
                _ => First(row, "Fecha")
            };
            var seccionExacta = First(row, "Seccion", "SecciÃ³n", "CodigoSeccion");

            // When the row leaves customer or section blank, the requested values are used
            // instead.
            SetPropertyDocumentoExistente("CodCliente", string.IsNullOrWhiteSpace(codClienteExacto) ? codCliente : codClienteExacto);
            SetPropertyDocumentoExistente("NombreCliente", nombreCliente);
            SetPropertyDocumentoExistente("NumeroDocumento", numeroExacto);
            SetPropertyDocumentoExistente("Fecha", fechaExacta);
            SetPropertyDocumentoExistente("Seccion", string.IsNullOrWhiteSpace(seccionExacta) ? seccion : seccionExacta);
            SetPropertyDocumentoExistente("CodAlmacen", First(row, "CodAlmacen"));
            SetPropertyDocumentoExistente("CodRepresentante", First(row, "CodRepresentante"));
            SetPropertyDocumentoExistente("CodTecnico", First(row, "CodTecnico"));
            SetPropertyDocumentoExistente("CodFormaPago", First(row, "CodFormaPago"));
            SetPropertyDocumentoExistente("CodTipoPago", First(row, "CodTipoPago"));
            SetPropertyDocumentoExistente("CodMoneda", First(row, "CodMoneda"));
            SetPropertyDocumentoExistente("CodIva", First(row, "CodIva", "CodIVA"));
            SetPropertyDocumentoExistente("TipoTarifa", First(row, "TipoTarifa"));
            SetPropertyDocumentoExistente("DescuentoEnLinea", First(row, "DescuentoEnLinea"));
            SetPropertyDocumentoExistente("DescuentoComercial", First(row, "DescuentoComercial"));
            SetPropertyDocumentoExistente("DescuentoPP", First(row, "DescuentoPP"));
            // The total comes from the first of the Total, TotalDocumento and Importe columns.
            SetPropertyDocumentoExistente("TotalDocumento", First(row, "Total", "TotalDocumento", "Importe"));
            SetPropertyDocumentoExistente("Observaciones", First(row, "Observacions", "Observaciones"));
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Looks up a name by code in Clientes or Proveedores. It returns an empty string for a blank
    /// code, a missing table or column, no row, a database null, or any error.
    /// </summary>
    private static string? ResolverNombreClienteDesdeAccess(System.Data.Common.DbConnection connection, string? codCliente, bool esProveedor = false)
    {
        if (string.IsNullOrWhiteSpace(codCliente))
            return string.Empty;

        try
        {
            var tabla = ResolverTablaExistente(
                connection,
                new[] { esProveedor ? "Proveedores" : "Clientes" });

            if (string.IsNullOrWhiteSpace(tabla))
                return string.Empty;

            var columnas = ObtenerCamposLineas(connection, tabla);

            var campoCodigo = ResolverCampoOpcionalLineas(
                columnas, esProveedor ? "CodProveedor" : "CodCliente", "CodigoCliente", "Cliente", "Proveedor");

            // The supplier lookup prefers fiscal-name columns, and the customer lookup prefers
            // Nombre.
            var campoNombre = esProveedor
                ? ResolverCampoOpcionalLineas(
                    columnas,
                    "NombreFiscal", "RazonSocial", "Nombre", "NombreProveedor", "Entidad")
                : ResolverCampoOpcionalLineas(
                    columnas,
                    "Nombre", "NombreCliente", "RazonSocial", "NombreFiscal", "Entidad");

            if (campoCodigo == null || campoNombre == null)
                return string.Empty;

            using var command = connection.CreateCommand();
            // NumerarPlaceholders numbers the single ? placeholder so it matches the parameter
            // named by NombreParametro(1).
            command.CommandText = DbEngineHelper.NumerarPlaceholders(
                ConTope(
                    $"SELECT TOP 1 {DbEngineHelper.Comillas(campoNombre)} FROM {DbEngineHelper.Comillas(tabla)} WHERE {DbEngineHelper.Comillas(campoCodigo)} = ?",
                    1));

            DbEngineHelper.AgregarParametro(
                command,
                DbEngineHelper.NombreParametro(1),
                codCliente.Trim());

            var result = command.ExecuteScalar();
            return result is null || result == DBNull.Value
                ? string.Empty
                : result.ToString()?.Trim() ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

/// <summary>
/// Loads the lines for one key into the lines collection. It needs a customer and at least one
/// number value, and the table and number columns come from ResolverConfigLineas for the type.
/// </summary>
private void CargarLineasCorrectasPorClave(string tipo, string? codCliente, object[] numeroValues, string? seccion)
{
    if (string.IsNullOrWhiteSpace(codCliente) || numeroValues.Length == 0)
        return;

    var config = ResolverConfigLineas(tipo);
    if (config.TablasCandidatas.Length == 0)
        return;

    try
    {
        using var connection = CrearConexionLineas();
        connection.Open();

        var tabla = ResolverTablaExistente(connection, config.TablasCandidatas);
        if (string.IsNullOrWhiteSpace(tabla))
            return;

        var campos = ObtenerCamposLineas(connection, tabla);
        var campoCliente = ResolverCampoOpcionalLineas(campos, "CodCliente", "CodigoCliente", "Cliente");
        var campoSeccion = ResolverCampoOpcionalLineas(campos, "Seccion", "SecciÃ³n", "CodigoSeccion");
        var campoLinea = ResolverCampoOpcionalLineas(campos, "NumLinea", "Linea", "Numero");
        var camposNumero = ResolverCamposNumeroLineas(campos, config.NumeroCampos, tipo);

        // Without a customer column or any number column, the lines cannot be keyed, and the
        // collection is left as it was.
        if (campoCliente == null || camposNumero.Length == 0)
            return;

        var lineas = EjecutarConsultaLineasFlexible(
            connection,
            tabla,
            campoCliente,
            campoSeccion,
            campoLinea,
            camposNumero,
            codCliente,
            numeroValues,
            seccion);

        // When the section filter found nothing, the query is retried with no section column and
        // an empty section.
        if (lineas.Count == 0 && campoSeccion != null && !string.IsNullOrWhiteSpace(seccion))
        {
            lineas = EjecutarConsultaLineasFlexible(
                connection,
                tabla,
                campoCliente,
                null,
                campoLinea,
                camposNumero,
                codCliente,
                numeroValues,
                string.Empty);
        }

        // For Presupuesto only, a broader query runs as a last attempt.
        if (lineas.Count == 0 && tipo == "Presupuesto")
            lineas = EjecutarConsultaPresupuestoAmplia(connection, tabla, campoCliente, campoSeccion, campoLinea, campos, codCliente, numeroValues, seccion);
        // When still nothing is found, DiagnosticarLineasPorNumero runs, and the empty result is
        // then applied below.
        if (lineas.Count == 0)
            DiagnosticarLineasPorNumero(connection, tabla, campoLinea, camposNumero, numeroValues);

        // The line collection is replaced even when no lines were found, which clears lines from a
        // previous document. A failed connection or query also clears them and shows the error.
        ReemplazarColeccionLineas(lineas);
    }
    catch (Exception ex)
    {
        // On failure the lines are cleared and the error text from CrearMensajeErrorDocumento is
        // shown in red.
        ReemplazarColeccionLineas(new List<Dictionary<string, object?>>());
        ArticuloAviso = "Error cargando las líneas del documento: " + CrearMensajeErrorDocumento(ex);
        ArticuloAvisoColor = "#C00000";
    }
}

}
