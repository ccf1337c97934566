using System.Globalization;
using System.Numerics;
using System.Text;

namespace SolvaDor.Shared.Datos;

/// <summary>
/// Los datos que se siembran para que la ventana de conciliación bancaria se pueda
/// probar sin tenerlos inventados a mano.
///
/// <para>Los importes son cifras de ejemplo, iguales para todo el mundo.</para>
///
/// <list type="bullet">
///   <item>Lote 1, el más antiguo: cobros a clientes, pagos de proveedores y movimientos
///   con regla.</item>
///   <item>Lote 2, el del último mes: cobros y pagos que casan o piden decisiones,
///   movimientos con regla y movimientos sin identificar.</item>
///   <item>Lote 3, la tanda de importar: movimientos nuevos fechados hoy y los dos más
///   recientes del lote 2 repetidos, que la importación tiene que descartar.</item>
/// </list>
/// </summary>
public static class DatosConciliacionDemostracion
{
    public const string CuentaCorriente = "5720000000";
    public const string CuentaAhorro = "5720000002";

    /// <summary>Las descripciones de las dos cuentas bancarias de demostración.</summary>
    public static string DescripcionCorriente => "Banco de demostración, cuenta corriente";
    public static string DescripcionAhorro => "Banco de demostración, cuenta de ahorro";

    public static string IbanCorriente => Iban("9999", "0001", "0012345678");
    public static string IbanAhorro => Iban("9999", "0001", "0087654321");

    /// <summary>
    /// El saldo con el que arrancan los extractos de demostración.
    /// </summary>
    public const decimal SaldoInicial = 25340.75m;

    /// <summary>
    /// Las cuentas del PGC de las que cuelgan las subcuentas de demostración, con su
    /// naturaleza: D deudora, H acreedora.
    /// </summary>
    public static IReadOnlyList<CuentaInicial> Cuentas { get; } =
    [
        new("475", "Hacienda Pública, acreedora por conceptos fiscales", "H", false),
        new("625", "Primas de seguros", "D", true),
        new("626", "Servicios bancarios y similares", "D", true),
        new("628", "Suministros", "D", true),
        new("629", "Otros servicios", "D", true),
        new("640", "Sueldos y salarios", "D", true),
        new("769", "Otros ingresos financieros", "H", true),
    ];

    /// <summary>
    /// Las subcuentas de demostración. La de la cuenta de ahorro lleva la categoría de
    /// entidad B.
    /// </summary>
    public static IReadOnlyList<SubcuentaInicial> Subcuentas { get; } =
    [
        new("4750000000", "H.P. acreedora por IVA", "H", false, ""),
        new("5720000002", "Bancos, cuenta de ahorro", "D", false, "B"),
        new("6250000000", "Primas de seguros", "D", true, ""),
        new("6260000000", "Servicios bancarios y similares", "D", true, ""),
        new("6280000001", "Suministros: electricidad", "D", true, ""),
        new("6280000002", "Suministros: teléfono e internet", "D", true, ""),
        new("6290000000", "Otros servicios", "D", true, ""),
        new("6400000000", "Sueldos y salarios", "D", true, ""),
        new("7690000000", "Otros ingresos financieros", "H", true, ""),
    ];

    /// <summary>
    /// Las reglas de demostración: el texto que tiene que decir el movimiento, el concepto
    /// y la subcuenta a la que lleva. <see cref="Comprobar"/> verifica que cada una lleve
    /// a una subcuenta sembrada.
    /// </summary>
    public static IReadOnlyList<ReglaDemo> Reglas { get; } =
    [
        new("COMISION MANTENIMIENTO", "Comisión bancaria", "6260000000", true),
        new("COMISION TRANSFERENCIA", "Comisión bancaria", "6260000000", true),
        new("LIQUIDACION INTERESES", "Intereses", "7690000000", true),
        new("SEGUROS EJEMPLO", "Seguro", "6250000000", false),
        new("ENERGIA EJEMPLO", "Suministro", "6280000001", false),
        new("TELECOM EJEMPLO", "Suministro", "6280000002", false),
        new("AEAT MODELO 303", "Impuestos", "4750000000", false),
        new("NOMINA", "Nómina", "6400000000", false),
        new("TRASPASO A CUENTA AHORRO", "Traspaso", "5720000002", false),
    ];

    /// <summary>El texto con el que el banco identifica a un cliente por su alias.</summary>
    public static string PatronAliasCliente(string codTercero) => "ORDENANTE REF " + Ultimos(codTercero, 4);

    /// <summary>El texto con el que el banco identifica a un proveedor por su alias.</summary>
    public static string PatronAliasProveedor(string codTercero) => "ADEUDO DOMICILIADO REF " + Ultimos(codTercero, 4);

    /// <summary>
    /// Construye los tres lotes de movimientos y los alias a partir de los recibos
    /// pendientes. El alias de un cliente y el de un proveedor se escriben de forma
    /// distinta (<see cref="PatronAliasCliente"/> y <see cref="PatronAliasProveedor"/>).
    /// </summary>
    public static (List<MovimientoDemo> Movimientos, List<AliasDemo> Alias) Generar(
        DateTime hoy, IReadOnlyList<ReciboPendienteDemo> pendientes)
    {
        var movimientos = new List<MovimientoDemo>();
        var alias = new List<AliasDemo>();
        var refN = 4100;
        // The post-increment makes the first reference REF4100. The order of the Ref() calls below
        // fixes which movement gets which reference.
        string Ref() => "REF" + refN++.ToString(CultureInfo.InvariantCulture);

        // El lote 1 cae entre 60 y 33 días antes de hoy; el lote 2, en los últimos
        // veintinueve días.
        DateTime Fecha(int lote, int i) => hoy.Date.AddDays(
            lote == 1 ? -60 + (i * 2 % 28) : -29 + (i * 2 % 27));

        // Receipts of 0.50 or less and those without a name never produce movements, so the
        // derived amounts below cannot fall near zero.
        var porCliente = pendientes
            .Where(p => p.EsCliente && p.Importe > .5m && !string.IsNullOrWhiteSpace(p.Nombre))
            .GroupBy(p => p.CodTercero).OrderBy(g => g.Key, StringComparer.Ordinal).ToList();
        // Each customer code is used in at most one scenario, and codes that differ only in case
        // count as the same customer. Utilizar takes the first unused group in ordinal code order,
        // or null when none fits; in that case its scenario is skipped.
        var usados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        IGrouping<string, ReciboPendienteDemo>? Utilizar(Func<IGrouping<string, ReciboPendienteDemo>, bool> cumple)
        {
            var g = porCliente.FirstOrDefault(x => !usados.Contains(x.Key) && cumple(x));
            if (g is not null) usados.Add(g.Key);
            return g;
        }

        // Cobros de clientes.
        //   Un cliente con dos recibos pendientes: el banco lo cobró todo en una
        //   transferencia, el aula lo reparte con «Dividir».
        if (Utilizar(g => g.Count() >= 2) is { } dos)
        {
            var rs = dos.OrderBy(x => x.Vencimiento).Take(2).ToList();
            movimientos.Add(new(2, Fecha(2, 1),
                $"TRANSFERENCIA {Mayus(rs[0].Nombre)} FRAS {rs[0].NumFactura} Y {rs[1].NumFactura}",
                rs.Sum(x => x.Importe), Ref(),
                "un cobro que paga dos facturas: Dividir"));
        }
        //   Hasta cinco clientes más, cobrados por el importe de su recibo más antiguo.
        var clientesDeCobro = 0;
        foreach (var g in porCliente.Where(x => !usados.Contains(x.Key)).ToList())
        {
            // At most five customers are taken here; the first two go to batch 1 and the rest to
            // batch 2. With fewer customers the loop simply ends early.
            if (clientesDeCobro == 5) break;
            usados.Add(g.Key);
            var r = g.OrderBy(x => x.Vencimiento).First();
            movimientos.Add(new(clientesDeCobro < 2 ? 1 : 2, Fecha(clientesDeCobro < 2 ? 1 : 2, clientesDeCobro + 3),
                "TRANSFERENCIA DE " + Mayus(r.Nombre), r.Importe, Ref(),
                "cobro que casa con un recibo pendiente"));
            clientesDeCobro++;
        }
        //   Un cliente cuyo recibo viene con la comisión DESCONTADA: casa por el nombre y
        //   la diferencia hay que darla de alta en la línea de diferencia.
        if (Utilizar(g => g.Any(x => x.Importe > 10m)) is { } comisionado)
        {
            // Requiring more than 10 keeps the amount positive after subtracting 3.50; for
            // example, 10.01 becomes 6.51.
            var r = comisionado.First(x => x.Importe > 10m);
            movimientos.Add(new(2, Fecha(2, 9), "TRANSFERENCIA " + Mayus(r.Nombre) + " FRA " + r.NumFactura,
                r.Importe - 3.50m, Ref(),
                "cobro con 3,50 de comisión descontada: línea de diferencia"));
        }
        //   Una entrega a cuenta del 40 % de un recibo: el cliente se reconoce, pero no hay
        //   recibo por ese importe.
        if (Utilizar(g => g.Any(x => x.Importe > 50m)) is { } conResto)
        {
            var r = conResto.First(x => x.Importe > 50m);
            // Forty percent is rounded to cents; for example, 123.45 × 0.4 = 49.38.
            movimientos.Add(new(2, Fecha(2, 11), "ENTREGA A CUENTA " + Mayus(r.Nombre),
                Math.Round(r.Importe * .4m, 2), Ref(),
                "cliente reconocido sin recibo por ese importe: cobro pendiente de asignar"));
        }
        //   Un cobro de ALIAS de cliente: el banco no pone el nombre.
        if (Utilizar(_ => true) is { } porAlias)
        {
            var r = porAlias.First();
            var patron = PatronAliasCliente(r.CodTercero);
            alias.Add(new(patron, true, r.CodTercero, r.Nombre));
            movimientos.Add(new(1, Fecha(1, 13), "TRANSF " + patron, r.Importe, Ref(),
                "cobro que casa por ALIAS (el banco no pone el nombre)"));
        }
        //   Cuatro pagos de proveedor y un ALIAS de proveedor.
        var porProveedor = pendientes
            .Where(p => !p.EsCliente && p.Importe > .5m && !string.IsNullOrWhiteSpace(p.Nombre))
            .GroupBy(p => p.CodTercero).OrderBy(g => g.Key, StringComparer.Ordinal).ToList();
        var pagosDeProveedor = 0;
        // The first four suppliers are paid by name, and only a fifth supplier gets the alias
        // payment, after which the loop stops. With four or fewer suppliers no supplier alias is
        // created.
        foreach (var g in porProveedor)
        {
            var r = g.OrderBy(x => x.Vencimiento).First();
            if (pagosDeProveedor < 4)
                movimientos.Add(new(pagosDeProveedor < 2 ? 1 : 2, Fecha(pagosDeProveedor < 2 ? 1 : 2, pagosDeProveedor + 15),
                    "RECIBO SEPA " + Mayus(r.Nombre), -r.Importe, Ref(),
                    "pago que casa con un recibo de proveedor pendiente"));
            else
            {
                var patron = PatronAliasProveedor(r.CodTercero);
                alias.Add(new(patron, false, r.CodTercero, r.Nombre));
                movimientos.Add(new(2, Fecha(2, 19), patron, -r.Importe, Ref(),
                    "pago que casa por ALIAS de proveedor"));
                break;
            }
            pagosDeProveedor++;
        }
        //   Las reglas: comisiones, intereses, seguro, suministros, impuestos, nómina y
        //   traspaso.
        movimientos.Add(new(1, Fecha(1, 20), "COMISION MANTENIMIENTO CUENTA", -12.00m, Ref(), "regla, se concilia sola"));
        movimientos.Add(new(2, Fecha(2, 20), "COMISION MANTENIMIENTO CUENTA", -12.00m, Ref(), "regla, se concilia sola"));
        movimientos.Add(new(2, Fecha(2, 21), "COMISION TRANSFERENCIA EMITIDA", -1.50m, Ref(), "regla, se concilia sola"));
        movimientos.Add(new(2, Fecha(2, 22), "LIQUIDACION INTERESES A FAVOR", 0.85m, Ref(), "regla de ingreso, se concilia sola"));
        movimientos.Add(new(1, Fecha(1, 22), "RECIBO SEGUROS EJEMPLO POLIZA 7781", -86.40m, Ref(), "regla, se propone y se confirma"));
        movimientos.Add(new(1, Fecha(1, 24), "RECIBO ENERGIA EJEMPLO", -312.55m, Ref(), "regla de suministro"));
        movimientos.Add(new(2, Fecha(2, 24), "RECIBO TELECOM EJEMPLO FIBRA Y MOVIL", -64.90m, Ref(), "regla de suministro"));
        movimientos.Add(new(2, Fecha(2, 25), "AEAT MODELO 303 3T", -1245.30m, Ref(), "regla de impuestos"));
        movimientos.Add(new(1, Fecha(1, 26), "NOMINA EMPLEADO 01", -1850.00m, Ref(), "regla de nómina"));
        movimientos.Add(new(2, Fecha(2, 26), "NOMINA EMPLEADO 01", -1850.00m, Ref(), "regla de nómina (mismo concepto, otro mes)"));
        movimientos.Add(new(2, Fecha(2, 27), "TRASPASO A CUENTA AHORRO", -2000.00m, Ref(), "regla de traspaso entre cuentas propias"));
        //   Movimientos sin nada a lo que casar.
        movimientos.Add(new(1, Fecha(1, 27), "INGRESO EN EFECTIVO OFICINA 0001", 500.00m, Ref(), "sin identificar"));
        movimientos.Add(new(2, Fecha(2, 7), "TRANSFERENCIA RECIBIDA REF 88231", 275.00m, Ref(), "sin identificar: hay que decir de quién es"));
        movimientos.Add(new(2, Fecha(2, 13), "COMPRA TARJETA TIENDA EJEMPLO", -59.99m, Ref(), "gasto sin factura en el programa: pendiente de factura"));
        //   El comercio que liquida por TPV: el tipo se reconoce, lo que falta es el
        //   destino.
        movimientos.Add(new(2, Fecha(2, 15), "LIQUIDACION TPV COMERCIO 4471", 1280.40m, Ref(), "tarjeta: el tipo lo reconoce, el destino no"));

        // Los dos movimientos más recientes del lote 2 vuelven en el lote 3, como si el
        // fichero se hubiera descargado otra vez: la importación tiene que descartarlos.
        foreach (var repetido in movimientos.Where(m => m.Lote == 2)
                     .OrderByDescending(m => m.Fecha).Take(2).ToList())
            movimientos.Add(repetido with { Lote = 3,
                QueSePrueba = "REPETIDA: ya está importada, la importación la tiene que descartar" });

        // LOTE 3: la tanda de importar, con movimientos nuevos fechados hoy.
        movimientos.Add(new(3, hoy.Date, "COMISION MANTENIMIENTO CUENTA", -12.00m, Ref(), "regla, se concilia sola"));
        movimientos.Add(new(3, hoy.Date, "RECIBO ENERGIA EJEMPLO", -298.10m, Ref(), "regla de suministro"));
        movimientos.Add(new(3, hoy.Date, "TRANSFERENCIA RECIBIDA REF 90415", 640.00m, Ref(), "sin identificar"));
        movimientos.Add(new(3, hoy.Date, "LIQUIDACION TPV COMERCIO 4471", 932.15m, Ref(), "tarjeta"));

        // List.Sort is not stable, so movements with the same batch and date can come out in any
        // order. Saldos reorders by reference for that reason.
        movimientos.Sort((a, b) => a.Lote != b.Lote ? a.Lote.CompareTo(b.Lote) : a.Fecha.CompareTo(b.Fecha));
        return (movimientos, alias);
    }

    /// <summary>
    /// El saldo CONTABLE de la cuenta tras cada movimiento: el saldo inicial más los de
    /// los <b>lotes 1 y 2</b>, por orden de fecha y, a igualdad, por referencia. El lote 3
    /// queda fuera porque son los movimientos nuevos, los de la tanda de importar.
    /// </summary>
    public static Dictionary<MovimientoDemo, decimal> Saldos(IEnumerable<MovimientoDemo> movimientos)
    {
        // The records compare by value, so the dictionary keys on the instance instead. Callers
        // must look up balances with the same objects they passed in.
        var saldos = new Dictionary<MovimientoDemo, decimal>(ReferenceEqualityComparer.Instance);
        var saldo = SaldoInicial;
        // Only batches 1 and 2 accumulate. The batch 3 copies of repeated movements share date and
        // reference with their batch 2 originals but get no balance.
        foreach (var m in movimientos.Where(x => x.Lote is 1 or 2)
                     .OrderBy(x => x.Fecha).ThenBy(x => x.Referencia, StringComparer.Ordinal))
        {
            saldo += m.Importe;
            saldos[m] = saldo;
        }
        return saldos;
    }

    /// <summary>
    /// El CSV de los movimientos del lote 3, separado por punto y coma, con los importes
    /// al céntimo y la coma decimal.
    /// </summary>
    public static string Csv(IEnumerable<MovimientoDemo> movimientos)
    {
        // The es-ES culture gives the decimal comma; the date format has no culture-dependent
        // parts.
        var cultura = CultureInfo.GetCultureInfo("es-ES");
        var lineas = new List<string> { "Fecha;" + "Concepto;" + "Importe;" + "Referencia" };
        foreach (var m in movimientos.Where(x => x.Lote == 3))
            lineas.Add($"{m.Fecha:dd/MM/yyyy};{m.Concepto};{m.Importe.ToString("0.00", cultura)};{m.Referencia}");
        // Lines end in CRLF, and the last line is followed by one as well.
        return string.Join("\r\n", lineas) + "\r\n";
    }

    /// <summary>
    /// Las reglas que llevan a una subcuenta que no se siembra, las subcuentas que no
    /// cuelgan de ninguna cuenta sembrada y los IBAN que no son válidos.
    /// </summary>
    public static List<string> Comprobar()
    {
        var fallos = new List<string>();
        foreach (var r in Reglas)
            if (!Subcuentas.Any(s => s.Codigo == r.CodCuenta))
                fallos.Add($"La regla «{r.Patron}» manda a {r.CodCuenta}, que no se siembra.");
        foreach (var s in Subcuentas)
            if (!Cuentas.Any(c => s.Codigo.StartsWith(c.Codigo, StringComparison.Ordinal))
                && !s.Codigo.StartsWith("572", StringComparison.Ordinal))
                fallos.Add($"La subcuenta {s.Codigo} no cuelga de ninguna cuenta sembrada.");
        foreach (var iban in new[] { IbanCorriente, IbanAhorro })
            if (!IbanValido(iban)) fallos.Add($"El IBAN {iban} no es válido.");
        return fallos;
    }

    /// <summary>
    /// Accents are removed by decomposing and dropping the combining marks, as a bank statement
    /// would print the name; for example, "José Núñez" becomes "JOSE NUNEZ".
    /// </summary>
    private static string Mayus(string texto) => texto.Trim().ToUpperInvariant()
        .Normalize(NormalizationForm.FormD)
        .Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
        .Aggregate(new StringBuilder(), (sb, c) => sb.Append(c)).ToString().Normalize(NormalizationForm.FormC);

    private static string Ultimos(string texto, int n) =>
        texto.Length <= n ? texto : texto[^n..];

    /// <summary>
    /// Un IBAN español con los dígitos de control calculados.
    /// </summary>
    public static string Iban(string entidad, string oficina, string cuenta)
    {
        int[] pesos = [1, 2, 4, 8, 5, 10, 9, 7, 3, 6];
        // This is the Spanish account-number control digit: each digit is multiplied by its weight
        // and the result is 11 minus the sum mod 11. A result of 11 becomes 0 and 10 becomes 1, so
        // the digit is always a single figure.
        int Dc(string diez) { int s = 0; for (int i = 0; i < 10; i++) s += (diez[i] - '0') * pesos[i]; var r = 11 - s % 11; return r == 11 ? 0 : r == 10 ? 1 : r; }
        // The first control digit covers bank and branch, padded with "00" to the ten digits Dc
        // reads. The second covers the ten-digit account, which must have exactly ten digits or Dc
        // fails.
        var cuerpo = entidad + oficina + Dc("00" + entidad + oficina) + Dc(cuenta) + cuenta;
        var barajado = cuerpo + "142800";
        // The ISO 13616 check runs over the body followed by "1428" (E=14, S=28) and "00" for the
        // check digits still to be found. The check is 98 minus the remainder mod 97, so the
        // finished IBAN leaves a remainder of 1 in IbanValido.
        var control = 98 - (int)(BigInteger.Parse(barajado, CultureInfo.InvariantCulture) % 97);
        return "ES" + control.ToString("00", CultureInfo.InvariantCulture) + cuerpo;
    }

    public static bool IbanValido(string iban)
    {
        var s = iban.Replace(" ", "", StringComparison.Ordinal).ToUpperInvariant();
        // Shorter strings cannot hold country, check and body, and this guard keeps the slices in
        // range.
        if (s.Length < 15) return false;
        // The first four characters (country and check) move to the end, and each letter becomes
        // 10..35 (A=10, E=14, S=28). The IBAN is valid only when that long number leaves remainder
        // 1 mod 97.
        var r = s[4..] + s[..4];
        var numero = new StringBuilder();
        foreach (var c in r) numero.Append(char.IsLetter(c)
            ? (c - 'A' + 10).ToString(CultureInfo.InvariantCulture) : c.ToString());
        // BigInteger.Parse throws if anything other than letters and digits is left after removing
        // spaces.
        return BigInteger.Parse(numero.ToString(), CultureInfo.InvariantCulture) % 97 == 1;
    }
}
