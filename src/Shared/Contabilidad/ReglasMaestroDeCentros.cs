using System.Globalization;
using SolvaDor.Shared.I18n;

namespace SolvaDor.Shared.Contabilidad;

/// <summary>
/// Las reglas del maestro de centros, sin Avalonia ni base de datos.
///
/// Darse de baja es "activo = 0 y fecha de baja", y borrar de verdad solo con el centro a cero imputaciones.
/// </summary>
public static class ReglasMaestroDeCentros
{
    /// <summary>Si se puede borrar el centro: solo si no tiene apuntes imputados.</summary>
    public static LoQueImpide SePuedeBorrar(CentroDeCoste? centro, int cuantasImputaciones)
    {
        if (centro == null)
        {
            return new LoQueImpide { Motivo = LanguageService.T("Analitica.Regla.MaestroDeCentros.1", "No hay ningún centro elegido.") };
        }
        if (cuantasImputaciones > 0)
        {
            // The count is formatted with the current culture so it reads the same way as the rest
            // of the translated message.
            return new LoQueImpide { Motivo = string.Format(CultureInfo.CurrentCulture, LanguageService.T("Analitica.Regla.MaestroDeCentros.2", "Este centro tiene {0} apunte(s) imputados. Si se borra, ese importe desaparece de los informes y no hay forma de saber a dónde iba. Dale de baja: deja de poder elegirse y sigue saliendo en los informes de años anteriores."), cuantasImputaciones.ToString(CultureInfo.CurrentCulture)) };
        }
        return new LoQueImpide();
    }

    /// <summary>Si un centro se puede elegir para un apunte con esa fecha: activo y dentro de sus fechas de alta y baja.</summary>
    public static LoQueImpide SePuedeElegir(CentroDeCoste? centro, DateTime fechaDelApunte)
    {
        if (centro == null)
        {
            return new LoQueImpide { Motivo = LanguageService.T("Analitica.Regla.MaestroDeCentros.3", "No hay ningún centro elegido.") };
        }
        // Unlike SePuedeEscribir, any inactive centre is refused here, whatever its dates say.
        if (!centro.Activo)
        {
            return new LoQueImpide { Motivo = LanguageService.T("Analitica.Regla.MaestroDeCentros.4", "Este centro está dado de baja.") };
        }
        DateTime fecha = fechaDelApunte.Date;
        // The start day itself is allowed; both sides are compared as dates only.
        if (centro.FechaAlta is { } alta && fecha < alta.Date)
        {
            return new LoQueImpide { Motivo = LanguageService.T("Analitica.Regla.MaestroDeCentros.5", "Este centro todavía no existía en esa fecha.") };
        }
        // The leaving day itself is still valid; only dates strictly after it are refused. Times
        // of day are dropped on both sides so a late entry on that day is not rejected.
        if (centro.FechaBaja is { } baja && fecha > baja.Date)
        {
            return new LoQueImpide { Motivo = LanguageService.T("Analitica.Regla.MaestroDeCentros.6", "Este centro ya estaba de baja en esa fecha.") };
        }
        return new LoQueImpide();
    }

    /// <summary>Si se puede escribir un apunte con ese centro y esa fecha: un centro dado de baja con fecha de baja sigue valiendo para los apuntes anteriores a esa fecha.</summary>
    public static LoQueImpide SePuedeEscribir(CentroDeCoste? centro, DateTime fechaDelApunte)
    {
        if (centro == null)
        {
            return new LoQueImpide { Motivo = LanguageService.T("Analitica.Regla.MaestroDeCentros.7", "No hay ningún centro elegido.") };
        }
        // Differs from SePuedeElegir: an inactive centre with a leaving date still passes here and
        // is then judged only by its dates, so entries dated up to that date can still be written.
        // Only an inactive centre with no leaving date is refused outright.
        if (!centro.Activo && centro.FechaBaja == null)
        {
            return new LoQueImpide { Motivo = LanguageService.T("Analitica.Regla.MaestroDeCentros.8", "Este centro está dado de baja.") };
        }
        DateTime fecha = fechaDelApunte.Date;
        if (centro.FechaAlta is { } alta && fecha < alta.Date)
        {
            return new LoQueImpide { Motivo = LanguageService.T("Analitica.Regla.MaestroDeCentros.9", "Este centro todavía no existía en esa fecha.") };
        }
        if (centro.FechaBaja is { } baja && fecha > baja.Date)
        {
            return new LoQueImpide { Motivo = LanguageService.T("Analitica.Regla.MaestroDeCentros.10", "Este centro ya estaba de baja en esa fecha.") };
        }
        return new LoQueImpide();
    }

    /// <summary>Qué centros salen cuando se busca uno para un apunte con esa fecha: los que se pueden elegir, y de un eje, si se pide uno. Ordenados por código.</summary>
    public static List<CentroDeCoste> LosQueSePuedenElegir(IEnumerable<CentroDeCoste>? centros, string? codEje, DateTime fechaDelApunte)
    {
        if (centros == null)
        {
            return new List<CentroDeCoste>();
        }

        // An empty or blank axis means no axis filter at all; the axis is compared trimmed and
        // without case.
        string eje = (codEje ?? "").Trim();
        return centros
            .Where(c => c != null)
            .Where(c => eje.Length == 0 || string.Equals((c.CodEje ?? "").Trim(), eje, StringComparison.OrdinalIgnoreCase))
            .Where(c => SePuedeElegir(c, fechaDelApunte).SePuede)
            .OrderBy(c => (c.CodCentro ?? "").Trim(), StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Si un centro se puede guardar, y por qué no se puede en lenguaje de gestor. Un centro nuevo no puede llamarse igual que uno que ya existe.
    /// </summary>
    public static LoQueImpide SePuedeGuardar(CentroDeCoste? centro, IEnumerable<CentroDeCoste>? losQueYaHay, bool esNuevo)
    {
        if (centro == null)
        {
            return new LoQueImpide { Motivo = LanguageService.T("Analitica.Regla.MaestroDeCentros.11", "No hay ningún centro.") };
        }
        string cod = (centro.CodCentro ?? "").Trim();
        if (cod.Length == 0)
        {
            return new LoQueImpide { Motivo = LanguageService.T("Analitica.Regla.MaestroDeCentros.12", "El centro necesita un código.") };
        }
        if ((centro.Nombre ?? "").Trim().Length == 0)
        {
            return new LoQueImpide { Motivo = LanguageService.T("Analitica.Regla.MaestroDeCentros.13", "El centro necesita un nombre.") };
        }
        if ((centro.CodEje ?? "").Trim().Length == 0)
        {
            return new LoQueImpide { Motivo = LanguageService.T("Analitica.Regla.MaestroDeCentros.14", "El centro tiene que estar en un eje.") };
        }
        // The duplicate check runs only for new centres, so editing an existing centre does not
        // collide with its own stored row.
        if (esNuevo && losQueYaHay != null && losQueYaHay.Any(c => c != null && string.Equals((c.CodCentro ?? "").Trim(), cod, StringComparison.OrdinalIgnoreCase)))
        {
            return new LoQueImpide { Motivo = LanguageService.T("Analitica.Regla.MaestroDeCentros.15", "Ya hay un centro con ese código.") };
        }
        // The check applies only when both dates are set; equal dates are accepted, giving a
        // one-day life.
        if (centro.FechaAlta is { } alta && centro.FechaBaja is { } baja && baja.Date < alta.Date)
        {
            return new LoQueImpide { Motivo = LanguageService.T("Analitica.Regla.MaestroDeCentros.16", "La fecha de baja es anterior a la de alta.") };
        }
        return new LoQueImpide();
    }

    /// <summary>Si un grupo puede colgar del que le han dicho, aparte de no estar en blanco: que no sea él mismo ni uno de los que cuelgan de él.</summary>
    public static LoQueImpide SePuedeColgarDe(string codGrupo, string codPadre, IEnumerable<GrupoDeCentros>? grupos)
    {
        string cod = (codGrupo ?? "").Trim();
        string padre = (codPadre ?? "").Trim();
        if (cod.Length == 0)
        {
            return new LoQueImpide { Motivo = LanguageService.T("Analitica.Regla.MaestroDeCentros.17", "El grupo necesita un código.") };
        }
        // A blank parent means a top-level group, which can never form a loop.
        if (padre.Length == 0)
        {
            return new LoQueImpide();
        }
        if (string.Equals(cod, padre, StringComparison.OrdinalIgnoreCase))
        {
            return new LoQueImpide { Motivo = LanguageService.T("Analitica.Regla.MaestroDeCentros.18", "Un grupo no puede colgar de sí mismo.") };
        }
        // Only the last entry per code survives when codes repeat, compared without case, so a
        // duplicate code contributes a single parent link to the walk.
        Dictionary<string, string> padreDe = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (GrupoDeCentros g in grupos ?? Enumerable.Empty<GrupoDeCentros>())
        {
            if (g == null)
            {
                continue;
            }
            string c = (g.CodGrupo ?? "").Trim();
            if (c.Length != 0)
            {
                padreDe[c] = (g.GrupoPadre ?? "").Trim();
            }
        }
        string paso = padre;
        HashSet<string> visitados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The walk climbs from the proposed parent through the existing parent links; reaching
        // this group means the parent already hangs below it, so linking them would close a loop.
        // Example: A has child B, B has child C; asking C's code to become A's parent starts at C,
        // goes to B, then reaches A and is refused.
        while (paso.Length > 0)
        {
            if (string.Equals(paso, cod, StringComparison.OrdinalIgnoreCase))
            {
                return new LoQueImpide { Motivo = LanguageService.T("Analitica.Regla.MaestroDeCentros.19", "No se puede: ese grupo cuelga de este, así que el árbol daría vueltas sobre sí mismo y la pantalla se quedaría colgada.") };
            }
            // Stops on a group already seen, so an existing loop in the stored data cannot make
            // this climb forever, and stops when a step has no recorded parent, meaning it is a
            // root or an unknown code.
            if (!visitados.Add(paso) || !padreDe.TryGetValue(paso, out string? padresDePaso))
            {
                break;
            }
            paso = padresDePaso ?? "";
        }
        return new LoQueImpide();
    }

    /// <summary>
    /// Los centros de un grupo y de todos los grupos que cuelgan de él, hijos y nietos. Cada grupo se visita una sola vez, así que termina aunque el árbol tenga vueltas.
    /// </summary>
    public static List<CentroDeCoste> LosDeEsteGrupoYSusHijos(string codGrupo, IEnumerable<CentroDeCoste>? centros, IEnumerable<GrupoDeCentros>? grupos)
    {
        List<CentroDeCoste> cayeron = new List<CentroDeCoste>();
        string raiz = (codGrupo ?? "").Trim();
        if (raiz.Length == 0 || centros == null)
        {
            return cayeron;
        }

        // Groups with no parent or no code add no edge; the root itself is always included even if
        // no group row carries its code.
        Dictionary<string, List<string>> hijosDe = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (GrupoDeCentros g in grupos ?? Enumerable.Empty<GrupoDeCentros>())
        {
            if (g == null)
            {
                continue;
            }
            string padre = (g.GrupoPadre ?? "").Trim();
            string hijo = (g.CodGrupo ?? "").Trim();
            if (padre.Length == 0 || hijo.Length == 0)
            {
                continue;
            }
            if (!hijosDe.TryGetValue(padre, out List<string>? enEse))
            {
                hijosDe[padre] = enEse = new List<string>();
            }
            enEse.Add(hijo);
        }

        HashSet<string> abarca = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        Queue<string> pendientes = new Queue<string>();
        pendientes.Enqueue(raiz);
        while (pendientes.Count > 0)
        {
            string uno = pendientes.Dequeue();
            // A group already in the set is skipped before its children are queued, which is what
            // makes the walk finish even when parent links form a loop.
            if (!abarca.Add(uno) || !hijosDe.TryGetValue(uno, out List<string>? despues))
            {
                continue;
            }
            foreach (string h in despues)
            {
                pendientes.Enqueue(h);
            }
        }

        foreach (CentroDeCoste c in centros)
        {
            if (c == null)
            {
                continue;
            }
            // A centre with a blank group never matches, since the root is never blank and blank
            // codes are never added as children.
            if (abarca.Contains((c.CodGrupo ?? "").Trim()))
            {
                cayeron.Add(c);
            }
        }
        return cayeron;
    }

    /// <summary>
    /// Qué columnas se graban de un centro, con su valor. Si se conocen las columnas de la tabla, solo las que hay; las fechas, sin hora.
    /// </summary>
    public static List<(string Columna, object? Valor)> LoQueSeGuardaDeUnCentro(CentroDeCoste? centro, IEnumerable<string>? columnasQueHay)
    {
        List<(string, object?)> fuera = new List<(string, object?)>();
        if (centro == null)
        {
            return fuera;
        }

        HashSet<string> hay = new HashSet<string>((columnasQueHay ?? Enumerable.Empty<string>()).Where(c => c != null).Select(c => c.Trim()), StringComparer.OrdinalIgnoreCase);
        void Anadir(string columna, object? valor)
        {
            // When no column list is given, or it holds nothing, every column is written;
            // otherwise names missing from the table are left out silently.
            if (hay.Count == 0 || hay.Contains(columna))
            {
                fuera.Add((columna, valor));
            }
        }

        Anadir("CodCentroCoste", (centro.CodCentro ?? "").Trim());
        Anadir("Descripcion", (centro.Nombre ?? "").Trim());
        Anadir("Activo", centro.Activo);
        Anadir("CodEje", (centro.CodEje ?? "").Trim());
        Anadir("CodGrupo", (centro.CodGrupo ?? "").Trim());
        // The type is written as its numeric enum value, so reordering the enum members would
        // change what is stored.
        Anadir("Tipo", (int)centro.Tipo);
        // Only the date part is stored; null dates stay null rather than becoming a default date.
        Anadir("FechaAlta", centro.FechaAlta?.Date);
        Anadir("FechaBaja", centro.FechaBaja?.Date);
        return fuera;
    }

    /// <summary>Los campos de un grupo tal cual van a guardarse, sin valores nulos en los textos.</summary>
    public static List<(string Columna, object? Valor)> LoQueSeGuardaDeUnGrupo(GrupoDeCentros? grupo)
    {
        List<(string, object?)> fuera = new List<(string, object?)>();
        if (grupo == null)
        {
            return fuera;
        }
        fuera.Add(("CodEje", (grupo.CodEje ?? "").Trim()));
        fuera.Add(("CodGrupo", (grupo.CodGrupo ?? "").Trim()));
        fuera.Add(("Nombre", (grupo.Nombre ?? "").Trim()));
        fuera.Add(("GrupoPadre", (grupo.GrupoPadre ?? "").Trim()));
        fuera.Add(("Orden", grupo.Orden));
        return fuera;
    }

    /// <summary>Si un grupo se puede borrar: vacío, y sin subgrupos colgados, que si no dejarían de salir bajo nadie.</summary>
    public static LoQueImpide SePuedeBorrarElGrupo(string codGrupo, IEnumerable<CentroDeCoste>? centros, IEnumerable<GrupoDeCentros>? grupos)
    {
        string cod = (codGrupo ?? "").Trim();
        if (cod.Length == 0)
        {
            return new LoQueImpide { Motivo = LanguageService.T("Analitica.Regla.MaestroDeCentros.20", "No hay ningún grupo.") };
        }
        // Group codes on centres are compared trimmed and without case, matching how the tree is
        // built.
        int dentro = (centros ?? Enumerable.Empty<CentroDeCoste>()).Count(c => c != null && string.Equals((c.CodGrupo ?? "").Trim(), cod, StringComparison.OrdinalIgnoreCase));
        if (dentro > 0)
        {
            return new LoQueImpide { Motivo = string.Format(CultureInfo.CurrentCulture, LanguageService.T("Analitica.Regla.MaestroDeCentros.21", "Ese grupo todavía tiene {0} centro(s) dentro. Muévelos a otro grupo antes de borrarlo."), dentro) };
        }
        // Counts direct subgroups only; deeper ones hang from those and are covered once these are
        // dealt with.
        int hijos = (grupos ?? Enumerable.Empty<GrupoDeCentros>()).Count(g => g != null && string.Equals((g.GrupoPadre ?? "").Trim(), cod, StringComparison.OrdinalIgnoreCase));
        if (hijos > 0)
        {
            return new LoQueImpide { Motivo = string.Format(CultureInfo.CurrentCulture, LanguageService.T("Analitica.Regla.MaestroDeCentros.22", "De ese grupo cuelgan {0} subgrupo(s). Bórralos o muévelos antes."), hijos) };
        }
        return new LoQueImpide();
    }

    /// <summary>Cómo se llama un centro, código y nombre juntos.</summary>
    public static string ComoSeLlama(CentroDeCoste? centro)
    {
        if (centro == null)
        {
            return "";
        }
        string cod = (centro.CodCentro ?? "").Trim();
        string nombre = (centro.Nombre ?? "").Trim();
        if (cod.Length == 0)
        {
            return nombre;
        }
        if (nombre.Length == 0)
        {
            return cod;
        }
        // Either part may be blank; the dash only appears when both are present.
        return cod + " — " + nombre;
    }

    /// <summary>Si un centro encaja con lo que se está escribiendo en el buscador: el código o el nombre, sin distinguir mayúsculas ni acentos.</summary>
    public static bool CoincideConLoEscrito(CentroDeCoste? centro, string? escrito)
    {
        if (centro == null)
        {
            return false;
        }
        string buscado = (escrito ?? "").Trim();
        // An empty search matches every centre, so the list shows in full until something is
        // typed.
        if (buscado.Length == 0)
        {
            return true;
        }
        CompareInfo cmp = CultureInfo.InvariantCulture.CompareInfo;
        // IgnoreNonSpace makes accented and plain letters match, so typing without accents still
        // finds accented names.
        const CompareOptions opts = CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace;
        return cmp.IndexOf(centro.CodCentro ?? "", buscado, opts) >= 0
            || cmp.IndexOf(centro.Nombre ?? "", buscado, opts) >= 0;
    }

    /// <summary>Qué centros se pueden elegir: activos y con código, ordenados por código.</summary>
    public static List<CentroDeCoste> LosQueSePuedenElegir(IEnumerable<CentroDeCoste>? centros)
    {
        // Unlike the overload with a date, this one ignores the centre's dates and leaves out
        // centres with blank codes.
        return (centros ?? Enumerable.Empty<CentroDeCoste>())
            .Where(c => c != null && c.Activo && (c.CodCentro ?? "").Trim().Length > 0)
            .OrderBy(c => (c.CodCentro ?? "").Trim(), StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}

/// <summary>Una celda de la matriz centros × cuentas.</summary>
public sealed class CeldaDeMatriz
{
    public string Fila { get; init; } = "";
    public string Columna { get; init; } = "";
    public decimal Importe { get; init; }
    public int Cuantas { get; init; }
}

/// <summary>Una línea de la matriz: los importes por cuenta, el total y cuántos apuntes.</summary>
public sealed class FilaDeMatriz
{
    public string Clave { get; init; } = "";
    public string Nombre { get; init; } = "";
    public List<decimal> Importes { get; init; } = new List<decimal>();
    public decimal Total { get; init; }
    public int Cuantas { get; init; }
}

/// <summary>El total del año anterior y la diferencia con el actual.</summary>
public sealed class LoDelAnoAnterior
{
    public string ComoSeDice { get; init; } = "";
    public decimal Total { get; init; }
    public decimal? Diferencia { get; init; }
}
