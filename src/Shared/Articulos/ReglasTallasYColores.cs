namespace SolvaDor.Shared.Articulos;

/// <summary>
/// Las reglas de las tallas y los colores: el centinela <c>-</c> que se guarda cuando no hay
/// valor, lo que se enseña y la clave de cada variante.
///
/// Está en el compartido para que todos los programas que dan de alta artículos guarden tallas y
/// colores de la misma manera.
/// </summary>
public static class ReglasTallasYColores
{
    /// <summary>
    /// El valor que se deja en una talla o en un color cuando <b>no lo hay</b>, en vez de dejarlo
    /// vacío.
    /// </summary>
    public const string SinValor = "-";

    /// <summary>
    /// Clasifica un artículo: lo primero que se comprueba es si lleva lotes, y sólo después se
    /// pregunta por las tallas.
    /// </summary>
    public static ControlDeArticulo Control(bool llevaLotes, bool llevaTallas) =>
        llevaLotes ? ControlDeArticulo.Lotes
        : llevaTallas ? ControlDeArticulo.TallasYColores
        : ControlDeArticulo.Ninguno;

    /// <summary>
    /// Lo que se guarda de una talla o de un color: el código sin espacios, o <c>-</c> si viene
    /// vacío o <c>null</c>.
    /// </summary>
    public static string ParaGuardar(string? codigo)
    {
        // Null, empty and whitespace all become "-". This makes the key for no size and no colour
        // "-|-", never "|".
        var recortado = (codigo ?? string.Empty).Trim();
        return recortado.Length == 0 ? SinValor : recortado;
    }

    /// <summary>
    /// Lo que se enseña: lo que hay guardado sin el centinela, para que el cajero no tenga que
    /// verlo.
    /// </summary>
    public static string ParaEnsenar(string? guardado)
    {
        var quitado = (guardado ?? string.Empty).Trim();
        // Only an exact "-" after trimming is hidden. A code like "--" is shown as it is.
        return quitado == SinValor ? string.Empty : quitado;
    }

    /// <summary>
    /// ¿Es una variante de verdad? Lo es si lleva talla o color.
    /// </summary>
    public static bool TieneVariante(string? talla, string? color) =>
        ParaEnsenar(talla).Length > 0 || ParaEnsenar(color).Length > 0;

    /// <summary>
    /// La clave de una variante: talla y color tal como se guardan, separados por <c>|</c>.
    ///
    /// En mayúsculas y sin espacios: un código que llega en minúsculas no es una variante
    /// distinta de la que hay.
    /// </summary>
    public static string ClaveDeVariante(string? talla, string? color) =>
        (ParaGuardar(talla) + "|" + ParaGuardar(color)).ToUpperInvariant();
}
