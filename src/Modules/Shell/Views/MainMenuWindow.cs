using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using SolvaDor.Modules.Seguridad.Models;
using SolvaDor.Modules.Seguridad.Services;
using SolvaDor.Shared.I18n;
using SolvaDor.Shared.Seguridad;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Shell.Views;

/// <summary>
/// La ventana principal del programa, la que se abre tras entrar y elegir la empresa.
/// Sus menús y entradas siguen el árbol de permisos de <see cref="CatalogoPermisos"/> (nombres y
/// orden) y se muestran u ocultan con <see cref="ReglasVisibilidadDelMenu"/> y
/// <see cref="PermisosContexto"/>. Lo que abre cada entrada lo dice la clave del catálogo de
/// ventanas (<see cref="ClavesDelCatalogo"/>) o, para las ventanas que no están en él, el módulo
/// que la trae (los <c>partial void Abrir…</c> de los otros ficheros de esta clase).
/// </summary>
public partial class MainMenuWindow : Window
{
    /// <summary>Nodo del menú → clave de la entrada de <c>CatalogoVentanasPrograma</c> que abre.</summary>
    internal static readonly IReadOnlyDictionary<int, string> ClavesDelCatalogo = new Dictionary<int, string>
    {
        [1000] = "ConfiguracionEmpresa", [1001] = "Secciones",
        [1003] = "Paises", [1004] = "Postales", [1005] = "Provincias", [1008] = "MigrarPaisesIso",
        [1010] = "Agencias", [1011] = "ModoPago", [1012] = "Descuentos", [1013] = "IVAs", [1014] = "TipoCliente",
        [1016] = "Almacenes", [1017] = "Familias", [1018] = "TipoArticulo", [1019] = "TipoMovimientos",
        [1020] = "Stocks", [1021] = "EncuestaCalidad", [1022] = "Tarifas", [1023] = "MateriasPrimas",
        [1025] = "Monedas", [1027] = "BancosIban", [1028] = "Bancos",
        [1029] = "CuentasBancoPropias", [1030] = "CentrosCoste", [1031] = "ReglasConciliacion", [1032] = "AliasConciliacion",
        [1034] = "IntrastatCondEntrega", [1035] = "IntrastatModosTransporte", [1036] = "IntrastatPuertos",
        [1037] = "IntNaturalezaTrans", [1038] = "IntCodNaturalezaCombinada", [1039] = "IntCodAdicNaturalezaCombinada",
        [1040] = "IntRegimenEstadistico", [1041] = "ValoresPorDefecto",
        [1042] = "Proveedores", [1043] = "PresupuestosProveedor", [1044] = "PedidosProveedor", [1045] = "AlbaranesProveedor",
        [1046] = "FacturasProveedor", [1047] = "FacturarAlbaranesProveedor", [1049] = "ImportarFacturaProveedorIA",
        [1050] = "FacturaDirectaProveedor", [1051] = "FacturaAduanas",
        [1055] = "Articulos", [1056] = "Stocks",
        [1057] = "PresupuestosCliente", [1058] = "PedidosCliente", [1059] = "AlbaranesCliente",
        [1060] = "FacturarAlbaranesCliente", [1061] = "FacturaDirectaCliente",
        [1073] = "ConciliacionBancaria", [1076] = "EfectosCompras", [1077] = "EfectosVentas",
        [1078] = "Ejercicios", [1079] = "PlanContable", [1080] = "SubCuentas", [1081] = "Asientos",
        [1082] = "ConceptosContables", [1083] = "Balances", [1085] = "Inmovilizados", [1086] = "GruposAmortizacion",
        [1087] = "ConceptosAmort", [1088] = "Ubicaciones", [1089] = "EjecutarAmortizaciones", [1090] = "Predefinidos",
        [1091] = "ModelosHacienda", [1092] = "EnviarPorEmail", [1093] = "EnviarPorEmail", [1094] = "MiCuentaCorreo",
        [1095] = "EditorPlantillasMail", [1097] = "MigrarAccessPostgres", [1098] = "ExplorarBaseDatos",
        [1100] = "BackupBaseDatos", [1101] = "NumerarFacturasProveedor", [1102] = "ReordenarAsientos",
        [1104] = "Vitacora", [1106] = "InformacionEmpresa", [1107] = "DeclaracionResponsable",
    };

    /// <summary>Nodo "Salir" del menú Tablas.</summary>
    private const int NodoSalir = 1130;

    private readonly TextBlock _aviso = new() { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DarkRed, Margin = new Thickness(12, 6) };
    private readonly TextBlock _estado = new() { Margin = new Thickness(12, 4), Foreground = Brushes.DimGray };
    private readonly Menu _menu = new();

    public MainMenuWindow()
    {
        Width = 1100;
        Height = 700;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var barra = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8) };
        foreach (var (clave, texto) in new[] { ("Clientes", "Clientes"), ("Proveedores", "Proveedores"), ("Articulos", "Artículos") })
        {
            var boton = new Button { Content = LanguageService.T("Menu." + clave, texto), Margin = new Thickness(4), MinWidth = 110 };
            boton.Click += async (_, _) => await AbrirPorClaveAsync(clave);
            barra.Children.Add(boton);
        }
        var tpv = new Button { Content = LanguageService.T("MainMenu.Tpv", "TPV"), Margin = new Thickness(4), MinWidth = 110 };
        tpv.Click += async (_, _) => await AbrirNodoAsync(NodoTpv);
        barra.Children.Add(tpv);
        var asistente = new Button { Content = LanguageService.T("Asistente.Boton", "Preguntar a Mía"), Margin = new Thickness(4), MinWidth = 110 };
        asistente.Click += async (_, _) => await AbrirNodoAsync(NodoAsistente);
        barra.Children.Add(asistente);

        var raiz = new DockPanel();
        DockPanel.SetDock(_menu, Dock.Top);
        DockPanel.SetDock(barra, Dock.Top);
        DockPanel.SetDock(_aviso, Dock.Top);
        DockPanel.SetDock(_estado, Dock.Bottom);
        raiz.Children.Add(_menu);
        raiz.Children.Add(barra);
        raiz.Children.Add(_aviso);
        raiz.Children.Add(_estado);
        raiz.Children.Add(new Border());
        Content = raiz;

        Construir();
        AlAbrirVerifactu();
        AlAbrirCopias();
        AlAbrirCrm();
        AlAbrirLicencia();
        AlAbrirAsistente();
    }

    /// <summary>El nodo del árbol de permisos con ese id, o null.</summary>
    public static NodoPermiso? Nodo(int id)
    {
        NodoPermiso? Buscar(IEnumerable<NodoPermiso> nodos)
        {
            foreach (var n in nodos)
            {
                if (n.Id == id) return n;
                if (Buscar(n.Hijos) is { } hallado) return hallado;
            }
            return null;
        }
        return Buscar(CatalogoPermisos.Obtener());
    }

    /// <summary>Botón del asistente: no tiene nodo en el árbol de permisos.</summary>
    internal const int NodoAsistente = -1;

    /// <summary>Botón del TPV (venta en mostrador): tampoco tiene nodo en el árbol.</summary>
    internal const int NodoTpv = -2;

    /// <summary>Vuelve a montar el menú, el título y la barra de estado (p. ej. tras cambiar de empresa).</summary>
    public void Construir()
    {
        var empresa = AppSession.CurrentCompany;
        Title = "DorneMex" + (empresa is null ? "" : " - " + empresa.NombreEmpresa);
        _estado.Text = $"{LanguageService.T("MainMenu.Empresa", "Empresa")}: {empresa?.Codigo} {empresa?.NombreEmpresa}    "
                       + $"{LanguageService.T("MainMenu.Usuario", "Usuario")}: {AppSession.CurrentUser?.Usuario}    "
                       + $"{LanguageService.T("MainMenu.FechaTrabajo", "Fecha de trabajo")}: {AppSession.FechaTrabajo:dd/MM/yyyy}";

        var raiz = CatalogoPermisos.MenuRaiz;
        var visibles = ReglasVisibilidadDelMenu.Decidir(raiz.Hijos.Select(Entrada).ToList());
        _menu.Items.Clear();
        foreach (var nodo in raiz.Hijos.Where(n => visibles.Contains(n.Id)))
            _menu.Items.Add(Elemento(nodo, visibles));
    }

    private static ReglasVisibilidadDelMenu.Entrada Entrada(NodoPermiso nodo)
    {
        var entrada = new ReglasVisibilidadDelMenu.Entrada
        {
            Id = nodo.Id,
            EsGrupo = nodo.Tipo == TipoNodoPermiso.Grupo,
            Permitido = PermisosContexto.EsVisible(nodo),
        };
        entrada.Hijos.AddRange(nodo.Hijos.Select(Entrada));
        return entrada;
    }

    private MenuItem Elemento(NodoPermiso nodo, HashSet<int> visibles)
    {
        var item = new MenuItem { Header = nodo.Texto, Tag = nodo.Id };
        if (nodo.Hijos.Count > 0)
        {
            foreach (var hijo in nodo.Hijos.Where(h => visibles.Contains(h.Id)))
                item.Items.Add(Elemento(hijo, visibles));
        }
        else
        {
            item.Click += async (_, _) => await AbrirNodoAsync(nodo.Id);
        }
        return item;
    }

    /// <summary>Abre lo que cuelga del nodo del menú; si nada lo abre todavía, lo dice.</summary>
    public async Task AbrirNodoAsync(int id)
    {
        try
        {
            if (id == NodoSalir)
            {
                Close();
                return;
            }

            // El banner se limpia antes de abrir: lo que escriba la opción al abrirse (p. ej. lo que le falta) se queda.
            _aviso.Text = "";
            Task? tarea = null;
            if (ClavesDelCatalogo.TryGetValue(id, out var clave)) AbrirDelCatalogo(clave, ref tarea);
            if (tarea is null) AbrirDeSeguridad(id, ref tarea);
            if (tarea is null) AbrirDeDocumentos(id, ref tarea);
            if (tarea is null) AbrirDeTablas(id, ref tarea);
            if (tarea is null) AbrirDeContabilidad(id, ref tarea);
            if (tarea is null) AbrirDeArticulos(id, ref tarea);
            if (tarea is null) AbrirDeCrm(id, ref tarea);
            if (tarea is null) AbrirDeImportacion(id, ref tarea);
            if (tarea is null) AbrirDeAsistente(id, ref tarea);
            if (tarea is null) AbrirDeWhatsApp(id, ref tarea);
            if (tarea is null) AbrirDeBaseDatos(id, ref tarea);

            if (tarea is null)
            {
                _aviso.Text = LanguageService.T("MainMenu.NoDisponible", "Esta opción todavía no está disponible.");
                return;
            }
            await tarea;
        }
        catch (Exception ex)
        {
            _aviso.Text = ex.Message;
        }
    }

    private async Task AbrirPorClaveAsync(string clave)
    {
        Task? tarea = null;
        AbrirDelCatalogo(clave, ref tarea);
        if (tarea is null) _aviso.Text = LanguageService.T("MainMenu.NoDisponible", "Esta opción todavía no está disponible.");
        else await tarea;
    }

    /// <summary>Banner de avisos del programa (p. ej. el estado del envío a la AEAT).</summary>
    public void Avisar(string texto) => _aviso.Text = texto;

    // Cada parte del programa, al entrar en la compilación, trae su implementación.
    partial void AbrirDelCatalogo(string clave, ref Task? tarea);
    partial void AbrirDeSeguridad(int id, ref Task? tarea);
    partial void AbrirDeDocumentos(int id, ref Task? tarea);
    partial void AbrirDeTablas(int id, ref Task? tarea);
    partial void AbrirDeContabilidad(int id, ref Task? tarea);
    partial void AbrirDeArticulos(int id, ref Task? tarea);
    partial void AbrirDeCrm(int id, ref Task? tarea);
    partial void AbrirDeImportacion(int id, ref Task? tarea);
    partial void AbrirDeAsistente(int id, ref Task? tarea);
    partial void AbrirDeWhatsApp(int id, ref Task? tarea);
    partial void AbrirDeBaseDatos(int id, ref Task? tarea);
    partial void AlAbrirVerifactu();
    partial void AlAbrirCopias();
    partial void AlAbrirCrm();
    partial void AlAbrirLicencia();
    partial void AlAbrirAsistente();
}
