/*
 * Checks the NIF of customers and suppliers and returns findings with a severity, a problem and a
 * suggested action. Revisar inspects one record: an empty NIF ends the check at once. Otherwise it
 * adds format warnings and then validity errors, based on the caller's validator, the
 * Spanish-shape test and the outside-Spain flags. Duplicados groups many records by cleaned NIF
 * and reports each record that shares one. Limpiar is the common normalisation for both.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolvaDor.Shared.Fiscal;

public sealed class HallazgoNif {
	/// <summary>
	/// Holds the record kind as given by the caller. Revisar compares it with "Cliente" ignoring
	/// case.
	/// </summary>
	public string Tipo { get; init; } = "";
	public string Codigo { get; init; } = "";
	public string Nombre { get; init; } = "";
	public string Nif { get; init; } = "";
	public GravedadRevision Gravedad { get; init; }
	public string Problema { get; init; } = "";
	public string QueHacer { get; init; } = "";
}

public static class RevisionNifTercero {
	/// <summary>
	/// First letters accepted by TieneFormaEspanola for the letter-digits-check pattern.
	/// </summary>
	const string LetrasCif = "ABCDEFGHJNPQRSUVW";

	public static List<HallazgoNif> Revisar(string tipo, string codigo, string nombre, string nif,
		bool comunitario, bool extraComunitario, bool sujetoPasivo, Func<string, bool> esNifEspanolValido) {
		var datos = new List<HallazgoNif>();

		string crudo = nif ?? "";

		// Local factory so every finding carries the same trimmed identity fields. Nif keeps the
		// raw value trimmed, not the cleaned one.
		HallazgoNif Nuevo(GravedadRevision g, string problema, string queHacer) => new() {
			Gravedad = g,
			Tipo = tipo,
			Codigo = (codigo ?? "").Trim(),
			Nombre = (nombre ?? "").Trim(),
			Nif = crudo.Trim(),
			Problema = problema,
			QueHacer = queHacer,
		};

		string limpio = Limpiar(crudo);

		// Only "Cliente", in any case, makes a missing NIF an error; any other tipo gets a
		// warning. No further checks run.
		if (limpio.Length == 0) {
			bool esCliente = string.Equals(tipo, "Cliente", StringComparison.OrdinalIgnoreCase);
			datos.Add(esCliente
				? Nuevo(GravedadRevision.Error,
					"No tiene NIF.",
					"No se le puede emitir una factura completa: la AEAT exige el NIF del destinatario.")
				: Nuevo(GravedadRevision.Aviso,
					"No tiene NIF.",
					"Sus facturas no van a la AEAT (VERI*FACTU es solo de las que emites tú), así que no bloquea nada. " +
					"Pero el NIF hace falta para el libro de facturas recibidas, para el modelo 347 y para justificar el " +
					"IVA soportado. En cuentas genéricas tipo \"PROVEEDORES VARIOS\" es normal que esté vacío."));

			return datos;
		}

		// Validity comes from the caller's validator on the cleaned NIF, and a null or throwing
		// validator counts as invalid.
		bool valido = Comprobar(esNifEspanolValido, limpio);

		// The two checks exclude each other: with surrounding spaces, the separator check is
		// skipped even if separators also appear inside.
		if (crudo != crudo.Trim())
			datos.Add(Nuevo(GravedadRevision.Aviso,
				"El NIF tiene espacios delante o detrás.",
				"Quítalos: hay comparaciones y búsquedas que no los perdonan."));
		else if (TieneSeparadores(crudo))
			datos.Add(Nuevo(GravedadRevision.Aviso,
				"El NIF lleva espacios, guiones o puntos (\"" + crudo.Trim() + "\").",
				"Déjalo en los nueve caracteres seguidos: " + limpio + "."));

		// The ES-prefix check takes precedence, so "es12345678z" reports only the prefix and not
		// the lower case.
		if (EmpiezaPorEs(crudo))
			datos.Add(Nuevo(GravedadRevision.Aviso,
				"El NIF empieza por \"ES\".",
				"Ese prefijo es del NIF-IVA europeo. Para la AEAT el NIF son los nueve caracteres, " +
				"sin ES delante."));
		else if (crudo.Trim() != crudo.Trim().ToUpperInvariant())
			datos.Add(Nuevo(GravedadRevision.Aviso,
				"La letra del NIF está en minúscula.",
				"Ponla en mayúscula: es como lo espera la AEAT."));

		bool marcadoFuera = comunitario || extraComunitario;
		bool formaEsp = TieneFormaEspanola(limpio);

		// Invalid NIFs take one of four branches, in order. A Spanish shape gives an error, with
		// an extra note if flagged as outside. Flagged as outside gives only a warning. A wrong
		// length gives an error. Nine characters without the Spanish shape also give an error.
		if (!valido) {
			if (formaEsp) {
				string que = "Casi siempre es un número mal tecleado o la letra equivocada. "
						   + "Con VERI*FACTU la AEAT lo rechaza (error 2001) y esa factura no se puede presentar.";
				if (marcadoFuera)
					que += " Y además la ficha está marcada como de fuera de España: si es española, quita esa "
						 + "casilla, porque con ella sus facturas se calculan SIN IVA.";

				datos.Add(Nuevo(GravedadRevision.Error,
					marcadoFuera
						? "Tiene forma de NIF español (pero la letra o el dígito de control no cuadran) y está marcado como de fuera."
						: "El NIF tiene nueve caracteres pero la letra o el dígito de control no cuadran.",
					que));
			}
			else if (marcadoFuera) {
				string problema = "El NIF no tiene formato español, y la ficha está marcada como de fuera.";
				string queHacer = "Seguramente está bien. Comprueba solo que es el número de identificación fiscal completo de su país.";

				// Example: a seven-character NIF flagged as intra-EU gets this wording instead of
				// the default one.
				if (LongitudDistinta(limpio)) {
					problema = "El NIF tiene " + limpio.Length + " caracteres y la ficha está marcada como de fuera.";
					queHacer = "Si de verdad es de fuera, comprueba que está el número completo de su país; si en " +
							   "realidad es español, le faltan caracteres y además sobra la casilla de fuera.";
				}

				datos.Add(Nuevo(GravedadRevision.Aviso, problema, queHacer));
			}
			else if (LongitudDistinta(limpio)) {
				datos.Add(Nuevo(GravedadRevision.Error,
					"El NIF tiene " + limpio.Length + " caracteres y un NIF español tiene 9.",
					"Repásalo. Si es un cliente extranjero, márcalo como comunitario o extracomunitario en su ficha."));
			}
			else {
				datos.Add(Nuevo(GravedadRevision.Error,
					"El NIF tiene nueve caracteres pero no es un NIF español válido.",
					"Repásalo. Si es de fuera de España, márcalo como comunitario o extracomunitario en su ficha."));
			}
		}

		// This error comes on top of any format warnings above, so one record can collect several
		// findings.
		if (valido && marcadoFuera) {
			string etiqueta = comunitario ? "IVA Comunitario" : "IVA Extra Comunitario";
			datos.Add(Nuevo(GravedadRevision.Error,
				"NIF español marcado como \"" + etiqueta + "\".",
				"Un cliente o proveedor nacional no lleva ninguna de las cuatro casillas de Tipo de IVA. " +
				"Con esa marcada, sus facturas se calculan SIN IVA."));
		}

		// Checked whatever the NIF's validity.
		if (comunitario && extraComunitario)
			datos.Add(Nuevo(GravedadRevision.Error,
				"Está marcado a la vez como Comunitario y Extra Comunitario.",
				"Solo puede ser una de las dos cosas."));

		// Only a warning, unlike the double outside-flag error above.
		if (sujetoPasivo && marcadoFuera)
			datos.Add(Nuevo(GravedadRevision.Aviso,
				"Tiene marcada \"Sujeto Pasivo\" y además Comunitario o Extra Comunitario.",
				"Las cuatro casillas de Tipo de IVA son excluyentes: repasa cuál es la buena."));

		return datos;
	}

	/// <summary>
	/// Null input is treated as empty, and NIFs that clean to "" are skipped. The key is the
	/// cleaned NIF, so "B-1234567-8" and "b12345678" fall into one group.
	/// </summary>
	public static List<HallazgoNif> Duplicados(IEnumerable<(string Tipo, string Codigo, string Nombre, string Nif)> fichas) {
		var grupos = new Dictionary<string, List<(string Tipo, string Codigo, string Nombre, string Nif)>>(StringComparer.OrdinalIgnoreCase);

		foreach (var f in fichas ?? new List<(string Tipo, string Codigo, string Nombre, string Nif)>()) {
			string c = Limpiar(f.Nif);
			if (c.Length == 0) continue;

			if (!grupos.TryGetValue(c, out var lista)) {
				lista = new List<(string Tipo, string Codigo, string Nombre, string Nif)>();
				grupos[c] = lista;
			}
			lista.Add(f);
		}

		var datos = new List<HallazgoNif>();

		foreach (var g in grupos) {
			// Entries with the same Tipo and trimmed Codigo, ignoring case, count once, so one
			// record listed twice is no duplicate. A customer and a supplier with the same code do
			// count as two.
			var distintas = new List<(string Tipo, string Codigo, string Nombre, string Nif)>();
			var vistas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

			foreach (var ficha in g.Value) {
				var clave = ficha.Tipo + "|" + (ficha.Codigo ?? "").Trim();
				if (vistas.Add(clave)) distintas.Add(ficha);
			}

			// A NIF shared by fewer than two distinct records gives no finding.
			if (distintas.Count < 2) continue;

			var nombres = new List<string>();
			foreach (var d in distintas) nombres.Add(d.Tipo + " " + (d.Codigo ?? "").Trim() + " (" + (d.Nombre ?? "").Trim() + ")");

			// Adds one warning per record in the group, and each one lists all the records in that
			// group.
			foreach (var d in distintas)
				datos.Add(new HallazgoNif {
					Gravedad = GravedadRevision.Aviso,
					Tipo = d.Tipo,
					Codigo = (d.Codigo ?? "").Trim(),
					Nombre = (d.Nombre ?? "").Trim(),
					Nif = (d.Nif ?? "").Trim(),
					Problema = "El NIF " + g.Key + " está repetido en " + distintas.Count + " fichas.",
					QueHacer = "Están: " + string.Join(", ", nombres) + ". Si es la misma persona o empresa " +
							   "duplicada, únelas; si no, uno de los dos NIF está mal.",
				});
		}

		return datos;
	}

	/// <summary>
	/// Keeps letters and digits upper-cased, then strips a leading "ES" only when the result is 11
	/// characters long. "ES12345678Z" becomes "12345678Z", while "ES1234" stays as it is.
	/// </summary>
	public static string Limpiar(string nif) {
		string s = (nif ?? "").Trim().ToUpperInvariant();
		var conLetras = new System.Text.StringBuilder(s.Length);
		foreach (char c in s)
			if (char.IsLetterOrDigit(c)) conLetras.Append(c);

		string t = conLetras.ToString();
		if (t.Length == 11 && t.StartsWith("ES", StringComparison.Ordinal)) t = t.Substring(2);
		return t;
	}

	static bool TieneSeparadores(string nif) {
		string t = nif.Trim();
		for (int i = 0; i < t.Length; i++)
			if (!char.IsLetterOrDigit(t[i])) return true;
		return false;
	}

	/// <summary>
	/// True when the raw text starts with ES and removing it leaves nine characters, so "ES
	/// 12345678Z" qualifies.
	/// </summary>
	static bool EmpiezaPorEs(string nif) {
		string limpio = Limpiar(nif);
		string t = (nif ?? "").Trim().ToUpperInvariant();
		return t.StartsWith("ES", StringComparison.Ordinal) && limpio.Length == 9 && t.Length > 9;
	}

	static bool LongitudDistinta(string limpio) => limpio.Length != 9;

	/// <summary>
	/// Tests shape only, not the check character. It accepts eight digits plus a letter; X, Y or Z
	/// plus seven digits plus a letter; or a LetrasCif letter plus seven digits plus a letter or
	/// digit. The input is cleaned again here, so raw text also works.
	/// </summary>
	public static bool TieneFormaEspanola(string nif) {
		string t = Limpiar(nif);

		// Reads t, and is only called after the length-9 check, so its indexes stay in range.
		bool Digitos(int desde, int cuantos) {
			for (int i = desde; i < desde + cuantos; i++)
				if (!char.IsDigit(t[i])) return false;
			return true;
		}

		if (t.Length != 9) return false;

		if (Digitos(0, 8) && char.IsLetter(t[8])) return true;
		if ("XYZ".IndexOf(t[0]) >= 0 && Digitos(1, 7) && char.IsLetter(t[8])) return true;
		if (LetrasCif.IndexOf(t[0]) >= 0 && Digitos(1, 7) && char.IsLetterOrDigit(t[8])) return true;

		return false;
	}

	/// <summary>
	/// A missing validator or one that throws counts as invalid rather than stopping the review.
	/// </summary>
	static bool Comprobar(Func<string, bool> validador, string limpio) {
		if (validador == null) return false;
		try {
			return validador(limpio);
		}
		catch (Exception) {
			return false;
		}
	}
}
