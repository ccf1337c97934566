using SolvaDor.Modules.Documentos.Services;
using SolvaDor.Shared.Fiscal.Oficial;
using SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu;

namespace SolvaDor.Shared.Datos;

/// <summary>
/// Los documentos de compra y venta de la base de demostración.
/// </summary>
/// <remarks>
/// Cada documento se escribe tal y como SolvaDor lo iría creando en el formulario: los totales y los tramos
/// de IVA los calcula el propio programa (<see cref="CalculoTotalesDocumento"/>), y solo las fechas y los
/// numeradores los pone el que demuestra.
///
/// Los presupuestos, pedidos y albaranes van encadenados: cada uno lleva <c>NumeroOrigen</c>, el número
/// del documento del que sale. Los de compra, igual.
///
/// Del Verifactu solo se generan los registros de alta de las facturas de <b>venta</b>: encadenados y con
/// la huella calculada en <see cref="VerifactuHuella"/>.
/// </remarks>
public static class DocumentosDemostracionEmpresa
{
    /// <summary>Años en que hay documentos, contando el actual.</summary>
    public const int Anos = 4;

    /// <summary>En que sección operan los clientes y proveedores.</summary>
    public const string Seccion = "0";

    /// <summary>Almacén por defecto de los clientes y proveedores de la base.</summary>
    public const string Almacen = "01";

    /// <summary>Tramos de IVA como máximo en un documento: los que guarda la cabecera.</summary>
    public const int MaxTramosIva = 3;

    /// <summary>
    /// Uno de cada tantos proveedores (por su posición en la lista) tiene además un pedido reciente
    /// aún sin servir.
    /// </summary>
    public const int ProveedoresConPedidoPendiente = 8;

    /// <summary>
    /// Los documentos del programa, listos para meterlos en las tablas.
    /// </summary>
    public sealed class Resultado
    {
        public List<DocumentoDemostracion> Documentos { get; } = [];
        public List<RegistroDemostracion> Registros { get; } = [];

        /// <summary>
        /// El numerador que toca a cada serie. Si no se avanza, el primer documento que el cliente teclee
        /// a mano chocaría con uno que ya va en esta base.
        /// </summary>
        public Dictionary<string, int> SiguientesNumeradores { get; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Los que son de un tipo, del que se pida.</summary>
        public IEnumerable<DocumentoDemostracion> De(TipoDocDemostracion tipo, bool compra) =>
            Documentos.Where(d => d.Tipo == tipo && d.EsCompra == compra);
    }

    /// <summary>
    /// Todos los documentos de los cuatro años, encadenados y con los totales calculados.
    /// </summary>
    /// <param name="anoActual">El año de hoy: hasta él genera, ni uno más — no tiene sentido dejar
    /// documentos datados en el futuro.</param>
    /// <param name="hoy">La fecha de hoy: ningún documento va después.</param>
    /// <param name="nifEmisor">El NIF de la empresa emisora, para las huellas del Verifactu.</param>
    public static Resultado Generar(int anoActual, DateTime hoy, string nifEmisor)
    {
        var r = new Resultado();
        var presupuestos = new List<DocumentoDemostracion>();
        var compras = new List<DocumentoDemostracion>();
        var siguienteVentaCli = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var siguienteAlbaranCli = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        // VENTAS. Los proveedores quedan para más abajo: sus numeradores y los de venta son independientes.
        for (int ano = anoActual - Anos + 1; ano <= anoActual; ano++)
        {
            for (int ic = 0; ic < DatosDemostracionEmpresa.Clientes.Count; ic++)
            {
                var cli = DatosDemostracionEmpresa.Clientes[ic];
                // For example client index 2 in 2023: 2025 % 6 = 3, so three cycles. A remainder
                // of 0 gives the client no documents that year.
                int ciclos = CiclosDelAno(ic, ano);
                for (int c = 0; c < ciclos; c++)
                {
                    var fechaPre = FechaDelCiclo(ano, ic, c, hoy);
                    // Cycles whose date falls after today are skipped rather than moved, so the
                    // current year has fewer documents.
                    if (fechaPre > hoy) continue;                              // no se presupuesta a mañana

                    var lineas = LineasDe(ic, ano, c, compra: false);
                    // With no lines there would be no total, and the check rejects a document
                    // without lines.
                    if (lineas.Count == 0) continue;

                    // El presupuesto.
                    int numPre = Siguiente(siguienteVentaCli, cli.Codigo);
                    presupuestos.Add(Montar(TipoDocDemostracion.Presupuesto, false, cli, numPre, fechaPre, lineas, 0));

                    // Every combination where (ic + c) is a multiple of 3 stops at the quote. For
                    // example ic 1, c 2 gives 3.
                    if ((ic + c) % 3 == 0) continue;                           // hay presupuestos sin pedido

                    int numPed = Siguiente(siguienteVentaCli, cli.Codigo);
                    // Tope keeps the order on or before today, so near today a document can carry
                    // the same date as the one it comes from, but never a later one.
                    var fechaPed = Tope(fechaPre.AddDays(4), hoy);
                    // (ic + c) multiples of 4 leave the order unserved. A value such as 12 is a
                    // multiple of 3 as well and never reaches here.
                    bool servido = (ic + c) % 4 != 0;
                    var pedido = Montar(TipoDocDemostracion.Pedido, false, cli, numPed, fechaPed, lineas, numPre) with
                    {
                        Servido = servido
                    };
                    presupuestos.Add(pedido);

                    if (!servido) continue;                                    // pedido pendiente: sin albarán

                    // El albarán. Los albaranes llevan su propio numerador, aparte del de presupuestos y pedidos.
                    int numAlb = Siguiente(siguienteAlbaranCli, cli.Codigo);
                    var fechaAlb = Tope(fechaPed.AddDays(6), hoy);
                    // (ic + c) multiples of 5 leave the delivery note uninvoiced. For example 5 or
                    // 10 here, but not 15, which already stopped at the quote.
                    bool facturado = (ic + c) % 5 != 0;
                    var albaran = Montar(TipoDocDemostracion.Albaran, false, cli, numAlb, fechaAlb, lineas, numPed) with
                    {
                        Servido = true,
                        Facturado = facturado
                    };
                    presupuestos.Add(albaran);
                }
            }
        }

        // Una factura por albarán facturado, para que cada albarán apunte a una factura de verdad. Los números
        // de factura de venta son únicos; por eso van en orden de fecha y no por cliente.
        var albaranesFacturados = presupuestos
            .Where(d => d.Tipo == TipoDocDemostracion.Albaran && d.Facturado)
            .OrderBy(d => d.Fecha).ThenBy(d => d.CodTercero, StringComparer.Ordinal).ThenBy(d => d.Numero)
            .ToList();

        // La numeración oficial de cada serie va por año: el 0001 de un año coexiste con el 0001 del siguiente.
        const string SerieVentas = "0";

        var facturas = new List<DocumentoDemostracion>();
        var albaranesDeVenta = new Dictionary<(string Cli, int Num), (int NumFac, DateTime Fecha)>();
        int numVen = 0;
        var perAno = new Dictionary<int, int>();

        foreach (var d in albaranesFacturados)
        {
            // Una factura por albarán: de ahí que NumFactura y el número de la factura coincidan.
            numVen++;
            // The invoice goes two days after the delivery note, but never after today.
            var f = Tope(d.Fecha.AddDays(2), hoy);
            int anoFac = f.Year;
            // The yearly counter is keyed by the invoice's own year, not the delivery note's. A
            // note dated 30 December is invoiced on 1 January and opens the next year's numbering.
            perAno.TryGetValue(anoFac, out int nAno);
            // The notes are walked in date order and the invoice date keeps that order, so each
            // year's numbers rise with the date, starting at 1 and with no gaps.
            perAno[anoFac] = ++nAno;
            facturas.Add(d with
            {
                Tipo = TipoDocDemostracion.Factura,
                Numero = numVen,
                Fecha = f,
                NumeroOrigen = d.Numero,
                NumFactura = numVen,
                FechaFactura = f,
                NumSerieFactura = NumeracionOficial.Formatear(SerieVentas.PadLeft(2, '0'), 'N', anoFac, nAno),
                AlbaranesDeLaFactura = [d.Numero]
            });
            // The key includes the client because delivery-note numbers are only unique per
            // client.
            albaranesDeVenta[(d.CodTercero, d.Numero)] = (numVen, f);
        }

        // Cada albarán facturado apunta a su factura.
        for (int i = 0; i < presupuestos.Count; i++)
        {
            var d = presupuestos[i];
            if (d.Tipo == TipoDocDemostracion.Albaran && d.Facturado
                && albaranesDeVenta.TryGetValue((d.CodTercero, d.Numero), out var fac))
            {
                presupuestos[i] = d with { NumFactura = fac.NumFac, FechaFactura = fac.Fecha };
            }
        }

        // COMPRAS. No tienen por qué coincidir en nada con las de venta.
        var siguientePresupuestoProv = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var siguienteAlbaranProv = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var lineasPorProveedor = new Dictionary<int, List<LineaDemostracion>>();
        int numCompra = 0;

        for (int ano = anoActual - Anos + 1; ano <= anoActual; ano++)
        {
            for (int ip = 0; ip < DatosDemostracionEmpresa.Proveedores.Count; ip++)
            {
                // Only providers at even positions buy, which is why PasaPorPedido halves the
                // index.
                if (ip % 2 != 0) continue;                                     // la mitad de los proveedores
                var prov = DatosDemostracionEmpresa.Proveedores[ip];

                // Un ciclo al año basta para la compra: son menos proveedores y menos volumen.
                var fecha = FechaDelCiclo(ano, ip, 0, hoy);
                if (fecha > hoy) continue;

                var lineas = LineasDe(ip, ano, 0, compra: true);
                if (lineas.Count == 0) continue;

                int numPre = Siguiente(siguientePresupuestoProv, prov.Codigo);
                compras.Add(Montar(TipoDocDemostracion.Presupuesto, true, prov, numPre, fecha, lineas, 0));
                int numOrigen = numPre;

                bool pasaPorPedido = PasaPorPedido(ip, ano);
                if (pasaPorPedido)
                {
                    int numPed = Siguiente(siguientePresupuestoProv, prov.Codigo);
                    var fechaPed = Tope(fecha.AddDays(2), hoy);
                    compras.Add(Montar(TipoDocDemostracion.Pedido, true, prov, numPed, fechaPed, lineas, numPre) with
                    {
                        Servido = true,
                        FechaEntrega = fechaPed.AddDays(5)
                    });
                    numOrigen = numPed;
                }

                // El albarán de compra, con su propio numerador.
                int numAlb = Siguiente(siguienteAlbaranProv, prov.Codigo);
                var fechaAlb = Tope(fecha.AddDays(7), hoy);
                // One in three of the providers that buy (positions 0, 6, 12…) leaves its delivery
                // notes uninvoiced every year.
                bool facturado = ip % 6 != 0;
                var fechaFac = Tope(fechaAlb.AddDays(3), hoy);
                // One purchase counter for every provider and year, so purchase invoice numbers
                // are unique overall. 0 marks no invoice, as the check requires.
                int numFac = facturado ? ++numCompra : 0;
                var albaran = Montar(TipoDocDemostracion.Albaran, true, prov, numAlb, fechaAlb, lineas, numOrigen) with
                {
                    Servido = true,
                    Facturado = facturado,
                    NumFactura = numFac,
                    FechaFactura = facturado ? fechaFac : null
                };
                compras.Add(albaran);
                // This is overwritten each year, so it ends up holding the provider's lines from
                // the last year it bought.
                lineasPorProveedor[ip] = lineas;

                // La factura de compra, que sale del albarán.
                if (facturado)
                {
                    compras.Add(Montar(TipoDocDemostracion.Factura, true, prov, numFac, fechaFac, lineas, numAlb) with
                    {
                        NumFactura = numFac,
                        FechaFactura = fechaFac,
                        Facturado = true
                    });
                }
            }
        }

        // Algún proveedor con un pedido reciente aún sin servir.
        foreach (var (indice, lineas) in lineasPorProveedor.OrderBy(x => x.Key))
        {
            // Only positions 0, 8, 16… qualify. They are all even, so each one has lines from the
            // loop above.
            if (indice % ProveedoresConPedidoPendiente != 0) continue;
            var prov = DatosDemostracionEmpresa.Proveedores[indice];
            // The order is dated 3 to 19 days before today. Position 8 gives 8 % 5 = 3, and 3 + 12
            // = 15 days back.
            var fecha = hoy.Date.AddDays(-(3 + (indice % 5 * 4)));
            // This shares the quote counter, so its number follows the provider's last quote or
            // order.
            int numPed = Siguiente(siguientePresupuestoProv, prov.Codigo);
            compras.Add(Montar(TipoDocDemostracion.Pedido, true, prov, numPed, fecha, lineas, 0) with
            {
                Servido = false,
                FechaEntrega = fecha.AddDays(10)
            });
        }

        // The documents go in as sales chains first, then sales invoices, then purchases. The
        // check does not depend on this order.
        r.Documentos.AddRange(presupuestos);
        r.Documentos.AddRange(facturas);
        r.Documentos.AddRange(compras);

        // El siguiente número de cada serie: para que el primero que teclee el cliente a mano no choque con
        // uno que ya va en esta base. Los presupuestos y los pedidos comparten numerador.
        int maxVenPrev = siguienteVentaCli.Count == 0 ? 0 : siguienteVentaCli.Values.Max();
        int maxVenAlba = siguienteAlbaranCli.Count == 0 ? 0 : siguienteAlbaranCli.Values.Max();
        int maxComPrev = siguientePresupuestoProv.Count == 0 ? 0 : siguientePresupuestoProv.Values.Max();
        int maxComAlba = siguienteAlbaranProv.Count == 0 ? 0 : siguienteAlbaranProv.Values.Max();

        r.SiguientesNumeradores["PresupuestoCliente"] = maxVenPrev + 1;
        r.SiguientesNumeradores["PedidoCliente"] = maxVenPrev + 1;
        r.SiguientesNumeradores["AlbaranCliente"] = maxVenAlba + 1;
        // numVen counts every sales invoice once, so the next free invoice number is one past it.
        r.SiguientesNumeradores["FacturaCliente"] = numVen + 1;   // una por albarán, como las genera el programa
        r.SiguientesNumeradores["PresupuestoProveedor"] = maxComPrev + 1;
        r.SiguientesNumeradores["PedidoProveedor"] = maxComPrev + 1;
        r.SiguientesNumeradores["AlbaranProveedor"] = maxComAlba + 1;
        r.SiguientesNumeradores["FacturaProveedor"] = numCompra + 1;

        // Los registros Verifactu de las facturas de venta, por orden de expedición y encadenados. Son de
        // ALTA, tipo F1.
        r.Registros.AddRange(Encadenar(facturas, nifEmisor));
        return r;
    }

    /// <summary>
    /// El registro de alta de cada factura de venta, con su huella, la del registro anterior (con su número
    /// y su fecha) y la marca temporal de generación.
    /// </summary>
    private static List<RegistroDemostracion> Encadenar(List<DocumentoDemostracion> facturas, string nifEmisor)
    {
        var secuela = new List<RegistroDemostracion>(facturas.Count);
        // The first record chains to empty strings and is the only one flagged as first (orden ==
        // 1).
        string huellaAnterior = "";
        string referenciaAnterior = "";
        string fechaAnterior = "";

        int orden = 0;
        var horaPorDia = new Dictionary<DateTime, int>();
        // En el orden de expedición, que es el del número de factura.
        foreach (var f in facturas.OrderBy(x => x.Numero))
        {
            orden++;
            var fecha = VerifactuHuella.FormatearFecha(f.Fecha);

            // La marca temporal se genera de forma determinista: empieza a las 9:00 y avanza
            // 3 minutos por cada factura del mismo día.
            horaPorDia.TryGetValue(f.Fecha.Date, out int minutosDia);
            // The counter is per calendar day, so each day's first invoice starts again at 9:00.
            horaPorDia[f.Fecha.Date] = minutosDia + 1;
            // The minutes are capped at 14 hours, so no timestamp goes past 23:00. At 3 minutes
            // per invoice the cap is reached with the 281st invoice of a day. The third invoice of
            // a day gets 9:06.
            var hora = f.Fecha.Date.AddHours(9).AddMinutes(Math.Min(minutosDia * 3, 14 * 60));
            // The zzz part is the offset of the machine's local time zone, so the same data built
            // on machines in different zones gives different timestamps, and different hashes.
            var fechaHoraGeneracion = hora.ToString("yyyy-MM-ddTHH:mm:sszzz", System.Globalization.CultureInfo.InvariantCulture);

            var cuota = VerifactuHuella.FormatearImporte(f.CuotaTotal);
            var total = VerifactuHuella.FormatearImporte(f.Total);

            var huella = VerifactuHuella.HuellaAlta(
                nifEmisor,
                f.NumSerieFactura,
                fecha,
                "F1",
                cuota,
                total,
                huellaAnterior,
                fechaHoraGeneracion);

            secuela.Add(new RegistroDemostracion(
                orden,
                f.NumSerieFactura,
                f.Numero.ToString(System.Globalization.CultureInfo.InvariantCulture),
                "0",
                fecha,
                "F1",
                f.CuotaTotal,
                f.Total,
                fechaHoraGeneracion,
                huella,
                huellaAnterior,
                referenciaAnterior,
                fechaAnterior,
                orden == 1,
                f.CodTercero));

            // Carry this record's hash, official number and date forward as the next record's
            // reference to its predecessor.
            huellaAnterior = huella;
            referenciaAnterior = f.NumSerieFactura;
            fechaAnterior = fecha;
        }
        return secuela;
    }

    /// <summary>
    /// Cuántas campañas tiene un cliente ese año: de ninguna a cinco, según el cliente y el año, para que
    /// sus años no sean todos parecidos.
    /// </summary>
    public static int CiclosDelAno(int indiceCliente, int ano) => ((indiceCliente + ano) % 6) switch
    {
        0 => 0,
        5 => 5,
        4 => 4,
        3 => 3,
        2 => 2,
        _ => 1,
    };

    /// <summary>
    /// Si las compras a un proveedor pasan ese año por pedido: uno de cada tres años.
    /// </summary>
    public static bool PasaPorPedido(int indiceProveedor, int ano) =>
        (indiceProveedor / 2 + ano) % 3 == 0;

    /// <summary>
    /// La fecha de un documento: dentro de su año y de su ciclo, con algún intervalo para que no todos
    /// caigan en el mismo día del mes.
    /// </summary>
    private static DateTime FechaDelCiclo(int ano, int indice, int ciclo, DateTime hoy)
    {
        // mes is always 1 to 12. For example index 3, cycle 1 gives 1 + (15 + 6) % 12 = 10.
        int mes = 1 + ((indice * 5) + ciclo * 6) % 12;
        // dia stays within 1 to 28, so the date is valid in every month. Index 3, cycle 1 gives 1
        // + (21 + 11) % 28 = 5.
        int dia = 1 + ((indice * 7) + ciclo * 11) % 28;
        return new DateTime(ano, mes, dia);
    }

    /// <summary>
    /// Any date after today is pulled back to today. Other dates are returned as they are.
    /// </summary>
    private static DateTime Tope(DateTime fecha, DateTime hoy) => fecha > hoy ? hoy : fecha;

    private static int Siguiente(Dictionary<string, int> contador, string clave)
    {
        // A missing key reads as 0, so each counter starts at 1.
        contador.TryGetValue(clave, out int n);
        contador[clave] = ++n;
        return n;
    }

    /// <summary>
    /// Las líneas de un documento: de dos a cuatro artículos, cantidades distintas, alguno con descuento de
    /// línea, y el IVA que lleve cada uno. En compra se coge el precio de coste del artículo; en venta, una
    /// de sus tarifas.
    /// </summary>
    public static List<LineaDemostracion> LineasDe(int indice, int ano, int ciclo, bool compra)
    {
        var lineas = new List<LineaDemostracion>();
        // Two to four lines are tried, but repeated articles are skipped, so a document can end
        // with fewer. The first article is never repeated, so at least one line remains.
        int n = 2 + ((indice + ciclo) % 3);          // 2, 3 o 4 líneas
        var vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        for (int l = 0; l < n; l++)
        {
            // The article index stays within the list. An empty article list would make the modulo
            // throw.
            int ia = (indice * 13 + ano * 7 + ciclo * 29 + l * 17) % DatosDemostracionEmpresa.Articulos.Count;
            var art = DatosDemostracionEmpresa.Articulos[ia];
            if (!vistos.Add(art.Codigo)) continue;                 // un artículo una sola vez en el documento

            // Quantities run from 1 to 12.
            decimal cantidad = 1 + ((indice + l * 3) % 12);
            // On sales, the line position picks tariffs 1 to 4 in turn.
            decimal precio = compra ? art.PrecioCoste : (((l % 4) == 0) ? art.Pvp1 : ((l % 4) == 1) ? art.Pvp2 : ((l % 4) == 2) ? art.Pvp3 : art.Pvp4);
            // A 5% line discount applies when (indice + l) is a multiple of 5.
            decimal dto = ((indice + l) % 5 == 0) ? 5m : 0m;
            decimal iva = PorcentajeDe(art.CodIva);

            decimal sub = cantidad * precio;
            // The check recomputes this net figure the same way, with the same zero arguments, so
            // both must change together.
            decimal importeDto = CalculoTotalesDocumento.ImporteNetoDeLinea(sub, dto, 0, 0);

            // NumLinea is taken from the count, so line numbers stay 1, 2, 3… even when a repeated
            // article was skipped.
            lineas.Add(new LineaDemostracion(
                NumLinea: lineas.Count + 1,
                CodArticulo: art.Codigo,
                Descripcion: art.Descripcion,
                Cantidad: cantidad,
                Precio: precio,
                Descuento: dto,
                CodIva: art.CodIva,
                PorcentajeIva: iva,
                ImporteBruto: R(sub),
                ImporteDescuento: R(sub - importeDto),
                BaseImponible: R(importeDto),
                CuotaIva: R(importeDto * iva / 100m),
                Total: sub));
        }
        return lineas;
    }

    /// <summary>
    /// La referencia del recibo de un cliente: el número de una factura de <b>venta</b>.
    /// </summary>
    public static string NumeroDeLaFacturaEnSusRecibos(DocumentoDemostracion f) =>
        f.Numero.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// La referencia de una factura de compra: <c>F</c>, el año, una barra y el número con cuatro cifras
    /// (p.ej. <c>F2025/0125</c>).
    /// </summary>
    public static string ReferenciaDeFacturaDeCompra(DocumentoDemostracion f) =>
        "F" + f.Fecha.Year.ToString(System.Globalization.CultureInfo.InvariantCulture) + "/"
          + f.Numero.ToString("0000", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// An unknown VAT code counts as 0%.
    /// </summary>
    public static decimal PorcentajeDe(string codIva) =>
        DatosInicialesEmpresa.Ivas.FirstOrDefault(i => string.Equals(i.Codigo, codIva, StringComparison.OrdinalIgnoreCase))?.Iva ?? 0m;

    /// <summary>
    /// Los totales del documento, con las mismas reglas que SolvaDor: <see cref="CalculoTotalesDocumento"/>,
    /// del que también se sacan los tramos de IVA.
    /// </summary>
    public static TotalesDocumento TotalesDe(IEnumerable<LineaDemostracion> lineas) =>
        CalculoTotalesDocumento.Calcular(
            lineas.Select(l => new LineaImporteDocumento
            {
                Cantidad = l.Cantidad,
                Precio = l.Precio,
                Descuento1 = l.Descuento,
                Iva = l.PorcentajeIva,
                Recargo = 0
            }),
            porcentajeIrpf: 0);

    /// <summary>El bruto de un documento: la suma de cantidad × precio de sus líneas. Las líneas con
    /// descuento siguen contando su bruto entero.</summary>
    public static decimal TotalBrutoDe(IEnumerable<LineaDemostracion> lineas)
        => R(lineas.Sum(l => l.Cantidad * l.Precio));

    private static DocumentoDemostracion Montar(TipoDocDemostracion tipo, bool compra, TerceroDemostracion tercero,
        int numero, DateTime fecha, List<LineaDemostracion> lineas, int numeroOrigen)
    {
        var t = TotalesDe(lineas);
        // The rates, quotas and surcharges come straight from the program's own breakdown, so the
        // check can compare them one by one.
        var tramos = t.Tramos.Select(tr => new TramoIvaDemostracion(tr.Base, tr.Iva, tr.PtasIva, tr.Re, tr.PtasRE)).ToList();

        // La comisión del representante se guarda en la cabecera, calculada con <see cref="ComisionDe"/>
        // sobre la base del documento o sobre su total.
        decimal baseTotal = t.BaseImponible;
        decimal cuota = t.CuotaIva;
        return new DocumentoDemostracion
        {
            Tipo = tipo,
            EsCompra = compra,
            CodTercero = tercero.Codigo,
            NombreTercero = tercero.Nombre,
            Numero = numero,
            Fecha = fecha,
            Seccion = Seccion,
            CodRepresentante = tercero.CodRepresentante,
            CodFormaPago = tercero.CodFormaPago,
            CodTipoPago = tercero.CodTipoPago,
            Lineas = lineas,
            Tramos = tramos,
            BaseTotal = baseTotal,
            CuotaTotal = cuota,
            Total = R(t.Total),
            TotalBruto = TotalBrutoDe(lineas),
            // El programa guarda el bruto como «lo que suman las líneas más lo que quitan los descuentos de cabecera»:
            Bruto = R(baseTotal + t.DescuentoComercial + t.DescuentoPP),
            DescuentoComercial = t.DescuentoComercial,
            DescuentoPP = t.DescuentoPP,
            CuotaRecargo = t.CuotaRecargo,
            Irpf = t.Irpf,
            Comision = ComisionDe(tercero.CodRepresentante, baseTotal, R(t.Total)),
            NumeroOrigen = numeroOrigen
        };
    }

    /// <summary>
    /// La comisión del representante: su porcentaje sobre la base del documento o sobre su total, según
    /// cómo esté dado de alta.
    /// </summary>
    public static decimal ComisionDe(string codRepresentante, decimal baseTotal, decimal total)
    {
        // A blank or unknown representative earns no commission.
        if (string.IsNullOrWhiteSpace(codRepresentante)) return 0m;
        var rep = DatosDemostracionEmpresa.Representantes
            .FirstOrDefault(x => string.Equals(x.Codigo, codRepresentante, StringComparison.OrdinalIgnoreCase));
        if (rep is null) return 0m;

        // T = sobre el total del documento; si no, sobre su base. Redondeada a céntimos.
        decimal sobreBase = string.Equals(rep.BaseComision, "T", StringComparison.OrdinalIgnoreCase) ? total : baseTotal;
        return R(sobreBase * rep.Comision / 100m);
    }

    /// <summary>
    /// Midpoints round away from zero, so 2.345 becomes 2.35 and −2.345 becomes −2.35.
    /// </summary>
    private static decimal R(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    // ------------------------------------------------------------------ comprobación

    /// <summary>
    /// Lo que hay que tener para que la base sea reproducible: totales cuadrados, numeradores únicos,
    /// albaranes facturados con su factura, y la cadena Verifactu de pie.
    /// Devuelve los fallos: cero = correcto.
    /// </summary>
    public static IReadOnlyList<string> Comprobar(Resultado r)
    {
        var e = new List<string>();

        // With nothing generated, the other checks would pass trivially, so this stops here.
        if (r.Documentos.Count == 0) { e.Add("No se ha generado ni un documento."); return e; }

        // Comisión: la guardada en cabecera es la que toca por el representante y la base del documento.
        // Sin representante no puede haber comisión.
        foreach (var d in r.Documentos)
        {
            var donde = $"{d.Tipo} {(d.EsCompra ? "de compra" : "de venta")} nº {d.Numero} de {d.CodTercero}";
            if (d.Lineas.Count == 0) e.Add(donde + ": sin líneas.");

            decimal calculada = ComisionDe(d.CodRepresentante, d.BaseTotal, d.Total);
            if (d.Comision != calculada)
                e.Add($"{donde}: la comisión es {d.Comision} y tendría que ser {calculada}.");

            if (string.IsNullOrWhiteSpace(d.CodRepresentante) && d.Comision != 0)
                e.Add($"{donde}: sin representante pero con comisión {d.Comision}.");
            if (d.Comision < 0)
                e.Add($"{donde}: comisión negativa ({d.Comision}).");
            // A commission above the total is reported even when it matches the computed one.
            if (d.Comision > d.Total)
                e.Add($"{donde}: la comisión ({d.Comision}) se come la factura entera ({d.Total}).");

            if (d.Numero <= 0) e.Add(donde + ": número no válido.");
            if (d.Tramos.Count > MaxTramosIva) e.Add($"{donde}: {d.Tramos.Count} tramos de IVA y la cabecera solo guarda {MaxTramosIva}.");
            if (d.Total <= 0) e.Add($"{donde}: total {d.Total}.");

            // Base + cuotas (IVA y recargo) − retención = total. Y el total sale de recalcular las líneas
            // como lo guarda el programa (CalculoTotalesDocumento).
            if (R(d.BaseTotal + d.CuotaTotal + d.CuotaRecargo - d.Irpf) != d.Total)
                e.Add($"{donde}: base {d.BaseTotal} + cuota {d.CuotaTotal} + recargo {d.CuotaRecargo} - retención {d.Irpf} no da el total {d.Total}.");
            var t = TotalesDe(d.Lineas);
            if (t.BaseImponible != d.BaseTotal || t.CuotaIva != d.CuotaTotal || R(t.Total) != d.Total)
                e.Add($"{donde}: la cabecera dice base {d.BaseTotal} / IVA {d.CuotaTotal} / total {d.Total} y el programa, con esas líneas, {t.BaseImponible} / {t.CuotaIva} / {t.Total}.");

            // Los tramos de IVA que guarda la cabecera son los que calcula el programa con sus líneas.
            if (t.Tramos.Count != d.Tramos.Count
                || t.Tramos.Zip(d.Tramos).Any(x => x.First.Base != x.Second.Base || x.First.Iva != x.Second.Porcentaje || x.First.PtasIva != x.Second.Cuota))
                e.Add($"{donde}: los tramos de IVA no son los que sacaría el programa de sus líneas.");

            // El total bruto son las líneas, no la base + los descuentos de cabecera.
            if (d.TotalBruto != TotalBrutoDe(d.Lineas))
                e.Add($"{donde}: el total bruto {d.TotalBruto} no es la suma de cantidad × precio de sus líneas ({TotalBrutoDe(d.Lineas)}).");
            if (d.Bruto != R(d.BaseTotal + d.DescuentoComercial + d.DescuentoPP))
                e.Add($"{donde}: el bruto {d.Bruto} no es la base más los descuentos de cabecera.");

            // Los tramos: cada uno da su cuota y suman la base y la cuota.
            if (R(d.Tramos.Sum(tr => tr.Base)) != d.BaseTotal) e.Add($"{donde}: los tramos no suman la base.");
            foreach (var tr in d.Tramos)
            {
                if (R(tr.Base * tr.Porcentaje / 100m) != tr.Cuota)
                    e.Add($"{donde}: el tramo al {tr.Porcentaje}% dice que su cuota es {tr.Cuota} y de {tr.Base} sale {R(tr.Base * tr.Porcentaje / 100m)}.");
            }
            if (R(d.Tramos.Sum(tr => tr.Cuota)) != d.CuotaTotal) e.Add($"{donde}: los tramos no suman la cuota.");

            foreach (var l in d.Lineas)
            {
                if (l.Cantidad <= 0) e.Add($"{donde}, línea {l.NumLinea}: cantidad {l.Cantidad}.");
                if (l.Precio <= 0) e.Add($"{donde}, línea {l.NumLinea}: precio {l.Precio}.");

                // A one-cent tolerance allows for gross, discount and base each being rounded
                // separately.
                if (System.Math.Abs(l.ImporteBruto - l.ImporteDescuento - l.BaseImponible) > 0.01m)
                    e.Add($"{donde}, línea {l.NumLinea}: bruto menos descuento no da la base.");

                // La base y la cuota de la línea son las de recalcularla como lo hace el formulario al
                // guardarla (CalculoTotalesDocumento.ImporteNetoDeLinea):
                decimal nuevaBase = CalculoTotalesDocumento.ImporteNetoDeLinea(l.Cantidad * l.Precio, l.Descuento, 0, 0);
                // The stored line figures are rounded, while the net amount used to compute them
                // is not.
                if (l.BaseImponible != R(nuevaBase) || l.CuotaIva != R(nuevaBase * l.PorcentajeIva / 100m))
                    e.Add($"{donde}, línea {l.NumLinea}: la base o la cuota no son las que calcula el programa al guardar la línea.");
                if (l.Total != l.Cantidad * l.Precio)
                    e.Add($"{donde}, línea {l.NumLinea}: el total de la línea es {l.Total} y en el programa es cantidad × precio ({l.Cantidad * l.Precio}).");
            }
            if (d.Lineas.Select(l => l.NumLinea).Distinct().Count() != d.Lineas.Count)
                e.Add(donde + ": números de línea repetidos.");
        }

        // Numeradores únicos DENTRO de cada serie.
        // Los presupuestos y los pedidos comparten serie (cliente + número): se comprueba el conjunto.
        foreach (var g in r.Documentos.Where(d => !d.EsCompra && d.Tipo is TipoDocDemostracion.Presupuesto or TipoDocDemostracion.Pedido)
                                      .GroupBy(d => (d.CodTercero, d.Numero)).Where(g => g.Count() > 1))
            e.Add($"VenPrev: el cliente {g.Key.CodTercero} tiene el número {g.Key.Numero} repetido {g.Count()} veces (presupuestos y pedidos comparten clave).");

        foreach (var g in r.Documentos.Where(d => !d.EsCompra && d.Tipo == TipoDocDemostracion.Albaran)
                                      .GroupBy(d => (d.CodTercero, d.Numero)).Where(g => g.Count() > 1))
            e.Add($"VenAlba: el cliente {g.Key.CodTercero} tiene el albarán {g.Key.Numero} repetido.");

        // El número de las facturas de venta es único; el oficial, también.
        foreach (var g in r.Documentos.Where(d => !d.EsCompra && d.Tipo == TipoDocDemostracion.Factura)
                                      .GroupBy(d => d.Numero).Where(g => g.Count() > 1))
            e.Add($"VenFacturas: el número de factura {g.Key} está repetido {g.Count()} veces (y desde la release685 ese índice es ÚNICO).");

        foreach (var g in r.Documentos.Where(d => !d.EsCompra && d.Tipo == TipoDocDemostracion.Factura)
                                      .GroupBy(d => d.NumSerieFactura).Where(g => g.Count() > 1))
            e.Add($"El número oficial {g.Key} está repetido.");

        // Los presupuestos y pedidos de COMPRA comparten serie (proveedor + número).
        foreach (var g in r.Documentos.Where(d => d.EsCompra && d.Tipo is TipoDocDemostracion.Presupuesto or TipoDocDemostracion.Pedido)
                                      .GroupBy(d => (d.CodTercero, d.Numero)).Where(g => g.Count() > 1))
            e.Add($"ComPrev: el proveedor {g.Key.CodTercero} tiene el número {g.Key.Numero} repetido (presupuestos y pedidos comparten clave).");

        // Cada albarán facturado apunta a una factura existente: en compra, del mismo proveedor; en venta,
        // por su número. Uno sin facturar no lleva ni número ni fecha de factura.
        foreach (bool compra in new[] { false, true })
        {
            var facturasPorTercero = r.De(TipoDocDemostracion.Factura, compra)
                .Select(f => (f.CodTercero, f.Numero)).ToHashSet();
            // Sales invoices are matched by number alone because those numbers are unique across
            // clients. Purchase invoices need the provider as well.
            var facturasPropias = r.De(TipoDocDemostracion.Factura, compra).Select(f => f.Numero).ToHashSet();
            foreach (var a in r.De(TipoDocDemostracion.Albaran, compra))
            {
                string quien = $"El albarán {(compra ? "de compra" : "de venta")} nº {a.Numero} de {a.CodTercero}";
                if (a.Facturado)
                {
                    if (a.NumFactura <= 0
                        || !(compra ? facturasPorTercero.Contains((a.CodTercero, a.NumFactura))
                                    : facturasPropias.Contains(a.NumFactura)))
                        e.Add($"{quien} está facturado y no apunta a ninguna factura suya (NumFactura {a.NumFactura}).");
                }
                else if (a.NumFactura != 0 || a.FechaFactura is not null)
                    e.Add($"{quien} no está facturado y lleva número o fecha de factura.");
            }
        }

        // Tiene que haber pedidos a proveedor servidos y pendientes de recibir.
        var pedidosProveedores = r.De(TipoDocDemostracion.Pedido, true).ToList();
        if (!pedidosProveedores.Any(d => d.Servido)) e.Add("No hay ni un pedido a proveedor servido.");
        if (!pedidosProveedores.Any(d => !d.Servido)) e.Add("No hay ni un pedido a proveedor pendiente de recibir.");

        // Numeración oficial: los números de cada año van seguidos, desde el 1 y sin huecos.
        foreach (var g in r.De(TipoDocDemostracion.Factura, false).GroupBy(d => d.Fecha.Year))
        {
            // The sequence is taken as the text after the last hyphen of the official number.
            // Anything that is not an integer there makes Parse throw. Grouping by Fecha.Year
            // matches the year used when numbering, because the invoice date is that same date.
            var orden = g.Select(d => int.Parse(d.NumSerieFactura.Split('-')[^1], System.Globalization.CultureInfo.InvariantCulture)).OrderBy(x => x).ToList();
            for (int i = 0; i < orden.Count; i++)
                if (orden[i] != i + 1) { e.Add($"La numeración oficial de {g.Key} tiene un hueco: se esperaba {i + 1} y hay {orden[i]}."); break; }
        }

        // Verifactu: un registro por factura, en orden y encadenados.
        if (r.Registros.Count != r.De(TipoDocDemostracion.Factura, false).Count())
            e.Add($"Hay {r.Registros.Count} registros para {r.De(TipoDocDemostracion.Factura, false).Count()} facturas.");

        for (int i = 0; i < r.Registros.Count; i++)
        {
            var reg = r.Registros[i];
            // Orden has to run 1, 2, 3… along the list.
            if (reg.Orden != i + 1) e.Add($"El registro {i + 1} dice que es el {reg.Orden}.");
            // The hash must be exactly 64 characters long.
            if (reg.Huella.Length != 64) e.Add($"El registro {reg.Orden} tiene una huella de {reg.Huella.Length} caracteres.");
            if (i == 0 && !reg.PrimerRegistro) e.Add("El primer registro no está marcado como primero.");
            if (i > 0 && reg.PrimerRegistro) e.Add($"El registro {reg.Orden} está marcado como primero y no lo es.");
            if (i > 0 && reg.HuellaAnterior != r.Registros[i - 1].Huella) e.Add($"El registro {reg.Orden} no enlaza con el anterior.");
            // An ordinal text comparison follows the time order only while every timestamp has the
            // same fixed-width format and the same offset.
            if (i > 0 && string.CompareOrdinal(reg.FechaHoraGeneracion, r.Registros[i - 1].FechaHoraGeneracion) < 0)
                e.Add($"El registro {reg.Orden} tiene la marca temporal ANTES que el anterior (la cadena no puede ir hacia atrás).");
        }

        var huellas = r.Registros.Select(x => x.Huella).ToList();
        // The comparison ignores case, so two hashes that differ only in letter case count as the
        // same.
        if (huellas.Distinct(System.StringComparer.OrdinalIgnoreCase).Count() != huellas.Count)
            e.Add("Hay dos registros con la misma huella.");

        return e;
    }
}
