/*
 * Builds the import preview for a spreadsheet, turning each data row below the title row into a
 * FilaVistaPrevia with cleaned values, warnings and errors. Construir first checks the catalogue
 * so it knows which fields have no column in this database. For each row it reads raw values with
 * ValorBruto, cleans them by field type in Limpiar, then resolves postal codes, codes kept in
 * other tables and master-table codes, and finally checks for duplicates. The set of existing
 * codes, the duplicate finder and the dictionary of new postal codes are shared across all rows,
 * so a later row sees what earlier rows registered. New postal codes and new own-table values are
 * only recorded on the row; grouping or receipt completion runs once all rows are built.
 */
using SolvaDor.Shared.Importacion.Destinos;
using SolvaDor.Shared.Importacion.Emparejado;
using SolvaDor.Shared.Importacion.Lectura;
using SolvaDor.Shared.Importacion.Normalizacion;

namespace SolvaDor.Shared.Importacion.Proceso;

/// <summary>
/// A cada columna del Excel le pasa su "formateador" (texto, número, fecha, código…), y el resultado
/// es la VistaPrevia que luego se importa.
/// </summary>
public static class ConstructorVistaPrevia
{
    /// <summary>
    /// Table names passed to contexto.ColumnasDe in ComprobarCatalogo to learn which address and
    /// bank-account columns exist.
    /// </summary>
    public const string TablaDirecciones = "Direcciones";
    public const string TablaCuentas = "CuentasBanc";

    /// <summary>
    /// Options are replaced through a `with` copy, so the caller's own options object keeps its
    /// account length; the copy is what gets stored in the preview and used by every row.
    /// </summary>
    public static VistaPrevia Construir(HojaCalculo hoja, EmparejadoColumnas emparejado,
        DefinicionDestino destino, IContextoImportacion contexto, OpcionesImportacion opciones)
    {
        // A las cuentas contables la longitud (3/8/9) viene de la empresa.
        if (destino.Campos.Any(c => c.Tipo == TipoCampo.CuentaContable))
            opciones = opciones with { LongitudCuentas = contexto.LongitudCodigos };

        // When FilaTitulos points inside the sheet, its cells become the titles; otherwise (for
        // example -1, no title row) each column gets a generated "Columna " name from its letter.
        var vista = new VistaPrevia
        {
            Destino = destino,
            Opciones = opciones,
            Titulos = emparejado.FilaTitulos >= 0 && emparejado.FilaTitulos < hoja.Filas.Count
                ? hoja.Filas[emparejado.FilaTitulos].Select(Normalizar.Texto).ToArray()
                : Enumerable.Range(0, hoja.NumeroColumnas).Select(c => "Columna " + HojaCalculo.LetraColumna(c)).ToArray(),
        };

        // ¿Hay columnas que no existen en esta base de datos? Esos datos no se importan.
        var faltan = ComprobarCatalogo(emparejado, destino, contexto, vista);

        // Destinations without records skip fetching existing records, which leaves both the
        // duplicate finder and the code set empty.
        IReadOnlyList<TerceroExistente> existentes = destino.SinFichas ? Array.Empty<TerceroExistente>() : contexto.Existentes(destino);
        var buscador = new BuscadorDuplicados(existentes, destino.DuplicadosPorNombre);
        // Códigos que ya existen antes del Excel.
        var codigosBd = new HashSet<string>(
            existentes.Select(e => e.Codigo),
            StringComparer.OrdinalIgnoreCase);

        // Los CP que se den de alta: la segunda fila del mismo CP no puede volver a dar de alta nada
        // (choca con el primary key de la tabla).
        var nuevosCp = new Dictionary<string, string>();

        // Las columnas que se leen del Excel: si todas van vacías en una fila (una fila de separador),
        // no es una ficha.
        var camposGeograficos = emparejado.Asignaciones
            .Where(a => a.Modo != ModoAsignacion.ValorFijo).SelectMany(a => a.Columnas).Distinct().ToArray();

        // Starts just after the title row; with FilaTitulos at -1 it starts at row 0. Rows are
        // reported 1-based as i + 1.
        for (int i = emparejado.FilaTitulos + 1; i < hoja.Filas.Count; i++)
        {
            var celdas = hoja.Filas[i];
            // Only columns actually read from the sheet decide whether a row is blank; fixed-value
            // assignments are left out because they would make every row look filled. A column
            // beyond the row's length counts as blank.
            if (camposGeograficos.Length > 0 &&
                camposGeograficos.All(c => c >= celdas.Length || string.IsNullOrWhiteSpace(celdas[c]))) continue;
            // With no read columns at all, the whole row is tested for emptiness instead.
            if (camposGeograficos.Length == 0 && HojaCalculo.FilaVacia(celdas)) continue;

            // Filas de una sola celda larga dentro de la hoja (título, nota, firma, lo que sea):
            // no es un dato de nadie, se deja fuera y se avisa.
            var rellenas = celdas.Where(c => !string.IsNullOrWhiteSpace(c)).ToArray();
            // A row with one non-blank cell whose normalised text exceeds 60 characters is treated
            // as a note; the message quotes at most the first 50 characters followed by an
            // ellipsis.
            if (rellenas.Length == 1 && Normalizar.Texto(rellenas[0]).Length > 60)
            {
                var texto = Normalizar.Texto(rellenas[0]);
                vista.ProblemasGenerales.Add($"La fila {i + 1} parece una nota, no una ficha («{(texto.Length > 50 ? texto[..50] + "…" : texto)}»): no se importa.");
                continue;
            }

            // The row is added before any validation, so rows that end with errors still appear in
            // the preview with their messages.
            var fila = new FilaVistaPrevia { FilaExcel = i + 1, Original = celdas };
            vista.Filas.Add(fila);

            // 1. Lo que dice el Excel, por campo (con los juntados de las direcciones compuestas)
            var crudos = new Dictionary<string, string>();
            foreach (var asignacion in emparejado.Asignaciones)
            {
                // Assignments for keys this destination does not define are dropped here, which is
                // what lets the normalisation loop look up each field with the null-forgiving
                // operator. A later assignment for the same key overwrites an earlier one.
                if (destino.Campo(asignacion.CampoClave) is null) continue;
                crudos[asignacion.CampoClave] = ValorBruto(asignacion, celdas);
            }

            // 2. ¿Es tercero español? (en los extranjeros el CP no se comprueba)
            bool esEspana = true;
            // An unknown country leaves codigo null, which still counts as Spain, so Spanish
            // postal-code checks keep applying; a found code other than CodigoPaisEspana switches
            // them off for this row.
            if (crudos.TryGetValue("Pais", out var paisCrudo) && Normalizar.Texto(paisCrudo).Length > 0)
            {
                var codigo = contexto.BuscarPais(Normalizar.Texto(paisCrudo));
                if (codigo is null)
                    fila.Avisar("Pais", NivelAviso.Aviso, $"país «{Normalizar.Texto(paisCrudo)}» no encontrado en la tabla de países: se deja sin país");
                else
                    fila.Valores["Pais"] = codigo;
                esEspana = codigo is null || string.Equals(codigo, contexto.CodigoPaisEspana, StringComparison.OrdinalIgnoreCase);
            }

            // 3. Normalización campo a campo
            foreach (var (clave, bruto) in crudos)
            {
                // The country was resolved in the previous step; skipping it keeps the raw country
                // text from overwriting the resolved code.
                if (clave == "Pais") continue;
                var campo = destino.Campo(clave)!;
                var valor = Limpiar(campo, bruto, esEspana, opciones, fila);
                // Empty cleaned values are not stored, so the field stays absent from Valores.
                if (valor.Length > 0) fila.Valores[clave] = valor;
            }

            // 4. Un nombre fiscal sin nombre comercial (muchas fichas vienen con una sola descripción).
            var nombre = fila.Valor("Nombre");
            var fiscal = fila.Valor("NombreFiscal");
            // Each name fills the other only when the destination has a NombreFiscal field; the
            // copy is cut silently to the target field's length because avisar is false.
            if (nombre.Length == 0 && fiscal.Length > 0 && destino.Campo("NombreFiscal") is not null)
            {
                fila.Valores["Nombre"] = Recortar(destino.Campo("Nombre")!, fiscal, fila, avisar: false);
                fila.Avisar("Nombre", NivelAviso.Info, "sin nombre comercial: se usa la razón social");
            }
            else if (fiscal.Length == 0 && nombre.Length > 0 && destino.Campo("NombreFiscal") is not null)
            {
                fila.Valores["NombreFiscal"] = Recortar(destino.Campo("NombreFiscal")!, nombre, fila, avisar: false);
                fila.Avisar("NombreFiscal", NivelAviso.Info, "sin razón social: se usa el nombre");
            }

            // The error text follows the label the destination gives its Nombre field:
            // description, account title or name.
            if (destino.Campo("Nombre") is not null && fila.Valor("Nombre").Length == 0)
                fila.Avisar("Nombre", NivelAviso.Error,
                    destino.Campo("Nombre")?.Etiqueta == "Descripción" ? "falta la descripción: la fila no se puede importar"
                    : destino.Campo("Nombre")?.Etiqueta == "Título" ? "falta el título de la cuenta: la fila no se puede importar"
                    : "falta el nombre: la fila no se puede importar");

            // Skips the missing-code error when Limpiar already put an error on Codigo, for
            // example an account it could not normalise and returned empty.
            if (destino.CodigoObligatorio && fila.Valor("Codigo").Length == 0 &&
                !fila.Avisos.Any(x => x.CampoClave == "Codigo" && x.Nivel == NivelAviso.Error))
                fila.Avisar("Codigo", NivelAviso.Error,
                    destino.Campo("Codigo")?.Etiqueta == "Cuenta" ? "falta la cuenta: la fila no se puede importar"
                    : "falta el código: la fila no se puede importar");

            // Runs after normalisation so it sees the padded postal code; nuevosCp carries new
            // postal codes from earlier rows.
            ComprobarCodigoPostal(fila, contexto, esEspana, opciones, nuevosCp);

            // 5. Los códigos que viven en otra tabla
            ComprobarCodigosPropios(fila, destino, contexto);
            ComprobarMaestros(fila, destino, contexto);

            // 6. Los datos de la cuenta bancaria van juntos: sin IBAN no hay cuenta.
            if (fila.Valor("Iban").Length == 0)
                foreach (var clave in new[] { "Bic", "DescripcionCuenta" }.Where(fila.Valores.ContainsKey).ToList())
                {
                    // An IBAN that Limpiar rejected comes back empty too, so an invalid IBAN also
                    // drops the BIC and account description here.
                    fila.Valores.Remove(clave);
                    fila.Avisar(clave, NivelAviso.Info, "sin IBAN no se crea la cuenta bancaria");
                }

            // Subcuentas: el código tiene que tener la longitud de la empresa.
            if (opciones.Tipo == TipoTercero.Subcuenta)
            {
                // Example with LongitudCuentas 8: "430" gets the group-account error suggesting
                // «430.1», while a 10-digit code gets the too-many-digits error.
                var codigo = fila.Valor("Codigo");
                if (codigo.Length > 0 && codigo.Length != opciones.LongitudCuentas)
                    fila.Avisar("Codigo", NivelAviso.Error,
                        codigo.Length < opciones.LongitudCuentas
                            ? $"{codigo} es una cuenta de grupo ({codigo.Length} cifras): solo se importan subcuentas de {opciones.LongitudCuentas} (escríbela como «{codigo[..Math.Min(3, codigo.Length)]}.1» si es una subcuenta)"
                            : $"{codigo} tiene {codigo.Length} cifras y las subcuentas de esta empresa tienen {opciones.LongitudCuentas}");
            }

            // 7. Duplicados
            var codigoFila = fila.Valor("Codigo");
            // An exact code match against existing records, ignoring case, takes priority; the
            // finder is consulted only when no code match was found.
            if (codigoFila.Length > 0 && codigosBd.Contains(codigoFila))
                fila.Duplicado = new PosibleDuplicado(codigoFila, true, "ya existe una ficha con el código " + codigoFila);

            fila.Duplicado ??= buscador.EnBaseDeDatos(fila);
            // Repeats within the same file are tracked separately from database duplicates, and a
            // row can carry both.
            fila.RepiteFila = buscador.EnFichero(fila);

            // When the code is mandatory, the policy that creates anyway is reported as skipped,
            // since two records cannot share a code; every other case uses QueSeHaraConDuplicado.
            if (fila.Duplicado is not null)
                fila.Avisar(null, NivelAviso.Aviso,
                    "posible duplicado: " + fila.Duplicado.Motivo + " → " +
                    ((destino.CodigoObligatorio && opciones.Duplicados == PoliticaDuplicados.CrearIgualmente)
                        ? "se saltará (no puede haber dos con el mismo código)"
                        : QueSeHaraConDuplicado(opciones.Duplicados, fila.Duplicado)));
            // A row repeated in the file is reported as skipped under the skip policy or when the
            // code is mandatory; otherwise the warning states no outcome.
            if (fila.RepiteFila is { } donde)
                fila.Avisar(null, NivelAviso.Aviso, $"repite la fila {donde} de este mismo Excel" +
                    (opciones.Duplicados == PoliticaDuplicados.Saltar || destino.CodigoObligatorio ? " → se saltará" : string.Empty));

            // Only rows that actually carry a value for a field with no database column get the
            // warning; the value itself stays in Valores.
            foreach (var clave in faltan.Where(fila.Valores.ContainsKey).ToList())
                fila.Avisar(clave, NivelAviso.Aviso,
                    "«" + destino.Campo(clave)!.Etiqueta + "» no existe en la base de datos: no se importará");
        }

        // Post-processing runs once over all rows: grouped destinations are grouped, receipt
        // destinations are completed, and any other destination is returned as built.
        if (destino.PorGrupos) ConstructorAsientos.Agrupar(vista, emparejado, contexto);
        else if (destino.Modo == ModoDestino.Recibos) ConstructorRecibos.Completar(vista, contexto);
        return vista;
    }

    /// <summary>
    /// Turns the duplicate policy into the outcome text of the warning; any policy not listed, the
    /// create-anyway one included, reads as a new record being created.
    /// </summary>
    public static string QueSeHaraConDuplicado(PoliticaDuplicados politica, PosibleDuplicado d) => politica switch
    {
        PoliticaDuplicados.Saltar => "se saltará",
        PoliticaDuplicados.CompletarVacios => "se completarán los campos vacíos de " + d.Codigo,
        PoliticaDuplicados.Sobrescribir => "se sobrescribirá " + d.Codigo,
        _ => "se creará una ficha nueva igualmente",
    };

    // ── Lectura del Excel según lo que se haya emparejado ──────────────────────────────────────

    internal static string ValorBruto(Asignacion a, string[] celdas)
    {
        // Returns empty for negative or out-of-range indices and for null cells, so short rows
        // never throw.
        string Celda(int i) => i >= 0 && i < celdas.Length ? celdas[i] ?? string.Empty : string.Empty;

        switch (a.Modo)
        {
            case ModoAsignacion.ValorFijo:
                return a.ValorFijo ?? string.Empty;

            // Joins only the non-empty normalised cells; for example "Calle Mayor", "" and "3"
            // with ", " give "Calle Mayor, 3" rather than "Calle Mayor, , 3".
            case ModoAsignacion.Juntar:
                return string.Join(a.Separador, a.Columnas.Select(i => Normalizar.Texto(Celda(i))).Where(v => v.Length > 0));

            case ModoAsignacion.ExtraerCodigoPostal:
            case ModoAsignacion.ExtraerPoblacion:
            case ModoAsignacion.ExtraerDireccion:
                // All three extract modes parse the first assigned column, or column 0 when none
                // is assigned, since FirstOrDefault of an empty int list is 0.
                var origen = Normalizar.Texto(Celda(a.Columnas.FirstOrDefault()));
                var dom = PatronesContenido.SepararDireccionCompleta(origen);
                var col = PatronesContenido.SepararCodigoPostalYPoblacion(origen);
                // Postal code and town prefer the "code plus town" parse and fall back to the
                // full-address parse. The address is empty whenever the cell parsed as code plus
                // town, and otherwise is the parsed street or the whole text.
                return a.Modo switch
                {
                    ModoAsignacion.ExtraerCodigoPostal => col?.Codigo ?? dom?.CodigoPostal ?? string.Empty,
                    ModoAsignacion.ExtraerPoblacion => col?.Poblacion ?? dom?.Poblacion ?? string.Empty,
                    _ => col is null ? dom?.Direccion ?? origen : string.Empty,
                };

            default:
                // Plain modes take the first assigned column, or column 0 when the assignment has
                // none.
                return Celda(a.Columnas.FirstOrDefault());
        }
    }

    // ── La «casita» por cada celda: tipo, avisos y datos que van a otras tablas ────────────────

    private static string Limpiar(CampoDestino campo, string bruto, bool esEspana,
        OpcionesImportacion opciones, FilaVistaPrevia fila)
    {
        var texto = Normalizar.Texto(bruto);
        // Blank input yields an empty value with no warning, so empty cells are never reported.
        if (texto.Length == 0) return string.Empty;

        string valor;
        switch (campo.Tipo)
        {
            case TipoCampo.CodigoPostal:
                var cp = Normalizar.CodigoPostal(texto, esEspana);
                valor = cp.Valor;
                // The info note fires only when the change is leading zeros: "8001" becoming
                // "08001" is equal once zeros are stripped on both sides.
                if (cp.HaCambiado && valor.TrimStart('0') == texto.TrimStart('0'))
                    fila.Avisar(campo.Clave, NivelAviso.Info, $"CP {texto} → {valor} (Excel se había comido el cero)");
                // A Spanish code must be five digits with a province prefix from 01 to 52, so
                // "53001" is warned about, but the value is still kept. int.Parse is only reached
                // after the length and digit checks pass.
                if (esEspana && !(valor.Length == 5 && valor.All(char.IsDigit) && int.Parse(valor[..2]) is >= 1 and <= 52))
                    fila.Avisar(campo.Clave, NivelAviso.Aviso, "«" + texto + "» no es un código postal español válido");
                break;

            case TipoCampo.Telefono:
                var tlf = Normalizar.Telefono(texto);
                valor = tlf.Valor;
                if (tlf.Aviso is not null) fila.Avisar(campo.Clave, NivelAviso.Aviso, tlf.Aviso);
                break;

            case TipoCampo.Email:
                var mail = Normalizar.Email(texto);
                valor = mail.Valor;
                if (mail.Aviso is not null) fila.Avisar(campo.Clave, NivelAviso.Aviso, mail.Aviso);
                break;

            case TipoCampo.Web:
                var web = Normalizar.Web(texto);
                valor = web.Valor;
                break;

            case TipoCampo.Nif:
                var nif = ValidadorNif.Validar(texto);
                valor = nif.Valor;
                // An invalid NIF is an error on the row, but the returned value is kept in the
                // field.
                if (!nif.Valido) fila.Avisar(campo.Clave, NivelAviso.Error, "NIF " + nif.Error);
                else if (nif.Tipo == TipoDocumentoFiscal.Extranjero) fila.Avisar(campo.Clave, NivelAviso.Info, "NIF extranjero: no se puede comprobar");
                break;

            case TipoCampo.Iban:
                var iban = ValidadorIban.Validar(texto);
                if (!iban.Valido)
                {
                    // Returning empty makes the IBAN step in Construir drop the BIC and account
                    // description as well.
                    fila.Avisar(campo.Clave, NivelAviso.Aviso, "IBAN no válido (" + iban.Error + "): no se crea la cuenta bancaria");
                    return string.Empty;
                }
                if (iban.ConvertidoDesdeCcc) fila.Avisar(campo.Clave, NivelAviso.Info, "cuenta de 20 cifras convertida a IBAN " + ValidadorIban.Agrupado(iban.Valor));
                valor = iban.Valor;
                break;

            case TipoCampo.Bic:
                // Uppercased with spaces removed before validation; an invalid BIC is dropped
                // rather than kept.
                valor = texto.ToUpperInvariant().Replace(" ", "");
                if (!ValidadorIban.BicValido(valor))
                {
                    fila.Avisar(campo.Clave, NivelAviso.Aviso, "«" + texto + "» no es un BIC válido: no se importa");
                    return string.Empty;
                }
                break;

            case TipoCampo.Numero:
            case TipoCampo.Entero:
                var num = Normalizar.Numero(texto);
                if (num is null)
                {
                    fila.Avisar(campo.Clave, NivelAviso.Aviso, $"«{texto}» no es un número: {campo.Etiqueta} no se importa");
                    return string.Empty;
                }
                if (campo.Tipo == TipoCampo.Entero)
                {
                    // num is parsed with the invariant culture. decimal.Round uses banker's
                    // rounding: "2.5" becomes 2 and "3.5" becomes 4. Numbers, yes/no values,
                    // master codes and dates return early and skip Recortar.
                    var d = decimal.Parse(num, System.Globalization.CultureInfo.InvariantCulture);
                    if (d != decimal.Truncate(d))
                    {
                        num = decimal.Round(d).ToString(System.Globalization.CultureInfo.InvariantCulture);
                        fila.Avisar(campo.Clave, NivelAviso.Aviso, $"{campo.Etiqueta} tiene que ser entero: «{texto}» → {num}");
                    }
                }
                return num;

            case TipoCampo.SiNo:
                var si = Normalizar.SiNo(texto);
                if (si is null)
                {
                    fila.Avisar(campo.Clave, NivelAviso.Aviso, $"«{texto}» no es Sí ni No: {campo.Etiqueta} no se importa");
                    return string.Empty;
                }
                // Yes/no values are stored as "1" or "0".
                return si.Value ? "1" : "0";

            case TipoCampo.CodigoMaestro:
                return texto; // se casa después, con las tablas maestras

            case TipoCampo.CuentaContable:
                // The account is normalised to the company's length; the info note appears only
                // when the result differs from the input with spaces removed.
                var cuenta = Normalizar.CuentaContable(texto, opciones.LongitudCuentas);
                if (cuenta is null)
                {
                    fila.Avisar(campo.Clave, NivelAviso.Error, "«" + texto + "» no es una cuenta contable");
                    return string.Empty;
                }
                if (cuenta != texto.Replace(" ", "")) fila.Avisar(campo.Clave, NivelAviso.Info, "cuenta " + texto + " → " + cuenta);
                valor = cuenta;
                break;

            case TipoCampo.Fecha:
                var fecha = Normalizar.Fecha(texto);
                if (fecha is null)
                {
                    fila.Avisar(campo.Clave, NivelAviso.Error, "«" + texto + "» no es una fecha");
                    return string.Empty;
                }
                // Dates are stored as ISO yyyy-MM-dd whatever format the sheet used.
                return fecha.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

            case TipoCampo.CodigoFicha:
                // El código de artículo se queda tal cual; en el resto de códigos se quitan los espacios.
                valor = opciones.Tipo == TipoTercero.Articulo ? texto : texto.Replace(" ", "");
                break;

            default:
                // Title case applies only to the listed name, address and person fields, and only
                // when the option asks for it.
                valor = texto;
                if (opciones.Mayusculas == Mayusculas.TipoTitulo && campo.Clave is "Nombre" or "NombreFiscal" or "Direccion"
                    or "PersonaContacto" or "NombrePersonaFisica" or "Apellidos")
                    valor = Normalizar.TipoTitulo(valor);
                break;
        }

        // Códigos que viven en otra tabla: se devuelve el texto; el valor (o el aviso de «no
        // existe, se mete») se decide al final, con todas las tablas delante.
        if (campo.Tipo == TipoCampo.CodigoPropio) return valor;

        // ¿Cabe en la columna? (aviso, no error: se recorta)
        return Recortar(campo, valor, fila, avisar: true);
    }

    /// <summary>
    /// A value is cut to Longitud and trimmed at the end. For example, with max 10, "Calle Mayor
    /// 123" becomes "Calle Mayo" and "r 123" is lost; with no Longitud it is returned unchanged.
    /// </summary>
    private static string Recortar(CampoDestino campo, string valor, FilaVistaPrevia fila, bool avisar)
    {
        if (campo.Longitud is not { } max || valor.Length <= max) return valor;
        var cortado = valor[..max].TrimEnd();
        if (avisar) fila.Avisar(campo.Clave, NivelAviso.Aviso, $"no cabe ({valor.Length} de {max} caracteres): se queda «{cortado}» (se pierde «{valor[max..].Trim()}»)");
        return cortado;
    }

    // ── Códigos postales y poblaciones ──────────────────────────────────────────────────────────

    private static void ComprobarCodigoPostal(FilaVistaPrevia fila, IContextoImportacion contexto,
        bool esEspana, OpcionesImportacion opciones, Dictionary<string, string> nuevos)
    {
        // Foreign rows skip every postal-code check, including filling the code from the town.
        if (!esEspana) return;
        var cp = fila.Valor("CodigoPostal");
        var ciudad = fila.Valor("Poblacion");

        if (cp.Length == 0)
        {
            // Sin CP pero con población: si la población identifica un solo CP en la tabla, se pone solo.
            if (ciudad.Length == 0) return;
            // Scans every postal code in the table for the town; only a town listed under exactly
            // one code fills the missing code. If it is listed under two codes, the row gets a
            // warning with that count.
            var norm = Normalizar.ParaComparar(ciudad);
            var codigos = contexto.CiudadesPorCodigoPostal
                .Where(kv => kv.Value.Any(c => Normalizar.ParaComparar(c) == norm))
                .Select(kv => kv.Key).ToList();
            if (codigos.Count == 1)
            {
                fila.Valores["CodigoPostal"] = codigos[0];
                fila.Avisar("CodigoPostal", NivelAviso.Info, "sin CP: se pone el " + codigos[0] + ", el único de " + ciudad);
            }
            else fila.Avisar("CodigoPostal", NivelAviso.Aviso, $"falta el código postal ({ciudad} tiene {(codigos.Count == 0 ? "ninguno en la tabla" : $"{codigos.Count} códigos postales")})");
            return;
        }

        // Codes that are not five digits were already warned about in Limpiar and are not checked
        // against the table.
        if (cp.Length != 5 || !cp.All(char.IsDigit)) return;

        // A known code with towns listed is only checked for a town mismatch and never registered
        // again. A code present with an empty list is treated as missing.
        if (contexto.CiudadesPorCodigoPostal.TryGetValue(cp, out var permitidas) && permitidas.Count > 0)
        {
            if (ciudad.Length > 0 && !permitidas.Any(c => CoincidePoblacion(c, ciudad)))
                fila.Avisar("Poblacion", NivelAviso.Aviso, $"el CP {cp} es de {string.Join(" / ", permitidas)}, pero el Excel dice «{ciudad}»");
            return;
        }

        // No está en la tabla. Si el Excel trae la población, se da de alta el par; si no, queda
        // avisado para repasarlo a mano.
        if (opciones.DarDeAltaCodigosPostales && ciudad.Length > 0)
        {
            // The first row with a new code fixes its town, and TryAdd keeps that town. Later rows
            // with a matching town reuse it and get only an info note, while a conflicting town
            // gets a warning and no CodigoPostalNuevo.
            if (nuevos.TryGetValue(cp, out var yaCiudad) && !CoincidePoblacion(yaCiudad, ciudad))
            {
                fila.Avisar("Poblacion", NivelAviso.Aviso, $"el CP {cp} se dará de alta como {yaCiudad} (otra fila), pero aquí dice «{ciudad}»");
                return;
            }
            var primera = !nuevos.ContainsKey(cp);
            nuevos.TryAdd(cp, ciudad);
            fila.CodigoPostalNuevo = (cp, nuevos[cp]);
            fila.Avisar("CodigoPostal", primera ? NivelAviso.Aviso : NivelAviso.Info,
                primera ? "el CP " + cp + " no está en la tabla de códigos postales: se dará de alta como " + nuevos[cp]
                        : $"CP {cp} nuevo (se da de alta una vez, como {nuevos[cp]})");
        }
        else
            fila.Avisar("CodigoPostal", NivelAviso.Aviso, "el CP " + cp + " no está en la tabla de códigos postales" +
                (ciudad.Length == 0 ? " y no hay población para darlo de alta" : string.Empty));
    }

    /// <summary>
    /// Dos formas de escribir la misma ciudad: «Gràcia» y «GRACIA», «Alella, l'» y «L´Alella». Se comparan
    /// sin acentos, sin mayúsculas y sin artículos.
    /// </summary>
    internal static bool CoincidePoblacion(string a, string b)
    {
        // Example: "(l') Ametlla de Mar" and "l'Ametlla de Mar" both lowercase, lose the article
        // to a space, split into ametlla, de and mar, and join as "ametllademar". Since parts are
        // joined without spaces, spacing differences also disappear.
        static string Clave(string s)
        {
            var n = Normalizar.SinAcentos(s).ToLowerInvariant();
            // los artículos entre paréntesis o pegados («(l') Ametlla de Mar», «l'Ametlla»)
            foreach (var t in new[] { "(l')", "(la)", "(el)", "(les)", "(els)", "(los)", "(las)", "(o)", "(a)", "l'", "l’" })
                n = n.Replace(t, " ");
            // lo que queda, sin separadores ni artículos sueltos
            return string.Concat(n.Split([' ', '-', ',', '\'', '’', '(', ')'], StringSplitOptions.RemoveEmptyEntries)
                .Where(p => p is not ("la" or "el" or "les" or "els" or "los" or "las" or "l")));
        }
        return Clave(a) == Clave(b);
    }

    // ── Los códigos guardados en otra tabla ─────────────────────────────────────────────────────

    private static void ComprobarCodigosPropios(FilaVistaPrevia fila, DefinicionDestino destino, IContextoImportacion contexto)
    {
        // Each own-code field is resolved in this order: first as an existing code, then by
        // matching its normalised description, and otherwise it is marked as a new value.
        foreach (var campo in destino.Campos.Where(c => c.Tipo == TipoCampo.CodigoPropio))
        {
            var texto = fila.Valor(campo.Clave);
            if (texto.Length == 0) continue;

            var tabla = contexto.TablaCodigoPropio(campo.Columna);
            // When the table cannot be read, the text is kept as typed, cut to the field length
            // with a warning.
            if (tabla is null) { fila.Valores[campo.Clave] = Recortar(campo, texto, fila, avisar: true); continue; }

            var porCodigo = tabla.CodigoPorDescripcion.Values.FirstOrDefault(c => Normalizar.MismoCodigo(c, texto));
            if (porCodigo is not null) { fila.Valores[campo.Clave] = porCodigo; continue; }

            var norm = Normalizar.ParaComparar(texto);
            var existente = tabla.CodigoPorDescripcion.FirstOrDefault(kv => Normalizar.ParaComparar(kv.Key) == norm).Value;
            if (existente is not null)
            {
                fila.Valores[campo.Clave] = existente;
                fila.Avisar(campo.Clave, NivelAviso.Info, $"{campo.Etiqueta} «{texto}» → código {existente}");
                continue;
            }

            // No existe: se dará de alta al final, una sola vez por valor (con la longitud máxima de la tabla)
            var alta = texto;
            // A new value longer than the table's description length is cut, and the cut text
            // replaces the row value too, so the row and the new entry agree.
            if (tabla.LongitudDescripcion is { } max && alta.Length > max)
            {
                alta = alta[..max].TrimEnd();
                fila.Avisar(campo.Clave, NivelAviso.Aviso, $"la descripción no cabe ({texto.Length} de {max}): se dará de alta como «{alta}»");
                fila.Valores[campo.Clave] = alta;
            }
            // One pending new value per column is kept on the row, keyed by column name.
            fila.CodigosPropiosNuevos[campo.Columna] = alta;
            fila.Avisar(campo.Clave, NivelAviso.Info, $"«{alta}» no existe en {tabla.Tabla}: se dará de alta");
        }
    }

    /// <summary>
    /// Master codes are resolved through BuscarCodigo; an unreadable table or an unknown value
    /// removes the field so the import does not write the typed text.
    /// </summary>
    private static void ComprobarMaestros(FilaVistaPrevia fila, DefinicionDestino destino, IContextoImportacion contexto)
    {
        foreach (var campo in destino.Campos.Where(c => c.Tipo == TipoCampo.CodigoMaestro))
        {
            var texto = fila.Valor(campo.Clave);
            if (texto.Length == 0) continue;

            var tabla = contexto.Maestra(campo.Columna);
            if (tabla is null) { fila.Valores.Remove(campo.Clave); fila.Avisar(campo.Clave, NivelAviso.Aviso, "no se puede leer la tabla de «" + campo.Etiqueta + "»: no se importa"); continue; }

            var codigo = BuscarCodigo(tabla, texto, out var porDescripcion);
            if (codigo is null)
            {
                fila.Valores.Remove(campo.Clave);
                // Only a missing third party on a receipt is an error; every other unknown master
                // value is a warning.
                if (destino.Modo == ModoDestino.Recibos && campo.Clave == "Tercero")
                    fila.Avisar(campo.Clave, NivelAviso.Error, $"{campo.Etiqueta} «{texto}» no existe en {tabla.Tabla}: importa antes la ficha");
                else if (destino.SinFichas)
                    fila.Avisar(campo.Clave, NivelAviso.Aviso, $"{campo.Etiqueta} «{texto}» no existe en {tabla.Tabla}: se deja vacío");
                else
                    fila.Avisar(campo.Clave, NivelAviso.Aviso, $"{campo.Etiqueta} «{texto}» no existe en {tabla.Tabla}: se queda el valor por defecto");
                continue;
            }
            fila.Valores[campo.Clave] = codigo;
            if (porDescripcion) fila.Avisar(campo.Clave, NivelAviso.Info, $"{campo.Etiqueta} «{texto}» → código {codigo}");
        }
    }

    /// <summary>Encuentra el código de una tabla maestra a partir de lo que escribió el gestor.</summary>
    internal static string? BuscarCodigo(TablaMaestra tabla, string texto, out bool porDescripcion)
    {
        // Lookups are tried in order: numeric alias, then code equality ignoring case or leading
        // zeros, then alias by normalised text or number, and last the description. porDescripcion
        // reports whether the result came from something other than the code as typed.
        porDescripcion = false;
        var t = texto.Trim();

        // «001» o «1»
        var num = Normalizar.Numero(t);
        if (num is not null && tabla.Alias.TryGetValue(num, out var porNumero))
        {
            // For a numeric alias, porDescripcion is true only when the returned code differs from
            // the typed text, ignoring case.
            porDescripcion = !string.Equals(porNumero, t, StringComparison.OrdinalIgnoreCase);
            return porNumero;
        }

        foreach (var (codigoTabla, _) in tabla.DescripcionPorCodigo)
        {
            // Example: "001" typed and "1" in the table are both digits-only and equal once
            // leading zeros are stripped, so "1" is returned without marking porDescripcion.
            if (string.Equals(codigoTabla.Trim(), t, StringComparison.OrdinalIgnoreCase)) return codigoTabla;
            // «001» en el Excel y «1» en la tabla (o al revés): se casa por el número,
            // sin los ceros de la izquierda.
            if (t.All(char.IsDigit) && codigoTabla.Trim().All(char.IsDigit)
                && codigoTabla.Trim().Length > 0
                && codigoTabla.Trim().TrimStart('0') == t.TrimStart('0'))
                return codigoTabla;
        }

        // la descripción, sin acentos ni mayúsculas, y el número
        var norm = Normalizar.ParaComparar(t);
        var entero = Normalizar.Numero(t);
        foreach (var clave in new[] { norm, entero ?? string.Empty }.Where(a => a.Length > 0))
            if (tabla.Alias.TryGetValue(clave, out var porTexto)) { porDescripcion = true; return porTexto; }

        // If no description matches, Key comes from a default pair and is null, so the method
        // returns null with porDescripcion false.
        var porDesc = tabla.DescripcionPorCodigo.FirstOrDefault(kv => Normalizar.ParaComparar(kv.Value) == norm).Key;
        porDescripcion = porDesc is not null;
        return porDesc;
    }

    // ── Catálogo: ¿existen en esta base de datos las tablas y columnas que vamos a tocar? ───────

    /// <summary>Devuelve las claves de campo que hay que saltarse (no están en esta base de datos).</summary>
    private static HashSet<string> ComprobarCatalogo(EmparejadoColumnas emparejado, DefinicionDestino destino, IContextoImportacion contexto, VistaPrevia vista)
    {
        // Collects the keys of fields whose column is missing; a column set of null means it could
        // not be read and counts as existing.
        var saltar = new HashSet<string>();

        var cols = contexto.ColumnasDe(destino.TablaFicha);
        var colsDirecciones = contexto.ColumnasDe(TablaDirecciones);
        var colsCuentas = contexto.ColumnasDe(TablaCuentas);
        // Stock columns are fetched only when some field belongs to the stock table; otherwise
        // colsStock stays null and passes every check.
        var colsStock = destino.Campos.Any(c => c.Tabla == TablaCampo.Stock) ? contexto.ColumnasDe("Stocks") : null;

        // A missing code column is reported as a general problem, but rows are still built.
        if (!ExisteColumna(cols, destino.ColumnaCodigo))
            vista.ProblemasGenerales.Add($"⚠ La tabla {destino.TablaFicha} no tiene la columna {destino.ColumnaCodigo}: no se puede importar.");

        foreach (var asignacion in emparejado.Asignaciones)
        {
            var campo = destino.Campo(asignacion.CampoClave);
            if (campo is null || campo.Tabla == TablaCampo.SoloComprobar) continue;

            // Table kinds without their own entry fall back to the bank-account columns.
            var prueba = campo.Tabla switch
            {
                TablaCampo.Ficha => cols,
                TablaCampo.Direccion => colsDirecciones,
                TablaCampo.CuentaBancaria => colsCuentas,
                TablaCampo.Stock => colsStock,
                _ => colsCuentas,
            };
            var tabla = campo.NombreTabla(destino);
            if (!ExisteColumna(prueba, campo.Columna))
            {
                saltar.Add(campo.Clave);
                vista.ProblemasGenerales.Add($"La columna {tabla}.{campo.Columna} («{campo.Etiqueta}») no existe en esta base de datos: ese dato no se importará.");
            }
            // The note about CodCuentaBancaria is added at most once, however many bank-account
            // fields are assigned.
            if (campo.Tabla == TablaCampo.CuentaBancaria && !ExisteColumna(cols, "CodCuentaBancaria") && !vista.ProblemasGenerales.Any(p => p.Contains("CodCuentaBancaria")))
                vista.ProblemasGenerales.Add($"La tabla {destino.TablaFicha} no tiene CodCuentaBancaria: la cuenta se crea pero no queda como principal.");
        }
        return saltar;
    }

    /// <summary>
    /// Case-insensitive linear search; a null set returns true, so unreadable tables never cause
    /// fields to be skipped.
    /// </summary>
    internal static bool ExisteColumna(IReadOnlySet<string>? cols, string columna)
        => cols is null || cols.Any(c => string.Equals(c, columna, StringComparison.OrdinalIgnoreCase));
}
