using System.Globalization;

namespace SolvaDor.Shared.Contabilidad;

/// <summary>
/// La sección de una imputación se compara como número. Un código numérico vale lo
/// que dice, así que "0000000001" y "1" son el 1. Cualquier otro código se convierte
/// carácter a carácter en base 65536 (caracteres de dos octetos), así que "B" es el 66.
/// </summary>
public static class ReglasSeccionDeLaImputacion
{
    // Base para hacer números con los caracteres (dos octetos cada uno).
    private const int BaseDeLosCaracteres = 65536;

    /// <summary>El código de una sección como número. Si ya es un número (como 1) se queda igual.</summary>
    public static int ComoNumero(string? seccion)
    {
        // A null, blank or all-space section becomes 0, and so does a code of zeros such as "000".
        var limpio = (seccion ?? "").Trim();
        if (limpio.Length == 0)
        {
            return 0;
        }
        // Only the invariant culture is accepted, so "0000000001" and "1" give the same number,
        // and a leading sign is read as a sign, not as letters.
        if (int.TryParse(limpio, NumberStyles.Integer, CultureInfo.InvariantCulture, out var yaEsNumero))
        {
            return yaEsNumero;
        }
        var numero = 0; // "B" → 66
        // Upper-casing first makes "b" and "B" the same section.
        var enMayusculas = limpio.ToUpperInvariant();
        for (var i = 0; i < enMayusculas.Length; i++)
        {
            // Each character is one digit in base 65536, so "AB" gives 65*65536 + 66 = 4259906.
            numero = (numero * BaseDeLosCaracteres) + enMayusculas[i];
        }
        return numero;
    }

    /// <summary>El número de una sección como texto, al revés que ComoNumero. Por debajo de 10
    /// da sus cifras (un negativo da "0"). Si no, da los caracteres en base 65536: 66 → "B".</summary>
    public static string ComoTexto(int numero)
    {
        // From 0 to 9 the digits are returned, which matches a single-digit numeric code read by
        // ComoNumero. Numbers of 10 or more are rebuilt as characters.
        if (numero < 10)
        {
            return Math.Max(numero, 0).ToString(CultureInfo.InvariantCulture);
        }
        var salida = "";
        for (var resto = numero; resto > 0; resto /= BaseDeLosCaracteres)
        {
            // The lowest digit is taken first and put in front, so 4259906 gives "B" and then
            // "AB".
            salida = (char)(resto % BaseDeLosCaracteres) + salida;
        }
        return salida;
    }

    /// <summary>Lo mismo que ComoNumero, pero partiendo de un dato tal como viene de la base
    /// (numérico, cadena o nulo).</summary>
    public static int ComoNumero(object? valor)
    {
        // DBNull and null both end up as the empty code, so both give 0.
        return ComoNumero(valor == null || valor is DBNull ? "" : Convert.ToString(valor, CultureInfo.InvariantCulture));
    }

    /// <summary>Cierto con el cero y con los números de 10 en adelante.</summary>
    public static bool EraUnCero(int numero) => numero == 0 || numero >= 10;

    /// <summary>
    /// A cada línea sin sección le busca su dueño, y solo cuando no hay duda.
    /// Con un solo dueño, todas las líneas son suyas. Si hay varios, las líneas se
    /// agrupan por CodEje. Un grupo va al único dueño cuyo importe coincide con la
    /// suma del grupo. Si ningún dueño coincide, cada línea va al único dueño con su
    /// mismo importe. Si queda alguna duda, la línea se queda sin asignar.
    /// </summary>
    public static Dictionary<int, int> AQuienVan(
        IEnumerable<ApunteQuePuedeSerElDueno> duenos,
        IEnumerable<ImputacionSinSeccion> filas)
    {
        var clientes = (duenos ?? Enumerable.Empty<ApunteQuePuedeSerElDueno>()).ToList();
        var sinCliente = (filas ?? Enumerable.Empty<ImputacionSinSeccion>()).ToList();
        var asignados = new Dictionary<int, int>();
        // With no possible owner, every line stays unassigned.
        if (clientes.Count == 0)
        {
            return asignados;
        }
        if (clientes.Count == 1)
        {
            // Con un solo cliente en todo el grupo no cabe la duda: es sí o sí de él.
            foreach (var fila in sinCliente)
            {
                asignados[fila.Id] = clientes[0].Seccion;
            }
            return asignados;
        }

        // Primero se prueba el grupo entero: si los efectos sin cliente suman
        // justo el mismo importe que se cobró y solo un cliente lo movió, todas
        // las líneas sin cliente son de ese cliente.
        foreach (var grupo in sinCliente.GroupBy(f => (f.CodEje ?? "").Trim(), StringComparer.OrdinalIgnoreCase))
        {
            var total = grupo.Sum(f => f.Importe);
            var contrapartidasConElMismo = clientes.Where(a => a.Importe == total).ToList();
            if (contrapartidasConElMismo.Count == 1)
            {
                foreach (var fila in grupo)
                {
                    asignados[fila.Id] = contrapartidasConElMismo[0].Seccion;
                }
                continue;
            }

            // Si no, cada efecto se busca su cliente por el importe.
            if (contrapartidasConElMismo.Count <= 1)
            {
                foreach (var fila in grupo)
                {
                    var deSoloUnCliente = clientes.Where(a => a.Importe == fila.Importe).ToList();
                    // If two owners moved the same amount, the line stays unassigned.
                    if (deSoloUnCliente.Count == 1)
                    {
                        asignados[fila.Id] = deSoloUnCliente[0].Seccion;
                    }
                }
            }
        }
        return asignados;
    }
}

/// <summary>
/// Un posible dueño de las líneas sin sección: su sección y el importe que movió.
/// </summary>
public sealed record ApunteQuePuedeSerElDueno(int Seccion, decimal Importe);

/// <summary>
/// Una línea de la imputación guardada sin sección: su identificador, el código
/// por el que se agrupa y su importe.
/// </summary>
public sealed record ImputacionSinSeccion(int Id, string CodEje, decimal Importe);
