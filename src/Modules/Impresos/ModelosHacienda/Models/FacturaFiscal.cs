using System;
using System.Collections.Generic;

namespace SolvaDor.Modules.Impresos.ModelosHacienda.Models;

// ═══════════════════════════════════════════════════════════════════════
//  GENERADOR DE MODELOS DE HACIENDA — MODELOS DE DOMINIO
//  Estructuras de datos que viajan entre el escaner, el calculador
//  fiscal y los generadores de ficheros AEAT. No contienen logica de
//  calculo: solo datos fiscales agregados (fase comun + 303/390…).
// ═══════════════════════════════════════════════════════════════════════

/// <summary>
/// Una factura (venta o compra) con los datos fiscales que consumen los
/// calculos: fechas, tercero, totales e IVA en hasta 3 tramos distintos
/// en la misma factura, con sus recargos de equivalencia.
/// </summary>
public sealed class FacturaFiscal
{
    public DateTime Fecha { get; set; }
    public string CodTercero { get; set; } = string.Empty;
    public string NombreFiscal { get; set; } = string.Empty;
    public string Nif { get; set; } = string.Empty;
    public string TipoNif { get; set; } = string.Empty;
    public bool Comunitario { get; set; }
    public bool ExtraComunitario { get; set; }
    public bool SujetoPasivo { get; set; }

    public string NumFactura { get; set; } = string.Empty;
    public string Seccion { get; set; } = string.Empty;
    public string CodigoPostal { get; set; } = string.Empty;
    public string CodProvincia { get; set; } = string.Empty;
    public string CodPais { get; set; } = string.Empty;
    public string CodFormaPago { get; set; } = string.Empty;
    public string ClaveRectificativa { get; set; } = string.Empty;

    public decimal BaseImponible1 { get; set; }
    public decimal PorcIva1 { get; set; }
    public decimal CuotaIva1 { get; set; }
    public decimal PorcRe1 { get; set; }
    public decimal CuotaRe1 { get; set; }

    public decimal BaseImponible2 { get; set; }
    public decimal PorcIva2 { get; set; }
    public decimal CuotaIva2 { get; set; }
    public decimal PorcRe2 { get; set; }
    public decimal CuotaRe2 { get; set; }

    public decimal BaseImponible3 { get; set; }
    public decimal PorcIva3 { get; set; }
    public decimal CuotaIva3 { get; set; }
    public decimal PorcRe3 { get; set; }
    public decimal CuotaRe3 { get; set; }

    public decimal Total { get; set; }
    public decimal TotalIrpf { get; set; }
    public string TipoOperacion347 { get; set; } = string.Empty;
    public bool Rectificativa { get; set; }
    public bool IvaNoDeducible { get; set; }

    /// <summary>Suma de las bases de los tramos que llevan recargo de
    /// equivalencia (porcentaje o cuota distintos de cero).</summary>
    public decimal BaseConRecargo()
    {
        // Only windows returned by Tramos are added, so a window with zero base and zero quota
        // never adds, even with a surcharge percentage.
        decimal baseRe = 0;
        foreach (TramoIva t in Tramos())
        {
            // Either a percentage or a quota marks the surcharge, so a window with a surcharge
            // percentage and zero quota still adds its base.
            if (t.PorcRe != 0 || t.CuotaRe != 0)
            {
                baseRe += t.Base;
            }
        }

        return baseRe;
    }

    /// <summary>
    /// Adds all three surcharge quotas directly, without the empty-window filter that Tramos
    /// applies.
    /// </summary>
    public decimal CuotaRecargo() => CuotaRe1 + CuotaRe2 + CuotaRe3;

    /// <summary>Los tramos de IVA informados en esta factura, en un único
    /// recorrido: las tres ventanas (cada una con su porcentaje, cuota y
    /// recargo de equivalencia) que no vienen vacías.</summary>
    public IEnumerable<TramoIva> Tramos()
    {
        // A window counts if base or quota is non-zero, so a quota with a zero base still yields a
        // bracket. Example: base 0 and quota 21 gives one bracket.
        if (BaseImponible1 != 0 || CuotaIva1 != 0)
            yield return new TramoIva(BaseImponible1, PorcIva1, CuotaIva1, PorcRe1, CuotaRe1);
        if (BaseImponible2 != 0 || CuotaIva2 != 0)
            yield return new TramoIva(BaseImponible2, PorcIva2, CuotaIva2, PorcRe2, CuotaRe2);
        if (BaseImponible3 != 0 || CuotaIva3 != 0)
            yield return new TramoIva(BaseImponible3, PorcIva3, CuotaIva3, PorcRe3, CuotaRe3);
    }
}

/// <summary>Un tramo de IVA de una factura: base, porcentaje y cuota de
/// IVA, y porcentaje y cuota del recargo de equivalencia.</summary>
public readonly record struct TramoIva(decimal Base, decimal PorcIva, decimal CuotaIva, decimal PorcRe, decimal CuotaRe);
