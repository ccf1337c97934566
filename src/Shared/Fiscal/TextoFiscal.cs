/*
 * Looks up translated texts through I18n.LanguageService.T, falling back to the given Spanish
 * text, and fills numbered placeholders.
 */
using System;
using System.Globalization;

namespace SolvaDor.Shared.Fiscal;

public static class TextoFiscal {
	public static string T(string clave, string castellano) {
		// Any exception from the lookup falls back to the Spanish text, so a failing language
		// service does not break fiscal messages.
		try {
			return I18n.LanguageService.T(clave, castellano);
		}
		catch (Exception) {
			return castellano;
		}
	}

	public static string T(string clave, string castellano, params object[] valores) {
		string texto = T(clave, castellano);
		if (valores == null) return texto;

		// Uses plain text replacement rather than string.Format, so other braces in the text are
		// kept and unused placeholders are ignored. Null values become empty text.
		for (int i = valores.Length - 1; i >= 0; i--) {
			string marca = "{" + i.ToString(CultureInfo.InvariantCulture) + "}";
			texto = texto.Replace(marca, Convert.ToString(valores[i], CultureInfo.CurrentCulture) ?? "", StringComparison.Ordinal);
		}
		return texto;
	}
}
