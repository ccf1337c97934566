using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SolvaDor.Shared.I18n;

namespace SolvaDor.Shared.Contabilidad
{
    /// <summary>
    /// LO QUE SE MIRA: el centro de la fila donde se hizo doble clic y la cuenta y el mes de la
    /// columna. Con eso se filtran las pestañas de detalle.
    /// </summary>
    public sealed class LoQueSeMira
    {
        /// <summary>El centro de la fila.</summary>
        public string Centro { get; init; } = "";

        /// <summary>La cuenta de la columna, ya recortada.</summary>
        public string Cuenta { get; init; } = "";

        /// <summary>El mes de la columna.</summary>
        public string Mes { get; init; } = "";

        /// <summary>El recorte que se aplica a la cuenta de cada imputación para compararla.</summary>
        public int Recorte { get; init; }

        /// <summary>Si hay algo que filtrar además del centro.</summary>
        public bool HayCuentaOMes => Cuenta.Trim().Length > 0 || Mes.Trim().Length > 0;
    }

    /// <summary>
    /// Bajar al detalle. Un doble clic en una celda de la matriz filtra las imputaciones por el
    /// centro, la cuenta recortada y el mes de esa celda, y dice por qué una fila o una
    /// imputación no se pueden abrir.
    /// </summary>
    public static class ReglasBajarAlDetalle
    {
        /// <summary>
        /// Las imputaciones de un centro que caen en la cuenta recortada y en el mes de lo que se
        /// mira; lo que venga vacío no filtra. Orden cronológico y, dentro de la fecha, por
        /// asiento y apunte.
        /// </summary>
        public static List<ImputacionConSuApunte> ElDetalle(IEnumerable<ImputacionConSuApunte> imputaciones, LoQueSeMira mira)
        {
            // A null view filters nothing: every empty part lets all allocations through.
            var centro = (mira?.Centro ?? "").Trim();
            var cuenta = (mira?.Cuenta ?? "").Trim();
            var mes = (mira?.Mes ?? "").Trim();
            return (imputaciones ?? Enumerable.Empty<ImputacionConSuApunte>())
                .Where(i => i != null
                    && (centro.Length == 0 || string.Equals((i.CodCentro ?? "").Trim(), centro, StringComparison.OrdinalIgnoreCase))
                    && (cuenta.Length == 0 || string.Equals(ReglasMatrizYEvolucion.LaCuentaRecortada(i.CodCuenta, mira!.Recorte), cuenta, StringComparison.OrdinalIgnoreCase))
                    && (mes.Length == 0 || ReglasMatrizYEvolucion.LaClaveDelMes(i.FechaAnalitica) == mes))
                .OrderBy(i => i.FechaAnalitica)
                .ThenBy(i => i.Asiento)
                .ThenBy(i => i.Apunte)
                .ToList();
        }

        /// <summary>
        /// Lo que las pestañas enseñan de la parte que se filtra: la cuenta y el mes. Vacío si no
        /// hay qué filtrar.
        /// </summary>
        public static string ComoSeDiceLoQueSeMira(LoQueSeMira mira)
        {
            // With only a centre there is nothing extra to say, because the row already shows the
            // centre.
            if (mira == null || !mira.HayCuentaOMes) return "";
            var partes = new List<string>();
            var cuenta = mira.Cuenta.Trim();
            var mes = mira.Mes.Trim();
            if (cuenta.Length > 0) partes.Add(string.Format(CultureInfo.CurrentCulture,
                LanguageService.T("Analitica.Regla.BajarAlDetalle.1", "la cuenta {0}"), cuenta));
            if (mes.Length > 0) partes.Add(ReglasMatrizYEvolucion.ComoSeDiceElMes(mes));
            // Account and month are joined with the translated link, for example "la cuenta 600,
            // de" followed by the month.
            return string.Format(CultureInfo.CurrentCulture,
                LanguageService.T("Analitica.Regla.BajarAlDetalle.2", "Solo {0}. Las pestañas «De dónde sale» y «Mayor analítico» están filtradas: «Ver todo» lo quita."),
                string.Join(LanguageService.T("Analitica.Regla.BajarAlDetalle.3", ", de "), partes));
        }

        /// <summary>
        /// Por qué una fila de la matriz no trae su detalle. Vacío si sí trae.
        /// </summary>
        public static string PorQueNoSeBajaDelCentro(string? codCentro, bool esSubtotal)
        {
            // Subtotal is checked first, so a subtotal row gets its own message even when it has a
            // code.
            if (esSubtotal) return LanguageService.T("Analitica.Regla.BajarAlDetalle.4", "Esa fila es un subtotal: doble clic en uno de sus centros para ver su detalle.");
            if ((codCentro ?? "").Trim().Length == 0) return LanguageService.T("Analitica.Regla.BajarAlDetalle.5", "Esa fila no es de un centro.");
            return "";
        }

        /// <summary>
        /// Por qué una imputación no se abre en el Diario: no tiene asiento. Vacío si se abre.
        /// </summary>
        public static string PorQueNoSeAbreElAsiento(int asiento)
        {
            // Zero or negative means no entry; it cannot be opened in the journal.
            if (asiento <= 0) return LanguageService.T("Analitica.Regla.BajarAlDetalle.6", "Esa imputación no tiene asiento, así que no hay nada que abrir.");
            return "";
        }

        public static string LaSeccion(int seccion) => ReglasSeccionDeLaImputacion.ComoTexto(seccion);
    }
}
