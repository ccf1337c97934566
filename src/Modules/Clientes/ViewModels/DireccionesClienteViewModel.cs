using System;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using SolvaDor.Modules.Clientes.Models;
using SolvaDor.Modules.Clientes.Repositories;
using SolvaDor.Shared.Models;
using SolvaDor.Shared.Repositories;
using SolvaDor.Shared.ViewModels;

namespace SolvaDor.Modules.Clientes.ViewModels;

/// <summary>
/// Pantalla de “Gestión de Direcciones”: muestra, alta, baja y modificación
/// de las direcciones de envío asociadas a un cliente ya existente.
/// </summary>
public partial class DireccionesClienteViewModel
    : RegistroViewModelBase<DireccionCliente>
{
    private readonly AccessDireccionClienteRepository _repository = new();

    // Los nombres de los clientes se guardan en un diccionario para no
    // consultar la base cada vez que se carga una fila.
    private readonly System.Collections.Generic.Dictionary<string, string> _nombrePorCliente =
        new(System.StringComparer.OrdinalIgnoreCase);
    private readonly GenericAccessLookupRepository _lookup = new();

    /// <summary>Nombre del cliente de la fila, sin ir al servidor dos veces.</summary>
    private string ElNombreDe(string codCliente)
    {
        // Outside general maintenance every row belongs to the parent customer, so its name is
        // used without a lookup.
        if (!SolvaDor.Shared.Clientes.ReglasCabeceraDeDirecciones.EsMantenimientoGeneral(CodClientePadre))
            return NombreClientePadre;

        var clave = (codCliente ?? "").Trim();
        if (clave.Length == 0)
            return "";

        if (_nombrePorCliente.TryGetValue(clave, out var ya))
            return ya;

        var nombre = "";
        try
        {
            nombre = _lookup.ObtenerDescripcionPorCodigo(
                "Clientes", "CodCliente", clave, "Nombre") ?? "";
        }
        catch (System.Exception)
        {
            // Nombre en blanco y la fila sigue mostrándose.
        }

        // Only non-empty names are cached, so a customer whose lookup failed or came back blank is
        // looked up again on the next row.
        if (nombre.Length > 0) _nombrePorCliente[clave] = nombre;
        return nombre;
    }
    private string _codDireccionOriginal = "";
    private string _codClienteOriginal = "";

    /// <summary>Pide a la vista que muestre un aviso (la libreria no depende de la vista).</summary>
    public event EventHandler<string>? RequestMessage;

    public ObservableCollection<LookupField> DireccionGridFields { get; } = new();
    public ObservableCollection<LookupRow> DireccionGridRows { get; } = new();

    [ObservableProperty] private LookupRow? direccionGridSeleccionada;
    [ObservableProperty] private DireccionCliente? direccionSeleccionada;

    [ObservableProperty] private string codCliente = "";
    [ObservableProperty] private string nombreCliente = "";
    [ObservableProperty] private string codDireccion = "";
    [ObservableProperty] private string razonSocial = "";
    [ObservableProperty] private string direccion = "";
    [ObservableProperty] private string codPais = "";
    [ObservableProperty] private string pais = "";
    [ObservableProperty] private string codPostal = "";
    [ObservableProperty] private string poblacion = "";
    [ObservableProperty] private string codProvincia = "";
    [ObservableProperty] private string provincia = "";
    [ObservableProperty] private string telefono = "";
    [ObservableProperty] private string email = "";
    [ObservableProperty] private string observaciones = "";
    [ObservableProperty] private string observaciones1 = "";
    [ObservableProperty] private string observaciones2 = "";
    [ObservableProperty] private string observaciones3 = "";

    /// <summary>Código del cliente al que pertenecen las direcciones.</summary>
    public string CodClientePadre { get; }

    /// <summary>Nombre del cliente, para mostrarlo en pantalla.</summary>
    public string NombreClientePadre { get; }

    /// <summary>Indica si se permite el traspaso automático de la dirección.</summary>
    public bool PermitirTraspasoAutomatico { get; }

    /// <summary>Rótulo de la entidad a la que pertenecen las direcciones.</summary>
    public string EtiquetaEntidad { get; }

    /// <summary>Sin cliente padre se mantienen las direcciones de todos los clientes.</summary>
    private bool EsMantenimientoGeneral => string.IsNullOrWhiteSpace(CodClientePadre);

    public DireccionesClienteViewModel(
        string codCliente,
        string nombreCliente,
        string? codDireccionInicial,
        bool permitirTraspasoAutomatico,
        string etiquetaEntidad = "Cliente")
    {
        CodClientePadre = codCliente;
        NombreClientePadre = nombreCliente;
        PermitirTraspasoAutomatico = permitirTraspasoAutomatico;
        // The label always ends in exactly one colon: "Cliente" and "Cliente:" both give
        // "Cliente:", and a blank value falls back to "Cliente:".
        EtiquetaEntidad = string.IsNullOrWhiteSpace(etiquetaEntidad)
            ? "Cliente:"
            : etiquetaEntidad.TrimEnd(':') + ":";

        CodCliente = codCliente;
        NombreCliente = nombreCliente;
        CargarCamposBusqueda(new[] { "Por Código", "Destinatario", "Dirección", "Código Postal" });
        CargarGridDirecciones();
        // In general maintenance the records are built from the grid rows already loaded rather
        // than queried again per customer, so CargarGridDirecciones must run first.
        if (EsMantenimientoGeneral) CargarRegistros(DireccionGridRows.Select(CrearDireccionDesdeFilaSinResolver).ToList());
        else CargarRegistros(_repository.ObtenerPorCliente(codCliente));

        // Al volver a la lista anterior hay que seguir viendo la misma
        // dirección, no la primera.
        if (!string.IsNullOrWhiteSpace(codDireccionInicial))
            SeleccionarPorCodigo(codDireccionInicial);
    }

    private void CargarGridDirecciones()
    {
        DireccionGridFields.Clear();
        DireccionGridRows.Clear();
        var fields = _repository.ObtenerCamposDirecciones();
        foreach (LookupField field in fields)
            DireccionGridFields.Add(field);

        // Mantenimiento general: tabla entera con el codigo del cliente en cada fila
        // (asi se reconoce de quien es). Desde un cliente: solo las suyas.
        foreach (LookupRow row in EsMantenimientoGeneral
            ? _repository.ObtenerTodasLasFilas(fields)
            : _repository.ObtenerFilasPorCliente(CodClientePadre, fields))
        {
            DireccionGridRows.Add(row);
        }
    }

    /// <summary>Selecciona en el grid la fila de un código de dirección dado.</summary>
    public void SeleccionarPorCodigo(string codDireccion)
    {
        var fila = DireccionGridRows.FirstOrDefault(f =>
            string.Equals(f.GetString("CodDireccion"), codDireccion,
                StringComparison.OrdinalIgnoreCase));

        // The row lookup is case-insensitive; if no row matches, the screen keeps whatever was
        // already shown instead of clearing it.
        if (fila == null) return;

        DireccionGridSeleccionada = fila;
        CargarDireccionDesdeFila(fila);
    }

    partial void OnDireccionGridSeleccionadaChanged(LookupRow? value)
    {
        if (value == null) return;
        CargarDireccionDesdeFila(value);
    }

    protected override void MostrarRegistro(DireccionCliente registro)
    {
        DireccionSeleccionada = registro;
        CargarDireccion(registro);
    }

    protected override void LimpiarPantalla()
    {
        // The rule for the starting customer is shared so new addresses and the header follow the
        // same rule in both modes.
        var (codCliente, nombreCliente) =
            SolvaDor.Shared.Clientes.ReglasCabeceraDeDirecciones.ConQueClienteEmpieza(
                CodClientePadre, NombreClientePadre);
        CodCliente = codCliente;
        NombreCliente = nombreCliente;
        CodDireccion = "";
        RazonSocial = nombreCliente;
        Direccion = "";
        // A new address starts with country "ES"; this also sets Pais through OnCodPaisChanged.
        CodPais = "ES";
        CodPostal = "";
        Poblacion = "";
        CodProvincia = "";
        Provincia = "";
        Telefono = "";
        Email = "";
        Observaciones = "";
        Observaciones1 = "";
        Observaciones2 = "";
        Observaciones3 = "";
    }

    protected override void NuevoRegistro()
    {
        _codDireccionOriginal = "";
        LimpiarPantalla();
        // En mantenimiento general no se propone código de dirección.
        if (!EsMantenimientoGeneral) CodDireccion = SolvaDor.Shared.Clientes.ReglasCodigoDeDireccion.ElSiguiente(DireccionGridRows.Select(f => f.GetString("CodDireccion")));
        IsEnEdicion = true;
        DireccionNuevaEmpezada?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Se lanza al empezar un alta de dirección.
    /// </summary>
    public event EventHandler? DireccionNuevaEmpezada;

    protected override void ModificarRegistro()
    {
        if (string.IsNullOrWhiteSpace(CodDireccion))
            return;

        // Editing is refused when no address is loaded; the current code is remembered to locate
        // the row on save.
        _codDireccionOriginal = CodDireccion;
        _codClienteOriginal = EsMantenimientoGeneral ? CodCliente : CodClientePadre;
        IsEnEdicion = true;
    }

    // ------------------------------------------------------------
    // Código postal / provincia automáticos
    // ------------------------------------------------------------
    // Al cambiar el país o el CP se completan población y provincia
    // con los datos postales que devuelve el repositorio.

    private bool _resolviendoCodigoPostal;
    /// <summary>
    /// Created on first use and reused afterwards, so only one Tick handler is ever attached.
    /// </summary>
    private Avalonia.Threading.DispatcherTimer? _esperaCodigoPostal;

    partial void OnCodPaisChanged(string value)
    {
        // Pais se mantiene a la par de CodPais.
        Pais = (value ?? string.Empty).Trim();
        ResolverCuandoSeDejeDeEscribir();
    }

    partial void OnCodPostalChanged(string value) => ResolverCuandoSeDejeDeEscribir();

    /// <summary>
    /// Espera a que el usuario deje de escribir antes de consultar la base,
    /// para no hacerlo por cada letra. El DispatcherTimer corre en el hilo
    /// de la interfaz.
    /// </summary>
    private void ResolverCuandoSeDejeDeEscribir()
    {
        // While the form is being filled or a lookup is running, every property change is ignored,
        // so loading a row or writing back the looked-up values never starts another
        // wait-and-resolve cycle.
        if (_resolviendoCodigoPostal) return;

        if (_esperaCodigoPostal == null)
        {
            _esperaCodigoPostal = new Avalonia.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(350)
            };
            _esperaCodigoPostal.Tick += (_, _) =>
            {
                // The timer is stopped before resolving so it fires only once per pause in typing
                // rather than repeatedly.
                _esperaCodigoPostal.Stop();
                ResolverCodigoPostalYProvincia(force: false);
            };
        }

        // Stop then Start restarts the 350 ms wait on each keystroke, so the lookup runs once, 350
        // ms after the last change to country or postal code.
        _esperaCodigoPostal.Stop();
        _esperaCodigoPostal.Start();
    }

    private void ResolverCodigoPostalYProvincia(bool force)
    {
        // This guard blocks re-entry when setting CodPais below fires OnCodPaisChanged; the flag
        // is cleared in finally so a failing lookup never leaves resolution switched off.
        if (_resolviendoCodigoPostal) return;
        _esperaCodigoPostal?.Stop();
        // With no postal code there is nothing to look up, and the fields already on screen are
        // kept.
        if (string.IsNullOrWhiteSpace(CodPostal)) return;

        try
        {
            _resolviendoCodigoPostal = true;
            var modelo = new DireccionCliente
            {
                CodCliente = EsMantenimientoGeneral ? CodCliente : CodClientePadre,
                CodDireccion = CodDireccion,
                Destinatario = RazonSocial,
                Direccion = Direccion,
                CodPais = CodPais,
                CodPostal = CodPostal,
                Poblacion = Poblacion,
                CodProvincia = CodProvincia,
                Provincia = Provincia,
                Telefono = Telefono,
                Email = Email,
                Observaciones = Observaciones,
                Observaciones1 = Observaciones1,
                Observaciones2 = Observaciones2,
                Observaciones3 = Observaciones3
            };

            _repository.CompletarDatosPostales(modelo);

            // Only non-blank results overwrite the screen, so a postal code the repository does
            // not know leaves the values the user typed untouched.
            if (!string.IsNullOrWhiteSpace(modelo.CodPais)) CodPais = modelo.CodPais;
            if (!string.IsNullOrWhiteSpace(modelo.Poblacion)) Poblacion = modelo.Poblacion;
            if (!string.IsNullOrWhiteSpace(modelo.CodProvincia)) CodProvincia = modelo.CodProvincia;
            if (!string.IsNullOrWhiteSpace(modelo.Provincia)) Provincia = modelo.Provincia;
        }
        finally
        {
            _resolviendoCodigoPostal = false;
        }
    }

    protected override void AceptarEdicion()
    {
        try
        {
            // Al guardar se completan CP y provincia antes de construir
            // el modelo que se graba.
            var modelo = CrearModeloDesdePantalla();
            // The model built just before is replaced here, because resolving the postal code can
            // change country, town and province on screen. Only the second model reflects those
            // values and is the one saved.
            ResolverCodigoPostalYProvincia(force: true);
            modelo = CrearModeloDesdePantalla();

            // An empty original code means the edit began with NuevoRegistro, so it is an insert;
            // otherwise the update is keyed on the code the row had before editing, which lets the
            // user change the address code itself.
            if (string.IsNullOrWhiteSpace(_codDireccionOriginal))
                _repository.InsertarDireccion(modelo);
            else
                _repository.ActualizarDireccion(_codClienteOriginal, _codDireccionOriginal, modelo);

            IsEnEdicion = false;
            RefrescarRegistros();
            // After saving, the grid is reloaded and the saved address is selected again,
            // otherwise the selection would move to another row.
            SeleccionarPorCodigo(modelo.CodDireccion);
        }
        catch (InvalidOperationException error)
        {
            // Avisos esperables que la librería de datos lanza con un mensaje ya escrito.
            // Se enseñan tal cual, sin el prefijo que es para errores reales.
            IsEnEdicion = true;
            RequestMessage?.Invoke(this, error.Message);
        }
        catch (Exception error)
        {
            IsEnEdicion = true;
            RequestMessage?.Invoke(this, "No se ha podido guardar la dirección: " + error.Message);
        }
    }

    protected override void CancelarEdicion()
    {
        IsEnEdicion = false;
        MostrarRegistroActual();
    }

    protected override void RefrescarRegistros()
    {
        CargarGridDirecciones();
        if (EsMantenimientoGeneral) CargarRegistros(DireccionGridRows.Select(CrearDireccionDesdeFilaSinResolver).ToList());
        else CargarRegistros(_repository.ObtenerPorCliente(CodClientePadre));
    }

    public DireccionCliente CrearModeloDesdePantalla()
    {
        return new DireccionCliente
        {
            CodCliente = EsMantenimientoGeneral ? CodCliente : CodClientePadre,
            CodDireccion = CodDireccion,
            Destinatario = RazonSocial,
            Direccion = Direccion,
            CodPais = CodPais,
            CodPostal = CodPostal,
            Poblacion = Poblacion,
            CodProvincia = CodProvincia,
            Provincia = Provincia,
            Telefono = Telefono,
            Email = Email,
            Observaciones = Observaciones,
            Observaciones1 = Observaciones1,
            Observaciones2 = Observaciones2,
            Observaciones3 = Observaciones3
        };
    }

    /// <summary>
    /// Construye la direccion directamente desde la fila de la tabla,
    /// sin consultar la base.
    /// </summary>
    private DireccionCliente CrearDireccionDesdeFilaSinResolver(SolvaDor.Shared.Models.LookupRow row)
        => new()
        {
            CodCliente = FirstValue(row, "CodCliente"),
            CodDireccion = FirstValue(row, "CodDireccion"),
            Destinatario = FirstValue(row, "Destinatario"),
            Direccion = FirstValue(row, "Direccion", "Dirección"),
            CodPais = FirstValue(row, "CodPais"),
            CodPostal = FirstValue(row, "CodPostal"),
            Poblacion = FirstValue(row, "Poblacion", "Población", "Ciudad"),
            CodProvincia = FirstValue(row, "CodProvincia"),
            Provincia = FirstValue(row, "Provincia"),
            Telefono = FirstValue(row, "Telefono"),
            Email = FirstValue(row, "E-Mail", "Email", "Mail"),
            Observaciones = FirstValue(row, "Observaciones"),
            Observaciones1 = FirstValue(row, "Observaciones1"),
            Observaciones2 = FirstValue(row, "Observaciones2"),
            Observaciones3 = FirstValue(row, "Observaciones3")
        };

    private void CargarDireccionDesdeFila(SolvaDor.Shared.Models.LookupRow row)
    {
        // Town and province are taken from the row; CargarDireccion then completes them from the
        // postal code when it is known.
        var dir = new DireccionCliente
        {
            CodCliente = FirstValue(row, "CodCliente"),
            CodDireccion = FirstValue(row, "CodDireccion"),
            Destinatario = FirstValue(row, "Destinatario"),
            Direccion = FirstValue(row, "Direccion", "Dirección"),
            CodPais = FirstValue(row, "CodPais"),
            CodPostal = FirstValue(row, "CodPostal"),
            Poblacion = FirstValue(row, "Poblacion", "Población", "Ciudad"),
            CodProvincia = FirstValue(row, "CodProvincia"),
            Provincia = FirstValue(row, "Provincia"),
            Telefono = FirstValue(row, "Telefono"),
            Email = FirstValue(row, "E-Mail", "Email", "Mail"),
            Observaciones = FirstValue(row, "Observaciones"),
            Observaciones1 = FirstValue(row, "Observaciones1"),
            Observaciones2 = FirstValue(row, "Observaciones2"),
            Observaciones3 = FirstValue(row, "Observaciones3")
        };

        CargarDireccion(dir);
    }

    private void CargarDireccion(DireccionCliente dir)
    {
        try
        {
            // Mientras la ficha se rellena, los cambios de país y CP no
            // lanzan la resolución de datos postales.
            _resolviendoCodigoPostal = true;

            DireccionSeleccionada = dir;
            CodCliente = dir.CodCliente;
            var nombreDeLaFila = ElNombreDe(dir.CodCliente);
            NombreCliente = SolvaDor.Shared.Clientes.ReglasCabeceraDeDirecciones
                .ElNombreDelRotulo(CodClientePadre, NombreClientePadre, nombreDeLaFila);
            CodDireccion = dir.CodDireccion;
            RazonSocial = SolvaDor.Shared.Clientes.ReglasCabeceraDeDirecciones.LaRazonSocialQueSePropone(
                dir.Destinatario, CodClientePadre, NombreClientePadre, nombreDeLaFila);
            Direccion = dir.Direccion;
            // Rows without a country default to "ES", matching the value given to a new address in
            // LimpiarPantalla.
            CodPais = string.IsNullOrWhiteSpace(dir.CodPais) ? "ES" : dir.CodPais;
            CodPostal = dir.CodPostal;
            Poblacion = dir.Poblacion;
            CodProvincia = dir.CodProvincia;
            Provincia = dir.Provincia;
            Telefono = dir.Telefono;
            Email = dir.Email;
            Observaciones = dir.Observaciones;
            Observaciones1 = dir.Observaciones1;
            Observaciones2 = dir.Observaciones2;
            Observaciones3 = dir.Observaciones3;
        }
        finally
        {
            _resolviendoCodigoPostal = false;
        }

        // Con la ficha ya cargada se completan población y provincia
        // a partir del CP.
        ResolverCodigoPostalYProvincia(force: true);
    }

    /// <summary>
    /// Returns the first non-blank value among alternative column names, for example "Direccion"
    /// then "Dirección", so tables that use either spelling load; returns "" when none has a value.
    /// </summary>
    private static string FirstValue(SolvaDor.Shared.Models.LookupRow row, params string[] fieldNames)
    {
        foreach (string fieldName in fieldNames)
        {
            string value = row.GetString(fieldName);
            if (!string.IsNullOrWhiteSpace(value)) return value;
        }

        return "";
    }
}
