/*
 * Builds the customer card's CRM tab at run time. It finds the first TabControl in the visual
 * tree, reuses or adds the CRM tab, and fills it with the opportunities block above an incidents
 * grid. _crmRuntimeInitialized makes the build happen once, and each later call only subscribes
 * again. The first build ends by subscribing to the customer changes and loading the CRM data.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.VisualTree;

namespace SolvaDor.Modules.Clientes.Views;

// La pestaña CRM de la ficha: las oportunidades del cliente (ConstruirBloqueDeOportunidades) y
// sus incidencias (_crmItems), que se abren en CrmIncidenciasWindow.
public partial class ClientesWindow : Window
{
    private Button? _crmBtnNuevaOportunidad;
    private Button? _crmBtnAbrirOportunidad;

    /// <summary>
    /// Like InicializarPreciosRuntime: the first call builds the tab, later calls only subscribe
    /// again. Without a TabControl yet it does nothing; Opened and the tab changes call it again.
    /// </summary>
    private void InicializarCrmRuntime()
    {
        if (_crmRuntimeInitialized)
        {
            SuscribirCambiosClienteCrm();
            return;
        }

        var tabs = this.GetVisualDescendants().OfType<TabControl>().FirstOrDefault();
        // Before the visual tree holds a TabControl there is nothing to build into. The method
        // returns without setting the flag, so a later call tries again.
        if (tabs is null)
            return;

        var header = TCrm("Clientes.Crm.Tab", "CRM");
        // An existing tab is reused when its header matches the translated text or one of the
        // fixed texts "CRM" and "Correspondencia".
        var tab = BuscarTabCrmPorCabecera(tabs, header, "CRM", "Correspondencia");
        if (tab is null)
        {
            tab = new TabItem { Header = header, Tag = "PestanaSoloConsulta", Name = SolvaDor.Modules.Seguridad.Services.ReglasPermisosDeLaFicha.NombreDelControl("Clientes.Tab.CRM") };
            // When the TabControl takes its items from ItemsSource, the Items collection cannot be
            // changed. The build stops here and the flag stays false.
            if (tabs.ItemsSource is not null)
                return;
            tabs.Items.Add(tab);
        }
        // Any other CRM tabs are removed, and the one chosen here is kept.
        EliminarTabsCrmDuplicadas(tabs, tab);
        tab.PointerPressed += TabCrm_PointerPressed;
        tab.GotFocus += TabCrm_GotFocus;

        var barra = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(0, 8, 0, 6) };
        var nueva = new Button { Content = TCrm("Crm.Ficha.NuevaIncidencia", "Nueva incidencia") };
        nueva.Click += NuevaIncidenciaCrm_Click;
        var abrir = new Button { Content = TCrm("Crm.Ficha.Incidencias", "Incidencias") };
        abrir.Click += AbrirCrm_Click;
        barra.Children.Add(nueva);
        barra.Children.Add(abrir);

        _crmGrid = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            ItemsSource = _crmItems,
            GridLinesVisibility = DataGridGridLinesVisibility.All,
            HeadersVisibility = DataGridHeadersVisibility.All
        };
        _crmGrid.Columns.Add(CrmCol(TCrm("Crm.Campo.Fecha", "Fecha"), "Fecha", 100));
        _crmGrid.Columns.Add(CrmCol(TCrm("Crm.Campo.Hora", "Hora"), "Hora", 70));
        _crmGrid.Columns.Add(CrmCol(TCrm("Crm.Campo.Tipo", "Tipo"), "TipoDescripcion", 130));
        _crmGrid.Columns.Add(CrmCol(TCrm("Crm.Campo.Asunto", "Asunto"), "Asunto", 260));
        _crmGrid.Columns.Add(CrmCol(TCrm("Crm.Campo.Realiza", "Realiza"), "Realiza", 110));
        _crmGrid.Columns.Add(CrmCol(TCrm("Crm.Campo.Estado", "Estado"), "EstadoDescripcion", 110));
        _crmGrid.DoubleTapped += CrmGrid_DoubleTapped;

        var incidencias = new DockPanel();
        DockPanel.SetDock(barra, Dock.Top);
        incidencias.Children.Add(barra);
        incidencias.Children.Add(_crmGrid);
        Grid.SetRow(incidencias, 1);

        // Two equal star rows: the opportunities block stays in row 0 by default, and the
        // incidents panel goes in row 1 through the Grid.SetRow above.
        var raiz = new Grid { Margin = new Thickness(8), RowDefinitions = new RowDefinitions("*,*") };
        raiz.Children.Add(ConstruirBloqueDeOportunidades());
        raiz.Children.Add(incidencias);
        tab.Content = raiz;

        // The flag is set only once the tab is complete, so an early return above leaves the next
        // call free to build it.
        _crmRuntimeInitialized = true;
        SuscribirCambiosClienteCrm();
        CargarCrmRuntime();
    }
}
