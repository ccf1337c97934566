// Estas pruebas usan AccessDocumentoRepository y DocumentoViewModel, que aún se quedan fuera de la
// compilación (dependen de AccessAnaliticaRepository, RegistroOficialRepository, GeneracionRecibosAlFacturarService…
// y esos, a su vez, de ellos). Pasan en la unión de todas las partes; se quita el #if cuando entren.
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using SolvaDor.Modules.Documentos.Models;
using SolvaDor.Modules.Documentos.Repositories;
using SolvaDor.Modules.Documentos.ViewModels;
using SolvaDor.Modules.Seguridad.Services;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Services;
using SolvaDor.Tests.Comun;
using Xunit;

namespace SolvaDor.Tests.Documentos;

/// <summary>
/// Los documentos sobre la empresa de demostración, por la pantalla (DocumentoViewModel) y su
/// repositorio. El proveedor, el cliente y el artículo son los de estas pruebas (PDOC1, CDOC1,
/// ADOC1), para no tocar los de nadie.
/// </summary>
[Collection(EmpresaDemo.Coleccion)]
public class DocumentosPruebas
{
    private const string Proveedor = "PDOC1";
    private const string Cliente = "CDOC1";
    private const string Articulo = "ADOC1";
    private readonly AccessDocumentoRepository _repo = new();

    public DocumentosPruebas(EmpresaDemo demo)
    {
        // Como al arrancar el programa (App): textos y números en español.
        SolvaDor.Shared.I18n.LanguageService.Load("es-ES");
        // La estructura de la empresa con las columnas de los documentos (solo añade lo que falte).
        var estructura = new DbEstructuraUpdateService();
        estructura.ActualizarEmpresa(demo.Empresa,
            estructura.LeerInstrucciones(Path.Combine(AppContext.BaseDirectory, "EstructuraInicial.dbq")));

        // Cada prueba empieza sin los documentos que dejaron las anteriores con estos terceros.
        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        foreach (var (tabla, campo) in new[]
        {
            ("VenPrev", "CodCliente"), ("VenPrevLin", "CodCliente"), ("VenAlba", "CodCliente"), ("VenAlbaLin", "CodCliente"),
            ("VenFacturas", "CodCliente"), ("ComPrev", "CodProveedor"), ("ComPrevLin", "CodProveedor"),
            ("ComAlba", "CodProveedor"), ("ComAlbaLin", "CodProveedor"), ("ComFacturas", "CodProveedor"),
        })
        {
            using var borrar = cn.CreateCommand();
            borrar.CommandText = DbEngineHelper.NumerarPlaceholders(
                $"DELETE FROM {DbEngineHelper.Comillas(tabla)} WHERE {DbEngineHelper.Comillas(campo)} IN (?, ?)");
            DbEngineHelper.AgregarParametro(borrar, DbEngineHelper.NombreParametro(1), Proveedor);
            DbEngineHelper.AgregarParametro(borrar, DbEngineHelper.NombreParametro(2), Cliente);
            borrar.ExecuteNonQuery();
        }
    }

    private static decimal StockDe(string articulo)
    {
        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = DbEngineHelper.NumerarPlaceholders(
            "SELECT COALESCE(SUM(\"StockActual\"), 0) FROM \"Stocks\" WHERE \"CodArticulo\" = ?");
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), articulo);
        return Convert.ToDecimal(cmd.ExecuteScalar());
    }

    private static void Ejecutar(string sql, params string[] valores)
    {
        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = DbEngineHelper.NumerarPlaceholders(sql);
        for (int i = 0; i < valores.Length; i++)
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(i + 1), valores[i]);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Un documento nuevo con una línea, como en la pantalla: Nuevo, línea, Aceptar línea, Aceptar.</summary>
    private static (DocumentoViewModel Vm, DocumentoCabecera Cabecera) Crear(DocumentoConfig config, string tercero, decimal cantidad)
    {
        var vm = new DocumentoViewModel(config);
        vm.PrepararNuevoDocumentoDesdeSolicitud(new NuevoDocumentoRequest
        {
            CodTercero = tercero, NombreTercero = "Tercero de las pruebas de documentos", Seccion = "0",
        });
        vm.NuevaLineaFinalCommand.Execute(null);
        vm.LineaCodArticulo = Articulo;
        vm.LineaDescripcion = "Artículo de las pruebas de documentos";
        vm.LineaCantidad = cantidad.ToString(System.Globalization.CultureInfo.CurrentCulture);
        vm.LineaPrecio = "2";
        vm.AceptarLineaActualCommand.Execute(null);
        vm.AceptarEdicionCommand.Execute(null);
        var cabecera = new AccessDocumentoRepository().ObtenerCabecerasDeCliente(config, tercero)
            .Single(c => c.Numero.ToString() == vm.NumeroDocumento);
        return (vm, cabecera);
    }

    /// <summary>COM-01: el presupuesto de proveedor se guarda con su línea como presupuesto, no como pedido.</summary>
    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void PresupuestoDeProveedor_SeGuardaComoPresupuestoYNoComoPedido()
    {
        var (_, presupuesto) = Crear(DocumentoConfig.PresupuestoProveedor, Proveedor, 1);

        Assert.Single(_repo.ObtenerLineas(DocumentoConfig.PresupuestoProveedor, presupuesto));
        Assert.DoesNotContain(_repo.ObtenerCabecerasDeCliente(DocumentoConfig.PedidoProveedor, Proveedor),
            c => c.Numero == presupuesto.Numero && c.Seccion == presupuesto.Seccion);
    }

    /// <summary>COM-03: el albarán de proveedor mete el género en el stock.</summary>
    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void AlbaranDeProveedor_MeteElGeneroEnElStock()
    {
        decimal antes = StockDe(Articulo);
        var (_, albaran) = Crear(DocumentoConfig.AlbaranProveedor, Proveedor, 5);

        Assert.Equal(antes + 5m, StockDe(Articulo));
        Assert.Single(_repo.ObtenerLineas(DocumentoConfig.AlbaranProveedor, albaran));
    }

    /// <summary>COM-02: el pedido de proveedor aceptado pasa a albarán y mete el stock.</summary>
    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void PedidoDeProveedorAceptado_PasaAAlbaranYMeteElStock()
    {
        var (_, pedido) = Crear(DocumentoConfig.PedidoProveedor, Proveedor, 3);
        decimal antes = StockDe(Articulo);

        int albaran = _repo.CrearAlbaranClienteDesdePedido(pedido,
            _repo.ObtenerLineas(DocumentoConfig.PedidoProveedor, pedido), esProveedor: true);

        Assert.True(albaran > 0);
        Assert.Equal(antes + 3m, StockDe(Articulo));
        Assert.Contains(_repo.ObtenerCabecerasDeCliente(DocumentoConfig.AlbaranProveedor, Proveedor), c => c.Numero == albaran);
    }

    /// <summary>COM-05: dos albaranes del mismo proveedor se facturan en una sola factura.</summary>
    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void DosAlbaranesDeProveedor_SeFacturanEnUnaFactura()
    {
        var (_, uno) = Crear(DocumentoConfig.AlbaranProveedor, Proveedor, 1);
        var (_, dos) = Crear(DocumentoConfig.AlbaranProveedor, Proveedor, 2);

        int factura = _repo.CrearFacturaClienteDesdeVariosAlbaranes(DocumentoConfig.AlbaranProveedor, [uno, dos]);

        Assert.True(factura > 0);
        Assert.Contains(_repo.ObtenerCabecerasDeCliente(DocumentoConfig.FacturaProveedor, Proveedor), c => c.Numero == factura);
    }

    /// <summary>COM-05: la factura recién hecha al facturar albaranes se imprime ella, no la primera de la tabla.</summary>
    [Avalonia.Headless.XUnit.AvaloniaFact]
    public async Task LaFacturaDeAlbaranesDeProveedor_SeImprimeElla()
    {
        var (_, uno) = Crear(DocumentoConfig.AlbaranProveedor, Proveedor, 1);
        var (_, dos) = Crear(DocumentoConfig.AlbaranProveedor, Proveedor, 2);
        int primera = _repo.CrearFacturaClienteDesdeVariosAlbaranes(DocumentoConfig.AlbaranProveedor, [uno]);
        int segunda = _repo.CrearFacturaClienteDesdeVariosAlbaranes(DocumentoConfig.AlbaranProveedor, [dos]);

        // Como FacturarAlbaranesWindow: el número, la sección y el proveedor, sin el modelo del documento.
        var pdf = await SolvaDor.Modules.Documentos.Services.DocumentoImpresionLegacyService.GenerarPdfSinVentanaAsync(
            "Factura Proveedor", segunda.ToString(), "0", Proveedor);

        string texto = System.Text.Encoding.Latin1.GetString(pdf.Bytes ?? []);
        Assert.Contains($"({segunda}) Tj", texto);
        Assert.DoesNotContain($"({primera}) Tj", texto);
    }

    /// <summary>Al imprimir desde la pantalla, un documento con líneas al 21 % y al 10 % lleva el IVA de cada tramo, no todo al último.</summary>
    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void ImprimirDesdeLaPantalla_LlevaElIvaDeCadaTramo()
    {
        var vm = new DocumentoViewModel(DocumentoConfig.AlbaranCliente);
        vm.PrepararNuevoDocumentoDesdeSolicitud(new NuevoDocumentoRequest { CodTercero = Cliente, NombreTercero = "Tercero de las pruebas de documentos", Seccion = "0" });
        foreach (var iva in new[] { "21", "10" })
        {
            vm.NuevaLineaFinalCommand.Execute(null);
            vm.LineaCodArticulo = Articulo;
            vm.LineaCantidad = "1";
            vm.LineaPrecio = "100";
            vm.LineaIva = iva;
            vm.AceptarLineaActualCommand.Execute(null);
        }

        var extraer = typeof(SolvaDor.Modules.Documentos.Services.DocumentoImpresionLegacyService)
            .GetMethod("ExtraerValoresDocumento", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!;
        var valores = (Dictionary<string, object?>)extraer.Invoke(null, [new Avalonia.Controls.Window { DataContext = vm }, "1", "0", Cliente])!;

        Assert.Equal((200m, 31m, 231m), ((decimal)valores["BaseImponible"]!, (decimal)valores["IVA"]!, (decimal)valores["TOTAL"]!));
    }

    /// <summary>VEN-03: el albarán de cliente saca el género del stock.</summary>
    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void AlbaranDeCliente_SacaElGeneroDelStock()
    {
        decimal antes = StockDe(Articulo);
        Crear(DocumentoConfig.AlbaranCliente, Cliente, 2);
        Assert.Equal(antes - 2m, StockDe(Articulo));
    }

    /// <summary>VEN-01 / CLI-05: «Pasar a pedido» en la ventana de presupuestos hace del presupuesto de cliente un
    /// pedido y abre ese pedido, aunque el presupuesto no sea el primero de la lista.</summary>
    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void PresupuestoDeCliente_PasaAPedido()
    {
        var (_, presupuesto) = Crear(DocumentoConfig.PresupuestoCliente, Cliente, 1);
        // Como desde el menú: la ventana con los presupuestos de todos los clientes.
        var ventana = new SolvaDor.Modules.Documentos.Views.DocumentoWindow(DocumentoConfig.PresupuestoCliente);
        ventana.Show();
        var vm = Assert.IsType<DocumentoViewModel>(ventana.DataContext);
        vm.CargarDocumentoDeCliente("Presupuesto", "0", presupuesto.Numero.ToString(), Cliente);

        ventana.GetLogicalDescendants().OfType<Button>().Single(b => Equals(b.Content, "Pasar a pedido"))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Assert.Single(ventana.OwnedWindows).GetLogicalDescendants().OfType<Button>().Single(b => Equals(b.Content, "Aceptar"))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();

        var pedido = Assert.IsType<SolvaDor.Modules.Documentos.Views.DocumentoWindow>(ventana.VentanaDelTraspaso);
        pedido.Close();
        var nuevo = Assert.IsType<DocumentoViewModel>(pedido.DataContext);
        Assert.Contains(_repo.ObtenerCabecerasDeCliente(DocumentoConfig.PedidoCliente, Cliente), c => c.Numero.ToString() == nuevo.NumeroDocumento);
        Assert.Equal(Cliente, nuevo.CodCliente);
    }

    /// <summary>CLI-05 / PRO-03: pasar a pedido un presupuesto que ya es origen de otro pedido no toca ese pedido, y el nuevo apunta al presupuesto.</summary>
    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void PresupuestoOrigenDeOtroPedido_PasaAPedidoSinTocarlo()
    {
        var (_, presupuesto) = Crear(DocumentoConfig.PresupuestoCliente, Cliente, 1);
        var (_, otro) = Crear(DocumentoConfig.PedidoCliente, Cliente, 1);
        int numeroPresupuesto = presupuesto.Numero;
        // Como en la demostración: el otro pedido salió de ese presupuesto.
        Ejecutar("UPDATE \"VenPrev\" SET \"NumPresupuesto\" = CAST(? AS integer) WHERE \"CodCliente\" = ? AND \"Numero\" = CAST(? AS integer)",
            presupuesto.Numero.ToString(), Cliente, otro.Numero.ToString());

        // Lo que hace «Pasar a pedido» en la pestaña Documentos del cliente.
        _repo.ConvertirPresupuestoAPedido(DocumentoConfig.PresupuestoCliente, presupuesto,
            _repo.ObtenerLineas(DocumentoConfig.PresupuestoCliente, presupuesto));

        Assert.Equal([(otro.Numero, numeroPresupuesto), (presupuesto.Numero, numeroPresupuesto)],
            _repo.ObtenerCabecerasDeCliente(DocumentoConfig.PedidoCliente, Cliente).Select(c => (c.Numero, c.NumPresupuesto)).OrderBy(c => c.Numero));
    }

    /// <summary>VEN-04 / VEN-03: facturar el albarán de cliente se para en el aviso de la edición gratuita.</summary>
    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void FacturaDeCliente_SeParaEnElAvisoDeLaLicencia()
    {
        var (_, albaran) = Crear(DocumentoConfig.AlbaranCliente, Cliente, 1);

        var error = Assert.ThrowsAny<Exception>(() => _repo.CrearFacturaClienteDesdeAlbaran(
            DocumentoConfig.AlbaranCliente, albaran, _repo.ObtenerLineas(DocumentoConfig.AlbaranCliente, albaran)));

        Assert.Contains("no emite facturas de venta", error.Message);
    }

    /// <summary>DOC-02: duplicar un pedido da otro con sus líneas y, en su cabecera, las bases y el total que salen de ellas.</summary>
    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void DuplicarUnPedido_DaOtroConSusLineas()
    {
        var (_, pedido) = Crear(DocumentoConfig.PedidoCliente, Cliente, 1);

        int copia = _repo.DuplicarDocumento(DocumentoConfig.PedidoCliente, pedido,
            _repo.ObtenerLineas(DocumentoConfig.PedidoCliente, pedido), Cliente, pedido.NombreCliente,
            0, true, DateTime.Today, "0", null);

        var duplicado = _repo.ObtenerCabecerasDeCliente(DocumentoConfig.PedidoCliente, Cliente).Single(c => c.Numero == copia && c.Seccion == "0");
        Assert.Single(_repo.ObtenerLineas(DocumentoConfig.PedidoCliente, duplicado));
        Assert.NotEqual(0m, duplicado.BaseImponible1);
        Assert.Equal((pedido.BaseImponible1, pedido.Total), (duplicado.BaseImponible1, duplicado.Total));
    }

    /// <summary>DOC-01: elegir una tarifa en la lista de precios de la línea pone su precio.</summary>
    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void ElegirUnaTarifaEnLaLineaPoneSuPrecio()
    {
        var ventana = new SolvaDor.Modules.Documentos.Views.DocumentoWindow(DocumentoConfig.PedidoCliente, Cliente);
        ventana.Show();
        try
        {
            var vm = Assert.IsType<DocumentoViewModel>(ventana.DataContext);
            vm.PrepararNuevoDocumentoDesdeSolicitud(new NuevoDocumentoRequest { CodTercero = Cliente, NombreTercero = "Cliente", Seccion = "0" });
            vm.NuevaLineaFinalCommand.Execute(null);
            vm.LineaCodArticulo = "FER-0003";
            var tarifa = vm.LineaPreciosTarifaDisponibles.First(p => p.StartsWith("Tarifa 3 - "));

            ventana.FindControl<ComboBox>("LineaPrecioComboBox")!.SelectedItem = tarifa;

            Assert.Equal(tarifa["Tarifa 3 - ".Length..], vm.LineaPrecio);
        }
        finally
        {
            ventana.Close();
        }
    }

    /// <summary>DOC-01: borrar un albarán de proveedor lo quita y devuelve el stock.</summary>
    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void BorrarUnAlbaranDeProveedor_DevuelveElStock()
    {
        var (_, albaran) = Crear(DocumentoConfig.AlbaranProveedor, Proveedor, 4);
        decimal antes = StockDe(Articulo);

        _repo.EliminarDocumento(DocumentoConfig.AlbaranProveedor, albaran, _repo.ObtenerLineas(DocumentoConfig.AlbaranProveedor, albaran));

        Assert.Equal(antes - 4m, StockDe(Articulo));
        Assert.DoesNotContain(_repo.ObtenerCabecerasDeCliente(DocumentoConfig.AlbaranProveedor, Proveedor), c => c.Numero == albaran.Numero);
    }

    /// <summary>DOC-01: un pedido servido con dos albaranes; borrar uno le quita al pedido solo lo que sirvió ese.</summary>
    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void BorrarUnoDeLosDosAlbaranesDeUnPedido_DejaServidoLoDelOtro()
    {
        var (_, pedido) = Crear(DocumentoConfig.PedidoProveedor, Proveedor, 5);
        var linea = Assert.Single(_repo.ObtenerLineas(DocumentoConfig.PedidoProveedor, pedido));
        linea.Cantidad = "2";
        int primero = _repo.CrearAlbaranClienteDesdePedido(pedido, [linea], esProveedor: true);
        linea.Cantidad = "3";
        _repo.CrearAlbaranClienteDesdePedido(pedido, [linea], esProveedor: true);
        var albaran = _repo.ObtenerCabecerasDeCliente(DocumentoConfig.AlbaranProveedor, Proveedor).Single(c => c.Numero == primero);

        _repo.EliminarDocumento(DocumentoConfig.AlbaranProveedor, albaran, _repo.ObtenerLineas(DocumentoConfig.AlbaranProveedor, albaran));

        var servida = Assert.Single(_repo.ObtenerLineas(DocumentoConfig.PedidoProveedor, pedido)).CantidadServida;
        Assert.Equal(3m, decimal.Parse(servida, System.Globalization.CultureInfo.CurrentCulture));
    }

    /// <summary>COM-06: la factura directa de proveedor se guarda por tramos de IVA.</summary>
    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void FacturaDirectaDeProveedor_SeGuardaPorTramosDeIva()
    {
        var (numero, _) = _repo.CrearFacturaDirecta(true, Proveedor, "0", DateTime.Today,
            [new AccessDocumentoRepository.FacturaDirectaDesglose { TipoIva = 21m, Base = 100m, Cuota = 21m }],
            "FD-PRUEBA-1", null, null, null);

        Assert.True(numero > 0);
        Assert.Contains(_repo.ObtenerCabecerasDeCliente(DocumentoConfig.FacturaProveedor, Proveedor), c => c.Numero == numero);
    }

    /// <summary>COM-07: la factura de aduanas guarda sus aranceles y su número de DUA.</summary>
    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void FacturaDeAduanas_GuardaSusArancelesYSuDua()
    {
        var (numero, _) = _repo.CrearFacturaDirecta(true, Proveedor, "0", DateTime.Today,
            [new AccessDocumentoRepository.FacturaDirectaDesglose { TipoIva = 21m, Base = 200m, Cuota = 42m }],
            "DUA-FRA-1", null, null, null, "N", aranceles: 30m, numDua: "26ES00281110000001");

        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = DbEngineHelper.NumerarPlaceholders(
            "SELECT \"NumDua\" FROM \"ComFacturas\" WHERE \"CodProveedor\" = ? AND \"NOrden\" = ?");
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), Proveedor);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), numero.ToString());
        Assert.Equal("26ES00281110000001", cmd.ExecuteScalar());
    }

    /// <summary>COM-06: sin código de proveedor, la factura directa dice que falta.</summary>
    [Fact]
    public void FacturaDirectaSinProveedor_DiceQueFaltaSuCodigo()
    {
        var error = Assert.Throws<InvalidOperationException>(() => _repo.CrearFacturaDirecta(true, " ", "0", DateTime.Today,
            [new AccessDocumentoRepository.FacturaDirectaDesglose { TipoIva = 21m, Base = 100m, Cuota = 21m }], "X", null, null, null));
        Assert.Equal("No se puede crear la factura: falta el código de proveedor.", error.Message);
    }

    /// <summary>Renumerar un rango de fechas no toca la factura del mismo proveedor y número que queda fuera del rango.</summary>
    [Fact]
    public void RenumerarUnRango_NoTocaLaFacturaDelMismoNumeroDeFuera()
    {
        const string alta = "INSERT INTO \"ComFacturas\" (\"CodProveedor\", \"NumFactura\", \"Seccion\", \"FechaFactura\", \"NOrden\") VALUES (?, 'R-54', '0', CAST(? AS timestamp), ?)";
        Ejecutar(alta, Proveedor, "1989-06-01", "7");
        Ejecutar(alta, Proveedor, "1990-06-01", "0");

        Assert.Equal(1, _repo.RenumerarFacturasProveedor(new DateTime(1990, 1, 1), new DateTime(1990, 12, 31), soloSinNumero: false, numeroInicial: 900));

        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = DbEngineHelper.NumerarPlaceholders(
            "SELECT string_agg(\"NOrden\", ',' ORDER BY \"FechaFactura\") FROM \"ComFacturas\" WHERE \"CodProveedor\" = ? AND \"NumFactura\" = 'R-54'");
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), Proveedor);
        Assert.Equal("7,900", cmd.ExecuteScalar());
    }

    /// <summary>COM-04 / DOC-04: deshacer una factura de proveedor contabilizada se para y pide descontabilizarla antes.</summary>
    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void DeshacerUnaFacturaDeProveedorContabilizada_SeParaYDiceQueSeDescontabilicePrimero()
    {
        var (_, albaran) = Crear(DocumentoConfig.AlbaranProveedor, Proveedor, 1);
        int numero = _repo.CrearFacturaClienteDesdeVariosAlbaranes(DocumentoConfig.AlbaranProveedor, [albaran]);
        var factura = _repo.ObtenerCabecerasDeCliente(DocumentoConfig.FacturaProveedor, Proveedor).Single(c => c.Numero == numero);

        var error = Assert.Throws<InvalidOperationException>(() => _repo.DeshacerFacturaDeProveedor(DocumentoConfig.FacturaProveedor, factura));

        Assert.Contains("contabiliz", error.Message, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>COM-04 / DOC-04: la factura de proveedor con el número del proveedor se deshace por su NOrden y su albarán vuelve a pendiente.</summary>
    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void DeshacerUnaFacturaDeProveedorConSuNumero_LaBorraPorSuNumeroInterno()
    {
        var (_, albaran) = Crear(DocumentoConfig.AlbaranProveedor, Proveedor, 1);
        int numero = _repo.CrearFacturaClienteDesdeVariosAlbaranes(DocumentoConfig.AlbaranProveedor, [albaran]);
        Ejecutar("UPDATE \"ComFacturas\" SET \"NumFactura\" = 'PEM-2026/117', \"Contabilizada\" = FALSE, \"Asiento\" = NULL WHERE \"CodProveedor\" = ? AND \"NOrden\" = ?",
            Proveedor, numero.ToString());
        var factura = _repo.ObtenerCabecerasDeCliente(DocumentoConfig.FacturaProveedor, Proveedor).Single(c => c.Numero == numero);

        _repo.DeshacerFacturaDeProveedor(DocumentoConfig.FacturaProveedor, factura);

        Assert.Empty(_repo.ObtenerCabecerasDeCliente(DocumentoConfig.FacturaProveedor, Proveedor));
    }

    /// <summary>VEN-05: facturar varios albaranes de cliente se para en el aviso de la edición gratuita.</summary>
    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void FacturarVariosAlbaranesDeCliente_SeParaEnElAvisoDeLaLicencia()
    {
        var (_, uno) = Crear(DocumentoConfig.AlbaranCliente, Cliente, 1);
        var (_, dos) = Crear(DocumentoConfig.AlbaranCliente, Cliente, 1);

        var error = Assert.ThrowsAny<Exception>(() => _repo.CrearFacturaClienteDesdeVariosAlbaranes(DocumentoConfig.AlbaranCliente, [uno, dos]));

        Assert.Contains("no emite facturas de venta", error.Message);
    }

    /// <summary>VEN-07: cobrar una venta del TPV dice que esta edición no emite tickets.</summary>
    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void CobrarUnaVentaDelTpv_DiceQueEstaEdicionNoEmiteTickets()
    {
        var (vm, _) = Crear(DocumentoConfig.TpvCliente, Cliente, 1);

        Assert.Contains(vm.ProblemasParaCobrarTpv(), p => p.Contains("no emite facturas de venta (ni tickets)"));
    }

    /// <summary>DOC-06: la rentabilidad de un pedido suma el bruto de sus líneas.</summary>
    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void RentabilidadDeUnPedido_SumaElBrutoDeSusLineas()
    {
        var (vm, _) = Crear(DocumentoConfig.PedidoCliente, Cliente, 5);

        Assert.Equal(10m, vm.CalcularRentabilidad().PvBruto);
    }

    /// <summary>COM-10: los pedidos bajo mínimos crean el pedido del proveedor propuesto con sus líneas.</summary>
    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void PedidosBajoMinimos_CreanElPedidoDelProveedorPropuesto()
    {
        var servicio = new SolvaDor.Modules.Compras.Services.PedidosBajoMinimosService();
        var propuesta = servicio.CalcularPropuestas(SolvaDor.Modules.Compras.Services.ModoPedidosBajoMinimos.PorArticulo, "", "ZZZZZZZZ")
            .Propuestas.First(p => p.Lineas.Count > 0);

        var (codProveedor, _, numero) = servicio.CrearPedidos([propuesta]).Single();

        var pedido = _repo.ObtenerCabecerasDeCliente(DocumentoConfig.PedidoProveedor, codProveedor).Single(c => c.Numero == numero);
        var lineas = _repo.ObtenerLineas(DocumentoConfig.PedidoProveedor, pedido);
        Assert.Equal(propuesta.Lineas.Count(l => l.Incluir), lineas.Count);
        // El pedido es de un proveedor de la demostración: no se queda en ella.
        _repo.EliminarDocumento(DocumentoConfig.PedidoProveedor, pedido, lineas);
    }

    /// <summary>COM-10: desde el menú, «Aceptar» en las condiciones abre la revisión con las propuestas de pedido.</summary>
    [Avalonia.Headless.XUnit.AvaloniaFact]
    public async Task PedidosBajoMinimosDelMenu_AceptarAbreLaRevisionConLasPropuestas()
    {
        SolvaDor.Modules.Seguridad.Services.PermisosContexto.Inicializar(AppSession.CurrentCompany!.Codigo, AppSession.CurrentUser!.IdUsuario, esAdministrador: true);
        var menu = new SolvaDor.Modules.Shell.Views.MainMenuWindow();
        menu.Show();
        var tarea = menu.AbrirNodoAsync(1054);
        var condiciones = Assert.IsType<SolvaDor.Modules.Compras.Views.PedidosBajoMinimosCondicionesWindow>(Assert.Single(menu.OwnedWindows));

        condiciones.GetLogicalDescendants().OfType<Button>().Single(b => Equals(b.Content, "Aceptar"))
            .RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();

        var revision = Assert.IsType<SolvaDor.Modules.Compras.Views.PedidosBajoMinimosRevisionWindow>(Assert.Single(menu.OwnedWindows));
        Assert.NotEmpty(revision.GetLogicalDescendants().OfType<DataGrid>().Single().ItemsSource!.Cast<object>());
        revision.Close();
        await tarea;
        menu.Close();
    }

    /// <summary>COM-02 / DOC-01: la ventana del pedido de proveedor se abre con su documento y sus líneas.</summary>
    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void LaVentanaDelPedidoDeProveedorSeAbreConSuDocumentoYSusLineas()
    {
        var (_, pedido) = Crear(DocumentoConfig.PedidoProveedor, Proveedor, 2);
        var ventana = new SolvaDor.Modules.Documentos.Views.DocumentoWindow(DocumentoConfig.PedidoProveedor, Proveedor);
        ventana.Show();
        try
        {
            var vm = Assert.IsType<DocumentoViewModel>(ventana.DataContext);
            var grid = ventana.FindControl<DataGrid>("LineasGrid");
            Assert.NotNull(grid);
            Assert.Equal(pedido.Numero.ToString(), vm.NumeroDocumento);
            Assert.Single(vm.Lineas);
        }
        finally
        {
            ventana.Close();
        }
    }

    /// <summary>Si al abrir otro documento no se llega a la base de la empresa, no quedan las líneas del que se veía y se avisa del error.</summary>
    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void AbrirOtroDocumentoSinBase_NoDejaLasLineasDelAnteriorYLoAvisa()
    {
        var (vm, _) = Crear(DocumentoConfig.AlbaranCliente, Cliente, 1);
        var (_, otro) = Crear(DocumentoConfig.AlbaranCliente, Cliente, 2);
        var empresa = AppSession.CurrentCompany!;
        // Como si la base de la empresa no estuviera: su nombre apunta a una que no existe.
        AppSession.SetCompany(new SolvaDor.Shared.Models.EmpresaInfo
        {
            Codigo = empresa.Codigo, NombreEmpresa = empresa.NombreEmpresa, PathFicheros = empresa.PathFicheros,
            Motor = empresa.Motor, BaseDatosPostgres = "documentos_sin_base",
        });
        try
        {
            vm.CargarDocumentoExistente("Albaran", "0", otro.Numero.ToString(), Cliente);
        }
        finally
        {
            AppSession.SetCompany(empresa);
        }

        Assert.Empty(vm.Lineas);
        Assert.StartsWith("Error cargando las líneas del documento", vm.ArticuloAviso);
    }

    private static string FacturaeDe(string nif, string nombre) => SolvaDor.Modules.Documentos.Facturae.FacturaeXmlBuilder.Generar(new()
    {
        Emisor = new() { Nif = nif, NombreORazonSocial = nombre, Direccion = "Calle 1", CodigoPostal = "28001", Poblacion = "Madrid", Provincia = "Madrid" },
        Receptor = new() { Nif = "A58818501", NombreORazonSocial = "Empresa de demostración", Direccion = "Calle 2", CodigoPostal = "28002", Poblacion = "Madrid", Provincia = "Madrid" },
        Numero = 4711,
        NumeroOficial = "PR-4711",
        FechaEmisionIso = DateTime.Today.ToString("yyyy-MM-dd"),
        Lineas = [new() { Descripcion = "Material", Cantidad = 1, PrecioUnitarioSinImpuestos = 50m, BaseImponibleLinea = 50m, TipoIva = 21m }],
    }).Xml;

    /// <summary>COM-09: la Facturae de un proveedor conocido se importa como su factura.</summary>
    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void LaFacturaeDeUnProveedorConocidoSeImportaComoSuFactura()
    {
        string codProveedor;
        using (var cn = AppSession.CrearConexionEmpresa())
        {
            cn.Open();
            using var cmd = cn.CreateCommand();
            cmd.CommandText = "SELECT \"CodProveedor\" FROM \"Proveedores\" WHERE \"NIF\" = 'A00020016'";
            codProveedor = cmd.ExecuteScalar()?.ToString() ?? "";
        }
        var servicio = new SolvaDor.Modules.Documentos.Services.ImportarFacturaProveedorService();

        var preparacion = servicio.Preparar(FacturaeDe("A00020016", "SUMINISTROS MODELO, S.A."));
        Assert.True(preparacion.PuedeConfirmar, preparacion.Error);
        var resultado = servicio.Confirmar(preparacion, null);

        Assert.True(resultado.Ok, resultado.Error);
        Assert.Equal(codProveedor, resultado.CodProveedor);
        var factura = _repo.ObtenerCabecerasDeCliente(DocumentoConfig.FacturaProveedor, codProveedor).Single(c => c.Numero == resultado.NumeroFacturaCreada);
        // La factura es de un proveedor de la demostración: no se queda en ella.
        using var borrar = AppSession.CrearConexionEmpresa();
        borrar.Open();
        using var del = borrar.CreateCommand();
        del.CommandText = DbEngineHelper.NumerarPlaceholders("DELETE FROM \"ComFacturas\" WHERE \"CodProveedor\" = ? AND \"NOrden\" = ?");
        DbEngineHelper.AgregarParametro(del, DbEngineHelper.NombreParametro(1), codProveedor);
        DbEngineHelper.AgregarParametro(del, DbEngineHelper.NombreParametro(2), factura.Numero.ToString());
        del.ExecuteNonQuery();
    }

    /// <summary>COM-09: la Facturae de un NIF que no es proveedor no se importa.</summary>
    [Fact]
    public void LaFacturaeDeUnNifQueNoEsProveedorNoSeImporta()
    {
        var preparacion = new SolvaDor.Modules.Documentos.Services.ImportarFacturaProveedorService()
            .Preparar(FacturaeDe("B99999997", "Desconocida S.L."));
        Assert.True(preparacion.ProveedorNoEncontrado);
        Assert.False(preparacion.PuedeConfirmar);
    }

    /// <summary>COM-08: sin endpoint ni clave, la entrada del menú «Importar Factura Proveedor (IA)» deja dicho en el aviso lo que falta.</summary>
    [Avalonia.Headless.XUnit.AvaloniaFact]
    public async Task ImportarFacturaConIaSinConfigurar_LoDiceElAvisoDelMenu()
    {
        SolvaDor.Modules.Seguridad.Services.PermisosContexto.Inicializar(AppSession.CurrentCompany!.Codigo, AppSession.CurrentUser!.IdUsuario, esAdministrador: true);
        var menu = new SolvaDor.Modules.Shell.Views.MainMenuWindow();
        // Como tras entrar en el programa: el menú principal es la ventana principal (el arranque de las pruebas no
        // lleva ciclo de vida de escritorio, y ya no se le puede poner por su propiedad).
        var ciclo = typeof(Avalonia.Application).GetField("_applicationLifetime", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!;
        var antes = ciclo.GetValue(Avalonia.Application.Current);
        using var escritorio = new Avalonia.Controls.ApplicationLifetimes.ClassicDesktopStyleApplicationLifetime
        {
            MainWindow = menu, ShutdownMode = Avalonia.Controls.ShutdownMode.OnExplicitShutdown,
        };
        ciclo.SetValue(Avalonia.Application.Current, escritorio);
        try
        {
            await menu.AbrirNodoAsync(1049);
        }
        finally
        {
            ciclo.SetValue(Avalonia.Application.Current, antes);
        }

        Assert.Contains(menu.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text?.StartsWith("Falta el endpoint o la clave") == true);
    }

    /// <summary>DOC-05: el pago a cuenta del pedido pide su importe, que se escribe en su recuadro de la ventana, y se contabiliza con su asiento.</summary>
    [Avalonia.Headless.XUnit.AvaloniaFact]
    public async Task UnPagoACuentaDelPedidoSeContabilizaConSuAsiento()
    {
        Crear(DocumentoConfig.PedidoCliente, Cliente, 5);
        var ventana = new SolvaDor.Modules.Documentos.Views.DocumentoWindow(DocumentoConfig.PedidoCliente, Cliente);
        ventana.Show();
        try
        {
            var vm = Assert.IsType<DocumentoViewModel>(ventana.DataContext);
            Assert.False(await vm.ConfirmarPagoACuentaAsync("57000001", DateTime.Today));
            Assert.Equal("Indica primero el importe del pago a cuenta (mayor que 0).", vm.ArticuloAviso);

            ventana.FindControl<TextBox>("ACuentaTextBox")!.Text = "4";
            Assert.True(await vm.ConfirmarPagoACuentaAsync("57000001", DateTime.Today), vm.ArticuloAviso);
            Assert.False(string.IsNullOrWhiteSpace(vm.AsientoAC));
        }
        finally
        {
            ventana.Close();
        }
    }

    /// <summary>DOC-08: la Facturae de una factura de la demostración sale con el total que tiene grabado (en PostgreSQL se leía como 10.000 veces mayor y no se generaba).</summary>
    [Avalonia.Headless.XUnit.AvaloniaFact]
    public async Task LaFacturaeDeLaFacturaSaleConSuTotalGrabado()
    {
        Ejecutar("UPDATE \"Configuracion\" SET \"NIF\" = ?", "B12345674");
        await SolvaDor.Shared.Context.SolvaDorRuntimeContext.Current.RecargarAsync();
        try
        {
            var vm = new DocumentoViewModel(DocumentoConfig.FacturaCliente);
            vm.CargarDocumentoDeCliente("", "0", "1", "4300000011");

            string xml = vm.GenerarFacturae().Xml;

            Assert.Contains("<InvoiceTotal>512.22</InvoiceTotal>", xml);
        }
        finally
        {
            Ejecutar("UPDATE \"Configuracion\" SET \"NIF\" = NULL");
            await SolvaDor.Shared.Context.SolvaDorRuntimeContext.Current.RecargarAsync();
        }
    }

    /// <summary>DOC-08: el NIF guardado en Tablas › Empresas (ConfiguracionEmpresaWindow) sale en la Facturae siguiente sin reiniciar el programa.</summary>
    [Avalonia.Headless.XUnit.AvaloniaFact]
    public async Task ElNifGuardadoEnLaEmpresaSaleEnLaFacturaeSinReiniciar()
    {
        await SolvaDor.Shared.Context.SolvaDorRuntimeContext.Current.RecargarAsync();
        var ventana = new SolvaDor.Modules.Tablas.Configuracion.Views.ConfiguracionEmpresaWindow();
        try
        {
            ventana.Show();
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            var barra = ventana.GetLogicalDescendants().OfType<SolvaDor.Shared.Controls.ErpActionToolbar>().Single();
            barra.EditarButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            ventana.GetLogicalDescendants().OfType<StackPanel>()
                .First(f => f.Children.OfType<TextBlock>().Any(t => t.Text == "NIF:")).Children.OfType<TextBox>().Single().Text = "B12345674";
            barra.AceptarButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();

            var vm = new DocumentoViewModel(DocumentoConfig.FacturaCliente);
            vm.CargarDocumentoDeCliente("", "0", "1", "4300000011");
            Assert.Contains("B12345674", vm.GenerarFacturae().Xml);
        }
        finally
        {
            ventana.Close();
            // Lo que guardó la ventana con lo que enseña por defecto también vuelve a como estaba.
            Ejecutar("UPDATE \"Configuracion\" SET \"NIF\" = NULL, \"ClaveOperacionPorDefecto\" = NULL, \"TopeFacturaSimplificada\" = NULL");
            await SolvaDor.Shared.Context.SolvaDorRuntimeContext.Current.RecargarAsync();
        }
    }

    /// <summary>DOC-07: rectificar una factura lee sus tramos y se para en el aviso de la edición gratuita.</summary>
    [Avalonia.Headless.XUnit.AvaloniaFact]
    public async Task RectificarUnaFacturaDeLaDemostracion_SeParaEnElAvisoDeLaLicencia()
    {
        var servicio = new SolvaDor.Modules.Documentos.Services.CreacionRectificativaService();
        var factura = servicio.Leer("4300000011", "1", "0", yaEsRectificativa: false);

        var error = await Assert.ThrowsAnyAsync<Exception>(() => servicio.CrearAsync(new SolicitudRectificativa
        {
            CodCliente = "4300000011", NumFacturaOriginal = "1", Seccion = "0", Total = true,
            Motivo = "Devolución de la mercancía", Clave = "R1",
        }));

        Assert.True(factura.Tramos.Count > 0);
        Assert.Contains("no emite facturas de venta", error.Message);
    }

    /// <summary>DOC-07: una rectificativa no se rectifica.</summary>
    [Fact]
    public void UnaRectificativaNoSeRectifica()
    {
        var error = Assert.Throws<InvalidOperationException>(() =>
            new SolvaDor.Modules.Documentos.Services.CreacionRectificativaService().Leer("4300000011", "1", "0", yaEsRectificativa: true));
        Assert.False(string.IsNullOrWhiteSpace(error.Message));
    }

    /// <summary>VEN-02: el pedido de cliente servido pasa a albarán y saca el stock.</summary>
    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void PedidoDeClienteServido_PasaAAlbaranYSacaElStock()
    {
        var (_, pedido) = Crear(DocumentoConfig.PedidoCliente, Cliente, 2);
        decimal antes = StockDe(Articulo);

        int albaran = _repo.CrearAlbaranClienteDesdePedido(pedido, _repo.ObtenerLineas(DocumentoConfig.PedidoCliente, pedido));

        Assert.Contains(_repo.ObtenerCabecerasDeCliente(DocumentoConfig.AlbaranCliente, Cliente), c => c.Numero == albaran);
        Assert.Equal(antes - 2m, StockDe(Articulo));
    }

    /// <summary>VEN-08: «Actualizar» (Actualiza.dbq) le pone a una empresa que no la tiene la tabla donde se anotan los tickets sustituidos, sin la que no se puede facturar ninguno.</summary>
    [Fact]
    public void ActualizarCreaLaTablaDeLosTicketsSustituidos()
    {
        Ejecutar("DROP TABLE IF EXISTS \"FacturasSustituidas\"");
        var estructura = new DbEstructuraUpdateService();
        estructura.ActualizarEmpresa(AppSession.CurrentCompany!, estructura.LeerInstrucciones(Path.Combine(AppContext.BaseDirectory, "Actualiza.dbq")));

        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        Assert.True(SolvaDor.Modules.Tablas.Configuracion.Repositories.AccessSustitucionesRepository.Existe(cn));
    }

    /// <summary>VEN-08: la ventana de facturar tickets no deja emitir sin cliente.</summary>
    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void LaVentanaDeFacturarTicketsNoDejaEmitirSinCliente()
    {
        var ventana = new SolvaDor.Modules.Documentos.Views.FacturarTicketWindow("0");
        ventana.Show();
        try
        {
            Assert.Null(ventana.NumeroOficialCreado);
            Assert.Contains(ventana.GetVisualDescendants().OfType<Button>(), b => Equals(b.Content, "Emitir la factura") && !b.IsEnabled);
        }
        finally
        {
            ventana.Close();
        }
    }

    /// <summary>COM-11: numerar las facturas de proveedor sin número inicial lo pide.</summary>
    [Fact]
    public void NumerarFacturasDeProveedor_SinNumeroInicialLoPide()
    {
        var vm = new NumerarFacturasProveedorViewModel { NumeroOrdenInicial = "" };
        vm.AceptarCommand.Execute(null);
        Assert.Equal("Aviso: indica el número de orden inicial.", vm.Mensaje);
    }

    /// <summary>COM-11: numerar las facturas de proveedor de unas fechas les pone el número de orden desde el inicial, uno a cada una aunque dos proveedores repitan su número.</summary>
    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void NumerarFacturasDeProveedor_LesPoneElNumeroDeOrdenDesdeElInicial()
    {
        var fecha = new DateTime(2019, 2, 3);
        foreach (var proveedor in new[] { Proveedor, Cliente })
            _repo.CrearFacturaDirecta(true, proveedor, "0", fecha,
                [new AccessDocumentoRepository.FacturaDirectaDesglose { TipoIva = 21m, Base = 100m, Cuota = 21m }], "NUM-PRUEBA-1", null, null, null);
        var vm = new NumerarFacturasProveedorViewModel { FechaDesde = fecha, FechaHasta = fecha, SoloSinNumero = false, NumeroOrdenInicial = "880001" };

        vm.AceptarCommand.Execute(null);

        Assert.True(vm.UltimoResultadoOk, vm.Mensaje);
        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT string_agg(\"NOrden\", ',' ORDER BY \"NOrden\") FROM \"ComFacturas\" WHERE \"NumFactura\" = 'NUM-PRUEBA-1'";
        Assert.Equal("880001,880002", cmd.ExecuteScalar());
    }

    /// <summary>VEN-06: la factura directa de cliente se para en el aviso de la edición gratuita y no deja factura.</summary>
    [Fact]
    public void FacturaDirectaDeCliente_SeParaEnElAvisoDeLaLicencia()
    {
        var error = Assert.Throws<InvalidOperationException>(() => _repo.CrearFacturaDirecta(false, Cliente, "0", DateTime.Today,
            [new AccessDocumentoRepository.FacturaDirectaDesglose { TipoIva = 21m, Base = 100m, Cuota = 21m }], null, null, null, null));

        Assert.Contains("no emite facturas de venta", error.Message);
        Assert.Empty(_repo.ObtenerCabecerasDeCliente(DocumentoConfig.FacturaCliente, Cliente));
    }

    /// <summary>DOC-09: el pedido se imprime con el impreso de su sección y su tipo (tabla Documentos) y sale su PDF.</summary>
    [Avalonia.Headless.XUnit.AvaloniaFact]
    public async Task ImprimirUnPedido_SaleConElImpresoDeSuSeccion()
    {
        var (_, pedido) = Crear(DocumentoConfig.PedidoCliente, Cliente, 1);

        var pdf = await SolvaDor.Modules.Documentos.Services.DocumentoImpresionLegacyService.GenerarPdfSinVentanaAsync(
            "Pedido Cliente", pedido.Numero.ToString(), pedido.Seccion, Cliente);

        Assert.Null(pdf.Problema);
        Assert.StartsWith("%PDF", System.Text.Encoding.Latin1.GetString(pdf.Bytes, 0, 4));
    }

    /// <summary>
    /// VF-03: en una factura de cliente con su registro y su XML guardados, «Ver lo que se registra» y «Guardar XML del
    /// registro» se ven, y los dos dan el aviso de la edición gratuita: no prepara el registro ni entrega su XML.
    /// </summary>
    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void LoQueSeRegistraYElXmlDeUnaFactura_DanElAvisoDeLaEdicionGratuita()
    {
        const string numeroOficial = "VF03-PRUEBA-1";
        Ejecutar("INSERT INTO \"VenFacturas\" (\"CodCliente\", \"NumFactura\", \"Seccion\", \"FechaFactura\", \"NombreFiscal\", \"Total\", \"NumSerieFactura\") " +
            "VALUES (?, 990301, '0', CURRENT_DATE, 'Cliente de las pruebas', 121, ?); " +
            "INSERT INTO \"RegistrosOficiales\" (\"Entorno\", \"TipoRegistro\", \"NumSerieFactura\", \"Estado\", \"Xml\") VALUES ('Pruebas', 'Alta', ?, 'Enviado', '<RegistroAlta/>')",
            Cliente, numeroOficial, numeroOficial);
        try
        {
            var vm = new DocumentoViewModel(DocumentoConfig.FacturaCliente, Cliente);
            var (xml, motivo) = new SolvaDor.Modules.Tablas.Configuracion.Repositories.RegistrosOficialesRepository().XmlDelAlta(vm.NumeroOficialCrudo);

            Assert.Equal(numeroOficial, vm.NumeroOficialCrudo);
            Assert.True(vm.MostrarBotonVerRegistro && vm.MostrarBotonGuardarXmlRegistro);
            Assert.StartsWith("Esta es la edición gratuita de DorneMex", vm.TextoDeLoQueSeVaARegistrar());
            Assert.Equal("", xml);
            Assert.StartsWith("Esta es la edición gratuita de DorneMex", motivo);
        }
        finally
        {
            Ejecutar("DELETE FROM \"RegistrosOficiales\" WHERE \"NumSerieFactura\" = ?; DELETE FROM \"VenFacturas\" WHERE \"CodCliente\" = ?",
                numeroOficial, Cliente);
        }
    }
}
