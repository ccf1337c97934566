/*
 * Shows a window that previews the move of the Paises table from numeric codes to ISO codes and
 * then applies it. On opening, Cargar reads the countries through the repository and has
 * MigracionCodigoPais build a plan from them. It fills the grid with one row per proposal and
 * writes a summary and a plain-text report. The plan is kept in a field, and the apply button,
 * enabled only when SePuedeAplicar accepts it, asks for confirmation and passes that same plan to
 * the repository on a worker thread. Afterwards the window reloads, so the grid and the button
 * match the table as it now stands.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolvaDor.Modules.Tablas.Configuracion.Services;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Tablas.Configuracion.Views;

/// <summary>
/// Pasa los países de número a su código ISO (ES, PT, FR…).
///
/// La propia ficha de país ya llevaba el campo CodHacienda: se copia tal cual y el código pasa a ser
/// ISO-3166-1 alpha-2.
///
/// Lo que NO se toca: las demás tablas que enlazan con Paises. Todas enlazan por CodPais, así que en
/// cuanto el código cambia el enlace se resuelve solo. El código viejo queda en Paises.CodPaisLegacy.
///
/// Los países que no tenían CodHacienda no se pierden: si se reconoce el código por el nombre se
/// usa y se avisa, y si no se quedan como estaban hasta que se les ponga el suyo.
/// </summary>
public sealed partial class MigrarCodigosPaisWindow : Window
{
    /// <summary>
    /// These controls are assigned in Construir, which the constructor calls, so they are never
    /// null once the window exists.
    /// </summary>
    private DataGrid _grid = null!;
    private TextBlock _resumen = null!;
    private TextBox _detalle = null!;
    private Button _botonAplicar = null!;

    /// <summary>
    /// One repository instance serves both the read in Cargar and the write in AplicarAsync.
    /// </summary>
    private readonly Repositories.AccessMigracionPaisRepository _repository = new();

    /// <summary>
    /// Bound as the grid's ItemsSource, so clearing and refilling it in Cargar updates the grid in
    /// place.
    /// </summary>
    private readonly ObservableCollection<Fila> _filas = [];
    /// <summary>
    /// Shared state: Cargar replaces it on every load and AplicarAsync applies it as it stands.
    /// Apply therefore writes the plan from the last load, not from a fresh read of the table.
    /// </summary>
    private System.Collections.Generic.List<PropuestaCodigoPais> _plan = [];

    /// <summary>
    /// Read-only grid row with init-only text fields defaulting to empty. Rows are rebuilt on each
    /// load rather than edited.
    /// </summary>
    public sealed class Fila
    {
        public string CodigoActual { get; init; } = "";
        public string Nombre { get; init; } = "";
        public string CodigoNuevo { get; init; } = "";
        public string DeDonde { get; init; } = "";
        public string Aviso { get; init; } = "";
    }

    public MigrarCodigosPaisWindow()
    {
        Title = "Pasar los países a código ISO";
        Width = 820;
        Height = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Content = Construir();
        // Posting at background priority lets the window finish showing before the table is read,
        // instead of reading inside the Opened handler.
        Opened += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(Cargar,
            Avalonia.Threading.DispatcherPriority.Background);
    }

    private Control Construir()
    {
        // Children are docked in order: toolbar and summary at the top, report at the bottom. The
        // grid is added last so LastChildFill gives it the remaining space.
        var root = new DockPanel { LastChildFill = true, Margin = new Thickness(10) };

        var barra = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 0, 0, 8) };
        var recargar = new Button { Content = "Volver a mirar" };
        recargar.Click += (_, _) => Cargar();
        barra.Children.Add(recargar);

        // Starts disabled; only Cargar turns it on, after SePuedeAplicar accepts the plan.
        var aplicar = new Button
        {
            Content = "Aplicar el cambio",
            Background = new SolidColorBrush(Color.Parse("#047857")),
            Foreground = Brushes.White,
            IsEnabled = false,
        };
        _botonAplicar = aplicar;
        // The async lambda awaits AplicarAsync so the confirmation dialog and the worker-thread
        // write don't block the UI thread.
        aplicar.Click += async (_, _) => await AplicarAsync();
        barra.Children.Add(aplicar);

        var cerrar = new Button { Content = "Cerrar" };
        cerrar.Click += (_, _) => Close();
        barra.Children.Add(cerrar);

        DockPanel.SetDock(barra, Dock.Top);
        root.Children.Add(barra);

        _resumen = new TextBlock { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 0, 0, 6) };
        DockPanel.SetDock(_resumen, Dock.Top);
        root.Children.Add(_resumen);

        _detalle = new TextBox
        {
            IsReadOnly = true,
            AcceptsReturn = true,
            Height = 170,
            TextWrapping = TextWrapping.Wrap,
            FontFamily = new FontFamily("Consolas, Menlo, monospace"),
        };
        DockPanel.SetDock(_detalle, Dock.Bottom);
        root.Children.Add(_detalle);

        _grid = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            GridLinesVisibility = DataGridGridLinesVisibility.All,
            SelectionMode = DataGridSelectionMode.Single,
            ItemsSource = _filas,
        };
        _grid.Columns.Add(new DataGridTextColumn { Header = "Código hoy", Binding = new Avalonia.Data.Binding(nameof(Fila.CodigoActual)), Width = new DataGridLength(95) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "País", Binding = new Avalonia.Data.Binding(nameof(Fila.Nombre)), Width = new DataGridLength(200) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Código nuevo", Binding = new Avalonia.Data.Binding(nameof(Fila.CodigoNuevo)), Width = new DataGridLength(115) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "De dónde sale", Binding = new Avalonia.Data.Binding(nameof(Fila.DeDonde)), Width = new DataGridLength(170) });
        // The warning column takes all width left after the fixed columns, but never less than
        // 240.
        _grid.Columns.Add(new DataGridTextColumn { Header = "Aviso", Binding = new Avalonia.Data.Binding(nameof(Fila.Aviso)), Width = new DataGridLength(1, DataGridLengthUnitType.Star), MinWidth = 240 });

        root.Children.Add(_grid);
        return root;
    }

    private void Cargar()
    {
        try
        {
            // Rows are cleared before the read, so if reading fails the grid stays empty while the
            // catch block reports the error.
            _filas.Clear();
            _plan = MigracionCodigoPais.ConstruirPlan(_repository.LeerPaises());

            foreach (var p in _plan)
                _filas.Add(new Fila
                {
                    CodigoActual = p.CodigoActual,
                    Nombre = p.Nombre,
                    CodigoNuevo = p.CodigoPropuesto,
                    DeDonde = p.Origen switch
                    {
                        OrigenCodigoPais.Ficha => "CodHacienda de la ficha",
                        OrigenCodigoPais.DeducidoDelNombre => "deducido del nombre (ISO)",
                        _ => "—",
                    },
                    Aviso = p.SeAplica ? "se cambia" : p.MotivoSeQueda,
                });

            var sinResolver = _plan.Count(p => p.Origen == OrigenCodigoPais.SinResolver);
            var duplicados = _plan.Count(p => p.Duplicado);
            var choques = _plan.Count(p => p.Choca);
            var deducidos = _plan.Count(p => p.Origen == OrigenCodigoPais.DeducidoDelNombre);
            // A country counts as already ISO when it has a proposed code equal to its current
            // one, ignoring case. For example, current "fr" with proposal "FR" counts, but an
            // empty proposal never does.
            var yaIso = _plan.Count(p => p.CodigoPropuesto.Length > 0
                && string.Equals(p.CodigoActual, p.CodigoPropuesto, StringComparison.OrdinalIgnoreCase));
            var aplican = MigracionCodigoPais.Aplicables(_plan).Count;

            var activo = MigracionCodigoPais.SePuedeAplicar(_plan);
            _botonAplicar.IsEnabled = activo;
            _resumen.Foreground = activo ? Brushes.DarkGreen : Brushes.DarkRed;
            // With the button enabled, the rest is derived: for example, 60 countries with 40 to
            // change and 15 already ISO leaves 60 − 40 − 15 = 5 that keep their number.
            _resumen.Text = !activo
                ? (_plan.Count == 0
                    ? "No hay países en la tabla."
                    : $"No hay ningún país que pasar: {yaIso} ya están en ISO, {sinResolver} sin resolver, {duplicados} con el código repetido.")
                : $"Se cambian {aplican} país(es) a código ISO. {yaIso} ya lo tienen y {_plan.Count - aplican - yaIso} se quedan con su número (se pueden pasar más adelante).";

            var lineas = new System.Collections.Generic.List<string>
            {
                "QUÉ HACE ESTO",
                "  Cambia el código de la tabla Países: la fila de Francia pasa de 18 a FR. El número",
                "  antiguo se guarda en CodPaisLegacy, no se pierde.",
                "",
                "  No toca ninguna otra tabla. Como todos los enlaces del programa son",
                "  «loquesea.CodPais = Paises.CodPais», en cuanto Países usa FR el buscador ya escribe FR",
                "  y ni las consultas ni los 18 impresos necesitan cambiar.",
                "",
            };

            // The report sections follow in a fixed order: deduced codes to review, changes,
            // clashes, unresolved, repeated codes, then rows left behind. Each section appears
            // only when its count is above zero.
            if (deducidos > 0)
            {
                lineas.Add($"REVISA ESTOS {deducidos}: no tenían CodHacienda y se ha deducido del nombre.");
                foreach (var d in _plan.Where(x => x.Origen == OrigenCodigoPais.DeducidoDelNombre))
                    lineas.Add($"  {d.Nombre} → {d.CodigoPropuesto}");
                lineas.Add("");
            }
            if (aplican > 0)
            {
                lineas.Add($"SE CAMBIAN ESTOS {aplican}:");
                foreach (var p in MigracionCodigoPais.Aplicables(_plan))
                    lineas.Add($"  {p.Nombre}: {p.CodigoActual} → {p.CodigoPropuesto}");
                lineas.Add("");
            }
            if (choques > 0)
            {
                lineas.Add($"NO SE PUEDEN: su código ISO ya lo tiene puesto otro país que no se cambia.");
                foreach (var p in _plan.Where(x => x.Choca))
                    lineas.Add($"  {p.Nombre} querría {p.CodigoPropuesto}, pero ya está cogido");
                lineas.Add("");
            }
            if (sinResolver > 0)
            {
                lineas.Add($"SE QUEDAN COMO ESTÁN, SIN RESOLVER ({sinResolver}). No pasa nada: siguen");
                lineas.Add("funcionando con su número. Para pasarlos, ponles el CodHacienda en Tablas → Países");
                lineas.Add("y vuelve a abrir esta ventana.");
                foreach (var p in _plan.Where(x => x.Origen == OrigenCodigoPais.SinResolver))
                    lineas.Add($"  {p.CodigoActual}  {p.Nombre}");
                lineas.Add("");
            }
            if (duplicados > 0)
            {
                lineas.Add("CÓDIGO REPETIDO (dos países no pueden compartirlo):");
                foreach (var p in _plan.Where(x => x.Duplicado))
                    lineas.Add($"  {p.Nombre} → {p.CodigoPropuesto}");
                lineas.Add("");
            }

            // This count has its own try, so a failure here adds one line to the report instead of
            // discarding the whole preview through the outer catch.
            try
            {
                var atrasados = _repository.ContarFilasQueQuedanAtras(_plan);
                if (atrasados.Count > 0)
                {
                    lineas.Add("LO QUE SE QUEDA APUNTANDO AL CÓDIGO VIEJO hasta que lo vuelvas a guardar:");
                    foreach (var a in atrasados)
                        lineas.Add($"  {a}");
                    lineas.Add("");
                    lineas.Add("  Esas fichas y documentos seguirán con su número. No se rompe nada, pero su país");
                    lineas.Add("  no se resolverá hasta que se vuelvan a guardar. Con datos de prueba es lo normal.");
                }
            }
            catch (Exception ex)
            {
                lineas.Add("No se ha podido contar lo que queda atrás: " + ex.Message);
            }

            // The report is built as a list of lines and joined with the platform's line break for
            // the read-only text box.
            _detalle.Text = string.Join(Environment.NewLine, lineas);
        }
        catch (Exception ex)
        {
            _resumen.Foreground = Brushes.DarkRed;
            _resumen.Text = "No se ha podido leer la tabla de países.";
            _detalle.Text = ex.Message;
            // Disabling apply here keeps it off after a failed read, even though _plan still holds
            // the plan from an earlier successful load.
            _botonAplicar.IsEnabled = false;
        }
    }

    private async System.Threading.Tasks.Task AplicarAsync()
    {
        // These counts come from the same plan that will be applied, so the numbers in the
        // question match what the repository receives.
        var preguntar = MigracionCodigoPais.Aplicables(_plan).Count;
        var seQuedan = _plan.Count - preguntar;
        var ok = await DialogService.PreguntarSiNoAsync(this, "Pasar los países a código ISO",
            $"Se va a cambiar el código de {preguntar} país(es) en la tabla Países (por ejemplo 18 → FR).\n\n" +
            $"Los otros {seQuedan} se quedan con el código que tienen hoy y siguen funcionando igual; " +
            "se pueden pasar más adelante volviendo a abrir esta ventana.\n\n" +
            "El número antiguo se guarda en CodPaisLegacy, pero esto NO tiene deshacer automático: las fichas " +
            "y documentos que hoy guardan el número viejo dejarán de casar con su país hasta que se vuelvan a " +
            "guardar.\n\nHaz antes una copia de seguridad si no la tienes de hoy. ¿Seguimos?",
            "Sí, cambiarlos", "Cancelar");
        // Declining the dialog leaves the table, the plan and the button exactly as they were.
        if (!ok)
            return;

        try
        {
            // Turning the button off before the worker-thread write stops a second click from
            // starting another run while the first is in progress.
            _botonAplicar.IsEnabled = false;
            var r = await System.Threading.Tasks.Task.Run(() => _repository.Aplicar(_plan));

            // Reloading rebuilds the plan from the table as it now stands, so countries that were
            // just changed show as already ISO and the apply button turns off unless something is
            // still pending. Se recarga antes de escribir el resultado, que si no lo taparía.
            Cargar();

            // The result report lists the count of changed countries, then the repository's detail
            // lines indented, then its warnings under a heading when there are any.
            var lineas = new System.Collections.Generic.List<string> { $"Cambiados {r.PaisesCambiados} país(es)." };
            lineas.AddRange(r.Detalle.Select(d => "  " + d));
            if (r.Avisos.Count > 0)
            {
                lineas.Add("");
                lineas.Add("AVISOS:");
                lineas.AddRange(r.Avisos.Select(a => "  " + a));
            }
            lineas.Add("");
            lineas.Add("Ahora el buscador de País ya escribe el código ISO. Las fichas que tenías dadas de alta");
            lineas.Add("con el código viejo se corrigen volviendo a elegir el país y guardando.");

            _resumen.Foreground = Brushes.DarkGreen;
            _resumen.Text = $"Hecho: {r.PaisesCambiados} país(es) cambiados.";
            _detalle.Text = string.Join(Environment.NewLine, lineas);
        }
        catch (Exception ex)
        {
            // On failure the button is turned back on so the same plan can be tried again; the
            // grid and summary are not reloaded.
            _botonAplicar.IsEnabled = true;
            _resumen.Foreground = Brushes.DarkRed;
            _resumen.Text = "No se ha podido aplicar.";
            _detalle.Text = ex.Message;
        }
    }
}
