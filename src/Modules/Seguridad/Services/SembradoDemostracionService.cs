using System.Data;
using System.Data.Common;
using System.Globalization;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Datos;
using SolvaDor.Shared.Models;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Seguridad.Services;

/// <summary>
/// Siembra los <b>datos de demostración</b>: una empresa inventada con sus representantes,
/// familias, artículos, clientes, proveedores, direcciones y tarifas, para que el programa se
/// pueda enseñar sin enseñar datos reales.
/// 
/// Reglas de oro:
///  • SOLO siembra si las tablas que posee la demostración están VACÍAS. Si alguna tiene filas,
///     se para y no pasa nada — un dato de demostración no puede mezclarse con datos de verdad.
///  • Cada paso es independiente: si una tabla no existe en la base de datos, ese paso se salta y
///     el resto sigue.
///  • Las tablas COMPARTIDAS (<see cref="TablasQueSeComparten"/>) solo se puede AÑADIR a ellas, y
///     siempre filtrando por la clave: nunca se borra nada de ellas.
/// </summary>
public sealed class SembradoDemostracionService
{
    /// <summary>Las tablas que la demostración POSEE de verdad.</summary>
    public static readonly string[] TablasQueLaDemostracionPosee =
    {
        "Clientes", "Proveedores", "Representantes", "Articulos", "Familias", "SubFamilias",
        "Tarifas", "Direcciones"
    };

    /// <summary>
    /// Las tablas que se COMPARTEN con la contabilidad. De ellas la demostración solo AÑADE
    /// filas, filtrando siempre por la clave — nunca se les borra nada.
    /// </summary>
    public static readonly string[] TablasQueSeComparten =
    {
        "SubCuentas08", "TipoArticulo"
    };

    /// <summary>Los pasos en orden, para la barra de progreso. Tienen que ser los MISMOS que los de <see cref="Sembrar"/>, en orden.</summary>
    public static readonly string[] PasosDelSembrado =
    {
        "Representantes", "Familias", "Subfamilias", "Tipos de artículo", "Subcuentas de los artículos",
        "Artículos", "Clientes", "Proveedores", "Direcciones", "Tarifas"
    };

    public sealed class Resultado
    {
        public List<string> Sembradas    { get; } = new();
        public List<string> Anadidas     { get; } = new();
        public List<string> NoExisten    { get; } = new();
        public List<string> Avisos       { get; } = new();
        public List<string> Errores      { get; } = new();

        /// <summary>Si NO está vacía, no se ha hecho nada (por poco que sea) por miedo a meter los datos en una empresa que ya tiene algo.</summary>
        public List<string> OcupadasQueHanImpedidoSembrar { get; } = new();

        public bool ConError => Errores.Count > 0;
        public bool NoSeHaHechoNada => OcupadasQueHanImpedidoSembrar.Count > 0;

        public string Resumen()
        {
            // The "company already has data" message wins over everything else. Any check errors
            // gathered in the same run are left out of the summary.
            if (NoSeHaHechoNada)
            {
                return "NO se han metido los datos de demostración, porque esta empresa YA TIENE DATOS: "
                     + string.Join(", ", OcupadasQueHanImpedidoSembrar) + ". Los datos de demostración "
                     + "solo se pueden meter en una empresa vacía, para que no se mezclen nunca con los de verdad.";
            }

            var partes = new List<string>();
            if (ConError) partes.Add("HAN QUEDADO COSAS SIN METER: " + string.Join(" / ", Errores));
            if (Sembradas.Count > 0) partes.Add("Se han creado: " + string.Join(", ", Sembradas) + ".");
            if (Anadidas.Count > 0) partes.Add("Se ha añadido a lo que ya había: " + string.Join(", ", Anadidas) + ".");
            if (NoExisten.Count > 0) partes.Add("No existen en esta base de datos (y no se ha podido meter nada en ellas): " + string.Join(", ", NoExisten) + ".");
            if (Avisos.Count > 0) partes.AddRange(Avisos);
            if (partes.Count == 0) return "No se ha metido nada.";

            // Una tabla creada con CERO filas no es un éxito: aparecería vacía en todas las
            // pantallas y a primera vista no se notaria. Se detecta aquí, donde sabemos el
            // número de filas de cada una ("Tabla (n)"), sea cual sea la tabla.
            var vacias = Sembradas.Where(x => x.EndsWith("(0)", StringComparison.Ordinal)).ToList();
            // Insert(0) puts the zero-row warning first, ahead of any error.
            if (vacias.Count > 0)
                partes.Insert(0, "⚠ ATENCIÓN: estas tablas se han quedado con CERO filas: "
                    + string.Join(", ", vacias.Select(x => x.Replace(" (0)", ""))) + ".");

            return string.Join(" ", partes);
        }
    }

    public Resultado Sembrar(EmpresaInfo empresa, Action<string>? avisar = null)
    {
        // El progreso se cuenta sobre los pasos REALES, estén o no estén sus tablas en esta
        // empresa: la barra se mueve aunque toque escribir filas a cero.
        var progreso = new ProgresoDeSembrado(PasosDelSembrado, avisar);
        // The active engine is set before the coherence check, so it changes even when the check
        // then stops the seeding.
        AppConfig.EstablecerMotorEmpresaActiva(empresa.Motor);
        var resultado = new Resultado();

        // Coherencia ANTES que nada: si los datos de demostración no son coherentes,
        // NO se siembra nada (ver DatosDemostracionEmpresa.Comprobar).
        var incoherencias = DatosDemostracionEmpresa.Comprobar();
        // This return comes before the connection is opened, so incoherent demo data never touches
        // the database.
        if (incoherencias.Count > 0)
        {
            resultado.Errores.Add("Los datos de demostración del programa no son coherentes, " +
                "así que no se ha metido nada (esto es un fallo del programa, no de tu base de datos): " +
                string.Join(" / ", incoherencias));
            return resultado;
        }

        using var cn = DbEngineHelper.CrearConexionEmpresa(empresa);
        cn.Open();

        // Case-insensitive, so the names in TablasQueLaDemostracionPosee match whatever case the
        // engine reports.
        var tablas = new HashSet<string>(DbEngineHelper.ObtenerNombresTablas(cn), StringComparer.OrdinalIgnoreCase);

        // 1) Si alguna de las tablas que posee la demostración ya tiene filas, NO se siembra nada.
        foreach (var tabla in TablasQueLaDemostracionPosee)
        {
            // A table that does not exist counts as empty and does not block seeding. The matching
            // Sembrar step will skip it later.
            if (!tablas.Contains(tabla)) { resultado.NoExisten.Add(tabla); continue; }

            try
            {
                var filas = CuantasFilas(cn, tabla);
                if (filas > 0)
                    resultado.OcupadasQueHanImpedidoSembrar.Add($"{tabla} ({filas})");
            }
            catch (Exception ex)
            {
                resultado.Errores.Add($"No se ha podido comprobar si {tabla} está vacía, así que no se ha metido nada: "
                                    + DbEngineHelper.ExtraerDetalleError(ex));
            }
        }

        // Si algo impedía la siembra, se para ANTES de escribir una sola fila.
        if (resultado.NoSeHaHechoNada || resultado.ConError)
            return resultado;

        // Los códigos postales que ya hay en la base de datos, para que las direcciones lleven
        // uno que existe. Si no están, las direcciones salen sin código postal y se avisa.
        var codigosPostales = LeerCodigosPostales(cn, tablas, resultado);

        // These strings are the progress step names from PasosDelSembrado, not table names. For
        // example, the step is "Subfamilias" while the table is "SubFamilias".
        progreso.Empieza("Representantes");
        Sembrar(cn, tablas, resultado, "Representantes", () => DatosDemostracionEmpresa.Representantes
            .Select(r => new List<(string, object?)>
            {
                ("CodRepresentante", r.Codigo),
                ("Nombre", r.Nombre),
                ("NIF", r.Nif),
                ("Comision", r.Comision),
                ("BaseComision", r.BaseComision),
                ("Notas", "DATOS DE DEMOSTRACIÓN (empresa inventada)")
            }).ToList());

        progreso.Empieza("Familias");
        Sembrar(cn, tablas, resultado, "Familias", () => DatosDemostracionEmpresa.Familias
            .Select(f => new List<(string, object?)>
            {
                ("CodFamilia", f.Codigo),
                ("Descripcion", f.Descripcion)
            }).ToList());

        progreso.Empieza("Subfamilias");
        Sembrar(cn, tablas, resultado, "SubFamilias", () => DatosDemostracionEmpresa.SubFamilias
            .Select(f => new List<(string, object?)>
            {
                ("CodSubFamilia", f.Codigo),
                ("Descripcion", f.Descripcion)
            }).ToList());

        // 2) Tablas COMPARTIDAS: solo se añaden, filtrando siempre por la clave.
        //    En TipoArticulo la clave es CodTipo.
        progreso.Empieza("Tipos de artículo");
        // CodTipo "B" and "S" are only inserted if they are missing. A company that already has
        // them keeps its own description and fiscal class.
        Anadir(cn, tablas, resultado, "TipoArticulo", new[] { "CodTipo" }, () => new()
        {
            new() { ("CodTipo", "B"), ("Descripcion", "Bienes"), ("ClaseFiscal", "B") },
            new() { ("CodTipo", "S"), ("Descripcion", "Servicios"), ("ClaseFiscal", "S") }
        });

        progreso.Empieza("Subcuentas de los artículos");
        // This column name is literal, brackets and spaces included, and is quoted with Comillas.
        // It is only written when the table has a column with that exact name.
        Anadir(cn, tablas, resultado, "SubCuentas08", new[] { "CodCuenta" }, () =>
            DatosDemostracionEmpresa.Subcuentas()
                .Select(s => new List<(string, object?)>
                {
                    ("CodCuenta", s.Codigo),
                    ("Titulo", s.Titulo),
                    ("DebeHaber", "D"),
                    ("CuentaExplotacion", false),
                    ("(C)li (P)ro (B)an (R)epr (E)m", s.Marca)
                }).ToList());

        // Families, subfamilies, article types and subaccounts are seeded before this step, so the
        // codes an article carries already exist when it is inserted.
        progreso.Empieza("Artículos");
        Sembrar(cn, tablas, resultado, "Articulos", () => DatosDemostracionEmpresa.Articulos
            .Select(a => new List<(string, object?)>
            {
                ("CodArticulo", a.Codigo),
                ("Descripcion", a.Descripcion),
                ("CodFamilia", a.CodFamilia),
                ("CodSubFamilia", a.CodSubFamilia),
                ("CodIva", a.CodIva),
                ("CodProveedor", a.CodProveedor),
                ("TipoArticulo", a.TipoArticulo),
                ("PrecioCoste", a.PrecioCoste),
                ("PrecioCosteMedio", a.PrecioCoste),
                ("PVP1", a.Pvp1),
                ("PVP2", a.Pvp2),
                ("PVP3", a.Pvp3),
                ("PVP4", a.Pvp4),
                ("Stockable", a.Stockable),
                ("DadoDeBaja", false),
                ("Observaciones", "DATOS DE DEMOSTRACIÓN generados por el programa. No son de ninguna empresa real.")
            }).ToList());

        // Representatives are seeded earlier, so the CodRepresentante of clients and suppliers
        // already exists.
        progreso.Empieza("Clientes");
        Sembrar(cn, tablas, resultado, "Clientes", () => DatosDemostracionEmpresa.Clientes
            .Select(c => FilaDeTercero(c, "CodCliente")).ToList());

        progreso.Empieza("Proveedores");
        Sembrar(cn, tablas, resultado, "Proveedores", () => DatosDemostracionEmpresa.Proveedores
            .Select(p => FilaDeTercero(p, "CodProveedor")).ToList());

        // Las direcciones de clientes y proveedores, con los códigos postales leídos antes.
        progreso.Empieza("Direcciones");
        Sembrar(cn, tablas, resultado, "Direcciones", () => DatosDemostracionEmpresa.Direcciones(DatosDemostracionEmpresa.Clientes, codigosPostales)
            .Concat(DatosDemostracionEmpresa.Direcciones(DatosDemostracionEmpresa.Proveedores, codigosPostales))
            .Select(d => new List<(string, object?)>
            {
                ("CodCliente", d.CodTercero),
                ("CodDireccion", d.CodDireccion),
                ("Destinatario", d.Destinatario),
                ("Direccion", d.Direccion),
                ("CodPais", "ES"),
                ("CodPostal", d.CodPostal),
                ("Telefono", d.Telefono),
                ("Observaciones", "DATOS DE DEMOSTRACIÓN (empresa inventada)")
            }).ToList());

        // Las tarifas: por artículo, o por familia/subfamilia si no llevan artículo.
        progreso.Empieza("Tarifas");
        // CodArticulo must not be null, because its Length is read. An empty code marks a tariff
        // by family or subfamily. DateTime.Today writes the local date with no time part.
        Sembrar(cn, tablas, resultado, "Tarifas", () => DatosDemostracionEmpresa.Tarifas()
            .Select(t => new List<(string, object?)>
            {
                ("CodCliGru", t.CodCliGru),
                ("CodArticulo", t.CodArticulo),
                ("CodFamilia", t.CodFamilia),
                ("CodSubFamilia", t.CodSubFamilia),
                ("Precio", t.Precio),
                ("CodMoneda", "EUR"),
                ("ArtOFamilia", t.CodArticulo.Length == 0),
                ("FechaUltModif", DateTime.Today)
            }).ToList());

        return resultado;
    }

    /// <summary>
    /// Clients and suppliers share this row. Only the name of the key column changes.
    /// </summary>
    private static List<(string, object?)> FilaDeTercero(TerceroDemostracion t, string columnaClave) =>
        new()
        {
            (columnaClave, t.Codigo),
            ("Nombre", t.Nombre),
            ("NombreFiscal", t.NombreFiscal),
            ("NIF", t.Nif),
            ("TipoNif", DatosInicialesEmpresa.TipoNifNacional),
            ("Telefono", t.Telefono),
            ("Mail", t.Mail),
            ("Contrapartida", DatosDemostracionEmpresa.ContrapartidaQueSeSiembra(t)),
            ("CodRepresentante", t.CodRepresentante),
            ("CodTipoPago", t.CodTipoPago),
            ("CodFormaPago", t.CodFormaPago),
            ("CodIva", t.CodIva),
            ("CodMoneda", "EUR"),
            ("CodDireccion", "001"),
            ("SeccionDefecto", DatosInicialesEmpresa.SeccionPorDefecto),
            ("Riesgo", t.Riesgo),
            ("DescuentoEnLinea", t.DescuentoEnLinea),
            ("DescuentoComercial", t.DescuentoComercial),
            ("DescuentoPP", t.DescuentoPP),
            ("Dia1Pago", t.Dia1Pago),
            ("Dia2Pago", t.Dia2Pago),
            ("PorcentajeIRPF", t.PorcentajeIrpf),
            ("Comunitario", false),
            ("ExtraComunitario", false),
            ("TerritorioSinIva", false),
            ("Observaciones", "DATOS DE DEMOSTRACIÓN generados por el programa. No son de ninguna empresa real.")
        };

    /// <summary>¿Cuántas filas tiene de verdad la tabla? (SELECT COUNT(*)).</summary>
    private static int CuantasFilas(DbConnection cn, string tabla)
    {
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM " + DbEngineHelper.Comillas(tabla);
        var valor = cmd.ExecuteScalar();
        // NULL counts as zero rows. Convert also accepts engines that return COUNT(*) as a 64-bit
        // value. A count above the Int32 range throws, and the caller reports it as a check error.
        return valor == null || valor == DBNull.Value ? 0 : Convert.ToInt32(valor, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Los códigos postales que ya hay en la base de datos, para que las direcciones de
    /// demostración lleven uno que existe. Si algo falla, se avisa y se sigue sin código postal.
    /// </summary>
    private static List<string> LeerCodigosPostales(DbConnection cn, HashSet<string> tablas, Resultado resultado)
    {
        var codigos = new List<string>();
        if (!tablas.Contains("CodigosPostales"))
        {
            resultado.Avisos.Add("Esta base de datos no tiene la tabla de códigos postales, así que las "
                               + "direcciones de demostración salen sin código postal y sin población.");
            return codigos;
        }
        try
        {
            using var cmd = cn.CreateCommand();
            cmd.CommandText = "SELECT " + DbEngineHelper.Comillas("CodPostal")
                            + " FROM " + DbEngineHelper.Comillas("CodigosPostales");
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                // Null and blank codes are skipped. Duplicates are kept as they come.
                if (rd.IsDBNull(0)) continue;
                var cod = (Convert.ToString(rd.GetValue(0), CultureInfo.InvariantCulture) ?? "").Trim();
                if (cod.Length > 0) codigos.Add(cod);
            }
            if (codigos.Count == 0)
                resultado.Avisos.Add("La tabla de códigos postales está vacía, así que las direcciones de "
                                   + "demostración salen sin código postal. Si pasas «Rellenar datos iniciales» "
                                   + "antes, se llenan.");
        }
        catch (Exception ex)
        {
            resultado.Avisos.Add("No se han podido leer los códigos postales, así que las direcciones de "
                               + "demostración salen sin él: " + DbEngineHelper.ExtraerDetalleError(ex));
            // A read that fails partway may already have loaded some codes. Clearing the list
            // means addresses get either every code read or none at all.
            codigos.Clear();
        }
        return codigos;
    }

    /// <summary>
    /// Siembra una tabla que POSEE la demostración: inserta todas las filas y apunta cuántas
    /// han entrado. Si la tabla no existe, se apunta y se sigue.
    /// </summary>
    private static void Sembrar(DbConnection cn, HashSet<string> tablas, Resultado resultado,
                                string tabla, Func<List<List<(string Columna, object? Valor)>>> filas)
    {
        // The emptiness check has already put missing owned tables into NoExisten. This check
        // stops them from appearing twice.
        if (!tablas.Contains(tabla)) { if (!resultado.NoExisten.Contains(tabla)) resultado.NoExisten.Add(tabla); return; }

        try
        {
            var columnas = DbEngineHelper.ObtenerColumnasTabla(cn, tabla);

            var insertadas = 0;
            // The rows are built and inserted inside the try, so a failure in either one lands in
            // Errores under this table's name. There is no transaction. Rows inserted before the
            // failure stay in the table, and the table is not added to Sembradas.
            foreach (var fila in filas())
            {
                if (InsertarFila(cn, tabla, columnas, fila)) insertadas++;
            }
            // Resumen parses the "Table (n)" format to spot tables left with zero rows, through
            // the "(0)" ending. If this text changes, that warning stops appearing.
            resultado.Sembradas.Add($"{tabla} ({insertadas})");
        }
        catch (Exception ex)
        {
            resultado.Errores.Add($"{tabla}: " + DbEngineHelper.ExtraerDetalleError(ex));
        }
    }

    /// <summary>
    /// Añade a una tabla COMPARTIDA (SubCuentas08, TipoArticulo…): lee la clave actual y solo
    /// inserta la fila si esa clave no está ya. Nunca borra, nunca actualiza.
    /// </summary>
    private static void Anadir(DbConnection cn, HashSet<string> tablas, Resultado resultado,
                               string tabla, string[] clave, Func<List<List<(string Columna, object? Valor)>>> filas)
    {
        if (!tablas.Contains(tabla)) { if (!resultado.NoExisten.Contains(tabla)) resultado.NoExisten.Add(tabla); return; }

        try
        {
            // Las claves son las que la tabla TENGA de verdad; si no queda ninguna, se avisa y
            // se sigue sin tocar la tabla.
            var columnas = DbEngineHelper.ObtenerColumnasTabla(cn, tabla);
            // Key columns the table lacks are left out. The check then runs only on those that
            // remain.
            var clavesReales = clave.Where(columnas.ContainsKey).ToList();
            if (clavesReales.Count == 0)
            {
                resultado.Avisos.Add($"{tabla}: no se ha podido añadir nada porque esta base de "
                                   + "datos no tiene sus campos clave.");
                return;
            }

            // Lo que ya hay en la tabla (solo la clave, una sola vez por cada fila).
            var clavesExistentes = ClavesQueYaEstan(cn, tabla, clavesReales);

            var insertadas = 0;
            foreach (var fila in filas())
            {
                var valorClave = ClaveDeLaFila(fila, clavesReales);
                if (clavesExistentes.Contains(valorClave)) continue;

                if (InsertarFila(cn, tabla, columnas, fila))
                {
                    insertadas++;
                }
            }
            // Unlike Sembrar, a shared table only gets recorded when something was actually added.
            // So the zero-row warning in Resumen only ever applies to owned tables.
            if (insertadas > 0) resultado.Anadidas.Add($"{tabla} ({insertadas})");
        }
        catch (Exception ex)
        {
            resultado.Errores.Add($"{tabla}: " + DbEngineHelper.ExtraerDetalleError(ex));
        }
    }

    /// <summary>Los valores de la clave que ya existen en la tabla compartida, normalizados (trim + mayúsculas).</summary>
    private static HashSet<string> ClavesQueYaEstan(DbConnection cn, string tabla, List<string> clavesReales)
    {
        // Keys are compared after trim and upper case, and joined with "|" when there is more than
        // one column. For example, " b " in the table and "B" in the row both become "B", so the
        // row is not inserted.
        var resultado = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT " + string.Join(", ",
            clavesReales.Select(DbEngineHelper.Comillas)) + " FROM " + DbEngineHelper.Comillas(tabla);
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            var partes = new List<string>(clavesReales.Count);
            for (var i = 0; i < clavesReales.Count; i++)
            {
                // A NULL in the table becomes "". It then matches a row that leaves that key empty
                // or does not carry the column.
                partes.Add(Normalizar(rd.IsDBNull(i) ? null : rd.GetValue(i)));
            }
            resultado.Add(string.Join("|", partes));   // clave compuesta: una por fila
        }
        return resultado;
    }

    private static string ClaveDeLaFila(List<(string Columna, object? Valor)> fila, List<string> clavesReales)
    {
        var partes = new List<string>(clavesReales.Count);
        foreach (var col in clavesReales)
        {
            // If the row lacks the key column, the default tuple gives a null value, which
            // normalises to "".
            var (_, valor) = fila.FirstOrDefault(f => string.Equals(f.Columna, col, StringComparison.OrdinalIgnoreCase));
            partes.Add(Normalizar(valor));
        }
        return string.Join("|", partes);
    }

    /// <summary>
    /// The invariant culture keeps numeric keys formatted the same way whatever the machine's
    /// culture is.
    /// </summary>
    private static string Normalizar(object? valor) =>
        (Convert.ToString(valor, CultureInfo.InvariantCulture) ?? "").Trim().ToUpperInvariant();

    /// <summary>
    /// INSERT con solo las columnas reales (en el orden de la fila) y parámetros.
    /// Devuelve false si no había nada que insertar.
    /// </summary>
    private static bool InsertarFila(DbConnection cn, string tabla,
        Dictionary<string, int> columnas, List<(string Columna, object? Valor)> fila)
    {
        var cols = new List<string>();
        var valores = new List<object?>();
        foreach (var (columna, valor) in fila)
        {
            // Columns the table does not have are dropped without a word. The INSERT keeps the
            // row's order, not the table's.
            if (!columnas.ContainsKey(columna)) continue;
            cols.Add(DbEngineHelper.Comillas(columna));
            valores.Add(valor);
        }
        // If none of the row's columns exist, nothing is inserted and the row is not counted.
        if (cols.Count == 0) return false;

        // Placeholders are numbered from 1, and the parameters below use the same numbers with i +
        // 1. For 3 columns that is Placeholder(1..3) and NombreParametro(1..3), so both sides have
        // to stay aligned.
        var posParams = string.Join(", ", Enumerable.Range(1, cols.Count).Select(DbEngineHelper.Placeholder));
        using var insert = cn.CreateCommand();
        insert.CommandText = $"INSERT INTO {DbEngineHelper.Comillas(tabla)} ({string.Join(", ", cols)}) VALUES ({posParams})";
        for (var i = 0; i < valores.Count; i++)
            DbEngineHelper.AgregarParametro(insert, DbEngineHelper.NombreParametro(i + 1), valores[i]);
        insert.ExecuteNonQuery();
        return true;
    }
}
