/*
 * Runs the article form. It keeps three views of the same articles in step. The first is a grid of
 * full rows read from the Articulos table. The second is the base class's list of Articulo
 * records. The third is a set of observable text and flag fields that mirror one row. Choosing a
 * row fills the fields and reloads the side lists: stocks, providers, lots, variants, special
 * prices, raw materials and equivalences. Saving inserts or updates depending on whether an
 * original code was captured, then patches the grid row in memory. Filtering runs over an
 * untouched copy of the grid rows, and two flags stop the grid and record selections from
 * re-triggering each other.
 */
using System;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolvaDor.Modules.Articulos.Models;
using SolvaDor.Shared.Models;
using SolvaDor.Modules.Articulos.Repositories;
using SolvaDor.Shared.Context;
using SolvaDor.Shared.Repositories;
using SolvaDor.Shared.ViewModels;
using SolvaDor.Shared.Datos;
using SolvaDor.Shared.Interfaz;
using SolvaDor.Shared.Services;
using System.Collections.Generic;
using SolvaDor.Modules.Articulos.Services;
using SolvaDor.Modules.Clientes.Repositories;
using SolvaDor.Modules.Seguridad.Models;
using SolvaDor.Modules.Seguridad.Services;

namespace SolvaDor.Modules.Articulos.ViewModels;

public partial class ArticulosViewModel
    : RegistroViewModelBase<Articulo>
{
    /// <summary>
    /// Each repository is created by its field initializer, so every instance of this view model
    /// has its own repository objects rather than shared ones.
    /// </summary>
    private readonly IArticuloRepository _articuloRepository = new AccessArticuloRepository();
    private readonly GenericAccessLookupRepository _genericRepository = new GenericAccessLookupRepository();
    private readonly AccessStockRepository _stockRepository = new AccessStockRepository();

    /// <summary>
    /// The two flags break the loop between the grid and the record list. Loading from a code sets
    /// the first, which makes the grid selection handler skip. Loading from a grid click sets the
    /// second, which makes the record selection handler skip.
    /// </summary>
    private bool _sincronizandoDesdeRegistro;
    private bool _sincronizandoDesdeGrid;

    /// <summary>
    /// Fila elegida en la tabla de la izquierda.
    /// </summary>
    [ObservableProperty]
    private LookupRow? articuloGridSeleccionado;

    /// <summary>
    /// Registro elegido en la lista del panel de registro. Al cambiar la fila de la
    /// tabla se iguala a ella (ver <see cref="OnArticuloGridSeleccionadoChanged"/>).
    /// </summary>
    [ObservableProperty]
    private Articulo? articuloSeleccionado;

    /// <summary>
    /// Returns the base class's Registros collection itself under a second name, so filtering and
    /// reloading the records show up here with no extra notification.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<Articulo> Articulos => Registros;
    
    public System.Collections.ObjectModel.ObservableCollection<LookupField> ArticuloGridFields { get; } = new();
    /// <summary>
    /// The visible grid, which may be filtered. Its contents are replaced as a whole with
    /// CambiarTodo, and its row objects are the same instances held in _articuloGridRowsOriginales.
    /// </summary>
    public ListaQueSeCambiaDeGolpe<LookupRow> ArticuloGridRows { get; } = new();
    public System.Collections.ObjectModel.ObservableCollection<StockArticulo> StocksArticulo { get; } = new();
    public System.Collections.ObjectModel.ObservableCollection<SolvaDor.Modules.Clientes.Models.ClientePrecioEspecial> PreciosEspecialesArticulo { get; } = new();
    private readonly AccessClientePreciosRepository _preciosRepository = new AccessClientePreciosRepository();
    
    /// <summary>
    /// Aviso de la pestaña de precios especiales.
    /// </summary>
    [ObservableProperty] private string preciosAviso = "";
    [ObservableProperty] private string preciosAvisoColor = "#000000";
    public System.Collections.ObjectModel.ObservableCollection<SolvaDor.Modules.Articulos.Models.MateriaPrimaArticulo> MateriasPrimasArticulo { get; } = new();
    private readonly AccessMateriasPrimasRepository _materiasPrimasRepository = new AccessMateriasPrimasRepository();
    /// <summary>
    /// Reset value shown when there is no article. After a load, the value is formatted with seven
    /// decimals in the current culture instead.
    /// </summary>
    [ObservableProperty] private string precioCosteMateriaPrima = "0,0000000";
    /// <summary>
    /// la pestana Equivalencias: artículos equivalentes del artículo abierto.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<SolvaDor.Modules.Articulos.Models.ArticuloEquivalente> EquivalenciasArticulo { get; } = new();
    private readonly AccessEquivalenciasRepository _equivalenciasRepository = new AccessEquivalenciasRepository();
    [ObservableProperty] private string equivalenciaInput = "";
    [ObservableProperty] private string equivalenciaInputDescripcion = "";
    [ObservableProperty] private string equivalenciasAviso = "";
    [ObservableProperty]
    private string equivalenciasAvisoColor = "#000000";
    [ObservableProperty]
    private string codigoArticulo = "";

    [ObservableProperty]
    private string nombreArticulo = "";

    [ObservableProperty]
    private string codTipoArticulo = "";

    [ObservableProperty]
    private string descripcionTipoArticulo = "";

    [ObservableProperty]
    private string codProveedor = "";

    [ObservableProperty]
    private string descripcionProveedor = "";

    [ObservableProperty]
    private string codFamilia = "";

    [ObservableProperty]
    private string descripcionFamilia = "";

    [ObservableProperty]
    private string codSubFamilia = "";

    [ObservableProperty]
    private string descripcionSubFamilia = "";

    [ObservableProperty]
    private string codIva = "";

    [ObservableProperty]
    private string descripcionIva = "";

    [ObservableProperty]
    private string codArticuloProveedor = "";

    [ObservableProperty]
    private string tipoUnidad = "";

    [ObservableProperty]
    private string unidadBulto = "";

    [ObservableProperty]
    private string peso = "";

    [ObservableProperty]
    private string volumen = "";

    [ObservableProperty]
    private string comision = "";

    [ObservableProperty]
    private string ecoTasa = "";

    [ObservableProperty]
    private string codMercanciaIntrastat = "";
    [ObservableProperty]
    private string descripcionMercanciaIntrastat = "";
    [ObservableProperty]
    private string descripcionNatAdicCombIntrastat = "";
    [ObservableProperty]
    private string descripcionLibre = "";
    [ObservableProperty]
    private string descripcionAcabado = "";
    [ObservableProperty]
    private string descripcionLibre1 = "";
    [ObservableProperty]
    private string descripcionLibre2 = "";
    [ObservableProperty]
    private string descripcionLibre3 = "";


    [ObservableProperty]
    private string codNatAdicCombIntrastat = "";

    [ObservableProperty]
    private string codAcabado = "";

    [ObservableProperty]
    private string codLibre = "";

    [ObservableProperty]
    private string codLibre1 = "";

    [ObservableProperty]
    private string codLibre2 = "";

    [ObservableProperty]
    private string codLibre3 = "";

    [ObservableProperty]
    private string codCentroCoste = "";

    [ObservableProperty]
    private string descripcionCentroCoste = "";

    [ObservableProperty]
    private string precioCoste = "";

    [ObservableProperty]
    private string precioCosteMedio = "";

    [ObservableProperty]
    private string precioVentaMedio = "";

    [ObservableProperty]
    private string pvp1 = "";

    [ObservableProperty]
    private string pvp2 = "";

    [ObservableProperty]
    private string pvp3 = "";

    [ObservableProperty]
    private string pvp4 = "";

    [ObservableProperty]
    private string pvpIva = "";

    [ObservableProperty]
    private string descuento1 = "";

    [ObservableProperty]
    private string descuento2 = "";

    [ObservableProperty]
    private string descuento3 = "";

    [ObservableProperty]
    private string descuento4 = "";

    [ObservableProperty]
    private string descuento5 = "";

    [ObservableProperty]
    private string descuento6 = "";

    [ObservableProperty]
    private string contrapartidaCompras = "";

    [ObservableProperty]
    private string descripcionContrapartidaCompras = "";

    [ObservableProperty]
    private string contrapartidaVentas = "";

    [ObservableProperty]
    private string descripcionContrapartidaVentas = "";

    [ObservableProperty]
    private string observaciones = "";

    [ObservableProperty]
    private string descripcionAmpliada = "";

    /// <summary>
    /// NOMBRE del archivo de la imagen del artículo en la carpeta ImagenesArticulos, junto
    /// a la BD. La ficha muestra el dibujo en la cabecera y el botón Importar copia ahí
    /// el que el usuario elija.
    /// </summary>
    [ObservableProperty]
    private string imagenArchivo = "";

    [ObservableProperty]
    private string entrada = "";

    [ObservableProperty]
    private string stockCodAlmacenOrigen = "";

    [ObservableProperty]
    private string stockDescripcionAlmacenOrigen = "";

    [ObservableProperty]
    private string stockCodAlmacenDestino = "";

    [ObservableProperty]
    private string stockDescripcionAlmacenDestino = "";
    [ObservableProperty]
    private string stockCodTipoMovimientoTraspaso = "";
    [ObservableProperty]
    private string stockDescripcionTipoMovimientoTraspaso = "";
    [ObservableProperty]
    private string stockCantidadTraspaso = "";
    [ObservableProperty]
    private string stockCodAlmacenRegularizar = "";
    [ObservableProperty]
    private string stockDescripcionAlmacenRegularizar = "";
    [ObservableProperty]
    private string stockCodTipoMovimientoRegularizar = "";
    [ObservableProperty]
    private string stockDescripcionTipoMovimientoRegularizar = "";
    [ObservableProperty]
    private string stockCantidadRegularizar = "";
    [ObservableProperty]
    private string stockAviso = "";
    [ObservableProperty]
    private string stockAvisoColor = "#000000";

    [ObservableProperty]
    private string fechaBaja = "";

    [ObservableProperty]
    private bool stockable = false;

    [ObservableProperty]
    private bool llevaLotes = false;

    [ObservableProperty]
    private bool llevaTallas = false;

    /// <summary>
    /// Opción del combo de control del artículo (ninguno, lotes, tallas y colores).
    /// Al elegirla se traduce a <see cref="LlevaLotes"/>/<see cref="LlevaTallas"/>
    /// (vease <see cref="SolvaDor.Shared.Articulos.ReglasTallasYColores"/>).
    /// </summary>
    [ObservableProperty]
    private OpcionControlArticulo? controlSeleccionado;
    /// <summary>
    /// Set only while PonerElControlSegunLaFicha picks the combo option, so
    /// OnControlSeleccionadoChanged does not write the option back into LlevaLotes and LlevaTallas.
    /// </summary>
    private bool _poniendoElControl;

    public System.Collections.ObjectModel.ObservableCollection<OpcionControlArticulo> ControlOpciones { get; } = new();
    public System.Collections.ObjectModel.ObservableCollection<SolvaDor.Modules.Articulos.Models.VarianteDeArticulo> VariantesDelArticulo { get; } = new();

    [ObservableProperty]
    private string stockLoteTraspaso = "";

    [ObservableProperty]
    private string stockTallaTraspaso = "";

    [ObservableProperty]
    private string stockColorTraspaso = "";

    [ObservableProperty]
    private string stockLoteRegularizar = "";

    [ObservableProperty]
    private string stockTallaRegularizar = "";

    [ObservableProperty]
    private string stockColorRegularizar = "";

    public System.Collections.ObjectModel.ObservableCollection<SolvaDor.Modules.Articulos.Models.ArticuloProveedor> ProveedoresDelArticulo { get; } = new();
    public System.Collections.ObjectModel.ObservableCollection<SolvaDor.Modules.Articulos.Models.LoteDeArticulo> LotesDelArticulo { get; } = new();

    [ObservableProperty]
    private SolvaDor.Modules.Articulos.Models.ArticuloProveedor? proveedorDelArticuloSeleccionado;

    [ObservableProperty]
    private bool dadoDeBaja;

    [ObservableProperty]
    private bool deposito;

    [ObservableProperty]
    private bool imprimirDescAmpliada;

    /// <summary>
    /// Coste medio calculado al abrir el artículo (null si no hay datos).
    /// </summary>
    private decimal? _costeMedioCalculado;

    [ObservableProperty]
    private string costeMedioCalculadoTexto = "";

    [ObservableProperty]
    private string precioVentaMedioCalculadoTexto = "";

    /// <summary>
    /// Empty while a new, unsaved article is being entered. Otherwise it holds the code the article
    /// was opened with. ModificarRegistro sets it, and so does a successful insert. AceptarEdicion
    /// uses it to choose between insert and update, and as the key for the update.
    /// </summary>
    private string _codArticuloOriginal = "";

    /// <summary>
    /// The search fields are registered first. The grid is loaded before the records because
    /// CargarArticuloCompletoPorCodigo looks codes up in ArticuloGridRows, so a card can only be
    /// opened fully once the grid holds rows.
    /// </summary>
    public ArticulosViewModel()
    {
        ConfigurarCamposBusquedaArticulos();
        CargarGridArticulosCompleta();
        CargarRegistros(_articuloRepository.ObtenerTodos());
        // CodigoArticulo is empty unless loading the grid or the records already set it, for
        // example through the first grid row being selected.
        if (!string.IsNullOrWhiteSpace(CodigoArticulo))
            CargarArticuloCompletoPorCodigo(CodigoArticulo);
    }

    /// <summary>
    /// The list is cleared before anything else. An empty code, or a read that fails, therefore
    /// leaves no equivalences from the previous article on screen. A failure is reported in the
    /// equivalences notice in the error colour.
    /// </summary>
    public void CargarEquivalenciasArticulo()
    {
        EquivalenciasArticulo.Clear();
        if (string.IsNullOrWhiteSpace(CodigoArticulo))
            return;
        try
        {
            foreach (SolvaDor.Modules.Articulos.Models.ArticuloEquivalente equivalente in _equivalenciasRepository.ObtenerEquivalencias(CodigoArticulo))
                EquivalenciasArticulo.Add(equivalente);
        }
        catch (Exception ex)
        {
            EquivalenciasAviso = "No se han podido cargar las equivalencias: " + ex.Message;
            EquivalenciasAvisoColor = "#C00000";
        }
    }

    /// <summary>
    /// The raw input goes to the repository, but the notice quotes the trimmed text. Any exception
    /// from the repository, such as a rejected code, is shown as-is in the error colour. On success
    /// the input and its description are cleared and the list is read again.
    /// </summary>
    [RelayCommand]
    private void AnadirEquivalencia()
    {
        try
        {
            _equivalenciasRepository.Anadir(CodigoArticulo, EquivalenciaInput);
            EquivalenciasAviso = "Añadida la equivalencia con " + EquivalenciaInput.Trim() + ".";
            EquivalenciasAvisoColor = "#008000";
            EquivalenciaInput = ""; EquivalenciaInputDescripcion = "";
            CargarEquivalenciasArticulo();
        }
        catch (Exception ex)
        {
            EquivalenciasAviso = ex.Message;
            EquivalenciasAvisoColor = "#C00000";
        }
    }

    /// <summary>
    /// Works like AnadirEquivalencia, but removes the pair formed by the open article and the typed
    /// code, then reloads the list.
    /// </summary>
    [RelayCommand]
    private void BorrarEquivalencia()
    {
        try
        {
            _equivalenciasRepository.Borrar(CodigoArticulo, EquivalenciaInput);
            EquivalenciasAviso = "Quitada la equivalencia con " + EquivalenciaInput.Trim() + ".";
            EquivalenciasAvisoColor = "#008000";
            EquivalenciaInput = ""; EquivalenciaInputDescripcion = "";
            CargarEquivalenciasArticulo();
        }
        catch (Exception ex)
        {
            EquivalenciasAviso = ex.Message;
            EquivalenciasAvisoColor = "#C00000";
        }
    }

    /// <summary>
    /// Opens the equivalent through the visible grid. If that code has been filtered out of
    /// ArticuloGridRows, the load returns false and the current card stays as it is.
    /// </summary>
    public void IrAArticuloEquivalente(string codEquivalente)
    {
        if (string.IsNullOrWhiteSpace(codEquivalente))
            return;
        CargarArticuloCompletoPorCodigo(codEquivalente);
    }

    /// <summary>
    /// A blank code resets the total cost text to its zero default. When a read fails, the
    /// exception is swallowed and no notice is set. Any raw materials added before the failure stay
    /// in the list.
    /// </summary>
    public void CargarMateriasPrimasArticulo()
    {
        MateriasPrimasArticulo.Clear();
        if (string.IsNullOrWhiteSpace(CodigoArticulo))
        {
            PrecioCosteMateriaPrima = "0,0000000";
            return;
        }
        try
        {
            foreach (SolvaDor.Modules.Articulos.Models.MateriaPrimaArticulo materia in _materiasPrimasRepository.ObtenerPorArticulo(CodigoArticulo))
                MateriasPrimasArticulo.Add(materia);
            // The total comes from the repository, not from summing the rows just loaded.
            PrecioCosteMateriaPrima = _materiasPrimasRepository.ObtenerPrecioCosteTotal(CodigoArticulo).ToString("0.0000000");
        }
        catch (Exception)
        {
            // sin materias primas si no se pueden leer
        }
    }

    public void CargarPreciosEspecialesArticulo()
    {
        PreciosEspecialesArticulo.Clear();
        if (string.IsNullOrWhiteSpace(CodigoArticulo))
            return;
        try
        {
            foreach (SolvaDor.Modules.Clientes.Models.ClientePrecioEspecial precio in _preciosRepository.ObtenerPreciosPorArticulo(CodigoArticulo))
                PreciosEspecialesArticulo.Add(precio);
        }
        catch (Exception)
        {
            // sin precios especiales si no se pueden leer
        }
    }

    /// <summary>
    /// Both company flags are read in LeerSiLaEmpresaUsaLotes, and stay false until it runs.
    /// </summary>
    public bool EmpresaUsaLotes { get; private set; }
    public bool EmpresaUsaTallas { get; private set; }

    public bool MostrarControlArticulo => EmpresaUsaLotes || EmpresaUsaTallas;

    /// <summary>
    /// Worked case with both company flags on. LlevaLotes and LlevaTallas both true give
    /// MostrarLoteEnStocks true and MostrarTallasEnStocks false, so lots win. LlevaLotes false and
    /// LlevaTallas true give the opposite.
    /// </summary>
    public bool MostrarLoteEnStocks => EmpresaUsaLotes && LlevaLotes;
    public bool MostrarTallasEnStocks => EmpresaUsaTallas && LlevaTallas && !LlevaLotes;

    /// <summary>
    /// La tabla de lotes se muestra si la empresa usa lotes y el artículo no se
    /// lleva por tallas en los stocks.
    /// </summary>
    public bool MostrarRecuadroDeLotes => EmpresaUsaLotes && !MostrarTallasEnStocks;

    /// <summary>
    /// The three stock visibility properties are computed, not stored. Any change to the company
    /// flags or to LlevaLotes and LlevaTallas must raise their notifications here, or the stock tab
    /// keeps showing the old layout.
    /// </summary>
    private void AvisarDeLoQueSeVeEnStocks()
    {
        OnPropertyChanged(nameof(MostrarLoteEnStocks));
        OnPropertyChanged(nameof(MostrarTallasEnStocks));
        OnPropertyChanged(nameof(MostrarRecuadroDeLotes));
    }

    /// <summary>
    /// Pone el combo segun el articulo que se acaba de abrir, sin volver a cambiar
    /// <see cref="LlevaLotes"/>/<see cref="LlevaTallas"/>.
    /// </summary>
    private void PonerElControlSegunLaFicha()
    {
        // The two stored flags are turned into the single option that the combo shows.
        SolvaDor.Shared.Articulos.ControlDeArticulo control =
            SolvaDor.Shared.Articulos.ReglasTallasYColores.Control(LlevaLotes, LlevaTallas);

        _poniendoElControl = true;
        // If the matching option is missing from ControlOpciones, the combo is left with no
        // selection. This happens when the company does not use that control, or before
        // LeerSiLaEmpresaUsaLotes has filled the list. The guard flag keeps the flags as they are.
        ControlSeleccionado = ControlOpciones.FirstOrDefault(o => o.Control == control);
        _poniendoElControl = false;
    }

    /// <summary>
    /// Reads from the database whether the company uses lots and sizes, then rebuilds the combo
    /// options. The constructor does not call it, so ControlOpciones stays empty until something
    /// does.
    /// </summary>
    public void LeerSiLaEmpresaUsaLotes()
    {
        EmpresaUsaLotes = AccessLotesRepository.EstaActivo();
        OnPropertyChanged(nameof(EmpresaUsaLotes));
        EmpresaUsaTallas = AccessVariantesRepository.EstaActivo();
        OnPropertyChanged(nameof(EmpresaUsaTallas));
        OnPropertyChanged(nameof(MostrarControlArticulo));
        AvisarDeLoQueSeVeEnStocks();

        ControlOpciones.Clear();
        // The no-control option is always first. The lots and sizes options are added only when
        // the company uses them, with captions from the language service.
        ControlOpciones.Add(new OpcionControlArticulo(SolvaDor.Shared.Articulos.ControlDeArticulo.Ninguno,
            SolvaDor.Shared.I18n.LanguageService.T("Tallas.Control.Ninguno")));
        if (EmpresaUsaLotes)
            ControlOpciones.Add(new OpcionControlArticulo(SolvaDor.Shared.Articulos.ControlDeArticulo.Lotes,
                SolvaDor.Shared.I18n.LanguageService.T("Tallas.Control.Lotes")));
        if (EmpresaUsaTallas)
            ControlOpciones.Add(new OpcionControlArticulo(SolvaDor.Shared.Articulos.ControlDeArticulo.TallasYColores,
                SolvaDor.Shared.I18n.LanguageService.T("Tallas.Control.Tallas")));

        // The options were just rebuilt, so the current article's control is looked up again among
        // them.
        PonerElControlSegunLaFicha();
        AvisarDeLoQueSeVeEnStocks();
    }

    /// <summary>
    /// Ficha nueva todavía no guardada: está en edición y aún no tiene código original.
    /// </summary>
    public bool EsArticuloSinGuardar => IsEnEdicion && string.IsNullOrWhiteSpace(_codArticuloOriginal);

    /// <summary>
    /// All three lists are cleared first, so a blank code leaves them empty. The provider list gets
    /// the screen's current provider, reference and cost price, which may not be saved yet. A
    /// failure in any of the three reads is reported in the stock notice, not in its own notice.
    /// </summary>
    public void CargarProveedoresYLotes()
    {
        ProveedoresDelArticulo.Clear();
        LotesDelArticulo.Clear();
        VariantesDelArticulo.Clear();
        if (string.IsNullOrWhiteSpace(CodigoArticulo))
            return;
        try
        {
            foreach (SolvaDor.Modules.Articulos.Models.ArticuloProveedor fila in
                AccessArticuloProveedoresRepository.LosDelArticulo(CodigoArticulo, CodProveedor,
                    CodArticuloProveedor, PrecioCoste))
                ProveedoresDelArticulo.Add(fila);
            foreach (SolvaDor.Modules.Articulos.Models.LoteDeArticulo lote in AccessLotesRepository.LosDelArticulo(CodigoArticulo))
                LotesDelArticulo.Add(lote);
            foreach (SolvaDor.Modules.Articulos.Models.VarianteDeArticulo variante in AccessVariantesRepository.LosDelArticulo(CodigoArticulo))
                VariantesDelArticulo.Add(variante);
        }
        catch (Exception ex)
        {
            StockAviso = ex.Message;
            StockAvisoColor = "#C00000";
        }
    }

    /// <summary>
    /// The default provider is written to the database at once, not through Guardar. Setting
    /// CodProveedor triggers a description lookup from the providers table. The next assignment
    /// then overwrites that description with the name carried by the chosen row.
    /// </summary>
    public void PonerProveedorPorDefecto(SolvaDor.Modules.Articulos.Models.ArticuloProveedor fila)
    {
        AccessArticuloProveedoresRepository.PonerPorDefecto(CodigoArticulo, fila.CodProveedor, fila.Referencia);
        CodProveedor = fila.CodProveedor;
        DescripcionProveedor = fila.NombreProveedor;
        CodArticuloProveedor = fila.Referencia;
        CargarProveedoresYLotes();
    }

    /// <summary>
    /// Setting the code fires OnCodTipoArticuloChanged, which looks the description up. The
    /// assignment that follows then replaces it with the row's own description.
    /// </summary>
    public void AsignarTipoArticulo(LookupRow fila)
    {
        CodTipoArticulo = fila.GetString("CodTipo");
        DescripcionTipoArticulo = fila.GetString("Descripcion");
    }

    /// <summary>
    /// Prefers the full load from the grid row. If the code is not in the visible grid, only code,
    /// name and type are copied from the record and the side lists are reloaded. Every other field
    /// keeps whatever it held before.
    /// </summary>
    protected override void MostrarRegistro(Articulo articulo)
    {
        ArticuloSeleccionado = articulo;
        if (!CargarArticuloCompletoPorCodigo(articulo.Codigo))
        {
            CodigoArticulo = articulo.Codigo;
            NombreArticulo = articulo.Nombre;
            CodTipoArticulo = articulo.CodTipoArticulo;
            DescripcionTipoArticulo = articulo.DescripcionTipoArticulo;
            StockAviso = "";
            CargarStocksArticulo();
            CargarPreciosEspecialesArticulo();
            CargarMateriasPrimasArticulo();
            CargarEquivalenciasArticulo();
        }
    }

    /// <summary>
    /// Coste medio y precio medio de venta del artículo, calculados a hoy con su
    /// historial de compras y ventas.
    /// </summary>
    private void CalcularCosteYVenta()
    {
        _costeMedioCalculado = null;
        CosteMedioCalculadoTexto = "";
        PrecioVentaMedioCalculadoTexto = "";
        if (string.IsNullOrWhiteSpace(CodigoArticulo))
            return;

        using System.Data.Common.DbConnection conexion = AppSession.CrearConexionEmpresa();
        conexion.Open();
        // The calculation is asked for one code as of today. Its result is keyed by the trimmed
        // code, so a code with surrounding spaces is looked up trimmed.
        if (!AccessArticuloRepository.CostesYVentasCalculados(conexion, new[] { CodigoArticulo }, DateTime.Today)
                .TryGetValue(CodigoArticulo.Trim(), out var calculados))
            return;

        var formatter = new SolvaDor.Shared.Formatting.SolvaDorNumberFormatService();
        _costeMedioCalculado = calculados.CosteMedio;
        // A null average cost leaves its text empty. _costeMedioCalculado keeps the null, and
        // ValorTotalStock then uses zero.
        if (calculados.CosteMedio.HasValue)
            CosteMedioCalculadoTexto = formatter.FormatearPrecio(calculados.CosteMedio.Value);
        if (calculados.PrecioMedioVenta.HasValue)
            PrecioVentaMedioCalculadoTexto = formatter.FormatearPrecio(calculados.PrecioMedioVenta.Value);
    }

    /// <summary>
    /// Carga los stocks del artículo por almacén (AccessStockRepository), junto con sus
    /// proveedores, lotes y variantes y el coste medio calculado.
    /// </summary>
    public void CargarStocksArticulo()
    {
        // los proveedores, lotes y variantes dependen del artículo y de su precio de coste
        CargarProveedoresYLotes();

        // Notifying right after the clear refreshes the stock value while the stock list is empty.
        // The final notification recomputes it with the new rows and cost.
        StocksArticulo.Clear();
        OnPropertyChanged(nameof(ValorTotalStock));
        try
        {
            // El coste medio no esta guardado en ningun sitio: se calcula al abrir
            // el articulo para poder ver su valor a coste medio.
            CalcularCosteYVenta();
        }
        catch (Exception ex)
        {
            // un fallo del cálculo no impide cargar los stocks
            StockAviso = SolvaDor.Shared.I18n.LanguageService.T("Articulos.Calculado.Fallo", "No se han podido calcular el coste y las ventas") + ": " + ex.Message;
            StockAvisoColor = "#C00000";
        }

        // Checked after the cost step, so a blank code still clears the stocks, the calculated
        // texts and the side lists.
        if (string.IsNullOrWhiteSpace(CodigoArticulo))
            return;

        try
        {
            foreach (StockArticulo stockFila in _stockRepository.ObtenerPorArticulo(CodigoArticulo))
            {
                // el almacen sale en el stock por codigo: en la tabla va su descripcion
                stockFila.DescripcionAlmacen = _stockRepository.ObtenerDescripcionAlmacen(stockFila.CodAlmacen);
                StocksArticulo.Add(stockFila);
            }
        }
        catch (Exception ex)
        {
            StockAviso = "No se han podido cargar los stocks: " + ex.Message;
            StockAvisoColor = "#C00000";
        }
        
        // con los stocks y el coste medio ya cargados
        OnPropertyChanged(nameof(ValorTotalStock));
    }

    /// <summary>
    /// Valor del stock segun <see cref="SolvaDor.Shared.Articulos.ReglasValorDeStock.Valor"/>
    /// con los stocks de todos los almacenes, el coste medio calculado y el precio de coste;
    /// vacío si el artículo está marcado como Stockable.
    /// </summary>
    public string ValorTotalStock
    {
        get
        {
            // Nothing is computed while Stockable is true, and the getter returns an empty string.
            if (Stockable) return string.Empty;
            
            // Recomputed on every read. Each stock text and the cost price are parsed with
            // NumeroDeLaFicha, so unreadable values count as zero. A missing calculated average
            // cost is passed as zero.
            decimal? valor = SolvaDor.Shared.Articulos.ReglasValorDeStock.Valor(
                StocksArticulo.Select(s => NumeroDeLaFicha(s.StockActual)),
                _costeMedioCalculado ?? decimal.Zero,
                NumeroDeLaFicha(PrecioCoste));

            // When the rules return no value, the field shows empty. Otherwise the total is
            // rounded and then formatted.
            if (!valor.HasValue) return string.Empty;
                        var formatter = new SolvaDor.Shared.Formatting.SolvaDorNumberFormatService();
            return formatter.FormatearTotal(formatter.RedondearTotal(valor.Value));
        }
    }

    /// <summary>
    /// Accepts both comma-decimal and dot-decimal texts. "1.234,56" contains a comma, so its dots
    /// are dropped and the comma becomes a dot, giving 1234.56. "1234.56" has no comma and parses
    /// as is. Null, blank or unreadable text gives zero.
    /// </summary>
    private static decimal NumeroDeLaFicha(string? texto)
    {
        string t = (texto ?? string.Empty).Trim();
        if (t.Contains(',')) t = t.Replace(".", string.Empty).Replace(",", ".");
        return decimal.TryParse(t, System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture, out decimal n) ? n : decimal.Zero;
    }

    [RelayCommand]
    private void TraspasarStock()
    {
        try
        {
            // The comma is turned into a dot and the text is parsed in the invariant culture.
            // "2,5" becomes 2.5. "1.234,5" becomes "1.234.5", which fails, so the invalid-number
            // notice is shown and nothing is moved.
            if (!decimal.TryParse(StockCantidadTraspaso?.Replace(",", "."), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal cantidad))
            {
                StockAviso = "La cantidad a traspasar no es un número válido.";
                StockAvisoColor = "#C00000";
                return;
            }
            // A lot is sent only when lots are shown for this article, and a size and colour only
            // when sizes are shown. Otherwise the repository gets null for each.
            _stockRepository.Traspasar(CodigoArticulo, StockCodAlmacenOrigen, StockCodAlmacenDestino, cantidad, StockCodTipoMovimientoTraspaso,
                MostrarLoteEnStocks ? StockLoteTraspaso : null, MostrarTallasEnStocks ? StockTallaTraspaso : null, MostrarTallasEnStocks ? StockColorTraspaso : null);
            // Interpolation formats the quantity in the current culture with up to four decimals,
            // so 2.5 shows as "2,5" under a comma culture.
            StockAviso = $"Traspasadas {cantidad:0.####} unidades de {StockCodAlmacenOrigen} a {StockCodAlmacenDestino}.";
            StockAvisoColor = "#008000";
            
            // The transfer inputs are cleared only after the repository call returns. A failed
            // transfer keeps them on screen for the user to correct.
            StockCodAlmacenOrigen = ""; StockDescripcionAlmacenOrigen = "";
            StockCodAlmacenDestino = ""; StockDescripcionAlmacenDestino = "";
            StockCodTipoMovimientoTraspaso = ""; StockDescripcionTipoMovimientoTraspaso = "";
            StockCantidadTraspaso = "";
            StockLoteTraspaso = ""; StockTallaTraspaso = ""; StockColorTraspaso = "";
            CargarStocksArticulo();
            CargarProveedoresYLotes();
        }
        catch (Exception ex)
        {
            StockAviso = ex.Message;
            StockAvisoColor = "#C00000";
        }
    }

    /// <summary>
    /// Lo que dice el aviso al regularizar un stock. Sin lote ni talla: el almacén y la
    /// cantidad. Con lote o talla/color: el lote (o la talla y el color), el almacén, la
    /// cantidad contada y el stock que había antes, con su propia clave de traducción.
    /// </summary>
    private string TextoDeRegularizado(string almacen, decimal contado, string lote, string talla, string color)
    {
        string cantidad = contado.ToString("0.####", System.Globalization.CultureInfo.CurrentCulture);
        // Blank parts are dropped: size "M" and colour "Rojo" give "M / Rojo", size "M" alone
        // gives "M". The caller passes trimmed, non-null strings.
        string detalle = string.Join(" / ", new[] { talla, color }.Where(x => x.Length > 0));
        if (lote.Length == 0 && detalle.Length == 0)
            return SolvaDor.Shared.I18n.LanguageService.T("Stocks.Aviso.Regularizado")
                .Replace("{0}", almacen).Replace("{1}", cantidad);
        // lo que había en ese almacen antes de ajustar: StocksArticulo todavia
        // trae el valor de antes, solo se vuelve a cargar al final
        string antes = StocksArticulo.FirstOrDefault(s =>
            string.Equals(s.CodAlmacen?.Trim(), almacen.Trim(), StringComparison.OrdinalIgnoreCase))?.StockActual ?? "0";
        // A lot takes precedence over size and colour in choosing the translation key and the
        // first placeholder.
        string clave = lote.Length > 0 ? "Stocks.Aviso.RegularizadoLote" : "Stocks.Aviso.RegularizadoTalla";
        return SolvaDor.Shared.I18n.LanguageService.T(clave)
            .Replace("{0}", lote.Length > 0 ? lote : detalle)
            .Replace("{1}", almacen).Replace("{2}", cantidad).Replace("{3}", antes);
    }

    [RelayCommand]
    private void RegularizarStock()
    {
        try
        {
            // Parsed the same way as the transfer quantity, so "1.234,5" is rejected here too.
            if (!decimal.TryParse(StockCantidadRegularizar?.Replace(",", "."), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal cantidad))
            {
                StockAviso = "La cantidad a regularizar no es un número válido.";
                StockAvisoColor = "#C00000";
                return;
            }

            // el aviso se basa en lo que se ha elegido, guardado ANTES de limpiar los campos
            string almacenRegularizado = StockCodAlmacenRegularizar;
            // Lot, size and colour are trimmed and kept only if they are visible for the article.
            // Otherwise they are empty, which makes the notice fall back to the
            // warehouse-and-quantity text.
            string loteRegularizado = MostrarLoteEnStocks ? (StockLoteRegularizar ?? "").Trim() : "";
            string tallaRegularizada = MostrarTallasEnStocks ? (StockTallaRegularizar ?? "").Trim() : "";
            string colorRegularizado = MostrarTallasEnStocks ? (StockColorRegularizar ?? "").Trim() : "";

            _stockRepository.Regularizar(CodigoArticulo, StockCodAlmacenRegularizar, StockCodTipoMovimientoRegularizar, cantidad,
                MostrarLoteEnStocks ? StockLoteRegularizar : null,
                MostrarTallasEnStocks ? StockTallaRegularizar : null, MostrarTallasEnStocks ? StockColorRegularizar : null);
            // The notice is cleared before reloading, so an error written by the reloads stays
            // visible. The success text below is only written when the notice is still empty
            // afterwards.
            StockAviso = "";
            
            StockCodAlmacenRegularizar = ""; StockDescripcionAlmacenRegularizar = "";
            StockCodTipoMovimientoRegularizar = ""; StockDescripcionTipoMovimientoRegularizar = "";
            StockCantidadRegularizar = "";
            StockLoteRegularizar = ""; StockTallaRegularizar = ""; StockColorRegularizar = "";
            CargarStocksArticulo();
            CargarProveedoresYLotes();
            if (StockAviso.Length == 0)
            {
                StockAviso = TextoDeRegularizado(almacenRegularizado, cantidad, loteRegularizado,
                    tallaRegularizada, colorRegularizado);
                // una regularizacion que ha salido bien no se enseña en rojo
                StockAvisoColor = "#008000";
            }
        }
        catch (Exception ex)
        {
            StockAviso = ex.Message;
            StockAvisoColor = "#C00000";
        }
    }

    protected override void LimpiarPantalla()
    {
        // Clearing the grid selection does not load anything, because the grid handler ignores
        // null.
        ArticuloSeleccionado = null;
        ArticuloGridSeleccionado = null;
        // Setting each code to blank fires its change handler, which sets the matching description
        // to empty. That is why most description fields are not cleared one by one here.
        CodigoArticulo = "";
        NombreArticulo = "";
        CodTipoArticulo = "";
        DescripcionTipoArticulo = "";
        CodProveedor = "";
        DescripcionProveedor = "";
        CodFamilia = "";
        DescripcionFamilia = "";
        CodSubFamilia = "";
        DescripcionSubFamilia = "";
        CodIva = "";
        DescripcionIva = "";
        CodArticuloProveedor = "";
        TipoUnidad = "";
        UnidadBulto = "";
        Peso = "";
        Volumen = "";
        Comision = "";
        EcoTasa = "";
        CodMercanciaIntrastat = "";
        CodNatAdicCombIntrastat = "";
        CodAcabado = "";
        CodLibre = "";
        CodLibre1 = "";
        CodLibre2 = "";
        CodLibre3 = "";
        PrecioCoste = "";
        PrecioCosteMedio = "";
        PrecioVentaMedio = "";
        Pvp1 = "";
        Pvp2 = "";
        Pvp3 = "";
        Pvp4 = "";
        PvpIva = "";
        Descuento1 = "";
        Descuento2 = "";
        Descuento3 = "";
        Descuento4 = "";
        Descuento5 = "";
        Descuento6 = "";
        ContrapartidaCompras = "";
        ContrapartidaVentas = "";
        CodCentroCoste = "";
        Observaciones = "";
        DescripcionAmpliada = "";
            ImagenArchivo = "";
        Entrada = "";
        FechaBaja = "";
        Stockable = false;
        LlevaLotes = false;
        LlevaTallas = false;
        // Both flags are false by this point, so the combo moves to the no-control option when it
        // is present.
        PonerElControlSegunLaFicha();
        VariantesDelArticulo.Clear();
        DadoDeBaja = false;
        Deposito = false;
        ImprimirDescAmpliada = false;
        StocksArticulo.Clear();
        _costeMedioCalculado = null;
        CosteMedioCalculadoTexto = "";
        PrecioVentaMedioCalculadoTexto = "";
        PreciosEspecialesArticulo.Clear();
        MateriasPrimasArticulo.Clear();
        PrecioCosteMateriaPrima = "0,0000000";
        EquivalenciasArticulo.Clear(); EquivalenciaInput = ""; EquivalenciaInputDescripcion = ""; EquivalenciasAviso = "";
        StockCodAlmacenOrigen = "";
        StockDescripcionAlmacenOrigen = "";
        StockCodAlmacenDestino = "";
        StockDescripcionAlmacenDestino = "";
        StockCodTipoMovimientoTraspaso = "";
        StockDescripcionTipoMovimientoTraspaso = "";
        StockCantidadTraspaso = "";
        StockCodAlmacenRegularizar = "";
        StockDescripcionAlmacenRegularizar = "";
        StockCodTipoMovimientoRegularizar = "";
        StockDescripcionTipoMovimientoRegularizar = "";
        StockCantidadRegularizar = "";
        StockAviso = "";
    }

    protected override void NuevoRegistro()
    {
        // Cleared before the screen is emptied, so AceptarEdicion takes the insert branch and
        // EsArticuloSinGuardar turns true once editing starts.
        _codArticuloOriginal = "";
        LimpiarPantalla();
        // al dar de alta un artículo se pone el tipo de artículo marcado como valor por defecto
        string tipoDefecto = (SolvaDor.Shared.Context.SolvaDorRuntimeContext.ValoresDefecto.CodTipoArticulo ?? "").Trim();
        // The default type is trimmed and used only if not blank. Setting it fires the type
        // description lookup.
        if (tipoDefecto.Length > 0) CodTipoArticulo = tipoDefecto;
        IsEnEdicion = true;
    }

    protected override void ModificarRegistro()
    {
        if (string.IsNullOrWhiteSpace(CodigoArticulo))
            return;

        // The update is keyed by this captured code. CodigoArticulo itself is not among the update
        // arguments.
        _codArticuloOriginal = CodigoArticulo;
        IsEnEdicion = true;
    }

    protected override void AceptarEdicion()
    {
        if (string.IsNullOrWhiteSpace(_codArticuloOriginal))
        {
            // The insert needs a code. The exception leaves the form in edit mode with everything
            // the user typed.
            if (string.IsNullOrWhiteSpace(CodigoArticulo))
                throw new InvalidOperationException("Introduce un código de artículo antes de guardar.");

            string codigoNuevo = CodigoArticulo.Trim();
            _articuloRepository.InsertarArticuloCompleto(
                codigoNuevo, NombreArticulo, CodTipoArticulo, CodFamilia, CodSubFamilia, CodProveedor, CodIva,
                CodArticuloProveedor, TipoUnidad, UnidadBulto, Peso, Volumen, Comision, EcoTasa,
                CodMercanciaIntrastat, CodNatAdicCombIntrastat, CodAcabado, CodLibre, CodLibre1, CodLibre2, CodLibre3,
                PrecioCoste, PrecioCosteMedio, PrecioVentaMedio,
                Pvp1, Pvp2, Pvp3, Pvp4, PvpIva,
                Descuento1, Descuento2, Descuento3, Descuento4, Descuento5, Descuento6,
                ContrapartidaCompras, ContrapartidaVentas, Observaciones, DescripcionAmpliada,
                ImagenArchivo, Entrada, FechaBaja, Stockable, DadoDeBaja, Deposito, ImprimirDescAmpliada, CodCentroCoste);
            // From here on the article counts as saved, and the code stored is the trimmed one.
            _codArticuloOriginal = codigoNuevo;
            AccessVariantesRepository.GuardarControl(codigoNuevo, LlevaLotes, LlevaTallas);

            // Edit mode is left before refreshing, so selection changes during the reload load
            // rows again. The final call then opens the new article by its code, in the grid as
            // just reloaded.
            IsEnEdicion = false;
            RefrescarRegistros();
            CargarArticuloCompletoPorCodigo(_codArticuloOriginal);
            return;
        }

        // Debug: registrar antes de actualizar
        try
        {
            System.IO.File.AppendAllText("C:\\FuentesIxtanex\\solvaDor\\debug_guardado_articulos.txt",
                $"{System.DateTime.Now:HH:mm:ss.fff} [VIEWMODEL V148] AceptarEdicion: CodigoArticulo='{CodigoArticulo}', ImagenArchivo='{ImagenArchivo}'{System.Environment.NewLine}");
        }
        catch { }

        _articuloRepository.ActualizarArticuloCompleto(
            _codArticuloOriginal, NombreArticulo, CodTipoArticulo, CodFamilia, CodSubFamilia, CodProveedor, CodIva,
            CodArticuloProveedor, TipoUnidad, UnidadBulto, Peso, Volumen, Comision, EcoTasa,
            CodMercanciaIntrastat, CodNatAdicCombIntrastat, CodAcabado, CodLibre, CodLibre1, CodLibre2, CodLibre3,
            PrecioCoste, PrecioCosteMedio, PrecioVentaMedio,
            Pvp1, Pvp2, Pvp3, Pvp4, PvpIva,
            Descuento1, Descuento2, Descuento3, Descuento4, Descuento5, Descuento6,
            ContrapartidaCompras, ContrapartidaVentas, Observaciones, DescripcionAmpliada,
            ImagenArchivo, Entrada, FechaBaja, Stockable, DadoDeBaja, Deposito, ImprimirDescAmpliada, CodCentroCoste);
        // el control de lotes/tallas se guarda con la ficha
        AccessVariantesRepository.GuardarControl(_codArticuloOriginal, LlevaLotes, LlevaTallas);
        // la fila de la tabla toma los campos recien escritos; si no, el cambio
        // no se veía en la tabla hasta salir y volver a entrar.
        ActualizarFilaGridActualDesdePantalla();
        // Still in edit mode, so setting ArticuloSeleccionado here does not call
        // MostrarRegistroActual through OnArticuloSeleccionadoChanged.
        SincronizarRegistroAntiguoPorCodigo(_codArticuloOriginal);
        IsEnEdicion = false;
        // Edit mode ends before this reload, so the card is refilled from the patched row and its
        // side lists are read again.
        CargarArticuloCompletoPorCodigo(_codArticuloOriginal);
        // si queda de baja y no se muestran las bajas, se vuelve a filtrar
        if (DadoDeBaja && !MostrarDeBaja)
            VolverAFiltrarSinPerderElSitio();
    }

    /// <summary>
    /// Copia lo que hay en pantalla a la fila de la tabla del artículo actual (la
    /// de su código original o, si no lo tiene, la elegida).
    /// </summary>
    private void ActualizarFilaGridActualDesdePantalla()
    {
        // A saved article is found in the visible grid by its original code under either code
        // column, compared case-insensitively. A new one uses the selected row. If neither exists,
        // nothing is patched.
        LookupRow? row = string.IsNullOrWhiteSpace(_codArticuloOriginal)
            ? ArticuloGridSeleccionado
            : ArticuloGridRows.FirstOrDefault(fila =>
                string.Equals(fila.GetString("CodArticulo"), _codArticuloOriginal, StringComparison.OrdinalIgnoreCase)
                || string.Equals(fila.GetString("CodigoArticulo"), _codArticuloOriginal, StringComparison.OrdinalIgnoreCase));
        if (row is null) return;

        // Because the grid rows are the same objects as those in _articuloGridRowsOriginales,
        // patching this row also updates the unfiltered copy used for filtering.
        SetFirstExistingValue(row, new[] { "CodArticulo", "CodigoArticulo" }, CodigoArticulo);
        SetFirstExistingValue(row, new[] { "Descripcion", "NombreArticulo" }, NombreArticulo);
        SetFirstExistingValue(row, new[] { "TipoArticulo", "CodTipo", "CodTipoArticulo" }, CodTipoArticulo);
        SetFirstExistingValue(row, new[] { "CodFamilia" }, CodFamilia);
        SetFirstExistingValue(row, new[] { "CodSubFamil", "CodSubFamilia", "CodSubFam" }, CodSubFamilia);
        SetFirstExistingValue(row, new[] { "CodProveedc", "CodProveec", "CodProveedor" }, CodProveedor);
        SetFirstExistingValue(row, new[] { "CodIva", "CodIvaRepercutido" }, CodIva);
        // Only the first of these column names present in the row is written. When none is
        // present, the reference is not stored in the row at all.
        SetFirstExistingValue(row, new[] { "CodArticuloProveedor", "CodigoArticuloProveedor", "CodArticuloP",
            "CodArticuloProveed", "CodArtProveedor", "ReferenciaProveedor", "SuReferencia", "SuReferenciaProveedor",
            "SuRef", "ReferProveedor", "Referencia", "Su Referencia" }, CodArticuloProveedor);
        SetFirstExistingValue(row, new[] { "TipoUnidad" }, TipoUnidad);
        SetFirstExistingValue(row, new[] { "UnidadBulto" }, UnidadBulto);
        SetFirstExistingValue(row, new[] { "Peso" }, Peso);
        SetFirstExistingValue(row, new[] { "Volumen" }, Volumen);
        SetFirstExistingValue(row, new[] { "Comision" }, Comision);
        SetFirstExistingValue(row, new[] { "ECOTasa", "ECOtasa", "EcoTasa" }, EcoTasa);
        SetFirstExistingValue(row, new[] { "CodNatCombIntrastat", "CodMercanciaIntrastat" }, CodMercanciaIntrastat);
        SetFirstExistingValue(row, new[] { "CodNatAdicCombIntrastat" }, CodNatAdicCombIntrastat);
        SetFirstExistingValue(row, new[] { "CodAcabado" }, CodAcabado);
        SetFirstExistingValue(row, new[] { "CodLibre" }, CodLibre);
        SetFirstExistingValue(row, new[] { "CodLibre1" }, CodLibre1);
        SetFirstExistingValue(row, new[] { "CodLibre2" }, CodLibre2);
        SetFirstExistingValue(row, new[] { "CodLibre3" }, CodLibre3);
        SetFirstExistingValue(row, new[] { "PrecioCoste" }, PrecioCoste);
        SetFirstExistingValue(row, new[] { "PrecioCosteMedio" }, PrecioCosteMedio);
        SetFirstExistingValue(row, new[] { "PrecioVentaMedio" }, PrecioVentaMedio);
        SetFirstExistingValue(row, new[] { "PVP1" }, Pvp1);
        SetFirstExistingValue(row, new[] { "PVP2" }, Pvp2);
        SetFirstExistingValue(row, new[] { "PVP3" }, Pvp3);
        SetFirstExistingValue(row, new[] { "PVP4" }, Pvp4);
        SetFirstExistingValue(row, new[] { "PVP+Iva", "PVPIva", "PvpIva" }, PvpIva);
        SetFirstExistingValue(row, new[] { "Descuento1" }, Descuento1);
        SetFirstExistingValue(row, new[] { "Descuento2" }, Descuento2);
        SetFirstExistingValue(row, new[] { "Descuento3" }, Descuento3);
        SetFirstExistingValue(row, new[] { "Descuento4" }, Descuento4);
        SetFirstExistingValue(row, new[] { "Descuento5" }, Descuento5);
        SetFirstExistingValue(row, new[] { "Descuento6" }, Descuento6);
        SetFirstExistingValue(row, new[] { "ContrapartidaCompras" }, ContrapartidaCompras);
        SetFirstExistingValue(row, new[] { "ContrapartidaVentas" }, ContrapartidaVentas);
        SetFirstExistingValue(row, new[] { "CodCentroCoste" }, CodCentroCoste);
        SetFirstExistingValue(row, new[] { "Observaciones" }, Observaciones);
        SetFirstExistingValue(row, new[] { "DescripcionAmpliada" }, DescripcionAmpliada);
            SetFirstExistingValue(row, new[] { "Imagen", "ImagenArchivo" }, ImagenArchivo);
        SetFirstExistingValue(row, new[] { "Entrada" }, Entrada);
        SetFirstExistingValue(row, new[] { "FechaBaja" }, FechaBaja);
        // Flags are written as "True" or "False", which GetBool reads back through bool.TryParse.
        SetFirstExistingValue(row, new[] { "Stockable" }, Stockable ? "True" : "False");
        SetFirstExistingValue(row, new[] { "DadoDeBaja" }, DadoDeBaja ? "True" : "False");
        SetFirstExistingValue(row, new[] { "Deposito" }, Deposito ? "True" : "False");
        SetFirstExistingValue(row, new[] { "ImprimirDescAmpliada" }, ImprimirDescAmpliada ? "True" : "False");
        // The two columns are filled from the single control chosen by the rules, so at most one
        // of them is written as "True".
        SolvaDor.Shared.Articulos.ControlDeArticulo control =
            SolvaDor.Shared.Articulos.ReglasTallasYColores.Control(LlevaLotes, LlevaTallas);
        SetFirstExistingValue(row, new[] { "LlevaLotes" },
            control == SolvaDor.Shared.Articulos.ControlDeArticulo.Lotes ? bool.TrueString : bool.FalseString);
        SetFirstExistingValue(row, new[] { "LlevaTallas" },
            control == SolvaDor.Shared.Articulos.ControlDeArticulo.TallasYColores ? bool.TrueString : bool.FalseString);

        // Re-selecting the row happens while still in edit mode, so the grid handler returns early
        // and nothing is reloaded.
        ArticuloGridSeleccionado = row;
        // Only code, name and type are copied into the record shown in the record list.
        if (ArticuloSeleccionado is not null)
        {
            ArticuloSeleccionado.Codigo = CodigoArticulo;
            ArticuloSeleccionado.Nombre = NombreArticulo;
            ArticuloSeleccionado.CodTipoArticulo = CodTipoArticulo;
            ArticuloSeleccionado.DescripcionTipoArticulo = DescripcionTipoArticulo;
        }
    }

    /// <summary>
    /// Escribe el valor en el primero de los campos que exista en la fila.
    /// </summary>
    private static void SetFirstExistingValue(LookupRow row, string[] fieldNames, string value)
    {
        foreach (string fieldName in fieldNames)
        {
            if (!row.Values.ContainsKey(fieldName))
                continue;
            row[fieldName] = value;
            return;
        }
    }

    /// <summary>
    /// Carpeta ImagenesArticulos junto a la BD de la empresa (se crea si no existe);
    /// la BD solo lleva el nombre del archivo.
    /// </summary>
    public static string ObtenerCarpetaImagenesArticulos()
    {
        // If the database path has no directory part, carpetaBd is empty. The folder is then
        // "ImagenesArticulos" relative to the current directory.
        string carpetaBd = System.IO.Path.GetDirectoryName(AppSession.RutaBaseDatosEmpresa) ?? string.Empty;
        string carpeta = System.IO.Path.Combine(carpetaBd, "ImagenesArticulos");
        // Runs on every call. CreateDirectory does nothing when the folder already exists, so even
        // read-only callers ensure the folder is there.
        System.IO.Directory.CreateDirectory(carpeta);
        return carpeta;
    }

    /// <summary>
    /// ruta completa del archivo de la imagen actual del artículo (vacío si no hay
    /// nombre o el archivo ya no existe en la carpeta de imágenes).
    /// </summary>
    public string ObtenerRutaCompletaImagen()
    {
        if (string.IsNullOrWhiteSpace(ImagenArchivo))
            return string.Empty;
        // The stored name is combined with the folder as is. A file that has gone missing yields
        // an empty path rather than an exception.
        string completa = System.IO.Path.Combine(ObtenerCarpetaImagenesArticulos(), ImagenArchivo);
        return System.IO.File.Exists(completa) ? completa : string.Empty;
    }

    /// <summary>
    /// Copia el archivo que el usuario haya seleccionado a la carpeta ImagenesArticulos,
    /// renombrado con el código del artículo, y guarda el nombre en ImagenArchivo.
    /// La imagen nunca va en la BD, sólo su nombre.
    /// </summary>
    public void EstablecerImagenDesdeArchivoOrigen(string rutaArchivoOrigen)
    {
        if (string.IsNullOrWhiteSpace(CodigoArticulo))
            throw new InvalidOperationException("Guarda primero el código de artículo antes de importar una imagen.");
        if (!System.IO.File.Exists(rutaArchivoOrigen))
            throw new InvalidOperationException("No se encuentra el archivo seleccionado.");

        string extension = System.IO.Path.GetExtension(rutaArchivoOrigen);
        // The stored name is always the trimmed code plus the source's extension. Code " A100 "
        // with "foto.PNG" gives "A100.PNG".
        string nombreDestino = CodigoArticulo.Trim() + extension;
        string carpetaImagenes = ObtenerCarpetaImagenesArticulos();
        string rutaDestino = System.IO.Path.Combine(carpetaImagenes, nombreDestino);

        // si ya había otra imagen con otro nombre, se quita (no se acumulan basura en la carpeta)
        if (!string.IsNullOrWhiteSpace(ImagenArchivo) &&
            !string.Equals(ImagenArchivo, nombreDestino, StringComparison.OrdinalIgnoreCase))
        {
            string rutaAnterior = System.IO.Path.Combine(carpetaImagenes, ImagenArchivo);
            try { if (System.IO.File.Exists(rutaAnterior)) System.IO.File.Delete(rutaAnterior); }
            catch { /* si está en uso, se queda sin borrar; el nombre nuevo manda igualmente */ }
        }

        // Overwrite lets a second import for the same article replace the previous copy.
        System.IO.File.Copy(rutaArchivoOrigen, rutaDestino, overwrite: true);
        ImagenArchivo = nombreDestino;
    }

    /// <summary>
    /// Quita la imagen (el archivo de la carpeta se borra y ImagenArchivo pasa a vacío).
    /// El cambio del campo en la BD se confirma después con el botón Guardar, igual que cualquier
    /// otro campo editado.
    /// </summary>
    public void QuitarImagenArticulo()
    {
        // With no name there is nothing to delete and the field is left unchanged.
        if (string.IsNullOrWhiteSpace(ImagenArchivo))
            return;
        try
        {
            string completa = System.IO.Path.Combine(ObtenerCarpetaImagenesArticulos(), ImagenArchivo);
            if (System.IO.File.Exists(completa)) System.IO.File.Delete(completa);
        }
        catch { /* si no se puede borrar el archivo, se quita igualmente del campo */ }
        ImagenArchivo = "";
    }

    protected override void CancelarEdicion()
    {
        // Edit mode is left first so the redisplay is allowed to reload the card from its grid
        // row. This discards whatever was typed.
        IsEnEdicion = false;
        MostrarRegistroActual();
    }

    /// <summary>
    /// Recarga la tabla completa de artículos y la lista de registros.
    /// </summary>
    protected override void RefrescarRegistros()
    {
        // The grid is loaded before the records so that opening a card by code finds the fresh
        // rows.
        CargarGridArticulosCompleta();
        CargarRegistros(_articuloRepository.ObtenerTodos());
    }

    /// <summary>
    /// Toda la tabla Articulos, no solo Codigo y Nombre: los campos y sus titulos
    /// los da el repositorio.
    /// </summary>
    private void CargarGridArticulosCompleta()
    {
        ArticuloGridFields.Clear();
        ArticuloGridRows.Clear();
        // The unfiltered copy and the description cache are dropped, so both are rebuilt from the
        // new rows rather than the old ones.
        OlvidarLaListaParaFiltrar();

        try
        {
            var campos = _genericRepository.ObtenerCampos("Articulos");
            foreach (var campo in campos)
                ArticuloGridFields.Add(campo);

            var filas = _genericRepository.ObtenerRegistros("Articulos", campos);
            ArticuloGridRows.CambiarTodo(filas);

            // Selecting the first row fires the grid handler, which loads that article unless the
            // form is in edit mode.
            if (ArticuloGridRows.Count > 0)
                ArticuloGridSeleccionado = ArticuloGridRows[0];
        }
        catch (Exception ex)
        {
            // hacer visible el fallo exacto en vez de esconderlo
            CrearFallbackDesdeRepositorioArticulos(ex.Message);
        }

        // Captures the rows just loaded, or the fallback rows, as the unfiltered copy.
        CapturarGridOriginalSiHaceFalta();
    }

    private void CrearFallbackDesdeRepositorioArticulos(string motivo)
    {
        ArticuloGridFields.Clear();
        ArticuloGridRows.Clear();
        // The fallback has only three columns. AvisoCarga repeats the error message on every row
        // so the reason is visible in the grid.
        ArticuloGridFields.Add(new LookupField { Name = "CodArticulo", Caption = "CodArticulo", DataType = "Text" });
        ArticuloGridFields.Add(new LookupField { Name = "Descripcion", Caption = "Descripcion", DataType = "Text" });
        ArticuloGridFields.Add(new LookupField { Name = "AvisoCarga", Caption = "AvisoCarga", DataType = "Text" });

        foreach (var registro in Registros)
        {
            var fila = new LookupRow();
            fila["CodArticulo"] = registro.Codigo;
            fila["Descripcion"] = registro.Nombre;
            fila["AvisoCarga"] = motivo;
            ArticuloGridRows.Add(fila);
        }

        if (ArticuloGridRows.Count > 0)
            ArticuloGridSeleccionado = ArticuloGridRows[0];
    }

    /// <summary>
    /// Toda la información del artículo desde la misma fila que lo muestra, sin
    /// volver a pedirla a la base de datos.
    /// </summary>
    public void CargarArticuloCompletoDesdeFila(LookupRow row)
    {
        // FirstValue takes the first non-blank column among the aliases. Every code assignment
        // below fires its description lookup, so loading a card runs one query per code field.
        CodigoArticulo = FirstValue(row, "CodArticulo", "CodigoArticulo");
        NombreArticulo = FirstValue(row, "Descripcion", "NombreArticulo");
        CodProveedor = FirstValue(row, "CodProveedc", "CodProveec", "CodProveedor");
        CodFamilia = FirstValue(row, "CodFamilia");
        CodSubFamilia = FirstValue(row, "CodSubFamil", "CodSubFamilia", "CodSubFam");
        CodIva = FirstValue(row, "CodIva", "CodIvaRepercutido");
        CodArticuloProveedor = FirstValue(row, "CodArticuloProveedor", "CodigoArticuloProveedor", "CodArticuloP");
        CodTipoArticulo = FirstValue(row, "TipoArticulo", "CodTipo", "CodTipoArticulo");
        UnidadBulto = FirstValue(row, "UnidadBulto");
        Peso = FirstValue(row, "Peso");
        Volumen = FirstValue(row, "Volumen");
        TipoUnidad = FirstValue(row, "TipoUnidad");
        Comision = FirstValue(row, "Comision");
        ContrapartidaCompras = FirstValue(row, "ContrapartidaCompras");
        ContrapartidaVentas = FirstValue(row, "ContrapartidaVentas");
        CodCentroCoste = FirstValue(row, "CodCentroCoste");
        Observaciones = FirstValue(row, "Observaciones");
        PrecioCoste = FirstValue(row, "PrecioCoste");
        PrecioCosteMedio = FirstValue(row, "PrecioCosteMedio");
        PrecioVentaMedio = FirstValue(row, "PrecioVentaMedio");
        Descuento1 = FirstValue(row, "Descuento1");
        Descuento2 = FirstValue(row, "Descuento2");
        Descuento3 = FirstValue(row, "Descuento3");
        Descuento4 = FirstValue(row, "Descuento4");
        Descuento5 = FirstValue(row, "Descuento5");
        Descuento6 = FirstValue(row, "Descuento6");
        Pvp1 = FirstValue(row, "PVP1");
        Pvp2 = FirstValue(row, "PVP2");
        Pvp3 = FirstValue(row, "PVP3");
        Pvp4 = FirstValue(row, "PVP4");
        PvpIva = FirstValue(row, "PVP+Iva", "PVPIva", "PvpIva");
        EcoTasa = FirstValue(row, "ECOTasa", "EcoTasa");
        // Flags go through GetBool, which accepts text, numbers and several yes words.
        Stockable = GetBool(row, "Stockable");
        LlevaLotes = GetBool(row, "LlevaLotes");
        LlevaTallas = GetBool(row, "LlevaTallas");
        // Set after both flags are read, so the combo matches the stored control without writing
        // the flags back.
        PonerElControlSegunLaFicha();
        FechaBaja = FirstValue(row, "FechaBaja");
        DadoDeBaja = GetBool(row, "DadoDeBaja");
        Entrada = FirstValue(row, "Entrada");
        ImprimirDescAmpliada = GetBool(row, "ImprimirDescAmpliada");
        CodMercanciaIntrastat = FirstValue(row, "CodNatCombIntrastat", "CodMercanciaIntrastat");
        CodNatAdicCombIntrastat = FirstValue(row, "CodNatAdicCombIntrastat");
        CodAcabado = FirstValue(row, "CodAcabado");
        CodLibre = FirstValue(row, "CodLibre");
        CodLibre1 = FirstValue(row, "CodLibre1");
        Deposito = GetBool(row, "Deposito");
        CodLibre2 = FirstValue(row, "CodLibre2");
        CodLibre3 = FirstValue(row, "CodLibre3");
        DescripcionAmpliada = FirstValue(row, "DescripcionAmpliada");
            ImagenArchivo = FirstValue(row, "Imagen", "ImagenArchivo");
        // The stock notice is cleared before the reloads so that only errors from this article's
        // loads show.
        StockAviso = "";
        CargarStocksArticulo();
        CargarPreciosEspecialesArticulo();
        CargarMateriasPrimasArticulo();
        CargarEquivalenciasArticulo();
    }

    /// <summary>
    /// Busca la fila del código en la tabla, la elige y carga la ficha completa;
    /// false si el código no está en la tabla.
    /// </summary>
    public bool CargarArticuloCompletoPorCodigo(string codigo)
    {
        if (string.IsNullOrWhiteSpace(codigo))
            return false;

        // Only the visible grid is searched. A code hidden by the current filter returns false and
        // the card is not changed.
        LookupRow? row = ArticuloGridRows.FirstOrDefault(fila =>
            string.Equals(fila.GetString("CodArticulo"), codigo, StringComparison.OrdinalIgnoreCase)
            || string.Equals(fila.GetString("CodigoArticulo"), codigo, StringComparison.OrdinalIgnoreCase));
        if (row is null)
            return false;

        // With the flag set, selecting the row does not trigger a second load through the grid
        // handler. The finally block resets it even if loading throws.
        _sincronizandoDesdeRegistro = true;
        try
        {
            ArticuloGridSeleccionado = row;
            CargarArticuloCompletoDesdeFila(row);
        }
        finally
        {
            _sincronizandoDesdeRegistro = false;
        }
        return true;
    }

    private void SincronizarRegistroAntiguoPorCodigo(string codigo)
    {
        if (string.IsNullOrWhiteSpace(codigo))
            return;
        // The record is matched case-insensitively. ApuntarAlRegistro is called even when no
        // record matches.
        Articulo? antiguo = Registros.FirstOrDefault(a => string.Equals(a.Codigo, codigo, StringComparison.OrdinalIgnoreCase));
        ApuntarAlRegistro(antiguo);
        // Setting ArticuloSeleccionado fires OnArticuloSeleccionadoChanged. When called from the
        // grid handler, the grid flag makes it skip.
        if (antiguo is not null)
            ArticuloSeleccionado = antiguo;
    }

    /// <summary>
    /// Whitespace-only values count as missing: CodArticulo " " with CodigoArticulo "A1" gives
    /// "A1". The returned value is not trimmed, and no match gives "".
    /// </summary>
    private static string FirstValue(LookupRow row, params string[] fieldNames)
    {
        foreach (string fieldName in fieldNames)
        {
            string value = row.GetString(fieldName);
            if (!string.IsNullOrWhiteSpace(value))
                return value;
        }
        return "";
    }

    /// <summary>
    /// "1" and "-1" give true, and "0" gives false. "Verdadero" and "Si" give true. Any other word,
    /// such as "no", gives false, and so does a missing or blank column.
    /// </summary>
    private static bool GetBool(LookupRow row, params string[] fieldNames)
    {
        string value = FirstValue(row, fieldNames).Trim();
        if (string.IsNullOrWhiteSpace(value))
            return false;
        if (bool.TryParse(value, out bool parsed))
            return parsed;
        if (int.TryParse(value, out int asInt))
            return asInt != 0;
        return value.Equals("Sí", StringComparison.OrdinalIgnoreCase)
            || value.Equals("Si", StringComparison.OrdinalIgnoreCase)
            || value.Equals("Yes", StringComparison.OrdinalIgnoreCase)
            || value.Equals("True", StringComparison.OrdinalIgnoreCase)
            || value.Equals("Verdadero", StringComparison.OrdinalIgnoreCase);
    }

    private readonly GenericAccessLookupRepository _lookupDescriptionRepository = new();

    /// <summary>
    /// Guards against re-entry. While one description is being resolved, any lookup triggered from
    /// inside it is skipped.
    /// </summary>
    private bool _resolviendoDescripcionesLookup;

    /// <summary>
    /// Descripciones (código → descripción) de la tabla de cada campo de búsqueda,
    /// leídas una vez y guardadas para filtrar también por nombre.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, string>> _descripcionesParaFiltrar
        = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A blank code sets an empty description without querying. Any exception also sets an empty
    /// description, so a missing table or code never stops a card from loading.
    /// </summary>
    private void ResolverDescripcionLookup(
        string? codigo,
        string tableName,
        string keyField,
        string descriptionField,
        Action<string> setDescription)
    {
        if (_resolviendoDescripcionesLookup)
            return;

        try
        {
            _resolviendoDescripcionesLookup = true;

            if (string.IsNullOrWhiteSpace(codigo))
            {
                setDescription(string.Empty);
                return;
            }

            string descripcion = _lookupDescriptionRepository.ObtenerDescripcion(
                tableName,
                keyField,
                codigo,
                descriptionField);

            setDescription(descripcion);
        }
        catch
        {
            setDescription(string.Empty);
        }
        finally
        {
            _resolviendoDescripcionesLookup = false;
        }
    }

    /// <summary>
    /// Las dos casillas de búsqueda filtran a la vez.
    /// </summary>
    protected override bool LasDosCasillasFiltran => true;

    private void ConfigurarCamposBusquedaArticulos()
    {
        // Keys are the captions shown to the user and values are the table column names.
        // CodigosQuePasanLosFiltros turns the chosen caption back into the column name through
        // MapaCamposBusqueda.
        CargarCamposBusqueda(new Dictionary<string, string>
        {
            ["Código artículo"] = "CodArticulo",
            ["Descripción"] = "Descripcion",
            ["Tipo artículo"] = "TipoArticulo",
            ["Familia"] = "CodFamilia",
            ["Subfamilia"] = "CodSubFamil",
            ["Proveedor"] = "CodProveedor",
            ["IVA"] = "CodIva",
        });
    }

    protected override IEnumerable<Articulo> Filtrar(IEnumerable<Articulo> registros)
    {
        // quedan los artículos cuyas filas de la tabla pasan los filtros; si no hay
        // nada escrito para filtrar se quedan todos.
        HashSet<string>? codigos = CodigosQuePasanLosFiltros();
        // Records with a null code are tested as an empty code. Filtering is done on codes taken
        // from the grid rows, not on the records' own fields.
        return codigos is null ? registros : registros.Where(a => codigos.Contains(a.Codigo ?? string.Empty));
    }

    /// <summary>
    /// Los códigos de los artículos cuyas filas pasan los dos filtros (y el de bajas),
    /// o null si no hay nada que filtrar. El filtro lo hace
    /// <see cref="SolvaDor.Shared.Interfaz.ReglasFiltroDeDosCasillas"/> sobre las filas originales.
    /// </summary>
    private HashSet<string>? CodigosQuePasanLosFiltros()
    {
        // el campo elegido va con el nombre de la BASE, no con el alias que se ve
        string? campoReal = null;
        // With no field chosen, or an unknown caption, campoReal stays null and no per-field test
        // is passed to the filter rules.
        if (!string.IsNullOrWhiteSpace(CampoBusquedaSeleccionado)
            && MapaCamposBusqueda.TryGetValue(CampoBusquedaSeleccionado, out string? real))
            campoReal = real;

        // con texto escrito, el campo se mira por su código y también por su descripción
        Dictionary<string,string>? descripciones = !string.IsNullOrWhiteSpace(TextoBusqueda1) && campoReal is not null
            ? DescripcionesDelCampo(campoReal)
            : null;
        CapturarGridOriginalSiHaceFalta();
        // The rows tested are always the unfiltered copy. The last argument asks the rules to
        // leave out deactivated articles when they are not being shown.
        var codigosQuePasan = SolvaDor.Shared.Interfaz.ReglasFiltroDeDosCasillas.LasQuePasan(
            _articuloGridRowsOriginales, TextoBusqueda1,
            campoReal is null ? null : row => LoQueSeMiraDelCampo(row, campoReal, descripciones),
            TextoBusqueda2, !MostrarDeBaja);
        if (codigosQuePasan is null) return null;

        // Codes are collected case-insensitively, matching how Filtrar checks record codes against
        // them.
        var codigos = new HashSet<string>(
            codigosQuePasan.Select(row => FirstValueBusqueda(row, "CodArticulo", "CodigoArticulo")),
            StringComparer.OrdinalIgnoreCase);
        return codigos;
    }

    /// <summary>
    /// Lo que se compara con el texto buscado: el valor del campo y, si el campo
    /// tiene tabla de descripciones y el código está en ella, también su descripción.
    /// </summary>
    private static IEnumerable<string> LoQueSeMiraDelCampo(
        LookupRow row, string campoReal, Dictionary<string,string>? descripciones)
    {
        // The field and its known aliases are read as is. Family "F01" with the mapping F01 to
        // "Tornillos" yields "F01" and then "Tornillos", so typing either can match.
        string valorCampo = FirstValueBusqueda(row, campoReal, ObtenerAliasesCampoArticulo(campoReal));
        yield return valorCampo;
        if (descripciones is not null && valorCampo.Length > 0
            && descripciones.TryGetValue(valorCampo.Trim(), out string? descripcion))
            yield return descripcion;
    }

    /// <summary>
    /// Código → descripción de la tabla que corresponde al campo (tipo, familia,
    /// subfamilia, proveedor o IVA), leída una vez y guardada; null si el campo no
    /// tiene tabla de descripciones.
    /// </summary>
    private Dictionary<string, string>? DescripcionesDelCampo(string campoReal)
    {
        (string tabla, string campoClave, string campoDescr)? donde = campoReal switch
        {
            "TipoArticulo" => ("TipoArticulo", "CodTipo", "Descripcion"),
            "CodFamilia"   => ("Familias", "CodFamilia", "Descripcion"),
            "CodSubFamil"  => ("Subfamilias", "CodSubfamilia", "Descripcion"),
            "CodProveedor" => ("Proveedores", "CodProveedor", "Nombre"),
            "CodIva"       => ("Ivas", "CodIva", "Descripcion"),
            _ => null
        };
        if (donde is null) return null;
        // The result is cached per field until OlvidarLaListaParaFiltrar runs, which happens on
        // the next grid reload.
        if (_descripcionesParaFiltrar.TryGetValue(campoReal, out Dictionary<string,string>? hecho))
            return hecho;

        var mapa = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        // cod → descripción, leyendo solo los dos campos de la tabla
        foreach (LookupRow row in _genericRepository.ObtenerRegistros(donde.Value.tabla, new List<LookupField>
        {
            new() { Name = donde.Value.campoClave, Caption = donde.Value.campoClave, DataType = "Text" },
            new() { Name = donde.Value.campoDescr, Caption = donde.Value.campoDescr, DataType = "Text" },
        }))
        {
            string cod = row.GetString(donde.Value.campoClave).Trim();
            if (cod.Length > 0) mapa[cod] = FirstValueBusqueda(row, donde.Value.campoDescr, "Descripcion", "Nombre");
        }
        _descripcionesParaFiltrar[campoReal] = mapa;
        return mapa;
    }

    protected override object ObtenerValorCampo(Articulo registro, string campoReal)
    {
        // The value comes from the unfiltered grid row under the field's aliases. Only when that
        // is blank does the base class answer from the record.
        LookupRow? row = BuscarFilaArticuloPorCodigo(registro.Codigo);
        if (row is not null)
        {
            string value = FirstValueBusqueda(row, campoReal, ObtenerAliasesCampoArticulo(campoReal));
            if (!string.IsNullOrWhiteSpace(value))
                return value;
        }

        return base.ObtenerValorCampo(registro, campoReal);
    }

    /// <summary>
    /// Permisos del formulario de artículos para añadir, eliminar y modificar.
    /// </summary>
    protected override bool PuedeAnadirRegistro => PermisosContexto.PuedeAnadir(CatalogoPermisos.FormularioArticulos);
    protected override bool PuedeEliminarRegistro => PermisosContexto.PuedeBorrar(CatalogoPermisos.FormularioArticulos);

    private readonly AccessBajaYBorradoRepository _bajaRepository = new();

    /// <summary>
    /// Al pulsar Eliminar se ofrece borrar el artículo o darlo de baja (o reactivarlo
    /// si ya lo estaba) - mira <see cref="AccessBajaYBorradoRepository"/> y
    /// <see cref="SolvaDor.Shared.Datos.ReglasBajaYBorrado"/>.
    /// </summary>
    protected override void EliminarRegistro()
    {
        // A blank code stops the operation with an exception before anything is asked or deleted.
        string cod = (CodigoArticulo ?? "").Trim();
        if (cod.Length == 0)
            throw new InvalidOperationException("No hay ningún artículo elegido.");

        bool yaDeBaja = DadoDeBaja;
        // The message combines what the repository reports is linked to the article with a second
        // paragraph. That paragraph either gives the date it was deactivated or suggests
        // deactivating instead. Nothing changes until an option is chosen in the callback.
        string mensaje = ReglasBorrarArticulo.LoQueSeVaABorrar(cod, _bajaRepository.LoQueTieneUnArticulo(cod))
            + "\n\n"
            + (yaDeBaja
                ? string.Format(SolvaDor.Shared.I18n.LanguageService.T("Baja.Articulo.YaDeBaja", "Está de baja desde el {0}. Se puede reactivar."), FechaBaja)
                : SolvaDor.Shared.I18n.LanguageService.T("Baja.Articulo.MejorBaja", "Si solo ya no se usa, también se puede dar de baja: deja de salir en la lista y se puede reactivar."));
        PedirBajaOBorrado(new PeticionBajaOBorrado
        {
            Titulo = SolvaDor.Shared.I18n.LanguageService.T("Baja.Articulo.Titulo", "Borrar o dar de baja el artículo"),
            Mensaje = mensaje,
            Opciones = ReglasBajaYBorrado.LoQueSeOfrece(sePuedeBorrar: true, estaDeBaja: yaDeBaja),
            AlElegir = que => HacerConElArticulo(cod, que),
        });
    }

    private void HacerConElArticulo(string cod, QueSeHaceConLaFicha que)
    {
        if (que == QueSeHaceConLaFicha.Borrar)
        {
            // The neighbour is found before deleting, because after the refresh the deleted code
            // is no longer in Registros.
            string? hermano = ElCodigoDeDetras(cod);
            _bajaRepository.BorrarArticulo(cod);
            RefrescarRegistros();
            // The neighbour is opened only if its row is in the visible grid, and then the record
            // list is pointed at it too.
            if (hermano is not null && CargarArticuloCompletoPorCodigo(hermano))
                SincronizarRegistroAntiguoPorCodigo(hermano);
            return;
        }

        // Any choice other than delete reaches this point. Only DarDeBaja marks the article
        // deactivated; every other option reactivates it and clears the date.
        bool porBaja = que == QueSeHaceConLaFicha.DarDeBaja;
        DateTime hoy = DateTime.Today;
        _bajaRepository.MarcarBaja("Articulos", "CodArticulo", cod, porBaja, hoy);
        string fechaFila = porBaja ? ReglasBajaYBorrado.ComoSeVeLaFecha(hoy) : "";
        // The unfiltered rows are patched instead of reloading. The visible rows are the same
        // objects, so the grid shows the change too.
        foreach (LookupRow fila in _articuloGridRowsOriginales
            .Where(r => string.Equals(FirstValueGrid(r, "CodArticulo", "CodigoArticulo"), cod, StringComparison.OrdinalIgnoreCase)))
        {
            SetFirstExistingValue(fila, new[] { "DadoDeBaja" }, porBaja ? bool.TrueString : bool.FalseString);
            SetFirstExistingValue(fila, new[] { "FechaBaja" }, fechaFila);
        }

        // la ficha abierta refleja la baja o la reactivación recién hechas
        if (string.Equals(CodigoArticulo, cod, StringComparison.OrdinalIgnoreCase))
        {
            DadoDeBaja = porBaja;
            FechaBaja = fechaFila;
        }

        // se vuelve a filtrar sin perder el sitio: según el filtro de bajas,
        // el artículo puede dejar de verse
        VolverAFiltrarSinPerderElSitio();
    }

    /// <summary>
    /// Código del registro siguiente (o del anterior si es el último), para
    /// quedarse en él después de borrar; null si no hay otro.
    /// </summary>
    private string? ElCodigoDeDetras(string cod)
    {
        int i = Registros.ToList().FindIndex(a => string.Equals(a.Codigo, cod, StringComparison.OrdinalIgnoreCase));
        if (i < 0) return null;
        if (i + 1 < Registros.Count) return Registros[i + 1].Codigo;
        return i > 0 ? Registros[i - 1].Codigo : null;
    }

    protected override bool PuedeModificarRegistro => PermisosContexto.PuedeModificar(CatalogoPermisos.FormularioArticulos);

    /// <summary>
    /// Fila original de la tabla (sin filtrar) con el código dado, o null.
    /// </summary>
    private LookupRow? BuscarFilaArticuloPorCodigo(string? codigo)
    {
        // Scans the unfiltered copy, so rows hidden by the current filter are still found. A blank
        // code returns null without scanning.
        if (string.IsNullOrWhiteSpace(codigo))
            return null;
        CapturarGridOriginalSiHaceFalta();
        foreach (LookupRow r in _articuloGridRowsOriginales)
        {
            if (FirstValueBusqueda(r, "CodArticulo", "CodigoArticulo").Equals(codigo, StringComparison.OrdinalIgnoreCase))
                return r;
        }
        return null;
    }

    /// <summary>
    /// Any field not listed is read under its own name only.
    /// </summary>
    private static string[] ObtenerAliasesCampoArticulo(string campoReal) => campoReal switch
    {
        "CodArticulo" => new[] { "CodArticulo", "CodigoArticulo" },
        "Descripcion" => new[] { "Descripcion", "NombreArticulo" },
        "TipoArticulo" => new[] { "TipoArticulo", "CodTipo", "CodTipoArticulo" },
        "CodFamilia" => new[] { "CodFamilia" },
        "CodSubFamil" => new[] { "CodSubFamil", "CodSubFamilia", "CodSubFam" },
        "CodProveedor" => new[] { "CodProveedor", "CodProveedc", "CodProveec" },
        "CodIva" => new[] { "CodIva", "CodIvaRepercutido" },
        _ => new[] { campoReal }
    };

    /// <summary>
    /// Tries the first name, then each alias in order, skipping blank values and returning the
    /// first value untrimmed, or "" when none has one.
    /// </summary>
    private static string FirstValueBusqueda(LookupRow row, string firstFieldName, params string[] otherFieldNames)
    {
        string fromIndexed = row.GetString(firstFieldName);
        if (!string.IsNullOrWhiteSpace(fromIndexed))
            return fromIndexed;

        foreach (string alias in otherFieldNames)
        {
            string value = row.GetString(alias);
            if (!string.IsNullOrWhiteSpace(value))
                return value;
        }

        return "";
    }

    /// <summary>
    /// Evita que el motor refiltrado use la grid simplificada como si fuera
    /// la fuente completa de datos después del primer filtrado.
    /// </summary>
    private readonly List<LookupRow> _articuloGridRowsOriginales = new();

    /// <summary>
    /// Indica que este VM está ejecutando un cambio de filtro en la grid.
    /// La vista puede usar esto para bloquear bucles de sincronización C#/XAML.
    /// </summary>
    public bool EstaAplicandoFiltroGrid => _aplicandoFiltroGrid;

    /// <summary>
    /// Raised only inside AplicarFiltroEnListaActual and reset in a finally block, so an exception
    /// during filtering does not leave it set.
    /// </summary>
    private bool _aplicandoFiltroGrid;

    /// <summary>
    /// Aplica el filtro a la lista de registros y deja la tabla con las mismas filas.
    /// </summary>
    protected override void AplicarFiltroEnListaActual(bool resetearIndice = false)
    {
        CapturarGridOriginalSiHaceFalta();
        _aplicandoFiltroGrid = true;
        try
        {
            // The base class filters Registros first. The grid is rebuilt from that result
            // afterwards, so both end up with the same codes.
            base.AplicarFiltroEnListaActual(resetearIndice);
            SincronizarGridArticulosConRegistrosFiltrados();
        }
        finally
        {
            _aplicandoFiltroGrid = false;
        }
    }

    private void CapturarGridOriginalSiHaceFalta()
    {
        // Copies only when the copy is empty. If the grid was empty too, nothing is captured and a
        // later call tries again.
        if (_articuloGridRowsOriginales.Count > 0) return;
        _articuloGridRowsOriginales.AddRange(ArticuloGridRows);
    }

    /// <summary>
    /// Al recargar la tabla se olvidan la copia de filas originales y las
    /// descripciones guardadas para filtrar.
    /// </summary>
    private void OlvidarLaListaParaFiltrar()
    {
        _articuloGridRowsOriginales.Clear();
        _descripcionesParaFiltrar.Clear();
    }

    private void SincronizarGridArticulosConRegistrosFiltrados()
    {
        CapturarGridOriginalSiHaceFalta();
        // With no rows ever loaded, the grid is left untouched.
        if (_articuloGridRowsOriginales.Count == 0) return;

        var codigosFiltrados = new HashSet<string>(
            Registros.Select(a => a.Codigo).Where(codigo => !string.IsNullOrWhiteSpace(codigo)),
            StringComparer.OrdinalIgnoreCase);

        string? codigoSeleccionadoAntes = ArticuloGridSeleccionado is null
            ? null
            : FirstValueGrid(ArticuloGridSeleccionado, "CodArticulo", "CodigoArticulo");

        // Rows keep their original order. With originals [A, B, C] and filtered records [A, C],
        // the grid becomes [A, C].
        var filasFiltradas = _articuloGridRowsOriginales
            .Where(row => codigosFiltrados.Contains(FirstValueGrid(row, "CodArticulo", "CodigoArticulo")))
            .ToList();

        // The grid is replaced only when the row set or order actually changed. Rows are compared
        // by reference, so an unchanged result does not reset the grid.
        if (filasFiltradas.Count != ArticuloGridRows.Count
            || !filasFiltradas.Select((row, i) => ReferenceEquals(row, ArticuloGridRows[i])).All(x => x))
        {
            ArticuloGridRows.CambiarTodo(filasFiltradas);
        }

        if (ArticuloGridRows.Count == 0)
        {
            ArticuloGridSeleccionado = null;
            return;
        }

        LookupRow? seleccionada = null;
        if (!string.IsNullOrWhiteSpace(codigoSeleccionadoAntes))
        {
            seleccionada = ArticuloGridRows.FirstOrDefault(row =>
                FirstValueGrid(row, "CodArticulo", "CodigoArticulo")
                .Equals(codigoSeleccionadoAntes, StringComparison.OrdinalIgnoreCase));
        }

        // The previous selection is kept when its code is still listed. If B was selected and was
        // filtered out, A becomes the selection, which loads A unless in edit mode.
        ArticuloGridSeleccionado = seleccionada ?? ArticuloGridRows[0];
    }

    private static string FirstValueGrid(LookupRow row, string firstFieldName, params string[] otherFieldNames)
    {
        string fromRow = row.GetString(firstFieldName);
        if (!string.IsNullOrWhiteSpace(fromRow))
            return fromRow;

        foreach (string alias in otherFieldNames)
        {
            string value = row.GetString(alias);
            if (!string.IsNullOrWhiteSpace(value))
                return value;
        }

        return "";
    }

    partial void OnArticuloGridSeleccionadoChanged(LookupRow? value)
    {
        // Nothing is loaded for a null row, while editing (which would overwrite what the user
        // typed), or when CargarArticuloCompletoPorCodigo made the change.
        if (value is null || IsEnEdicion || _sincronizandoDesdeRegistro)
            return;

        try
        {
            // Set so that pointing the record list at the same article does not make
            // OnArticuloSeleccionadoChanged redisplay it a second time.
            _sincronizandoDesdeGrid = true;
            CargarArticuloCompletoDesdeFila(value);
            SincronizarRegistroAntiguoPorCodigo(CodigoArticulo);
        }
        finally
        {
            _sincronizandoDesdeGrid = false;
        }
    }

    partial void OnArticuloSeleccionadoChanged(Articulo? value)
    {
        // Skipped for null, while editing, and when the change comes from the grid handler.
        if (value is null || IsEnEdicion || _sincronizandoDesdeGrid)
            return;

        int indice = Registros.IndexOf(value);
        // The base class moves only when the index really changes, so choosing the current record
        // again does not reload it.
        if (indice >= 0 && indice != IndiceActual)
        {
            IndiceActual = indice;
            MostrarRegistroActual();
        }
    }

    /// <summary>
    /// Each code field refreshes its description from its own table and key column. An empty code
    /// gives an empty description without a query.
    /// </summary>
    partial void OnCodTipoArticuloChanged(string value) =>
        ResolverDescripcionLookup(value, "TipoArticulo", "CodTipo", "Descripcion", descripcion => DescripcionTipoArticulo = descripcion);

    partial void OnCodProveedorChanged(string value) =>
        ResolverDescripcionLookup(value, "Proveedores", "CodProveedor", "Nombre", descripcion => DescripcionProveedor = descripcion);

    partial void OnCodFamiliaChanged(string value) =>
        ResolverDescripcionLookup(value, "Familias", "CodFamilia", "Descripcion", descripcion => DescripcionFamilia = descripcion);

    partial void OnCodSubFamiliaChanged(string value) =>
        ResolverDescripcionLookup(value, "Subfamilias", "CodSubfamilia", "Descripcion", descripcion => DescripcionSubFamilia = descripcion);

    partial void OnCodIvaChanged(string value) =>
        ResolverDescripcionLookup(value, "Ivas", "CodIva", "Descripcion", descripcion => DescripcionIva = descripcion);

    partial void OnCodMercanciaIntrastatChanged(string value) =>
        ResolverDescripcionLookup(value, "IntCodNaturalezaCombinada", "Codigo", "Descripcion", descripcion => DescripcionMercanciaIntrastat = descripcion);

    partial void OnCodNatAdicCombIntrastatChanged(string value) =>
        ResolverDescripcionLookup(value, "IntCodAdicNaturalezaCombinada", "Codigo", "Descripcion", descripcion => DescripcionNatAdicCombIntrastat = descripcion);

    partial void OnCodAcabadoChanged(string value) =>
        ResolverDescripcionLookup(value, "Acabat", "CodAcabado", "Acabado", descripcion => DescripcionAcabado = descripcion);

    partial void OnCodLibreChanged(string value) =>
        ResolverDescripcionLookup(value, "CampoLibre", "Codigo", "Descripcion", descripcion => DescripcionLibre = descripcion);

    partial void OnCodLibre1Changed(string value) =>
        ResolverDescripcionLookup(value, "CampoLibre1", "Codigo", "Descripcion", descripcion => DescripcionLibre1 = descripcion);

    partial void OnCodLibre2Changed(string value) =>
        ResolverDescripcionLookup(value, "CampoLibre2", "Codigo", "Descripcion", descripcion => DescripcionLibre2 = descripcion);

    partial void OnCodLibre3Changed(string value) =>
        ResolverDescripcionLookup(value, "CampoLibre3", "Codigo", "Descripcion", descripcion => DescripcionLibre3 = descripcion);

    /// <summary>
    /// The stock value depends on the cost price, so every edit of it recomputes the stock value.
    /// </summary>
    partial void OnPrecioCosteChanged(string value) => OnPropertyChanged(nameof(ValorTotalStock));

    /// <summary>
    /// Both ledger accounts are looked up in the same table, each writing its own description.
    /// </summary>
    partial void OnContrapartidaComprasChanged(string value) =>
        ResolverDescripcionLookup(value, "SubCuentas08", "CodCuenta", "Titulo", descripcion => DescripcionContrapartidaCompras = descripcion);

    partial void OnContrapartidaVentasChanged(string value) =>
        ResolverDescripcionLookup(value, "SubCuentas08", "CodCuenta", "Titulo", descripcion => DescripcionContrapartidaVentas = descripcion);

    /// <summary>
    /// The flags decide which stock controls are visible, so each change re-raises the computed
    /// visibility properties.
    /// </summary>
    partial void OnLlevaLotesChanged(bool value) => AvisarDeLoQueSeVeEnStocks();

    partial void OnLlevaTallasChanged(bool value) => AvisarDeLoQueSeVeEnStocks();

    partial void OnControlSeleccionadoChanged(OpcionControlArticulo? value)
    {
        // A null option, or one being set from the card itself, leaves the flags untouched.
        if (value is null || _poniendoElControl)
            return;

        // At most one flag ends up true: the no-control option clears both, lots sets only
        // LlevaLotes, and sizes sets only LlevaTallas.
        LlevaLotes = value.Control == SolvaDor.Shared.Articulos.ControlDeArticulo.Lotes;
        LlevaTallas = value.Control == SolvaDor.Shared.Articulos.ControlDeArticulo.TallasYColores;
    }

    partial void OnDadoDeBajaChanged(bool value)
    {
        // The date is recomputed from the flag only while editing. Outside edit mode the code that
        // changes DadoDeBaja also sets FechaBaja itself, as HacerConElArticulo does.
        if (IsEnEdicion)
            FechaBaja = ReglasBajaYBorrado.LaFechaAlMarcar(value, FechaBaja, DateTime.Today);
    }
}
