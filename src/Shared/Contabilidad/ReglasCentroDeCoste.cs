using SolvaDor.Shared.I18n;

namespace SolvaDor.Shared.Contabilidad;

/// <summary>
/// Qué centro de coste le toca a un apunte del diario o a una línea de factura, en cada eje, y de dónde ha
/// salido ese centro: escrito a mano, de una regla, del artículo, del cliente o proveedor, o de la subcuenta.
/// </summary>
public static class ReglasCentroDeCoste
{
    /// <summary>Qué centro le toca a un apunte del diario: ninguno si su tipo de asiento no cuenta para la
    /// analítica o si la cuenta no entra en ningún rango.</summary>
    public static CentroPropuesto QueCentroLeToca(LoQueSeSabeDelApunte apunte, IEnumerable<RangoDeCuentasAnaliticas> rangos, IEnumerable<string> tiposExcluidos)
    {
        // A centre is proposed only when the entry type counts for analytics and the account falls
        // in some range. Otherwise an empty proposal is returned.
        if (apunte is not null && ReglasAnalitica.ElAsientoCuentaParaLaAnalitica(apunte.TipoDeAsiento, tiposExcluidos) && ReglasAnalitica.QueHaceLaAnaliticaCon(apunte.Cuenta, rangos) != UsoDeLaAnalitica.NoSeUsa)
            return ElPrimeroQueHaya(apunte);
        return new CentroPropuesto();
    }

    /// <summary>El primer centro que haya, por este orden: el escrito a mano, el de la regla (o su plantilla),
    /// el del artículo, el del tercero y el de la subcuenta; con de dónde ha salido.</summary>
    public static CentroPropuesto ElPrimeroQueHaya(LoQueSeSabeDelApunte apunte)
    {
        if (apunte is null)
            return new CentroPropuesto();
        // A null apunte field is treated as blank so that Trim cannot throw.
        var manual = (apunte.CentroDelApunte ?? "").Trim();
        // Un centro que coincide con el del artículo, el tercero o la subcuenta no cuenta como escrito a mano.
        var puestoAMano = manual.Length > 0 && !EsElDeLaFicha(manual, apunte);
        // Priority order: a genuinely manual centre, then the rule, then article, third party and
        // subaccount. The first non-blank value wins.
        if (puestoAMano)
            return new CentroPropuesto { CodCentro = manual, DeDonde = DeDondeSaleElCentro.DelApunte };
        var deLaRegla = (apunte.CentroDeLaRegla ?? "").Trim();
        // A rule pointing at a template wins even with an empty CodCentro. The proposal then has
        // no centre but still has IdPlantilla, so HayQueHacerAlgo is true.
        if (deLaRegla.Length > 0 || apunte.IdDeLaPlantillaDeLaRegla > 0)
            return new CentroPropuesto { CodCentro = deLaRegla, DeDonde = DeDondeSaleElCentro.DeUnaRegla, IdRegla = apunte.IdDeLaRegla, IdPlantilla = apunte.IdDeLaPlantillaDeLaRegla };
        // The order of this array is the fallback priority. Reordering it changes which master
        // data wins.
        foreach (var (centro, deDonde) in new[] { (apunte.CentroDelArticulo, DeDondeSaleElCentro.DelArticulo),
                                                  (apunte.CentroDelTercero, DeDondeSaleElCentro.DelTercero),
                                                  (apunte.CentroDeLaSubcuenta, DeDondeSaleElCentro.DeLaSubcuenta) })
        {
            var c = (centro ?? "").Trim();
            if (c.Length > 0)
                return new CentroPropuesto { CodCentro = c, DeDonde = deDonde };
        }
        return new CentroPropuesto();
    }

    /// <summary>Si el centro coincide con el del artículo, el del tercero o el de la subcuenta.</summary>
    private static bool EsElDeLaFicha(string centro, LoQueSeSabeDelApunte apunte) =>
        new[] { apunte.CentroDelArticulo, apunte.CentroDelTercero, apunte.CentroDeLaSubcuenta }
            .Any(c => string.Equals((c ?? "").Trim(), centro, StringComparison.OrdinalIgnoreCase));

    /// <summary>Lo que se sabe de un apunte del diario, para decidirle el centro.</summary>
    public static LoQueSeSabeDelApunte LoQueSeSabe(string cuenta, string tipoDeAsiento, string centroDelApunte,
        ReglaDeImputacion? reglaQueGana, ICollection<int> plantillasConLineas,
        string centroDelArticulo = "", string centroDelTercero = "", string centroDeLaSubcuenta = "") => new()
    {
        Cuenta = cuenta ?? "",
        TipoDeAsiento = tipoDeAsiento ?? "",
        CentroDelApunte = centroDelApunte ?? "",
        CentroDeLaRegla = reglaQueGana is not null && !reglaQueGana.VaAUnaPlantilla ? (reglaQueGana.CodCentro ?? "") : "",
        IdDeLaRegla = reglaQueGana?.IdRegla ?? 0,
        // Una plantilla sin líneas no cuenta.
        IdDeLaPlantillaDeLaRegla = reglaQueGana is not null && reglaQueGana.VaAUnaPlantilla && plantillasConLineas is not null && plantillasConLineas.Contains(reglaQueGana.IdPlantilla) ? reglaQueGana.IdPlantilla : 0,
        CentroDelArticulo = centroDelArticulo ?? "",
        CentroDelTercero = centroDelTercero ?? "",
        CentroDeLaSubcuenta = centroDeLaSubcuenta ?? "",
    };

    /// <summary>El centro de una línea de factura EN EL EJE 1.</summary>
    public static CentroPropuesto ElDeUnaLineaDeFactura(LoQueSeSabeParaLasReglas datos, IEnumerable<ReglaDeImputacion> reglas, ICollection<int> plantillasConLineas,
        string centroDeLaLinea, string centroDelArticulo, string centroDelTercero, string centroDeLaSubcuenta)
        => ElDeUnaLineaDeFacturaEnCadaEje(null, datos, reglas, plantillasConLineas, centroDeLaLinea, null, centroDelArticulo, centroDelTercero, centroDeLaSubcuenta)["1"];

    /// <summary>El centro de una línea EN CADA EJE que hay: en cada uno cuentan la regla que gana en ese eje,
    /// lo escrito a mano en él y los centros del artículo, el tercero y la subcuenta que son de ese eje.</summary>
    public static Dictionary<string, CentroPropuesto> ElDeUnaLineaDeFacturaEnCadaEje(LoQueSeSabeDeLosEjes? ejes,
        LoQueSeSabeParaLasReglas datos, IEnumerable<ReglaDeImputacion> reglas, ICollection<int> plantillasConLineas,
        string centroDeLaLinea, IReadOnlyDictionary<string, string>? aManoEnOtrosEjes,
        string centroDelArticulo, string centroDelTercero, string centroDeLaSubcuenta)
    {
        var despliegue = ejes ?? new LoQueSeSabeDeLosEjes();
        var centros = new Dictionary<string, CentroPropuesto>(StringComparer.OrdinalIgnoreCase);
        foreach (var eje in despliegue.LosEjes())
        {
            var regla = ReglasImputacionAutomatica.LaQueGana(reglas, datos, eje);
            // Invoice lines carry no entry type, so an empty type is passed, and ElPrimeroQueHaya
            // is used instead of QueCentroLeToca. Ranges and excluded types therefore do not apply
            // here. Each master centre is kept only if it belongs to this axis.
            centros[eje] = ElPrimeroQueHaya(LoQueSeSabe(datos?.Cuenta, "", despliegue.LoEscritoEnElEje(eje, centroDeLaLinea, aManoEnOtrosEjes), regla, plantillasConLineas,
                centroDelArticulo: despliegue.SiEsDelEje(eje, centroDelArticulo), centroDelTercero: despliegue.SiEsDelEje(eje, centroDelTercero),
                centroDeLaSubcuenta: despliegue.SiEsDelEje(eje, centroDeLaSubcuenta)));
        }
        return centros;
    }

    /// <summary>El centro de un apunte de asiento EN EL EJE 1.</summary>
    public static CentroPropuesto ElDeUnApunteDeAsiento(string cuenta, string tipoDeAsiento, string seccion, string descripcion, string centroDelApunte,
        IEnumerable<ReglaDeImputacion> reglas, ICollection<int> plantillasConLineas, string centroDeLaSubcuenta,
        IEnumerable<RangoDeCuentasAnaliticas> rangos, IEnumerable<string> tiposExcluidos)
        => ElDeUnApunteDeAsientoEnCadaEje(null, cuenta, tipoDeAsiento, seccion, descripcion, centroDelApunte, null, reglas, plantillasConLineas, centroDeLaSubcuenta, rangos, tiposExcluidos)["1"];

    /// <summary>El centro de un apunte EN CADA EJE: en cada uno cuentan la regla que gana en ese eje, lo
    /// escrito a mano en él y el centro de la subcuenta si es de ese eje. Del artículo y del tercero aquí no
    /// se sabe nada.</summary>
    public static Dictionary<string, CentroPropuesto> ElDeUnApunteDeAsientoEnCadaEje(LoQueSeSabeDeLosEjes? ejes, string cuenta, string tipoDeAsiento, string seccion,
        string descripcion, string centroDelApunte, IReadOnlyDictionary<string, string>? aManoEnOtrosEjes, IEnumerable<ReglaDeImputacion> reglas,
        ICollection<int> plantillasConLineas, string centroDeLaSubcuenta, IEnumerable<RangoDeCuentasAnaliticas> rangos,
        IEnumerable<string> tiposExcluidos)
    {
        var despliegue = ejes ?? new LoQueSeSabeDeLosEjes();
        // Rules are matched on account, section and description. Nulls become blank.
        var datos = new LoQueSeSabeParaLasReglas { Cuenta = cuenta ?? "", Seccion = seccion ?? "", Descripcion = descripcion ?? "" };
        var centros = new Dictionary<string, CentroPropuesto>(StringComparer.OrdinalIgnoreCase);
        foreach (var eje in despliegue.LosEjes())
        {
            var regla = ReglasImputacionAutomatica.LaQueGana(reglas, datos, eje);
            // Article and third party are passed blank because an entry knows neither. Unlike
            // invoice lines, ranges and excluded entry types can leave the entry with no proposal.
            centros[eje] = QueCentroLeToca(LoQueSeSabe(cuenta, tipoDeAsiento, despliegue.LoEscritoEnElEje(eje, centroDelApunte, aManoEnOtrosEjes), regla, plantillasConLineas,
                "", "", despliegue.SiEsDelEje(eje, centroDeLaSubcuenta)), rangos, tiposExcluidos);
        }
        return centros;
    }

    /// <summary>El origen con el que se guarda un centro según de dónde haya salido.</summary>
    public static OrigenDeLaImputacion ConQueOrigenSeGuarda(DeDondeSaleElCentro deDonde) => deDonde switch
    {
        DeDondeSaleElCentro.DelApunte => OrigenDeLaImputacion.Manual,
        DeDondeSaleElCentro.DeUnaRegla => OrigenDeLaImputacion.Regla,
        DeDondeSaleElCentro.DelArticulo => OrigenDeLaImputacion.DelArticulo,
        DeDondeSaleElCentro.DelTercero => OrigenDeLaImputacion.DelTercero,
        DeDondeSaleElCentro.DeLaSubcuenta => OrigenDeLaImputacion.DeLaSubcuenta,
        _ => OrigenDeLaImputacion.Manual,
    };

    /// <summary>Si un apunte del diario que cuenta para la analítica se quedaría sin centro.</summary>
    public static bool SeQuedaPendiente(LoQueSeSabeDelApunte apunte, IEnumerable<RangoDeCuentasAnaliticas> rangos, IEnumerable<string> tiposExcluidos)
        => apunte is not null
            && ReglasAnalitica.ElAsientoCuentaParaLaAnalitica(apunte.TipoDeAsiento, tiposExcluidos)
            && ReglasAnalitica.QueHaceLaAnaliticaCon(apunte.Cuenta, rangos) != UsoDeLaAnalitica.NoSeUsa
            && !QueCentroLeToca(apunte, rangos, tiposExcluidos).HayCentro;

    /// <summary>De dónde sale un centro propuesto, como se dice en el aviso del alta.</summary>
    public static string ComoSeDiceDeDonde(DeDondeSaleElCentro deDonde) => deDonde switch
    {
        DeDondeSaleElCentro.DelApunte => LanguageService.T("Analitica.Regla.CentroDeCoste.1", "escrito a mano"),
        DeDondeSaleElCentro.DeUnaRegla => LanguageService.T("Analitica.Regla.CentroDeCoste.2", "de una regla"),
        DeDondeSaleElCentro.DelArticulo => LanguageService.T("Analitica.Regla.CentroDeCoste.3", "del artículo"),
        DeDondeSaleElCentro.DelTercero => LanguageService.T("Analitica.Regla.CentroDeCoste.4", "del cliente o proveedor"),
        DeDondeSaleElCentro.DeLaSubcuenta => LanguageService.T("Analitica.Regla.CentroDeCoste.5", "de la subcuenta"),
        _ => LanguageService.T("Analitica.Regla.CentroDeCoste.6", "sin centro"),
    };
}

/// <summary>Lo que se sabe de un apunte del diario para decidirle el centro: escrito a mano, regla,
/// artículo, tercero y subcuenta.</summary>
public sealed class LoQueSeSabeDelApunte
{
    public string Cuenta { get; init; } = "";
    public string TipoDeAsiento { get; init; } = "";
    public string CentroDelApunte { get; init; } = "";
    public string CentroDeLaRegla { get; init; } = "";
    public int IdDeLaRegla { get; init; }
    public int IdDeLaPlantillaDeLaRegla { get; init; }
    public string CentroDelArticulo { get; init; } = "";
    public string CentroDelTercero { get; init; } = "";
    public string CentroDeLaSubcuenta { get; init; } = "";
}

/// <summary>El centro que se le propone a un apunte o a una línea, y de dónde ha salido.</summary>
public sealed class CentroPropuesto
{
    public string CodCentro { get; init; } = "";
    public DeDondeSaleElCentro DeDonde { get; init; }

    /// <summary>La regla que lo da, cuando viene de una regla (0 = ninguna).</summary>
    public int IdRegla { get; init; }

    /// <summary>La plantilla de la regla, cuando la regla va a una plantilla (0 = no va).</summary>
    public int IdPlantilla { get; init; }

    /// <summary>Si trae centro: una regla que va a una PLANTILLA no lo trae.</summary>
    public bool HayCentro => CodCentro.Length > 0;

    /// <summary>Si trae centro o plantilla.</summary>
    public bool HayQueHacerAlgo => HayCentro || IdPlantilla > 0;
}

/// <summary>
/// Los ejes del ejercicio y el eje de cada centro, para decidir el centro de un alta en cada eje.
/// Un centro cuyo eje no se conoce se toma como del eje 1.
/// </summary>
public sealed class LoQueSeSabeDeLosEjes
{
    public List<EjeAnalitico> Ejes { get; init; } = new();
    public Dictionary<string, string> EjeDeCadaCentro { get; init; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Prepara lo que se necesita a partir de los ejes del ejercicio y del maestro de centros;
    /// si un código se repite, vale el primero.</summary>
    public static LoQueSeSabeDeLosEjes De(IEnumerable<EjeAnalitico> ejes, IEnumerable<CentroDeCoste> centros)
    {
        var ejeDe = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in centros ?? Enumerable.Empty<CentroDeCoste>())
        {
            var cod = (c?.CodCentro ?? "").Trim();
            // Blank codes are skipped. When a code repeats, the first one found keeps its axis.
            if (cod.Length > 0 && !ejeDe.ContainsKey(cod))
                ejeDe[cod] = ReglasEjesAnaliticos.ElEje(c!.CodEje);
        }
        return new LoQueSeSabeDeLosEjes { Ejes = ReglasEjesAnaliticos.LosQueHay(ejes), EjeDeCadaCentro = ejeDe };
    }

    /// <summary>Los ejes que hay, SIN repetidos: dos ejes con el mismo código imputarían lo mismo dos veces.</summary>
    public List<string> LosEjes() => ReglasEjesAnaliticos.LosQueHay(Ejes).Select(e => ReglasEjesAnaliticos.ElEje(e.CodEje)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>Si el ejercicio tiene más de un eje.</summary>
    public bool HayVarios => LosEjes().Count > 1;

    /// <summary>El eje de un centro; si no se conoce, el eje 1.</summary>
    public string ElEjeDelCentro(string? codCentro)
    {
        var cod = (codCentro ?? "").Trim();
        // A blank code has no axis (""). A code missing from the master defaults to axis "1".
        return cod.Length == 0 ? "" : EjeDeCadaCentro.TryGetValue(cod, out var eje) ? ReglasEjesAnaliticos.ElEje(eje) : "1";
    }

    /// <summary>El centro si es de ese eje, vacío si no.</summary>
    public string SiEsDelEje(string eje, string? codCentro)
    {
        var cod = (codCentro ?? "").Trim();
        return cod.Length > 0 && ReglasEjesAnaliticos.EsDelEje(ElEjeDelCentro(cod), eje) ? cod : "";
    }

    /// <summary>Lo escrito a mano en un eje: primero lo indicado para ese eje en
    /// <paramref name="aManoEnOtrosEjes"/>, si es un centro de ese eje; si no, el de la columna, si es de ese eje.</summary>
    public string LoEscritoEnElEje(string eje, string? centroDeLaColumna, IReadOnlyDictionary<string, string>? aManoEnOtrosEjes)
    {
        if (aManoEnOtrosEjes is not null)
            foreach (var otro in aManoEnOtrosEjes)
                if (ReglasEjesAnaliticos.EsDelEje(otro.Key, eje))
                {
                    var cod = (otro.Value ?? "").Trim();
                    // An override for this axis is used only if the centre really belongs to this
                    // axis. Otherwise the loop keeps looking and then falls back to the column
                    // value.
                    if (cod.Length > 0 && SiEsDelEje(eje, cod).Length > 0)
                        return cod;
                }
        // The column centre also has to belong to the axis, so a centre from axis 2 typed in the
        // column is ignored for axis 1.
        return SiEsDelEje(eje, centroDeLaColumna);
    }
}
