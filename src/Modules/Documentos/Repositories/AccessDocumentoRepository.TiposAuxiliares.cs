/*
 * Groups the small helper types used by the document repository: containers for the IVA entries of
 * a journal entry, invoice breakdown lines, supplier invoice numbering, delivery-note fiscal
 * totals, purchase and sales account sets, and the context for official numbering. Almost all are
 * init-only or positional data holders with no logic of their own. The two with behaviour are a
 * case-insensitive equality comparer for (account, cost centre) keys and a disposable that runs a
 * given action when it is disposed.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Text.Json;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Fiscal.Oficial;
using SolvaDor.Shared.Fiscal.Oficial.Espana;
using SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu;
using SolvaDor.Modules.Documentos.Models;
using SolvaDor.Modules.Documentos.Services;
using SolvaDor.Shared.Contabilidad;

namespace SolvaDor.Modules.Documentos.Repositories
{
    public partial class AccessDocumentoRepository : IDocumentoRepository
    {
        /// <summary>
        /// Keeps normal IVA entries apart from self-charged ones. Both lists start empty rather
        /// than null, so callers can add to them directly, and Aviso stays an empty string until
        /// something writes a warning.
        /// </summary>
        private sealed class ApuntesDeIvaDelAsiento
        {
            public List<ApunteDeIvaResuelto> Normales = new List<ApunteDeIvaResuelto>();
            public List<AutorrepercusionResuelta> Autorrepercutidas = new List<AutorrepercusionResuelta>();
            public string Aviso = "";
        }

        /// <summary>
        /// Lets dictionaries and sets keyed by (account, cost centre) ignore letter case, so
        /// ("4300001", "cc1") and ("4300001", "CC1") count as the same key.
        /// </summary>
        private sealed class CuentaCentroCosteComparer :
            IEqualityComparer<(string Cuenta, string CentroCoste)>
        {
            public bool Equals((string Cuenta, string CentroCoste) x, (string Cuenta, string CentroCoste) y)
            {
                return string.Equals(x.Cuenta, y.Cuenta, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(x.CentroCoste, y.CentroCoste, StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// The hash upper-cases each part with the invariant culture, so two keys that Equals
            /// treats as equal under OrdinalIgnoreCase share a bucket. Both parts must be non-null
            /// here, because ToUpperInvariant is called on them.
            /// </summary>
            public int GetHashCode((string Cuenta, string CentroCoste) obj)
            {
                return HashCode.Combine(
                    obj.Cuenta.ToUpperInvariant(),
                    obj.CentroCoste.ToUpperInvariant());
            }
        }

        /// <summary>
        /// SubcuentaManual defaults to an empty string while CentroCosteManual defaults to null, so
        /// a check for "not set" differs between the two.
        /// </summary>
        public sealed class FacturaDirectaDesglose
        {
            public string CodIva { get; init; } = "";
            public decimal TipoIva { get; init; }
            public decimal Base { get; init; }
            public decimal Cuota { get; init; }
            public decimal TipoRecargo { get; init; }
            public decimal CuotaRecargo { get; init; }
            public string SubcuentaManual { get; init; } = string.Empty;
            public string? CentroCosteManual { get; init; }
        }

        /// <summary>
        /// Both dates are kept as strings, not DateTime. The string fields stay empty unless the
        /// creator sets them, whatever the two flags say.
        /// </summary>
        public sealed class ResumenNumeracionFacturasProveedor
        {
            public bool UltimaNumerada { get; init; }
            public long UltimoNOrden { get; init; }
            public string UltimaNumFactura { get; init; } = string.Empty;
            public string UltimaFechaFactura { get; init; } = string.Empty;
            public bool HayPrimeraSinNumerar { get; init; }
            public string PrimeraSinNumerarNumFactura { get; init; } = string.Empty;
            public string PrimeraSinNumerarFechaFactura { get; init; } = string.Empty;
        }

        /// <summary>
        /// This is a positional record, so two instances compare by member values. Cliente and
        /// Resumen, however, are compared by reference, not by their contents.
        /// </summary>
        private sealed record CuadroFiscalAlbaranes(
            Dictionary<string, object> Cliente,
            DesgloseIvaDocumento Resumen,
            decimal Dto1,
            decimal Dto2,
            decimal Dto3,
            decimal DescuentoPP,
            decimal ACuenta,
            bool RetencionGarantia,
            decimal TotalRetencionGarantia,
            decimal PorcentajeIrpf,
            decimal TotalIrpf,
            decimal TotalFactura,
            bool Comunitario,
            bool ExtraComunitario,
            bool SujetoPasivo,
            decimal BaseServicios);

        private sealed class CuentaContableCompras
        {
            public string SubCuentaCompras { get; init; } = string.Empty;
            public string IvaCompras { get; init; } = string.Empty;
            public string IrpfCompras { get; init; } = string.Empty;
            public string DescuentosCompras { get; init; } = string.Empty;
            public string DescuentosComercCompras { get; init; } = string.Empty;
            public string ContrapartidaCompras { get; init; } = string.Empty;
            public string CodMoneda { get; init; } = string.Empty;
        }

        /// <summary>
        /// Unlike the purchase set, this one also carries DescuentosComercCompras. Every field
        /// defaults to an empty string instead of null.
        /// </summary>
        private sealed class CuentaContableVentas
        {
            public string SubCuentaVentas { get; init; } = string.Empty;
            public string IvaVentas { get; init; } = string.Empty;
            public string IrpfVentas { get; init; } = string.Empty;
            public string DescuentosVentas { get; init; } = string.Empty;
            public string DescuentosComercVentas { get; init; } = string.Empty;
            public string DescuentosComercCompras { get; init; } = string.Empty;
            public string ContrapartidaVentas { get; init; } = string.Empty;
            public string CodMoneda { get; init; } = string.Empty;
        }

        /// <summary>
        /// Copying this struct does not copy Trozos. Every copy points to the same list, so adding
        /// a piece through one copy shows up in all of them.
        /// </summary>
        private readonly record struct GrupoApunteArticulo(
            string Cuenta,
            decimal Peso,
            string CentroCosteComun,
            List<TrozoDeLaFactura> Trozos);

        /// <summary>
        /// When used in a using block, the captured action runs as the block exits, even if an
        /// exception is thrown. Each call to Dispose runs the action again.
        /// </summary>
        private sealed class AlTerminar(Action accion) : IDisposable
        {
            public void Dispose() => accion();
        }

        /// <summary>
        /// TopeFacturaSimplificada is null when no limit is set. Entorno takes the enum's zero
        /// value unless it is set at construction.
        /// </summary>
        private sealed class ContextoNumeracionOficial
        {
            public string NifEmisor { get; init; } = "";
            public string NombreEmisor { get; init; } = "";
            public string CausaExencionPorDefecto { get; init; } = "";
            public string ClaveOperacionPorDefecto { get; init; } = "";
            public string DescripcionOperacionPorDefecto { get; init; } = "";
            public string CodClienteVarios { get; init; } = "";
            public EntornoAeat Entorno { get; init; }
            public string NifProductor { get; init; } = "";
            public string NombreProductor { get; init; } = "";
            public string NumeroInstalacion { get; init; } = "";
            public decimal? TopeFacturaSimplificada { get; init; }
            /// <summary>
            /// The set ignores letter case, so checking a field name matches whatever case the name
            /// was stored in.
            /// </summary>
            public HashSet<string> CamposRegistros { get; init; } =
                new(StringComparer.OrdinalIgnoreCase);
        }
    }
}
