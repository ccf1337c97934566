/*
 * Runs a self-check of VerifactuHuella and returns true only when every check passes; each case
 * builds a value with one of its methods, compares it ordinally with an expected string, logs OK
 * or FALLA, and collects the names of failing checks. The three reference hashes form a chain:
 * case 2 takes case 1's hash as its previous hash, and case 3 takes case 2's, so a wrong constant
 * early on also corrupts the input of the next case.
 */
namespace SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu.Pruebas;

/// <summary>
/// Comprueba <see cref="VerifactuHuella"/> contra los tres ejemplos del
/// apartado 8.1 de «Datos concretos del sistema VERI*FACTU» (v0.1.2).
/// </summary>
public static class VerifactuHuellaTests
{
    // Ejemplos 1, 2 y 3 del apartado 8.1 del documento.
    private const string HuellaCaso1 = "3C464DAF61ACB827C65FDA19F352A4E3BDC2C640E9E9FC4CC058073F38F12F60";
    private const string HuellaCaso2 = "F7B94CFD8924EDFF273501B01EE5153E4CE8F259766F88CF6ACB8935802A2B97";
    private const string HuellaCaso3 = "177547C0D57AC74748561D054A9CEC14B4C4EA23D1BEFD6F2E69E3A388F90C68";

    /// <summary>Ejecuta las comprobaciones y devuelve si han pasado todas.</summary>
    public static bool Ejecutar(Action<string>? log = null)
    {
        // With no sink passed in, messages go to the console, so a caller can send the output
        // somewhere else instead.
        log ??= Console.WriteLine;
        var fallos = new List<string>();

        // Argument order is (name, obtained, expected). The ordinal comparison is case-sensitive,
        // so a lowercase hex digest would fail against the uppercase constants.
        void Comprobar(string nombre, string obtenido, string esperado)
        {
            var ok = string.Equals(obtenido, esperado, StringComparison.Ordinal);
            log((ok ? "  OK   " : "  FALLA") + "  " + nombre);
            if (!ok)
            {
                log("         esperado: " + esperado);
                log("         obtenido: " + obtenido);
                fallos.Add(nombre);
            }
        }

        log("Pruebas de VerifactuHuella contra los ejemplos oficiales de la AEAT (v0.1.2)");
        log("");

        // ---- Los tres ejemplos del apartado 8.1 -------------------------------

        Comprobar("Caso 1 - cadena de entrada",
            VerifactuHuella.CadenaAlta("89890001K", "12345678/G33", "01-01-2024", "F1", "12.35", "123.45", null, "2024-01-01T19:20:30+01:00"),
            "IDEmisorFactura=89890001K&NumSerieFactura=12345678/G33&FechaExpedicionFactura=01-01-2024&" +
            "TipoFactura=F1&CuotaTotal=12.35&ImporteTotal=123.45&Huella=&FechaHoraHusoGenRegistro=2024-01-01T19:20:30+01:00");

        // This is the first record of a chain, so the previous hash is null, which the chain
        // string above renders as an empty "Huella=" field.
        Comprobar("Caso 1 - huella (primer registro, alta)",
            VerifactuHuella.HuellaAlta("89890001K", "12345678/G33", "01-01-2024", "F1", "12.35", "123.45", null, "2024-01-01T19:20:30+01:00"),
            HuellaCaso1);

        Comprobar("Caso 2 - huella (alta encadenada)",
            VerifactuHuella.HuellaAlta("89890001K", "12345679/G34", "01-01-2024", "F1", "12.35", "123.45", HuellaCaso1, "2024-01-01T19:20:35+01:00"),
            HuellaCaso2);

        // A cancellation takes no invoice type or amounts. It reuses case 2's serial and date and
        // chains onto HuellaCaso2.
        Comprobar("Caso 3 - huella (anulación encadenada)",
            VerifactuHuella.HuellaAnulacion("89890001K", "12345679/G34", "01-01-2024", HuellaCaso2, "2024-01-01T19:20:40+01:00"),
            HuellaCaso3);

        // ---- Reglas de normalización que no están en los ejemplos -------------

        Comprobar("Trim: espacios al inicio y al final se eliminan",
            VerifactuHuella.HuellaAlta("  89890001K ", " 12345678 / G33 ", "01-01-2024", "F1", "12.35", "123.45", null, "2024-01-01T19:20:30+01:00"),
            VerifactuHuella.HuellaAlta("89890001K", "12345678 / G33", "01-01-2024", "F1", "12.35", "123.45", null, "2024-01-01T19:20:30+01:00"));

        // Passing "" or null as the previous hash must give the same string, so a first record
        // stored with an empty hash hashes like one with none.
        Comprobar("Campo vacío y campo nulo producen la misma cadena",
            VerifactuHuella.CadenaAlta("A", "B", "01-01-2024", "F1", "1.00", "1.00", "", "2024-01-01T00:00:00+01:00"),
            VerifactuHuella.CadenaAlta("A", "B", "01-01-2024", "F1", "1.00", "1.00", null, "2024-01-01T00:00:00+01:00"));

        // The length is compared as text so the string-only Comprobar can be reused; 64 hex
        // characters encode a 32-byte SHA-256 digest.
        Comprobar("La salida mide 64 caracteres",
            VerifactuHuella.Sha256Hex("cualquier cosa").Length.ToString(), "64");

        Comprobar("La salida va en mayúsculas",
            VerifactuHuella.Sha256Hex("cualquier cosa"),
            VerifactuHuella.Sha256Hex("cualquier cosa").ToUpperInvariant());

        // The expected digest is fixed, so any change in how the text becomes bytes before hashing
        // changes the result and fails here.
        Comprobar("UTF-8: los acentos cuentan como 2 bytes",
            VerifactuHuella.Sha256Hex("á"),
            "FB9778719D93551B1C88DF5F1AB229F83EA30AF112FC51017C9F0A383DCF6CB3");

        // ---- Formatos ---------------------------------------------------------

        Comprobar("FormatearImporte usa punto y dos decimales",
            VerifactuHuella.FormatearImporte(123.4m), "123.40");
        Comprobar("FormatearFecha usa dd-MM-yyyy",
            VerifactuHuella.FormatearFecha(new DateTime(2024, 1, 1)), "01-01-2024");
        Comprobar("FormatearFechaHoraHuso conserva el huso",
            VerifactuHuella.FormatearFechaHoraHuso(new DateTimeOffset(2024, 1, 1, 19, 20, 30, TimeSpan.FromHours(1))),
            "2024-01-01T19:20:30+01:00");

        log("");
        if (fallos.Count == 0)
        {
            log("TODAS LAS COMPROBACIONES CORRECTAS");
            return true;
        }

        log("FALLOS: " + string.Join(", ", fallos));
        return false;
    }
}
