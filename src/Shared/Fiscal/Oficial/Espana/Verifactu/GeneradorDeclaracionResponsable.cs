/*
 * Builds the producer's declaration for this invoicing program as plain text, along with the list
 * of data still missing before it can be published. Construir checks seven values and records each
 * one that is empty or still carries the fill-in marker. It then writes all six sections whatever
 * that check found. Actual feeds Construir the current producer data and the system's name, id and
 * version. AvisoIncompleta turns the missing list into a warning, joining its items with Unir.
 */
using System.Text;

namespace SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu;

/// <summary>
/// DECLARACIÓN RESPONSABLE del PRODUCTOR del sistema informático de facturación, para
/// DorneMex. Art. 13 del RD 1007/2023 y art. 15 de la Orden HAC/1177/2024.
///
/// La firma el PRODUCTOR del programa, no el cliente. Los datos del productor llegan de
/// DatosProductorSif; lo que falte (vacío o «POR RELLENAR») se devuelve en QueFalta.
/// </summary>
public static class GeneradorDeclaracionResponsable
{
    /// <summary>
    /// These four texts are copied as they stand into sections 1 and 2 of every declaration, so
    /// editing them changes what gets published. AdmiteVariosObligados reaches the text only
    /// through Actual, because the admiteVariosObligados parameter of Construir defaults to false.
    /// </summary>
    public const string Tipologia = "Programa de gestión empresarial (ERP) de instalación local, con módulo de facturación integrado.";
    public const string Composicion = "Aplicación de escritorio única, desarrollada en C# sobre .NET 10 y Avalonia UI, que funciona en Windows y en Linux. Los datos residen en una base de datos Microsoft Access (.accdb) o PostgreSQL, a elección del usuario. No hay componentes de terceros que intervengan en la generación, el encadenamiento ni la remisión de los registros de facturación.";
    public const string Funcionalidades = "Emisión de facturas completas y rectificativas; generación del registro de facturación de ALTA de cada factura, encadenado con el anterior mediante huella SHA-256; generación de los registros de ANULACIÓN y de SUBSANACIÓN; remisión inmediata de todos ellos a la Agencia Tributaria por servicio web con certificado electrónico cualificado; e impresión del código QR tributario en la factura.";
    public const string CaracteristicasInstalacion = "Instalación local en el equipo del usuario. Puede trabajar en monopuesto o en red local con varios puestos contra una misma base de datos. Requiere conexión a Internet para la remisión de los registros a la Agencia Tributaria y un certificado electrónico cualificado del obligado a expedir facturas instalado en el equipo.";
    public const bool AdmiteVariosObligados = true;

    /// <summary>
    /// Compone el texto de la declaración y la lista de datos que faltan para poder
    /// publicarla.
    /// </summary>
    public static DeclaracionResponsable Construir(
        DatosProductorSif productor,
        string nombreSistema, string idSistema, string version,
        DateTime fecha,
        bool soloVerifactu = true, bool admiteVariosObligados = false)
    {
        // Sin datos del productor el texto sale igual, y la lista dice lo que falta.
        productor ??= new DatosProductorSif();
        var falta = new List<string>();
        // This local check adds to falta, so the order of the calls below sets the order of the
        // missing list and of the sentence Unir builds from it.
        void Comprobar(string valor, string queEs)
        {
            // A value counts as missing if it is null or blank, or if it contains the exact marker
            // anywhere, guillemets included, since the check is ordinal. For example, "Calle «POR
            // RELLENAR» 3" is still reported as missing.
            if (string.IsNullOrWhiteSpace(valor) || valor.Contains("«POR RELLENAR»", StringComparison.Ordinal))
                falta.Add(queEs);
        }
        // These checks never stop the text from being built. A null value concatenated with +
        // prints as nothing, so a missing field shows up as a label followed by a blank.
        Comprobar(productor.NombreRazon, "el nombre o razón social del productor");
        Comprobar(productor.Nif, "el NIF del productor");
        Comprobar(productor.Domicilio, "el domicilio del productor");
        Comprobar(productor.LugarFirma, "el lugar donde se firma la declaración");
        Comprobar(nombreSistema, "el nombre del sistema informático");
        Comprobar(idSistema, "el código identificador del sistema");
        Comprobar(version, "la versión del sistema");

        // The two flags appear in section 4 only as SÍ or NO.
        string solo = soloVerifactu ? "SÍ" : "NO";
        string varios = admiteVariosObligados ? "SÍ" : "NO";

        // The date is always formatted with the Spanish culture, whatever the machine's culture
        // is. It gives the day without a leading zero, the month name spelled out, and a
        // four-digit year, and the time of day is ignored.
        var f = fecha.ToString("d 'de' MMMM 'de' yyyy", System.Globalization.CultureInfo.GetCultureInfo("es-ES"));
        var sb = new StringBuilder();

        // AppendLine ends each line with Environment.NewLine, so the line endings follow the
        // system the program runs on.
        sb.AppendLine("DECLARACIÓN RESPONSABLE DEL PRODUCTOR DEL SISTEMA INFORMÁTICO DE FACTURACIÓN");
        sb.AppendLine();
        sb.AppendLine("Emitida al amparo del artículo 13 del Reglamento aprobado por el Real Decreto 1007/2023,");
        sb.AppendLine("de 5 de diciembre, y del artículo 15 de la Orden HAC/1177/2024, de 17 de octubre.");
        sb.AppendLine();
        sb.AppendLine("1. IDENTIFICACIÓN DEL SISTEMA INFORMÁTICO DE FACTURACIÓN");
        sb.AppendLine();
        // Values are written exactly as received, with no trimming, so stray spaces carry through
        // into the declaration.
        sb.AppendLine("   Nombre .................. " + nombreSistema);
        sb.AppendLine("   Código identificador .... " + idSistema);
        sb.AppendLine("   Versión ................. " + version);
        sb.AppendLine();
        sb.AppendLine("   Tipología: " + Tipologia);
        sb.AppendLine();
        sb.AppendLine("   Composición: " + Composicion);
        sb.AppendLine();
        sb.AppendLine("   Funcionalidades: " + Funcionalidades);
        sb.AppendLine();
        sb.AppendLine("2. CARACTERÍSTICAS DE LA INSTALACIÓN");
        sb.AppendLine();
        sb.AppendLine("   " + CaracteristicasInstalacion);
        sb.AppendLine();
        sb.AppendLine("3. PRODUCTOR DEL SISTEMA");
        sb.AppendLine();
        sb.AppendLine("   Nombre o razón social ... " + productor.NombreRazon);
        // "NIF" plus a space and 21 dots is 25 characters, the same width as "Nombre o razón
        // social ..." and "Nombre" plus its dots. This makes every value in sections 1 and 3 start
        // in the same column.
        sb.AppendLine("   NIF " + new string('.', 21) + " " + productor.Nif);
        sb.AppendLine("   Domicilio ............... " + productor.Domicilio);
        sb.AppendLine();
        sb.AppendLine("4. CONDICIONES DE USO DEL SISTEMA");
        sb.AppendLine();
        sb.AppendLine("   ¿Puede operar únicamente como sistema VERI*FACTU? ........... " + solo);
        sb.AppendLine("   ¿Admite varios obligados tributarios simultáneamente? ....... " + varios);
        sb.AppendLine();
        sb.AppendLine("5. DECLARACIÓN");
        sb.AppendLine();
        sb.AppendLine("   El productor identificado en el apartado 3 DECLARA BAJO SU RESPONSABILIDAD que el");
        sb.AppendLine("   sistema informático de facturación identificado en el apartado 1, en la versión");
        sb.AppendLine("   indicada, cumple lo dispuesto en el artículo 29.2.j) de la Ley 58/2003, de 17 de");
        sb.AppendLine("   diciembre, General Tributaria, y en el Reglamento aprobado por el Real Decreto");
        sb.AppendLine("   1007/2023, de 5 de diciembre, así como en su normativa de desarrollo.");
        sb.AppendLine();
        sb.AppendLine("   En particular, que el sistema garantiza la integridad, conservación, accesibilidad,");
        sb.AppendLine("   legibilidad, trazabilidad e inalterabilidad de los registros de facturación que");
        sb.AppendLine("   genera, sin interpolaciones, omisiones ni alteraciones de las que no quede la");
        sb.AppendLine("   debida anotación en los propios registros.");
        sb.AppendLine();
        sb.AppendLine("6. FECHA Y LUGAR");
        sb.AppendLine();
        // LugarFirma and the formatted date close the text. An empty place still prints the line,
        // and the missing list reports it.
        sb.AppendLine("   En " + productor.LugarFirma + ", a " + f + ".");

        // The text is always complete. An empty QueFalta means all seven checked values were
        // filled in.
        return new DeclaracionResponsable { Texto = sb.ToString(), QueFalta = falta };
    }

    /// <summary>La declaración de este programa, con los datos del productor vigentes.</summary>
    public static DeclaracionResponsable Actual(DateTime fecha) =>
        Construir(DatosProductorSif.Actual, VersionSistemaInformatico.Nombre,
                  VersionSistemaInformatico.Id, VersionSistemaInformatico.Actual, fecha, true, AdmiteVariosObligados);

    /// <summary>
    /// Aviso que se enseña cuando a la declaración le faltan datos para publicarla.
    /// </summary>
    public static string AvisoIncompleta(IReadOnlyList<string> queFalta)
        => "Esta declaración NO se puede publicar todavía: falta " + Unir(queFalta)
           + ". Rellénalo en DatosProductorSif y que la revise un asesor fiscal antes de entregarla a ningún cliente.";

    private static string Unir(IReadOnlyList<string> partes)
    {
        // Joins the items the Spanish way: none gives "nada", one gives itself, and two or more
        // give commas with "y" before the last. For example, ["a", "b", "c"] gives "a, b y c", and
        // ["a", "b"] gives "a y b".
        if (partes.Count == 0) return "nada";
        if (partes.Count == 1) return partes[0];
        return string.Join(", ", partes.Take(partes.Count - 1)) + " y " + partes[partes.Count - 1];
    }
}
