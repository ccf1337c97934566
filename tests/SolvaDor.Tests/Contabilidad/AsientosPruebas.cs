/*
 * Tests the general-ledger side of the accounting module on a shared test company.
 * Repository-level facts post balanced entries and read them back through extracts, monthly
 * totals, renumbering and the year-end closing steps. The [AvaloniaFact] tests drive the Libro
 * Diario (journal) and Conceptos windows headlessly through their view models and controls. After
 * a command, the UI tests pump Dispatcher.UIThread.RunJobs so that queued work such as tab
 * changes, focus and dialogs has run before anything is asserted. Every fact calls
 * EmpresaContabilidad.Activar() first, so it works on the company this class shares with
 * AnaliticaPruebas.
 */
using SolvaDor.Modules.Contabilidad.Models;
using SolvaDor.Modules.Contabilidad.Repositories;
using SolvaDor.Modules.Contabilidad.ViewModels;
using SolvaDor.Modules.Contabilidad.Views;
using SolvaDor.Shared.Controls;
using SolvaDor.Shared.Views;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Xunit;

namespace SolvaDor.Tests.Contabilidad;

[Collection("EmpresaContabilidad")]
public sealed class AsientosPruebas
{
    /// <summary>
    /// Builds a line with a fixed description. Pass 0 for the side that is not used.
    /// </summary>
    private static ApunteLinea Linea(string cuenta, decimal debe, decimal haber) =>
        new() { CodCuenta = cuenta, Descripcion = "Prueba", CantidadD = debe, CantidadH = haber };

    /// <summary>
    /// Every entry is posted as new in section "0" with an empty type. The facts read entries back
    /// with the same date, number and section "0".
    /// </summary>
    private static void Asiento(AccessAsientoRepository repo, DateTime fecha, int numero, params ApunteLinea[] lineas) =>
        repo.GuardarAsiento(new AsientoCabecera { FechaAsiento = fecha, Asiento = numero, Seccion = "0", Tipo = "" }, [.. lineas], esNuevo: true);

    // CON-03: un asiento cuadrado se guarda y se lee en el extracto de su cuenta.
    [Fact]
    public void UnAsientoCuadradoSeGuardaYSaleEnElExtracto()
    {
        EmpresaContabilidad.Activar();
        var repo = new AccessAsientoRepository();
        var fecha = new DateTime(2025, 3, 10);
        Asiento(repo, fecha, 501, Linea("6290001", 100m, 0m), Linea("5720001", 0m, 100m));

        var apuntes = repo.ObtenerApuntes(fecha, 501, "0");
        Assert.Equal(2, apuntes.Count);
        // Checks the entry balances: total debit equals total credit, 100 each.
        Assert.Equal(apuntes.Sum(a => a.CantidadD), apuntes.Sum(a => a.CantidadH));
        Assert.Contains(repo.ObtenerExtracto("6290001"), l => l.Asiento == 501 && l.CantidadD == 100m);
    }

    // CON-02: una subcuenta nueva se guarda y sus acumulados salen por meses.
    [Fact]
    public void LaSubcuentaTieneSusAcumuladosPorMes()
    {
        EmpresaContabilidad.Activar();
        var repo = new AccessAsientoRepository();
        repo.GuardarSubCuenta(new SubCuentaContable { CodCuenta = "6280001", Titulo = "Suministros", DebeHaber = "D", CuentaExplotacion = true }, esNuevo: true);
        Assert.Contains(repo.ObtenerSubCuentas(), s => s.CodCuenta == "6280001" && s.CuentaExplotacion);
        Asiento(repo, new DateTime(2025, 4, 5), 601, Linea("6280001", 80m, 0m), Linea("5720001", 0m, 80m));
        Asiento(repo, new DateTime(2025, 5, 5), 602, Linea("6280001", 20m, 0m), Linea("5720001", 0m, 20m));

        // The account gets 80 in April and 20 in May. Each month must appear on its own, and the
        // balance is the sum, 80 + 20 = 100.
        var acumulados = repo.ObtenerAcumulados("6280001");
        Assert.Equal(80m, acumulados.Single(a => a.Anio == 2025 && a.Mes == 4).Debe);
        Assert.Equal(20m, acumulados.Single(a => a.Anio == 2025 && a.Mes == 5).Debe);
        Assert.Equal(100m, repo.ObtenerSaldoCuenta("6280001"));
    }

    // CON-02: una cuenta del plan contable se guarda con su título de situación (Cuentas08.TituloSituacion).
    [Fact]
    public void UnaCuentaDelPlanSeGuardaConSuSituacion()
    {
        EmpresaContabilidad.Activar();
        var repo = new AccessAsientoRepository();
        repo.GuardarCuenta(new CuentaContable { CodCuenta = "627", Titulo = "Publicidad", TituloSituacion = "Otros gastos de explotación", DebeHaber = "D", CuentaExplotacion = true }, esNuevo: true);
        Assert.Contains(repo.ObtenerCuentas(), c => c.CodCuenta == "627" && c.TituloSituacion == "Otros gastos de explotación");
    }

    // CON-04: un concepto contable se guarda y se lee.
    [Fact]
    public void UnConceptoSeGuarda()
    {
        EmpresaContabilidad.Activar();
        var repo = new AccessAsientoRepository();
        repo.GuardarConcepto(new ConceptoContable { CodConcepto = "N01", Descripcion = "Nómina del mes" }, esNuevo: true);
        Assert.Contains(repo.ObtenerConceptosCompletos(), c => c.CodConcepto == "N01" && c.Descripcion == "Nómina del mes");
    }

    // CON-10: los asientos de un periodo se renumeran por orden de fecha; un número inicial de 0 se rechaza.
    [Fact]
    public void LosAsientosSeRenumeranPorFecha()
    {
        EmpresaContabilidad.Activar();
        var repo = new AccessAsientoRepository();
        Asiento(repo, new DateTime(2023, 2, 1), 900, Linea("6290001", 10m, 0m), Linea("5720001", 0m, 10m));
        Asiento(repo, new DateTime(2023, 1, 15), 950, Linea("6290001", 5m, 0m), Linea("5720001", 0m, 5m));

        // The entries are posted out of order: 950 on 15 January and 900 on 1 February.
        // Renumbering 2023 from 1 follows the dates, so the January entry becomes 1 (5 on the
        // debit side) and the February entry becomes 2 (10).
        var r = repo.ReordenarAsientos(new DateTime(2023, 1, 1), new DateTime(2023, 12, 31), "0", 1);
        Assert.Equal(2, r.Cantidad);
        Assert.Equal(5m, repo.ObtenerApuntes(new DateTime(2023, 1, 15), 1, "0").Sum(a => a.CantidadD));
        Assert.Equal(10m, repo.ObtenerApuntes(new DateTime(2023, 2, 1), 2, "0").Sum(a => a.CantidadD));
        // A starting number of 0 is refused with InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => repo.ReordenarAsientos(new DateTime(2023, 1, 1), new DateTime(2023, 12, 31), "0", 0));
    }

    // CON-01: la ficha del ejercicio regulariza (asiento R a la 129) y no deja regularizar dos veces.
    [Fact]
    public void ElEjercicioSeRegulariza()
    {
        EmpresaContabilidad.Activar();
        var repo = new AccessAsientoRepository();
        repo.GuardarEjercicio(new EjercicioContable { CodEjercicio = "2024", Ejercicio = "Año 2024", FechaInicio = new DateTime(2024, 1, 1), FechaFin = new DateTime(2024, 12, 31) }, esNuevo: true);
        repo.GuardarSubCuenta(new SubCuentaContable { CodCuenta = "7000001", Titulo = "Ventas", DebeHaber = "H", CuentaExplotacion = true }, esNuevo: true);
        repo.GuardarSubCuenta(new SubCuentaContable { CodCuenta = "5700001", Titulo = "Caja", DebeHaber = "D" }, esNuevo: true);
        // The year has a single sale: 1000 into cash (5700001) against sales (7000001), which
        // leaves a credit balance of 1000 on an income account.
        Asiento(repo, new DateTime(2024, 6, 1), 1, Linea("5700001", 1000m, 0m), Linea("7000001", 0m, 1000m));

        // The view model asks for confirmations and shows messages through events. The test
        // accepts every confirmation and collects the messages, so a failed assert shows why.
        var vm = new EjerciciosViewModel();
        var mensajes = new List<string>();
        vm.SolicitarMensaje += (_, m) => mensajes.Add(m);
        vm.SolicitarConfirmacion += (_, p) => p.SiSeAcepta();
        vm.RegistroSeleccionadoEnGrid = repo.ObtenerEjercicios().Single(e => e.CodEjercicio == "2024");

        vm.RegularizarCommand.Execute(null);
        Assert.True(vm.RegularizacionExiste, string.Join(" | ", mensajes));
        var regularizacion = repo.ObtenerApuntes(new DateTime(2024, 12, 31), EjerciciosViewModel.NumeroAsientoRegularizacion, "0");
        // The year-end result entry zeroes the sales account, so its 1000 credit balance comes
        // back as a 1000 debit on the entry numbered NumeroAsientoRegularizacion, dated 31
        // December.
        Assert.Equal(1000m, regularizacion.Single(a => a.CodCuenta == "7000001").CantidadD);

        // Running the same command again must not post a second result entry. It only reports that
        // the year is already done.
        vm.RegularizarCommand.Execute(null);
        Assert.Contains("Este ejercicio ya está regularizado.", mensajes);

        // Se cierra y se abre el siguiente: la apertura lleva a la caja lo que tenía.
        vm.CerrarEjercicioCommand.Execute(null);
        Assert.True(vm.CierreExiste, string.Join(" | ", mensajes));
        // Opening the next year brings forward cash's 1000 debit balance into the opening entry of
        // 1 January 2025.
        vm.AbrirSiguienteCommand.Execute(null);
        var apertura = repo.ObtenerApuntes(new DateTime(2025, 1, 1), EjerciciosViewModel.NumeroAsientoApertura, "0");
        Assert.Equal(1000m, apertura.Single(a => a.CodCuenta == "5700001").CantidadD);
    }

    // CON-03: el Libro Diario guarda el asiento aunque no cuadre, y avisa con su incidencia.
    [AvaloniaFact]
    public async Task ElDiarioAvisaDelAsientoQueNoCuadra()
    {
        EmpresaContabilidad.Activar();
        var vm = new AsientosViewModel();
        string? aviso = null;
        vm.SolicitarAvisoIncidencia += (_, m) => aviso = m;
        vm.NuevoRegistroCommand.Execute(null);
        // Only one debit line of 70 is added, with no credit, so the entry cannot balance. The
        // journal must still save it.
        vm.FechaAsiento = new DateTimeOffset(new DateTime(2025, 11, 10));
        int numero = vm.NumeroAsiento;
        vm.NuevaLineaCommand.Execute(null);
        vm.CodCuentaLinea = "6290001";
        vm.ImporteDebeLinea = 70m;
        vm.AceptarLineaActualCommand.Execute(null);
        vm.AceptarEdicionCommand.Execute(null);
        // The loop pumps the UI queue and waits 20 ms, ten times over. This gives the view model's
        // work time to raise the notice before the asserts.
        for (int i = 0; i < 10; i++) { Dispatcher.UIThread.RunJobs(); await Task.Delay(20); }

        Assert.NotNull(aviso);
        Assert.Contains("no cuadra", aviso);
        // The saved lines are read back to prove the unbalanced 70 was written anyway.
        Assert.Equal(70m, new AccessAsientoRepository().ObtenerApuntes(new DateTime(2025, 11, 10), numero, "0").Sum(a => a.CantidadD));
    }

    // CON-03: «Eliminar» en el Libro Diario, confirmado en su diálogo, borra el asiento (la pestaña llega a su view model).
    [AvaloniaFact]
    public void ElAsientoSeBorraDesdeElDiario()
    {
        EmpresaContabilidad.Activar();
        var repo = new AccessAsientoRepository();
        var fecha = new DateTime(2025, 9, 9);
        Asiento(repo, fecha, 701, Linea("6290001", 30m, 0m), Linea("5720001", 0m, 30m));
        // The window opens on the existing entry 701. Its delete command opens a confirmation
        // dialog owned by this window.
        var ventana = new AsientosWindow(fecha, 701, "0");
        ventana.Show();
        ((AsientosViewModel)ventana.DataContext!).EliminarRegistroCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        // Exactly one owned window is expected. Its "Eliminar" button is pressed by raising Click
        // directly, and the next RunJobs lets the deletion run.
        Assert.Single(ventana.OwnedWindows).GetLogicalDescendants().OfType<Button>().Single(b => b.Content as string == "Eliminar")
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        Assert.Empty(repo.ObtenerApuntes(fecha, 701, "0"));
        ventana.Close();
    }

    // «Nuevo» en la lista del Libro Diario salta a «Detalle» con el cursor en la cuenta; «Eliminar» en la lista avisa, como Clientes.
    [AvaloniaFact]
    public void ElNuevoDelDiarioVaAlDetalleYLaListaNoBorra()
    {
        EmpresaContabilidad.Activar();
        var avisos = new List<Window>();
        // A class handler records every blocking notice window that opens. The using removes the
        // handler when the test ends, so it does not leak into other tests.
        using var _ = Window.WindowOpenedEvent.AddClassHandler(typeof(AvisoBloqueanteWindow), (s, _) => avisos.Add((Window)s!));
        var ventana = new AsientosWindow();
        ventana.Show();
        var vm = (AsientosViewModel)ventana.DataContext!;
        // Deleting from the list must not delete anything. It opens exactly one blocking notice,
        // which is closed here.
        vm.EliminarRegistroCommand.Execute(null);
        Assert.Single(avisos).Close();
        vm.NuevoRegistroCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        // Tab index 1 is the detail tab, and keyboard focus must be inside the account lookup of
        // the line editor.
        Assert.Equal(1, ventana.FindControl<TabControl>("TabsPrincipal")!.SelectedIndex);
        Assert.True(ventana.FindControl<LookupBox>("CuentaLineaLookup")!.IsKeyboardFocusWithin);
        ventana.Close();
    }

    // CON-03: la divisa de la línea (USD a cambio 1,1) se escribe en el Libro Diario, se guarda en el apunte y sale al reabrir el asiento.
    [AvaloniaFact]
    public void LaDivisaDeLaLineaSeGuardaYSeRelee()
    {
        EmpresaContabilidad.Activar();
        // Deleting and re-inserting USD gives the test a known currency row whatever earlier runs
        // left behind. Its name is what the lookup must then show.
        EmpresaContabilidad.Ejecutar("DELETE FROM \"Monedas\" WHERE \"CodMoneda\" = 'USD'");
        EmpresaContabilidad.Ejecutar("INSERT INTO \"Monedas\" (\"CodMoneda\", \"Moneda\") VALUES ('USD', 'Dólar USA')");
        // Numbers are typed into the text boxes in the current culture, the same culture used
        // later to parse the exchange rate back.
        var cultura = System.Globalization.CultureInfo.CurrentCulture;
        var fecha = new DateTime(2025, 10, 20);
        var ventana = new AsientosWindow();
        ventana.Show();
        var vm = (AsientosViewModel)ventana.DataContext!;
        vm.NuevoRegistroCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        vm.FechaAsiento = new DateTimeOffset(fecha);
        int numero = vm.NumeroAsiento;
        vm.NuevaLineaCommand.Execute(null);
        vm.CodCuentaLinea = "6290001";
        vm.ImporteDebeLinea = 110m;
        // The currency lookup is the LookupBox bound to the "Monedas" table. Setting its code
        // fills its description from the row inserted above.
        var divisa = ventana.GetLogicalDescendants().OfType<LookupBox>().First(l => l.TableName == "Monedas");
        divisa.Code = "USD";
        Junto<TextBox>(ventana, "Cambio").Text = 1.1m.ToString(cultura);
        // Worked numbers: 110 at an exchange rate of 1.1 gives 121 in the foreign currency.
        Junto<TextBox>(ventana, "Importe divisa").Text = 121m.ToString(cultura);
        Assert.Equal("Dólar USA", divisa.Description);
        var aceptarLinea = ventana.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == "Aceptar línea");
        Assert.True(aceptarLinea.IsVisible);
        // The line is accepted through the visible button's own command, so it goes through the
        // view rather than only the view model. The second line of 110 on the credit side then
        // balances the entry.
        aceptarLinea.Command!.Execute(null);
        vm.CodCuentaLinea = "5720001";
        vm.ImporteHaberLinea = 110m;
        vm.AceptarLineaActualCommand.Execute(null);
        vm.AceptarEdicionCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        ventana.Close();

        var apunte = new AccessAsientoRepository().ObtenerApuntes(fecha, numero, "0").Single(a => a.CodCuenta == "6290001");
        // The saved line must carry both the currency and the rate typed into the window.
        Assert.Equal(("USD", 1.1m), (apunte.Divisa, apunte.Cambio));
        // Reopening the same entry in a new window must show USD and 1.1 again, read from the
        // stored line.
        var otra = new AsientosWindow(fecha, numero, "0");
        otra.Show();
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("USD", otra.GetLogicalDescendants().OfType<LookupBox>().First(l => l.TableName == "Monedas").Code);
        Assert.Equal(1.1m, decimal.Parse(Junto<TextBox>(otra, "Cambio").Text!, cultura));
        otra.Close();
    }

    /// <summary>El control que sigue a una etiqueta en su misma fila.</summary>
    private static T Junto<T>(Window ventana, string etiqueta) where T : Control
    {
        // The label must be a TextBlock placed directly in a Panel. Its row is that panel's
        // children.
        var rotulo = ventana.GetLogicalDescendants().OfType<TextBlock>().First(t => t.Text == etiqueta && t.Parent is Panel);
        var fila = ((Panel)rotulo.Parent!).Children;
        // Returns the first control of type T after the label in that panel. First throws when
        // there is none.
        return fila.Skip(fila.IndexOf(rotulo) + 1).OfType<T>().First();
    }

    // CON-04: «Editar» en la lista de Conceptos lleva a sus datos y allí «Eliminar» borra el concepto; desde la lista no.
    [AvaloniaFact]
    public void ElConceptoSeBorraDesdeSuVentana()
    {
        EmpresaContabilidad.Activar();
        var repo = new AccessAsientoRepository();
        repo.GuardarConcepto(new ConceptoContable { CodConcepto = "B01", Descripcion = "Concepto para borrar" }, esNuevo: true);
        var ventana = new ConceptosWindow();
        ventana.Show();
        var vm = (ConceptosViewModel)ventana.DataContext!;
        // The search puts the new concept in the list. Deleting from the list must leave B01 in
        // place.
        vm.TextoBusqueda1 = "Concepto para borrar";
        vm.BuscarRegistrosCommand.Execute(null);
        vm.EliminarRegistroCommand.Execute(null);
        Assert.Contains(repo.ObtenerConceptosCompletos(), c => c.CodConcepto == "B01");
        // Editing switches to tab 1, the concept's data. After cancelling the edit, delete is run
        // from that point, and B01 must be gone.
        vm.ModificarRegistroCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(1, ventana.GetLogicalDescendants().OfType<TabControl>().First().SelectedIndex);
        vm.CancelarEdicionCommand.Execute(null);
        vm.EliminarRegistroCommand.Execute(null);
        Assert.DoesNotContain(repo.ObtenerConceptosCompletos(), c => c.CodConcepto == "B01");
        ventana.Close();
    }
}
