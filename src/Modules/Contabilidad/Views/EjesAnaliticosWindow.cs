/*
 * Shows a fixed-size Avalonia dialog that lists the analytic axes from the repository and lets the
 * user create, rename or delete one by the name typed in the box. The constructor creates the
 * shared controls, Construir lays them out and wires the buttons, and Cargar fills the list. Every
 * change goes through the repository, then reloads the list, raises HanCambiado and writes a
 * message to the status line. Repository exceptions are caught and shown in dark red instead of
 * propagating.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using SolvaDor.Modules.Contabilidad.Repositories;
using SolvaDor.Shared.Contabilidad;
using SolvaDor.Shared.I18n;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolvaDor.Modules.Contabilidad.Views;

/// <summary>
/// Mantenimiento de los <b>ejes analíticos</b> (área, actividad, proyecto…):
/// crear un eje con un nombre, cambiarle el nombre o borrarlo.
/// </summary>
public sealed class EjesAnaliticosWindow : Window
{
    private readonly AccessAnaliticaRepository _repo;
    private readonly ListBox _lista;
    private readonly TextBox _txtNombre;
    private readonly TextBlock _status;
    /// <summary>
    /// Replaced by each successful Cargar.
    /// </summary>
    private List<EjeAnalitico> _ejes = new();

    /// <summary>Se lanza cuando se crea, renombra o borra un eje.</summary>
    public event EventHandler? HanCambiado;

    public EjesAnaliticosWindow(AccessAnaliticaRepository? repo = null)
    {
        // Without an injected repository, one is built with its parameterless constructor.
        _repo = repo ?? new AccessAnaliticaRepository();
        Title = LanguageService.T("Analitica.Ejes.Titulo", "Analítica: ejes");
        Width = 620; Height = 420;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        _lista = new ListBox { Height = 130 };
        _txtNombre = new TextBox { Width = 260 };
        _status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };

        Content = Construir();
        // Runs after Construir so the SelectionChanged handler is already attached, and selecting
        // the first axis copies its name into the text box.
        Cargar(null);
    }

    private Control Construir()
    {
        var panel = new StackPanel { Margin = new Thickness(16), Spacing = 8 };

        panel.Children.Add(new TextBlock
        {
            Text = LanguageService.T("Analitica.Ejes.Ayuda", "Un eje es una forma de clasificar: por ejemplo Área, Actividad o Proyecto. Cada apunte puede ir a un centro de cada eje. Puede haber hasta tres. Con uno solo, las pantallas no enseñan ninguna lista de ejes."),
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.8
        });

        // Copying the chosen axis name into the box lets Renombrar start from the current name; a
        // null selection leaves the box untouched.
        _lista.SelectionChanged += (_, _) =>
        {
            var e = Elegido();
            if (e != null) _txtNombre.Text = e.Nombre;
        };
        panel.Children.Add(_lista);

        var fila = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        fila.Children.Add(new TextBlock
        {
            Text = LanguageService.T("Analitica.Ejes.Nombre", "Nombre :"),
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
        });
        fila.Children.Add(_txtNombre);
        panel.Children.Add(fila);

        var botones = new WrapPanel();
        var nuevo = new Button { Content = LanguageService.T("Analitica.Ejes.Nuevo", "Crear un eje con este nombre"), Margin = new Thickness(0, 0, 8, 6) };
        var renombrar = new Button { Content = LanguageService.T("Analitica.Ejes.Renombrar", "Cambiar el nombre"), Margin = new Thickness(0, 0, 8, 6) };
        var borrar = new Button { Content = LanguageService.T("Analitica.Ejes.Borrar", "Borrar el eje"), Margin = new Thickness(0, 0, 8, 6) };
        var cerrar = new Button { Content = LanguageService.T("Common.Close", "Cerrar"), Margin = new Thickness(0, 0, 8, 6), IsCancel = true };

        // A null code asks the repository to create a new axis rather than update one.
        nuevo.Click += (_, _) => Guardar(null);
        renombrar.Click += (_, _) =>
        {
            var e = Elegido();
            if (e != null) Guardar(e.CodEje);
            else Status(LanguageService.T("Analitica.Ejes.Elige", "Elige un eje de la lista."), error: true);
        };
        borrar.Click += async (_, _) =>
        {
            // Borrar runs only when the user confirms; it then checks again that an axis is
            // selected.
            if (await ConfirmarAnalitica.Seguro(this, "Analitica.Confirmar.BorrarEje", "Se borra el eje elegido.")) Borrar();
        };
        cerrar.Click += (_, _) => Close();

        botones.Children.Add(nuevo);
        botones.Children.Add(renombrar);
        botones.Children.Add(borrar);
        botones.Children.Add(cerrar);
        panel.Children.Add(botones);

        panel.Children.Add(_status);
        return panel;
    }

    /// <summary>
    /// Each list item carries its axis in Tag; null when nothing is selected.
    /// </summary>
    private EjeAnalitico? Elegido()
        => (_lista.SelectedItem as ListBoxItem)?.Tag as EjeAnalitico;

    private void Cargar(string? elegir)
    {
        try
        {
            _ejes = _repo.ObtenerEjes();
            var items = _ejes.Select(e => new ListBoxItem
            {
                Content = ReglasEjesAnaliticos.ComoSeLlama(e),
                Tag = e
            }).ToList();
            _lista.ItemsSource = items;
            // Reselects the item whose CodEje equals elegir ignoring case, otherwise the first
            // item; an empty list leaves no selection. After a create, Guardar passes the code
            // returned by the repository so the new axis stays selected.
            _lista.SelectedItem = items.FirstOrDefault(i =>
                string.Equals(((EjeAnalitico)i.Tag!).CodEje, elegir, StringComparison.OrdinalIgnoreCase))
                ?? items.FirstOrDefault();
        }
        catch (Exception ex) { Status(ex.Message, error: true); }
    }

    private void Guardar(string? codEje)
    {
        try
        {
            // A null Text is sent as an empty string; any check on the name is left to the
            // repository, and its exception ends up in the status line.
            var cod = _repo.GuardarEje(codEje, _txtNombre.Text ?? "");
            Cargar(cod);
            // Listeners hear only of writes that succeeded, since an exception above skips this
            // line.
            HanCambiado?.Invoke(this, EventArgs.Empty);
            // A null codEje means the call created an axis, so the creation message is shown;
            // otherwise the rename message.
            Status(codEje == null
                ? LanguageService.T("Analitica.Ejes.Creado", "Eje creado. Sus centros se crean en «Centros de coste», eligiéndolo arriba.")
                : LanguageService.T("Analitica.Ejes.Renombrado", "Nombre cambiado."));
        }
        catch (Exception ex) { Status(ex.Message, error: true); }
    }

    private void Borrar()
    {
        var e = Elegido();
        if (e == null)
        {
            Status(LanguageService.T("Analitica.Ejes.Elige", "Elige un eje de la lista."), error: true);
            return;
        }
        try
        {
            _repo.BorrarEje(e.CodEje);
            // Passing null selects the first remaining axis, if any.
            Cargar(null);
            HanCambiado?.Invoke(this, EventArgs.Empty);
            Status(LanguageService.T("Analitica.Ejes.Borrado", "Eje borrado."));
        }
        catch (Exception ex) { Status(ex.Message, error: true); }
    }

    private void Status(string texto, bool error = false)
    {
        _status.Text = texto;
        // Errors show in dark red, confirmations in dark blue.
        _status.Foreground = error ? Brushes.DarkRed : Brushes.DarkBlue;
    }
}
