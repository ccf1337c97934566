/*
 * Decides which IRPF withholding percentage applies. A value on the record wins when it lies in
 * (0, 100], otherwise the company's value is used if valid, otherwise 0. LoQueSeProponeAlMarcar
 * applies the same rule to the text typed in a form, and Leer parses that text.
 */
using System;
using System.Globalization;

namespace SolvaDor.Shared.Fiscal;

public static class ReglasIrpfPorDefecto {
	public const decimal PorcentajeMaximo = 100m;

	public static decimal ElPorcentaje(bool usaIrpf, decimal porcentajeDeLaFicha, decimal porcentajeDeLaEmpresa) {
		if (!usaIrpf) return 0m;

		if (Vale(porcentajeDeLaFicha)) return porcentajeDeLaFicha;
		if (!Vale(porcentajeDeLaEmpresa)) return 0m;

		return porcentajeDeLaEmpresa;
	}

	/// <summary>
	/// Replaces the text only when the box is ticked and the typed value is not valid. With "" and
	/// a company rate of 15 it gives "15", while "7" stays "7".
	/// </summary>
	public static string LoQueSeProponeAlMarcar(bool marcada, string porcentajeEscrito, decimal porcentajeDeLaEmpresa) {
		string actual = porcentajeEscrito ?? "";

		if (!marcada) return actual;
		if (Vale(Leer(actual))) return actual;
		if (!Vale(porcentajeDeLaEmpresa)) return actual;

		return porcentajeDeLaEmpresa.ToString("0.##", CultureInfo.CurrentCulture);
	}

	public static bool FaltaLaCuenta(decimal totalIrpf, string cuentaIrpf)
		=> Math.Round(totalIrpf, 2) != 0m && string.IsNullOrWhiteSpace(cuentaIrpf);

	/// <summary>
	/// Accepts "15 %" or "15,5". The comma becomes a dot and parsing is invariant, so "1.234,5"
	/// turns into "1.234.5", fails and gives 0.
	/// </summary>
	public static decimal Leer(string texto) {
		string t = (texto ?? "").Trim().Replace("%", "").Trim();
		if (t.Length == 0) return 0m;
		return decimal.TryParse(t.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var n) ? n : 0m;
	}

	static bool Vale(decimal porcentaje) => porcentaje > 0m && porcentaje <= PorcentajeMaximo;
}
