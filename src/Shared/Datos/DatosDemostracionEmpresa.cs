using System.Globalization;

namespace SolvaDor.Shared.Datos;

/// <summary>
/// Lo que siembra el programa para que un negocio recién instalado no esté vacío.
///
/// <para>
/// <b>Datos imaginarios.</b> No hay ni un NIF, ni un nombre, ni un teléfono, ni un correo de
/// una empresa auténtica aquí. Los NIF y los CIF se calculan con la letra de control: son
/// <i>formalmente</i> válidos, pero el titular de cada uno no existe. Los correos terminan en
/// <c>.invalid</c>, que no lleva a ninguna parte, y cada nombre dice «ejemplo», «modelo», «demo»,
/// «prueba» o «muestra» (<see cref="NombreDeDemostracionClaro"/>), de modo que a la primera
/// mirada salta a la vista que es de mentira.
/// </para>
///
/// <para>
/// <b>Qué hay dentro.</b> Cincuenta clientes y cincuenta proveedores, seis representantes,
/// diez familias y veinticuatro subfamilias, los artículos del molde con sus variantes de
/// medida, las tarifas de cliente, las subcuentas y una dirección por tercero. Una de las
/// familias es de <b>servicios</b>: sus artículos llevan el tipo de servicio y la casilla
/// <c>Stockable</c>; el resto son bienes.
/// </para>
/// </summary>
public static class DatosDemostracionEmpresa
{
    /// <summary>Etiqueta que se puede mostrar en la barra de título o de estado.</summary>
    public const string MarcaDemostracion =
        "DATOS DE DEMOSTRACIÓN generados por el programa. No son de ninguna empresa real.";

    /// <summary>Versión corta, para sitios donde no entra una frase.</summary>
    public const string MarcaDemostracionCorta = "DATOS DE DEMOSTRACIÓN (empresa inventada)";

    /// <summary>Cuántos clientes y cuántos proveedores se siembran. Tienen que ser 50.</summary>
    public const int Cuantos = 50;

    /// <summary>Anchura de <c>CODIGO</c> en AS_DAT.</summary>
    public const int MaxCodigoTercero = 10;
    /// <summary>Anchura de <c>NOMBRE</c> en AS_DAT.</summary>
    public const int MaxNombreTercero = 50;
    /// <summary>Anchura de <c>NIF</c> en AS_DAT.</summary>
    public const int MaxNif = 15;
    /// <summary>Anchura de <c>TELEFONO</c> en AS_DAT.</summary>
    public const int MaxTelefono = 15;
    /// <summary>Anchura de <c>MAIL</c> en AS_DAT.</summary>
    public const int MaxMail = 75;
    /// <summary>Anchura de <c>CODREPRE</c> en AS_DAT.</summary>
    public const int MaxCodigoRepresentante = 3;
    /// <summary>Anchura de <c>NOMBRE</c> en REPRE.DBF.</summary>
    public const int MaxNombreRepresentante = 30;
    /// <summary>Anchura de <c>CODIGO</c> en TMOVART_FAM.</summary>
    public const int MaxCodigoFamilia = 3;
    /// <summary>Anchura de <c>DESCRI</c> en TMOVART_FAM.</summary>
    public const int MaxDescripcionFamilia = 30;
    /// <summary>Anchura de <c>CODIGO</c> en TMOVART_ART.</summary>
    public const int MaxCodigoArticulo = 16;
    /// <summary>Anchura de <c>DESCRIP</c> en TMOVART_ART.</summary>
    public const int MaxDescripcionArticulo = 50;
    /// <summary>Anchura de <c>CODIDIR</c> en TDIRENVASA.DBF.</summary>
    public const int MaxCodigoDireccion = 3;
    /// <summary>Anchura de <c>DESTINO</c> en TDIRENVASA.DBF.</summary>
    public const int MaxDestinatario = 50;
    /// <summary>Anchura de <c>DIRENVASA</c> en TDIRENVASA.DBF.</summary>
    public const int MaxDireccion = 140;
    /// <summary>Anchura de <c>CODIGO</c> en TCUENTAS.DBF.</summary>
    public const int MaxCodigoSubcuenta = 10;
    /// <summary>Cuántos dígitos lleva una cuenta del Plan General Contable.</summary>
    public const int DigitosDeCuenta = 10;
    /// <summary>Anchura de <c>TITULO</c> en TCUENTAS.DBF.</summary>
    public const int MaxTituloSubcuenta = 50;

    /// <summary>La marca <c>MARCAREG = 'C'</c> del alta de un cliente en TCUENTAS.</summary>
    public const string MarcaSubcuentaCliente = "C";
    /// <summary>La marca <c>MARCAREG = 'P'</c> del alta de un proveedor en TCUENTAS.</summary>
    public const string MarcaSubcuentaProveedor = "P";
    /// <summary>La marca <c>MARCAREG = 'R'</c> del alta de un representante en TCUENTAS,
    /// con su subcuenta de la 465.</summary>
    public const string MarcaSubcuentaRepresentante = "R";

    /// <summary>Tipo de artículo de un bien.</summary>
    public const string TipoArticuloBienes = "B";
    /// <summary>El otro: un servicio.</summary>
    public const string TipoArticuloServicios = "S";
    /// <summary>La familia de los servicios. Es la única de <i>servicios</i>.</summary>
    public const string FamiliaDeServicios = "SER";

    /// <summary><c>true</c> si el nombre no lleva forma jurídica ni es el de un organismo:
    /// entonces se trata como el de una persona.</summary>
    public static bool EsNombreDePersona(string nombre)
    {
        // Null is treated as empty, and the match is done on the uppercased text, so "s.l." is
        // also recognised.
        var n = (nombre ?? "").ToUpperInvariant();
        // An empty name is not a person, so it gets a CIF rather than a NIF.
        if (n.Length == 0) return false;
        // Es una sociedad si lo declara su forma jurídica (S.L., S.A., S.L.P., S.C.)
        // y no lo es si lo dice lo que nunca es una persona (AYUNTAMIENTO, MANCOMUNIDAD...).
        foreach (var c in new[] { "S.L.", "S.A.", "S.L.P.", "S.C.", "S.COOP" })
            if (n.Contains(c, StringComparison.Ordinal)) return false;
        // These are plain substring matches, so a person's name containing one of these words is
        // also treated as not a person.
        foreach (var p in new[] { "AYUNTAMIENTO", "MANCOMUNIDAD", "COLEGIO", "DIPUTACIÓN", "CONSORCIO" })
            if (n.Contains(p, StringComparison.Ordinal)) return false;
        return true;
    }

    /// <summary><c>true</c> si <paramref name="nombre"/> es claramente el de una empresa o
    /// persona inventada: lleva alguna de <see cref="PalabrasDeNombreInventado"/>.</summary>
    public static bool NombreDeDemostracionClaro(string nombre)
    {
        // This is a substring match on the uppercased name, so "DEMOSTRACIÓN" also matches "DEMO".
        var n = (nombre ?? "").ToUpperInvariant();
        return PalabrasDeNombreInventado.Any(p => n.Contains(p, StringComparison.Ordinal));
    }

    /// <summary>Las palabras de la baliza. Cada nombre inventado lleva una de ellas.</summary>
    public static readonly string[] PalabrasDeNombreInventado =
        ["EJEMPLO", "MODELO", "DEMO", "PRUEBA", "MUESTRA"];

    /// <summary>Las combinaciones tipo de pago / forma de pago que se reparten entre los terceros.</summary>
    static readonly (string TipoPago, string FormaPago)[] PagosQueSeReparten =
        [ ("01", "01"), ("03", "02"), ("03", "03"), ("04", "02"), ("06", "03"), ("07", "03"),
          ("02", "04"), ("05", "06") ];

    private static IReadOnlyList<TerceroDemostracion> ConstruirTerceros(
        string[] nombres, string prefijo, string cuentaRaiz, string marca, bool esCliente)
    {
        var lista = new List<TerceroDemostracion>(nombres.Length);
        for (int i = 0; i < nombres.Length; i++)
        {
            int n = i + 1;
            string nombre = nombres[i];
            // Los nombres de persona llevan NIF (200/300 + n), las sociedades, CIF (1000/2000 + n).
            bool persona = EsNombreDePersona(nombre);
            // Both the NIF and the CIF numbers come from separate ranges. Clients use 200 + n and
            // suppliers 300 + n; clients use 1000 + n and suppliers 2000 + n. Representatives use
            // 101 to 106. With n up to 50 no range overlaps, which is what the cross-duplicate
            // check in Comprobar relies on. The CIF letter cycles through the seven letters by i.
            string doc = persona ? NifDeDemostracion.Nif((esCliente ? 200 : 300) + n)
                                 : NifDeDemostracion.Cif("ABEHPQS"[i % 7], (esCliente ? 1000 : 2000) + n);
            // The eight payment pairs repeat every eight third parties. Each code must exist in
            // DatosInicialesEmpresa, or Comprobar reports it.
            var pago = PagosQueSeReparten[i % PagosQueSeReparten.Length];
            lista.Add(new TerceroDemostracion(
                Codigo: CodigoContable(cuentaRaiz, n),
                Nombre: nombre,
                Nif: doc,
                Telefono: Telefono(esCliente ? 9 : 8, n),
                Mail: Correo(prefijo, n),
                CodRepresentante: esCliente && i % 6 != 5 ? Representantes[i % Representantes.Count].Codigo : "",
                CodTipoPago: pago.TipoPago,
                CodFormaPago: pago.FormaPago,
                CodIva: i == 7 ? "10" : i == 19 ? "10" : i == 31 ? "E" : "21", // dos rebajados, uno exento
                Riesgo: i % 4 == 0 ? 3_000m + i * 250m : 0m,
                DescuentoEnLinea: i % 10 == 3 ? "1" : "",
                DescuentoComercial: i % 5 == 0 ? 3m : 0m,
                DescuentoPP: i % 7 == 0 ? 2m : 0m,
                Dia1Pago: i % 3 == 0 ? 10 : 0,
                Dia2Pago: i % 3 == 0 ? 25 : 0,
                PorcentajeIrpf: persona && !esCliente ? 15 : 0));
        }
        return lista;
    }

    /// <summary>El código contable de un tercero de la demo: la cuenta raíz seguida del número
    /// con ceros hasta completar los 10 dígitos del Plan General Contable
    /// (<c>430</c> + <c>21</c> = <c>4300000021</c>).</summary>
    public static string CodigoContable(string cuentaRaiz, int n)
    {
        // The format string holds one zero for each digit the root leaves free. For "430" that is
        // seven zeros, so n = 21 gives "0000021" and the code is "4300000021". If n has more
        // digits than there are zeros, the code grows past 10. A root longer than 10 makes the
        // zero count negative, and the string constructor throws.
        string sufijo = n.ToString(new string('0', DigitosDeCuenta - cuentaRaiz.Length),
            CultureInfo.InvariantCulture);
        return cuentaRaiz + sufijo;
    }

    /// <summary>
    /// The result is one prefix digit, a "6", and six digits from 100000 to 999999: always 8
    /// characters. n = 1 gives 96101301 for a client. Clients use 9 and suppliers use 8, so the two
    /// lists cannot share a number for the same n.
    /// </summary>
    private static string Telefono(int prefijo, int n) =>
        prefijo.ToString(CultureInfo.InvariantCulture) + "6" +
        (100000 + (n * 1301) % 900000).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Any prefix other than "C" is treated as a supplier. The "00" format keeps two digits up to n
    /// = 99, and n = 100 would produce three. The .invalid top-level domain never resolves.
    /// </summary>
    private static string Correo(string prefijo, int n) =>
        (prefijo == "C" ? "cliente" : "proveedor") + n.ToString("00", CultureInfo.InvariantCulture) +
        "@ejemplo.invalid";

    /// <summary>Las filas de <c>TDIRENVASA</c>, una por tercero, con los códigos postales
    /// disponibles repartidos en orden.</summary>
    public static IReadOnlyList<DireccionDemostracion> Direcciones(
        IReadOnlyList<TerceroDemostracion> terceros,
        IReadOnlyList<string> codigosPostalesDisponibles)
    {
        var lista = new List<DireccionDemostracion>(terceros.Count);
        // Null is treated as an empty list. Codes are trimmed, blanks and duplicates are removed,
        // and the rest are sorted ordinally. The same input therefore always gives the same
        // assignment, whatever order it arrives in.
        var postales = (codigosPostalesDisponibles ?? Array.Empty<string>())
            .Where(c => !string.IsNullOrWhiteSpace(c)).Select(c => c.Trim()).Distinct(StringComparer.Ordinal)
            .OrderBy(c => c, StringComparer.Ordinal).ToList();
        for (int i = 0; i < terceros.Count; i++)
        {
            var t = terceros[i];
            // Streets cycle through the twenty patterns, and the house number runs from 1 to 60.
            // Every address uses "001" as its address code.
            string calle = string.Format(CultureInfo.InvariantCulture, CallesInventadas[i % CallesInventadas.Length], i % 60 + 1);
            // This spreads the sorted postal codes evenly over the third parties by proportion.
            // With 50 third parties and 10 codes, i = 49 gives 49 * 10 / 50 = 9, the last code.
            // The product is computed in long so a large list cannot overflow int. The index
            // always stays below postales.Count because i < terceros.Count. When there are no
            // codes, the postal code is left empty.
            string cpos = postales.Count == 0 ? "" : postales[(int)((long)i * postales.Count / Math.Max(1, terceros.Count))];
            lista.Add(new DireccionDemostracion(t.Codigo, "001", t.Nombre, calle, cpos, t.Telefono));
        }
        return lista;
    }

    /// <summary>Las filas de <c>TCUENTAS</c>: una subcuenta por cliente, por proveedor y por
    /// representante. La de un tercero tiene el mismo código que el tercero.</summary>
    public static IReadOnlyList<SubcuentaDemostracion> Subcuentas()
    {
        var lista = new List<SubcuentaDemostracion>();
        // The subcuenta code is the third party's own code, which is why Comprobar can look each
        // third party up by Codigo. Titles are cut to 50 characters.
        foreach (var c in Clientes)
            lista.Add(new SubcuentaDemostracion(c.Codigo, Recortar(c.Nombre, MaxTituloSubcuenta), MarcaSubcuentaCliente));
        foreach (var p in Proveedores)
            lista.Add(new SubcuentaDemostracion(p.Codigo, Recortar(p.Nombre, MaxTituloSubcuenta), MarcaSubcuentaProveedor));
        // Los representantes, en la 465, con su código completado a seis cifras.
        foreach (var r in Representantes)
            lista.Add(new SubcuentaDemostracion(
                "4650" + r.Codigo.PadLeft(6, '0'),
                Recortar(r.Nombre, MaxTituloSubcuenta),
                MarcaSubcuentaRepresentante));
        return lista;
    }

    /// <summary>
    /// La contrapartida que se siembra para un tercero: ninguna. Esa columna es la cuenta de
    /// ingresos o de gastos del asiento y la teclea el usuario.
    /// </summary>
    public static string ContrapartidaQueSeSiembra(TerceroDemostracion tercero) => "";

    /// <summary>
    /// Cuts to the first max characters. Texts that already fit are returned unchanged.
    /// </summary>
    private static string Recortar(string texto, int max) => texto.Length <= max ? texto : texto[..max];

    /// <summary><c>true</c> si hay artículos de servicios y de bienes y todos llevan la casilla
    /// «Sin stocks» al revés de lo que les toca.</summary>
    public static bool LaMarcaSinStocksEstaAlReves(IReadOnlyCollection<(string Familia, bool Stockable)> articulos) =>
        articulos.Any(EsDeServicios) && articulos.Any(a => !EsDeServicios(a)) && articulos.All(a => a.Stockable != EsDeServicios(a));

    /// <summary>
    /// The family is trimmed and compared case-insensitively here, while ConstruirArticulos and
    /// Comprobar compare with ==. A family written as " ser" counts as services here only.
    /// </summary>
    internal static bool EsDeServicios((string Familia, bool Stockable) articulo) =>
        string.Equals(articulo.Familia?.Trim(), FamiliaDeServicios, StringComparison.OrdinalIgnoreCase);

    static IReadOnlyList<ArticuloDemostracion> ConstruirArticulos()
    {
        var lista = new List<ArticuloDemostracion>(MoldeDeArticulos.Length * 2);
        int n = 0;
        for (int i = 0; i < MoldeDeArticulos.Length; i++)
        {
            // The four PVP factors fall from 1.45 to 1.20, all above 1. That keeps the checks in
            // Comprobar that require Pvp1 > Pvp2 > Pvp3 > Pvp4 > cost. A very small cost could
            // round two tiers to the same value, and Comprobar would then report it.
            var (familia, subfamilia, nombre, coste) = MoldeDeArticulos[i];
            bool servicio = familia == FamiliaDeServicios;
            // El código lleva delante la familia y detrás el orden del artículo en el molde.
            lista.Add(new ArticuloDemostracion(
                Codigo: familia + "-" + (i + 1).ToString("0000", CultureInfo.InvariantCulture),
                Descripcion: Recortar(nombre, MaxDescripcionArticulo),
                CodFamilia: familia,
                CodSubFamilia: subfamilia,
                // Fontanería y climatización van al 10 %; el resto, al 21 %.
                CodIva: familia is "FON" or "CLI" ? "10" : "21",
                CodProveedor: Proveedores[i % Proveedores.Count].Codigo,
                TipoArticulo: servicio ? TipoArticuloServicios : TipoArticuloBienes,
                PrecioCoste: coste,
                Pvp1: Redondear(coste * 1.45m),
                Pvp2: Redondear(coste * 1.35m),
                Pvp3: Redondear(coste * 1.28m),
                Pvp4: Redondear(coste * 1.20m),
                Stockable: servicio));
        }

        // Y las variantes de medida: copian el primer artículo de la subfamilia con el coste
        // escalado por el factor y los PVP recalculados con los mismos márgenes.
        int copias = 0;
        foreach (var (subFamilia, medida, factor) in MedidasPorSubfamilia)
        {
            // Variants are appended after every template article, so the first match is always the
            // template article and never an earlier variant. A subfamily with no template article
            // gets no variants and does not use up a number.
            var base_ = lista.FirstOrDefault(a => a.CodSubFamilia == subFamilia);
            if (base_ is null) continue;
            copias++;
            var coste = Redondear(base_.PrecioCoste * factor);
            // copias has already been incremented, so a skipped measure still uses up its number.
            // The -Vnnn codes then keep their place in MedidasPorSubfamilia and can leave gaps
            // instead of shifting.
            if (coste <= 0m) continue; // una medida sin coste no es un artículo, es un «cero euros»
            // The with copy also inherits the supplier, the VAT, the family and the subfamily of
            // the base article. Only the code, the description, the cost and the prices change.
            // Example: "003" at 1.30 on 78.00 gives a cost of 101.40 and a Pvp1 of 147.03.
            lista.Add(base_ with
            {
                Codigo = base_.CodFamilia + "-V" + copias.ToString("000", CultureInfo.InvariantCulture),
                Descripcion = Recortar(QuitarLaMedida(base_.Descripcion) + " " + medida, MaxDescripcionArticulo),
                PrecioCoste = coste,
                Pvp1 = Redondear(coste * 1.45m),
                Pvp2 = Redondear(coste * 1.35m),
                Pvp3 = Redondear(coste * 1.28m),
                Pvp4 = Redondear(coste * 1.20m),
                // El tipo de artículo y la casilla «Sin stocks» se heredan del artículo base.
            });
        }

        return lista;
    }

    static string QuitarLaMedida(string descripcion)
    {
        // «16 mm», «32 A», «4 L»…: el primer trozo que empieza por un número es la medida,
        // y lo que va delante es el nombre base.
        var trozos = descripcion.Split(' ');
        int i = Array.FindIndex(trozos, t => t.Length > 0 && char.IsDigit(t[0]));
        // i < 0 means no piece starts with a digit. i == 0 means the description starts with the
        // measure. In both cases the whole description is kept. "Tubo multicapa 16x2 rollo 100 m"
        // becomes "Tubo multicapa", and the variant appends " 20x2". Everything after the first
        // number is dropped, not just the measure itself.
        return i <= 0 ? descripcion : string.Join(" ", trozos.Take(i));
    }

    /// <summary>
    /// Midpoint values round away from zero, so 0.125 becomes 0.13. The default banker's rounding
    /// would give 0.12.
    /// </summary>
    static decimal Redondear(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Tarifas de cliente: las tres de un mismo cliente sobre un artículo de iluminación, una por
    /// nivel (artículo, subfamilia y familia), y otras quince repartidas entre clientes.
    /// </summary>
    public static IReadOnlyList<TarifaDemostracion> Tarifas()
    {
        var lista = new List<TarifaDemostracion>();
        // First throws if no article is in ELE/008, so the template must keep at least one
        // lighting article.
        var articulo = Articulos.First(a => a.CodFamilia == "ELE" && a.CodSubFamilia == "008");
        var cliente = Clientes[0].Codigo;
        // Los tres niveles, sobre el mismo cliente.
        lista.Add(new TarifaDemostracion(cliente, articulo.Codigo, "", "",
            Redondear(articulo.PrecioCoste * 1.10m)));                 // por artículo
        // Each tariff sets exactly one of the three levels and leaves the others empty. Comprobar
        // counts the non-empty levels and requires exactly one.
        lista.Add(new TarifaDemostracion(cliente, "", "", articulo.CodSubFamilia,
            Redondear(articulo.PrecioCoste * 1.18m)));                 // por subfamilia
        lista.Add(new TarifaDemostracion(cliente, "", articulo.CodFamilia, "",
            Redondear(articulo.PrecioCoste * 1.25m)));                 // por familia
        // Y una por cliente, alternando el nivel.
        for (int i = 1; i < MaxCodigoArticulo; i++)
        {
            // i runs from 1 to 15, so clients 1 to 15 each get one tariff. Client 0 already has
            // the three above. Articles are taken every fifth position, wrapped to the list size.
            // The level rotates by i % 3: article, then subfamily, then family.
            var a = Articulos[i * 5 % Articulos.Count];
            var c = Clientes[i].Codigo;
            if (i % 3 == 0) lista.Add(new TarifaDemostracion(c, a.Codigo, "", "", Redondear(a.PrecioCoste * 1.15m)));
            else if (i % 3 == 1) lista.Add(new TarifaDemostracion(c, "", "", a.CodSubFamilia, Redondear(a.PrecioCoste * 1.22m)));
            else lista.Add(new TarifaDemostracion(c, "", a.CodFamilia, "", Redondear(a.PrecioCoste * 1.30m)));
        }
        return lista;
    }

    /// <summary>
    /// Contraste antes de sembrar: anchuras de columna, referencias que no existen, repetidos,
    /// nombres que no se ven inventados y la casilla de los servicios. Devuelve los problemas.
    /// </summary>
    public static IReadOnlyList<string> Comprobar()
    {
        var problemas = new List<string>();

        // The class requires exactly Cuantos entries. Changing the name arrays without changing
        // the constant is reported here.
        if (Clientes.Count != Cuantos)
            problemas.Add($"Hay {Clientes.Count} clientes y tienen que ser {Cuantos}.");
        if (Proveedores.Count != Cuantos)
            problemas.Add($"Hay {Proveedores.Count} proveedores y tienen que ser {Cuantos}.");

        var ivas = new HashSet<string>(DatosInicialesEmpresa.Ivas.Select(i => i.Codigo), StringComparer.OrdinalIgnoreCase);
        var tipos = new HashSet<string>(DatosInicialesEmpresa.TiposDePago.Select(t => t.Codigo), StringComparer.OrdinalIgnoreCase);
        var formas = new HashSet<string>(DatosInicialesEmpresa.FormasDePago.Select(f => f.Codigo), StringComparer.OrdinalIgnoreCase);
        var repres = new HashSet<string>(Representantes.Select(r => r.Codigo), StringComparer.OrdinalIgnoreCase);
        var familias = new HashSet<string>(Familias.Select(f => f.Codigo), StringComparer.OrdinalIgnoreCase);
        var subfamilias = new HashSet<string>(SubFamilias.Select(f => f.Codigo), StringComparer.OrdinalIgnoreCase);

        // La marca interna: ninguna empresa real se llama así, si se llama sale aquí.
        foreach (var r in Representantes)
        {
            Cabe(problemas, "representante " + r.Codigo, r.Codigo, MaxCodigoRepresentante);
            Cabe(problemas, "nombre del representante " + r.Codigo, r.Nombre, MaxNombreRepresentante);
            if (!NombreDeDemostracionClaro(r.Nombre))
                problemas.Add($"El representante {r.Codigo} se llama «{r.Nombre}», que podría ser el de una persona de verdad.");
            if (r.Comision <= 0m)
                problemas.Add("El representante " + r.Codigo + " no tiene comisión.");
            // Only "B" and "T" are accepted, and the match is case-sensitive.
            if (r.BaseComision is not ("B" or "T"))
                problemas.Add($"El representante {r.Codigo} tiene una base de comisión rara: «{r.BaseComision}».");
        }
        Repetidos(problemas, "representante", Representantes.Select(r => r.Codigo));

        // Clientes (430) y proveedores (400): los mismos chequeos por columna, dos veces.
        foreach (var (terceros, que) in new[] { (Clientes, "cliente"), (Proveedores, "proveedor") })
        {
            foreach (var t in terceros)
            {
                Cabe(problemas, "código de " + que, t.Codigo, MaxCodigoTercero);
                Cabe(problemas, "nombre del " + que + " " + t.Codigo, t.Nombre, MaxNombreTercero);
                if (!NombreDeDemostracionClaro(t.Nombre))
                    problemas.Add($"El {que} {t.Codigo} se llama «{t.Nombre}», que podría ser el de alguien de verdad.");
                Cabe(problemas, "NIF del " + que + " " + t.Codigo, t.Nif, MaxNif);
                Cabe(problemas, "teléfono del " + que + " " + t.Codigo, t.Telefono, MaxTelefono);
                Cabe(problemas, "correo del " + que + " " + t.Codigo, t.Mail, MaxMail);
                if (!ivas.Contains(t.CodIva))
                    problemas.Add($"El {que} {t.Codigo} apunta al IVA «{t.CodIva}», que no se siembra.");
                if (!tipos.Contains(t.CodTipoPago))
                    problemas.Add($"El {que} {t.Codigo} apunta al tipo de pago «{t.CodTipoPago}», que no se siembra.");
                if (!formas.Contains(t.CodFormaPago))
                    problemas.Add($"El {que} {t.Codigo} apunta a la forma de pago «{t.CodFormaPago}», que no se siembra.");
                if (t.CodRepresentante.Length > 0 && !repres.Contains(t.CodRepresentante))
                    problemas.Add($"El {que} {t.Codigo} apunta al representante «{t.CodRepresentante}», que no existe.");
                if (t.Riesgo < 0m) problemas.Add($"El {que} {t.Codigo} tiene un riesgo negativo.");
                // The accepted range is 0 to 50 inclusive. Only suppliers that are persons get 15.
                if (t.PorcentajeIrpf is < 0 or > 50)
                    problemas.Add($"El {que} {t.Codigo} tiene un IRPF raro: {t.PorcentajeIrpf}.");
            }
            Repetidos(problemas, que, terceros.Select(t => t.Codigo));
            Repetidos(problemas, "NIF de " + que, terceros.Select(t => t.Nif));
            Repetidos(problemas, "nombre de " + que, terceros.Select(t => t.Nombre));
        }
        // Clients and suppliers are checked again together, because a NIF or a code is unique
        // across both lists, not just within each one. The 430 and 400 roots keep the codes apart.
        Repetidos(problemas, "NIF entre clientes y proveedores", Clientes.Concat(Proveedores).Select(t => t.Nif));
        Repetidos(problemas, "subcuenta entre clientes y proveedores", Clientes.Concat(Proveedores).Select(t => t.Codigo));

        foreach (var a in Articulos)
        {
            Cabe(problemas, "código de artículo", a.Codigo, MaxCodigoArticulo);
            Cabe(problemas, "descripción del artículo " + a.Codigo, a.Descripcion, MaxDescripcionArticulo);
            if (!familias.Contains(a.CodFamilia))
                problemas.Add($"El artículo {a.Codigo} apunta a la familia «{a.CodFamilia}», que no existe.");
            if (!subfamilias.Contains(a.CodSubFamilia))
                problemas.Add($"El artículo {a.Codigo} apunta a la subfamilia «{a.CodSubFamilia}», que no existe.");
            if (!ivas.Contains(a.CodIva))
                problemas.Add($"El artículo {a.Codigo} apunta al IVA «{a.CodIva}», que no se siembra.");
            if (a.PrecioCoste <= 0m) problemas.Add("El artículo " + a.Codigo + " no tiene coste.");
            // The tiers must fall strictly, so equal neighbouring prices are reported as well.
            if (!(a.Pvp1 > a.Pvp2 && a.Pvp2 > a.Pvp3 && a.Pvp3 > a.Pvp4))
                problemas.Add($"Los PVP del artículo {a.Codigo} no van de mayor a menor: {a.Pvp1}/{a.Pvp2}/{a.Pvp3}/{a.Pvp4}.");
            if (a.Pvp4 <= a.PrecioCoste)
                problemas.Add("El PVP4 del artículo " + a.Codigo + " no cubre el coste.");
            // Los servicios y solo los servicios llevan la casilla de «Sin stocks».
            bool enc = a.CodFamilia == FamiliaDeServicios;
            if (enc != a.Stockable)
                problemas.Add("El artículo " + a.Codigo + ": la casilla «Sin stocks» (columna Stockable) " +
                    "va marcada en los servicios y solo en ellos.");
            // Y el tipo: «S» los servicios, «B» los bienes.
            if (enc && a.TipoArticulo != "S")
                problemas.Add("El artículo " + a.Codigo + " es un servicio y no lleva el tipo de servicio.");
            if (!enc && a.TipoArticulo != "B")
                problemas.Add("El artículo " + a.Codigo + " es un bien y no lleva el tipo de bienes.");
        }
        Repetidos(problemas, "artículo", Articulos.Select(a => a.Codigo));
        // El tramo de servicios tiene que estar en la base.
        if (!Articulos.Any(a => a.CodFamilia == FamiliaDeServicios))
            problemas.Add("No hay ni un artículo de SERVICIOS: sin eso no se puede probar el tramo de servicios de VERI*FACTU.");
        // Y cada familia, al menos un artículo.
        foreach (var f in Familias)
            if (!Articulos.Any(a => a.CodFamilia == f.Codigo))
                problemas.Add($"La familia {f.Codigo} ({f.Descripcion}) no tiene ni un artículo.");

        // Las tarifas cuelgan de un artículo, una familia o una subfamilia: tiene que existir.
        var clientes = new HashSet<string>(Clientes.Select(c => c.Codigo), StringComparer.OrdinalIgnoreCase);
        var articulos = new HashSet<string>(Articulos.Select(a => a.Codigo), StringComparer.OrdinalIgnoreCase);
        foreach (var t in Tarifas())
        {
            if (!clientes.Contains(t.CodCliGru))
                problemas.Add("Hay una tarifa del cliente «" + t.CodCliGru + "», que no existe.");
            bool a = t.CodArticulo.Length > 0, f = t.CodFamilia.Length > 0, sub = t.CodSubFamilia.Length > 0;
            int niveles = (a ? 1 : 0) + (f ? 1 : 0) + (sub ? 1 : 0);
            // Zero levels and two or more levels are both reported. The lookups below run once for
            // each level that is set.
            if (niveles != 1)
                problemas.Add($"La tarifa del cliente {t.CodCliGru} tiene {niveles} niveles puestos y tiene que tener exactamente uno.");
            if (a && !articulos.Contains(t.CodArticulo))
                problemas.Add("Hay una tarifa del artículo «" + t.CodArticulo + "», que no existe.");
            if (f && !familias.Contains(t.CodFamilia))
                problemas.Add("Hay una tarifa de la familia «" + t.CodFamilia + "», que no existe.");
            if (sub && !subfamilias.Contains(t.CodSubFamilia))
                problemas.Add("Hay una tarifa de la subfamilia «" + t.CodSubFamilia + "», que no existe.");
            if (t.Precio <= 0m)
                problemas.Add($"Hay una tarifa del cliente {t.CodCliGru} con precio {t.Precio}.");
        }

        foreach (var s in Subcuentas())
        {
            Cabe(problemas, "código de subcuenta", s.Codigo, MaxCodigoSubcuenta);
            Cabe(problemas, "título de la subcuenta " + s.Codigo, s.Titulo, MaxTituloSubcuenta);
            if (s.Marca is not (MarcaSubcuentaCliente or MarcaSubcuentaProveedor or MarcaSubcuentaRepresentante))
                problemas.Add($"La subcuenta {s.Codigo} tiene una marca rara: «{s.Marca}».");
        }
        // Subcuentas() builds a new list on every call. The three calls here return equal contents
        // because the lists it reads are fixed after initialisation.
        Repetidos(problemas, "subcuenta", Subcuentas().Select(s => s.Codigo));

        // Cada tercero apunta a una subcuenta que el sembrado da de alta.
        var subcuentas = new HashSet<string>(Subcuentas().Select(s => s.Codigo), StringComparer.OrdinalIgnoreCase);
        foreach (var t in Clientes.Concat(Proveedores))
        {
            if (!subcuentas.Contains(t.Codigo))
                problemas.Add($"El tercero {t.Codigo} apunta a la subcuenta «{t.Codigo}», que no se siembra.");
        }
        // La contrapartida no se siembra en ningún tercero.
        foreach (var t in Clientes.Concat(Proveedores))
        {
            // The same tercero is passed in the message call, so the message shows the value that
            // was checked.
            if (ContrapartidaQueSeSiembra(t) != "")
                problemas.Add($"El tercero {t.Codigo} siembra una contrapartida («{ContrapartidaQueSeSiembra(t)}»): " +
                    "esa columna es la cuenta de ingresos o de gastos del asiento, no la del tercero.");
        }

        return problemas;
    }

    static void Cabe(List<string> problemas, string que, string texto, int max)
    {
        // A null text counts as length 0 and is never reported. The message only runs when the
        // text is longer than max, so it is not null there.
        if ((texto ?? "").Length > max)
            problemas.Add($"El {que} mide {texto.Length} y la columna admite {max}: «{texto}».");
    }

    /// <summary>
    /// Blank values are ignored, and the comparison ignores case, so "a" and "A" count as repeated.
    /// Each repeated value is reported once, together with its count.
    /// </summary>
    static void Repetidos(List<string> problemas, string que, IEnumerable<string> valores)
    {
        foreach (var g in valores.Where(v => !string.IsNullOrWhiteSpace(v))
                                 .GroupBy(v => v, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1))
            problemas.Add($"El {que} «{g.Key}» está repetido {g.Count()} veces.");
    }

    // ------------------------------------------------------------------------
    // Representantes
    // ------------------------------------------------------------------------

    /// <summary>
    /// Seis representantes, cada uno con su comisión y su base de comisión («B» o «T»).
    /// </summary>
    public static IReadOnlyList<RepresentanteDemostracion> Representantes { get; } = new[]
    {
        new RepresentanteDemostracion("001", "Alberto Ejemplo Modelo", NifDeDemostracion.Nif(101), 3.0m, "B"),
        new RepresentanteDemostracion("002", "Marta Ejemplo Muestra", NifDeDemostracion.Nif(102), 4.0m, "B"),
        new RepresentanteDemostracion("003", "Joaquín Ejemplo Prueba", NifDeDemostracion.Nif(103), 2.5m, "B"),
        new RepresentanteDemostracion("004", "Nuria Ejemplo Demo", NifDeDemostracion.Nif(104), 5.0m, "T"),
        new RepresentanteDemostracion("005", "Ignacio Modelo Muestra", NifDeDemostracion.Nif(105), 3.5m, "B"),
        new RepresentanteDemostracion("006", "Pilar Modelo Prueba", NifDeDemostracion.Nif(106), 1.5m, "T"),
    };

    // ------------------------------------------------------------------------
    // Artículos: familias y subfamilias
    // ------------------------------------------------------------------------

    /// <summary>
    /// Diez familias, todas con artículos detrás; la de servicios es <see cref="FamiliaDeServicios"/>.
    /// </summary>
    public static IReadOnlyList<FamiliaDemostracion> Familias { get; } =
    [
        new("FER", "Ferretería"),
        new("FON", "Fontanería"),
        new("ELE", "Material eléctrico"),
        new("CLI", "Climatización"),
        new("PIN", "Pintura y droguería"),
        new("HER", "Herramienta"),
        new("TOR", "Tornillería"),
        new("JAR", "Jardín y exterior"),
        new("SEG", "Seguridad y EPI"),
        new("SER", "Servicios y mano de obra"),
    ];

    /// <summary>
    /// Las veinticuatro subfamilias: cerraduras, tubo, cable, radiadores, esmaltes, guantes…
    /// </summary>
    public static IReadOnlyList<SubFamiliaDemostracion> SubFamilias { get; } =
    [
        new("001", "Cerraduras y herrajes"),
        new("002", "Adhesivos y selladores"),
        new("003", "Tubo y accesorios"),
        new("004", "Grifería"),
        new("005", "Sanitarios"),
        new("006", "Cable y manguera"),
        new("007", "Mecanismos"),
        new("008", "Iluminación"),
        new("009", "Cuadros y protección"),
        new("010", "Split y conductos"),
        new("011", "Radiadores"),
        new("012", "Esmaltes"),
        new("013", "Plásticas y temple"),
        new("014", "Barnices y protectores"),
        new("015", "Herramienta manual"),
        new("016", "Herramienta eléctrica"),
        new("017", "Medición"),
        new("018", "Tornillo y tuerca"),
        new("019", "Taco y anclaje"),
        new("020", "Riego"),
        new("021", "Mobiliario exterior"),
        new("022", "Guantes y calzado"),
        new("023", "Protección ocular"),
        new("024", "Mano de obra"),
    ];

    // ------------------------------------------------------------------------
    // Clientes y proveedores: cincuenta nombres
    // ------------------------------------------------------------------------
    //
    // Ninguna de estas sociedades ni personas existe. Todos los nombres llevan «EJEMPLO» o
    // «MODELO» (ver NombreDeDemostracionClaro).

    static readonly string[] NombresDeClientes =
    {
        "TALLERES EJEMPLO, S.L.", "DISTRIBUCIONES EJEMPLO, S.A.", "CONSTRUCCIONES EJEMPLO, S.L.",
        "INSTALACIONES EJEMPLO, S.L.", "COMERCIAL FERRETERA EJEMPLO, S.A.", "CARPINTERÍA EJEMPLO, S.L.",
        "REFORMAS EJEMPLO, S.L.", "SUMINISTROS EJEMPLO, S.A.", "CLIMATIZACIONES EJEMPLO, S.L.",
        "ELECTRICIDAD EJEMPLO, S.L.", "FONTANERÍA EJEMPLO, S.L.", "PINTURAS EJEMPLO, S.L.",
        "MONTAJES EJEMPLO, S.A.", "GRUPO HOSTELERO EJEMPLO, S.L.", "PANADERÍA EJEMPLO, S.L.",
        "TRANSPORTES EJEMPLO, S.L.", "AUTOMOCIÓN EJEMPLO, S.L.", "FRIGORÍFICOS EJEMPLO, S.A.",
        "TEXTILES EJEMPLO, S.L.", "ARTES GRÁFICAS EJEMPLO, S.L.", "JARDINERÍA EJEMPLO, S.L.",
        "SERVICIOS DE LIMPIEZA EJEMPLO, S.L.", "CENTRO DEPORTIVO EJEMPLO, S.L.",
        "CLÍNICA EJEMPLO, S.L.P.", "ASESORÍA EJEMPLO, S.L.", "INFORMÁTICA EJEMPLO, S.L.",
        "ROTULACIÓN EJEMPLO, S.L.", "ALQUILER EJEMPLO, S.A.", "ESTRUCTURAS EJEMPLO, S.L.",
        "CUBIERTAS EJEMPLO, S.L.", "ALUMINIOS EJEMPLO, S.L.", "CRISTALERÍA EJEMPLO, S.L.",
        "MÁRMOLES EJEMPLO, S.L.", "HORMIGONES EJEMPLO, S.A.", "VIVEROS EJEMPLO, S.L.",
        "BODEGAS EJEMPLO, S.L.", "CONSERVAS EJEMPLO, S.A.", "HOTEL EJEMPLO, S.L.",
        "RESIDENCIA EJEMPLO, S.L.", "ACADEMIA EJEMPLO, S.L.", "PISCINAS EJEMPLO, S.L.",
        "COOPERATIVA EJEMPLO, S.COOP.", "JOSÉ EJEMPLO MODELO", "LAURA EJEMPLO MODELO",
        "VÍCTOR EJEMPLO MODELO", "MARÍA EJEMPLO MODELO", "SERGIO EJEMPLO MODELO",
        "CRISTINA EJEMPLO MODELO", "ANDRÉS EJEMPLO MODELO", "LUCÍA EJEMPLO MODELO",
    };

    static readonly string[] NombresDeProveedores =
    {
        "SUMINISTROS MODELO, S.A.", "IMPORTACIONES EJEMPLO, S.L.", "ALMACENES EJEMPLO, S.A.",
        "HERRAMIENTAS EJEMPLO, S.A.", "TUBOS EJEMPLO, S.A.", "CABLES EJEMPLO, S.A.",
        "MECANISMOS EJEMPLO, S.L.", "ILUMINACIÓN EJEMPLO, S.A.", "CLIMA SYSTEMS EJEMPLO, S.L.",
        "RADIADORES EJEMPLO, S.A.", "ESMALTES EJEMPLO, S.A.", "PINTURAS MODELO, S.L.",
        "ADHESIVOS EJEMPLO, S.L.", "TORNILLERÍA EJEMPLO, S.A.", "ANCLAJES EJEMPLO, S.L.",
        "RIEGO EJEMPLO, S.L.", "MOBILIARIO EJEMPLO, S.L.", "EQUIPOS DE PROTECCIÓN EJEMPLO, S.A.",
        "CALZADO DE SEGURIDAD EJEMPLO, S.L.", "ÓPTICA DE PROTECCIÓN EJEMPLO, S.L.",
        "GRIFERÍA EJEMPLO, S.A.", "CERÁMICA EJEMPLO, S.A.", "AISLAMIENTOS EJEMPLO, S.L.",
        "CHAPA Y BOBINA EJEMPLO, S.A.", "MADERAS EJEMPLO, S.A.", "EMBALAJES EJEMPLO, S.L.",
        "PAPELERÍA EJEMPLO, S.L.", "INFORMÁTICA MODELO, S.A.", "TELEFONÍA EJEMPLO, S.L.",
        "ENERGÍA EJEMPLO, S.A.", "GESTORÍA EJEMPLO, S.L.", "SERVICIOS DE PREVENCIÓN EJEMPLO, S.L.",
        "FORMACIÓN EJEMPLO, S.L.", "TRANSPORTES MODELO, S.A.", "MENSAJERÍA EJEMPLO, S.L.",
        "ALQUILER MODELO, S.A.", "MANTENIMIENTO EJEMPLO, S.L.", "CALIBRACIÓN EJEMPLO, S.L.",
        "RESIDUOS EJEMPLO, S.L.", "LIMPIEZA EJEMPLO, S.L.", "SEGURIDAD EJEMPLO, S.A.",
        "SEGUROS EJEMPLO, S.L.", "PUBLICIDAD EJEMPLO, S.L.", "ROTULACIÓN MODELO, S.L.",
        "COMBUSTIBLES EJEMPLO, S.A.", "GASES EJEMPLO, S.A.", "PABLO EJEMPLO MODELO",
        "ELENA EJEMPLO MODELO", "JAVIER EJEMPLO MODELO", "SARA EJEMPLO MODELO",
    };

    /// <summary>Cincuenta clientes, con los datos que tendría un alta normal: NIF, teléfono,
    /// correo, IVA, forma y tipo de pago, representante, riesgo, descuentos y vencimientos.
    /// El código es el de su subcuenta de la 430.</summary>
    public static IReadOnlyList<TerceroDemostracion> Clientes { get; } =
        ConstruirTerceros(NombresDeClientes, prefijo: "C", cuentaRaiz: "430", marca: MarcaSubcuentaCliente, esCliente: true);

    /// <summary>Cincuenta proveedores, en la 400. Los que son personas llevan retención de IRPF.</summary>
    public static IReadOnlyList<TerceroDemostracion> Proveedores { get; } =
        ConstruirTerceros(NombresDeProveedores, prefijo: "P", cuentaRaiz: "400", marca: MarcaSubcuentaProveedor, esCliente: false);

    // ------------------------------------------------------------------------
    // Direcciones
    // ------------------------------------------------------------------------
    //
    // Calles inventadas; {0} es el número.
    static readonly string[] CallesInventadas =
    {
        "Polígono Industrial Ejemplo, nave {0}", "Calle Ejemplo, {0}", "Avenida Modelo, {0}",
        "Camino de Muestra, {0}", "Calle de la Prueba, {0}", "Polígono Modelo, parcela {0}",
        "Calle Ficticia, {0}", "Travesía Ejemplo, {0}", "Avenida de la Demostración, {0}",
        "Calle Inventada, {0}", "Polígono Muestra, nave {0}", "Calle Modelo, {0}",
        "Carretera de Ejemplo, km {0}", "Calle Imaginaria, {0}", "Avenida Ejemplo, {0}",
        "Calle Supuesta, {0}", "Polígono Demo, nave {0}", "Plaza Ejemplo, {0}",
        "Camino Modelo, {0}", "Calle de los Ejemplos, {0}",
    };

    /// <summary>
    /// Keep this table and MedidasPorSubfamilia above the Articulos property. Static initializers
    /// run in text order, and ConstruirArticulos reads both tables as well as Proveedores. If any
    /// of these moves below Articulos, ConstruirArticulos finds it still null. The same applies to
    /// Representantes, which ConstruirTerceros reads when Clientes is built.
    /// </summary>
    static readonly (string Familia, string SubFamilia, string Nombre, decimal Coste)[] MoldeDeArticulos =
    {
        // Ferretería: cerraduras y herrajes.
        ("FER","001","Cerradura embarcar 50 mm",12.40m),
        ("FER","001","Bombín seguridad leva larga",18.90m),
        ("FER","001","Pomo doble acero inoxidable",9.75m),
        ("FER","001","Bisagra libro 80x60 zincada",1.35m),
        ("FER","001","Cierrapuertas aéreo 60 kg",34.20m),
        // Adhesivos y selladores.
        ("FER","002","Silicona neutra transparente 300 ml",3.85m),
        ("FER","002","Poliuretano blanco 300 ml",5.10m),
        ("FER","002","Adhesivo de montaje 450 g",6.40m),
        ("FER","002","Cinta americana 50 mm x 50 m",4.95m),
        // Fontanería.
        ("FON","003","Tubo multicapa 16x2 rollo 100 m",78.00m),
        ("FON","003","Codo 90º latón 1/2\"",2.15m),
        ("FON","003","Manguito reducido 3/4\" a 1/2\"",1.80m),
        ("FON","003","Válvula esfera 1\" paso total",7.60m),
        ("FON","003","Tubo PVC evacuación 110 mm 3 m",11.30m),
        ("FON","004","Monomando lavabo cromado",38.50m),
        ("FON","004","Monomando ducha termostático",96.00m),
        ("FON","004","Grifo fregadero caño alto",44.25m),
        ("FON","005","Inodoro compacto salida dual",118.00m),
        ("FON","005","Lavabo cerámico 60 cm",62.40m),
        ("FON","005","Plato de ducha resina 120x80",182.00m),
        // Material eléctrico.
        ("ELE","006","Cable H07V-K 1x2,5 mm² rollo 100 m",42.00m),
        ("ELE","006","Manguera RV-K 3G1,5 metro",1.28m),
        ("ELE","006","Cable libre halógenos 1x6 metro",1.95m),
        ("ELE","007","Interruptor simple blanco",3.40m),
        ("ELE","007","Base enchufe 16 A con toma de tierra",3.95m),
        ("ELE","007","Conmutador doble empotrar",5.20m),
        ("ELE","008","Downlight LED 18 W 4000 K",9.80m),
        ("ELE","008","Pantalla estanca LED 36 W 1,2 m",18.60m),
        ("ELE","008","Proyector LED exterior 100 W",27.50m),
        ("ELE","009","Magnetotérmico 1P+N 16 A curva C",8.90m),
        ("ELE","009","Diferencial 2P 40 A 30 mA",32.70m),
        ("ELE","009","Cuadro superficie 24 módulos",21.40m),
        // Climatización.
        ("CLI","010","Split inverter 3000 frigorías",348.00m),
        ("CLI","010","Conducto flexible aluminio 150 mm",8.40m),
        ("CLI","010","Rejilla impulsión 40x10",14.90m),
        ("CLI","011","Radiador aluminio 10 elementos",96.50m),
        ("CLI","011","Válvula termostática radiador",16.80m),
        // Pintura y droguería.
        ("PIN","012","Esmalte sintético blanco 750 ml",9.60m),
        ("PIN","012","Esmalte antioxidante forja 750 ml",12.10m),
        ("PIN","013","Plástica mate interior 15 L",28.90m),
        ("PIN","013","Temple liso blanco 25 kg",11.70m),
        ("PIN","013","Pintura pétrea fachada 15 L",54.00m),
        ("PIN","014","Barniz sintético satinado 750 ml",10.90m),
        ("PIN","014","Protector madera exterior 4 L",32.40m),
        // Herramienta.
        ("HER","015","Juego destornilladores 6 piezas",14.20m),
        ("HER","015","Alicate universal 180 mm",9.30m),
        ("HER","015","Llave ajustable 10\"",12.80m),
        ("HER","015","Martillo de uña 500 g",10.40m),
        ("HER","016","Taladro percutor 800 W",62.00m),
        ("HER","016","Amoladora 125 mm 900 W",54.50m),
        ("HER","016","Atornillador batería 18 V 2 Ah",98.00m),
        ("HER","016","Sierra circular 1200 W",112.00m),
        ("HER","017","Medidor láser 40 m",58.00m),
        ("HER","017","Flexómetro 5 m clase II",6.70m),
        ("HER","017","Nivel de burbuja 60 cm",11.90m),
        // Tornillería y anclajes.
        ("TOR","018","Tornillo rosca chapa 4,8x38 (c/500)",14.60m),
        ("TOR","018","Tornillo madera avellanado 4x40 (c/500)",11.80m),
        ("TOR","018","Tuerca hexagonal M8 zincada (c/200)",6.90m),
        ("TOR","018","Arandela plana M8 (c/500)",4.20m),
        ("TOR","019","Taco nylon 8 mm con tornillo (c/100)",7.40m),
        ("TOR","019","Anclaje químico 300 ml",13.50m),
        ("TOR","019","Varilla roscada M10 1 m",3.60m),
        // Jardín y exterior.
        ("JAR","020","Programador de riego 2 zonas",38.90m),
        ("JAR","020","Tubería goteo 16 mm rollo 100 m",26.40m),
        ("JAR","020","Aspersor emergente sectorial",6.80m),
        ("JAR","021","Mesa exterior aluminio 150x90",142.00m),
        ("JAR","021","Silla apilable resina",18.70m),
        ("JAR","021","Parasol 3 m aluminio",64.00m),
        // Seguridad y EPI.
        ("SEG","022","Guante nitrilo talla 9 (par)",1.95m),
        ("SEG","022","Bota seguridad S3 talla 42",42.80m),
        ("SEG","022","Guante anticorte nivel 5 (par)",4.60m),
        ("SEG","023","Gafa de protección incolora",3.40m),
        ("SEG","023","Pantalla facial con arnés",16.20m),
        ("SEG","023","Casco obra con barboquejo",11.40m),
        // Servicios: la familia de servicios.
        ("SER","024","Hora de taller",28.00m),
        ("SER","024","Hora de instalación en obra",34.00m),
        ("SER","024","Desplazamiento zona urbana",18.00m),
        ("SER","024","Puesta en marcha de equipo",65.00m),
        ("SER","024","Revisión anual de mantenimiento",140.00m),
    };

    /// <summary>
    /// Variantes de medida por subfamilia: el factor escala el coste del primer artículo de
    /// la subfamilia.
    /// </summary>
    static readonly (string SubFamilia, string Medida, decimal Factor)[] MedidasPorSubfamilia =
    {
        ("003","20x2",1.30m),("003","25x2,5",1.75m),("003","32x3",2.40m),
        ("006","1x4 mm²",1.55m),("006","1x10 mm²",3.60m),
        ("009","20 A",1.05m),("009","25 A",1.15m),("009","32 A",1.30m),
        ("012","250 ml",0.45m),("012","2,5 L",2.80m),
        ("013","4 L",0.35m),("013","750 ml",0.12m),
        ("015","pequeña",0.70m),("015","grande",1.45m),
        ("018","M6",0.75m),("018","M10",1.60m),("018","M12",2.30m),
        ("019","6 mm",0.70m),("019","10 mm",1.45m),("019","12 mm",2.10m),
        ("020","4 zonas",1.60m),("020","16 mm",1.00m),
        ("022","talla 8",0.95m),("022","talla 10",1.05m),("022","talla 11",1.10m),
    };

    /// <summary>
    /// Los artículos del molde y, detrás, sus variantes de medida. Los de la familia de
    /// servicios llevan el tipo de servicio y la casilla «Sin stocks»; el resto son bienes.
    /// </summary>
    public static IReadOnlyList<ArticuloDemostracion> Articulos { get; } = ConstruirArticulos();
}
