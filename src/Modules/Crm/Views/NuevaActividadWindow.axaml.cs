/*
 * Dialog for creating or editing a CRM activity linked to a client and an opportunity. The
 * constructor fills the form from the existing instance when one is given, or from defaults when
 * there is none. Each change to the reminder checkbox asks ReglasActividades for a notice, which
 * is shown in _aviso. Aceptar checks the subject, then either updates the existing instance or
 * builds a new one. The dialog returns that result through Close and Resultado; Cancelar returns
 * null.
 */
using SolvaDor.Modules.Clientes.Models;
using SolvaDor.Shared.Crm;
using SolvaDor.Shared.Localization;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace SolvaDor.Modules.Crm.Views;

/// <summary>
/// Alta de una actividad simple: «llamar a renovar el contrato», «enviar la
/// oferta que me pidieron», «seguir mail sin respuesta»… Se abre con el
/// cliente y la oportunidad ya puestos por quien la llama.
///
/// Acá solo se piden y se ordenan los datos básicos (asunto, responsable,
/// fecha de recordatorio, prioridad, observaciones).
/// </summary>
public class NuevaActividadWindow : Window
{
    private readonly TextBox _asunto;
    private readonly CheckBox _ponerFecha;           // "Recordármelo el día:"
    private readonly DatePicker _vencimiento;
    private readonly TextBox _responsable;
    private readonly ComboBox _prioridad;            // Alta / Normal / Baja
    private readonly TextBox _observaciones;
    private readonly TextBlock _aviso;
    private readonly CrmIncidencia? _existente;       // null cuando es una alta nueva

    private string _usuarioQueApunta = "";

    /// <param name="existente">
    /// null para una actividad nueva. Si viene una instancia existente, la
    /// ventana actúa como EDICIÓN (mismo layout que el alta, título
    /// diferente) y devuelve esa misma instancia modificada en
    /// <see cref="Resultado"/>.
    /// </param>
    public NuevaActividadWindow(string usuarioActual, string codCliente,
        int idOportunidad, CrmIncidencia? existente = null)
    {
        _existente        = existente;
        // A null user becomes an empty string, so Crea later falls back to the responsible person.
        _usuarioQueApunta = (usuarioActual ?? "").Trim();
        // In edit mode the client and opportunity come from the existing instance, and the
        // constructor arguments are ignored for them.
        CodCliente        = existente == null ? codCliente ?? "" : existente.CodCliente;
        IdOportunidad     = existente?.IdOportunidad ?? idOportunidad;

        Title = existente == null
            ? T("Crm.Actividad.Nueva", "Nueva actividad")
            : T("Crm.Actividad.Modificar", "Modificar actividad");
        Width = 560;
        Height = 420;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.Parse("#D4D0C8"));
        FontSize = 12;

        _asunto = Caja(double.NaN);
        _asunto.Text = existente?.Asunto ?? "";
        _responsable = Caja(200);
        // An existing responsible person is kept only if it is not blank after trimming. Otherwise
        // the current user is used, untrimmed.
        _responsable.Text = existente != null && existente.Realiza.Trim().Length > 0
            ? existente.Realiza
            : usuarioActual ?? "";

        // New activities start with a reminder. Existing ones have it only if they already carry a
        // due date.
        _ponerFecha = new CheckBox { Content = T("Crm.Actividad.PonerFecha", "Recordármelo el día:"),
                                     IsChecked = existente == null || existente.FechaVencimiento != null };
        // With no stored due date, the picker defaults to seven days from today, even while it is
        // disabled.
        _vencimiento = new DatePicker
        {
            SelectedDate = existente?.FechaVencimiento is DateTime Fv
                ? new DateTimeOffset(Fv)
                : new DateTimeOffset(DateTime.Today.AddDays(7)),
            Width = 200, Margin = new Avalonia.Thickness(4),
            IsEnabled = existente == null || existente.FechaVencimiento != null,
        };
        // Turning the checkbox on or off enables or disables the picker and recomputes the notice,
        // since FechaElegida depends on the checkbox.
        _ponerFecha.IsCheckedChanged += (_, _) =>
        {
            _vencimiento.IsEnabled = _ponerFecha.IsChecked == true;
            PintarAviso();
        };

        // The stored priority is normalized and mapped to a list position: 1 selects Alta (index
        // 0), -1 selects Baja (index 2), and any other value selects Normal (index 1).
        _prioridad = new ComboBox
        {
            Width = 160, Margin = new Avalonia.Thickness(4),
            // 1 = Alta, 0 = Normal, -1 = Baja.
            ItemsSource = new[] { T("Crm.Prioridad.Alta", "Alta"), T("Crm.Prioridad.Normal", "Normal"),
                                  T("Crm.Prioridad.Baja", "Baja") },
            SelectedIndex = ReglasPipeline.PrioridadNormalizada(existente?.Prioridad ?? 0) switch
            { 1 => 0, -1 => 2, _ => 1 },
        };

        _observaciones = new TextBox
        {
            Width = double.NaN, MinHeight = 70, AcceptsReturn = true, TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Margin = new Avalonia.Thickness(4), Background = Brushes.White, Text = existente?.Observaciones ?? "",
        };

        _aviso = new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap, Margin = new Avalonia.Thickness(4, 2, 4, 2),
                                 Foreground = new SolidColorBrush(Color.Parse("#92400E")), MinHeight = 34 };

        // PintarAviso must run after every field is built, because it reads _ponerFecha,
        // _vencimiento and _aviso.
        Content = Montar();
        PintarAviso();   // texto inicial del aviso
    }

    /// <summary>El cliente al que se apunta la actividad (viene fijo de quien la abre).</summary>
    public string CodCliente { get; }

    /// <summary>La oportunidad a la que se ancla la actividad.</summary>
    public int IdOportunidad { get; }

    /// <summary>La actividad a guardar; null si se cerró con Cancelar.</summary>
    public CrmIncidencia? Resultado { get; private set; }

    // ------------------------------------------------------------------ UI

    private Avalonia.Controls.Control Montar()
    {
        var g = new Grid { Margin = new Avalonia.Thickness(12) };
        // Labels take a fixed 140-pixel column and inputs fill the rest. There are seven rows:
        // five fields, the notice, and the buttons.
        g.ColumnDefinitions = new ColumnDefinitions("140,*");
        g.RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto,Auto,Auto");
        Poner(g, Etiqueta(T("Crm.Actividad.Asunto", "Asunto") + " :"), 0, 0); Poner(g, _asunto, 0, 1);
        Poner(g, _ponerFecha,    1, 0); Poner(g, _vencimiento, 1, 1);
        Poner(g, Etiqueta(T("Crm.Campo.Responsable", "Responsable") + " :"), 2, 0); Poner(g, _responsable, 2, 1);
        Poner(g, Etiqueta(T("Crm.Campo.Prioridad", "Prioridad") + " :"), 3, 0);     Poner(g, _prioridad, 3, 1);
        Poner(g, Etiqueta(T("Crm.Campo.Observaciones", "Observaciones") + " :"), 4, 0); Poner(g, _observaciones, 4, 1);
        Grid.SetRow(_aviso, 5); Grid.SetColumn(_aviso, 0); Grid.SetColumnSpan(_aviso, 2); g.Children.Add(_aviso);
        var botones = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                                       Spacing = 8, Margin = new Avalonia.Thickness(0, 8, 0, 0) };
        // IsDefault lets Enter trigger Aceptar, and IsCancel lets Escape trigger the cancel
        // button.
        var aceptar = new Button { Content = T("Common.Accept", "Aceptar"), Width = 110, Height = 30, IsDefault = true };
        aceptar.Click += (_, _) => Aceptar();
        var cancelar = new Button { Content = T("Common.Cancel", "Cancelar"), Width = 110, Height = 30, IsCancel = true };
        // Closing with null leaves Resultado null, which is how the caller detects a cancel.
        cancelar.Click += (_, _) => Close(null);
        botones.Children.Add(aceptar); botones.Children.Add(cancelar);
        Grid.SetRow(botones, 6); Grid.SetColumn(botones, 0); Grid.SetColumnSpan(botones, 2); g.Children.Add(botones);
        return g;
    }

    private void PintarAviso()
    {
        // The notice is recomputed from the date that will actually be saved, which is null when
        // no reminder is requested.
        _aviso.Text = ReglasActividades.AvisoSiNoVaASaltar(FechaElegida(), saltadaYaConocida: false);
    }

    private DateTime? FechaElegida()
    {
        // An unchecked box means no due date, whatever the picker shows.
        if (_ponerFecha.IsChecked != true) return null;
        DateTimeOffset? D = _vencimiento.SelectedDate;
        // Only the calendar day is kept; the time of day and the offset are dropped.
        return D?.DateTime.Date;
    }

    private void Aceptar()
    {
        // Only the subject is validated. The other fields are saved as they are.
        DecisionDeActividad Decision = ReglasActividades.PuedeGuardarse(_asunto.Text);
        if (!Decision.SePuede)
        {
            // A failed check shows the reason in dark red in the notice area, instead of a message
            // box.
            _aviso.Foreground = new SolidColorBrush(Color.Parse("#B91C1C"));
            _aviso.Text = Decision.Motivo;
            // Focus moves to the subject only when the failing field is reported as "Asunto".
            if (Decision.Campo == "Asunto") _asunto.Focus();
            return;
        }
        // This is the reverse of the constructor mapping: index 0 gives 1, index 2 gives -1, and
        // anything else, including no selection (-1), gives 0.
        int PrioridadCodigo = _prioridad.SelectedIndex switch { 0 => 1, 2 => -1, _ => 0 };
        // Crea, Fecha, Hora and Completada of the existing instance are left unchanged. Only the
        // editable fields are overwritten.
        if (_existente != null)
        {
            // Modo edición: se actualiza la misma instancia y se devuelve.
            _existente.Asunto          = (_asunto.Text ?? "").Trim();
            _existente.Realiza         = (_responsable.Text ?? "").Trim();
            _existente.FechaVencimiento = FechaElegida();
            _existente.Prioridad       = PrioridadCodigo;
            // Unlike the subject and the responsible person, the observations are stored
            // untrimmed.
            _existente.Observaciones   = _observaciones.Text ?? "";
            Resultado = _existente;
            Close(Resultado);
            return;
        }
        // A single read of the clock keeps Fecha and Hora consistent with each other.
        var Ahora = DateTime.Now;
        // Crea falls back to the trimmed responsible person when the current user is blank.
        Resultado = new CrmIncidencia
        {
            CodCliente       = CodCliente,
            IdOportunidad    = IdOportunidad,
            Asunto           = (_asunto.Text ?? "").Trim(),
            Realiza          = (_responsable.Text ?? "").Trim(),
            Crea             = string.IsNullOrWhiteSpace(_usuarioQueApunta)
                ? (_responsable.Text ?? "").Trim() : _usuarioQueApunta,
            Fecha            = Ahora.Date, Hora = Ahora.ToString("HH:mm:ss"),
            FechaVencimiento = FechaElegida(),
            Completada       = false,
            Prioridad        = PrioridadCodigo,
            Observaciones    = _observaciones.Text ?? "",
        };
        Close(Resultado);
    }

    // ---------------------------------------------------------- helpers UI

    private static TextBox Caja(double ancho) => new()
    {
        Width = double.IsNaN(ancho) ? double.NaN : ancho, MinHeight = 24,
        Margin = new Avalonia.Thickness(4), Background = Brushes.White,
    };

    /// <summary>
    /// Labels are centred vertically so they line up with the taller input controls beside them.
    /// </summary>
    private static TextBlock Etiqueta(string texto) => new()
    {
        Text = texto, VerticalAlignment = VerticalAlignment.Center, Margin = new Avalonia.Thickness(4),
    };

    /// <summary>
    /// Puts a control in the given grid cell and adds it to the grid; the grid has to be filled in
    /// through this helper or the equivalent calls.
    /// </summary>
    private static void Poner(Grid g, Avalonia.Controls.Control c, int fila, int columna)
    {
        Grid.SetRow(c, fila); Grid.SetColumn(c, columna); g.Children.Add(c);
    }

    /// <summary>
    /// Looks up a translated text by key, using the Spanish text given here as the fallback.
    /// </summary>
    private static string T(string clave, string porDefecto) => RuntimeI18n.T(clave, porDefecto);
}
