/*
 * Loads every row of the customer and supplier tables through a generic lookup and turns each one
 * into a flat record with a type label, code, name, tax ID and three fiscal flags. LeerTodas calls
 * Leer once per table, customers first, with that table's candidate code columns, and joins the
 * results. Leer tries several column names for each value, so the same mapping works with
 * different column naming. Texto and Bool take the first usable value among those names and treat
 * null, DBNull and blank text as absent.
 */
using System;
using System.Collections.Generic;
using SolvaDor.Shared.Models;
using SolvaDor.Shared.Repositories;

namespace SolvaDor.Modules.Tablas.Configuracion.Repositories;

/// <summary>
/// Una línea de Clientes o Proveedores que llega a la pantalla de "Revisar NIF".
/// </summary>
public sealed class FichaParaRevisar
{
    /// <summary>
    /// Leer sets Tipo from its tipo argument, either "Cliente" or "Proveedor". Text fields stay
    /// empty when no candidate column has a value.
    /// </summary>
    public string Tipo { get; init; } = "";
    public string Codigo { get; init; } = "";
    public string Nombre { get; init; } = "";
    public string Nif { get; init; } = "";

    public bool Comunitario { get; init; }
    public bool ExtraComunitario { get; init; }
    public bool SujetoPasivo { get; init; }
}

public sealed class AccessRevisionNifRepository
{
    private readonly GenericAccessLookupRepository _lookup = new();

    /// <summary>
    /// Lee Clientes y Proveedores con sus casillas fiscales.
    ///
    /// Si una tabla no existe o no trae los campos, esa parte se queda en
    /// vacío y la otra se carga de todas formas.
    /// </summary>
    public List<FichaParaRevisar> LeerTodas()
    {
        List<FichaParaRevisar> lista = new();

        lista.AddRange(Leer("Clientes", "Cliente",
            camposCodigo: new[] { "CodCliente", "CodigoCliente", "Cliente", "Codigo" }));

        lista.AddRange(Leer("Proveedores", "Proveedor",
            camposCodigo: new[] { "CodProveedor", "CodigoProveedor", "Proveedor", "Codigo" }));

        return lista;
    }

    /// <summary>
    /// Any exception while reading or mapping a table is swallowed, so the caller cannot tell a
    /// failed table from an empty one. Rows built before the failure are still returned.
    /// </summary>
    private List<FichaParaRevisar> Leer(string tabla, string tipo, string[] camposCodigo)
    {
        List<FichaParaRevisar> lista = new();

        try
        {
            var filas = _lookup.ObtenerRegistros(tabla);

            foreach (LookupRow fila in filas)
            {
                // Each list of names is tried in order, so the first name in it wins whenever it
                // holds a value.
                lista.Add(new FichaParaRevisar
                {
                    Tipo = tipo,
                    Codigo = Texto(fila, camposCodigo),

                    // En Access el campo se llama NombreFiscal.
                    Nombre = Texto(fila, new[] { "NombreFiscal", "Nombre", "RazonSocial" }),
                    Nif = Texto(fila, new[] { "NIF", "CIF", "NifCif" }),

                    Comunitario = Bool(fila, new[] { "Comunitario", "IntraComunitario" }),
                    ExtraComunitario = Bool(fila,
                        new[] { "ExtraComunitario", "Extra Comunitario", "Extracomunitario", "ExtraCom" }),
                    SujetoPasivo = Bool(fila, new[] { "SujetoPasivo" })
                });
            }
        }
        catch (Exception)
        {
            // Si falla una tabla, se sigue con la otra.
        }

        return lista;
    }

    private static string Texto(LookupRow fila, string[] nombres)
    {
        foreach (string nombre in nombres)
        {
            object? valor = fila[nombre];

            // A null or DBNull value moves on to the next candidate name.
            if (valor == null || valor == System.DBNull.Value)
            {
                continue;
            }

            // Whitespace-only text counts as empty: NombreFiscal "  " with Nombre "X" yields "X".
            string texto = (valor.ToString() ?? "").Trim();

            if (texto.Length > 0)
            {
                return texto;
            }
        }

        return "";
    }

    private static bool Bool(LookupRow fila, string[] nombres)
    {
        foreach (string nombre in nombres)
        {
            object? valor = fila[nombre];

            if (valor == null || valor == System.DBNull.Value)
            {
                continue;
            }

            // Text is matched in a fixed order. A value that matches none of the checks, such as
            // "2", decides nothing, and the next name is tried. Once every name is used up, the
            // flag is false.
            if (valor is bool yaEsBooleano)
            {
                return yaEsBooleano;
            }

            string texto = (valor.ToString() ?? "").Trim();

            if (texto.Length == 0)
            {
                continue;
            }

            if (string.Equals(texto, "true", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (string.Equals(texto, "false", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (string.Equals(texto, "sí", StringComparison.OrdinalIgnoreCase)
                || string.Equals(texto, "si", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // En Access una casilla marcada se guarda como -1 y una sin marcar como 0.
            if (texto == "-1" || texto == "1")
            {
                return true;
            }

            if (texto == "0")
            {
                return false;
            }
        }

        return false;
    }
}
