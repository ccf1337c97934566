namespace SolvaDor.Shared.Importacion.Lectura;

/// <summary>
/// Una hoja leída (de un .xlsx o de un CSV) como texto: filas de celdas, todas con el mismo
/// número de columnas (las cortas se rellenan con vacío).
/// </summary>
public sealed class HojaCalculo
{
    public HojaCalculo(string nombre, List<string[]> filas)
    {
        Nombre = nombre ?? string.Empty;
        var lista = filas ?? new List<string[]>();
        NumeroColumnas = lista.Count == 0 ? 0 : lista.Max(f => f?.Length ?? 0);
        Filas = lista.Select(f => Rellenar(f, NumeroColumnas)).ToList();
    }

    public string Nombre { get; }
    public List<string[]> Filas { get; }
    public int NumeroColumnas { get; }

    /// <summary>La celda (fila, columna) desde cero; vacío si cae fuera de la hoja.</summary>
    public string Celda(int fila, int columna) =>
        fila >= 0 && fila < Filas.Count && columna >= 0 && columna < Filas[fila].Length ? Filas[fila][columna] ?? string.Empty : string.Empty;

    /// <summary>Una fila sin ninguna celda con texto.</summary>
    public static bool FilaVacia(string[] fila) => fila is null || fila.All(string.IsNullOrWhiteSpace);

    /// <summary>La letra de la columna como en Excel, desde cero: 0 → A, 25 → Z, 26 → AA.</summary>
    public static string LetraColumna(int columna)
    {
        var letras = string.Empty;
        for (int n = columna + 1; n > 0; n = (n - 1) / 26)
            letras = (char)('A' + (n - 1) % 26) + letras;
        return letras;
    }

    private static string[] Rellenar(string[]? fila, int columnas)
    {
        var resultado = new string[columnas];
        for (int i = 0; i < columnas; i++)
            resultado[i] = fila is not null && i < fila.Length ? fila[i] ?? string.Empty : string.Empty;
        return resultado;
    }
}

/// <summary>Un libro leído: sus hojas, en orden.</summary>
public sealed class LibroCalculo
{
    public LibroCalculo(List<HojaCalculo> hojas) => Hojas = hojas ?? new List<HojaCalculo>();

    public List<HojaCalculo> Hojas { get; }
}

/// <summary>El fichero no se puede leer; el mensaje se enseña tal cual.</summary>
public sealed class ErrorLecturaException : Exception
{
    public ErrorLecturaException(string mensaje) : base(mensaje) { }
    public ErrorLecturaException(string mensaje, Exception? interna) : base(mensaje, interna) { }
}
