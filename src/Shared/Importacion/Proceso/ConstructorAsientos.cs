/*
 * Turns the rows of an import preview into accounting entries and checks them, writing results
 * back into each row's values, warnings and group number. Agrupar first checks which columns are
 * mapped, then splits the rows into groups. In opening mode, PrepararApertura turns balances into
 * one group. Otherwise rows are split by the entry-number column or by a running Debe/Haber
 * balance. Each group then gets its date and concept filled in, its accounts checked against the
 * chart from the context, its cost centres trimmed and its balance checked. A group is blocked as
 * a whole when any row fails, and it is flagged when an entry with the same date and total already
 * exists. The static helpers parse amounts, build the duplicate key and format dates and euros.
 */
using System.Globalization;
using SolvaDor.Shared.Importacion.Destinos;

namespace SolvaDor.Shared.Importacion.Proceso;

/// <summary>
/// Agrupa las filas del entendimiento en asientos y revisa lo que una ficha de cuentas no puede ver sola:
/// que cada asiento cuadra, que las cuentas existen, cuáles son nuevas y si el asiento ya está hecho.
/// Solo sirve para el destino de asientos; no hace ninguna llamada de red y puede ejecutarse fuera del
/// hilo de la interfaz.
/// </summary>
public static class ConstructorAsientos
{
    public static void Agrupar(VistaPrevia vista, Emparejado.EmparejadoColumnas emparejado,
        IContextoImportacion contexto)
    {
        OpcionesImportacion op = vista.Opciones;
        string seccion = SeccionDe(op, contexto);
        // When the NumAsiento column is mapped, rows are grouped by that number; otherwise they
        // are grouped by the running balance.
        bool convieneUnNumero = emparejado.De("NumAsiento") is not null;

        TablaMaestra? cuentas = contexto.Maestra("CodCuenta");
        // Lookup of existing entries for the section, keyed in the same shape that ClaveAsiento
        // builds, read further down to flag duplicates.
        IReadOnlyDictionary<string, long> yaHechos = contexto.AsientosExistentes(seccion);
        if (cuentas is null)
            vista.ProblemasGenerales.Add(
                "⚠ No se puede leer el plan contable (SubCuentas08): no se pueden comprobar las cuentas.");

        if (vista.Destino.Modo == ModoDestino.Apertura)
        {
            string[] saldos = ["Saldo", "SaldoDeudor", "SaldoAcreedor", "SumaDebe", "SumaHaber"];
            // Any one of the five balance columns is enough to proceed; the check only fails when
            // none of them is mapped.
            if (saldos.All(c => emparejado.De(c) is null))
                vista.ProblemasGenerales.Add(
                    "⚠ Falta la columna del saldo (un Saldo con signo, Saldo deudor y acreedor, " +
                    "o las sumas del Debe y del Haber).");
        }
        else if (emparejado.De("Debe") is null && emparejado.De("Haber") is null
            && emparejado.De("Importe") is null)
            vista.ProblemasGenerales.Add("⚠ Falta la columna del importe (Debe y Haber, o un Importe con signo).");

        // Reparto en asientos: cada fila pasa a pertenecer a un asiento y cada asiento se revisa de una vez.
        var asientos = vista.Destino.Modo == ModoDestino.Apertura
            ? PrepararApertura(vista, contexto, seccion)
            : new List<List<FilaVistaPrevia>>();
        if (vista.Destino.Modo != ModoDestino.Apertura)
        {
        foreach (FilaVistaPrevia fila in vista.Filas)
        {
            // A signed Importe is moved into Debe or Haber only when both are empty. For example,
            // "-150.5" becomes Haber "150.5", and an explicit Debe or Haber always wins.
            if (fila.Valor("Debe").Length == 0 && fila.Valor("Haber").Length == 0
                && fila.Valor("Importe") is { Length: > 0 } imp)
            {
                decimal v = Dec(imp);
                fila.Valores[v >= 0 ? "Debe" : "Haber"] = Math.Abs(v)
                    .ToString(CultureInfo.InvariantCulture);
            }
            // Dec returns 0 for text it cannot parse, so an unreadable amount is also marked
            // SinImporte here.
            if (Dec(fila.Valor("Debe")) == 0 && Dec(fila.Valor("Haber")) == 0)
            {
                fila.SinImporte = true;
                fila.Avisar(null, NivelAviso.Info, "apunte sin importe: no se escribe");
            }
        }

        if (convieneUnNumero)
        {
            var porNumero = new Dictionary<string, List<FilaVistaPrevia>>(StringComparer.OrdinalIgnoreCase);
            string? actual = null;
            // A blank NumAsiento inherits the last number seen. If a number reappears after
            // another, its rows join the earlier group, because the dictionary ignores case and
            // keeps one list per number.
            foreach (FilaVistaPrevia fila in vista.Filas)
            {
                string numero = fila.Valor("NumAsiento");
                if (numero.Length > 0)
                    actual = numero;
                if (actual is null)
                {
                    // filas antes del primer número: no se pierden, quedan como un asiento aparte
                    asientos.Add([fila]);
                    continue;
                }
                if (!porNumero.TryGetValue(actual, out var grupo))
                {
                    porNumero[actual] = grupo = [];
                    asientos.Add(grupo);
                }
                grupo.Add(fila);
            }
        }
        else
        {
            // Cada asiento termina cuando el Debe y el Haber aplicados ya suman lo mismo
            var actual = new List<FilaVistaPrevia>();
            decimal aplicado = 0;          // signo: positivo, trae al Haber; negativo, trae al Debe
            foreach (FilaVistaPrevia fila in vista.Filas)
            {
                actual.Add(fila);
                aplicado += Dec(fila.Valor("Debe")) - Dec(fila.Valor("Haber"));
                // Rounding to cents avoids tiny leftovers. For example, rows Debe 100, Haber 60
                // and Haber 40 give aplicado 100, 40, 0, so the group closes on the third row.
                // Rows without an amount never close a group by themselves, so a leading empty row
                // joins the next entry.
                if (Math.Round(aplicado, 2) == 0 && actual.Any(f => !f.SinImporte))
                {
                    asientos.Add(actual);
                    actual = [];
                    aplicado = 0;
                }
            }
            // Rows left over that never balanced still form a final group, and the balance check
            // below reports them.
            if (actual.Count > 0)
                asientos.Add(actual);
        }
        }    // cierra el if (!Apertura) del reparto

        // Shared across all groups in this call, so each new account is registered only once, with
        // the first title found.
        var cuentasNuevas = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        int grupoN = 0;
        foreach (List<FilaVistaPrevia> asiento in asientos)
        {
            grupoN++;
            foreach (FilaVistaPrevia fila in asiento)
                fila.Grupo = grupoN;

            // With numbering, the label uses the first row's number when it has one. Otherwise it
            // falls back to the first row's Excel row.
            string nombre = !convieneUnNumero
                ? $"el asiento de la fila {asiento[0].FilaExcel}"
                : asiento[0].Valor("NumAsiento") is { Length: > 0 } nA
                    ? $"el asiento {nA} del Excel"
                    : $"el asiento de la fila {asiento[0].FilaExcel}";
            if (vista.Destino.Modo == ModoDestino.Apertura)
                nombre = "el asiento de apertura";

            // Fecha y concepto: los del asiento, para todas sus filas
            string fechaIso = asiento.Select(f => f.Valor("Fecha")).FirstOrDefault(x => x.Length > 0) ?? string.Empty;
            // The first non-empty date in the group applies to every row. If there is none, each
            // row gets one "no date" error unless it already has a date error.
            foreach (FilaVistaPrevia fila in asiento)
                if (fechaIso.Length == 0)
                {
                    if (!fila.Avisos.Any(a => a.CampoClave == "Fecha" && a.Nivel == NivelAviso.Error))
                        fila.Avisar("Fecha", NivelAviso.Error, "el asiento no tiene fecha");
                }
                else if (fila.Valor("Fecha").Length == 0)
                    fila.Valores["Fecha"] = fechaIso;
                else if (fila.Valor("Fecha") != fechaIso)
                {
                    fila.Avisar("Fecha", NivelAviso.Aviso,
                        $"fecha distinta de la del asiento: va con la del asiento ({Mostrar(fechaIso)})");
                    fila.Valores["Fecha"] = fechaIso;
                }
            string concepto = string.Empty;
            // The concept carries forward only. A row with its own concept starts a new one, and
            // rows above the first concept stay empty.
            foreach (FilaVistaPrevia fila in asiento)
            {
                if (fila.Valor("Concepto").Length > 0)
                    concepto = fila.Valor("Concepto");
                else if (concepto.Length > 0)
                    fila.Valores["Concepto"] = concepto;
            }

            // Cuenta
            foreach (FilaVistaPrevia fila in asiento.Where(f => !f.SinImporte))
            {
                string cuenta = fila.Valor("Cuenta");
                if (cuenta.Length == 0)
                {
                    if (!fila.Avisos.Any(a => a.CampoClave == "Cuenta" && a.Nivel == NivelAviso.Error))
                        fila.Avisar("Cuenta", NivelAviso.Error, "falta la cuenta");
                    continue;
                }
                // Only subaccounts of exactly the company's length are accepted. Shorter or longer
                // codes stop here, before the chart lookup.
                if (cuenta.Length != op.LongitudCuentas)
                {
                    fila.Avisar("Cuenta", NivelAviso.Error,
                        $"la cuenta {cuenta} tiene {cuenta.Length} cifras y las subcuentas de esta empresa " +
                        $"tienen {op.LongitudCuentas}");
                    continue;
                }
                // Without a readable chart, existence cannot be checked, so only the emptiness and
                // length rules apply.
                if (cuentas is null)
                    continue;
                if (!cuentas.DescripcionPorCodigo.ContainsKey(cuenta))
                {
                    string titulo = fila.Valor("TituloCuenta");
                    // A later row with an already-registered new account only gets an Info note.
                    // CodigosPropiosNuevos is set on the first row only.
                    if (cuentasNuevas.TryGetValue(cuenta, out string? ya))
                        fila.Avisar("Cuenta", NivelAviso.Info,
                            $"cuenta nueva {cuenta} «{ya}» (se da de alta una vez)");
                    else if (titulo.Length > 0)
                    {
                        cuentasNuevas[cuenta] = titulo;
                        // The new account's title is recorded on this row for the code
                        // "CodCuenta".
                        fila.CodigosPropiosNuevos["CodCuenta"] = titulo;
                        fila.Avisar("Cuenta", NivelAviso.Info,
                            $"la cuenta {cuenta} no existe: se dará de alta como «{titulo}»");
                    }
                    else
                        fila.Avisar("Cuenta", NivelAviso.Error,
                            $"la cuenta {cuenta} no existe en el plan contable " +
                            "(trae una columna con el título de la cuenta para darla de alta)");
                }
            }

            // Centro de coste: solo cuentas 6 y 7
            foreach (FilaVistaPrevia fila in asiento
                .Where(f => f.Valor("CentroCoste").Length > 0
                    && !(f.Valor("Cuenta") is { Length: > 0 } c && c[0] is '6' or '7')))
            {
                // The cost centre is removed from the values, not just flagged, so it is not
                // written for accounts outside groups 6 and 7.
                fila.Valores.Remove("CentroCoste");
                fila.Avisar("CentroCoste", NivelAviso.Info,
                    "el centro de coste solo va en cuentas 6 y 7: en esta no se pone");
            }

            // Cuadre
            decimal debe = Math.Round(asiento.Sum(f => Dec(f.Valor("Debe"))), 2);
            decimal haber = Math.Round(asiento.Sum(f => Dec(f.Valor("Haber"))), 2);
            // In opening mode the imbalance is also raised as a general problem, besides the
            // per-row errors below.
            if (debe != haber && vista.Destino.Modo == ModoDestino.Apertura)
                vista.ProblemasGenerales.Add(
                    $"El balance no cuadra: saldos deudores {Euros(debe)}, acreedores {Euros(haber)} " +
                    $"(diferencia {Euros(debe - haber)}). Revisa que estén todas las cuentas, también la 129 del resultado.");
            if (debe != haber)
                foreach (FilaVistaPrevia fila in asiento)
                    fila.Avisar(null, NivelAviso.Error,
                        $"{Mayuscula(nombre)} no cuadra: Debe {Euros(debe)}, Haber {Euros(haber)} " +
                        $"(diferencia {Euros(debe - haber)})");
            else if (debe == 0)
                foreach (FilaVistaPrevia fila in asiento)
                    fila.Avisar(null, NivelAviso.Error, $"{Mayuscula(nombre)} no tiene importes");
            // These errors are added after the balance errors, so those two messages are excluded
            // by their text. Otherwise every unbalanced group would look as if it had a bad row.
            FilaVistaPrevia? mala = asiento.FirstOrDefault(f =>
                f.Avisos.Any(a => a.Nivel == NivelAviso.Error
                    && !a.Mensaje.Contains("no cuadra") && !a.Mensaje.Contains("no tiene importes")));
            // Every other row without its own error gets one naming the bad row, so the whole
            // entry is held back rather than imported partly.
            if (mala is not null)
                foreach (FilaVistaPrevia fila in asiento.Where(f => f != mala
                    && !f.Avisos.Any(a => a.Nivel == NivelAviso.Error)))
                    fila.Avisar(null, NivelAviso.Error,
                        $"la fila {mala.FilaExcel} de {nombre} no entra: el asiento no se importa");

            // ¿Ya hecho? Mismo día y mismo total = huella que deja el convenio de importar
            if (vista.Destino.Modo != ModoDestino.Apertura && fechaIso.Length > 0 && debe == haber && debe != 0
                && yaHechos.TryGetValue(ClaveAsiento(DateTime.ParseExact(fechaIso, "yyyy-MM-dd",
                    CultureInfo.InvariantCulture), debe), out long numeroHecho))
            {
                var posible = new PosibleDuplicado(numeroHecho.ToString(CultureInfo.InvariantCulture), false,
                    $"ya hay un asiento del {Mostrar(fechaIso)} por {Euros(debe)} en la sección {seccion} (el {numeroHecho})");
                foreach (FilaVistaPrevia fila in asiento)
                {
                    // Every row of the group carries the same duplicate marker, and the message
                    // states whether the duplicates policy imports it anyway or skips it.
                    fila.Duplicado = posible;
                    fila.Avisar(null, NivelAviso.Aviso,
                        "posible duplicado: " + posible.Motivo + " → " +
                        (op.Duplicados == PoliticaDuplicados.CrearIgualmente
                            ? "se importará igualmente" : "se saltará"));
                }
            }
        }
    }

    /// <summary>
    /// El asiento de apertura es todo su propio: en el plan contable lo marca el 1 del ejercicio.
    /// Sale de la ficha de saldos, con sus saldos de cierre del ejercicio anterior, y cuadra por sí mismo.
    /// Si ya hay un asiento número 1 en esa fecha y sección, se avisa.
    /// </summary>
    private static List<List<FilaVistaPrevia>> PrepararApertura(VistaPrevia vista,
        IContextoImportacion contexto, string seccion)
    {
        OpcionesImportacion op = vista.Opciones;
        // With no opening date set, January 1 of the current year is used, and the time part is
        // dropped.
        DateTime fecha = (op.FechaApertura ?? new DateTime(DateTime.Today.Year, 1, 1)).Date;
        string fechaIso = fecha.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        // The opening entry is counted as entry number 1 in this section and date, and an existing
        // one only raises a general warning.
        int yaHechos = contexto.ContarApuntes(seccion, fecha, 1);
        if (yaHechos > 0)
            vista.ProblemasGenerales.Add(
                "⚠ Ya hay un asiento de apertura (el nº 1 del " + fecha.ToString("dd/MM/yyyy") +
                ", sección " + seccion + ") con " + yaHechos + " apuntes. " +
                "Anúlalo antes desde Contabilidad → Ejercicios si quieres volver a cargar los saldos.");

        foreach (FilaVistaPrevia fila in vista.Filas)
        {
            // Date and concept are fixed for every row, including the ones skipped below.
            fila.Valores["Fecha"] = fechaIso;
            fila.Valores["Concepto"] = "Asiento de apertura";
            string cuenta = fila.Valor("Cuenta");
            // A row with no account that has no account error yet is a title or total line, so it
            // is skipped without an error.
            if (cuenta.Length == 0 && !fila.Avisos.Any(a => a.CampoClave == "Cuenta" && a.Nivel == NivelAviso.Error))
            {
                fila.SinImporte = true;
                fila.Avisar(null, NivelAviso.Info,
                    "fila sin cuenta (un título o un total del balance): no se apunta");
                continue;
            }

            bool demSaldosPorTipo = fila.Valor("SaldoDeudor").Length > 0 || fila.Valor("SaldoAcreedor").Length > 0;
            // Saldo takes priority, then SaldoDeudor minus SaldoAcreedor, then SumaDebe minus
            // SumaHaber. For example, deudor 500 with an empty acreedor gives 500.
            decimal saldo = fila.Valor("Saldo").Length > 0 ? Dec(fila.Valor("Saldo"))
                : demSaldosPorTipo ? Dec(fila.Valor("SaldoDeudor")) - Dec(fila.Valor("SaldoAcreedor"))
                : Dec(fila.Valor("SumaDebe")) - Dec(fila.Valor("SumaHaber"));
            // A code shorter than the subaccount length is treated as a subtotal line and skipped,
            // not reported as an error.
            if (cuenta.Length > 0 && cuenta.Length < op.LongitudCuentas)
            {
                fila.SinImporte = true;
                fila.Avisar("Cuenta", NivelAviso.Info,
                    cuenta + " es una cuenta de grupo (un subtotal del balance): no se apunta");
                continue;
            }
            if (saldo == 0)
            {
                fila.SinImporte = true;
                fila.Avisar(null, NivelAviso.Info, "saldo cero: no se apunta");
                continue;
            }
            // A positive balance goes to Debe and a negative one to Haber. For example, -300
            // becomes Haber "300".
            fila.Valores[saldo > 0 ? "Debe" : "Haber"] = Math.Abs(saldo)
                .ToString(CultureInfo.InvariantCulture);
        }

        // All rows, skipped ones included, form the single opening group. An empty sheet yields no
        // groups.
        return vista.Filas.Count == 0 ? []
            : [vista.Filas.ToList()];
    }

    public static string SeccionDe(OpcionesImportacion op, IContextoImportacion contexto)
        => !string.IsNullOrWhiteSpace(op.Seccion) ? op.Seccion.Trim() : contexto.SeccionPorDefecto;

    public static string ClaveAsiento(DateTime fecha, decimal total)
        => fecha.ToString("yyyy-MM-dd") + "|" + Math.Round(total, 2).ToString("0.00", CultureInfo.InvariantCulture);

    public static decimal Dec(string v) =>
        decimal.TryParse(v, NumberStyles.Float | NumberStyles.AllowThousands | NumberStyles.AllowTrailingSign,
            CultureInfo.InvariantCulture, out decimal d) ? d : 0;

    /// <summary>
    /// A yyyy-MM-dd date becomes dd/MM/yyyy, and any other text is returned unchanged.
    /// </summary>
    public static string Mostrar(string fechaIso) => DateTime.TryParseExact(fechaIso, "yyyy-MM-dd",
        CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dt)
            ? dt.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) : fechaIso;

    /// <summary>
    /// This uses Spanish grouping, so 1234.5 is shown as "1.234,50".
    /// </summary>
    public static string Euros(decimal d) => d.ToString("N2", CultureInfo.GetCultureInfo("es-ES"));

    private static string Mayuscula(string s) =>
        s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];
}
