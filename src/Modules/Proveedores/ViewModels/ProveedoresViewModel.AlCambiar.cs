/*
 * Reacts to changes of the supplier view model's generated observable properties. Selecting a grid
 * row loads the full supplier unless a row load is under way or the form is in edit mode. Each
 * code field recomputes its display description through ResolverDescripcion. The tax fields
 * refresh the VAT-type warning, and the exclusive VAT flags go through AplicarTipoIvaExclusivo.
 * Two flags link the name and the fiscal name: _sincronizarNombreFiscalNuevoProveedor lets the
 * fiscal name follow the name, and _actualizandoNombreFiscalDesdeNombre marks that copy so it is
 * not taken for a user edit.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolvaDor.Modules.Proveedores.Models;
using SolvaDor.Shared.Datos;
using SolvaDor.Shared.Fiscal;
using SolvaDor.Shared.Models;
using SolvaDor.Shared.ViewModels;

namespace SolvaDor.Modules.Proveedores.ViewModels;

// Gestor de proveedores.
public partial class ProveedoresViewModel : RegistroViewModelBase<Proveedor>
{

    partial void OnProveedorGridSeleccionadoChanged(LookupRow? value)
    {
        // While _cargandoProveedorDesdeFila is set, selection changes are ignored so they do not
        // start a second load on top of the current one.
        if (_cargandoProveedorDesdeFila)
        {
            return;
        }

        // A cleared selection has nothing to load, and in edit mode the selection is ignored so
        // the form keeps the values being edited.
        if (value == null || IsEnEdicion)
        {
            return;
        }

        CargarProveedorCompletoDesdeFila(value);
    }

    partial void OnCodigoProveedorChanged(string value)
    {
    }

    partial void OnNombreProveedorChanged(string value)
    {
        // The fiscal name follows the name only while syncing is on; OnNombreFiscalChanged turns
        // it off once the two differ.
        if (!_sincronizarNombreFiscalNuevoProveedor)
        {
            return;
        }

        // The flag makes OnNombreFiscalChanged return early for this copy, so it is not seen as a
        // manual edit; finally clears the flag even if the setter throws.
        _actualizandoNombreFiscalDesdeNombre = true;
        try
        {
            // A null name is copied as an empty string.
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

        if (_sincronizarNombreFiscalNuevoProveedor)
        {
            // The comparison ignores case and treats null as empty, so name "ACME" with fiscal
            // name "acme" keeps syncing while "ACME SL" stops it. Nothing in these hooks turns
            // syncing back on.
            var igualAlNombre = string.Equals(value ?? string.Empty, NombreProveedor ?? string.Empty, StringComparison.OrdinalIgnoreCase);
            if (!igualAlNombre)
            {
                _sincronizarNombreFiscalNuevoProveedor = false;
            }
        }
    }

    // Los datos que alimentan el aviso de tipo de IVA lo refrescan al cambiar.
    partial void OnNifChanged(string value) => RefrescarAvisoTipoIva();
    partial void OnCodPostalChanged(string value) => RefrescarAvisoTipoIva();
    partial void OnCodProvinciaChanged(string value) => RefrescarAvisoTipoIva();
    partial void OnProvinciaChanged(string value) => RefrescarAvisoTipoIva();

    /// <summary>
    /// Each description is recomputed from the new code on every change, passing
    /// ResolverDescripcion a table name and two column names.
    /// </summary>
    partial void OnCodRepresentanteChanged(string value) => DescripcionRepresentante = ResolverDescripcion(value, "Representantes", "CodRepresentante", "Nombre");
    partial void OnCodAgenciaTransporteChanged(string value) => DescripcionAgenciaTransporte = ResolverDescripcion(value, "Agencias", "CodAgencia", "NombreAgencia");
    partial void OnCentroCosteDefectoChanged(string value) => DescripcionCentroCosteDefecto = ResolverDescripcion(value, "CentrosCoste", "CodCentroCoste", "Descripcion");
    partial void OnCodFormaPagoChanged(string value) => DescripcionFormaPago = ResolverDescripcion(value, "ModoPago", "CodPago",       "Descripcion");
    partial void OnCodTipoPagoChanged(string value) => DescripcionTipoPago = ResolverDescripcion(value, "TipoPago",       "CodPago",       "Descripcion");
    partial void OnCodMonedaChanged(string value) => DescripcionMoneda = ResolverDescripcion(value, "Monedas",        "CodMoneda",     "Moneda");
    partial void OnCodIvaChanged(string value) => DescripcionIva = ResolverDescripcion(value, "Ivas",            "CodIva",        "Descripcion");
    partial void OnContrapartidaChanged(string value) => DescripcionContrapartida = ResolverDescripcion(value, "SubCuentas08",   "CodCuenta",     "Titulo");
    partial void OnCuentaPagoChanged(string value) => DescripcionCuentaPago = ResolverDescripcion(value, "Cuentas08",      "CodCuenta",     "Titulo");
    /// <summary>
    /// Any exception from the lookup, such as one for a code the supplier does not have, leaves the
    /// IBAN description empty instead of failing the property change.
    /// </summary>
    partial void OnCodCuentaBancariaChanged(string value)
    {
        // Each supplier numbers its own accounts (1, 2…), so the code only means something
        // together with the supplier: the IBAN is the one of this supplier's account.
        try { DescripcionCuentaBancaria = _proveedorRepository.ObtenerDatosCuentaBancariaProveedor(CodigoProveedor, value).Iban; }
        catch (Exception) { DescripcionCuentaBancaria = ""; }
    }

    // ModoIva, SujetoPasivo, Comunitario, ExtraComunitario y TerritorioSinIva son criterios
    // de IVA excluyentes: encender uno apaga el resto.
    partial void OnModoIvaChanged(bool value) => AplicarTipoIvaExclusivo(nameof(ModoIva), value);
    /// <summary>
    /// Unlike ModoIva, these four flags also refresh the VAT-type warning after the exclusive
    /// switch.
    /// </summary>
    partial void OnSujetoPasivoChanged(bool value)
    {
        AplicarTipoIvaExclusivo(nameof(SujetoPasivo), value);
        RefrescarAvisoTipoIva();
    }
    partial void OnComunitarioChanged(bool value)
    {
        AplicarTipoIvaExclusivo(nameof(Comunitario), value);
        RefrescarAvisoTipoIva();
    }
    partial void OnExtraComunitarioChanged(bool value)
    {
        AplicarTipoIvaExclusivo(nameof(ExtraComunitario), value);
        RefrescarAvisoTipoIva();
    }
    partial void OnTerritorioSinIvaChanged(bool value)
    {
        AplicarTipoIvaExclusivo(nameof(TerritorioSinIva), value);
        RefrescarAvisoTipoIva();
    }

    // En edicion, la fecha de baja se resuelve con ReglasBajaYBorrado al marcar o desmarcar la baja.
    partial void OnDadoDeBajaChanged(bool value)
    {
        // Outside edit mode the date is left as it is, so loading a record does not rewrite its
        // stored date.
        if (IsEnEdicion)
        {
            // LaFechaAlMarcar gets the new flag, the current date and today's date, and its result
            // replaces FechaBaja.
            FechaBaja = ReglasBajaYBorrado.LaFechaAlMarcar(value, FechaBaja, DateTime.Today);
        }
    }

    // Al marcar IRPF en edicion sin porcentaje escrito, se propone el porcentaje de IRPF
    // de la empresa.
    partial void OnUsaIrpfChanged(bool value)
    {
        // Only ticking the box in edit mode proposes a percentage; unticking keeps whatever is
        // written.
        if (!value || !IsEnEdicion)
        {
            return;
        }

        // A percentage already above zero is kept, so a typed value is never overwritten.
        if (ReglasIrpfPorDefecto.Leer(PorcentajeIrpf) > 0m)
        {
            return;
        }

        // The company percentage is read from the repository only on this path.
        PorcentajeIrpf = ReglasIrpfPorDefecto.LoQueSeProponeAlMarcar(value, PorcentajeIrpf, _documentoRepository.PorcentajeIrpfDeLaEmpresa());
    }

    partial void OnTipoNifChanged(string value) => DescripcionTipoNif = ResolverDescripcion(value, "TipoNIF", "TipoNIF", "Descripcion");
    partial void OnCodCondEntregaChanged(string value) => DescripcionCondEntrega = ResolverDescripcion(value, "IntrastatCondEntrega", "CodCondEntrega", "Descripcion");
    partial void OnCodNaturalezaTransChanged(string value) => DescripcionNaturalezaTrans = ResolverDescripcion(value, "IntNaturalezaTrans", "Codigo", "Descripcion");
    partial void OnCodModoTransporteChanged(string value) => DescripcionModoTransporte = ResolverDescripcion(value, "IntrastatModosTransporte", "CodModoTransporte", "Descripcion");
    partial void OnCodPuertoChanged(string value) => DescripcionPuerto = ResolverDescripcion(value, "IntrastatPuertos", "CodPuerto", "Descripcion");

    // Filtro por columna de los documentos del proveedor: cada cambio reaplica los filtros.
    partial void OnFiltroColTipoChanged(string value) => AplicarFiltrosColumnaDocumentosProveedor();
    partial void OnFiltroColSeccionChanged(string value) => AplicarFiltrosColumnaDocumentosProveedor();
    partial void OnFiltroColNumeroChanged(string value) => AplicarFiltrosColumnaDocumentosProveedor();
    partial void OnFiltroColFechaChanged(string value) => AplicarFiltrosColumnaDocumentosProveedor();
    partial void OnFiltroColRelacionadoChanged(string value) => AplicarFiltrosColumnaDocumentosProveedor();
    partial void OnFiltroColFechaRelacionadoChanged(string value) => AplicarFiltrosColumnaDocumentosProveedor();
    partial void OnFiltroColEstadoChanged(string value) => AplicarFiltrosColumnaDocumentosProveedor();
    partial void OnFiltroColTotalChanged(string value) => AplicarFiltrosColumnaDocumentosProveedor();

    // Al cambiar la altura de fila se notifican los tres indicadores de tamaño.
    partial void OnAlturaFilaDocumentosChanged(double value)
    {
        // The setter raises only AlturaFilaDocumentos, so the three size indicators are notified
        // here for their bindings to read them again.
        OnPropertyChanged(nameof(EsAlturaFilaPequena));
        OnPropertyChanged(nameof(EsAlturaFilaNormal));
        OnPropertyChanged(nameof(EsAlturaFilaGrande));
    }

    partial void OnDocumentoProveedorSeleccionadoChanged(ProveedorDocumentoResumen? value)
    {
        // With no selection all three totals become zero. The with-VAT total is base plus VAT
        // amount, not Total: base 100 and amount 21 give 121.
        DocumentosTotalSeleccionado = value?.Total ?? 0m;
        DocumentosTotalSeleccionadoIva = value?.CuotaIva ?? 0m;
        DocumentosTotalSeleccionadoConIva = (value?.BaseImponible ?? 0m) + (value?.CuotaIva ?? 0m);
    }

    // Filtros de documentos del proveedor: cada cambio recarga el listado.
    partial void OnFiltroDocumentosProveedorChanged(ProveedorDocumentoFiltro value)
    {
        // Active-filter indicators are notified first, then the list reloads, and the buttons are
        // refreshed last.
        NotificarFiltrosDocumentoActivos();
        CargarDocumentosProveedor(null);
        NotificarBotonesDocumentosProveedor();
    }

    /// <summary>
    /// Date and section changes reload the list with the same null argument as the filter change,
    /// without refreshing indicators or buttons.
    /// </summary>
    partial void OnDocumentosFechaDesdeChanged(DateTimeOffset? value) => CargarDocumentosProveedor(null);
    partial void OnDocumentosFechaHastaChanged(DateTimeOffset? value) => CargarDocumentosProveedor(null);
    partial void OnDocumentosSeccionChanged(string value) => CargarDocumentosProveedor(null);
}
