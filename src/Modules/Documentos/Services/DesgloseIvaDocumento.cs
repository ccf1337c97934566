/*
 * Groups invoice line totals into at most three VAT groups, each keyed by VAT rate and surcharge
 * rate, then derives per-group discounts, taxable base and tax amounts. The totals are sums over
 * these groups. Acumular is called for each line first, then CalcularBases fills the derived
 * fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolvaDor.Modules.Documentos.Services;

/// <summary>Desglose de IVA por tramos (hasta 3 tramos) para totales de factura.</summary>
public sealed class DesgloseIvaDocumento
{
    public const int MaximoTramos = 3;

    public List<TramoIvaDocumento> Grupos { get; } = new();

    public decimal Bruto => Grupos.Sum(g => g.Neto + g.NoNeto);
    public decimal BaseTotal => Grupos.Sum(g => g.Base);
    public decimal IvaTotal => Grupos.Sum(g => g.PtasIva);
    public decimal RecargoTotal => Grupos.Sum(g => g.PtasRE);
    public decimal DescuentoComercialTotal => Grupos.Sum(g => g.DtoCo);
    public decimal DescuentoPPTotal => Grupos.Sum(g => g.DtoPP);
    public decimal PrimerRecargo => Grupos.FirstOrDefault(g => g.Re != 0)?.Re ?? 0;

    public void AnularCuotas()
    {
        foreach (var g in Grupos)
        {
            g.PtasIva = 0;
            g.PtasRE = 0;
        }
    }

    public void Acumular(decimal iva, decimal re, decimal total, bool neta)
    {
        // Zero totals return early, so they never create a group.
        if (total == 0) return;

        var grupo = Grupos.FirstOrDefault(g => g.Iva == iva && g.Re == re);
        if (grupo is null)
        {
            if (Grupos.Count >= MaximoTramos)
            {
                // With three groups already present, an unmatched rate pair is added into the
                // first group and taxed at that group's rates.
                grupo = Grupos[0];
            }
            else
            {
                grupo = new TramoIvaDocumento { Iva = iva, Re = re };
                Grupos.Add(grupo);
            }
        }

        if (neta)
            grupo.Neto += total;
        else
            grupo.NoNeto += total;
    }

    public void CalcularBases(decimal dto1, decimal dto2, decimal dto3, decimal dtoPP)
    {
        foreach (var g in Grupos)
        {
            var nn = g.NoNeto;
            // Discounts cascade and apply only to non-net amounts. For example, 100 with dto1 10
            // and dto2 5 becomes 90, then 85.5, giving DtoCo 14.5. Prompt-payment is then taken
            // from 85.5.
            nn -= nn * dto1 / 100m;
            nn -= nn * dto2 / 100m;
            nn -= nn * dto3 / 100m;
            g.DtoCo = Redondear2(g.NoNeto - nn);
            g.DtoPP = Redondear2(nn * dtoPP / 100m);
            g.Base = Redondear2(g.Neto + g.NoNeto - g.DtoCo - g.DtoPP);
            g.PtasIva = Redondear2(g.Base * g.Iva / 100m);
            g.PtasRE = Redondear2(g.Base * g.Re / 100m);
        }
    }

    /// <summary>
    /// The numero argument is 1-based. An out-of-range number returns a blank group that is not
    /// added to Grupos.
    /// </summary>
    public TramoIvaDocumento Tramo(int numero) =>
        Grupos.ElementAtOrDefault(numero - 1) ?? new TramoIvaDocumento();

    /// <summary>
    /// Midpoints round away from zero, so 2.345 becomes 2.35 and -2.345 becomes -2.35.
    /// </summary>
    public static decimal Redondear2(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);
}
