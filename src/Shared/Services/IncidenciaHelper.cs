using Avalonia.Controls;
using Avalonia.Media;

namespace SolvaDor.Shared.Services;

/// <summary>
/// Una incidencia es lo que ha salido mal al margen de una operación que sí se ha hecho (por
/// ejemplo, la factura se crea pero no sus recibos). Va detrás del mensaje, separada por una
/// marca, y se enseña resaltada; además queda anotada en diagnostico_incidencias.txt.
/// </summary>
public static class IncidenciaHelper
{
    private const string Marca = "\n⚠ ";

    public static IBrush Color => Brushes.DarkOrange;

    /// <summary>El mensaje con la incidencia detrás, o el mensaje solo si no hay incidencia.</summary>
    public static string Combinar(string mensaje, string? incidencia)
        => string.IsNullOrWhiteSpace(incidencia) ? mensaje : mensaje + Marca + incidencia.Trim();

    /// <summary>Lo contrario de <see cref="Combinar"/>: el mensaje y la incidencia (null si no hay).</summary>
    public static (string Texto, string? Incidencia) Separar(string mensaje)
    {
        var texto = mensaje ?? "";
        var i = texto.IndexOf(Marca, StringComparison.Ordinal);
        return i < 0 ? (texto, null) : (texto[..i], texto[(i + Marca.Length)..]);
    }

    /// <summary>Pone el mensaje en el TextBlock: en su color si todo fue bien, resaltado si hubo incidencia.</summary>
    public static void AplicarEnTextBlock(TextBlock textBlock, string mensaje, IImmutableSolidColorBrush colorSiVaBien, string? incidencia)
    {
        textBlock.Text = Combinar(mensaje, incidencia);
        textBlock.Foreground = string.IsNullOrWhiteSpace(incidencia) ? colorSiVaBien : Color;
    }

    /// <summary>Anota la incidencia (un texto o una excepción) con la fecha; nunca lanza.</summary>
    public static void Registrar(object? incidencia)
    {
        try
        {
            File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "diagnostico_incidencias.txt"),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {incidencia}{Environment.NewLine}");
        }
        catch
        {
        }
    }
}
