namespace SolvaDor.Shared.Datos;

using System.Globalization;
using SolvaDor.Shared.Models;

/// <summary>
/// Lo que hay debajo de borrar una FICHA: ponerla DE BAJA o borrarla.
///
/// Es una regla sin pantalla ni SQL, así se prueba sola y las pantallas que la
/// usan -clientes y proveedores- no pueden decidir cada una por su cuenta.
/// «Borrar» solo se ofrece cuando se puede; «Dar de baja» marca la ficha y,
/// si ya está de baja, se ofrece «Deshacer baja».
/// </summary>
public static class ReglasBajaYBorrado
{
    /// <summary>
    /// El campo de ficha que marca que está de baja.
    /// </summary>
    public const string ColumnaBaja = "DadoDeBaja";

    /// <summary>
    /// Cuándo se dio de baja. Lo rellena el PROGRAMA — el cliente no lo teclea.
    /// </summary>
    public const string ColumnaFechaBaja = "FechaBaja";

    /// <summary>
    /// ¿Está de baja esta ficha?
    /// </summary>
    public static bool EstaDeBaja(LookupRow? fila)
    {
        // A null row counts as not cancelled, so a missing record never shows the undo option.
        return fila != null && EsVerdad(fila.GetString(ColumnaBaja));
    }

    /// <summary>
    /// Así se lee una marca de baja cuando, por como hayan dado el dato, no es
    /// exactamente un sí: un «1», un «-1», un «True» o un «Sí».
    /// </summary>
    public static bool EsVerdad(string? valor)
    {
        string t = (valor ?? "").Trim();
        if (t.Length == 0) return false;
        // bool.TryParse ignores case, so "True" and "false" are read before the number test.
        if (bool.TryParse(t, out bool b)) return b;
        // Any non-zero integer is true, including "-1". Integer style also allows a sign and
        // surrounding spaces.
        if (int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n)) return n != 0;
        // Words outside these, such as "no" or any other text, count as false.
        return t.Equals("sí", StringComparison.OrdinalIgnoreCase)
            || t.Equals("si", StringComparison.OrdinalIgnoreCase)
            || t.Equals("yes", StringComparison.OrdinalIgnoreCase)
            || t.Equals("verdadero", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Lo que se le ofrece al cliente ANTES de que escoja. «Borrar» solo si se
    /// puede; «Deshacer baja» aparece SOLO si de verdad está de baja, y si no,
    /// «Dar de baja».
    /// </summary>
    public static List<QueSeHaceConLaFicha> LoQueSeOfrece(bool sePuedeBorrar, bool estaDeBaja)
    {
        List<QueSeHaceConLaFicha> opciones = [];
        if (sePuedeBorrar) opciones.Add(QueSeHaceConLaFicha.Borrar);
        // There is always exactly one of the two cancellation options, so the list is never empty,
        // even when deleting is not allowed.
        opciones.Add(estaDeBaja ? QueSeHaceConLaFicha.DeshacerBaja : QueSeHaceConLaFicha.DarDeBaja);
        return opciones;
    }

    /// <summary>
    /// La fecha COMO SE VE — dd/MM/yyyy, sin depender de la configuración regional.
    /// </summary>
    public static string ComoSeVeLaFecha(DateTime dia)
    {
        // The invariant culture keeps the slash as the separator and the Gregorian calendar
        // whatever the machine's regional settings.
        return dia.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Qué sale en la fecha de baja al marcar o desmarcar. Sin baja, vacía; con
    /// baja, la que ya hubiera o, si no había ninguna, la de HOY.
    /// </summary>
    public static string LaFechaAlMarcar(bool deBaja, string? fechaQueHay, DateTime hoy)
    {
        if (!deBaja) return "";
        string dada = (fechaQueHay ?? "").Trim();
        // An existing date is kept as typed, so marking an already cancelled record again does not
        // move its date to today.
        return dada.Length > 0 ? dada : ComoSeVeLaFecha(hoy);
    }
}
