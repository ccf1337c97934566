namespace SolvaDor.Shared.Datos;

using System.Globalization;

/// <summary>
/// El periodo de vacaciones de un técnico, como texto de día y mes.
///
/// No son fechas de verdad: son un día y un mes que valen para cualquier año,
/// y se guardan como «dd/MM». Vacíos los dos extremos quiere decir que no tiene
/// periodo de vacaciones; un periodo a medias no es válido.
/// </summary>
public static partial class ReglasVacacionesDelTercero
{
    /// <summary>
    /// Mes y día de un texto «dd/MM», «dd-MM» o «dd.MM», con o sin año detrás
    /// (que solo se comprueba que sea un número). Null si no es un día posible;
    /// el 29 de febrero vale.
    /// </summary>
    public static (int Mes, int Dia)? MesYDia(string? texto)
    {
        string t = (texto ?? "").Trim();
        if (t.Length == 0) return null;

        // The three separators can be mixed: "05/08-2024" is also split into three parts.
        string[] partes = t.Split('/', '-', '.');
        if (partes.Length is < 2 or > 3) return null;
        // NumberStyles.None does not allow a sign or spaces, so "-5" or " 5" inside a part make
        // the date invalid.
        if (!int.TryParse(partes[0], NumberStyles.None, CultureInfo.InvariantCulture, out int dia)) return null;
        if (!int.TryParse(partes[1], NumberStyles.None, CultureInfo.InvariantCulture, out int mes)) return null;
        // The year is not used; it only has to be a number.
        if (partes.Length == 3 && !int.TryParse(partes[2], NumberStyles.None, CultureInfo.InvariantCulture, out _)) return null;

        if (mes is < 1 or > 12) return null;
        // 2000 was a leap year, so 29/02 is accepted for any year.
        if (dia < 1 || dia > DateTime.DaysInMonth(2000, mes)) return null;

        return (mes, dia);
    }

    /// <summary>
    /// Lo que se GUARDA a partir de lo que se ha tecleado: «dd/MM» con dos
    /// cifras cada uno, o vacío si no es un día posible.
    /// </summary>
    public static string ComoSeGuarda(string? texto)
    {
        if (MesYDia(texto) is not { } md) return "";
        return md.Dia.ToString("00", CultureInfo.InvariantCulture) + "/" +
               md.Mes.ToString("00", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Un extremo vale si está vacío (sin vacaciones) o es un día posible.
    /// </summary>
    public static bool EsValida(string? texto) =>
        string.IsNullOrWhiteSpace(texto) || MesYDia(texto) is not null;

    /// <summary>
    /// El periodo vale si los dos extremos son válidos y están los dos
    /// rellenos o los dos vacíos.
    /// </summary>
    public static bool ElPeriodoEsValido(string? inicio, string? fin)
    {
        return EsValida(inicio) && EsValida(fin)
               && string.IsNullOrWhiteSpace(inicio) == string.IsNullOrWhiteSpace(fin);
    }
}
