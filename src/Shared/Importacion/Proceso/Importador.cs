using System.Globalization;
using SolvaDor.Shared.Importacion.Destinos;
using SolvaDor.Shared.Importacion.Normalizacion;

namespace SolvaDor.Shared.Importacion.Proceso;

/// <summary>
/// Imports a reviewed preview into the database in one transaction per call, and can undo a stored
/// batch. Keeps the current batch id in a field, so one instance must not run two imports at once.
/// </summary>
public sealed class Importador
{
    public const string TablaCodigosPostales = "CodigosPostales";
    public const string TablaStocks = "Stocks";
    public const string TablaMovimientos = "Movimientos";

    private readonly IContextoImportacion _contexto;
    private readonly IEscritorImportacion _escritor;
    private readonly IGeneradorCodigos _generador;
    private readonly IRegistroLotes? _lotes;

    public Importador(IContextoImportacion contexto, IEscritorImportacion escritor,
        IGeneradorCodigos? generador = null, IRegistroLotes? lotes = null)
    {
        _lotes = lotes;
        _contexto = contexto;
        _escritor = escritor;
        _generador = generador ?? new GeneradorCodigosDeSolvaDor();
    }

    /// <summary>
    /// Vuelca en la base de datos lo de la vista previa. Todo va dentro de una transacción:
    /// o entra la remesa entera, o no entra nada. Las filas que venían en rojo no se tocan.
    /// </summary>
    public ResultadoImportacion Importar(VistaPrevia vista)
    {
        var resultado = new ResultadoImportacion();
        if (vista.ProblemasGenerales.Any(ProblemaDeLaImportacion.EsGrave))
        {
            resultado.Error = string.Join(" ", vista.ProblemasGenerales.Where(ProblemaDeLaImportacion.EsGrave));
            return resultado;
        }

        // Todo lo que entra en esta importación se anota en el mismo lote, para poder deshacerlo.
        _idLote = $"{DateTime.Now:yyyyMMddHHmmss}{Guid.NewGuid().ToString("N")[..6]}";
        List<CambioLote> cambios = [];
        try
        {
            _escritor.EnTransaccion(ops =>
            {
                // Cada inserción se apunta al pasar por aquí. Un error a mitad revierte la
                // transacción entera, y entonces el lote no se guarda: no hay nada que deshacer.
                var apuntado = new OperacionesRegistradas(ops);
                if (vista.Destino.PorGrupos)
                    EjecutarAsientos(vista, apuntado, resultado);
                else if (vista.Destino.Modo == ModoDestino.Recibos)
                    EjecutarRecibos(vista, apuntado, resultado);
                else
                    Ejecutar(vista, apuntado, resultado);
                // Copied out only after every write has been made. If the lambda throws, it stays
                // empty and no batch is stored.
                cambios = apuntado.Cambios;
            });
        }
        catch (Exception e)
        {
            // On failure a fresh result replaces the partial one, because rows counted as created
            // or updated were rolled back. Only the red rows stay listed as rejected.
            var fallido = new ResultadoImportacion { Error = e.Message };
            fallido.Rechazadas.AddRange(vista.Filas.Where(f => f.Estado == EstadoFila.Rojo)
                .Select(f => new FilaResultado(f.FilaExcel, null, f.ResumenAvisos(NivelAviso.Error))));
            return fallido;
        }

        // El lote se guarda después de confirmarse la transacción. Si falla, la importación
        // ha entrado pero no se podrá deshacer, y se dice.
        if (_lotes is not null && cambios.Count > 0)
        {
            var lote = new LoteImportacion
            {
                Id = _idLote, Fecha = DateTime.Now, Usuario = vista.Opciones.Usuario,
                Fichero = vista.Opciones.Fichero, Destino = vista.Destino.Nombre,
                Resumen = resultado.Resumen(), Cambios = cambios,
            };
            try
            {
                _lotes.Guardar(lote);
                resultado.Lote = lote.Id;
            }
            catch (Exception e)
            {
                resultado.AvisoLote = "La importación ha entrado, pero no se ha podido guardar para deshacerla: " + e.Message;
            }
        }
        return resultado;
    }

    // El identificador del lote de la importación en curso.
    private string _idLote = string.Empty;

    private void Ejecutar(VistaPrevia vista, IOperacionesImportacion ops, ResultadoImportacion resultado)
    {
        var destino = vista.Destino;
        var opciones = vista.Opciones;

        // Las columnas que existen en cada tabla: lo que no exista no se escribe.
        var columnasFicha = _contexto.ColumnasDe(destino.TablaFicha);
        var columnasDirecciones = _contexto.ColumnasDe("Direcciones");
        var columnasCuentas = _contexto.ColumnasDe("CuentasBanc");

        // Stocks y Movimientos solo hacen falta si el destino trae campos de stock.
        var tieneStock = destino.Campos.Any(c => c.Tabla == TablaCampo.Stock);
        var columnasStock = tieneStock ? _contexto.ColumnasDe(TablaStocks) : null;
        var columnasMovimientos = tieneStock ? _contexto.ColumnasDe(TablaMovimientos) : null;
        // El almacén: el indicado en las opciones o, si no hay ninguno, el de por defecto.
        var almacen = string.IsNullOrWhiteSpace(opciones.Almacen) ? _contexto.AlmacenPorDefecto : opciones.Almacen.Trim();
        // Codes are planned with the same skip rules as the loop below, so the code shown in the
        // preview is the one that gets written. codigos only has entries for rows that create a
        // new record.
        var codigos = PlanificarCodigos(vista);
        var codigosPostales = new HashSet<string>();
        var propiosCreados = new Dictionary<string, Dictionary<string, string>>();
        var propiosUsados = new Dictionary<string, List<string>>();

        foreach (var fila in vista.Filas)
        {
            // Lo rojo y lo que se salta no entran, y se cuentan aparte.
            if (fila.Estado == EstadoFila.Rojo)
            {
                resultado.Rechazadas.Add(new FilaResultado(fila.FilaExcel, null,
                    fila.ResumenAvisos(NivelAviso.Error)));
                continue;
            }
            var motivoSalto = MotivoParaSaltar(fila, destino, opciones);
            if (motivoSalto is not null)
            {
                // Si la fila repite a otra del fichero no hay código; si es un duplicado,
                // el código de la ficha que ya existe.
                resultado.Saltadas.Add(new FilaResultado(fila.FilaExcel,
                    fila.RepiteFila is not null ? null : fila.Duplicado?.Codigo, motivoSalto));
                continue;
            }
            var dup = fila.Duplicado;

            // El código postal, si era nuevo: antes que la ficha, que lo usa.
            if (fila.CodigoPostalNuevo is (string cp, string ciudad) && codigosPostales.Add(cp))
            {
                ops.Insertar(TablaCodigosPostales, new Dictionary<string, object?>
                {
                    ["CodPais"] = _contexto.CodigoPaisEspana, ["CodPostal"] = cp,
                    ["Ciudad"] = ciudad.Length > 60 ? ciudad[..60] : ciudad,
                    ["CodProvincia"] = cp[..2],
                });
                resultado.CodigosPostalesCreados.Add(cp + " " + ciudad);
            }

            var ficha = ValoresDeTabla(fila, destino, TablaCampo.Ficha, columnasFicha);
            var direccion = ValoresDeTabla(fila, destino, TablaCampo.Direccion, columnasDirecciones);
            var cuenta = ValoresDeTabla(fila, destino, TablaCampo.CuentaBancaria, columnasCuentas);

            // Sin IBAN no hay cuenta bancaria que dar de alta.
            if (!cuenta.ContainsKey("IBAN")) cuenta.Clear();

            // Los valores de stock, solo cuando el destino trae campos de stock.
            var valoresStock = tieneStock
                ? ValoresDeTabla(fila, destino, TablaCampo.Stock, columnasStock)
                : new Dictionary<string, object?>();

            // Los códigos propios (familias, subfamilias…) se resuelven o se dan de alta aquí.
            ResolverCodigosPropios(fila, destino, ficha, ops, propiosCreados, propiosUsados, resultado);
            // The code column is dropped from the Excel values. The code comes from the plan or
            // from the existing duplicate, and Crear sets it again afterwards.
            ficha.Remove(destino.ColumnaCodigo);

            // With CompletarVacios or ActualizarAvisandoDeCambios, a duplicate updates the
            // existing record. With any other policy that reaches here, a new record is created
            // under a planned code.
            var soloVacios = dup is not null && opciones.Duplicados is PoliticaDuplicados.CompletarVacios or PoliticaDuplicados.ActualizarAvisandoDeCambios;
            // Las filas que completan o actualizan una ficha existente llevan su código;
            // las demás, el planificado.
            var codigo = dup is not null && soloVacios ? dup.Codigo : codigos[fila.FilaExcel];

            if (dup is not null && soloVacios)
                Actualizar(fila, dup, destino, opciones, ficha, direccion, cuenta, ops, columnasFicha, columnasCuentas, resultado);
            else
                Crear(fila, destino, opciones, ficha, direccion, cuenta, ops, columnasFicha, columnasCuentas, codigo, resultado);

            if (valoresStock.Count > 0)
            {
                // Only CompletarVacios limits stock to empty or zero values.
                // ActualizarAvisandoDeCambios overwrites stock values just as a new row would.
                var texto = GuardarStock(ops, codigo, almacen, valoresStock, dup is not null && opciones.Duplicados == PoliticaDuplicados.CompletarVacios,
                    columnasStock, columnasMovimientos, opciones.Fichero);
                if (texto is not null)
                {
                    // El stock se añade al detalle de la fila que ha creado o actualizado el artículo.
                    var grupo = soloVacios ? resultado.Actualizadas : resultado.Creadas;
                    var i = grupo.FindLastIndex(r => r.FilaExcel == fila.FilaExcel);
                    if (i >= 0)
                        grupo[i] = grupo[i] with { Detalle = grupo[i].Detalle + texto };
                    else if (soloVacios)
                    {
                        // Solo ha cambiado el stock: la fila deja de contar como saltada.
                        resultado.Saltadas.RemoveAll(r => r.FilaExcel == fila.FilaExcel);
                        resultado.Actualizadas.Add(new FilaResultado(fila.FilaExcel, codigo, texto.Trim()));
                    }
                }
            }
        }

        // Lo hecho queda anotado en la bitácora de la aplicación.
        var concepto = $"Importación desde Excel ({opciones.Fichero}) a {destino.Nombre}: {resultado.Resumen()}";
        ops.AnotarBitacora(opciones.Usuario, concepto);
    }

    /// <summary>
    /// Una ficha nueva: los valores por defecto del programa, sin pisar lo que trae el Excel.
    /// </summary>
    private void Crear(
        FilaVistaPrevia fila, DefinicionDestino destino, OpcionesImportacion opciones,
        Dictionary<string, object?> ficha, Dictionary<string, object?> direccion, Dictionary<string, object?> cuenta,
        IOperacionesImportacion ops, IReadOnlySet<string>? columnasFicha, IReadOnlySet<string>? columnasCuenta, string codigo, ResultadoImportacion resultado)
    {
        var porDefecto = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (var (columna, valor) in _contexto.ValoresPorDefectoFicha(opciones.Tipo))
            if (Existe(columnasFicha, columna)) porDefecto[columna] = valor;
        // Excel values are applied after the defaults, so they override them. Defaults are limited
        // to columns that exist; the Excel values were already filtered by ValoresDeTabla.
        foreach (var (columna, valor) in ficha) porDefecto[columna] = valor;

        porDefecto[destino.ColumnaCodigo] = codigo;

        // Las subcuentas de los grupos 6 y 7 son de explotación.
        if (opciones.Tipo == TipoTercero.Subcuenta && columnasFicha is not null && columnasFicha.Contains("CuentaExplotacion")
            && Valor(porDefecto, "CuentaExplotacion") is null)
            porDefecto["CuentaExplotacion"] = codigo.StartsWith('6') || codigo.StartsWith('7');

        // A record imported as already deregistered ("1") with no deregistration date gets today's
        // date.
        if (Texto(Valor(porDefecto, "DadoDeBaja")) == "1" && columnasFicha is not null && columnasFicha.Contains("FechaBaja")
            && Valor(porDefecto, "FechaBaja") is null)
            porDefecto["FechaBaja"] = DateTime.Today;

        var trajoDireccion = direccion.Count > 0;
        // The record points to the first address and first bank account codes, which are inserted
        // right after it with the same codes.
        if (trajoDireccion && Existe(columnasFicha, "CodDireccion")) porDefecto["CodDireccion"] = _contexto.CodigoPrimeraDireccion;
        var trajoCuenta = cuenta.Count > 0;
        if (trajoCuenta && Existe(columnasFicha, "CodCuentaBancaria")) porDefecto["CodCuentaBancaria"] = _contexto.CodigoPrimeraCuentaBancaria;

        ops.Insertar(destino.TablaFicha, porDefecto);

        if (trajoDireccion)
        {
            // Addresses are keyed by CodCliente for every kind of record, including suppliers, as
            // the Usos table also shows.
            var fila2 = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
            {
                ["CodCliente"] = codigo, ["CodDireccion"] = _contexto.CodigoPrimeraDireccion,
            };
            foreach (var (columna, valor) in direccion) fila2[columna] = valor;
            if (!fila2.ContainsKey("CodPais")) fila2["CodPais"] = _contexto.CodigoPaisEspana;
            ops.Insertar("Direcciones", fila2);
        }

        if (trajoCuenta)
            InsertarCuenta(ops, codigo, _contexto.CodigoPrimeraCuentaBancaria, cuenta, columnasCuenta);

        var partes = new[] { trajoDireccion ? "dirección" : null, trajoCuenta ? "cuenta bancaria" : null }
            .Where(x => x is not null);
        resultado.Creadas.Add(new FilaResultado(fila.FilaExcel, codigo,
            fila.Valor("Nombre") + (partes.Any() ? "   (+ " + string.Join(", ", partes) + ")" : string.Empty)));
    }

    /// <summary>
    /// Completa una ficha ya existente: solo los datos que le falten, salvo que la
    /// persona haya pedido actualizarlos. Una ficha nunca se borra.
    /// </summary>
    private void Actualizar(
        FilaVistaPrevia fila, PosibleDuplicado dup, DefinicionDestino destino, OpcionesImportacion opciones,
        Dictionary<string, object?> ficha, Dictionary<string, object?> direccion, Dictionary<string, object?> cuenta,
        IOperacionesImportacion ops, IReadOnlySet<string>? columnasFicha, IReadOnlySet<string>? columnasCuenta, ResultadoImportacion resultado)
    {
        var clave = new Dictionary<string, object?> { [destino.ColumnaCodigo] = dup.Codigo };
        var actual = ops.Leer(destino.TablaFicha, clave);
        // The duplicate was found while building the preview. If it has been deleted since, the
        // row is skipped rather than recreated.
        if (actual is null) { resultado.Saltadas.Add(new FilaResultado(fila.FilaExcel, dup.Codigo, "la ficha " + dup.Codigo + " ya no existe")); return; }

        var soloVacios = opciones.Duplicados == PoliticaDuplicados.CompletarVacios;
        var cambios = Cambios(actual, ficha, soloVacios);
        var codDireccion = Texto(Valor(actual, "CodDireccion"));
        var cambiados = new List<string>(cambios.Keys);

        if (direccion.Count > 0)
        {
            // An empty CodDireccion means the record has no address. The first address code is
            // used, and an address row is only inserted if none exists under that code.
            if (codDireccion.Length == 0)
            {
                // La ficha no tenía dirección ninguna: se le da la primera.
                codDireccion = _contexto.CodigoPrimeraDireccion;
                var clave2 = new Dictionary<string, object?> { ["CodCliente"] = dup.Codigo, ["CodDireccion"] = codDireccion };
                if (ops.Leer("Direcciones", clave2) is null)
                {
                    var fila2 = new Dictionary<string, object?>(clave2, StringComparer.OrdinalIgnoreCase);
                    foreach (var (columna, valor) in direccion) fila2[columna] = valor;
                    if (!fila2.ContainsKey("CodPais")) fila2["CodPais"] = _contexto.CodigoPaisEspana;
                    ops.Insertar("Direcciones", fila2);
                    cambiados.Add("dirección");
                }

                // The record is pointed at the address even when the address row already existed.
                if (Existe(columnasFicha, "CodDireccion")) cambios["CodDireccion"] = codDireccion;
            }
            else
            {
                // Ya tenía dirección: se completa o se actualiza la que marca la ficha.
                var clave2 = new Dictionary<string, object?> { ["CodCliente"] = dup.Codigo, ["CodDireccion"] = codDireccion };
                var actual2 = ops.Leer("Direcciones", clave2);
                if (actual2 is not null)
                {
                    var c2 = Cambios(actual2, direccion, soloVacios);
                    if (c2.Count > 0) { ops.Actualizar("Direcciones", clave2, c2); cambiados.AddRange(c2.Keys.Select(k => "dirección." + k)); }
                }
            }
        }

        if (cuenta.Count > 0)
            ActualizarCuenta(dup.Codigo, actual, cuenta, soloVacios, ops, columnasFicha, columnasCuenta, cambios, cambiados);

        if (cambios.Count > 0)
            ops.Actualizar(destino.TablaFicha, clave, cambios);

        if (cambiados.Count == 0)
            resultado.Saltadas.Add(new FilaResultado(fila.FilaExcel, dup.Codigo, "ya tenía todos los datos"));
        else
            resultado.Actualizadas.Add(new FilaResultado(fila.FilaExcel, dup.Codigo, string.Join(", ", cambiados)));
    }

    /// <summary>
    /// Guarda el stock de un artículo en un almacén. Si la fila no existe se crea; si ya
    /// existía, se cambian sus valores (solo los vacíos o a cero si se ha pedido completar
    /// vacíos). Si el stock actual cambia, se anota un movimiento de regularización por la
    /// diferencia. Devuelve el texto que se añade al detalle de la fila, o null si no cambia nada.
    /// </summary>
    private string? GuardarStock(IOperacionesImportacion ops, string articulo, string almacen,
        Dictionary<string, object?> stock, bool soloVacios,
        IReadOnlySet<string>? columnasStock, IReadOnlySet<string>? columnasMov, string fichero)
    {
        var claveStock = new Dictionary<string, object?> { ["CodAlmacen"] = almacen, ["CodArticulo"] = articulo };
        var actual = ops.Leer(TablaStocks, claveStock);
        // Without an existing stock row, or when the stock cannot be read, the previous stock
        // counts as 0. The first adjustment movement then equals the imported quantity.
        var anterior = Decimal(actual is null ? null : Valor(actual, "StockActual"));

        Dictionary<string, object?> cambios;
        if (actual is null)
        {
            var creado = new Dictionary<string, object?>(claveStock, StringComparer.OrdinalIgnoreCase);
            foreach (var (columna, valor) in stock) creado[columna] = valor;
            // Las columnas numéricas que no trae el Excel, a cero.
            foreach (var columna in new[] { "StockActual", "PrevisionCompras", "PrevisionVentas" })
                if (!creado.ContainsKey(columna) && Existe(columnasStock, columna) && columnasStock is not null) creado[columna] = "0";
            ops.Insertar(TablaStocks, creado);
            cambios = new Dictionary<string, object?>(stock, StringComparer.OrdinalIgnoreCase);
        }
        else
        {
            cambios = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            foreach (var (columna, valor) in stock)
            {
                var antes = Texto(Valor(actual, columna));
                // Un valor a cero cuenta como vacío.
                var cero = antes.Length == 0 || (decimal.TryParse(antes,
                            System.Globalization.NumberStyles.Number, CultureInfo.InvariantCulture, out var cerificar) && cerificar == 0);
                // Under CompletarVacios, only values that are empty or numerically zero, such as
                // "0.00", can be replaced.
                if (soloVacios && !cero) continue;
                if (antes != Texto(valor)) cambios[columna] = valor;
            }
            if (cambios.Count == 0) return null;
            ops.Actualizar(TablaStocks, claveStock, cambios);
        }

        // Si el stock actual ha cambiado, un movimiento de regularización por la diferencia.
        if (cambios.TryGetValue("StockActual", out var total) && Existe(columnasMov, "Cantidad"))
        {
            // The adjustment movement records the difference. For example, previous stock 10 and
            // imported 7 give a movement of -3. No movement is written when the difference is zero
            // or the movements table has no Cantidad column.
            var diferencia = Decimal(total) - anterior;
            if (diferencia != 0)
            {
                var movimiento = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
                {
                    ["CodArticulo"] = articulo, ["CodAlmacen"] = almacen,
                    ["Cantidad"] = diferencia.ToString(CultureInfo.InvariantCulture),
                };

                void Poner(string columna, object? valor)
                {
                    if (Existe(columnasMov, columna)) movimiento[columna] = valor;
                }

                // Fractions of a second are cut off the movement time, leaving whole seconds.
                var fechaMov = DateTime.Now; fechaMov = fechaMov.AddTicks(-(fechaMov.Ticks % TimeSpan.TicksPerSecond));
                Poner("Fecha", fechaMov);
                Poner("CampoStock", "StockActual");
                // The batch id is added to the movement's origin text so the movement can be
                // traced to this import.
                var nLote = _idLote.Length > 0 ? " · lote " + _idLote : string.Empty;
                // El nombre del fichero, como mucho 46 caracteres: con el texto y el lote, el origen cabe en sus 100.
                var origen = fichero.Length > 46 ? fichero[..46] : fichero;
                Poner("Origen", "Importación desde Excel" + (origen.Length > 0 ? " (" + origen + ")" : string.Empty) + nLote);
                Poner("TipoDocumento", "Regularización");
                ops.Insertar(TablaMovimientos, movimiento);
            }
        }

        return "   (+ stock en almacén " + almacen + (cambios.TryGetValue("StockActual", out var t) ? ": " + Texto(t) : string.Empty) + ")";
    }

    /// <summary>El valor como decimal, o cero si no se puede leer.</summary>
    private static decimal Decimal(object? v)
    {
        var estilo = System.Globalization.NumberStyles.AllowLeadingWhite | System.Globalization.NumberStyles.AllowTrailingWhite
            | System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowTrailingSign
            | System.Globalization.NumberStyles.AllowDecimalPoint | System.Globalization.NumberStyles.AllowThousands | System.Globalization.NumberStyles.AllowExponent;
        return decimal.TryParse(Texto(v), estilo, CultureInfo.InvariantCulture, out var n) ? n : 0;
    }

    // --- Códigos -------------------------------------------------------------

    /// <summary>
    /// Los códigos que tomará cada fila que entra, decididos de antemano y en una sola
    /// pasada, para que lo que se muestra y lo que se escribe sean la misma cosa.
    /// </summary>
    public IReadOnlyDictionary<int, string> PlanificarCodigos(VistaPrevia vista)
    {
        if (vista.Destino.PorGrupos) return PlanificarAsientos(vista);
        if (vista.Destino.Modo == ModoDestino.Recibos)
            return vista.Filas.Where(f => f.Estado != EstadoFila.Rojo && MotivoParaSaltar(f, vista.Destino, vista.Opciones) is null)
                .ToDictionary(f => f.FilaExcel, f => f.Valor("NumFactura") + "/" + f.Valor("NumRecibo"));

        var opciones = vista.Opciones;
        var existentes = _contexto.Existentes(vista.Destino).Select(e => e.Codigo).ToList();
        var usados = new HashSet<string>(existentes, StringComparer.OrdinalIgnoreCase);
        var prefijo = _contexto.PrefijoCodigo(opciones.Tipo);
        var longitud = _contexto.LongitudCodigos;

        // With a starting code, the series continues from the last code assigned, skipping codes
        // already used. Without one, the generator works from every existing code plus the codes
        // already planned in this run.
        string? siguienteEnSerie = string.IsNullOrWhiteSpace(opciones.CodigoInicial) ? null : opciones.CodigoInicial.Trim();
        var planificados = new Dictionary<int, string>();
        foreach (var fila in vista.Filas)
        {
            if (fila.Estado == EstadoFila.Rojo || MotivoParaSaltar(fila, vista.Destino, opciones) is not null) continue;
            // Duplicates only take a new code under CrearIgualmente. Under other policies they
            // update the existing record or are skipped.
            if (fila.Duplicado is not null && opciones.Duplicados != PoliticaDuplicados.CrearIgualmente) continue;
            // A code given in the Excel is used as it is, without checking whether it is free.
            var codigo = fila.Valor("Codigo");
            if (codigo.Length == 0)
            {
                if (siguienteEnSerie is not null)
                {
                    codigo = PrimeroLibreDesde(siguienteEnSerie, usados);
                    siguienteEnSerie = codigo;
                }
                else codigo = _generador.Siguiente(existentes, prefijo, longitud);
            }
            existentes.Add(codigo);
            usados.Add(codigo);
            planificados[fila.FilaExcel] = codigo;
        }
        return planificados;
    }

    /// <summary>
    /// Por qué una fila no entra, si es que no entra. La misma para planificar los códigos
    /// y para escribir, de modo que lo que se cuenta y lo que se guarda coincida.
    /// </summary>
    public static string? MotivoParaSaltar(FilaVistaPrevia fila, DefinicionDestino destino, OpcionesImportacion opciones)
    {
        // Journal entries are judged by group: a duplicate entry is skipped unless CrearIgualmente
        // is chosen.
        if (destino.PorGrupos)
            return fila.Duplicado is null || opciones.Duplicados == PoliticaDuplicados.CrearIgualmente
                ? null : fila.Duplicado.Motivo;

        if (destino.Modo == ModoDestino.Recibos)
        {
            if (fila.RepiteFila is { } repite)
                return $"repite la fila {repite}";
            // A likely, not certain, duplicate receipt is only created under CrearIgualmente. A
            // certain duplicate is always skipped.
            return fila.Duplicado is null || (!fila.Duplicado.Seguro && opciones.Duplicados == PoliticaDuplicados.CrearIgualmente)
                ? null : fila.Duplicado.Motivo;
        }

        // A row that repeats an earlier row of the file is skipped under Saltar, or whenever the
        // code is required, since both rows would need the same code.
        if (fila.RepiteFila is { } repiteFila && (opciones.Duplicados == PoliticaDuplicados.Saltar || destino.CodigoObligatorio))
            return $"repite la fila {repiteFila}";

        if (fila.Duplicado is { } d
            && (opciones.Duplicados == PoliticaDuplicados.Saltar
                || (destino.CodigoObligatorio && opciones.Duplicados == PoliticaDuplicados.CrearIgualmente)))
            return opciones.Duplicados == PoliticaDuplicados.CrearIgualmente && destino.CodigoObligatorio
                ? d.Motivo + ": no se puede crear otro con el mismo código"
                : d.Motivo;
        return null;
    }

    /// <summary>El primer código libre desde el escrito, manteniendo los ceros.</summary>
    public static string PrimeroLibreDesde(string desde, ISet<string> usados)
    {
        // A non-numeric or empty code is never incremented. It is either free or the import fails.
        if (!desde.All(char.IsDigit) || desde.Length == 0)
        {
            // Un código que no es numérico se usa tal cual, si está libre.
            if (!usados.Contains(desde)) return desde;
            throw new InvalidOperationException("El código " + desde + " ya existe.");
        }

        var valor = System.Numerics.BigInteger.Parse(desde, CultureInfo.InvariantCulture);
        while (true)
        {
            // Leading zeros are kept. For example, from "0098" with 0098 and 0099 in use, the
            // result is "0100". Running past the width, as after "9999", throws instead of
            // producing a longer code.
            var codigo = valor.ToString(CultureInfo.InvariantCulture).PadLeft(desde.Length, '0');
            if (codigo.Length > desde.Length)
                throw new InvalidOperationException(
                    $"No quedan códigos libres de {desde.Length} cifras a partir de {desde}.");
            if (!usados.Contains(codigo)) return codigo;
            valor += 1;
        }
    }

    /// <summary>
    /// El código siguiente que se ofrece antes de importar: el mayor de los numéricos que ya
    /// hay con ese prefijo y esa longitud exacta, más uno, con ceros a la izquierda; si no hay
    /// ninguno, el primero de la serie.
    /// </summary>
    public static string ProponerCodigoInicial(IEnumerable<string> existentes, string prefijo, int longitud)
    {
        System.Numerics.BigInteger? mayor = null;
        foreach (var c in existentes.Select(x => x.Trim()))
        {
            if (c.Length != longitud || !c.StartsWith(prefijo, StringComparison.Ordinal)) continue;
            if (!c.All(char.IsDigit)) continue;
            var v = System.Numerics.BigInteger.Parse(c, CultureInfo.InvariantCulture);
            if (mayor is null || v > mayor) mayor = v;
        }
        // With no existing codes, the first one is the prefix plus 1 padded to the remaining
        // width. For example, prefix "43" and length 8 give "43000001".
        if (mayor is null) return prefijo + "1".PadLeft(Math.Max(1, longitud - prefijo.Length), '0');
        var siguiente = mayor.Value + 1;
        // The prefix is included in the number that is incremented. For example, the largest
        // "43000123" gives "43000124".
        return siguiente.ToString(CultureInfo.InvariantCulture).PadLeft(longitud, '0');
    }

    /// <summary>
    /// CodCuenta, o Cuenta en las bases de datos donde la columna se llama así.
    /// Se pregunta a la base de datos, no se supone.
    /// </summary>
    private static string ColumnaCodCuenta(IReadOnlySet<string>? columnas) =>
        columnas is not null && !Existe(columnas, "CodCuenta") && Existe(columnas, "Cuenta") ? "Cuenta" : "CodCuenta";

    private static void InsertarCuenta(IOperacionesImportacion ops, string propietario,
        string codCuenta, Dictionary<string, object?> cuenta, IReadOnlySet<string>? columnas)
    {
        var fila = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
        {
            ["CodCliente"] = propietario, [ColumnaCodCuenta(columnas)] = codCuenta,
        };
        foreach (var (columna, valor) in cuenta) fila[columna] = valor;
        // A newly inserted bank account is marked active when the column exists, overriding any
        // value from the Excel.
        if (Existe(columnas, "Activa") && columnas is not null) fila["Activa"] = true;
        ops.Insertar("CuentasBanc", fila);
    }

    /// <summary>
    /// Completa también la cuenta bancaria de la ficha: la que marca la ficha, o la
    /// primera libre si no marca ninguna.
    /// </summary>
    private void ActualizarCuenta(string propietario, IReadOnlyDictionary<string, object?> fichaActual,
        Dictionary<string, object?> cuenta, bool soloVacios, IOperacionesImportacion ops, IReadOnlySet<string>? columnasFicha, IReadOnlySet<string>? columnasCuenta, Dictionary<string, object?> cambiosFicha, List<string> cambiados)
    {
        var cc = ColumnaCodCuenta(columnasCuenta);
        var codActual = Texto(Valor(fichaActual, "CodCuentaBancaria"));
        var iban = Texto(cuenta.GetValueOrDefault("IBAN"));

        if (codActual.Length > 0)
        {
            var clave = new Dictionary<string, object?> { ["CodCliente"] = propietario, [cc] = codActual };
            var actual2 = ops.Leer("CuentasBanc", clave);
            if (actual2 is null)
            {
                // La cuenta que marca la ficha no existe: se da de alta.
                InsertarCuenta(ops, propietario, codActual, cuenta, columnasCuenta);
                cambiados.Add("cuenta bancaria");
                return;
            }
            var c = Cambios(actual2, cuenta, soloVacios);
            if (c.Count > 0) { ops.Actualizar("CuentasBanc", clave, c); cambiados.AddRange(c.Keys.Select(k => "cuenta." + k)); }
            return;
        }

        // Sin cuenta marcada: la primera libre desde el código de la primera cuenta,
        // o la que ya tenga el mismo IBAN.
        var inicioCli = int.TryParse(_contexto.CodigoPrimeraCuentaBancaria, out var n) ? n : 1;
        for (var i = inicioCli; i < inicioCli + 99; i++)
        {
            var codigo = i.ToString(CultureInfo.InvariantCulture);
            var clave = new Dictionary<string, object?> { ["CodCliente"] = propietario, [cc] = codigo };
            var existente = ops.Leer("CuentasBanc", clave);
            if (existente is not null && !string.Equals(Texto(Valor(existente, "IBAN")).Replace(" ", ""), iban, StringComparison.OrdinalIgnoreCase))
                continue;

            if (existente is null)
                InsertarCuenta(ops, propietario, codigo, cuenta, columnasCuenta);

            if (Existe(columnasFicha, "CodCuentaBancaria")) cambiosFicha["CodCuentaBancaria"] = codigo;
            cambiados.Add("cuenta bancaria");
            return;
        }
    }

    /// <summary>Lo que el Excel trae distinto de la fila actual: solo lo que falta, o todo si no se pide completar vacíos.</summary>
    private static Dictionary<string, object?> Cambios(IReadOnlyDictionary<string, object?> actual, Dictionary<string, object?> nuevos, bool soloVacios)
    {
        var cambios = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (var (columna, valor) in nuevos)
        {
            var antes = Texto(Valor(actual, columna));
            // Under soloVacios, any non-blank current value is kept. Unlike stock values, a
            // current "0" counts as filled.
            if (soloVacios && antes.Length > 0) continue;
            if (antes != Texto(valor)) cambios[columna] = valor;
        }
        return cambios;
    }

    /// <summary>
    /// Los valores de la fila del Excel que van a una tabla concreta, solo en las columnas
    /// que existen. Las copias de un campo en otra columna se recortan a su largo.
    /// </summary>
    private static Dictionary<string, object?> ValoresDeTabla(FilaVistaPrevia fila, DefinicionDestino destino, TablaCampo tabla, IReadOnlySet<string>? columnasExistentes)
    {
        var valores = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (var campo in destino.Campos)
        {
            var texto = fila.Valor(campo.Clave);
            if (texto.Length == 0) continue;

            if (campo.Tabla == tabla && Existe(columnasExistentes, campo.Columna))
                valores[campo.Columna] = texto;

            // A value copied to another column never replaces a value mapped directly to that
            // column, and it is cut to the copy's maximum length.
            if (campo.CopiaEn is (var tablaCopia, var columnaCopia, var largo)
                && tablaCopia == tabla && Existe(columnasExistentes, columnaCopia)
                && !valores.ContainsKey(columnaCopia))
                valores[columnaCopia] = largo is { } n && texto.Length > n ? texto[..n] : texto;
        }
        return valores;
    }

    // --- Códigos propios (familias, subfamilias…) ---------------------------

    /// <summary>
    /// Para cada columna que es código propio (Familia, SubFamilia…):
    /// 
    /// - Si el Excel trae un código que ya existe en la tabla, se respeta tal cual.
    /// - Si existe la descripción con otro código, se reutiliza ese código.
    /// - Si no, se da de alta en la tabla maestra con el código siguiente.
    /// </summary>
    private void ResolverCodigosPropios(FilaVistaPrevia fila, DefinicionDestino destino, Dictionary<string, object?> ficha, IOperacionesImportacion ops,
        Dictionary<string, Dictionary<string, string>> propios,
        Dictionary<string, List<string>> usados, ResultadoImportacion resultado)
    {
        foreach (var campo in destino.Campos.Where(c => c.Tipo == TipoCampo.CodigoPropio))
        {
            if (!ficha.TryGetValue(campo.Columna, out var valor) || valor is not string texto)
                continue;

            var codigoPropio = _contexto.TablaCodigoPropio(campo.Columna);
            if (codigoPropio is null) continue;

            // El mapa de descripciones normalizadas y los códigos de la tabla, una vez por columna.
            var mapa = propios.GetValueOrDefault(campo.Columna);
            if (mapa is null)
            {
                // The first time a column is seen in this import, its description map and its list
                // of used codes are built. Codes created later in the same import are added to
                // both.
                mapa = codigoPropio.CodigoPorDescripcion.GroupBy(kv => Normalizar.ParaComparar(kv.Key)).ToDictionary(g => g.Key, g => g.First().Value);
                propios[campo.Columna] = mapa;
                usados[campo.Columna] = new List<string>(codigoPropio.CodigoPorDescripcion.Values);
            }

            // Primero el código, luego la descripción.
            var reutilizado = usados[campo.Columna].FirstOrDefault(c => Normalizar.MismoCodigo(c, texto));
            if (reutilizado is not null)
            {
                ficha[campo.Columna] = reutilizado;
                continue;
            }

            var clave = Normalizar.ParaComparar(texto);
            if (!mapa.TryGetValue(clave, out var codigo))
            {
                codigo = SiguienteCodigoPropio(usados[campo.Columna], codigoPropio.LongitudCodigo);
                var filaCodigo = new Dictionary<string, object?>
                {
                    [codigoPropio.ColumnaCodigo] = codigo,
                    [codigoPropio.ColumnaDescripcion] = texto,
                };
                ops.Insertar(codigoPropio.Tabla, filaCodigo);
                mapa[clave] = codigo;
                usados[campo.Columna].Add(codigo);
                resultado.CodigosPropiosCreados
                    .Add($"{codigoPropio.Tabla} {codigo} = {texto}");
            }
            ficha[campo.Columna] = codigo;
        }
    }

    /// <summary>
    /// El siguiente código propio: el mayor de los numéricos más uno, con el ancho
    /// de los que ya hay.
    /// </summary>
    internal static string SiguienteCodigoPropio(List<string> usados, int longitudMaxima)
    {
        var numericos = usados.Where(c => c.Length > 0 && c.All(char.IsDigit)).ToList();
        // The new code is the largest numeric code plus one, at the width of the widest code. For
        // example, "07" and "12" give "13", and "9" gives "10". Non-numeric codes are ignored.
        var siguiente = numericos.Count == 0 ? 1 : numericos.Max(c => long.Parse(c, CultureInfo.InvariantCulture)) + 1;
        var anchura = numericos.Count == 0 ? 1 : numericos.Max(c => c.Length);
        var codigo = siguiente.ToString(CultureInfo.InvariantCulture).PadLeft(anchura, '0');
        // Going beyond the table's code length throws, which rolls back the whole import.
        if (codigo.Length > longitudMaxima)
            throw new InvalidOperationException($"No caben más códigos propios de {longitudMaxima} caracteres.");
        return codigo;
    }

    // --- Utilidades ----------------------------------------------------------

    private static bool Existe(IReadOnlySet<string>? columnas, string columna) => columnas is null || columnas.Any(c => string.Equals(c, columna, StringComparison.OrdinalIgnoreCase));

    private static object? Valor(IReadOnlyDictionary<string, object?> fila, string columna) => fila.FirstOrDefault(kv => string.Equals(kv.Key, columna, StringComparison.OrdinalIgnoreCase)).Value;

    /// <summary>
    /// Values are turned into invariant-culture text and trimmed, so comparisons do not depend on
    /// the machine's locale. Null and DBNull become an empty string.
    /// </summary>
    private static string Texto(object? v) => v switch
    {
        null or DBNull => string.Empty,
        string s => s.Trim(),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture).Trim(),
        _ => v.ToString()?.Trim() ?? string.Empty,
    };

    // --- Deshacer -----------------------------------------------------------

    // Las tablas que usan las filas de cada tabla importada: una fila con usos no se borra
    // al deshacer. Cada caso une una columna de la fila con la columna de la tabla que la usa.
    private static readonly Dictionary<string, (string Tabla, (string Columna, string ColumnaUso)[] Casos)[]> Usos
        = new(StringComparer.OrdinalIgnoreCase)
        {
            ["Clientes"] = [
                ("VenFacturas", [("CodCliente", "CodCliente")]), ("VenAlba", [("CodCliente", "CodCliente")]),
                ("VenPrev", [("CodCliente", "CodCliente")]), ("VenRecibos", [("CodCliente", "CodCliente")]),
                ("Direcciones", [("CodCliente", "CodCliente")]), ("CuentasBanc", [("CodCliente", "CodCliente")]),
                ("Apuntes", [("CodCliente", "CodCuenta")]),
            ],
            ["Proveedores"] = [
                ("ComFacturas", [("CodProveedor", "CodProveedor")]), ("ComAlba", [("CodProveedor", "CodProveedor")]),
                ("ComPrev", [("CodProveedor", "CodProveedor")]), ("ComRecibos", [("CodProveedor", "CodProveedor")]),
                ("Direcciones", [("CodProveedor", "CodCliente")]), ("CuentasBanc", [("CodProveedor", "CodCliente")]),
                ("Apuntes", [("CodProveedor", "CodCuenta")]), ("Articulos", [("CodProveedor", "CodProveedor")]),
            ],
            ["Articulos"] = [
                ("Movimientos", [("CodArticulo", "CodArticulo")]), ("Stocks", [("CodArticulo", "CodArticulo")]),
                ("Tarifas", [("CodArticulo", "CodArticulo")]),
                ("VenAlbaLin", [("CodArticulo", "CodArticulo")]), ("VenAlbaranLin", [("CodArticulo", "CodArticulo")]),
                ("VenPrevLin", [("CodArticulo", "CodArticulo")]), ("ComAlbaLin", [("CodArticulo", "CodArticulo")]),
                ("ComPrevLin", [("CodArticulo", "CodArticulo")]),
            ],
            ["SubCuentas08"] = [("Apuntes", [("CodCuenta", "CodCuenta")])],
            ["Familias"] = [("Articulos", [("CodFamilia", "CodFamilia")])],
            ["SubFamilias"] = [("Articulos", [("CodSubFamilia", "CodSubFamilia")])],
            ["CodigosPostales"] = [("Direcciones", [("CodPais", "CodPais"), ("CodPostal", "CodPostal")])],
            ["Asientos"] = [("Apuntes", [("FechaAsiento", "FechaAsiento"), ("Asiento", "Asiento"), ("Seccion", "Seccion")])],
        };

    /// <summary>
    /// Deshace un lote: borra lo que se creó y restaura lo que se actualizó, siempre que no
    /// se haya modificado después ni se use en otras tablas. Si hay algún conflicto, no se
    /// deshace nada y se devuelven los conflictos.
    /// </summary>
    public ResultadoDeshacer Deshacer(LoteImportacion lote, string usuario)
    {
        var resultado = new ResultadoDeshacer();
        // A batch is undone only once. Any later attempt returns an error without touching the
        // database.
        if (lote.DeshechoEl is { } hecho)
        {
            resultado.Error = $"Esta importación ya se deshizo el {hecho:dd/MM/yyyy HH:mm}.";
            return resultado;
        }
        // Todo en la misma transacción: o se deshace el lote entero, o nada. Los cambios se
        // deshacen en orden inverso al que se hicieron.
        try
        {
            _escritor.EnTransaccion(ops =>
            {
                // Changes are undone newest first, so rows that depend on others (an address on a
                // new customer, an item on a new family) are removed before the rows they point to
                // and are not counted as usages.
                for (var i = lote.Cambios.Count - 1; i >= 0; i--)
                    DeshacerUno(lote.Cambios[i], ops, resultado);
                // Con conflictos se revierte la transacción entera.
                if (resultado.Conflictos.Count > 0) throw new DeshacerCancelado();

                ops.AnotarBitacora(usuario,
                    $"Deshecha la importación desde Excel ({lote.Fichero}) a {lote.Destino} del {lote.Fecha:dd/MM/yyyy HH:mm}: {resultado.Resumen()}");
            });
        }
        catch (DeshacerCancelado)
        {
            // Conflicts leave the counters at zero because the rollback has undone every delete
            // and restore that was counted before the throw.
            resultado.Borradas = resultado.Restauradas = 0;
            return resultado;
        }
        catch (Exception e)
        {
            resultado.Borradas = resultado.Restauradas = 0;
            resultado.Error = "No se ha deshecho nada: " + e.Message;
            return resultado;
        }

        // El lote se marca como deshecho después de confirmarse la transacción. Si eso
        // falla, se avisa en las notas.
        lote.DeshechoEl = DateTime.Now;
        lote.DeshechoPor = usuario;
        try { _lotes?.Guardar(lote); }
        catch (Exception e) { resultado.Notas.Add("Deshecha, pero no se ha podido apuntar como deshecha: " + e.Message); }
        return resultado;
    }

    private void DeshacerUno(CambioLote c, IOperacionesImportacion ops, ResultadoDeshacer r)
    {
        var clave = c.Claves.ToDictionary(kv => kv.Key, kv => kv.Value.Valor());
        var quien = c.Tabla + " " + string.Join(" / ", clave.Values.Select(v => v is DateTime d ? d.ToString("dd/MM/yyyy") : v?.ToString()));
        var actual = ops.Leer(c.Tabla, clave);

        // "U" marks an update: it is restored to its earlier values. Any other operation is
        // treated as an insert and is deleted.
        if (c.Op == "U")
        {
            if (actual is null)
            {
                // La fila actualizada ya no existe.
                (c.Opcional ? r.Notas : r.Conflictos).Add(quien + ": ya no existe");
                return;
            }
            // Restoring is only allowed while every value written by the import is still in the
            // row. Comparison goes through OperacionesRegistradas.Iguales, so the same equality
            // rules apply as when the change was recorded.
            var cambiada = c.Valores
                .Where(kv => !OperacionesRegistradas.Iguales(kv.Value.Valor(), OperacionesRegistradas.Buscar(actual, kv.Key)))
                .Select(kv => kv.Key).ToList();
            // Si ha cambiado después, no se restaura: en un cambio opcional es solo una nota,
            // en los demás un conflicto.
            if (cambiada.Count > 0)
            {
                (c.Opcional ? r.Notas : r.Conflictos).Add(c.Opcional
                    ? quien + ": ha cambiado después (" + string.Join(", ", cambiada) + "), se deja como está"
                    : quien + ": ha cambiado después de la importación (" + string.Join(", ", cambiada) + ")");
                return;
            }
            ops.Actualizar(c.Tabla, clave, c.Antes.ToDictionary(kv => kv.Key, kv => kv.Value.Valor()));
            r.Restauradas++;
            return;
        }

        // An inserted row that is already gone is only a note, not a conflict: there is nothing
        // left to delete.
        if (actual is null)
        {
            r.Notas.Add(quien + ": ya no estaba");
            return;
        }
        var tocada = c.Valores
            .Where(kv => !OperacionesRegistradas.Iguales(kv.Value.Valor(), OperacionesRegistradas.Buscar(actual, kv.Key)))
            .Select(kv => kv.Key).ToList();
        if (tocada.Count > 0)
        {
            r.Conflictos.Add(quien + ": se ha modificado después de la importación (" + string.Join(", ", tocada) + ")");
            return;
        }
        if (Usos.TryGetValue(c.Tabla, out var usos))
            foreach (var (tablaUso, casos) in usos)
            {
                // Una tabla que no existe, o sin esas columnas, no se mira.
                var cols = _contexto.ColumnasDe(tablaUso);
                // A usage is only counted when the using table exists, has every linking column,
                // and the undone row has a value for each. Otherwise the check is skipped rather
                // than treated as a conflict.
                if (cols is null || cols.Count == 0 || !casos.All(x => cols.Contains(x.ColumnaUso) && OperacionesRegistradas.Buscar(actual, x.Columna) is not null)) continue;
                var n = ops.Contar(tablaUso, casos.ToDictionary(x => x.ColumnaUso, x => OperacionesRegistradas.Buscar(actual, x.Columna)));
                if (n > 0) r.Conflictos.Add($"{quien}: se usa en {tablaUso} ({n})");
            }
        // Only the last conflict is checked: if it names this row, a usage was just found and the
        // row is kept. Conflicts from earlier rows do not block this deletion, because the whole
        // transaction is rolled back anyway when any conflict exists.
        if (r.Conflictos.Count > 0) { var s = r.Conflictos; if (s[^1].StartsWith(quien)) return; }
        ops.Borrar(c.Tabla, clave);
        r.Borradas++;
    }

    // --- Asientos ------------------------------------------------------------

    /// <summary>
    /// Los números de asiento de cada grupo de filas que entra, en orden de grupo. En la
    /// apertura se numeran desde 1; si no, desde el siguiente asiento de la sección.
    /// </summary>
    private IReadOnlyDictionary<int, string> PlanificarAsientos(VistaPrevia vista)
    {
        var planificados = new Dictionary<int, string>();
        var apertura = vista.Destino.Modo == ModoDestino.Apertura;
        // Opening entries are numbered from 1. Other entries continue from the section's next
        // entry number.
        var siguiente = apertura ? 1L : _contexto.SiguienteAsiento(ConstructorAsientos.SeccionDe(vista.Opciones, _contexto));
        // Rows with group 0 or less get no entry number. The loop in EjecutarAsientos still groups
        // them, so every group that is imported must have a positive group number.
        foreach (var grupo in vista.Filas.Where(f => f.Grupo > 0).GroupBy(f => f.Grupo).OrderBy(g => g.Key))
        {
            if (grupo.Any(f => f.Estado == EstadoFila.Rojo) || MotivoParaSaltar(grupo.First(), vista.Destino, vista.Opciones) is not null)
                continue;
            // For opening entries, a serious general problem stops every group from being
            // numbered. Importar also rejects such a preview before reaching this point.
            if (apertura && vista.ProblemasGenerales.Any(ProblemaDeLaImportacion.EsGrave))
                continue;
            var numero = (siguiente++).ToString(CultureInfo.InvariantCulture);
            foreach (var fila in grupo)
                planificados[fila.FilaExcel] = numero;
        }
        return planificados;
    }

    /// <summary>
    /// Da de alta un asiento por cada grupo de filas, con sus apuntes y las subcuentas
    /// nuevas que hagan falta. Al final, si hace falta, adelanta el contador de asientos
    /// de la sección.
    /// </summary>
    private void EjecutarAsientos(VistaPrevia vista, IOperacionesImportacion ops, ResultadoImportacion resultado)
    {
        var opciones = vista.Opciones;
        var seccion = ConstructorAsientos.SeccionDe(opciones, _contexto);
        var columnasAsientos = _contexto.ColumnasDe("Asientos");
        var columnasApuntes = _contexto.ColumnasDe("Apuntes");
        var columnasSubcuentas = _contexto.ColumnasDe("SubCuentas08");
        var porDefecto = _contexto.ValoresPorDefectoFicha(TipoTercero.Asiento);
        var numeros = PlanificarAsientos(vista);
        var cuentasCreadas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long ultimo = 0;
        var apertura = vista.Destino.Modo == ModoDestino.Apertura;

        foreach (var grupo in vista.Filas.GroupBy(f => f.Grupo).OrderBy(g => g.Key))
        {
            var filas = grupo.ToList();
            if (filas.Any(f => f.Estado == EstadoFila.Rojo))
            {
                foreach (var fila in filas)
                    resultado.Rechazadas.Add(new FilaResultado(fila.FilaExcel, null, fila.ResumenAvisos(NivelAviso.Error)));
                continue;
            }
            var motivo = MotivoParaSaltar(filas[0], vista.Destino, opciones);
            if (motivo is not null)
            {
                resultado.Saltadas.Add(new FilaResultado(filas[0].FilaExcel, filas[0].Duplicado?.Codigo, motivo));
                continue;
            }

            var asiento = long.Parse(numeros[filas[0].FilaExcel], CultureInfo.InvariantCulture);
            var fecha = DateTime.ParseExact(filas[0].Valor("Fecha"), "yyyy-MM-dd", CultureInfo.InvariantCulture);

            // Las subcuentas nuevas, una sola vez cada una.
            foreach (var fila in filas)
            {
                // New subaccounts are created once per import, keyed on the account code, even
                // when several rows or groups use them.
                if (fila.CodigosPropiosNuevos.TryGetValue("CodCuenta", out var titulo) && cuentasCreadas.Add(fila.Valor("Cuenta")))
                {
                    var cuenta = fila.Valor("Cuenta");
                    var subcuenta = new Dictionary<string, object?>
                    {
                        ["CodCuenta"] = cuenta,
                        ["Titulo"] = titulo.Length > 50 ? titulo[..50].TrimEnd() : titulo,
                    };
                    if (Existe(columnasSubcuentas, "CuentaExplotacion") && columnasSubcuentas is not null)
                        subcuenta["CuentaExplotacion"] = cuenta.StartsWith('6') || cuenta.StartsWith('7');
                    ops.Insertar("SubCuentas08", subcuenta);
                    resultado.CodigosPropiosCreados.Add($"SubCuentas08 {cuenta} = {subcuenta["Titulo"]}");
                }
            }

            // En la apertura la cabecera puede existir ya: entonces solo se añaden los apuntes.
            var cabecera = new Dictionary<string, object?> { ["FechaAsiento"] = fecha, ["Asiento"] = asiento, ["Seccion"] = seccion };
            // In an opening entry the header may already exist, in which case only the lines are
            // added. Otherwise the header is always inserted.
            if (!apertura || ops.Leer("Asientos", cabecera) is null)
                ops.Insertar("Asientos", cabecera.Where(kv => Existe(columnasAsientos, kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value));

            var apuntes = 0;
            var totalDebe = 0m;
            foreach (var fila in filas.Where(f => !f.SinImporte))
            {
                var debe = ConstructorAsientos.Dec(fila.Valor("Debe"));
                var haber = ConstructorAsientos.Dec(fila.Valor("Haber"));
                totalDebe += debe;
                var apunte = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
                {
                    ["FechaAsiento"] = fecha, ["Asiento"] = asiento, ["Seccion"] = seccion,
                    ["Apunte"] = ++apuntes, ["CodCuenta"] = fila.Valor("Cuenta"),
                    ["Descripcion"] = fila.Valor("Concepto"),
                    ["CantidadD"] = debe, ["CantidadH"] = haber,
                };
                foreach (var (columna, valor) in porDefecto)
                    apunte.TryAdd(columna, valor);
                var centroCoste = fila.Valor("CentroCoste");
                if (!string.IsNullOrEmpty(centroCoste))
                    apunte["CentroCoste"] = centroCoste;
                ops.Insertar("Apuntes", apunte.Where(kv => Existe(columnasApuntes, kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value));
            }

            // Opening entries never move the section counter forward, because they are numbered
            // from 1.
            if (!apertura)
                ultimo = Math.Max(ultimo, asiento);

            var concepto = filas.Select(f => f.Valor("Concepto")).FirstOrDefault(c => c.Length > 0) ?? string.Empty;
            resultado.Creadas.Add(new FilaResultado(filas[0].FilaExcel, asiento.ToString(CultureInfo.InvariantCulture),
                $"{fecha:dd/MM/yyyy}  {concepto}   ({apuntes} apuntes, {ConstructorAsientos.Euros(totalDebe)} €)"));
        }

        // El contador de asientos de la sección, si se ha quedado por detrás de lo importado.
        if (ultimo > 0 && Existe(_contexto.ColumnasDe("Secciones"), "Asiento"))
        {
            var columnasSecciones = _contexto.ColumnasDe("Secciones");
            if (columnasSecciones is not null && columnasSecciones.Count > 0)
            {
                var claveSeccion = new Dictionary<string, object?> { ["Seccion"] = seccion };
                var actual = ops.Leer("Secciones", claveSeccion);
                // The section counter is only raised, to one past the highest imported entry, and
                // only when it is at or below that number.
                if (actual is not null && (long)ConstructorAsientos.Dec(Texto(Valor(actual, "Asiento"))) <= ultimo)
                    ops.Actualizar("Secciones", claveSeccion, new Dictionary<string, object?> { ["Asiento"] = ultimo + 1 });
            }
        }

        ops.AnotarBitacora(opciones.Usuario,
            $"Importación desde Excel ({opciones.Fichero}) a {vista.Destino.Nombre}, sección {seccion}: {resultado.Resumen()}");
    }

    // --- Recibos -------------------------------------------------------------

    /// <summary>
    /// Da de alta los recibos de cada fila, sin asiento: la sección de las opciones, el
    /// número de recibo, el importe y las fechas, con los valores por defecto para lo demás.
    /// </summary>
    private void EjecutarRecibos(VistaPrevia vista, IOperacionesImportacion ops, ResultadoImportacion resultado)
    {
        var destino = vista.Destino;
        var opciones = vista.Opciones;
        var seccion = ConstructorAsientos.SeccionDe(opciones, _contexto);
        var columnas = _contexto.ColumnasDe(destino.TablaFicha);
        var porDefecto = _contexto.ValoresPorDefectoFicha(opciones.Tipo);
        var total = 0m;

        foreach (var fila in vista.Filas)
        {
            if (fila.Estado == EstadoFila.Rojo)
            {
                resultado.Rechazadas.Add(new FilaResultado(fila.FilaExcel, null, fila.ResumenAvisos(NivelAviso.Error)));
                continue;
            }
            if (MotivoParaSaltar(fila, destino, opciones) is { } motivo)
            {
                resultado.Saltadas.Add(new FilaResultado(fila.FilaExcel, fila.Valor("NumFactura"), motivo));
                continue;
            }

            var valores = ValoresDeTabla(fila, destino, TablaCampo.Ficha, columnas);
            valores["Seccion"] = seccion;
            // The receipt number was checked as numeric in the preview. A value that cannot be
            // parsed throws here and rolls back the whole import.
            valores["NumRecibo"] = long.Parse(fila.Valor("NumRecibo"), CultureInfo.InvariantCulture);
            valores["Importe"] = ConstructorAsientos.Dec(fila.Valor("ImporteRecibo"));
            foreach (var clave in new[] { "FechaFactura", "Vencimiento" })
                if (destino.Campo(clave) is { } campo && fila.Valor(clave).Length > 0)
                    valores[campo.Columna] = DateTime.ParseExact(fila.Valor(clave), "yyyy-MM-dd", CultureInfo.InvariantCulture);

            foreach (var (columna, valor) in porDefecto)
                valores.TryAdd(columna, valor);

            ops.Insertar(destino.TablaFicha, valores.Where(kv => Existe(columnas, kv.Key))
                .ToDictionary(kv => kv.Key, kv => kv.Value));
            // Adds the amount even when the Importe column does not exist and was therefore not
            // written.
            total += (decimal)valores["Importe"]!;
            resultado.Creadas.Add(new FilaResultado(fila.FilaExcel,
                fila.Valor("NumFactura") + "/" + valores["NumRecibo"],
                fila.Valor("Tercero") + "  vence " + ConstructorAsientos.Mostrar(fila.Valor("Vencimiento"))
                + "  " + ConstructorAsientos.Euros((decimal)valores["Importe"]!) + " €"));
        }

        ops.AnotarBitacora(opciones.Usuario,
            $"Importación desde Excel ({opciones.Fichero}) a {destino.Nombre}, sección {seccion}: {resultado.Resumen()} · total {ConstructorAsientos.Euros(total)} €");
    }

    private sealed class DeshacerCancelado : Exception { }
}
