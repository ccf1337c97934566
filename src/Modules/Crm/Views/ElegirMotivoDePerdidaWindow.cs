/*
 * Modal dialog that lists loss reasons by name and closes with the Id of the chosen one, or with
 * null. The list shows only names, and the selected index is mapped back into _motivos, so both
 * must keep the same order. Accept, double-click and Cancel all end the dialog through Close.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using SolvaDor.Modules.Crm.Models;
using SolvaDor.Shared.Localization;

namespace SolvaDor.Modules.Crm.Views;

/// <summary>
/// Pide el motivo por el que se ha perdido una oportunidad. Se cierra con el Id del motivo
/// elegido, o con null si se cancela.
/// </summary>
public class ElegirMotivoDePerdidaWindow : Window
{
    private readonly ListBox _lista;
    private readonly List<CrmListaItem> _motivos;

    public ElegirMotivoDePerdidaWindow(List<CrmListaItem> motivos)
    {
        // A null list becomes an empty one, which leaves a blank list where Accept closes with
        // null.
        _motivos = motivos ?? new List<CrmListaItem>();
        Title = T("Crm.Tablero.Motivo.Titulo", "¿Por qué se ha perdido?");
        Width = 440;
        Height = 380;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.Parse("#D4D0C8"));
        FontSize = 12;

        var raiz = new DockPanel { LastChildFill = true, Margin = new Thickness(14) };

        var explicacion = new TextBlock
        {
            Text = T("Crm.Tablero.Motivo.Explicacion",
                "Sin el motivo, el informe de motivos de pérdida no dice nada."),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8),
        };
        DockPanel.SetDock(explicacion, Dock.Top);
        raiz.Children.Add(explicacion);

        var botones = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Margin = new Thickness(0, 10, 0, 0),
        };
        // IsDefault and IsCancel make Enter and Escape act as these two buttons.
        var aceptar = new Button { Content = T("Common.Accept", "Aceptar"), Width = 110, Height = 30, IsDefault = true };
        aceptar.Click += (_, _) => Close(Elegido());
        var cancelar = new Button { Content = T("Common.Cancel", "Cancelar"), Width = 110, Height = 30, IsCancel = true };
        cancelar.Click += (_, _) => Close(null);
        botones.Children.Add(aceptar);
        botones.Children.Add(cancelar);
        DockPanel.SetDock(botones, Dock.Bottom);
        raiz.Children.Add(botones);

        // Added last so LastChildFill gives the list the space between the text and the buttons;
        // the names are copied into a new list, so later changes to _motivos are not shown.
        _lista = new ListBox { ItemsSource = _motivos.Select(m => m.Nombre).ToList() };
        // Preselecting the first reason means Accept returns a reason unless the list is empty.
        if (_motivos.Count > 0) _lista.SelectedIndex = 0;
        _lista.DoubleTapped += (_, _) =>
        {
            var elegido = Elegido();
            // With nothing selected, or with an empty Id, a double-click does nothing, whereas
            // Accept would still close with null.
            if (!string.IsNullOrEmpty(elegido)) Close(Elegido());
        };
        raiz.Children.Add(_lista);

        Content = raiz;
    }

    private string? Elegido()
    {
        var i = _lista.SelectedIndex;
        // Gives null when nothing is selected (index -1) or the index falls outside _motivos.
        return i >= 0 && i < _motivos.Count ? _motivos[i].Id : null;
    }

    private static string T(string clave, string porDefecto) => RuntimeI18n.T(clave, porDefecto);
}
