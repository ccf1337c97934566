/*
 * Produces warning texts about a third party's VAT-type flags, where an empty string means there
 * is nothing to report. Aviso flags a valid Spanish NIF that is marked as intra- or extra-EU,
 * using a validator supplied by the caller. SugerenciaTerritorio compares the address, through
 * TerritorioFueraDelIva.Detectar, with the box for territories outside VAT.
 */
using System;
using SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu;

namespace SolvaDor.Shared.Fiscal;

public static class ReglasTipoIvaTercero {
	public static string Aviso(string nif, bool comunitario, bool extraComunitario, Func<string, bool> esNifEspanolValido) {
		if (esNifEspanolValido == null) return "";
		if (!comunitario && !extraComunitario) return "";

		// Normalises the NIF before validating, so "12 345-678z" becomes "12345678Z". A validator
		// that throws is treated as "not Spanish", which gives no warning.
		string n = (nif ?? "").Trim().ToUpperInvariant().Replace(" ", string.Empty).Replace("-", string.Empty);
		if (n.Length == 0) return "";

		bool espanol;
		try {
			espanol = esNifEspanolValido(n);
		}
		catch (Exception) {
			return "";
		}
		if (!espanol) return "";

		// When both boxes are ticked, the message names the intra-EU one.
		string marcado = comunitario ? "IVA Comunitario" : "IVA Extra Comunitario";

		return "Ojo: " + n + " es un NIF español y está marcado como \"" + marcado + "\". "
			 + "Un proveedor o cliente nacional no lleva ninguna de las cuatro casillas de Tipo de IVA: "
			 + "con esa marcada, sus facturas se calculan SIN IVA.";
	}

	public static string SugerenciaTerritorio(string provincia, string codigoPostal, bool territorioSinIva,
		bool comunitario, bool extraComunitario, bool sujetoPasivo) {
		TerritorioEspanolSinIva territorio = TerritorioFueraDelIva.Detectar(provincia, codigoPostal);
		bool estaFuera = territorio != TerritorioEspanolSinIva.Ninguno;

		// Handles two cases. If the box is unticked but the address lies outside VAT, it suggests
		// ticking it, unless another VAT-type box is already set. If the box is ticked but the
		// address does not lie outside VAT, it warns.
		if (!territorioSinIva) {
			if (!estaFuera) return "";
			if (comunitario || extraComunitario || sujetoPasivo) return "";

			string nombre = TerritorioFueraDelIva.Nombre(territorio);
			string impuesto = TerritorioFueraDelIva.ImpuestoDelTerritorio(territorio);

			return "La dirección de esta ficha es de " + nombre + ", que es España pero está fuera del territorio "
				 + "del IVA (allí rige el " + impuesto + "). Si es así, marca \"Canarias, Ceuta y Melilla (fuera "
				 + "del IVA)\": sus entregas van exentas por el artículo 21. Tal como está ahora se le factura con IVA español.";
		}

		if (estaFuera) return "";
		// With no province and no postal code there is nothing to contradict the box, so no
		// warning.
		if ((provincia ?? "").Trim().Length == 0 && (codigoPostal ?? "").Trim().Length == 0) return "";

		return "Esta ficha tiene marcada la casilla de Canarias, Ceuta y Melilla, pero su dirección no es de esos "
			 + "territorios. Revísalo: con la casilla puesta se le factura SIN IVA, y si de verdad está en la "
			 + "península o en Baleares hay que cobrárselo.";
	}
}
