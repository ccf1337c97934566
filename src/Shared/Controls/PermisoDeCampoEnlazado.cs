/*
 * Decides whether a bound field may be edited by reading the object's IsEnEdicion bool property
 * through reflection, with an outside lock taking precedence over a force-editable flag.
 */
using System.Reflection;

namespace SolvaDor.Shared.Controls;

public static class PermisoDeCampoEnlazado
{
    public static bool? EstadoDeEdicion(object ficha)
    {
        if (ficha == null)
        {
            return null;
        }

        PropertyInfo propiedad = ficha.GetType().GetProperty(
            "IsEnEdicion",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        // Only a property typed exactly bool counts, so a bool? property gives null.
        if (propiedad == null || propiedad.PropertyType != typeof(bool))
        {
            return null;
        }

        return propiedad.GetValue(ficha) as bool?;
    }

    public static bool SePuedeTocar(bool forzadoSiempreEditable, bool bloqueadoDesdeFuera, object ficha)
    {
        if (bloqueadoDesdeFuera)
        {
            return false;
        }

        if (forzadoSiempreEditable)
        {
            return true;
        }

        bool? estado = EstadoDeEdicion(ficha);
        // Null (no object or no matching property) counts as editable, so only an explicit false
        // blocks editing.
        return estado != false;
    }
}
