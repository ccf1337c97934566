using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace SolvaDor.Shared.Datos;

// Las líneas de CodigosPostales.csv, a códigos postales leídos.
//
//   · Línea que cuadra, se queda.
//   · Línea que no cuadra, se salta entera y se avisa una sola vez de cuántas han sido, con unos
//     cuantos ejemplos. Un fichero malo no perjudica a los buenos.
public static class LectorCodigosPostales
{
    // El nombre del fichero y el del recurso que va de serie dentro del programa.
    public const string NombreDelFichero = "CodigosPostales.csv";
    public const string RecursoDeSerie = "SolvaDor.Resources.Datos.CodigosPostales.csv";

    // Cuántas líneas que no cuadran se enseñan en el aviso. Solo son ejemplos: el contador sí
    // cuenta todas.
    public const int EjemplosDeLineasSaltadas = 5;

    // Cada línea trae país, código postal, localidad y provincia, o solo las tres últimas, y
    // entonces el país es ES. Las líneas vacías y las que empiezan por REM no cuentan, y una primera
    // línea de cabecera se salta.
    public static List<CodigoPostalLeido> Leer(
        IEnumerable<string> lineas, out List<string> avisos, IEnumerable<string>? provinciasValidas = null)
    {
        List<CodigoPostalLeido> resultado = new();
        List<string> saltadas = new();      // las que se han saltado, con el motivo (se enseñan unas cuantas)
        int totalSaltadas = 0;              // y cuántas son, todas (van al aviso)
        avisos = new List<string>();

        bool esLaPrimera = true;

        // Provinces are compared ignoring case and trimmed; blank entries are dropped. An empty
        // set turns the province check off, so any province whose digits match the postal code is
        // accepted.
        HashSet<string> conjuntoDeProvincias = new(
            (provinciasValidas ?? Array.Empty<string>()).Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p.Trim()),
            StringComparer.OrdinalIgnoreCase);

        // Every skipped line is counted, but only the first EjemplosDeLineasSaltadas are kept as
        // examples, so the warning stays short even on a badly broken file.
        void Saltar(string linea, string motivo)
        {
            totalSaltadas++;
            if (saltadas.Count < EjemplosDeLineasSaltadas)
                saltadas.Add($"«{linea}» ({motivo})");
        }

        // A null sequence reads as no lines, and a null line reads as empty, so both are skipped
        // without a warning.
        foreach (string linea in lineas ?? Array.Empty<string>())
        {
            string lineaActual = (linea ?? "").Trim();
            if (lineaActual.Length == 0 || lineaActual.StartsWith("REM", StringComparison.OrdinalIgnoreCase))
                continue;

            // Se parte por «;» si la línea lo trae, y si no por «,».
            string[] animales = lineaActual.Split(
                lineaActual.Contains(';') ? ';' : ',')
                .Select(c => c.Trim().Trim('"')).ToArray();

            // Si la primera línea no trae ningún código postal y sí un nombre de columna, es la
            // cabecera.
            if (esLaPrimera)
            {
                // The flag is cleared before the header test, so only the first line that has
                // content can be taken as a header; blank and REM lines before it do not use up
                // that chance.
                esLaPrimera = false;
                // A first line holding a five-digit code is always data, even if another field
                // looks like a column name.
                if (!animales.Any(EsCodigoPostal) && animales.Any(PareceNombreDeColumna))
                {
                    continue;
                }
            }

            string codPais, codPostal, ciudad, codProvincia;
            // Fields past the fourth are ignored. With three fields the country is taken to be ES,
            // so "28001;Madrid;28" reads as ES, 28001, Madrid, 28.
            if (animales.Length >= 4)
            {
                // País, código postal, localidad y provincia: el modelo.
                codPais = animales[0];
                codPostal = animales[1];
                ciudad = animales[2];
                codProvincia = animales[3];
            }
            else if (animales.Length == 3)
            {
                // Sin país: es de España.
                codPais = "ES";
                codPostal = animales[0];
                ciudad = animales[1];
                codProvincia = animales[2];
            }
            else
            {
                Saltar(lineaActual, "no trae ni tres campos");
                continue;
            }

            // A fourth column that is present but empty also means ES.
            if (codPais.Length == 0) codPais = "ES";

            if (!EsCodigoPostal(codPostal))
            {
                Saltar(lineaActual, "el código postal no son cinco cifras");
                continue;
            }
            if (ciudad.Length == 0)
            {
                Saltar(lineaActual, "se queda sin nombre de localidad");
                continue;
            }

            // Las dos primeras cifras son la provincia: si no viene, se deduce de ellas.
            // Si vienen las dos y no casan, no se decide cuál vale: se salta la línea.
            string deducida = codPostal[..2];
            if (codProvincia.Length == 0)
            {
                codProvincia = deducida;
            }
            // When the province was empty it was just set to the deduced value, so this test only
            // fails when a province was actually given and differs, as in 28001 with 08.
            if (!string.Equals(codProvincia, deducida, StringComparison.OrdinalIgnoreCase))
            {
                Saltar(lineaActual, $"dice provincia {codProvincia} y las dos primeras cifras son {deducida}");
                continue;
            }
            else if (conjuntoDeProvincias.Count > 0 && !conjuntoDeProvincias.Contains(codProvincia))
            {
                Saltar(lineaActual, $"la provincia {codProvincia} no existe");
                continue;
            }

            resultado.Add(new CodigoPostalLeido(codPais, codPostal, ciudad, codProvincia));
        }

        // One warning line for the whole file, never one per skipped line.
        if (totalSaltadas > 0)
            avisos.Add(
                $"En el fichero de códigos postales hay {totalSaltadas} línea(s) que no cuadran y se han saltado " +
                $"(no se han corregido a ojo a propósito), por ejemplo: {string.Join(" | ", saltadas)}");
        return resultado;
    }

    // Los que trae ya el programa dentro, como recurso.
    public static List<CodigoPostalLeido> CodigosPostalesDeSerie(out List<string> avisos,
        IEnumerable<string>? provinciasValidas = null)
    {
        // Leer replaces this list through out, so Leer's warnings reach the caller rather than
        // this empty list.
        avisos = new List<string>();
        try
        {
            using Stream? stream = typeof(LectorCodigosPostales).Assembly.GetManifestResourceStream(RecursoDeSerie);
            if (stream == null)
            {
                avisos.Add("No se encuentra el recurso «SolvaDor.Resources.Datos.CodigosPostales.csv» dentro del programa, " +
                           "así que no hay códigos postales de serie.");
                return new List<CodigoPostalLeido>();
            }
            using StreamReader lector = new(stream, Encoding.UTF8);
            // The reader is consumed lazily inside Leer, so it must stay open until Leer returns;
            // the using statements do that.
            return Leer(Lineas(lector), out avisos, provinciasValidas);
        }
        catch (Exception ex)
        {
            avisos.Add("No se han podido leer los códigos postales que van dentro del programa: " + ex.Message);
            return new List<CodigoPostalLeido>();
        }
    }

    // Si el campo es el nombre de una columna y no un dato. Se mira sin tildes, guiones bajos
    // ni espacios.
    public static bool PareceNombreDeColumna(string campo)
    {
        // Only uppercase acute vowels are folded, after ToUpperInvariant. "Población" and
        // "cod_postal" become POBLACION and CODPOSTAL.
        string soloMayus = (campo ?? "").Trim().ToUpperInvariant()
            .Replace("Á", "A").Replace("É", "E").Replace("Í", "I").Replace("Ó", "O").Replace("Ú", "U")
            .Replace("_", "").Replace(" ", "");
        if (soloMayus.Length == 0) return false;
        return soloMayus.Contains("PAIS", StringComparison.Ordinal)
            || soloMayus.Contains("POSTAL", StringComparison.Ordinal)
            || soloMayus.Contains("CIUDAD", StringComparison.Ordinal)
            || soloMayus.Contains("POBLACION", StringComparison.Ordinal)
            || soloMayus.Contains("MUNICIPIO", StringComparison.Ordinal)
            || soloMayus.Contains("LOCALIDAD", StringComparison.Ordinal)
            || soloMayus.Contains("PROVINCIA", StringComparison.Ordinal)
            || soloMayus == "CP";
    }

    /// <summary>
    /// char.IsDigit accepts Unicode decimal digits as well as ASCII 0-9.
    /// </summary>
    public static bool EsCodigoPostal(string valor) =>
        (valor ?? "").Length == 5 && valor.All(char.IsDigit);

    // Las líneas de un lector, una a una.
    internal static IEnumerable<string> Lineas(TextReader lector)
    {
        string? linea;
        while ((linea = lector.ReadLine()) != null) yield return linea;
    }
}
