/*
 * Holds the data a new company is seeded with, as constants and read-only static lists: countries,
 * Spanish provinces, the euro, payment forms and terms, VAT rates, NIF types, three-digit
 * accounts, ten-digit subaccounts, one warehouse, print templates and the data-protection text,
 * plus the column width each value must fit. Comprobar reads all of it, together with the rows
 * built by ValoresDeConfiguracion and ValoresPorDefecto, and gathers readable messages instead of
 * stopping at the first broken rule. It checks three kinds of rule: no key repeats within a list,
 * every text fits its width, and every code that points elsewhere (a currency, a payment form, a
 * subaccount, a parent account, a default) names a row that is also seeded. An empty result means
 * the seed data agrees with itself; nothing here writes to a database.
 */
using System.Globalization;

namespace SolvaDor.Shared.Datos;

/// <summary>
/// Los datos con que se siembra una empresa nueva y la comprobación de que casan entre sí.
/// </summary>
public static partial class DatosInicialesEmpresa
{
    /// <summary>
    /// Anchos de las columnas donde se graban estos datos.
    /// </summary>
    public const int MaxCodigoPais = 3;
    /// <summary>
    /// Checked against each country's Nombre; the longest seeded names, such as "S. Vicente y
    /// Granadinas" at 23 characters, stay under it.
    /// </summary>
    public const int MaxNombrePais = 25;
    /// <summary>
    /// Used both for the codes in Monedas and for each country's CodMoneda; Comprobar also demands
    /// exactly three characters for a currency code, so this width and that rule agree.
    /// </summary>
    public const int MaxCodigoMoneda = 3;
    public const int MaxNombreMoneda = 20;
    /// <summary>
    /// The seeded province codes are two digits, one under this width.
    /// </summary>
    public const int MaxCodigoProvincia = 3;
    public const int MaxNombreProvincia = 30;
    public const int MaxCodigoFormaPago = 3;
    /// <summary>
    /// Comprobar reports only lengths above the limit, so "Contrareembolso", at exactly 15
    /// characters, passes.
    /// </summary>
    public const int MaxDescripcionFormaPago = 15;
    public const int MaxCodigoTipoPago = 3;
    public const int MaxDescripcionTipoPago = 30;
    /// <summary>
    /// Codes such as "SP" and "EC" fit; this width is what limits any new VAT code.
    /// </summary>
    public const int MaxCodigoIva = 3;
    public const int MaxDescripcionIva = 15;
    /// <summary>
    /// Every TipoNIF code, TipoNifNacional included, must be a single character.
    /// </summary>
    public const int MaxCodigoTipoNif = 1;
    public const int MaxDescripcionTipoNif = 50;
    /// <summary>
    /// Shared by three checks: Cuentas08 codes, SubCuentas08 codes and the purchase and sales
    /// subaccounts of each VAT rate. Subaccounts must also have exactly NumeroDeDigitosDeCuenta
    /// characters, which is checked separately.
    /// </summary>
    public const int MaxSubcuenta = 10;
    /// <summary>
    /// Applies to subaccount titles; the longest seeded one, "IVA repercutido, adquisiciones
    /// intracomunitarias", has 48 characters.
    /// </summary>
    public const int MaxTituloSubcuenta = 50;
    /// <summary>
    /// Three-digit accounts get more room for their titles than subaccounts get under
    /// MaxTituloSubcuenta.
    /// </summary>
    public const int MaxTituloCuenta = 120;
    public const int MaxNombreSeccion = 50;
    /// <summary>
    /// Checked against the template file name of each ImpresoInicial (its Documento), not against
    /// the descriptive name of the row.
    /// </summary>
    public const int MaxNombreImpreso = 50;
    public const int MaxCodigoAlmacen = 3;
    public const int MaxDescripcionAlmacen = 30;
    /// <summary>
    /// Compared with the text CodigoDeEjercicio produces for a year: a four-digit year gives four
    /// characters and passes, a six-digit year would be reported.
    /// </summary>
    public const int MaxCodigoEjercicio = 5;
    public const int MaxNombreEjercicio = 15;
    /// <summary>Ancho máximo de cada línea de LOPD.</summary>
    public const int MaxLineaLopd = 200;
    /// <summary>Ancho de las columnas que guardan una subcuenta en <c>Configuracion</c>.</summary>
    public const int MaxCuentaConfiguracion = 10;
    /// <summary>Ancho máximo del idioma por defecto.</summary>
    public const int MaxIdioma = 10;

    // --------- Valores fijos ---------

    /// <summary>El país por defecto.</summary>
    public const string PaisPorDefecto = "ES";

    /// <summary>La moneda por defecto.</summary>
    public const string MonedaPorDefecto = "EUR";

    /// <summary>El tipo de IVA por defecto.</summary>
    public const string IvaPorDefecto = "21";

    /// <summary>El almacén por defecto.</summary>
    public const string AlmacenPorDefecto = "01";

    /// <summary>La forma de pago por defecto; <c>01</c> es Efectivo.</summary>
    public const string FormaPagoPorDefecto = "01";

    /// <summary>El tipo de pago por defecto, <c>01</c>, Contado, con un vencimiento.</summary>
    public const string TipoPagoPorDefecto = "01";

    /// <summary>El idioma por defecto.</summary>
    public const string IdiomaPorDefecto = "es-ES";

    /// <summary>
    /// Los dígitos de las subcuentas; <see cref="Comprobar"/> exige que cada una los tenga.
    /// </summary>
    public const string NumeroDeDigitosDeCuenta = "10";

    /// <summary>Nombre de la sección por defecto.</summary>
    public const string NombreDeLaSeccionPorDefecto = "General";

    // --------- Lo que el programa necesita encontrar ---------

    /// <summary>
    /// La sección por defecto; <c>Secciones.Seccion</c> es de un carácter.
    /// </summary>
    public static readonly string SeccionPorDefecto = "0";

    /// <summary>
    /// El número con que empiezan los numeradores; con cero o menos el programa los ignora y recorre la tabla.
    /// </summary>
    public static readonly int NumeradorInicial = 1;

    // --------- Las filas ---------

    /// <summary>
    /// Países, con su código ISO de dos letras y el euro como moneda en los que lo usan.
    /// </summary>
    public static IReadOnlyList<PaisInicial> Paises { get; } = new PaisInicial[]
    {
        new("AD", "Andorra", "EUR"),
        new("AE", "Emiratos Árabes Unidos", ""),
        new("AF", "Afganistán", ""),
        new("AG", "Antigua y Barbuda", ""),
        new("AI", "Anguila", ""),
        new("AL", "Albania", ""),
        new("AM", "Armenia", ""),
        new("AO", "Angola", ""),
        new("AQ", "Antártida", ""),
        new("AR", "Argentina", ""),
        new("AS", "Samoa Americana", ""),
        new("AT", "Austria", "EUR"),
        new("AU", "Australia", ""),
        new("AW", "Aruba", ""),
        new("AX", "Islas Åland", ""),
        new("AZ", "Azerbaiyán", ""),
        new("BA", "Bosnia y Herzegovina", ""),
        new("BB", "Barbados", ""),
        new("BD", "Bangladés", ""),
        new("BE", "Bélgica", "EUR"),
        new("BF", "Burkina Faso", ""),
        new("BG", "Bulgaria", ""),
        new("BH", "Baréin", ""),
        new("BI", "Burundi", ""),
        new("BJ", "Benín", ""),
        new("BL", "San Bartolomé", ""),
        new("BM", "Bermudas", ""),
        new("BN", "Brunéi", ""),
        new("BO", "Bolivia", ""),
        new("BQ", "Caribe Neerlandés", ""),
        new("BR", "Brasil", ""),
        new("BS", "Bahamas", ""),
        new("BT", "Bután", ""),
        new("BV", "Isla Bouvet", ""),
        new("BW", "Botsuana", ""),
        new("BY", "Bielorrusia", ""),
        new("BZ", "Belice", ""),
        new("CA", "Canadá", ""),
        new("CC", "Islas Cocos", ""),
        new("CD", "Rep. Dem. del Congo", ""),
        new("CF", "Rep. Centroafricana", ""),
        new("CG", "Congo", ""),
        new("CH", "Suiza", ""),
        new("CI", "Costa de Marfil", ""),
        new("CK", "Islas Cook", ""),
        new("CL", "Chile", ""),
        new("CM", "Camerún", ""),
        new("CN", "China", ""),
        new("CO", "Colombia", ""),
        new("CR", "Costa Rica", ""),
        new("CU", "Cuba", ""),
        new("CV", "Cabo Verde", ""),
        new("CW", "Curazao", ""),
        new("CX", "Isla de Navidad", ""),
        new("CY", "Chipre", "EUR"),
        new("CZ", "República Checa", ""),
        new("DE", "Alemania", "EUR"),
        new("DJ", "Yibuti", ""),
        new("DK", "Dinamarca", ""),
        new("DM", "Dominica", ""),
        new("DO", "República Dominicana", ""),
        new("DZ", "Argelia", ""),
        new("EC", "Ecuador", ""),
        new("EE", "Estonia", "EUR"),
        new("EG", "Egipto", ""),
        new("EH", "Sáhara Occidental", ""),
        new("ER", "Eritrea", ""),
        new("ES", "España", "EUR"),
        new("ET", "Etiopía", ""),
        new("FI", "Finlandia", "EUR"),
        new("FJ", "Fiyi", ""),
        new("FK", "Islas Malvinas", ""),
        new("FM", "Micronesia", ""),
        new("FO", "Islas Feroe", ""),
        new("FR", "Francia", "EUR"),
        new("GA", "Gabón", ""),
        new("GB", "Reino Unido", ""),
        new("GD", "Granada", ""),
        new("GE", "Georgia", ""),
        new("GF", "Guayana Francesa", ""),
        new("GG", "Guernsey", ""),
        new("GH", "Ghana", ""),
        new("GI", "Gibraltar", ""),
        new("GL", "Groenlandia", ""),
        new("GM", "Gambia", ""),
        new("GN", "Guinea", ""),
        new("GP", "Guadalupe", ""),
        new("GQ", "Guinea Ecuatorial", ""),
        new("GR", "Grecia", "EUR"),
        new("GS", "Islas Georgias del Sur", ""),
        new("GT", "Guatemala", ""),
        new("GU", "Guam", ""),
        new("GW", "Guinea-Bisáu", ""),
        new("GY", "Guyana", ""),
        new("HK", "Hong Kong", ""),
        new("HM", "Islas Heard y McDonald", ""),
        new("HN", "Honduras", ""),
        new("HR", "Croacia", "EUR"),
        new("HT", "Haití", ""),
        new("HU", "Hungría", ""),
        new("ID", "Indonesia", ""),
        new("IE", "Irlanda", "EUR"),
        new("IL", "Israel", ""),
        new("IM", "Isla de Man", ""),
        new("IN", "India", ""),
        new("IO", "T. Brit. Océano Índico", ""),
        new("IQ", "Irak", ""),
        new("IR", "Irán", ""),
        new("IS", "Islandia", ""),
        new("IT", "Italia", "EUR"),
        new("JE", "Jersey", ""),
        new("JM", "Jamaica", ""),
        new("JO", "Jordania", ""),
        new("JP", "Japón", ""),
        new("KE", "Kenia", ""),
        new("KG", "Kirguistán", ""),
        new("KH", "Camboya", ""),
        new("KI", "Kiribati", ""),
        new("KM", "Comoras", ""),
        new("KN", "San Cristóbal y Nieves", ""),
        new("KP", "Corea del Norte", ""),
        new("KR", "Corea del Sur", ""),
        new("KW", "Kuwait", ""),
        new("KY", "Islas Caimán", ""),
        new("KZ", "Kazajistán", ""),
        new("LA", "Laos", ""),
        new("LB", "Líbano", ""),
        new("LC", "Santa Lucía", ""),
        new("LI", "Liechtenstein", ""),
        new("LK", "Sri Lanka", ""),
        new("LR", "Liberia", ""),
        new("LS", "Lesoto", ""),
        new("LT", "Lituania", "EUR"),
        new("LU", "Luxemburgo", "EUR"),
        new("LV", "Letonia", "EUR"),
        new("LY", "Libia", ""),
        new("MA", "Marruecos", ""),
        new("MC", "Mónaco", "EUR"),
        new("MD", "Moldavia", ""),
        new("ME", "Montenegro", ""),
        new("MF", "San Martín", ""),
        new("MG", "Madagascar", ""),
        new("MH", "Islas Marshall", ""),
        new("MK", "Macedonia del Norte", ""),
        new("ML", "Malí", ""),
        new("MM", "Myanmar", ""),
        new("MN", "Mongolia", ""),
        new("MO", "Macao", ""),
        new("MP", "I. Marianas del Norte", ""),
        new("MQ", "Martinica", ""),
        new("MR", "Mauritania", ""),
        new("MS", "Montserrat", ""),
        new("MT", "Malta", "EUR"),
        new("MU", "Mauricio", ""),
        new("MV", "Maldivas", ""),
        new("MW", "Malaui", ""),
        new("MX", "México", ""),
        new("MY", "Malasia", ""),
        new("MZ", "Mozambique", ""),
        new("NA", "Namibia", ""),
        new("NC", "Nueva Caledonia", ""),
        new("NE", "Níger", ""),
        new("NF", "Isla Norfolk", ""),
        new("NG", "Nigeria", ""),
        new("NI", "Nicaragua", ""),
        new("NL", "Países Bajos", "EUR"),
        new("NO", "Noruega", ""),
        new("NP", "Nepal", ""),
        new("NR", "Nauru", ""),
        new("NU", "Niue", ""),
        new("NZ", "Nueva Zelanda", ""),
        new("OM", "Omán", ""),
        new("PA", "Panamá", ""),
        new("PE", "Perú", ""),
        new("PF", "Polinesia Francesa", ""),
        new("PG", "Papúa Nueva Guinea", ""),
        new("PH", "Filipinas", ""),
        new("PK", "Pakistán", ""),
        new("PL", "Polonia", ""),
        new("PM", "San Pedro y Miquelón", ""),
        new("PN", "Islas Pitcairn", ""),
        new("PR", "Puerto Rico", ""),
        new("PS", "Palestina", ""),
        new("PT", "Portugal", "EUR"),
        new("PW", "Palaos", ""),
        new("PY", "Paraguay", ""),
        new("QA", "Catar", ""),
        new("RE", "Reunión", ""),
        new("RO", "Rumanía", ""),
        new("RS", "Serbia", ""),
        new("RU", "Rusia", ""),
        new("RW", "Ruanda", ""),
        new("SA", "Arabia Saudí", ""),
        new("SB", "Islas Salomón", ""),
        new("SC", "Seychelles", ""),
        new("SD", "Sudán", ""),
        new("SE", "Suecia", ""),
        new("SG", "Singapur", ""),
        new("SH", "Santa Elena", ""),
        new("SI", "Eslovenia", "EUR"),
        new("SJ", "Svalbard y Jan Mayen", ""),
        new("SK", "Eslovaquia", "EUR"),
        new("SL", "Sierra Leona", ""),
        new("SM", "San Marino", "EUR"),
        new("SN", "Senegal", ""),
        new("SO", "Somalia", ""),
        new("SR", "Surinam", ""),
        new("SS", "Sudán del Sur", ""),
        new("ST", "Santo Tomé y Príncipe", ""),
        new("SV", "El Salvador", ""),
        new("SX", "Sint Maarten", ""),
        new("SY", "Siria", ""),
        new("SZ", "Esuatini", ""),
        new("TC", "Islas Turcas y Caicos", ""),
        new("TD", "Chad", ""),
        new("TF", "T. Australes Franceses", ""),
        new("TG", "Togo", ""),
        new("TH", "Tailandia", ""),
        new("TJ", "Tayikistán", ""),
        new("TK", "Tokelau", ""),
        new("TL", "Timor Oriental", ""),
        new("TM", "Turkmenistán", ""),
        new("TN", "Túnez", ""),
        new("TO", "Tonga", ""),
        new("TR", "Turquía", ""),
        new("TT", "Trinidad y Tobago", ""),
        new("TV", "Tuvalu", ""),
        new("TW", "Taiwán", ""),
        new("TZ", "Tanzania", ""),
        new("UA", "Ucrania", ""),
        new("UG", "Uganda", ""),
        new("UM", "I. Menores de EE.UU.", ""),
        new("US", "Estados Unidos", ""),
        new("UY", "Uruguay", ""),
        new("UZ", "Uzbekistán", ""),
        new("VA", "Ciudad del Vaticano", "EUR"),
        new("VC", "S. Vicente y Granadinas", ""),
        new("VE", "Venezuela", ""),
        new("VG", "I. Vírgenes Británicas", ""),
        new("VI", "I. Vírgenes de EE.UU.", ""),
        new("VN", "Vietnam", ""),
        new("VU", "Vanuatu", ""),
        new("WF", "Wallis y Futuna", ""),
        new("WS", "Samoa", ""),
        new("YE", "Yemen", ""),
        new("YT", "Mayotte", ""),
        new("ZA", "Sudáfrica", ""),
        new("ZM", "Zambia", ""),
        new("ZW", "Zimbabue", ""),
    };

    /// <summary>
    /// Provincias españolas, por su código.
    /// </summary>
    public static IReadOnlyList<ProvinciaInicial> Provincias { get; } = new ProvinciaInicial[]
    {
        new("01", "Álava"),
        new("02", "Albacete"),
        new("03", "Alicante"),
        new("04", "Almería"),
        new("05", "Ávila"),
        new("06", "Badajoz"),
        new("07", "Baleares"),
        new("08", "Barcelona"),
        new("09", "Burgos"),
        new("10", "Cáceres"),
        new("11", "Cádiz"),
        new("12", "Castellón"),
        new("13", "Ciudad Real"),
        new("14", "Córdoba"),
        new("15", "A Coruña"),
        new("16", "Cuenca"),
        new("17", "Girona"),
        new("18", "Granada"),
        new("19", "Guadalajara"),
        new("20", "Gipuzkoa"),
        new("21", "Huelva"),
        new("22", "Huesca"),
        new("23", "Jaén"),
        new("24", "León"),
        new("25", "Lleida"),
        new("26", "La Rioja"),
        new("27", "Lugo"),
        new("28", "Madrid"),
        new("29", "Málaga"),
        new("30", "Murcia"),
        new("31", "Navarra"),
        new("32", "Ourense"),
        new("33", "Asturias"),
        new("34", "Palencia"),
        new("35", "Las Palmas"),
        new("36", "Pontevedra"),
        new("37", "Salamanca"),
        new("38", "Santa Cruz de Tenerife"),
        new("39", "Cantabria"),
        new("40", "Segovia"),
        new("41", "Sevilla"),
        new("42", "Soria"),
        new("43", "Tarragona"),
        new("44", "Teruel"),
        new("45", "Toledo"),
        new("46", "Valencia"),
        new("47", "Valladolid"),
        new("48", "Bizkaia"),
        new("49", "Zamora"),
        new("50", "Zaragoza"),
        new("51", "Ceuta"),
        new("52", "Melilla"),
    };

    /// <summary>
    /// Monedas. Solo el euro, con cambio 1; un cambio a cero no sirve para convertir.
    /// </summary>
    public static IReadOnlyList<MonedaInicial> Monedas { get; } = new MonedaInicial[]
    {
        new("EUR", "Euro", 2, "M", 1.0),
    };

    /// <summary>
    /// Formas de pago (<c>ModoPago</c>).
    /// </summary>
    public static IReadOnlyList<FormaDePagoInicial> FormasDePago { get; } = new FormaDePagoInicial[]
    {
        new("01", "Efectivo"),
        new("02", "Transferencia"),
        new("03", "Domiciliación"),
        new("04", "Tarjeta"),
        new("05", "Cheque"),
        new("06", "Pagaré"),
        new("07", "Confirming"),
        new("08", "Letra aceptada"),
        new("09", "Contrareembolso"),
        new("10", "Compensación"),
    };

    /// <summary>
    /// Tipos de pago (<c>TipoPago</c>), con sus vencimientos, sus días y la forma de pago a la que apuntan.
    /// </summary>
    public static IReadOnlyList<TipoDePagoInicial> TiposDePago { get; } = new TipoDePagoInicial[]
    {
        new("01", "Contado", 1, 0, 0, "01"),
        new("02", "15 días", 1, 15, 0, "02"),
        new("03", "30 días", 1, 30, 0, "02"),
        new("04", "60 días", 1, 60, 0, "02"),
        new("05", "90 días", 1, 90, 0, "02"),
        new("06", "30 y 60 días", 2, 30, 30, "02"),
        new("07", "30, 60 y 90 días", 3, 30, 30, "02"),
        new("08", "60, 90 y 120 días", 3, 60, 30, "02"),
    };

    /// <summary>
    /// Tipos de IVA, con su recargo de equivalencia, sus subcuentas de compras y ventas y el IVA que se
    /// autorrepercute en las operaciones intracomunitarias y de inversión del sujeto pasivo.
    /// </summary>
    public static IReadOnlyList<IvaInicial> Ivas { get; } = new IvaInicial[]
    {
        new("21", "General 21%", 21, 5.2m, "4720000021", "4770000021", 0),
        new("10", "Reducido 10%", 10, 1.4m, "4720000010", "4770000010", 0),
        new("4", "Superred. 4%", 4, 0.5m, "4720000004", "4770000004", 0),
        new("0", "Sin IVA", 0, 0, "", "", 0),
        new("E", "Exento", 0, 0, "", "", 0),
        new("C", "Comunitario", 0, 0, "4720000001", "4770000001", 21),
        new("SP", "Suj. pasivo", 0, 0, "4720000002", "4770000002", 21),
        new("EC", "Extracomunit.", 0, 0, "4720000003", "4770000003", 0),
    };

    /// <summary>El código de <c>TipoNIF</c> que corresponde al NIF nacional.</summary>
    public static readonly string TipoNifNacional = "1";

    /// <summary>
    /// Tipos de documento de identificación (<c>TipoNIF</c>).
    /// </summary>
    public static IReadOnlyList<TipoNifInicial> TiposDeNif { get; } = new TipoNifInicial[]
    {
        new("1", "NIF"),
        new("2", "NIF/IVA Operador Intracomunitario"),
        new("3", "Pasaporte"),
        new("4", "Documento oficial del país de residencia"),
        new("5", "Certificado de residencia fiscal"),
        new("6", "Otro documento probatorio"),
    };

    /// <summary>
    /// Cuentas de tres dígitos (<c>Cuentas08</c>). La comparación de claves ignora mayúsculas.
    /// </summary>
    public static IReadOnlyList<CuentaInicial> Cuentas { get; } = new CuentaInicial[]
    {
        new("400", "Proveedores", "H", false),
        new("430", "Clientes", "D", false),
        new("472", "Hacienda Pública, IVA soportado", "D", false),
        new("473", "Hacienda Pública, retenciones y pagos a cuenta", "D", false),
        new("475", "Hacienda Pública, acreedora por conceptos fiscales", "H", false),
        new("477", "Hacienda Pública, IVA repercutido", "H", false),
        new("570", "Caja, euros", "D", false),
        new("572", "Bancos e instituciones de crédito c/c vista, euros", "D", false),
        new("600", "Compras de mercaderías", "D", true),
        new("606", "Descuentos sobre compras por pronto pago", "H", true),
        new("700", "Ventas de mercaderías", "H", true),
        new("706", "Descuentos sobre ventas por pronto pago", "D", true),
    };

    /// <summary>
    /// Subcuentas de diez dígitos (<c>SubCuentas08</c>), cada una colgada de una de las cuentas.
    /// </summary>
    public static IReadOnlyList<SubcuentaInicial> Subcuentas { get; } = new SubcuentaInicial[]
    {
        new("4000000000", "Proveedores", "H", false, "P"),
        new("4300000000", "Clientes", "D", false, "C"),
        new("4720000000", "IVA soportado", "D", false, ""),
        new("4720000001", "IVA soportado, adquisiciones intracomunitarias", "D", false, ""),
        new("4720000002", "IVA soportado, inversión del sujeto pasivo", "D", false, ""),
        new("4720000003", "IVA soportado, importaciones", "D", false, ""),
        new("4720000004", "IVA soportado 4%", "D", false, ""),
        new("4720000010", "IVA soportado 10%", "D", false, ""),
        new("4720000021", "IVA soportado 21%", "D", false, ""),
        new("4730000000", "H.P. retenciones y pagos a cuenta", "D", false, ""),
        new("4751000000", "H.P. acreedora por retenciones practicadas", "H", false, ""),
        new("4770000000", "IVA repercutido", "H", false, ""),
        new("4770000001", "IVA repercutido, adquisiciones intracomunitarias", "H", false, ""),
        new("4770000002", "IVA repercutido, inversión del sujeto pasivo", "H", false, ""),
        new("4770000003", "IVA repercutido, importaciones", "H", false, ""),
        new("4770000004", "IVA repercutido 4%", "H", false, ""),
        new("4770000010", "IVA repercutido 10%", "H", false, ""),
        new("4770000021", "IVA repercutido 21%", "H", false, ""),
        new("5700000000", "Caja, euros", "D", false, ""),
        new("5720000000", "Bancos, cuenta corriente", "D", false, "B"),
        new("6000000000", "Compras de mercaderías", "D", true, ""),
        new("6060000000", "Descuentos sobre compras por pronto pago", "H", true, ""),
        new("7000000000", "Ventas de mercaderías", "H", true, ""),
        new("7060000000", "Descuentos sobre ventas por pronto pago", "D", true, ""),
    };

    /// <summary>
    /// Almacenes. <c>CodAlmacen</c> y <c>Descripcion</c>, un almacén.
    /// </summary>
    public static IReadOnlyList<AlmacenInicial> Almacenes { get; } = new AlmacenInicial[]
    {
        new("01", "Almacén principal"),
    };

    /// <summary>
    /// El impreso de cada tipo de documento y el fichero de su plantilla.
    /// </summary>
    public static IReadOnlyList<ImpresoInicial> Impresos { get; } = new ImpresoInicial[]
    {
        new(1, "Presupuesto Cliente", "PreCliModerno.txt"),
        new(2, "Pedido Cliente", "PedCliModerno.txt"),
        new(3, "Albarán Cliente", "AlbCliModerno.txt"),
        new(4, "Abono Cliente", "FacCliModernoQRCen.txt"),
        new(5, "Factura Cliente", "FacCliModernoQRCen.txt"),
        new(6, "Recibo Cliente", "RecCliDiv.txt"),
        new(7, "Ticket Cliente", "ticket.txt"),
        new(11, "Presupuesto Proveedor", "PreProModerno.txt"),
        new(12, "Pedido Proveedor", "PedProModerno.txt"),
        new(13, "Albarán Proveedor", "AlbProModerno.txt"),
        new(14, "Abono Proveedor", "FacProModerno.txt"),
        new(15, "Factura Proveedor", "FacProModerno.txt"),
        new(16, "Recibo Proveedor", "RecProDiv.txt"),
    };

    /// <summary>
    /// Los tipos de documento que el programa sabe imprimir.
    /// </summary>
    public static IReadOnlyList<int> TiposDeDocumentoDelPrograma { get; } = new int[]
    {
        1, 2, 3, 4, 5, 6, 7, 11, 12, 13, 14, 15, 16,
    };

    /// <summary>
    /// Las líneas del texto de protección de datos, una por cada <c>LOPD1</c>..<c>LOPD15</c> de
    /// <c>Configuracion</c>.
    /// </summary>
    public static IReadOnlyList<string> LineasLopd { get; } = new string[]
    {
        "INFORMACIÓN SOBRE PROTECCIÓN DE DATOS (Reglamento (UE) 2016/679 y Ley Orgánica 3/2018)",
        "Responsable del tratamiento: .............................................  NIF: ................",
        "Dirección: ........................................................................................",
        "Correo electrónico de contacto: ..................................................................",
        "Finalidad: gestionar la relación comercial, emitir y cobrar las facturas y cumplir las",
        "obligaciones contables y fiscales que se derivan de esa relación.",
        "Base jurídica: la ejecución del contrato o pedido y el cumplimiento de obligaciones legales",
        "del responsable (artículos 6.1.b y 6.1.c del RGPD).",
        "Conservación: durante la relación comercial y, después, el tiempo que exijan las normas",
        "fiscales y contables.",
        "Destinatarios: la Administración tributaria y las entidades bancarias, cuando sea necesario",
        "para el cobro. No se prevén transferencias internacionales ni decisiones automatizadas.",
        "Derechos: acceso, rectificación, supresión, oposición, limitación y portabilidad, escribiendo",
        "a la dirección o al correo indicados arriba y acreditando la identidad.",
        "Reclamaciones: Agencia Española de Protección de Datos (www.aepd.es).",
    };

    // --------- Comprobación ---------

    private static void Tope(string donde, string texto, int maximo, ref List<string> problemas)
    {
        // A null text counts as length zero and is never reported, so the message below only ever
        // reads the length of a non-null string. Only lengths strictly above the maximum count, so
        // a text that exactly fills its column passes.
        if ((texto ?? "").Length > maximo)
        {
            // The message carries the place, the text itself and both lengths, so one line is
            // enough to find and size the offending value.
            problemas.Add($"{donde}: \"{texto}\" tiene {texto.Length} caracteres y la columna admite {maximo}.");
        }
    }

    /// <summary>
    /// Reports each key that appears more than once in one list; the key selector lets the same
    /// helper serve string codes directly and numeric ones after converting them to text.
    /// </summary>
    private static void SinRepetir<T>(string donde, IEnumerable<T> items, Func<T, string> clave, ref List<string> problemas)
    {
        // Grouping ignores case, so "es" and "ES" count as one code repeated twice, which matches
        // the case-insensitive lookup sets that Comprobar builds. A list without repeats yields no
        // group and adds nothing.
        foreach (IGrouping<string, T> grupo in items.GroupBy(clave, StringComparer.OrdinalIgnoreCase)
                                                     .Where(g => g.Count() > 1))
        {
            // One message per repeated key with its count; GroupBy keeps the spelling of the first
            // occurrence as the group key, so that is the spelling shown.
            problemas.Add($"{donde}: el código \"{grupo.Key}\" está repetido {grupo.Count()} veces.");
        }
    }

    /// <summary>
    /// Comprueba que los datos caben en sus columnas, que no repiten claves y que cada uno apunta a algo
    /// que también se siembra: una subcuenta que no es de ninguna cuenta, una forma de pago que no
    /// existe, un país que no está en la lista. Devuelve la lista de problemas encontrados.
    /// </summary>
    public static List<string> Comprobar()
    {
        // Every check appends to this one list and carries on after a failure, so a single run
        // shows all the problems at once; what to do with a non-empty list is up to the caller.
        List<string> problemas = new();

        // Lookup sets for the cross-references below, all case-insensitive, so a reference written
        // "eur" would still find "EUR". A repeated code just collapses into one entry here;
        // repeats are reported separately by SinRepetir.
        HashSet<string> monedas = new(Monedas.Select(m => m.Codigo), StringComparer.OrdinalIgnoreCase);
        HashSet<string> paises = new(Paises.Select(p => p.Codigo), StringComparer.OrdinalIgnoreCase);
        HashSet<string> subcuentas = new(Subcuentas.Select(s => s.Codigo), StringComparer.OrdinalIgnoreCase);
        HashSet<string> ivas = new(Ivas.Select(i => i.Codigo), StringComparer.OrdinalIgnoreCase);
        HashSet<string> formasDePago = new(FormasDePago.Select(f => f.Codigo), StringComparer.OrdinalIgnoreCase);
        HashSet<string> tiposDePago = new(TiposDePago.Select(t => t.Codigo), StringComparer.OrdinalIgnoreCase);
        HashSet<string> almacenes = new(Almacenes.Select(a => a.Codigo), StringComparer.OrdinalIgnoreCase);
        HashSet<string> cuentas = new(Cuentas.Select(c => c.Codigo), StringComparer.OrdinalIgnoreCase);

        // --- No se puede repetir la clave ---
        SinRepetir("Paises", Paises, p => p.Codigo, ref problemas);
        // Provinces, like the other lists, are checked for repeated codes; their link to a country
        // is checked only once, through PaisPorDefecto, further down.
        SinRepetir("Provincias", Provincias, p => p.Codigo, ref problemas);
        SinRepetir("Monedas", Monedas, m => m.Codigo, ref problemas);
        SinRepetir("FormasDePago", FormasDePago, f => f.Codigo, ref problemas);
        SinRepetir("TiposDePago", TiposDePago, t => t.Codigo, ref problemas);
        SinRepetir("Ivas", Ivas, i => i.Codigo, ref problemas);
        SinRepetir("TiposDeNif", TiposDeNif, n => n.Codigo, ref problemas);
        SinRepetir("Cuentas", Cuentas, c => c.Codigo, ref problemas);
        SinRepetir("Subcuentas", Subcuentas, s => s.Codigo, ref problemas);
        SinRepetir("Almacenes", Almacenes, a => a.Codigo, ref problemas);
        // Impresos are keyed by document type, turned into invariant text for the shared helper,
        // so two types that share one template file, like 4 and 5, are not a repetition, while two
        // rows for the same type would be.
        SinRepetir("Impresos", Impresos, i => i.TipoDoc.ToString(CultureInfo.InvariantCulture), ref problemas);

        // --- Caben en la columna ---
        foreach (PaisInicial p in Paises)
        {
            // Each call names table, column and the row's code, so every message points to a
            // single row.
            Tope($"Paises.CodPais de {p.Codigo}", p.Codigo, MaxCodigoPais, ref problemas);
            Tope($"Paises.Pais de {p.Codigo}", p.Nombre, MaxNombrePais, ref problemas);
            Tope($"Paises.CodMoneda de {p.Codigo}", p.CodMoneda, MaxCodigoMoneda, ref problemas);
            // Country codes must be exactly two characters, stricter than the three the column
            // allows.
            if (p.Codigo.Length != 2)
            {
                problemas.Add($"Paises: \"{p.Codigo}\" no es un código ISO de dos letras.");
            }
            // An empty CodMoneda means the country has no seeded currency and is accepted; any
            // other value must be one of Monedas, which holds only EUR, so a new euro country
            // needs nothing else but a new currency would need a Monedas row first.
            if (p.CodMoneda.Length > 0 && !monedas.Contains(p.CodMoneda))
            {
                problemas.Add($"Paises: {p.Codigo} apunta a la moneda \"{p.CodMoneda}\", que no se siembra en Monedas.");
            }
            // Blank or whitespace-only names are reported here, because the width check alone
            // would let them pass.
            if (string.IsNullOrWhiteSpace(p.Nombre))
            {
                problemas.Add($"Paises: {p.Codigo} se queda sin nombre.");
            }
        }

        // Provinces are only measured; their codes are not referred to by any other seeded row.
        foreach (ProvinciaInicial p in Provincias)
        {
            Tope($"Provincias.CodProvincia de {p.Codigo}", p.Codigo, MaxCodigoProvincia, ref problemas);
            Tope($"Provincias.Provincia de {p.Codigo}", p.Nombre, MaxNombreProvincia, ref problemas);
        }
        // Checked once, outside the loop, because it depends on PaisPorDefecto alone; the message
        // treats that country as the parent of every province.
        if (!paises.Contains(PaisPorDefecto))
        {
            problemas.Add($"Las provincias cuelgan del país \"{PaisPorDefecto}\", que no se siembra en Paises.");
        }

        foreach (MonedaInicial m in Monedas)
        {
            Tope($"Monedas.CodMoneda de {m.Codigo}", m.Codigo, MaxCodigoMoneda, ref problemas);
            Tope($"Monedas.Moneda de {m.Codigo}", m.Nombre, MaxNombreMoneda, ref problemas);
            // A currency code must have exactly three characters; the message ties this to the
            // InvoiceCurrencyCode written into Facturae.
            if (m.Codigo.Length != 3)
            {
                problemas.Add($"Monedas: \"{m.Codigo}\" no es un código ISO 4217 de tres letras, y ese es el que va al InvoiceCurrencyCode del Facturae.");
            }
            // The exchange rate must be positive; the seeded euro uses 1.0, so zero or a negative
            // rate is reported.
            if (m.Valor <= 0)
            {
                problemas.Add($"Monedas: {m.Codigo} tiene cambio {m.Valor}; un cambio a cero o negativo haría cuentas falsas.");
            }
        }

        // Payment forms are only measured here; their codes are checked as targets from
        // TiposDePago and from the Defecto row further down.
        foreach (FormaDePagoInicial f in FormasDePago)
        {
            Tope($"ModoPago.CodPago de {f.Codigo}", f.Codigo, MaxCodigoFormaPago, ref problemas);
            Tope($"ModoPago.Descripcion de {f.Codigo}", f.Descripcion, MaxDescripcionFormaPago, ref problemas);
        }
        // This lookup compares with ==, so it is exact and case-sensitive, unlike the HashSets
        // above; with single-digit codes the difference never shows.
        if (!TiposDeNif.Any(n => n.Codigo == TipoNifNacional))
        {
            problemas.Add($"TipoNifNacional (\"{TipoNifNacional}\") no se siembra en TipoNIF.");
        }
        // Every NIF code must fit the one-character column and every description fifty characters.
        foreach (TipoNifInicial n in TiposDeNif)
        {
            Tope($"TipoNIF.TipoNIF de {n.Codigo}", n.Codigo, MaxCodigoTipoNif, ref problemas);
            Tope($"TipoNIF.Descripcion de {n.Codigo}", n.Descripcion, MaxDescripcionTipoNif, ref problemas);
        }

        // Each payment term must point to a seeded payment form, matched through the
        // case-insensitive set; all seeded terms point to "01" or "02".
        foreach (TipoDePagoInicial t in TiposDePago)
        {
            Tope($"TipoPago.CodPago de {t.Codigo}", t.Codigo, MaxCodigoTipoPago, ref problemas);
            Tope($"TipoPago.Descripcion de {t.Codigo}", t.Descripcion, MaxDescripcionTipoPago, ref problemas);
            if (!formasDePago.Contains(t.CodFormaPago))
            {
                problemas.Add($"TipoPago: {t.Codigo} apunta a la forma de pago \"{t.CodFormaPago}\", que no se siembra en ModoPago.");
            }
            // A term with zero or fewer due dates is reported, since it would generate no due date
            // at all.
            if (t.NumVencimientos < 1)
            {
                problemas.Add($"TipoPago: {t.Codigo} no tiene ningún vencimiento.");
            }
            // With one due date the interval is not looked at; from two on it must be positive,
            // otherwise every due date would fall on the same day.
            if (t.NumVencimientos > 1 && t.Intervalo <= 0)
            {
                problemas.Add($"TipoPago: {t.Codigo} tiene {t.NumVencimientos} vencimientos pero intervalo {t.Intervalo}; todos caerían el mismo día.");
            }
        }

        // VAT codes must fit three characters, descriptions fifteen, and both subaccounts the
        // ten-character width.
        foreach (IvaInicial i in Ivas)
        {
            Tope($"Ivas.CodIva de {i.Codigo}", i.Codigo, MaxCodigoIva, ref problemas);
            Tope($"Ivas.Descripcion de {i.Codigo}", i.Descripcion, MaxDescripcionIva, ref problemas);
            Tope($"Ivas.SubcuentaCompras de {i.Codigo}", i.SubcuentaCompras, MaxSubcuenta, ref problemas);
            Tope($"Ivas.SubcuentaVentas de {i.Codigo}", i.SubcuentaVentas, MaxSubcuenta, ref problemas);
            // Purchase and sales subaccounts are treated alike; an empty one, as in the "0" and
            // "E" rows, means no posting account and is skipped, while any other value must be one
            // of the seeded subaccounts.
            foreach (string cuenta in new[] { i.SubcuentaCompras, i.SubcuentaVentas })
            {
                if (cuenta.Length > 0 && !subcuentas.Contains(cuenta))
                {
                    problemas.Add($"Ivas: {i.Codigo} apunta a la subcuenta \"{cuenta}\", que no se siembra en SubCuentas08.");
                }
            }
            // A rate charged to the customer cannot also be self-assessed: Iva 21 with
            // IvaAutorrepercutido 21 is reported, while Iva 0 with IvaAutorrepercutido 21 passes.
            if (i.Iva > 0 && i.IvaAutorrepercutido > 0)
            {
                problemas.Add($"Ivas: {i.Codigo} repercute {i.Iva}% al cliente Y se autorrepercute {i.IvaAutorrepercutido}%; eso cobraría el IVA dos veces.");
            }
            // The equivalence surcharge only makes sense on top of a rate: Iva 0 with Recargo 5.2
            // is reported, Iva 21 with Recargo 5.2 passes.
            if (i.Recargo > 0 && i.Iva <= 0)
            {
                problemas.Add($"Ivas: {i.Codigo} tiene recargo de equivalencia {i.Recargo}% sin IVA que lo acompañe.");
            }
        }

        // Account codes are measured against the subaccount width of ten even though the seeded
        // ones have three digits.
        foreach (CuentaInicial c in Cuentas)
        {
            Tope($"Cuentas08.CodCuenta de {c.Codigo}", c.Codigo, MaxSubcuenta, ref problemas);
            Tope($"Cuentas08.Titulo de {c.Codigo}", c.Titulo, MaxTituloCuenta, ref problemas);
            string debeHaber = c.DebeHaber;
            // The pattern is exact and case-sensitive, so "d" or "h" is reported; a null DebeHaber
            // matches neither constant and is reported too.
            if (debeHaber is not ("D" or "H"))
            {
                problemas.Add($"Cuentas08: {c.Codigo} tiene DebeHaber \"{c.DebeHaber}\"; solo valen D y H.");
            }
        }

        // Subaccounts go through four checks: width, exact digit count, debit or credit side, and
        // a parent account.
        foreach (SubcuentaInicial s in Subcuentas)
        {
            Tope($"SubCuentas08.CodCuenta de {s.Codigo}", s.Codigo, MaxSubcuenta, ref problemas);
            Tope($"SubCuentas08.Titulo de {s.Codigo}", s.Titulo, MaxTituloSubcuenta, ref problemas);
            // NumeroDeDigitosDeCuenta is kept as text because it is also written into
            // Configuracion; parsed here it gives 10, so every seeded subaccount must be exactly
            // ten characters.
            if (s.Codigo.Length != int.Parse(NumeroDeDigitosDeCuenta, CultureInfo.InvariantCulture))
            {
                problemas.Add($"SubCuentas08: \"{s.Codigo}\" no tiene los {NumeroDeDigitosDeCuenta} dígitos que dice NumDigCuentas.");
            }
            string debeHaber = s.DebeHaber;
            if (debeHaber is not ("D" or "H"))
            {
                problemas.Add($"SubCuentas08: {s.Codigo} tiene DebeHaber \"{s.DebeHaber}\"; solo valen D y H.");
            }
            // The parent account is the first three characters: "4720000021" hangs from "472". A
            // code shorter than three characters makes this slice throw an exception instead of
            // adding a message.
            string cuenta3 = s.Codigo[..3];
            if (!cuentas.Contains(cuenta3))
            {
                problemas.Add($"SubCuentas08: {s.Codigo} cuelga de la cuenta \"{cuenta3}\", que no se siembra en Cuentas08.");
            }
        }

        // The single warehouse is only measured; its code is checked as a target through the
        // CodAlmacen default below.
        foreach (AlmacenInicial a in Almacenes)
        {
            Tope($"Almacenes.CodAlmacen de {a.Codigo}", a.Codigo, MaxCodigoAlmacen, ref problemas);
            Tope($"Almacenes.Descripcion de {a.Codigo}", a.Descripcion, MaxDescripcionAlmacen, ref problemas);
        }
        // The section name has no list of its own, so it is measured directly against its column.
        Tope("Secciones.NombreSeccion", NombreDeLaSeccionPorDefecto, MaxNombreSeccion, ref problemas);
        // Secciones.Seccion holds one character, so the default section code must be exactly one
        // character long.
        if (SeccionPorDefecto.Length != 1)
        {
            problemas.Add($"La sección por defecto \"{SeccionPorDefecto}\" no cabe en Secciones.Seccion, que es de un carácter.");
        }
        // The starting number for the numerators must be at least 1; the message records that zero
        // or less makes the program skip them and scan the table.
        if (NumeradorInicial < 1)
        {
            problemas.Add($"Los numeradores empiezan en {NumeradorInicial}; con cero o menos el programa los ignora y recorre la tabla.");
        }

        // Two-way check between Impresos and the types the program prints: first each template row
        // must name a known type, then each known type must have a row.
        HashSet<int> tiposDelPrograma = new(TiposDeDocumentoDelPrograma);
        foreach (ImpresoInicial i in Impresos)
        {
            Tope($"Documentos.Documento del tipo {i.TipoDoc}", i.Documento, MaxNombreImpreso, ref problemas);
            if (!tiposDelPrograma.Contains(i.TipoDoc))
            {
                problemas.Add($"Documentos: el tipo {i.TipoDoc} no es ninguno de los que el programa sabe imprimir, así que esa fila no se usaría nunca.");
            }
            // Only the ".txt" ending is checked, ignoring case; the message records that templates
            // are looked up by this exact name.
            if (!i.Documento.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
            {
                problemas.Add($"Documentos: \"{i.Documento}\" va sin extensión; el impreso se busca con el nombre tal cual y no se encontraría.");
            }
        }

        // The reverse direction: a printable type with no template row is reported; with 13 types
        // and 13 rows, one per type, nothing is reported.
        foreach (int tipo in TiposDeDocumentoDelPrograma)
        {
            if (!Impresos.Any(i => i.TipoDoc == tipo))
            {
                problemas.Add($"Documentos: el tipo de documento {tipo} se queda sin impreso asignado.");
            }
        }

        // Each LOPD line is measured here, which is why the Configuracion loop below skips keys
        // starting with LOPD.
        foreach (string linea in LineasLopd)
        {
            Tope("Configuracion.LOPD", linea, MaxLineaLopd, ref problemas);
        }
        // ValoresDeConfiguracion numbers the lines LOPD1 upwards, so a sixteenth line would
        // produce a key with no column; exactly fifteen, as seeded, passes.
        if (LineasLopd.Count > 15)
        {
            problemas.Add($"Hay {LineasLopd.Count} líneas de LOPD y en Configuracion solo caben quince (LOPD1..LOPD15).");
        }

        // Walks the Configuracion rows; values that are not strings, such as the 0.01 and 0.1
        // formats, fail the type test and are skipped.
        foreach (KeyValuePair<string, object> item in ValoresDeConfiguracion())
        {
            // Las líneas de LOPD ya se han medido más arriba.
            if (item.Value is string texto && !item.Key.StartsWith("LOPD", StringComparison.OrdinalIgnoreCase))
            {
                // Key comparisons here are exact and case-sensitive, matching the spelling used in
                // ValoresDeConfiguracion.
                if (item.Key == "CodMoneda")
                {
                    if (!monedas.Contains(texto))
                    {
                        problemas.Add($"Configuracion.CodMoneda vale \"{texto}\", que no se siembra en Monedas.");
                    }
                }
                else if (item.Key != "NumDigCuentas")
                {
                    // Every other string value except NumDigCuentas is treated as a subaccount: it
                    // must fit ten characters and be one of the seeded subaccounts, so any new
                    // text setting added to ValoresDeConfiguracion is reported here unless it is
                    // also excluded above.
                    Tope($"Configuracion.{item.Key}", texto, MaxCuentaConfiguracion, ref problemas);
                    if (!subcuentas.Contains(texto))
                    {
                        problemas.Add($"Configuracion.{item.Key} vale \"{texto}\", que no es ninguna de las subcuentas que se siembran. " +
                                      "De Configuracion solo se siembran las cuentas contables, la moneda, los dígitos de cuenta y las líneas de LOPD.");
                    }
                }
            }
        }

        // The Defecto row is built for a fixed sample year; only the length of the exercise code
        // it produces matters to the check.
        foreach (KeyValuePair<string, object> item in ValoresPorDefecto(2026))
        {
            // All values of the Defecto row are strings; anything else would be compared as an
            // empty string and fail every case below except the unknown-key one.
            string texto = item.Value as string ?? "";
            // Each key is matched against the seeded set it refers to. The exercise code and the
            // language have no list, so only their length is checked: four characters for a
            // four-digit year fit in 1..5, and "es-ES" fits in 1..10. Seccion is compared with
            // SeccionPorDefecto itself, whose width was checked above, and an unknown key passes.
            bool existe = item.Key switch
            {
                "Seccion" => texto == SeccionPorDefecto,
                "CodAlmacen" => almacenes.Contains(texto),
                "CodEjercicio" => texto.Length > 0 && texto.Length <= MaxCodigoEjercicio,
                "CodPais" => paises.Contains(texto),
                "TipoIva" => ivas.Contains(texto),
                "CodFormaPago" => formasDePago.Contains(texto),
                "CodTipoPago" => tiposDePago.Contains(texto),
                "Idioma" => texto.Length > 0 && texto.Length <= MaxIdioma,
                _ => true,
            };
            // A default that does not name a seeded row would leave the new company pointing at
            // nothing, so it is reported with its key and value.
            if (!existe)
            {
                problemas.Add($"Defecto.{item.Key} vale \"{texto}\", que no existe entre lo que se siembra.");
            }
        }

        // Returns the accumulated messages in the order the checks ran; an empty list means no
        // rule was broken.
        return problemas;
    }
}
