namespace SolvaDor.Shared.Licencias;

/// <summary>
/// Los mensajes al usuario sobre la licencia, en un solo sitio.
/// </summary>
public static class TextosLicencia
{
    private const string PrefijoNoValida = "La licencia guardada no es válida. ";

    /// <summary>
    /// An empty date gives an empty string, so a licence with no date still formats its message
    /// instead of throwing.
    /// </summary>
    private static string F(DateOnly? fecha)
        => fecha?.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture) ?? "";

    /// <summary>Solo rellena marcadores: las traducciones no se fijan.</summary>
    private static string T(string clave, string reserva, params object[] datos)
        => string.Format(System.Globalization.CultureInfo.InvariantCulture,
            I18n.LanguageService.T(clave, reserva), datos);

    /// <summary>
    /// El mensaje del estado de la licencia, con las fechas completas.
    /// <paramref name="fechaPublicacionVersion"/> es la de esta aplicación.
    /// </summary>
    public static string Mensaje(SituacionLicencia s, DateOnly fechaPublicacionVersion)
    {
        var l = s.Licencia;
        switch (s.Estado)
        {
            case EstadoLicencia.SinLicencia:
                return T("Licencia.Estado.SinLicencia",
                    "Versión gratuita: puedes usar todo el programa menos emitir facturas de cliente. Para facturar, carga una licencia.");
            case EstadoLicencia.NoValida:
            {
                // Quita el prefijo para evitarlo repetido en español y traducido.
                var motivo = s.Mensaje.StartsWith(PrefijoNoValida, StringComparison.Ordinal)
                    ? s.Mensaje[PrefijoNoValida.Length..]
                    : s.Mensaje;
                return T("Licencia.Estado.NoValida",
                    "La licencia guardada no es válida. {0}", motivo);
            }
            case EstadoLicencia.PendienteActivar:
                return T("Licencia.Estado.PendienteActivar",
                    "Hay que activar la licencia en este equipo. Necesita conexión a internet solo un momento.");
            case EstadoLicencia.ActivacionCaducada:
                return T("Licencia.Estado.ActivacionCaducada",
                    "Este equipo lleva demasiado tiempo sin conectar con el servicio de licencias (desde antes del {0}). Conéctalo a internet para seguir facturando.",
                    F(s.ActivacionHasta));
            // The dates compared are this build's publication date and the licence's update limit,
            // so a newer install can block invoicing while an older one still invoices.
            case EstadoLicencia.VersionNoCubierta:
                return T("Licencia.Estado.VersionNoCubierta",
                    "Esta versión se publicó el {0} y tu licencia cubre las publicadas hasta el {1}. Renueva las actualizaciones con tu distribuidor ({2}) o vuelve a instalar la versión anterior: con ella sigues facturando.",
                    F(fechaPublicacionVersion), F(l?.ActualizacionesHasta), l?.Distribuidor);
            case EstadoLicencia.DemoCaducada:
                return T("Licencia.Estado.DemoCaducada",
                    "La demostración terminó el {0}. Pide la licencia a tu distribuidor: {1}.",
                    F(l?.Caduca), l?.Distribuidor);
            case EstadoLicencia.Demo:
                return T("Licencia.Estado.Demo",
                    "Demostración hasta el {0}. Solo factura en empresas en entorno de Pruebas: sin validez fiscal.",
                    F(l?.Caduca));
            case EstadoLicencia.Activa:
                return T("Licencia.Estado.Activa",
                    "Licencia {0} de {1}. Actualizaciones hasta el {2}.",
                    l?.Id, l?.Titular, F(l?.ActualizacionesHasta));
            // Any state not listed here shows the raw message from the licence check unchanged.
            default:
                return s.Mensaje;
        }
    }

    /// <summary>Cuelga al final de aviso y freno.</summary>
    public static string DondeSeMira()
        => I18n.LanguageService.T("Licencia.Freno.DondeSeMira",
            "La licencia se mira y se carga en Ayuda → Licencia.");

    /// <summary>
    /// Por qué la factura no se puede emitir con esta licencia, en palabras.
    /// <see langword="null"/> si sí se puede.
    /// </summary>
    public static string? PorQueNoSePuedeFacturar(
        SituacionLicencia s, DateOnly fechaPublicacionVersion, bool empresaEnModoOficial, bool empresaEnEntornoPruebas)
    {
        if (ReglasLicencia.PuedeEmitirFactura(s, empresaEnModoOficial, empresaEnEntornoPruebas))
        {
            return null;
        }

        // PuedeFacturar true but PuedeEmitirFactura false means the licence itself could invoice
        // and only the company setup blocks it, so the demo reason is given instead of the licence
        // state.
        var motivo = s.PuedeFacturar
            ? I18n.LanguageService.T("Licencia.Freno.DemoFueraDePruebas", "Con una licencia de demostración solo se puede facturar en una empresa que esté en VERI*FACTU y en el entorno de Pruebas. Esta no lo está: sus facturas serían reales.")
            : Mensaje(s, fechaPublicacionVersion);

        // The pointer to where the licence is checked always goes last, after the reason.
        return motivo + " " + DondeSeMira();
    }

    /// <summary>Lo mismo, al intentar pasar la empresa de Pruebas a Producción. <c>null</c> si se puede.</summary>
    public static string? PorQueNoSePuedePasarAProduccion(SituacionLicencia s)
        => s.SoloEntornoPruebas
            ? I18n.LanguageService.T("Licencia.Freno.DemoAProduccion", "Con una licencia de demostración no se puede pasar a Producción: allí las facturas son reales. Para eso hace falta la licencia completa; pídesela a tu distribuidor.")
            : null;

    /// <summary>El estado en pocas palabras; vacío con la licencia activa.</summary>
    public static string Corto(SituacionLicencia s)
    {
        switch (s.Estado)
        {
            // Empty on purpose so an active licence shows no status text at all.
            case EstadoLicencia.Activa:
                return "";
            case EstadoLicencia.Demo:
                return I18n.LanguageService.T("Licencia.Corto.Demo", "Demostración");
            case EstadoLicencia.SinLicencia:
                return I18n.LanguageService.T("Licencia.Corto.SinLicencia", "Sin licencia: no factura");
            // Every other state, expired or pending, collapses to the same short "does not
            // invoice" text.
            default:
                return I18n.LanguageService.T("Licencia.Corto.NoFactura", "Licencia: no factura");
        }
    }
}
