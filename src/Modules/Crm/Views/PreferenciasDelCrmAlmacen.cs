using System.IO;
using System.Text.Json;

namespace SolvaDor.Modules.Crm.Views;

/// <summary>
/// Las preferencias del CRM de este puesto (si sale el aviso al arrancar), en un fichero JSON de
/// la carpeta de datos del usuario. Si no se puede leer, vale lo de fábrica.
/// </summary>
public static class PreferenciasDelCrmAlmacen
{
    private sealed class Preferencias
    {
        public bool SaleElAvisoAlArrancar { get; set; } = true;
        public double ZoomDelTablero { get; set; } = global::SolvaDor.Shared.Crm.ReglasZoomDelTablero.DeEntrada;
    }

    internal static string Ruta { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SolvaDor", "crm_preferencias.json");

    public static bool SaleElAvisoAlArrancar() => Leer().SaleElAvisoAlArrancar;

    public static void GuardarSiSaleElAviso(bool sale)
    {
        var p = Leer();
        p.SaleElAvisoAlArrancar = sale;
        Escribir(p);
    }

    internal static double ZoomDelTablero() => Leer().ZoomDelTablero;

    internal static void GuardarZoomDelTablero(double zoom)
    {
        var p = Leer();
        p.ZoomDelTablero = zoom;
        Escribir(p);
    }

    private static Preferencias Leer()
    {
        try
        {
            if (File.Exists(Ruta)) return JsonSerializer.Deserialize<Preferencias>(File.ReadAllText(Ruta)) ?? new Preferencias();
        }
        catch (Exception) { /* un fichero roto vale lo de fábrica */ }
        return new Preferencias();
    }

    private static void Escribir(Preferencias p)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Ruta)!);
            File.WriteAllText(Ruta, JsonSerializer.Serialize(p));
        }
        catch (Exception) { /* sin poder guardar, se vuelve a preguntar la próxima vez */ }
    }
}

/// <summary>El zoom del tablero Kanban de este puesto, guardado con las demás preferencias del CRM.</summary>
public static class ZoomDelTableroAlmacen
{
    public static double Leer() => global::SolvaDor.Shared.Crm.ReglasZoomDelTablero.Acotar(PreferenciasDelCrmAlmacen.ZoomDelTablero());

    public static void Guardar(double zoom) => PreferenciasDelCrmAlmacen.GuardarZoomDelTablero(zoom);
}
