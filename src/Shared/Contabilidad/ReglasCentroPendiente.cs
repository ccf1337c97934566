using System.Globalization;
using SolvaDor.Shared.I18n;

namespace SolvaDor.Shared.Contabilidad;

/// <summary>
/// El «centro pendiente»: el centro al que va lo que todavía no se sabe a qué centro imputar. Lo imputado en
/// él sigue saliendo como trabajo por hacer, y en los informes se marca como pendiente de asignar.
///
/// El centro NO se crea solo: hay que darlo de alta, con su eje (por defecto el 1), y elegirlo en el parámetro.
/// </summary>
public static class ReglasCentroPendiente
{
    /// <summary>La clave del parámetro donde se guarda el código del centro pendiente.</summary>
    public const string ClaveDelParametro = "CentroPendiente";

    /// <summary>El código que se propone al darlo de alta.</summary>
    public const string CodigoQueSePropone = "PENDIENTE";

    /// <summary>El nombre que se propone al darlo de alta.</summary>
    public const string NombreQueSePropone = "Pendiente de asignar";

    /// <summary>El código del centro pendiente, o vacío si no hay ninguno guardado o el guardado no está en
    /// el maestro de centros.</summary>
    public static string ElPendiente(string? valorGuardado, IEnumerable<CentroDeCoste> centros)
    {
        var guardado = (valorGuardado ?? "").Trim();
        if (guardado.Length == 0)
            return "";
        // The match ignores case and surrounding spaces, but the master's own spelling is
        // returned.
        var centro = (centros ?? Enumerable.Empty<CentroDeCoste>()).FirstOrDefault(c => c is not null && string.Equals((c.CodCentro ?? "").Trim(), guardado, StringComparison.OrdinalIgnoreCase));
        return centro is not null ? (centro.CodCentro ?? "").Trim() : "";
    }

    /// <summary>Si un centro es el pendiente. Sin centro pendiente, ninguno lo es.</summary>
    public static bool EsElPendiente(string? codCentro, string? pendiente)
    {
        var p = (pendiente ?? "").Trim();
        // With no pending centre configured, nothing matches, not even a blank code.
        return p.Length > 0 && string.Equals((codCentro ?? "").Trim(), p, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Por qué no se puede guardar ese código como el pendiente, o vacío si se puede: tiene que
    /// estar en el maestro, activo y no ser un centro común.</summary>
    public static string PorQueNoVale(string? codCentro, IEnumerable<CentroDeCoste> centros)
    {
        var cod = (codCentro ?? "").Trim();
        // A blank code is valid and means no pending centre is configured.
        if (cod.Length == 0)
            return "";   // en blanco vale: no hay centro pendiente
        var centro = (centros ?? Enumerable.Empty<CentroDeCoste>()).FirstOrDefault(c => c is not null && string.Equals((c!.CodCentro ?? "").Trim(), cod, StringComparison.OrdinalIgnoreCase));
        if (centro is null)
            return string.Format(CultureInfo.CurrentCulture, LanguageService.T("Analitica.Regla.CentroPendiente.1", "El centro «{0}» no está en el maestro de centros."), cod);
        // An inactive centre is refused because it could not be picked on new entries.
        if (!centro.Activo)
            return string.Format(CultureInfo.CurrentCulture, LanguageService.T("Analitica.Regla.CentroPendiente.2", "El centro «{0}» está dado de baja, y no se podría elegir en los apuntes nuevos."), cod);
        if (centro.Tipo == TipoDeCentro.Comun)
            // Un COMÚN no vale: los repartos periódicos lo repartirían entre los principales.
            return string.Format(CultureInfo.CurrentCulture, LanguageService.T("Analitica.Regla.CentroPendiente.3", "El centro «{0}» es común: los repartos periódicos lo repartirían entre los principales, y lo pendiente desaparecería del panel sin que nadie lo hubiera asignado. Elige uno principal."), cod);
        // An active, non-common centre that exists in the master is valid.
        return "";
    }

    /// <summary>El centro pendiente que se da de alta, en el eje que se indique; el 1 si no se indica.</summary>
    public static CentroDeCoste ElQueSeCrea(string? codEje) => new()
    {
        CodCentro = CodigoQueSePropone,
        Nombre = NombreQueSePropone,
        CodEje = string.IsNullOrWhiteSpace(codEje) ? "1" : codEje!.Trim(),
        Tipo = TipoDeCentro.Principal,
        Activo = true,
    };

    /// <summary>Cómo se presenta en los informes, para no confundirlo con los demás centros.</summary>
    public static string ComoSeLlamaEnLosInformes(string nombre) => string.Format(CultureInfo.CurrentCulture, LanguageService.T("Analitica.Regla.CentroPendiente.4", "{0} (pendiente de asignar)"), nombre);

    /// <summary>Lo que hay que saber del pendiente, para el aviso del alta y la ayuda.</summary>
    public static string ComoEsta(string pendiente) => pendiente.Length == 0
        ? LanguageService.T("Analitica.Regla.CentroPendiente.5", "No hay centro pendiente. Si se elige uno, lo que se le impute sale en el panel de pendientes como trabajo por hacer, aunque ya tenga centro.")
        : string.Format(CultureInfo.CurrentCulture, LanguageService.T("Analitica.Regla.CentroPendiente.6", "Lo que se impute a «{0}» sale en el panel de pendientes como trabajo por hacer. En el cuadre cuenta como imputado, y en los informes sale marcado como «pendiente de asignar»."), pendiente);

    /// <summary>Cuántos apuntes y qué importe hay en el centro pendiente, o vacío si no hay pendiente o no
    /// tiene apuntes.</summary>
    public static string LoQueHayEnElPendiente(string pendiente, decimal importe, int apuntes)
        => pendiente.Length == 0 || apuntes == 0
            ? ""
            : string.Format(CultureInfo.CurrentCulture, LanguageService.T("Analitica.Regla.CentroPendiente.7", "{0} apunte(s) en el centro pendiente «{1}»: {2} € imputados pero por asignar."), apuntes.ToString(CultureInfo.CurrentCulture), pendiente, importe.ToString("N2", CultureInfo.CurrentCulture));
}
