using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace SolvaDor.Shared.Verifactu;

/// <summary>
/// La huella VERI*FACTU: el SHA-256 sobre el que se encadenan los registros que el obligado a
/// facturar envía a la AEAT. Se comprueba contra los ejemplos oficiales en
/// <see cref="VerifactuHuellaTests.Ejecutar"/>.
///
/// Reglas de la función:
/// <list type="bullet">
/// <item>Se aplica a <c>RegistroAlta</c> y <c>RegistroAnulación</c> (huella de cada registro) y
/// a <c>RegistroEvento</c> (huella del registro de evento).</item>
/// <item>Entrada: la cadena de texto; salida: un código de 64 caracteres en hexadecimal, en
/// mayúsculas.</item>
/// <item>Algoritmo: SHA-256.</item>
/// <item>Codificación de caracteres: <b>UTF-8</b>.</item>
/// <item>Cada campo va como nombre=valor, separado del siguiente por '&amp;'.</item>
/// <item>Se elimina el espacio que hubiera al principio y al final del valor de cada campo.</item>
/// </list>
/// </summary>
public static class VerifactuHuella
{
    // ----------------------------------------------------------- la cadena

    /// <summary>Un campo de la cadena. Separador: '&amp;'; detrás del último campo, nada.</summary>
    private static string Campo(string nombre, string? valor, bool separador) =>
        nombre + "=" + (string.IsNullOrEmpty(valor) ? string.Empty : valor.Trim())
        + (separador ? "&" : string.Empty);

    // ------------------------------------------------------------- SHA-256

    /// <summary>SHA-256 de la cadena, codificada en UTF-8, en 64 caracteres hexadecimales.</summary>
    public static string Sha256Hex(string cadena)
    {
        // Sha256Hex refuses null, while Campo turns a null value into an empty one. So the Cadena*
        // builders never pass null here.
        if (cadena is null) throw new ArgumentNullException(nameof(cadena));

        // The bytes must be UTF-8. Any other encoding changes the hash of every string with
        // accented letters.
        var bytes = Encoding.UTF8.GetBytes(cadena);
        var hash = SHA256.HashData(bytes);

        var s = new StringBuilder(hash.Length * 2);
        // X2 gives two upper-case digits per byte, so the 32 bytes of SHA-256 become exactly 64
        // characters.
        foreach (var b in hash) s.Append(b.ToString("X2", CultureInfo.InvariantCulture));
        return s.ToString();
    }

    // ---------------------------------------------------- registro de alta

    /// <summary>
    /// Cadena de un registro de alta, en este orden:
    /// IDEmisorFactura=&lt;IDEmisorFactura&gt;&amp;NumSerieFactura=&lt;NumSerieFactura&gt;
    /// &amp;FechaExpedicionFactura=&lt;FechaExpedicionFactura&gt;&amp;TipoFactura=&lt;TipoFactura&gt;
    /// &amp;CuotaTotal=&lt;CuotaTotal&gt;&amp;ImporteTotal=&lt;ImporteTotal&gt;
    /// &amp;Huella=&lt;HuellaAnterior&gt;&amp;FechaHoraHusoGenRegistro=&lt;FechaHoraRegistro&gt;
    /// <para><paramref name="huellaAnterior"/> es la huella del registro anterior, <b>o vacío en
    /// el primero de todos</b>: entonces la cadena lleva «Huella=» sin valor.</para>
    /// <para><paramref name="fechaHoraHusoGenRegistro"/> con huso, en el formato de
    /// <see cref="FormatearFechaHoraHuso"/>.</para>
    /// </summary>
    public static string CadenaAlta(
        string idEmisorFactura,
        string numSerieFactura,
        string fechaExpedicionFactura,
        string tipoFactura,
        string cuotaTotal,
        string importeTotal,
        string? huellaAnterior,
        string fechaHoraHusoGenRegistro)
    {
        // Field order and names are fixed. Reordering or renaming any field gives a different hash
        // that will not match the chain.
        var s = new StringBuilder();
        s.Append(Campo("IDEmisorFactura", idEmisorFactura, separador: true));
        s.Append(Campo("NumSerieFactura", numSerieFactura, separador: true));
        s.Append(Campo("FechaExpedicionFactura", fechaExpedicionFactura, separador: true));
        s.Append(Campo("TipoFactura", tipoFactura, separador: true));
        s.Append(Campo("CuotaTotal", cuotaTotal, separador: true));
        s.Append(Campo("ImporteTotal", importeTotal, separador: true));
        // A null or empty previous hash gives "Huella=" with nothing after it, which is how the
        // first record starts the chain.
        s.Append(Campo("Huella", huellaAnterior, separador: true));
        // The last field has no '&'. A trailing separator would change the hash.
        s.Append(Campo("FechaHoraHusoGenRegistro", fechaHoraHusoGenRegistro, separador: false));
        return s.ToString();
    }

    /// <summary><see cref="CadenaAlta"/> convertida en la huella del registro.</summary>
    public static string HuellaAlta(
        string idEmisorFactura,
        string numSerieFactura,
        string fechaExpedicionFactura,
        string tipoFactura,
        string cuotaTotal,
        string importeTotal,
        string? huellaAnterior,
        string fechaHoraHusoGenRegistro) =>
        Sha256Hex(CadenaAlta(
            idEmisorFactura, numSerieFactura, fechaExpedicionFactura, tipoFactura,
            cuotaTotal, importeTotal, huellaAnterior, fechaHoraHusoGenRegistro));

    // --------------------------------------------- registro de anulación

    /// <summary>
    /// Cadena de un registro de anulación, en este orden:
    /// IDEmisorFacturaAnulada=&lt;IDEmisorFactura&gt;&amp;NumSerieFacturaAnulada=&lt;NumSerieFactura&gt;
    /// &amp;FechaExpedicionFacturaAnulada=&lt;FechaExpedicionFactura&gt;&amp;Huella=&lt;HuellaAnterior&gt;
    /// &amp;FechaHoraHusoGenRegistro=&lt;FechaHoraRegistro&gt;
    /// <para>La anulación <b>también se encadena</b>: <paramref name="huellaAnterior"/> es la
    /// huella del registro precedente.</para>
    /// </summary>
    public static string CadenaAnulacion(
        string idEmisorFacturaAnulada,
        string numSerieFacturaAnulada,
        string fechaExpedicionFacturaAnulada,
        string? huellaAnterior,
        string fechaHoraHusoGenRegistro)
    {
        var s = new StringBuilder();
        s.Append(Campo("IDEmisorFacturaAnulada", idEmisorFacturaAnulada, separador: true));
        s.Append(Campo("NumSerieFacturaAnulada", numSerieFacturaAnulada, separador: true));
        s.Append(Campo("FechaExpedicionFacturaAnulada", fechaExpedicionFacturaAnulada, separador: true));
        // A cancellation takes the hash of the record before it, whatever its type, so alta and
        // anulación share one chain.
        s.Append(Campo("Huella", huellaAnterior, separador: true));
        s.Append(Campo("FechaHoraHusoGenRegistro", fechaHoraHusoGenRegistro, separador: false));
        return s.ToString();
    }

    /// <summary><see cref="CadenaAnulacion"/> convertida en la huella del registro.</summary>
    public static string HuellaAnulacion(
        string idEmisorFacturaAnulada,
        string numSerieFacturaAnulada,
        string fechaExpedicionFacturaAnulada,
        string? huellaAnterior,
        string fechaHoraHusoGenRegistro) =>
        Sha256Hex(CadenaAnulacion(
            idEmisorFacturaAnulada, numSerieFacturaAnulada, fechaExpedicionFacturaAnulada,
            huellaAnterior, fechaHoraHusoGenRegistro));

    // ---------------------------------------------------- registro de evento

    /// <summary>
    /// Cadena del registro de evento: NIF del sistema informático, ID, IdSistemaInformatico,
    /// Version, NumeroInstalacion, NIF del obligado, TipoEvento, la huella del evento anterior
    /// y la marca temporal con huso.
    /// </summary>
    public static string CadenaEvento(
        string nifSistemaInformatico,
        string idOtro,
        string idSistemaInformatico,
        string version,
        string numeroInstalacion,
        string nifObligadoEmision,
        string tipoEvento,
        string? huellaEventoAnterior,
        string fechaHoraHusoGenEvento)
    {
        var s = new StringBuilder();
        // The name NIF appears twice in this string. Only the position tells the system's NIF from
        // the issuer's, so the order must not change.
        s.Append(Campo("NIF", nifSistemaInformatico, separador: true));
        s.Append(Campo("ID", idOtro, separador: true));
        s.Append(Campo("IdSistemaInformatico", idSistemaInformatico, separador: true));
        s.Append(Campo("Version", version, separador: true));
        s.Append(Campo("NumeroInstalacion", numeroInstalacion, separador: true));
        // This is the second NIF, the issuer's. Swapping it with the first one changes the hash.
        s.Append(Campo("NIF", nifObligadoEmision, separador: true));
        s.Append(Campo("TipoEvento", tipoEvento, separador: true));
        // The previous event hash goes under the name HuellaEvento, not Huella. Event records have
        // their own chain, separate from invoices.
        s.Append(Campo("HuellaEvento", huellaEventoAnterior, separador: true));
        s.Append(Campo("FechaHoraHusoGenEvento", fechaHoraHusoGenEvento, separador: false));
        return s.ToString();
    }

    /// <summary><see cref="CadenaEvento"/> convertida en la huella del evento.</summary>
    public static string HuellaEvento(
        string nifSistemaInformatico,
        string idOtro,
        string idSistemaInformatico,
        string version,
        string numeroInstalacion,
        string nifObligadoEmision,
        string tipoEvento,
        string? huellaEventoAnterior,
        string fechaHoraHusoGenEvento) =>
        Sha256Hex(CadenaEvento(
            nifSistemaInformatico, idOtro, idSistemaInformatico, version, numeroInstalacion,
            nifObligadoEmision, tipoEvento, huellaEventoAnterior, fechaHoraHusoGenEvento));

    // ------------------------------------------------------ formato de campos

    /// <summary>
    /// Importes con punto decimal y dos decimales (cuota e importe totales), en cultura
    /// invariante. Sale en la huella y en el XML del envío.
    /// </summary>
    public static string FormatearImporte(decimal importe) =>
        importe.ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Fecha de expedición de la factura, <c>dd-MM-yyyy</c>, con guiones, en cultura invariante.
    /// </summary>
    public static string FormatearFecha(DateTime fecha) =>
        fecha.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture);

    /// <summary>
    /// Marca temporal de generación con huso horario, «yyyy-MM-ddTHH:mm:ss+01:00», en cultura
    /// invariante. El huso no se quita: forma parte de la marca.
    /// </summary>
    public static string FormatearFechaHoraHuso(DateTimeOffset momento) =>
        momento.ToString(@"yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture);
}

/// <summary>
/// Prueba de <see cref="VerifactuHuella"/> contra los ejemplos oficiales de la AEAT.
/// </summary>
public static class VerifactuHuellaTests
{
    // Huellas esperadas: las de los casos 1-3 de los ejemplos oficiales.
    private const string HuellaCaso1 = "3C464DAF61ACB827C65FDA19F352A4E3BDC2C640E9E9FC4CC058073F38F12F60";
    private const string HuellaCaso2 = "F7B94CFD8924EDFF273501B01EE5153E4CE8F259766F88CF6ACB8935802A2B97";
    private const string HuellaCaso3 = "177547C0D57AC74748561D054A9CEC14B4C4EA23D1BEFD6F2E69E3A388F90C68";

    /// <summary>
    /// Comprueba la cadena y la huella de los casos 1-3 de los ejemplos oficiales y las reglas de
    /// formato. Devuelve <c>true</c> si todo pasa; escribe el resultado en <paramref name="log"/>.
    /// </summary>
    public static bool Ejecutar(Action<string>? log = null)
    {
        // With no log given, results go to the console.
        log ??= Console.WriteLine;
        var fallos = new List<string>();

        void Comprobar(string nombre, string obtenido, string esperado)
        {
            // The comparison is ordinal, so a hash in lower case counts as a failure.
            var correcta = string.Equals(obtenido, esperado, StringComparison.Ordinal);
            log((correcta ? "  OK   " : "  FALLA") + "  " + nombre);
            if (!correcta)
            {
                log("         esperado: " + esperado);
                log("         obtenido: " + obtenido);
                fallos.Add(nombre);
            }
        }

        log("Pruebas de VerifactuHuella contra los ejemplos oficiales de la AEAT (v0.1.2)");
        log("");

        // Casos 1-3: cadena de alta, alta encadenada y anulación encadenada.
        Comprobar("Caso 1 - cadena de entrada",
            VerifactuHuella.CadenaAlta("89890001K", "12345678/G33", "01-01-2024", "F1", "12.35", "123.45",
                null, "2024-01-01T19:20:30+01:00"),
            "IDEmisorFactura=89890001K&NumSerieFactura=12345678/G33&FechaExpedicionFactura="
            + "01-01-2024&TipoFactura=F1&CuotaTotal=12.35&ImporteTotal=123.45&Huella="
            + "&FechaHoraHusoGenRegistro=2024-01-01T19:20:30+01:00");

        // Case 1's expected hash is the previous hash in case 2, and case 2's is the previous in
        // case 3. A wrong case 1 therefore makes the later ones meaningless.
        Comprobar("Caso 1 - huella (primer registro, alta)",
            VerifactuHuella.HuellaAlta("89890001K", "12345678/G33", "01-01-2024", "F1", "12.35", "123.45",
                null, "2024-01-01T19:20:30+01:00"),
            HuellaCaso1);

        // This case only differs from case 1 in the invoice number, the previous hash and the
        // timestamp.
        Comprobar("Caso 2 - huella (alta encadenada)",
            VerifactuHuella.HuellaAlta("89890001K", "12345679/G34", "01-01-2024", "F1", "12.35", "123.45",
                HuellaCaso1, "2024-01-01T19:20:35+01:00"),
            HuellaCaso2);

        // The cancellation reuses case 2's invoice, with case 2's hash as previous.
        Comprobar("Caso 3 - huella (anulación encadenada)",
            VerifactuHuella.HuellaAnulacion("89890001K", "12345679/G34", "01-01-2024",
                HuellaCaso2, "2024-01-01T19:20:40+01:00"),
            HuellaCaso3);

        // Reglas de la cadena y del formato.
        Comprobar("Trim: espacios al inicio y al final se eliminan",
            VerifactuHuella.HuellaAlta("  89890001K ", " 12345678 / G33 ".Replace(" / ", " / "),
                "01-01-2024", "F1", "12.35", "123.45", null, "2024-01-01T19:20:30+01:00"),
            VerifactuHuella.HuellaAlta("89890001K", "12345678 / G33", "01-01-2024", "F1", "12.35", "123.45",
                null, "2024-01-01T19:20:30+01:00"));

        // Empty and null previous hashes must give the same string, or a first record saved with
        // "" would not match the reference.
        Comprobar("Campo vacío y campo nulo producen la misma cadena",
            VerifactuHuella.CadenaAlta("A", "B", "01-01-2024", "F1", "1.00", "1.00", "",
                "2024-01-01T00:00:00+01:00"),
            VerifactuHuella.CadenaAlta("A", "B", "01-01-2024", "F1", "1.00", "1.00", null,
                "2024-01-01T00:00:00+01:00"));

        // The length is compared as text because Comprobar only takes strings.
        Comprobar("La salida mide 64 caracteres", VerifactuHuella.Sha256Hex("cualquier cosa").Length.ToString(), "64");
        Comprobar("La salida va en mayúsculas", VerifactuHuella.Sha256Hex("cualquier cosa"),
            VerifactuHuella.Sha256Hex("cualquier cosa").ToUpperInvariant());

        // UTF-8 de verdad: una letra acentuada son dos bytes y la huella lo delata.
        Comprobar("UTF-8: los acentos cuentan como 2 bytes", VerifactuHuella.Sha256Hex("á"),
            "FB9778719D93551B1C88DF5F1AB229F83EA30AF112FC51017C9F0A383DCF6CB3");

        // 123.4 must come out as "123.40". Two decimals are always written, with a point whatever
        // the machine's culture.
        Comprobar("FormatearImporte usa punto y dos decimales", VerifactuHuella.FormatearImporte(123.4m), "123.40");
        Comprobar("FormatearFecha usa dd-MM-yyyy", VerifactuHuella.FormatearFecha(new DateTime(2024, 1, 1)),
            "01-01-2024");
        // The +01:00 offset must come out as written, not converted to UTC.
        Comprobar("FormatearFechaHoraHuso conserva el huso",
            VerifactuHuella.FormatearFechaHoraHuso(new DateTimeOffset(2024, 1, 1, 19, 20, 30,
                TimeSpan.FromHours(1))), "2024-01-01T19:20:30+01:00");

        log("");
        // The method returns true only when no check at all failed.
        if (fallos.Count == 0)
        {
            log("TODAS LAS COMPROBACIONES CORRECTAS");
            return true;
        }

        log("FALLOS: " + string.Join(", ", fallos));
        return false;
    }
}
