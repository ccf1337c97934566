using System.Globalization;
using SolvaDor.Shared.I18n;

namespace SolvaDor.Shared.Contabilidad;

/// <summary>
/// La decisión de si una empresa lleva analítica, para pensársela UNA VEZ.
///
/// En VB6 la analítica no era un interruptor: era el mero hecho de que hubiera centros de
/// coste en el plan analítico. La regla va aquí y la leen todos los sitios que tienen que
/// saberla.
///
/// El interruptor se entiende de los dos lados:
///   -> apagar en una empresa VIRGEN no cambia NADA: no hay nada imputado que proteger.
///   -> apagar en una empresa CON imputaciones deja de imputar lo nuevo y los informes
///      siguen leyendo lo de atrás, así que no es un borrado.
/// </summary>
public static class ReglasActivarLaAnalitica
{
    /// <summary>
    /// La clave de Configuracion. A falta de ella la decisión vuelve al mero hecho de que
    /// haya imputaciones o centros, como funcionaba en VB6.
    /// </summary>
    public const string ClaveDelInterruptor = "AnaliticaActiva";

    /// <summary>
    /// These are the values ComoSeGuarda writes, and LoQueDiceElValorGuardado reads them back.
    /// </summary>
    public const string Encendido = "1";
    public const string Apagado = "0";

    /// <summary>
    /// Null = la Configuracion no habla de esto: se decide por lo que hay escrito.
    /// Lo que diga un valor que no se entiende también es null, no apagado: callarse no es
    /// decir no.
    /// </summary>
    public static ComoEstaLaAnalitica? LoQueDiceElValorGuardado(string? valor)
    {
        var dicho = (valor ?? "").Trim();
        if (dicho.Length == 0)
        {
            return null;
        }

        // Read by first letter, so "si", "true" and "yes" switch it on; this check runs before the
        // off check.
        if (string.Equals(dicho, "1", StringComparison.Ordinal)
            || dicho.StartsWith("s", StringComparison.OrdinalIgnoreCase)
            || dicho.StartsWith("t", StringComparison.OrdinalIgnoreCase)
            || dicho.StartsWith("y", StringComparison.OrdinalIgnoreCase))
        {
            return ComoEstaLaAnalitica.Encendida;
        }

        // "no", "false" and "0" switch it off; text such as "2" or "x" gives null, not off.
        if (string.Equals(dicho, "0", StringComparison.Ordinal)
            || dicho.StartsWith("n", StringComparison.OrdinalIgnoreCase)
            || dicho.StartsWith("f", StringComparison.OrdinalIgnoreCase))
        {
            return ComoEstaLaAnalitica.Apagada;
        }

        return null;
    }

    /// <summary>
    /// Sin Configuracion manda lo escrito: basta con que haya imputaciones o centros para
    /// que esté encendida. Una empresa con cien mil imputaciones y ni un centro es el caso
    /// que protege la conta que ya se ha escrito.
    /// </summary>
    public static ComoEstaLaAnalitica ComoEsta(string? valorGuardado, int cuantasImputaciones, int cuantosCentros)
    {
        // An explicit saved value always wins, even over existing imputations.
        var explicito = LoQueDiceElValorGuardado(valorGuardado);
        if (explicito.HasValue)
        {
            return explicito.Value;
        }

        // Off only when there are neither imputations nor centres; either one alone switches it
        // on.
        return cuantasImputaciones <= 0 && cuantosCentros <= 0
            ? ComoEstaLaAnalitica.Apagada
            : ComoEstaLaAnalitica.Encendida;
    }

    public static bool EstaEncendida(string? valorGuardado, int cuantasImputaciones, int cuantosCentros)
        => ComoEsta(valorGuardado, cuantasImputaciones, cuantosCentros) == ComoEstaLaAnalitica.Encendida;

    public static string ComoSeGuarda(bool encendida)
        => encendida ? Encendido : Apagado;

    // Lo que el panel le diga al que acaba de tocar el interruptor: qué pasa a partir de
    // ahora y qué pasa con lo que ya hay.

    public static string LoQuePasaSiSeApaga(int cuantasImputaciones)
        => cuantasImputaciones <= 0
            ? LanguageService.T("Analitica.Regla.ActivarLaAnalitica.1","La analítica se queda apagada. El programa funciona exactamente como antes: ni se anota nada ni se pregunta por centros en ningún sitio.")
            : string.Format(
                CultureInfo.CurrentCulture,
                LanguageService.T("Analitica.Regla.ActivarLaAnalitica.2","La analítica se apaga para lo NUEVO: a partir de ahora los asientos y las facturas no van a anotar centro de coste. Las {0} imputaciones que ya hay no se borran y los informes las siguen enseñando, así que lo de los meses anteriores se puede seguir mirando. Si la vuelves a encender, los meses que hayan pasado apagados se quedan sin imputar: para rellenarlos están el panel de pendientes y el botón de arrancar con datos."),
                cuantasImputaciones.ToString("N0", CultureInfo.CurrentCulture));

    /// <summary>
    /// The message is chosen by whether imputations already exist: with none, it warns that past
    /// postings remain unimputed.
    /// </summary>
    public static string LoQuePasaSiSeEnciende(int cuantasImputaciones)
        => cuantasImputaciones <= 0
            ? LanguageService.T("Analitica.Regla.ActivarLaAnalitica.4","La analítica queda encendida. Lo que se contabilice desde ahora anotará su centro, pero lo que ya está contabilizado se queda sin imputar: para traerlo, usa «Arrancar con datos» en los paneles de analítica.")
            : LanguageService.T("Analitica.Regla.ActivarLaAnalitica.3","La analítica vuelve a estar encendida. Lo que se contabilice desde ahora anotará su centro de coste otra vez.");

    public static string ComoSeDice(ComoEstaLaAnalitica como)
        => como == ComoEstaLaAnalitica.Encendida
            ? LanguageService.T("Analitica.Regla.ActivarLaAnalitica.5","encendida")
            : LanguageService.T("Analitica.Regla.ActivarLaAnalitica.6","apagada");

    /// <summary>
    /// Explains the state reached without a saved value; imputations are checked first, and the
    /// order matches ComoEsta.
    /// </summary>
    public static string PorQueEstaAsiSinTocarla(int cuantasImputaciones, int cuantosCentros)
    {
        if (cuantasImputaciones > 0)
        {
            return string.Format(
                CultureInfo.CurrentCulture,
                LanguageService.T("Analitica.Regla.ActivarLaAnalitica.7","Está encendida porque esta empresa ya tiene {0} imputaciones anotadas: apagarla sola habría dejado de anotar sin avisar."),
                cuantasImputaciones.ToString("N0", CultureInfo.CurrentCulture));
        }

        if (cuantosCentros > 0)
        {
            return string.Format(
                CultureInfo.CurrentCulture,
                LanguageService.T("Analitica.Regla.ActivarLaAnalitica.8","Está encendida porque esta empresa ya tiene {0} centros de coste dados de alta."),
                cuantosCentros.ToString("N0", CultureInfo.CurrentCulture));
        }

        return LanguageService.T("Analitica.Regla.ActivarLaAnalitica.9","Está apagada porque esta empresa no tiene ni imputaciones ni centros de coste: es el estado de una empresa que no usa la analítica.");
    }

}
