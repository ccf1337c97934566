using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu;

/// <summary>
/// Huella SHA-256 oficial VERI*FACTU según el bloque 4.5 de la ficha.
/// </summary>
public static class VerifactuHuella
{
    /// <summary>
    /// Construye un par "Nombre=valor" del bloque. El valor se recorta; un valor nulo o
    /// vacío deja el par como "Nombre=". El separador "&" solo se añade entre pares.
    /// </summary>
    private static string Campo(string nombre, string? valor, bool separador)
    {
        // Trimming changes the hashed text, so a value with stray spaces hashes the same as its
        // trimmed form; a null, empty or whitespace-only value gives an empty value after "=".
        string contenido = string.IsNullOrEmpty(valor) ? string.Empty : valor.Trim();
        // Only the last pair of a chain passes false, so the string never ends with "&".
        return separador ? nombre + "=" + contenido + "&" : nombre + "=" + contenido;
    }

    /// <summary>Calcula el SHA-256 de la cadena UTF-8 devolviendo hexadecimal en mayúsculas.</summary>
    public static string Sha256Hex(string cadena)
    {
        // Null is rejected here, but the chain builders never pass null because Campo already
        // turns missing values into "Nombre=".
        if (cadena == null) throw new ArgumentNullException(nameof(cadena));
        using var sha = SHA256.Create();
        byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(cadena));
        var sb = new StringBuilder(hash.Length * 2);
        foreach (byte b in hash)
        {
            // "X2" pads each byte to two uppercase hex digits, so the result is always 64
            // characters; for example, byte 0x0A gives "0A" and not "a".
            sb.Append(b.ToString("X2", CultureInfo.InvariantCulture));
        }
        return sb.ToString();
    }

    // ---------------------------------------------------------------
    // Bloque 4.5.1 — Registro de alta de factura.
    // ---------------------------------------------------------------

    /// <summary>
    /// Cadena del registro de alta:
    /// IDEmisorFactura=...&NumSerieFactura=...&FechaExpedicionFactura=...&TipoFactura=...
    /// &CuotaTotal=...&ImporteTotal=...&Huella=...&FechaHoraHusoGenRegistro=...
    /// </summary>
    public static string CadenaAlta(
        string? idEmisorFactura,
        string? numSerieFactura,
        string? fechaExpedicionFactura,
        string? tipoFactura,
        string? cuotaTotal,
        string? importeTotal,
        string? huellaAnterior,
        string? fechaHoraHusoGenRegistro)
    {
        // The pair order is part of the hashed text. Reordering, renaming or adding a pair changes
        // every fingerprint in the chain.
        var sb = new StringBuilder();
        sb.Append(Campo("IDEmisorFactura", idEmisorFactura, separador: true));
        sb.Append(Campo("NumSerieFactura", numSerieFactura, separador: true));
        sb.Append(Campo("FechaExpedicionFactura", fechaExpedicionFactura, separador: true));
        sb.Append(Campo("TipoFactura", tipoFactura, separador: true));
        sb.Append(Campo("CuotaTotal", cuotaTotal, separador: true));
        sb.Append(Campo("ImporteTotal", importeTotal, separador: true));
        // The previous record's fingerprint is chained here. For the first record it is null or
        // empty, which gives "Huella=&".
        sb.Append(Campo("Huella", huellaAnterior, separador: true));
        sb.Append(Campo("FechaHoraHusoGenRegistro", fechaHoraHusoGenRegistro, separador: false));
        return sb.ToString();
    }

    /// <summary>Huella SHA-256 del registro de alta con la huella del registro anterior ya encadenada.</summary>
    public static string HuellaAlta(
        string? idEmisorFactura,
        string? numSerieFactura,
        string? fechaExpedicionFactura,
        string? tipoFactura,
        string? cuotaTotal,
        string? importeTotal,
        string? huellaAnterior,
        string? fechaHoraHusoGenRegistro)
    {
        // The chain string is rebuilt from the same arguments, so callers must pass values already
        // formatted with the formatters below. Passing a decimal or date in another format changes
        // the hash.
        return Sha256Hex(CadenaAlta(idEmisorFactura, numSerieFactura, fechaExpedicionFactura, tipoFactura,
            cuotaTotal, importeTotal, huellaAnterior, fechaHoraHusoGenRegistro));
    }

    // ---------------------------------------------------------------
    // Bloque 4.5.2 — Registro de anulación de facturas.
    // ---------------------------------------------------------------

    /// <summary>
    /// Cadena del registro de anulación:
    /// IDEmisorFacturaAnulada=...&NumSerieFacturaAnulada=...&FechaExpedicionFacturaAnulada=...
    /// &Huella=...&FechaHoraHusoGenRegistro=...
    /// </summary>
    public static string CadenaAnulacion(
        string? idEmisorFacturaAnulada,
        string? numSerieFacturaAnulada,
        string? fechaExpedicionFacturaAnulada,
        string? huellaAnterior,
        string? fechaHoraHusoGenRegistro)
    {
        var sb = new StringBuilder();
        sb.Append(Campo("IDEmisorFacturaAnulada", idEmisorFacturaAnulada, separador: true));
        sb.Append(Campo("NumSerieFacturaAnulada", numSerieFacturaAnulada, separador: true));
        sb.Append(Campo("FechaExpedicionFacturaAnulada", fechaExpedicionFacturaAnulada, separador: true));
        // As in the issue record, an empty previous fingerprint still leaves the "Huella=" pair in
        // the string.
        sb.Append(Campo("Huella", huellaAnterior, separador: true));
        sb.Append(Campo("FechaHoraHusoGenRegistro", fechaHoraHusoGenRegistro, separador: false));
        return sb.ToString();
    }

    /// <summary>Huella SHA-256 del registro de anulación con la huella del registro anterior ya encadenada.</summary>
    public static string HuellaAnulacion(
        string? idEmisorFacturaAnulada,
        string? numSerieFacturaAnulada,
        string? fechaExpedicionFacturaAnulada,
        string? huellaAnterior,
        string? fechaHoraHusoGenRegistro)
    {
        return Sha256Hex(CadenaAnulacion(idEmisorFacturaAnulada, numSerieFacturaAnulada,
            fechaExpedicionFacturaAnulada, huellaAnterior, fechaHoraHusoGenRegistro));
    }

    // ---------------------------------------------------------------
    // Bloque 4.5.3 — Registro de evento (alta de la declaración responsable).
    // ---------------------------------------------------------------

    /// <summary>
    /// Cadena del evento de declaración responsable:
    /// NIF=...&ID=...&IdSistemaInformatico=...&Version=...&NumeroInstalacion=...
    /// &NIF=...&TipoEvento=...&HuellaEvento=...&FechaHoraHusoGenEvento=...
    /// El segundo par NIF lleva el NIF del obligado a la emisión.
    /// </summary>
    public static string CadenaEvento(
        string? nifSistemaInformatico,
        string? idOtro,
        string? idSistemaInformatico,
        string? version,
        string? numeroInstalacion,
        string? nifObligadoEmision,
        string? tipoEvento,
        string? huellaEventoAnterior,
        string? fechaHoraHusoGenEvento)
    {
        var sb = new StringBuilder();
        // "NIF" is written twice: first for the computer-system NIF, then for the obligated
        // issuer. Both pairs go through Campo, so the duplicated key must keep this position.
        sb.Append(Campo("NIF", nifSistemaInformatico, separador: true));
        sb.Append(Campo("ID", idOtro, separador: true));
        sb.Append(Campo("IdSistemaInformatico", idSistemaInformatico, separador: true));
        sb.Append(Campo("Version", version, separador: true));
        sb.Append(Campo("NumeroInstalacion", numeroInstalacion, separador: true));
        sb.Append(Campo("NIF", nifObligadoEmision, separador: true));
        sb.Append(Campo("TipoEvento", tipoEvento, separador: true));
        // This chains to the previous event's fingerprint, kept separately from the invoice
        // records' "Huella".
        sb.Append(Campo("HuellaEvento", huellaEventoAnterior, separador: true));
        sb.Append(Campo("FechaHoraHusoGenEvento", fechaHoraHusoGenEvento, separador: false));
        return sb.ToString();
    }

    /// <summary>Huella SHA-256 del registro de evento encadenada en el Registro de Eventos.</summary>
    public static string HuellaEvento(
        string? nifSistemaInformatico,
        string? idOtro,
        string? idSistemaInformatico,
        string? version,
        string? numeroInstalacion,
        string? nifObligadoEmision,
        string? tipoEvento,
        string? huellaEventoAnterior,
        string? fechaHoraHusoGenEvento)
    {
        return Sha256Hex(CadenaEvento(nifSistemaInformatico, idOtro, idSistemaInformatico, version,
            numeroInstalacion, nifObligadoEmision, tipoEvento, huellaEventoAnterior, fechaHoraHusoGenEvento));
    }

    // ---------------------------------------------------------------
    // Formateadores de los campos de la cadena.
    // ---------------------------------------------------------------

    /// <summary>Importe en punto decimal con exactamente 2 decimales (ej. 121.00).</summary>
    public static string FormatearImporte(decimal importe)
    {
        // Invariant culture forces "." as the decimal separator and no thousands separator, so
        // 1234.5m gives "1234.50" even on a Spanish-locale machine.
        return importe.ToString("0.00", CultureInfo.InvariantCulture);
    }

    /// <summary>Fecha como dd-MM-yyyy (ej. 01-01-2024).</summary>
    public static string FormatearFecha(DateTime fecha)
    {
        // Invariant culture keeps "-" as the separator and Gregorian digits whatever the machine
        // culture is.
        return fecha.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture);
    }

    /// <summary>Fecha-hora con huso: yyyy-MM-ddTHH:mm:ss+HH:MM.</summary>
    public static string FormatearFechaHoraHuso(DateTimeOffset momento)
    {
        // "zzz" writes the offset with a colon, such as "+01:00". A DateTimeOffset with offset
        // zero gives "+00:00", not "Z".
        return momento.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture);
    }
}
