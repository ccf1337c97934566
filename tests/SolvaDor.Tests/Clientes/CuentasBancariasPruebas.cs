/*
 * Covers the bank accounts of a client through CuentasBancariasClienteViewModel, driving its
 * commands as the window would. Each test uses a new random client code, so the repository read
 * returns only the account that test created. One test enters the CCC parts and expects no message
 * and the full IBAN. The other enters an IBAN with bad check digits and expects a warning, yet the
 * account is still saved.
 */
using Avalonia.Headless.XUnit;
using SolvaDor.Modules.Clientes.Repositories;
using SolvaDor.Modules.Clientes.ViewModels;
using SolvaDor.Tests.Comun;
using Xunit;

namespace SolvaDor.Tests.Clientes;

/// <summary>CLI-03: las cuentas bancarias de un cliente (CCC, IBAN y su dígito de control), por su view model.</summary>
[Collection(EmpresaDemo.Coleccion)]
public sealed class CuentasBancariasPruebas
{
    /// <summary>
    /// xUnit builds a new instance for each test, so EstructuraAlDia.Aplicar runs before every
    /// test.
    /// </summary>
    public CuentasBancariasPruebas(EmpresaDemo empresa) { _ = empresa; EstructuraAlDia.Aplicar(); }

    [AvaloniaFact]
    public void La_cuenta_se_da_de_alta_con_el_ccc_y_sale_su_iban()
    {
        string cliente = "CB" + Random.Shared.Next(100000, 999999);
        var vm = new CuentasBancariasClienteViewModel(cliente, "Cliente de pruebas");
        string? aviso = null;
        vm.RequestMessage += (_, m) => aviso = m;

        vm.NuevoRegistroCommand.Execute(null);
        vm.CodCuenta = cliente;
        vm.CodEntidad = "2100";
        vm.CodOficina = "0418";
        vm.Dc = "45";
        vm.NumCuenta = "0200051332";
        vm.AceptarEdicionCommand.Execute(null);

        Assert.Null(aviso);
        var cuenta = Assert.Single(new AccessCuentaBancariaClienteRepository().ObtenerPorPropietario(cliente));
        // Spaces are removed so that a grouped IBAN still compares equal to the compact expected
        // string.
        Assert.Equal("ES9121000418450200051332", cuenta.IBAN.Replace(" ", ""));
    }

    [AvaloniaFact]
    public void Un_iban_con_el_digito_de_control_mal_se_guarda_pero_avisa()
    {
        string cliente = "CB" + Random.Shared.Next(100000, 999999);
        var vm = new CuentasBancariasClienteViewModel(cliente, "Cliente de pruebas");
        string? aviso = null;
        vm.RequestMessage += (_, m) => aviso = m;

        vm.NuevoRegistroCommand.Execute(null);
        vm.CodCuenta = cliente;
        // Check digits 00 are never valid under the mod-97 rule, which only yields 02 to 98.
        vm.Iban = "ES0021000418450200051332";
        vm.AceptarEdicionCommand.Execute(null);

        Assert.StartsWith("AVISO INFORMATIVO: el formato del IBAN es correcto, pero su dígito de control no coincide", aviso);
        // The warning does not block the save: exactly one account is stored.
        Assert.Single(new AccessCuentaBancariaClienteRepository().ObtenerPorPropietario(cliente));
    }
}
