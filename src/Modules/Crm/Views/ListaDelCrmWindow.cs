/*
 * Edits one of two simple CRM lists, chosen by the constructor flag. The constructor binds three
 * delegates to the matching read, save and delete methods of the repository, and the rest of the
 * window works only through them. Selecting a grid row copies it into the edit boxes, while
 * Guardar and Borrar act on those boxes and then reload. Every action, including the first load
 * when the window opens, runs through Intentar, so a failure is reported in the warning line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using SolvaDor.Modules.Crm.Models;
using SolvaDor.Modules.Crm.Repositories;
using SolvaDor.Shared.Localization;

namespace SolvaDor.Modules.Crm.Views;

/// <summary>
/// Una de las dos listas sencillas del CRM, los orígenes de la oportunidad o los motivos de
/// pérdida: código, nombre, orden y si está activo. Se leen, guardan y borran con
/// <see cref="AccessCrmPipelineRepository"/>.
/// </summary>
public sealed class ListaDelCrmWindow : Window
{
    /// <summary>
    /// Set once in the constructor from the motivos flag: true selects loss reasons, false selects
    /// origins.
    /// </summary>
    private readonly Func<List<CrmListaItem>> _leer;
    private readonly Action<CrmListaItem> _guardar;
    private readonly Action<string> _borrar;
    private readonly DataGrid _rejilla = new() { AutoGenerateColumns = false, IsReadOnly = true, Margin = new Thickness(12, 10, 12, 4) };
    private readonly TextBox _id = new() { Width = 110 };
    private readonly TextBox _nombre = new() { Width = 220 };
    private readonly TextBox _orden = new() { Width = 60 };
    private readonly CheckBox _activo = new() { Content = T("Crm.Estados.Activo", "Activo") };
    private readonly TextBlock _aviso = new() { Foreground = new SolidColorBrush(Color.Parse("#B45309")), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(12, 0) };

    public ListaDelCrmWindow(bool motivos)
    {
        var repositorio = new AccessCrmPipelineRepository();
        _leer = motivos ? repositorio.ObtenerMotivosDePerdida : repositorio.ObtenerOrigenes;
        _guardar = motivos ? repositorio.GuardarMotivo : repositorio.GuardarOrigen;
        _borrar = motivos ? repositorio.BorrarMotivo : repositorio.BorrarOrigen;
        Title = motivos ? T("Crm.Menu.Motivos", "Motivos de pérdida") : T("Crm.Menu.Origenes", "Orígenes");
        Width = 640;
        Height = 460;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        _rejilla.Columns.Add(new DataGridTextColumn { Header = T("Crm.Estados.Col.Orden", "Orden"), Binding = new Avalonia.Data.Binding("Orden") });
        _rejilla.Columns.Add(new DataGridTextColumn { Header = T("Crm.Estados.Col.Id", "Código"), Binding = new Avalonia.Data.Binding("Id") });
        _rejilla.Columns.Add(new DataGridTextColumn { Header = T("Crm.Estados.Col.Nombre", "Nombre"), Binding = new Avalonia.Data.Binding("Nombre"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        _rejilla.Columns.Add(new DataGridCheckBoxColumn { Header = T("Crm.Estados.Activo", "Activo"), Binding = new Avalonia.Data.Binding("Activo") });
        // A cleared selection, as after a reload, is ignored, so the boxes keep what Limpiar put
        // there.
        _rejilla.SelectionChanged += (_, _) =>
        {
            if (_rejilla.SelectedItem is not CrmListaItem item) return;
            (_id.Text, _nombre.Text, _orden.Text, _activo.IsChecked) = (item.Id, item.Nombre, item.Orden.ToString(CultureInfo.CurrentCulture), item.Activo);
        };

        var ficha = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(12, 4) };
        foreach (var (texto, caja) in new[] { (T("Crm.Estados.Col.Id", "Código"), _id), (T("Crm.Estados.Col.Nombre", "Nombre"), _nombre), (T("Crm.Estados.Col.Orden", "Orden"), _orden) })
        {
            ficha.Children.Add(new TextBlock { Text = texto, VerticalAlignment = VerticalAlignment.Center });
            ficha.Children.Add(caja);
        }
        ficha.Children.Add(_activo);

        var botones = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(12, 4, 12, 12), HorizontalAlignment = HorizontalAlignment.Right };
        Boton(botones, T("Crm.Estados.Nuevo", "Nuevo"), Limpiar);
        Boton(botones, T("Crm.Estados.Guardar", "Guardar"), () =>
        {
            // An order that does not parse as an integer in the current culture is saved as 0.
            // Only the name is trimmed; the code goes as typed, and Activo is true only when the
            // box is ticked.
            int.TryParse(_orden.Text, NumberStyles.Integer, CultureInfo.CurrentCulture, out int orden);
            _guardar(new CrmListaItem { Id = _id.Text ?? "", Nombre = (_nombre.Text ?? "").Trim(), Orden = orden, Activo = _activo.IsChecked == true });
            Recargar();
        });
        Boton(botones, T("Crm.Estados.Borrar", "Borrar"), () =>
        {
            // Deletes by the code in the box, not by the selected row, so it acts on whatever code
            // was typed or last selected.
            _borrar(_id.Text ?? "");
            Recargar();
        });

        var raiz = new DockPanel();
        // Bottom-docked children stack upwards in the order they are added: buttons lowest, then
        // the warning, then the edit row. The grid, added last, fills what is left.
        DockPanel.SetDock(botones, Dock.Bottom);
        DockPanel.SetDock(_aviso, Dock.Bottom);
        DockPanel.SetDock(ficha, Dock.Bottom);
        raiz.Children.Add(botones);
        raiz.Children.Add(_aviso);
        raiz.Children.Add(ficha);
        raiz.Children.Add(_rejilla);
        Content = raiz;
        Opened += (_, _) => Intentar(Recargar);
    }

    private static string T(string clave, string porDefecto) => RuntimeI18n.T(clave, porDefecto);

    private void Recargar()
    {
        // Reloading also clears the form, so after a save or delete the boxes are ready for a new
        // item.
        _rejilla.ItemsSource = _leer();
        Limpiar();
    }

    /// <summary>
    /// Resets to an active, empty item, matching the defaults of CrmListaItem.
    /// </summary>
    private void Limpiar() => (_id.Text, _nombre.Text, _orden.Text, _activo.IsChecked) = ("", "", "", true);

    private void Boton(Panel panel, string texto, Action accion)
    {
        var boton = new Button { Content = texto, MinWidth = 90 };
        boton.Click += (_, _) => Intentar(accion);
        panel.Children.Add(boton);
    }

    /// <summary>Un fallo de la base se enseña en la ventana, sin cerrarla.</summary>
    private void Intentar(Action accion)
    {
        // A success clears any earlier warning, so the line only ever shows the most recent
        // failure.
        try
        {
            accion();
            _aviso.Text = "";
        }
        catch (Exception ex)
        {
            _aviso.Text = ex.Message;
        }
    }
}
