/*
 * Builds one fixed-width text record by appending fields left to right into a single buffer. Each
 * method returns the builder, so calls chain in field order. Text fields lose their accents, are
 * upper-cased, then cut or padded with spaces; numeric fields are zero-padded on the left with an
 * optional sign position. ValidarLongitud checks the total width after the last field, and
 * ToString returns the line.
 */
using System;
using System.Globalization;
using System.Text;

namespace SolvaDor.Shared.Fiscal;

public sealed class RegistroAeatBuilder {
	readonly StringBuilder _linea = new StringBuilder();

	public int Longitud => _linea.Length;

	/// <summary>
	/// Null counts as empty, longer text is cut to ancho and shorter text is padded with spaces, so
	/// Blancos(n) writes n spaces.
	/// </summary>
	public RegistroAeatBuilder Texto(int ancho, string valor) {
		string t = LimpiarTexto(valor ?? string.Empty);
		if (t.Length > ancho) t = t.Substring(0, ancho);
		_linea.Append(t.PadRight(ancho));
		return this;
	}

	public RegistroAeatBuilder Blancos(int ancho) => Texto(ancho, string.Empty);

	public RegistroAeatBuilder Ceros(int ancho) {
		_linea.Append('0', Math.Max(0, ancho));
		return this;
	}

	public RegistroAeatBuilder Numero(int ancho, decimal valor, bool decimales = false, bool conSigno = false) {
		// With decimales the value is scaled to cents: 12.345 becomes 1234.5 and then 1235, with
		// midpoints rounded away from zero. The sign is written separately.
		decimal abs = Math.Abs(valor);
		decimal scaled = decimales ? Math.Round(abs * 100m, 0, MidpointRounding.AwayFromZero)
									 : Math.Round(abs, 0, MidpointRounding.AwayFromZero);

		string digitos = scaled.ToString("0", CultureInfo.InvariantCulture);

		bool negativo = valor < 0m;
		// A negative value or conSigno reserves the first position for the sign. Numero(5, -12.3m,
		// true) writes "N1230", and Numero(5, 12.3m, true, true) writes " 1230".
		int capacidad = negativo || conSigno ? ancho - 1 : ancho;
		if (capacidad < 0) capacidad = 0;

		// If there are too many digits, the amount does not fit in the field and an error is raised.
		if (digitos.Length > capacidad)
			throw new ArgumentOutOfRangeException(nameof(valor),
				$"El importe {valor.ToString(CultureInfo.InvariantCulture)} no cabe en un campo de {ancho} posiciones.");

		digitos = digitos.PadLeft(capacidad, '0');

		if (negativo)
			_linea.Append('N').Append(digitos);
		else if (conSigno)
			_linea.Append(' ').Append(digitos);
		else
			_linea.Append(digitos);

		return this;
	}

	public RegistroAeatBuilder NumeroEntero(int ancho, long valor) => Numero(ancho, valor, false, false);

	public RegistroAeatBuilder ValidarLongitud(int longitudEsperada) {
		// A wrong field width shows up here as an exception rather than as a shifted record.
		if (_linea.Length != longitudEsperada)
			throw new InvalidOperationException(
				$"Línea de registro AEAT con longitud {_linea.Length}, se esperaban {longitudEsperada} caracteres. " +
				"Revisar los anchos de los campos de este tipo de registro.");
		return this;
	}

	public override string ToString() => _linea.ToString();

	/// <summary>
	/// Keeps only letters and digits, upper-cased, so "es-12.345.678z" becomes "ES12345678Z". Null
	/// or blank input gives "".
	/// </summary>
	public static string LimpiarNif(string nif) {
		if (string.IsNullOrWhiteSpace(nif)) return string.Empty;
		var sb = new StringBuilder(nif.Length);
		foreach (var c in nif)
			if (char.IsLetterOrDigit(c))
				sb.Append(char.ToUpperInvariant(c));
		return sb.ToString();
	}

	/// <summary>
	/// FormD splits an accented letter into its base letter plus a combining mark, and dropping
	/// NonSpacingMark removes the accent, so "Peña" becomes "PENA". Any other character that is not
	/// a letter, digit or space becomes a space.
	/// </summary>
	static string LimpiarTexto(string cadena) {
		string s = cadena.Normalize(NormalizationForm.FormD);
		var conTildes = new StringBuilder(s.Length);
		foreach (var c in s)
			if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
				conTildes.Append(c);

		string t = conTildes.ToString().Normalize(NormalizationForm.FormC).ToUpperInvariant();

		var limpio = new StringBuilder(t.Length);
		foreach (var c in t)
			limpio.Append(char.IsLetterOrDigit(c) || c == ' ' ? c : ' ');

		return limpio.ToString();
	}
}
