using System.Globalization;

namespace SolvaDor.Shared.Informes;

/// <summary>
/// Reparte un <see cref="InformeParaPapel"/> en hojas A4 apaisadas (297 × 210 mm, medidas en mm
/// desde la esquina de arriba a la izquierda): título, empresa y cabecera arriba; los títulos de
/// las columnas y las filas; las notas al final; y en cada hoja el pie con su número. Si las
/// columnas no caben a lo ancho, la tabla se parte en tramos de columnas, cada uno en sus hojas.
/// </summary>
public static class MaquetaDeInforme
{
    private const double Ancho = 297, Alto = 210, Margen = 10, AltoFila = 5, AnchoMinimoColumna = 24;
    private const double LetraTitulo = 13, LetraCabecera = 8, LetraFila = 7.5;
    private const int Gris = 1;

    public static IReadOnlyList<List<DibujoDeInforme>> Maquetar(InformeParaPapel informe)
    {
        var titulos = informe.Titulos ?? Array.Empty<string>();
        var filas = informe.Filas ?? Array.Empty<FilaDePapel>();
        int columnas = Math.Max(1, Math.Max(titulos.Count, filas.Count == 0 ? 0 : filas.Max(f => f.Celdas.Count)));
        int porTramo = Math.Max(1, (int)((Ancho - 2 * Margen) / AnchoMinimoColumna));
        var tramos = new List<(int Desde, int Hasta)>();
        for (int c = 0; c < columnas; c += porTramo) tramos.Add((c, Math.Min(columnas, c + porTramo) - 1));

        var hojas = new List<(List<DibujoDeInforme> Dibujos, (int Desde, int Hasta) Tramo)>();
        foreach (var tramo in tramos)
        {
            int enTramo = tramo.Hasta - tramo.Desde + 1;
            double anchoColumna = (Ancho - 2 * Margen) / enTramo;
            List<DibujoDeInforme> hoja = null!;
            double y = 0;
            void NuevaHoja()
            {
                hoja = new List<DibujoDeInforme>();
                hojas.Add((hoja, tramo));
                y = Margen;
                Texto(hoja, informe.Titulo, Margen, y, Ancho - 2 * Margen, LetraTitulo, 0); y += 7;
                Texto(hoja, informe.Empresa, Margen, y, Ancho - 2 * Margen, LetraCabecera, Gris); y += 4.5;
                foreach (var linea in informe.Cabecera ?? Array.Empty<string>()) { Texto(hoja, linea, Margen, y, Ancho - 2 * Margen, LetraCabecera, 0); y += 4.5; }
                y += 2;
                for (int c = tramo.Desde; c <= tramo.Hasta; c++)
                    Texto(hoja, c < titulos.Count ? titulos[c] : "", Margen + (c - tramo.Desde) * anchoColumna, y, anchoColumna - 1, LetraFila, 0);
                y += AltoFila;
                hoja.Add(new DibujoDeInforme(DibujoDeInforme.Linea, "", Margen, y - 1, Ancho - Margen, y - 1, 0, 0, 0, 0, false));
            }
            NuevaHoja();
            if (filas.Count == 0) { Texto(hoja, informe.TextoSinDatos, Margen, y, Ancho - 2 * Margen, LetraFila, Gris); y += AltoFila; }
            foreach (var fila in filas)
            {
                if (y + AltoFila > Alto - Margen - 6) NuevaHoja();
                if (fila.Resaltada)
                    hoja.Add(new DibujoDeInforme(DibujoDeInforme.Cuadro, "", Margen, y - 0.5, 0, 0, Ancho - 2 * Margen, AltoFila, 0, Gris, true));
                for (int c = tramo.Desde; c <= tramo.Hasta; c++)
                    Texto(hoja, c < fila.Celdas.Count ? fila.Celdas[c] : "", Margen + (c - tramo.Desde) * anchoColumna, y, anchoColumna - 1, LetraFila, 0);
                y += AltoFila;
            }
            foreach (var nota in (informe.Notas ?? Array.Empty<string>()).Where(n => !string.IsNullOrWhiteSpace(n)))
            {
                if (y + AltoFila > Alto - Margen - 6) NuevaHoja();
                Texto(hoja, nota, Margen, y + 1, Ancho - 2 * Margen, LetraFila, 0);
                y += AltoFila;
            }
        }

        // El pie de cada hoja, ya sabiendo cuántas hay.
        for (int i = 0; i < hojas.Count; i++)
        {
            var (hoja, tramo) = hojas[i];
            double yPie = Alto - Margen - 3;
            Texto(hoja, informe.Pie, Margen, yPie, 150, LetraCabecera - 1, Gris);
            var pagina = string.Format(CultureInfo.CurrentCulture, informe.TextoPagina, i + 1, hojas.Count);
            if (tramos.Count > 1)
                pagina += "   " + string.Format(CultureInfo.CurrentCulture, informe.TextoColumnas, tramo.Desde + 1, tramo.Hasta + 1, columnas);
            Texto(hoja, pagina, Ancho - Margen - 100, yPie, 100, LetraCabecera - 1, Gris);
        }
        return hojas.Select(h => h.Dibujos).ToList();
    }

    private static void Texto(List<DibujoDeInforme> hoja, string? texto, double x, double y, double ancho, double letra, int color)
    {
        if (string.IsNullOrEmpty(texto)) return;
        hoja.Add(new DibujoDeInforme(DibujoDeInforme.Texto_, texto, x, y, x + ancho, y, ancho, letra * 0.35, letra, color, false));
    }
}
