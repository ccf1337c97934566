namespace SolvaDor.Shared.Datos;

// El número que lleva una factura, y si se puede poner tal y como lo ha escrito la persona:
//
//   — El que tocaba: se usa sin más.
//   — Uno que ya existe: no se usa.
//   — Menor que el contador: va por detrás, se avisa.
//   — Más alto: deja un hueco, se avisa de cuántos números se quedan sin usar.
public static class NumeroDeFactura
{
    // Hueco, repetido, por detrás o el que tocaba. Sin contador, vale cualquiera que no exista.
    public static EstadoNumeroDeFactura Comprobar(int numeroElegido, int siguienteDelContador, bool yaExiste)
    {
        // A duplicate is checked first, so it is reported even when the number matches the
        // counter.
        if (yaExiste) return EstadoNumeroDeFactura.YaExiste;
        // A counter of zero or less means there is no numbering to keep, so any number that is not
        // a duplicate is accepted.
        if (siguienteDelContador <= 0) return EstadoNumeroDeFactura.ElQueTocaba;
        if (numeroElegido == siguienteDelContador) return EstadoNumeroDeFactura.ElQueTocaba;
        // Equality was handled just above, so this catches strictly lower numbers only.
        if (numeroElegido <= siguienteDelContador) return EstadoNumeroDeFactura.VaPorDetras;
        return EstadoNumeroDeFactura.DejaUnHueco;
    }

    // Solo bloquea el repetido: los huecos y los de por detrás se dicen y se dejan poner.
    public static bool Impide(EstadoNumeroDeFactura estado) => estado == EstadoNumeroDeFactura.YaExiste;

    /// <summary>
    /// True for a duplicate, a gap or a number behind the counter. The caller decides whether to
    /// block it with Impide.
    /// </summary>
    public static bool HayQueDecirAlgo(EstadoNumeroDeFactura estado) => estado != EstadoNumeroDeFactura.ElQueTocaba;

    // Cuántos números se quedan sin usar. A cero si no hay hueco.
    public static int CuantosSeSaltan(int numeroElegido, int siguienteDelContador) =>
        numeroElegido > siguienteDelContador && siguienteDelContador > 0
            ? numeroElegido - siguienteDelContador
            : 0;

    // La clave del mensaje de cada uno de los tres estados que se dicen.
    public static string ClaveDelMensaje(EstadoNumeroDeFactura estado) => estado switch
    {
        EstadoNumeroDeFactura.YaExiste => "Factura.Numero.YaExiste",
        EstadoNumeroDeFactura.DejaUnHueco => "Factura.Numero.DejaUnHueco",
        EstadoNumeroDeFactura.VaPorDetras => "Factura.Numero.VaPorDetras",
        _ => ""
    };
}
