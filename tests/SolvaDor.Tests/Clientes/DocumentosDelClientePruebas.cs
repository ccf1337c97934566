using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SolvaDor.Modules.Clientes.Models;
using SolvaDor.Modules.Clientes.Repositories;
using SolvaDor.Modules.Clientes.ViewModels;
using SolvaDor.Modules.Clientes.Views;
using SolvaDor.Modules.Documentos.Models;
using SolvaDor.Modules.Documentos.Services;
using SolvaDor.Modules.Documentos.ViewModels;
using SolvaDor.Modules.Documentos.Views;
using SolvaDor.Modules.Seguridad.Services;
using SolvaDor.Shared.Services;
using SolvaDor.Tests.Comun;
using Xunit;

namespace SolvaDor.Tests.Clientes;

/// <summary>
/// CLI-05, la lista de la pestaña Documentos: los albaranes de un cliente de la empresa de
/// demostración, y los que quedan sin facturar (AccessClienteDocumentoRepository).
/// </summary>
[Collection(EmpresaDemo.Coleccion)]
public sealed class DocumentosDelClientePruebas
{
    public DocumentosDelClientePruebas(EmpresaDemo empresa) { _ = empresa; }

    [Fact]
    public void Los_albaranes_sin_facturar_son_los_del_cliente_que_no_tienen_factura()
    {
        var repositorio = new AccessClienteDocumentoRepository();

        var todos = repositorio.ObtenerDocumentos("4300000001", ClienteDocumentoFiltro.AlbaranesTodos, null, null, "");
        var sinFacturar = repositorio.ObtenerDocumentos("4300000001", ClienteDocumentoFiltro.AlbaranesSinFacturar, null, null, "");

        Assert.NotEmpty(todos);
        Assert.All(todos, d => Assert.Equal("4300000001", d.CodCliente.Trim()));
        Assert.All(sinFacturar, d => Assert.False(d.Facturado));
        Assert.Equal(todos.Count(d => !d.Facturado), sinFacturar.Count);
    }

    /// <summary>
    /// CLI-05: el presupuesto hecho en la pantalla de documentos sale en la pestaña con la base y el IVA
    /// de sus líneas (las líneas se juntan con su cabecera por el número del documento, «Numero»).
    /// </summary>
    [AvaloniaFact]
    public void El_presupuesto_sale_con_la_base_y_el_iva_de_sus_lineas()
    {
        string codigo = "4396" + Random.Shared.Next(100000, 999999);
        var documento = new DocumentoViewModel(DocumentoConfig.PresupuestoCliente);
        try
        {
            documento.PrepararNuevoDocumentoDesdeSolicitud(new NuevoDocumentoRequest { CodTercero = codigo, NombreTercero = "Cliente " + codigo, Seccion = "0" });
            documento.NuevaLineaFinalCommand.Execute(null);
            documento.LineaCodArticulo = "FER-0001";
            documento.LineaDescripcion = "Cerradura";
            documento.LineaCantidad = "3";
            documento.LineaPrecio = "2";
            documento.AceptarLineaActualCommand.Execute(null);
            documento.AceptarEdicionCommand.Execute(null);

            var presupuesto = Assert.Single(new AccessClienteDocumentoRepository().ObtenerDocumentos(codigo, ClienteDocumentoFiltro.Presupuestos, null, null, ""));

            Assert.Equal(documento.NumeroDocumento, presupuesto.Numero);
            Assert.Equal(6m, presupuesto.BaseImponible);
            Assert.True(presupuesto.CuotaIva > 0);
        }
        finally
        {
            EmpresaDePrueba.Ejecutar($"DELETE FROM \"VenPrevLin\" WHERE \"CodCliente\" = '{codigo}'; DELETE FROM \"VenPrev\" WHERE \"CodCliente\" = '{codigo}'");
        }
    }

    /// <summary>
    /// CLI-05: cada albarán sale con la base y el IVA de sus propias líneas; los números de albarán se
    /// repiten de un cliente a otro y antes se sumaban las del mismo número de todos los clientes.
    /// </summary>
    [Fact]
    public void Los_albaranes_salen_con_la_base_y_el_iva_de_sus_propias_lineas()
    {
        var albaranes = new AccessClienteDocumentoRepository().ObtenerDocumentos("4300000001", ClienteDocumentoFiltro.AlbaranesTodos, null, null, "");

        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT SUM(COALESCE(\"BaseImponible\", 0)), SUM(COALESCE(\"CuotaIva\", 0) + COALESCE(\"CuotaRecargo\", 0)) FROM \"VenAlbaLin\" WHERE \"CodCliente\" = '4300000001'";
        using var lineas = cmd.ExecuteReader();
        lineas.Read();
        Assert.Equal((lineas.GetDecimal(0), lineas.GetDecimal(1)), (albaranes.Sum(a => a.BaseImponible), albaranes.Sum(a => a.CuotaIva)));
    }

    /// <summary>
    /// CLI-05: las casillas «Desde»/«Hasta» de la pestaña Documentos de ClientesWindow enseñan las fechas
    /// del view model y, al cambiarlas, filtran la lista (sin el error de tipo de la fecha).
    /// </summary>
    [AvaloniaFact]
    public void Las_fechas_de_la_pestana_documentos_filtran_la_lista()
    {
        var vm = new ClientesViewModel();
        var ficha = new ClientesWindow { DataContext = vm };
        try
        {
            ficha.Show();
            vm.MostrarAlbaranesTodosCommand.Execute(null);
            vm.CargarDocumentosCliente("4300000001");
            var fila = ficha.GetLogicalDescendants().OfType<StackPanel>().Single(p => p.Children.OfType<TextBlock>().Any(t => t.Text == "Desde"));
            Assert.DoesNotContain(fila.Children, DataValidationErrors.GetHasErrors);
            var (desde, hasta) = ((DatePicker)fila.Children[1], (DatePicker)fila.Children[3]);
            Assert.Equal((vm.DocumentosFechaDesde, vm.DocumentosFechaHasta), (desde.SelectedDate, hasta.SelectedDate));

            desde.SelectedDate = hasta.SelectedDate = new DateTimeOffset(new DateTime(2000, 1, 1));
            Assert.Empty(vm.DocumentosCliente);
            desde.SelectedDate = hasta.SelectedDate = null;
            Assert.True(vm.EsFiltroHistorico);
            Assert.NotEmpty(vm.DocumentosCliente);
        }
        finally { ficha.Close(); }
    }

    /// <summary>
    /// CLI-05: lo que se escribe en la caja de encima de la columna «Número» de la pestaña Documentos deja en la
    /// lista solo los documentos cuyo número lo lleva.
    /// </summary>
    [AvaloniaFact]
    public void El_filtro_de_una_columna_estrecha_la_lista_de_documentos()
    {
        var vm = new ClientesViewModel();
        var ficha = new ClientesWindow { DataContext = vm };
        try
        {
            ficha.Show();
            ficha.FindControl<TabItem>("Clientes_Tab_Documentos")!.IsSelected = true;
            vm.MostrarAlbaranesTodosCommand.Execute(null);
            vm.FiltroTodoHistoricoDocumentosCommand.Execute(null);
            vm.CargarDocumentosCliente("4300000001");
            Dispatcher.UIThread.RunJobs();
            int antes = vm.DocumentosCliente.Count;
            string numero = vm.DocumentosCliente.OrderByDescending(d => d.Numero.Length).First().Numero;

            var columna = ficha.FindControl<DataGrid>("DocumentosClienteGrid")!.Columns
                .Single(c => c.Header is StackPanel p && p.Children.OfType<TextBlock>().Any(t => t.Text == "Número"));
            ((StackPanel)columna.Header!).Children.OfType<TextBox>().Single().Text = numero;
            Dispatcher.UIThread.RunJobs();

            Assert.InRange(vm.DocumentosCliente.Count, 1, antes - 1);
            Assert.All(vm.DocumentosCliente, d => Assert.Contains(numero, d.Numero));
        }
        finally { ficha.Close(); }
    }

    /// <summary>
    /// CLI-05 / DOC: el doble clic en la tercera fila de la cuadrícula Documentos de la ficha abre el
    /// documento de esa fila, no el de la primera.
    /// </summary>
    [AvaloniaFact]
    public void El_doble_clic_en_una_fila_de_documentos_abre_el_de_esa_fila()
    {
        var abiertas = new List<Window>();
        using var vigia = Window.WindowOpenedEvent.AddClassHandler(typeof(DocumentoWindow), (s, _) => abiertas.Add((Window)s!));
        var vm = new ClientesViewModel();
        var ficha = new ClientesWindow { DataContext = vm };
        try
        {
            ficha.Show();
            ficha.FindControl<TabItem>("Clientes_Tab_Documentos")!.IsSelected = true;
            vm.MostrarAlbaranesTodosCommand.Execute(null);
            vm.FiltroTodoHistoricoDocumentosCommand.Execute(null);
            vm.CargarDocumentosCliente("4300000001");
            Dispatcher.UIThread.RunJobs();
            var tercera = vm.DocumentosCliente[2];
            var fila = ficha.FindControl<DataGrid>("DocumentosClienteGrid")!.GetVisualDescendants().OfType<DataGridRow>().Single(f => f.DataContext == tercera);
            var punto = fila.TranslatePoint(new Point(20, fila.Bounds.Height / 2), ficha)!.Value;

            for (int i = 0; i < 2; i++)
            {
                ficha.MouseDown(punto, MouseButton.Left);
                ficha.MouseUp(punto, MouseButton.Left);
            }
            Dispatcher.UIThread.RunJobs();

            var documento = Assert.IsType<DocumentoViewModel>(Assert.Single(abiertas).DataContext);
            Assert.Equal(tercera.Numero, documento.NumeroDocumento);
        }
        finally
        {
            abiertas.ForEach(v => v.Close());
            ficha.Close();
        }
    }

    /// <summary>
    /// CLI-05: «Rectificar factura» en la empresa puesta al día («Actualizar», Actualiza.dbq) puede ver lo
    /// ya rectificado (VenFacturas tiene DocRelacionadoEC y CliProRelacionadoEC): la ventana no avisa.
    /// </summary>
    [AvaloniaFact]
    public void Rectificar_una_factura_no_avisa_de_que_no_se_ve_lo_ya_rectificado()
    {
        var estructura = new DbEstructuraUpdateService();
        estructura.ActualizarEmpresa(AppSession.CurrentCompany!, estructura.LeerInstrucciones(Path.Combine(AppContext.BaseDirectory, "Actualiza.dbq")));

        var ventana = new RectificativaWindow(new CreacionRectificativaService().Leer("4300000011", "1", "0", yaEsRectificativa: false));

        Assert.DoesNotContain(ventana.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text?.StartsWith("Aviso: esta base de datos") == true);
    }
}
