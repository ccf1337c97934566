using System;
using System.Globalization;
using System.Linq;

namespace SolvaDor.Shared.Config;

/// <summary>
/// El servidor, el puerto, el usuario y la contraseña de la conexión a PostgreSQL escritos en
/// <c>bbdd.config</c>: los valores por defecto, la comprobación de lo escrito y las líneas
/// nuevas del fichero.
/// </summary>
public static class ConexionPostgresEnFichero {
    /// <summary>Donde está PostgreSQL cuando está en este mismo ordenador.</summary>
    public const string ServidorPorDefecto = "localhost";

    /// <summary>
    /// Same value as the default port used by BbddConfigParser.
    /// </summary>
    public const int PuertoPorDefecto = 5432;

    /// <summary>La cuenta de administración de PostgreSQL, que es la que trae de serie.</summary>
    public const string UsuarioPorDefecto = "postgres";

    /// <summary>
    /// El puerto escrito, o el que toca cuando está en blanco; <c>-1</c> si no es un puerto.
    /// </summary>
    public static int ElPuerto(string texto) {
        string dig = (texto ?? "").Trim();

        if (dig.Length == 0) return PuertoPorDefecto;

        // NumberStyles.None rejects signs, spaces and separators, so "+5432" or "5,432" give -1.
        return int.TryParse(dig, NumberStyles.None, CultureInfo.InvariantCulture, out int p) && p is >= 1 and <= 65535 ? p : -1;
    }

    /// <summary>
    /// Lo que sobra de lo escrito en la ventana, o "" si se puede guardar.
    /// "localhost" es válido a propósito: es el caso más frecuente.
    /// </summary>
    public static string PorQueNoVale(string servidor, string puerto, string usuario) {
        string srv = (servidor ?? "").Trim();

        if (srv.Length == 0) return "Falta el servidor (localhost si PostgreSQL está en este ordenador).";

        if (srv.Any(char.IsWhiteSpace)) return "El servidor no puede llevar espacios.";

        // A blank port is accepted, since ElPuerto turns it into 5432.
        if (ElPuerto(puerto) < 0) return "El puerto tiene que ser un número entre 1 y 65535 (normalmente 5432).";

        if ((usuario ?? "").Trim().Length == 0) return "Falta el usuario de PostgreSQL (normalmente postgres).";

        return "";
    }

    /// <summary>
    /// Las líneas del fichero con el servidor, el puerto, el usuario y la contraseña cambiados
    /// y lo demás tal como estaba.
    ///
    /// <para>Por líneas y no por clave, que es como se escribe este fichero en todo el
    /// programa: el motor, la ruta de permisos, el puerto, el usuario y la clave van en sus
    /// sitios, y lo que a futuro añada alguien más se queda por donde estaba.</para>
    /// </summary>
    public static string[] LasLineasNuevas(string[] actuales, string servidor, int puerto, string usuario, string contrasenaCifrada) {
        var lineas = actuales ?? Array.Empty<string>();

        // sin motor escrito en la primera línea se da por Access
        int n = Math.Max(6, lineas.Length);
        var salida = new string[n];

        for (int i = 0; i < n; i++) salida[i] = i < lineas.Length ? lineas[i] : "";

        // A blank engine line is set to Postgres so the saved connection is the one used; an
        // existing engine value is kept as it is.
        if (salida[0].Trim().Length == 0) salida[0] = "Postgres";
        // servidor and usuario must not be null: Trim is called on them directly here.
        salida[2] = servidor.Trim();
        salida[3] = puerto.ToString(CultureInfo.InvariantCulture);
        salida[4] = usuario.Trim();
        salida[5] = contrasenaCifrada;

        return salida;
    }
}
