using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using SolvaDor.Shared.Datos;
using SolvaDor.Shared.Clientes;
using SolvaDor.Modules.Clientes.Models;
using SolvaDor.Modules.Seguridad.Services;
using SolvaDor.Shared.Models;
using SolvaDor.Shared.ViewModels;

namespace SolvaDor.Modules.Clientes.ViewModels;

/// <summary>
/// ViewModel principal del módulo Clientes.
///
/// Responsabilidad:
/// - Controlar la ficha (tab Principal) y sus campos.
/// - Gestionar el Grid (carga/filtrado/selección) y sincronizarlo con CodigoCliente.
/// - Resolver lookups y sincronizar el estado de UI con la fila seleccionada.
///
/// Nota importante (migración Windows Forms -> Avalonia):
/// - El código Windows Forms tenía un evento “persistente” entre CodigoCliente y el Grid.
///   Es fácil introducir bucles de retroalimentación silenciosos (un cambio dispara un segundo cambio).
/// - Aquí sólo migramos el comportamiento ESTRICTO y mínimo (un único sentido y sin efectos ocultos).
/// </summary>
public partial class ClientesViewModel : RegistroViewModelBase<Cliente>
{
    /// <summary>
    /// Construye una columna “de texto” para LookupField cuando el modelo sólo conoce nombres de columnas y vamos a usar la consulta segura.
    /// </summary>
    private static List<LookupField> CamposParaLeer(params string[] nombres) =>
        nombres.Select(n => new LookupField { Name = n, Caption = n, DataType = "Text" }).ToList();

    /// <summary>
    /// El VM base filtra la Grid; aquí ponemos suspensión de sincronización con el selector de CodCliente
    /// y reposicionamos registro + datos por código tras recargar <see cref="ClienteGridRows"/>.
    /// </summary>
    protected override void AplicarFiltroEnListaActual(bool resetearIndice = false)
    {
        // The filtered set is captured before the base filter runs so the grid sync afterwards
        // works from the same rows the base just decided on.
        _filasQuePasan = LasFilasQuePasan();
        base.AplicarFiltroEnListaActual(resetearIndice);
        // Runs after the base filter on purpose: data first, then the visual source; reversing it
        // would push the previous filter's rows into the grid.
        SincronizarClienteGridRowsConFiltro();
    }

    /// <summary>
    /// Mantiene la Grid alineada con el último conjunto ya filtrado del VM base.
    ///
    /// En Avalonia el orden importa mucho:
    /// 1. primero filtramos datos ("lo que debe verse en grid")
    /// 2. después sincronizamos el origen visual con CambiarTodo(...)
    ///
    /// La ficha no usa `ClienteGridRows` para decidir si existe un cliente. Usa siempre la lista
    /// maestra completa. Por eso un filtro transitorio no puede expulsar el auxiliar de la ficha
    /// y dejar al usuario “en ningún cliente”.
    /// </summary>
    private void SincronizarClienteGridRowsConFiltro()
    {
        // A null filtered set means no filter is active, so the grid falls back to a copy of the
        // full master list.
        var filasFiltradas = _filasQuePasan ?? _clienteGridRowsCompletas.ToList();

        // Skips the reset when the grid already holds the same rows in the same order, so an
        // unchanged filter does not clear the selection or re-render the grid.
        if (filasFiltradas.Count == ClienteGridRows.Count &&
            filasFiltradas.SequenceEqual(ClienteGridRows))
        {
            return;
        }

        // One bulk replace instead of row-by-row edits, so the view gets a single change
        // notification.
        ClienteGridRows.CambiarTodo(filasFiltradas);
    }

    /// <summary>
    /// Carga la grid completa de clientes y guarda la base para los filtros locales.
    /// </summary>
    private void CargarGridClientesCompleta()
    {
        var sw = Stopwatch.StartNew();

        ClienteGridFields.Clear();
        ClienteGridRows.Clear();

        var fields = _clienteRepository.ObtenerCamposClientes();
        foreach (var field in fields)
            ClienteGridFields.Add(field);

        var rows = _clienteRepository.ObtenerFilasClientes(fields);

        // Una sola operación visual. Antes este método borraba y rellenaba fila a fila;
        // cada Add disparaba NotifyCollectionChanged y Avalonia recalculaba la vista.
        // Con cientos de filas el grid parecía colgado antes de aparecer.
        ClienteGridRows.CambiarTodo(rows);
        // The master copy is taken from the grid after the bulk load; local filters and the
        // deactivate path read this list, never the grid, so a filtered grid cannot hide a
        // customer.
        _clienteGridRowsCompletas.Clear();
        _clienteGridRowsCompletas.AddRange(ClienteGridRows);
        // Dropped so the town list used for filtering is rebuilt from the newly loaded rows.
        _poblacionesParaFiltrar = null;
    }

    /// <summary>
    /// Desde el <see cref="SolvaDor.Modules.Clientes.Views.ClientesView"/>, impide que un MVVM del Grid
    /// reescriba el código tras el foco (la pestaña MVVM «gana» y dispara carga/lateral contradictorios).
    /// </summary>
    public void SetCambioClienteDesdeGridPermitido(bool permitido)
    {
        // Turning it off freezes the current code as the documents context; turning it on clears
        // the lock and its time window.
        _permitirCambioClienteDesdeGrid = permitido;
        if (!permitido)
        {
            var codigoActual = (CodigoCliente ?? string.Empty).Trim();
            // An empty box locks nothing, so a blank code never becomes the protected customer.
            if (!string.IsNullOrWhiteSpace(codigoActual))
            {
                _codigoClienteBloqueadoFueraSeleccion = codigoActual;
                _codigoClienteContextoDocumentos = codigoActual;
                // The lock holds for 1200 ms from now in UTC, long enough to cover the focus
                // change that would otherwise overwrite the code.
                _protegerCambioClienteHastaUtc = DateTime.UtcNow.AddMilliseconds(1200);
            }
        }
        else
        {
            _codigoClienteBloqueadoFueraSeleccion = "";
            _protegerCambioClienteHastaUtc = DateTime.MinValue;
        }
    }

    /// <summary>
    /// Always answers false here, so every protected branch that depends on it is skipped.
    /// </summary>
    private bool DebeProtegerCambioClienteFueraSeleccion()
    {
        return false;
    }

    /// <summary>
    /// Mientras un valor de <see cref="ClienteGridRows"/> o su navegación se cargan, la Pestaña Grid siembra submenú
    /// de forma puntual; ese valor NO debe serializarse a CodigoCliente como si fuera borrado manual del usuario.
    /// </summary>
    public void SuspenderSincronizacionSeleccionGridClientes()
    {
        // A counter rather than a flag, so nested suspensions need one resume each before sync
        // starts again.
        _suspenderCambioSeleccionGridClientes++;
    }

    public void ReanudarSincronizacionSeleccionGridClientes()
    {
        // Never drops below zero, so an extra resume cannot leave the counter negative and swallow
        // a later suspend.
        if (_suspenderCambioSeleccionGridClientes > 0)
        {
            _suspenderCambioSeleccionGridClientes--;
        }
    }

    /// <summary>
    /// Busca una fila del grid por código de cliente, sin depender de `ClienteGridRows` como
    /// única lista mutable. La causa real de los errores `ClienteGridRows.Add` quedó en la
    /// pestaña Grid, pero esta búsqueda se conserva porque sigue siendo más robusta si la vista
    /// cambia el filtro mientras se navega.
    /// </summary>
    public LookupRow? ObtenerFilaClienteGridPorCodigo(string codigo)
    {
        // Blank input returns null straight away instead of matching a row whose code column is
        // empty.
        if (string.IsNullOrWhiteSpace(codigo))
            return null;

        // Looks in the three column names a row may use for its code, ignoring case; the first
        // match wins.
        return ClienteGridRows.FirstOrDefault(fila =>
            string.Equals(fila.GetString("CodCliente"), codigo, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(fila.GetString("CodigoCliente"), codigo, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(fila.GetString("Cliente"), codigo, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Código para documentos: en Grid, la caja manda; fuera de Grid se respeta contexto endurecido (+1.2s).
    /// </summary>
    internal string ObtenerCodigoClienteContextoDocumentos()
    {
        // With protection on, the locked code wins over whatever the box shows.
        if (DebeProtegerCambioClienteFueraSeleccion())
        {
            return _codigoClienteBloqueadoFueraSeleccion.Trim();
        }

        var actual = (CodigoCliente ?? string.Empty).Trim();
        if (!string.IsNullOrWhiteSpace(actual))
        {
            // Each non-blank box value is remembered, so a later blank box still yields the last
            // real customer.
            _codigoClienteContextoDocumentos = actual;
            return actual;
        }

        // Falls back to the last remembered code; empty only if no customer has been shown since
        // the screen was cleared.
        return (_codigoClienteContextoDocumentos ?? string.Empty).Trim();
    }

    /// <summary>
    /// Origen único del código de cliente activo.
    ///
    /// Antes algunos ViewModels Avalonia escribían la caja Código y luego actualizaban esta
    /// propiedad en ramas diferentes. Al añadir contacto ocurrió exactamente eso: el alta se
    /// escribía bajo el cliente recién dado de alta, pero el refresco posterior leía una copia
    /// anterior y mostraba un contacto inexistente del otro cliente.
    ///
    /// Este punto único mantiene alineados la caja visible y el código guardado internamente.
    /// </summary>
    internal void FijarCodigoClienteContextoDocumentos(string? codigo)
    {
        var limpio = (codigo ?? string.Empty).Trim();
        // Blank codes are ignored so a cleared box never erases the remembered context.
        if (string.IsNullOrWhiteSpace(limpio))
            return;

        // While protected, a code different from the locked one is refused so a stray selection
        // cannot change the documents' customer.
        if (DebeProtegerCambioClienteFueraSeleccion() &&
            !string.IsNullOrWhiteSpace(_codigoClienteBloqueadoFueraSeleccion) &&
            !string.Equals(limpio, _codigoClienteBloqueadoFueraSeleccion, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _codigoClienteContextoDocumentos = limpio;
        // With grid-driven changes blocked, the new code also becomes the locked one, keeping both
        // fields on the same customer.
        if (!_permitirCambioClienteDesdeGrid)
        {
            _codigoClienteBloqueadoFueraSeleccion = limpio;
        }
    }

    private void SincronizarIndiceRegistroBasePorCodigo(string? codigo)
    {
        var codigoLimpio = (codigo ?? string.Empty).Trim();
        // A blank code leaves the base record pointer where it was.
        if (string.IsNullOrWhiteSpace(codigoLimpio))
            return;

        // If no record matches, a null is passed to ApuntarAlRegistro.
        ApuntarAlRegistro(Registros.FirstOrDefault(c =>
            string.Equals((c.Codigo ?? "").Trim(), codigoLimpio, StringComparison.OrdinalIgnoreCase)));
    }

    protected override void MostrarRegistro(Cliente cliente)
    {
        var sw = Stopwatch.StartNew();
        var codigoNuevo = cliente?.Codigo?.Trim() ?? string.Empty;
        // Read before any property changes, so the comparison below uses the context of the
        // customer currently shown.
        var codigoContexto = ObtenerCodigoClienteContextoDocumentos();

        // Protected case: the box is put back to the locked customer and the new record is not
        // shown.
        if (DebeProtegerCambioClienteFueraSeleccion()
            && !string.IsNullOrWhiteSpace(codigoContexto)
            && !string.IsNullOrWhiteSpace(codigoNuevo)
            && !string.Equals(codigoNuevo, codigoContexto, StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                // The flag marks this write as a restore so handlers of CodigoCliente can tell it
                // from a user edit; finally resets it even if a handler throws.
                _restaurandoCodigoClienteBloqueado = true;
                CodigoCliente = codigoContexto;
            }
            finally
            {
                _restaurandoCodigoClienteBloqueado = false;
            }

            return;
        }

        // cliente is dereferenced here without a check, so a null record only gets past the
        // earlier lines.
        CodigoCliente = cliente.Codigo;
        NombreCliente = cliente.Nombre;
        FijarCodigoClienteContextoDocumentos(CodigoCliente);
        SincronizarIndiceRegistroBasePorCodigo(CodigoCliente);

        // Only the CodCliente column is matched here, unlike the three-column lookup used
        // elsewhere. It is looked up in the master list: while filtering, the grid still holds the
        // previous filter's rows.
        var filaGrid = _clienteGridRowsCompletas.FirstOrDefault(fila =>
            string.Equals(fila.GetString("CodCliente"), cliente.Codigo, StringComparison.OrdinalIgnoreCase));

        if (filaGrid != null)
        {
            // The flag tells the selection handler this change comes from the form, so it does not
            // write the code back and start a loop.
            _sincronizandoSeleccionGridCliente = true;
            try
            {
                ClienteGridSeleccionado = filaGrid;
            }
            finally
            {
                _sincronizandoSeleccionGridCliente = false;
            }

            // The full load is skipped when this row's code is already on the form, which avoids
            // repeated database reads when selection and record point to the same customer.
            var yaCargado = string.Equals(FirstValue(filaGrid, "CodCliente", "CodigoCliente", "Cliente"), _clienteCompletoCargadoParaCodigo, StringComparison.OrdinalIgnoreCase);
            if (!yaCargado)
            {
                CargarClienteCompletoDesdeFila(filaGrid);
            }
        }
    }

    protected override bool PuedeAnadirRegistro => PermisosContexto.PuedeAnadir(SolvaDor.Modules.Seguridad.Models.CatalogoPermisos.FormularioClientes);

    protected override bool PuedeEliminarRegistro => PermisosContexto.PuedeBorrar(SolvaDor.Modules.Seguridad.Models.CatalogoPermisos.FormularioClientes);

    /// <summary>
    /// La vista escucha este evento para mostrar al usuario los avisos sobre el cliente
    /// (subcuenta, baja o borrado).
    /// </summary>
    public event EventHandler<string>? SolicitarAvisoDeTercero;

    /// <summary>
    /// Crea, si hace falta, la subcuenta del cliente con su mismo código y nombre.
    /// Si algo lo impide, o sigue sin haber subcuenta, se avisa al usuario.
    /// </summary>
    private void AvisarDeLaSubcuentaDelTercero(string codigo, string nombre)
    {
        try
        {
            var resultado = _terceroRepository.CrearLaSubcuentaSiHaceFalta(QueEsUnTercero.Cliente, codigo, nombre);
            // A result starting with AVISO, in any case, is passed to the view as is and stops
            // further checks.
            if (resultado.StartsWith("AVISO", StringComparison.OrdinalIgnoreCase))
            {
                SolicitarAvisoDeTercero?.Invoke(this, resultado);
                return;
            }

            // An empty string from the rules means a subaccount exists and nothing is shown.
            var aviso = ReglasBorrarTercero.ElAvisoDeQueNoHaySubcuenta(QueEsUnTercero.Cliente, codigo);
            if (aviso.Length > 0)
            {
                SolicitarAvisoDeTercero?.Invoke(this, aviso);
            }
        }
        catch (Exception)
        {
            // El registro local ya quedó guardado; la subcuenta se puede crear a mano después.
        }
    }

    /// <summary>
    /// Dar de baja o borrar un cliente es una pregunta de dos obligada.
    /// El viejo VB y el programa Java preguntaban sin más una vez, y así, un clic,
    /// y el cliente quedaba borrado sin poder volver atrás. Ahora el programa pregunta
    /// que qué le hace al cliente, y si se le da de baja o se le borra.
    /// </summary>
    protected override void EliminarRegistro()
    {
        var cod = (CodigoCliente ?? "").Trim();
        // Only a code present in the saved original records can be deleted; a new unsaved form
        // gets the message instead.
        if (cod.Length == 0 || !RegistrosOriginales.Any(c => string.Equals((c.Codigo ?? "").Trim(), cod, StringComparison.OrdinalIgnoreCase)))
        {
            SolicitarAvisoDeTercero?.Invoke(this, "No hay ningún cliente guardado que borrar.");
            return;
        }

        try
        {
            // The action runs through the callback after the user picks deactivate or delete; any
            // exception is shown as a message.
            PedirBajaOBorrado(BajaOBorradoDeUnTercero.LaPregunta(
                QueEsUnTercero.Cliente, cod, DadoDeBaja, FechaBaja, _terceroRepository,
                que => HacerConElCliente(cod, que)));
        }
        catch (Exception ex)
        {
            SolicitarAvisoDeTercero?.Invoke(this, ex.Message);
        }
    }

    private void HacerConElCliente(string cod, QueSeHaceConLaFicha que)
    {
        if (que == QueSeHaceConLaFicha.Borrar)
        {
            // The neighbour is worked out before the delete, since afterwards the deleted code is
            // no longer in Registros to find its position.
            var siguiente = ElCodigoDeDetras(cod);
            _terceroRepository.Borrar(QueEsUnTercero.Cliente, cod);
            RefrescarRegistros();
            if (siguiente != null)
            {
                SeleccionarClientePorCodigo(siguiente);
            }
            return;
        }

        // Any choice other than Borrar or DarDeBaja reactivates: the flag becomes false and the
        // date is cleared.
        var dado = que == QueSeHaceConLaFicha.DarDeBaja;
        var hoy = DateTime.Today;
        _bajaRepository.MarcarBaja("Clientes", "CodCliente", cod, dado, hoy);

        var formateada = dado ? ReglasBajaYBorrado.ComoSeVeLaFecha(hoy) : "";
        // Only the cached master rows are patched, not reloaded from the database; columns missing
        // from a row are left alone.
        foreach (var fila in _clienteGridRowsCompletas.Where(r =>
                     string.Equals(FirstValue(r, "CodCliente", "CodigoCliente", "Cliente").Trim(), cod, StringComparison.OrdinalIgnoreCase)))
        {
            if (fila.Values.ContainsKey("DadoDeBaja"))
            {
                fila["DadoDeBaja"] = dado ? "True" : "False";
            }

            if (fila.Values.ContainsKey("FechaBaja"))
            {
                fila["FechaBaja"] = formateada;
            }
        }

        // The form is updated only when it still shows the customer just changed.
        if (string.Equals((CodigoCliente ?? "").Trim(), cod, StringComparison.OrdinalIgnoreCase))
        {
            DadoDeBaja = dado;
            FechaBaja = formateada;
        }

        // Re-filters so a hide-deactivated filter takes effect while the current position is kept.
        VolverAFiltrarSinPerderElSitio();
    }

    /// <summary>
    /// El código al que pasa lista y pantalla cuando se borra a un cliente, igual que el
    /// Java cae en el de encima o en el de abajo, y si ya no queda ninguno se queda vacío.
    /// </summary>
    private string? ElCodigoDeDetras(string cod)
    {
        var todos = Registros.ToList();
        var i = todos.FindIndex(c => string.Equals((c.Codigo ?? "").Trim(), cod, StringComparison.OrdinalIgnoreCase));
        if (i < 0)
        {
            return null;
        }

        // Prefers the next customer, then the previous one; with a single customer the result is
        // null and nothing is selected.
        if (i + 1 < todos.Count)
        {
            return todos[i + 1].Codigo;
        }

        return i > 0 ? todos[i - 1].Codigo : null;
    }

    protected override bool PuedeModificarRegistro => PermisosContexto.PuedeModificar(SolvaDor.Modules.Seguridad.Models.CatalogoPermisos.FormularioClientes);

    protected override void LimpiarPantalla()
    {
        // Cleared first so reopening the same customer afterwards does a full load instead of
        // being skipped as already loaded.
        _clienteCompletoCargadoParaCodigo = "";
        _codigoClienteContextoDocumentos = "";
        CodigoCliente = "";

        NombreCliente = "";

        NombreFiscal = "";

        Nif = "";

        TipoNif = "";
        DescripcionTipoNif = "";

        DadoDeBaja = false;

        Telefono = "";
        Fax = "";
        Email = "";
        EmailEnvio = "";
        Web = "";
        PersonaContacto = "";
        CargoContacto = "";
        Observaciones = "";

        FechaBaja = "";

        CodDireccion = "";
        CodDireccionEnvio = "";
        // Called with both address codes empty, so it only blanks the delivery fields.
        ResolverDireccionEnvio();
        Destinatario = "";
        Direccion = "";
        CodPostal = "";
        Poblacion = "";
        CodProvincia = "";
        Provincia = "";
        CodPais = "";
        Pais = "";

        // A new form starts on tariff 1 instead of blank.
        TipoTarifa = "1";
        CodGrupo = "";
        DescuentoEnLinea = "";
        DescuentoComercial = "";
        DescuentoPP = "";

        CodRepresentante = "";
        DescripcionRepresentante = "";

        CodAgenciaTransporte = "";

        CodZona = "";
        CentroCosteDefecto = "";
        CodFormaPago = "";
        DescripcionFormaPago = "";
        CodTipoPago = "";
        Dia1Pago = "";
        Dia2Pago = "";

        CodMoneda = "";
        DescripcionMoneda = "";

        Riesgo = "";
        RiesgoUsado = "";
        DesgloseRiesgoUsado = "";
        BloquearPorRiesgo = false;
        BloqueoPreventivo = false;

        CodIva = "";
        DescripcionIva = "";
        Contrapartida = "";
        CodCuentaBancaria = "";
        Bic = "";
        Iban = "";
        RefMandato = "";
        InicioVacaciones = "";
        FinVacaciones = "";
        FechaFirma = "";
        SuProveedor = "";
        Horario = "";
        Seccion = "";
        Almacen = "";
        NumCopiasFactura = "";
        NumCopiasAlbaran = "";
        NumCopiasAlbaranSinValor = "";
        NumDocPresupuesto = "";
        NumDocPedido = "";
        NumDocAlbaran = "";
        NumDocFactura = "";
        SeccionDefecto = "";
        AlmacenDefecto = "";

        Observaciones1 = "";

        // Legal person by default; the two flags always stay opposite.
        PersonaJuridica = true;
        PersonaFisica = false;
        Apellidos = "";
        NombrePersonaFisica = "";
        // Reset so later automatic name filling is not treated as a manual edit.
        _nombrePersonaFisicaModificadoManualmente = false;
        OficinaContable = "";
        OrganoGestor = "";
        UnidadTramitadora = "";

        Modolva = false;
        ReEquivalencia = false;
        PuntoVerde = false;
        AlbaranInverso = false;
        SujetoPasivo = false;
        Comunitario = false;
        ExtraComunitario = false;
        TerritorioSinIva = false;
        CriterioCaja = false;
        ImpresoRiesgo = false;

        RetencionGarantia = false;
        PorcentajeRetenGarantia = "";

        UsaIrpf = false;
        PorcentajeIrpf = "";
    }

    public void CargarClienteCompletoDesdeFila(LookupRow row)
    {
        var sw = Stopwatch.StartNew();

        var codigoFila = FirstValue(row, "CodCliente", "CodigoCliente", "Cliente");
        var codigoContexto = ObtenerCodigoClienteContextoDocumentos();

        // Same protection as MostrarRegistro: a different row restores the locked code and loads
        // nothing.
        if (DebeProtegerCambioClienteFueraSeleccion()
            && !string.IsNullOrWhiteSpace(codigoContexto)
            && !string.IsNullOrWhiteSpace(codigoFila)
            && !string.Equals(codigoFila, codigoContexto, StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                _restaurandoCodigoClienteBloqueado = true;
                CodigoCliente = codigoContexto;
            }
            finally
            {
                _restaurandoCodigoClienteBloqueado = false;
            }

            return;
        }

        // A row whose code is already loaded is skipped; a blank code always loads.
        if (!string.IsNullOrWhiteSpace(codigoFila) &&
            string.Equals(codigoFila, _clienteCompletoCargadoParaCodigo, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Turned off before the code and names change so copying the name into the tax name does
        // not fire while the form is filled.
        _sincronizarNombreFiscalNuevoCliente = false;

        CodigoCliente = codigoFila;
        FijarCodigoClienteContextoDocumentos(CodigoCliente);
        // The base record pointer follows the row so record navigation starts from this customer.
        SincronizarIndiceRegistroBasePorCodigo(CodigoCliente);
        NombreCliente = FirstValue(row, "Nombre");

        // Hasta ahora la ficha se quedaba con el nombre fiscal anterior al abrir un cliente de la
        // lista, y el texto del botón Alta cambiaba pero no lo que se guardaba.
        NombreFiscal = FirstValue(row, "NombreFiscal", "Nombre");

        Nif = FirstValue(row, "NIF", "CIF");

        TipoNif = FirstValue(row, "TipoNif");

        Telefono = FirstValue(row, "Telefono", "Teléfono");

        Fax = FirstValue(row, "FAX", "Fax");

        Email = FirstValue(row, "Mail", "eMail", "Email");

        // Dejamos marca de si la fila ya traía `mailEnvio` o no; si no lo trae,
        // el de envío se muestra con el correo común.
        _laFilaTraeMailEnvio = row.Values.ContainsKey("mailEnvio");
        // Falls back to the general email when the row has no delivery email column, for example
        // mailEnvio missing gives the Mail value.
        EmailEnvio = FirstValue(row, "mailEnvio", "Mail", "eMail", "Email");

        Web = FirstValue(row, "Web");
        PersonaContacto = FirstValue(row, "PersonaContacto");
        CargoContacto = FirstValue(row, "CargoContacto");
        Observaciones = FirstValue(row, "Observaciones");

        FechaBaja = FirstValue(row, "FechaBaja");

        CodDireccion = FirstValue(row, "CodDireccion");
        CodDireccionEnvio = FirstValue(row, "CodDireccionEnvio");

        CodZona = FirstValue(row, "CodZona");
        CentroCosteDefecto = FirstValue(row, "CentroCosteDefecto");
        CodGrupo = FirstValue(row, "CodGrupo");
        TipoTarifa = SolvaDor.Shared.Clientes.ReglasTarifaDeCliente.LaQueSeEnsena(FirstValue(row, "TipoTarifa"));

        DescuentoEnLinea = FirstValue(row, "DescuentoEnLinea");
        DescuentoComercial = FirstValue(row, "DescuentoComercial");
        DescuentoPP = FirstValue(row, "DescuentoPP");

        CodFormaPago = FirstValue(row, "CodFormaPago");
        CodTipoPago = FirstValue(row, "CodTipoPago");
        Dia1Pago = FirstValue(row, "Dia1Pago");
        Dia2Pago = FirstValue(row, "Dia2Pago");

        CodMoneda = FirstValue(row, "CodMoneda");

        Riesgo = FirstValue(row, "Riesgo");
        CodRepresentante = FirstValue(row, "CodRepresentante");

        CodAgenciaTransporte = FirstValue(row, "CodAgenciaTransporte");
        CodIva = FirstValue(row, "CodIva");
        Contrapartida = FirstValue(row, "Contrapartida");
        CodCuentaBancaria = FirstValue(row, "CodCuentaBancaria");

        // El BIC y el IBAN no están en la FICHA del cliente, están en la
        // cuenta bancaria (ClientesBancos) que usa como principal.
        // ResolverDatosCuentaBancariaPrincipal los rellena al final.
        Bic = "";
        // Cleared here so a failed or empty bank lookup cannot leave the previous customer's data.
        Iban = "";

        Modolva = ToBool(FirstValue(row, "Modolva", "ModoIva"));
        ReEquivalencia = ToBool(FirstValue(row, "ReEquivalencia"));
        PuntoVerde = ToBool(FirstValue(row, "PuntoVerde"));
        AlbaranInverso = ToBool(FirstValue(row, "Albaran_Inverso", "AlbaranInverso"));
        SujetoPasivo = ToBool(FirstValue(row, "SujetoPasivo"));
        Comunitario = ToBool(FirstValue(row, "Comunitario"));
        ExtraComunitario = ToBool(FirstValue(row, "ExtraComunitario"));
        TerritorioSinIva = ToBool(FirstValue(row, "TerritorioSinIva"));
        CriterioCaja = ToBool(FirstValue(row, "CriterioCaja"));
        ImpresoRiesgo = ToBool(FirstValue(row, "ImpresoRiesgo"));
        BloquearPorRiesgo = ToBool(FirstValue(row, "BloquearPorRiesgo"));
        BloqueoPreventivo = ToBool(FirstValue(row, "BloqueoPreventivo"));
        UsaIrpf = ToBool(FirstValue(row, "IRPF", "Irpf", "AplicarIRPF"));
        PorcentajeIrpf = FirstValue(row, "PorcentajeIRPF", "PorcentajeIrpf", "IRPFPct", "PctIRPF");
        DadoDeBaja = ToBool(FirstValue(row, "DadoDeBaja"));

        NumCopiasFactura = FirstValue(row, "NumCopiasFra");
        NumCopiasAlbaran = FirstValue(row, "NumCopiasAlb");
        NumCopiasAlbaranSinValor = FirstValue(row, "NumCopiasAlbSV");
        NumDocPresupuesto = FirstValue(row, "NumDocPresupuesto");
        NumDocPedido = FirstValue(row, "NumDocPedido");
        NumDocAlbaran = FirstValue(row, "NumDocAlbaran");
        NumDocFactura = FirstValue(row, "NumDocFactura");
        SuProveedor = FirstValue(row, "SuCodProveedor");
        Horario = FirstValue(row, "Horario");
        SeccionDefecto = FirstValue(row, "SeccionDefecto");
        AlmacenDefecto = FirstValue(row, "AlmacenDefecto");

        RetencionGarantia = ToBool(FirstValue(row, "RetencionGarantia"));
        PorcentajeRetenGarantia = FirstValue(row, "PorCientoRetenGarantia");

        Observaciones1 = FirstValue(row, "Observaciones1");

        // La referencia de mandato va por `ReferenciaMandato` y, si está en
        // blanco, se usa el código del cliente.
        var refMandato = FirstValue(row, "ReferenciaMandato");
        // For example a blank ReferenciaMandato on customer 000123 gives mandate reference 000123.
        RefMandato = string.IsNullOrWhiteSpace(refMandato) ? CodigoCliente : refMandato.Trim();

        InicioVacaciones = FirstValue(row, "FechaInicioVac");
        FinVacaciones = FirstValue(row, "FechaFinVac");

        // Must run after CodCuentaBancaria and CodigoCliente are set, since it reads both.
        ResolverDatosCuentaBancariaPrincipal();

        PersonaFisica = ToBool(FirstValue(row, "PersonaFisica"));
        // Legal person is always the opposite of the natural-person flag read from the row.
        PersonaJuridica = !PersonaFisica;
        Apellidos = FirstValue(row, "Apellidos");

        // Se muestran tal como vienen, sin pasarlos a mayúsculas.
        NombrePersonaFisica = FirstValue(row, "NombrePersonaFisica");

        // Sólo cuenta lo que el usuario escriba en los campos después de
        // abrir el cliente; lo que dejamos al preparar la ficha no cuenta, y el trabajo de
        // documentos sigue el nombre de la ficha mientras no se hayan tocado ambos.
        _nombrePersonaFisicaModificadoManualmente = false;

        OficinaContable = FirstValue(row, "OficinaContable");
        OrganoGestor = FirstValue(row, "OrganoGestor");
        UnidadTramitadora = FirstValue(row, "UnidadTramitadora");

        // Principal address first: the delivery address copies its fields when both codes match.
        ResolverDireccionPrincipal();
        // El de envío se vuelve a resolver porque antes, si venía en blanco, motraba la principal.
        ResolverDireccionEnvio();
        ResolverDescripcionesLookups();
        PedirElRiesgoUsado();

        // Stored last, so a load that throws part way is not marked as done and is tried again
        // next time.
        _clienteCompletoCargadoParaCodigo = CodigoCliente;
    }

    private void ResolverDatosCuentaBancariaPrincipal()
    {
        Bic = "";
        Iban = "";
        FechaFirma = "";

        // Without customer or account code the three fields stay blank and no query runs.
        if (string.IsNullOrWhiteSpace(CodigoCliente) || string.IsNullOrWhiteSpace(CodCuentaBancaria))
        {
            return;
        }

        try
        {
            var datos = _clienteRepository.ObtenerDatosCuentaBancariaCliente(CodigoCliente, CodCuentaBancaria);
            // Each value is set only when not blank, leaving the emptied default otherwise.
            if (!string.IsNullOrWhiteSpace(datos.Item1))
            {
                Bic = datos.Item1;
            }

            if (!string.IsNullOrWhiteSpace(datos.Item2))
            {
                Iban = datos.Item2;
            }

            if (!string.IsNullOrWhiteSpace(datos.Item3))
            {
                FechaFirma = datos.Item3;
            }
        }
        catch (Exception)
        {
            // Si la consulta falla no rompemos el cliente entero; estos datos son auxiliares y el usuario
            // ya ve la cuenta principal por su código.
        }
    }

    private void ResolverDireccionPrincipal()
    {
        var sw = Stopwatch.StartNew();
        Destinatario = "";
        Direccion = "";
        CodPostal = "";
        Poblacion = "";
        CodProvincia = "";
        Provincia = "";
        CodPais = "";
        Pais = "";

        // Without both codes the address fields stay empty and no query runs.
        if (string.IsNullOrWhiteSpace(CodigoCliente) || string.IsNullOrWhiteSpace(CodDireccion))
        {
            return;
        }

        try
        {
            var data = _clienteRepository.ObtenerDireccionCliente(CodigoCliente, CodDireccion);
            if (data.Count == 0)
            {
                return;
            }

            Destinatario = FirstValue(data, "Destinatario");
            Direccion = FirstValue(data, "Direccion", "Dirección");
            CodPostal = FirstValue(data, "CodPostal");
            CodPais = FirstValue(data, "CodPais");
            // The address phone only fills a blank form phone; a phone from the customer row is
            // kept.
            Telefono = string.IsNullOrWhiteSpace(Telefono) ? FirstValue(data, "Telefono") : Telefono;
            // Town, province and country are worked out from the postal code and country just
            // read.
            ResolverCodigoPostalYProvincia();
        }
        catch
        {
            // Si falla la consulta se deja la dirección vacía para no romper la ficha.
        }
        finally
        {
            sw.Stop();
        }
    }

    public void ResolverDireccionEnvio()
    {
        DestinatarioEnvio = "";
        DireccionEnvio = "";
        CodPostalEnvio = "";
        PoblacionEnvio = "";
        ProvinciaEnvio = "";
        CodPaisEnvio = "";

        if (string.IsNullOrWhiteSpace(CodigoCliente) || string.IsNullOrWhiteSpace(CodDireccionEnvio))
        {
            return;
        }

        // Outside edit mode, equal codes reuse the principal address already loaded, without a
        // second query; in edit mode it is read again because the principal fields may be stale.
        if (!IsEnEdicion &&
            string.Equals(CodDireccionEnvio.Trim(), CodDireccion.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            DestinatarioEnvio = Destinatario;
            DireccionEnvio = Direccion;
            CodPostalEnvio = CodPostal;
            PoblacionEnvio = Poblacion;
            ProvinciaEnvio = Provincia;
            CodPaisEnvio = CodPais;
            return;
        }

        try
        {
            var data = _clienteRepository.ObtenerDireccionCliente(CodigoCliente, CodDireccionEnvio.Trim());
            if (data.Count == 0)
            {
                return;
            }

            DestinatarioEnvio = FirstValue(data, "Destinatario");
            DireccionEnvio = FirstValue(data, "Direccion", "Dirección");
            CodPostalEnvio = FirstValue(data, "CodPostal");
            CodPaisEnvio = FirstValue(data, "CodPais");

            // Uses the shared postal-code lookup; the province code is not kept for the delivery
            // address.
            var containing = DatosDelCodigoPostal(CodPostalEnvio);
            PoblacionEnvio = containing.poblacion;
            ProvinciaEnvio = containing.provincia;
        }
        catch
        {
            // Igual que la dirección principal: si la consulta falla se deja la ficha editable y
            // vacía, sin bloquear al usuario.
        }
    }

    /// <summary>
    /// Da poblacion, código de provincia y nombre de provincia que miran en Codigos Postales por un código postal.
    /// En blanco cuando el código no está en la tabla.
    /// Es el mismo cálculo que usan la dirección principal y la de envío.
    /// </summary>
    private (string poblacion, string codProvincia, string provincia) DatosDelCodigoPostal(string? codPostal)
    {
        // A blank postal code makes no query and gives three empty strings; only the first
        // matching postal row is used.
        var postal = string.IsNullOrWhiteSpace(codPostal)
            ? null
            : _lookupRepository.ObtenerRegistrosFiltrados("CodigosPostales", "CodPostal", codPostal).FirstOrDefault();

        var codProvincia = postal?.GetString("CodProvincia") ?? "";
        // The province name is looked up only when a province code was found.
        var provincia = string.IsNullOrWhiteSpace(codProvincia)
            ? ""
            : _lookupRepository.ObtenerDescripcionPorCodigo("Provincias", "CodProvincia", codProvincia, "Provincia") ?? "";

        return (postal?.GetString("Ciudad") ?? "", codProvincia, provincia);
    }

    /// <summary>
    /// Deja poblacion, código de provincia, nombre de provincia y país según el código postal del cliente.
    /// </summary>
    private void ResolverCodigoPostalYProvincia()
    {
        try
        {
            var containing = DatosDelCodigoPostal(CodPostal);
            Poblacion = containing.poblacion;
            CodProvincia = containing.codProvincia;
            Provincia = containing.provincia;

            // Only ES is turned into a name; any other code is shown as is, for example FR stays
            // FR.
            Pais = string.IsNullOrWhiteSpace(CodPais)
                ? ""
                : CodPais.Equals("ES", StringComparison.OrdinalIgnoreCase)
                    ? "España"
                    : CodPais;
        }
        catch
        {
            // Si la provincia no resuelve no rompemos la ficha del cliente.
        }
    }

    /// <summary>
    /// Only the three descriptions this tab shows are resolved, each through the cache.
    /// </summary>
    private void ResolverDescripcionesLookups()
    {
        var sw = Stopwatch.StartNew();
        try
        {
            // La ficha sólo necesita pocas descripciones. Antes aquí se llenaban todas las
            // tablas auxiliares del módulo y se bajaban comboboxes que esta pestaña no usa.
            // Con catálogos reales eso significa decenas o cientos de miles de filas antes
            // de poder pintar; el cliente seleccionado aparecía vacío o tardaba siglos.
            DescripcionMoneda = ObtenerDescripcionLookupCacheada("Monedas", "CodMoneda", CodMoneda, "Moneda");
            DescripcionIva = ObtenerDescripcionLookupCacheada("Ivas", "CodIva", CodIva, "Descripcion");
            DescripcionRepresentante = ObtenerDescripcionLookupCacheada("Representantes", "CodRepresentante", CodRepresentante, "Nombre");
        }
        catch
        {
            // El cliente ya está pintado; una descripción auxiliar no debe tumbar el módulo.
        }
        finally
        {
            sw.Stop();
        }
    }

    private string ObtenerDescripcionLookupCacheada(string tableName, string keyField, string keyValue, string descriptionField)
    {
        if (string.IsNullOrWhiteSpace(keyValue))
        {
            return string.Empty;
        }

        // The key joins table, field, trimmed code and description field with '|', for example
        // Monedas|CodMoneda|EUR|Moneda.
        var claveCache = tableName + "|" + keyField + "|" + keyValue.Trim() + "|" + descriptionField;
        if (_lookupDescripcionCache.TryGetValue(claveCache, out var descripcion))
        {
            return descripcion;
        }

        // The lookup itself gets the untrimmed code, although the key uses the trimmed one.
        descripcion = _lookupRepository.ObtenerDescripcionPorCodigo(tableName, keyField, keyValue, descriptionField);
        // Misses are cached as empty strings, so an unknown code is not queried again for the life
        // of the view model.
        _lookupDescripcionCache[claveCache] = descripcion ?? string.Empty;
        return descripcion ?? string.Empty;
    }
}
