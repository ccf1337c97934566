/*
 * Builds a window for entering how many units (hours, kilometres, people) each cost centre had in
 * each month of a financial year, within the axis chosen in the selector. Opening the window,
 * pressing the view button or changing the axis all run Cargar, which reloads the centres and the
 * year's unit lines, then rebuilds the summary grid and the unit suggestions. Picking a grid row
 * copies that centre and unit, with its twelve months, into the form on the right. Saving or
 * deleting goes through the repository and then reloads everything. The _montando flag keeps the
 * running total from being recalculated while the code itself is filling the month boxes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Collections.ObjectModel;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using SolvaDor.Modules.Contabilidad.Repositories;
using SolvaDor.Shared.Contabilidad;

namespace SolvaDor.Modules.Contabilidad.Views;

// El porqué: QUÉ unidades ha tenido cada centro cada mes (horas, kilómetros, personas). Es lo que
// divide el gasto para sacar el coste unitario.
public sealed class UnidadesAnaliticaWindow : Window
{
    private DataGrid _rejilla = null!;
    private TextBox _ejercicio = null!;
    private ComboBox _centro = null!;
    private AutoCompleteBox _unidad = null!;
    private TextBlock _loQueSuman = null!;
    private TextBlock _status = null!;
    /// <summary>
    /// True while Elegida or PonerUnaNueva write into the month boxes, so each box's TextChanged
    /// does not recompute the total for a half-filled form.
    /// </summary>
    private bool _montando;

    private readonly AccessAnaliticaRepository _repo = new();
    private readonly SelectorDeEje _eje = new();
    private readonly ObservableCollection<FilaUnidades> _lista = new();
    /// <summary>
    /// Centres of the current axis; their order matches the combo items, so a combo index is also
    /// an index into this list.
    /// </summary>
    private List<CentroDeCoste> _centros = new();
    /// <summary>
    /// Raw unit lines of the loaded year and axis, one entry per stored centre, unit and month,
    /// used both for the grid summary and to refill the form.
    /// </summary>
    private List<LineaDeUnidades> _lineas = new();
    /// <summary>
    /// Month boxes in calendar order: index 0 is January and index 11 is December.
    /// </summary>
    private readonly TextBox[] _meses = new TextBox[12];

    public UnidadesAnaliticaWindow()
    {
        Title = SolvaDor.Shared.I18n.LanguageService.T("Analitica.Unidades.Titulo", "Analítica: unidades (coste unitario)");
        Width = 1100;
        Height = 660;
        MinWidth = 900;
        MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        Content = Montar();
        // Data is loaded on Opened rather than in the constructor, so any load error is shown in
        // the status line of a window already built.
        Opened += (_, _) => Cargar();
    }

    private Control Montar()
    {
        var raiz = new DockPanel { LastChildFill = true };

        var ayuda = new TextBlock
        {
            Text = SolvaDor.Shared.I18n.LanguageService.T("Analitica.Unidades.Ayuda",
                "Pon cuántas unidades ha tenido cada centro cada mes: horas del taller, kilómetros de la flota, personas de la oficina. El coste por unidad lo calcula el informe «Coste unitario» con los gastos del centro. Deja EN BLANCO el mes que no sepas (no es lo mismo que 0): el informe avisará de que falta, porque sin él el coste por unidad saldría más alto de lo que es."),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Avalonia.Thickness(14, 10, 14, 8), Opacity = 0.85
        };
        DockPanel.SetDock(ayuda, Dock.Top);
        raiz.Children.Add(ayuda);

        var filtro = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8,
            Margin = new Avalonia.Thickness(14, 0, 14, 8)
        };
        _ejercicio = new TextBox { Width = 90, Text = DateTime.Today.Year.ToString(CultureInfo.InvariantCulture) };
        var ver = new Button { Content = SolvaDor.Shared.I18n.LanguageService.T("Analitica.Unidades.Ver", "Ver el ejercicio") };
        ver.Click += (_, _) => Cargar();
        filtro.Children.Add(new TextBlock
            { Text = SolvaDor.Shared.I18n.LanguageService.T("Analitica.Unidades.Ejercicio", "Ejercicio :"), VerticalAlignment = VerticalAlignment.Center });
        filtro.Children.Add(_ejercicio);
        _eje.CambioElEje += (_, _) => Cargar();
        filtro.Children.Add(_eje);
        filtro.Children.Add(ver);
        DockPanel.SetDock(filtro, Dock.Top);
        raiz.Children.Add(filtro);

        _status = new TextBlock
        {
            Margin = new Avalonia.Thickness(14, 6, 14, 10),
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brushes.DarkBlue
        };
        DockPanel.SetDock(_status, Dock.Bottom);
        raiz.Children.Add(_status);

        var cuerpo = new Grid
        {
            Margin = new Avalonia.Thickness(10, 0, 10, 0),
            ColumnDefinitions = new ColumnDefinitions("1*,1.2*")
        };
        cuerpo.Children.Add(LaLista());
        var ficha = LaFicha();
        Grid.SetColumn(ficha, 1);
        cuerpo.Children.Add(ficha);
        raiz.Children.Add(cuerpo);

        return raiz;
    }

    private Control LaLista()
    {
        var panel = new DockPanel { LastChildFill = true, Margin = new Avalonia.Thickness(4) };
        _rejilla = new DataGrid
        {
            AutoGenerateColumns = false, IsReadOnly = true,
            GridLinesVisibility = DataGridGridLinesVisibility.All,
            SelectionMode = DataGridSelectionMode.Single,
            ItemsSource = _lista
        };
        _rejilla.Columns.Add(Columna("Analitica.Unidades.Col.Centro", "Centro", nameof(FilaUnidades.Centro), 220));
        _rejilla.Columns.Add(Columna("Analitica.Unidades.Col.Unidad", "Unidad", nameof(FilaUnidades.Unidad), 110));
        _rejilla.Columns.Add(Columna("Analitica.Unidades.Col.Total", "En el año", nameof(FilaUnidades.Total), 110));
        _rejilla.Columns.Add(Columna("Analitica.Unidades.Col.Meses", "Meses", nameof(FilaUnidades.Meses), 70));
        _rejilla.SelectionChanged += (_, _) => Elegida();
        panel.Children.Add(_rejilla);
        return panel;
    }

    private static DataGridTextColumn Columna(string clave, string reserva, string propiedad, int ancho) => new()
    {
        Header = SolvaDor.Shared.I18n.LanguageService.T(clave, reserva),
        Binding = new Avalonia.Data.Binding(propiedad),
        Width = new DataGridLength(ancho)
    };

    private Control LaFicha()
    {
        var panel = new StackPanel { Margin = new Avalonia.Thickness(12, 4, 4, 4), Spacing = 6 };

        var cabecera = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto")
        };
        _centro = new ComboBox { Width = 300 };
        _unidad = new AutoCompleteBox
        {
            Width = 200,
            MinimumPrefixLength = 0,
            FilterMode = AutoCompleteFilterMode.StartsWith,
            PlaceholderText = SolvaDor.Shared.I18n.LanguageService.T("Analitica.Unidades.EjemploUnidad", "horas, km, personas…")
        };
        Poner(cabecera, 0, SolvaDor.Shared.I18n.LanguageService.T("Analitica.Unidades.Centro", "Centro :"), _centro);
        Poner(cabecera, 1, SolvaDor.Shared.I18n.LanguageService.T("Analitica.Unidades.Unidad", "Unidad :"), _unidad);
        panel.Children.Add(cabecera);

        // Doce meses en tres columnas de cuatro.
        var meses = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,Auto,Auto,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto"),
            Margin = new Avalonia.Thickness(0, 8, 0, 0)
        };
        // Months run down the rows first: row is (mes-1)%4 and the label column is (mes-1)/4*2,
        // with the box one column to its right; for example, July (7) gives row 2, label column 2
        // and box column 3.
        for (int mes = 1; mes <= 12; mes++)
        {
            int fila = (mes - 1) % 4;
            int col = (mes - 1) / 4 * 2;

            // The label is first named for the current calendar year; its int Tag lets Cargar find
            // it again and rename it for the year that is actually loaded.
            var nombre = new TextBlock
            {
                Text = ReglasMatrizYEvolucion.ComoSeDiceElMes(
                    ReglasPresupuestos.LaClaveDelMes(DateTime.Today.Year, mes)),
                Tag = mes,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Avalonia.Thickness(6, 3, 6, 3),
                MinWidth = 60
            };
            Grid.SetRow(nombre, fila);
            Grid.SetColumn(nombre, col);
            meses.Children.Add(nombre);

            var caja = new TextBox { Width = 110, Margin = new Avalonia.Thickness(0, 3, 10, 3) };
            caja.TextChanged += (_, _) => PintarLoQueSuman();
            _meses[mes - 1] = caja;
            Grid.SetRow(caja, fila);
            Grid.SetColumn(caja, col + 1);
            meses.Children.Add(caja);
        }
        panel.Children.Add(meses);

        _loQueSuman = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Avalonia.Thickness(0, 6, 0, 6) };
        panel.Children.Add(_loQueSuman);

        var acciones = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        var nueva = new Button { Content = SolvaDor.Shared.I18n.LanguageService.T("Analitica.Unidades.Nueva", "Nueva") };
        var guardar = new Button { Content = SolvaDor.Shared.I18n.LanguageService.T("Analitica.Unidades.Guardar", "Guardar") };
        var borrar = new Button { Content = SolvaDor.Shared.I18n.LanguageService.T("Analitica.Unidades.Borrar", "Borrar") };
        nueva.Click += (_, _) => PonerUnaNueva();
        guardar.Click += (_, _) => Guardar();
        borrar.Click += async (_, _) =>
        {
            // With no row selected the confirmation is skipped and Borrar runs straight away, only
            // to report that a row must be chosen first.
            var seguro = _rejilla.SelectedItem == null
                || await ConfirmarAnalitica.Seguro(this, "Analitica.Confirmar.BorrarUnidades", "Se borran las unidades de esta línea, de todo el ejercicio.");
            if (seguro) Borrar();
        };
        acciones.Children.Add(nueva);
        acciones.Children.Add(guardar);
        acciones.Children.Add(borrar);
        panel.Children.Add(acciones);

        return new ScrollViewer { Content = panel };
    }

    private static void Poner(Grid donde, int fila, string etiqueta, Control que)
    {
        var txt = new TextBlock { Text = etiqueta, VerticalAlignment = VerticalAlignment.Center, Margin = new Avalonia.Thickness(0, 4, 8, 4) };
        Grid.SetRow(txt, fila);
        donde.Children.Add(txt);
        que.Margin = new Avalonia.Thickness(0, 4, 0, 4);
        que.HorizontalAlignment = HorizontalAlignment.Left;
        Grid.SetRow(que, fila);
        Grid.SetColumn(que, 1);
        donde.Children.Add(que);
    }

    /// <summary>
    /// Falls back to the current year when the year box is blank or not an integer, so a mistyped
    /// year silently loads today's year.
    /// </summary>
    private int ElEjercicio() => int.TryParse((_ejercicio.Text ?? "").Trim(),
        NumberStyles.Integer, CultureInfo.InvariantCulture, out var a) ? a : DateTime.Today.Year;

    private void Cargar()
    {
        try
        {
            _eje.Cargar(_repo);
            _centros = _eje.SoloLosDelEje(_repo.ObtenerCentros());
            // Keeps the previously chosen centre if its index is still valid after reloading;
            // otherwise it picks the first centre, or -1 when the axis has none.
            var antesCentro = _centro.SelectedIndex;
            _centro.ItemsSource = _centros.Select(ReglasMaestroDeCentros.ComoSeLlama).ToList();
            _centro.SelectedIndex = antesCentro >= 0 && antesCentro < _centros.Count ? antesCentro
                : _centros.Count > 0 ? 0 : -1;

            _lineas = _repo.UnidadesDelEjercicio(ElEjercicio(), _eje.CodEje);

            // Finds the month labels through the panel that holds the boxes and renames them for
            // the loaded year, since a month's name is derived from a year-month key.
            foreach (var nombre in _meses.Select(c => c.Parent).OfType<Panel>().Distinct()
                         .SelectMany(g => g.Children).OfType<TextBlock>().Where(t => t.Tag is int))
                nombre.Text = ReglasMatrizYEvolucion.ComoSeDiceElMes(
                    ReglasPresupuestos.LaClaveDelMes(ElEjercicio(), (int)nombre.Tag!));

            // Las unidades ya usadas, para no tener que volverlas a escribir.
            _unidad.ItemsSource = _lineas.Select(l => l.Unidad).Append("horas").Append("km").Append("personas")
                .Distinct(StringComparer.Ordinal).OrderBy(u => u, StringComparer.Ordinal).ToList();

            PintarLaLista();
            PintarLoQueSuman();
        }
        catch (Exception ex) { Estado(ex.Message, error: true); }
    }

    private void PintarLaLista()
    {
        _lista.Clear();
        // Groups lines by centre code (trimmed and upper-cased) and by the stored form of the
        // unit, so differences in spacing or case in the code still end up in a single row.
        foreach (var grupo in _lineas
                     .GroupBy(l => ((l.CodCentro ?? "").Trim().ToUpperInvariant(),
                                    ReglasCosteUnitario.ComoSeGuardaLaUnidad(l.Unidad)))
                     .OrderBy(g => g.Key.Item1, StringComparer.Ordinal)
                     .ThenBy(g => g.Key.Item2, StringComparer.Ordinal))
        {
            // The row keeps the code as written in the first line of the group, trimmed, so later
            // lookups match it case-insensitively.
            var cod = (grupo.First().CodCentro ?? "").Trim();
            _lista.Add(new FilaUnidades
            {
                CodCentro = cod,
                Centro = ComoSeLlamaElCentro(cod),
                Unidad = grupo.Key.Item2,
                Total = grupo.Sum(l => l.Cantidad).ToString("#,##0.##", CultureInfo.CurrentCulture),
                Meses = grupo.Count().ToString(CultureInfo.CurrentCulture) + "/12"
            });
        }
        Estado(SolvaDor.Shared.I18n.LanguageService.T("Analitica.Unidades.Cargadas", "Líneas de unidades") + ": " + _lista.Count.ToString(CultureInfo.CurrentCulture));
    }

    private string ComoSeLlamaElCentro(string cod)
    {
        // If the code is not among the centres of the current axis, the bare code is shown instead
        // of a name.
        var centro = _centros.FirstOrDefault(x =>
            string.Equals((x.CodCentro ?? "").Trim(), cod, StringComparison.OrdinalIgnoreCase));
        return centro == null ? cod : ReglasMaestroDeCentros.ComoSeLlama(centro);
    }

    /// <summary>Pasa una línea de la lista a la ficha, con sus doce meses.</summary>
    private void Elegida()
    {
        if (_rejilla.SelectedItem is not FilaUnidades fila) return;
        _montando = true;
        try
        {
            // FindIndex returns -1 when the centre is not in the list, which leaves the combo with
            // nothing selected.
            _centro.SelectedIndex = _centros.FindIndex(c =>
                string.Equals((c.CodCentro ?? "").Trim(), fila.CodCentro, StringComparison.OrdinalIgnoreCase));
            _unidad.Text = fila.Unidad;
            for (int mes = 1; mes <= 12; mes++)
            {
                // A month with no stored line shows an empty box rather than 0, keeping "unknown"
                // apart from a real zero.
                var linea = _lineas.FirstOrDefault(l =>
                    l.Mes == mes && string.Equals((l.CodCentro ?? "").Trim(), fila.CodCentro, StringComparison.OrdinalIgnoreCase)
                    && ReglasCosteUnitario.ComoSeGuardaLaUnidad(l.Unidad) == fila.Unidad);
                _meses[mes - 1].Text = linea == null ? "" : linea.Cantidad.ToString("0.####", CultureInfo.CurrentCulture);
            }
        }
        finally { _montando = false; }
        // Runs once after the flag is cleared, so the total reflects all twelve boxes together.
        PintarLoQueSuman();
    }

    /// <summary>Deja la pantalla para meter otra línea.</summary>
    private void PonerUnaNueva()
    {
        _montando = true;
        try
        {
            _rejilla.SelectedItem = null;
            _unidad.Text = "";
            foreach (var caja in _meses) caja.Text = "";
        }
        finally { _montando = false; }
        PintarLoQueSuman();
    }

    /// <summary>
    /// Reads the twelve boxes in order and stops at the first one that is not a number, returning a
    /// null list and a message naming that month; otherwise it returns twelve values, where null
    /// means a month without data.
    /// </summary>
    private (List<decimal?>? datos, string fallo) LoQueHayEscrito()
    {
        var lista = new List<decimal?>();
        for (int mes = 0; mes < 12; mes++)
        {
            var (dato, esNumero) = ReglasCosteUnitario.LeerLaCasilla(_meses[mes].Text);
            if (!esNumero)
                return (null, string.Format(
                    SolvaDor.Shared.I18n.LanguageService.T("Analitica.Unidades.NoEsNumero", "Lo escrito en {0} no es un número."),
                    ReglasMatrizYEvolucion.ComoSeDiceElMes(ReglasPresupuestos.LaClaveDelMes(ElEjercicio(), mes + 1))));
            lista.Add(dato);
        }
        return (lista, "");
    }

    private void PintarLoQueSuman()
    {
        // _loQueSuman is created after the month boxes in LaFicha, so this check covers a
        // TextChanged call that arrives before it exists.
        if (_montando || _loQueSuman == null) return;
        var (datos, fallo) = LoQueHayEscrito();
        if (datos == null) { _loQueSuman.Text = fallo; _loQueSuman.Foreground = Brushes.DarkRed; return; }

        int lleno = datos.Count(v => v.HasValue);
        // Null months add nothing to the total; for example 10, blank and 5 give a total of 15
        // with 2 months filled.
        decimal total = datos.Sum(v => v.GetValueOrDefault());
        _loQueSuman.Text = string.Format(
                SolvaDor.Shared.I18n.LanguageService.T("Analitica.Unidades.Suman", "En el año: {0} ({1} de 12 meses con dato)."),
                total.ToString("#,##0.##", CultureInfo.CurrentCulture), lleno)
            + (lleno > 0 && lleno < 12
                ? " " + SolvaDor.Shared.I18n.LanguageService.T("Analitica.Unidades.FaltanMeses", "Los meses en blanco no cuentan: si ese centro tuvo gastos esos meses, el informe avisará.")
                : "");
        // Orange only when the year is partly filled (1 to 11 months); all blank and all twelve
        // filled both stay blue.
        _loQueSuman.Foreground = lleno > 0 && lleno < 12 ? Brushes.DarkOrange : Brushes.DarkBlue;
    }

    private string CentroElegido()
    {
        var i = _centro.SelectedIndex;
        // Returns an empty code when no centre is selected or the index is outside the list.
        return i < 0 || i >= _centros.Count ? "" : (_centros[i].CodCentro ?? "").Trim();
    }

    private void Guardar()
    {
        try
        {
            var (datos, fallo) = LoQueHayEscrito();
            if (datos == null) { Estado(fallo, error: true); return; }
            string centro = CentroElegido();
            // The unit is normalised the same way PintarLoQueSuman and PintarLaLista group it, so
            // the saved row can be matched again below.
            string unidad = ReglasCosteUnitario.ComoSeGuardaLaUnidad(_unidad.Text);
            // The returned count is what the status message reports as the months saved.
            int puestos = _repo.GuardarUnidades(ElEjercicio(), _eje.CodEje, centro, unidad, datos);
            // Cargar rebuilds _lista, so the old row objects are gone and the saved row must be
            // searched for again by code and unit.
            Cargar();
            // Vuélvela a seleccionar, para no perderla de vista entre las demás.
            var hecha = _lista.FirstOrDefault(f => string.Equals(f.CodCentro, centro, StringComparison.OrdinalIgnoreCase) && f.Unidad == unidad);
            // Selecting it fires Elegida, which refills the form from the data just reloaded.
            if (hecha != null) _rejilla.SelectedItem = hecha;
            // Set after Cargar, because Cargar overwrites the status with the line count.
            Estado(string.Format(SolvaDor.Shared.I18n.LanguageService.T("Analitica.Unidades.Guardadas", "Guardados {0} meses de {1} de {2}."), puestos, unidad, centro));
        }
        catch (Exception ex) { Estado(ex.Message, error: true); }
    }

    private void Borrar()
    {
        try
        {
            if (_rejilla.SelectedItem is not FilaUnidades fila)
            {
                Estado(SolvaDor.Shared.I18n.LanguageService.T("Analitica.Unidades.NingunaElegida", "Elige en la lista la línea que quieres borrar."), error: true);
                return;
            }
            // Deletes every month of that centre and unit in the loaded year and axis; the
            // repository's return value is reported as the months removed.
            int quitados = _repo.BorrarUnidades(ElEjercicio(), _eje.CodEje, fila.CodCentro, fila.Unidad);
            Cargar();
            // Runs after the reload so the form does not keep showing the deleted line; the status
            // is written last because both calls above would overwrite it.
            PonerUnaNueva();
            Estado(string.Format(SolvaDor.Shared.I18n.LanguageService.T("Analitica.Unidades.Borradas", "Borrados {0} meses de {1} de {2}."), quitados, fila.Unidad, fila.CodCentro));
        }
        catch (Exception ex) { Estado(ex.Message, error: true); }
    }

    /// <summary>
    /// Errors are shown in dark red and everything else in dark blue, so each call resets the
    /// colour left by the previous one.
    /// </summary>
    private void Estado(string mensaje, bool error = false)
    {
        _status.Text = mensaje;
        _status.Foreground = error ? Brushes.DarkRed : Brushes.DarkBlue;
    }

    /// <summary>Una línea de la lista.</summary>
    public sealed class FilaUnidades
    {
        public string CodCentro { get; set; } = "";
        public string Centro { get; set; } = "";
        public string Unidad { get; set; } = "";
        public string Total { get; set; } = "";
        public string Meses { get; set; } = "";
    }
}
