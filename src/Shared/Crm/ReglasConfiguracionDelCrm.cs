namespace SolvaDor.Shared.Crm;

/// <summary>
/// Las reglas de la configuración de los estados del embudo (pantalla «Estados del CRM»): qué
/// lista de estados se puede guardar, cuándo se puede borrar o dar de baja uno y cómo se reordenan.
/// Los motivos van como códigos; la pantalla los explica.
/// </summary>
public static class ReglasConfiguracionDelCrm
{
    /// <summary>Un estado tal como está en la ficha o en la lista que se valida.</summary>
    public sealed class EstadoQueSeEdita
    {
        public string Id { get; set; } = "";
        public string Nombre { get; set; } = "";
        public int Orden { get; set; }
        public decimal Probabilidad { get; set; }
        public bool EsInicial { get; set; }
        public bool EsGanado { get; set; }
        public bool EsPerdido { get; set; }
        public bool Activo { get; set; } = true;
    }

    /// <summary>
    /// Si se puede; si no, <c>Motivo</c> es el código de por qué y <c>EnSuLugar</c> lo que se puede
    /// hacer a cambio («DAR_DE_BAJA») o vacío.
    /// </summary>
    public sealed class Veredicto
    {
        public bool SePuede { get; init; }
        public string Motivo { get; init; } = "";
        public string EnSuLugar { get; init; } = "";

        public static Veredicto Si() => new() { SePuede = true };
        public static Veredicto No(string motivo, string enSuLugar = "") => new() { Motivo = motivo, EnSuLugar = enSuLugar };
    }

    /// <summary>Si se puede guardar <paramref name="editado"/>, con la lista tal como quedaría.</summary>
    public static Veredicto PuedeGuardarseElEstado(EstadoQueSeEdita editado, List<EstadoQueSeEdita> comoQuedaria)
    {
        if (editado is null) return Veredicto.No("");
        if (string.IsNullOrWhiteSpace(editado.Nombre)) return Veredicto.No("SIN_NOMBRE");
        if (string.IsNullOrWhiteSpace(editado.Id)) return Veredicto.No("SIN_CODIGO");
        if (editado.Probabilidad < 0 || editado.Probabilidad > 100) return Veredicto.No("PROBABILIDAD_FUERA");
        if (editado.EsGanado && editado.EsPerdido) return Veredicto.No("GANADO_Y_PERDIDO");

        var lista = comoQuedaria ?? [];
        int mismoId = lista.Count(e => e is not null && string.Equals((e.Id ?? "").Trim(), editado.Id.Trim(), StringComparison.OrdinalIgnoreCase));
        if (mismoId > 1) return Veredicto.No("ID_REPETIDO");

        return ComprobarLaLista(lista);
    }

    /// <summary>
    /// Un estado con oportunidades no se borra (se ofrece darlo de baja); uno sin ellas, solo si lo
    /// que queda sigue siendo un embudo.
    /// </summary>
    public static Veredicto PuedeBorrarseElEstado(EstadoQueSeEdita estado, List<EstadoQueSeEdita> lista, int oportunidadesQueLoUsan)
    {
        if (estado is null) return Veredicto.No("");
        if (oportunidadesQueLoUsan > 0) return Veredicto.No("TIENE_OPORTUNIDADES", "DAR_DE_BAJA");
        var quedan = (lista ?? []).Where(e => e is not null && !MismoId(e, estado)).ToList();
        return ComprobarLaLista(quedan);
    }

    /// <summary>Darlo de baja es posible si, sin él entre los activos, sigue habiendo embudo.</summary>
    public static Veredicto PuedeDarseDeBajaElEstado(EstadoQueSeEdita estado, List<EstadoQueSeEdita> lista)
    {
        if (estado is null) return Veredicto.No("");
        var quedan = (lista ?? []).Where(e => e is not null)
            .Select(e => MismoId(e, estado) ? Copia(e, activo: false) : e).ToList();
        return ComprobarLaLista(quedan);
    }

    /// <summary>
    /// Avisar al cambiar la probabilidad de un estado que ya usan oportunidades: a esas no se les
    /// cambia. <paramref name="antes"/> negativo es un estado nuevo.
    /// </summary>
    public static bool HayQueAvisarDeLaProbabilidad(decimal antes, decimal ahora, int oportunidadesQueLoUsan) =>
        antes >= 0 && antes != ahora && oportunidadesQueLoUsan > 0;

    /// <summary>
    /// Sube o baja un puesto el estado <paramref name="id"/> y renumera el orden de todos de diez
    /// en diez. En el borde, se queda donde está.
    /// </summary>
    public static List<EstadoQueSeEdita> Mover(List<EstadoQueSeEdita> lista, string id, bool haciaArriba)
    {
        var ordenados = (lista ?? []).Where(e => e is not null).OrderBy(e => e.Orden).Select(e => Copia(e, e.Activo)).ToList();
        int i = ordenados.FindIndex(e => string.Equals((e.Id ?? "").Trim(), (id ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
        int j = haciaArriba ? i - 1 : i + 1;
        if (i >= 0 && j >= 0 && j < ordenados.Count)
            (ordenados[i], ordenados[j]) = (ordenados[j], ordenados[i]);
        for (int k = 0; k < ordenados.Count; k++) ordenados[k].Orden = (k + 1) * 10;
        return ordenados;
    }

    /// <summary>Lo que tiene que tener siempre la lista de activos: un inicial, un ganado, un perdido y algún abierto.</summary>
    private static Veredicto ComprobarLaLista(List<EstadoQueSeEdita> lista)
    {
        var activos = lista.Where(e => e is not null && e.Activo).ToList();
        int iniciales = activos.Count(e => e.EsInicial);
        if (iniciales == 0) return Veredicto.No("SIN_INICIAL");
        if (iniciales > 1) return Veredicto.No("DOS_INICIALES");
        if (!activos.Any(e => e.EsGanado)) return Veredicto.No("SIN_GANADO");
        if (!activos.Any(e => e.EsPerdido)) return Veredicto.No("SIN_PERDIDO");
        if (!activos.Any(e => !e.EsGanado && !e.EsPerdido)) return Veredicto.No("ES_EL_ULTIMO_ABIERTO");
        return Veredicto.Si();
    }

    private static bool MismoId(EstadoQueSeEdita a, EstadoQueSeEdita b) =>
        string.Equals((a.Id ?? "").Trim(), (b.Id ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

    private static EstadoQueSeEdita Copia(EstadoQueSeEdita e, bool activo) => new()
    {
        Id = e.Id, Nombre = e.Nombre, Orden = e.Orden, Probabilidad = e.Probabilidad,
        EsInicial = e.EsInicial, EsGanado = e.EsGanado, EsPerdido = e.EsPerdido, Activo = activo,
    };
}
