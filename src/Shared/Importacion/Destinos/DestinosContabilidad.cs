/*
 * Declares three fixed accounting import destinations. Each is a DefinicionDestino giving its
 * target table, its code column, a mode and fields that carry synonym lists. The chart of accounts
 * writes ficha rows to the subaccounts table, while journal entries and opening balances both land
 * in the entries table and differ in mode and fields. Fields marked SoloComprobar set no Columna
 * here. The Claves constants hold the keys of the entry and balance fields.
 */
using System.Collections.Generic;

namespace SolvaDor.Shared.Importacion.Destinos;

/// <summary>
/// Destinos de la importación para contabilidad: plan de cuentas, asientos y saldos de apertura.
/// </summary>
public static class DestinosContabilidad
{
    /// <summary>
    /// Subcuentas writes to SubCuentas08, while Asientos and Apertura both use Apuntes as their
    /// ficha table.
    /// </summary>
    public const string TablaSubcuentas = "SubCuentas08";
    /// <summary>
    /// TablaAsientos is both a table name and the display name of the Asientos destination.
    /// </summary>
    public const string TablaAsientos = "Asientos";
    public const string TablaApuntes = "Apuntes";
    public const string TablaCentrosCoste = "CentrosCoste";
    public const string TablaSecciones = "Secciones";

    /// <summary>
    /// Sinónimos comunes de "centro de coste". Los comparten todos los destinos que pueden
    /// traer un centro de coste o un departamento.
    /// </summary>
    private static readonly string[] SinonimosCentroCoste =
    {
        "centro coste", "centro de coste", "centro de costes", "centro costes",
        "c coste", "cc", "centre de cost", "departamento", "proyecto",
        "seccion analitica", "analitica"
    };

    // ------------------------------------------------------------------
    // SUBCUENTAS (plan de cuentas)
    // ------------------------------------------------------------------
    public static DefinicionDestino Subcuentas { get; } = new(
        nombre: "Plan contable",
        tablaFicha: TablaSubcuentas,
        columnaCodigo: "CodCuenta",
        campos: new List<CampoDestino>
        {
            new()
            {
                // CodCuenta is also the definition's columnaCodigo, and codigoObligatorio is true
                // here, so this is the only destination in this class that marks its code as
                // required. The 10-character length matches the Cuenta fields of the other two
                // destinations.
                Clave = "Codigo", Etiqueta = "Cuenta", Tabla = TablaCampo.Ficha,
                Columna = "CodCuenta", Longitud = 10, Tipo = TipoCampo.CuentaContable,
                Sinonimos = new[]
                {
                    "cuenta", "subcuenta", "codigo", "código", "cod cuenta", "codigo cuenta",
                    "cta", "compte", "subcompte", "account", "cod"
                }
            },
            new()
            {
                Clave = "Nombre", Etiqueta = "Título", Tabla = TablaCampo.Ficha,
                Columna = "Titulo", Longitud = 50,
                Sinonimos = new[]
                {
                    "titulo", "título", "nombre", "descripcion", "descripción", "nombre cuenta",
                    "titulo cuenta", "denominacion", "nom", "descripcio", "description", "títol", "titol"
                }
            },
            new()
            {
                Clave = "CentroCoste", Etiqueta = "Centro de coste por defecto", Tabla = TablaCampo.Ficha,
                Columna = "CentroCosteDefecto", Longitud = 20, Tipo = TipoCampo.CodigoMaestro,
                Sinonimos = SinonimosCentroCoste
            }
        },
        codigoObligatorio: true, duplicadosPorNombre: false, modo: ModoDestino.Fichas);

    // ------------------------------------------------------------------
    // ASIENTOS (Diario): un registro por apunte
    // ------------------------------------------------------------------
    public static DefinicionDestino Asientos { get; } = new(
        nombre: TablaAsientos,
        tablaFicha: TablaApuntes,
        columnaCodigo: "Asiento",
        campos: new List<CampoDestino>
        {
            new()
            {
                // The sheet's entry number is SoloComprobar, and by its label it serves to group
                // rows, while each row becomes one Apuntes record. Debe and Haber map to CantidadD
                // and CantidadH. Importe is a signed alternative with no column of its own, and
                // its label reads plus for debe and minus for haber. Concepto goes to Descripcion
                // with up to 100 characters.
                Clave = Claves.NumAsiento, Etiqueta = "Nº de asiento del Excel (para agrupar)",
                Tabla = TablaCampo.SoloComprobar,
                Sinonimos = new[]
                {
                    "asiento", "n asiento", "nº asiento", "num asiento", "numero asiento",
                    "número asiento", "n de asiento", "seient", "num seient", "entry", "asto"
                }
            },
            new()
            {
                Clave = Claves.Fecha, Etiqueta = "Fecha", Tabla = TablaCampo.Ficha,
                Columna = "FechaAsiento", Tipo = TipoCampo.Fecha,
                Sinonimos = new[]
                {
                    "fecha", "data", "date", "fecha asiento", "fecha apunte", "dia",
                    "fecha contable"
                }
            },
            new()
            {
                Clave = Claves.Cuenta, Etiqueta = "Cuenta", Tabla = TablaCampo.Ficha,
                Columna = "CodCuenta", Longitud = 10, Tipo = TipoCampo.CuentaContable,
                Sinonimos = new[]
                {
                    "cuenta", "subcuenta", "cta", "cod cuenta", "codigo cuenta", "compte",
                    "subcompte", "account", "cuenta contable"
                }
            },
            new()
            {
                Clave = Claves.TituloCuenta, Etiqueta = "Título de la cuenta (para darla de alta si no existe)",
                Tabla = TablaCampo.SoloComprobar, Longitud = 50,
                Sinonimos = new[]
                {
                    "titulo", "título", "nombre cuenta", "titulo cuenta", "título cuenta",
                    "descripcion cuenta", "nom compte", "titol compte", "nombre de la cuenta"
                }
            },
            new()
            {
                Clave = Claves.Concepto, Etiqueta = "Concepto", Tabla = TablaCampo.Ficha,
                Columna = "Descripcion", Longitud = 100,
                Sinonimos = new[]
                {
                    "concepto", "descripcion", "descripción", "comentario", "concepte",
                    "detalle", "texto", "description", "glosa"
                }
            },
            new()
            {
                Clave = Claves.Debe, Etiqueta = "Debe", Tabla = TablaCampo.Ficha,
                Columna = "CantidadD", Tipo = TipoCampo.Numero,
                Sinonimos = new[]
                {
                    "debe", "cargo", "deure", "debit", "debito", "importe debe", "cargos"
                }
            },
            new()
            {
                Clave = Claves.Haber, Etiqueta = "Haber", Tabla = TablaCampo.Ficha,
                Columna = "CantidadH", Tipo = TipoCampo.Numero,
                Sinonimos = new[]
                {
                    "haber", "abono", "haver", "credit", "credito", "importe haber", "abonos"
                }
            },
            new()
            {
                Clave = Claves.Importe, Etiqueta = "Importe con signo (+ debe, − haber)",
                Tabla = TablaCampo.SoloComprobar, Tipo = TipoCampo.Numero,
                Sinonimos = new[]
                {
                    "importe", "cantidad", "import", "amount", "importe con signo",
                    "saldo apunte"
                }
            },
            new()
            {
                Clave = Claves.CentroCoste, Etiqueta = "Centro de coste", Tabla = TablaCampo.Ficha,
                Columna = "CentroCoste", Longitud = 20, Tipo = TipoCampo.CodigoMaestro,
                Sinonimos = SinonimosCentroCoste
            }
        },
        codigoObligatorio: false, duplicadosPorNombre: false, modo: ModoDestino.Asientos);

    // ------------------------------------------------------------------
    // SALDOS DE APERTURA: genera el asiento de apertura en Apuntes
    // ------------------------------------------------------------------
    public static DefinicionDestino Apertura { get; } = new(
        nombre: "Saldos iniciales",
        tablaFicha: TablaApuntes,
        columnaCodigo: "Asiento",
        campos: new List<CampoDestino>
        {
            new()
            {
                // Cuenta is the only Apertura field with a Ficha column. The amount fields are all
                // SoloComprobar: a signed Saldo, positive debtor and negative creditor by its
                // label, a SaldoDeudor/SaldoAcreedor pair, or SumaDebe/SumaHaber totals. Among the
                // synonyms, "debe" and "haber" belong to the sums, "importe" to Saldo and "codigo"
                // to this account field.
                Clave = Claves.Cuenta, Etiqueta = "Cuenta", Tabla = TablaCampo.Ficha,
                Columna = "CodCuenta", Longitud = 10, Tipo = TipoCampo.CuentaContable,
                Sinonimos = new[]
                {
                    "cuenta", "subcuenta", "cta", "cod cuenta", "codigo cuenta", "compte",
                    "subcompte", "account", "codigo", "código"
                }
            },
            new()
            {
                Clave = Claves.TituloCuenta, Etiqueta = "Título de la cuenta (para darla de alta si no existe)",
                Tabla = TablaCampo.SoloComprobar, Longitud = 50,
                Sinonimos = new[]
                {
                    "titulo", "título", "nombre cuenta", "titulo cuenta", "descripcion", "descripción",
                    "nombre", "denominacion", "títol"
                }
            },
            new()
            {
                Clave = Claves.Saldo, Etiqueta = "Saldo con signo (+ deudor, − acreedor)",
                Tabla = TablaCampo.SoloComprobar, Tipo = TipoCampo.Numero,
                Sinonimos = new[]
                {
                    "saldo", "saldo final", "saldo actual", "saldo cuenta", "importe", "balance"
                }
            },
            new()
            {
                Clave = Claves.SaldoDeudor, Etiqueta = "Saldo deudor",
                Tabla = TablaCampo.SoloComprobar, Tipo = TipoCampo.Numero,
                Sinonimos = new[]
                {
                    "saldo deudor", "deudor", "saldos deudores", "saldo d", "sdo deudor"
                }
            },
            new()
            {
                Clave = Claves.SaldoAcreedor, Etiqueta = "Saldo acreedor",
                Tabla = TablaCampo.SoloComprobar, Tipo = TipoCampo.Numero,
                Sinonimos = new[]
                {
                    "saldo acreedor", "acreedor", "saldos acreedores", "saldo h", "sdo acreedor"
                }
            },
            new()
            {
                Clave = Claves.SumaDebe, Etiqueta = "Suma del Debe",
                Tabla = TablaCampo.SoloComprobar, Tipo = TipoCampo.Numero,
                Sinonimos = new[]
                {
                    "debe", "suma debe", "sumas debe", "total debe", "deure"
                }
            },
            new()
            {
                Clave = Claves.SumaHaber, Etiqueta = "Suma del Haber",
                Tabla = TablaCampo.SoloComprobar, Tipo = TipoCampo.Numero,
                Sinonimos = new[]
                {
                    "haber", "suma haber", "sumas haber", "total haber", "haver"
                }
            }
        },
        codigoObligatorio: false, duplicadosPorNombre: false, modo: ModoDestino.Apertura);

    /// <summary>
    /// These are the keys of the Asientos and Apertura fields, with Cuenta and TituloCuenta used by
    /// both. Subcuentas uses literal keys, and its "CentroCoste" equals CentroCoste below.
    /// </summary>
    public static class Claves
    {
        /// <summary>
        /// The same key names the centre-of-cost field in Subcuentas, as a literal, and in
        /// Asientos.
        /// </summary>
        public const string CentroCoste = "CentroCoste";
        public const string NumAsiento = "NumAsiento";
        /// <summary>
        /// Fecha maps to FechaAsiento as a date field.
        /// </summary>
        public const string Fecha = "Fecha";
        /// <summary>
        /// The account code has 10 characters and type CuentaContable in both destinations that use
        /// it.
        /// </summary>
        public const string Cuenta = "Cuenta";
        /// <summary>
        /// TituloCuenta is used by Asientos and Apertura with a 50-character limit. Its label says
        /// it serves to create the account when it does not exist.
        /// </summary>
        public const string TituloCuenta = "TituloCuenta";
        /// <summary>
        /// This Concepto allows 100 characters, twice the length of the receipt Concepto.
        /// </summary>
        public const string Concepto = "Concepto";
        /// <summary>
        /// Debe and Haber feed CantidadD and CantidadH in Asientos.
        /// </summary>
        public const string Debe = "Debe";
        public const string Haber = "Haber";
        /// <summary>
        /// This is the signed amount in Asientos. It differs from DestinosRecibos.Claves.Importe,
        /// whose value is "ImporteRecibo".
        /// </summary>
        public const string Importe = "Importe";
        /// <summary>
        /// This is the signed opening balance, which stands beside the SaldoDeudor/SaldoAcreedor
        /// and SumaDebe/SumaHaber pairs in Apertura.
        /// </summary>
        public const string Saldo = "Saldo";
        /// <summary>
        /// This key holds the debtor half of the balance pair, and SaldoAcreedor holds the creditor
        /// half.
        /// </summary>
        public const string SaldoDeudor = "SaldoDeudor";
        public const string SaldoAcreedor = "SaldoAcreedor";
        /// <summary>
        /// These keys hold the sums of debe and haber. Their synonyms include the bare words "debe"
        /// and "haber".
        /// </summary>
        public const string SumaDebe = "SumaDebe";
        public const string SumaHaber = "SumaHaber";
    }
}
