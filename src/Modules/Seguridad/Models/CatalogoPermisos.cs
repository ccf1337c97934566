using System.Collections.Generic;
using System.Linq;

namespace SolvaDor.Modules.Seguridad.Models;

/// <summary>
/// Catálogo completo de permisos del sistema. Cada nodo lleva su
/// <c>ClaveI18n</c>, que sirve a la vez de texto traducible y de clave de
/// búsqueda.
/// <para>
/// Es estático por motivos semánticos: describe una estructura de datos
/// del producto que no cambia en tiempo de ejecución, no un servicio con
/// estado. Construcción perezosa bajo demanda, ver
/// <see cref="Obtener"/>.
/// </para>
/// </summary>
public static class CatalogoPermisos
{
    /// <summary>
    /// Every caller receives the same list instance and the same nodes. Adding, removing or
    /// reordering entries through the returned list changes the catalog for the rest of the
    /// process, including `MenuRaiz` and the form lookups.
    /// </summary>
    private static List<NodoPermiso>? _cache;

    /// <summary>
    /// Construye (y cachea) el catálogo completo de permisos del sistema.
    /// La primera invocación materializa la estructura; las siguientes
    /// reutilizan el mismo árbol en memoria.
    /// </summary>
    public static List<NodoPermiso> Obtener() => _cache ??= Construir();

    /// <summary>
    /// Primer nodo del catálogo: el menú desplegable, del que cuelgan
    /// todos los menús de la aplicación.
    /// </summary>
    public static NodoPermiso MenuRaiz => Obtener()[0];

    /// <summary>
    /// Nodo del formulario Clientes, con sus pestañas y grupos como hijos.
    /// </summary>
    public static NodoPermiso FormularioClientes =>
        Obtener().First(n => n.ClaveI18n == "Privilegios.Formulario.Clientes");

    /// <summary>
    /// Nodo del formulario Artículos.
    /// </summary>
    public static NodoPermiso FormularioArticulos =>
        Obtener().First(n => n.ClaveI18n == "Privilegios.Formulario.Articulos");

    /// <summary>
    /// Nodo del formulario Proveedores.
    /// </summary>
    public static NodoPermiso FormularioProveedores =>
        Obtener().First(n => n.ClaveI18n == "Privilegios.Formulario.Proveedores");

    /// <summary>
    /// Devuelve la clave compuesta (Id1, Id2, Id3) de un nodo del catálogo.
    /// Un nodo que no figura en el índice se trata como identidad trivial
    /// <c>{Id, 0, 0}</c>.
    /// </summary>
    public static (int Id1, int Id2, int Id3) ClaveDe(NodoPermiso nodo)
    {
        // The index is built on first use, not together with the tree. A caller that only reads
        // the tree never pays for the walk.
        AsegurarIndiceClaves();
        // The lookup is by `Id` alone, not by the node instance. A `NodoPermiso` created outside
        // the catalog that happens to share an Id gets the catalog key. A node with an unknown Id
        // gets (Id, 0, 0), the same shape as a root.
        return _clavesPorId!.TryGetValue(nodo.Id, out var clave)
            ? clave
            : (nodo.Id, 0, 0);
    }

    /// <summary>
    /// Maps a node Id to its three-part key. It stays null until the first call to `ClaveDe`.
    /// </summary>
    private static Dictionary<int, (int, int, int)>? _clavesPorId;

    /// <summary>
    /// Id fijo del nodo de la carpeta "Analítica" (Contabilidad › Analítica):
    /// nodo de agrupación, sin formulario asociado, que reúne en el menú las
    /// vistas analíticas.
    /// </summary>
    public const int NodoCarpetaAnalitica = 1147;

    /// <summary>Id del nodo "Contabilidad"; los hijos de la carpeta
    /// Analítica lo toman como padre en su clave.</summary>
    private const int NodoContabilidad = 57;

    /// <summary>
    /// Construye una sola vez el índice de claves recorriendo el árbol:
    /// un nodo raíz da <c>{Id, 0, 0}</c>, un hijo directo de la raíz
    /// <c>{padre, Id, 0}</c> y el resto <c>{raíz, padre, Id}</c>. La carpeta
    /// "Analítica" no aparece como padre en la clave de sus hijos: en su
    /// lugar figura "Contabilidad".
    /// </summary>
    private static void AsegurarIndiceClaves()
    {
        // Once built, the index is never recalculated. Changes made to the cached tree after the
        // first call to `ClaveDe` are not reflected in the keys.
        if (_clavesPorId is not null) return;
        var claves = new Dictionary<int, (int, int, int)>();
        foreach (var raiz in Obtener())
        {
            // Each entry of the list starts its own walk with no parent and no top. This is what
            // makes it depth 0.
            CalcularClave(raiz, null, null, 0, claves);
        }
        // The field is published only after the whole tree has been walked. Until then the null
        // check in `AsegurarIndiceClaves` still sees null. If a walk fails partway, the next call
        // starts the build again instead of using a half-filled index.
        _clavesPorId = claves;
    }

    /// <summary>
    /// Recursive and depth-first. Recursion depth equals tree depth, which is at most four levels
    /// in the tree built here.
    /// </summary>
    private static void CalcularClave(
        NodoPermiso nodo,
        NodoPermiso? padre,
        NodoPermiso? top,
        int profundidad,
        Dictionary<int, (int, int, int)> claves)
    {
        // Key rule by depth, with the root of the list at depth 0. For example, 38 (Tablas) under
        // 62 gives (62, 38, 0), and 1002 (Postales) one level down gives (62, 38, 1002). At depth
        // 3 and deeper, the first slot stays the root and the middle slot is only the direct
        // parent. So 1003 (Paises) gives (62, 1002, 1003), and the intermediate menu 38 no longer
        // appears. The `padre!` and `top!` uses hold because the caller passes non-null values for
        // any depth of 1 or more.
        var clave = profundidad switch
        {
            0 => (nodo.Id, 0, 0),
            1 => (padre!.Id, nodo.Id, 0),
            _ when padre!.Id == NodoCarpetaAnalitica => (top!.Id, NodoContabilidad, nodo.Id),
            _ => (top!.Id, padre!.Id, nodo.Id),
        };
        // Assignment by indexer, not `Add`. A repeated Id does not throw; the node visited later
        // replaces the earlier key. The walk is depth-first in list order, so with a repeated Id
        // the last one in that order wins.
        claves[nodo.Id] = clave;
        // Every descendant carries the depth-0 node as its `top`, however deep the tree goes. That
        // is why the first slot of a deep key is always one of the entries of the list returned by
        // `Obtener`.
        var sigueTop = profundidad == 0 ? nodo : top!;
        foreach (var hijo in nodo.Hijos)
        {
            CalcularClave(hijo, nodo, sigueTop, profundidad + 1, claves);
        }
    }

    /// <summary>
    /// With no `hijos` the node is a leaf. The children are added in the order given, and that
    /// order is the order in which the key walk visits them.
    /// </summary>
    private static NodoPermiso Nodo(int id, string claveI18n, TipoNodoPermiso tipo,
        GrupoPerfil grupo = GrupoPerfil.Comun, params NodoPermiso[] hijos)
    {
        // `Grupo` defaults to `Comun` when not passed. Because `hijos` comes after it, any node
        // that has children must state its group explicitly.
        var nodo = new NodoPermiso { Id = id, ClaveI18n = claveI18n, Tipo = tipo, Grupo = grupo };
        nodo.Hijos.AddRange(hijos);
        return nodo;
    }

    /// <summary>
    /// The order of the top-level entries matters. `MenuRaiz` takes index 0, so the drop-down menu
    /// must stay first. Each top-level entry is also a depth-0 root for the keys, so each form node
    /// gets the key (Id, 0, 0). The form properties search only this top level by `ClaveI18n`.
    /// Those keys must therefore be unique among the roots, or `First` returns the earliest match.
    /// Nested keys such as "Menu.Stocks" do repeat, under different Ids, without affecting those
    /// searches.
    /// </summary>
    private static List<NodoPermiso> Construir() => new()
    {
        // -----------------------------------------------------------------
        // Menú desplegable (id 62).
        // -----------------------------------------------------------------
        Nodo(62, "Privilegios.MenuDesplegable", TipoNodoPermiso.Grupo, GrupoPerfil.Comun,

            // Menú Desplegable > Menú Tablas (id 38).
            Nodo(38, "Menu.Tablas", TipoNodoPermiso.Visibilidad, GrupoPerfil.Comun,
                Nodo(1000, "Menu.Empresas", TipoNodoPermiso.Visibilidad),
                Nodo(1001, "Menu.Secciones", TipoNodoPermiso.Visibilidad),

                // Menú Tablas > Menú Postales.
                Nodo(1002, "Menu.Postales", TipoNodoPermiso.Visibilidad, GrupoPerfil.Comun,
                    Nodo(1003, "Menu.Paises", TipoNodoPermiso.Visibilidad),
                    Nodo(1004, "Menu.CodigoPostal", TipoNodoPermiso.Visibilidad),
                    Nodo(1005, "Menu.Provincias", TipoNodoPermiso.Visibilidad),
                    Nodo(1006, "Menu.Direcciones", TipoNodoPermiso.Visibilidad),
                    Nodo(1007, "Menu.TodasDirecciones", TipoNodoPermiso.Visibilidad),
                    Nodo(1008, "Menu.MigrarPaisesIso", TipoNodoPermiso.Visibilidad)),

                // Menú Tablas > Menú Comerciales.
                Nodo(1009, "Menu.Comerciales", TipoNodoPermiso.Visibilidad, GrupoPerfil.Comun,
                    Nodo(1010, "Menu.Agencias", TipoNodoPermiso.Visibilidad),
                    Nodo(1011, "Menu.FormaPago", TipoNodoPermiso.Visibilidad),
                    Nodo(1012, "Menu.Descuentos", TipoNodoPermiso.Visibilidad),
                    Nodo(1013, "Menu.Ivas", TipoNodoPermiso.Visibilidad),
                    Nodo(1014, "Menu.GruposClientes", TipoNodoPermiso.Visibilidad)),

                // Menú Tablas > Menú Artículos.
                Nodo(1015, "Menu.Articulos", TipoNodoPermiso.Visibilidad, GrupoPerfil.Comun,
                    Nodo(1016, "Menu.Almacenes", TipoNodoPermiso.Visibilidad),
                    Nodo(1145, "Menu.Tallas", TipoNodoPermiso.Visibilidad),
                    Nodo(1146, "Menu.Colores", TipoNodoPermiso.Visibilidad),
                    Nodo(1017, "Menu.Familias", TipoNodoPermiso.Visibilidad),
                    Nodo(1018, "Menu.TiposArticulos", TipoNodoPermiso.Visibilidad),
                    Nodo(1019, "Menu.TiposMovimientos", TipoNodoPermiso.Visibilidad),
                    Nodo(1020, "Menu.Stocks", TipoNodoPermiso.Visibilidad),
                    Nodo(1021, "Menu.EncuestaCalidad", TipoNodoPermiso.Visibilidad),
                    Nodo(1022, "Menu.Tarifas", TipoNodoPermiso.Visibilidad),
                    Nodo(1023, "Menu.MateriasPrimas", TipoNodoPermiso.Visibilidad)),

                // Menú Tablas > Menú Financieras.
                Nodo(1024, "Menu.Financieras", TipoNodoPermiso.Visibilidad, GrupoPerfil.Comun,
                    Nodo(1025, "Menu.Monedas", TipoNodoPermiso.Visibilidad),
                    Nodo(1026, "Menu.ActualizarCuentasSepa", TipoNodoPermiso.Visibilidad),
                    Nodo(1027, "Menu.EntidadesBancariasIban", TipoNodoPermiso.Visibilidad),
                    Nodo(1028, "Menu.EntidadesBancarias", TipoNodoPermiso.Visibilidad),
                    Nodo(1029, "Bancos.CuentasBanco.Titulo", TipoNodoPermiso.Visibilidad),
                    Nodo(1030, "Bancos.CentrosCoste.Titulo", TipoNodoPermiso.Visibilidad),
                    Nodo(1031, "Bancos.Reglas.Titulo", TipoNodoPermiso.Visibilidad),
                    Nodo(1032, "Bancos.Alias.Titulo", TipoNodoPermiso.Visibilidad)),

                // Menú Tablas > Menú Intrastat.
                Nodo(1033, "Menu.Intrastat", TipoNodoPermiso.Visibilidad, GrupoPerfil.Comun,
                    Nodo(1034, "Menu.CondicionesEntrega", TipoNodoPermiso.Visibilidad),
                    Nodo(1035, "Menu.ModosTransporte", TipoNodoPermiso.Visibilidad),
                    Nodo(1036, "Menu.PuertosCarga", TipoNodoPermiso.Visibilidad),
                    Nodo(1037, "Menu.NaturalezaTransaccion", TipoNodoPermiso.Visibilidad),
                    Nodo(1038, "Menu.NomenclaturaCombinada", TipoNodoPermiso.Visibilidad),
                    Nodo(1039, "Menu.NomenclaturaAdicional", TipoNodoPermiso.Visibilidad),
                    Nodo(1040, "Menu.RegimenEstadistica", TipoNodoPermiso.Visibilidad)),

                Nodo(1041, "Menu.ValoresPorDefecto", TipoNodoPermiso.Visibilidad),
                Nodo(1130, "Common.Exit", TipoNodoPermiso.Grupo)),

            // Menú Desplegable > Compras (id 45).
            Nodo(45, "Menu.Compras", TipoNodoPermiso.Visibilidad, GrupoPerfil.Compras,
                Nodo(1042, "Menu.Proveedores", TipoNodoPermiso.Visibilidad),
                Nodo(1043, "Docs.PresupuestoProveedor", TipoNodoPermiso.Visibilidad),
                Nodo(1044, "Docs.PedidoProveedor", TipoNodoPermiso.Visibilidad),
                Nodo(1045, "Docs.AlbaranProveedor", TipoNodoPermiso.Visibilidad),
                Nodo(1046, "Docs.FacturaProveedor", TipoNodoPermiso.Visibilidad),
                Nodo(1047, "Docs.FacturarAlbaranesProveedor", TipoNodoPermiso.Visibilidad),
                Nodo(1048, "Docs.ImportarFacturaProveedor", TipoNodoPermiso.Visibilidad),
                Nodo(1049, "Docs.ImportarFacturaProveedorIA", TipoNodoPermiso.Visibilidad),
                Nodo(1050, "Docs.FacturaDirectaProveedor", TipoNodoPermiso.Visibilidad),
                Nodo(1051, "Docs.FacturaAduanas.Titulo", TipoNodoPermiso.Visibilidad),

                // Menú Compras > Menú Pedidos Por Debajo Del Minimo.
                Nodo(1052, "Menu.PedidosBajoMinimos", TipoNodoPermiso.Visibilidad, GrupoPerfil.Comun,
                    Nodo(1053, "Menu.PedidosBajoMinimosPorProveedor", TipoNodoPermiso.Visibilidad),
                    Nodo(1054, "Menu.PedidosBajoMinimosPorArticulo", TipoNodoPermiso.Visibilidad))),

            // Menú Desplegable > Menú Stocks (id 46).
            Nodo(46, "Menu.Stocks", TipoNodoPermiso.Visibilidad, GrupoPerfil.Comun,
                Nodo(1055, "Menu.Articulos", TipoNodoPermiso.Visibilidad),
                Nodo(1056, "Menu.Stocks", TipoNodoPermiso.Visibilidad)),

            // Menú Desplegable > Menú Ventas (id 50).
            Nodo(50, "Menu.Ventas", TipoNodoPermiso.Visibilidad, GrupoPerfil.Ventas,
                Nodo(1057, "Docs.PresupuestoCliente", TipoNodoPermiso.Visibilidad),
                Nodo(1058, "Docs.PedidoCliente", TipoNodoPermiso.Visibilidad),
                Nodo(1059, "Docs.AlbaranCliente", TipoNodoPermiso.Visibilidad),
                Nodo(1060, "Docs.FacturarAlbaranesCliente", TipoNodoPermiso.Visibilidad),
                Nodo(1061, "Docs.FacturaDirectaCliente", TipoNodoPermiso.Visibilidad),
                Nodo(1062, "Docs.FacturarTicketsCliente", TipoNodoPermiso.Visibilidad),

                // Menú Ventas > Menú CRM.
                Nodo(1063, "Crm.Menu.Crm", TipoNodoPermiso.Visibilidad, GrupoPerfil.Comun,
                    Nodo(1064, "Crm.Menu.Oportunidades", TipoNodoPermiso.Visibilidad),
                    Nodo(1065, "Crm.Menu.Tablero", TipoNodoPermiso.Visibilidad),
                    Nodo(1066, "Crm.Menu.Panel", TipoNodoPermiso.Visibilidad),
                    Nodo(1131, "Crm.Menu.Informes", TipoNodoPermiso.Visibilidad),

                    // Menú Ventas > Menú CRM > Menú Configuración.
                    Nodo(1067, "Crm.Menu.Configuracion", TipoNodoPermiso.Visibilidad, GrupoPerfil.Comun,
                        Nodo(1068, "Crm.Menu.Estados", TipoNodoPermiso.Visibilidad),
                        Nodo(1069, "Crm.Menu.Origenes", TipoNodoPermiso.Visibilidad),
                        Nodo(1070, "Crm.Menu.Motivos", TipoNodoPermiso.Visibilidad),
                        Nodo(1141, "Crm.Menu.AvisoArranque", TipoNodoPermiso.Visibilidad)))),

            // Menú Desplegable > Menú Cartera (id 56).
            Nodo(56, "Menu.Cartera", TipoNodoPermiso.Visibilidad, GrupoPerfil.Ventas,
                Nodo(1071, "Cartera.Menu.FacturasCompras", TipoNodoPermiso.Visibilidad),
                Nodo(1072, "Cartera.Menu.FacturasVentas", TipoNodoPermiso.Visibilidad),
                Nodo(1073, "Cartera.Menu.Bancos", TipoNodoPermiso.Visibilidad),
                Nodo(1074, "Cartera.Menu.RecibosManualesProveedor", TipoNodoPermiso.Visibilidad),
                Nodo(1075, "Cartera.Menu.RecibosManualesCliente", TipoNodoPermiso.Visibilidad),
                Nodo(1076, "Cartera.Menu.EfectosCompras", TipoNodoPermiso.Visibilidad),
                Nodo(1077, "Cartera.Menu.EfectosVentas", TipoNodoPermiso.Visibilidad)),

            // Menú Desplegable > Menú Contabilidad (id 57).
            Nodo(NodoContabilidad, "Menu.Contabilidad", TipoNodoPermiso.Visibilidad, GrupoPerfil.Contabilidad,
                Nodo(1078, "MainMenu.Menu.Ejercicio", TipoNodoPermiso.Visibilidad),
                Nodo(1079, "MainMenu.Menu.PlanContable", TipoNodoPermiso.Visibilidad),
                Nodo(1080, "MainMenu.Menu.SubCuentas", TipoNodoPermiso.Visibilidad),
                Nodo(1081, "MainMenu.Menu.Asientos", TipoNodoPermiso.Visibilidad),
                Nodo(1082, "MainMenu.Menu.Conceptos", TipoNodoPermiso.Visibilidad),
                Nodo(1083, "MainMenu.Menu.Balances", TipoNodoPermiso.Visibilidad),
                Nodo(1084, "MainMenu.Menu.DiarioContable", TipoNodoPermiso.Visibilidad),
                Nodo(1085, "MainMenu.Menu.Inmovilizados", TipoNodoPermiso.Visibilidad),
                Nodo(1086, "MainMenu.Menu.GruposDeAmortizacion", TipoNodoPermiso.Visibilidad),
                Nodo(1087, "MainMenu.Menu.ConceptosDeAmortizacion", TipoNodoPermiso.Visibilidad),
                Nodo(1088, "MainMenu.Menu.Ubicaciones", TipoNodoPermiso.Visibilidad),
                Nodo(1089, "MainMenu.Menu.ALAmortizaciones", TipoNodoPermiso.Visibilidad),
                Nodo(1090, "MainMenu.Menu.Predefinidos", TipoNodoPermiso.Visibilidad),

                // Menú Contabilidad > Analítica (id 1147). Carpeta de
                // agrupación, sin formulario propio, que reúne las vistas
                // analíticas. En la clave derivada de sus hijos figura
                // "Contabilidad" (57) como padre en lugar de la carpeta.
                Nodo(NodoCarpetaAnalitica, "Analitica.Menu.Titulo", TipoNodoPermiso.Visibilidad, GrupoPerfil.Comun,
                    Nodo(1133, "Analitica.Menu.Paneles", TipoNodoPermiso.Visibilidad),
                    Nodo(1134, "Analitica.Menu.Informes", TipoNodoPermiso.Visibilidad),
                    Nodo(1135, "Analitica.Menu.Plantillas", TipoNodoPermiso.Visibilidad),
                    Nodo(1136, "Analitica.Menu.Reglas", TipoNodoPermiso.Visibilidad),
                    Nodo(1137, "Analitica.Menu.Repartos", TipoNodoPermiso.Visibilidad),
                    Nodo(1138, "Analitica.Menu.Importar", TipoNodoPermiso.Visibilidad),
                    Nodo(1139, "Analitica.Menu.Presupuestos", TipoNodoPermiso.Visibilidad),
                    Nodo(1142, "Analitica.Menu.Unidades", TipoNodoPermiso.Visibilidad),
                    Nodo(1140, "Analitica.Menu.Resumen", TipoNodoPermiso.Visibilidad))),

            // Menú Desplegable > Impresos (id 58).
            Nodo(58, "Menu.Impresos", TipoNodoPermiso.Visibilidad, GrupoPerfil.Comun,
                Nodo(1091, "Menu.ModelosHacienda", TipoNodoPermiso.Visibilidad),
                Nodo(1092, "Menu.EnviarPorEmail", TipoNodoPermiso.Visibilidad)),

            // Menú Desplegable > Utilidades (id 60).
            Nodo(60, "Menu.Utilidades", TipoNodoPermiso.Visibilidad, GrupoPerfil.Comun,
                Nodo(1093, "Menu.EnviarPorMail", TipoNodoPermiso.Visibilidad),
                Nodo(1094, "Menu.MiCuentaCorreo", TipoNodoPermiso.Visibilidad),
                Nodo(1095, "Menu.EditorPlantillasMail", TipoNodoPermiso.Visibilidad),

                // Menú Utilidades > Base De Datos.
                Nodo(1096, "Menu.BaseDatos", TipoNodoPermiso.Visibilidad, GrupoPerfil.Comun,
                    Nodo(1097, "Menu.BaseDatos.Migrar", TipoNodoPermiso.Visibilidad),
                    Nodo(1098, "Menu.BaseDatos.Explorar", TipoNodoPermiso.Visibilidad),
                    Nodo(1099, "Menu.BaseDatos.Backup", TipoNodoPermiso.Visibilidad),
                    Nodo(1100, "Menu.BaseDatos.BackupPostgresAvanzado", TipoNodoPermiso.Visibilidad)),

                Nodo(1101, "Menu.NumerarFacturasProveedor", TipoNodoPermiso.Visibilidad),
                Nodo(1102, "Menu.ReordenarAsientos", TipoNodoPermiso.Visibilidad),
                Nodo(1103, "MainMenu.Menu.RevisarNIFYTipoDeIVA", TipoNodoPermiso.Visibilidad),
                Nodo(1132, "Menu.ImportarExcel", TipoNodoPermiso.Visibilidad),
                Nodo(1148, "Menu.SimuladorWhatsApp", TipoNodoPermiso.Visibilidad),
                Nodo(1104, "Menu.Vitacora", TipoNodoPermiso.Visibilidad),
                Nodo(1105, "Menu.CambiarEmpresa", TipoNodoPermiso.Visibilidad)),

            // Menú Desplegable > Ayuda (id 61).
            Nodo(61, "Menu.Ayuda", TipoNodoPermiso.Visibilidad, GrupoPerfil.Comun,
                Nodo(1106, "Menu.InformacionEmpresa", TipoNodoPermiso.Visibilidad),
                Nodo(1107, "Menu.DeclaracionResponsable", TipoNodoPermiso.Visibilidad),
                Nodo(1108, "Menu.Limitaciones", TipoNodoPermiso.Visibilidad),
                Nodo(1143, "Menu.Licencia", TipoNodoPermiso.Visibilidad))),

        // ---------------------------------------------------------------------
        //  Nodos de formulario.
        // ---------------------------------------------------------------------

        // Formulario Clientes, con sus pestañas y los grupos de cada una.
        Nodo(82, "Privilegios.Formulario.Clientes", TipoNodoPermiso.Formulario, GrupoPerfil.Ventas,
            Nodo(1109, "Clientes.Tab.Seleccion", TipoNodoPermiso.Visibilidad),
            Nodo(1110, "Clientes.Tab.Generales", TipoNodoPermiso.Visibilidad, GrupoPerfil.Comun,
                Nodo(1111, "Clientes.Group.Identificacion", TipoNodoPermiso.Visibilidad),
                Nodo(1112, "Clientes.Group.Estado", TipoNodoPermiso.Visibilidad),
                Nodo(1113, "Clientes.Group.DomicilioComercial", TipoNodoPermiso.Visibilidad),
                Nodo(1144, "Clientes.Group.DireccionEnvio", TipoNodoPermiso.Visibilidad)),
            Nodo(1114, "Clientes.Tab.Comerciales", TipoNodoPermiso.Visibilidad, GrupoPerfil.Comun,
                Nodo(1115, "Clientes.Group.PreciosDescuentos", TipoNodoPermiso.Visibilidad),
                Nodo(1116, "Clientes.Group.DatosPago", TipoNodoPermiso.Visibilidad),
                Nodo(1117, "Clientes.Group.Varios", TipoNodoPermiso.Visibilidad),
                Nodo(1118, "Clientes.Group.VacacionesIntrastat", TipoNodoPermiso.Visibilidad)),
            Nodo(1119, "Clientes.Tab.OtrosDatos", TipoNodoPermiso.Visibilidad, GrupoPerfil.Comun,
                Nodo(1120, "Clientes.Group.Facturacion", TipoNodoPermiso.Visibilidad),
                Nodo(1121, "Clientes.Group.DatosBanco", TipoNodoPermiso.Visibilidad),
                Nodo(1122, "Clientes.Group.ImpresosEspeciales", TipoNodoPermiso.Visibilidad),
                Nodo(1123, "Clientes.Group.DatosImpresion", TipoNodoPermiso.Visibilidad),
                Nodo(1124, "Clientes.Group.Notas", TipoNodoPermiso.Visibilidad)),
            Nodo(1125, "Clientes.Tab.Documentos", TipoNodoPermiso.Visibilidad),
            Nodo(1126, "Clientes.Tab.Precios", TipoNodoPermiso.Visibilidad),
            Nodo(1127, "Clientes.Tab.CRM", TipoNodoPermiso.Visibilidad)),

        // Formulario Artículos, sin hijos.
        Nodo(1128, "Privilegios.Formulario.Articulos", TipoNodoPermiso.Formulario, GrupoPerfil.Comun),

        // Formulario Proveedores, sin hijos.
        Nodo(1129, "Privilegios.Formulario.Proveedores", TipoNodoPermiso.Formulario, GrupoPerfil.Compras),
    };
}
