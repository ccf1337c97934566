using System;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Contabilidad.Views;

/// <summary>El número de meses en los que la analítica reparte un gasto.</summary>
/// <remarks>
/// A «1» no reparte: el gasto cae en la fecha analítica, o en la de la factura.
/// Nada cambia para quien no lo usa. Este campo no mueve la contabilidad: la partida
/// de cada factura se paga y se liquida en la fecha de cada factura, como siempre;
/// lo que reparte son los registros de la analítica.
/// </remarks>
public sealed class CampoFechaAnalitica : StackPanel
{
    public static string Etiqueta => SolvaDor.Shared.I18n.LanguageService.T("Analitica.Fecha.Etiqueta", "Fecha analítica:");

    private readonly CalendarDatePicker _calendario;
    private readonly NumericUpDown _meses;
    private readonly TextBlock _aviso;
    /// <summary>
    /// Read on every change rather than captured once, so the check uses the invoice date as it
    /// stands at that moment.
    /// </summary>
    private readonly Func<DateTime?> _fechaDelAsiento;

    public CampoFechaAnalitica(Func<DateTime?> fechaDelAsiento)
    {
        _calendario = new CalendarDatePicker { Width = 130, HorizontalAlignment = HorizontalAlignment.Left };
        // Arranca en uno: el gasto cae entero en el mes de la factura, como siempre.
        _meses = new NumericUpDown
        {
            Width = 110,
            Minimum = 1, Maximum = 60,
            Increment = 1,
            FormatString = "0",
            Value = 1,
            VerticalAlignment = VerticalAlignment.Center
        };
        _aviso = new TextBlock { Foreground = Brushes.DarkRed, TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxWidth = 420, IsVisible = false };
        _fechaDelAsiento = fechaDelAsiento;

        Spacing = 4;
        ToolTip.SetTip(_calendario, SolvaDor.Shared.I18n.LanguageService.T("Analitica.Fecha.Tip", "Si este gasto es de otro mes: la analítica lo cuenta en esta fecha. En blanco, la de la factura."));
        // Both handlers go through Fecha and Meses, which already return null and 1 when the field
        // is hidden or disabled.
        _calendario.SelectedDateChanged += (_, _) => Revisar();
        _meses.ValueChanged += (_, _) => Revisar();
        var aviso = SolvaDor.Shared.I18n.LanguageService.T("Analitica.Meses.Tip", "Para un gasto de varios meses, como un seguro anual: la analítica lo cuenta en partes iguales, una por mes, desde la fecha analítica. La contabilidad no cambia.");
        ToolTip.SetTip(_meses, aviso);

        var fila = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        fila.Children.Add(_calendario);
        fila.Children.Add(new TextBlock { Text = SolvaDor.Shared.I18n.LanguageService.T("Analitica.Meses.Etiqueta", "Meses:"), VerticalAlignment = VerticalAlignment.Center });
        fila.Children.Add(_meses);
        Children.Add(fila);
        Children.Add(_aviso);

        // Visibility and enabling are decided once, at construction; if the company is updated
        // while the form is open, the field keeps its old state until it is built again.
        var (listo, puedeRepartirPorFecha, puedeRepartirEnMeses) = ComoEstaLaEmpresa();
        IsVisible = listo;
        _calendario.IsEnabled = puedeRepartirPorFecha;
        _meses.IsEnabled = puedeRepartirEnMeses;
        // The missing-date warning comes first: a company that lacks the analytic date shows only
        // that one, even when months are missing too.
        if (listo && !puedeRepartirPorFecha)
        {
            _aviso.Text = SolvaDor.Shared.I18n.LanguageService.T("Analitica.Fecha.FaltaActualizar", "Esta empresa todavía no tiene dónde guardar la fecha analítica: pulsa «Actualizar».");
            _aviso.IsVisible = true;
        }
        else if (listo && !puedeRepartirEnMeses)
        {
            _aviso.Text = SolvaDor.Shared.I18n.LanguageService.T("Analitica.Meses.FaltaActualizar", "Para repartir un gasto entre varios meses: pulsa «Actualizar».");
            _aviso.IsVisible = true;
        }
    }

    /// <summary>La fecha analítica del gasto; <c>null</c> si no aplica o queda en blanco.</summary>
    public DateTime? Fecha =>
        IsVisible && _calendario.IsEnabled && _calendario.SelectedDate is DateTime d ? d.Date : null;

    /// <summary>En cuántos meses se reparte. <c>1</c> si no aplica o la empresa no puede repartir.</summary>
    public int Meses =>
        IsVisible && _meses.IsEnabled
            ? SolvaDor.Shared.Contabilidad.ReglasRepartoEnMeses.LosQueValen((int)(_meses.Value ?? 1))
            : 1;

    /// <summary>
    /// Runs on every change of date or months, so each edit may open a repository query; an empty
    /// result hides the warning.
    /// </summary>
    private void Revisar()
    {
        var aviso = "";
        try
        {
            // Con la fecha por omisión y un mes no hay nada que avisar.
            if ((Fecha != null || Meses > 1) && _fechaDelAsiento() is DateTime fechaDelAsiento)
                aviso = new SolvaDor.Modules.Contabilidad.Repositories.AccessAnaliticaRepository().LoQueHayQueSaberDeLaFecha(fechaDelAsiento, Fecha, Meses);
        }
        catch (Exception ex) { aviso = ex.Message; }
        _aviso.Text = aviso;
        _aviso.IsVisible = aviso.Length > 0;
    }

    /// <summary>
    /// ¿Tiene la empresa dónde está la fecha analítica, y dónde están los meses?
    /// Así el campo solo aparece y se activa cuando de verdad puede guardar algo.
    /// </summary>
    private static (bool Listo, bool FechaAnalitica, bool Meses) ComoEstaLaEmpresa()
    {
        // Any failure while opening the connection or reading the company's state yields (false,
        // false, false), so the whole field stays hidden rather than breaking the invoice form.
        try
        {
            using var cn = AppSession.CrearConexionEmpresa();
            cn.Open();
            var estado = SolvaDor.Modules.Contabilidad.Repositories.AccessAnaliticaRepository.EstadoDeLaAnalitica(cn, null);
            // Analytics switched on counts as ready; the two column checks then decide which
            // controls are enabled.
            var listo = estado != SolvaDor.Shared.Contabilidad.ComoEstaLaAnalitica.Apagada;
            var fechaAnalitica = SolvaDor.Modules.Contabilidad.Repositories.AccessAnaliticaRepository.ApuntesConFechaAnalitica(cn);
            var meses = SolvaDor.Modules.Contabilidad.Repositories.AccessAnaliticaRepository.ApuntesConMesesAnalitica(cn);
            return (listo, fechaAnalitica, meses);
        }
        catch { return (false, false, false); }
    }
}
