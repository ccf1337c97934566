/*
 * Builds the demo company's accounting from its generated documents. Invoices are taken in issue
 * order, and each one gets its receipts from its payment type. The code then decides which
 * receipts are paid and on what day, and queues one item for the invoice and one for each paid
 * receipt that must be booked. The queue is sorted by date and numbered from 1 in each year;
 * invoice entries are built from the invoice, and payment entries through the receipt-entry
 * planning rules, which also stamp the receipt with its entry. Comprobar takes what Generar
 * returned and lists every broken rule as a message, returning an empty list when all hold.
 */
using System.Globalization;
using SolvaDor.Shared.Contabilidad;

namespace SolvaDor.Shared.Datos;

// ============================================================================
//  L O S   A S I E N T O S   Y   L O S   C O B R O S
// ============================================================================
//
//   1. El apunte de ventas lleva el centro que la analítica da a la venta, y el
//      de compras el centro de la regla de la analítica. Ningún otro apunte
//      lleva centro de coste.
//
//   2. Cada factura da sus recibos según su tipo de pago: tantos como
//      vencimientos, con el último recogiendo los céntimos del redondeo.
//
//   3. Un recibo se da por cobrado si venció hace al menos 15 días, salvo uno
//      de cada siete. El cobro se asienta si es del año en curso y tiene al
//      menos 20 días.
//
//   4. El banco de los cobros y los pagos es SIEMPRE la 5720000000.
//
//   5. Los asientos se numeran por años, en el orden de su fecha.
public static class ContabilidadDemostracionEmpresa
{
    public const string CuentaVentas = "7000000000";
    public const string CuentaIvaRepercutido = "4770000000";
    public const string CuentaCompras = "6000000000";
    public const string CuentaIvaSoportado = "4720000000";
    /// <summary>
    /// Every entry Generar builds, invoice or payment, carries this type, and Comprobar reports any
    /// entry whose type differs from it.
    /// </summary>
    public const string TipoDelAsientoDeUnaFactura = "";
    public const int DiasParaDarloPorCobrado = 15;
    /// <summary>
    /// A due receipt stays unpaid when (1-based invoice position + receipt number) is a multiple of
    /// 7; for example, invoice 3 with receipt 4 gives 7, so it is left unpaid.
    /// </summary>
    public const int UnoDeCadaCuantosNoSeCobra = 7;
    public const string CuentaBanco = "5720000000";
    public const int DiasQueTardaEnAsentarse = 20;

    /// <summary>
    /// Output of Generar; payment items in the queue refer to receipts by their index in Recibos,
    /// so that list's order is part of the contract.
    /// </summary>
    public sealed class Resultado
    {
        public List<ReciboDemostracion> Recibos { get; } = new();
        public List<AsientoDemostracion> Asientos { get; } = new();

        // Qué asiento lleva cada factura, por su número.
        public Dictionary<int, (int Asiento, DateTime Fecha)> AsientoDeLaFacturaDeVenta { get; } = new();
        public Dictionary<int, (int Asiento, DateTime Fecha)> AsientoDeLaFacturaDeCompra { get; } = new();

        /// <summary>
        /// One above the highest per-year count, or 1 when nothing was booked.
        /// </summary>
        public int SiguienteAsiento { get; set; } = 1;
    }

    /// <summary>
    /// Booked only in the same calendar year as hoy and at least 20 days back: if hoy is day 60 of
    /// a year, payments up to day 40 of that year qualify, day 41 does not, and any earlier year
    /// never does.
    /// </summary>
    public static bool SeContabilizaElCobro(DateTime fechaCobro, DateTime hoy)
        => fechaCobro.Year == hoy.Year && fechaCobro.Date <= hoy.Date.AddDays(-DiasQueTardaEnAsentarse);

    /// <summary>
    /// Shifts the due date by the delay and moves a result that falls on 1 January one day later,
    /// so no payment is ever dated on the first day of a year.
    /// </summary>
    public static DateTime FechaDelCobro(DateTime vencimiento, int retraso)
    {
        DateTime fecha = vencimiento.Date.AddDays(retraso);
        return fecha.Month == 1 && fecha.Day == 1 ? fecha.AddDays(1) : fecha;
    }

    public static ContabilidadDemostracionEmpresa.Resultado Generar(
        DocumentosDemostracionEmpresa.Resultado documentos, DateTime hoy)
    {
        ContabilidadDemostracionEmpresa.Resultado r = new();

        // Payment type codes must be unique ignoring case, or ToDictionary throws.
        Dictionary<string, TipoDePagoInicial> tiposDePago = DatosInicialesEmpresa.TiposDePago
            .ToDictionary(t => t.Codigo, StringComparer.OrdinalIgnoreCase);

        // Las facturas en el orden en que se emitieron.
        List<DocumentoDemostracion> facturas = documentos.Documentos
            .Where(d => d.Tipo == TipoDocDemostracion.Factura)
            .OrderBy(d => d.Fecha).ThenBy(d => d.EsCompra).ThenBy(d => d.Numero)
            .ToList();

        // Maps each client code to its index in the client list, which the analytics uses to pick
        // the sales cost centre; if a code repeats, its last index wins.
        Dictionary<string, int> posicionDelCliente = new(StringComparer.OrdinalIgnoreCase);
        for (int ic = 0; ic < DatosDemostracionEmpresa.Clientes.Count; ic++)
            posicionDelCliente[DatosDemostracionEmpresa.Clientes[ic].Codigo] = ic;

        // Se acumulan las facturas y los cobros, se ordenan por fecha al final
        // y se numeran según de donde vinieron.
        List<(DateTime Fecha, int Tipo, bool Compra, int Numero, string CodTercero, int NumRecibo, int Posicion)> apuntes = new();
        // posicion counts invoices from 1 and feeds the unpaid and delay formulas; the queued
        // invoice stores posicion - 1, its index in facturas.
        int posicion = 0;
        foreach (DocumentoDemostracion f in facturas)
        {
            posicion++;
            // Tipo 0 marks an invoice and 1 a payment, so on the same date the invoice entry is
            // numbered first.
            apuntes.Add((f.Fecha, 0, f.EsCompra, f.Numero, f.CodTercero ?? "", 0, posicion - 1));

            // An unknown payment code leaves tipo null, giving a single receipt that falls due on
            // the invoice date.
            tiposDePago.TryGetValue(f.CodTipoPago, out TipoDePagoInicial? tipo);
            // Math.Max keeps a zero or negative count from dividing by zero or giving no receipts.
            int vencimientos = Math.Max(1, tipo?.NumVencimientos ?? 1);
            int primerVencimiento = tipo?.PrimerVencimiento ?? 0;
            int intervalo = tipo?.Intervalo ?? 0;
            // For a total of 100.00 over 3 due dates, the instalment is 33.33 and the last receipt
            // takes 100.00 - 66.66 = 33.34, so the receipts always add up to the total.
            decimal cuota = Math.Round(f.Total / vencimientos, 2, MidpointRounding.AwayFromZero);
            decimal acumulado = 0m;
            for (int numRecibo = 1; numRecibo <= vencimientos; numRecibo++)
            {
                decimal importe = numRecibo == vencimientos
                    ? Math.Round(f.Total - acumulado, 2, MidpointRounding.AwayFromZero)
                    : cuota;
                acumulado += importe;
                // With first due 30 and interval 30, receipts fall due 30, 60 and 90 days after
                // the invoice.
                DateTime vencimiento = f.Fecha.AddDays(primerVencimiento + (numRecibo - 1) * intervalo);
                bool cobrado = vencimiento <= hoy.Date.AddDays(-DiasParaDarloPorCobrado)
                    && (posicion + numRecibo) % UnoDeCadaCuantosNoSeCobra != 0;
                // The delay is 0 to 9 days; invoice 5 with receipt 2 gives 7 % 10 = 7 days after
                // the due date.
                DateTime? fechaCobro = cobrado ? FechaDelCobro(vencimiento, (posicion + numRecibo) % 10) : null;

                // The receipt starts without an entry; AsientoDelCobro fills Asiento and
                // FechaAsiento later if the payment is booked.
                r.Recibos.Add(new ReciboDemostracion(f.Seccion, DocumentosDemostracionEmpresa.NumeroDeLaFacturaEnSusRecibos(f),
                    numRecibo, f.CodTercero, f.Fecha, vencimiento, importe, f.CodFormaPago, f.CodRepresentante, cobrado, f.EsCompra)
                    { FechaCobro = fechaCobro });

                // The queued payment keeps the index of the receipt just added, which
                // AsientoDelCobro reads and replaces, so r.Recibos must not be reordered before
                // numbering.
                if (fechaCobro is DateTime fecha && SeContabilizaElCobro(fecha, hoy))
                    apuntes.Add((fecha, 1, f.EsCompra, f.Numero, f.CodTercero ?? "", numRecibo, r.Recibos.Count - 1));
            }
        }

        // Last entry number used in each year, keyed by year.
        Dictionary<int, int> ultimoDelAnio = new();
        // The full sort key gives a fixed order: date, invoices before payments, sales before
        // purchases (false sorts first), number, third party, then receipt. Numbering repeats run
        // after run.
        foreach ((DateTime Fecha, int Tipo, bool Compra, int Numero, string CodTercero, int NumRecibo, int Posicion) orden in
            apuntes.OrderBy(x => x.Fecha).ThenBy(x => x.Tipo).ThenBy(x => x.Compra).ThenBy(x => x.Numero).ThenBy(x => x.CodTercero, StringComparer.Ordinal).ThenBy(x => x.NumRecibo))
        {
            int anio = orden.Fecha.Year;
            ultimoDelAnio.TryGetValue(anio, out int n);
            // Each year starts at 1: the first entry of a new year finds no counter and gets n =
            // 1.
            ultimoDelAnio[anio] = n = n + 1;

            if (orden.Tipo == 0)
                r.Asientos.Add(AsientoDeLaFactura(facturas[orden.Posicion], n, r, posicionDelCliente, hoy));
            else
                r.Asientos.Add(AsientoDelCobro(r, orden.Posicion, n, facturas));
        }

        // Takes the maximum over all years: 40 entries in one year and 12 in the next give 41.
        r.SiguienteAsiento = ultimoDelAnio.Count == 0 ? 1 : ultimoDelAnio.Values.Max() + 1;
        return r;
    }

    /// <summary>
    /// A purchase debits purchases for the base and input VAT for the tax, and credits the supplier
    /// for the total. A sale debits the client for the total and credits sales and output VAT. The
    /// entry balances only when Total equals BaseTotal plus CuotaTotal, and Comprobar checks that
    /// with Cuadra.
    /// </summary>
    private static AsientoDemostracion AsientoDeLaFactura(DocumentoDemostracion f, int n, Resultado r,
        Dictionary<string, int> posicionDelCliente, DateTime hoy)
    {
        AsientoDemostracion asiento = new(f.Fecha, n, f.Seccion, TipoDelAsientoDeUnaFactura);
        // The trimmed code serves as the third party's account and as the key for the client
        // lookup below.
        string cuentaTercero = (f.CodTercero ?? "").Trim();
        // The concept is cut to 100 characters by Recortar.
        string concepto = Recortar((f.EsCompra ? "S/Fra. " : "N/Fra. ")
            + f.Numero.ToString(CultureInfo.InvariantCulture) + " " + f.NombreTercero, 100);
        // Line numbers run from 1 in the order the lines are added.
        int apunte = 0;

        if (f.EsCompra)
        {
            asiento.Apuntes.Add(new ApunteDemostracion(f.Fecha, n, ++apunte, f.Seccion, CuentaCompras, concepto, f.BaseTotal, 0m, CentroDelApunteDeCompras()));
            if (f.CuotaTotal != 0m)
                asiento.Apuntes.Add(new ApunteDemostracion(f.Fecha, n, ++apunte, f.Seccion, CuentaIvaSoportado, concepto, f.CuotaTotal, 0m, ""));
            asiento.Apuntes.Add(new ApunteDemostracion(f.Fecha, n, ++apunte, f.Seccion, cuentaTercero, concepto, 0m, f.Total, ""));
            // Keyed by invoice number, so a later purchase invoice with the same number overwrites
            // the earlier one's entry.
            r.AsientoDeLaFacturaDeCompra[f.Numero] = (n, f.Fecha);
        }
        else
        {
            // A client missing from the list is passed to the analytics as position -1.
            string centro = AnaliticaDemostracionEmpresa.ElCentroDeLaVenta(
                posicionDelCliente.TryGetValue(cuentaTercero, out int posicion) ? posicion : -1, f.Fecha, hoy);
            asiento.Apuntes.Add(new ApunteDemostracion(f.Fecha, n, ++apunte, f.Seccion, cuentaTercero, concepto, f.Total, 0m, ""));
            asiento.Apuntes.Add(new ApunteDemostracion(f.Fecha, n, ++apunte, f.Seccion, CuentaVentas, concepto, 0m, f.BaseTotal, centro));
            if (f.CuotaTotal != 0m)
                asiento.Apuntes.Add(new ApunteDemostracion(f.Fecha, n, ++apunte, f.Seccion, CuentaIvaRepercutido, concepto, 0m, f.CuotaTotal, ""));
            r.AsientoDeLaFacturaDeVenta[f.Numero] = (n, f.Fecha);
        }
        return asiento;
    }

    /// <summary>
    /// Comprobar compares every purchases line with this same call.
    /// </summary>
    public static string CentroDelApunteDeCompras()
        => AnaliticaDemostracionEmpresa.LaRegla().CodCentro;

    private static AsientoDemostracion AsientoDelCobro(Resultado r, int posicionDelRecibo, int n, List<DocumentoDemostracion> facturas)
    {
        ReciboDemostracion recibo = r.Recibos[posicionDelRecibo];
        // Only receipts with a payment date are queued, so the value is present here.
        DateTime fecha = recibo.FechaCobro!.Value;
        bool esCobro = !recibo.EsCompra;
        // Finds the invoice by side, third party and receipt-side invoice number to get its name;
        // First throws if none matches.
        string nombre = facturas.First(f => f.EsCompra == recibo.EsCompra && f.CodTercero == recibo.CodTercero
            && DocumentosDemostracionEmpresa.NumeroDeLaFacturaEnSusRecibos(f) == recibo.NumFactura).NombreTercero;

        // Plans a single receipt in per-receipt mode against the bank account; Single requires
        // exactly one planned entry back.
        AsientoDeRecibos plan = ReglasAsientoDeRecibos.Planificar(
            new[]
            {
                new ReciboAContabilizar
                {
                    // Identifies the receipt as invoice number, a slash, then the receipt number,
                    // for example 25/2.
                    Id = recibo.NumFactura + "/" + recibo.NumRecibo.ToString(CultureInfo.InvariantCulture),
                    Seccion = recibo.Seccion,
                    CodTercero = recibo.CodTercero,
                    Divisa = "EUR",
                    Cambio = 1m,
                    Importe = recibo.Importe,
                    Descripcion = Recortar(ReglasAsientoDeRecibos.ConceptoDelRecibo(esCobro, recibo.NumFactura, recibo.FechaVencimiento, nombre), 100),
                },
            },
            ModoAsientoDeRecibos.PorRecibo, esCobro, CuentaBanco, null).Single();

        AsientoDemostracion asiento = new(fecha, n, plan.Seccion, "");
        int apunte = 0;
        foreach (ApunteDeRecibo a in plan.Apuntes)
            asiento.Apuntes.Add(new ApunteDemostracion(fecha, n, ++apunte, plan.Seccion, a.CodCuenta, a.Descripcion, a.Debe, a.Haber, ""));

        // Replaces the stored receipt with a copy carrying the entry number and the payment date
        // as the entry date, which Comprobar checks.
        r.Recibos[posicionDelRecibo] = recibo with { Asiento = n, FechaAsiento = fecha };
        return asiento;
    }

    /// <summary>
    /// Cuts text longer than max to its first max characters; shorter text is returned unchanged.
    /// </summary>
    private static string Recortar(string t, int max)
        => t.Length > max ? t.Substring(0, max) : t;

    public static IReadOnlyList<string> Comprobar(DocumentosDemostracionEmpresa.Resultado documentos, Resultado r, DateTime hoy)
    {
        List<string> errores = new();
        List<DocumentoDemostracion> facturas = documentos.Documentos
            .Where(d => d.Tipo == TipoDocDemostracion.Factura)
            .ToList();

        int asentados = r.Recibos.Count(x => x.Contabilizado);
        // Expected entries are one per invoice plus one per booked receipt.
        if (r.Asientos.Count != facturas.Count + asentados)
            errores.Add($"Hay {r.Asientos.Count} asientos para {facturas.Count} facturas y {asentados} cobros y pagos asentados.");

        // Entries keyed by date, number and section; duplicates keep the first and are reported
        // further down.
        Dictionary<(DateTime Fecha, int Asiento, string Seccion), AsientoDemostracion> porClave = r.Asientos
            .GroupBy(a => (a.FechaAsiento.Date, a.Asiento, a.Seccion))
            .ToDictionary(g => g.Key, g => g.First());

        foreach (ReciboDemostracion x in r.Recibos)
        {
            string elRecibo = $"El recibo {x.NumRecibo} de la factura {x.NumFactura} de {x.CodTercero}";
            // A receipt that is not booked must not carry an entry date.
            if (!x.Contabilizado)
            {
                if (x.FechaAsiento.HasValue)
                    errores.Add(elRecibo + " no está asentado y lleva fecha de asiento.");
                continue;
            }
            if (!x.Cobrado || !x.FechaCobro.HasValue)
            {
                errores.Add(elRecibo + " está asentado sin estar cobrado.");
                continue;
            }
            if (x.FechaAsiento != x.FechaCobro)
                errores.Add(elRecibo + ": el asiento no es del día del cobro.");
            if (x.FechaCobro > hoy.Date)
                errores.Add(elRecibo + " se ha cobrado en el futuro.");

            if (!porClave.TryGetValue((x.FechaAsiento!.Value.Date, x.Asiento, x.Seccion), out AsientoDemostracion? asiento))
            {
                errores.Add($"{elRecibo} apunta al asiento {x.Asiento}, que no existe.");
            }
            else
            {
                // A client payment must put the bank in the debit and the client in the credit,
                // and a supplier payment the reverse, each for the receipt amount, in an entry of
                // exactly two lines.
                decimal banco = asiento.Apuntes.Where(ap => ap.CodCuenta == CuentaBanco)
                    .Sum(ap => x.EsCompra ? ap.Haber : ap.Debe);
                decimal tercero = asiento.Apuntes.Where(ap => ap.CodCuenta == x.CodTercero)
                    .Sum(ap => x.EsCompra ? ap.Debe : ap.Haber);
                if (asiento.Apuntes.Count != 2 || banco != x.Importe || tercero != x.Importe)
                    errores.Add($"{elRecibo}: su asiento {x.Asiento} no lleva el banco y el tercero por {x.Importe} en el lado que toca.");
            }
        }

        foreach (AsientoDemostracion asiento in r.Asientos)
        {
            foreach (ApunteDemostracion apunte in asiento.Apuntes)
            {
                // Only sales and purchases lines may carry a cost centre, and purchases lines must
                // carry the one from the analytics rule.
                bool deVentasOCompras = apunte.CodCuenta == CuentaVentas || apunte.CodCuenta == CuentaCompras;
                if (!deVentasOCompras && apunte.CentroCoste.Length > 0)
                    errores.Add($"El apunte {apunte.Apunte} del asiento {asiento.Asiento} ({apunte.CodCuenta}) lleva centro de coste y no es de ventas ni de compras.");
                if (apunte.CodCuenta == CuentaCompras && apunte.CentroCoste != CentroDelApunteDeCompras())
                    errores.Add($"El apunte de compras del asiento {asiento.Asiento} del {asiento.FechaAsiento:dd/MM/yyyy} no lleva el centro del almacén.");
            }
        }

        int ventasConCentro = r.Asientos.SelectMany(a => a.Apuntes)
            .Count(ap => ap.CodCuenta == CuentaVentas && ap.CentroCoste.Length > 0);
        int ventas = r.Asientos.SelectMany(a => a.Apuntes)
            .Count(ap => ap.CodCuenta == CuentaVentas);
        // Needs at least 90% of sales lines with a centre: 20 lines with 17 centred give 170 < 180
        // and fail, while 18 give 180 and pass.
        if (ventas > 0 && ventasConCentro * 10 < ventas * 9)
            errores.Add($"Solo {ventasConCentro} de {ventas} apuntes de ventas llevan centro de coste: los listados de centros saldrían casi vacíos.");

        foreach (ReciboDemostracion x in r.Recibos)
        {
            // Works out again whether the receipt should have been booked, using the same rule as
            // Generar.
            bool tocaba = x.Cobrado && x.FechaCobro is DateTime cobro && SeContabilizaElCobro(cobro, hoy);
            if (tocaba != x.Contabilizado)
                errores.Add($"El recibo {x.NumRecibo} de la factura {x.NumFactura} de {x.CodTercero} "
                    + (tocaba ? "tendría que estar asentado y no lo está." : "está asentado y no le tocaba."));
        }

        // Only once hoy is past day 181 of its year does it require at least one booked client
        // payment and one booked supplier payment.
        if (hoy.DayOfYear > 181)
        {
            if (!r.Recibos.Any(x => x.Contabilizado && !x.EsCompra))
                errores.Add("No hay ni un cobro de cliente asentado: el plazo medio de cobro saldría vacío.");
            if (!r.Recibos.Any(x => x.Contabilizado && x.EsCompra))
                errores.Add("No hay ni un pago a proveedor asentado: el plazo medio de pago saldría vacío.");
        }

        foreach (AsientoDemostracion asiento in r.Asientos.Where(x => !x.Cuadra))
            errores.Add($"El asiento {asiento.Asiento} del {asiento.FechaAsiento:dd/MM/yyyy} NO CUADRA: debe {asiento.TotalDebe}, haber {asiento.TotalHaber}.");

        foreach (AsientoDemostracion asiento in r.Asientos)
        {
            if (asiento.Apuntes.Count < 2)
                errores.Add($"El asiento {asiento.Asiento} tiene {asiento.Apuntes.Count} apunte(s).");
            // Every entry must carry the same type as invoice entries.
            if (asiento.Tipo != "")
                errores.Add($"El asiento {asiento.Asiento} tiene el tipo «{asiento.Tipo}» y el de una factura es el normal: "
                    + "«A», «R» y «C» son apertura, regularización y CIERRE, y los balances los apartan.");

            foreach (ApunteDemostracion apunte in asiento.Apuntes)
            {
                if (apunte.Debe != 0m && apunte.Haber != 0m)
                    errores.Add($"El apunte {apunte.Apunte} del asiento {asiento.Asiento} está en el Debe Y en el Haber.");
                if (apunte.Debe == 0m && apunte.Haber == 0m)
                    errores.Add($"El apunte {apunte.Apunte} del asiento {asiento.Asiento} no mueve nada.");
                if (apunte.Debe < 0m || apunte.Haber < 0m)
                    errores.Add($"El apunte {apunte.Apunte} del asiento {asiento.Asiento} es negativo.");
                if (string.IsNullOrWhiteSpace(apunte.CodCuenta))
                    errores.Add($"El apunte {apunte.Apunte} del asiento {asiento.Asiento} no tiene cuenta.");
            }

            // Line numbers inside an entry must not repeat.
            if (asiento.Apuntes.Select(x => x.Apunte).Distinct().Count() != asiento.Apuntes.Count)
                errores.Add($"El asiento {asiento.Asiento} tiene números de apunte repetidos.");
        }

        // Same entry number, date and section more than once counts as a repeated entry.
        foreach (IGrouping<(DateTime Fecha, int Asiento, string Seccion), AsientoDemostracion> repetido in r.Asientos
            .GroupBy(a => (Fecha: a.FechaAsiento, a.Asiento, a.Seccion))
            .Where(g => g.Count() > 1))
        {
            errores.Add($"El asiento {repetido.Key.Asiento} del {repetido.Key.Fecha:dd/MM/yyyy} está repetido.");
        }

        foreach (IGrouping<int, AsientoDemostracion> anio in r.Asientos.GroupBy(a => a.FechaAsiento.Year))
        {
            List<int> numeros = anio.Select(a => a.Asiento).OrderBy(x => x).ToList();
            if (numeros.Distinct().Count() != numeros.Count)
                errores.Add($"En {anio.Key} hay números de asiento repetidos.");
            // Together with the distinct check, this forces numbers 1 to count in each year; 1, 2,
            // 4 fails because 4 differs from the count 3.
            if (numeros.Count > 0 && (numeros[0] != 1 || numeros[^1] != numeros.Count))
                errores.Add($"La numeración de asientos de {anio.Key} no es correlativa: va de {numeros[0]} a {numeros[^1]} con {numeros.Count} asientos.");
        }

        foreach (DocumentoDemostracion f in facturas)
        {
            // Receipts belong to an invoice when side, third party and receipt-side invoice number
            // all match.
            List<ReciboDemostracion> suyos = r.Recibos
                .Where(x => x.EsCompra == f.EsCompra && x.CodTercero == f.CodTercero
                    && x.NumFactura == DocumentosDemostracionEmpresa.NumeroDeLaFacturaEnSusRecibos(f))
                .ToList();
            if (suyos.Count == 0)
            {
                errores.Add($"La factura {f.Numero} de {f.CodTercero} no tiene ni un recibo.");
                continue;
            }

            // The receipts' sum, rounded to cents, must equal the invoice total.
            decimal suma = Math.Round(suyos.Sum(x => x.Importe), 2, MidpointRounding.AwayFromZero);
            if (suma != f.Total)
                errores.Add($"Los recibos de la factura {f.Numero} suman {suma} y la factura son {f.Total}.");
            // Receipt numbers must be exactly 1 to count, with no gaps or repeats.
            if (!suyos.Select(x => x.NumRecibo).OrderBy(x => x).SequenceEqual(Enumerable.Range(1, suyos.Count)))
                errores.Add($"Los recibos de la factura {f.Numero} no van numerados del 1 al {suyos.Count}.");
            if (suyos.Any(x => x.FechaVencimiento < x.FechaEmision))
                errores.Add($"La factura {f.Numero} tiene un recibo que vence antes de emitirse.");
            if (suyos.Any(x => x.Importe <= 0m))
                errores.Add($"La factura {f.Numero} tiene un recibo de importe {suyos.First(x => x.Importe <= 0m).Importe}.");
        }

        // The demo must show at least one paid receipt, one not yet due and one overdue and
        // unpaid.
        if (!r.Recibos.Any(x => x.Cobrado))
            errores.Add("No hay ni un recibo cobrado.");
        if (!r.Recibos.Any(x => !x.Cobrado && x.FechaVencimiento >= hoy.Date))
            errores.Add("No hay ni un recibo pendiente de vencer.");
        if (!r.Recibos.Any(x => x.EstaVencido(hoy)))
            errores.Add("No hay ni un recibo VENCIDO sin cobrar: la cartera no enseñaría nada en rojo.");

        // A paid receipt must have a payment date and must already have fallen due.
        foreach (ReciboDemostracion x in r.Recibos.Where(x => x.Cobrado && (x.FechaVencimiento > hoy.Date || !x.FechaCobro.HasValue)))
            errores.Add($"El recibo {x.NumRecibo} de la factura {x.NumFactura} está cobrado y todavía no ha vencido.");

        // With no entries the maximum is 0, so the next number must then be at least 1.
        if (r.SiguienteAsiento <= r.Asientos.Select(a => a.Asiento).DefaultIfEmpty(0).Max())
            errores.Add("El siguiente número de asiento no queda por encima de los sembrados.");

        return errores;
    }
}
