using System;
using System.IO;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using SolvaDor.Modules.Correo.ViewModels;

namespace SolvaDor.Modules.Correo.Views;

/// <summary>
/// Editor de plantillas de correo. El cuerpo se maneja como texto (HTML) en
/// un TextBox; la toolbar inserta/envuelve etiquetas simples en la selección
/// actual del cuerpo.
/// </summary>
public partial class PlantillasCorreoEditorWindow : Window
{
    public PlantillasCorreoEditorWindow()
    {
        InitializeComponent();
        DataContext = new PlantillasCorreoEditorViewModel();
    }

    // ----- Toolbar de formato --------------------------------------------------

    private void Negrita_Click(object? sender, RoutedEventArgs e)
        => EnvolverSeleccion("<b>", "</b>");

    private void Cursiva_Click(object? sender, RoutedEventArgs e)
        => EnvolverSeleccion("<i>", "</i>");

    private void Subrayado_Click(object? sender, RoutedEventArgs e)
        => EnvolverSeleccion("<u>", "</u>");

    private void AplicarTamano_Click(object? sender, RoutedEventArgs e)
    {
        // El Tag de cada ComboBoxItem es un número en px ("12", "14", "18", "24").
        var item = ComboTamano.SelectedItem as ComboBoxItem;
        // With nothing selected the size falls back to 14, matching the combo's default
        // SelectedIndex of 1.
        string tagPx = item?.Tag?.ToString() ?? "14";
        EnvolverSeleccion($"<span style=\"font-size:{tagPx}px\">", "</span>");
    }

    /// <summary>
    /// Envuelve el texto seleccionado en el cuerpo con <paramref name="apertura"/>/
    /// <paramref name="cierre"/> y conserva la selección interna. Si no hay
    /// selección, inserta ambas etiquetas y deja el cursor entre ellas.
    /// </summary>
    private void EnvolverSeleccion(string apertura, string cierre)
    {
        var box = CuerpoBox;
        int inicio = box.SelectionStart;
        int fin = box.SelectionEnd;
        // Avalonia can report SelectionEnd before SelectionStart after a backward drag, so the two
        // are swapped to keep Substring's length non-negative.
        if (fin < inicio) (inicio, fin) = (fin, inicio);

        string texto = box.Text ?? "";
        // Both ends are clamped to the current text because the selection can be stale after the
        // binding replaces Text; an empty body yields 0..0 and just inserts both tags.
        inicio = Math.Clamp(inicio, 0, texto.Length);
        fin = Math.Clamp(fin, 0, texto.Length);

        string seleccion = texto.Substring(inicio, fin - inicio);
        // Assigning Text resets the selection, so the new range is computed afterwards from the
        // old start plus the opening tag length.
        box.Text = texto[..inicio] + apertura + seleccion + cierre + texto[fin..];

        // Reposicionar el cursor dentro de la selección (entre apertura y fin).
        int nuevoInicio = inicio + apertura.Length;
        box.SelectionStart = nuevoInicio;
        box.SelectionEnd = nuevoInicio + seleccion.Length;
        box.Focus();
    }

    // ----- Imagen --------------------------------------------------------------

    private async void InsertarImagen_Click(object? sender, RoutedEventArgs e)
    {
        var box = CuerpoBox;
        var top = TopLevel.GetTopLevel(this);
        var provider = top?.StorageProvider;
        if (provider is null) return;

        var archivos = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Seleccionar imagen",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("Imágenes")
                {
                    Patterns = new[] { "*.png", "*.jpg", "*.jpeg", "*.gif" },
                },
            },
        });
        if (archivos.Count == 0) return;

        // Only local files are read; a picker result without a local path is ignored.
        string? ruta = archivos[0].TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(ruta) || !File.Exists(ruta)) return;

        var bytes = await File.ReadAllBytesAsync(ruta);
        string ext = Path.GetExtension(ruta).TrimStart('.').ToLowerInvariant();
        // The MIME type comes from the extension alone; anything outside jpg, jpeg and gif is
        // labelled image/png.
        string mime = ext switch
        {
            "jpg" or "jpeg" => "image/jpeg",
            "gif" => "image/gif",
            _ => "image/png",
        };
        // Base64 grows the data by a third, so a 600000-byte file adds about 800000 characters to
        // the body.
        string base64 = Convert.ToBase64String(bytes);
        string imgTag = $"<img src=\"data:{mime};base64,{base64}\" style=\"max-width:100%;\" alt=\"imagen\" />";

        // Insertar en la posición del cursor.
        string texto = box.Text ?? "";
        int inicio = Math.Clamp(box.CaretIndex, 0, texto.Length);
        box.Text = texto[..inicio] + imgTag + texto[inicio..];
        box.CaretIndex = inicio + imgTag.Length;
        box.Focus();

        // The warning is raised after the image has been inserted; it does not block the
        // insertion.
        if (bytes.Length > 500000
            && DataContext is PlantillasCorreoEditorViewModel vm)
        {
            vm.AvisarImagenGrande(bytes.Length);
        }
    }
}
