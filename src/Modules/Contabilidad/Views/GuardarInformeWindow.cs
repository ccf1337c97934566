/*
 * Builds a modal form with a name box, a combo of periods, a warning line and Accept/Cancel
 * buttons. On Accept, the caller's validator gets the typed name. A non-empty reply is shown as
 * the warning and the dialog stays open. An empty reply stores the name and chosen period in
 * Elegido and closes. Cancel closes with Elegido still null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using SolvaDor.Shared.Contabilidad;
using SolvaDor.Shared.I18n;

namespace SolvaDor.Modules.Contabilidad.Views;

/// <summary>
/// Diálogo para poner nombre a un informe y elegir qué fechas toma al abrirlo.
/// El diálogo es deliberadamente mudo: devuelve su resultado en Elegido y manda quien llama,
/// que decide con porQueNo si el nombre vale.
/// </summary>
public sealed class GuardarInformeWindow : Window
{
    /// <summary>
    /// MaxLength limits typing to 80 characters, but the constructor's starting name is assigned as
    /// given.
    /// </summary>
    private readonly TextBox _nombre = new() { Text = "", MaxLength = 80 };
    private readonly TextBlock _aviso = new() { Foreground = Brushes.DarkRed, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
    private readonly Func<string, string> _porQueNo;
    /// <summary>
    /// Same order as the combo's items, so a combo index is also an index here.
    /// </summary>
    private readonly List<PeriodoDelInforme> _periodos = Enum.GetValues<PeriodoDelInforme>().ToList();

    /// <summary>
    /// Stays null unless Aceptar passes validation, so null means the user cancelled or closed the
    /// window.
    /// </summary>
    public (string Nombre, PeriodoDelInforme Periodo)? Elegido { get; private set; }

    /// <summary>
    /// Any value not listed, including the fixed-dates one, gets the fixed-dates label.
    /// </summary>
    public static string ComoSeLlama(PeriodoDelInforme p) => p switch
    {
        PeriodoDelInforme.MesEnCurso => LanguageService.T("Analitica.Guardados.Periodo.MesEnCurso", "El mes en curso"),
        PeriodoDelInforme.MesPasado => LanguageService.T("Analitica.Guardados.Periodo.MesPasado", "El mes pasado"),
        PeriodoDelInforme.TrimestreEnCurso => LanguageService.T("Analitica.Guardados.Periodo.Trimestre", "El trimestre en curso"),
        PeriodoDelInforme.AnoEnCurso => LanguageService.T("Analitica.Guardados.Periodo.Ano", "El año en curso"),
        PeriodoDelInforme.AnoPasado => LanguageService.T("Analitica.Guardados.Periodo.AnoPasado", "El año pasado"),
        _ => LanguageService.T("Analitica.Guardados.Periodo.Fijo", "Siempre estas mismas fechas")
    };

    private readonly ComboBox _periodo = new()
    {
        ItemsSource = Enum.GetValues<PeriodoDelInforme>().Select(ComoSeLlama).ToList(),
        HorizontalAlignment = HorizontalAlignment.Stretch,
    };

    public GuardarInformeWindow(string nombre, PeriodoDelInforme periodo, Func<string, string> porQueNo)
    {
        _porQueNo = porQueNo;
        Title = LanguageService.T("Analitica.Guardados.Titulo", "Guardar este informe");
        Width = 460; SizeToContent = SizeToContent.Height; CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        _nombre.Text = nombre;
        // IndexOf gives -1 for a value missing from the enum list, which leaves the combo with no
        // selection.
        _periodo.SelectedIndex = _periodos.IndexOf(periodo);

        // IsDefault lets Enter trigger it, and IsCancel on the other button lets Escape close the
        // dialog.
        var aceptar = new Button { Content = LanguageService.T("Common.Accept"), MinWidth = 90, IsDefault = true };
        aceptar.Click += (_, _) => Aceptar();
        var cancelar = new Button { Content = LanguageService.T("Common.Cancel"), MinWidth = 90, IsCancel = true };
        cancelar.Click += (_, _) => Close();
        var botones = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
        botones.Children.Add(aceptar); botones.Children.Add(cancelar);

        var panel = new StackPanel { Margin = new Thickness(16), Spacing = 4 };
        panel.Children.Add(new TextBlock { Text = LanguageService.T("Analitica.Guardados.Nombre", "Nombre:") });
        panel.Children.Add(_nombre);
        panel.Children.Add(new TextBlock { Text = LanguageService.T("Analitica.Guardados.Fechas", "Al abrirlo, las fechas:"), Margin = new Thickness(0, 8, 0, 0) });
        panel.Children.Add(_periodo);
        panel.Children.Add(_aviso);
        panel.Children.Add(botones);
        Content = panel;
    }

    private void Aceptar()
    {
        // A null text is validated as an empty string, and the empty string returned by porQueNo
        // means the name is accepted.
        var por = _porQueNo(_nombre.Text ?? "");
        if (por.Length > 0) { _aviso.Text = por; return; }
        // With no selection (-1), it falls back to default, the enum's zero value; index 2 maps to
        // _periodos[2].
        var p = _periodo.SelectedIndex is >= 0 and var i && i < _periodos.Count ? _periodos[i] : default;
        Elegido = (ReglasInformesGuardados.ElNombre(_nombre.Text), p);
        Close();
    }
}
