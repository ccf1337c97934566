using SolvaDor.Shared.Importacion.Emparejado;
using SolvaDor.Shared.Importacion.Normalizacion;

namespace SolvaDor.Shared.Importacion.Lectura;

/// <summary>
/// Localiza la fila de cabecera de una hoja cuando no está arriba del todo: hojas de
/// facturación con varias filas de título por encima, exportaciones de ERP con un
/// encabezado de informe… Entre las primeras filas se elige la que más celdas reconoce
/// el catálogo (y más celdas de texto tiene) con al menos dos celdas y datos debajo.
/// Si no cuadra, se devuelve -1 y manda la fila 0, que es el comportamiento de siempre.
/// </summary>
public static class DetectorFilaTitulos
{
    /// <summary>Índice de la fila que parece cabecera, o -1 si hay que asumir la primera.</summary>
    public static int Detectar(HojaCalculo hoja, IEnumerable<string>? sinonimosConocidos = null)
    {
        // Synonyms are normalised once here, so each cell only has to be normalised on lookup.
        var sinonimos = (sinonimosConocidos ?? [])
            .Select(Normalizar.ParaComparar)
            .ToHashSet();

        int ultima = Math.Min(hoja.Filas.Count, 30);  // una cabecera está, como mucho, en la fila 30
        int mejorIndice = -1;
        double mejorPuntuacion = 0;

        for (int i = 0; i < ultima; i++)
        {
            string[] fila = hoja.Filas[i];
            if (HojaCalculo.FilaVacia(fila)) continue;

            int celdas = fila.Count(c => !string.IsNullOrWhiteSpace(c));
            // We also skip rows with fewer than two filled cells, so one-cell report titles above
            // the table can never win.
            if (celdas < 2) continue;                 // una fila con una sola celda es un título, no una cabecera

            int conocidas = fila.Count(c => sinonimos.Contains(Normalizar.ParaComparar(c)));
            int textuales = fila.Count(c => !string.IsNullOrWhiteSpace(c) && !PareceDato(c));

            // hacen falta filas con algo debajo: una cabecera sin datos no identifica nada
            bool hayDatos = i + 1 < hoja.Filas.Count && hoja.Filas.Skip(i + 1).Take(5).Any(x => !HojaCalculo.FilaVacia(x));
            if (!hayDatos) continue;

            // reconocer columnas pesa mucho; ser textual en todas ayuda a desempatar
            double puntuacion = conocidas * 10.0 + textuales + (textuales == celdas ? 2 : 0);
            // The comparison is strict, so on a tie the earlier row wins. A row scoring 0 is never
            // picked.
            if (puntuacion > mejorPuntuacion) { mejorPuntuacion = puntuacion; mejorIndice = i; }
        }

        if (mejorIndice < 0) return -1;
        // sin reconocer nada y sin parecer cabecera – no tocar
        bool reconoceAlgo = hoja.Filas[mejorIndice].Any(c => sinonimos.Contains(Normalizar.ParaComparar(c)));
        // A row that matches no synonym is still accepted if fewer than two of its cells look like
        // data.
        bool pareceCabecera = hoja.Filas[mejorIndice].Count(PareceDato) < 2;
        return reconoceAlgo || pareceCabecera ? mejorIndice : -1;
    }

    // las direcciones y los contactos suelen llevar números y siglas por medio: para una
    // fila de cabecera, esas cosas cuentan como datos
    internal static bool PareceDato(string celda)
    {
        string v = celda.Trim();
        // A blank or whitespace-only cell never counts as data.
        if (v.Length == 0) return false;
        return PatronesContenido.EsNumero(v)
            || PatronesContenido.EsCodigoPostal(v)
            || PatronesContenido.EsTelefono(v)
            || PatronesContenido.EsEmail(v)
            || PatronesContenido.EsWeb(v)
            || PatronesContenido.EsNif(v)
            || PatronesContenido.EsIban(v);
    }
}
