namespace SolvaDor.Shared.Informes;

/// <summary>
/// Reparte un <see cref="InformeParaPapel"/> en hojas A4 apaisadas (297 x 210 mm): arriba la
/// empresa, el título y la cabecera; los títulos de las columnas con su raya; las filas (las
/// resaltadas sobre un cuadro gris); al final las notas y el pie, y en cada hoja su número. Si las
/// columnas no caben a lo ancho se reparten en tramos, cada uno con todas sus hojas, y el pie dice
/// qué columnas lleva el tramo. Medidas en milímetros.
/// </summary>
public static class MaquetaDeInforme
{
    private const double Ancho = 297, Alto = 210, Margen = 10;
    private const double Letra = 8, AltoFila = 4.5, Separacion = 2;
    private const double FondoDelCuerpo = Alto - 18;

    public static IReadOnlyList<List<DibujoDeInforme>> Maquetar(InformeParaPapel informe)
    {
        int columnas = Math.Max(informe.Titulos.Count, informe.Filas.Select(f => f.Celdas.Count).DefaultIfEmpty(0).Max());
        double[] anchos = Enumerable.Range(0, columnas).Select(c => AnchoDeColumna(informe, c)).ToArray();

        // Tramos de columnas consecutivas que caben en el ancho útil; una columna más ancha que el
        // papel va sola.
        var tramos = new List<(int Desde, int Hasta)>();
        for (int c = 0; c < columnas;)
        {
            int desde = c;
            double usado = 0;
            while (c < columnas && (c == desde || usado + anchos[c] <= Ancho - 2 * Margen))
                usado += anchos[c++];
            tramos.Add((desde, c - 1));
        }
        if (tramos.Count == 0) tramos.Add((0, -1));

        var hojas = new List<List<DibujoDeInforme>>();
        var pieDeTramo = new List<string>();
        foreach (var (desde, hasta) in tramos)
        {
            string pieColumnas = tramos.Count > 1 ? string.Format(informe.TextoColumnas, desde + 1, hasta + 1, columnas) : "";
            List<DibujoDeInforme> hoja = NuevaHoja(informe, anchos, desde, hasta, out double y);
            hojas.Add(hoja);
            pieDeTramo.Add(pieColumnas);

            if (informe.Filas.Count == 0 && !string.IsNullOrEmpty(informe.TextoSinDatos))
            {
                hoja.Add(Texto(informe.TextoSinDatos, Margen, y));
                y += AltoFila;
            }

            foreach (FilaDePapel fila in informe.Filas)
            {
                if (y + AltoFila > FondoDelCuerpo)
                {
                    hoja = NuevaHoja(informe, anchos, desde, hasta, out y);
                    hojas.Add(hoja);
                    pieDeTramo.Add(pieColumnas);
                }
                if (fila.Resaltada)
                    hoja.Add(new DibujoDeInforme(DibujoDeInforme.Cuadro, "", Margen, y - 0.5, 0, 0,
                        Ancho - 2 * Margen, AltoFila, Letra, 0, true));
                double x = Margen;
                for (int c = desde; c <= hasta; c++)
                {
                    if (c < fila.Celdas.Count && !string.IsNullOrEmpty(fila.Celdas[c]))
                        hoja.Add(Texto(fila.Celdas[c], x, y, anchos[c]));
                    x += anchos[c];
                }
                y += AltoFila;
            }

            var finales = informe.Notas.Where(n => !string.IsNullOrEmpty(n)).ToList();
            if (!string.IsNullOrEmpty(informe.Pie)) finales.Add(informe.Pie);
            y += finales.Count > 0 ? Separacion : 0;
            foreach (string linea in finales)
            {
                if (y + AltoFila > FondoDelCuerpo)
                {
                    hoja = NuevaHoja(informe, anchos, desde, hasta, out y);
                    hojas.Add(hoja);
                    pieDeTramo.Add(pieColumnas);
                }
                hoja.Add(Texto(linea, Margen, y));
                y += AltoFila;
            }
        }

        // El número de hoja se pone al final, cuando ya se sabe cuántas hay.
        for (int i = 0; i < hojas.Count; i++)
        {
            hojas[i].Add(Texto(string.Format(informe.TextoPagina, i + 1, hojas.Count), Ancho - Margen - 40, Alto - 12, 40));
            if (pieDeTramo[i].Length > 0)
                hojas[i].Add(Texto(pieDeTramo[i], Margen, Alto - 12));
        }
        return hojas;
    }

    private static List<DibujoDeInforme> NuevaHoja(InformeParaPapel informe, double[] anchos, int desde, int hasta, out double y)
    {
        var hoja = new List<DibujoDeInforme>();
        y = Margen;
        if (!string.IsNullOrEmpty(informe.Empresa))
        {
            hoja.Add(Texto(informe.Empresa, Margen, y));
            y += AltoFila;
        }
        if (!string.IsNullOrEmpty(informe.Titulo))
        {
            hoja.Add(new DibujoDeInforme(DibujoDeInforme.Texto_, informe.Titulo, Margen, y, 0, 0, 0, 0, 12, 0, false));
            y += 7;
        }
        foreach (string linea in informe.Cabecera.Where(l => !string.IsNullOrEmpty(l)))
        {
            hoja.Add(Texto(linea, Margen, y));
            y += AltoFila;
        }
        y += Separacion;
        double x = Margen;
        for (int c = desde; c <= hasta; c++)
        {
            if (c < informe.Titulos.Count)
                hoja.Add(Texto(informe.Titulos[c], x, y, anchos[c]));
            x += anchos[c];
        }
        y += AltoFila;
        hoja.Add(new DibujoDeInforme(DibujoDeInforme.Linea, "", Margen, y - 0.5, Ancho - Margen, y - 0.5, 0, 0, Letra, 0, false));
        y += 1;
        return hoja;
    }

    /// <summary>Lo que ocupa el texto más largo de la columna, entre 12 y 120 mm.</summary>
    private static double AnchoDeColumna(InformeParaPapel informe, int c)
    {
        int largo = informe.Filas.Select(f => c < f.Celdas.Count ? (f.Celdas[c] ?? "").Length : 0)
            .Append(c < informe.Titulos.Count ? (informe.Titulos[c] ?? "").Length : 0).Max();
        // Helvetica a 8 puntos: medio punto de ancho por punto de letra, de media (1 pt = 0,3528 mm).
        return Math.Clamp(largo * Letra * 0.5 * 0.3528 + 3, 12, 120);
    }

    private static DibujoDeInforme Texto(string texto, double x, double y, double ancho = 0)
        => new(DibujoDeInforme.Texto_, texto, x, y, 0, 0, ancho, AltoFila, Letra, 0, false);
}
