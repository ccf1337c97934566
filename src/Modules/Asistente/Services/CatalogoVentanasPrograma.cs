/*
 * Keeps a fixed list of program windows that can be opened from typed text, and finds entries in
 * it by text or by key. The list is built once, on first use of the class. Each entry stores its
 * synonyms already normalized, so Buscar and Sugerir only need to normalize the query with the
 * same Normalizar before doing ordinal string comparisons. A caller picks an entry and runs its
 * Abrir delegate with an owner window. The delegate opens the window in one of three ways: as a
 * dialog it awaits, as a free modeless window, or through the generic table launcher on the
 * company connection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using SolvaDor.Modules.Articulos.Views;
using SolvaDor.Modules.Bancos.Views;
using SolvaDor.Modules.BaseDatos.Views;
using SolvaDor.Modules.Cartera.Views;
using SolvaDor.Modules.Clientes.ViewModels;
using SolvaDor.Modules.Clientes.Views;
using SolvaDor.Modules.Contabilidad.Views;
using SolvaDor.Modules.Correo.Views;
using SolvaDor.Modules.Documentos.Models;
using SolvaDor.Modules.Documentos.Views;
using SolvaDor.Modules.Impresos.ModelosHacienda.Views;
using SolvaDor.Modules.Proveedores.ViewModels;
using SolvaDor.Modules.Proveedores.Views;
using SolvaDor.Modules.Seguridad.Views;
using SolvaDor.Modules.Shell.Views;
using SolvaDor.Modules.Tablas.Configuracion.Views;
using SolvaDor.Modules.Tablas.Generic.Services;
using SolvaDor.Modules.Tablas.Secciones.Views;
using SolvaDor.Modules.Tablas.ValoresPorDefecto.Views;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Asistente.Services;

/// <summary>
/// Catálogo estático de las ventanas del programa que el asistente puede abrir
/// directamente a partir de una orden del usuario.
///
/// Cada entrada tiene una clave, un nombre para mostrar, sus sinónimos normalizados
/// (sin acentos ni signos) y la acción que abre la ventana. Algunas ventanas se abren
/// como diálogo del propietario con ShowDialog y otras directamente con Show().
/// </summary>
public static class CatalogoVentanasPrograma
{
    /// <summary>
    /// Describes one window that can be opened. ToString returns NombreMostrar, so list controls
    /// that show entries display the readable name, not the type name.
    /// </summary>
    public sealed class EntradaVentanaPrograma
    {
        /// <summary>
        /// PorClave matches this key case-insensitively, with no normalization, so the key must be
        /// given exactly apart from letter case.
        /// </summary>
        public string Clave { get; init; } = "";
        public string NombreMostrar { get; init; } = "";
        /// <summary>
        /// Filled by Anadir with NombreMostrar plus the raw synonyms, all already passed through
        /// Normalizar, with empty and duplicate values removed. Queries are compared against these
        /// values with ordinal comparisons.
        /// </summary>
        public string[] Sinonimos { get; init; } = [];
        /// <summary>
        /// The delegate receives the owner window. Entries opened with Show() ignore it, and their
        /// returned task is already completed, so awaiting it does not wait for the window to
        /// close. The default does nothing.
        /// </summary>
        public Func<Window, Task> Abrir { get; init; } = _ => Task.CompletedTask;
        public override string ToString() => NombreMostrar;
    }

    /// <summary>
    /// Built during static initialization. The list order follows the Anadir calls, and every
    /// result of Buscar and Sugerir keeps that order.
    /// </summary>
    public static IReadOnlyList<EntradaVentanaPrograma> Todas { get; } = ConstruirCatalogo();

    /// <summary>
    /// Returns the first non-empty result from three tiers, each stricter than the next. The tiers
    /// are exact synonym equality, then a prefix relation in either direction, then substring
    /// containment. Example: "Facturas" normalizes to "facturas". No synonym equals that, but
    /// "facturas de proveedor" and "facturas de cliente" start with it. Tier two therefore returns
    /// FacturasProveedor and FacturasCliente, in that order.
    /// </summary>
    public static List<EntradaVentanaPrograma> Buscar(string textoBuscado)
    {
        var buscado = Normalizar(textoBuscado);
        // Text that is blank or made only of punctuation normalizes to "". Without this return it
        // would reach the containment tier and match every entry.
        if (buscado.Length == 0) return [];

        // More than one entry can match here if they share a synonym. Example: "bancos" equals a
        // synonym of ConciliacionBancaria, so that entry wins, and the prefix tier is never
        // reached. Entidades Bancarias is not returned.
        var igualdadExacta = Todas.Where(v => v.Sinonimos.Contains(buscado)).ToList();
        if (igualdadExacta.Count > 0) return igualdadExacta;

        // The second condition lets a longer phrase match a shorter synonym. Example: "clientes
        // nuevos" starts with the synonym "clientes", so Clientes matches even though no synonym
        // starts with the whole phrase.
        var porRelacion = Todas.Where(v =>
            v.Sinonimos.Any(s => s.StartsWith(buscado, StringComparison.Ordinal) ||
                                 buscado.StartsWith(s, StringComparison.Ordinal))).ToList();
        if (porRelacion.Count > 0) return porRelacion;

        // Last tier. It can return an empty list, and callers must handle that case.
        return Todas.Where(v =>
            v.Sinonimos.Any(s => s.Contains(buscado, StringComparison.Ordinal))).ToList();
    }

    /// <summary>
    /// Gives autocomplete candidates. Entries with a synonym that starts with the typed text come
    /// first, followed by entries where the text appears only inside a synonym. Each group keeps
    /// catalogue order. Example: "cli" puts Clientes first, then entries such as "Grupos de
    /// Clientes" and "Presupuestos de Cliente".
    /// </summary>
    public static List<EntradaVentanaPrograma> Sugerir(string textoEscrito, int maximo = 8)
    {
        var q = Normalizar(textoEscrito);
        if (q.Length == 0) return [];

        var porEmpieza = Todas.Where(v =>
            v.Sinonimos.Any(s => s.StartsWith(q, StringComparison.Ordinal))).ToList();
        // This check keeps an entry that is already in porEmpieza from appearing twice. It
        // compares references, which works because each entry object is created once.
        var porContiene = Todas.Where(v =>
            !porEmpieza.Contains(v) &&
            v.Sinonimos.Any(s => s.Contains(q, StringComparison.Ordinal))).ToList();

        // A negative maximo is clamped to 0 and yields an empty list, not an exception from Take.
        return porEmpieza.Concat(porContiene).Take(Math.Max(0, maximo)).ToList();
    }

    /// <summary>
    /// Returns null for a key that is null, blank or unknown. If two entries shared a key, the
    /// first in catalogue order would be returned.
    /// </summary>
    public static EntradaVentanaPrograma? PorClave(string? clave)
        => string.IsNullOrWhiteSpace(clave)
            ? null
            : Todas.FirstOrDefault(v => string.Equals(v.Clave, clave, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Applied to both catalogue synonyms and user queries, so the two always compare in the same
    /// form. The steps are: lower-case with the invariant culture, trim, strip accents, turn every
    /// non-letter, non-digit, non-space character into a space, collapse runs of spaces, and trim
    /// again. Example: "Declaración responsable (VERI*FACTU)" becomes "declaracion responsable veri
    /// factu", and "A/L Amortizaciones" becomes "a l amortizaciones".
    /// </summary>
    private static string Normalizar(string? texto)
    {
        if (string.IsNullOrWhiteSpace(texto)) return "";
        var sinAcentos = QuitarAcentos(texto.ToLowerInvariant().Trim());
        // \p{L} and \p{Nd} keep letters and decimal digits from any script. Everything else,
        // including "/", "*" and parentheses, becomes a space rather than being deleted, so the
        // words on either side stay separate.
        var limpio = Regex.Replace(sinAcentos, @"[^\p{L}\p{Nd}\s]", " ");
        return Regex.Replace(limpio, @"\s+", " ").Trim();
    }

    private static string QuitarAcentos(string texto)
    {
        // FormD splits accented characters into a base letter plus combining marks. Dropping the
        // NonSpacingMark characters removes the accents, and this also turns "ñ" into "n". FormC
        // then recomposes what remains.
        var descompuesto = texto.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder();
        foreach (var c in descompuesto)
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                sb.Append(c);
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>
    /// Registers every window through Anadir. A maintainer adding a window only needs a unique key,
    /// a display name, any extra synonyms and an Abrir delegate.
    /// </summary>
    private static List<EntradaVentanaPrograma> ConstruirCatalogo()
    {
        var lista = new List<EntradaVentanaPrograma>();
        // Puts the display name at the front so it is always searchable. Synonyms that normalize
        // to the same text collapse into one. Example: "declaración responsable" and "declaracion
        // responsable" both give "declaracion responsable". An entry with no extra synonyms, such
        // as Secciones, ends up with just ["secciones"].
        void Anadir(string clave, string nombreMostrar, string[] sinonimosCrudos, Func<Window, Task> abrir)
        {
            var todos = new List<string> { nombreMostrar };
            todos.AddRange(sinonimosCrudos);
            var limpios = todos.Select(Normalizar).Where(s => s.Length > 0).Distinct().ToArray();
            lista.Add(new EntradaVentanaPrograma { Clave = clave, NombreMostrar = nombreMostrar, Sinonimos = limpios, Abrir = abrir });
        }

        // Opened as a dialog owned by owner. The task finishes only when the dialog closes, so a
        // caller awaiting Abrir waits for it.
        Anadir("ConfiguracionEmpresa", "Empresas", ["configuracion", "datos de la empresa", "configuracion de la empresa"],
            async owner => await new ConfiguracionEmpresaWindow().ShowDialog(owner));

        Anadir("Secciones", "Secciones", [],
            async owner => await new SeccionesWindow().ShowDialog(owner));
        // Tables without their own window go through AbrirTablaGenericaAsync. The string passed
        // must be a table key that the generic launcher knows.
        Anadir("Paises", "Países", ["pais"],
            owner => AbrirTablaGenericaAsync(owner, "Paises"));
        Anadir("MigrarPaisesIso", "Pasar los países a código ISO", ["codigo iso paises", "codhacienda", "pasar paises a iso", "migrar paises"],
            async owner => await new MigrarCodigosPaisWindow().ShowDialog(owner));
        Anadir("Postales", "Código Postal", ["codigo postal", "codigos postales", "postales"],
            owner => AbrirTablaGenericaAsync(owner, "Postales"));
        Anadir("Provincias", "Provincias", [],
            owner => AbrirTablaGenericaAsync(owner, "Provincias"));
        Anadir("Agencias", "Agencias", [],
            owner => AbrirTablaGenericaAsync(owner, "Agencias"));
        Anadir("ModoPago", "Forma de Pago", ["formas de pago"],
            owner => AbrirTablaGenericaAsync(owner, "ModoPago"));
        Anadir("Descuentos", "Descuentos", [],
            owner => AbrirTablaGenericaAsync(owner, "Descuentos"));
        Anadir("IVAs", "Ivas", ["iva", "tabla de ivas", "tipos de iva"],
            owner => AbrirTablaGenericaAsync(owner, "IVAs"));
        Anadir("TipoCliente", "Grupos de Clientes", ["grupos clientes", "tipo de cliente"],
            owner => AbrirTablaGenericaAsync(owner, "TipoCliente"));
        Anadir("Almacenes", "Almacenes", ["almacen"],
            owner => AbrirTablaGenericaAsync(owner, "Almacenes"));
        Anadir("Familias", "Familias", ["familia", "familias de articulos"],
            owner => AbrirTablaGenericaAsync(owner, "Familias"));
        Anadir("TipoArticulo", "Tipos de Artículos", ["tipo de articulo", "tipo articulo"],
            owner => AbrirTablaGenericaAsync(owner, "TipoArticulo"));
        Anadir("TipoMovimientos", "Tipos Movimientos", ["tipo de movimientos", "tipos de movimiento"],
            owner => AbrirTablaGenericaAsync(owner, "TipoMovimientos"));
        Anadir("Stocks", "Stocks", ["stock"],
            async owner => await new StocksWindow().ShowDialog(owner));
        Anadir("EncuestaCalidad", "Encuesta Calidad", [],
            owner => AbrirTablaGenericaAsync(owner, "EncuestaCalidad"));
        Anadir("Tarifas", "Tarifas", ["tarifa"],
            async owner => await new TarifasGeneralWindow().ShowDialog(owner));
        Anadir("MateriasPrimas", "Materias Primas", ["materia prima"],
            async owner => await new MateriasPrimasWindow().ShowDialog(owner));
        Anadir("Monedas", "Monedas", ["moneda"],
            owner => AbrirTablaGenericaAsync(owner, "Monedas"));
        Anadir("BancosIban", "Entidades Bancarias IBAN", [],
            owner => AbrirTablaGenericaAsync(owner, "BancosIban"));
        Anadir("Bancos", "Entidades Bancarias", [],
            owner => AbrirTablaGenericaAsync(owner, "Bancos"));
        // Modeless and not owned: owner is unused, the window is created and shown, and the method
        // returns at once.
        Anadir("CuentasBancoPropias", "Cuentas Banco Propias", ["cuentas de banco", "cuentas banco"],
            owner => { new CuentasBancoPropiasWindow().Show(); return Task.CompletedTask; });
        Anadir("CentrosCoste", "Centros de Coste", ["centro de coste", "centros coste"],
            owner => { new CentrosCosteWindow().Show(); return Task.CompletedTask; });
        Anadir("ReglasConciliacion", "Reglas de Conciliación", ["reglas conciliacion"],
            owner => { new ReglasConciliacionWindow().Show(); return Task.CompletedTask; });
        Anadir("AliasConciliacion", "Alias de Conciliación", ["alias conciliacion"],
            owner => { new AliasConciliacionWindow().Show(); return Task.CompletedTask; });
        Anadir("IntrastatCondEntrega", "Condiciones Entrega", ["condiciones de entrega"],
            owner => AbrirTablaGenericaAsync(owner, "IntrastatCondEntrega"));
        Anadir("IntrastatModosTransporte", "Modos Transporte", ["modos de transporte"],
            owner => AbrirTablaGenericaAsync(owner, "IntrastatModosTransporte"));
        Anadir("IntrastatPuertos", "Puertos de Carga", ["puertos"],
            owner => AbrirTablaGenericaAsync(owner, "IntrastatPuertos"));
        Anadir("IntNaturalezaTrans", "Naturaleza de la Transacción", ["naturaleza transaccion"],
            owner => AbrirTablaGenericaAsync(owner, "IntNaturalezaTrans"));
        Anadir("IntCodNaturalezaCombinada", "Nomenclatura Combinada", [],
            owner => AbrirTablaGenericaAsync(owner, "IntCodNaturalezaCombinada"));
        Anadir("IntCodAdicNaturalezaCombinada", "Nomenclatura Adicional", [],
            owner => AbrirTablaGenericaAsync(owner, "IntCodAdicNaturalezaCombinada"));
        Anadir("IntRegimenEstadistico", "Régimen Estadística", ["regimen estadistico"],
            owner => AbrirTablaGenericaAsync(owner, "IntRegimenEstadistico"));
        // "opciones" is a bare synonym, so an exact query of "opciones" opens this window in the
        // first tier.
        Anadir("ValoresPorDefecto", "Valores Por Defecto", ["valores por defecto", "opciones"],
            async owner => await new ValoresPorDefectoWindow().ShowDialog(owner));

        Anadir("Ejercicios", "Ejercicio", ["ejercicios"],
            owner => { new EjerciciosWindow().Show(); return Task.CompletedTask; });
        Anadir("PlanContable", "Plan Contable", [],
            owner => { new PlanContableWindow().Show(); return Task.CompletedTask; });
        Anadir("SubCuentas", "SubCuentas", ["subcuenta", "subcuentas"],
            owner => { new SubCuentasWindow().Show(); return Task.CompletedTask; });
        Anadir("Asientos", "Asientos", ["asiento", "libro de asientos"],
            owner => { new AsientosWindow().Show(); return Task.CompletedTask; });
        Anadir("ConceptosContables", "Conceptos", ["concepto contable"],
            owner => { new ConceptosWindow().Show(); return Task.CompletedTask; });
        Anadir("Balances", "Balances", ["balance", "balances oficiales"],
            owner => { new BalancesOficialesWindow().Show(); return Task.CompletedTask; });
        Anadir("Inmovilizados", "Inmovilizados", ["inmovilizado"],
            owner => { new InmovilizadoWindow().Show(); return Task.CompletedTask; });
        Anadir("GruposAmortizacion", "Grupos de Amortización", ["grupos amortizacion"],
            owner => { new GruposAmortizacionWindow().Show(); return Task.CompletedTask; });
        Anadir("ConceptosAmort", "Conceptos de Amortización", ["conceptos amortizacion"],
            owner => { new ConceptosAmortWindow().Show(); return Task.CompletedTask; });
        Anadir("Ubicaciones", "Ubicaciones", ["ubicacion"],
            owner => { new UbicacionesWindow().Show(); return Task.CompletedTask; });
        Anadir("EjecutarAmortizaciones", "A/L Amortizaciones", ["amortizaciones", "ejecutar amortizaciones"],
            owner => { new EjecutarAmortizacionesWindow().Show(); return Task.CompletedTask; });
        Anadir("Predefinidos", "Predefinidos", ["asientos predefinidos"],
            owner => { new PredefinidosWindow().Show(); return Task.CompletedTask; });

        // The window gets a new view model as its DataContext each time it is opened, so no state
        // is shared between two opened instances.
        Anadir("Clientes", "Clientes", ["cliente", "ficha de clientes"],
            owner => { new ClientesWindow { DataContext = new ClientesViewModel() }.Show(); return Task.CompletedTask; });
        Anadir("Proveedores", "Proveedores", ["proveedor", "ficha de proveedores"],
            owner => { new ProveedoresWindow { DataContext = new ProveedoresViewModel() }.Show(); return Task.CompletedTask; });
        Anadir("Articulos", "Artículos", ["articulo", "ficha de articulos"],
            owner => { new ArticulosWindow { DataContext = new SolvaDor.Modules.Articulos.ViewModels.ArticulosViewModel() }.Show(); return Task.CompletedTask; });

        // The same DocumentoWindow serves every document type. The DocumentoConfig value passed in
        // decides which type is shown.
        Anadir("PresupuestosProveedor", "Presupuestos de Proveedor", [],
            owner => { new DocumentoWindow(DocumentoConfig.PresupuestoProveedor).Show(); return Task.CompletedTask; });
        Anadir("PedidosProveedor", "Pedidos de Proveedor", [],
            owner => { new DocumentoWindow(DocumentoConfig.PedidoProveedor).Show(); return Task.CompletedTask; });
        Anadir("AlbaranesProveedor", "Albaranes de Proveedor", [],
            owner => { new DocumentoWindow(DocumentoConfig.AlbaranProveedor).Show(); return Task.CompletedTask; });
        Anadir("FacturasProveedor", "Facturas de Proveedor", [],
            owner => { new DocumentoWindow(DocumentoConfig.FacturaProveedor).Show(); return Task.CompletedTask; });
        // Invoicing from delivery notes reuses the delivery-note config of its side,
        // AlbaranProveedor here and AlbaranCliente in the client entry.
        Anadir("FacturarAlbaranesProveedor", "Facturar Albaranes de Proveedor", ["facturar albaranes proveedor"],
            owner => { new FacturarAlbaranesWindow(DocumentoConfig.AlbaranProveedor).Show(); return Task.CompletedTask; });
        // The supplier entry passes true and the client entry passes false. In the same way,
        // EfectosWindow receives false for purchases and true for sales.
        Anadir("FacturaDirectaProveedor", "Factura Directa de Proveedor", ["factura directa proveedor"],
            owner => { new FacturaDirectaWindow(true).Show(); return Task.CompletedTask; });
        Anadir("FacturaAduanas", "Factura de Aduanas", ["aduanas"],
            owner => { new FacturaAduanasWindow().Show(); return Task.CompletedTask; });
        Anadir("ImportarFacturaProveedorIA", "Importar Factura Proveedor (IA)",
            ["factura ia", "importar factura ia", "factura por ia", "importar factura proveedor ia", "factura proveedor ia"],
            async owner =>
            {
                // Runs the import through the main window. This works only under a classic desktop
                // lifetime whose MainWindow is a MainMenuWindow. Otherwise a small modeless window
                // shows a message, and no exception is thrown. owner is not used in either case.
                if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop &&
                    desktop.MainWindow is MainMenuWindow mm)
                    await mm.EjecutarImportarFacturaProveedorIaAsync();
                else
                    new Window { Title = "Importar Factura Proveedor (IA)", Width = 420, Height = 140, Content = new TextBlock { Text = "No se ha podido localizar la ventana principal del programa para iniciar la importación.", Margin = new Avalonia.Thickness(16), TextWrapping = Avalonia.Media.TextWrapping.Wrap } }.Show();
            });
        Anadir("PresupuestosCliente", "Presupuestos de Cliente", [],
            owner => { new DocumentoWindow(DocumentoConfig.PresupuestoCliente).Show(); return Task.CompletedTask; });
        Anadir("PedidosCliente", "Pedidos de Cliente", [],
            owner => { new DocumentoWindow(DocumentoConfig.PedidoCliente).Show(); return Task.CompletedTask; });
        Anadir("AlbaranesCliente", "Albaranes de Cliente", [],
            owner => { new DocumentoWindow(DocumentoConfig.AlbaranCliente).Show(); return Task.CompletedTask; });
        Anadir("FacturasCliente", "Facturas de Cliente", [],
            owner => { new DocumentoWindow(DocumentoConfig.FacturaCliente).Show(); return Task.CompletedTask; });
        Anadir("FacturarAlbaranesCliente", "Facturar Albaranes de Cliente", ["facturar albaranes cliente"],
            owner => { new FacturarAlbaranesWindow(DocumentoConfig.AlbaranCliente).Show(); return Task.CompletedTask; });
        Anadir("FacturaDirectaCliente", "Factura Directa de Cliente", ["factura directa cliente"],
            owner => { new FacturaDirectaWindow(false).Show(); return Task.CompletedTask; });

        // The broad synonym "bancos" points here, which is why a search for "bancos" opens bank
        // reconciliation rather than the bank entities tables.
        Anadir("ConciliacionBancaria", "Conciliación Bancaria", ["bancos", "conciliacion"],
            owner => { new ConciliacionBancariaWindow().Show(); return Task.CompletedTask; });
        Anadir("EfectosCompras", "Efectos de Compras", ["efectos compras"],
            owner => { new EfectosWindow(false).Show(); return Task.CompletedTask; });
        Anadir("EfectosVentas", "Efectos de Ventas", ["efectos ventas"],
            owner => { new EfectosWindow(true).Show(); return Task.CompletedTask; });
        Anadir("ModelosHacienda", "Modelos de Hacienda", ["modelos hacienda"],
            owner => { new ModelosHaciendaWindow().Show(); return Task.CompletedTask; });

        Anadir("EnviarPorEmail", "Enviar por Email", ["enviar correo", "enviar por mail"],
            owner => { new EnviarCorreoWindow().Show(); return Task.CompletedTask; });
        Anadir("MiCuentaCorreo", "Mi Cuenta de Correo", ["cuenta de correo"],
            owner => { new CuentaCorreoUsuarioWindow().Show(); return Task.CompletedTask; });
        Anadir("EditorPlantillasMail", "Editor Plantillas Mail", ["plantillas de correo", "plantillas de mail"],
            owner => { new PlantillasCorreoEditorWindow().Show(); return Task.CompletedTask; });

        Anadir("MigrarAccessPostgres", "Migrar Access a Postgres", ["migrar base de datos"],
            owner => { new MigrarAccessPostgresWindow().Show(); return Task.CompletedTask; });
        Anadir("ExplorarBaseDatos", "Explorar Base de Datos", ["explorador de base de datos"],
            owner => { new ExplorarBaseDatosWindow().Show(); return Task.CompletedTask; });
        Anadir("BackupBaseDatos", "Backup de Base de Datos", ["copia de seguridad"],
            owner => { new BackupBaseDatosWindow().Show(); return Task.CompletedTask; });
        Anadir("NumerarFacturasProveedor", "Numerar Facturas Proveedor", ["numerar facturas"],
            owner => { new NumerarFacturasProveedorWindow().Show(); return Task.CompletedTask; });
        Anadir("ReordenarAsientos", "Reordenar Asientos", [],
            owner => { new ReordenarAsientosWindow().Show(); return Task.CompletedTask; });

        Anadir("Vitacora", "Vitácora", ["consultor de vitacora"],
            owner => { new VitacoraWindow().Show(); return Task.CompletedTask; });
        Anadir("InformacionEmpresa", "Información de la Empresa", ["informacion empresa"],
            owner => { new InformacionEmpresaWindow().Show(); return Task.CompletedTask; });
        // Both accented and unaccented spellings are listed, but after normalization they are the
        // same string and Anadir keeps only one.
        Anadir("DeclaracionResponsable", "Declaración responsable (VERI*FACTU)",
            ["declaracion responsable", "declaración responsable", "certificacion del sistema", "verifactu declaracion", "productor del sistema"],
            owner => { new DeclaracionResponsableWindow().Show(); return Task.CompletedTask; });

        // Each Anadir call has already added its entry to lista, in the order the calls appear
        // above.
        return lista;
    }

    // Las tablas genéricas se abren con GenericTableWindowLauncher sobre la conexión de la empresa.
    internal static Task AbrirTablaGenericaAsync(Window owner, string tableKey)
        => GenericTableWindowLauncher.OpenAsync(owner, tableKey, () => AppSession.CrearConexionEmpresa(), k => k);
}
