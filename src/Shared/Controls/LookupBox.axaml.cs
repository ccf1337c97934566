/*
 * A lookup field made of a code box, a search button and a description box, driven by styled
 * properties that name a table, its key field and its description field. Each change of Code
 * resolves the description in two ways. One is a synchronous repository query: it waits 350 ms
 * after the last keystroke while the code box has focus, and runs at once otherwise. The other is
 * a class-wide handler that, after 80 ms, runs a reflection-based query on a worker thread and
 * stores results in static caches. Whether the box is editable follows the DataContext's
 * "IsEnEdicion" notifications. F2 or the button opens either a custom search delegate or a
 * GenericLookupWindow, which writes back the chosen code and description only while editing.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using SolvaDor.Shared.Models;
using SolvaDor.Shared.Repositories;
using SolvaDor.Shared.Views;
using SolvaDor.Modules.Tablas.Configuracion;

namespace SolvaDor.Shared.Controls;

public partial class LookupBox : UserControl
{
    /// <summary>
    /// Table queried by the repository and by the lookup window; while it is blank, search does
    /// nothing and no description is resolved.
    /// </summary>
    public static readonly StyledProperty<string> TableNameProperty =
        AvaloniaProperty.Register<LookupBox, string>(nameof(TableName), string.Empty);

    public static readonly StyledProperty<string> KeyFieldProperty =
        AvaloniaProperty.Register<LookupBox, string>(nameof(KeyField), string.Empty);

    public static readonly StyledProperty<string> DescriptionFieldProperty =
        AvaloniaProperty.Register<LookupBox, string>(nameof(DescriptionField), string.Empty);

    /// <summary>
    /// Two-way by default so user input reaches the bound source. Every change feeds both the
    /// synchronous resolution in OnPropertyChanged and the background resolution registered further
    /// down.
    /// </summary>
    public static readonly StyledProperty<string> CodeProperty =
        AvaloniaProperty.Register<LookupBox, string>(
            nameof(Code),
            string.Empty,
            defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

    /// <summary>
    /// Two-way by default; written by both resolution paths and by the search callbacks.
    /// </summary>
    public static readonly StyledProperty<string> DescriptionProperty =
        AvaloniaProperty.Register<LookupBox, string>(
            nameof(Description),
            string.Empty,
            defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

    public static readonly StyledProperty<double> CodeWidthProperty =
        AvaloniaProperty.Register<LookupBox, double>(nameof(CodeWidth), 80);

    /// <summary>
    /// Only a change of this value is acted on here: a width of 0 or less hides the description
    /// box, and the default of 180 leaves it shown.
    /// </summary>
    public static readonly StyledProperty<double> DescriptionWidthProperty =
        AvaloniaProperty.Register<LookupBox, double>(nameof(DescriptionWidth), 180);

    /// <summary>
    /// For search, ForceEditable allows writing back even when the DataContext is not in edit mode,
    /// and Bloqueado blocks writing back regardless of the other flags.
    /// </summary>
    public static readonly StyledProperty<bool> ForceEditableProperty =
        AvaloniaProperty.Register<LookupBox, bool>(nameof(ForceEditable), false);

    public static readonly StyledProperty<bool> BloqueadoProperty =
        AvaloniaProperty.Register<LookupBox, bool>(nameof(Bloqueado), false);

    /// <summary>
    /// The description box accepts typing only when this is true and the box is unlocked.
    /// </summary>
    public static readonly StyledProperty<bool> DescriptionEditableProperty =
        AvaloniaProperty.Register<LookupBox, bool>(nameof(DescriptionEditable), false);

    // ====================================================================
    // Control del orden de tabulación de cada parte de la caja:
    //   - CodeTabStop:        si false, el código no recibe foco por tab.
    //   - ButtonTabStop:      controla el botón de búsqueda.
    //   - DescriptionTabStop: controla la descripción.
    // ====================================================================
    public static readonly StyledProperty<bool> CodeTabStopProperty =
        AvaloniaProperty.Register<LookupBox, bool>(nameof(CodeTabStop), true);

    public static readonly StyledProperty<bool> ButtonTabStopProperty =
        AvaloniaProperty.Register<LookupBox, bool>(nameof(ButtonTabStop), true);

    public static readonly StyledProperty<bool> DescriptionTabStopProperty =
        AvaloniaProperty.Register<LookupBox, bool>(nameof(DescriptionTabStop), true);

    public bool CodeTabStop
    {
        get => GetValue(CodeTabStopProperty);
        set => SetValue(CodeTabStopProperty, value);
    }

    public bool ButtonTabStop
    {
        get => GetValue(ButtonTabStopProperty);
        set => SetValue(ButtonTabStopProperty, value);
    }

    public bool DescriptionTabStop
    {
        get => GetValue(DescriptionTabStopProperty);
        set => SetValue(DescriptionTabStopProperty, value);
    }

    /// <summary>
    /// Selecting all after focusing makes the next keystroke replace the whole code.
    /// </summary>
    public void EnfocarCodigo()
    {
        CodeTextBox.Focus(NavigationMethod.Unspecified);
        CodeTextBox.SelectAll();
    }

    public void EnfocarDescripcion()
    {
        DescriptionTextBox.Focus(NavigationMethod.Unspecified);
        DescriptionTextBox.SelectAll();
    }

    /// <summary>
    /// KeyPrefix, FilterField and FilterValue are used only as arguments to GenericLookupWindow.
    /// </summary>
    public static readonly StyledProperty<string> KeyPrefixProperty =
        AvaloniaProperty.Register<LookupBox, string>(nameof(KeyPrefix), string.Empty);

    public static readonly StyledProperty<string> FilterFieldProperty =
        AvaloniaProperty.Register<LookupBox, string>(nameof(FilterField), string.Empty);

    public static readonly StyledProperty<string> FilterValueProperty =
        AvaloniaProperty.Register<LookupBox, string>(nameof(FilterValue), string.Empty);

    /// <summary>
    /// Used by the synchronous resolution; the background path builds its own repository instances
    /// through reflection.
    /// </summary>
    private readonly GenericAccessLookupRepository _repository = new();

    public string TableName
    {
        get => GetValue(TableNameProperty);
        set => SetValue(TableNameProperty, value);
    }

    public string KeyField
    {
        get => GetValue(KeyFieldProperty);
        set => SetValue(KeyFieldProperty, value);
    }

    public string DescriptionField
    {
        get => GetValue(DescriptionFieldProperty);
        set => SetValue(DescriptionFieldProperty, value);
    }

    public string Code
    {
        get => GetValue(CodeProperty);
        set => SetValue(CodeProperty, value);
    }

    public string Description
    {
        get => GetValue(DescriptionProperty);
        set => SetValue(DescriptionProperty, value);
    }

    public double CodeWidth
    {
        get => GetValue(CodeWidthProperty);
        set => SetValue(CodeWidthProperty, value);
    }

    public double DescriptionWidth
    {
        get => GetValue(DescriptionWidthProperty);
        set => SetValue(DescriptionWidthProperty, value);
    }

    public bool ForceEditable
    {
        get => GetValue(ForceEditableProperty);
        set => SetValue(ForceEditableProperty, value);
    }

    public bool Bloqueado
    {
        get => GetValue(BloqueadoProperty);
        set => SetValue(BloqueadoProperty, value);
    }

    public bool DescriptionEditable
    {
        get => GetValue(DescriptionEditableProperty);
        set => SetValue(DescriptionEditableProperty, value);
    }

    public string KeyPrefix
    {
        get => GetValue(KeyPrefixProperty);
        set => SetValue(KeyPrefixProperty, value);
    }

    public string FilterField
    {
        get => GetValue(FilterFieldProperty);
        set => SetValue(FilterFieldProperty, value);
    }

    public string FilterValue
    {
        get => GetValue(FilterValueProperty);
        set => SetValue(FilterValueProperty, value);
    }

    /// <summary>
    /// When set, replaces GenericLookupWindow. It receives the editing flag, the current code as
    /// the initial filter, and a callback that takes (code, description).
    /// </summary>
    public Func<bool, string, Action<string, string>, Task>? BuscadorPersonalizado { get; set; }

    /// <summary>
    /// Keeps resolution from re-entering while it is assigning Description, whose two-way binding
    /// can cause further property changes.
    /// </summary>
    private bool _resolviendoDescripcion;

    /// <summary>
    /// Remembered so the handler can be detached from the old DataContext when it changes.
    /// </summary>
    private INotifyPropertyChanged? _fichaEscuchada;

    /// <summary>
    /// Debounce timer, created on first use.
    /// </summary>
    private DispatcherTimer? _esperaDescripcion;

    /// <summary>
    /// Increased by each background resolve request; a request that finds the counter moved on
    /// drops its result.
    /// </summary>
    private int _fastLookupResolveVersion;

    public LookupBox()
    {
        InitializeComponent();

        DataContextChanged += EngancharseALaFicha;
        // Called once by hand to subscribe to the DataContext that is already present and to apply
        // the initial edit state.
        EngancharseALaFicha(null, EventArgs.Empty);

        // Atajo del código: al salir del código o pulsar Enter se expande el atajo
        // cuando aplica.
        CodeTextBox.LostFocus += (_, _) => AplicarAtajoComaSiCorresponde();
        CodeTextBox.KeyDown += (_, e) => { if (e.Key == Key.Enter) AplicarAtajoComaSiCorresponde(); };

        // Registered after the shortcut handlers, so on Enter or leaving the field the code is
        // expanded before the pending description is resolved.
        CodeTextBox.LostFocus += (_, _) => ResolverLaDescripcionPendiente();
        CodeTextBox.KeyDown += (_, e) => { if (e.Key == Key.Enter) ResolverLaDescripcionPendiente(); };
        CodeTextBox.KeyDown += AbrirBuscadorConF2;
        DescriptionTextBox.KeyDown += AbrirBuscadorConF2;
    }

    /// <summary>
    /// Restarting the timer on every change means it fires 350 ms after the last keystroke. For
    /// example, keys pressed at 0, 100 and 200 ms lead to one resolution at about 550 ms.
    /// </summary>
    private void ResolverCuandoSeDejeDeEscribir()
    {
        _esperaDescripcion ??= CrearEsperaDescripcion();
        _esperaDescripcion.Stop();
        _esperaDescripcion.Start();
    }

    private DispatcherTimer CrearEsperaDescripcion()
    {
        var espera = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(350)
        };
        espera.Tick += (_, _) => ResolverLaDescripcionPendiente();
        return espera;
    }

    private void ResolverLaDescripcionPendiente()
    {
        // Acts only while the timer is running, that is, while a typed change is still unresolved;
        // otherwise Enter or losing focus causes no extra query.
        if (_esperaDescripcion is null || !_esperaDescripcion.IsEnabled) return;
        _esperaDescripcion.Stop();
        ResolverDescripcionDesdeCodigo();
    }

    // Escucha los cambios de la ficha dueña (DataContext) para activar o apagar la caja
    // según su estado de edición. Se re-engancha si cambia DataContext.
    private void EngancharseALaFicha(object? sender, EventArgs __)
    {
        if (_fichaEscuchada is not null)
        {
            _fichaEscuchada.PropertyChanged -= FichaCambio;
            _fichaEscuchada = null;
        }

        if (DataContext is INotifyPropertyChanged pai)
        {
            _fichaEscuchada = pai;
            pai.PropertyChanged += FichaCambio;
        }

        AplicarEstadoDeEdicion();
    }

    private void FichaCambio(object? sender, PropertyChangedEventArgs e)
    {
        // A null or empty PropertyName means that all properties may have changed, so the edit
        // state is reapplied in that case too.
        if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == "IsEnEdicion")
            AplicarEstadoDeEdicion();
    }

    /// <summary>Indica si la caja se puede editar según ForceEditable, Bloqueado y el
    /// estado de edición de la ficha dueña.</summary>
    public bool SePuedeTocar => PermisoDeCampoEnlazado.SePuedeTocar(ForceEditable, Bloqueado, DataContext);

    /// <summary>Si no se puede tocar, los TextBox pasan a ReadOnly y el botón de búsqueda
    /// se desactiva. La descripción solo es editable con DescriptionEditable. Las cajas
    /// bloqueadas se marcan con la clase "lookupBloqueado".</summary>
    private void AplicarEstadoDeEdicion()
    {
        bool unlocked = SePuedeTocar;

        CodeTextBox.IsReadOnly = !unlocked;
        OpenButton.IsEnabled = unlocked;
        // The description needs both conditions, whereas the code box and button follow only the
        // unlocked state.
        DescriptionTextBox.IsReadOnly = !(DescriptionEditable && unlocked);

        MarcarClase(CodeTextBox, !unlocked);
        MarcarClase(DescriptionTextBox, !unlocked);
    }

    private static void MarcarClase(Control control, bool bloqueado)
    {
        if (bloqueado)
        {
            // Adding only when absent leaves a single entry, however many times the state is
            // reapplied.
            if (!control.Classes.Contains("lookupBloqueado"))
                control.Classes.Add("lookupBloqueado");
        }
        else
        {
            control.Classes.Remove("lookupBloqueado");
        }
    }

    // Sustituye el código por su forma expandida cuando el atajo aplica.
    private void AplicarAtajoComaSiCorresponde()
    {
        // A null result means the shortcut does not apply, and Code is left as typed.
        var expandido = CodigoContableAtajoHelper.ExpandirSiAplica(Code);
        if (expandido is not null)
            Code = expandido;
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        // The null checks cover property changes that arrive before the named parts exist.
        if (change.Property == DescriptionWidthProperty && DescriptionTextBox is not null)
        {
            DescriptionTextBox.IsVisible = DescriptionWidth > 0;
        }

        // A focused code box means the change came from typing, so resolution is debounced.
        // Changes from bindings, search or a new table, key or description field resolve at once
        // and cancel any pending debounce.
        if (change.Property == CodeProperty && CodeTextBox is not null && CodeTextBox.IsFocused)
        {
            ResolverCuandoSeDejeDeEscribir();
        }
        else if (change.Property == CodeProperty ||
                 change.Property == TableNameProperty ||
                 change.Property == KeyFieldProperty ||
                 change.Property == DescriptionFieldProperty)
        {
            _esperaDescripcion?.Stop();
            ResolverDescripcionDesdeCodigo();
        }

        if (change.Property == ForceEditableProperty ||
            change.Property == DescriptionEditableProperty ||
            change.Property == BloqueadoProperty)
        {
            AplicarEstadoDeEdicion();
        }
    }

    private async void OpenButton_Click(object? sender, RoutedEventArgs e)
    {
        await AbrirBuscadorAsync();
    }

    // Siempre que el código o la descripción tengan foco, F2 abre el buscador.
    private async void AbrirBuscadorConF2(object? sender, KeyEventArgs e)
    {
        // Only plain F2 counts; marking it handled stops the key from going further.
        if (e.Key != Key.F2 || e.KeyModifiers != KeyModifiers.None) return;
        e.Handled = true;
        await AbrirBuscadorAsync();
        // Al cerrar el buscador, el foco vuelve al código.
        if (CodeTextBox.IsEffectivelyVisible && CodeTextBox.IsEffectivelyEnabled)
        {
            CodeTextBox.Focus(NavigationMethod.Tab);
            CodeTextBox.SelectAll();
        }
    }

    private async Task AbrirBuscadorAsync()
    {
        if (string.IsNullOrWhiteSpace(TableName) || string.IsNullOrWhiteSpace(KeyField))
        {
            return;
        }

        // The search also opens when not editing, as a browser, but in that case both callbacks
        // ignore the selection.
        bool parentIsEditing = !Bloqueado && (ForceEditable || ParentIsInEditMode());
        string initialFilter = Code ?? string.Empty;

        if (BuscadorPersonalizado is not null)
        {
            // While editing, picking ("EUR", "Euro") sets Code to "EUR", and also sets Description
            // to "Euro" if a DescriptionField is configured.
            await BuscadorPersonalizado(parentIsEditing, initialFilter, (code, description) =>
            {
                if (!parentIsEditing) return;
                Code = code;
                if (!string.IsNullOrWhiteSpace(DescriptionField))
                    Description = description;
            });
            return;
        }

        var window = new GenericLookupWindow(
            TableName,
            parentIsEditing,
            initialFilter,
            row =>
            {
                if (!parentIsEditing) return;
                // Setting Code first triggers an immediate repository resolution, because the code
                // box is not focused here; the row's own description is then assigned on top of
                // it.
                Code = row.GetString(KeyField);
                if (!string.IsNullOrWhiteSpace(DescriptionField))
                    Description = row.GetString(DescriptionField);
            },
            KeyPrefix,
            FilterField,
            FilterValue,
            KeyField,
            KeyField,
            DescriptionField);

        // Modal when hosted inside a Window. Otherwise the window is shown non-modally, and the
        // method returns without waiting for it.
        var owner = TopLevel.GetTopLevel(this) as Window;
        if (owner is not null)
        {
            await window.ShowDialog(owner);
        }
        else
        {
            window.Show();
        }
    }

    private bool ParentIsInEditMode() =>
        PermisoDeCampoEnlazado.EstadoDeEdicion(DataContext) == true;

    /// <summary>
    /// Runs on the UI thread and blocks while the repository answers.
    /// </summary>
    private void ResolverDescripcionDesdeCodigo()
    {
        if (_resolviendoDescripcion)
            return;

        if (string.IsNullOrWhiteSpace(TableName) ||
            string.IsNullOrWhiteSpace(KeyField) ||
            string.IsNullOrWhiteSpace(DescriptionField) ||
            string.IsNullOrWhiteSpace(Code))
        {
            // When the configuration is incomplete but a code is present, the existing description
            // is kept; only an empty code clears it.
            if (string.IsNullOrWhiteSpace(Code))
                Description = string.Empty;
            return;
        }

        try
        {
            _resolviendoDescripcion = true;
            Description = _repository.ObtenerDescripcion(TableName, KeyField, Code, DescriptionField);
            return;
        }
        catch
        {
            // Any repository failure leaves an empty description rather than a stale one.
            Description = string.Empty;
            return;
        }
        finally
        {
            _resolviendoDescripcion = false;
        }
    }

    // Resolución rápida de la descripción en segundo plano, cacheada por
    // tabla+clave+código+campo.
    private static readonly ConcurrentDictionary<string, string> FastDescriptionCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Entries are only ever added, so once a table is loaded this path does not see later changes
    /// to it.
    /// </summary>
    private static readonly ConcurrentDictionary<string, object[]> FastTableRowsCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Static initializers run in declaration order, so this must stay after the StyledProperty
    /// fields it attaches handlers to.
    /// </summary>
    private static readonly bool FastLookupHandlersRegistered = RegisterFastLookupHandlers();

    private static bool RegisterFastLookupHandlers()
    {
        try
        {
            // Class handlers run for every LookupBox, alongside the OnPropertyChanged path rather
            // than in place of it.
            CodeProperty.Changed.AddClassHandler<LookupBox>((lookup, _) => lookup.ScheduleFastResolveDescription());
            TableNameProperty.Changed.AddClassHandler<LookupBox>((lookup, _) => lookup.ScheduleFastResolveDescription());
            KeyFieldProperty.Changed.AddClassHandler<LookupBox>((lookup, _) => lookup.ScheduleFastResolveDescription());
            DescriptionFieldProperty.Changed.AddClassHandler<LookupBox>((lookup, _) => lookup.ScheduleFastResolveDescription());
        }
        catch
        {
        }

        // Returns true even if registration threw.
        return true;
    }

    private async void ScheduleFastResolveDescription()
    {
        _ = FastLookupHandlersRegistered;

        // Example: typing "4" and then "43" within 80 ms gives versions 1 and 2; after the delay
        // request 1 sees version 2 and stops, so only "43" is queried.
        int version = ++_fastLookupResolveVersion;
        string table = SafeTrim(TableName);
        string keyField = SafeTrim(KeyField);
        string code = SafeTrim(Code);
        string descriptionField = SafeTrim(DescriptionField);

        // A blank description field is allowed here, because a list of fallback field names is
        // tried.
        if (string.IsNullOrWhiteSpace(table) ||
            string.IsNullOrWhiteSpace(keyField) ||
            string.IsNullOrWhiteSpace(code))
            return;

        await Task.Delay(80);
        if (version != _fastLookupResolveVersion)
            return;

        // For example, table "Monedas", key "Codigo", code "eur" and no description field give the
        // key "MONEDAS|CODIGO|EUR|".
        string cacheKey = $"{table}|{keyField}|{code}|{descriptionField}".ToUpperInvariant();
        if (FastDescriptionCache.TryGetValue(cacheKey, out string? cachedDescription))
        {
            // A cached value fills Description only when it is blank, so it never overwrites one
            // already resolved.
            if (!string.IsNullOrWhiteSpace(cachedDescription) && string.IsNullOrWhiteSpace(Description))
                Description = cachedDescription;
            return;
        }

        try
        {
            // The query runs on the thread pool; ConfigureAwait(true) brings the continuation back
            // to the UI thread before Description is assigned.
            string resolved = await Task.Run(() => ResolveDescriptionFast(table, keyField, code, descriptionField)).ConfigureAwait(true);
            // Stored even when a newer request has superseded this one, because the key describes
            // this code.
            FastDescriptionCache[cacheKey] = resolved;

            // Unlike a cache hit, a fresh non-blank result replaces whatever description is shown.
            if (version == _fastLookupResolveVersion && !string.IsNullOrWhiteSpace(resolved))
                Description = resolved;
        }
        catch
        {
            // Si falla la consulta rápida, el flujo normal del control seguirá resolviendo.
        }
    }

    /// <summary>
    /// Tries the candidate field names in order, first through a repository method and then by
    /// scanning cached rows. The first non-blank text wins, and an empty string means nothing was
    /// found.
    /// </summary>
    private static string ResolveDescriptionFast(string table, string keyField, string code, string preferredDescriptionField)
    {
        string[] candidates = GetDescriptionFields(table, preferredDescriptionField);

        // Intento 1: API directa del repositorio si existe.
        object? repo = CreateLookupRepository();
        // Looks for a public method with this name and four parameters, called as (table,
        // keyField, code, fieldName).
        MethodInfo? exactMethod = repo?.GetType()
            .GetMethods()
            .FirstOrDefault(m => m.Name.Equals("ObtenerDescripcionPorCodigo", StringComparison.OrdinalIgnoreCase) &&
                                  m.GetParameters().Length == 4);

        if (exactMethod is not null && repo is not null)
        {
            foreach (string fieldName in candidates)
            {
                try
                {
                    object? value = exactMethod.Invoke(repo, new object[] { table, keyField, code, fieldName });
                    string text = SafeTrim(value?.ToString());
                    if (!string.IsNullOrWhiteSpace(text)) return text;
                }
                catch
                {
                    // Sigue con el siguiente candidato.
                }
            }
        }

        // Intento 2: filtrar registros ya cargados de la tabla y cachearla.
        try
        {
            // Codes are compared trimmed and ignoring case. A matching row whose candidate fields
            // are all blank does not stop the search, so a later row with the same code can still
            // supply the text.
            object[] rows = GetRowsCached(table);
            foreach (object row in rows)
            {
                string currentCode = GetRowValue(row, keyField);
                if (!string.Equals(currentCode.Trim(), code.Trim(), StringComparison.OrdinalIgnoreCase))
                    continue;

                foreach (string fieldName in candidates)
                {
                    string text = GetRowValue(row, fieldName);
                    if (!string.IsNullOrWhiteSpace(text)) return text;
                }
            }
        }
        catch
        {
            // Silencioso: el caller mantiene la descripción existente.
        }

        return string.Empty;
    }

    private static object[] GetRowsCached(string table)
    {
        // Two concurrent first loads of one table may both query it, and the later write simply
        // replaces the earlier one.
        if (FastTableRowsCache.TryGetValue(table, out object[]? cached))
            return cached;

        object? repo = CreateLookupRepository();
        if (repo is null)
            return Array.Empty<object>();

        MethodInfo? method = repo.GetType()
            .GetMethods()
            .FirstOrDefault(m => m.Name.Equals("ObtenerRegistros", StringComparison.OrdinalIgnoreCase) && m.GetParameters().Length == 1);

        if (method is null)
            return Array.Empty<object>();

        // A null or non-enumerable result is not cached, so the next call tries again.
        if (method.Invoke(repo, new object[] { table }) is not IEnumerable items)
            return Array.Empty<object>();

        // Copying into an array means later scans do not run the query again.
        object[] buffer = items.Cast<object>().ToArray();
        FastTableRowsCache[table] = buffer;
        return buffer;
    }

    private static object? CreateLookupRepository()
    {
        // Resolved by full type name: first the calling assembly and core library, then every
        // loaded assembly. Each call creates a new instance.
        var type = Type.GetType("SolvaDor.Shared.Repositories.GenericAccessLookupRepository")
            ?? AppDomain.CurrentDomain.GetAssemblies()
                .Select(a => a.GetType("SolvaDor.Shared.Repositories.GenericAccessLookupRepository"))
                .FirstOrDefault(t => t is not null);

        if (type is null) return null;

        try
        {
            return Activator.CreateInstance(type);
        }
        catch
        {
            // Si el repositorio tiene constructor con parámetros, intenta con el más corto posible.
            var ctor = type.GetConstructors().OrderBy(c => c.GetParameters().Length).FirstOrDefault();
            if (ctor is null) return null;

            object?[] args = ctor.GetParameters()
                .Select(p => p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null)
                .ToArray();

            try
            {
                return ctor.Invoke(args);
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>
    /// A blank value from GetString does not stop the search; property lookup is tried next.
    /// </summary>
    private static string GetRowValue(object row, string fieldName)
    {
        if (row is null || string.IsNullOrWhiteSpace(fieldName)) return string.Empty;

        // Primero intenta el método típico del modelo: GetString(campo)
        try
        {
            var getString = row.GetType().GetMethod("GetString", new[] { typeof(string) });
            if (getString is not null)
            {
                string text = SafeTrim(getString.Invoke(row, new object[] { fieldName })?.ToString());
                if (!string.IsNullOrWhiteSpace(text)) return text;
            }
        }
        catch { }

        // Después busca una propiedad, pública o no, con ese nombre sin distinguir mayúsculas.
        try
        {
            // Includes non-public properties and takes the first whose name matches ignoring case.
            var prop = row.GetType()
                .GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(p => p.Name.Equals(fieldName, StringComparison.OrdinalIgnoreCase));

            return SafeTrim(prop?.GetValue(row)?.ToString());
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// The preferred field always comes first. Table names are matched after trimming and
    /// upper-casing, and blank names and case-insensitive duplicates are dropped, keeping the first
    /// occurrence. Example: "monedas" with preferred "Moneda" gives Moneda, Descripcion, Nombre,
    /// DescripcionMoneda.
    /// </summary>
    private static string[] GetDescriptionFields(string table, string preferred)
    {
        string[] defaults = { preferred, "Descripcion", "Descripción", "Nombre", "NombreAgencia", "Moneda", "Ciudad", "Poblacion", "Población", "IBAN", "Cuenta", "Texto", "Titulo", "RazonSocial", "Desc", "Descripcion1" };

        string[] specialized = table.Trim().ToUpperInvariant() switch
        {
            "MONEDAS" => new[] { preferred, "Moneda", "Descripcion", "Nombre", "DescripcionMoneda" },
            "AGENCIAS" => new[] { preferred, "NombreAgencia", "Nombre", "Descripcion", "Agencia" },
            "REPRESENTANTES" => new[] { preferred, "Nombre", "Descripcion", "Representante" },
            "CODIGOSPOSTALES" => new[] { preferred, "Ciudad", "Poblacion", "Población", "Descripcion" },
            "BANCOSIBAN" => new[] { preferred, "IBAN", "Cuenta", "Descripcion", "Nombre" },
            "MODOPAGO" => new[] { preferred, "Descripcion", "Nombre", "ModoPago" },
            "TIPOPAGO" => new[] { preferred, "Descripcion", "Nombre", "TipoPago" },
            _ => defaults
        };

        return specialized
            .Where(f => !string.IsNullOrWhiteSpace(f))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Null becomes an empty string, so callers can compare and test without null checks.
    /// </summary>
    private static string SafeTrim(string? value) => value?.Trim() ?? string.Empty;
}
