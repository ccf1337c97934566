using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SolvaDor.Modules.Documentos.Services
{
    /// <summary>
    /// El cálculo de una factura rectificativa: sus tramos de IVA, el IRPF, el total y el asiento.
    /// </summary>
    public static class CalculoRectificativa
    {
        /// <summary>Las claves de rectificación, con su texto.</summary>
        public static readonly IReadOnlyList<(string Clave, string Descripcion)> Claves = new (string Clave, string Descripcion)[]
        {
            ("R1", "R1 - Error, devolución, descuento o anulación de la operación (art. 80.1, 80.2 y 80.6 LIVA)"),
            ("R2", "R2 - Cliente en concurso de acreedores (art. 80.3 LIVA)"),
            ("R3", "R3 - Crédito incobrable (art. 80.4 LIVA)"),
            ("R4", "R4 - Resto de casos")
        };

        /// <summary>
        /// Compares without regard to case, so "r1" passes as a valid key; a null or unknown key
        /// returns false.
        /// </summary>
        public static bool EsClaveValida(string clave) =>
            Claves.Any(c => string.Equals(c.Clave, clave, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Rounds to cents with halves going away from zero, so 2.345 becomes 2.35 and -2.345
        /// becomes -2.35, which keeps a negated amount the exact mirror of the positive one.
        /// </summary>
        public static decimal Redondear(decimal valor) =>
            Math.Round(valor, 2, MidpointRounding.AwayFromZero);

        /// <summary>
        /// Calcula la rectificativa.
        ///
        /// Total: cada línea repite la de la original en negativo. Se comprueba antes que la
        /// original no tenga ya otra rectificativa encima, porque entonces invertirla devolvería de
        /// más: hay que rectificar lo que queda pendiente, en parcial.
        /// </summary>
        /// <param name="basesARectificar">Base a rectificar, por número de tramo y en positivo.</param>
        /// <param name="irpfOriginal">La cabecera de la original, con su mismo signo.</param>
        /// <param name="totalOriginal">Idem.</param>
        public static Resultado Calcular(
            IReadOnlyList<TramoOriginal> tramos,
            bool total,
            IReadOnlyDictionary<int, decimal> basesARectificar,
            decimal porcentajeIrpf,
            decimal irpfOriginal,
            decimal totalOriginal)
        {
            var resultado = new Resultado();

            // An original whose bands all have zero base and zero quota has nothing to reverse; a
            // band holding only surcharge still counts as empty here.
            if (tramos.Count == 0 || tramos.All(t => t.Base == 0 && t.Cuota == 0))
            {
                resultado.Errores.Add("La factura original no tiene importes que rectificar.");
                return resultado;
            }

            if (total)
            {
                // Any earlier correction, of either sign, blocks a full reversal, because negating
                // the whole original would give back more than is still pending.
                if (tramos.Any(t => t.YaRectificado != 0))
                {
                    resultado.Errores.Add("Esta factura ya tiene rectificaciones anteriores, así que no se puede anular entera. Rectifica solo lo que queda pendiente (rectificación parcial).");
                    return resultado;
                }

                // Bands that are zero in base, quota and surcharge are skipped so the corrective
                // invoice carries no empty lines.
                foreach (var t in tramos.Where(t => t.Base != 0 || t.Cuota != 0 || t.Re != 0))
                {
                    resultado.Tramos.Add(new TramoRectificado
                    {
                        Numero = t.Numero,
                        PorcentajeIva = t.PorcentajeIva,
                        PorcentajeRe = t.PorcentajeRe,
                        Base = -t.Base,
                        Cuota = -t.Cuota,
                        Re = -t.Re
                    });
                }

                // A full reversal takes the original header's own withholding and total, negated,
                // rather than recomputing them, so rounding cannot move them away from the
                // original.
                resultado.Irpf = -irpfOriginal;
                resultado.Total = -totalOriginal;
                return resultado;
            }

            // A null map is treated as empty, so the loop adds no bands and the "at least one
            // band" error comes out further down.
            basesARectificar ??= new Dictionary<int, decimal>();

            foreach (var t in tramos)
            {
                // The requested base is rounded to cents before it is checked, so 10.004 counts as
                // 10.00 and 0.004 counts as zero and is skipped.
                decimal baseRect = Redondear(basesARectificar.TryGetValue(t.Numero, out var v) ? v : 0);
                if (baseRect == 0) continue;

                if (baseRect < 0)
                {
                    resultado.Errores.Add($"Tramo {t.Numero}: la base a rectificar se indica en positivo (es lo que se resta de la factura).");
                    continue;
                }

                // Only bands with a positive original base can be corrected partially; this check
                // also stops a percentage being applied to a negative line.
                if (t.Base <= 0)
                {
                    resultado.Errores.Add($"Tramo {t.Numero}: la factura original no tiene base positiva en este tramo.");
                    continue;
                }

                // 5 milésimas de margen.
                if (baseRect > t.Pendiente + 0.005m)
                {
                    // Every band with an error is reported rather than stopping at the first one,
                    // so the user sees all of them together.
                    resultado.Errores.Add(
                        $"Tramo {t.Numero} ({t.PorcentajeIva.ToString("0.##", CultureInfo.CurrentCulture)}% IVA): se quieren rectificar {baseRect:N2} € de base, pero solo quedan {t.Pendiente:N2} € por rectificar.");
                    continue;
                }

                // The requested amount is positive; it is negated as it goes into the band, and
                // quota and surcharge come from the rounded base times the band percentage: 100.00
                // at 21 % gives a quota of -21.00.
                var neg = baseRect;
                resultado.Tramos.Add(new TramoRectificado
                {
                    Numero = t.Numero,
                    PorcentajeIva = t.PorcentajeIva,
                    PorcentajeRe = t.PorcentajeRe,
                    Base = -neg,
                    Cuota = -Redondear(neg * t.PorcentajeIva / 100m),
                    Re = -Redondear(neg * t.PorcentajeRe / 100m)
                });
            }

            // If any band failed, the bands that passed are still in the result, but no
            // withholding or total is worked out; check EsValido before using them.
            if (resultado.Errores.Count > 0) return resultado;

            if (resultado.Tramos.Count == 0)
            {
                resultado.Errores.Add("Indica en al menos un tramo cuánta base quieres rectificar.");
                return resultado;
            }

            // El IRPF se calcula sobre las líneas que devuelves, con el porcentaje de la factura
            // original.
            resultado.Irpf = -Redondear(-resultado.BaseTotal * porcentajeIrpf / 100m);
            // The withholding is subtracted because it is kept with the sign of the original
            // header: base -100, quota -21 and 15 % withholding give Irpf -15 and a total of -106.
            resultado.Total = Redondear(resultado.BaseTotal + resultado.CuotaTotal + resultado.ReTotal - resultado.Irpf);
            return resultado;
        }

        /// <summary>
        /// El asiento de la rectificativa.
        ///
        /// Total: cada apunte, negado. Seguro que cuadra, porque es exactamente el de la original dado la vuelta.
        ///
        /// Parcial: reparte a prorrata por apunte. El cliente, el IVA y el IRPF salen de las cuotas
        /// y el total que calcula el alta, no de multiplicar un apunte a ojo: si no, al redondear
        /// pueden no cuadrar. Lo que queda —los apuntes de ventas y el de los portes— se reparte
        /// con el mismo factor; el redondeo sobrante se carga al apunte más grande, que es donde
        /// es inapreciable.
        /// </summary>
        /// <param name="originales">Los apuntes de la factura original de esa misma sección y número.</param>
        public static List<Apunte> ApuntesRectificativa(
            IReadOnlyList<Apunte> originales,
            string cuentaCliente,
            string cuentaIva,
            string cuentaIrpf,
            bool total,
            decimal baseOriginal,
            Resultado r)
        {
            // An account that appears in exactly one original entry can take its amount straight
            // from the computed totals; if it appears twice or more, those entries are split pro
            // rata.
            bool unico(string cuenta) =>
                originales.Count(b => Es(b, cuenta)) == 1;

            var resultado = new List<Apunte>();

            // A full reversal negates every entry while keeping its side, so the entry balances
            // exactly as the original did.
            if (total)
            {
                foreach (var b in originales)
                    resultado.Add(new Apunte
                    {
                        Cuenta = b.Cuenta,
                        Debe = -b.Debe,
                        Haber = -b.Haber,
                        CentroCoste = b.CentroCoste
                    });
                return resultado;
            }

            // Cliente, IVA e IRPF se calculan una vez y no se vuelven a tocar: lo que casa con la
            // factura se reusa; solo lo que queda como ingreso se parte a prorrata. Si la cuenta
            // del cliente sale en dos apuntes, esos dos van a prorrata, porque dividir el total
            // en dos no se sostendría.
            bool casaCliente = unico(cuentaCliente);
            bool casaIva = unico(cuentaIva);
            bool casaIrpf = unico(cuentaIrpf);

            // The factor is negative because the corrected base is negative: 30 out of an original
            // base of 100 gives -0.3. An original base of zero gives a factor of zero, so every
            // pro rata entry comes out as zero.
            decimal prorrata = baseOriginal == 0 ? 0 : r.BaseTotal / baseOriginal;
            var aProrrata = new List<Apunte>();

            foreach (var b in originales)
            {
                var a = new Apunte { Cuenta = b.Cuenta, CentroCoste = b.CentroCoste };

                if (casaCliente && Es(b, cuentaCliente))
                {
                    // The amount stays on the side the original entry used, taking the signed
                    // total on either side, just as a full reversal negates each entry in place.
                    if (b.Debe != 0) a.Debe = r.Total; else a.Haber = r.Total;
                }
                else if (casaIva && Es(b, cuentaIva))
                {
                    decimal cuotas = r.CuotaTotal + r.ReTotal;
                    if (b.Haber != 0) a.Haber = cuotas; else a.Debe = cuotas;
                }
                else if (casaIrpf && Es(b, cuentaIrpf))
                {
                    if (b.Debe != 0) a.Debe = r.Irpf; else a.Haber = r.Irpf;
                }
                else
                {
                    a.Debe = Redondear(b.Debe * prorrata);
                    a.Haber = Redondear(b.Haber * prorrata);
                    aProrrata.Add(a);
                }
                resultado.Add(a);
            }

            // Rounding each pro rata entry to cents can leave the entry unbalanced by a few cents;
            // that difference is absorbed here.
            decimal descuadre = resultado.Sum(a => a.Debe) - resultado.Sum(a => a.Haber);
            if (descuadre != 0)
            {
                // The largest pro rata entry takes the difference; only when no entry was split
                // pro rata does it fall on the largest entry of all.
                var diana = aProrrata.OrderByDescending(a => Math.Abs(a.Debe) + Math.Abs(a.Haber)).FirstOrDefault()
                            ?? resultado.OrderByDescending(a => Math.Abs(a.Debe) + Math.Abs(a.Haber)).First();
                // Adding to Haber or subtracting from Debe both bring the sum of Debe minus Haber
                // back to zero.
                if (diana.Haber != 0 || diana.Debe == 0)
                    diana.Haber += descuadre;
                else
                    diana.Debe -= descuadre;
            }

            // Entries that end up at zero are dropped after the balancing step, because that step
            // may itself be what leaves an entry at zero.
            resultado.RemoveAll(a => a.Debe == 0 && a.Haber == 0);
            return resultado;
        }

        /// <summary>
        /// A blank configured account never matches, so an account that is not set up is never
        /// taken as one of the fixed-amount entries.
        /// </summary>
        internal static bool Es(Apunte a, string cuenta) =>
            !string.IsNullOrWhiteSpace(cuenta) &&
            string.Equals(a.Cuenta.Trim(), cuenta.Trim(), StringComparison.OrdinalIgnoreCase);

        /// <summary>Un tramo de la original, todavía sin tocar.</summary>
        public sealed class TramoOriginal
        {
            public int Numero { get; init; }
            public decimal Base { get; init; }
            public decimal PorcentajeIva { get; init; }
            public decimal Cuota { get; init; }
            public decimal PorcentajeRe { get; init; }
            public decimal Re { get; init; }

            /// <summary>Base que ya han rectificado otras rectificativas anteriores, con su signo.</summary>
            public decimal YaRectificado { get; init; }

            /// <summary>
            /// Rounded to cents, so the pending amount can be compared directly against the
            /// requested base rounded the same way.
            /// </summary>
            public decimal Pendiente => Redondear(Base - YaRectificado);
        }

        public sealed class TramoRectificado
        {
            public int Numero { get; init; }
            public decimal PorcentajeIva { get; init; }
            public decimal PorcentajeRe { get; init; }
            public decimal Base { get; init; }
            public decimal Cuota { get; init; }
            public decimal Re { get; init; }
        }

        public sealed class Resultado
        {
            public List<TramoRectificado> Tramos { get; } = new();
            public List<string> Errores { get; } = new();

            /// <summary>
            /// Sums taken from the bands, so they hold the same negative sign as the bands.
            /// </summary>
            public decimal BaseTotal => Tramos.Sum(t => t.Base);
            public decimal CuotaTotal => Tramos.Sum(t => t.Cuota);
            public decimal ReTotal => Tramos.Sum(t => t.Re);
            public decimal Irpf { get; set; }
            public decimal Total { get; set; }

            /// <summary>
            /// Valid means only that there are no errors; a result whose first check failed still
            /// has no bands.
            /// </summary>
            public bool EsValido => Errores.Count == 0;
        }

        public sealed class Apunte
        {
            public string Cuenta { get; init; } = "";
            public decimal Debe { get; set; }
            public decimal Haber { get; set; }
            public string CentroCoste { get; init; } = "";
        }
    }
}
