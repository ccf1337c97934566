using System.Collections.Generic;

namespace SolvaDor.Modules.Seguridad.Services;

/// <summary>
/// Las reglas de qué partes de una ficha (pestañas, grupos) se ven, sin controles de por medio:
/// <see cref="PermisosDeLaFicha"/> las aplica a la ventana.
/// </summary>
public static class ReglasPermisosDeLaFicha
{
    /// <summary>Una parte de la ficha con su clave del catálogo y sus partes de dentro.</summary>
    public sealed class Parte
    {
        public string Clave { get; set; } = "";
        public bool Permitida { get; set; }
        public List<Parte> Hijos { get; } = new();
    }

    /// <summary>
    /// El nombre de control de una clave del catálogo: los puntos no valen en un nombre de control,
    /// así que van como "_" ("Clientes.Tab.Precios" → "Clientes_Tab_Precios").
    /// </summary>
    public static string NombreDelControl(string clave) => (clave ?? "").Replace('.', '_');

    /// <summary>La clave del catálogo que lleva un control por su nombre; "" si no tiene nombre.</summary>
    public static string ClaveDelNombre(string? nombre) =>
        string.IsNullOrWhiteSpace(nombre) ? "" : nombre.Replace('_', '.');

    /// <summary>
    /// Las claves que se ven: una parte se ve si está permitida y también lo está la parte en la
    /// que va.
    /// </summary>
    public static HashSet<string> LasQueSeVen(List<Parte> partes)
    {
        var visibles = new HashSet<string>(System.StringComparer.Ordinal);
        void Recorrer(IEnumerable<Parte> nivel)
        {
            foreach (var p in nivel)
            {
                if (!p.Permitida) continue;
                visibles.Add(p.Clave);
                Recorrer(p.Hijos);
            }
        }
        Recorrer(partes);
        return visibles;
    }

    /// <summary>Una clave que no está en el catálogo de la ficha siempre se ve.</summary>
    public static bool SeVe(string clave, HashSet<string> catalogadas, HashSet<string> visibles)
    {
        if (string.IsNullOrEmpty(clave) || !catalogadas.Contains(clave)) return true;
        return visibles.Contains(clave);
    }

    /// <summary>
    /// La pestaña que queda seleccionada: la seleccionada si se ve, si no la última buena que se
    /// recuerda, si no la primera que se ve; -1 si no se ve ninguna.
    /// </summary>
    public static int LaPestanaQueQueda(List<bool> vistas, int seleccionada, int recordada)
    {
        if (seleccionada >= 0 && seleccionada < vistas.Count && vistas[seleccionada]) return seleccionada;
        if (recordada >= 0 && recordada < vistas.Count && vistas[recordada]) return recordada;
        return vistas.IndexOf(true);
    }
}
