using System.IO.Compression;

namespace SolvaDor.Shared.Importacion.Lectura;

/// <summary>Punto de entrada único de lectura de hojas de cálculo (lo usa el diálogo).</summary>
public static class LectorHojaCalculo
{
    /// <summary>Extensiones que el diálogo del sistema ofrece. El .xls antiguo no tiene lector.</summary>
    public static readonly string[] ExtensionesAdmitidas = [".xlsx", ".xlsm", ".csv", ".txt"];

    /// <summary>Decide el lector por el contenido (la cabecera del fichero); la extensión
    /// solo cuenta para rechazar el .xls y para avisar de un Excel que no lo es.</summary>
    public static LibroCalculo Leer(string ruta)
    {
        if (!File.Exists(ruta))
            throw new ErrorLecturaException($"No existe el fichero «{ruta}».");

        // .xls (formato BIFF, anterior a 2007): se rechaza por extensión antes de mirar el contenido
        string extension = Path.GetExtension(ruta).ToLowerInvariant();
        // The .xls check runs before the content sniff, so an old binary workbook always gets this
        // message, even if its bytes happen to start with "PK".
        if (extension == ".xls")
            throw new ErrorLecturaException(
                "Los .xls del Excel antiguo (anterior a 2007) todavía no se pueden leer. Ábrelo en Excel o LibreOffice y guárdalo como .xlsx (Libro de Excel).");

        if (EsZip(ruta))
            return LectorXlsx.Leer(ruta);

        // We only reach this point when the file is not a ZIP. An .xlsx or .xlsm name then means a
        // damaged or encrypted file, and it must not fall through to the CSV reader.
        if (extension is ".xlsx" or ".xlsm")
            throw new ErrorLecturaException("El fichero tiene extensión de Excel pero no lo es (¿está dañado o protegido con contraseña?).");

        // Anything that is neither a ZIP nor an .xls, whatever its extension, is treated as
        // delimited text.
        return LectorCsv.Leer(ruta);
    }

    // los ZIP (y por tanto los .xlsx) empiezan por «PK»
    private static bool EsZip(string ruta)
    {
        using FileStream flujo = LectorXlsx.AbrirCompartido(ruta);
        Span<byte> cabecera = stackalloc byte[2];
        int leidos = flujo.Read(cabecera);
        // A file shorter than two bytes, including an empty one, is not a ZIP.
        return leidos == 2 && cabecera[0] == 'P' && cabecera[1] == 'K';
    }
}
