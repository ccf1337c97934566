/*
 * Turns a document's lines into its totals: each line's gross amount, quantity times price, is cut
 * by its three cascading discounts and added to an IVA breakdown, along with the line's IVA and
 * recargo rates and its net flag. Portes join that breakdown as one more net entry. The breakdown
 * then applies the document-level discounts. It can also zero the tax quotas. IRPF is then taken
 * on the resulting base. The shorter Calcular overloads only fill the missing arguments with zero
 * or false and call the full one.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolvaDor.Modules.Documentos.Services
{
    /// <summary>
    /// Una línea para sacar totales, ya traspasada a decimales.
    /// </summary>
    public sealed class LineaImporteDocumento
    {
        public decimal Cantidad { get; init; }
        public decimal Precio { get; init; }
        public decimal Descuento1 { get; init; }
        public decimal Descuento2 { get; init; }
        public decimal Descuento3 { get; init; }
        public decimal Iva { get; init; }
        public decimal Recargo { get; init; }
        /// <summary>
        /// Passed straight through as the neta flag of the breakdown, the same flag portes always
        /// set to true.
        /// </summary>
        public bool LineaNeta { get; init; }
    }

    /// <summary>Todos los totales de un documento, a 2 decimales.</summary>
    public sealed class TotalesDocumento
    {
        public decimal BaseImponible { get; init; }
        public decimal CuotaIva { get; init; }
        public decimal CuotaRecargo { get; init; }
        public decimal Irpf { get; init; }
        public decimal Total { get; init; }
        public decimal DescuentoComercial { get; init; }
        public decimal DescuentoPP { get; init; }
        /// <summary>
        /// Echoes the rate the caller passed, so the retention can be shown next to its percentage.
        /// </summary>
        public decimal PorcentajeIrpf { get; init; }

        /// <summary>Los tramos de IVA del documento.</summary>
        public IReadOnlyList<TramoIvaDocumento> Tramos { get; init; } = Array.Empty<TramoIvaDocumento>();

        /// <summary>El tramo por su número, empezando en 1. Si no existe, vuelve uno vacío.</summary>
        public TramoIvaDocumento Tramo(int numero) =>
            Tramos.ElementAtOrDefault(numero - 1) ?? new TramoIvaDocumento();
    }

    /// <summary>
    /// El cálculo de los totales de un documento, aparte de pantallas y repositorios.
    /// </summary>
    public static class CalculoTotalesDocumento
    {
        public static decimal Redondear(decimal valor) =>
            Math.Round(valor, 2, MidpointRounding.AwayFromZero);

        /// <summary>
        /// A zero rate skips the product. Otherwise the result is rounded half away from zero, e.g.
        /// base 33.33 at 7 % gives 2.3331, which becomes 2.33.
        /// </summary>
        public static decimal Retencion(decimal baseImponible, decimal porcentajeIrpf) =>
            porcentajeIrpf == 0 ? 0 : Redondear(baseImponible * porcentajeIrpf / 100m);

        /// <summary>Importe neto de una línea: bruto menos los tres descuentos en cascada.</summary>
        public static decimal ImporteNetoDeLinea(decimal bruto, decimal descuento1, decimal descuento2, decimal descuento3)
        {
            // Each discount applies to what the previous one left, not to the gross. For example,
            // 100 with 10, 5 and 2 % goes to 90, then 85.5, then 83.79, not the 83 that summing
            // the percentages would give. Nothing is rounded here.
            decimal neto = bruto - bruto * descuento1 / 100m;
            neto -= neto * descuento2 / 100m;
            return neto - neto * descuento3 / 100m;
        }

        public static TotalesDocumento Calcular(IEnumerable<LineaImporteDocumento> lineas, decimal porcentajeIrpf) =>
            Calcular(lineas, porcentajeIrpf, 0m, 0m, 0m, 0m);

        public static TotalesDocumento Calcular(
            IEnumerable<LineaImporteDocumento> lineas,
            decimal porcentajeIrpf,
            decimal descuento1, decimal descuento2, decimal descuento3, decimal descuentoPP) =>
            Calcular(lineas, porcentajeIrpf, descuento1, descuento2, descuento3, descuentoPP, 0m, 0m);

        public static TotalesDocumento Calcular(
            IEnumerable<LineaImporteDocumento> lineas,
            decimal porcentajeIrpf,
            decimal descuento1, decimal descuento2, decimal descuento3, decimal descuentoPP,
            decimal portes, decimal ivaPortes) =>
            Calcular(lineas, porcentajeIrpf, descuento1, descuento2, descuento3, descuentoPP,
                     portes, ivaPortes, sinIva: false);

        public static TotalesDocumento Calcular(
            IEnumerable<LineaImporteDocumento> lineas,
            decimal porcentajeIrpf,
            decimal descuento1, decimal descuento2, decimal descuento3, decimal descuentoPP,
            decimal portes, decimal ivaPortes, bool sinIva)
        {
            var desglose = new DesgloseIvaDocumento();
            // A null sequence counts as no lines, and null entries are skipped, so either one only
            // yields totals without lines.
            foreach (var linea in lineas ?? Array.Empty<LineaImporteDocumento>())
            {
                if (linea == null) continue;
                decimal neto = ImporteNetoDeLinea(linea.Cantidad * linea.Precio, linea.Descuento1, linea.Descuento2, linea.Descuento3);
                desglose.Acumular(linea.Iva, linea.Recargo, neto, linea.LineaNeta);
            }
            // Runs after every line is accumulated, because the portes take their recargo from the
            // breakdown's PrimerRecargo as it stands at that point.
            if (portes != 0)
                desglose.Acumular(ivaPortes, desglose.PrimerRecargo, portes, neta: true);

            // The bases must be computed before the totals are read. Cancelling quotas afterwards
            // leaves bases and discounts untouched.
            desglose.CalcularBases(descuento1, descuento2, descuento3, descuentoPP);
            if (sinIva) desglose.AnularCuotas();

            decimal baseTotal = desglose.BaseTotal;
            decimal ivaTotal  = desglose.IvaTotal;
            decimal reTotal   = desglose.RecargoTotal;
            // IRPF comes from the base alone, so sinIva does not change it.
            decimal irpf      = Retencion(baseTotal, porcentajeIrpf);

            // Total is not rounded again. For example, base 1000, IVA 210, no recargo and IRPF 150
            // give 1060.
            return new TotalesDocumento
            {
                BaseImponible     = baseTotal,
                CuotaIva          = ivaTotal,
                CuotaRecargo      = reTotal,
                Irpf              = irpf,
                Total             = baseTotal + ivaTotal + reTotal - irpf,
                Tramos            = desglose.Grupos,
                DescuentoComercial = desglose.DescuentoComercialTotal,
                DescuentoPP        = desglose.DescuentoPPTotal,
                PorcentajeIrpf     = porcentajeIrpf
            };
        }
    }
}
