using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace SolvaDor.Shared.Services;

// Servicio de dialogos modales reutilizable para todo el proyecto.
// Pasamos SIEMPRE el owner (la ventana desde la que se abre) y con ello se centra sobre ella.
// Estetica: titulo + mensaje + acciones.
public static class DialogService
{
    // Ventana activa de la app: la de CUALQUIER ventana que este enfocada, no solo la
    // principal. Si ninguna esta activa (p. ej. el foco esta en otra app), devuelve la
    // principal como fallback.
    public static Avalonia.Controls.Window? VentanaActiva()
    {
        try
        {
            var desktop = Avalonia.Application.Current?.ApplicationLifetime
                as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime;
            // Without a classic desktop lifetime (e.g. single-view or design time) there are no
            // windows to pick from, so callers get null.
            if (desktop is null) return null;
            // Returns the focused window if there is one, otherwise MainWindow, which may itself
            // be null before startup finishes.
            return desktop.Windows.FirstOrDefault(w => w.IsActive) ?? desktop.MainWindow;
        }
        catch { return null; }
    }

    // Dialogo de Si/No modal centrado en la ventana propietaria (owner) (ShowDialog).
    // Se usa antes del COMMIT (alta/modificacion) o de un BORRADO: si vuelve
    // false, se cancela el guardar/borrar manteniendo todo editable en la ficha. Devuelve
    // Task<bool>: true = Si (confirmar), false = No (cancelar).
    //   textoConfirmar / textoCancelar: textos de los botones, p.ej. "Si" o "Borrar".
    //   Por defecto son "Si" y "No".
    public static async Task<bool> PreguntarSiNoAsync(
        Window? owner,
        string titulo,
        string mensaje,
        string textoConfirmar = "Si",
        string textoCancelar = "No")
    {
        // Stays false unless the confirm button ran, so closing with the title bar's X counts as
        // No.
        var confirmado = false;

        var btnConfirmar = new Button
        {
            Content = textoConfirmar,
            MinWidth = 130,
            Classes = { "accent" },
        };
        var btnCancelar = new Button
        {
            Content = textoCancelar,
            MinWidth = 130,
        };

        // Cancel is added first so the confirm button ends up at the far right.
        var acciones = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Margin = new Thickness(0, 14, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Right,
            Children = { btnCancelar, btnConfirmar },
        };

        var titulo_tb = new TextBlock
        {
            Text = titulo,
            FontWeight = FontWeight.SemiBold,
            FontSize = 17,
            Margin = new Thickness(0, 0, 0, 10),
        };
        // Dock must be set before the DockPanel is built: the last child (the message) has no dock
        // and takes the remaining space.
        DockPanel.SetDock(titulo_tb, Dock.Top);
        DockPanel.SetDock(acciones, Dock.Bottom);

        var raiz = new DockPanel
        {
            Margin = new Thickness(16),
            Children =
            {
                titulo_tb,
                acciones,
                new TextBlock { Text = mensaje, TextWrapping = TextWrapping.Wrap },
            },
        };

        // SizeToContent.Height with a fixed Width makes long messages wrap at 520 and grow the
        // window downward instead of sideways.
        var dialog = new Window
        {
            Title = titulo,
            Width = 520,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = raiz,
        };

        // The flag is set before Close so it is already true when ShowDialog's task completes.
        btnConfirmar.Click += (_, _) => { confirmado = true; dialog.Close(); };
        btnCancelar.Click += (_, _) => { dialog.Close(); };

        // ShowDialog needs an owner window; without one the dialog is shown unowned and awaited
        // until it closes.
        await MostrarModalAsync(dialog, owner);
        return confirmado;
    }

    // Dialogo de error estetico. "titulo" lleva el nombre de donde viene (p. ej. "Base de Datos")
    // y "mensaje" los detalles del fallo, en texto seleccionable/copiable, con boton Copiar.
    public static async Task MostrarErrorAsync(Window? owner, string titulo, string mensaje)
    {
        var cerrar = new Button { Content = "Cerrar", Width = 100 };
        var copiar = new Button { Content = "Copiar", Width = 100, Margin = new Thickness(0, 0, 8, 0) };

        var acciones = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 10, 0, 0),
            Children = { copiar, cerrar },
        };

        var titulo_tb = new TextBlock
        {
            Text = titulo,
            FontWeight = FontWeight.SemiBold,
            FontSize = 18,
            Margin = new Thickness(0, 0, 0, 10),
        };
        DockPanel.SetDock(titulo_tb, Dock.Top);
        DockPanel.SetDock(acciones, Dock.Bottom);

        // The message TextBox is the undocked last child, so it fills the space between title and
        // buttons and scrolls long stack traces.
        var raiz = new DockPanel
        {
            Margin = new Thickness(12),
            Children =
            {
                titulo_tb,
                acciones,
                new TextBox
                {
                    Text = mensaje,
                    IsReadOnly = true,
                    AcceptsReturn = true,
                    TextWrapping = TextWrapping.Wrap,
                    VerticalAlignment = VerticalAlignment.Stretch,
                    VerticalContentAlignment = VerticalAlignment.Top,
                },
            },
        };

        var dialog = new Window
        {
            Title = titulo,
            Width = 760,
            Height = 480,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = raiz,
        };

        cerrar.Click += (_, _) => dialog.Close();
        // Async void handler: any exception is swallowed here so the dialog can still be closed.
        copiar.Click += async (_, _) =>
        {
            try
            {
                // The clipboard is reached through the dialog's TopLevel, which exists only while
                // the dialog is shown.
                var clipboard = TopLevel.GetTopLevel(dialog)?.Clipboard;
                if (clipboard is not null)
                {
                    await clipboard.SetTextAsync(mensaje);
                    // The button label only changes after the text was actually written.
                    copiar.Content = "Copiado";
                }
            }
            catch { /* si el portapapeles no esta disponible, no bloqueamos el cierre */ }
        };

        await MostrarModalAsync(dialog, owner);
    }

    // Shows the dialog modally over owner, or unowned when owner is null, and completes when it closes.
    private static Task MostrarModalAsync(Window dialog, Window? owner)
    {
        if (owner is not null) return dialog.ShowDialog(owner);
        var tcs = new TaskCompletionSource<bool>();
        dialog.Closed += (_, _) => tcs.TrySetResult(true);
        dialog.Show();
        return tcs.Task;
    }
}
