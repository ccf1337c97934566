/*
 * Reacts to property changes on the customer view model. It keeps paired fields in step (name and
 * fiscal name, natural and legal person), refreshes description labels when a lookup code changes,
 * holds the customer code against changes made outside grid selection, and proposes default dates
 * and IRPF percentages. Several private boolean flags act as re-entrancy guards: a handler sets
 * one, assigns another property whose handler sees the flag and returns early, then clears it in a
 * finally block so an exception cannot leave the guard set.
 */
namespace SolvaDor.Modules.Clientes.ViewModels;

public partial class ClientesViewModel
{
    /// <summary>
    /// Skips null rows, rows that arrive while the grid selection is being synchronised, and rows
    /// for the customer already fully loaded, so selecting the same row again does not reload it.
    /// </summary>
    partial void OnClienteGridSeleccionadoChanged(global::SolvaDor.Shared.Models.LookupRow value)
    {
        if (value == null)
        {
            return;
        }

        if (_sincronizandoSeleccionGridCliente)
        {
            return;
        }

        // The row code is read by trying the column names CodCliente, CodigoCliente and Cliente;
        // the match is case-insensitive, so "c001" counts as the loaded "C001".
        string codigoFila = FirstValue(value, new string[] { "CodCliente", "CodigoCliente", "Cliente" });
        if (!string.IsNullOrWhiteSpace(codigoFila) && string.Equals(codigoFila, _clienteCompletoCargadoParaCodigo, global::System.StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        CargarClienteCompletoDesdeFila(value);
    }

    partial void OnCodigoClienteChanged(string value)
    {
        if (_restaurandoCodigoClienteBloqueado)
        {
            return;
        }

        string codigoNuevo = (value ?? string.Empty).Trim();
        string codigoBloqueado = (_codigoClienteBloqueadoFueraSeleccion ?? string.Empty).Trim();
        // With protection active, a locked code and a different non-blank new code, the locked
        // code is written back: locked "C001", new "C002" gives CodigoCliente "C001" again. The
        // flag makes that write return at once instead of running this check again. A blank new
        // value passes without any restore.
        if (DebeProtegerCambioClienteFueraSeleccion() && !string.IsNullOrWhiteSpace(codigoBloqueado) && !string.IsNullOrWhiteSpace(codigoNuevo) && !string.Equals(codigoNuevo, codigoBloqueado, global::System.StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                _restaurandoCodigoClienteBloqueado = true;
                CodigoCliente = codigoBloqueado;
            }
            finally
            {
                _restaurandoCodigoClienteBloqueado = false;
            }
            return;
        }

        // A non-blank code always becomes the document context, but it becomes the locked code
        // only while grid-driven changes are not allowed.
        if (!string.IsNullOrWhiteSpace(codigoNuevo))
        {
            _codigoClienteContextoDocumentos = codigoNuevo;
            if (!_permitirCambioClienteDesdeGrid)
            {
                _codigoClienteBloqueadoFueraSeleccion = codigoNuevo;
            }
        }
    }

    /// <summary>
    /// While syncing is on, the name is copied into the fiscal name. The flag tells
    /// OnNombreFiscalChanged that the change came from here and not from the user.
    /// </summary>
    partial void OnNombreClienteChanged(string value)
    {
        if (!_sincronizarNombreFiscalNuevoCliente)
        {
            return;
        }

        _actualizandoNombreFiscalDesdeNombre = true;
        try
        {
            NombreFiscal = value ?? string.Empty;
        }
        finally
        {
            _actualizandoNombreFiscalDesdeNombre = false;
        }
    }

    partial void OnNombreFiscalChanged(string value)
    {
        if (_actualizandoNombreFiscalDesdeNombre)
        {
            return;
        }

        // A fiscal name entered directly that differs from the name, ignoring case, turns the
        // name-to-fiscal-name syncing off.
        if (_sincronizarNombreFiscalNuevoCliente)
        {
            if (!string.Equals(value ?? string.Empty, NombreCliente ?? string.Empty, global::System.StringComparison.OrdinalIgnoreCase))
            {
                _sincronizarNombreFiscalNuevoCliente = false;
            }
        }
    }

    partial void OnTipoNifChanged(string value)
    {
        DescripcionTipoNif = ResolverDescripcion(value, "TipoNIF", "TipoNIF", "Descripcion");
    }

    partial void OnDadoDeBajaChanged(bool value)
    {
        // Only in edit mode is the drop date recomputed from the checkbox value, the current date
        // and today.
        if (IsEnEdicion)
        {
            FechaBaja = global::SolvaDor.Shared.Datos.ReglasBajaYBorrado.LaFechaAlMarcar(value, FechaBaja, global::System.DateTime.Today);
        }
    }

    partial void OnPersonaFisicaChanged(bool value)
    {
        if (_sincronizandoTipoPersona)
        {
            return;
        }

        // PersonaFisica and PersonaJuridica are kept opposite. The guard stops the mirrored
        // assignment from bouncing back through OnPersonaJuridicaChanged.
        try
        {
            _sincronizandoTipoPersona = true;
            PersonaJuridica = !value;
        }
        finally
        {
            _sincronizandoTipoPersona = false;
        }

        // The natural-person name is filled from the fiscal name only when switching to natural
        // person, when the user has not edited it and when it is blank. The flag keeps
        // OnNombrePersonaFisicaChanged from marking this fill as manual.
        if (value && !_nombrePersonaFisicaModificadoManualmente && string.IsNullOrWhiteSpace(NombrePersonaFisica))
        {
            _autorellenandoNombrePersonaFisica = true;
            try
            {
                NombrePersonaFisica = NombreFiscal;
            }
            finally
            {
                _autorellenandoNombrePersonaFisica = false;
            }
        }
    }

    partial void OnPersonaJuridicaChanged(bool value)
    {
        if (_sincronizandoTipoPersona)
        {
            return;
        }

        try
        {
            _sincronizandoTipoPersona = true;
            PersonaFisica = !value;
        }
        finally
        {
            _sincronizandoTipoPersona = false;
        }
    }

    partial void OnNombrePersonaFisicaChanged(string value)
    {
        if (_autorellenandoNombrePersonaFisica)
        {
            return;
        }

        // Any change not made by the auto-fill counts as manual and blocks later auto-fills.
        _nombrePersonaFisicaModificadoManualmente = true;
    }

    partial void OnCodPostalChanged(string value)
    {
        RefrescarAvisoTipoIva();
    }

    partial void OnCodProvinciaChanged(string value)
    {
        RefrescarAvisoTipoIva();
    }

    partial void OnProvinciaChanged(string value)
    {
        RefrescarAvisoTipoIva();
    }

    partial void OnTipoTarifaChanging(string value)
    {
        // Runs before the new tariff is applied. If HayQueAnadirla says so, the trimmed value is
        // added to OpcionesDeTarifa so the option list can show it.
        if (global::SolvaDor.Shared.Clientes.ReglasTarifaDeCliente.HayQueAnadirla(OpcionesDeTarifa, value))
        {
            OpcionesDeTarifa.Add(value.Trim());
        }
    }

    partial void OnCodGrupoChanged(string value)
    {
        // Each code handler resolves its label through ResolverDescripcion, giving a table, a key
        // column and a text column.
        DescripcionGrupo = ResolverDescripcion(value, "TipoCliente", "CodTipo", "Descripcion");
    }

    partial void OnCodRepresentanteChanged(string value)
    {
        DescripcionRepresentante = ResolverDescripcion(value, "Representantes", "CodRepresentante", "Nombre");
    }

    partial void OnCodAgenciaTransporteChanged(string value)
    {
        DescripcionAgenciaTransporte = ResolverDescripcion(value, "Agencias", "CodAgencia", "NombreAgencia");
    }

    partial void OnCodZonaChanged(string value)
    {
        DescripcionZona = ResolverDescripcion(value, "Zonas", "CodZona", "Descripcion");
    }

    partial void OnCodFormaPagoChanged(string value)
    {
        DescripcionFormaPago = ResolverDescripcion(value, "ModoPago", "CodPago", "Descripcion");
    }

    partial void OnCodTipoPagoChanged(string value)
    {
        DescripcionTipoPago = ResolverDescripcion(value, "TipoPago", "CodPago", "Descripcion");
    }

    partial void OnCodMonedaChanged(string value)
    {
        DescripcionMoneda = ResolverDescripcion(value, "Monedas", "CodMoneda", "Moneda");
    }

    partial void OnCodIvaChanged(string value)
    {
        DescripcionIva = ResolverDescripcion(value, "Ivas", "CodIva", "Descripcion");
    }

    partial void OnContrapartidaChanged(string value)
    {
        DescripcionContrapartida = ResolverDescripcion(value, "SubCuentas08", "CodCuenta", "Titulo");
    }

    partial void OnCodCuentaBancariaChanged(string value)
    {
        // Each customer numbers its own accounts (1, 2…): the IBAN is the one of this customer's account.
        try { DescripcionCuentaBancaria = _clienteRepository.ObtenerDatosCuentaBancariaCliente(CodigoCliente, value).Iban; }
        catch (Exception) { DescripcionCuentaBancaria = ""; }
    }

    partial void OnModolvaChanged(bool value)
    {
        // Each tax-type flag goes through AplicarTipoIvaExclusivo under its own name. Every flag
        // except Modolva also refreshes the VAT warning, as postal code and province changes do.
        AplicarTipoIvaExclusivo("Modolva", value);
    }

    partial void OnSujetoPasivoChanged(bool value)
    {
        AplicarTipoIvaExclusivo("SujetoPasivo", value);
        RefrescarAvisoTipoIva();
    }

    partial void OnComunitarioChanged(bool value)
    {
        AplicarTipoIvaExclusivo("Comunitario", value);
        RefrescarAvisoTipoIva();
    }

    partial void OnExtraComunitarioChanged(bool value)
    {
        AplicarTipoIvaExclusivo("ExtraComunitario", value);
        RefrescarAvisoTipoIva();
    }

    partial void OnTerritorioSinIvaChanged(bool value)
    {
        AplicarTipoIvaExclusivo("TerritorioSinIva", value);
        RefrescarAvisoTipoIva();
    }

    partial void OnUsaIrpfChanged(bool value)
    {
        // A percentage is proposed only when the box is checked in edit mode and the current
        // percentage does not read as above zero. An existing positive value is kept, and
        // otherwise the company's IRPF percentage feeds the proposal.
        if (!value || !IsEnEdicion)
        {
            return;
        }

        if (global::SolvaDor.Shared.Fiscal.ReglasIrpfPorDefecto.Leer(PorcentajeIrpf) > decimal.Zero)
        {
            return;
        }

        PorcentajeIrpf = global::SolvaDor.Shared.Fiscal.ReglasIrpfPorDefecto.LoQueSeProponeAlMarcar(value, PorcentajeIrpf, _documentoRepository.PorcentajeIrpfDeLaEmpresa());
    }
}
