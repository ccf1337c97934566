using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu;

/// <summary>
/// El testigo de la cadena de huellas, guardado FUERA de la base de datos.
///
/// Guarda el PUNTO donde se ha quedado la cadena —el número de orden y la huella del último
/// registro— y cuánto numera cada serie. Si la cadena retrocede o se reescribe, se ve al
/// compararla con el testigo.
///
/// El fichero es chiquito y se escribe aparte, así que copiar y restaurar la base de datos no
/// lo toca. Está dentro de la carpeta de la aplicación, con un nombre hecho de la instalación,
/// el NIF y el entorno.
/// </summary>
public sealed class TestigoGuardado
{
    public TestigoGuardado()
    {
    }

    /// <summary>Sin testigo: empresa nueva, o un fichero dañado.</summary>
    public static TestigoGuardado Vacio { get; } = new();

    public int Orden { get; init; }
    public string Huella { get; init; } = "";

    /// <summary>Las series y el último número de cada una.</summary>
    public IReadOnlyList<SerieTestigo> Series { get; init; } = Array.Empty<SerieTestigo>();

    /// <summary>
    /// Either a missing order or a missing hash makes the witness count as absent, the same rule
    /// Comparar uses.
    /// </summary>
    public bool EstaVacio => Orden <= 0 || Huella.Length == 0;

    public string Texto()
    {
        var sb = new StringBuilder();
        // The format is the first line "orden|huella", then one "S|seccion|letra|anio|ultimo" line
        // per series. A '|' or a line break inside a field would break reading it back.
        sb.Append(Orden.ToString(CultureInfo.InvariantCulture)).Append('|').Append(Huella.Trim());
        foreach (var s in Series)
            sb.Append('\n').Append("S|").Append(s.Seccion).Append('|').Append(s.Letra).Append('|')
              .Append(s.Anio.ToString(CultureInfo.InvariantCulture)).Append('|').Append(s.Ultimo.ToString(CultureInfo.InvariantCulture));
        return sb.ToString();
    }

    public static TestigoGuardado Desde(string texto)
    {
        // Split always returns at least one element, so an empty text reaches the parse below and
        // comes back as Vacio.
        string[] renglones = (texto ?? "").Replace("\r", "").Split('\n');
        if (renglones.Length == 0) return Vacio;

        string[] campos = renglones[0].Split('|');
        int orden;
        // A first line that cannot be read voids the whole witness, series included, so a damaged
        // file looks like a new company rather than an alarm.
        if (campos.Length < 2 || !int.TryParse(campos[0].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out orden))
            return Vacio;

        var series = new List<SerieTestigo>();
        foreach (string renglon in renglones.Skip(1))
        {
            string[] f = renglon.Split('|');
            // Series lines that are malformed are dropped one by one without failing the rest.
            if (f.Length >= 5 && f[0] == "S"
                && int.TryParse(f[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out int anio)
                && int.TryParse(f[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out int ultimo))
                series.Add(new SerieTestigo(f[1].Trim(), f[2].Trim(), anio, ultimo));
        }

        return new TestigoGuardado { Orden = orden, Huella = campos[1].Trim(), Series = series };
    }
}

/// <summary>Cuánto numera una serie al fijar el testigo.</summary>
public sealed record SerieTestigo(string Seccion, string Letra, int Anio, int Ultimo);

/// <summary>
/// El estado de la cadena frente a su último testigo.
///
/// No consulta la AEAT: solo compara la cadena con el testigo guardado.
/// </summary>
public sealed class ResultadoTestigoCadena
{
    public EstadoTestigoCadena Estado { get; init; }

    /// <summary>El número de orden con el que se fijó el testigo (0 si no hay).</summary>
    public int OrdenTestigo { get; init; }

    /// <summary>El número de orden que hay ahora.</summary>
    public int OrdenActual { get; init; }

    public string HuellaTestigo { get; init; } = "";
    public string HuellaActual { get; init; } = "";

    /// <summary>
    /// Only going backwards or being rewritten raises an alarm; SinTestigo and Bien never block
    /// anything.
    /// </summary>
    public bool EsAlarma => Estado is EstadoTestigoCadena.Retrocedida or EstadoTestigoCadena.Reescrita;

    /// <summary>Si toca fijar el testigo a lo que hay (sin testigo aún, o la cadena está bien).</summary>
    public bool HayQueGuardar => Estado is EstadoTestigoCadena.SinTestigo or EstadoTestigoCadena.Bien;

    public string Titulo => Estado switch
    {
        EstadoTestigoCadena.Retrocedida => "LA CADENA DE VERI*FACTU HA RETROCEDIDO",
        EstadoTestigoCadena.Reescrita => "LA CADENA DE VERI*FACTU SE HA REESCRITO",
        _ => "",
    };

    public string Explicacion()
    {
        if (!EsAlarma) return "";

        var sb = new System.Collections.Generic.List<string> { Titulo, "" };

        if (Estado == EstadoTestigoCadena.Retrocedida)
        {
            sb.Add($"La última vez que este programa miró, la cadena iba por el registro nº {OrdenTestigo}. Ahora va por el "
                   + $"nº {OrdenActual}. Han desaparecido {OrdenTestigo - OrdenActual} registro(s).");
            sb.Add("");
            sb.Add("Casi siempre esto significa una cosa: SE HA RESTAURADO UNA COPIA DE SEGURIDAD de la base de datos, o se ha puesto en su sitio una copia más antigua traída de otro ordenador.");
        }
        else
        {
            sb.Add($"La última vez que este programa miró, la cadena iba por el registro nº {OrdenTestigo}. Ese registro YA NO ES "
                   + $"EL MISMO (o ya no está): su huella ha cambiado. Ahora la cadena va por el nº {OrdenActual}.");
            sb.Add("");
            sb.Add($"El registro nº {OrdenTestigo} tenía la huella   {Corta(HuellaTestigo)}");
            sb.Add("");
            sb.Add("Eso significa que los registros se han sustituido por otros distintos: una copia de seguridad restaurada sobre la que se ha seguido facturando, o una base de datos de otro sitio (por ejemplo, una copia de esta misma empresa dada de alta como otra).");
        }

        sb.Add("");
        sb.Add("POR QUÉ ES GRAVE. Los registros que faltan YA ESTÁN EN LA AEAT. Si sigues facturando desde aquí, las facturas nuevas se van a encadenar a un registro del que la AEAT ya tiene otro colgando: la cadena se parte en dos (eso es una «bifurcación»), y los números de factura que ya se usaron se volverán a repartir a facturas distintas de las que la AEAT tiene con esos números.");
        sb.Add("");
        sb.Add("Y ojo con esto, que es lo que más despista: «Comprobar la cadena» te va a salir VERDE. Esa comprobación mira que los registros que hay aquí encajen entre sí, y encajan perfectamente. Lo que no puede ver es los que faltan, porque no están.");
        sb.Add("");
        sb.Add("En el entorno de PRODUCCIÓN el programa NO DEJA emitir facturas, ni anular ni subsanar registros, mientras esto no se resuelva (5/11). En Pruebas solo avisa.");
        sb.Add("");
        sb.Add("QUÉ HACER, por orden:");
        sb.Add("• Busca la base de datos buena —la que tiene todos los registros— y ponla en su sitio. Es el arreglo de verdad: en cuanto el programa la vea, el aviso se va solo.");
        sb.Add("• Si esa base de datos ya no existe, en Ver registros → «Seguir con esta base de datos…»: los números oficiales nuevos irán DETRÁS de los que ya se usaron (ninguno se repite) y queda apuntado en la Vitácora. Los registros que se perdieron aquí siguen en la AEAT; el siguiente que salga se encadenará al último que hay aquí, y eso es justo lo que queda apuntado.");
        sb.Add("• En Pruebas, si SABES que esto es normal (has restaurado a propósito una copia de PRUEBAS), el mismo botón vuelve a fijar el testigo y quita el aviso.");

        return string.Join(Environment.NewLine, sb);
    }

    private static string Corta(string huella)
        => huella.Length > 16 ? huella[..16] + "…" : huella;
}

public static class TestigoCadenaVerifactu
{
    public const string NombreCarpeta = "testigos_verifactu";

    /// <summary>
    /// Compara el testigo de antes con lo que hay ahora.
    ///
    /// <paramref name="huellaActualEnElOrdenDelTestigo"/> es la huella del registro que hoy
    /// ocupa el número del testigo. Hacen falta las dos cosas —el número y la huella— porque
    /// el número solo no basta: una copia de otra base de datos puede llevar los mismos
    /// números con huellas distintas.
    /// </summary>
    public static ResultadoTestigoCadena Comparar(
        int ordenTestigo, string huellaTestigo,
        int ordenActual, string huellaActual,
        string huellaActualEnElOrdenDelTestigo)
    {
        string h1 = (huellaTestigo ?? "").Trim();
        string h2 = (huellaActual ?? "").Trim();
        string h3 = (huellaActualEnElOrdenDelTestigo ?? "").Trim();

        var r = new ResultadoTestigoCadena
        {
            OrdenTestigo = ordenTestigo,
            OrdenActual = ordenActual,
            HuellaTestigo = h1,
            HuellaActual = h2,
        };

        // The checks run in order. A missing witness wins first, then going backwards, and only
        // then the hash. When the current order is lower, the witness's position may not exist
        // anymore, so its hash is not compared.
        if (ordenTestigo <= 0 || h1.Length == 0) return Con(r, EstadoTestigoCadena.SinTestigo);
        if (ordenActual < ordenTestigo) return Con(r, EstadoTestigoCadena.Retrocedida);
        // Case is ignored because the same hash can be written in upper or lower case. A missing
        // hash at that position (empty h3) also counts as rewritten.
        if (!string.Equals(h1, h3, StringComparison.OrdinalIgnoreCase)) return Con(r, EstadoTestigoCadena.Reescrita);
        // Advancing past the witness with the same hash at its position is Bien, so the caller
        // saves the witness again at the new point.
        return Con(r, EstadoTestigoCadena.Bien);
    }

    /// <summary>
    /// The result has init-only properties, so a copy is built with the state set instead of
    /// changing the object.
    /// </summary>
    private static ResultadoTestigoCadena Con(ResultadoTestigoCadena r, EstadoTestigoCadena estado) => new()
    {
        Estado = estado,
        OrdenTestigo = r.OrdenTestigo,
        OrdenActual = r.OrdenActual,
        HuellaTestigo = r.HuellaTestigo,
        HuellaActual = r.HuellaActual,
    };

    // ─────────── El fichero ───────────

    public static string NombreFichero(string instalacion, string nif, string entorno)
        => Limpiar(instalacion) + "_" + Limpiar(nif) + "_" + Limpiar(entorno) + ".txt";

    /// <summary>
    /// The folder lives next to the executable, outside the database, so restoring the database
    /// leaves it untouched. The application folder must be writable.
    /// </summary>
    public static string Carpeta()
        => Path.Combine(AppContext.BaseDirectory, NombreCarpeta);

    public static string Ruta(string instalacion, string nif, string entorno)
        => Path.Combine(Carpeta(), NombreFichero(instalacion, nif, entorno));

    public static TestigoGuardado Leer(string instalacion, string nif, string entorno)
    {
        try
        {
            string ruta = Ruta(instalacion, nif, entorno);
            // A read error is treated like a missing file (Vacio), which means SinTestigo and no
            // alarm.
            return File.Exists(ruta) ? TestigoGuardado.Desde(File.ReadAllText(ruta, Encoding.UTF8)) : TestigoGuardado.Vacio;
        }
        catch (Exception)
        {
            return TestigoGuardado.Vacio;
        }
    }

    public static bool Guardar(string instalacion, string nif, string entorno, TestigoGuardado testigo)
    {
        try
        {
            // An empty witness is never written. That way an existing file is not overwritten with
            // order 0.
            if (testigo is null || testigo.Orden <= 0) return false;

            Directory.CreateDirectory(Carpeta());
            // WriteAllText replaces the whole file. The file is named per installation, NIF and
            // environment, so Pruebas and Producción never share a witness.
            File.WriteAllText(Ruta(instalacion, nif, entorno), testigo.Texto(), Encoding.UTF8);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static string Limpiar(string texto)
    {
        // Only letters and digits are kept, at most 40 of them, and "SIN" stands in for an empty
        // part. Different inputs can therefore map to the same file; for example, "B-12.345" and
        // "B12345" both give "B12345".
        string limpio = new((texto ?? "").Trim().ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
        return limpio.Length == 0 ? "SIN" : limpio.Length <= 40 ? limpio : limpio[..40];
    }
}
