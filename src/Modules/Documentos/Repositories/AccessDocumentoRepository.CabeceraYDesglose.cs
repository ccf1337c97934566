/*
 * Writes document header rows in the tables that a DocumentoConfig names, adapting to whatever
 * columns each table actually has. Each write method opens its own connection, reads the table's
 * column set and resolves the party and number columns. It then gathers column/value pairs into
 * parallel lists and builds a WHERE on the party code and the document number. The "?"
 * placeholders are numbered in one pass and bound in order: SET values first, then WHERE values.
 * The VAT breakdown is computed from the lines by an external calculator and written through the
 * same update as the gross total, while separate updates record the origin order and the payment
 * on account.
 */
using System.Data.Common;
using System.Globalization;
using SolvaDor.Modules.Documentos.Models;
using SolvaDor.Modules.Documentos.Services;
using SolvaDor.Shared.Data;

namespace SolvaDor.Modules.Documentos.Repositories;

public partial class AccessDocumentoRepository : IDocumentoRepository
{
    /// <summary>
    /// Comprueba que la clave natural de la factura (los filtros de <paramref name="where"/>)
    /// identifica exactamente una cabecera. Si no hay ninguna o hay varias, aborta con un mensaje
    /// que explica el motivo y no se modifica nada.
    /// </summary>
    private static void VerificarFacturaUnica(
        DbConnection connection,
        DocumentoConfig config,
        DocumentoCabecera cabecera,
        List<string> where,
        List<object?> whereValues)
    {
        // Counts the headers matched by the caller's WHERE fragments joined with AND. Values must
        // be bound in the same order as whereValues so that each one lands on its numbered
        // placeholder.
        using var cmd = connection.CreateCommand();
        cmd.CommandText = DbEngineHelper.NumerarPlaceholders(
            $"SELECT COUNT(*) FROM {C(config.TablaCabecera)} WHERE {string.Join(" AND ", where)}");
        // Parameter numbering starts at 1 and null values are bound as DBNull.Value.
        var indice = 1;
        foreach (var valor in whereValues)
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(indice++), valor ?? DBNull.Value);

        // A null scalar counts as zero matches. Exactly one match returns quietly, so a caller can
        // run this check before any write and rely on touching a single row.
        var coincidencias = Convert.ToInt32(cmd.ExecuteScalar() ?? 0, CultureInfo.InvariantCulture);
        if (coincidencias == 1) return;

        // Builds the human description used in both errors. For example, Numero 7, CodCliente
        // "C1", Seccion "A" and Rectificativa true give "la factura nº 7 del cliente/proveedor C1,
        // sección A (rectificativa)".
        string identificacion =
            $"la factura nº {cabecera.Numero} del cliente/proveedor {cabecera.CodCliente}, " +
            $"sección {cabecera.Seccion}" + (cabecera.Rectificativa ? " (rectificativa)" : "");

        // With no match the message explains that headers are never created from this path.
        if (coincidencias == 0)
            throw new InvalidOperationException(
                $"No se encuentra {identificacion} en la base de datos, así que no se ha guardado nada. " +
                $"Las facturas no se crean desde esta ventana: se crean al facturar albaranes o con Factura directa.");

        // Two or more matches, for example 2, abort before anything is written, because the key
        // alone cannot tell which row to change.
        throw new InvalidOperationException(
            $"Hay {coincidencias} facturas que coinciden con {identificacion}, " +
            $"así que no se ha guardado nada para no modificar la que no es. " +
            $"Revisa la numeración de esa sección.");
    }

    /// <summary>
    /// The configured number column is passed first to ResolverCampoOpcional, followed by the usual
    /// number column spellings. A null result means none was resolved; the exception then lists the
    /// table, the preferred name and all columns sorted alphabetically, to help diagnose the table
    /// layout.
    /// </summary>
    private static string ResolverCampoNumeroCabeceraParaGuardar(HashSet<string> campos, DocumentoConfig config)
    {
        var preferido = CampoNumeroCabecera(config);

        var campo = ResolverCampoOpcional(
            campos,
            preferido,
            "Numero",
            "NumPresupuesto",
            "NumPrev",
            "Presupuesto",
            "NumPedido",
            "NumDoc",
            "NumAlbaran",
            "NAlbaran",
            "NumFactura",
            "NFactura");

        if (campo == null)
            throw new InvalidOperationException(
                $"No se ha encontrado campo número en la cabecera. " +
                $"Tabla={config.TablaCabecera}, CampoPreferido={preferido}, Campos={string.Join(", ", campos.OrderBy(c => c))}");

        return campo;
    }

    /// <summary>
    /// Inserts one header row using only names resolved against the table's column set. A sales
    /// invoice is rejected before anything else runs, while purchase invoices
    /// (EsDocumentoProveedor) and other document types pass. Passing a transaction makes the insert
    /// part of the caller's unit of work.
    /// </summary>
    private static void InsertarCabeceraFisica(
        DbConnection connection,
        DocumentoConfig config,
        HashSet<string> campos,
        string campoTercero,
        string campoNumero,
        DocumentoCabecera cabecera,
        DbTransaction? transaction = null)
    {
        // Una factura de venta sólo se emite por los caminos que le asignan su número oficial.
        if (config.EsFactura && !EsDocumentoProveedor(config))
            throw new InvalidOperationException(
                "Una factura de venta no se crea guardando o copiando su cabecera: se emite " +
                "facturando un albarán, con una factura directa, una rectificativa o una " +
                "sustitutiva, que son los caminos que le dan su número oficial y su registro de " +
                "VERI*FACTU.");

        // columnas and valores are parallel lists: the i-th value is bound to the i-th
        // placeholder, which sits under the i-th column, so every call must add to both lists
        // together.
        var columnas = new List<string>();
        var valores = new List<object?>();

        // The party code and the number go first under the resolved column names. The number can
        // be offered again below under names specific to the document type.
        AddInsertIfExists(campos, columnas, valores, campoTercero, cabecera.CodCliente);
        AddInsertIfExists(campos, columnas, valores, campoNumero, cabecera.Numero);

        // El número se rellena también en las columnas propias del tipo de documento, que se
        // deduce de la configuración (tipo, tabla, campo, etiqueta y títulos).
        {
            // Merges every descriptive setting into one lower-case text and strips accented
            // vowels, so "Albarán" and "albaran" both contain "albar". Null settings become empty
            // strings, so a missing title does not break the match.
            var tipoColumna = (config.TipoDocumento
                + " " + (config.TablaCabecera ?? "")
                + " " + (config.CampoNumero ?? "")
                + " " + (config.EtiquetaNumero ?? "")
                + " " + (config.TituloVentana ?? "")
                + " " + (config.TextoTipoDocumento ?? ""))
                .ToLowerInvariant()
                .Replace("á", "a").Replace("é", "e").Replace("í", "i").Replace("ó", "o").Replace("ú", "u");

            // Precedence rules: albaran and factura are tested independently, pedido counts only
            // when neither matched, and presupuesto (also recognised by "prev") only when none of
            // the other three matched. For example, a title "Pedido a albarán" contains both
            // "pedido" and "albar", so esAlbaran is true and esPedido is false.
            bool esAlbaran = tipoColumna.Contains("albar");
            bool esFactura = tipoColumna.Contains("fact");
            bool esPedido = tipoColumna.Contains("pedido") && !esAlbaran && !esFactura;
            bool esPresupuesto = (tipoColumna.Contains("presup") || tipoColumna.Contains("prev"))
                && !esPedido && !esAlbaran && !esFactura;

            // Numero is offered for every document type, whatever the resolved campoNumero is.
            AddInsertIfExists(campos, columnas, valores, "Numero", cabecera.Numero);

            // When the text matches both albaran and factura, this branch wins because it is
            // tested first.
            if (esAlbaran)
            {
                AddInsertIfExists(campos, columnas, valores, "NumAlbaran", cabecera.Numero);
                AddInsertIfExists(campos, columnas, valores, "NAlbaran", cabecera.Numero);
                AddInsertIfExists(campos, columnas, valores, "NumDoc", cabecera.NumDoc);
            }
            else if (esFactura)
            {
                AddInsertIfExists(campos, columnas, valores, "NumFactura", cabecera.Numero);
                AddInsertIfExists(campos, columnas, valores, "NFactura", cabecera.Numero);
                AddInsertIfExists(campos, columnas, valores, "NumDoc", cabecera.NumDoc);
            }
            else if (esPedido)
            {
                AddInsertIfExists(campos, columnas, valores, "NumPedido", cabecera.Numero);
                AddInsertIfExists(campos, columnas, valores, "NumDoc", cabecera.NumDoc);
            }
            else if (esPresupuesto)
            {
                AddInsertIfExists(campos, columnas, valores, "NumPresupuesto", cabecera.Numero);
                AddInsertIfExists(campos, columnas, valores, "NumPrev", cabecera.Numero);
                AddInsertIfExists(campos, columnas, valores, "Presupuesto", cabecera.Numero);
                AddInsertIfExists(campos, columnas, valores, "NumDoc", cabecera.NumDoc);
            }
            else
            {
                // A type that matches none of the keywords gets only NumDoc besides the generic
                // number.
                AddInsertIfExists(campos, columnas, valores, "NumDoc", cabecera.NumDoc);
            }
        }
        AddInsertIfExists(campos, columnas, valores, "Seccion", cabecera.Seccion);
        // The date column is the first resolved candidate from ResolverCampoFechaCabecera. The
        // text date becomes a DateTime when it parses, NULL when blank, and trimmed text
        // otherwise.
        AddInsertIfExists(campos, columnas, valores, ResolverCampoFechaCabecera(campos), ParseDateOrText(cabecera.Fecha));

        AddInsertIfExists(campos, columnas, valores, "NombreCliente", cabecera.NombreCliente);
        // The same name value is offered to both the customer and supplier name columns, so one
        // header model serves sales and purchase tables alike.
        AddInsertIfExists(campos, columnas, valores, "NombreProveedor", cabecera.NombreCliente);
        AddInsertIfExists(campos, columnas, valores, "CodAlmacen", cabecera.CodAlmacen);
        AddInsertIfExists(campos, columnas, valores, "CodRepresentante", cabecera.CodRepresentante);
        AddInsertIfExists(campos, columnas, valores, "CodTecnico", cabecera.CodTecnico);

        AddInsertIfExists(campos, columnas, valores, "TipoTarifa", cabecera.TipoTarifa);
        AddInsertIfExists(campos, columnas, valores, "DescuentoEnLinea", cabecera.DescuentoEnLinea);
        AddInsertIfExists(campos, columnas, valores, "DescuentoComercial", cabecera.DescuentoComercial);
        // Fields held as text but stored as numbers go through ParseNumberOrDbNull; the remaining
        // fields are passed as they are.
        AddInsertIfExists(campos, columnas, valores, "DescuentoPP", ParseNumberOrDbNull(cabecera.DescuentoPP));

        AddInsertIfExists(campos, columnas, valores, "CodFormaPago", cabecera.CodFormaPago);
        AddInsertIfExists(campos, columnas, valores, "CodTipoPago", cabecera.CodTipoPago);
        AddInsertIfExists(campos, columnas, valores, "CodMoneda", cabecera.CodMoneda);
        AddInsertIfExists(campos, columnas, valores, "CodIva", cabecera.CodIva);

        AddInsertIfExists(campos, columnas, valores, "CodDireccion", cabecera.CodDireccion);
        AddInsertIfExists(campos, columnas, valores, "CodDireccionEnvio", cabecera.CodDireccionEnvio);
        AddInsertIfExists(campos, columnas, valores, "Destinatario", cabecera.Destinatario);
        AddInsertIfExists(campos, columnas, valores, "Direccion", cabecera.Direccion);
        // The postcode and the country each come with two alternative column spellings.
        AddInsertIfExistsAny(campos, columnas, valores, cabecera.CodPostal, "CodPostal", "CodigoPostal");
        AddInsertIfExists(campos, columnas, valores, "Provincia", cabecera.Provincia);
        AddInsertIfExistsAny(campos, columnas, valores, cabecera.CodPais, "CodPais", "Pais");

        AddInsertIfExists(campos, columnas, valores, "CodAgenciaTransporte", cabecera.CodAgenciaTransporte);
        AddInsertIfExists(campos, columnas, valores, "TipoPortes", cabecera.TipoPortes);
        AddInsertIfExists(campos, columnas, valores, "ImportePorte", ParseNumberOrDbNull(cabecera.ImportePorte));

        AddInsertIfExists(campos, columnas, valores, "Bultos", ParseNumberOrDbNull(cabecera.Bultos));
        AddInsertIfExists(campos, columnas, valores, "Peso", ParseNumberOrDbNull(cabecera.Peso));
        AddInsertIfExists(campos, columnas, valores, "Volumen", ParseNumberOrDbNull(cabecera.Volumen));

        AddInsertIfExists(campos, columnas, valores, "CodContacto", cabecera.CodContacto);
        // The single observations value is offered under three column spellings.
        AddInsertIfExists(campos, columnas, valores, "Observacions", cabecera.Observacions);
        AddInsertIfExists(campos, columnas, valores, "Observaciones", cabecera.Observacions);
        AddInsertIfExists(campos, columnas, valores, "Observaciones1", cabecera.Observacions);

        AddInsertIfExists(campos, columnas, valores, "RetencionGarantia", cabecera.RetencionGarantia);
        AddInsertIfExists(campos, columnas, valores, "PorCientoRetenGarantia", ParseNumberOrDbNull(cabecera.PorCientoRetenGarantia));

        AddInsertIfExists(campos, columnas, valores, "Comunitario", cabecera.Comunitario);
        AddInsertIfExists(campos, columnas, valores, "ExtraComunitario", cabecera.ExtraComunitario);
        AddInsertIfExists(campos, columnas, valores, "SujetoPasivo", cabecera.SujetoPasivo);
        AddInsertIfExists(campos, columnas, valores, CampoDescripcionOperacionFactura, cabecera.DescripcionOperacion);
        AddInsertIfExists(campos, columnas, valores, "Rectificativa", cabecera.Rectificativa);
        AddInsertIfExists(campos, columnas, valores, "CliProRelacionadoEC", cabecera.CliProRelacionadoEC);
        AddInsertIfExists(campos, columnas, valores, "DocRelacionadoEC", cabecera.DocRelacionadoEC);

        // The total is parsed once and offered to both Total and TotalBruto.
        AddInsertIfExistsEnTodosLosQueHaya(campos, columnas, valores, ParseNumberOrDbNull(cabecera.Total), "Total", "TotalBruto");

        // Marca de pedido según la configuración del documento, en todas las columnas que la recojan.
        var valorPedido = ResolverValorPedidoParaGuardar(config);
        // The order flag is written only when the configuration yields a value, under the
        // configured column and the two common spellings.
        if (valorPedido.HasValue)
        {
            AddInsertIfExists(campos, columnas, valores, config.CampoPedido, valorPedido.Value);
            AddInsertIfExists(campos, columnas, valores, "Pedido", valorPedido.Value);
            AddInsertIfExists(campos, columnas, valores, "EsPedido", valorPedido.Value);
        }

        // The finished column list goes to ValidarSinCamposDuplicados before any SQL is built. For
        // example, config.CampoPedido equal to "Pedido" would place the same name in the list
        // twice.
        ValidarSinCamposDuplicados(columnas, "INSERT cabecera documento");

        // One "?" is emitted per collected column, so the count always equals valores.Count.
        var placeholders = string.Join(", ", columnas.Select(_ => "?"));
        // ComprobarQueSePuedeCrear runs after the columns are gathered but before any command
        // exists, so if it throws nothing reaches the database.
        ComprobarQueSePuedeCrear(config, cabecera.CodCliente);
        var sql = $"INSERT INTO {C(config.TablaCabecera)} ({string.Join(", ", columnas)}) VALUES ({placeholders})";

        using var cmd = connection.CreateCommand();
        // When a transaction is given, the command joins it and the insert commits or rolls back
        // with the caller's other steps.
        if (transaction != null) cmd.Transaction = transaction;
        cmd.CommandText = DbEngineHelper.NumerarPlaceholders(sql);
        var indice = 1;
        foreach (var valor in valores)
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(indice++), valor ?? DBNull.Value);
        // The affected row count is not checked here.
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Takes the first resolved candidate in the listed order and falls back to "Fecha" when none
    /// is found.
    /// </summary>
    private static string ResolverCampoFechaCabecera(HashSet<string> campos)
    {
        return ResolverCampoOpcional(campos,
            "FechaAlbaran",
            "FAlbaran",
            "FechaPedido",
            "FechaPresupuesto",
            "FechaFactura",
            "Fecha") ?? "Fecha";
    }

    /// <summary>
    /// Valor a guardar en un campo monetario de la cabecera: un importe cero se guarda como NULL
    /// y el resto como número.
    /// </summary>
    private static object ImporteONulo(decimal valor)
    {
        // For example, 0m gives DBNull.Value and 12.50m gives the double 12.5. A zero percentage
        // or amount therefore leaves the column empty rather than storing 0.
        return valor == 0m ? (object)DBNull.Value : Convert.ToDouble(valor, CultureInfo.InvariantCulture);
    }

    private static object ParseDateOrText(string? value)
    {
        // Null, empty or whitespace input becomes NULL.
        if (string.IsNullOrWhiteSpace(value))
            return DBNull.Value;

        string[] formatos =
        {
            "dd/MM/yyyy",
            "d/M/yyyy",
            "yyyy-MM-dd"
        };

        // The exact day-first and ISO formats are tried first on the trimmed text. Single-digit
        // days and months are accepted through "d/M/yyyy".
        if (DateTime.TryParseExact(
            value.Trim(),
            formatos,
            CultureInfo.CurrentCulture,
            DateTimeStyles.None,
            out var fecha))
        {
            return fecha;
        }

        // The fallback uses the current culture's general parsing on the text as received.
        if (DateTime.TryParse(
            value,
            CultureInfo.CurrentCulture,
            DateTimeStyles.None,
            out fecha))
        {
            return fecha;
        }

        // Text that is not a date is stored trimmed, so a text column keeps what the user typed.
        return value.Trim();
    }

    public void ActualizarTotalBrutoCabecera(
        DocumentoConfig config,
        DocumentoCabecera cabecera,
        string? totalBruto)
    {
        // Same update without a VAT breakdown: only the total columns are set.
        ActualizarTotalBrutoCabecera(config, cabecera, totalBruto, null);
    }

    public void ActualizarTotalBrutoCabecera(
        DocumentoConfig config,
        DocumentoCabecera cabecera,
        string? totalBruto,
        TotalesDocumento? desglose)
    {
        // Invoices return before any connection is opened, so no totals are written for them
        // through this path.
        if (config.EsFactura)
            return;

        using var connection = CrearConexion();
        connection.Open();

        // The column set is read on every call, so each table's own layout decides which of the
        // names below are written.
        var campos = ObtenerCamposTabla(connection, config.TablaCabecera);
        var campoTercero = ResolverCampoTercero(campos);
        // An empty set of number columns stops the update later, because the row could not be
        // identified.
        var camposNumero = ResolverCamposNumeroBorrado(campos, CampoNumeroCabecera(config));

        var setCampos = new List<string>();
        var setValores = new List<object?>();

        // The gross total is offered to four total column spellings.
        var totalBrutoParsed = ParseNumberOrDbNull(totalBruto);
        AddSetIfExistsEnTodosLosQueHaya(campos, setCampos, setValores, totalBrutoParsed,
            "Total", "TotalBruto", "Bruto", "ImporteBruto");

        // Junto con el total se guarda su desglose por tramos de IVA, todo en un solo UPDATE.
        if (desglose != null)
        {
            // Writes VAT brackets 1 to 3, each under five columns suffixed with the bracket
            // number. Bracket 2, for example, fills BaseImponible2, Iva2, TIva2, RE2 and TRE2, and
            // zero amounts become NULL.
            for (var i = 1; i <= 3; i++)
            {
                var t = desglose.Tramo(i);
                var n = i.ToString(CultureInfo.InvariantCulture);
                AddSetIfExists(campos, setCampos, setValores, "BaseImponible" + n, ImporteONulo(t.Base));
                AddSetIfExists(campos, setCampos, setValores, "Iva" + n,           ImporteONulo(t.Iva));
                AddSetIfExists(campos, setCampos, setValores, "TIva" + n,          ImporteONulo(t.PtasIva));
                AddSetIfExists(campos, setCampos, setValores, "RE" + n,            ImporteONulo(t.Re));
                AddSetIfExists(campos, setCampos, setValores, "TRE" + n,           ImporteONulo(t.PtasRE));
            }
            AddSetIfExists(campos, setCampos, setValores, "TIRPF",   ImporteONulo(desglose.Irpf));
            AddSetIfExists(campos, setCampos, setValores, "TDesCo",  ImporteONulo(desglose.DescuentoComercial));
            AddSetIfExists(campos, setCampos, setValores, "TDesPP",  ImporteONulo(desglose.DescuentoPP));
            // El porcentaje del desglose manda; si no lo trae, se usa el de la cabecera.
            decimal porcentajeIrpf = desglose.PorcentajeIrpf != 0m
                ? desglose.PorcentajeIrpf
                : cabecera.PorcentajeIrpf;
            // Goes through ImporteONulo too, so a 0 % rate from both sources is stored as NULL.
            AddSetIfExists(campos, setCampos, setValores, "PorcentajeIRPF", ImporteONulo(porcentajeIrpf));
        }

        // With nothing to set, no SQL is built or run.
        if (setCampos.Count == 0)
            return;

        if (camposNumero.Length == 0)
            return;

        ValidarSinCamposDuplicados(setCampos, "UPDATE total bruto cabecera");

        // The WHERE matches the party code and the number through CrearWhereNumeroFlexible. That
        // fragment is bound with one value per number column.
        var where = new List<string>
        {
            $"{C(campoTercero)} = ?",
            CrearWhereNumeroFlexible(camposNumero)
        };

        var whereValues = new List<object?>
        {
            cabecera.CodCliente
        };

        // The number is bound as invariant text, so 1500 becomes "1500", with no group separator.
        whereValues.AddRange(camposNumero.Select(_ => cabecera.Numero.ToString(CultureInfo.InvariantCulture)));

        // When both a flag column and a flag value resolve, only headers whose order flag equals
        // this configuration's value are updated.
        var campoPedido = ResolverCampoOpcional(campos, config.CampoPedido, "Pedido", "EsPedido");
        var valorPedido = ResolverValorPedidoParaGuardar(config);
        if (campoPedido != null && valorPedido.HasValue)
        {
            where.Add($"{C(campoPedido)} = ?");
            whereValues.Add(valorPedido.Value);
        }

        var sql = $"UPDATE {C(config.TablaCabecera)} SET {string.Join(", ", setCampos)} WHERE {string.Join(" AND ", where)}";

        using var cmd = connection.CreateCommand();
        cmd.CommandText = DbEngineHelper.NumerarPlaceholders(sql);

        // SET values are bound before WHERE values, with numbering continuing across both, to
        // match the left-to-right order of the placeholders in the SQL.
        var indice = 1;
        foreach (var valor in setValores)
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(indice++), valor ?? DBNull.Value);
        foreach (var valor in whereValues)
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(indice++), valor ?? DBNull.Value);

        try
        {
            // Only DbException is absorbed here; other exceptions still reach the caller.
            cmd.ExecuteNonQuery();
        }
        catch (DbException)
        {
            // Un fallo al actualizar los totales no interrumpe el guardado del documento.
        }
    }

    /// <summary>
    /// Computes the VAT breakdown from the lines and stores it together with the header total. Any
    /// exception is only noted in the trace, so saving the document never fails because of this
    /// step.
    /// </summary>
    public void GrabarDesgloseCabeceraDesdeLineas(
        DocumentoConfig config,
        DocumentoCabecera cabecera,
        IReadOnlyList<DocumentoLinea>? lineas)
    {
        // A null configuration or header makes the call a no-op.
        if (config == null || cabecera == null) return;

        try
        {
            // The header's commercial discount text is split into three cascaded discount values;
            // the prompt-payment discount and freight are parsed as decimals.
            var (descuento1, descuento2, descuento3) = ObtenerDescuentosComerciales(cabecera.DescuentoComercial);
            decimal descuentoPP = ParseDecimalEliminar(cabecera.DescuentoPP);
            decimal portes = ParseDecimalEliminar(cabecera.ImportePorte);

            // If the party cannot be read, the result is null: IRPF then becomes 0, VAT is applied
            // and freight carries VAT.
            var tercero = LeerTerceroSinRomper(config, cabecera.CodCliente);
            decimal porcentajeIrpf = tercero?.UsaIrpf == true ? tercero.PorcentajeIrpf : 0m;
            bool operacionSinIva = tercero?.OperacionSinIva == true;
            bool portesSinIva = tercero?.PortesSinIva == true;

            // Freight VAT is looked up from the header VAT code only when there is freight and the
            // party does not exempt it; otherwise it is 0.
            decimal ivaPortes = portes != 0m && !portesSinIva
                ? ObtenerIvaPortes(cabecera.CodIva)
                : 0m;

            var calculo = CalcularDesgloseDesdeLineas(lineas, porcentajeIrpf,
                descuento1, descuento2, descuento3, descuentoPP, portes, ivaPortes, operacionSinIva);

            // Traza del cálculo para poder comprobar que el desglose sale bien de las líneas.
            SolvaDor.Shared.Services.TrazaTiempos.Nota("Documentos",
                $"Desglose de {config.TablaCabecera} Nº {cabecera.Numero}: " +
                $"lineas={(lineas == null ? 0 : lineas.Count)}, " +
                $"dtoCabecera='{cabecera.DescuentoComercial}' -> {descuento1}/{descuento2}/{descuento3}, " +
                $"dtoPP={descuentoPP}, portes={portes} (IVA {ivaPortes} %), IRPF={porcentajeIrpf} %" +
                $", representante='{cabecera.CodRepresentante}', formaPago='{cabecera.CodFormaPago}'" +
                $", codIva='{cabecera.CodIva}', sinIVA={operacionSinIva} => " +
                $"base={calculo.BaseImponible}, iva={calculo.CuotaIva}, irpf={calculo.Irpf}, total={calculo.Total}");

            // Passes the header's own Total as the gross total, not calculo.Total. The callee then
            // skips invoices and writes the breakdown in the same UPDATE.
            ActualizarTotalBrutoCabecera(config, cabecera, cabecera.Total, calculo);
        }
        catch (Exception ex)
        {
            // The note records why the breakdown was not written, and the caller carries on.
            SolvaDor.Shared.Services.TrazaTiempos.Nota("Documentos",
                $"Desglose NO grabado en {config.TablaCabecera} Nº {cabecera.Numero}: {ex.Message}");
        }
    }

    /// <summary>
    /// El desglose por tipo de IVA de un documento calculado a partir de sus líneas.
    /// </summary>
    public static TotalesDocumento CalcularDesgloseDesdeLineas(
        IReadOnlyList<DocumentoLinea>? lineas,
        decimal porcentajeIrpf,
        decimal descuento1,
        decimal descuento2,
        decimal descuento3,
        decimal descuentoPP,
        decimal portes,
        decimal ivaPortes,
        bool sinIva = false)
    {
        // Passes every argument straight to DesgloseDocumentoTraspasado.Calcular and returns its
        // result.
        return DesgloseDocumentoTraspasado.Calcular(
            lineas, porcentajeIrpf, descuento1, descuento2, descuento3,
            descuentoPP, portes, ivaPortes, sinIva);
    }

    /// <summary>
    /// A blank or whitespace code returns null without a lookup, and any exception from the lookup
    /// also turns into null.
    /// </summary>
    private DocumentoTerceroInfo? LeerTerceroSinRomper(DocumentoConfig config, string? codigoTercero)
    {
        var codigo = (codigoTercero ?? string.Empty).Trim();
        if (codigo.Length == 0)
            return null;

        try
        {
            return ObtenerTerceroDocumento(config, codigo);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Records on a delivery note header the number and date of the order it came from. This runs
    /// after the note is saved and swallows every exception.
    /// </summary>
    private void ActualizarPedidoOrigenAlbaran(
        DocumentoConfig config,
        DocumentoCabecera albaran,
        int numeroPedido,
        string fechaPedido)
    {
        // A null argument or an order number of zero or less leaves the header unchanged.
        if (config == null || albaran == null || numeroPedido <= 0) return;

        try
        {
            using var connection = CrearConexion();
            connection.Open();

            var campos = ObtenerCamposTabla(connection, config.TablaCabecera);
            var campoTercero = ResolverCampoTercero(campos);
            var camposNumero = ResolverCamposNumeroBorrado(campos, CampoNumeroCabecera(config));

            var setCampos = new List<string>();
            var setValores = new List<object?>();
            AddSetIfExists(campos, setCampos, setValores, "NumPedido", numeroPedido);
            // A blank date is skipped, so an existing FechaPedido is kept rather than cleared.
            if (!string.IsNullOrWhiteSpace(fechaPedido))
                AddSetIfExists(campos, setCampos, setValores, "FechaPedido", ParseDateOrText(fechaPedido));

            // With no matching columns or no number column, no UPDATE runs.
            if (setCampos.Count == 0 || camposNumero.Length == 0) return;

            ValidarSinCamposDuplicados(setCampos, "UPDATE pedido de origen del albaran");

            var where = new List<string>
            {
                $"{C(campoTercero)} = ?",
                CrearWhereNumeroFlexible(camposNumero)
            };
            var whereValues = new List<object?>
            {
                albaran.CodCliente
            };
            // One number value is bound per number column, as invariant text.
            whereValues.AddRange(camposNumero.Select(_ => albaran.Numero.ToString(CultureInfo.InvariantCulture)));

            var sql = $"UPDATE {C(config.TablaCabecera)} SET {string.Join(", ", setCampos)} WHERE {string.Join(" AND ", where)}";
            using var cmd = connection.CreateCommand();
            cmd.CommandText = DbEngineHelper.NumerarPlaceholders(sql);

            var indice = 1;
            foreach (var valor in setValores)
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(indice++), valor ?? DBNull.Value);
            foreach (var valor in whereValues)
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(indice++), valor ?? DBNull.Value);

            // The affected row count goes into the trace. Zero rows means no header matched and is
            // not treated as an error.
            var filas = cmd.ExecuteNonQuery();
            SolvaDor.Shared.Services.TrazaTiempos.Nota("Documentos",
                $"Pedido de origen apuntado en {config.TablaCabecera} Nº {albaran.Numero}: NumPedido={numeroPedido}, FechaPedido='{fechaPedido}', filas={filas}");
        }
        catch (Exception)
        {
            // Best-effort: el albarán ya se guardó; no fallamos por el campo del pedido de origen.
        }
    }

    /// <summary>
    /// Stores the payment on account, its entry and its date. Unlike the totals update it also runs
    /// for invoices, adding the invoice key conditions, and database errors reach the caller.
    /// </summary>
    public void ActualizarPagoACuentaCabecera(
        DocumentoConfig config,
        DocumentoCabecera cabecera,
        string? aCuenta,
        string? asientoAC,
        string? fechaAC)
    {
        using var connection = CrearConexion();
        connection.Open();

        var campos = ObtenerCamposTabla(connection, config.TablaCabecera);
        var campoTercero = ResolverCampoTercero(campos);
        var camposNumero = ResolverCamposNumeroBorrado(campos, CampoNumeroCabecera(config));

        var setCampos = new List<string>();
        var setValores = new List<object?>();

        // The amount is offered under both the "ACuenta" and "aCuenta" spellings.
        AddSetIfExists(campos, setCampos, setValores, "ACuenta", ParseNumberOrDbNull(aCuenta));
        AddSetIfExists(campos, setCampos, setValores, "aCuenta", ParseNumberOrDbNull(aCuenta));
        // A blank entry or date is stored as NULL; a date that is not blank is parsed with
        // ParseDateOrText.
        AddSetIfExists(campos, setCampos, setValores, "AsientoAC", string.IsNullOrWhiteSpace(asientoAC) ? DBNull.Value : asientoAC);
        AddSetIfExists(campos, setCampos, setValores, "FechaAC", string.IsNullOrWhiteSpace(fechaAC) ? DBNull.Value : ParseDateOrText(fechaAC));

        if (setCampos.Count == 0 || camposNumero.Length == 0)
            return;

        ValidarSinCamposDuplicados(setCampos, "UPDATE pago a cuenta cabecera");

        var where = new List<string>
        {
            $"{C(campoTercero)} = ?",
            CrearWhereNumeroFlexible(camposNumero)
        };

        var whereValues = new List<object?>
        {
            cabecera.CodCliente
        };

        whereValues.AddRange(camposNumero.Select(_ => cabecera.Numero.ToString(CultureInfo.InvariantCulture)));

        // En facturas se añaden las condiciones que completan su clave.
        if (config.EsFactura)
            AgregarCondicionesFactura(campos, cabecera, where, whereValues);

        // For invoices the WHERE also holds the conditions added by AgregarCondicionesFactura.
        // Their values follow the number values, in the order they were appended.
        var sql = $"UPDATE {C(config.TablaCabecera)} SET {string.Join(", ", setCampos)} WHERE {string.Join(" AND ", where)}";
        {
            using var cmd = connection.CreateCommand();
            cmd.CommandText = DbEngineHelper.NumerarPlaceholders(sql);

            // SET values are bound first, then the WHERE values, continuing the same numbering.
            var indice = 1;
            foreach (var valor in setValores)
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(indice++), valor ?? DBNull.Value);
            foreach (var valor in whereValues)
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(indice++), valor ?? DBNull.Value);

            try 
            {
                // A DbException raised here propagates to the caller, so a failed payment update
                // is reported instead of being absorbed.
                cmd.ExecuteNonQuery();
            }
            catch (DbException)
            {
                throw;
            }
        }
    }
}
