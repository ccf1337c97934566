/*
 * Checks the equivalence surcharge stored against each VAT rate. Tabla maps each known VAT rate to
 * the surcharges accepted for it, and LosQueCorresponden, Corresponde and ElQueDeberiaLlevar read
 * from it. AvisoDeLaFila combines these checks with TiposVigentes to give one warning per VAT
 * table row. RepasarLaTabla runs it over all rows, and ResumenDelRepaso condenses the result into
 * one line. VAT rates missing from Tabla are not judged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SolvaDor.Shared.Fiscal;

public static class RecargoDeEquivalencia {
	/// <summary>
	/// Keys are VAT percentages and values are the surcharges accepted for them. Some rates accept
	/// two, for example 21 accepts 5.2 or 1.75.
	/// </summary>
	static readonly Dictionary<decimal, decimal[]> Tabla = new()
	{
		[21m] = new[] { 5.2m, 1.75m },
		[10m] = new[] { 1.4m },
		[7.5m] = new[] { 1m },
		[5m] = new[] { 0.5m, 0.62m },
		[4m] = new[] { 0.5m },
		[2m] = new[] { 0.26m },
		[0m] = new[] { 0m },
	};

	/// <summary>
	/// Holds the same values as the table's non-zero surcharges, sorted ascending, so changing one
	/// without the other makes them disagree.
	/// </summary>
	public static readonly IReadOnlyList<decimal> TiposVigentes = new[] { 0.26m, 0.5m, 0.62m, 1m, 1.4m, 1.75m, 5.2m };

	public static IReadOnlyCollection<decimal> TiposDeIvaConocidos => Tabla.Keys;

	public static IReadOnlyList<decimal> LosQueCorresponden(decimal tipoIva)
		=> Tabla.TryGetValue(tipoIva, out var r) ? r : Array.Empty<decimal>();

	/// <summary>
	/// An unknown VAT rate gives an empty list and counts as matching, so a row at, say, 3% VAT is
	/// never flagged here.
	/// </summary>
	public static bool Corresponde(decimal tipoIva, decimal recargo) {
		var r = LosQueCorresponden(tipoIva);
		return r.Count == 0 || r.Contains(recargo);
	}

	/// <summary>
	/// Joins the accepted rates with " o ": 21 gives "5,2 % o 1,75 %" in a comma-decimal culture.
	/// Unknown rates give "".
	/// </summary>
	public static string ElQueDeberiaLlevar(decimal tipoIva) {
		var r = LosQueCorresponden(tipoIva);
		return r.Count == 0 ? "" : string.Join(" o ", r.Select(P));
	}

	public static bool EsTipoVigente(decimal recargo)
		=> recargo == 0m || TiposVigentes.Contains(recargo);

	public static string ExplicacionDelDesajuste(decimal tipoIva, decimal recargoQueLleva) {
		var debe = ElQueDeberiaLlevar(tipoIva);
		// ComoPorciento rounds to two decimals, while P in the other messages keeps up to four.
		var lleva = ComoPorciento(recargoQueLleva);
		var de = ComoPorciento(tipoIva);

		return "al " + de + " de IVA le corresponde un recargo de equivalencia de " + debe + ", y lleva " + lleva + ". "
			 + "El recargo no se teclea: se copia de la columna «Recargo» de la fila del " + de + " en "
			 + "Tablas → IVA cuando se crea la línea. Así que mira esa fila: si NO dice " + debe + ", "
			 + "corrígela ahí. Si YA dice " + debe + ", es que este documento se creó antes de corregirla "
			 + "y lleva la copia vieja: hay que volver a entrar la línea (o cambiarle el IVA y volvérselo a "
			 + "poner) para que recoja el valor bueno.";
	}

	static string ComoPorciento(decimal valor)
		=> valor.ToString("0.##", CultureInfo.CurrentCulture) + " %";

	public static string AvisoDeLaFila(string codigoIva, decimal tipoIva, decimal recargo) {
		var nombre = (codigoIva ?? "").Trim();
		var lafila = nombre.Length > 0 ? "el código «" + nombre + "»" : "esa fila";

		// A surcharge that is not current is reported before the match test, so this message wins
		// even for unknown VAT rates. Zero always counts as current.
		if (recargo != 0m && !EsTipoVigente(recargo))
			return "En Tablas → IVA, " + lafila + " tiene un recargo de equivalencia del " + P(recargo)
				 + ", que no es ninguno de los tipos vigentes ("
				 + string.Join(", ", TiposVigentes.Select(P)) + "). Con ese recargo, cualquier factura a un "
				 + "cliente con recargo de equivalencia será rechazada por la AEAT.";

		// Example: VAT 10 with surcharge 1.4 returns "", while 10 with 5.2 falls through to the
		// mismatch message naming 1,4 %.
		if (Corresponde(tipoIva, recargo))
			return "";

		var debe = ElQueDeberiaLlevar(tipoIva);

		return "En Tablas → IVA, " + lafila + " está al " + P(tipoIva) + " y lleva un recargo de equivalencia del "
			 + P(recargo) + ". Al " + P(tipoIva) + " le corresponde el " + debe + ". "
			 + "Arréglalo en la columna «Recargo» de esa fila: mientras esté así, **no se podrá facturar** "
			 + "a ningún cliente que tenga marcado «Recargo de Equivalencia», porque la factura no cuadra "
			 + "y la AEAT la rechazaría.";
	}

	public static IReadOnlyList<string> RepasarLaTabla(IEnumerable<(string Codigo, decimal Tipo, decimal Recargo)> filas) {
		var avisos = new List<string>();
		// Null input gives an empty list. Rows that pass add nothing, so the count equals the
		// number of bad rows.
		if (filas == null) return avisos;

		foreach (var f in filas) {
			var a = AvisoDeLaFila(f.Codigo, f.Tipo, f.Recargo);
			if (a.Length > 0) avisos.Add(a);
		}

		return avisos;
	}

	public static string ResumenDelRepaso(IReadOnlyList<string> avisos) {
		if (avisos == null || avisos.Count == 0) return "";
		// With several warnings, only the first is quoted in full, after the total count.
		if (avisos.Count != 1)
			return "⚠ Hay " + avisos.Count + " tipos de IVA cuyo recargo de equivalencia no cuadra. " + avisos[0];
		return "⚠ " + avisos[0];
	}

	static string P(decimal v) => v.ToString("0.####", CultureInfo.CurrentCulture) + " %";
}
