namespace SolvaDor.Shared.Contabilidad;

/// <summary>
/// Con una factura que dice <i>"El 50% es de Barcelona y el otro 50% es de Madrid"</i> y un
/// apunte de 1.000 €, lo que sale son dos apuntes de 500 € cada uno.
///
/// Esto complementa a <see cref="ReglasAnalitica"/>, que es la que reparte el importe entre los
/// centros. Aquí solo se hace el paso de antes: cuánto le toca a cada centro de la factura, si
/// son los que dice la factura o si hay que cambiarlos por otros.
///
/// <b>Dos maneras de llamarla.</b> Sin decirle ningún eje (la firma de siempre), solo se mira
/// la columna vieja — que es exactamente lo que hacía este programa antes. Diciéndole el eje,
/// se quedan solo los trozos que van a ese eje. Así una misma factura puede repartir por
/// Departamento en uno y por Agente en otro, cada uno con sus porcentajes — y cada uno va a
/// su apunte.
///
/// <b>Los ejes te vienen de fuera.</b> Los lee <see cref="LoQueSeSabeDeLosEjes"/> en
/// quien te llama — esta libreria no toca la base de datos ni para eso.
/// </summary>
public static class ReglasAnaliticaDeLaFactura
{
    /// <summary>
    /// Pasa las líneas de la factura a trozos que apuntan cada uno a un centro — con su eje,
    /// si le dices cuál.
    /// <paramref name="unidades"/> es el peso de la línea — sus unidades si es por unidades, si
    /// no su importe neto. Sin ejes, el eje es el vacío, que es lo que es el eje 1.
    /// </summary>
    public static List<TrozoDeLaFactura> TrozosDeTodaLaFactura(
        IEnumerable<(string codCentro, decimal unidades)>? lineas,
        LoQueSeSabeDeLosEjes? ejes = null)
    {
        var resultado = new List<TrozoDeLaFactura>();
        if (lineas == null) return resultado;

        foreach (var (codCentro, unidades) in lineas)
        {
            if (unidades == 0) continue;

            // Sin ejes — lo de siempre: un trozo sin eje, del eje 1.
            if (ejes == null)
            {
                resultado.Add(new TrozoDeLaFactura { CodCentro = (codCentro ?? "").Trim(), Peso = unidades });
                continue;
            }

            // Con ejes, una línea aporta un trozo a cada eje, con el centro que le da ese eje.
            foreach (string eje in ejes.LosEjes())
            {
                resultado.Add(new TrozoDeLaFactura
                {
                    CodEje = eje,
                    CodCentro = ejes.SiEsDelEje(eje, codCentro),
                    Peso = unidades,
                });
            }
        }

        return resultado;
    }

    /// <summary>
    /// El reparto de <i>un</i> apunte entre los centros de <i>un</i> eje: a los trozos con
    /// centro les toca la parte del importe que da su peso, y lo que queda del importe se
    /// queda sin centro.
    /// <para>
    /// El reparto entre los centros lo hace
    /// <see cref="ReglasAnalitica.Repartir(decimal, IEnumerable{LineaDeReparto}, OrigenDeLaImputacion, int, int, int)"/>.
    /// El eje en blanco es el del eje 1, el de siempre.
    /// </para>
    /// </summary>
    public static LoQueSeImputaDeUnApunte ImputacionesDelApunte(
        decimal importeDelApunte,
        IEnumerable<TrozoDeLaFactura>? trozos,
        string? codEje,
        OrigenDeLaImputacion origen)
    {
        string eje = (codEje ?? "").Trim();
        if (eje.Length == 0) eje = "1";
        // Once the blank axis has become "1", a zero amount returns an empty result with no
        // imputations and nothing left without a centre.
        if (importeDelApunte == 0)
            return new LoQueSeImputaDeUnApunte();

        // Null pieces are dropped here, and so are pieces from other axes. The total weight below
        // then counts only this axis.
        var lusResueltos = (trozos ?? Enumerable.Empty<TrozoDeLaFactura>())
            .Where(t => t != null && ReglasEjesAnaliticos.EsDelEje(t.CodEje, eje))
            .ToList();
        decimal pesoTotal = lusResueltos.Sum(t => t.Peso);

        // Si el eje no trae ningún peso, todo el importe se queda sin centro.
        if (pesoTotal == 0)
            return new LoQueSeImputaDeUnApunte { SeQuedaSinCentro = importeDelApunte };

        // El peso de la factura por cada centro, con su origen, su regla y su plantilla.
        var porCentro = new Dictionary<(string centro, OrigenDeLaImputacion origen, int idRegla, int idPlantilla), (string codCentro, decimal peso)>();
        decimal pesoConCentro = 0;
        foreach (var t in lusResueltos)
        {
            string centroFac = (t.CodCentro ?? "").Trim();
            // Pieces with a blank centre or zero weight still count in pesoTotal. That weight is
            // the share that ends up without a centre.
            if (centroFac.Length == 0 || t.Peso == 0) continue;
            // The key upper-cases the centre, so "mad" and "MAD" with the same origin, rule and
            // template merge into one line. The piece's own origin overrides the one passed in.
            var k = (centroFac.ToUpperInvariant(), t.Origen ?? origen, t.IdRegla, t.IdPlantilla);
            porCentro.TryGetValue(k, out var par);
            // The first spelling seen is the one kept. par is default on a miss, so codCentro is
            // null and the weight starts at 0.
            porCentro[k] = (par.codCentro ?? centroFac, par.peso + t.Peso);
            pesoConCentro += t.Peso;
        }

        if (pesoConCentro == 0)
            return new LoQueSeImputaDeUnApunte { SeQuedaSinCentro = importeDelApunte };

        // Cuánto les toca a los trozos con centro. El resto se queda sin centro.
        decimal toca = pesoConCentro == pesoTotal
            ? importeDelApunte
            : Math.Round(importeDelApunte * pesoConCentro / pesoTotal, 2, MidpointRounding.AwayFromZero);

        // Los centros en orden: por centro, origen, regla y plantilla.
        var introducidos = porCentro
            .OrderBy(p => p.Key.centro, StringComparer.OrdinalIgnoreCase)
            .ThenBy(p => (int)p.Key.origen)
            .ThenBy(p => p.Key.idRegla)
            .ThenBy(p => p.Key.idPlantilla)
            .ToList();

        var lineasDelReparto = new List<LineaDeReparto>();
        foreach (var par in introducidos)
            lineasDelReparto.Add(new LineaDeReparto
            {
                CodEje = eje,
                CodCentro = par.Value.codCentro,
                Porcentaje = par.Value.peso * 100 / pesoConCentro,
            });

        // The order of introducidos must match the lines passed here. The loop below relies on
        // index i to stick origin, rule and template back on.
        var repartidas = ReglasAnalitica.Repartir(toca, lineasDelReparto, origen);

        var imputaciones = new List<ImputacionAnalitica>();
        for (int i = 0; i < repartidas.Count; i++)
        {
            var imp = repartidas[i];
            // Lines beyond the centres passed in keep whatever Repartir gave them, including their
            // own origin.
            if (i >= introducidos.Count)
            {
                // Una línea de más del reparto va tal cual.
                imputaciones.Add(imp);
                continue;
            }
            var etiqueta = introducidos[i].Key;
            imputaciones.Add(new ImputacionAnalitica
            {
                CodEje = imp.CodEje,
                CodCentro = imp.CodCentro, Importe = imp.Importe, Porcentaje = imp.Porcentaje,
                Unidades = imp.Unidades,
                Origen = etiqueta.origen, IdRegla = etiqueta.idRegla, IdReparto = imp.IdReparto,
                IdPlantilla = etiqueta.idPlantilla,
            });
        }

        // Whatever is not in toca is left without a centre, including the rounding difference, so
        // imputations plus SeQuedaSinCentro equal the amount.
        return new LoQueSeImputaDeUnApunte { Imputaciones = imputaciones, SeQuedaSinCentro = importeDelApunte - toca };
    }

    /// <summary>
    /// El reparto de <i>un</i> apunte entre los centros de <i>todos</i> los ejes: en
    /// cada eje que traigan los trozos, el importe se reparte entre los centros de ese eje.
    /// El del eje 1 — el que se ha usado siempre — es el que marca lo que queda sin centro.
    /// <para>
    /// Si ningún trozo trae eje, se reparte solo en el eje 1.
    /// </para>
    /// </summary>
    public static LoQueSeImputaDeUnApunte ImputacionesDelApunteEnCadaEje(
        decimal importeDelApunte,
        IEnumerable<TrozoDeLaFactura>? trozos,
        OrigenDeLaImputacion origen)
    {
        var lus = (trozos ?? Enumerable.Empty<TrozoDeLaFactura>())
            .Where(t => t != null)
            .ToList();

        // Los ejes que hay que mirar. Un trozo sin eje —o con el del eje 1— se reparte
        // entre los centros del eje 1, que es el de siempre.
        var ejes = lus
            .Select(t => ReglasEjesAnaliticos.ElEje(t.CodEje))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // With no pieces, the single pass on axis 1 returns the whole amount without a centre, or
        // nothing if the amount is 0.
        if (ejes.Count == 0) ejes.Add("1");

        var imputaciones = new List<ImputacionAnalitica>();
        // If no axis counts as axis 1, the whole amount stays without a centre even if the other
        // axes spread it.
        decimal sinCentro = importeDelApunte;

        foreach (var eje in ejes)
        {
            // Each axis spreads the full amount. The imputations from different axes add up to
            // more than the entry, one full amount per axis.
            var r = ImputacionesDelApunte(importeDelApunte, lus, eje, origen);
            imputaciones.AddRange(r.Imputaciones);
            // Solo lo que no se imputa en el eje 1 se queda sin centro.
            if (ReglasEjesAnaliticos.EsDelEje(eje, "1"))
                sinCentro = r.SeQuedaSinCentro;
        }

        return new LoQueSeImputaDeUnApunte { Imputaciones = imputaciones, SeQuedaSinCentro = sinCentro };
    }

    /// <summary>
    /// El centro que la factura trae <b>en su columna vieja</b> (el eje 1), si todos los
    /// trozos de ese eje traen el mismo. Si traen más de uno, esto no da nada.
    /// </summary>
    public static string CentroDeLaColumnaVieja(IEnumerable<TrozoDeLaFactura>? trozos)
    {
        var centros = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var t in trozos ?? Enumerable.Empty<TrozoDeLaFactura>())
        {
            // Solo los del eje 1, la columna vieja — los de los otros ejes no.
            if (t != null && ReglasEjesAnaliticos.EsDelEje(t.CodEje, "1"))
                centros.Add((t.CodCentro ?? "").Trim());
        }

        // A blank centre also counts as distinct. One piece with a centre and another blank gives
        // 2 and returns "".
        return centros.Count == 1 ? centros.First() : "";
    }

    /// <summary>
    /// ¿Este apunte lleva analítica? Si además está en un tipo de asiento que no se debe
    /// analizar —la apertura o el cierre de un ejercicio, por ejemplo—, no: son apuntes de
    /// cuentas de balance, que no llevan centro de coste.
    /// </summary>
    public static bool EsteApunteLlevaAnalitica(string codCuenta,
                                                string? tipoDeAsiento,
                                                IEnumerable<RangoDeCuentasAnaliticas>? rangos,
                                                IEnumerable<string>? tiposExcluidos)
    {
        // The excluded entry type is checked first. If it excludes, the account ranges are never
        // looked at.
        return ReglasAnalitica.ElAsientoCuentaParaLaAnalitica(tipoDeAsiento, tiposExcluidos)
            && ReglasAnalitica.QueHaceLaAnaliticaCon(codCuenta, rangos) != UsoDeLaAnalitica.NoVaEnNingunRango;
    }
}
