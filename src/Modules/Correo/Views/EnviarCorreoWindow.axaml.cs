/*
 * Window that builds its view model from an optional context and lets the user pick files to
 * attach, handing each file's local path to that view model.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using SolvaDor.Modules.Correo.Models;
using SolvaDor.Modules.Correo.ViewModels;
using Avalonia.Platform.Storage;

namespace SolvaDor.Modules.Correo.Views;

public partial class EnviarCorreoWindow : Window
{
    /// <summary>
    /// Delegates with a null context, so the view model is created without one.
    /// </summary>
    public EnviarCorreoWindow() : this(null) { }

    public EnviarCorreoWindow(EnviarCorreoContexto? contexto)
    {
        InitializeComponent();
        DataContext = new EnviarCorreoViewModel(contexto);
    }

    private async void AnadirAdjunto_Click(object? sender, RoutedEventArgs e)
    {
        // Skips silently if the DataContext is no longer the expected view model.
        if (DataContext is not EnviarCorreoViewModel vm) return;
        var storage = TopLevel.GetTopLevel(this)?.StorageProvider;
        if (storage is null) return;

        var archivos = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Seleccionar archivos adjuntos",
            AllowMultiple = true
        });
        if (archivos.Count == 0) return;

        foreach (var archivo in archivos)
        {
            // Files without a local file-system path yield null and are skipped rather than added.
            var ruta = archivo.TryGetLocalPath();
            if (!string.IsNullOrWhiteSpace(ruta))
                vm.AgregarAdjunto(ruta);
        }
    }
}
