/*
 * A modal Avalonia window that collects a customer code, title, owner, pipeline state and optional
 * estimated amount, and closes returning a new Oportunidad, or null on cancel. The fields can be
 * typed, picked through a customer lookup, or filled from a quote that is not yet tied to any
 * opportunity, which also records that quote's number in NumeroDelPresupuesto. Acceptance is
 * decided by ReglasListadoDeOportunidades.PuedeDarseDeAlta, and a refusal shows its reason in the
 * red notice line and moves focus to the field it names. The state combo and EstadoElegido each
 * build the same filtered, ordered state list, so the selected index maps back to a CrmListaItem
 * only while both filters match.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using SolvaDor.Modules.Crm.Models;
using SolvaDor.Modules.Crm.Repositories;
using SolvaDor.Shared.Controls;
using SolvaDor.Shared.Crm;
using SolvaDor.Shared.Localization;
using SolvaDor.Shared.Views;

namespace SolvaDor.Modules.Crm.Views;

/// <summary>
/// Dar una oportunidad de alta SIN pasar por la ficha: cliente, título, responsable,
/// estado y, si ya se sabe, lo que se puede ganar. También se puede traer de un
/// presupuesto que aún no cuelga de ninguna oportunidad.
/// </summary>
public class AltaRapidaOportunidadWindow : Window
{
    /// <summary>La oportunidad que pide el formulario (el número de presupuesto queda aparte).</summary>
    public Oportunidad? Resultado { get; private set; }

    /// <summary>El presupuesto del que se sacó, o 0 si se metió a mano.</summary>
    public int NumeroDelPresupuesto { get; private set; }

    /// <summary>
    /// Full state list as received. Only active states that are neither won nor lost are offered in
    /// the combo.
    /// </summary>
    private readonly List<CrmListaItem> _estados;
    private readonly string _usuarioActual;

    private readonly TextBox _txtCodCliente, _txtNombreCliente, _txtTitulo, _txtResponsable, _txtImporte;
    private readonly ComboBox _cboEstado;
    private readonly TextBlock _aviso;

    public AltaRapidaOportunidadWindow(List<CrmListaItem> estados, string usuarioActual, string codClientePropuesto = "")
    {
        // A null list becomes empty so the LINQ filters here and in EstadoElegido still run,
        // leaving the combo with no items and no selection.
        _estados = estados ?? [];
        _usuarioActual = usuarioActual ?? "";

        Title = T("Crm.AltaRapida.Titulo", "Nueva oportunidad");
        Width = 560;
        Height = 330;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.Parse("#D4D0C8"));
        FontSize = 12;

        _txtCodCliente = Caja(120);
        AtajoDeCuenta.SetActivo(_txtCodCliente, true);
        _txtCodCliente.Text = codClientePropuesto;
        // NaN width makes Caja stretch the box across the remaining space instead of fixing its
        // width.
        _txtNombreCliente = Caja(double.NaN);
        _txtNombreCliente.IsReadOnly = true;
        _txtNombreCliente.Background = Brushes.LightYellow;
        _txtTitulo = Caja(double.NaN);
        _txtResponsable = Caja(180);
        _txtResponsable.Text = _usuarioActual;
        _txtImporte = Caja(130);

        _cboEstado = new ComboBox { Width = 220, Margin = new Avalonia.Thickness(4) };
        // This filter and order must stay identical to EstadoElegido, because the combo holds only
        // names and the selection is resolved by index.
        var inicial = _estados.Where(e => e.Activo && !e.EsGanado && !e.EsPerdido).OrderBy(e => e.Orden).ToList();
        _cboEstado.ItemsSource = inicial.Select(e => e.Nombre).ToList();
        // Picks the state flagged EsInicial, otherwise the first by Orden. For example, with A
        // (Orden 1) and B (Orden 2, EsInicial), B is selected at index 1. With no open states
        // nothing is selected, and EstadoElegido returns null.
        var defecto = inicial.FirstOrDefault(e => e.EsInicial) ?? inicial.FirstOrDefault();
        if (defecto != null) _cboEstado.SelectedIndex = inicial.IndexOf(defecto);

        _aviso = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Color.Parse("#B91C1C")), Margin = new Avalonia.Thickness(4, 2, 4, 2), MinHeight = 34 };

        // Al salir de la cuenta tecleada, se muestra el nombre del cliente.
        _txtCodCliente.LostFocus += (_, _) => ResolverNombreDelCliente();

        Content = Montar();

        // A proposed code is resolved right away, since LostFocus fires only once the user leaves
        // the field.
        if (codClientePropuesto.Length > 0) ResolverNombreDelCliente();
    }

    // ──────────────────────────── la pantalla ────────────────────────────

    private Control Montar()
    {
        // Rows 0–4 hold the fields, row 5 holds the notice and row 6 holds the buttons. Labels sit
        // in a fixed 110-pixel column.
        var grid = new Grid { Margin = new Avalonia.Thickness(12), ColumnDefinitions = new ColumnDefinitions("110,*"), RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto,Auto,Auto") };

        var cliente = new StackPanel { Orientation = Orientation.Horizontal };
        cliente.Children.Add(_txtCodCliente);
        cliente.Children.Add(BotonBuscarCliente());
        cliente.Children.Add(_txtNombreCliente);
        Poner(grid, Etiqueta(T("Crm.Campo.Cliente", "Cliente") + " :"), 0, 0);
        Poner(grid, cliente, 0, 1);

        Poner(grid, Etiqueta(T("Crm.Campo.Titulo", "Título") + " :"), 1, 0);
        Poner(grid, _txtTitulo, 1, 1);

        Poner(grid, Etiqueta(T("Crm.Campo.Responsable", "Responsable") + " :"), 2, 0);
        Poner(grid, _txtResponsable, 2, 1);

        Poner(grid, Etiqueta(T("Crm.Campo.Estado", "Estado") + " :"), 3, 0);
        Poner(grid, _cboEstado, 3, 1);

        Poner(grid, Etiqueta(T("Crm.Campo.ImporteEstimado", "Importe estimado") + " :"), 4, 0);
        var importe = new StackPanel { Orientation = Orientation.Horizontal };
        importe.Children.Add(_txtImporte);
        importe.Children.Add(new TextBlock { Text = T("Crm.AltaRapida.ImporteOpcional", "(si todavía no se sabe, déjalo en blanco)"), VerticalAlignment = VerticalAlignment.Center, Margin = new Avalonia.Thickness(8, 0, 0, 0), Foreground = new SolidColorBrush(Color.Parse("#475569")) });
        Poner(grid, importe, 4, 1);

        Grid.SetRow(_aviso, 5); Grid.SetColumn(_aviso, 0); Grid.SetColumnSpan(_aviso, 2);
        grid.Children.Add(_aviso);

        var acciones = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8, Margin = new Avalonia.Thickness(0, 8, 0, 0) };
        var btnPresu = new Button { Content = T("Crm.AltaRapida.DesdePresupuesto", "Traer de un presupuesto..."), Height = 30, Padding = new Avalonia.Thickness(12, 0), HorizontalAlignment = HorizontalAlignment.Left };
        btnPresu.Click += async (_, _) => await TraerDeUnPresupuesto();
        // IsDefault lets Enter run Aceptar, and IsCancel lets Escape close with null like the
        // Cancel button.
        var ok = new Button { Content = T("Common.Accept", "Aceptar"), Width = 110, Height = 30, IsDefault = true };
        ok.Click += (_, _) => Aceptar();
        var cancelar = new Button { Content = T("Common.Cancel", "Cancelar"), Width = 110, Height = 30, IsCancel = true };
        cancelar.Click += (_, _) => Close(null);
        acciones.Children.Add(btnPresu);
        acciones.Children.Add(ok);
        acciones.Children.Add(cancelar);
        Grid.SetRow(acciones, 6); Grid.SetColumn(acciones, 0); Grid.SetColumnSpan(acciones, 2);
        grid.Children.Add(acciones);

        return grid;
    }

    private void Aceptar()
    {
        // An unreadable amount arrives here as 0, so the rule check sees it the same as a blank
        // amount.
        var estado = EstadoElegido();
        var importe = LeerImporte(_txtImporte.Text);

        // The rules get the raw texts and the chosen state converted to EstadoDelPipeline.
        // Trimming happens only when the result is built below.
        var decision = ReglasListadoDeOportunidades.PuedeDarseDeAlta(_txtCodCliente.Text, _txtTitulo.Text, _txtResponsable.Text, ComoEstadoDelPipeline(estado), importe);
        if (!decision.SePuede)
        {
            _aviso.Text = decision.Motivo;
            LlevarElCursorA(decision.Campo);
            return;
        }

        // IdEstado is "" when no state is selected. Probability comes from ReglasPipeline for the
        // chosen state rather than from the form. FechaAlta uses local time.
        Resultado = new Oportunidad
        {
            CodCliente = (_txtCodCliente.Text ?? "").Trim(),
            Titulo = (_txtTitulo.Text ?? "").Trim(),
            UsuarioResponsable = (_txtResponsable.Text ?? "").Trim(),
            IdEstado = estado?.Id ?? "",
            Probabilidad = ReglasPipeline.ProbabilidadAlPasarA(ComoEstadoDelPipeline(estado), 0, false),
            ImporteEstimado = importe,
            FechaAlta = DateTime.Now
        };
        // ShowDialog returns this object to the caller, which reads NumeroDelPresupuesto
        // separately from the window.
        Close(Resultado);
    }

    // ──────────────────────────── presupuesto ────────────────────────────

    private async Task TraerDeUnPresupuesto()
    {
        // Any failure while reading quotes shows one generic message and leaves every field as it
        // was.
        List<PresupuestoDelCrm> sueltos;
        try
        {
            var repo = new AccessCrmPipelineRepository();
            // Only quotes that ReglasPresupuestos reports as having no opportunity are offered.
            sueltos = ReglasPresupuestos.SinOportunidad(repo.ObtenerPresupuestos());
        }
        catch (Exception)
        {
            _aviso.Text = T("Crm.Presu.NoSePuedeLeer", "No se han podido leer los presupuestos. ¿Se ha pasado «Actualizar» en esta empresa?");
            return;
        }

        if (sueltos.Count == 0)
        {
            _aviso.Text = T("Crm.Presu.NingunoSuelto", "No hay ningún presupuesto suelto: todos cuelgan ya de alguna oportunidad.");
            return;
        }

        var ventana = new ElegirPresupuestoWindow(sueltos);
        var elegido = await ventana.ShowDialog<PresupuestoDelCrm?>(this);
        // Closing the picker without a choice changes nothing.
        if (elegido == null) return;

        // A loose quote can still be refused. The reason is shown and the fields stay untouched.
        var decision = ReglasPresupuestos.PuedeCrearseUnaOportunidad(elegido);
        if (!decision.SePuede)
        {
            _aviso.Text = decision.Motivo;
            return;
        }

        // The current user is passed as the owner for the proposal, along with the localized word
        // for a quote.
        var propuesta = ReglasPresupuestos.DesdeElPresupuesto(elegido, _usuarioActual, T("Crm.Presu.ComoSeLlama", "Presupuesto"));

        _txtCodCliente.Text = propuesta.CodCliente;
        _txtTitulo.Text = propuesta.Titulo;
        _txtResponsable.Text = propuesta.UsuarioResponsable;
        // The amount is written in the current culture so LeerImporte reads it back. For example,
        // under es-ES, 1234.5 becomes "1.234,50", whose group of 3 passes GruposBienPuestos and
        // parses as 1234.50.
        _txtImporte.Text = propuesta.ImporteEstimado.ToString("N2", System.Globalization.CultureInfo.CurrentCulture);
        // The number stays set if the user edits the fields afterwards. Only another imported
        // quote replaces it.
        NumeroDelPresupuesto = propuesta.NumeroDelPresupuesto;
        _aviso.Text = "";
        // Setting Text from code does not fire LostFocus, so the name is resolved explicitly.
        ResolverNombreDelCliente();
    }

    private void LlevarElCursorA(string campo)
    {
        // The keys must match the field names returned in decision.Campo. An unknown key leaves
        // focus where it is.
        Control? destino = campo switch
        {
            "CodCliente" => _txtCodCliente,
            "Titulo" => _txtTitulo,
            "UsuarioResponsable" => _txtResponsable,
            "IdEstado" => _cboEstado,
            "ImporteEstimado" => _txtImporte,
            _ => null
        };
        destino?.Focus();
    }

    private CrmListaItem? EstadoElegido()
    {
        // Same filter and order as the constructor. An index outside the list, including -1 for no
        // selection, yields null.
        var lista = _estados.Where(e => e.Activo && !e.EsGanado && !e.EsPerdido).OrderBy(e => e.Orden).ToList();
        int i = _cboEstado.SelectedIndex;
        return i >= 0 && i < lista.Count ? lista[i] : null;
    }

    /// <summary>
    /// Copies the list item into the type the pipeline rules take, keeping null as null.
    /// </summary>
    private static EstadoDelPipeline? ComoEstadoDelPipeline(CrmListaItem? i) => i == null ? null : new EstadoDelPipeline
    {
        Id = i.Id,
        Nombre = i.Nombre,
        Orden = i.Orden,
        Probabilidad = i.Probabilidad,
        EsInicial = i.EsInicial,
        EsGanado = i.EsGanado,
        EsPerdido = i.EsPerdido,
        Activo = i.Activo
    };

    /// <summary>
    /// El importe tecleado: primero con la cultura actual y, si no se puede, con la
    /// invariante. Vacío o ilegible es 0.
    /// </summary>
    public static decimal LeerImporte(string? texto)
    {
        var t = (texto ?? "").Trim();
        if (t.Length == 0) return 0m;
        // NumberStyles.Any accepts group separators and currency symbols. Under a Spanish culture,
        // "1,5" reads as 1.5. A group separator not followed by a full group, as in "1.5", makes
        // the current culture give way to the invariant fallback, which reads it as 1.5.
        if (GruposBienPuestos(t, System.Globalization.CultureInfo.CurrentCulture.NumberFormat)
            && decimal.TryParse(t, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out var aqui)) return aqui;
        // Example under es-ES: in "12.50" the group check finds 2 digits after "." and fails, so
        // the invariant parse reads it as 12.50.
        if (decimal.TryParse(t, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var invariable)) return invariable;
        // Text that neither culture parses counts as 0, the same as leaving the box empty.
        return 0m;
    }

    private static bool GruposBienPuestos(string t, System.Globalization.NumberFormatInfo nf)
    {
        var g = nf.NumberGroupSeparator;
        if (string.IsNullOrEmpty(g)) return true;
        // Only the integer part before the decimal separator is checked, so "1.234,56" under es-ES
        // checks just "1.234".
        int fin = t.IndexOf(nf.NumberDecimalSeparator, StringComparison.Ordinal);
        var entera = fin >= 0 ? t[..fin] : t;
        // The first chunk may have any length. Each later chunk must start with a run of digits
        // whose length is one of the culture's group sizes.
        var trozos = entera.Split(g);
        for (int k = 1; k < trozos.Length; k++)
        {
            // Only leading digits count, so a trailing symbol such as "234 €" still counts as 3.
            int digitos = trozos[k].TakeWhile(char.IsDigit).Count();
            if (!nf.NumberGroupSizes.Contains(digitos)) return false;
        }
        return true;
    }

    // ──────────────────────────── el cliente ────────────────────────────

    private Button BotonBuscarCliente()
    {
        var b = new Button { Content = "…", Width = 32, Height = 26, Padding = new Avalonia.Thickness(0), Margin = new Avalonia.Thickness(0, 4, 4, 4) };
        b.Click += async (_, _) =>
        {
            // The lookup fills both code and name directly from the chosen row and starts from the
            // code already typed.
            var win = new GenericLookupWindow("Clientes", "CodCliente", "Nombre", null, true, fila =>
            {
                _txtCodCliente.Text = fila.GetString("CodCliente");
                _txtNombreCliente.Text = fila.GetString("Nombre");
            }, _txtCodCliente.Text ?? "");
            await win.ShowDialog(this);
        };
        return b;
    }

    /// <summary>
    /// An empty code clears the name without querying. Any exception from the repository also just
    /// blanks the name, with no message shown.
    /// </summary>
    private void ResolverNombreDelCliente()
    {
        var cod = (_txtCodCliente.Text ?? "").Trim();
        if (cod.Length == 0) { _txtNombreCliente.Text = ""; return; }
        try { _txtNombreCliente.Text = new AccessCrmPipelineRepository().NombreDeUnCliente(cod); }
        catch (Exception) { _txtNombreCliente.Text = ""; }
    }

    // ──────────────────────────── una fila del formulario ────────────────────────────

    private static TextBox Caja(double ancho) => new()
    {
        Width = double.IsNaN(ancho) ? double.NaN : ancho,
        MinHeight = 24,
        Margin = new Avalonia.Thickness(4),
        Background = Brushes.White,
        HorizontalAlignment = double.IsNaN(ancho) ? HorizontalAlignment.Stretch : HorizontalAlignment.Left
    };

    private static TextBlock Etiqueta(string texto) => new() { Text = texto, VerticalAlignment = VerticalAlignment.Center, Margin = new Avalonia.Thickness(4) };

    private static void Poner(Grid g, Control c, int fila, int columna)
    {
        Grid.SetRow(c, fila);
        Grid.SetColumn(c, columna);
        g.Children.Add(c);
    }

    /// <summary>
    /// Looks up a localized text by key, with the given Spanish text as the fallback.
    /// </summary>
    private static string T(string clave, string porDefecto) => RuntimeI18n.T(clave, porDefecto);
}
