using System.Threading.Tasks;
using Avalonia.Controls;
using SolvaDor.Shared.I18n;
using SolvaDor.Shared.Views;

namespace SolvaDor.Modules.Contabilidad.Views;

/// <summary>
/// Confirmación para cerrar el estudio. Usa el <see cref="DialogoDeAviso.PreguntarAsync"/>
/// compartido (la misma apariencia que el resto de diálogos de la app).
/// </summary>
public static class ConfirmarAnalitica
{
    /// <summary>
    /// Pregunta sí/no. Fallback hardcoded ESPAÑOL si no hay traducción al idioma actual
    /// para la clave `Analitica.Confirmar.Titulo` o la `clave` del mensaje.
    /// </summary>
    public static Task<bool> Seguro(Window ventana, string clave, string mensaje)
        => DialogoDeAviso.PreguntarAsync(
            ventana,
            LanguageService.T("Analitica.Confirmar.Titulo", "¿Seguro?"),
            LanguageService.T(clave, mensaje));

    /// <summary>
    /// Igual que <see cref="Seguro"/> pero con el texto YA resuelto. Atajo para quien
    /// ya usa un formateador con placeholders.
    /// </summary>
    public static Task<bool> SeguroConTexto(Window ventana, string texto)
        => DialogoDeAviso.PreguntarAsync(
            ventana,
            LanguageService.T("Analitica.Confirmar.Titulo", "¿Seguro?"),
            texto);
}
