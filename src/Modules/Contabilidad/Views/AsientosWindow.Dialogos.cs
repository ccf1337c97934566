/*
 * Builds three modal dialogs in code, each a fixed-layout Window shown with ShowDialog centred on
 * this window. Each dialog's result lives in a local variable that button or list handlers set
 * before closing; the awaiting method reads it once ShowDialog completes. One asks the user to
 * confirm and returns a bool, one only shows a warning message passed with an event, and one lets
 * the user pick a template from a list and returns its code or null.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Avalonia.Controls.Shapes;
using SolvaDor.Modules.Contabilidad.Models;
using System;
using System.Collections.ObjectModel;
using SolvaDor.Shared;
using SolvaDor.Shared.Services;
using System.Threading.Tasks;

namespace SolvaDor.Modules.Contabilidad.Views;

public partial class AsientosWindow : Window
{
    /// <summary>
    /// Returns true only when the red "Eliminar" button closed the dialog. Cancelar and the
    /// window's own close control both leave the flag at false.
    /// </summary>
    private async Task<bool> MostrarConfirmacionAsync(string titulo, string mensaje)
    {
        // This variable is captured by the Eliminar lambda. Starting at false makes every other
        // way of closing count as a refusal.
        var confirmado = false;
        var dialogo = new Window
        {
            Title = titulo,
            Width = 440,
            Height = 200,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false,
            Background = Brushes.White,
        };
        var btnEliminar = new Button
        {
            Content = "Eliminar",
            Width = 100,
            Height = 32,
            Background = new SolidColorBrush(Color.Parse("#DC2626")),
            Foreground = Brushes.White,
        };
        // The flag is set before Close, so it is already true when the awaited ShowDialog resumes.
        btnEliminar.Click += (_, _) => { confirmado = true; dialogo.Close(); };
        var btnCancelar = new Button { Content = "Cancelar", Width = 100, Height = 32 };
        btnCancelar.Click += (_, _) => dialogo.Close();
        dialogo.Content = new Border
        {
            Padding = new Thickness(18),
            Child = new StackPanel
            {
                Spacing = 16,
                Children =
                {
                    new TextBlock { Text = titulo, FontSize = 16, FontWeight = FontWeight.Bold },
                    new TextBlock { Text = mensaje, TextWrapping = TextWrapping.Wrap },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Children = { btnCancelar, btnEliminar }
                    }
                }
            }
        };
        // With this window as owner, the dialog blocks input to it until closed. Only then does
        // execution continue and read the flag.
        await dialogo.ShowDialog(this);
        return confirmado;
    }

    /// <summary>
    /// Event handler that shows the message text in bold, coloured by IncidenciaHelper.Color, under
    /// a fixed title. Nothing is returned; awaiting only keeps the handler running until the user
    /// closes the dialog.
    /// </summary>
    private async void ViewModel_SolicitarAvisoIncidencia(object? sender, string mensaje)
    {
        var btnAceptar = new Button
        {
            Content = "Aceptar",
            Width = 100,
            Height = 32,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        var dialogo = new Window
        {
            Title = "Asiento descuadrado",
            Width = 460,
            Height = 220,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false,
            Background = Brushes.White,
        };
        // This is wired after dialogo is declared because the lambda captures that variable.
        btnAceptar.Click += (_, _) => dialogo.Close();

        dialogo.Content = new Border
        {
            Padding = new Thickness(18),
            Child = new StackPanel
            {
                Spacing = 12,
                Children =
                {
                    new TextBlock
                    {
                        Text = mensaje,
                        TextWrapping = TextWrapping.Wrap,
                        Foreground = IncidenciaHelper.Color,
                        FontWeight = FontWeight.Bold
                    },
                    btnAceptar
                }
            }
        };
        await dialogo.ShowDialog(this);
    }

    /// <summary>
    /// Lists the templates by their Descripcion and returns the CodPredef of the selected one. It
    /// returns null when the user cancels, closes the window, or confirms with nothing selected.
    /// </summary>
    private async Task<string?> MostrarSelectorPlantillaAsync(
        ObservableCollection<PlantillaPredefinida> plantillas)
    {
        string? elegido = null;
        var dialogo = new Window
        {
            Title = "Usar plantilla",
            Width = 420,
            Height = 420,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Brushes.White,
        };
        // The ListBox uses the caller's ObservableCollection directly, so changes made to it while
        // the dialog is open appear in the list.
        var lista = new ListBox
        {
            ItemsSource = plantillas,
            DisplayMemberBinding = new Avalonia.Data.Binding("Descripcion")
        };
        var btnUsar = new Button
        {
            Content = "Usar",
            Width = 90,
            Height = 32,
            Background = new SolidColorBrush(Color.Parse("#2563EB")),
            Foreground = Brushes.White
        };
        // Pressing Usar with no selection still closes the dialog, and elegido stays null.
        btnUsar.Click += (_, _) =>
        {
            if (lista.SelectedItem is PlantillaPredefinida p)
                elegido = p.CodPredef;
            dialogo.Close();
        };
        var btnCancelar = new Button { Content = "Cancelar", Width = 90, Height = 32 };
        btnCancelar.Click += (_, _) => dialogo.Close();
        // A double-tap acts like Usar, taking whatever SelectedItem holds at that moment.
        lista.DoubleTapped += (_, _) =>
        {
            if (lista.SelectedItem is PlantillaPredefinida p)
                elegido = p.CodPredef;
            dialogo.Close();
        };
        // Title and buttons are docked top and bottom; the list is added last so it fills the
        // remaining height.
        dialogo.Content = new Border
        {
            Padding = new Thickness(18),
            Child = new DockPanel
            {
                Children =
                {
                    new TextBlock
                    {
                        Text = "Elige la plantilla a usar:",
                        FontWeight = FontWeight.Bold,
                        Margin = new Thickness(0, 0, 0, 10),
                        [DockPanel.DockProperty] = Dock.Top
                    },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Margin = new Thickness(0, 10, 0, 0),
                        [DockPanel.DockProperty] = Dock.Bottom,
                        Children = { btnCancelar, btnUsar }
                    },
                    lista
                }
            }
        };
        await dialogo.ShowDialog(this);
        // This is null unless the Usar or double-tap handler found a PlantillaPredefinida
        // selected.
        return elegido;
    }
}
