/*
 * Builds read-only previews of what the official invoice register (Verifactu) would receive,
 * either for an existing sales invoice or for one invoice that would group several delivery notes.
 * It also reads the corrective invoices already linked to an invoice, and the data needed to
 * correct one. Each public method opens and disposes its own connection, checks the register
 * configuration and finds its tables by trying alternative names. Invoice data flows as a row
 * dictionary into MapeoFacturaVerifactu, then through VerifactuValidador, and
 * ResumenParaLaPantalla turns it into text. The preview methods turn every failure into a message
 * string, while LeerFacturaRectificable throws instead.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using SolvaDor.Modules.Documentos.Models;
using SolvaDor.Modules.Documentos.Services;
using SolvaDor.Modules.Tablas.Configuracion.Repositories;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Fiscal.Oficial;
using SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu;

namespace SolvaDor.Modules.Documentos.Repositories;

public partial class AccessDocumentoRepository
{

    /// <summary>
    /// Returns either the on-screen summary for an existing sales invoice or a sentence explaining
    /// why there is none; the catch at the end turns any exception into text, so callers always get
    /// a string.
    /// </summary>
    public string TextoDeLoQueSeVaARegistrar(string codCliente, string numFactura, string seccion)
    {
        try
        {
            // The connection belongs to this method and is disposed when the try block ends,
            // including on the early returns.
            using var connection = CrearConexion();
            connection.Open();

            var registroOficial = RegistroOficialRepository.LeerEnConexion(connection);
            // When the register configuration says no records are generated, the explanation from
            // ReglasRegistroOficial is the whole answer and no table is touched.
            if (!ReglasRegistroOficial.GeneraRegistros(registroOficial))
            {
                return ReglasRegistroOficial.PorQueNoGeneraRegistros(registroOficial);
            }

            // The three table names are tried in the order given; a blank result means none of
            // them exists.
            var tablaFacturas = ResolverTablaExistente(connection, "VenFacturas", "VenFactura", "VenFact");
            if (string.IsNullOrWhiteSpace(tablaFacturas))
            {
                return "No se ha encontrado la tabla de facturas de venta.";
            }

            var columnas = ObtenerCamposTabla(connection, tablaFacturas);
            // Null arguments become empty strings and a blank section becomes "0". An empty
            // invoice number makes the lookup return null, which surfaces as "No se ha encontrado
            // esa factura."
            var fila = LeerFilaFacturaParaResumen(
                connection, tablaFacturas, columnas,
                (codCliente ?? string.Empty).Trim(),
                (numFactura ?? string.Empty).Trim(),
                string.IsNullOrWhiteSpace(seccion) ? "0" : seccion.Trim());
            if (fila is null)
            {
                return "No se ha encontrado esa factura.";
            }

            var datosEmisor = RegistroOficialRepository.LeerEmisorEnConexion(connection);
            var (nifEmisor, nombreEmisor, terminalId) = datosEmisor;
            var (claveOperacion, descripcionOperacionPorDefecto) = RegistroOficialRepository.LeerOperacionPorDefectoEnConexion(connection);

            var numeroFactura = FirstValue(fila, CampoNumSerieFactura);
            // The date comes from FechaFactura, then FechaFact, and only counts when the stored
            // value is already a DateTime; otherwise today's date is used.
            var fechaFactura = fila.TryGetValue("FechaFactura", out var fechaBruto) && fechaBruto is DateTime fechaCampo ? fechaCampo
                : fila.TryGetValue("FechaFact", out var fechaFactBruto) && fechaFactBruto is DateTime fechaFact ? fechaFact
                : DateTime.Today;

            // The series letter is kept only when the number parses as official numbering;
            // otherwise it stays null and the invoice type is decided from the row alone.
            char? laLetra = NumeracionOficial.TryParse(numeroFactura, out _, out var letraSerie, out _, out _) ? letraSerie : null;

            // Looks up the invoices that this number replaces; a non-null result makes the invoice
            // count as a substitute both in the type choice and in the mapped invoice.
            var sustitucion = FacturaSustitutiva.DeLaFacturaEmitida(
                AccessSustitucionesRepository.SustituidasPor(connection, numeroFactura),
                fechaFactura,
                FechaDeFila(fila, CampoFechaOperacion));
            var tipoFactura = MapeoFacturaVerifactu.TipoFacturaDeLaLetraYLaFila(laLetra, fila, sustitucion != null);

            var factura = MapeoFacturaVerifactu.DesdeFila(fila, nifEmisor, nombreEmisor, fechaFactura, numeroFactura, tipoFactura, terminalId, claveOperacion, sustitucion);

            var tope = RegistroOficialRepository.LeerTopeSimplificadaEnConexion(connection);
            // Validation runs against today's date, delegates NIF checks to VerifactuQr and uses
            // the simplified-invoice ceiling read from the configuration.
            var validacion = VerifactuValidador.Validar(factura, DateTime.Today, n => VerifactuQr.EsNifValido(n), tope);

            var descripcionOperacionDeLaFactura = FirstValue(fila, CampoDescripcionOperacionFactura);

            // The invoice's own operation description wins; the configured default only fills a
            // blank one.
            if (string.IsNullOrWhiteSpace(descripcionOperacionDeLaFactura))
                descripcionOperacionDeLaFactura = descripcionOperacionPorDefecto;

            // The last argument tells the summary whether the invoice already carries a number.
            return ResumenParaLaPantalla.Texto(factura, validacion, descripcionOperacionDeLaFactura, !string.IsNullOrWhiteSpace(numeroFactura));
        }
        catch (Exception ex)
        {
            return "No se ha podido preparar el resumen: " + ex.Message;
        }
    }

    // El resumen de un solo albarán: el mismo que el de varios, sin dar numeración.
    public string TextoDeLoQueSeVaARegistrarDeAlbaran(string codCliente, int numAlbaran, string seccion)
    {
        // Wraps the single number in an array and passes no chosen date, so the preview uses
        // today's date.
        return TextoDeLoQueSeVaARegistrarDeAlbaranes(codCliente, new[] { numAlbaran }, seccion, null);
    }

    // Esta edición no emite facturas de venta, así que siempre hay un impedimento para facturar.
    public List<string> ProblemasParaFacturarDeAlbaranes(string codCliente, IReadOnlyList<int> numerosAlbaran, string? seccion, DateTime? fechaElegida)
    {
        // The list holds this single message for any input, so callers always see a blocking
        // problem.
        var problemas = new List<string>
        {
            "Esta es la edición gratuita de DorneMex, que no emite facturas de venta (ni tickets). Puedes hacer presupuestos, pedidos y albaranes, y registrar las facturas de tus proveedores. Para facturar, instala la edición completa."
        };
        return problemas;
    }

    // El resumen de lo que se registraría al facturar estos albaranes, sin escribir nada.
    public string TextoDeLoQueSeVaARegistrarDeAlbaranes(string codCliente, IReadOnlyList<int> numerosAlbaran, string? seccion, DateTime? fechaElegida)
    {
        try
        {
            // All database work happens inside the preview; this method only formats its outcome.
            var una = PreverFacturaDeAlbaranes(codCliente, numerosAlbaran, seccion, fechaElegida);
            // A non-null Impedimento means the preview stopped early, and its text is shown
            // unchanged.
            if (una.Impedimento != null)
            {
                return una.Impedimento;
            }

            if (una.Factura is null || una.Validacion is null)
            {
                return "No se ha podido preparar el resumen.";
            }

            // Picks the singular or plural heading: [12] gives "EL ALBARÁN 12", while [12, 15]
            // gives "LOS ALBARANES 12, 15 (que van en UNA sola factura)".
            var numeros = numerosAlbaran.Count == 1 ? "EL ALBARÁN " + numerosAlbaran[0].ToString(CultureInfo.InvariantCulture)
                : "LOS ALBARANES " + string.Join(", ", numerosAlbaran.Select(x => x.ToString(CultureInfo.InvariantCulture))) + " (que van en UNA sola factura)";
            // The date is printed as dd/MM/yyyy. When no date was chosen, the text notes that it
            // is today's and can be changed. The summary gets false because no official number
            // exists yet.
            return "ESTO ES LO QUE SE REGISTRARÍA AL FACTURAR " + numeros + "." + Environment.NewLine
                + "(el número oficial se le pone al facturar; la fecha usada aquí es el " + una.Fecha.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) + (!fechaElegida.HasValue ? ", la de hoy, y al facturar puedes poner otra)" : ")")
                + Environment.NewLine + Environment.NewLine
                + ResumenParaLaPantalla.Texto(una.Factura, una.Validacion, una.Descripcion, false);
        }
        catch (Exception ex)
        {
            return "No se ha podido preparar el resumen: " + ex.Message;
        }
    }

    // Construye la prevista de UNA factura de estos albaranes (sin escribir nada en la base).
    private PrevisionFacturaDeAlbaranes PreverFacturaDeAlbaranes(string codCliente, IReadOnlyList<int> numerosAlbaran, string? seccion, DateTime? fechaElegida)
    {
        // Local helper for every early exit: it carries only the reason, with null invoice and
        // validation, empty description and type, and the chosen date (or today) without its time
        // part.
        PrevisionFacturaDeAlbaranes No(string porQue) => new(porQue, null, null, "", (fechaElegida ?? DateTime.Today).Date, "");

        using var connection = CrearConexion();
        connection.Open();

        var registroOficial = RegistroOficialRepository.LeerEnConexion(connection);
        if (!ReglasRegistroOficial.GeneraRegistros(registroOficial))
        {
            return No(ReglasRegistroOficial.PorQueNoGeneraRegistros(registroOficial));
        }

        // Unlike the invoice lookup, each note table has only one accepted name.
        var tablaAlbaranes = ResolverTablaExistente(connection, "VenAlba");
        var tablaLineas = ResolverTablaExistente(connection, "VenAlbaLin");
        if (string.IsNullOrWhiteSpace(tablaAlbaranes) || string.IsNullOrWhiteSpace(tablaLineas))
        {
            return No("No se han encontrado las tablas de albaranes de venta.");
        }

        // The list is checked only after the register and tables pass, so those reasons take
        // precedence over an empty list.
        if (numerosAlbaran is null || numerosAlbaran.Count == 0)
        {
            return No("No hay ningún albarán que mirar.");
        }

        var secc = string.IsNullOrWhiteSpace(seccion) ? "0" : seccion.Trim();
        var albaranes = new List<Dictionary<string, object?>>();
        var lineas = new List<DocumentoLinea>();
        // Notes are read one by one. The first one that is missing or already invoiced aborts the
        // whole preview and names that number. Lines are appended in the same order as the notes.
        foreach (var numero in numerosAlbaran)
        {
            var albaran = LeerAlbaranFisico(connection, null, tablaAlbaranes, codCliente, numero, secc);
            if (albaran is null)
            {
                return No("No se ha encontrado el albarán " + numero.ToString(CultureInfo.InvariantCulture) + ".");
            }

            // A note counts as invoiced when its Facturado flag is true or it holds a non-zero
            // invoice number in either column.
            if (ToBool(FirstValue(albaran, "Facturado")) || !EsCeroDocumento(FirstValue(albaran, "NumFactura", "NFactura")))
            {
                return No("El albarán " + numero.ToString(CultureInfo.InvariantCulture) + " ya está facturado. Lo que se registró se mira desde su factura.");
            }

            albaranes.Add(albaran);
            lineas.AddRange(LeerLineasAlbaranFisicas(connection, null, tablaLineas, codCliente, numero, secc));
        }

        if (lineas.Count == 0)
        {
            return No("Estos albaranes no tienen líneas, así que todavía no hay nada que registrar.");
        }

        // The first note supplies the header data (client and country) for the simulated invoice;
        // the others only contribute their lines and totals to the fiscal table.
        var primero = albaranes[0];
        // Called without a transaction and with false, as a preview; the last argument is only a
        // descriptive label.
        var cuadro = CalcularCuadroFiscalDeAlbaranes(connection, null, false, codCliente, primero, albaranes, lineas, $"vista previa de {albaranes.Count} albaran(es)");

        var (nifEmisor, nombreEmisor, terminalId) = RegistroOficialRepository.LeerEmisorEnConexion(connection);
        // The issuer NIF is trimmed and upper-cased before asking whether the record chain can be
        // written for it in the configured environment; any reason returned blocks the preview.
        var porQueNo = CadenaVerifactuEnBaseDatos.PorQueNoSePuedeEscribir(connection, null, (nifEmisor ?? "").Trim().ToUpperInvariant(), ReglasRegistroOficial.Texto(registroOficial.Entorno));
        if (porQueNo != null)
        {
            return No(porQueNo);
        }

        var (claveOperacion, descripcionOperacion) = RegistroOficialRepository.LeerOperacionPorDefectoEnConexion(connection);
        var fila = FilaDeFacturaSimulada(primero, cuadro);

        var fecha = (fechaElegida ?? DateTime.Today).Date;
        // Numbering is prepared with false, and the result may be null, which is why the
        // simplified ceiling below is read with ?.
        var numeracion = PrepararNumeracionOficial(connection, false);
        // A counter sale for this client becomes type F2 (simplified); any other sale becomes F1.
        var tipoFactura = EsVentaDeMostrador(numeracion, codCliente) ? "F2" : "F1";
        // The invoice is mapped with an empty number and no substitution, since it does not exist
        // yet.
        var factura = MapeoFacturaVerifactu.DesdeFila(fila, nifEmisor, nombreEmisor, fecha, "", tipoFactura, terminalId, claveOperacion, null);
        // Here the simplified-invoice ceiling comes from the numbering, not from the configuration
        // as in the existing-invoice path.
        var validacion = VerifactuValidador.Validar(factura, DateTime.Today, n => VerifactuQr.EsNifValido(n), numeracion?.TopeFacturaSimplificada);
        return new PrevisionFacturaDeAlbaranes(null, factura, validacion, descripcionOperacion, fecha, tipoFactura);
    }

    // La fila de una factura simulada a partir del cuadro fiscal de los albaranes.
    private static Dictionary<string, object?> FilaDeFacturaSimulada(Dictionary<string, object?> albRow, CuadroFiscalAlbaranes cuadro)
    {
        // The client name is taken from the client record, trying several field names.
        var clienteNombre = FirstValue(cuadro.Cliente, "NombreFiscal", "RazonSocial", "Nombre", "NombreComercial");
        var paisAlbaran = FirstValue(albRow, "CodPais");
        var paisCliente = FirstValue(cuadro.Cliente, "Pais", "CodPais");

        // The dictionary ignores case, so lookups by the mapper match whatever casing it uses. The
        // same Comunitario flag fills both Comunitario and IntraComunitario.
        var fila = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
        {
            ["NIF"] = FirstValue(cuadro.Cliente, "NIF", "Cif", "NifCif"),
            ["NombreFiscal"] = clienteNombre,
            ["Pais"] = !string.IsNullOrWhiteSpace(paisAlbaran) ? paisAlbaran : paisCliente,
            ["Comunitario"] = cuadro.Comunitario,
            ["IntraComunitario"] = cuadro.Comunitario,
            ["ExtraComunitario"] = cuadro.ExtraComunitario,
            ["SujetoPasivo"] = cuadro.SujetoPasivo,
            ["Total"] = cuadro.TotalFactura,
            ["TIRPF"] = cuadro.TotalIrpf,
            ["BaseServicios"] = cuadro.BaseServicios,
            ["Rectificativa"] = false
        };
        // Intra-EU, extra-EU or reverse-charge operations keep their bases and percentages, but
        // their IVA and RE amounts are written as 0.
        var inversion = cuadro.Comunitario || cuadro.ExtraComunitario || cuadro.SujetoPasivo;
        // Always fills exactly three slots. Missing groups get an empty TramoIvaDocumento, and
        // groups beyond the third are not copied: with two groups, slot 3 holds default values.
        for (var i = 1; i <= 3; i++)
        {
            var grupo = cuadro.Resumen.Grupos.ElementAtOrDefault(i - 1) ?? new TramoIvaDocumento();
            var n = i.ToString(CultureInfo.InvariantCulture);
            fila["BaseImponible" + n] = grupo.Base;
            fila["Iva" + n] = grupo.Iva;
            fila["TIva" + n] = inversion ? 0m : grupo.PtasIva;
            fila["RE" + n] = grupo.Re;
            fila["TRE" + n] = inversion ? 0m : grupo.PtasRE;
        }
        return fila;
    }

    // Lee la factura por su número y, si se dan, por su sección y su cliente.
    private static Dictionary<string, object?>? LeerFilaFacturaParaResumen(DbConnection connection, string tablaFacturas, HashSet<string> campos, string codCliente, string numFactura, string seccion)
    {
        // Without a number column, or with an empty number, there is nothing to search for and
        // null is returned without querying.
        var campoNumFactura = ResolverCampoOpcional(campos, "NumFactura", "NFactura", "Factura", "Numero");
        if (campoNumFactura is null || numFactura.Length == 0)
        {
            return null;
        }

        // Conditions use positional ? placeholders that NumerarPlaceholders numbers afterwards, so
        // the parameter list must grow in exactly the same order as the condition list.
        var condiciones = new List<string> { $"{DbEngineHelper.ExpresionTextoTolerante(campoNumFactura)} = ?" };
        var parametros = new List<object?> { numFactura };

        var campoSeccion = ResolverCampoOpcional(campos, "Seccion", "Sección");
        // The section filter is added only when the column exists and a section was given; the
        // only caller shown passes "0" for a blank one.
        if (campoSeccion is not null && seccion.Length > 0)
        {
            condiciones.Add($"{DbEngineHelper.ExpresionTextoTolerante(campoSeccion)} = ?");
            parametros.Add(seccion);
        }

        if (codCliente.Length > 0)
        {
            var campoTercero = ResolverCampoTercero(campos);
            // The resolved third-party field is used only if the table really has it; otherwise
            // the search ignores the client.
            if (campos.Contains(campoTercero))
            {
                condiciones.Add($"{DbEngineHelper.ExpresionTextoTolerante(campoTercero)} = ?");
                parametros.Add(codCliente);
            }
        }

        using var command = connection.CreateCommand();
        command.CommandText = DbEngineHelper.NumerarPlaceholders($"SELECT * FROM {C(tablaFacturas)} WHERE {string.Join(" AND ", condiciones)}");
        var indice = 1;
        foreach (var valor in parametros)
        {
            DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(indice++), valor ?? DBNull.Value);
        }

        using var reader = command.ExecuteReader();
        // Only the first matching row is read; any further matches are ignored.
        return reader.Read() ? ReaderToDictionary(reader) : null;
    }

    // Las facturas rectificativas que ya tiene esa factura, con su total.
    // Cada una se devuelve con su FECHA por separado, para que el resumen pueda decir «a la factura X de fecha Y».
    // Si esto falla devuelve una lista vacía: el resumen sale igualmente, solo sin ese trozo.
    public List<(string Numero, DateTime? Fecha, decimal Total)> ObtenerRectificativasDeFactura(string codCliente, string numFactura, string? seccion, bool esProveedor = false)
    {
        var resultado = new List<(string Numero, DateTime? Fecha, decimal Total)>();
        // A blank number returns the empty list without opening a connection.
        if (string.IsNullOrWhiteSpace(numFactura))
        {
            return resultado;
        }

        try
        {
            using var connection = CrearConexion();
            connection.Open();

            // esProveedor switches the search to the purchase invoice tables.
            var tablaFacturas = esProveedor ? ResolverTablaExistente(connection, "ComFacturas", "ComFactura") : ResolverTablaExistente(connection, "VenFacturas", "VenFactura", "VenFact");
            if (string.IsNullOrWhiteSpace(tablaFacturas))
            {
                return resultado;
            }

            var camposTabla = ObtenerCamposTabla(connection, tablaFacturas);
            var campoDocRelacionado = ResolverCampoOpcional(camposTabla, "DocRelacionadoEC");
            var campoCliProRelacionado = ResolverCampoOpcional(camposTabla, "CliProRelacionadoEC");
            var campoNumFactura = ResolverCampoOpcional(camposTabla, "NumFactura", "NFactura", "Factura", "Numero");
            // The related-document columns are what link a corrective invoice to this one; without
            // them, or without a number column, no link can be found.
            if (campoDocRelacionado is null || campoCliProRelacionado is null || campoNumFactura is null)
            {
                return resultado;
            }

            var campoSeccion = ResolverCampoOpcional(camposTabla, "Seccion", "Sección");

            // Selects rows whose related party and related document match the given client and
            // invoice number.
            var condiciones = new List<string>
            {
                $"{DbEngineHelper.ExpresionTextoTolerante(campoCliProRelacionado)} = ?",
                $"{DbEngineHelper.ExpresionTextoTolerante(campoDocRelacionado)} = ?"
            };
            var parametros = new List<object?> { codCliente, numFactura };
            if (campoSeccion is not null && !string.IsNullOrWhiteSpace(seccion))
            {
                condiciones.Add($"{DbEngineHelper.ExpresionTextoTolerante(campoSeccion)} = ?");
                parametros.Add(seccion);
            }
            // Adds the condition that keeps only corrective invoices. It is appended last, so its
            // parameters follow the ones already listed.
            AgregarCondicionRectificativa(camposTabla, condiciones, parametros, rectificativa: true);

            using var command = connection.CreateCommand();
            command.CommandText = DbEngineHelper.NumerarPlaceholders($"SELECT * FROM {C(tablaFacturas)} WHERE {string.Join(" AND ", condiciones)}");
            var indice = 1;
            foreach (var valor in parametros)
            {
                DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(indice++), valor ?? DBNull.Value);
            }

            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var fila = ReaderToDictionary(reader);
                // Each row yields its number from the resolved column, its date from FechaFactura
                // or Fecha, and its Total.
                resultado.Add((FirstValue(fila, campoNumFactura), FechaDeFila(fila, "FechaFactura", "Fecha"), DecimalDeFila(fila, "Total")));
            }
        }
        catch (Exception)
        {
        }

        // Errors are swallowed, so rows read before a failure stay in the result and the rest are
        // silently lost.
        return resultado;
    }

    // La fecha que esté en el campo indicado o, si no está, en uno equivalente.
    // Si no se encuentra ninguno se devuelve null.
    private static DateTime? FechaDeFila(Dictionary<string, object?> fila, params string[] campos)
    {
        // Field names are tried in the order given, scanning every entry with a case-insensitive
        // comparison, so the dictionary's own comparer does not matter. A matching value that is
        // neither a DateTime nor parseable text in the current culture falls through to the next
        // name.
        foreach (var nombre in campos)
        {
            foreach (var par in fila)
            {
                if (!string.Equals(par.Key, nombre, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (par.Value is DateTime fecha)
                {
                    return fecha;
                }

                if (DateTime.TryParse((Convert.ToString(par.Value, CultureInfo.CurrentCulture))?.Trim() ?? "", CultureInfo.CurrentCulture, DateTimeStyles.None, out var parseada))
                {
                    return parseada;
                }
            }
        }

        return null;
    }

    public FacturaRectificable LeerFacturaRectificable(string codCliente, string numFactura, string? seccion)
    {
        using var connection = CrearConexion();
        connection.Open();

        var tablaFacturas = ResolverTablaExistente(connection, "VenFacturas", "VenFactura", "VenFact");
        if (string.IsNullOrWhiteSpace(tablaFacturas))
        {
            throw new InvalidOperationException("No se ha encontrado la tabla VenFacturas.");
        }

        return LeerFacturaRectificableInterno(connection, null, tablaFacturas, codCliente, numFactura, seccion);
    }

    /// <summary>
    /// The optional transaction lets the same reading run inside a caller's transaction; the public
    /// wrapper passes none.
    /// </summary>
    private static FacturaRectificable LeerFacturaRectificableInterno(DbConnection connection, DbTransaction? transaction, string tablaFacturas, string codCliente, string numFactura, string? seccion)
    {
        var secc = string.IsNullOrWhiteSpace(seccion) ? "0" : seccion.Trim();
        var columnasOriginal = ObtenerCamposTabla(connection, tablaFacturas);
        // A null result covers both a missing invoice and a corrective one, which is why the error
        // message mentions both cases.
        var factura = LeerFacturaNoRectificativa(connection, transaction, tablaFacturas, columnasOriginal, codCliente.Trim(), numFactura.Trim(), secc)
            ?? throw new InvalidOperationException($"No se encuentra la factura nº {numFactura} del cliente {codCliente} (sección {secc}), o es una rectificativa (no se rectifica una rectificativa).");

        // Previous corrections can only be added up when both related-document columns exist.
        var tieneRelacionado = ResolverCampoOpcional(columnasOriginal, "DocRelacionadoEC") is not null
            && ResolverCampoOpcional(columnasOriginal, "CliProRelacionadoEC") is not null;
        // Without those columns, every bracket's already-corrected base is taken as zero.
        var yaBases = tieneRelacionado
            ? SumarBasesRectificadas(connection, transaction, tablaFacturas, columnasOriginal, codCliente.Trim(), numFactura.Trim(), secc)
            : new decimal[3];

        var tramos = new List<CalculoRectificativa.TramoOriginal>();
        // Brackets 1 to 3 are kept unless base, IVA amount, RE amount and already-corrected base
        // are all zero: a bracket with base 0 but 50 already corrected is still listed.
        for (var i = 1; i <= 3; i++)
        {
            var baseTramo = DecimalDeFila(factura, "BaseImponible" + i);
            var cuotaIva = DecimalDeFila(factura, "TIva" + i);
            var cuotaRe = DecimalDeFila(factura, "TRe" + i);
            var yaBase = yaBases[i - 1];
            if (baseTramo == 0 && cuotaIva == 0 && cuotaRe == 0 && yaBase == 0)
            {
                continue;
            }

            tramos.Add(new CalculoRectificativa.TramoOriginal
            {
                Numero = i,
                Base = baseTramo,
                PorcentajeIva = DecimalDeFila(factura, "Iva" + i),
                Cuota = cuotaIva,
                PorcentajeRe = DecimalDeFila(factura, "Re" + i),
                Re = cuotaRe,
                YaRectificado = yaBase
            });
        }

        // The date is kept only when FechaFactura already holds a DateTime; any other value leaves
        // it null.
        DateTime? fechaFactura = factura.TryGetValue("FechaFactura", out var v) && v is DateTime d ? d : null;
        var asiento = FirstValue(factura, "Asiento");

        return new FacturaRectificable
        {
            CodCliente = codCliente.Trim(),
            NombreFiscal = FirstValue(factura, "NombreFiscal", "Nombre"),
            Seccion = secc,
            NumFactura = numFactura.Trim(),
            FechaFactura = fechaFactura,
            Total = DecimalDeFila(factura, "Total"),
            PorcentajeIrpf = DecimalDeFila(factura, "IRPF"),
            Irpf = DecimalDeFila(factura, "TIRPF"),
            Contabilizada = !string.IsNullOrWhiteSpace(asiento) && !EsCeroDocumento(asiento),
            PuedeSaberRectificacionesPrevias = tieneRelacionado,
            Tramos = tramos
        };
    }
}
