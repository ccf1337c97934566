/*
 * Builds the banner texts and colours that show a company's VERI*FACTU state. Each method takes
 * the same pair, whether the company generates records and its AEAT environment, and checks
 * generaRegistros first. It then treats any environment other than Produccion as the test one,
 * which gives three states: no records, test and production. Callers build one banner from several
 * methods, so the headline, explanation, colours and destination text all match the same state.
 */
namespace SolvaDor.Shared.Fiscal.Oficial;

public static class AvisoEntornoVerifactu {
	/// <summary>
	/// Returns an empty string when no records are generated, so a caller can append the result to
	/// a window title without checking first.
	/// </summary>
	public static string ParaTitulo(bool generaRegistros, EntornoAeat entorno) {
		if (!generaRegistros) return "";
		if (entorno != EntornoAeat.Produccion)
			return "  ●  VERI*FACTU: PRUEBAS (desarrollo, sin validez legal)";
		return "  ●  VERI*FACTU: PRODUCCIÓN (facturas reales)";
	}

	public static string Titular(bool generaRegistros, EntornoAeat entorno) {
		if (!generaRegistros) return "NO SE EMITEN FACTURAS";
		if (entorno != EntornoAeat.Produccion) return "VERI*FACTU — ENTORNO DE PRUEBAS (DESARROLLO)";
		return "VERI*FACTU — ENTORNO DE PRODUCCIÓN";
	}

	public static string Explicacion(bool generaRegistros, EntornoAeat entorno) {
		if (!generaRegistros)
			return "Desde aquí no se puede emitir ninguna factura de venta, así que no se genera ningún " +
				   "registro de VERI*FACTU ni se envía nada a la AEAT: o es la edición gratuita del programa, " +
				   "o a esta empresa le falta pulsar «Actualizar» en Seleccione empresa.";

		if (entorno != EntornoAeat.Produccion)
			return "Los registros de esta empresa se envían al servidor de PRUEBAS de la AEAT, que NO tiene ninguna " +
				   "validez legal: nada de lo que se mande desde aquí llega a Hacienda de verdad. Es una empresa para " +
				   "probar: en cuanto factura aquí, ya no puede pasar a Producción. Para facturar de verdad se usa una " +
				   "empresa que todavía no haya facturado, y se pasa a Producción antes de su primera factura.";

		return "Los registros de esta empresa se envían al servidor REAL de la AEAT. Cada factura que se emita " +
			   "cuenta como presentada ante Hacienda.";
	}

	/// <summary>
	/// ColorFondo and ColorBorde return hex colour strings for the same three states, so a banner
	/// built from both matches the Titular and Explicacion texts.
	/// </summary>
	public static string ColorFondo(bool generaRegistros, EntornoAeat entorno) {
		if (!generaRegistros) return "#E5E7EB";
		if (entorno != EntornoAeat.Produccion) return "#FEF3C7";
		return "#FEE2E2";
	}

	public static string ColorBorde(bool generaRegistros, EntornoAeat entorno) {
		if (!generaRegistros) return "#9CA3AF";
		if (entorno != EntornoAeat.Produccion) return "#D97706";
		return "#DC2626";
	}

	/// <summary>
	/// Only the word REAL or de PRUEBAS changes with the environment. The two addresses come from
	/// the caller, and the second is labelled for company-seal certificates. They are placed on
	/// separate lines with Environment.NewLine.
	/// </summary>
	public static string DondeSeEnvia(bool generaRegistros, EntornoAeat entorno, string direccionNormal, string direccionDeSello) {
		if (!generaRegistros) return "No se envía nada a la AEAT.";

		string donde = entorno == EntornoAeat.Produccion ? "REAL" : "de PRUEBAS";
		return "Servidor " + donde + " de la AEAT:" + System.Environment.NewLine
			 + direccionNormal + System.Environment.NewLine
			 + direccionDeSello + "   (si el certificado es de sello de empresa)";
	}
}
