using System.Globalization;
using System.Text.Json;
using SolvaDor.Shared.I18n;

namespace SolvaDor.Shared.Contabilidad;

/// <summary>
/// Lo que es puro de "guardar un informe de la analítica y volver a encenderlo". La analítica
/// ha de guardar toda la configuración del informe o no sirve. Por eso el guardado es un texto
/// que se lee igual que se escribió, y las fechas las lleva el informe.
///
/// Aquí no se decide nada sobre la navegación ni sobre el papel. Esto es lo de las reglas: qué se
/// guarda, qué periodo dan las fechas guardadas, y quién manda sobre un informe guardado.
/// </summary>
public static class ReglasInformesGuardados
{
    /// <summary>Largo del nombre venga de donde venga.</summary>
    public const int LargoDelNombre = 80;

    /// <summary>
    /// El guardado: la configuración entera en un texto, que es lo que luego se lee de vuelta.
    /// </summary>
    public static string ComoSeGuarda(ConfiguracionDeInforme c)
        => JsonSerializer.Serialize(c);

    /// <summary>
    /// La lectura de vuelta. Un texto vacío o que no se lee da null en vez de una excepción.
    /// </summary>
    public static ConfiguracionDeInforme? LaGuardada(string texto)
    {
        // Blank or whitespace text counts as "nothing saved" and returns null before the parser is
        // called, so callers only need to handle null.
        if (string.IsNullOrWhiteSpace(texto)) return null;
        try
        {
            return JsonSerializer.Deserialize<ConfiguracionDeInforme>(texto);
        }
        catch (JsonException)
        {
            // Malformed or truncated text also yields null instead of throwing, so a broken saved
            // report reads like a missing one.
            return null;
        }
    }

    /// <summary>
    /// Lo que da un periodo frente a "hoy": las fechas con las que el informe se pone. Los
    /// periodos relativos las dan al abrirlo, así que un informe guardado de "este año" se
    /// ejecuta por el año en que se mire, no por el que tenía cuando se guardó.
    /// </summary>
    public static (DateTime Desde, DateTime Hasta) LasFechas(
        PeriodoDelInforme periodo, DateTime? desde, DateTime? hasta, DateTime hoy)
    {
        // Any time part of today is dropped first, so every computed range runs from midnight to
        // midnight.
        hoy = hoy.Date;
        return periodo switch
        {
            PeriodoDelInforme.MesEnCurso => (new DateTime(hoy.Year, hoy.Month, 1), hoy),
            PeriodoDelInforme.MesPasado
                => (new DateTime(hoy.Year, hoy.Month, 1).AddMonths(-1), new DateTime(hoy.Year, hoy.Month, 1).AddDays(-1)),
            PeriodoDelInforme.TrimestreEnCurso
                => (new DateTime(hoy.Year, ((hoy.Month - 1) / 3) * 3 + 1, 1), hoy),
            PeriodoDelInforme.AnoEnCurso => (new DateTime(hoy.Year, 1, 1), hoy),
            PeriodoDelInforme.AnoPasado
                => (new DateTime(hoy.Year - 1, 1, 1), new DateTime(hoy.Year - 1, 12, 31)),
            _ => ((desde ?? new DateTime(hoy.Year, 1, 1)).Date, (hasta ?? hoy).Date),
        };
    }

    /// <summary>
    /// El periodo que se le propondría a unas fechas sueltas de un informe viejo: ninguno, si no
    /// casa con ninguno (de ahí el Fijo).
    /// </summary>
    public static PeriodoDelInforme ElQueSePropone(DateTime desde, DateTime hasta, DateTime hoy)
    {
        // The first period whose dates match wins. On 1 January the current year, quarter and
        // month all run 1 Jan to 1 Jan, so the current year is offered.
        foreach (var probar in new[] {
            PeriodoDelInforme.AnoEnCurso, PeriodoDelInforme.AnoPasado, PeriodoDelInforme.MesPasado,
            PeriodoDelInforme.TrimestreEnCurso, PeriodoDelInforme.MesEnCurso })
        {
            var (d, h) = LasFechas(probar, null, null, hoy);
            // Only the date parts are compared, so stored times of day do not block a match.
            if (d == desde.Date && h == hasta.Date) return probar;
        }
        // When no relative period matches, the stored dates are kept as a fixed period.
        return PeriodoDelInforme.Fijo;
    }

    /// <summary>
    /// El nombre tal como se guarda y se busca: sin espacios en los extremos. Al buscar no se
    /// distinguen mayúsculas: "Análisis pagos" y "análisis pagos" son el mismo informe.
    /// </summary>
    public static string ElNombre(string nombre) => (nombre ?? "").Trim();

    /// <summary>
    /// Both names are trimmed and compared ignoring case, so " Pagos" and "pagos" collide.
    /// </summary>
    private static bool MismoNombre(string a, string b)
        => string.Equals(ElNombre(a), ElNombre(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// El que ya existe con ese nombre, o null.
    /// </summary>
    public static InformeGuardado? ElDeEseNombre(
        IEnumerable<InformeGuardado> hay, string nombre)
        => (hay ?? []).FirstOrDefault(i => MismoNombre(i.Nombre, nombre ?? ""));

    /// <summary>
    /// De quién es un informe a estos efectos: de quien lo guardó, y de los administradores.
    /// </summary>
    public static bool PuedeTocarlo(InformeGuardado informe, string usuario, bool esAdministrador)
        => esAdministrador
           || string.Equals((informe.Usuario ?? "").Trim(), (usuario ?? "").Trim(),
                            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Por qué no se puede guardar con ese nombre ahora mismo. Vacío si se puede. Se mira que
    /// haya nombre, que no sea demasiado largo y que no pise el informe de otro.
    /// </summary>
    public static string PorQueNoSePuedeGuardar(
        string nombre, IEnumerable<InformeGuardado> hay, string usuario, bool esAdministrador)
    {
        // The length limit is checked on the trimmed name, so padding spaces never count towards
        // the 80.
        var quedado = ElNombre(nombre);
        if (quedado.Length == 0)
            return LanguageService.T("Analitica.Regla.InformesGuardados.1", "Hay que ponerle un nombre.");
        if (quedado.Length > LargoDelNombre)
            return string.Format(CultureInfo.CurrentCulture,
                LanguageService.T("Analitica.Regla.InformesGuardados.2", "El nombre no puede pasar de {0} letras."), LargoDelNombre);
        // A name held by the same user, or any name when the user is an administrator, is allowed
        // and overwrites; only another user's report blocks the save.
        var suyo = ElDeEseNombre(hay, quedado);
        if (suyo is not null && !PuedeTocarlo(suyo, usuario, esAdministrador))
            return string.Format(CultureInfo.CurrentCulture,
                LanguageService.T("Analitica.Regla.InformesGuardados.3", "Ya hay un informe con ese nombre, de {0}. Ponle otro."), suyo.Usuario);
        return "";
    }

    /// <summary>
    /// Por qué no se puede borrar, vacío si se puede. El mismo criterio que para pisar: solo lo
    /// borra el que lo guardó o un administrador.
    /// </summary>
    public static string PorQueNoSePuedeBorrar(
        InformeGuardado informe, string usuario, bool esAdministrador)
        => PuedeTocarlo(informe, usuario, esAdministrador)
            ? ""
            : string.Format(CultureInfo.CurrentCulture,
                LanguageService.T("Analitica.Regla.InformesGuardados.4", "Este informe es de {0}: solo lo puede borrar esa persona o un administrador."), informe.Usuario);
}
