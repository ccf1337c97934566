namespace SolvaDor.Shared.Datos;

using System.Globalization;

/// <summary>
/// Una tabla en la que puede aparecer un tercero.
/// </summary>
public sealed class TablaDeUnTercero
{
    public string Tabla { get; init; } = "";

    public string Columna { get; init; } = "";

    public string ComoSeLlama { get; init; } = "";

    /// <summary>Si no se borra un tercero con alguna fila aquí.</summary>
    public bool Impide { get; init; }
}

/// <summary>
/// Cuántas filas de una tabla tiene un tercero.
/// </summary>
public sealed class LoQueTieneUnTercero
{
    public string Tabla { get; init; } = "";

    public string ComoSeLlama { get; init; } = "";

    public bool Impide { get; init; }

    public int Cuantos { get; init; }
}

/// <summary>
/// Una SUBCUENTA nueva para un cliente o un proveedor que se acaba de dar de
/// alta. No sabe nada de SQL: es lo que la pantalla tiene que meter y, por eso
/// mismo, lo que se prueba sin tocar catálogos vivos.
/// </summary>
public sealed class LaSubcuentaDeUnTerceroNueva
{
    /// <summary>Ya viene comprobado: solo cifras y menos de once de largo.</summary>
    public string CodCuenta { get; init; } = "";

    /// <summary>Su nombre: el del propio tercero, o el código si no tiene.</summary>
    public string Titulo { get; init; } = "";

    /// <summary>«C» de cliente, «P» de proveedor — el que lleva la columna TipoTercero.</summary>
    public string TipoTercero { get; init; } = "";

    public bool CuentaExplotacion { get; init; }
}

/// <summary>
/// Lo que se dice y se hace al borrar un cliente o un proveedor.
///
/// UN TERCERO CON DOCUMENTOS NO SE PUEDE BORRAR: su nombre sigue saliendo en
/// facturas, albaranes, recibos, registros VERI*FACTU o movimientos. Lo que se
/// hace es ponerlo DE BAJA, para que deje de salir en las listas y se siga
/// viendo lo que ya existía.
/// </summary>
public static class ReglasBorrarTercero
{
    /// <summary>
    /// Lo largo que puede ser una cuenta: 10 caracteres, así que un código de
    /// diez cifras se acepta.
    /// </summary>
    public const int LargoMaximoDeUnaCuenta = 10;

    /// <summary>
    /// La tabla cuya línea se mira.
    /// </summary>
    public static string LaTablaDelTercero(QueEsUnTercero que)
    {
        // Any value other than Cliente is treated as a supplier, in this method and in the next
        // two.
        return que == QueEsUnTercero.Cliente ? "Clientes" : "Proveedores";
    }

    /// <summary>
    /// La columna por la que el resto de tablas apunta al tercero.
    /// </summary>
    public static string LaColumnaDelTercero(QueEsUnTercero que)
    {
        return que == QueEsUnTercero.Cliente ? "CodCliente" : "CodProveedor";
    }

    /// <summary>
    /// Cómo se le nombra en las frases.
    /// </summary>
    public static string ComoSeLlama(QueEsUnTercero que)
    {
        return que == QueEsUnTercero.Cliente ? "cliente" : "proveedor";
    }

    /// <summary>
    /// Las tablas en las que puede aparecer una línea, y si eso bloquea el
    /// borrado o no. Las que no bloquean también se cuentan, para decir ANTES
    /// de preguntar lo que se va con el tercero.
    /// </summary>
    public static List<TablaDeUnTercero> LasTablasQueMirar(QueEsUnTercero que)
    {
        if (que == QueEsUnTercero.Cliente)
        {
            return
            [
                new() { Tabla = "VenPrev",       Columna = "CodCliente", ComoSeLlama = "presupuesto(s)",                                   Impide = true },
                new() { Tabla = "VenAlba",       Columna = "CodCliente", ComoSeLlama = "albarán(es)",                                      Impide = true },
                new() { Tabla = "VenFacturas",   Columna = "CodCliente", ComoSeLlama = "factura(s)",                                       Impide = true },
                new() { Tabla = "VenRecibos",    Columna = "CodCliente", ComoSeLlama = "recibo(s)",                                        Impide = true },
                new() { Tabla = "RegistrosOficiales", Columna = "CodCliente", ComoSeLlama = "registro(s) de VERI*FACTU",                   Impide = true },
                new() { Tabla = "OrdenesFabricacion", Columna = "CodCliente", ComoSeLlama = "orden(es) de fabricación",                    Impide = true },
                new() { Tabla = "MovimientosBancarios", Columna = "CodTercero", ComoSeLlama = "movimiento(s) bancario(s)",               Impide = true },
                new() { Tabla = "Incidencias",   Columna = "CodCliente", ComoSeLlama = "actividad(es) o incidencia(s) del CRM",            Impide = true },
                new() { Tabla = "CRMOportunidades", Columna = "CodCliente", ComoSeLlama = "oportunidad(es) del CRM",                     Impide = true },

                // Lo que cuelga del tercero y no impide borrarlo.
                new() { Tabla = "Direcciones",            Columna = "CodCliente", ComoSeLlama = "dirección(es)" },
                new() { Tabla = "CuentasBanc",            Columna = "CodCliente", ComoSeLlama = "cuenta(s) bancaria(s)" },
                new() { Tabla = "ContactosClientes",      Columna = "CodCliente", ComoSeLlama = "contacto(s)" },
                new() { Tabla = "ContratosClientes",      Columna = "CodCliente", ComoSeLlama = "contrato(s)" },
                new() { Tabla = "ComisionesEspeciales",   Columna = "CodCliente", ComoSeLlama = "comisión(es) especial(es)" },
                new() { Tabla = "DocumentosAdjuntos",     Columna = "CodTercero", ComoSeLlama = "documento(s) adjunto(s)" },
                new() { Tabla = "AliasConciliacion",      Columna = "CodTercero", ComoSeLlama = "alias de conciliación" }
            ];
        }

        return
        [
            new() { Tabla = "ComPrev",      Columna = "CodProveedor", ComoSeLlama = "pedido(s) o presupuesto(s) de compra",            Impide = true },
            new() { Tabla = "ComAlba",      Columna = "CodProveedor", ComoSeLlama = "albarán(es) de compra",                           Impide = true },
            new() { Tabla = "ComFacturas",  Columna = "CodProveedor", ComoSeLlama = "factura(s) de proveedor",                         Impide = true },
            new() { Tabla = "ComRecibos",   Columna = "CodProveedor", ComoSeLlama = "recibo(s) de pago",                               Impide = true },
            new() { Tabla = "MovimientosBancarios", Columna = "CodTercero", ComoSeLlama = "movimiento(s) bancario(s)",                 Impide = true },

            // Los artículos que lo tienen como proveedor habitual y las encuestas
            // de calidad lo nombran por su código: borrarlo los dejaría
            // apuntando a un proveedor que ya no está.
            new() { Tabla = "Articulos",        Columna = "CodProveedor", ComoSeLlama = "artículo(s) que lo tienen como proveedor habitual", Impide = true },
            new() { Tabla = "EncuestaCalidad",  Columna = "CodProveedor", ComoSeLlama = "encuesta(s) de calidad",                           Impide = true },

            new() { Tabla = "DocumentosAdjuntos", Columna = "CodTercero", ComoSeLlama = "documento(s) adjunto(s)" },
            new() { Tabla = "AliasConciliacion",  Columna = "CodTercero", ComoSeLlama = "alias de conciliación" }
        ];
    }

    /// <summary>
    /// La tabla donde se mira si la subcuenta del tercero tiene apuntes
    /// contables detrás; si los tiene, impide el borrado.
    /// </summary>
    public static TablaDeUnTercero LaTablaDeLosApuntes()
    {
        // A new instance on every call, so a caller that changes it does not affect the others.
        return new() { Tabla = "Apuntes", Columna = "CodCuenta", ComoSeLlama = "apunte(s) contable(s)", Impide = true };
    }

    /// <summary>
    /// Por qué no se puede borrar, o vacío si se puede. Solo cuentan las
    /// tablas que SÍ impiden el borrado, de la que más filas tiene a la que menos.
    /// </summary>
    public static string PorQueNoSePuedeBorrar(
        QueEsUnTercero que,
        string codigo,
        IEnumerable<LoQueTieneUnTercero> loQueTiene)
    {
        string code = (codigo ?? "").Trim();
        // The message is never empty here, so SePuedeBorrar returns false when no code has been
        // chosen.
        if (code.Length == 0) return "No hay ningún " + ComoSeLlama(que) + " elegido.";

        // Only tables that block deletion count; the others are reported by LoQueSeVaABorrar.
        List<LoQueTieneUnTercero> tiene = (loQueTiene ?? Enumerable.Empty<LoQueTieneUnTercero>())
            .Where(l => l != null && l.Impide && l.Cuantos > 0)
            .OrderByDescending(l => l.Cuantos)
            .ToList();

        // An empty string is the "can delete" signal that SePuedeBorrar checks for.
        if (tiene.Count == 0) return "";

        return "El " + ComoSeLlama(que) + " " + code + " no se puede borrar porque tiene " +
               Enumerar(tiene) +
               ". Lo que se hace con un " + ComoSeLlama(que) + " que ya no se usa es " +
               "darlo de baja: deja de salir en las listas y todo lo que tiene detrás " +
               "se puede seguir mirando.";
    }

    /// <summary>
    /// ¿Se puede de verdad?
    /// </summary>
    public static bool SePuedeBorrar(
        QueEsUnTercero que,
        string codigo,
        IEnumerable<LoQueTieneUnTercero> loQueTiene)
    {
        // Deriving this from the message keeps the yes/no answer and the explanation from ever
        // disagreeing.
        return PorQueNoSePuedeBorrar(que, codigo, loQueTiene).Length == 0;
    }

    /// <summary>
    /// Lo que se borra CON él: las tablas que no impiden el borrado y, si toca,
    /// su subcuenta contable. Es el resumen que se lee antes de confirmar. Las
    /// que sí impiden no salen aquí.
    /// </summary>
    public static string LoQueSeVaABorrar(
        QueEsUnTercero que,
        string codigo,
        IEnumerable<LoQueTieneUnTercero> loQueTiene,
        bool hayQueBorrarLaSubcuenta)
    {
        string code = (codigo ?? "").Trim();

        // This is the complement of PorQueNoSePuedeBorrar. Only rows that leave together with the
        // third party are listed here.
        List<LoQueTieneUnTercero> sueltas = (loQueTiene ?? Enumerable.Empty<LoQueTieneUnTercero>())
            .Where(l => l != null && !l.Impide && l.Cuantos > 0)
            .OrderByDescending(l => l.Cuantos)
            .ToList();

        List<string> partes = [];
        if (sueltas.Count > 0) partes.Add(Enumerar(sueltas));
        // The account is derived from the code, not read from a stored field.
        if (hayQueBorrarLaSubcuenta) partes.Add("su subcuenta contable " + LaSubcuentaDeUnTercero(code));

        string nombre = ComoSeLlama(que);

        if (partes.Count == 0)
        {
            return "Se va a borrar el " + nombre + " " + code + ". No tiene nada más detrás.";
        }

        return "Se va a borrar el " + nombre + " " + code + ", y con él " +
               string.Join(" y ", partes) + ". No se puede deshacer.";
    }

    /// <summary>
    /// Unlike the item version, this does not sort; both callers pass lists already ordered by
    /// count.
    /// </summary>
    private static string Enumerar(IEnumerable<LoQueTieneUnTercero> cosas)
    {
        List<string> partes = cosas
            .Select(l => l.Cuantos.ToString(CultureInfo.CurrentCulture) + " " + l.ComoSeLlama)
            .ToList();

        return partes.Count switch
        {
            0 => "",
            1 => partes[0],
            _ => string.Join(", ", partes.Take(partes.Count - 1)) + " y " + partes[^1]
        };
    }

    /// <summary>
    /// LA SUBCUENTA DE UN TERCERO ES SU CÓDIGO: en este programa el código del
    /// cliente o del proveedor ES su cuenta contable. Se deriva en vez de
    /// guardarse aparte. Si el código no puede ser una cuenta — vacío, con algo
    /// que no sea cifra o de más de diez — no tiene subcuenta y sale vacío.
    /// </summary>
    public static string LaSubcuentaDeUnTercero(string? codigoDelTercero)
    {
        string code = (codigoDelTercero ?? "").Trim();
        // With a maximum of 10, "4300000001" is accepted and "43000000012" is not.
        if (code.Length == 0 || code.Length > LargoMaximoDeUnaCuenta) return "";
        // A code with letters, such as "C001", has no ledger account.
        if (!code.All(char.IsDigit)) return "";
        return code;
    }

    /// <summary>
    /// ¿El código vale para tener subcuenta? No vacío, solo cifras, diez o menos.
    /// </summary>
    public static bool PuedeTenerSubcuenta(string? codigoDelTercero)
    {
        return LaSubcuentaDeUnTercero(codigoDelTercero).Length > 0;
    }

    /// <summary>
    /// La subcuenta de un tercero NUEVO, en el momento de crearlo: su código,
    /// con su nombre (recortado a 50) como título. Si el código no es una cuenta
    /// no hay nada que crear y se devuelve null.
    /// </summary>
    public static LaSubcuentaDeUnTerceroNueva? LaSubcuentaQueSeCrea(
        QueEsUnTercero que,
        string? codigoDelTercero,
        string? nombreDelTercero)
    {
        string code = LaSubcuentaDeUnTercero(codigoDelTercero);
        if (code.Length == 0) return null;

        string nombre = (nombreDelTercero ?? "").Trim();
        if (nombre.Length == 0) nombre = code;
        // A 60-character name is cut to its first 50 characters.
        if (nombre.Length > 50) nombre = nombre[..50];

        // Always created as a non-operating account.
        return new LaSubcuentaDeUnTerceroNueva
        {
            CodCuenta = code,
            Titulo = nombre,
            TipoTercero = que == QueEsUnTercero.Cliente ? "C" : "P",
            CuentaExplotacion = false
        };
    }

    /// <summary>
    /// El aviso de que NO se le ha creado subcuenta, o vacío si la tiene o si
    /// no hay código.
    /// </summary>
    public static string ElAvisoDeQueNoHaySubcuenta(QueEsUnTercero que, string? codigoDelTercero)
    {
        string code = (codigoDelTercero ?? "").Trim();
        // Valid codes are checked first; empty codes are also left without a warning, because
        // there is nothing to give it for.
        if (PuedeTenerSubcuenta(code)) return "";
        if (code.Length == 0) return "";

        return "El " + ComoSeLlama(que) + " se ha dado de alta, pero su código («" +
               code + "») no puede ser una cuenta contable, así que no se le ha " +
               "creado subcuenta. En este programa el código del " + ComoSeLlama(que) +
               " ES su cuenta contable, así que si lo vas a facturar necesita un código " +
               "de solo números (por ejemplo " + (que == QueEsUnTercero.Cliente ? "4300000001" : "4000000001") + ").";
    }
}
