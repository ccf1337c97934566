/*
 * Backs a screen that prepares Spanish tax forms 340, 347, 349, 111, 303 and 390 from the
 * company's sales and purchase invoices. Each Calcular command parses the year, asks
 * PeriodoFiscalHelper for a date range, reads invoices through the Access repository, hands them
 * to that form's calculation service, and stores the result and a status message. Each Generar or
 * Exportar command then needs a stored result and an existing export folder before it writes a
 * text file. Only 340, 347 and 349 record the written file in Historial, and Historial is also
 * what the automatic declaration numbers are counted from, so it has to be loaded before any
 * calculation runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolvaDor.Modules.Contabilidad.Repositories;
using SolvaDor.Modules.Impresos.ModelosHacienda.Models;
using SolvaDor.Modules.Impresos.ModelosHacienda.Repositories;
using SolvaDor.Modules.Impresos.ModelosHacienda.Services;
using SolvaDor.Shared.Context;

namespace SolvaDor.Modules.Impresos.ModelosHacienda.ViewModels;

public partial class ModelosHaciendaViewModel : ObservableObject
{
    /// <summary>
    /// Month-and-quarter period choices used by 340 and 349. The constructor reads the entry at
    /// index month − 1 to preselect the current month.
    /// </summary>
    public IReadOnlyList<PeriodoOpcion> PeriodosMesTrimestre => PeriodoFiscalHelper.Meses;
    /// <summary>
    /// Forwards PeriodoFiscalHelper.MesesConAnyoCompleto unchanged, so views can bind a list that
    /// also offers a whole-year choice.
    /// </summary>
    public IReadOnlyList<PeriodoOpcion> PeriodosConAnyoCompleto => PeriodoFiscalHelper.MesesConAnyoCompleto;

    /// <summary>
    /// One repository instance serves configuration, history and every invoice read made by this
    /// view model.
    /// </summary>
    private readonly AccessModelosHaciendaRepository _repository = new();

    /// <summary>
    /// These strings are compared literally elsewhere: EsSubstitutiva340 tests for "Substitutiva",
    /// and the 340/347 defaults and the 349 history entry use "Principal".
    /// </summary>
    public IReadOnlyList<string> TiposPresentacion { get; } = new[] { "Principal", "Complementaria", "Substitutiva" };

    /// <summary>
    /// Header data shared by all forms. It is loaded from the saved configuration and passed into
    /// the 340, 347 and 349 calculations.
    /// </summary>
    [ObservableProperty] private string personaContacto = "";
    [ObservableProperty] private string telefonoContacto = "";
    [ObservableProperty] private string nifRepresentante = "";

    /// <summary>
    /// Section range passed as a filter to every invoice query in every form, including each
    /// quarterly read for 390.
    /// </summary>
    [ObservableProperty] private string seccionDesde = "";
    [ObservableProperty] private string seccionHasta = "";

    /// <summary>
    /// Passed only to the 340 calculation; no other form here reads these two codes.
    /// </summary>
    [ObservableProperty] private string codigoClienteTiques = "";
    [ObservableProperty] private string codigoProveedorTiques = "";

    /// <summary>
    /// Only loaded and saved by this class; none of the calculations shown here read it.
    /// </summary>
    [ObservableProperty] private bool empresaSinActividad;

    // Última carpeta elegida para guardar los ficheros generados. Se recuerda entre
    // sesiones y se valida en cada uso: si ha desaparecido, se avisa en lugar de
    // tratar de escribir en una ruta inexistente.
    [ObservableProperty] private string rutaExportacion = "";

    /// <summary>
    /// Status line for loading and saving the configuration; calculation and export messages go to
    /// the per-form Mensaje fields.
    /// </summary>
    [ObservableProperty] private string mensajeConfiguracion = "";

    /// <summary>
    /// Rebuilt from the repository after every save or delete rather than edited in place.
    /// Calcular340/347/349 read it to detect reused numbers, and GenerarNumeroDeclaracion counts
    /// its entries.
    /// </summary>
    public ObservableCollection<DeclaracionGenerada> Historial { get; } = new();

    /// <summary>
    /// Row chosen in the history list; EliminarDeclaracionHistorial does nothing while it is null.
    /// </summary>
    [ObservableProperty] private DeclaracionGenerada? declaracionSeleccionada;

    // ---- Modelo 340 ----
    [ObservableProperty] private string ejercicio340 = "";
    /// <summary>
    /// Holds a Codigo from PeriodosMesTrimestre and is passed straight to
    /// PeriodoFiscalHelper.ObtenerRangoFechas.
    /// </summary>
    [ObservableProperty] private string periodo340 = "";
    [ObservableProperty] private string tipoPresentacion340 = "Principal";
    /// <summary>
    /// May be replaced by Calcular340 with a generated number. Generar340 uses it unchanged as the
    /// output file name.
    /// </summary>
    [ObservableProperty] private string numeroDeclaracion340 = "";
    [ObservableProperty] private string numeroComplementaSustituye340 = "";
    /// <summary>
    /// Stays null until a calculation succeeds, and Generar340 refuses to write while it is null.
    /// </summary>
    [ObservableProperty] private ResultadoCalculoModelo340? resultado340;
    [ObservableProperty] private string mensaje340 = "";

    // ---- Modelo 347 ----
    [ObservableProperty] private string ejercicio347 = "";
    /// <summary>
    /// "0A" is the period code that Calcular390 also uses for the whole-year range, so 347 defaults
    /// to the full year.
    /// </summary>
    [ObservableProperty] private string periodo347 = "0A";
    [ObservableProperty] private string tipoPresentacion347 = "Principal";
    [ObservableProperty] private string numeroDeclaracion347 = "";
    [ObservableProperty] private string numeroComplementaSustituye347 = "";
    [ObservableProperty] private ResultadoCalculoModelo347? resultado347;
    [ObservableProperty] private string mensaje347 = "";

    // ---- Modelo 349: recapitulativo de operaciones intracomunitarias ----
    [ObservableProperty] private string ejercicio349 = "";
    [ObservableProperty] private string periodo349 = "";
    /// <summary>
    /// The 349 form has no presentation type or complementary number. Generar349 records it as
    /// "Principal" with an empty complementary number.
    /// </summary>
    [ObservableProperty] private string numeroDeclaracion349 = "";
    [ObservableProperty] private ResultadoCalculoModelo349? resultado349;
    [ObservableProperty] private string mensaje349 = "";

    // ---- Modelo 111: retenciones de IRPF a profesionales ----
    [ObservableProperty] private string ejercicio111 = "";
    /// <summary>
    /// Quarter code. The constructor always starts it at "1T", whatever the current month.
    /// </summary>
    [ObservableProperty] private string periodo111 = ""; // 1T–4T
    [ObservableProperty] private ResultadoCalculoModelo111? resultado111;
    [ObservableProperty] private string mensaje111 = "";

    // ---- Modelo 303: liquidación del IVA ----
    [ObservableProperty] private string ejercicio303 = "";
    /// <summary>
    /// Initialised to the current quarter by the constructor.
    /// </summary>
    [ObservableProperty] private string periodo303 = "";
    [ObservableProperty] private ResultadoCalculoModelo303? resultado303;
    [ObservableProperty] private string mensaje303 = "";

    // ---- Modelo 390: resumen anual del 303 (la suma de los cuatro del ejercicio) ----
    [ObservableProperty] private string ejercicio390 = "";
    /// <summary>
    /// Unlike the other forms, 390 defaults to the previous year, because it summarises a year that
    /// has already ended.
    /// </summary>
    [ObservableProperty] private ResultadoCalculoModelo390? resultado390;
    [ObservableProperty] private string mensaje390 = "";

    public ModelosHaciendaViewModel()
    {
        // Defaults are all derived from today's date. For example, in month 5 the 303 quarter is
        // (5 − 1) / 3 + 1 = 2, giving "2T", and 390 gets the year before the current one.
        int anyo = DateTime.Today.Year;
        Ejercicio340 = Ejercicio347 = Ejercicio349 = Ejercicio111 = anyo.ToString();
        Ejercicio303 = anyo.ToString();
        Periodo303 = $"{(DateTime.Today.Month - 1) / 3 + 1}T";
        Ejercicio390 = (anyo - 1).ToString();

        // Index month − 1 picks the current month's entry; in month 5 that is the fifth entry.
        // "01" is used only when the list is empty.
        Periodo340 = PeriodosMesTrimestre.Count > 0 ? PeriodosMesTrimestre[DateTime.Today.Month - 1].Codigo : "01";
        Periodo347 = "0A";
        Periodo349 = PeriodosMesTrimestre.Count > 0 ? PeriodosMesTrimestre[DateTime.Today.Month - 1].Codigo : "01";
        Periodo111 = "1T";
        TipoPresentacion340 = TipoPresentacion347 = "Principal";

        // Reading the runtime context can throw when no company is active. The context is then
        // left null, and the displayed name and NIF fall back to "".
        try
        {
            EmpresaContext = SolvaDorRuntimeContext.Current.Empresa;
        }
        catch
        {
            EmpresaContext = null;
        }

        // Configuration loads before history. Both must finish before any Calcular command, since
        // the section range and the history-based numbering depend on them.
        CargarConfiguracion();
        CargarHistorial();
    }

    /// <summary>
    /// Get-only, so it is fixed at construction; a company switch made afterwards is not seen by
    /// this instance.
    /// </summary>
    public EmpresaActivaContext? EmpresaContext { get; }

    /// <summary>
    /// Prefers the fiscal name when it is not blank, then the commercial name, then "". This value
    /// is sent to the services as the declarant's name.
    /// </summary>
    public string NombreEmpresaMostrado =>
        !string.IsNullOrWhiteSpace(EmpresaContext?.NombreFiscal)
            ? EmpresaContext!.NombreFiscal
            : EmpresaContext?.NombreComercial ?? "";

    public string NifEmpresaMostrado => EmpresaContext?.Nif ?? "";

    /// <summary>
    /// On failure every field keeps its constructor default of "" or false, and only
    /// MensajeConfiguracion reports the error.
    /// </summary>
    private void CargarConfiguracion()
    {
        try
        {
            var config = _repository.CargarConfiguracion();
            PersonaContacto = config.PersonaContacto;
            TelefonoContacto = config.TelefonoContacto;
            NifRepresentante = config.NifRepresentante;
            SeccionDesde = config.SeccionDesde;
            SeccionHasta = config.SeccionHasta;
            CodigoClienteTiques = config.CodigoClienteTiques;
            CodigoProveedorTiques = config.CodigoProveedorTiques;
            EmpresaSinActividad = config.EmpresaSinActividad;
            RutaExportacion = config.RutaExportacion;
        }
        catch (Exception ex)
        {
            MensajeConfiguracion = "No se pudo cargar la configuración guardada: " + ex.Message;
        }
    }

    /// <summary>
    /// A computed property, so it raises no change notice of its own; the partial hook below raises
    /// it.
    /// </summary>
    public bool EsSubstitutiva340 => TipoPresentacion340 == "Substitutiva";

    /// <summary>
    /// The toolkit-generated TipoPresentacion340 setter calls this hook, which tells bindings that
    /// EsSubstitutiva340 changed too.
    /// </summary>
    partial void OnTipoPresentacion340Changed(string value)
    {
        OnPropertyChanged(nameof(EsSubstitutiva340));
    }

    [RelayCommand]
    private void GuardarConfiguracion()
    {
        try
        {
            // Only the saved copy is trimmed. The in-memory fields, including RutaExportacion used
            // for exports, keep any spaces until the configuration is loaded again.
            _repository.GuardarConfiguracion(new ModelosHaciendaConfiguracion
            {
                PersonaContacto = PersonaContacto.Trim(),
                TelefonoContacto = TelefonoContacto.Trim(),
                NifRepresentante = NifRepresentante.Trim(),
                SeccionDesde = SeccionDesde.Trim(),
                SeccionHasta = SeccionHasta.Trim(),
                CodigoClienteTiques = CodigoClienteTiques.Trim(),
                CodigoProveedorTiques = CodigoProveedorTiques.Trim(),
                EmpresaSinActividad = EmpresaSinActividad,
                RutaExportacion = RutaExportacion.Trim()
            });
            MensajeConfiguracion = "Datos guardados.";
        }
        catch (Exception ex)
        {
            MensajeConfiguracion = "No se pudo guardar: " + ex.Message;
        }
    }

    private void CargarHistorial()
    {
        // Clears first, so a failed load leaves an empty list, or only the entries added before
        // the failure.
        Historial.Clear();
        try
        {
            foreach (var decl in _repository.ObtenerHistorial())
                Historial.Add(decl);
        }
        catch
        {
            // Historial silenciosamente vacío si falla la carga
        }
    }

    [RelayCommand]
    private void EliminarDeclaracionHistorial()
    {
        if (DeclaracionSeleccionada == null) return;
        // Deletes by Id and then reloads, so the list shows what the store now holds instead of
        // removing the row locally.
        _repository.EliminarDeclaracion(DeclaracionSeleccionada.Id);
        CargarHistorial();
    }

    private void GuardarEnHistorial(string modelo, string ejercicio, string periodo,
                                    string tipoPresentacion, string numeroDeclaracion,
                                    string numeroComplementaSustituye, int numRegistros,
                                    decimal importeTotal, string rutaFichero)
    {
        // FechaGeneracion is taken at the moment of saving, which comes after the file has been
        // written.
        var decl = new DeclaracionGenerada
        {
            Modelo = modelo,
            Ejercicio = ejercicio,
            Periodo = periodo,
            Tipo = tipoPresentacion,
            NumeroDeclaracion = numeroDeclaracion,
            NumeroComplementaSustituye = numeroComplementaSustituye,
            FechaGeneracion = DateTime.Now,
            NumRegistros = numRegistros,
            ImporteTotal = importeTotal,
            RutaFichero = rutaFichero
        };
        _repository.GuardarDeclaracion(decl);
        // Reloading also updates the counts that GenerarNumeroDeclaracion uses for the next
        // number.
        CargarHistorial(); // Recargar en lugar de insertar en posición 0
    }

    /// <summary>
    /// Comprueba, antes de intentar guardar, que hay una carpeta elegida y que existe.
    /// Si no, devuelve false y el mensaje de error; si la ruta vale, devuelve true y un mensaje vacío.
    /// </summary>
    private bool ComprobarRutaExportacion(out string mensajeError)
    {
        // Every Generar and Exportar command calls this before building a path, so an empty folder
        // never becomes a relative path under the working directory.
        if (string.IsNullOrWhiteSpace(RutaExportacion))
        {
            mensajeError = "Elija primero una carpeta de exportación en la pestaña \"Cabecera y series\".";
            return false;
        }
        // Directory.Exists also returns false when the path names a file or cannot be accessed,
        // and both cases get the "no existe" message.
        if (!Directory.Exists(RutaExportacion))
        {
            mensajeError = "La carpeta '" + RutaExportacion + "' no existe.";
            return false;
        }
        mensajeError = "";
        return true;
    }

    [RelayCommand]
    private void Calcular340()
    {
        try
        {
            // int.Parse throws on a blank or non-numeric year; the catch below turns that into
            // Mensaje340.
            var (desde, hasta) = PeriodoFiscalHelper.ObtenerRangoFechas(int.Parse(Ejercicio340), Periodo340);
            var ventas = _repository.ObtenerFacturasVenta(desde, hasta, SeccionDesde, SeccionHasta);
            var compras = _repository.ObtenerFacturasCompra(desde, hasta, SeccionDesde, SeccionHasta);

            // A number is generated when the field is blank or holds one already in the history.
            // Any other number the user typed is kept, and it becomes the output file name.
            if (string.IsNullOrWhiteSpace(NumeroDeclaracion340)
                || Historial.Any(d => d.Modelo == "340" && d.NumeroDeclaracion == NumeroDeclaracion340))
                NumeroDeclaracion340 = GenerarNumeroDeclaracion("340", Ejercicio340);

            // Company NIF and name come from the display properties and may be "" when no company
            // context was available.
            Resultado340 = Modelo340CalculoService.Calcular(ventas, compras, Ejercicio340, Periodo340,
                NifEmpresaMostrado, NombreEmpresaMostrado, PersonaContacto, TelefonoContacto, NifRepresentante,
                TipoPresentacion340, NumeroDeclaracion340, NumeroComplementaSustituye340,
                CodigoClienteTiques, CodigoProveedorTiques);

            // The empty-period message depends only on the two invoice lists; otherwise the counts
            // come from the calculated result.
            Mensaje340 = ventas.Count == 0 && compras.Count == 0
                ? "Este periodo no tiene facturas ni de cliente ni de proveedor."
                : $"{Resultado340.NumRegistros} registro(s) calculados. {Resultado340.Incidencias.Count} incidencia(s).";
        }
        catch (Exception ex)
        {
            Mensaje340 = "No se pudo calcular: " + ex.Message;
        }
    }

    [RelayCommand]
    private void Generar340()
    {
        if (Resultado340 == null)
        {
            Mensaje340 = "Calcule antes de generar el fichero.";
            return;
        }
        // The checks run in this order: a result must exist, then the folder must be valid, then
        // the file is written.
        if (!ComprobarRutaExportacion(out var error))
        {
            Mensaje340 = error;
            return;
        }
        try
        {
            // The file is named after the declaration number with a ".340" extension.
            // File.WriteAllLines replaces any existing file of that name.
            string ruta = Path.Combine(RutaExportacion, NumeroDeclaracion340 + ".340");
            File.WriteAllLines(ruta, Resultado340.LineasRegistro);
            // Runs only when the write succeeded, because an exception from WriteAllLines skips
            // straight to the catch.
            GuardarEnHistorial("340", Ejercicio340, Periodo340, TipoPresentacion340, NumeroDeclaracion340,
                               NumeroComplementaSustituye340, Resultado340.NumRegistros, Resultado340.TotalFacturas, ruta);
            Mensaje340 = "Fichero generado: " + ruta;
        }
        catch (Exception ex)
        {
            Mensaje340 = "No se pudo generar: " + ex.Message;
        }
    }

    [RelayCommand]
    private void Calcular347()
    {
        try
        {
            var (desde, hasta) = PeriodoFiscalHelper.ObtenerRangoFechas(int.Parse(Ejercicio347), Periodo347);
            var ventas = _repository.ObtenerFacturasVenta(desde, hasta, SeccionDesde, SeccionHasta);
            var compras = _repository.ObtenerFacturasCompra(desde, hasta, SeccionDesde, SeccionHasta);
            // The boolean selects the side. The result of the true call goes into the clients'
            // position of Calcular and the false one into the suppliers'.
            var efectivoClientes = _repository.ObtenerEfectivoPorTercero(true, desde, hasta);
            var efectivoProveedores = _repository.ObtenerEfectivoPorTercero(false, desde, hasta);

            // Same number rule as 340: generate when blank or already in the history for model
            // "347", otherwise keep what the user typed.
            if (string.IsNullOrWhiteSpace(NumeroDeclaracion347)
                || Historial.Any(d => d.Modelo == "347" && d.NumeroDeclaracion == NumeroDeclaracion347))
                NumeroDeclaracion347 = GenerarNumeroDeclaracion("347", Ejercicio347);

            Resultado347 = Modelo347CalculoService.Calcular(ventas, compras, efectivoClientes, efectivoProveedores,
                Ejercicio347, NifEmpresaMostrado, NombreEmpresaMostrado, PersonaContacto, TelefonoContacto,
                NifRepresentante, TipoPresentacion347, NumeroDeclaracion347, NumeroComplementaSustituye347);

            // Counts declared third parties on both sides. When both are zero, the message shows
            // the service's threshold formatted with two decimals.
            int terceros = Resultado347.Clientes.Count + Resultado347.Proveedores.Count;
            Mensaje347 = terceros == 0
                ? $"Ningún cliente ni proveedor supera el umbral de {Modelo347CalculoService.UmbralDeclaracion:0.00} € en este periodo."
                : $"{terceros} tercero(s) a declarar. {Resultado347.Incidencias.Count} incidencia(s).";
        }
        catch (Exception ex)
        {
            Mensaje347 = "No se pudo calcular: " + ex.Message;
        }
    }

    [RelayCommand]
    private void Generar347()
    {
        if (Resultado347 == null)
        {
            Mensaje347 = "Calcule antes de generar el fichero.";
            return;
        }
        if (!ComprobarRutaExportacion(out var error))
        {
            Mensaje347 = error;
            return;
        }
        try
        {
            string ruta = Path.Combine(RutaExportacion, NumeroDeclaracion347 + ".347");
            File.WriteAllLines(ruta, Resultado347.LineasRegistro);
            // The history amount for 347 is ImporteTotalAnual, where 340 records TotalFacturas.
            GuardarEnHistorial("347", Ejercicio347, Periodo347, TipoPresentacion347, NumeroDeclaracion347,
                               NumeroComplementaSustituye347, Resultado347.NumRegistros, Resultado347.ImporteTotalAnual, ruta);
            Mensaje347 = "Fichero generado: " + ruta;
        }
        catch (Exception ex)
        {
            Mensaje347 = "No se pudo generar: " + ex.Message;
        }
    }

    [RelayCommand]
    private void Calcular349()
    {
        try
        {
            var (desde, hasta) = PeriodoFiscalHelper.ObtenerRangoFechas(int.Parse(Ejercicio349), Periodo349);
            var ventas = _repository.ObtenerFacturasVenta(desde, hasta, SeccionDesde, SeccionHasta);
            var compras = _repository.ObtenerFacturasCompra(desde, hasta, SeccionDesde, SeccionHasta);

            // Same number rule as 340 and 347, checked against history entries of model "349".
            if (string.IsNullOrWhiteSpace(NumeroDeclaracion349)
                || Historial.Any(d => d.Modelo == "349" && d.NumeroDeclaracion == NumeroDeclaracion349))
                NumeroDeclaracion349 = GenerarNumeroDeclaracion("349", Ejercicio349);

            Resultado349 = Modelo349CalculoService.Calcular(ventas, compras, Ejercicio349, Periodo349,
                NifEmpresaMostrado, NombreEmpresaMostrado, PersonaContacto, TelefonoContacto, NifRepresentante,
                NumeroDeclaracion349);

            // NumDeclarantes drives both the empty message and, in Generar349, the record count
            // stored in the history.
            Mensaje349 = Resultado349.NumDeclarantes == 0
                ? "No hay operaciones intracomunitarias en este periodo."
                : $"{Resultado349.NumDeclarantes} operador(es) a declarar. {Resultado349.Incidencias.Count} incidencia(s).";
        }
        catch (Exception ex)
        {
            Mensaje349 = "No se pudo calcular: " + ex.Message;
        }
    }

    [RelayCommand]
    private void Generar349()
    {
        if (Resultado349 == null)
        {
            Mensaje349 = "Calcule antes de generar el fichero.";
            return;
        }
        if (!ComprobarRutaExportacion(out var error))
        {
            Mensaje349 = error;
            return;
        }
        try
        {
            string ruta = Path.Combine(RutaExportacion, NumeroDeclaracion349 + ".349");
            File.WriteAllLines(ruta, Resultado349.LineasRegistro);
            // The 349 entry has no presentation type, so the history stores "Principal" and an
            // empty complementary number.
            GuardarEnHistorial("349", Ejercicio349, Periodo349, "Principal", NumeroDeclaracion349,
                               "", Resultado349.NumDeclarantes, Resultado349.ImporteTotal, ruta);
            Mensaje349 = "Fichero generado: " + ruta;
        }
        catch (Exception ex)
        {
            Mensaje349 = "No se pudo generar: " + ex.Message;
        }
    }

    [RelayCommand]
    private void Calcular111()
    {
        try
        {
            // 111 reads only purchase invoices and uses no header data, declaration number or
            // history.
            var (desde, hasta) = PeriodoFiscalHelper.ObtenerRangoFechas(int.Parse(Ejercicio111), Periodo111);
            var compras = _repository.ObtenerFacturasCompra(desde, hasta, SeccionDesde, SeccionHasta);
            Resultado111 = Modelo111CalculoService.Calcular(compras);
            Mensaje111 = Resultado111.NumeroPerceptores == 0
                ? "No hay retenciones de IRPF a proveedores en este periodo."
                : $"{Resultado111.NumeroPerceptores} perceptor(es). Base: {Resultado111.BaseTotal:0.00} €. Retenido: {Resultado111.RetencionesTotal:0.00} €.";
        }
        catch (Exception ex)
        {
            Mensaje111 = "No se pudo calcular: " + ex.Message;
        }
    }

    [RelayCommand]
    private void ExportarResumen111()
    {
        if (Resultado111 == null)
        {
            Mensaje111 = "Calcule antes de exportar el resumen.";
            return;
        }
        if (!ComprobarRutaExportacion(out var error))
        {
            Mensaje111 = error;
            return;
        }
        // The local copy lets the lambda below use the result without null checks on the property.
        var resultado = Resultado111;
        // The file name comes from year and period; for example "2024" and "2T" give
        // "Modelo111_2024_2T.txt". Recalculating the same period overwrites that file.
        string ruta = Path.Combine(RutaExportacion, $"Modelo111_{Ejercicio111}_{Periodo111}.txt");
        var lineas = new List<string>
        {
            "Modelo 111 - Resumen de retenciones IRPF - Ejercicio " + Ejercicio111 + ", periodo " + Periodo111,
            $"Número de perceptores: {resultado.NumeroPerceptores}",
            $"Base total sujeta a retención: {resultado.BaseTotal:0.00} €",
            $"Retenciones ingresadas: {resultado.RetencionesTotal:0.00} €",
            "",
            "Detalle por proveedor/profesional:"
        };
        // One indented, tab-separated line per perceptor: supplier code, fiscal name, NIF, base
        // and amount withheld.
        lineas.AddRange(resultado.Perceptores.Select(p =>
            $"  {p.CodProveedor}\t{p.NombreFiscal}\t{p.Nif}\tBase: {p.BaseRetenciones:0.00} €\tRetenido: {p.TotalRetenido:0.00} €"));
        try
        {
            File.WriteAllLines(ruta, lineas);
            Mensaje111 = "Resumen exportado: " + ruta;
        }
        catch (Exception ex)
        {
            Mensaje111 = "No se pudo exportar: " + ex.Message;
        }
    }

    [RelayCommand]
    private void Calcular303()
    {
        try
        {
            var (desde, hasta) = PeriodoFiscalHelper.ObtenerRangoFechas(int.Parse(Ejercicio303), Periodo303);
            var ventas = _repository.ObtenerFacturasVenta(desde, hasta, SeccionDesde, SeccionHasta);
            var compras = _repository.ObtenerFacturasCompra(desde, hasta, SeccionDesde, SeccionHasta);
            // Fixed assets are read again on every calculation. When that read fails
            // BienesDeInversion returns an empty list, and the calculation carries on without
            // them.
            Resultado303 = Modelo303CalculoService.Calcular(ventas, compras, BienesDeInversion(), Ejercicio303, Periodo303);

            // Zero counts as an amount to pay. A negative result is shown as a positive refund;
            // for example −150.5 becomes "a compensar o devolver 150.50 €".
            string resultado = Resultado303.Resultado >= 0
                ? $"a ingresar {Resultado303.Resultado:0.00} €"
                : $"a compensar o devolver {-Resultado303.Resultado:0.00} €";
            // The note about corrective invoices is added only when there is at least one.
            string rectificativas = Resultado303.FacturasRectificativas == 0
                ? ""
                : $" ({Resultado303.FacturasRectificativas} rectificativa(s), en las casillas 14/15 y 40/41)";

            Mensaje303 = $"{Resultado303.FacturasEmitidas} emitidas y {Resultado303.FacturasRecibidas} recibidas{rectificativas}. "
                + $"Casilla 27: {Resultado303.CuotaDevengada:0.00} €. Casilla 45: {Resultado303.TotalADeducir:0.00} €. "
                + $"Casilla 46: {resultado}."
                + (Resultado303.HayTiposSinCasilla ? "  ⚠ Hay tipos sin casilla: mira las incidencias." : "");
        }
        catch (Exception ex)
        {
            Mensaje303 = "No se pudo calcular: " + ex.Message;
        }
    }

    [RelayCommand]
    private void ExportarResumen303()
    {
        if (Resultado303 == null)
        {
            Mensaje303 = "Calcule antes de exportar el resumen.";
            return;
        }
        if (!ComprobarRutaExportacion(out var error))
        {
            Mensaje303 = error;
            return;
        }
        // The lines are built outside the try; only the file write is guarded.
        string ruta = Path.Combine(RutaExportacion, $"Modelo303_{Ejercicio303}_{Periodo303}.txt");
        var lineas = new List<string>
        {
            "Modelo 303 - IVA, regimen general - Ejercicio " + Ejercicio303 + ", periodo " + Periodo303,
            $"{Resultado303.FacturasEmitidas} facturas emitidas, {Resultado303.FacturasRecibidas} recibidas",
            "",
            "IVA DEVENGADO"
        };
        // Writes three blocks in order, devengado, deducible and totales, each row formatted by
        // FilaExportada.
        lineas.AddRange(Resultado303.Devengado.Select(FilaExportada));
        lineas.Add("");
        lineas.Add("IVA DEDUCIBLE");
        lineas.AddRange(Resultado303.Deducible.Select(FilaExportada));
        lineas.Add("");
        lineas.AddRange(Resultado303.Totales.Select(FilaExportada));
        // The review section appears only when the calculation produced incidents.
        if (Resultado303.Incidencias.Count > 0)
        {
            lineas.Add("");
            lineas.Add("A REVISAR ANTES DE PRESENTAR:");
            lineas.AddRange(Resultado303.Incidencias.Select(i => "  - " + i.Mensaje));
        }
        try
        {
            File.WriteAllLines(ruta, lineas);
            Mensaje303 = "Resumen exportado: " + ruta;
        }
        catch (Exception ex)
        {
            Mensaje303 = "No se pudo exportar: " + ex.Message;
        }
    }

    private static string FilaExportada(Casilla303 c)
    {
        // Rates use "0.##" and amounts "0.00", both in the current culture. For example, a rate of
        // 21.00 prints as "21 %" and an amount of 1234.5 as "1234.50 €".
        string importe = c.EsTipo ? c.Importe.ToString("0.##") + " %" : c.Importe.ToString("0.00") + " €";
        // The box number is right-aligned in 3 characters and the concept left-aligned in 70.
        // Boxes the program does not fill get a note giving the reason.
        return $"  [{c.Numero,3}] {c.Concepto,-70} {importe}"
            + (c.LaRellenaElPrograma ? "" : "   (a mano: " + c.SinRellenarPorque + ")");
    }

    [RelayCommand]
    private void Calcular390()
    {
        try
        {
            int anyo = int.Parse(Ejercicio390);
            var trimestres = new List<Modelo390CalculoService.FacturasDePeriodo>();
            // Each quarter code supplied by the service is turned into its own date range, giving
            // one sales list and one purchase list per quarter.
            foreach (string trimestre in Modelo390CalculoService.Trimestres)
            {
                var (desdeT, hastaT) = PeriodoFiscalHelper.ObtenerRangoFechas(anyo, trimestre);
                trimestres.Add(new Modelo390CalculoService.FacturasDePeriodo(
                    _repository.ObtenerFacturasVenta(desdeT, hastaT, SeccionDesde, SeccionHasta),
                    _repository.ObtenerFacturasCompra(desdeT, hastaT, SeccionDesde, SeccionHasta)));
            }

            // The whole year is also read separately with "0A", so the service gets quarterly and
            // annual figures and can flag lines where they disagree. With four quarters that makes
            // ten repository reads in total.
            var (desde, hasta) = PeriodoFiscalHelper.ObtenerRangoFechas(anyo, "0A");
            var anual = new Modelo390CalculoService.FacturasDePeriodo(
                _repository.ObtenerFacturasVenta(desde, hasta, SeccionDesde, SeccionHasta),
                _repository.ObtenerFacturasCompra(desde, hasta, SeccionDesde, SeccionHasta));

            Resultado390 = Modelo390CalculoService.Calcular(Ejercicio390, trimestres, anual, BienesDeInversion());
            // The status text comes from the service itself instead of being built here.
            Mensaje390 = Modelo390CalculoService.Resumen(Resultado390);
        }
        catch (Exception ex)
        {
            Mensaje390 = "No se pudo calcular: " + ex.Message;
        }
    }

    [RelayCommand]
    private void ExportarResumen390()
    {
        if (Resultado390 == null)
        {
            Mensaje390 = "Calcule antes de exportar el resumen.";
            return;
        }
        if (!ComprobarRutaExportacion(out var error))
        {
            Mensaje390 = error;
            return;
        }
        string ruta = Path.Combine(RutaExportacion, "Modelo390_" + Ejercicio390 + ".txt");
        var lineas = new List<string>
        {
            "Modelo 390 - Resumen anual de IVA, regimen general - Ejercicio " + Ejercicio390,
            "",
            "Las casillas que se nombran son las del MODELO 303, no las del 390: las del 390 cambian",
            "de numero de un ejercicio a otro segun los tipos transitorios que haya. Lo que no cambia",
            "es que el 390 del regimen general es la suma de los cuatro 303 del año, que es esto.",
            "",
            $"{"Casilla",-8}{"Concepto",-62}{"1T",14}{"2T",14}{"3T",14}{"4T",14}{"Año",14}"
        };
        // The concept is cut to 60 characters and padded to 62. Each value is right-aligned in 14,
        // and lines whose Cuadra is false are marked "NO CUADRA".
        lineas.AddRange(Resultado390.Lineas.Select(l =>
            $"{l.Numero303,-8}{Recortar(l.Concepto, 60),-62}"
            + string.Concat(l.Trimestres.Select(v => Escribir(v, l.EsTipo).PadLeft(14)))
            + Escribir(l.Anual, l.EsTipo).PadLeft(14)
            + (l.Cuadra ? "" : "   <-- NO CUADRA")));
        if (Resultado390.Incidencias.Count > 0)
        {
            lineas.Add("");
            lineas.Add("A REVISAR ANTES DE PRESENTAR:");
            lineas.AddRange(Resultado390.Incidencias.Select(i => "  - " + i.Mensaje));
        }
        try
        {
            File.WriteAllLines(ruta, lineas);
            Mensaje390 = "Resumen exportado: " + ruta;
        }
        catch (Exception ex)
        {
            Mensaje390 = "No se pudo exportar: " + ex.Message;
        }
    }

    private List<BienDeInversion> BienesDeInversion()
    {
        try
        {
            // Keeps only assets with both an invoice number and a supplier, mapping each one to a
            // BienDeInversion that counts as one asset at its purchase amount.
            return new AccessInmovilizadoRepository().ObtenerActivos()
                .Where(a => !string.IsNullOrWhiteSpace(a.NumFactura) && !string.IsNullOrWhiteSpace(a.Proveedor))
                .Select(a => new BienDeInversion
                {
                    CodProveedor = a.Proveedor,
                    NumFactura = a.NumFactura,
                    ImporteCompra = a.ImpCompra,
                    NumeroDeActivos = 1,
                    FechaCompra = a.FechaCompra
                })
                .ToList();
        }
        catch
        {
            // Any failure reading the fixed-asset register yields an empty list, so 303 and 390
            // still calculate.
            return new List<BienDeInversion>();
        }
    }

    private static string Escribir(decimal valor, bool esTipo)
    {
        // Same formats as FilaExportada, but amounts carry no currency sign so they fit the
        // 14-character columns.
        return esTipo ? valor.ToString("0.##") + " %" : valor.ToString("0.00");
    }

    private static string Recortar(string texto, int largo)
    {
        // For example, a 65-character text with largo 60 keeps 59 characters plus "…", so the
        // result is exactly 60. Texts of 60 or fewer characters are returned unchanged.
        return texto.Length > largo ? texto.Substring(0, largo - 1) + "…" : texto;
    }

    /// <summary>
    /// Construye el número de declaración para cada nueva generación: Modelo (3) + Año (4) +
    /// contador secuencial (6), rellenado con ceros a la derecha hasta los 13 caracteres.
    /// El contador es el número de declaraciones ya guardadas para ese modelo y ejercicio en el
    /// historial +1. Si el resultado supera los 13 caracteres, se trunca por la derecha para
    /// ajustar a la longitud máxima establecida por la Agencia Tributaria.
    /// </summary>
    private string GenerarNumeroDeclaracion(string modelo, string ejercicio)
    {
        int contador = Historial.Count(d => d.Modelo == modelo && d.Ejercicio == ejercicio) + 1;
        string candidato = $"{modelo}{ejercicio}{contador:D6}";
        // With two 340 entries for "2024" in history, contador is 3, giving "3402024000003",
        // exactly 13 characters. A two-digit year "24" gives "34024000003", padded to
        // "3402400000300". A seven-digit counter or a longer year makes more than 13 characters,
        // and only the first 13 are kept.
        return candidato.Length <= 13 ? candidato.PadRight(13, '0') : candidato[..13];
    }
}
