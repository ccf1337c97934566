using SolvaDor.Shared.I18n;

namespace SolvaDor.Shared.Contabilidad;

/// <summary>
/// Con qué cuenta de ventas o compras (grupo 7 o 6) se contabiliza una factura y cada una de sus
/// líneas: la de la ficha del tercero, la de la configuración o la de fábrica, la primera que
/// sirva. Una cuenta no sirve si no es del grupo 6 ni del 7, o si es la misma que la del tercero.
/// </summary>
public static class ReglasCuentasDeLaFactura
{
    /// <summary>Por qué no sirve la cuenta, o <see cref="LoQueLePasaALaCuenta.Sirve"/>.</summary>
    public static LoQueLePasaALaCuenta QueLePasa(string? cuenta, string? cuentaDelTercero)
    {
        var c = (cuenta ?? "").Trim();
        if (!(c.StartsWith('6') || c.StartsWith('7'))) return LoQueLePasaALaCuenta.NoEsDelGrupo6Ni7;
        if (string.Equals(c, (cuentaDelTercero ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) return LoQueLePasaALaCuenta.EsLaDelTercero;
        return LoQueLePasaALaCuenta.Sirve;
    }

    /// <summary>La cuenta, si sirve; si no, vacía.</summary>
    public static string SiSirveOVacia(string? cuenta, string? cuentaDelTercero) =>
        (cuenta ?? "").Trim().Length > 0 && QueLePasa(cuenta, cuentaDelTercero) == LoQueLePasaALaCuenta.Sirve
            ? (cuenta ?? "").Trim() : "";

    /// <summary>
    /// La cuenta de la factura: la de la ficha del tercero, la contrapartida de la configuración,
    /// la subcuenta de la configuración o la de fábrica, la primera que sirva. Las vacías se pasan
    /// sin más; de la primera que no sirve se guarda cuál era y por qué.
    /// </summary>
    public static LaCuentaQueSeUsa DeLaFactura(string? deLaFicha, string? contrapartidaDeLaConfiguracion,
        string? subCuentaDeLaConfiguracion, string? deFabrica, string? cuentaDelTercero, bool esCompra = false)
    {
        var candidatas = new[]
        {
            (deLaFicha, LanguageService.T("Contabilidad.CuentaFactura.DeLaFicha", "la ficha del tercero")),
            (contrapartidaDeLaConfiguracion, LanguageService.T("Contabilidad.CuentaFactura.Contrapartida", "la contrapartida de la configuración")),
            (subCuentaDeLaConfiguracion, LanguageService.T("Contabilidad.CuentaFactura.SubCuenta", "la subcuenta de la configuración")),
            (deFabrica, LanguageService.T("Contabilidad.CuentaFactura.DeFabrica", "el valor de fábrica")),
        };
        var porQue = LoQueLePasaALaCuenta.Sirve;
        string descartada = "", deDondeLaDescartada = "";
        foreach (var (cuenta, deDonde) in candidatas)
        {
            var c = (cuenta ?? "").Trim();
            if (c.Length == 0) continue;
            var pasa = QueLePasa(c, cuentaDelTercero);
            if (pasa == LoQueLePasaALaCuenta.Sirve)
                return new LaCuentaQueSeUsa { Cuenta = c, DeDonde = deDonde, PorQueSeDescarto = porQue, Descartada = descartada, DeDondeVeniaLaDescartada = deDondeLaDescartada };
            if (porQue == LoQueLePasaALaCuenta.Sirve)
            {
                porQue = pasa;
                descartada = c;
                deDondeLaDescartada = deDonde;
            }
        }
        return new LaCuentaQueSeUsa
        {
            Cuenta = "",
            PorQueSeDescarto = porQue == LoQueLePasaALaCuenta.Sirve ? LoQueLePasaALaCuenta.NoHayNingunaQueSirva : porQue,
            Descartada = descartada,
            DeDondeVeniaLaDescartada = deDondeLaDescartada,
        };
    }

    /// <summary>Las cuentas de los artículos: las que sirven, y las que no con su porqué. Las vacías no cuentan.</summary>
    public static LasCuentasDeLosArticulos DeLosArticulos(Dictionary<string, string>? contrapartidasPorArticulo, string? cuentaDelTercero)
    {
        var resultado = new LasCuentasDeLosArticulos();
        foreach (var (articulo, cuenta) in contrapartidasPorArticulo ?? new Dictionary<string, string>())
        {
            var c = (cuenta ?? "").Trim();
            if (c.Length == 0) continue;
            var pasa = QueLePasa(c, cuentaDelTercero);
            if (pasa == LoQueLePasaALaCuenta.Sirve) resultado.LasQueSirven[articulo] = c;
            else resultado.LasQueNoSirven.Add(new CuentaDeArticuloDescartada { CodArticulo = articulo, Cuenta = c, PorQue = pasa });
        }
        return resultado;
    }

    /// <summary>El aviso cuando la factura no tiene cuenta con la que contabilizarse.</summary>
    public static string ElAvisoDeLaCuenta(LoQueLePasaALaCuenta porQue, string? descartada, bool esCompra)
    {
        var de = esCompra ? LanguageService.T("Contabilidad.CuentaFactura.Compras", "compras") : LanguageService.T("Contabilidad.CuentaFactura.Ventas", "ventas");
        var c = (descartada ?? "").Trim();
        return porQue switch
        {
            LoQueLePasaALaCuenta.NoEsDelGrupo6Ni7 => string.Format(LanguageService.T("Contabilidad.CuentaFactura.AvisoGrupo",
                "La factura no se ha contabilizado: la cuenta de {0} «{1}» no es del grupo 6 ni del 7. Corrige la «Contrapartida» de la ficha o de la configuración."), de, c),
            LoQueLePasaALaCuenta.EsLaDelTercero => string.Format(LanguageService.T("Contabilidad.CuentaFactura.AvisoTercero",
                "La factura no se ha contabilizado: la cuenta de {0} «{1}» es la misma que la del tercero. Corrige la «Contrapartida» de la ficha o de la configuración."), de, c),
            _ => string.Format(LanguageService.T("Contabilidad.CuentaFactura.AvisoNinguna",
                "La factura no se ha contabilizado: no hay cuenta de {0} con la que hacer el asiento. Escríbela en la configuración de la empresa."), de),
        };
    }

    /// <summary>La incidencia cuando se ha saltado una cuenta que no servía y se ha contabilizado con otra.</summary>
    public static string LaIncidenciaDeLaCuentaQueSeSalto(LaCuentaQueSeUsa cual, int numeroFactura, bool esCompra)
    {
        var porQue = cual.PorQueSeDescarto == LoQueLePasaALaCuenta.EsLaDelTercero
            ? LanguageService.T("Contabilidad.CuentaFactura.PorQueTercero", "es la misma que la del tercero")
            : LanguageService.T("Contabilidad.CuentaFactura.PorQueGrupo", "no es del grupo 6 ni del 7");
        return string.Format(LanguageService.T("Contabilidad.CuentaFactura.Incidencia",
                "Factura {0} de {1}: la cuenta «{2}» de {3} {4}, así que se ha contabilizado con la «{5}» de {6}."),
            numeroFactura,
            esCompra ? LanguageService.T("Contabilidad.CuentaFactura.Compra", "compra") : LanguageService.T("Contabilidad.CuentaFactura.Venta", "venta"),
            cual.Descartada, cual.DeDondeVeniaLaDescartada, porQue, cual.Cuenta, cual.DeDonde);
    }
}
