using System;
using System.Collections.Generic;
using System.Globalization;

namespace SolvaDor.Shared.Contabilidad
{
    /// <summary>Un recibo pendiente, ya resueltos sus datos (cuenta del tercero, divisa, cambio).</summary>
    public sealed class ReciboAContabilizar
    {
        public string Id { get; init; } = "";
        public decimal Importe { get; init; }
        /// <summary>
        /// These defaults are applied when planning, through the Normalizada methods, not when the
        /// receipt is built.
        /// </summary>
        public string Seccion { get; init; } = "";         // vacío => "0"
        public string CodTercero { get; init; } = "";      // cuenta del cliente o del proveedor
        public string Divisa { get; init; } = "";          // vacío => EUR
        public decimal Cambio { get; init; } = 1m;         // 0 => 1
        public string Descripcion { get; init; } = "";
    }

    /// <summary>
    /// Un asiento de recibos y sus apuntes. Sus apuntes se van añadiendo en un orden concreto y
    /// no se reordenan.
    /// </summary>
    public sealed class AsientoDeRecibos
    {
        /// <summary>Sección normalizada (vacía => "0").</summary>
        public string Seccion { get; init; } = "0";
        /// <summary>Los recibos que caen en él, en el orden en que se contabilizan.</summary>
        public List<string> Recibos { get; } = new();
        /// <summary>Todos los apuntes del asiento, ya en su orden final.</summary>
        public List<ApunteDeRecibo> Apuntes { get; } = new();
        /// <summary>Las sumas del debe y del haber; si el asiento está bien hecho, son iguales.</summary>
        public decimal TotalDebe  { get { decimal s = 0m; foreach (var a in Apuntes) s += a.Debe;  return s; } }
        /// <summary>
        /// Debit and credit are added separately, so Cuadra is true only when the two totals are
        /// exactly equal, with no rounding allowed.
        /// </summary>
        public decimal TotalHaber { get { decimal s = 0m; foreach (var a in Apuntes) s += a.Haber; return s; } }
        public bool Cuadra => TotalDebe == TotalHaber;
    }

    /// <summary>Un apunte de un asiento de recibos.</summary>
    public sealed class ApunteDeRecibo
    {
        public string CodCuenta { get; init; } = "";
        public string Descripcion { get; init; } = "";
        public decimal Debe { get; init; }
        public decimal Haber { get; init; }
        public string Divisa { get; init; } = "EUR";
        public decimal Cambio { get; init; } = 1m;
    }

    /// <summary>
    /// Las reglas para llevar varios recibos al Diario: un asiento por recibo, uno por sección
    /// con la pareja de apuntes de cada recibo, o uno por sección, divisa y cambio con un único
    /// apunte de banco por el total.
    /// </summary>
    public static class ReglasAsientoDeRecibos
    {
        /// <summary>La sección como se graba: vacía pasa a ser "0".</summary>
        public static string SeccionNormalizada(string? seccion)
            => string.IsNullOrWhiteSpace(seccion) ? "0" : seccion.Trim();

        /// <summary>Sin código de divisa se cobra o se paga en euros.</summary>
        public static string DivisaNormalizada(string? divisa)
            => string.IsNullOrWhiteSpace(divisa) ? "EUR" : divisa.Trim();

        /// <summary>El cambio por defecto es 1; un cero pasa a ser 1.</summary>
        public static decimal CambioNormalizado(decimal cambio) => cambio == 0m ? 1m : cambio;

        /// <summary>El concepto del apunte del recibo: «Recibo Cliente Nº 123 Fecha 09/06/2025 De Nombre».</summary>
        public static string ConceptoDelRecibo(bool esCliente, string? numFactura, DateTime? vencimiento, string? nombre)
            => string.Format(CultureInfo.CurrentCulture,
                "Recibo {0} Nº {1} Fecha {2:dd/MM/yyyy} De {3}", esCliente ? "Cliente" : "Proveedor", numFactura, vencimiento, nombre);

        /// <summary>
        /// La clave con la que los recibos se agrupan:
        ///  - ContrapartidaGlobal: la sección, la divisa y el cambio, porque el asiento lleva un
        ///    único apunte de banco por el total.
        ///  - En los demás modos: la sección.
        /// </summary>
        public static string ClaveDeAgrupacion(ModoAsientoDeRecibos modo, string? seccion, string? divisa, decimal cambio)
        {
            var s = SeccionNormalizada(seccion);
            return modo switch
            {
                ModoAsientoDeRecibos.ContrapartidaGlobal => s + "\u0001" + DivisaNormalizada(divisa) + "\u0001" + CambioNormalizado(cambio).ToString(CultureInfo.InvariantCulture),
                _ => s,
            };
        }

        /// <summary>
        /// Planifica los asientos de los recibos. En UnoPorRecibo cada recibo es un asiento con
        /// sus dos apuntes, banco y tercero. En Agrupado cada grupo es un asiento con la pareja de
        /// apuntes de cada recibo. En ContrapartidaGlobal cada grupo lleva un apunte de banco por
        /// el total y un apunte por tercero. El orden de los asientos es el orden en que llegan
        /// los recibos.
        /// </summary>
        /// <param name="recibos">Los recibos, en el orden del diálogo.</param>
        /// <param name="modo">Cómo se parte.</param>
        /// <param name="esCliente">Si los recibos son de cliente (cobro) o de proveedor (pago).</param>
        /// <param name="codCuentaBanco">Cuenta del banco, ya tal como se graba.</param>
        /// <param name="descripcionGlobal">La descripción del apunte de banco de un grupo, a
        /// partir del número de recibos que lleva.</param>
        public static List<AsientoDeRecibos> Planificar(
            IEnumerable<ReciboAContabilizar> recibos,
            ModoAsientoDeRecibos modo,
            bool esCliente,
            string? codCuentaBanco,
            Func<int, string>? descripcionGlobal = null)
        {
            var resultado = new List<AsientoDeRecibos>();
            // A null list gives no entries; null receipts inside the list are skipped one by one.
            if (recibos == null) return resultado;
            var banco = (codCuentaBanco ?? "").Trim();

            if (modo == ModoAsientoDeRecibos.UnoPorRecibo)
            {
                foreach (var r in recibos)
                {
                    if (r is null) continue;
                    var a = new AsientoDeRecibos { Seccion = SeccionNormalizada(r.Seccion) };
                    a.Recibos.Add(r.Id);
                    AnadirParejaDeApuntes(a, r, banco, esCliente);
                    resultado.Add(a);
                }
                return resultado;
            }

            // A dictionary has no order to rely on, so the keys are kept in the order first seen;
            // the entries then come out in the order the receipts arrive.
            var clavesEnOrden = new List<string>();
            var grupos = new Dictionary<string, List<ReciboAContabilizar>>(StringComparer.Ordinal);
            foreach (var r in recibos)
            {
                if (r is null) continue;
                var clave = ClaveDeAgrupacion(modo, r.Seccion, r.Divisa, r.Cambio);
                if (!grupos.TryGetValue(clave, out var lista)) { lista = new List<ReciboAContabilizar>(); grupos[clave] = lista; clavesEnOrden.Add(clave); }
                lista.Add(r);
            }

            foreach (var clave in clavesEnOrden)
            {
                var lista = grupos[clave];
                // Every receipt in the group shares its section, because the key always includes
                // it, so the first receipt gives the section for the group.
                var asiento = new AsientoDeRecibos { Seccion = SeccionNormalizada(lista[0].Seccion) };
                foreach (var r in lista) asiento.Recibos.Add(r.Id);

                if (modo == ModoAsientoDeRecibos.Agrupado)
                {
                    foreach (var r in lista) AnadirParejaDeApuntes(asiento, r, banco, esCliente);
                    resultado.Add(asiento);
                    continue;
                }

                // ContrapartidaGlobal: un solo apunte de banco por la suma de los recibos del grupo.
                var totalGrupo = 0m;
                foreach (var r in lista) totalGrupo += r.Importe;
                // In this mode the key includes currency and rate, so the first receipt gives the
                // currency and rate for the whole group.
                var divisaGrupo = DivisaNormalizada(lista[0].Divisa);
                var cambioGrupo = CambioNormalizado(lista[0].Cambio);
                // A null from the callback is treated as an empty description.
                var descripcionDelGrupo = descripcionGlobal is null ? "" : descripcionGlobal(lista.Count) ?? "";
                // For example, customer receipts of 100 and 50 give one bank debit of 150 against
                // two customer credits of 100 and 50, so the entry balances.
                var globalBanco = new ApunteDeRecibo { CodCuenta = banco, Descripcion = descripcionDelGrupo, Debe = esCliente ? totalGrupo : 0m, Haber = esCliente ? 0m : totalGrupo, Divisa = divisaGrupo, Cambio = cambioGrupo };
                // Cobro: debe banco, haber clientes. Pago: debe proveedores, haber banco.
                if (esCliente) asiento.Apuntes.Add(globalBanco);
                foreach (var r in lista)
                    asiento.Apuntes.Add(new ApunteDeRecibo { CodCuenta = r.CodTercero, Descripcion = r.Descripcion, Debe = esCliente ? 0m : r.Importe, Haber = esCliente ? r.Importe : 0m, Divisa = DivisaNormalizada(r.Divisa), Cambio = CambioNormalizado(r.Cambio) });
                // On payments the bank line goes last, so debits always come before credits.
                if (!esCliente) asiento.Apuntes.Add(globalBanco);
                resultado.Add(asiento);
            }
            return resultado;
        }

        /// <summary>Los apuntes de un recibo en un asiento: el del banco y el del tercero.</summary>
        private static void AnadirParejaDeApuntes(AsientoDeRecibos asiento, ReciboAContabilizar r, string banco, bool esCliente)
        {
            var divisa = DivisaNormalizada(r.Divisa);
            var cambio = CambioNormalizado(r.Cambio);
            var apuntes = new[]
            {
                new ApunteDeRecibo { CodCuenta = banco,   Descripcion = r.Descripcion, Debe = esCliente ? r.Importe : 0m, Haber = esCliente ? 0m : r.Importe, Divisa = divisa, Cambio = cambio },
                new ApunteDeRecibo { CodCuenta = r.CodTercero, Descripcion = r.Descripcion, Debe = esCliente ? 0m : r.Importe, Haber = esCliente ? r.Importe : 0m, Divisa = divisa, Cambio = cambio },
            };
            // Cobro: debe banco / haber cliente. Pago: debe proveedor / haber banco.
            if (esCliente) { asiento.Apuntes.Add(apuntes[0]); asiento.Apuntes.Add(apuntes[1]); }
            else           { asiento.Apuntes.Add(apuntes[1]); asiento.Apuntes.Add(apuntes[0]); }
        }
    }
}
