namespace SolvaDor.Shared.Informes;

/// <summary>
/// Una fila del informe, lo que se instala en el papel: las celdas tal cual se ven y si va
/// resaltada.
/// </summary>
public sealed record FilaDePapel(IReadOnlyList<string> Celdas, bool Resaltada = false);

/// <summary>
/// Una figura del informe, hecha de datos y nada más, para que la aplicación de escritorio
/// la instale en el papel. <paramref name="Que"/>: texto, línea o cuadro (los de
/// <see cref="DibujoDeInforme"/>).
/// </summary>
public readonly record struct DibujoDeInforme(
    string Que, string Texto, double X, double Y, double X2, double Y2,
    double W, double H, double Letra, int Color, bool Relleno)
{
    /// <summary>
    /// The trailing underscore avoids clashing with the Texto member of the record.
    /// </summary>
    public const string Texto_ = "Text";
    public const string Linea = "Line";
    public const string Cuadro = "Rect";
}

/// <summary>
/// Lo que va al papel: la tabla del informe, en el mismo orden y con el mismo texto que
/// se ve en pantalla.
/// </summary>
public sealed class InformeParaPapel
{
    /// <summary>El nombre de la empresa del informe.</summary>
    public string Empresa { get; init; } = "";
    /// <summary>Título, Cabecera y Pie llegan ya convertidos en texto, y Titulos con el nombre de cada columna.</summary>
    public string Titulo { get; init; } = "";
    public IReadOnlyList<string> Cabecera { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Titulos { get; init; } = Array.Empty<string>();
    public IReadOnlyList<FilaDePapel> Filas { get; init; } = Array.Empty<FilaDePapel>();

    /// <summary>Las notas de pie, ya en texto.</summary>
    public IReadOnlyList<string> Notas { get; init; } = Array.Empty<string>();
    public string Pie { get; init; } = "";

    /// <summary>La maqueta del pie de página: "{0}" el número de página y "{1}" el total.</summary>
    public string TextoPagina { get; init; } = "{0} / {1}";

    /// <summary>
    /// El pie en columnas cuando el informe no entra en el ancho del papel:
    /// la maqueta del rango de columnas de este tramo de página.
    /// </summary>
    public string TextoColumnas { get; init; } = "{0} - {1} / {2}";

    /// <summary>
    /// Lo que se pone cuando la búsqueda no ha traído filas.
    /// </summary>
    public string TextoSinDatos { get; init; } = "";
}
