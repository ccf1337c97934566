/*
 * Handles editing of a client record: entering edit or new mode, checking the data before a save,
 * writing it through the client repository, and reselecting the saved client after the grid
 * reloads. `_codClienteOriginal` is the shared state that ties these together: blank means the
 * next save inserts, and a code means it updates that client. Used risk is computed on a worker
 * thread and posted back to the UI thread, where a request counter drops answers that belong to an
 * earlier client. Code properties look up their descriptions through a reentrancy-guarded
 * resolver. The client's document list is filtered per column, and its totals are recomputed from
 * what remains visible.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SolvaDor.Shared.Datos;
using SolvaDor.Shared.Models;
using SolvaDor.Modules.Clientes.Models;
using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Threading;
using SolvaDor.Shared.ViewModels;
using SolvaDor.Modules.Clientes.Repositories;
using SolvaDor.Shared.I18n;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Clientes.ViewModels;

public partial class ClientesViewModel : RegistroViewModelBase<SolvaDor.Modules.Clientes.Models.Cliente>
{
    // ===== Riesgo usado, desglosado y calculado en segundo plano =====
    //
    // El avisador del cliente calcula el riesgo usado, y para eso recorre albaranes y recibos.
    // Si se calcula al entrar ("al pintar"), la consulta se cuela dentro del momento en que se
    // está pintando la ficha del cliente, y pintar algo que lanza consultas es un atasco tonto.
    // Por eso se calcula en segundo plano y se pinta cuando llega la respuesta.
    private void PedirElRiesgoUsado()
    {
        // Cada pedida lleva su número. Si el cliente cambia mientras está calculando, la respuesta
        // vieja no se pinta encima de la del cliente nuevo.
        int miVez = ++_vezDelRiesgo;
        // The code is captured now so the worker thread and the painter both compare against the
        // client that was shown when the request started.
        string suCliente = CodigoCliente ?? "";

        // With no client there is nothing to query, so the request ends here with a zero figure
        // and no breakdown.
        if (string.IsNullOrWhiteSpace(suCliente))
        {
            RiesgoUsado = "0,00";
            DesgloseRiesgoUsado = "";
            return;
        }

        // The placeholder text stays visible until PintarElRiesgo replaces it with the figures or
        // an error message.
        RiesgoUsado = LanguageService.T("Clientes.Riesgo.Calculando", "calculando…");
        DesgloseRiesgoUsado = "";

        // The task is fire-and-forget. Every outcome, including a failure, is posted back to the
        // UI thread, so bound properties are only set from there.
        _ = Task.Run(() =>
        {
            try
            {
                // This repository call is the slow part. It runs off the UI thread and must not
                // touch view-model properties directly.
                var usado = _riesgoDocumentoRepository.CalcularRiesgoUsadoDesglosado(suCliente);
                Dispatcher.UIThread.Post(() => PintarElRiesgo(miVez, suCliente, usado, null));
            }
            catch (Exception ex)
            {
                // The exception itself is handed to PintarElRiesgo, which shows a translated
                // message instead of the error text.
                Dispatcher.UIThread.Post(() => PintarElRiesgo(miVez, suCliente, null, ex));
            }
        });
    }

    /// <summary>
    /// Runs on the UI thread. For example, if a request for client A gets turn 5 and the user then
    /// moves to client B (turn 6), A's answer arrives carrying 5 and is dropped by the first check.
    /// </summary>
    private void PintarElRiesgo(int miVez, string suCliente, RiesgoUsadoCliente? usado, Exception? fallo)
    {
        // Por si entre medias se cambió de cliente.
        if (miVez != _vezDelRiesgo)
            return;
        // This second guard compares the trimmed codes case-insensitively, so a stale answer is
        // discarded even if the turn numbers match.
        if (!string.Equals((CodigoCliente ?? "").Trim(), suCliente.Trim(), StringComparison.OrdinalIgnoreCase))
            return;

        if (fallo is not null)
        {
            // On failure the total shows zero, and the breakdown line carries the explanation
            // instead of figures.
            RiesgoUsado = "0,00";
            DesgloseRiesgoUsado = LanguageService.T("Clientes.Riesgo.NoSePudoCalcular",
                "No se ha podido calcular el riesgo usado de este cliente.");
            return;
        }

        // A null result without an error is shown as all-zero figures.
        var cifras = usado ?? RiesgoUsadoCliente.Cero;
        // Totals use N2 in the current culture, so 1234.5 shows as "1.234,50" under a Spanish
        // culture.
        RiesgoUsado = cifras.Total.ToString("N2", CultureInfo.CurrentCulture);
        DesgloseRiesgoUsado = string.Format(
            CultureInfo.CurrentCulture,
            LanguageService.T("Clientes.Riesgo.Desglose",
                "Pedidos pendientes {0} + albaranes sin facturar {1} + recibos pendientes {2}"),
            cifras.PedidosPendientes.ToString("N2", CultureInfo.CurrentCulture),
            cifras.AlbaranesSinFacturar.ToString("N2", CultureInfo.CurrentCulture),
            cifras.RecibosPendientes.ToString("N2", CultureInfo.CurrentCulture));
    }
    /// <summary>
    /// Without a client code there is nothing to edit, so edit mode is not entered.
    /// </summary>
    protected override void ModificarRegistro()
    {
        if (string.IsNullOrWhiteSpace(CodigoCliente))
            return;

        // Remembering the code here makes the later AceptarEdicion take the update path, keyed by
        // this original code.
        _codClienteOriginal = CodigoCliente;
        IsEnEdicion = true;
    }

    protected override void NuevoRegistro()
    {
        // A blank original code is what makes AceptarEdicion insert instead of update.
        _codClienteOriginal = "";
        // Clearing this marker ensures the next full load of a client record is not skipped as
        // already loaded.
        _clienteCompletoCargadoParaCodigo = "";

        LimpiarPantalla();
        // The repository proposes the next free code for the given prefix. This has to happen
        // after LimpiarPantalla so the cleared screen does not blank it again.
        CodigoCliente = _clienteRepository.ObtenerSiguienteCodigoCliente("43");
        // The mandate reference starts out equal to the new client code.
        RefMandato = CodigoCliente;
        // This flag is only set for new clients. Saving or cancelling turns it off again.
        _sincronizarNombreFiscalNuevoCliente = true;
        IsEnEdicion = true;
        NuevoClienteIniciado?.Invoke(this, EventArgs.Empty);
    }


    // Antes de escribir el cliente, mira si sus datos bastan para una factura española.
    //
    // No bloquea: se avisa y decides tú. Lo que te avisa:
    //
    //   - Los problemas fiscales del destinatario (NIF, nombre fiscal, país...) que
    //     detecta DestinatarioFactura.
    //   - Que un cliente ya guardado no tenga ninguna dirección: sus facturas saldrían sin
    //     domicilio del destinatario, y eso no cumple el 6.1.f.
    //
    // No corta el guardado: un borrador con el NIF a medias hay que poder guardarlo, que
    // exigirlo completo te obligaría a guardar con datos falsos.
    protected override async Task<bool> ConfirmarAntesDeGuardarAsync()
    {
        // An empty code skips every warning. AceptarEdicion then rejects the save with its own
        // error.
        string codigo = (CodigoCliente ?? "").Trim();
        if (codigo.Length == 0)
            return true;

        // El cliente comodín es de TODOS: no lo inspeccionas.
        string comodin = (SolvaDor.Shared.Context.SolvaDorRuntimeContext.Opciones.CodCliVarios ?? "").Trim();
        // The comparison against the configured catch-all client is case-insensitive and ignores
        // surrounding spaces.
        if (comodin.Length > 0 && string.Equals(codigo, comodin, StringComparison.OrdinalIgnoreCase))
            return true;

        var avisos = new List<string>();

        // Las comprobaciones fiscales del destinatario viven en un único sitio y se aplican
        // igual dondequiera que se revise un destinatario.
        try
        {
            // The fiscal check receives the on-screen values in a case-insensitive dictionary, not
            // the stored record, so unsaved edits are what get checked.
            var cliente = SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu.DestinatarioFactura.DesdeFicha(
                new System.Collections.Generic.Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
                {
                    ["NombreFiscal"]    = NombreFiscal,
                    ["Nombre"]          = NombreCliente,
                    ["NIF"]             = Nif,
                    ["CodPais"]         = CodPais,
                    ["Pais"]            = Pais,
                    ["Comunitario"]     = Comunitario,
                    ["ExtraComunitario"] = ExtraComunitario,
                    ["TerritorioSinIva"] = TerritorioSinIva,
                });
            // Only the first element of the returned tuple, the list of warning texts, is used
            // here.
            var dudas =
                SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu.DestinatarioFactura.Problemas(
                    cliente,
                    DateTime.Today,
                    120,
                    SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu.VerifactuQr.EsNifValido).Item1;
            // Any exception thrown while building or checking the recipient is swallowed below, so
            // these warnings are simply left out.
            avisos.AddRange(dudas);
        }
        catch (Exception)
        {
            // Una cifra rara no tumba el guardado; los avisos de abajo siguen.
        }

        // Sin dirección dada de alta, sus facturas saldrán sin domicilio del destinatario.
        // Solo se avisa entre los que ya tienen ficha guardada: en uno nuevo es lo normal.
        bool esNuevo = string.IsNullOrWhiteSpace(_codClienteOriginal);
        // When the lookup fails, this is treated as "has addresses" so that no warning is shown.
        bool tienedirecciones = false;
        try
        {
            // The address repository is created on the spot and queried by the trimmed code. Any
            // address at all counts.
            tienedirecciones = new SolvaDor.Modules.Clientes.Repositories.AccessDireccionClienteRepository()
                .ObtenerPorCliente(codigo).Count > 0;
        }
        catch (Exception)
        {
            tienedirecciones = true;   // si no se pudo mirar, no se asusta
        }
        // New clients are never warned about missing addresses, because they normally have none
        // before their first save.
        if (!tienedirecciones && !esNuevo)
        {
            avisos.Add("No tiene ninguna dirección dada de alta. Sus facturas saldrán sin "
                + "domicilio del destinatario, y eso no cumple el artículo 6.1.f del Reglamento "
                + "de Facturación. Se crea con el botón «↗» que hay al lado de Dirección.");
        }

        // With no warnings the save goes ahead without showing a dialog.
        if (avisos.Count == 0)
            return true;

        // Each warning becomes a bullet, with blank lines between them, framed by a question.
        string texto = "Este cliente se puede guardar, pero tal como está:\n\n" +
            string.Join("\n\n", avisos.Select(a => "  •  " + a)) +
            "\n\n¿Lo guardas de todas formas?";

        // With no active window to own the dialog, the save simply proceeds. Otherwise the user's
        // choice decides whether it goes ahead.
        var owner = DialogService.VentanaActiva();
        return owner is null
            ? true
            : await DialogService.PreguntarSiNoAsync(owner,
                avisos.Count == 1
                    ? "Revisa este dato del cliente"
                    : $"Revisa estos {avisos.Count} datos del cliente",
                texto,
                "Guardar de todas formas",
                "Volver a la ficha");
    }

    /// <summary>
    /// Every check runs before the first repository write, so a rejected save leaves the database
    /// untouched. Errors reach the caller as InvalidOperationException.
    /// </summary>
    protected override void AceptarEdicion()
    {
        string codigoCliente = CodigoCliente?.Trim() ?? string.Empty;

        if (string.IsNullOrWhiteSpace(codigoCliente))
            throw new InvalidOperationException("No se puede guardar: el código del cliente está vacío.");

        // Las vacaciones del tercero se escriben como día/mes y van completas o no van:
        // un inicio sin fin no dice nada útil. Se comprueba antes de tocar la base de datos.
        if (!ReglasVacacionesDelTercero.ElPeriodoEsValido(InicioVacaciones, FinVacaciones))
            throw new InvalidOperationException(
                LanguageService.T("Clientes.Vacaciones.NoValen",
                    "Las vacaciones se escriben como día/mes, por ejemplo 01/08 y 31/08, y van las dos o ninguna."));

        // Insert or update is chosen by the remembered original code, not by whether the current
        // code exists in the database.
        if (string.IsNullOrWhiteSpace(_codClienteOriginal))
        {
            // Only a newly inserted client triggers the sub-account notice just below.
            _clienteRepository.InsertarClienteBasico(
                codigoCliente,
                NombreCliente,
                Nif,
                Telefono,
                Fax,
                Email,
                Web,
                PersonaContacto,
                CargoContacto,
                Observaciones,
                CodDireccion,
                CodDireccionEnvio,
                CodZona,
                CodGrupo,
                TipoTarifa,
                DescuentoEnLinea,
                DescuentoComercial,
                DescuentoPP,
                CodFormaPago,
                CodTipoPago,
                Dia1Pago,
                Dia2Pago,
                CodMoneda,
                Riesgo,
                CodRepresentante,
                CodAgenciaTransporte,
                CodIva,
                Contrapartida,
                CodCuentaBancaria,
                Modolva,
                ReEquivalencia,
                PuntoVerde,
                AlbaranInverso,
                SujetoPasivo,
                Comunitario,
                RetencionGarantia,
                PorcentajeRetenGarantia,
                Observaciones1,
                FechaBaja,
                TipoNif,
                DadoDeBaja,
                CentroCosteDefecto,
                EmailEnvio);

            // Al tercero nuevo se le avisa de lo que pasa con su subcuenta contable.
            AvisarDeLaSubcuentaDelTercero(codigoCliente, NombreCliente);
        }
        else
        {
            // The update locates the row by the original code. The send email is passed only when
            // the loaded row carried that column; otherwise null goes in its place.
            _clienteRepository.ActualizarClienteBasico(
                _codClienteOriginal,
                NombreCliente,
                Nif,
                Telefono,
                Fax,
                Email,
                Web,
                PersonaContacto,
                CargoContacto,
                Observaciones,
                CodDireccion,
                CodDireccionEnvio,
                CodZona,
                CodGrupo,
                TipoTarifa,
                DescuentoEnLinea,
                DescuentoComercial,
                DescuentoPP,
                CodFormaPago,
                CodTipoPago,
                Dia1Pago,
                Dia2Pago,
                CodMoneda,
                Riesgo,
                CodRepresentante,
                CodAgenciaTransporte,
                CodIva,
                Contrapartida,
                CodCuentaBancaria,
                Modolva,
                ReEquivalencia,
                PuntoVerde,
                AlbaranInverso,
                SujetoPasivo,
                Comunitario,
                RetencionGarantia,
                PorcentajeRetenGarantia,
                Observaciones1,
                FechaBaja,
                TipoNif,
                DadoDeBaja,
                CentroCosteDefecto,
                _laFilaTraeMailEnvio ? EmailEnvio : null);
        }

        // This write and the next one are keyed by the trimmed current code and run for both
        // inserts and updates.
        _clienteRepository.GuardarDatosAdicionalesCliente(
            codigoCliente,
            NombreFiscal,
            PersonaFisica,
            Apellidos,
            NombrePersonaFisica,
            OficinaContable,
            OrganoGestor,
            UnidadTramitadora);

        // Holiday dates are converted to their stored form, which ElPeriodoEsValido has already
        // checked above.
        _clienteRepository.GuardarOtrosDatosCliente(
            codigoCliente,
            Modolva,
            Comunitario,
            ExtraComunitario,
            SujetoPasivo,
            PuntoVerde,
            ReEquivalencia,
            AlbaranInverso,
            CriterioCaja,
            RetencionGarantia,
            PorcentajeRetenGarantia,
            NumCopiasFactura,
            NumCopiasAlbaran,
            NumCopiasAlbaranSinValor,
            NumDocPresupuesto,
            NumDocPedido,
            NumDocAlbaran,
            NumDocFactura,
            SuProveedor,
            Horario,
            SeccionDefecto,
            AlmacenDefecto,
            ImpresoRiesgo,
            UsaIrpf,
            PorcentajeIrpf,
            TerritorioSinIva,
            BloquearPorRiesgo,
            BloqueoPreventivo,
            ReglasVacacionesDelTercero.ComoSeGuarda(InicioVacaciones),
            ReglasVacacionesDelTercero.ComoSeGuarda(FinVacaciones),
            RefMandato ?? "");

        // Edit mode ends before the reload, so the refreshed screen is shown read-only.
        _sincronizarNombreFiscalNuevoCliente = false;
        IsEnEdicion = false;

        // Si se guarda de baja y no se muestran los de baja, el cliente sale de la lista:
        // entonces se selecciona el que tenía detrás, no el que toca por orden.
        string? codigoDeBajaARecordar = DadoDeBaja && !MostrarDeBaja
            ? ElCodigoDeDetras(codigoCliente) : null;

        RefrescarRegistros();
        SeleccionarClientePorCodigo(codigoDeBajaARecordar ?? codigoCliente);
        // From here on, another save of the same client updates it.
        _codClienteOriginal = codigoCliente;
    }

    /// <summary>
    /// A code that matches no row leaves the current selection as it was.
    /// </summary>
    private void SeleccionarClientePorCodigo(string codigo)
    {
        // Rows may name the code column CodCliente, CodigoCliente or Cliente. A match in any of
        // them counts, compared case-insensitively.
        var registro = ClienteGridRows.FirstOrDefault(fila =>
            string.Equals(fila.GetString("CodCliente"), codigo, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(fila.GetString("CodigoCliente"), codigo, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(fila.GetString("Cliente"), codigo, StringComparison.OrdinalIgnoreCase));

        if (registro is not null)
        {
            // The base class index is synced before the grid selection changes, so navigation and
            // the grid point at the same record.
            SincronizarIndiceRegistroBasePorCodigo(codigo);
            ClienteGridSeleccionado = registro;
            CargarClienteCompletoDesdeFila(registro);
        }
    }

    protected override void CancelarEdicion()
    {
        // Turning this off stops the name sync meant for new clients from acting after the cancel.
        _sincronizarNombreFiscalNuevoCliente = false;
        IsEnEdicion = false;
        // Volver a cargar desde el repositorio aunque el código sea el mismo: si se entró en edición,
        // editó y se cancela, el grid / cliente completo puede seguir mostrando los cambios no guardados.
        _clienteCompletoCargadoParaCodigo = "";
        MostrarRegistroActual();
    }

    protected override void RefrescarRegistros()
    {
        _clienteCompletoCargadoParaCodigo = "";
        // The base class records are rebuilt from the freshly loaded grid rows, so both views list
        // the same clients in the same order.
        CargarGridClientesCompleta();

        CargarRegistros(ClienteGridRows.Select(row => new SolvaDor.Modules.Clientes.Models.Cliente
        {
            Codigo = FirstValue(row, "CodCliente", "CodigoCliente", "Cliente"),
            Nombre = FirstValue(row, "Nombre", "NombreFiscal")
        }).ToList());
    }

    /// <summary>
    /// Field order wins over row order, and keys match case-insensitively. For example, a row with
    /// CodCliente "" and CodigoCliente "C7" yields "C7", because blank values are skipped.
    /// </summary>
    private static string FirstValue(Dictionary<string, object?> row, params string[] fieldNames)
    {
        foreach (var fieldName in fieldNames)
        {
            foreach (var item in row)
            {
                if (item.Key.Equals(fieldName, StringComparison.OrdinalIgnoreCase))
                {
                    var value = item.Value?.ToString() ?? string.Empty;
                    if (!string.IsNullOrWhiteSpace(value))
                        return value;
                }
            }
        }

        // An empty string, never null, is returned when no field has a value.
        return "";
    }

    /// <summary>
    /// Same lookup as above, but it reads each name through the row's own GetString.
    /// </summary>
    private static string FirstValue(LookupRow row, params string[] fieldNames)
    {
        foreach (var fieldName in fieldNames)
        {
            var value = row.GetString(fieldName);
            if (!string.IsNullOrWhiteSpace(value))
                return value;
        }

        return "";
    }

    /// <summary>
    /// Accepts "true", "sí" and "si" in any case, plus "1" and "-1". Anything else, such as "0",
    /// "no" or blank, is false.
    /// </summary>
    private static bool ToBool(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return false;

        return value.Equals("true", StringComparison.OrdinalIgnoreCase)
            || value.Equals("sí", StringComparison.OrdinalIgnoreCase)
            || value.Equals("si", StringComparison.OrdinalIgnoreCase)
            || value.Equals("1")
            || value.Equals("-1");
    }

    // ===== Descripciones reactivas generales =====

    public string DescripcionTipoPago
    {
        get => descripcionTipoPago;
        set => SetProperty(ref descripcionTipoPago, value);
    }

    public string DescripcionAgenciaTransporte
    {
        get => descripcionAgenciaTransporte;
        set => SetProperty(ref descripcionAgenciaTransporte, value);
    }

    public string DescripcionZona
    {
        get => descripcionZona;
        set => SetProperty(ref descripcionZona, value);
    }

    public string CentroCosteDefecto
    {
        get => centroCosteDefecto;
        set
        {
            // The description is looked up again only when SetProperty reports a real change.
            // Assigning the same code does not query the table.
            if (SetProperty(ref centroCosteDefecto, value))
                DescripcionCentroCosteDefecto = ResolverDescripcion(value, "CentrosCoste", "CodCentroCoste", "Descripcion");
        }
    }

    public string DescripcionCentroCosteDefecto
    {
        get => descripcionCentroCosteDefecto;
        set => SetProperty(ref descripcionCentroCosteDefecto, value);
    }

    public string CodPropio1
    {
        get => codPropio1;
        set
        {
            // The same pattern is used for each coded field below: a changed code refreshes its
            // description from the named table, key column and description column.
            if (SetProperty(ref codPropio1, value))
                DescripcionPropio1 = ResolverDescripcion(value, "ClientesPropios1", "CodPropio1", "Descripcion");
        }
    }

    public string DescripcionPropio1
    {
        get => descripcionPropio1;
        set => SetProperty(ref descripcionPropio1, value);
    }

    public string CodPropio2
    {
        get => codPropio2;
        set
        {
            if (SetProperty(ref codPropio2, value))
                DescripcionPropio2 = ResolverDescripcion(value, "ClientesPropios2", "CodPropio2", "Descripcion");
        }
    }

    public string DescripcionPropio2
    {
        get => descripcionPropio2;
        set => SetProperty(ref descripcionPropio2, value);
    }

    public string CodPropio3
    {
        get => codPropio3;
        set
        {
            if (SetProperty(ref codPropio3, value))
                DescripcionPropio3 = ResolverDescripcion(value, "ClientesPropios3", "CodPropio3", "Descripcion");
        }
    }

    public string DescripcionPropio3
    {
        get => descripcionPropio3;
        set => SetProperty(ref descripcionPropio3, value);
    }

    public string CodCondEntrega
    {
        get => codCondEntrega;
        set
        {
            if (SetProperty(ref codCondEntrega, value))
                DescripcionCondEntrega = ResolverDescripcion(value, "IntrastatCondEntrega", "CodCondEntrega", "Descripcion");
        }
    }

    public string DescripcionCondEntrega
    {
        get => descripcionCondEntrega;
        set => SetProperty(ref descripcionCondEntrega, value);
    }

    public string CodNaturalezaTrans
    {
        get => codNaturalezaTrans;
        set
        {
            if (SetProperty(ref codNaturalezaTrans, value))
                DescripcionNaturalezaTrans = ResolverDescripcion(value, "IntNaturalezaTrans", "Codigo", "Descripcion");
        }
    }

    public string DescripcionNaturalezaTrans
    {
        get => descripcionNaturalezaTrans;
        set => SetProperty(ref descripcionNaturalezaTrans, value);
    }

    public string CodModoTransporte
    {
        get => codModoTransporte;
        set
        {
            if (SetProperty(ref codModoTransporte, value))
                DescripcionModoTransporte = ResolverDescripcion(value, "IntrastatModosTransportes", "CodModoTransporte", "Descripcion");
        }
    }

    public string DescripcionModoTransporte
    {
        get => descripcionModoTransporte;
        set => SetProperty(ref descripcionModoTransporte, value);
    }

    public string CodPuerto
    {
        get => codPuerto;
        set
        {
            if (SetProperty(ref codPuerto, value))
                DescripcionPuerto = ResolverDescripcion(value, "IntrastatPuertos", "CodPuerto", "Descripcion");
        }
    }

    public string DescripcionPuerto
    {
        get => descripcionPuerto;
        set => SetProperty(ref descripcionPuerto, value);
    }

    public string DescripcionContrapartida
    {
        get => descripcionContrapartida;
        set => SetProperty(ref descripcionContrapartida, value);
    }

    public string DescripcionCuentaBancaria
    {
        get => descripcionCuentaBancaria;
        set => SetProperty(ref descripcionCuentaBancaria, value);
    }

    /// <summary>
    /// Any failure, a blank code, or a call made while another lookup is running returns an empty
    /// description instead of throwing.
    /// </summary>
    private string ResolverDescripcion(string codigo, string tableName, string keyField, string descriptionField)
    {
        // Mientras se está resolviendo una descripción no se resuelve otra: leer una subtabla
        // puede mover propiedades que vuelven a pedir descripciones, y eso se queda en bucle.
        if (_resolviendoDescripcionesSubtablas)
            return string.Empty;

        if (string.IsNullOrWhiteSpace(codigo))
            return string.Empty;

        try
        {
            // The flag is set only after the early returns, and finally always clears it, even
            // when the lookup throws.
            _resolviendoDescripcionesSubtablas = true;
            return _lookupRepository.ObtenerDescripcion(tableName, keyField, codigo, descriptionField);
        }
        catch
        {
            return string.Empty;
        }
        finally
        {
            _resolviendoDescripcionesSubtablas = false;
        }
    }

    public void AsignarDireccionComercial(SolvaDor.Modules.Clientes.Models.DireccionCliente direccion)
    {
        CodDireccion = direccion.CodDireccion;
        Destinatario = direccion.Destinatario;
        Direccion = direccion.Direccion;
        CodPostal = direccion.CodPostal;
        Poblacion = direccion.Poblacion;
        CodProvincia = direccion.CodProvincia;
        Provincia = direccion.Provincia;
        // A blank country code defaults to ES. Only ES gets the country name España; any other
        // code is shown as its own country name.
        CodPais = string.IsNullOrWhiteSpace(direccion.CodPais) ? "ES" : direccion.CodPais;
        Pais = CodPais == "ES" ? "España" : CodPais;

        // The client's phone is replaced only when the address carries one, so an address without
        // a phone keeps the existing number.
        if (!string.IsNullOrWhiteSpace(direccion.Telefono))
            Telefono = direccion.Telefono;
    }

    public void AsignarDireccionEnvio(SolvaDor.Modules.Clientes.Models.DireccionCliente direccion)
    {
        CodDireccionEnvio = direccion.CodDireccion;
        // Only the code is stored here. ResolverDireccionEnvio fills in the rest from that code.
        ResolverDireccionEnvio();
    }

    // No se filtra por columna mientras la recarga de documentos está suspendida.
    private void AplicarFiltrosColumnaSiProcede()
    {
        if (_suspenderRecargaDocumentos)
            return;

        AplicarFiltrosColumnaDocumentosCliente();
    }

    /// <summary>
    /// Filters are applied to the full, unfiltered document list each time, so clearing a filter
    /// brings its rows back.
    /// </summary>
    private void AplicarFiltrosColumnaDocumentosCliente()
    {
        IEnumerable<ClienteDocumentoResumen> filtrados = _documentosClienteCompleto;

        // The column filters are chained, so a document must match every non-empty filter to stay.
        filtrados = FiltrarPorTextoColumna(filtrados, FiltroColCodCliente, d => d.CodCliente);
        filtrados = FiltrarPorTextoColumna(filtrados, FiltroColTipo, d => d.Tipo);
        filtrados = FiltrarPorTextoColumna(filtrados, FiltroColSeccion, d => d.Seccion);
        filtrados = FiltrarPorTextoColumna(filtrados, FiltroColNumero, d => d.Numero);
        // Dates are compared as dd/MM/yyyy text, so a filter such as "/08/" matches any date in
        // August. A missing date only matches through an empty filter.
        filtrados = FiltrarPorTextoColumna(filtrados, FiltroColFecha, d => d.Fecha?.ToString("dd/MM/yyyy") ?? "");
        filtrados = FiltrarPorTextoColumna(filtrados, FiltroColRelacionado, d => d.NumeroRelacionado);
        filtrados = FiltrarPorTextoColumna(filtrados, FiltroColFechaRelacionado, d => d.FechaRelacionada?.ToString("dd/MM/yyyy") ?? "");
        filtrados = FiltrarPorTextoColumna(filtrados, FiltroColEstado, d => d.Estado);
        // The total is matched in invariant culture, so 1234.5 matches a filter of "1234.5" but
        // not "1234,5".
        filtrados = FiltrarPorTextoColumna(filtrados, FiltroColTotal, d => d.Total.ToString(CultureInfo.InvariantCulture));
        filtrados = FiltrarPorTextoColumna(filtrados, FiltroColSerie, d => d.Serie);
        filtrados = FiltrarPorTextoColumna(filtrados, FiltroColObservaciones, d => d.Observaciones);

        // The bound collection is cleared and refilled rather than replaced, and the first
        // remaining document becomes the selection.
        DocumentosCliente.Clear();
        foreach (var documento in filtrados)
            DocumentosCliente.Add(documento);

        DocumentoClienteSeleccionado = DocumentosCliente.FirstOrDefault();

        // Documents marked as replaced by another invoice stay visible but are left out of every
        // sum.
        var documentosSumables = DocumentosCliente
            .Where(d => !d.SustituidaPorOtraFactura)
            .ToList();

        DocumentosTotal = documentosSumables.Sum(d => d.Total);
        DocumentosTotalIva = documentosSumables.Sum(d => d.CuotaIva);
        // The with-tax total is built as taxable base plus tax, not taken from the Total field.
        DocumentosTotalConIva = documentosSumables.Sum(d => d.BaseImponible + d.CuotaIva);
        // With no documents left, the selection is null and all selected-document totals are zero.
        DocumentosTotalSeleccionado = DocumentoClienteSeleccionado?.Total ?? 0m;
        DocumentosTotalSeleccionadoIva = DocumentoClienteSeleccionado?.CuotaIva ?? 0m;
        DocumentosTotalSeleccionadoConIva = (DocumentoClienteSeleccionado?.BaseImponible ?? 0m) + (DocumentoClienteSeleccionado?.CuotaIva ?? 0m);
    }

    private static IEnumerable<ClienteDocumentoResumen> FiltrarPorTextoColumna(IEnumerable<ClienteDocumentoResumen> origen, string? filtro, Func<ClienteDocumentoResumen, string?> selector)
    {
        // A blank filter leaves the sequence untouched.
        if (string.IsNullOrWhiteSpace(filtro))
            return origen;

        // This is a case-insensitive substring match with the filter trimmed. A null column value
        // counts as empty text.
        return origen.Where(d => (selector(d) ?? "").Contains(filtro.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    // ===== Filtros y tamaño de fila de Documentos =====

    public bool EsAlturaFilaPequena => AlturaFilaDocumentos == 18;
    /// <summary>
    /// Each flag is true only for its exact height, so any other height leaves all three false.
    /// </summary>
    public bool EsAlturaFilaNormal => AlturaFilaDocumentos == 22;
    public bool EsAlturaFilaGrande => AlturaFilaDocumentos == 32;

    /// <summary>
    /// The RelayCommand attribute generates a bindable command for each of these methods. Each
    /// command just sets one of the three heights.
    /// </summary>
    [RelayCommand]
    private void TamanoFilaDocumentosPequena() => AlturaFilaDocumentos = 18;

    [RelayCommand]
    private void TamanoFilaDocumentosNormal() => AlturaFilaDocumentos = 22;

    [RelayCommand]
    private void TamanoFilaDocumentosGrande() => AlturaFilaDocumentos = 32;

    /// <summary>
    /// Each flag is true only while its document filter is the active one.
    /// </summary>
    public bool EsFiltroPresupuestos => FiltroDocumentosCliente == ClienteDocumentoFiltro.Presupuestos;
    public bool EsFiltroPedidosTodos => FiltroDocumentosCliente == ClienteDocumentoFiltro.PedidosTodos;
    public bool EsFiltroPedidosPendientes => FiltroDocumentosCliente == ClienteDocumentoFiltro.PedidosPendientes;
    public bool EsFiltroPedidosServidos => FiltroDocumentosCliente == ClienteDocumentoFiltro.PedidosServidos;
    public bool EsFiltroAlbaranesTodos => FiltroDocumentosCliente == ClienteDocumentoFiltro.AlbaranesTodos;
    public bool EsFiltroAlbaranesSinFacturar => FiltroDocumentosCliente == ClienteDocumentoFiltro.AlbaranesSinFacturar;
    public bool EsFiltroAlbaranesFacturados => FiltroDocumentosCliente == ClienteDocumentoFiltro.AlbaranesFacturados;
    public bool EsFiltroFacturasTodas => FiltroDocumentosCliente == ClienteDocumentoFiltro.FacturasTodas;
    public bool EsFiltroFacturasCobradas => FiltroDocumentosCliente == ClienteDocumentoFiltro.FacturasCobradas;
}
