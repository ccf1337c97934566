/*
 * Holds the data read from a certificate (holder, NIF, issuer, validity window, private-key
 * presence, seal flag) and derives its expiry state from the local clock. Resumen turns these
 * values into a one-line description.
 */
using System;
using System.Globalization;
using System.Text;

namespace SolvaDor.Shared.Fiscal.Oficial;

public sealed class DatosCertificado {
	public string Titular { get; init; } = "";
	public string Nif { get; init; } = "";
	public string Emisor { get; init; } = "";
	public DateTime ValidoDesde { get; init; }
	public DateTime ValidoHasta { get; init; }
	public bool TieneClavePrivada { get; init; }
	public bool EsDeSello { get; init; }

	/// <summary>
	/// Caducado, TodaviaNoVale and DiasParaCaducar read DateTime.Now on every access, so their
	/// results change over time.
	/// </summary>
	public bool Caducado => DateTime.Now > ValidoHasta;
	public bool TodaviaNoVale => DateTime.Now < ValidoDesde;
	/// <summary>
	/// Floor rounds down, so 2.9 days left gives 2, and half a day past expiry gives -1.
	/// </summary>
	public int DiasParaCaducar => (int)Math.Floor((ValidoHasta - DateTime.Now).TotalDays);

	public string Resumen() {
		var sb = new StringBuilder();
		sb.Append(Titular.Length > 0 ? Titular : "(sin nombre)");
		if (Nif.Length > 0) sb.Append(" — ").Append(Nif);
		sb.Append(" — válido hasta ").Append(ValidoHasta.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture));
		if (Caducado) sb.Append(" (CADUCADO)");
		else if (DiasParaCaducar <= 30) sb.Append(" (caduca en ").Append(DiasParaCaducar).Append(" día(s))");
		if (EsDeSello) sb.Append(" — certificado de sello");
		return sb.ToString();
	}
}
