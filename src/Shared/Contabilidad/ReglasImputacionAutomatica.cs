using System.Globalization;
using SolvaDor.Shared.I18n;

namespace SolvaDor.Shared.Contabilidad;

/// <summary>
/// Las reglas de imputación automática: en qué se fija cada una, a qué centro o plantilla manda
/// en cada eje, cuál gana (la primera por Orden que encaja) y qué haría sobre los apuntes.
/// </summary>
public static class ReglasImputacionAutomatica
{
    /// <summary>En qué se fija la regla, dicho para la pantalla.</summary>
    public static string ComoSeDiceQueMira(QueMiraLaRegla que) => que switch
    {
        QueMiraLaRegla.Cuenta => LanguageService.T("Analitica.Reglas.Mira.Cuenta", "la cuenta (empieza por)"),
        QueMiraLaRegla.Tercero => LanguageService.T("Analitica.Reglas.Mira.Tercero", "el cliente o proveedor"),
        QueMiraLaRegla.Articulo => LanguageService.T("Analitica.Reglas.Mira.Articulo", "el artículo"),
        QueMiraLaRegla.Seccion => LanguageService.T("Analitica.Reglas.Mira.Seccion", "la sección"),
        QueMiraLaRegla.Concepto => LanguageService.T("Analitica.Reglas.Mira.Concepto", "el concepto (contiene)"),
        _ => "",
    };

    /// <summary>Las reglas que miran lo que solo trae una factura (el tercero o el artículo).</summary>
    public static bool SoloSirveEnLaFactura(QueMiraLaRegla que) =>
        que == QueMiraLaRegla.Tercero || que == QueMiraLaRegla.Articulo;

    /// <summary>El nombre de la regla, o su número de orden si no tiene.</summary>
    public static string ComoSeLlama(ReglaDeImputacion? regla)
    {
        if (regla == null) return "";
        var nombre = (regla.Nombre ?? "").Trim();
        return nombre.Length > 0
            ? nombre
            : string.Format(CultureInfo.CurrentCulture, LanguageService.T("Analitica.Reglas.SinNombre", "regla {0}"), regla.Orden);
    }

    /// <summary>La regla en una frase: "Si la cuenta empieza por «600», a ...".</summary>
    public static string ComoSeDiceLaRegla(ReglaDeImputacion regla, string comoSeLlamaElDestino)
    {
        if (regla == null) return "";
        var destino = (comoSeLlamaElDestino ?? "").Trim();
        return string.Format(CultureInfo.CurrentCulture,
            LanguageService.T("Analitica.Reglas.Frase", "Si {0} es «{1}», va a {2}."),
            ComoSeDiceQueMira(regla.Que), (regla.Valor ?? "").Trim(),
            destino.Length > 0 ? destino : LanguageService.T("Analitica.Reglas.SinDestino", "(ningún sitio)"));
    }

    /// <summary>Todos los destinos que dicen algo: el del eje de la regla y los otros.</summary>
    public static List<DestinoDeLaRegla> LosDestinos(ReglaDeImputacion regla)
    {
        var lista = new List<DestinoDeLaRegla>();
        if (regla == null) return lista;
        var propio = new DestinoDeLaRegla
        {
            CodEje = ReglasEjesAnaliticos.ElEje(regla.CodEje),
            CodCentro = (regla.CodCentro ?? "").Trim(),
            IdPlantilla = regla.IdPlantilla > 0 ? regla.IdPlantilla : 0,
        };
        if (propio.DiceAlgo) lista.Add(propio);
        foreach (var d in regla.OtrosDestinos ?? new List<DestinoDeLaRegla>())
        {
            if (d == null || !d.DiceAlgo) continue;
            if (lista.Any(x => ReglasEjesAnaliticos.EsDelEje(x.CodEje, d.CodEje))) continue;
            lista.Add(new DestinoDeLaRegla
            {
                CodEje = ReglasEjesAnaliticos.ElEje(d.CodEje),
                CodCentro = (d.CodCentro ?? "").Trim(),
                IdPlantilla = d.IdPlantilla > 0 ? d.IdPlantilla : 0,
            });
        }
        return lista;
    }

    /// <summary>Lo que la regla pone en ese eje; null si en ese eje no pone nada.</summary>
    public static DestinoDeLaRegla? ElDestinoEn(ReglaDeImputacion regla, string? codEje) =>
        LosDestinos(regla).FirstOrDefault(d => ReglasEjesAnaliticos.EsDelEje(d.CodEje, codEje));

    /// <summary>
    /// La regla tal como actúa en un eje: su CodEje es ese eje y su centro o plantilla, el de ese
    /// eje. Null si en ese eje no manda a ningún sitio.
    /// </summary>
    public static ReglaDeImputacion? EnElEje(ReglaDeImputacion regla, string? codEje)
    {
        var d = ElDestinoEn(regla, codEje);
        if (d == null) return null;
        return new ReglaDeImputacion
        {
            IdRegla = regla.IdRegla,
            Orden = regla.Orden,
            Que = regla.Que,
            CodEje = d.CodEje,
            Nombre = regla.Nombre,
            Valor = regla.Valor,
            CodCentro = d.CodCentro,
            IdPlantilla = d.IdPlantilla,
            Activo = regla.Activo,
        };
    }

    /// <summary>
    /// La regla con sus destinos puestos: el del primer eje que diga algo (por el orden de los ejes)
    /// va en CodEje/CodCentro/IdPlantilla y el resto en OtrosDestinos. Los destinos de un eje que
    /// no existe se quitan.
    /// </summary>
    public static ReglaDeImputacion ConLosDestinos(ReglaDeImputacion regla, List<DestinoDeLaRegla>? destinos, IEnumerable<string>? ejes)
    {
        var codigos = (ejes ?? Enumerable.Empty<string>()).Select(ReglasEjesAnaliticos.ElEje).ToList();
        if (codigos.Count == 0) codigos.Add(ReglasEjesAnaliticos.EjePrincipal);
        var buenos = new List<DestinoDeLaRegla>();
        foreach (var eje in codigos)
        {
            var d = (destinos ?? new List<DestinoDeLaRegla>())
                .FirstOrDefault(x => x != null && x.DiceAlgo && ReglasEjesAnaliticos.EsDelEje(x.CodEje, eje));
            if (d == null || buenos.Any(x => ReglasEjesAnaliticos.EsDelEje(x.CodEje, eje))) continue;
            buenos.Add(new DestinoDeLaRegla { CodEje = eje, CodCentro = (d.CodCentro ?? "").Trim(), IdPlantilla = d.IdPlantilla > 0 ? d.IdPlantilla : 0 });
        }
        var primero = buenos.FirstOrDefault();
        return new ReglaDeImputacion
        {
            IdRegla = regla.IdRegla,
            Orden = regla.Orden,
            Que = regla.Que,
            CodEje = primero?.CodEje ?? ReglasEjesAnaliticos.ElEje(regla.CodEje),
            Nombre = regla.Nombre,
            Valor = regla.Valor,
            CodCentro = primero?.CodCentro ?? "",
            IdPlantilla = primero?.IdPlantilla ?? 0,
            Activo = regla.Activo,
            OtrosDestinos = buenos.Skip(1).ToList(),
        };
    }

    /// <summary>La misma regla con otro orden.</summary>
    public static ReglaDeImputacion ConOtroOrden(ReglaDeImputacion regla, int orden) => new()
    {
        IdRegla = regla.IdRegla,
        Orden = orden,
        Que = regla.Que,
        CodEje = regla.CodEje,
        Nombre = regla.Nombre,
        Valor = regla.Valor,
        CodCentro = regla.CodCentro,
        IdPlantilla = regla.IdPlantilla,
        Activo = regla.Activo,
        OtrosDestinos = regla.OtrosDestinos,
    };

    /// <summary>
    /// Si la regla encaja con la línea: la cuenta empieza por el valor, el concepto lo contiene, y
    /// el tercero, el artículo y la sección son el valor.
    /// </summary>
    public static bool Encaja(ReglaDeImputacion? regla, LoQueSeSabeParaLasReglas? datos)
    {
        if (regla == null || datos == null) return false;
        var valor = (regla.Valor ?? "").Trim();
        if (valor.Length == 0) return false;
        static bool Igual(string? a, string b) => string.Equals((a ?? "").Trim(), b, StringComparison.OrdinalIgnoreCase);
        return regla.Que switch
        {
            QueMiraLaRegla.Cuenta => (datos.Cuenta ?? "").Trim().StartsWith(valor, StringComparison.OrdinalIgnoreCase),
            QueMiraLaRegla.Tercero => Igual(datos.CodTercero, valor),
            QueMiraLaRegla.Articulo => Igual(datos.CodArticulo, valor),
            QueMiraLaRegla.Seccion => Igual(datos.Seccion, valor),
            QueMiraLaRegla.Concepto => (datos.Descripcion ?? "").IndexOf(valor, StringComparison.OrdinalIgnoreCase) >= 0,
            _ => false,
        };
    }

    /// <summary>
    /// Las reglas que cuentan en un eje: las activas que mandan algo a ese eje, tal como actúan en
    /// él, en el orden en que gana la primera (Orden y, a igual orden, la más antigua).
    /// </summary>
    public static List<ReglaDeImputacion> LasQueCuentan(IEnumerable<ReglaDeImputacion>? reglas, string? codEje) =>
        (reglas ?? Enumerable.Empty<ReglaDeImputacion>())
            .Where(r => r != null && r.Activo)
            .Select(r => EnElEje(r, codEje))
            .Where(r => r != null)
            .Select(r => r!)
            .OrderBy(r => r.Orden)
            .ThenBy(r => r.IdRegla)
            .ToList();

    /// <summary>La regla que gana para la línea en ese eje (tal como actúa en él); null si ninguna encaja.</summary>
    public static ReglaDeImputacion? LaQueGana(IEnumerable<ReglaDeImputacion>? reglas, LoQueSeSabeParaLasReglas? datos, string? codEje) =>
        datos == null ? null : LasQueCuentan(reglas, codEje).FirstOrDefault(r => Encaja(r, datos));

    /// <summary>Lo que se sabe de un apunte del diario para las reglas: la cuenta, la sección y el concepto.</summary>
    public static LoQueSeSabeParaLasReglas LoQueSeSabeDeEsteApunte(ApunteConAnalitica apunte) => new()
    {
        Cuenta = (apunte?.CodCuenta ?? "").Trim(),
        Seccion = apunte == null ? ""
            : (apunte.SeccionTexto ?? "").Trim().Length > 0 ? apunte.SeccionTexto.Trim()
            : apunte.Seccion.ToString(CultureInfo.InvariantCulture),
        Descripcion = apunte?.Descripcion ?? "",
    };

    /// <summary>
    /// Las reglas de un eje que nunca se van a aplicar porque una anterior ya coge todo lo que
    /// ellas cogen: pares (la tapada, la que la tapa).
    /// </summary>
    public static List<(ReglaDeImputacion Tapada, ReglaDeImputacion Tapa)> LasQueNuncaSeVanAAplicar(List<ReglaDeImputacion>? reglas, string? codEje)
    {
        var resultado = new List<(ReglaDeImputacion, ReglaDeImputacion)>();
        var enOrden = LasQueCuentan(reglas, codEje);
        for (var i = 1; i < enOrden.Count; i++)
        {
            var tapada = enOrden[i];
            var valor = (tapada.Valor ?? "").Trim();
            for (var j = 0; j < i; j++)
            {
                var tapa = enOrden[j];
                var suyo = (tapa.Valor ?? "").Trim();
                if (tapa.Que != tapada.Que || suyo.Length == 0) continue;
                var cubre = tapa.Que switch
                {
                    QueMiraLaRegla.Cuenta => valor.StartsWith(suyo, StringComparison.OrdinalIgnoreCase),
                    QueMiraLaRegla.Concepto => valor.IndexOf(suyo, StringComparison.OrdinalIgnoreCase) >= 0,
                    _ => string.Equals(valor, suyo, StringComparison.OrdinalIgnoreCase),
                };
                if (!cubre) continue;
                // The originals are handed back, so the caller finds them by IdRegla.
                var original = reglas!.First(r => r.IdRegla == tapada.IdRegla);
                var laQueTapa = reglas!.First(r => r.IdRegla == tapa.IdRegla);
                resultado.Add((original, laQueTapa));
                break;
            }
        }
        return resultado;
    }

    /// <summary>
    /// Lo que haría la regla sobre los apuntes, sin escribir nada: cuántos encajan, su importe y
    /// cuántos de ésos ya tienen algo imputado (ésos no se tocan).
    /// </summary>
    public static (int Que, decimal Importe, int Donde) LoQueHariaLaRegla(ReglaDeImputacion regla, List<ApunteConAnalitica>? apuntes, ApunteConAnalitica? apunteQueHaceDePrueba)
    {
        var lista = (apuntes ?? new List<ApunteConAnalitica>()).Where(a => a != null).ToList();
        if (apunteQueHaceDePrueba != null) lista.Add(apunteQueHaceDePrueba);
        int encajan = 0, conAlgo = 0;
        decimal importe = 0m;
        foreach (var a in lista)
        {
            if (!Encaja(regla, LoQueSeSabeDeEsteApunte(a))) continue;
            encajan++;
            importe += a.Importe;
            if (a.Imputado != 0m) conAlgo++;
        }
        return (encajan, importe, conAlgo);
    }

    /// <summary>
    /// Lo que impide guardar la regla, o "" si se puede: le falta el valor o el destino, o un
    /// destino es de un centro o plantilla que no vale en su eje.
    /// </summary>
    public static string PorQueNoSePuedeGuardar(ReglaDeImputacion regla, List<CentroDeCoste>? centros, List<int>? plantillasQueSePuedenUsar,
        Dictionary<int, string>? ejeDeCadaPlantilla, Func<string, string>? comoSeLlamaElEje)
    {
        if (regla == null) return LanguageService.T("Analitica.Reglas.NoHayRegla", "No hay regla.");
        if ((regla.Valor ?? "").Trim().Length == 0)
            return LanguageService.T("Analitica.Reglas.FaltaValor", "Escribe el valor en el que se fija la regla.");
        var destinos = LosDestinos(regla);
        if (destinos.Count == 0)
            return LanguageService.T("Analitica.Reglas.FaltaDestino", "Elige el centro o la plantilla a la que manda la regla.");
        string Eje(string cod) => comoSeLlamaElEje?.Invoke(cod) ?? cod;
        foreach (var d in destinos)
        {
            if (d.CodCentro.Length > 0 && d.IdPlantilla > 0)
                return string.Format(LanguageService.T("Analitica.Reglas.CentroYPlantilla", "En el eje «{0}» manda a un centro y a una plantilla a la vez: elige solo uno."), Eje(d.CodEje));
            if (d.CodCentro.Length > 0)
            {
                var c = (centros ?? new List<CentroDeCoste>()).FirstOrDefault(x => string.Equals((x.CodCentro ?? "").Trim(), d.CodCentro, StringComparison.OrdinalIgnoreCase));
                if (c == null)
                    return string.Format(LanguageService.T("Analitica.Reglas.CentroNoExiste", "El centro «{0}» no existe."), d.CodCentro);
                if (!ReglasEjesAnaliticos.EsDelEje(c.CodEje, d.CodEje))
                    return string.Format(LanguageService.T("Analitica.Reglas.CentroDeOtroEje", "El centro «{0}» no es del eje «{1}»."), d.CodCentro, Eje(d.CodEje));
            }
            if (d.IdPlantilla > 0)
            {
                if (plantillasQueSePuedenUsar != null && !plantillasQueSePuedenUsar.Contains(d.IdPlantilla))
                    return LanguageService.T("Analitica.Reglas.PlantillaNoSirve", "La plantilla elegida no se puede usar: no tiene líneas o no suma el 100 %.");
                if (ejeDeCadaPlantilla != null && ejeDeCadaPlantilla.TryGetValue(d.IdPlantilla, out var ejeP) && !ReglasEjesAnaliticos.EsDelEje(ejeP, d.CodEje))
                    return string.Format(LanguageService.T("Analitica.Reglas.PlantillaDeOtroEje", "La plantilla elegida no es del eje «{0}»."), Eje(d.CodEje));
            }
        }
        return "";
    }

    /// <summary>
    /// Los trozos de una línea de factura en cada eje: el peso entero al centro propuesto, o
    /// repartido con las líneas de la plantilla de la regla. Un eje sin centro no da trozo.
    /// </summary>
    public static IEnumerable<TrozoDeLaFactura> LosTrozosEnCadaEje(Dictionary<string, CentroPropuesto>? centros, decimal peso,
        Dictionary<int, List<LineaDeReparto>>? lineasPorPlantilla)
    {
        foreach (var (eje, propuesto) in centros ?? new Dictionary<string, CentroPropuesto>())
        {
            if (propuesto == null || !propuesto.HayQueHacerAlgo) continue;
            var origen = ReglasCentroDeCoste.ConQueOrigenSeGuarda(propuesto.DeDonde);
            if (propuesto.IdPlantilla > 0 && lineasPorPlantilla != null
                && lineasPorPlantilla.TryGetValue(propuesto.IdPlantilla, out var lineas) && lineas.Count > 0)
            {
                foreach (var l in lineas.Where(l => l != null && !string.IsNullOrWhiteSpace(l.CodCentro)))
                    yield return new TrozoDeLaFactura
                    {
                        Peso = peso * l.Porcentaje / 100m,
                        Origen = origen,
                        IdRegla = propuesto.IdRegla,
                        IdPlantilla = propuesto.IdPlantilla,
                        CodEje = ReglasEjesAnaliticos.ElEje(eje),
                        CodCentro = l.CodCentro.Trim(),
                    };
                continue;
            }
            if (!propuesto.HayCentro) continue;
            yield return new TrozoDeLaFactura
            {
                Peso = peso,
                Origen = origen,
                IdRegla = propuesto.IdRegla,
                IdPlantilla = 0,
                CodEje = ReglasEjesAnaliticos.ElEje(eje),
                CodCentro = propuesto.CodCentro,
            };
        }
    }
}
