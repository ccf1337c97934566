using SolvaDor.Modules.Tablas.Configuracion.Repositories;
using SolvaDor.Modules.Tablas.Configuracion.Services;
using SolvaDor.Modules.Tablas.Generic.Services;
using SolvaDor.Modules.Tablas.Generic.ViewModels;
using SolvaDor.Modules.Tablas.Secciones.Models;
using SolvaDor.Modules.Tablas.Secciones.Repositories;
using SolvaDor.Modules.Tablas.ValoresPorDefecto.Repositories;
using SolvaDor.Shared.Fiscal;
using SolvaDor.Shared.Services;
using Xunit;

namespace SolvaDor.Tests.Tablas;

/// <summary>Los trabajos de Tablas sobre la empresa de pruebas, por las clases del programa.</summary>
[Collection("EmpresaTablas")]
public class TablasPruebas : PruebaEnEmpresaTablas
{

    /// <summary>TAB-03, TAB-05, TAB-06, TAB-07 y TAB-08: una fila de una tabla general se da de alta y se lee; repetirla da el aviso del programa; se cambia y se borra.</summary>
    [Fact]
    public async Task TablaGeneralAltaLecturaYClaveRepetida()
    {
        var mensajes = new List<string>();
        var vm = new GenericTableViewModel(GenericTablesRegistry.Get("Agencias"),
            new GenericTableRepository(() => AppSession.CrearConexionEmpresa()), k => k);
        vm.UserMessageRequested += mensajes.Add;
        await vm.InitializeAsync();

        async Task Alta()
        {
            await vm.NewAsync();
            vm.SelectedGridRow!["CodAgencia"] = "SEUR";
            vm.SelectedGridRow!["NombreAgencia"] = "Seur Transporte";
            await vm.AcceptAsync();
        }

        await Alta();
        Assert.Contains(vm.GridRows, f => f.GetString("CodAgencia") == "SEUR" && f.GetString("NombreAgencia") == "Seur Transporte");

        await Alta();
        Assert.Contains(mensajes, m => m.StartsWith("No se puede dar de alta. Ya existe un registro en Agencias"));
        Assert.Single(vm.GridRows, f => f.GetString("CodAgencia") == "SEUR");

        vm.SelectedGridRow = vm.GridRows.Single(f => f.GetString("CodAgencia") == "SEUR");
        await vm.EditAsync();
        vm.SelectedGridRow!["NombreAgencia"] = "Seur Urgente";
        await vm.AcceptAsync();
        // AcceptAsync vuelve a leer la tabla de la base.
        Assert.Equal("Seur Urgente", vm.GridRows.Single(f => f.GetString("CodAgencia") == "SEUR").GetString("NombreAgencia"));

        vm.SelectedGridRow = vm.GridRows.Single(f => f.GetString("CodAgencia") == "SEUR");
        await vm.DeleteAsync();
        Assert.DoesNotContain(vm.GridRows, f => f.GetString("CodAgencia") == "SEUR");
    }

    /// <summary>TAB-05: la tabla de IVAs se abre (en la base es «Ivas») y se busca por el porcentaje, que es un número.</summary>
    [Fact]
    public async Task TablaDeIvasSeAbreYSeBuscaPorElPorcentaje()
    {
        EmpresaTablas.Ejecutar("DELETE FROM \"Ivas\"; INSERT INTO \"Ivas\" VALUES ('1', 'General', 21, 5.2), ('2', 'Reducido', 10, 1.4)");
        var vm = new GenericTableViewModel(GenericTablesRegistry.Get("IVAs"),
            new GenericTableRepository(() => AppSession.CrearConexionEmpresa()), k => k);
        await vm.InitializeAsync();
        Assert.Equal(2, vm.GridRows.Count);

        vm.SelectedSearchField = "Iva";
        vm.SearchText = "21";
        await vm.LoadAsync();

        Assert.Equal("General", Assert.Single(vm.GridRows).GetString("Descripcion"));
    }

    /// <summary>VF-04: al listar los registros, los de una serie que se repite traen su XML para compararlos.</summary>
    [Fact]
    public void LosRegistrosDeUnaSerieRepetidaTraenSuXml()
    {
        EmpresaTablas.Ejecutar("DELETE FROM \"RegistrosOficiales\"; INSERT INTO \"RegistrosOficiales\" " +
            "(\"Orden\", \"Entorno\", \"NifEmisor\", \"TipoRegistro\", \"NumSerieFactura\", \"FechaExpedicion\", \"Estado\", \"Xml\") VALUES " +
            "(1, 'Pruebas', 'B87654324', 'Alta', 'F1', '01-12-2026', 'Aceptado', '<a1/>'), (2, 'Pruebas', 'B87654324', 'Alta', 'F1', '01-12-2026', 'Aceptado', '<a2/>')");

        var registros = new RegistrosOficialesRepository().Leer("Pruebas", "B87654324");

        Assert.Equal(new[] { "<a1/>", "<a2/>" }, registros.Select(r => r.Xml));
    }

    /// <summary>TAB-02: el impreso de una sección se guarda y se lee; sin tipo de documento no se guarda.</summary>
    [Fact]
    public void ImpresoDeSeccionSeGuardaYSinTipoSeRechaza()
    {
        EmpresaTablas.Ejecutar("INSERT INTO \"Secciones\" (\"Seccion\", \"NombreSeccion\") VALUES ('1', 'Principal') ON CONFLICT DO NOTHING");
        var repo = new AccessSeccionesRepository();
        repo.GuardarDocumento(new DocumentoSeccion { Seccion = "1", TipoDoc = 5, Documento = "Factura.txt", Dispositivo = "PDF", NumCopias = 2, Cabecera = true });

        var factura = Assert.Single(repo.ObtenerDocumentos("1"), d => d.TipoDoc == 5);
        Assert.Equal(("Factura.txt", "PDF", 2, true), (factura.Documento, factura.Dispositivo, factura.NumCopias, factura.Cabecera));

        var ex = Assert.Throws<InvalidOperationException>(() => repo.GuardarDocumento(new DocumentoSeccion { Seccion = "1" }));
        Assert.Equal("El tipo de documento es obligatorio.", ex.Message);
    }

    /// <summary>TAB-09: los valores por defecto se guardan y se leen; lo que no tiene columna se avisa.</summary>
    [Fact]
    public void ValoresPorDefectoSeGuardanYAvisanDeLoQueNoCabe()
    {
        var repo = new AccessValoresPorDefectoRepository();
        var valores = repo.Obtener();
        valores.CodAlmacen = "ALM2";
        valores.ColorBarra = "#336699";
        valores.UsarIRPF = true;
        valores.CodAgencia = "SEUR";

        var noCaben = repo.GuardarYAvisarDeLoQueNoCabe(valores);

        var leidos = repo.Obtener();
        Assert.Equal(("ALM2", "#336699", true), (leidos.CodAlmacen, leidos.ColorBarra, leidos.UsarIRPF));
        Assert.Contains("CodAgencia", noCaben);
    }

    /// <summary>TAB-04: los países pasan a su código ISO y el viejo queda en CodPaisLegacy.</summary>
    [Fact]
    public void PaisesPasanACodigoIso()
    {
        EmpresaTablas.Ejecutar("DELETE FROM \"Paises\"; INSERT INTO \"Paises\" (\"CodPais\", \"Pais\", \"CodHacienda\") VALUES ('1', 'España', 'ES'), ('2', 'Portugal', ''), ('3', 'Atlántida', '')");
        var repo = new AccessMigracionPaisRepository();
        var plan = MigracionCodigoPais.ConstruirPlan(repo.LeerPaises());
        Assert.Equal(2, MigracionCodigoPais.Aplicables(plan).Count);

        repo.Aplicar(plan);

        var paises = repo.LeerPaises().ToDictionary(p => p.pais, p => p.codPais);
        Assert.Equal(("ES", "PT", "3"), (paises["España"], paises["Portugal"], paises["Atlántida"]));
        Assert.Throws<InvalidOperationException>(() => repo.Aplicar(MigracionCodigoPais.ConstruirPlan(repo.LeerPaises())));
    }

    /// <summary>TAB-10: la revisión lee clientes y proveedores y señala el NIF que hay que arreglar.</summary>
    [Fact]
    public void RevisionDeNifSenalaLosQueHayQueArreglar()
    {
        EmpresaTablas.Ejecutar("DELETE FROM \"Clientes\"; INSERT INTO \"Clientes\" (\"CodCliente\", \"NombreFiscal\", \"NIF\", \"CodPais\", \"Comunitario\") VALUES " +
            "('1', 'Bien SL', 'B12345674', 'ES', false), ('2', 'Mal SL', 'B12345670', 'ES', false)");
        var fichas = new AccessRevisionNifRepository().LeerTodas();
        Assert.Equal(2, fichas.Count(f => f.Tipo == "Cliente"));

        var mal = fichas.Single(f => f.Codigo == "2");
        var hallazgos = RevisionNifTercero.Revisar(mal.Tipo, mal.Codigo, mal.Nombre, mal.Nif, mal.Comunitario, mal.ExtraComunitario, mal.SujetoPasivo,
            n => SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu.VerifactuQr.EsNifValido(n));
        Assert.Contains(hallazgos, h => h.Gravedad == GravedadRevision.Error);
    }

    /// <summary>TAB-03..TAB-08: pulsar Modificar con un alta a medias no la pierde; al aceptar, la fila se da de alta.</summary>
    [Fact]
    public async Task TablaGeneralModificarDuranteUnAltaNoLaPierde()
    {
        EmpresaTablas.Ejecutar("DELETE FROM \"Agencias\" WHERE \"CodAgencia\" = 'MRW'");
        var vm = new GenericTableViewModel(GenericTablesRegistry.Get("Agencias"),
            new GenericTableRepository(() => AppSession.CrearConexionEmpresa()), k => k);
        await vm.InitializeAsync();

        await vm.NewAsync();
        vm.SelectedGridRow!["CodAgencia"] = "MRW";
        vm.SelectedGridRow!["NombreAgencia"] = "Mensajería";
        await vm.EditAsync();
        await vm.AcceptAsync();

        Assert.Contains(vm.GridRows, f => f.GetString("CodAgencia") == "MRW" && f.GetString("NombreAgencia") == "Mensajería");
        EmpresaTablas.Ejecutar("DELETE FROM \"Agencias\" WHERE \"CodAgencia\" = 'MRW'");
    }

    /// <summary>TAB-02: al cambiar el código de una sección, sus impresos pasan al código nuevo.</summary>
    [Fact]
    public void SeccionQueCambiaDeCodigoSeLlevaSusImpresos()
    {
        EmpresaTablas.Ejecutar("DELETE FROM \"Documentos\" WHERE \"Seccion\" IN ('7', '8'); DELETE FROM \"Secciones\" WHERE \"Seccion\" IN ('7', '8');" +
            "INSERT INTO \"Secciones\" (\"Seccion\", \"NombreSeccion\") VALUES ('7', 'Tienda');" +
            "INSERT INTO \"Documentos\" (\"Seccion\", \"TipoDoc\", \"Documento\") VALUES ('7', 5, 'Factura.txt')");
        var repo = new AccessSeccionesRepository();

        repo.ActualizarSeccion("7", new Seccion { Codigo = "8", NombreSeccion = "Tienda" });

        Assert.Equal("Factura.txt", Assert.Single(repo.ObtenerDocumentos("8")).Documento);
        Assert.Empty(repo.ObtenerDocumentos("7"));
        EmpresaTablas.Ejecutar("DELETE FROM \"Documentos\" WHERE \"Seccion\" = '8'; DELETE FROM \"Secciones\" WHERE \"Seccion\" = '8'");
    }

    /// <summary>VEN-08: una fila de sustituciones sin número sustituido no deja fuera las demás facturas.</summary>
    [Fact]
    public void UnaSustitucionSinNumeroNoDejaFueraLasDemasFacturas()
    {
        EmpresaTablas.Ejecutar("CREATE TABLE IF NOT EXISTS \"FacturasSustituidas\" (\"NumSerieSustituida\" varchar(60), \"NumSerieSustituta\" varchar(60), " +
            "\"FechaSustituida\" timestamp, \"FechaSustitucion\" timestamp); DELETE FROM \"FacturasSustituidas\";" +
            "INSERT INTO \"FacturasSustituidas\" (\"NumSerieSustituida\", \"NumSerieSustituta\") VALUES ('T-1', 'F-9'), (NULL, 'F-8')");
        try
        {
            using var cn = AppSession.CrearConexionEmpresa();
            cn.Open();
            using var cmd = cn.CreateCommand();
            cmd.CommandText = "SELECT \"NumSerieFactura\" FROM (VALUES ('T-1'), ('T-2')) AS f(\"NumSerieFactura\") WHERE " +
                AccessSustitucionesRepository.CondicionQueDejaFueraLosSustituidos(cn, "NumSerieFactura");

            Assert.Equal("T-2", cmd.ExecuteScalar());
        }
        finally
        {
            EmpresaTablas.Ejecutar("DROP TABLE \"FacturasSustituidas\"");
        }
    }
}
