using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SolvaDor.Shared.Crm;

/// <summary>
/// El listado de las oportunidades del CRM: lo que filtra, lo que ordena y las comprobaciones para darse de
/// alta, lejos de la pantalla y de la base de datos.
/// </summary>
/// <remarks>
/// <para>
/// <b>Qué no hay aquí.</b> Ni base de datos ni Avalonia: las oportunidades y los estados llegan como datos
/// (<see cref="OportunidadDelListado"/> y <see cref="EstadoDelPipeline"/>), así que las comprobaciones se
/// prueban con diez líneas y con la fecha que se quiera.
/// </para>
/// </remarks>
public static class ReglasListadoDeOportunidades
{
    // ================================================================ FILTROS FIJOS

    /// <summary>
    /// El filtro con el que se abre el CRM: <b>las mías y abiertas</b>, sin archivadas.
    /// </summary>
    public static FiltroDeOportunidades FiltroDeEntrada(string usuario) =>
        new()
        {
            Usuario = (usuario ?? "").Trim(),
            SoloMias = true,
            Situacion = SituacionDeLaOportunidad.Abiertas,
            IncluirArchivadas = false,
            Orden = OrdenDelListado.LoQueCorreMasPrisa,
        };

    /// <summary>Misma base que <see cref="FiltroDeEntrada"/>, pero sólo las estancadas: la acción de avisos.</summary>
    public static FiltroDeOportunidades FiltroDeLasOlvidadas(string usuario) =>
        FiltroDeEntrada(usuario) with { SoloOlvidadas = true };

    /// <summary>
    /// El filtro con el que se abre la pestaña de oportunidades de la ficha de un cliente: las de ese cliente, de
    /// cualquier persona y también las cerradas, que son justo de lo que uno quiere saber antes de volver a llamar.
    /// </summary>
    public static FiltroDeOportunidades FiltroDeLaFichaDelCliente(string codCliente) =>
        new()
        {
            CodCliente = (codCliente ?? "").Trim(),
            SoloMias = false,
            Situacion = SituacionDeLaOportunidad.Todas,
            IncluirArchivadas = false,
            Orden = OrdenDelListado.LoQueCorreMasPrisa,
        };

    /// <summary>Sin nada que quite filas, con el orden de lo que corre más prisa.</summary>
    public static FiltroDeOportunidades FiltroSinNada() =>
        new()
        {
            Situacion = SituacionDeLaOportunidad.Todas,
            Orden = OrdenDelListado.LoQueCorreMasPrisa,
        };

    /// <summary>
    /// Si hay algo escondido y conviene decirlo: el filtro quita filas, sea por ser «las mías», por situación,
    /// por olvidadas, por cualquiera de los campos, por texto o por fechas.
    /// </summary>
    public static bool EstaEscondiendoAlgo(FiltroDeOportunidades f)
    {
        if (f is null) return false;
        // SoloMias only counts when Usuario has text, the same condition Coincide uses, so a
        // «mine» filter with no user is not reported as hiding anything.
        bool sinNadaQueQuite =
            !(f.SoloMias && !string.IsNullOrWhiteSpace(f.Usuario)) &&
            f.Situacion == SituacionDeLaOportunidad.Todas &&
            !f.SoloOlvidadas &&
            string.IsNullOrWhiteSpace(f.CodCliente) &&
            string.IsNullOrWhiteSpace(f.IdEstado) &&
            string.IsNullOrWhiteSpace(f.UsuarioResponsable) &&
            string.IsNullOrWhiteSpace(f.IdOrigen) &&
            string.IsNullOrWhiteSpace(f.CodRepresentante) &&
            string.IsNullOrWhiteSpace(f.Texto) &&
            f.Desde == null && f.Hasta == null;
        // IncluirArchivadas and Orden are left out on purpose: hiding archived ones is the normal
        // state, and ordering never removes rows.
        return !sinNadaQueQuite;
    }

    // ================================================================ COMPROBACIONES

    /// <summary>Si una oportunidad entra en un filtro dado el estado en el que está ahora.</summary>
    /// <param name="o">La oportunidad, ya resumida y con su estado como dato.</param>
    /// <param name="estado">
    /// Su estado actual del pipeline; null si es uno que ya no existe en Configuración, y entonces no se trata
    /// como cerrada.
    /// </param>
    /// <param name="filtro">El filtro.</param>
    /// <param name="ahora">
    /// El «ahora» con el que se decide lo de <see cref="FiltroDeOportunidades.SoloOlvidadas"/>, en vez del reloj
    /// del sistema.
    /// </param>
    public static bool Coincide(OportunidadDelListado o, EstadoDelPipeline estado, FiltroDeOportunidades filtro, DateTime ahora)
    {
        if (o is null) return false;
        // A null filter behaves like FiltroSinNada, so archived ones are still left out.
        var f = filtro ?? FiltroSinNada();

        // Archived rows drop out before any other check, even when they match everything else.
        if (o.Archivada && !f.IncluirArchivadas) return false;

        // Un estado que ya no existe se cuenta como abierto: si no, al borrar un estado se esfumarían sus
        // oportunidades de todos los listados.
        bool cerrada = estado is { EsCerrado: true };
        if (f.Situacion == SituacionDeLaOportunidad.Abiertas && cerrada) return false;
        if (f.Situacion == SituacionDeLaOportunidad.Cerradas && !cerrada) return false;

        // SoloMias with a blank Usuario does not filter, in line with EstaEscondiendoAlgo.
        if (f.SoloMias && !string.IsNullOrWhiteSpace(f.Usuario) && !MismoTexto(o.UsuarioResponsable, f.Usuario)) return false;
        // Field comparisons trim and ignore case but not accents. Only the free-text search
        // ignores accents.
        if (!string.IsNullOrWhiteSpace(f.UsuarioResponsable) && !MismoTexto(o.UsuarioResponsable, f.UsuarioResponsable)) return false;
        if (!string.IsNullOrWhiteSpace(f.CodCliente) && !MismoTexto(o.CodCliente, f.CodCliente)) return false;
        if (!string.IsNullOrWhiteSpace(f.IdEstado) && !MismoTexto(o.IdEstado, f.IdEstado)) return false;
        if (!string.IsNullOrWhiteSpace(f.IdOrigen) && !MismoTexto(o.IdOrigen, f.IdOrigen)) return false;
        if (!string.IsNullOrWhiteSpace(f.CodRepresentante) && !MismoTexto(o.CodRepresentante, f.CodRepresentante)) return false;

        // Las fechas se miran sobre la de ALTA.
        if (!EntraEnLasFechas(o.FechaAlta, f.Desde, f.Hasta)) return false;

        // The result depends on ahora, so the same data can enter or leave this filter from one
        // day to the next.
        if (f.SoloOlvidadas && !EstaOlvidada(o, estado, ahora)) return false;

        // The text check goes last because it normalises every searched field for each row, the
        // most costly step.
        if (!string.IsNullOrWhiteSpace(f.Texto) && !TextoCoincide(f.Texto, o.CamposQueSeBuscan())) return false;

        return true;
    }

    /// <summary>Filtra y ordena a la vez; lo que usa la pantalla.</summary>
    public static List<OportunidadDelListado> Filtrar(
        IEnumerable<OportunidadDelListado> oportunidades,
        IEnumerable<EstadoDelPipeline> estados,
        FiltroDeOportunidades filtro,
        DateTime ahora)
    {
        var porEstado = new Dictionary<string, EstadoDelPipeline>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in estados ?? Array.Empty<EstadoDelPipeline>())
        {
            // Keys are trimmed and case-insensitive. If two states share an Id, the last one wins.
            if (e is not null && !string.IsNullOrWhiteSpace(e.Id)) porEstado[e.Id.Trim()] = e;
        }

        var lista = new List<OportunidadDelListado>();
        foreach (var o in oportunidades ?? Array.Empty<OportunidadDelListado>())
        {
            if (o is null) continue;
            // BuscarEstado trims the Id the same way as the keys, so " E1 " still finds "E1".
            var estado = BuscarEstado(porEstado, o.IdEstado);   // null si no existe

            if (Coincide(o, estado, filtro, ahora)) lista.Add(o);
        }

        // A null filter uses the urgency order, the same default Coincide gets from FiltroSinNada.
        Ordenar(lista, porEstado, (filtro ?? FiltroSinNada()).Orden, ahora);
        return lista;
    }

    /// <summary>Ordena in situ; separado para poder probar el orden sin filtrar.</summary>
    public static void Ordenar(List<OportunidadDelListado> lista, IReadOnlyDictionary<string, EstadoDelPipeline> estadosPorId, OrdenDelListado orden, DateTime ahora)
    {
        // Null or single-row lists are already in order; nothing is sorted.
        if (lista is null || lista.Count < 2) return;

        // The empty fallback makes every lookup return null, so every state counts as open and
        // unknown.
        var porId = estadosPorId ?? new Dictionary<string, EstadoDelPipeline>();

        lista.Sort((a, b) =>
        {
            int r = orden switch
            {
                OrdenDelListado.PorImporte => b.ImporteEstimado.CompareTo(a.ImporteEstimado),
                OrdenDelListado.PorFechaDeAlta => Comparar(b.FechaAlta, a.FechaAlta, nulosAlFinal: false),
                OrdenDelListado.PorCliente => string.Compare(a.CodCliente, b.CodCliente, StringComparison.CurrentCultureIgnoreCase),
                OrdenDelListado.PorEstado => OrdenDelEstado(porId, a.IdEstado).CompareTo(OrdenDelEstado(porId, b.IdEstado)),
                _ => PorPrisa(a, b, porId, ahora),
            };
            if (r != 0) return r;
            // Ties fall back to IdOportunidad, newest first. List.Sort is not stable, so without
            // this last key equal rows could swap places between refreshes.
            return b.IdOportunidad.CompareTo(a.IdOportunidad);   // por último, la más reciente primero
        });
    }

    // ================================================================ ALTA

    /// <summary>Si se puede dar de alta una oportunidad con esos datos y por qué campo no se puede.</summary>
    /// <remarks>
    /// <para>No consulta nada: los clientes existentes y los estados vigentes los miran quien llama.</para>
    /// <para>
    /// <b>El responsable sí es obligatorio</b>: de él salen «mis oportunidades», la pantalla por defecto y los
    /// avisos del día.
    /// </para>
    /// <para>
    /// <b>No se permite dar de alta una oportunidad ya cerrada</b>: un estado de los «cerrados» refleja que el
    /// resultado está decidido, y una oportunidad nueva está por decidir. Se crea y se cierra después, que es
    /// cuando se sabe.
    /// </para>
    /// </remarks>
    public static DecisionDeAlta PuedeDarseDeAlta(string codCliente, string titulo, string usuarioResponsable, EstadoDelPipeline estado, decimal importeEstimado)
    {
        // Checks run in screen order, and only the first failing field is returned.
        if (string.IsNullOrWhiteSpace(codCliente))
            return DecisionDeAlta.No("CodCliente", "Una oportunidad es siempre de un cliente. Elige el cliente antes de guardar.");

        if (string.IsNullOrWhiteSpace(titulo))
            return DecisionDeAlta.No("Titulo", "Ponle un título que se entienda en un listado de cien: es lo único que se ve sin abrirla.");

        if (string.IsNullOrWhiteSpace(usuarioResponsable))
            return DecisionDeAlta.No("UsuarioResponsable", "Una oportunidad sin responsable no sale en «mis oportunidades» de nadie, así que no la va a mirar nadie.");

        if (estado is null)
            return DecisionDeAlta.No("IdEstado", "Elige en qué punto del embudo está.");
        // The closed check runs before the active check, so a state that is both closed and
        // inactive gets the closed message.
        if (estado.EsCerrado)
            return DecisionDeAlta.No("IdEstado", "Una oportunidad no puede nacer cerrada: se da de alta y se cierra después, que es cuando se le pide el motivo de la pérdida o el importe final.");
        if (!estado.Activo)
            return DecisionDeAlta.No("IdEstado", "Ese estado está desactivado en Configuración → CRM, así que la oportunidad no aparecería en el embudo. Elige uno activo.");

        // Zero is accepted; only negative amounts are rejected.
        if (importeEstimado < 0)
            return DecisionDeAlta.No("ImporteEstimado", "Un importe estimado en negativo no significa nada en un embudo. Déjalo en blanco si todavía no se sabe.");

        return DecisionDeAlta.Si();
    }

    // ================================================================ TEXTO

    /// <summary>
    /// Si el texto buscado aparece en alguno de los campos, ignorando mayúsculas y acentos; vacío = todo coincide.
    /// </summary>
    /// <remarks>
    /// <para>
    /// «Todo coincide» con el buscado en blanco es un contrato: el filtro de texto es opcional y esta comprobación
    /// puede llamarse con él vacío.
    /// </para>
    /// <para>
    /// <b>Más de un término separado por espacios cuenta como Y, no como frase exacta</b>: se busca cada palabra
    /// por sí sola, aunque entre las dos haya cosas por medio.
    /// </para>
    /// </remarks>
    public static bool TextoCoincide(string buscado, params string[] campos)
    {
        if (string.IsNullOrWhiteSpace(buscado)) return true;

        // Each field is added behind a space. Search terms never contain spaces, so a term cannot
        // match across the edge of two fields.
        var pajar = "";
        foreach (var c in campos ?? Array.Empty<string>())
        {
            if (!string.IsNullOrWhiteSpace(c)) pajar += " " + SinAdornos(c);
        }

        // Example: "jose garcia" matches a row whose Titulo has «José» and whose NombreCliente has
        // «García», because each word is looked for on its own.
        foreach (var aguja in buscado.Split(new[] { ' ', '\t', '\n', '\r' },
                     StringSplitOptions.RemoveEmptyEntries))
        {
            var a = SinAdornos(aguja);
            // A term made only of combining marks is empty after SinAdornos and is skipped instead
            // of matching everything.
            if (a.Length == 0) continue;
            // Ordinal is enough here because both sides have already been lowercased and had their
            // accents removed.
            if (pajar.IndexOf(a, StringComparison.Ordinal) < 0) return false;
        }
        return true;
    }

    /// <summary>Texto en minúsculas y sin acentos; así se compara al buscar.</summary>
    public static string SinAdornos(string texto)
    {
        if (string.IsNullOrEmpty(texto)) return "";

        // Lowercasing comes before FormD decomposition, and every NonSpacingMark is then dropped.
        // So «Ñ» becomes «n» and «é» becomes «e».
        var normalizado = texto.Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(normalizado.Length);
        foreach (var c in normalizado)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
            sb.Append(c);
        }
        // Recomposing leaves any characters that still carry marks in their usual single form.
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>
    /// A null value counts as "" here, so a null and a blank value are equal.
    /// </summary>
    public static bool MismoTexto(string a, string b) =>
        string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>Si una fecha cae entre dos (una de las dos puede faltar); las que no tienen fecha no caben en ninguna.</summary>
    public static bool EntraEnLasFechas(DateTime? fecha, DateTime? desde, DateTime? hasta)
    {
        if (desde is null && hasta is null) return true;
        // Once either bound is set, a row with no date never passes.
        if (fecha is null) return false;

        // Only the day counts, so both bounds are inclusive: with Hasta on day 10, a row created
        // at 23:59 on day 10 still passes.
        var dia = fecha.Value.Date;
        if (desde is not null && dia < desde.Value.Date) return false;
        if (hasta is not null && dia > hasta.Value.Date) return false;
        return true;
    }

    // ================================================================ DESEMPATADORES DEL ORDEN

    /// <summary>
    /// Lo que corre más prisa: abiertas antes que cerradas, más prioridad antes, olvidadas antes, cierre previsto
    /// más cercano (las que no lo tienen, al final) y más importe antes.
    /// </summary>
    private static int PorPrisa(OportunidadDelListado a, OportunidadDelListado b, IReadOnlyDictionary<string, EstadoDelPipeline> porId, DateTime ahora)
    {
        // false sorts before true, so open rows come first. A state missing from Configuración
        // counts as open here too, matching Coincide.
        int r = EstaCerrada(porId, a.IdEstado).CompareTo(EstaCerrada(porId, b.IdEstado));
        if (r != 0) return r;
        // Operands are reversed so that higher priority comes first, after both sides go through
        // the same normalisation.
        r = ReglasPipeline.PrioridadNormalizada(b.Prioridad).CompareTo(ReglasPipeline.PrioridadNormalizada(a.Prioridad));
        if (r != 0) return r;
        bool olvidadaA = EstaOlvidada(a, BuscarEstado(porId, a.IdEstado), ahora);
        bool olvidadaB = EstaOlvidada(b, BuscarEstado(porId, b.IdEstado), ahora);
        // The operands are reversed so that forgotten rows (true) come before the rest.
        r = olvidadaB.CompareTo(olvidadaA);
        if (r != 0) return r;
        // Only the day is compared. Rows with no expected close date go after all dated ones.
        r = Comparar(a.FechaCierrePrevista, b.FechaCierrePrevista, nulosAlFinal: true);
        if (r != 0) return r;
        return b.ImporteEstimado.CompareTo(a.ImporteEstimado);
    }

    private static bool EstaCerrada(IReadOnlyDictionary<string, EstadoDelPipeline> porId, string idEstado)
    {
        var estado = BuscarEstado(porId, idEstado);
        return estado is { EsCerrado: true };
    }

    /// <summary>Si ha pasado demasiado tiempo sin tocarla, para una oportunidad y una fecha concretas.</summary>
    private static bool EstaOlvidada(OportunidadDelListado o, EstadoDelPipeline estado, DateTime ahora)
    {
        // This builds only the fields that ReglasPipeline.EstaOlvidada receives, from the list
        // row. The Id uses the invariant culture so its text never depends on regional settings.
        var ficha = new OportunidadEnElPipeline
        {
            Id = o.IdOportunidad.ToString(System.Globalization.CultureInfo.InvariantCulture),
            IdEstado = o.IdEstado,
            ImporteEstimado = o.ImporteEstimado,
            Probabilidad = o.Probabilidad,
            FechaCierreReal = o.FechaCierreReal,
            ProximaActividad = o.ProximaActividad,
            ProximaActividadPorDelante = o.ProximaActividadPorDelante,
        };
        return ReglasPipeline.EstaOlvidada(ficha, estado, ahora);
    }

    private static EstadoDelPipeline BuscarEstado(IReadOnlyDictionary<string, EstadoDelPipeline> porId, string id)
    {
        // A blank Id gives null, which callers treat as a state that does not exist.
        if (string.IsNullOrWhiteSpace(id)) return null;
        return porId.TryGetValue(id.Trim(), out var e) ? e : null;
    }

    private static int OrdenDelEstado(IReadOnlyDictionary<string, EstadoDelPipeline> porId, string id) =>
        BuscarEstado(porId, id)?.Orden ?? int.MaxValue;

    private static int Comparar(DateTime? a, DateTime? b, bool nulosAlFinal)
    {
        if (a is null && b is null) return 0;
        // nulosAlFinal picks which side a missing date goes to. When both dates are missing they
        // count as equal and the next key decides.
        if (a is null) return nulosAlFinal ? 1 : -1;
        if (b is null) return nulosAlFinal ? -1 : 1;
        return a.Value.Date.CompareTo(b.Value.Date);
    }
}

/// <summary>
/// Lo poco de una oportunidad que hace falta para filtrarla y ordenarla: sin nada de Avalonia ni de SQL, para
/// poder probar la comprobación con diez líneas.
/// </summary>
public sealed class OportunidadDelListado
{
    public int IdOportunidad { get; init; }
    public string CodCliente { get; init; } = "";
    /// <summary>
    /// Searched along with CodCliente, so a client can be found by either its name or its code.
    /// </summary>
    public string NombreCliente { get; init; } = "";   // el de la ficha, que el comercial reconoce y el CodCliente no
    public string Titulo { get; init; } = "";
    public string Descripcion { get; init; } = "";
    public string IdEstado { get; init; } = "";
    public string NombreEstado { get; init; } = "";
    public string UsuarioResponsable { get; init; } = "";
    public string CodRepresentante { get; init; } = "";
    public string IdOrigen { get; init; } = "";
    public decimal ImporteEstimado { get; init; }
    public decimal Probabilidad { get; init; }
    public DateTime? FechaAlta { get; init; }
    public DateTime? FechaCierrePrevista { get; init; }
    public DateTime? FechaCierreReal { get; init; }
    public int Prioridad { get; init; }
    public string Competidor { get; init; } = "";
    public string IdMotivoPerdida { get; init; } = "";
    public bool Archivada { get; init; }
    public string Observaciones { get; init; } = "";

    public DateTime? ProximaActividad { get; init; }
    public DateTime? ProximaActividadPorDelante { get; init; }

    /// <summary>
    /// Los campos en los que se busca lo que se escribe: son los que el usuario reconoce como «esa
    /// oportunidad», no el IdOportunidad.
    /// </summary>
    public string[] CamposQueSeBuscan() =>
        new[] { Titulo, NombreCliente, CodCliente, Descripcion, Competidor, Observaciones, NombreEstado };

    /// <summary>El valor ponderado: importe estimado por probabilidad, como en el embudo.</summary>
    public decimal ValorPonderado => ReglasPipeline.ValorPonderado(ImporteEstimado, Probabilidad);
}
