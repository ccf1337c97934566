using SolvaDor.Modules.Impresos.ModelosHacienda.Models;

namespace SolvaDor.Modules.Impresos.ModelosHacienda.Services;

public static class Modelo303CalculoService
{
    // Rótulos para las casillas que el programa deja sin rellenar.
    private const string NoDistingueInversion = "las facturas no marcan si el bien es de inversión: rellénala a mano si procede";
    private const string FueraDeAlcance = "fuera de lo acordado para esta entrega (régimen general corriente): rellénala a mano si procede";
    private const string EsDeAñosAnteriores = "es la regularización de bienes comprados en años anteriores, no de los de este periodo: rellénala a mano si procede";

    // Indica si un activo se compró dentro del periodo de la liquidación. Solo de esos se avisa
    // cuando su factura no aparece entre las compras.
    private static bool EsDelPeriodo(DateTime? fecha, string ejercicio, string periodo)
    {
        // An unreadable year or an empty period counts as "in the period", so the missing-invoice
        // warning errs towards showing up.
        if (!int.TryParse(ejercicio, out int anio) || string.IsNullOrWhiteSpace(periodo))
            return true; // sin datos del periodo no se puede contrastar y se avisa igualmente
        // An asset with no purchase date is never treated as being from this period, so it never
        // raises the missing-invoice warning.
        if (fecha is null)
            return false;
        try
        {
            var (desde, hasta) = PeriodoFiscalHelper.ObtenerRangoFechas(anio, periodo);
            return fecha.Value.Date >= desde.Date && fecha.Value.Date <= hasta.Date;
        }
        catch (ArgumentException)
        {
            // If the helper rejects the period with ArgumentException, the asset is handled as
            // when there is no period data, and the warning is shown.
            return true;
        }
    }

    public static ResultadoCalculoModelo303 Calcular(
        IReadOnlyList<FacturaFiscal> facturasVenta,
        IReadOnlyList<FacturaFiscal> facturasCompra,
        IReadOnlyList<BienDeInversion>? bienesDeInversion = null,
        string ejercicio = "",
        string periodo = "")
    {
        // The invoice counts include corrective invoices. Zero counts on both sides trigger the
        // "no invoices" warning further down.
        var r = new ResultadoCalculoModelo303 { Ejercicio = ejercicio, Periodo = periodo,
            FacturasEmitidas = facturasVenta.Count, FacturasRecibidas = facturasCompra.Count };

        // Corrective invoices are kept out of the per-rate boxes and the reverse-charge loops.
        // They reach the return only through boxes 14/15, 25/26 and 40/41.
        var ventasNormales = facturasVenta.Where(f => !f.Rectificativa).ToList();
        var ventasRectificativas = facturasVenta.Where(f => f.Rectificativa).ToList();
        var comprasNormales = facturasCompra.Where(f => !f.Rectificativa).ToList();
        var comprasRectificativas = facturasCompra.Where(f => f.Rectificativa).ToList();
        r.FacturasRectificativas = ventasRectificativas.Count + comprasRectificativas.Count;

        // --- Devengado (IVA repercutido) ---
        RepartirPorTipo(r, ventasNormales, FilasIva, false, "Base imponible al", "Cuota devengada al");
        // The same sales invoices are distributed a second time, now by surcharge rate. A line's
        // base can therefore appear in both an IVA row and a surcharge row.
        RepartirPorTipo(r, ventasNormales, FilasRecargo, true, "Base del recargo de equivalencia al", "Recargo de equivalencia al");

        // Devengado por adquisiciones intracomunitarias y por inversión del sujeto pasivo.
        decimal interiorIsp = 0, cuotaInteriorIsp = 0;
        decimal importacionIsp = 0, cuotaImportacionIsp = 0;
        foreach (var f in comprasNormales)
        {
            var baseFactura = SumaBases(f);
            var cuotaFactura = SumaCuotasIva(f);
            // Comunitario is checked before SujetoPasivo, so an invoice carrying both flags counts
            // only in boxes 10/11. This is the same priority that the both-flags warning at the
            // end reports.
            if (f.Comunitario)
            {
                interiorIsp += baseFactura;
                cuotaInteriorIsp += cuotaFactura;
            }
            else if (f.SujetoPasivo)
            {
                importacionIsp += baseFactura;
                cuotaImportacionIsp += cuotaFactura;
            }
        }
        Añadir(r.Devengado, "10", "Adquisiciones intracomunitarias de bienes y servicios (base)", interiorIsp);
        Añadir(r.Devengado, "11", "Adquisiciones intracomunitarias de bienes y servicios (cuota)", cuotaInteriorIsp);
        Añadir(r.Devengado, "12", "Otras operaciones con inversión del sujeto pasivo (base)", importacionIsp);
        Añadir(r.Devengado, "13", "Otras operaciones con inversión del sujeto pasivo (cuota)", cuotaImportacionIsp);

        // Casillas 14/15: modificación de bases y cuotas. Suman las rectificativas emitidas y las
        // rectificativas recibidas comunitarias o con inversión del sujeto pasivo.
        decimal rectificadaInteriorBase = ventasRectificativas.Sum(SumaBases);
        decimal rectificadaInteriorCuota = ventasRectificativas.Sum(SumaCuotasIva);
        // Only corrective purchases that are intra-community or reverse charge add to 14/15. The
        // other corrective purchases affect only the deductible side.
        var rectificadaInversion = comprasRectificativas.Where(f => f.Comunitario || f.SujetoPasivo).ToList();
        rectificadaInteriorBase += rectificadaInversion.Sum(SumaBases);
        rectificadaInteriorCuota += rectificadaInversion.Sum(SumaCuotasIva);
        Añadir(r.Devengado, "14", "Modificación de bases y cuotas (base)", rectificadaInteriorBase);
        Añadir(r.Devengado, "15", "Modificación de bases y cuotas (cuota)", rectificadaInteriorCuota);

        // Casillas 25/26: rectificativas de ventas con recargo de equivalencia.
        Añadir(r.Devengado, "25", "Modificación de bases y cuotas del recargo (base)",
            ventasRectificativas.Sum(f => f.BaseConRecargo()));
        Añadir(r.Devengado, "26", "Modificación de bases y cuotas del recargo (cuota)",
            ventasRectificativas.Sum(f => f.CuotaRecargo()));

        // --- Deducible (IVA soportado) ---
        var bienes = new Dictionary<string, BienDeInversion>();
        foreach (var b in bienesDeInversion ?? Array.Empty<BienDeInversion>())
        {
            // Los activos de la misma factura del mismo proveedor se juntan en uno.
            if (bienes.TryGetValue(b.Clave(), out var ya))
            {
                // Merged entries keep the FechaCompra of the first asset seen with that key.
                ya.ImporteCompra += b.ImporteCompra;
                ya.NumeroDeActivos += b.NumeroDeActivos;
            }
            else
            {
                // A new object is stored so that the sums on the merged entry do not change the
                // caller's BienDeInversion instances.
                bienes[b.Clave()] = new BienDeInversion
                {
                    CodProveedor = b.CodProveedor,
                    NumFactura = b.NumFactura,
                    ImporteCompra = b.ImporteCompra,
                    NumeroDeActivos = b.NumeroDeActivos,
                    FechaCompra = b.FechaCompra
                };
            }
        }

        decimal baseINT = 0, cuotaINT = 0, baseInversionINT = 0, cuotaInversionINT = 0;
        decimal baseIMP = 0, cuotaIMP = 0, baseInversionIMP = 0, cuotaInversionIMP = 0;
        decimal baseADQ = 0, cuotaADQ = 0, baseInversionADQ = 0, cuotaInversionADQ = 0;
        // Cuotas soportadas de facturas recibidas con IVA NO deducible: no van a ninguna casilla
        // y por eso se avisa al final, o no se veían en ningún sitio.
        int facturasIvaNoDeducible = 0;
        decimal cuotasIvaNoDeducible = 0;
        // Claves de los activos del inmovilizado que alguna compra del periodo cruza.
        var clavesDelInmovilizado = new HashSet<string>();

        foreach (var f in comprasNormales)
        {
            var baseFactura = SumaBases(f);
            var cuotaFactura = SumaCuotasIva(f);

            // Una factura marcada "IVA no deducible" no entra en el deducible: su IVA queda dentro
            // del gasto o del inmovilizado.
            if (f.IvaNoDeducible)
            {
                // Su activo cuenta como cruzado, para que no salga el aviso de factura ausente.
                if (bienes.ContainsKey(BienDeInversion.Clave(f.CodTercero, f.NumFactura)))
                    clavesDelInmovilizado.Add(BienDeInversion.Clave(f.CodTercero, f.NumFactura));
                facturasIvaNoDeducible++;
                cuotasIvaNoDeducible += cuotaFactura;
                continue;
            }

            // The base must be non-zero because ParteDeInversion divides by it when splitting the
            // cuota. An asset whose invoice has zero base is not marked as matched here, so it can
            // still raise the "invoice not among purchases" warning further down.
            if (bienes.TryGetValue(BienDeInversion.Clave(f.CodTercero, f.NumFactura), out var bien) && baseFactura != 0m)
            {
                clavesDelInmovilizado.Add(BienDeInversion.Clave(f.CodTercero, f.NumFactura));
                var (baseInversion, cuotaInversion) = ParteDeInversion(r, f, bien, baseFactura, cuotaFactura);
                baseFactura -= baseInversion;
                cuotaFactura -= cuotaInversion;
                // La parte de inversión va a sus propias casillas y el resto a las de corrientes.
                if (f.Comunitario) { baseADQ += baseFactura; cuotaADQ += cuotaFactura; baseInversionADQ += baseInversion; cuotaInversionADQ += cuotaInversion; }
                else if (f.ExtraComunitario) { baseIMP += baseFactura; cuotaIMP += cuotaFactura; baseInversionIMP += baseInversion; cuotaInversionIMP += cuotaInversion; }
                else { baseINT += baseFactura; cuotaINT += cuotaFactura; baseInversionINT += baseInversion; cuotaInversionINT += cuotaInversion; }
                continue;
            }

            // Comunitario takes priority over ExtraComunitario here as well. An invoice marked
            // with both goes to 36/37, never to 32/33.
            if (f.Comunitario) { baseADQ += baseFactura; cuotaADQ += cuotaFactura; }
            else if (f.ExtraComunitario) { baseIMP += baseFactura; cuotaIMP += cuotaFactura; }
            else { baseINT += baseFactura; cuotaINT += cuotaFactura; }
        }

        // Las rectificativas recibidas con IVA deducible van a la 40/41; las de IVA no deducible
        // se suman al aviso.
        decimal baseRecti = comprasRectificativas.Where(f => !f.IvaNoDeducible).Sum(SumaBases);
        decimal cuotaRecti = comprasRectificativas.Where(f => !f.IvaNoDeducible).Sum(SumaCuotasIva);
        // Non-deductible corrective invoices join the same counter and total before the warning is
        // built. Moving these lines below the warning would leave them out of it.
        facturasIvaNoDeducible += comprasRectificativas.Count(f => f.IvaNoDeducible);
        cuotasIvaNoDeducible += comprasRectificativas.Where(f => f.IvaNoDeducible).Sum(SumaCuotasIva);

        if (facturasIvaNoDeducible > 0)
            r.Incidencias.Add(new Incidencia(
                $"{facturasIvaNoDeducible} factura(s) recibida(s) con el IVA NO deducible ({cuotasIvaNoDeducible:0.00} € de cuota) no entran en " +
                "el IVA deducible: su IVA está en el gasto o en el inmovilizado. Si alguna sí se deduce, cámbiala en Proveedores > Documentos > Facturas."));

        // An empty reason means the investment boxes 30 to 39 are shown as filled in. This happens
        // as soon as one purchase matches an asset, even if that asset is from another invoice
        // type.
        string motivoInversion = clavesDelInmovilizado.Count == 0
            ? "no hay ningún bien de inversión dado de alta que apunte a una factura de este periodo"
            : "";

        Añadir(r.Deducible, "28", "Cuotas soportadas en operaciones interiores corrientes (base)", baseINT);
        Añadir(r.Deducible, "29", "Cuotas soportadas en operaciones interiores corrientes (cuota)", cuotaINT);
        Añadir(r.Deducible, "30", "Operaciones interiores con bienes de inversión (base)", baseInversionINT, sinRellenar: motivoInversion);
        Añadir(r.Deducible, "31", "Operaciones interiores con bienes de inversión (cuota)", cuotaInversionINT, sinRellenar: motivoInversion);
        Añadir(r.Deducible, "32", "Importaciones de bienes corrientes (base)", baseIMP);
        Añadir(r.Deducible, "33", "Importaciones de bienes corrientes (cuota)", cuotaIMP);
        Añadir(r.Deducible, "34", "Importaciones de bienes de inversión (base)", baseInversionIMP, sinRellenar: motivoInversion);
        Añadir(r.Deducible, "35", "Importaciones de bienes de inversión (cuota)", cuotaInversionIMP, sinRellenar: motivoInversion);
        Añadir(r.Deducible, "36", "Adquisiciones intracomunitarias de bienes y servicios corrientes (base)", baseADQ);
        Añadir(r.Deducible, "37", "Adquisiciones intracomunitarias de bienes y servicios corrientes (cuota)", cuotaADQ);
        Añadir(r.Deducible, "38", "Adquisiciones intracomunitarias de bienes de inversión (base)", baseInversionADQ, sinRellenar: motivoInversion);
        Añadir(r.Deducible, "39", "Adquisiciones intracomunitarias de bienes de inversión (cuota)", cuotaInversionADQ, sinRellenar: motivoInversion);
        Añadir(r.Deducible, "40", "Rectificación de deducciones (base)", baseRecti);
        Añadir(r.Deducible, "41", "Rectificación de deducciones (cuota)", cuotaRecti);
        Añadir(r.Deducible, "42", "Compensaciones del régimen especial de agricultura, ganadería y pesca", 0m, sinRellenar: FueraDeAlcance);
        Añadir(r.Deducible, "43", "Regularización de bienes de inversión", 0m, sinRellenar: EsDeAñosAnteriores);
        Añadir(r.Deducible, "44", "Regularización por el porcentaje definitivo de prorrata", 0m, sinRellenar: FueraDeAlcance);

        // Los activos del periodo que están en el inmovilizado pero a los que ninguna compra apunta.
        foreach (var bien in bienes.Values.Where(b => !clavesDelInmovilizado.Contains(b.Clave())
            && EsDelPeriodo(b.FechaCompra, ejercicio, periodo)))
        {
            r.Incidencias.Add(new Incidencia(
                $"El inmovilizado tiene {bien.NumeroDeActivos} activo(s) por {bien.ImporteCompra:0.00} € " +
                $"comprados con la factura {bien.NumFactura} del proveedor {bien.CodProveedor}, y esa " +
                "factura no está entre las compras de este periodo. Si debería estarlo, comprueba el número: en el inmovilizado el campo es más corto que en las facturas y se puede haber cortado."));
        }

        // The totals read the boxes already added to the result. All the Añadir calls for
        // Devengado and Deducible must run before this line, or their boxes are left out of 27 and
        // 45.
        r.CuotaDevengada = CuotasQueSumanLa27.Sum(r.Importe);
        r.TotalADeducir = CuotasQueSumanLa45.Sum(r.Importe);
        r.Resultado = r.CuotaDevengada - r.TotalADeducir;
        Añadir(r.Totales, "27", "Total cuota devengada", r.CuotaDevengada, esTotal: true);
        Añadir(r.Totales, "45", "Total a deducir", r.TotalADeducir, esTotal: true);
        Añadir(r.Totales, "46", "Resultado régimen general (27 − 45)", r.Resultado, esTotal: true);

        // Rates without a box were kept out of every box, so they are not in 27. They are listed
        // with IVA first, then surcharge, each in ascending rate.
        foreach (var sinCasilla in r.SinCasilla.OrderBy(t => t.EsRecargo).ThenBy(t => t.Tipo))
            r.Incidencias.Add(new Incidencia(
                $"{(sinCasilla.EsRecargo ? "Recargo" : "IVA")} al {sinCasilla.Tipo:0.##}%: {sinCasilla.NumeroDeFacturas} factura(s), " +
                $"base {sinCasilla.Base:0.00} € y cuota {sinCasilla.Cuota:0.00} €. Ese tipo no tiene casilla en el régimen " +
                "general del impreso, así que NO está sumado en la casilla 27. Revísalo antes de presentar."));

        if (facturasVenta.Count == 0 && facturasCompra.Count == 0)
            r.Incidencias.Add(new Incidencia("No hay ninguna factura en este periodo."));

        // Un 0% que típicamente es una operación sujeta pero exenta, no una gravada a tipo cero.
        if (r.Importe("150") != 0m)
            r.Incidencias.Add(new Incidencia(
                $"La casilla 150 (base al 0%) sale con {r.Importe("150"):0.00} €. Si alguna de esas " +
                "facturas es una operación EXENTA y no una gravada al 0%, no va en esta casilla: las exentas tienen las suyas. El programa no puede distinguirlas."));

        // Compras intracomunitarias con base y sin cuota de IVA autoliquidada.
        var sinIvaAutoliquidado = facturasCompra
            .Where(f => f.Comunitario && SumaBases(f) != 0m && SumaCuotasIva(f) == 0m).ToList();

        if (sinIvaAutoliquidado.Count > 0)
            r.Incidencias.Add(new Incidencia(
                $"{sinIvaAutoliquidado.Count} factura(s) intracomunitaria(s) con base pero sin cuota de IVA " +
                $"(base total {sinIvaAutoliquidado.Sum(SumaBases):0.00} €). Las casillas 11 y 37 salen a cero. " +
                "El resultado de la 46 es el mismo, porque se devenga y se deduce lo mismo, pero el impreso espera ver el IVA autoliquidado: tecléalo a mano si lo quieres desglosado."));

        // Sales and purchases are both checked, and an invoice with both flags gets one warning no
        // matter which list it is in.
        foreach (var f in facturasVenta.Concat(facturasCompra).Where(f => f.Comunitario && f.ExtraComunitario))
            r.Incidencias.Add(new Incidencia(
                $"Factura {f.Seccion}/{f.NumFactura} de {f.NombreFiscal}: marcada a la vez como comunitaria " +
                "y extracomunitaria. Se ha tratado como comunitaria; corrige la factura."));

        return r;
    }

    private static void RepartirPorTipo(
        ResultadoCalculoModelo303 r,
        IReadOnlyList<FacturaFiscal> facturas,
        FilaTipo[] filas,
        bool esRecargo,
        string rotuloBase,
        string rotuloCuota)
    {
        var basesPorCasilla = new Dictionary<string, decimal>();
        var cuotasPorCasilla = new Dictionary<string, decimal>();
        foreach (var fila in filas)
        {
            // Every box is seeded with zero so the += below and the final loop never miss a key,
            // and every row of the table is written even when it has no invoices.
            basesPorCasilla[fila.CasillaBase] = 0m;
            cuotasPorCasilla[fila.CasillaCuota] = 0m;
        }

        foreach (var factura in facturas)
        {
            foreach (var tramo in factura.Tramos())
            {
                decimal tipo = esRecargo ? tramo.PorcRe : tramo.PorcIva;
                decimal baseTramo = tramo.Base;
                decimal cuota = esRecargo ? tramo.CuotaRe : tramo.CuotaIva;
                // Un tramo sin recargo no cuenta para el recargo, pero su base sí cuenta en la normal.
                if (esRecargo && tipo == 0m && cuota == 0m)
                    continue;

                // La fila se busca por el tipo redondeado a dos decimales.
                FilaTipo? fila = null;
                foreach (var candidata in filas)
                {
                    if (Mismo(candidata.Tipo, tipo))
                    {
                        fila = candidata;
                        break;
                    }
                }

                if (fila is null)
                {
                    Apartar(r, tipo, esRecargo, baseTramo, cuota, factura);
                    continue;
                }

                basesPorCasilla[fila.Value.CasillaBase] += baseTramo;
                cuotasPorCasilla[fila.Value.CasillaCuota] += cuota;
            }
        }

        // Todas las filas quedan reflejadas, tengan o no actividad: un 0,00 confirma que ahí no hay nada.
        foreach (var fila in filas)
        {
            // Each row writes base, rate and cuota in this order. The rate row carries the
            // percentage itself, marked EsTipo, and is not part of any total.
            Añadir(r.Devengado, fila.CasillaBase, $"{rotuloBase} {fila.Tipo:0.##}%", basesPorCasilla[fila.CasillaBase]);
            Añadir(r.Devengado, fila.CasillaTipo, $"Tipo {fila.Tipo:0.##}%", fila.Tipo, esTipo: true);
            Añadir(r.Devengado, fila.CasillaCuota, $"{rotuloCuota} {fila.Tipo:0.##}%", cuotasPorCasilla[fila.CasillaCuota]);
        }
    }

    // Anota un tramo cuyo tipo no tiene casilla del impreso, para contarlo en la lista de
    // incidencias en vez de perderlo.
    private static void Apartar(ResultadoCalculoModelo303 r, decimal tipo, bool esRecargo, decimal baseImp, decimal cuota, FacturaFiscal f)
    {
        // Set-aside lines are grouped by the two-decimal rate, with IVA and surcharge kept apart.
        // For example, 7.5% VAT and 7.5% surcharge make two separate entries.
        var hueco = r.SinCasilla.FirstOrDefault(t => t.EsRecargo == esRecargo && Mismo(t.Tipo, tipo));
        if (hueco is null)
        {
            hueco = new TipoSinCasilla { Tipo = tipo, EsRecargo = esRecargo };
            r.SinCasilla.Add(hueco);
        }
        hueco.Base += baseImp;
        hueco.Cuota += cuota;
        hueco.NumeroDeFacturas++;
        string numero = $"{f.Seccion}/{f.NumFactura}";
        // At most 20 distinct invoice numbers are kept for display. The base, the cuota and the
        // counter go on adding up beyond that limit.
        if (hueco.Facturas.Count < 20 && !hueco.Facturas.Contains(numero))
            hueco.Facturas.Add(numero);
    }

    // Parte el importe de una factura de compra entre lo dado de alta como bien de inversión en
    // el inmovilizado y el resto, que se trata como gasto corriente. Cuando no cuadran, se avisa
    // para que lo revise el técnico.
    private static (decimal Base, decimal Cuota) ParteDeInversion(
        ResultadoCalculoModelo303 r, FacturaFiscal f, BienDeInversion bien, decimal baseTotal, decimal cuotaTotal)
    {
        string factura = $"{f.Seccion}/{f.NumFactura} de {f.NombreFiscal}";
        decimal aInversion = bien.ImporteCompra;

        // An exact match goes entirely to investment, with no warning and no rounding of the
        // cuota.
        if (aInversion == baseTotal)
            return (baseTotal, cuotaTotal);

        decimal conIva = baseTotal + cuotaTotal;

        if (aInversion > baseTotal)
        {
            // Si el importe del activo se acerca más al total con IVA que a la base, lo más
            // probable es que se diera de alta con el IVA dentro.
            if (cuotaTotal != 0m && Math.Abs(aInversion - conIva) <= Math.Abs(aInversion - baseTotal))
            {
                r.Incidencias.Add(new Incidencia(
                    $"Factura {factura}: el inmovilizado apunta {aInversion:0.00} € y la base de la factura es {baseTotal:0.00} € ({conIva:0.00} € con IVA). Parece que el activo se dio de alta con " +
                    "el IVA dentro; un bien de inversión se activa por la base. Se ha tomado la factura entera como inversión, pero revisa el alta del activo."));
            }
            else
            {
                r.Incidencias.Add(new Incidencia(
                    $"Factura {factura}: el inmovilizado apunta {aInversion:0.00} €, más que la base de la " +
                    $"factura ({baseTotal:0.00} €). Se ha tomado la factura entera como bien de inversión. " +
                    "Puede que el activo se comprara con varias facturas: compruébalo."));
            }
            // In both branches the whole invoice goes to investment. The asset amount is never
            // allowed to push the investment share above the invoice's base.
            return (baseTotal, cuotaTotal);
        }

        // Solo una parte de la factura es inversión: la cuota se reparte en la misma proporción.
        decimal cuotaInversion = decimal.Round(cuotaTotal * aInversion / baseTotal, 2, MidpointRounding.AwayFromZero);

        r.Incidencias.Add(new Incidencia(
            $"Factura {factura}: de sus {baseTotal:0.00} € de base, {aInversion:0.00} € están dados de alta " +
            $"como bien de inversión y el resto se ha tratado como gasto corriente. La cuota se ha " +
            $"repartido en la misma proporción ({cuotaInversion:0.00} € a inversión). Revísalo."));

        return (aInversion, cuotaInversion);
    }

    /// <summary>
    /// Rates are compared after rounding to two decimals with the default banker's rounding. For
    /// example, 21.004 matches 21, and 1.745 rounds to 1.74, so it does not match the 1.75 row.
    /// </summary>
    private static bool Mismo(decimal a, decimal b) => decimal.Round(a, 2) == decimal.Round(b, 2);

    private static decimal SumaBases(FacturaFiscal f) => f.BaseImponible1 + f.BaseImponible2 + f.BaseImponible3;
    private static decimal SumaCuotasIva(FacturaFiscal f) => f.CuotaIva1 + f.CuotaIva2 + f.CuotaIva3;

    private static void Añadir(List<Casilla303> donde, string numero, string concepto, decimal importe,
        bool esTipo = false, bool esTotal = false, string sinRellenar = "") =>
        donde.Add(new Casilla303
        {
            Numero = numero,
            Concepto = concepto,
            Importe = importe,
            EsTipo = esTipo,
            EsTotal = esTotal,
            SinRellenarPorque = sinRellenar
        });

    // Cada fila coge la base imponible del tramo cuyo tipo de IVA es exactamente ese.
    // La cuota no se vuelve a multiplicar: se reparte la del tramo tal cual.
    private static readonly FilaTipo[] FilasIva =
    [
        new FilaTipo(0m,  CasillaBase: "150", CasillaTipo: "151", CasillaCuota: "152"),
        new FilaTipo(4m,  CasillaBase: "01",  CasillaTipo: "02",  CasillaCuota: "03"),
        new FilaTipo(10m, CasillaBase: "04",  CasillaTipo: "05",  CasillaCuota: "06"),
        new FilaTipo(21m, CasillaBase: "07",  CasillaTipo: "08",  CasillaCuota: "09"),
    ];

    /// <summary>
    /// Surcharge rates are looked up with the same two-decimal rounding as the VAT rates, so 1.4
    /// and 1.40 land in the same row.
    /// </summary>
    private static readonly FilaTipo[] FilasRecargo =
    [
        new FilaTipo(0.50m,  CasillaBase: "168", CasillaTipo: "169", CasillaCuota: "170"),
        new FilaTipo(1.40m,  CasillaBase: "19",  CasillaTipo: "20",  CasillaCuota: "21"),
        new FilaTipo(1.75m,  CasillaBase: "156", CasillaTipo: "157", CasillaCuota: "158"),
        new FilaTipo(5.20m,  CasillaBase: "22",  CasillaTipo: "23",  CasillaCuota: "24"),
    ];

    // Las casillas de cuota que suman el total devengado (27) y el total a deducir (45).
    private static readonly string[] CuotasQueSumanLa27 =
        ["152", "03", "06", "09", "11", "13", "15", "170", "21", "158", "24", "26"];

    /// <summary>
    /// Boxes 42 to 44 are always written as zero, so for now they add nothing to 45. They are kept
    /// in the list so that a value typed in by hand would count.
    /// </summary>
    private static readonly string[] CuotasQueSumanLa45 =
        ["29", "31", "33", "35", "37", "39", "41", "42", "43", "44"];

    /// <summary>
    /// Being a struct, the lookup holds it as FilaTipo? and reads it through .Value once it is
    /// known not to be null.
    /// </summary>
    private readonly record struct FilaTipo(decimal Tipo, string CasillaBase, string CasillaTipo, string CasillaCuota);
}
