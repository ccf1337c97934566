namespace SolvaDor.Shared.Clientes;

/// Lo de decidir que una ventana de direcciones de envío salió del buscador general y no de un cliente.
public static class ReglasCabeceraDeDirecciones
{
    /// Es la ventana de direcciones del BUSCADOR GENERAL si el borrador no llega con
    /// ningún cliente: entonces la que manda es la línea que el propio usuario elija,
    /// y no la de un cliente ya conocido.
    public static bool EsMantenimientoGeneral(string? codClientePadre)
        => string.IsNullOrWhiteSpace(codClientePadre);

    /// El nombre por el que se conoce cada tercero en el cabezal. En el mantenimiento
    /// general vale el de CADA tercero —que es lo que deja leer de un vistazo de qué
    /// empresa es cada domicilio—, y en las del cliente, el del cliente de siempre.
    public static string ElNombreDelRotulo(string? codClientePadre, string? nombreClientePadre, string? nombreResuelto)
    {
        // In the general maintenance the parent's name is ignored even if one is passed, and only
        // the resolved name of each third party is used.
        if (EsMantenimientoGeneral(codClientePadre)) return (nombreResuelto ?? "").Trim();
        return (nombreClientePadre ?? "").Trim();
    }

    /// La Razón Social que se propone al dar de alta una dirección: el destinatario de
    /// la propia dirección si lo hay y, si no, el nombre por el que se conoce el
    /// tercero de la cabecera (ElNombreDelRotulo).
    public static string LaRazonSocialQueSePropone(string? destinatario, string? codClientePadre,
                                                   string? nombreClientePadre, string? nombreResuelto)
    {
        var d = (destinatario ?? "").Trim();
        return d.Length > 0
            ? d
            : ElNombreDelRotulo(codClientePadre, nombreClientePadre, nombreResuelto);
    }

    /// Con qué tercero empieza la ventana.
    ///
    /// La del buscador general empieza en blanco, porque cada línea lleva el suyo; las
    /// de un cliente, con el de la cabecera.
    public static (string Codigo, string Nombre) ConQueClienteEmpieza(string? codClientePadre, string? nombreClientePadre)
    {
        if (EsMantenimientoGeneral(codClientePadre)) return ("", "");
        return ((codClientePadre ?? "").Trim(), (nombreClientePadre ?? "").Trim());
    }
}
