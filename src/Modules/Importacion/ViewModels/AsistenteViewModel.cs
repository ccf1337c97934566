/*
 * Drives a four-step import from a spreadsheet or CSV into a database. Step 0 reads the workbook
 * and detects the title row. Step 1 matches sheet columns to the fields of the chosen destination.
 * Step 2 builds a preview against the target database, and step 3 shows what the importer wrote.
 * `Paso` decides which step is shown; `Siguiente` moves forward and `PuedeAvanzar` gates it. The
 * matching in `_emparejado`, the preview in `_vista` and the code plan in `_plan` carry state
 * between steps. Switching the target database swaps `_contexto`, `_escritor` and the batch
 * registry that the undo section lists and reverts. Option changes made while the preview is shown
 * rebuild it through `ReconstruirSiHaceFalta`.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolvaDor.Shared.I18n;
using SolvaDor.Shared.Importacion.Destinos;
using SolvaDor.Shared.Importacion.Emparejado;
using SolvaDor.Shared.Importacion.Informe;
using SolvaDor.Shared.Importacion.Lectura;
using SolvaDor.Shared.Importacion.Normalizacion;
using SolvaDor.Shared.Importacion.Plantillas;
using SolvaDor.Shared.Importacion.Proceso;

namespace SolvaDor.Modules.Importacion.ViewModels;

/// <summary>
/// El asistente de importación desde un Excel o un CSV.
/// Cuatro pasos lineales: primero se mira, luego se empareja, después se revisa y al final se guarda.
/// </summary>
public sealed partial class AsistenteViewModel : ObservableObject
{
	/// <summary>
	/// Step indices. `NumeroPaso` adds one to show them as 1 to 4, and `Hecho0`…`Hecho2` and
	/// `Anterior` compare them with `&gt;`, so they must stay consecutive and ascending.
	/// </summary>
	public const int PasoFichero = 0;
	public const int PasoColumnas = 1;
	public const int PasoVistaPrevia = 2;
	public const int PasoResultado = 3;

	// A qué base de datos se importa.
	private IContextoImportacion _contexto;
	/// <summary>
	/// Paired with `_contexto`. `UsarConexion` replaces both together, so the preview reads from
	/// the same database the import writes to.
	/// </summary>
	private IEscritorImportacion _escritor;
	// Con lo que se abrió el asistente, que es a lo que se vuelve al elegir la base de prueba.
	private readonly IContextoImportacion _contextoPrueba;
	private readonly IEscritorImportacion _escritorPrueba;
	/// <summary>
	/// Null when the host offers no database choice. `EligeBaseDatos` is then false, and step 0
	/// does not wait for a connection.
	/// </summary>
	private readonly IConectorBaseDatos? _conector;
	// Nota que la conexión elegida añade al resultado tras importar.
	private System.Func<string>? _notaTrasImportar;

	/// <summary>
	/// Template store. Templates are listed by `Destino.Nombre`, so each destination has its own
	/// set.
	/// </summary>
	private readonly IAlmacenPlantillas _plantillas;
	/// <summary>
	/// Passed on to the import options, to saved templates and to undo, so each of those records
	/// who acted.
	/// </summary>
	private readonly string _usuario;

	/// <summary>
	/// Null until `AbrirFichero` reads a file and after `ImportarOtro`. `Hoja` dereferences it with
	/// `!`, which relies on `PuedeAvanzar` requiring a workbook before leaving step 0.
	/// </summary>
	private LibroCalculo? _libro;
	private EmparejadoColumnas _emparejado = new();
	private VistaPrevia? _vista;
	private ResultadoImportacion? _resultado;
	/// <summary>
	/// Cleared whenever something detection depends on changes: the type, the template, the title
	/// row, the sheet or a new file. `Siguiente` then re-detects; otherwise the user's manual
	/// corrections survive a trip back to step 0.
	/// </summary>
	private bool _emparejadoHecho;
	/// <summary>
	/// Registry of import batches for the current database. When it is null the undo list stays
	/// empty and `ConfirmarDeshacer` returns early.
	/// </summary>
	private IRegistroLotes? _lotes;
	// La base de prueba, en memoria como el resto.
	private readonly IRegistroLotes? _lotesPrueba;

	/// <summary>
	/// `nombreBaseDatos` is only shown when there is no connector. With a connector, the wizard
	/// starts on the "prueba" destination, which is the default of `_destinoBaseDatos`.
	/// </summary>
	public AsistenteViewModel(IContextoImportacion contexto, IEscritorImportacion escritor, IAlmacenPlantillas plantillas, string usuario, IConectorBaseDatos? conector = null, string nombreBaseDatos = "la empresa abierta", IRegistroLotes? lotes = null)
	{
		// Con conector y sin registro propio, la base de prueba lleva el suyo en memoria.
		_lotesPrueba = _lotes = lotes ?? (conector == null ? null : new RegistroLotesEnMemoria());
		_contexto = _contextoPrueba = contexto;
		_escritor = _escritorPrueba = escritor;
		_plantillas = plantillas;
		_usuario = usuario;
		_conector = conector;
		NombreBaseDatos = conector == null ? nombreBaseDatos : NombreBaseDatosDePrueba;
		// Both calls depend on fields set above. `CargarPlantillas` reads `Destino`, which comes
		// from the default `Tipo`, and `RefrescarLotes` reads `_lotes`.
		CargarPlantillas();
		RefrescarLotes();
	}

	/// <summary>
	/// Optional. `Examinar`, `BuscarAccess` and `GuardarInforme` return without doing anything
	/// while it is null, but `AbrirFichero` can still be called directly.
	/// </summary>
	public IDialogosAsistente? Dialogos { get; set; }

	#region Pasos

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(EsPasoFichero), nameof(EsPasoColumnas), nameof(EsPasoVistaPrevia), nameof(EsPasoResultado), nameof(TituloPaso), nameof(SubtituloPaso), nameof(TextoSiguiente), nameof(PuedeVolver), nameof(MostrarPie), nameof(Hecho0), nameof(Hecho1), nameof(Hecho2), nameof(NumeroPaso))]
	[NotifyCanExecuteChangedFor(nameof(SiguienteCommand), nameof(AnteriorCommand))]
	private int _paso = PasoFichero;

	/// <summary>
	/// Disables Siguiente while an import or an undo runs. It is set inside try/finally, so it is
	/// cleared even if the background work throws.
	/// </summary>
	[ObservableProperty]
	[NotifyCanExecuteChangedFor(nameof(SiguienteCommand))]
	private bool _ocupado;

	[ObservableProperty]
	private string _mensajeError = string.Empty;

	public bool EsPasoFichero => Paso == PasoFichero;
	public bool EsPasoColumnas => Paso == PasoColumnas;
	public bool EsPasoVistaPrevia => Paso == PasoVistaPrevia;
	public bool EsPasoResultado => Paso == PasoResultado;
	/// <summary>
	/// Back is only offered from the columns and preview steps. From the result step the user
	/// starts again through `ImportarOtro`.
	/// </summary>
	public bool PuedeVolver => Paso is PasoColumnas or PasoVistaPrevia;
	public bool Hecho0 => Paso > PasoFichero;
	public bool Hecho1 => Paso > PasoColumnas;
	public bool Hecho2 => Paso > PasoVistaPrevia;
	/// <summary>
	/// For example, with `Paso` at 2 (the preview) the text is "Paso 3 de 4".
	/// </summary>
	public string NumeroPaso => string.Format(LanguageService.T("Importacion.Asistente.Paso.Numero", "Paso {0} de 4"), Paso + 1);
	public bool MostrarPie => Paso != PasoResultado;

	/// <summary>
	/// Only a result explicitly marked `Correcta == false` gets the error title. Any other case in
	/// the last step uses the success title.
	/// </summary>
	public string TituloPaso => Paso switch
	{
		PasoFichero => LanguageService.T("Importacion.Asistente.Titulo.Fichero", "Elige el fichero"),
		PasoColumnas => LanguageService.T("Importacion.Asistente.Titulo.Columnas", "Empareja las columnas"),
		PasoVistaPrevia => LanguageService.T("Importacion.Asistente.Titulo.VistaPrevia", "Revisa antes de importar"),
		_ => _resultado?.Correcta == false ? LanguageService.T("Importacion.Asistente.Titulo.ResultadoError", "No se ha importado nada") : LanguageService.T("Importacion.Asistente.Titulo.Resultado", "Importación terminada")
	};

	public string SubtituloPaso => Paso switch
	{
		PasoFichero => LanguageService.T("Importacion.Asistente.Sub.Fichero", "Un Excel (.xlsx) o un CSV, venga del programa que venga."),
		PasoColumnas => LanguageService.T("Importacion.Asistente.Sub.Columnas", "He propuesto a dónde va cada columna. Cambia lo que no te cuadre."),
		PasoVistaPrevia => LanguageService.T("Importacion.Asistente.Sub.VistaPrevia", "Así quedará cada ficha. Todavía no se ha tocado la base de datos."),
		_ => _resultado?.Correcta == false ? LanguageService.T("Importacion.Asistente.Sub.ResultadoError", "Ha habido un error y se ha deshecho todo.") : LanguageService.T("Importacion.Asistente.Sub.Resultado", "Todo se ha guardado en una sola operación.")
	};

	/// <summary>
	/// For example, 12 rows to import as subcuentas reads "Importar 12 subcuentas". `AImportar`
	/// does not notify this property, so `Avanzable` raises the change by hand.
	/// </summary>
	public string TextoSiguiente => Paso switch
	{
		PasoVistaPrevia when !EsApertura => string.Format(LanguageService.T("Importacion.Asistente.Boton.ImportarN", "Importar {0} {1}"), AImportar, NombreFichas),
		PasoVistaPrevia => LanguageService.T("Importacion.Asistente.Boton.ImportarApertura", "Importar el asiento de apertura"),
		_ => LanguageService.T("Importacion.Asistente.Boton.Siguiente", "Siguiente")
	};

	[RelayCommand(CanExecute = nameof(PuedeAvanzar))]
	private async Task Siguiente()
	{
		// Each branch moves one step. The last branch leaves the change of `Paso` to
		// `ImportarAsync`, which sets it once the result is known.
		if (Paso == PasoFichero)
		{
			// Si ya se había emparejado, con lo que el usuario haya corregido, no se vuelve a hacer.
			if (!_emparejadoHecho) Emparejar();
			Paso = PasoColumnas;
		}
		else if (Paso == PasoColumnas)
		{
			// The preview is built while `Paso` is still `PasoColumnas`. Property changes made
			// during the build therefore do not re-enter it through `ReconstruirSiHaceFalta`.
			ConstruirVistaPrevia();
			Paso = PasoVistaPrevia;
		}
		else if (Paso == PasoVistaPrevia)
		{
			await ImportarAsync();
		}
	}

	private bool PuedeAvanzar()
	{
		// No step can advance while background work runs, whatever the step's own rule says.
		if (Ocupado) return false;
		// Per step: step 0 needs a workbook and, when a database can be chosen, the test base or a
		// live connection. For columns, apertura needs Cuenta plus one balance column (for
		// example, Cuenta with SaldoDeudor). Recibos need all four of Tercero, NumFactura,
		// Vencimiento and ImporteRecibo. Grouped destinations need Cuenta and one of Debe, Haber
		// or Importe. Other records need a name field, plus Codigo when the destination requires
		// it. The preview needs at least one row to import, no grave problem and a valid first
		// code.
		return Paso switch
		{
			// Con varias bases de datos hay que estar conectado a una, salvo que sea la de prueba.
			PasoFichero => _libro != null && (!EligeBaseDatos || DestinoPrueba || Conectado),
			// El asiento de apertura es un único asiento con varias líneas y sin código, y lo que hay que emparejar es cuenta + saldo.
			PasoColumnas => EsApertura ? _emparejado.De("Cuenta") != null && new[] { "Saldo", "SaldoDeudor", "SaldoAcreedor", "SumaDebe", "SumaHaber" }.Any(c => _emparejado.De(c) != null) : EsRecibos ? new[] { "Tercero", "NumFactura", "Vencimiento", "ImporteRecibo" }.All(c => _emparejado.De(c) != null) : Destino.PorGrupos ? _emparejado.De("Cuenta") != null && (_emparejado.De("Debe") != null || _emparejado.De("Haber") != null || _emparejado.De("Importe") != null) : (_emparejado.De("Nombre") != null || _emparejado.De("NombreFiscal") != null) && (!Destino.CodigoObligatorio || _emparejado.De("Codigo") != null),
			PasoVistaPrevia => AImportar > 0 && !HayProblemaGrave && ErrorPrimerCodigo.Length == 0,
			_ => false
		};
	}

	[RelayCommand(CanExecute = nameof(PuedeVolver))]
	private void Anterior()
	{
		// Going back keeps `_emparejado` and the last preview. Moving forward from the columns
		// step rebuilds the preview anyway.
		if (Paso > PasoFichero) Paso--;
	}

	private void Avanzable()
	{
		// Siguiente's CanExecute reads values that are not wired to it, such as `_libro`,
		// `_emparejado` and `AImportar`. Methods that change them call this so the button and its
		// label refresh.
		SiguienteCommand.NotifyCanExecuteChanged();
		OnPropertyChanged(nameof(TextoSiguiente));
	}

	#endregion

	#region Paso 1: el fichero

	/// <summary>
	/// Radio-button pattern: setting true selects the type and setting false is ignored. Unchecking
	/// the previous button therefore never overwrites the new `Tipo`.
	/// </summary>
	public bool EsClientes { get => Tipo == TipoTercero.Cliente; set { if (value) Tipo = TipoTercero.Cliente; } }
	public bool EsProveedores { get => Tipo == TipoTercero.Proveedor; set { if (value) Tipo = TipoTercero.Proveedor; } }
	public bool EsAcreedores { get => Tipo == TipoTercero.Acreedor; set { if (value) Tipo = TipoTercero.Acreedor; } }
	public bool EsArticulos { get => Tipo == TipoTercero.Articulo; set { if (value) Tipo = TipoTercero.Articulo; } }
	public bool EsPlanContable { get => Tipo == TipoTercero.Subcuenta; set { if (value) Tipo = TipoTercero.Subcuenta; } }
	public bool EsAsientos { get => Tipo == TipoTercero.Asiento; set { if (value) Tipo = TipoTercero.Asiento; } }
	public bool EsApertura { get => Tipo == TipoTercero.Apertura; set { if (value) Tipo = TipoTercero.Apertura; } }
	public bool EsRecibosClientes { get => Tipo == TipoTercero.RecibosClientes; set { if (value) Tipo = TipoTercero.RecibosClientes; } }
	public bool EsRecibosProveedores { get => Tipo == TipoTercero.RecibosProveedores; set { if (value) Tipo = TipoTercero.RecibosProveedores; } }
	public bool EsRecibos => Tipo is TipoTercero.RecibosClientes or TipoTercero.RecibosProveedores;
	/// <summary>
	/// Asientos, apertura and recibos are the types that go into a section, so only they prepare
	/// and pass `SeccionSeleccionada`.
	/// </summary>
	public bool UsaSeccion => EsAsientos || EsApertura || EsRecibos;
	public bool MostrarDuplicados => !EsApertura;
	public string TextoAyudaSeccion => Tipo switch
	{
		TipoTercero.Apertura => LanguageService.T("Importacion.Asistente.Ayuda.Apertura", "Las cuentas de grupo del balance son subtotales y no se apuntan. Tiene que cuadrar."),
		TipoTercero.RecibosClientes => LanguageService.T("Importacion.Asistente.Ayuda.RecibosClientes", "Entran pendientes de cobro, sin emitir. El cliente tiene que existir."),
		TipoTercero.RecibosProveedores => LanguageService.T("Importacion.Asistente.Ayuda.RecibosProveedores", "Entran pendientes de pago, sin emitir. El proveedor tiene que existir."),
		_ => LanguageService.T("Importacion.Asistente.Ayuda.Asientos", "Cada asiento entra entero y solo si cuadra.")
	};
	/// <summary>
	/// Only numbered destinations ask for a first code. Otherwise proposal and validation return
	/// early, and the code check in `PuedeAvanzar` passes with an empty error.
	/// </summary>
	public bool UsaPrimerCodigo => Destino.Numerado;
	public bool EsTercero => Tipo is TipoTercero.Cliente or TipoTercero.Proveedor or TipoTercero.Acreedor;
	public bool MostrarTipoTitulo => !EsAsientos && !EsApertura && !EsRecibos; // Un asiento no tiene título y un saldo de apertura no es un comercio.
	public string TextoTipoTitulo => Tipo switch
	{
		TipoTercero.Articulo => LanguageService.T("Importacion.Asistente.Casilla.TipoTituloArticulos", "Descripciones en Tipo Título"),
		TipoTercero.Subcuenta => LanguageService.T("Importacion.Asistente.Casilla.TipoTituloSubcuentas", "Títulos en Tipo Título"),
		_ => LanguageService.T("Importacion.Asistente.Casilla.TipoTituloFichas", "Nombres en Tipo Título")
	};
	public string NombreFichas => Tipo switch
	{
		TipoTercero.Articulo => LanguageService.T("Importacion.Asistente.Fichas.Articulos", "artículos"),
		TipoTercero.Subcuenta => LanguageService.T("Importacion.Asistente.Fichas.Subcuentas", "subcuentas"),
		TipoTercero.Asiento => LanguageService.T("Importacion.Asistente.Fichas.Asientos", "asientos"),
		TipoTercero.Apertura => LanguageService.T("Importacion.Asistente.Fichas.Asiento", "asiento"),
		TipoTercero.RecibosClientes or TipoTercero.RecibosProveedores => LanguageService.T("Importacion.Asistente.Fichas.Recibos", "recibos"),
		_ => LanguageService.T("Importacion.Asistente.Fichas.Fichas", "fichas")
	};

	public string TextoSiFichaExiste => Tipo switch
	{
		TipoTercero.Asiento => LanguageService.T("Importacion.Asistente.Existe.Asiento", "Si el asiento ya parece importado:"),
		TipoTercero.RecibosClientes or TipoTercero.RecibosProveedores => LanguageService.T("Importacion.Asistente.Existe.Recibo", "Si el recibo ya parece importado:"),
		TipoTercero.Subcuenta => LanguageService.T("Importacion.Asistente.Existe.Cuenta", "Si la cuenta ya existe:"),
		TipoTercero.Articulo => LanguageService.T("Importacion.Asistente.Existe.Articulo", "Si el artículo ya existe:"),
		_ => LanguageService.T("Importacion.Asistente.Existe.Ficha", "Si la ficha ya existe:")
	};
	/// <summary>
	/// Recomputed from `Tipo` on every access, so it follows a type change without extra
	/// notification.
	/// </summary>
	public DefinicionDestino Destino => DestinosTerceros.Para(Tipo);

	/// <summary>
	/// Two choices for asientos and recibos, four for other records. The selected index is mapped
	/// to a policy by `Politica`.
	/// </summary>
	public IReadOnlyList<string> OpcionesDuplicados => EsAsientos || EsRecibos ? OpcionesAsientos : OpcionesFichas;

	// Una lista nueva resetea el valor, y vale 0, que aquí es "Saltarlo": si no, al cambiar al tipo que tenga menos opciones se quedaría apuntando a una que ya no existe.
	protected override void OnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e)
	{
		base.OnPropertyChanged(e);
		// `Tipo` raises `OpcionesDuplicados` among its notifications, so every type change also
		// passes here and resets the selection, besides `OnTipoChanged`.
		if (e.PropertyName == nameof(OpcionesDuplicados)) DuplicadosSeleccionado = 0;
	}

	/// <summary>
	/// Index 0 skips and index 1 creates anyway, matching the mapping in `Politica`. As static
	/// fields, these texts are translated once, when the class is first used.
	/// </summary>
	private static readonly IReadOnlyList<string> OpcionesAsientos =
	[
		LanguageService.T("Importacion.Asistente.Dup.Saltarlo", "Saltarlo"),
		LanguageService.T("Importacion.Asistente.Dup.ImportarloIgualmente", "Importarlo igualmente")
	];
	/// <summary>
	/// The index is cast straight to `PoliticaDuplicados` in `Politica`, so this order must follow
	/// that enum's numeric values, starting at 0.
	/// </summary>
	private static readonly IReadOnlyList<string> OpcionesFichas =
	[
		LanguageService.T("Importacion.Asistente.Dup.Saltarla", "Saltarla (no tocarla)"),
		LanguageService.T("Importacion.Asistente.Dup.Completar", "Completar lo que le falte"),
		LanguageService.T("Importacion.Asistente.Dup.Sobrescribir", "Sobrescribirla con el Excel"),
		LanguageService.T("Importacion.Asistente.Dup.CrearOtra", "Crear otra igualmente")
	];

	/// <summary>
	/// Examples: asientos with selection 1 give CrearIgualmente, and any other selection gives
	/// Saltar. Records with selection 2 give `(PoliticaDuplicados)2`. An out-of-range 7 is clamped
	/// to 3, and -1 to 0.
	/// </summary>
	private PoliticaDuplicados Politica => EsAsientos || EsRecibos
		? (DuplicadosSeleccionado == 1 ? PoliticaDuplicados.CrearIgualmente : PoliticaDuplicados.Saltar)
		: (PoliticaDuplicados)Math.Clamp(DuplicadosSeleccionado, 0, 3);

	/// <summary>
	/// Builds the section list from the current database. It replaces the collection only when its
	/// contents differ, so the bound combo box keeps its state when nothing changed.
	/// </summary>
	private void PrepararSecciones()
	{
		if (!UsaSeccion) return;
		var lista = _contexto.Secciones.ToList();
		var porDefecto = _contexto.SeccionPorDefecto;
		// For example, sections [B, C] with default A give [A, B, C], so the default can always be
		// selected.
		if (!lista.Contains(porDefecto)) lista.Insert(0, porDefecto);
		// While this flag is set, `OnSeccionSeleccionadaChanged` skips the rebuild. This runs
		// inside `ConstruirVistaPrevia`, and re-entering it would build the preview twice.
		_preparandoSecciones = true;
		if (!Secciones.SequenceEqual(lista)) Secciones = new ObservableCollection<string>(lista);
		if (SeccionSeleccionada == null || !lista.Contains(SeccionSeleccionada))
			SeccionSeleccionada = porDefecto;
		_preparandoSecciones = false;
	}

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(EsClientes), nameof(EsProveedores), nameof(EsAcreedores), nameof(EsArticulos), nameof(UsaPrimerCodigo), nameof(EsTercero), nameof(TextoTipoTitulo), nameof(NombreFichas), nameof(EsPlanContable), nameof(EsAsientos), nameof(MostrarTipoTitulo), nameof(EsApertura), nameof(EsRecibosClientes), nameof(EsRecibosProveedores), nameof(EsRecibos), nameof(UsaSeccion), nameof(MostrarDuplicados), nameof(TextoAyudaSeccion), nameof(OpcionesDuplicados), nameof(TextoSiFichaExiste))]
	private TipoTercero _tipo = TipoTercero.Cliente;

	// Al cambiar de qué se importa todo lo emparejado deja de valer, porque cambian a qué campos se puede ir.
	partial void OnTipoChanged(TipoTercero value)
	{
		// Matching from the previous type may point to fields the new destination lacks, so the
		// next Siguiente detects again.
		_emparejadoHecho = false;
		// Different types can have different numbering prefixes, so the next preview proposes a
		// first code again.
		PrimerCodigoTocado = false;
		// Otra lista, otro dato; la casilla lo deja en 0, que aquí es "Saltarlo".
		DuplicadosSeleccionado = 0;
		// Templates are per destination. This also resets the selection to automatic detection.
		CargarPlantillas();
	}

	/// <summary>
	/// Defaults to 1 January of the current year when the wizard is created. It is only passed to
	/// the import for apertura.
	/// </summary>
	[ObservableProperty]
	private DateTime? _fechaApertura = new DateTime(DateTime.Today.Year, 1, 1);

	partial void OnFechaAperturaChanged(DateTime? value) => ReconstruirSiHaceFalta();

	[ObservableProperty]
	private ObservableCollection<string> _nombresPlantillas = new();

	[ObservableProperty]
	private string _plantillaSeleccionada = DetectarAutomaticamente;

	/// <summary>
	/// A different template changes the matching, so it is redone on the next Siguiente from step
	/// 0.
	/// </summary>
	partial void OnPlantillaSeleccionadaChanged(string value) => _emparejadoHecho = false;

	/// <summary>
	/// First entry of `NombresPlantillas`. `Emparejar` treats a selection equal to this text as "no
	/// template".
	/// </summary>
	public static readonly string DetectarAutomaticamente = LanguageService.T("Importacion.Asistente.Plantilla.Automatica", "Detectar automáticamente");

	[ObservableProperty]
	private bool _variasHojas;

	[ObservableProperty]
	private int _hojaSeleccionada;

	[ObservableProperty]
	private ObservableCollection<string> _hojas = new();

	/// <summary>
	/// Shown 1-based. Every use subtracts one and treats null as 1, so a box value of 3 becomes row
	/// index 2.
	/// </summary>
	[ObservableProperty]
	private decimal? _filaTitulos = 1;

	partial void OnFilaTitulosChanged(decimal? value) => _emparejadoHecho = false;

	[ObservableProperty]
	private string _rutaFichero = string.Empty;

	[ObservableProperty]
	private string _nombreFichero = string.Empty;

	[ObservableProperty]
	private string _detalleFichero = string.Empty;

	[ObservableProperty]
	private bool _hayFichero;

	partial void OnHojaSeleccionadaChanged(int value) => _emparejadoHecho = false;

	[RelayCommand]
	private async Task Examinar()
	{
		if (Dialogos == null) return;
		var ruta = await Dialogos.ElegirFicheroAsync();
		if (ruta != null) AbrirFichero(ruta);
	}

	/// <summary>
	/// La rutina de verdad del abrir, sin la ventana de por medio.
	/// </summary>
	public void AbrirFichero(string ruta)
	{
		// Clears any earlier read error before trying the new file.
		MensajeError = string.Empty;
		try
		{
			// Only `ErrorLecturaException` is caught here; any other exception from reading goes
			// to the caller.
			_libro = LectorHojaCalculo.Leer(ruta);
		}
		catch (ErrorLecturaException e)
		{
			// Dropping the workbook makes `PuedeAvanzar` block step 0. `Avanzable` then turns the
			// button off.
			_libro = null;
			HayFichero = false;
			MensajeError = e.Message;
			Avanzable();
			return;
		}

		RutaFichero = ruta;
		NombreFichero = Path.GetFileName(ruta);
		// The size decides the unit. For example, 512000 bytes shows "500 KB" and 3145728 bytes
		// shows "3 MB". Row and column counts describe the first sheet.
		var tamanio = new FileInfo(ruta).Length;
		var primera = _libro.Hojas[0];
		DetalleFichero = $"{(tamanio < 1024 * 1024 ? $"{tamanio / 1024.0:0.#} KB" : $"{tamanio / (1024.0 * 1024.0):0.#} MB")} · {primera.Filas.Count} filas · {primera.NumeroColumnas} columnas"
			+ (_libro.Hojas.Count > 1 ? $" · {_libro.Hojas.Count} hojas" : string.Empty);
		Hojas = new ObservableCollection<string>(_libro.Hojas.Select(h => $"{h.Nombre} ({h.Filas.Count} filas)"));
		VariasHojas = _libro.Hojas.Count > 1;
		// A new workbook starts on its first sheet. The title row below is detected on that same
		// sheet.
		HojaSeleccionada = 0;
		// The detector returns a 0-based row, found using the current destination's synonyms. A
		// result of 2 shows as 3 in the box.
		var fila = DetectorFilaTitulos.Detectar(primera, Destino.TodosLosSinonimos);
		FilaTitulos = fila + 1;
		HayFichero = true;
		// Set last, because setting `HojaSeleccionada` and `FilaTitulos` above also clears it
		// through their change handlers.
		_emparejadoHecho = false;
		Avanzable();
	}

	/// <summary>
	/// The clamp keeps the index inside the workbook. For example, -1 (no selection) gives sheet 0,
	/// and 5 with three sheets gives sheet 2.
	/// </summary>
	private HojaCalculo Hoja => _libro!.Hojas[Math.Clamp(HojaSeleccionada, 0, _libro.Hojas.Count - 1)];

	private void CargarPlantillas()
	{
		// Automatic detection is always the first entry, followed by the saved templates for this
		// destination.
		var lista = new List<string> { DetectarAutomaticamente };
		lista.AddRange(_plantillas.Listar(Destino.Nombre).Select(p => p.Nombre));
		NombresPlantillas = new ObservableCollection<string>(lista);
		PlantillaSeleccionada = DetectarAutomaticamente;
	}

	#endregion

	#region Paso 2: a qué base de datos van

	public bool EligeBaseDatos => _conector != null;
	public bool AccessDisponible => _conector?.AccessDisponible == true;

	/// <summary>
	/// Nombre de la base de datos a la que se importa, para los textos del resultado.
	/// </summary>
	[ObservableProperty]
	private string _nombreBaseDatos = string.Empty;

	private static string NombreBaseDatosDePrueba => LanguageService.T("Importacion.Asistente.Bd.Prueba", "la base de datos de prueba (en memoria)");

	/// <summary>
	/// Same radio-button pattern as the type flags; only setting true acts, through
	/// `CambiarDestino`.
	/// </summary>
	public bool DestinoPrueba { get => DestinoBaseDatos == "prueba"; set { if (value) CambiarDestino("prueba"); } }
	public bool DestinoAccess { get => DestinoBaseDatos == "access"; set { if (value) CambiarDestino("access"); } }
	public bool DestinoPostgres { get => DestinoBaseDatos == "postgres"; set { if (value) CambiarDestino("postgres"); } }

	/// <summary>
	/// One of "prueba", "access" or "postgres". `Conectar` treats anything other than "access" as
	/// PostgreSQL.
	/// </summary>
	[ObservableProperty]
	[NotifyCanExecuteChangedFor(nameof(SiguienteCommand))]
	[NotifyPropertyChangedFor(nameof(DestinoPrueba), nameof(DestinoAccess), nameof(DestinoPostgres))]
	private string _destinoBaseDatos = "prueba";

	[ObservableProperty]
	private string _rutaAccess = string.Empty;

	[ObservableProperty]
	private string _pgServidor = "localhost";

	/// <summary>
	/// Nullable decimal for a numeric box. `Conectar` uses 5432 when it is null and truncates it to
	/// an int.
	/// </summary>
	[ObservableProperty]
	private decimal? _pgPuerto = 5432;

	[ObservableProperty]
	private string _pgBaseDatos = string.Empty;

	[ObservableProperty]
	private string _pgUsuario = "postgres";

	[ObservableProperty]
	private string _pgClave = string.Empty;

	private void CambiarDestino(string destino)
	{
		DestinoBaseDatos = destino;
		// A connection made for another destination must not count for this one. Until `Conectar`
		// succeeds, `_contexto` still points at the previous database, and `PuedeAvanzar` blocks
		// step 0.
		Conectado = false;
		ErrorConexion = false;
		EstadoConexion = destino == "prueba"
			? LanguageService.T("Importacion.Asistente.Conexion.Memoria", "Lo importado se queda en memoria y desaparece al cerrar.")
			: string.Empty;
		// La de prueba no pasa por conectar, así que se vuelve aquí a la base con la que se abrió.
		if (destino == "prueba")
			UsarConexion(new ConexionAbierta(_contextoPrueba, _escritorPrueba, NombreBaseDatosDePrueba, string.Empty, null, _lotesPrueba));
	}

	private void UsarConexion(ConexionAbierta c)
	{
		// Context, writer, note, name and batch registry are swapped together, so previews,
		// imports and undo all use the new database.
		_contexto = c.Contexto;
		_escritor = c.Escritor;
		_notaTrasImportar = c.NotaTrasImportar;
		NombreBaseDatos = c.Nombre;
		// Otra base, otra numeración: el primer código se vuelve a proponer.
		PrimerCodigoTocado = false;
		_lotes = c.Lotes;
		// Shows the batch history of the new database instead of the old one.
		RefrescarLotes();
	}

	[ObservableProperty]
	[NotifyCanExecuteChangedFor(nameof(SiguienteCommand))]
	private bool _conectado;

	[ObservableProperty]
	private string _estadoConexion = string.Empty;

	[ObservableProperty]
	private bool _errorConexion;

	#endregion

	#region Deshacer una importación

	[ObservableProperty] private ObservableCollection<LoteViewModel> _lotesHechos = new();
	[ObservableProperty] private bool _hayLotes;
	[ObservableProperty
	]
	[NotifyPropertyChangedFor(nameof(PuedeDeshacer))]
	private LoteViewModel? _loteSeleccionado;
	[ObservableProperty] private bool _confirmandoDeshacer;
	[ObservableProperty] private string _mensajeDeshacer = string.Empty;
	[ObservableProperty] private bool _deshacerCorrecto;

	/// <summary>
	/// Changing the selection cancels a pending confirmation, so a confirmation asked for one batch
	/// cannot be applied to another.
	/// </summary>
	partial void OnLoteSeleccionadoChanged(LoteViewModel? value) => ConfirmandoDeshacer = false;

	/// <summary>
	/// Batches already undone cannot be undone again.
	/// </summary>
	public bool PuedeDeshacer => LoteSeleccionado is { Deshecho: false };

	private void RefrescarLotes()
	{
		var lotes = _lotes?.Listar() ?? Array.Empty<LoteImportacion>();
		// Shows at most the first 50 batches, in the order the registry returns them. For example,
		// 60 stored batches show 50.
		LotesHechos = new ObservableCollection<LoteViewModel>(lotes.Take(50).Select(l => new LoteViewModel(l)));
		HayLotes = LotesHechos.Count > 0;
		// Preselects the first batch that is not undone, or none if all are.
		LoteSeleccionado = LotesHechos.FirstOrDefault(l => !l.Deshecho);
		ConfirmandoDeshacer = false;
	}

	[RelayCommand]
	private void PedirDeshacer()
	{
		// Undo is two clicks: this shows the confirmation, and `ConfirmarDeshacer` acts on it.
		if (!PuedeDeshacer) return;
		ConfirmandoDeshacer = true;
		MensajeDeshacer = string.Empty;
	}

	[RelayCommand]
	private void CancelarDeshacer() => ConfirmandoDeshacer = false;

	// Sin diálogo: el botón ya pasó su aviso.
	[RelayCommand]
	private async Task ConfirmarDeshacer()
	{
		// The selection is captured before awaiting, because `RefrescarLotes` below replaces the
		// list and the selection.
		var elegido = LoteSeleccionado;
		if (elegido == null || elegido.Deshecho || _lotes == null) return;
		Ocupado = true;
		ResultadoDeshacer r;
		try
		{
			var lote = elegido.Lote;
			// Runs on a background thread with the current context, writer and registry, so it
			// undoes against the database the batch belongs to only if that database is the one
			// selected now.
			r = await Task.Run(() => new Importador(_contexto, _escritor, null, _lotes)
				.Deshacer(lote, _usuario));
		}
		finally { Ocupado = false; }
		DeshacerCorrecto = r.Correcto;
		// On success, up to 10 notes are appended. On failure, up to 15 conflicts are listed; for
		// example, 18 conflicts show 15 plus "… y 3 más".
		MensajeDeshacer = r.Correcto
			? $"Deshecha la importación de {elegido.Lote.Fichero}: {r.Borradas} filas borradas y {r.Restauradas} restauradas." + (r.Notas.Count > 0 ? "\n" + string.Join("\n", r.Notas.Take(10)) : string.Empty)
			: (r.Error ?? $"No se ha deshecho NADA, porque desde que se importó:") + "\n" + string.Join("\n", r.Conflictos.Take(15)) + (r.Conflictos.Count > 15 ? $"\n… y {r.Conflictos.Count - 15} más" : string.Empty);
		var id = elegido.Lote.Id;
		RefrescarLotes();
		// Reselects the same batch by `Id` after the refresh, so its message stays next to it. If
		// it is missing, the refresh's own choice is kept.
		LoteSeleccionado = LotesHechos.FirstOrDefault(l => l.Lote.Id == id) ?? LoteSeleccionado;
	}

	#endregion

	#region Access y PostgreSQL

	[RelayCommand]
	private async Task BuscarAccess()
	{
		if (Dialogos == null) return;
		var ruta = await Dialogos.ElegirBaseAccessAsync();
		if (ruta == null) return;
		RutaAccess = ruta;
		// Connects as soon as a file is picked, so the user does not need a second click.
		ConectarCommand.Execute(null);
	}

	[RelayCommand]
	private async Task Conectar()
	{
		if (_conector == null) return;
		// Clears the previous state first, so a failed attempt never leaves an earlier connection
		// marked as active.
		Conectado = false;
		ErrorConexion = false;
		EstadoConexion = LanguageService.T("Importacion.Asistente.Conexion.Conectando", "Conectando…");
		try
		{
			// Opening runs off the UI thread. Access uses the trimmed path; PostgreSQL uses the
			// trimmed fields and the password as typed.
			var c = DestinoBaseDatos == "access"
				? await Task.Run(() => _conector.AbrirAccess(RutaAccess.Trim()))
				: await Task.Run(() => _conector.AbrirPostgres(PgServidor.Trim(), (int)(PgPuerto ?? 5432), PgBaseDatos.Trim(), PgUsuario.Trim(), PgClave));

			// The connection is adopted before `Conectado` becomes true, so Siguiente is never
			// enabled while the old context is still in use.
			UsarConexion(c);
			Conectado = true;
			EstadoConexion = c.Resumen;
		}
		catch (Exception ex)
		{
			ErrorConexion = true;
			// Any failure is shown. An inner exception's message is appended in parentheses, as
			// "outer (inner)".
			EstadoConexion = ex.InnerException == null ? ex.Message : ex.Message + " (" + ex.InnerException.Message + ")";
		}
		// Step 0's rule depends on `Conectado`, so the button is refreshed on both success and
		// failure.
		Avanzable();
	}

	#endregion

	#region Paso 3: a qué va cada columna

	[ObservableProperty]
	private ObservableCollection<ColumnaViewModel> _columnas = new();

	[ObservableProperty]
	private string _resumenColumnas = string.Empty;

	[ObservableProperty]
	private string _avisoColumnas = string.Empty;

	[ObservableProperty]
	private string _nombreNuevaPlantilla = string.Empty;

	[ObservableProperty]
	private string _mensajePlantilla = string.Empty;

	private void Emparejar()
	{
		// Converts the 1-based box value to the detector's 0-based row, treating null as the first
		// row.
		var fila = (int)(FilaTitulos ?? 1) - 1;
		// Detection runs even when a template is chosen, because its column list builds the rows
		// of step 1.
		var resultado = DetectorColumnas.Detectar(Hoja, Destino, PoblacionesConocidas(), fila);
		_emparejado = resultado.Emparejado;
		AvisoColumnas = string.Empty;
		// A chosen template replaces only the matching. If its name is no longer found, the
		// detected matching stays.
		if (PlantillaSeleccionada != DetectarAutomaticamente)
		{
			var plantilla = _plantillas.Listar(Destino.Nombre).FirstOrDefault(p => p.Nombre == PlantillaSeleccionada);
			if (plantilla != null)
			{
				_emparejado = plantilla.Aplicar(Hoja, fila, out var sinCoincidir);
				if (sinCoincidir.Count > 0)
					AvisoColumnas = $"La plantilla «{plantilla.Nombre}» busca columnas que este Excel no tiene: {string.Join(", ", sinCoincidir)}. Esos campos se han quedado sin asignar.";
			}
		}
		// Each column row gets `CambiarColumna` as its callback, so a choice in the combo box
		// edits `_emparejado` directly.
		Columnas = new ObservableCollection<ColumnaViewModel>(resultado.Columnas.Select(c => new ColumnaViewModel(c, CambiarColumna)));
		// Suggests the file name without extension as the name for a new template.
		NombreNuevaPlantilla = Path.GetFileNameWithoutExtension(NombreFichero);
		MensajePlantilla = string.Empty;
		RefrescarColumnas();
		// Marks the matching as done, so returning to step 0 and pressing Siguiente keeps the
		// user's corrections.
		_emparejadoHecho = true;
	}

	private HashSet<string> PoblacionesConocidas()
	{
		// Todas las poblaciones que conoce esta empresa, que es lo que tiene que contener una columna de CP y población juntos.
		return _contexto.CiudadesPorCodigoPostal.Values.SelectMany(v => v).Select(Normalizar.ParaComparar).ToHashSet();
	}

	// Al elegir algo distinto a lo que había detectado se reemplaza la asignación de esa columna.
	private void CambiarColumna(ColumnaViewModel columna, OpcionCampo opcion)
	{
		// The "Actual" entry stands for an assignment that cannot be edited as an option, so
		// picking it changes nothing.
		if (opcion == null || opcion.Tipo == TipoOpcion.Actual) return;
		// All assignments of this column are removed first. Choosing "No importar", which has no
		// case below, therefore leaves the column unassigned.
		_emparejado.QuitarColumna(columna.Indice);

		switch (opcion.Tipo)
		{
			case TipoOpcion.Campo:
				_emparejado.Poner(Asignacion.DeColumna(opcion.Clave, columna.Indice, Confianza.Segura, "elegido a mano"));
				break;
			// One column feeds two fields. The postal code and the town are extracted from the
			// same cell by different modes.
			case TipoOpcion.CpYPoblacion:
				var fila = columna.Indice;
				_emparejado.Poner(new Asignacion { CampoClave = "CodigoPostal", Modo = ModoAsignacion.ExtraerCodigoPostal, Columnas = [fila], Motivo = "elegido a mano" });
				_emparejado.Poner(new Asignacion { CampoClave = "Poblacion", Modo = ModoAsignacion.ExtraerPoblacion, Columnas = [fila], Motivo = "elegido a mano" });
				break;
			// One column feeds three fields: street, postal code and town.
			case TipoOpcion.DireccionCompleta:
				var f = columna.Indice;
				_emparejado.Poner(new Asignacion { CampoClave = "Direccion", Modo = ModoAsignacion.ExtraerDireccion, Columnas = [f], Motivo = "elegido a mano" });
				_emparejado.Poner(new Asignacion { CampoClave = "CodigoPostal", Modo = ModoAsignacion.ExtraerCodigoPostal, Columnas = [f], Motivo = "elegido a mano" });
				_emparejado.Poner(new Asignacion { CampoClave = "Poblacion", Modo = ModoAsignacion.ExtraerPoblacion, Columnas = [f], Motivo = "elegido a mano" });
				break;
		}
		RefrescarColumnas();
	}

	private void RefrescarColumnas()
	{
		// "No importar" is entry 0. `RefrescarColumnas` relies on that position when a column has
		// no assignment.
		var opciones = new List<OpcionCampo> { new(TipoOpcion.NoImportar, null, "— No importar —") };
		// Sorted by `OrdenCampo`, then by declaration order. Record fields come first, then the
		// master code, addresses, bank accounts and the rest.
		opciones.AddRange(Destino.Campos.Select((c, i) => new { c, i })
			.OrderBy(x => OrdenCampo(x.c)).ThenBy(x => x.i)
			.Select(x => new OpcionCampo(TipoOpcion.Campo, x.c.Clave, x.c.EtiquetaConTabla(Destino))));
		// The split-address choices are offered only when the destination has a postal code field.
		if (Destino.Campo("CodigoPostal") != null)
		{
			opciones.Add(new(TipoOpcion.CpYPoblacion, null, "Direcciones › CP y población juntos (se separan)"));
			opciones.Add(new(TipoOpcion.DireccionCompleta, null, "Direcciones › Dirección completa con CP (se separa)"));
		}

		foreach (var col in Columnas)
		{
			var asign = _emparejado.DeColumna(col.Indice).ToList();
			// Each column gets its own copy, so inserting an "Actual" entry affects only that
			// column.
			var opciones2 = new List<OpcionCampo>(opciones);
			// Maps assignments back to one option. None gives "No importar"; one direct field
			// gives that field; two extractions of postal code and town give the combined option;
			// three including a street extraction give the full address. Anything else shows as
			// "Actual".
			OpcionCampo seleccionada;
			if (asign.Count == 0)
				seleccionada = opciones[0];
			else if (asign.Count == 1 && asign[0].Modo == ModoAsignacion.DirectoCampo)
				seleccionada = opciones.First(o => o.Clave == asign[0].CampoClave);
			else if (asign.All(a => a.Modo == ModoAsignacion.ExtraerCodigoPostal || a.Modo == ModoAsignacion.ExtraerPoblacion) && asign.Count == 2)
				seleccionada = opciones.First(o => o.Tipo == TipoOpcion.CpYPoblacion);
			else if (asign.Count == 3 && asign.Any(a => a.Modo == ModoAsignacion.ExtraerDireccion))
				seleccionada = opciones.First(o => o.Tipo == TipoOpcion.DireccionCompleta);
			else
			{
				// Una asignación que no cabe en ninguna de las opciones se muestra como está, sin dejarla cambiar de forma accidental.
				var descripcion = string.Join(" + ", asign.Select(a => Destino.Campo(a.CampoClave)?.EtiquetaConTabla(Destino) ?? a.CampoClave));
				seleccionada = new OpcionCampo(TipoOpcion.Actual, null, descripcion);
				// Placed right after "No importar", at index 1, without changing the other
				// options.
				opciones2.Insert(1, seleccionada);
			}

			// A column shows its weakest confidence. For example, one sure and one doubtful
			// assignment show as doubtful.
			var confianza = asign.Count == 0 ? Confianza.Ninguna : asign.Min(a => a.Confianza);
			// Un extraído lleva varios motivos (población + dirección, p. ej.); se muestran todos, sin repetir los iguales.
			var motivo = string.Join("\n", asign.Select(a => a.Motivo).Where(m => m.Length > 0).Distinct());
			col.Refrescar(opciones2, seleccionada, confianza, motivo);
		}

		var importadas = Columnas.Count(c => c.Importada);
		// For example, "4 de 9 columnas se importan".
		ResumenColumnas = $"{importadas} de {Columnas.Count} columnas se importan";
		Avanzable();
	}

	[RelayCommand]
	private void GuardarPlantilla()
	{
		var nombre = NombreNuevaPlantilla.Trim();
		if (nombre.Length == 0 || _libro == null) { MensajePlantilla = "Ponle un nombre a la plantilla."; return; }
		// The 0-based title row is stored in the matching, so the saved template records where the
		// titles were.
		var fila = (int)(FilaTitulos ?? 1) - 1;
		_emparejado.FilaTitulos = fila;
		_plantillas.Guardar(PlantillaEmparejado.Crear(nombre, Destino.Nombre, Hoja, _emparejado, _usuario));
		var elegida = PlantillaSeleccionada;
		CargarPlantillas();
		PlantillaSeleccionada = elegida;
		// Restoring the selection after `CargarPlantillas` can clear the flag through
		// `OnPlantillaSeleccionadaChanged`. Setting it afterwards keeps the current matching.
		_emparejadoHecho = true;
		MensajePlantilla = "Guardada «" + nombre + "». La verán todos los usuarios de la empresa.";
	}

	[ObservableProperty]
	private bool _tipoTitulo;

	partial void OnTipoTituloChanged(bool value) => ReconstruirSiHaceFalta();

	[ObservableProperty]
	private bool _altaCodigosPostales = true;

	partial void OnAltaCodigosPostalesChanged(bool value) => ReconstruirSiHaceFalta();

	[ObservableProperty]
	private string _primerCodigo = string.Empty;
	[ObservableProperty]
	private string _ultimoCodigo = string.Empty;
	[ObservableProperty]
	private string _errorPrimerCodigo = string.Empty;
	[ObservableProperty]
	private string _avisoPrimerCodigo = string.Empty;
	// La propuesta la pone el programa, no el usuario: no cuenta como tocada.
	private bool _proponiendo;
	/// <summary>
	/// Index into `OpcionesDuplicados`; `Politica` turns it into the policy sent to the importer.
	/// </summary>
	[ObservableProperty]
	private int _duplicadosSeleccionado;

	private bool _preparandoSecciones;

	[ObservableProperty]
	private ObservableCollection<string> _secciones = new();

	[ObservableProperty]
	private string? _seccionSeleccionada;

	[ObservableProperty]
	private string _textoNumeracion = string.Empty;

	partial void OnSeccionSeleccionadaChanged(string? value)
	{
		if (!_preparandoSecciones) ReconstruirSiHaceFalta();
	}

	#endregion

	#region Códigos y almacenes

	/// <summary>Si el usuario ya ha tocado el primer código, ese manda.</summary>
	public bool PrimerCodigoTocado { get; private set; }

	/// <summary>
	/// Only user edits count as touched. The program's own proposal is guarded by `_proponiendo`,
	/// so later previews can keep proposing until the user types.
	/// </summary>
	partial void OnPrimerCodigoChanged(string value)
	{
		if (_proponiendo) return;
		PrimerCodigoTocado = true;
		ReconstruirSiHaceFalta();
	}

	partial void OnDuplicadosSeleccionadoChanged(int value) => ReconstruirSiHaceFalta();

	private void ProponerPrimerCodigo()
	{
		if (!UsaPrimerCodigo) return;
		var prefijo = _contexto.PrefijoCodigo(Tipo);
		var longitud = _contexto.LongitudCodigos;
		var codigos = _contexto.Existentes(Destino).Select(e => e.Codigo).ToList();
		// Only codes of the configured length, with the prefix and all digits, count. With prefix
		// 43 and length 6, from 430001, 430010 and 43A001, the last is 430010, because
		// equal-length digit strings sort in numeric order.
		var ultimo = codigos.Where(c => c.Length == longitud && c.StartsWith(prefijo) && c.All(char.IsDigit)).OrderBy(c => c).LastOrDefault();
		UltimoCodigo = ultimo == null ? $"todavía no hay ninguno que empiece por {prefijo}" : $"el último que existe es el {ultimo}";
		if (!PrimerCodigoTocado)
		{
			_proponiendo = true;
			// The proposal gets all existing codes, not just the filtered ones. `_proponiendo`
			// keeps this assignment from marking the code as touched.
			PrimerCodigo = Importador.ProponerCodigoInicial(codigos, prefijo, longitud);
			_proponiendo = false;
		}
	}

	private void ValidarPrimerCodigo()
	{
		if (!UsaPrimerCodigo) { ErrorPrimerCodigo = AvisoPrimerCodigo = string.Empty; return; }
		var pedido = PrimerCodigo.Trim();
		var longitud = _contexto.LongitudCodigos;
		var prefijo = _contexto.PrefijoCodigo(Tipo);
		// Checks run in order and the first failure wins. With length 6, "12345" gives the length
		// message, while "12a456" fails on digits first.
		ErrorPrimerCodigo = pedido.Length == 0
			? "Pon el primer código a usar."
			: !pedido.All(char.IsDigit) ? "El código solo puede llevar cifras."
			: pedido.Length != longitud ? $"Tiene que tener {longitud} cifras (los códigos de esta empresa)."
			: _contexto.Existentes(Destino).Any(e => e.Codigo == pedido) ? $"El {pedido} ya existe."
			: string.Empty;
		// A wrong prefix is only a warning. It does not enter `ErrorPrimerCodigo`, so it does not
		// block importing.
		AvisoPrimerCodigo = ErrorPrimerCodigo.Length == 0 && !pedido.StartsWith(prefijo)
			? $"Ojo: no empieza por {prefijo}, que es la numeración de {Destino.Nombre.ToLowerInvariant()}."
			: string.Empty;
	}

	[ObservableProperty]
	private bool _hayStock;

	[ObservableProperty]
	private string? _almacenSeleccionado;

	[ObservableProperty]
	private ObservableCollection<string> _almacenes = new();

	partial void OnAlmacenSeleccionadoChanged(string? value)
	{
		if (!_preparandoAlmacenes) ReconstruirSiHaceFalta();
	}

	private bool _preparandoAlmacenes;

	private void PrepararAlmacenes()
	{
		// Stock options appear only for articles with at least one stock field matched. Otherwise
		// `Opciones` passes no warehouse.
		HayStock = EsArticulos && Destino.Campos.Any(c => c.Tabla == TablaCampo.Stock && _emparejado.De(c.Clave) != null);
		if (!HayStock) return;
		var lista = _contexto.Almacenes.ToList();
		var porDefecto = _contexto.AlmacenPorDefecto;
		if (!lista.Contains(porDefecto)) lista.Insert(0, porDefecto);
		// Both assignments are guarded, so that refilling the list or resetting the selection does
		// not rebuild the preview from inside `ConstruirVistaPrevia`.
		if (!Almacenes.SequenceEqual(lista))
		{
			_preparandoAlmacenes = true;
			Almacenes = new ObservableCollection<string>(lista);
			_preparandoAlmacenes = false;
		}
		if (AlmacenSeleccionado == null || !lista.Contains(AlmacenSeleccionado))
		{
			_preparandoAlmacenes = true;
			AlmacenSeleccionado = porDefecto;
			_preparandoAlmacenes = false;
		}
	}

	/// <summary>Para cuando la vista previa ya está hecha y algo cambia después: no obliga a volver atrás, pero tampoco deja una lista pintada con otro criterio.</summary>
	private void ReconstruirSiHaceFalta()
	{
		// Before the preview step there is nothing to rebuild; `Siguiente` builds it when the user
		// arrives.
		if (Paso == PasoVistaPrevia) ConstruirVistaPrevia();
	}

	#endregion

	#region Paso 4: la vista previa

	[ObservableProperty]
	private ObservableCollection<FilaPreviaViewModel> _filasVisibles = new();

	/// <summary>Código que tendrá cada ficha nueva, calculado con los códigos reales de la base de datos.</summary>
	private IReadOnlyDictionary<int, string> _plan = new Dictionary<int, string>();

	[ObservableProperty]
	private int _totalFilas;

	[ObservableProperty]
	private int _verdes;

	[ObservableProperty]
	private int _amarillas;

	[ObservableProperty]
	private int _rojas;

	[ObservableProperty]
	private int _aImportar;

	[ObservableProperty]
	private string _problemasGenerales = string.Empty;

	[ObservableProperty]
	private bool _hayProblemas;

	[ObservableProperty]
	private bool _hayProblemaGrave;

	/// <summary>
	/// One of "todas", "verdes", "amarillas" or "rojas". Any other value shows every row in
	/// `AplicarFiltro`.
	/// </summary>
	[ObservableProperty
	]
	[NotifyPropertyChangedFor(nameof(FiltroTodas), nameof(FiltroVerdes), nameof(FiltroAmarillas), nameof(FiltroRojas))]
	private string _filtro = "todas";

	partial void OnFiltroChanged(string value) => AplicarFiltro();

	[ObservableProperty]
	private ObservableCollection<TarjetaResultado> _tarjetas = new();

	[ObservableProperty]
	private ObservableCollection<string> _detalleResultado = new();

	[ObservableProperty]
	private string _textoResultado = string.Empty;

	[ObservableProperty]
	private bool _resultadoCorrecto;

	/// <summary>
	/// Offers the error report only when rows were rejected or skipped.
	/// </summary>
	[ObservableProperty]
	private bool _hayInforme;

	[ObservableProperty]
	private string _mensajeInforme = string.Empty;

	public bool FiltroTodas { get => Filtro == "todas"; set { if (value) Filtro = "todas"; } }
	public bool FiltroVerdes { get => Filtro == "verdes"; set { if (value) Filtro = "verdes"; } }
	public bool FiltroAmarillas { get => Filtro == "amarillas"; set { if (value) Filtro = "amarillas"; } }
	public bool FiltroRojas { get => Filtro == "rojas"; set { if (value) Filtro = "rojas"; } }
	/// <summary>
	/// Built anew on every read from the current settings. `CodigoInicial` is sent only when valid,
	/// trimmed, so "  000120 " is sent as "000120".
	/// </summary>
	private OpcionesImportacion Opciones => new()
	{
		Tipo = Tipo,
		Duplicados = Politica,
		Seccion = UsaSeccion ? SeccionSeleccionada : null,
		FechaApertura = EsApertura ? FechaApertura : null,
		Mayusculas = TipoTitulo ? Mayusculas.TipoTitulo : Mayusculas.Respetar,
		DarDeAltaCodigosPostales = AltaCodigosPostales,
		Usuario = _usuario,
		Fichero = NombreFichero,
		CodigoInicial = UsaPrimerCodigo && ErrorPrimerCodigo.Length == 0 && PrimerCodigo.Trim().Length > 0 ? PrimerCodigo.Trim() : null,
		Almacen = HayStock ? AlmacenSeleccionado : null
	};

	private void ConstruirVistaPrevia()
	{
		// El emparejado se puede haber cambiado en el paso 3; la fila de títulos que esté en la caja también debe contar.
		_emparejado.FilaTitulos = (int)(FilaTitulos ?? 1) - 1;
		// Warehouses, sections and the first code are settled first, because `Opciones`, read by
		// `Construir`, depends on all of them. Validation follows the proposal, so the proposed
		// code is checked too.
		PrepararAlmacenes();
		PrepararSecciones();
		ProponerPrimerCodigo();
		ValidarPrimerCodigo();
		_vista = ConstructorVistaPrevia.Construir(Hoja, _emparejado, Destino, _contexto, Opciones);
		// Sin un primer código válido el plan no se puede calcular, y el botón ya está apagado por ValidarPrimerCodigo.
		_plan = ErrorPrimerCodigo.Length == 0 ? new Importador(_contexto, _escritor, null, null).PlanificarCodigos(_vista) : new Dictionary<int, string>();
		TotalFilas = _vista.Filas.Count;
		Verdes = _vista.Verdes;
		Amarillas = _vista.Amarillas;
		Rojas = _vista.Rojas;
		// Read once, so every row uses the same options in the count below.
		var opciones = Opciones;
		// Grouped destinations and recibos count distinct planned numbers, so rows 5 and 6 planned
		// as 101 and row 9 as 102 count as 2. Other records count the non-red rows the importer
		// would not skip.
		AImportar = Destino.PorGrupos || EsRecibos ? _plan.Values.Distinct().Count()
			: _vista.Filas.Count(f => f.Estado != EstadoFila.Rojo && Importador.MotivoParaSaltar(f, Destino, opciones) == null);
		if (EsApertura)
			TextoNumeracion = AImportar == 0 ? "El asiento de apertura no se puede importar todavía (mira lo que está en rojo)."
				: $"Será el asiento de apertura: el nº 1 del {FechaApertura:dd/MM/yyyy} en la sección {SeccionSeleccionada} (no usa el contador).";
		else if (EsRecibos)
			TextoNumeracion = $"{AImportar} recibos a la sección {SeccionSeleccionada}, por un total de {ConstructorAsientos.Euros(_vista.Filas.Where(f => _plan.ContainsKey(f.FilaExcel)).Sum(f => ConstructorAsientos.Dec(f.Valor("ImporteRecibo"))))} €.";
		else if (Destino.PorGrupos)
		{
			// Grouped plans hold entry numbers as text, parsed here to give the first and last
			// number.
			var numeros = _plan.Values.Select(long.Parse).ToList();
			TextoNumeracion = numeros.Count == 0 ? "Ningún asiento se puede importar todavía."
				: numeros.Count == 1 ? $"Será el asiento {numeros[0]} de la sección {SeccionSeleccionada}."
				: $"Serán los asientos del {numeros.Min()} al {numeros.Max()} de la sección {SeccionSeleccionada} (sigue su contador).";
		}
		ProblemasGenerales = string.Join("\n", _vista.ProblemasGenerales);
		HayProblemas = _vista.ProblemasGenerales.Count > 0;
		// Any grave general problem disables Siguiente through `PuedeAvanzar`.
		HayProblemaGrave = _vista.ProblemasGenerales.Any(ProblemaDeLaImportacion.EsGrave);
		AplicarFiltro();
		Avanzable();
	}

	private void AplicarFiltro()
	{
		if (_vista == null) return;
		IEnumerable<FilaVistaPrevia> visibles = Filtro switch
		{
			"verdes" => _vista.Filas.Where(f => f.Estado == EstadoFila.Verde),
			"amarillas" => _vista.Filas.Where(f => f.Estado == EstadoFila.Amarillo),
			"rojas" => _vista.Filas.Where(f => f.Estado == EstadoFila.Rojo),
			_ => _vista.Filas
		};
		// Policy, type and code requirement are read once, outside the per-row lambda.
		var politica = Opciones.Duplicados;
		var tipo = Tipo;
		var codigoDelExcel = Destino.CodigoObligatorio;
		FilasVisibles = new ObservableCollection<FilaPreviaViewModel>(visibles.Select(f =>
		{
			// Codes shown per row: the planned code if there is one. Otherwise, for a duplicate
			// that will be completed or overwritten, its existing code marked "(existe)".
			// Otherwise the Excel's code when the destination requires one, else blank.
			var codigo = _plan.TryGetValue(f.FilaExcel, out var c) ? c
				: f.Duplicado != null && !Destino.PorGrupos && politica is PoliticaDuplicados.Completar or PoliticaDuplicados.Sobrescribir ? f.Duplicado.Codigo + " (existe)"
				: codigoDelExcel ? f.Valor("Codigo") : string.Empty;
			return new FilaPreviaViewModel(f, codigo, tipo);
		}));
	}

	private async Task ImportarAsync()
	{
		if (_vista == null) return;
		Ocupado = true;
		try
		{
			// The background lambda uses these locals instead of reading the fields.
			var vista = _vista;
			var lotes = _lotes;
			var resultado = await Task.Run(() => new Importador(_contexto, _escritor, null, lotes).Importar(vista));
			_resultado = resultado;
		}
		finally { Ocupado = false; }

		// Not null here: if the import threw, the exception has already left the method after the
		// finally block.
		var r = _resultado!;
		ResultadoCorrecto = r.Correcta;
		TextoResultado = r.Correcta ? Tipo switch
		{
			TipoTercero.Articulo => $"{r.Creadas.Count} artículos nuevos en {NombreBaseDatos}" + (r.Actualizadas.Count > 0 ? $" y {r.Actualizadas.Count} actualizados" : string.Empty),
			TipoTercero.Subcuenta => $"{r.Creadas.Count} subcuentas nuevas en {NombreBaseDatos}" + (r.Actualizadas.Count > 0 ? $" y {r.Actualizadas.Count} actualizadas" : string.Empty),
			TipoTercero.Asiento => $"{r.Creadas.Count} asientos en {NombreBaseDatos}, sección {SeccionSeleccionada}",
			TipoTercero.Apertura => $"Asiento de apertura del {FechaApertura:dd/MM/yyyy} en {NombreBaseDatos}, sección {SeccionSeleccionada}",
			TipoTercero.RecibosClientes or TipoTercero.RecibosProveedores => $"{r.Creadas.Count} recibos pendientes en {NombreBaseDatos}, sección {SeccionSeleccionada}",
			_ => $"{r.Creadas.Count} fichas nuevas en {Destino.Nombre} de {NombreBaseDatos}" + (r.Actualizadas.Count > 0 ? $" y {r.Actualizadas.Count} actualizadas" : string.Empty)
		} : r.Error ?? "Error desconocido";
		// The count cards are only shown for a successful import.
		Tarjetas = new ObservableCollection<TarjetaResultado>(r.Correcta
			? new[]
			{
				new TarjetaResultado(r.Creadas.Count.ToString(), LanguageService.T("Importacion.Asistente.Tarjeta.Creadas", "creadas"), "verde"),
				new TarjetaResultado(r.Actualizadas.Count.ToString(), LanguageService.T("Importacion.Asistente.Tarjeta.Actualizadas", "actualizadas"), "azul"),
				new TarjetaResultado(r.Saltadas.Count.ToString(), LanguageService.T("Importacion.Asistente.Tarjeta.Saltadas", "saltadas"), "gris"),
				new TarjetaResultado(r.Rechazadas.Count.ToString(), LanguageService.T("Importacion.Asistente.Tarjeta.Rechazadas", "rechazadas"), r.Rechazadas.Count > 0 ? "rojo" : "gris")
			}
			: Array.Empty<TarjetaResultado>());

		var detalle = new List<string>();
		// Lists at most 200 created records. For example, 230 show 200 plus "… y 30 más".
		detalle.AddRange(r.Creadas.Take(200).Select(c => $"{c.Codigo}   {c.Detalle}"));
		if (r.Creadas.Count > 200) detalle.Add($"… y {r.Creadas.Count - 200} más");
		detalle.AddRange(r.Actualizadas.Select(a => $"{a.Codigo}   actualizada: {a.Detalle}"));
		detalle.AddRange(r.CodigosPostalesCreados.Select(cp => $"Código postal nuevo: {cp}"));
		detalle.AddRange(r.CodigosPropiosCreados.Select(cp => $"{(EsTercero ? "Código propio nuevo: " : "Alta nueva: ")}{cp}"));
		if (r.Correcta)
		{
			// The connection's note is only added after a successful import, at the top.
			var aviso = _notaTrasImportar?.Invoke();
			if (!string.IsNullOrEmpty(aviso)) detalle.Insert(0, aviso);
		}
		var avisoLote = r.AvisoLote;
		// Inserted at position 0 after the note, so the batch warning or undo hint ends up first.
		if (avisoLote != null) detalle.Insert(0, "⚠ " + avisoLote);
		else if (r.Lote != null) detalle.Insert(0, "Si algo no está bien, se puede deshacer entera desde el paso 1 → «Importaciones hechas».");
		// The new batch appears in the undo list at once.
		RefrescarLotes();
		DetalleResultado = new ObservableCollection<string>(detalle);
		HayInforme = r.Rechazadas.Count > 0 || r.Saltadas.Count > 0;
		MensajeInforme = string.Empty;
		// Set last, so the title and subtitle notifications read the new `_resultado`.
		Paso = PasoResultado;
	}

	[RelayCommand]
	private async Task GuardarInforme()
	{
		if (_vista == null || Dialogos == null) return;
		var ruta = await Dialogos.GuardarInformeAsync(Path.GetFileNameWithoutExtension(NombreFichero) + "_errores.xlsx");
		if (ruta == null) return;
		InformeErrores.Guardar(ruta, _vista, _resultado);
		MensajeInforme = "Guardado en " + ruta;
	}

	/// <summary>
	/// Clears the file, matching, preview and result. The type, the destination database and the
	/// options stay as they were.
	/// </summary>
	[RelayCommand]
	private void ImportarOtro()
	{
		_libro = null;
		_vista = null;
		_resultado = null;
		_emparejadoHecho = false;
		HayFichero = false;
		RutaFichero = NombreFichero = DetalleFichero = MensajeError = string.Empty;
		Columnas.Clear();
		FilasVisibles.Clear();
		CargarPlantillas();
		PrimerCodigoTocado = false;
		Paso = PasoFichero;
		Avanzable();
	}

	#endregion

	#region Cerrar

	/// <summary>
	/// El vm no cierra la ventana directamente, porque no sabe si está embebido o suelto: avisa y quien lo aloja decide qué es cerrar.
	/// </summary>
	public event EventHandler? CerrarSolicitado;

	[RelayCommand]
	private void Cerrar() => CerrarSolicitado?.Invoke(this, EventArgs.Empty);

	#endregion

	/// <summary>
	/// Ranks fields for the options list. Plain record fields get 0, the master code 1, address
	/// fields 2, bank account fields 3 and anything else 4.
	/// </summary>
	internal static int OrdenCampo(CampoDestino c) => c.Tabla switch
	{
		TablaCampo.Ficha => c.Tipo == TipoCampo.CodigoMaestro ? 1 : 0,
		TablaCampo.Direccion => 2,
		TablaCampo.CuentaBancaria => 3,
		_ => 4
	};
}
