namespace SolvaDor.Shared.Contabilidad;

/// <summary>Reglas de las plantillas de asiento (predefinidos).</summary>
public static class ReglasPlantillaDeAsiento
{
    /// <summary>Debe menos Haber de las líneas; null si la plantilla no tiene líneas.</summary>
    public static decimal? ElDescuadre(IEnumerable<LineaDeAsientoPredefinido>? lineas)
    {
        var lista = lineas?.ToList();
        if (lista is null || lista.Count == 0) return null;
        return lista.Sum(l => l.EsDebe ? l.Cantidad : -l.Cantidad);
    }
}
