using System.Globalization;
using System.Reflection;
using SolvaDor.Modules.Documentos.Models;

namespace SolvaDor.Shared.Documentos;

/// <summary>
/// Reglas de Duplicar para los tres documentos de cliente (Presupuesto, Pedido y Albarán de ventas).
/// LIGERO a propósito: sin base de datos y sin ventanas. La pantalla pone su BD, sus ventanas y sus textos; aquí
/// mandan las REGLAS, para probarlas sin BD y para que la próxima pantalla herede los bordes.
/// </summary>
/// <remarks>
/// Qué decide aquí y qué deja en la pantalla:
/// - QUÉ SE DUPLICA: presupuesto, pedido y albarán (por tipo de documento, con o sin etiqueta). Una FACTURA
///   no se duplica: lleva su número oficial, su asiento y sus recibos.
/// - CUÁL ES EL ORIGINAL: sin documento guardado o sin líneas no hay nada que duplicar.
/// - QUÉ SE COPIA DE LA CABECERA: todo menos lo que identifica el ORIGINAL (Numero, Fecha, Seccion, Etiquetas),
///   lo que dice su estado (Emitido, Pedido/Servido), sus cobros y sus referencias a factura. Los importes
///   calculados no se copian y el total se PONE A CERO: el caller recalcula.
/// - QUÉ SE COPIA DE LAS LÍNEAS: todo menos lo que identifica el ORIGINAL (NumDocumento, NumLinea) y lo que lo
///   marca (CantidadServida, estado, pedido de origen, lote). El número de orden de las líneas del duplicado
///   es 1,2,3…, porque van bajo un NumDocumento nuevo.
/// - EL NÚMERO NUEVO lo pide el caller, y luego se asigna a las líneas.
/// </remarks>
public static class ReglasDuplicarDocumento
{
    /// <summary>Lo que se escribe para pedir el número automático.</summary>
    public const string ElAsterisco = "*";

    /// <summary>La sección que se pone cuando no viene ninguna.</summary>
    public const string LaSeccionPorDefecto = "0";

    /// <summary>Cuántos artículos distintos se comprueban como mucho al duplicar; con más no se miran.</summary>
    public const int ElTopeDeArticulosQueSeMiran = 200;

    /// <summary>Qué se duplica de un documento de ventas, SEGÚN su TIPO (texto libre: «Presupuesto»/«Pedido»/«Albaran», con o sin etiqueta). NoSeDuplica para una factura, o un documento sin tipo.</summary>
    public static QueSeDuplica LoQueSeDuplica(string? tipoDocumento)
    {
        // Null and whitespace-only both count as no type, so a blank type never reaches the prefix
        // checks and cannot be duplicated.
        var t = (tipoDocumento ?? "").Trim();
        if (t.Length == 0) return QueSeDuplica.NoSeDuplica;
        // Matching is by prefix and case-insensitive, so "pedido 2" or "ALBARAN x" still match;
        // the first prefix that fits wins, and an "Albarán" spelt with the accent does not match
        // "Albaran".
        if (Empieza(t, "Presupuesto")) return QueSeDuplica.Presupuesto;
        if (Empieza(t, "Pedido")) return QueSeDuplica.Pedido;
        if (Empieza(t, "Albaran")) return QueSeDuplica.Albaran;
        return QueSeDuplica.NoSeDuplica;
    }

    /// <summary>
    /// Ordinal comparison, so the result does not depend on the workstation's culture.
    /// </summary>
    private static bool Empieza(string texto, string que)
        => texto.StartsWith(que, StringComparison.OrdinalIgnoreCase);

    /// <summary>Si el tipo del cursor se puede duplicar: presupuesto, pedido o albarán.</summary>
    public static bool SePuedeDuplicar(string? tipoDocumento)
        => LoQueSeDuplica(tipoDocumento) != QueSeDuplica.NoSeDuplica;

    /// <summary>
    /// El mismo criterio con las salidas de CAJA encima: una venta de caja se cobra y se factura en el mismo
    /// acto, así que no se duplica.
    /// </summary>
    public static bool SePuedeDuplicar(string? tipoDocumento, bool esLaCaja, bool esVentaDeMostrador)
        => !esLaCaja && !esVentaDeMostrador && SePuedeDuplicar(tipoDocumento);

    /// <summary>El porqué cuando no se puede duplicar (mensaje para la pantalla), o "" si se puede.</summary>
    public static string PorQueNoSePuedeDuplicar(string? tipoDocumento, int numeroDelOriginal, int cuantasLineas)
        => PorQueNoSePuedeDuplicar(tipoDocumento, esLaCaja: false, esVentaDeMostrador: false, numeroDelOriginal, cuantasLineas);

    /// <summary>El porqué cuando no se puede duplicar (mensaje para la pantalla), o "" si se puede.</summary>
    /// <param name="esLaCaja">La salida de la caja.</param>
    /// <param name="esVentaDeMostrador">La salida del mostrador.</param>
    public static string PorQueNoSePuedeDuplicar(string? tipoDocumento, bool esLaCaja, bool esVentaDeMostrador, int numeroDelOriginal, int cuantasLineas)
    {
        // Checks run in a fixed order and only the first reason found is returned: till sales
        // first, then the type, then whether the original is saved, then whether it has lines.
        if (esLaCaja || esVentaDeMostrador)
            return "Una venta de caja no se duplica: se cobra y se factura en el mismo acto, como ticket. Para otra venta, ábrela nueva en la caja.";
        if (!SePuedeDuplicar(tipoDocumento))
            return "Solo se duplican presupuestos, pedidos y albaranes. Una factura lleva su número oficial, su asiento y sus recibos: para hacer otra, usa la pantalla de facturar.";
        // A number of zero or less means the original was never saved.
        if (numeroDelOriginal <= 0)
            return "Este documento todavía no está guardado, así que no hay nada que duplicar. Guárdalo primero.";
        if (cuantasLineas <= 0)
            return "Este documento no tiene líneas, y duplicar sirve precisamente para no tener que volver a meterlas.";
        return "";
    }

    /// <summary>
    /// Qué número pide el operador: «*» (o vacío) es el AUTOMÁTICO, el que toca en la sección; un número suelto
    /// es un número A MANO.
    /// </summary>
    public static ElNumeroQueSeQuiere QueNumeroSeQuiere(string? tecleado, int elQueToca)
    {
        // Blank and "*" both ask for the automatic number; surrounding spaces are ignored.
        var lo = (tecleado ?? "").Trim();
        if (lo.Length == 0 || lo == ElAsterisco)
            return new ElNumeroQueSeQuiere
            {
                EsElAutomatico = true,
                Numero = elQueToca,
                PorQueNo = elQueToca > 0 ? "" : "No se ha podido calcular el número que toca en esta sección. Escríbelo a mano, o revisa la tabla de secciones.",
            };

        // Parsed with the invariant culture and integer style only, so "1.000" or "12,5" are
        // rejected, as are zero and negatives; Numero is then left at 0.
        if (!int.TryParse(lo, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) || n <= 0)
            return new ElNumeroQueSeQuiere { EsElAutomatico = false, Numero = 0, PorQueNo = $"«{lo}» no es un número de documento. Déjalo en «{ElAsterisco}» para que lo ponga el programa, o escribe un número." };

        // A typed number gets no PorQueNo here; whether it is free is checked separately in
        // PorQueNoSePuedeUsarEseNumero.
        return new ElNumeroQueSeQuiere { EsElAutomatico = false, Numero = n };
    }

    /// <summary>El porqué cuando el número escrito ya lo tiene otro documento de la misma sección, o "" si vale.</summary>
    public static string PorQueNoSePuedeUsarEseNumero(int numero, bool estaLibre, int elQueToca)
    {
        // Zero or less is not judged here, because QueNumeroSeQuiere has already given the reason
        // for a bad number.
        if (numero <= 0)
            return "";
        if (estaLibre)
            return "";
        // The hint about the automatic number is only added when the expected number is known
        // (greater than 0).
        return $"El número {numero.ToString(CultureInfo.CurrentCulture)} ya está usado en esta sección." + (elQueToca > 0 ? $" El que toca es el {elQueToca.ToString(CultureInfo.CurrentCulture)}: deja un «{ElAsterisco}» y se pone solo." : "");
    }

    // --- Fecha de entrega: cómo se COMPONE, cómo SE LEE EL TEXTO DEL CAMPO, y de qué EJERCICIO es ---
    //
    // La grafía que se escribe es siempre dd/MM/yyyy, independiente de la cultura del puesto.

    /// <summary>La fecha de entrega tecleada como viaja a la cabecera: «dd/MM/yyyy», y «» si está en blanco.</summary>
    public static string LaFechaDeEntregaQueSePone(DateTime? loQueSeHaEscrito)
        => loQueSeHaEscrito?.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) ?? "";

    /// <summary>
    /// Lee la fecha de entrega TAL COMO SE HA ESCRITO: en blanco = «ninguna» (el duplicado nace sin fecha de
    /// entrega), una que se lea = esa, y una que NO se lea = un aviso que dice por qué.
    /// </summary>
    public static LaFechaQueSeQuiere QueFechaDeEntregaSeQuiere(string? tecleado)
    {
        // Blank text is not an error: the duplicate simply gets no delivery date.
        var texto = (tecleado ?? "").Trim();
        if (texto.Length == 0)
            return new LaFechaQueSeQuiere { EstaEnBlanco = true };

        // Los formatos del programa primero.
        foreach (var formato in new[] { "dd/MM/yyyy", "d/M/yyyy", "dd-MM-yyyy", "yyyy-MM-dd" })
        {
            // The fixed formats come first with the invariant culture, so "03/04/2025" is always
            // read as 3 April, whatever the workstation's culture.
            if (DateTime.TryParseExact(texto, formato, CultureInfo.InvariantCulture, DateTimeStyles.None, out var exacta))
                return new LaFechaQueSeQuiere { Fecha = exacta };
        }

        // Y si no, la cultura del puesto.
        if (DateTime.TryParse(texto, CultureInfo.CurrentCulture, DateTimeStyles.None, out var delReloj))
            return new LaFechaQueSeQuiere { Fecha = delReloj };

        // Only reached when neither the fixed formats nor the workstation's culture can read the
        // text.
        return new LaFechaQueSeQuiere { PorQueNo = $"«{texto}» no es una fecha. Escríbela como dd/mm/aaaa, o déjala vacía para que el duplicado nazca sin fecha de entrega." };
    }

    /// <summary>
    /// El EJERCICIO de una fecha del documento, leída TAL COMO SALE DE LA TABLA (dd/MM/yyyy, con o sin cero,
    /// yyyy-MM-dd, MM/dd/yyyy, o lo que lean la cultura del puesto o la invariante). Devuelve 0 si no se sabe leer.
    /// </summary>
    public static int ElEjercicioDe(string? fecha)
    {
        // 0 means "don't know", both for empty text and for text that cannot be read; callers must
        // not treat 0 as a real year.
        var texto = (fecha ?? "").Trim();
        if (texto.Length == 0)
            return 0;

        // Los formatos del programa primero.
        foreach (var formato in new[] { "dd/MM/yyyy", "d/M/yyyy", "yyyy-MM-dd", "MM/dd/yyyy" })
        {
            // Unlike the delivery date, MM/dd/yyyy is also accepted, but after dd/MM/yyyy, so an
            // ambiguous "03/04/2025" is still read as day/month; only something like "04/25/2025"
            // falls through to month/day.
            if (DateTime.TryParseExact(texto, formato, CultureInfo.InvariantCulture, DateTimeStyles.None, out var exacta))
                return exacta.Year;
        }

        // Y si no, lo que la cultura del PUESTO diga que es.
        if (DateTime.TryParse(texto, CultureInfo.CurrentCulture, DateTimeStyles.None, out var delReloj))
            return delReloj.Year;

        // Last try with the invariant culture, for text the workstation's culture cannot read.
        if (DateTime.TryParse(texto, CultureInfo.InvariantCulture, DateTimeStyles.None, out var invariante))
            return invariante.Year;

        return 0;
    }

    // --- Los campos que se copian ---

    /// <summary>Si un campo de la cabecera se copia al duplicado (no está en la lista de los que no se copian).</summary>
    public static bool SeCopiaDeLaCabecera(string? campo)
        => !LosCamposQueNoSeCopianDeLaCabecera.AsSpan().Contains((campo ?? "").Trim(), StringComparer.Ordinal);

    /// <summary>Si un campo de la línea se copia al duplicado (no está en la lista de los que no se copian).</summary>
    public static bool SeCopiaDeLaLinea(string? campo)
        => !LosCamposQueNoSeCopianDeLaLinea.AsSpan().Contains((campo ?? "").Trim(), StringComparer.Ordinal);

    /// <summary>Campos de la cabecera que NO se copian: identifican o describen el ORIGINAL (su número, sus etiquetas, su EMITIDO/PEDIDO/SERVIDO, sus cobros y sus referencias a factura) o se recalculan. Todo el resto sí.</summary>
    public static readonly string[] LosCamposQueNoSeCopianDeLaCabecera =
    {
        // IDENTIDAD DEL ORIGINAL.
        nameof(DocumentoCabecera.Numero), nameof(DocumentoCabecera.Fecha), nameof(DocumentoCabecera.Seccion),
        nameof(DocumentoCabecera.FechaEntrega),
        // LO QUE SE HA EMITIDO/PEDIDO/SERVIDO, y sus etiquetas.
        nameof(DocumentoCabecera.Emitido), nameof(DocumentoCabecera.Pedido), nameof(DocumentoCabecera.Servido),
        nameof(DocumentoCabecera.Etiquetas),
        nameof(DocumentoCabecera.NumPresupuesto), nameof(DocumentoCabecera.FechaPresupuesto),
        // LO QUE SE HA COBRADO.
        nameof(DocumentoCabecera.ACuenta), nameof(DocumentoCabecera.AsientoAC), nameof(DocumentoCabecera.FechaAC),
        // SU FACTURACIÓN.
        nameof(DocumentoCabecera.NumFactura), nameof(DocumentoCabecera.FechaFactura),
        nameof(DocumentoCabecera.NumDoc), nameof(DocumentoCabecera.NumSerieFactura),
        nameof(DocumentoCabecera.Rectificativa), nameof(DocumentoCabecera.CliProRelacionadoEC),
        nameof(DocumentoCabecera.DocRelacionadoEC), nameof(DocumentoCabecera.FechaFacturaRelacionadoEC),
        nameof(DocumentoCabecera.DescripcionOperacion),
        // LO CALCULADO: se pone a CERO y lo rellena el recalcular.
        nameof(DocumentoCabecera.BaseImponible1), nameof(DocumentoCabecera.BaseImponible2), nameof(DocumentoCabecera.BaseImponible3),
        nameof(DocumentoCabecera.TIva1), nameof(DocumentoCabecera.TIva2), nameof(DocumentoCabecera.TIva3),
        nameof(DocumentoCabecera.TotalIrpf), nameof(DocumentoCabecera.PorcentajeIrpf),
        nameof(DocumentoCabecera.RE1), nameof(DocumentoCabecera.RE2), nameof(DocumentoCabecera.RE3),
        nameof(DocumentoCabecera.TRE1), nameof(DocumentoCabecera.TRE2), nameof(DocumentoCabecera.TRE3),
        nameof(DocumentoCabecera.TotalRecargo), nameof(DocumentoCabecera.Total),
    };

    /// <summary>Campos de la LÍNEA que NO se copian: identifican el documento y la línea del ORIGINAL, su cantidad servida, su pedido de origen, su lote y estado, su fecha de entrega y su coste medio. TODO el resto sí.</summary>
    public static readonly string[] LosCamposQueNoSeCopianDeLaLinea =
    {
        nameof(DocumentoLinea.NumDocumento), nameof(DocumentoLinea.NumLinea), nameof(DocumentoLinea.Linea),
        nameof(DocumentoLinea.OriginalNumLinea), nameof(DocumentoLinea.Seccion),
        // LO SERVIDO de la línea, que el duplicado pone a cero.
        nameof(DocumentoLinea.CantidadServida),
        // EL ORIGEN EN EL PEDIDO de un albarán.
        nameof(DocumentoLinea.NumPedido),
        // EL LOTE Y EL ESTADO.
        nameof(DocumentoLinea.Lote), nameof(DocumentoLinea.CodEstado),
        nameof(DocumentoLinea.FechaEntrega), nameof(DocumentoLinea.PrecioCosteMedio),
    };

    // --- La cabecera y las líneas del DUPLICADO ---

    /// <summary>
    /// La cabecera que NACE de un duplicado, a partir de la del ORIGINAL: copia todas las propiedades menos las
    /// que no se copian.
    /// </summary>
    /// <remarks>
    /// Después pone el tercero, el número, la fecha, la sección (o la de por defecto), la fecha de entrega y el
    /// total a «0»; el caller recalcula los importes.
    /// </remarks>
    public static DocumentoCabecera ComoNaceLaCabeceraDelDuplicado(
        DocumentoCabecera original, string codTercero, string nombreTercero, int numero, DateTime fecha, string seccion, DateTime? fechaEntrega)
    {
        // With no original, an empty header is returned and the caller's data is not applied.
        var dup = new DocumentoCabecera();
        if (original is null) return dup;

        // Para todas menos las que no se copian, recorriendo las propiedades de DocumentoCabecera.
        foreach (var campo in typeof(DocumentoCabecera).GetProperties())
        {
            // Read-only or write-only properties are skipped, and so are the ones on the
            // do-not-copy list, compared by name, ordinally and case-sensitively.
            if (!campo.CanRead || !campo.CanWrite || !SeCopiaDeLaCabecera(campo.Name)) continue;
            // This is a shallow copy: a reference-type property ends up shared between the
            // original and the duplicate.
            campo.SetValue(dup, campo.GetValue(original));
        }

        // Set after the copy loop, so the new customer always overwrites the one copied from the
        // original.
        dup.CodCliente = (codTercero ?? "").Trim();
        dup.NombreCliente = (nombreTercero ?? "").Trim();
        dup.Numero = numero;
        // The date is always written as dd/MM/yyyy with the invariant culture, the same format
        // ElEjercicioDe tries first.
        dup.Fecha = fecha.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
        // A blank section becomes "0", the same value that ReglasNumeroDeDocumento treats as "no
        // section".
        dup.Seccion = string.IsNullOrWhiteSpace(seccion) ? LaSeccionPorDefecto : seccion.Trim();
        dup.FechaEntrega = LaFechaDeEntregaQueSePone(fechaEntrega);
        // The total is a string: "0" here, left for the caller's recalculation.
        dup.Total = "0";
        return dup;
    }

    /// <summary>
    /// Las líneas del DUPLICADO: una copia de cada línea del ORIGINAL (sin las nulas), menos los campos que no
    /// se copian, bajo el tercero, número, sección y fecha de entrega nuevos, numeradas 1,2,3… y con la cantidad
    /// servida a «0».
    /// </summary>
    public static List<DocumentoLinea> ComoNacenLasLineasDelDuplicado(
        IEnumerable<DocumentoLinea> originales, string codTercero, int numero, string seccion, DateTime? fechaEntrega)
    {
        var dup = new List<DocumentoLinea>();
        var tercero = (codTercero ?? "").Trim();
        var seccionDup = string.IsNullOrWhiteSpace(seccion) ? LaSeccionPorDefecto : seccion.Trim();
        var fechaEntregaDup = LaFechaDeEntregaQueSePone(fechaEntrega);
        var orden = 1; // el número de orden de las líneas del duplicado es 1,2,3… (van bajo un NumDocumento nuevo)
        // A null collection gives an empty list rather than an exception.
        foreach (var linea in originales ?? Enumerable.Empty<DocumentoLinea>())
        {
            // Null lines are skipped without using up a number, so the numbering stays 1,2,3… with
            // no gaps.
            if (linea is null) continue;
            // Para todas menos las que no se copian, igual que la cabecera.
            var nueva = new DocumentoLinea();
            // Same copy rule as the header: only readable, writable properties that are not on the
            // list, copied shallowly.
            foreach (var campo in typeof(DocumentoLinea).GetProperties())
            {
                if (!campo.CanRead || !campo.CanWrite || !SeCopiaDeLaLinea(campo.Name)) continue;
                campo.SetValue(nueva, campo.GetValue(linea));
            }
            nueva.CodCliente = tercero;
            nueva.NumDocumento = numero;
            // Numbering is by position among the non-null lines: three lines, one of them null,
            // give 1 and 2.
            nueva.NumLinea = orden++;
            nueva.Seccion = seccionDup;
            nueva.FechaEntrega = fechaEntregaDup;
            nueva.CantidadServida = "0";
            dup.Add(nueva);
        }
        return dup;
    }

    // --- Lo que hay que SABER antes de dejar el duplicado (aviso de la ventana) ---

    /// <summary>El aviso de la ventana, como texto, o "" si no hay nada que decir.</summary>
    public static string ComoSeDiceLoQueHayQueSaber(LoQueHayQueSaberAlDuplicar? aviso)
    {
        // HayAlgoQueDecir decides on its own whether there is a notice; with false, nothing is
        // said even if some items are filled in.
        if (aviso is null || !aviso.HayAlgoQueDecir)
            return "";

        var partes = new List<string>();
        if (aviso.CambiaElTercero)
            partes.Add("Has cambiado de cliente o proveedor: las líneas se copian con los precios que tenían, que son los del documento original. Si la tarifa del nuevo es otra, repásalos.");
        // At most 6 codes are listed; with more, "…" is added, but the count shows the full
        // number.
        if (aviso.ArticulosQueYaNoValen.Count > 0)
            partes.Add(
                $"{aviso.ArticulosQueYaNoValen.Count.ToString(CultureInfo.CurrentCulture)} artículo(s) de este documento ya no existen o están de baja (" +
                string.Join(", ", aviso.ArticulosQueYaNoValen.Take(6)) + (aviso.ArticulosQueYaNoValen.Count > 6 ? "…" : "") + "). Se copian igual, pero revísalos.");
        if (aviso.ArticulosSinMirar > 0)
            partes.Add(
                $"Este documento tiene {aviso.ArticulosSinMirar.ToString(CultureInfo.CurrentCulture)} artículos distintos, demasiados para comprobarlos aquí sin hacerte esperar: NO se ha mirado si siguen existiendo.");
        if (aviso.CambiaDeEjercicio)
            partes.Add(
                $"El original es de {aviso.EjercicioDelOriginal.ToString(CultureInfo.CurrentCulture)} y el duplicado va a {aviso.EjercicioDeLaFechaNueva.ToString(CultureInfo.CurrentCulture)}. El número sale del contador de la sección, que no distingue ejercicios.");

        // The parts are joined with a space in a fixed order: customer, items, items not checked,
        // financial year.
        return string.Join(" ", partes);
    }

    /// <summary>El texto del estado al terminar, sea cual sea el documento.</summary>
    public static string ComoSeDiceLoDuplicado(QueSeDuplica que, int numeroNuevo, int cuantasLineas)
        => $"{ComoSeLlama(que)} {numeroNuevo.ToString(CultureInfo.CurrentCulture)}, con {cuantasLineas.ToString(CultureInfo.CurrentCulture)} línea(s).";

    /// <summary>El nombre del documento, para los mensajes.</summary>
    public static string ComoSeLlama(QueSeDuplica que) => que switch
    {
        QueSeDuplica.Presupuesto => "Presupuesto",
        QueSeDuplica.Pedido => "Pedido",
        QueSeDuplica.Albaran => "Albarán",
        _ => "",
    };
}
