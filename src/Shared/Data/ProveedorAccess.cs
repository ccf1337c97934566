/*
 * Picks which installed OLE DB provider opens Access files and builds connection strings with it.
 * The first access to Nombre or NoHayNinguno runs Buscar once through a Lazy, which probes
 * Candidatos in order and logs the outcome, and later calls reuse that choice. ComprobarQueHayUno,
 * MensajeNoHayProveedor and Diagnostico turn a missing provider into a help file, an exception
 * message or a status line.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.IO;

namespace SolvaDor.Shared.Data;

public static class ProveedorAccess
{
    /// <summary>
    /// Order is priority: 12.0 is tried before 16.0, and the first entry is also the fallback name.
    /// </summary>
    public static readonly IReadOnlyList<string> Candidatos = new[]
    {
        "Microsoft.ACE.OLEDB.12.0",
        "Microsoft.ACE.OLEDB.16.0",
    };

    private static readonly Lazy<string?> _encontrado = new(Buscar);

    /// <summary>
    /// El proveedor que toca. Si <b>no</b> hay ninguno, devuelve el primero de la lista para no
    /// romper el resto de programa.
    /// </summary>
    public static string Nombre => _encontrado.Value ?? Candidatos[0];

    /// <summary>
    /// Off Windows, Buscar returns the first candidate, so this is false there.
    /// </summary>
    public static bool NoHayNinguno => _encontrado.Value == null;

    /// <summary>
    /// Elige el primero de la lista que esté registrado.
    /// </summary>
    public static string? Elegir(IEnumerable<string> candidatos, Func<string, bool> estaRegistrado)
    {
        foreach (var candidato in candidatos)
        {
            if (estaRegistrado(candidato))
            {
                return candidato;
            }
        }
        return null;
    }

    private static string? Buscar()
    {
        if (!OperatingSystem.IsWindows())
        {
            return Candidatos[0];
        }
        // Elegir stops at the first candidate the probe accepts, so later ones are not probed.
        var elegido = Elegir(Candidatos, EstaRegistrado);
        SolvaDor.Shared.Services.TrazaTiempos.Nota(
            "acceso",
            elegido != null
                ? "Proveedor de Access elegido: " + elegido
                : "NO hay ningún proveedor de Access instalado en este equipo (probados: "
                    + string.Join(", ", Candidatos) + "). No se va a poder abrir ninguna base de datos Access.");
        return elegido;
    }

    /// <summary>
    /// Preguntar si un proveedor está registrado intentando abrir una base que no existe.
    /// </summary>
    private static bool EstaRegistrado(string proveedor)
    {
        // A connection is opened to a file in the temp folder that is not expected to exist, and
        // the exception type tells the two cases apart.
        var sonda = Path.Combine(Path.GetTempPath(), "DorneMex_sonda_proveedor_no_existe.accdb");
        try
        {
            using var cn = new OleDbConnection(
                $"Provider={proveedor};Data Source={sonda};");
            cn.Open();
            return true;
        }
        catch (InvalidOperationException)
        {
            // InvalidOperationException is how OleDbConnection reports a provider that is not
            // registered.
            return false;
        }
        catch (Exception)
        {
            // Any other failure, such as the missing file, means the provider itself loaded.
            return true;
        }
    }

    /// <summary>
    /// Uses the same data source with Persist Security Info disabled; the Simple variant leaves
    /// that setting out.
    /// </summary>
    public static string CadenaConexion(string rutaArchivo)
        => $"Provider={Nombre};Data Source={rutaArchivo};Persist Security Info=False;";

    public static string CadenaConexionSimple(string rutaArchivo)
        => $"Provider={Nombre};Data Source={rutaArchivo};";

    public static string MensajeNoHayProveedor()
    {
        // The text is assembled from AyudaAccessArchivo's file names and description, matching the
        // help file that ComprobarQueHayUno writes.
        var quiereElde32 = AyudaAccessArchivo.FicheroQueHayQueDescargar;
        return
            "Este ordenador no tiene instalado el componente de Microsoft que hace falta para " +
            "abrir bases de datos de Access.\n\n" +
            "Descarga de la web de Microsoft el \"Microsoft Access Database Engine 2016 " +
            "Redistributable\" y, de los dos ficheros que te ofrece, coge EXACTAMENTE este:\n\n" +
            "        " + quiereElde32 + "\n\n" +
            "(La página no dice \"32\" ni \"64\" en ninguna parte: el que necesitas " +
            AyudaAccessArchivo.ComoSeReconoce + ". El otro, " + AyudaAccessArchivo.FicheroQueNoSirve +
            ", NO sirve.)\n\n" +
            "    https://www.microsoft.com/es-es/download/details.aspx?id=54920\n\n" +
            "Tienes el paso a paso completo, con las dos pegas típicas y cómo salvarlas, en el " +
            "fichero \"LEEME - falta el componente de Access.txt\" que acabo de dejar en la " +
            "carpeta del programa:\n\n" +
            "    " + AyudaAccessArchivo.Ruta();
    }

    public static void ComprobarQueHayUno()
    {
        if (!NoHayNinguno)
        {
            return;
        }
        // The help file is written before throwing, since the message points the user to it in the
        // program folder.
        AyudaAccessArchivo.Escribir();
        throw new InvalidOperationException(MensajeNoHayProveedor());
    }

    /// <summary>
    /// Qué sistema de acceso está usando este programa, en aviso suelto.
    /// </summary>
    public static string Diagnostico()
    {
        var bits = "DorneMex de " + AyudaAccessArchivo.BitsDelPrograma + " bits";
        // There are three outcomes: not Windows, nothing installed, or the chosen provider with
        // the order tried.
        if (!OperatingSystem.IsWindows())
        {
            return bits + " — Access/OLEDB solo existe en Windows; en este sistema no se usa.";
        }
        if (NoHayNinguno)
        {
            return bits + " — NINGUNO instalado (probados: " + string.Join(", ", Candidatos) + ")";
        }
        return bits + " — usa " + Nombre + "  (probados en este orden: " + string.Join(", ", Candidatos) + ")";
    }
}
