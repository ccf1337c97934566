/*
 * Persists each grid's column order, widths and width units under a caller-chosen key in a JSON
 * file in the user's ApplicationData\SolvaDor folder, and reapplies them. The map is read once
 * through DisenoGridAlmacen.Leer, which is given both the current and the older file path, and is
 * cached for the process. GuardarDiseno updates the cached map and rewrites the whole file.
 * AplicarDiseno only reads. Both methods write any error to debug output and swallow it.
 */
using System.Text.Json;
using Avalonia.Controls;

namespace SolvaDor.Shared.Services;

/// <summary>
/// Guarda el orden y el ancho de las columnas de los grids y los restaura al volver a abrirlos.
/// </summary>
public static class DataGridLayoutService
{
    private static readonly string CarpetaConfig = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SolvaDor");
    private static readonly string RutaArchivo = Path.Combine(CarpetaConfig, "grid_layout.json");

    /// <summary>Fichero antiguo de la disposición de las columnas.</summary>
    private static readonly string RutaArchivoAntiguo = Path.Combine(CarpetaConfig, "column_layout.json");

    /// <summary>
    /// Filled on first use and never reloaded, so changes made to the file afterwards are not seen.
    /// </summary>
    private static Dictionary<string, DisenoGrid>? _cache;

    private static Dictionary<string, DisenoGrid> Cargar() => _cache ??= DisenoGridAlmacen.Leer(RutaArchivo, RutaArchivoAntiguo);

    public static void GuardarDiseno(DataGrid grid, string claveGrid)
    {
        try
        {
            int count = grid.Columns.Count;
            if (count == 0) return;

            int[] orden = new int[count];
            double[] anchos = new double[count];
            int[] unidades = new int[count];
            for (int i = 0; i < count; i++)
            {
                var col = grid.Columns[i];
                orden[i] = col.DisplayIndex;
                var w = col.Width;
                // Las de píxeles se guardan con el ancho que pinta el grid; las demás, con su valor.
                unidades[i] = (int)w.UnitType;
                // A Star column with value 2 stores 2, while a Pixel column stores its rendered
                // ActualWidth.
                anchos[i] = w.UnitType == DataGridLengthUnitType.Pixel ? col.ActualWidth : w.Value;
            }

            var mapa = Cargar();
            // Replaces any earlier layout saved under the same key.
            mapa[claveGrid] = new DisenoGrid { Orden = orden, Anchos = anchos, Unidades = unidades };
            DisenoGridAlmacen.Escribir(RutaArchivo, mapa);
        }
        catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[GridLayout] Error al guardar: {ex.Message}"); }
    }

    public static void AplicarDiseno(DataGrid grid, string claveGrid)
    {
        try
        {
            if (!Cargar().TryGetValue(claveGrid, out var diseno) || diseno is null) return;

            int count = grid.Columns.Count;

            // Each width is also checked on its own below, so one bad entry skips only that
            // column.
            if (DisenoGridAlmacen.AnchosAplicables(diseno, count))
            {
                for (int i = 0; i < count; i++)
                {
                    int unidad = diseno.Unidades[i];
                    if (!DisenoGridAlmacen.AnchoAplicable(diseno.Anchos[i], unidad, out double ancho)) continue;

                    // Star widths come back as Star. Every other stored unit is restored as Pixel.
                    grid.Columns[i].Width = unidad == (int)DataGridLengthUnitType.Star
                        ? new DataGridLength(ancho, DataGridLengthUnitType.Star)
                        : new DataGridLength(ancho, DataGridLengthUnitType.Pixel);
                }
            }

            // Order is validated separately, so a stale order still leaves the widths already
            // applied in place.
            if (!DisenoGridAlmacen.OrdenAplicable(diseno.Orden, count)) return;

            for (int i = 0; i < count; i++)
                grid.Columns[i].DisplayIndex = diseno.Orden[i];
        }
        catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[GridLayout] Error al restaurar: {ex.Message}"); }
    }
}
