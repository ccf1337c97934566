using System.Collections.Generic;
using System.Globalization;

namespace SolvaDor.Shared.Config;

/// El resultado de mirar si el fichero BBDD.txt viene del modelo antiguo.
public sealed class RevisionBbdd
{
    /// El fichero parece de la versión 1.0.274 o anterior, que no tenía la línea de
    /// la ruta de permisos.accdb.
    public bool PareceFormatoViejo { get; init; }

    /// El aviso ya escrito, solo cuando PareceFormatoViejo es verdadero.
    public string Aviso { get; init; } = "";

    /// Las líneas tal y como quedarían una vez arregladas. Va vacía si este no es un
    /// fichero de formato viejo.
    public IReadOnlyList<string> LineasArregladas { get; init; } = System.Array.Empty<string>();
    public bool HayAlgoQueDecir => Aviso.Length > 0;
}

/// La lógica del aviso por BBDD.txt viejo.
public static class RevisionBbddConfig
{
    /// La marca que pone CredencialProtector a toda contraseña cifrada.
    public const string PrefijoDeContrasenaCifrada = "MDB1:";

    /// Una contraseña cifrada empieza SIEMPRE por MDB1:.
    public static bool PareceUnaContrasenaCifrada(string texto)
        => !string.IsNullOrWhiteSpace(texto) && texto.Trim().StartsWith(PrefijoDeContrasenaCifrada, System.StringComparison.Ordinal);

    /// Si una línea es un número de puerto válido y solo eso, no es un servidor.
    public static bool PareceUnPuerto(string host)
    {
        if (string.IsNullOrWhiteSpace(host)) return false;
        var h = host.Trim();
        if (h.IndexOf('.') >= 0 || h.IndexOf(':') >= 0) return false;
        return int.TryParse(h, NumberStyles.None, CultureInfo.InvariantCulture, out var n) && n > 0 && n <= 65535;
    }

    /// Líneas vienen en el orden en que salen de Guardar: motor · ruta de
    /// permisos.accdb · servidor · puerto · usuario · contraseña.
    public static RevisionBbdd Revisar(IReadOnlyList<string> lineas)
    {
        if (lineas == null || lineas.Count == 0) return new RevisionBbdd();

        var línea2 = Linea(lineas, 2);
        var línea4 = Linea(lineas, 4);
        var línea5 = Linea(lineas, 5);

        // En el formato viejo todo se lee una línea más arriba: donde va el usuario
        // aparece la contraseña cifrada, y además el servidor es el puerto o falta
        // la contraseña.
        var unUsuarioDeCifrar = PareceUnaContrasenaCifrada(línea4);
        // Line 2 holding a bare port number, while line 4 holds an encrypted password, means every
        // field slid up one line.
        var unServidor = PareceUnPuerto(línea2);
        var faltaLaContrasena = string.IsNullOrWhiteSpace(línea5);
        // A line 4 that starts with MDB1: alone is not enough, because it must also come with a
        // port on line 2 or an empty line 6.
        var pareceFormatoViejo = unUsuarioDeCifrar && (unServidor || faltaLaContrasena);
        if (!pareceFormatoViejo) return new RevisionBbdd();

        // Se arregla metiendo una línea en blanco justo debajo de la del motor.
        var lineasArregladas = new List<string>
        {
            lineas[0]
        };
        // The blank line takes the place of the permisos.accdb path, which is what pushes the
        // server, port, user and password back into lines 3 to 6.
        lineasArregladas.Add(string.Empty);
        for (var indice = 1; indice < lineas.Count; indice++) lineasArregladas.Add(lineas[indice]);
        // Siempre seis: si faltaban, el arreglo propuesto las da vacías.
        while (lineasArregladas.Count < 6) lineasArregladas.Add(string.Empty);

        var aviso =
            "El fichero BBDD.txt tiene el formato ANTERIOR a la versión 1.0.275, que solo tenía cinco líneas. " +
            "Desde entonces son SEIS: la segunda es la ruta de permisos.accdb, y con PostgreSQL va vacía pero tiene que estar." + System.Environment.NewLine + System.Environment.NewLine +
            "Por eso todo se está leyendo una línea más arriba de lo que toca: ";
        var motivos = new List<string>();
        if (unServidor)
            motivos.Add("el servidor sale como «" + línea2.Trim() + "», que es un número de puerto y no una máquina");
        if (unUsuarioDeCifrar)
            motivos.Add("el usuario empieza por «" + PrefijoDeContrasenaCifrada + "», que es la marca que este programa le pone a una contraseña cifrada");
        if (faltaLaContrasena)
            motivos.Add("y no se encuentra ninguna contraseña, porque la línea 6 no existe");
        aviso +=
            string.Join("; ", motivos) + "." + System.Environment.NewLine + System.Environment.NewLine +
            "Se arregla metiendo una línea en blanco justo debajo de la primera. Así tiene que quedar:" + System.Environment.NewLine + System.Environment.NewLine +
            ComoDeberiaQuedar(lineasArregladas);
        return new RevisionBbdd
        {
            PareceFormatoViejo = true,
            Aviso = aviso,
            LineasArregladas = lineasArregladas,
        };
    }

    /// Las seis líneas numeradas, cada una con lo que tiene que llevar.
    public static string ComoDeberiaQuedar(IReadOnlyList<string> lineas)
    {
        var queLleva = new[]
        {
            "motor que abre Permisos (Access o Postgres)",
            "ruta de permisos.accdb (vacía con Postgres)",
            "servidor de PostgreSQL",
            "puerto (vacío = 5432)",
            "usuario de PostgreSQL",
            "contraseña (se guarda cifrada sola)",
        };
        var salida = new List<string>();
        for (var indice = 0; indice < 6; indice++)
        {
            var texto = Linea(lineas, indice);
            // Anything longer than 28 characters is cut to 25 plus "...", so the result is at most
            // 28 and fits the 30-wide column. For example, a 40-character path shows as 25
            // characters and "...".
            var corto = texto.Length > 28 ? texto.Substring(0, 25) + "..." : texto;
            salida.Add(string.Format(CultureInfo.InvariantCulture, "  {0}  {1,-30} ← {2}",
                indice + 1, corto.Length == 0 ? "(vacía)" : corto, queLleva[indice]));
        }
        return string.Join(System.Environment.NewLine, salida);
    }

    private static string Linea(IReadOnlyList<string> lineas, int indice)
    {
        // A missing index gives an empty string rather than throwing, so callers can ask for line
        // 5 of a file that has only four lines.
        if (lineas == null || indice < 0 || indice >= lineas.Count) return "";
        return (lineas[indice] ?? "").Trim();
    }
}
