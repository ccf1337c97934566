/*
 * Decides whether a value about to be saved would be silently dropped because the target table
 * lacks its column. A field has room if a table column matches its name, ignoring case and
 * surrounding spaces. It also has room if the table holds any name from a NombresAlternativos
 * group that contains the field. SePierde adds the condition that the value is worth a warning,
 * and NombreParaElAviso gives the group's first name for the message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SolvaDor.Shared.Data;

/// <summary>
/// Decide si un valor que se quiere guardar se perdería porque la tabla no tiene ninguna
/// columna con ese nombre ni con otro de sus nombres alternativos.
/// </summary>
public static class PerdidaAlGuardar
{
    /// <summary>
    /// ¿Se pierde el valor? Solo si merece la pena avisar de él y no tiene sitio en la tabla.
    /// </summary>
    public static bool SePierde(
        string campo,
        object valor,
        System.Collections.Generic.IEnumerable<string> columnasDeLaTabla)
    {
        // Empty-looking values such as null, false, zero or blank text never count as lost, so
        // they are checked first and raise no warning even when there is no column.
        if (!MerecePenaAvisar(valor))
        {
            return false;
        }
        if (EstaEnLaTabla(campo, columnasDeLaTabla))
        {
            return false;
        }
        return !HayOtroNombreEnLaTabla(campo, columnasDeLaTabla);
    }

    public static bool TieneSitioDondeGuardarse(
        string campo,
        IEnumerable<string> columnasDeLaTabla)
        => EstaEnLaTabla(campo, columnasDeLaTabla) || HayOtroNombreEnLaTabla(campo, columnasDeLaTabla);

    public static bool EstaEnLaTabla(string campo, IEnumerable<string> columnasDeLaTabla)
    {
        if (string.IsNullOrWhiteSpace(campo) || columnasDeLaTabla == null)
        {
            return false;
        }
        foreach (var columna in columnasDeLaTabla)
        {
            if (!string.IsNullOrWhiteSpace(columna)
                && string.Equals(columna.Trim(), campo.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    public static string NombreParaElAviso(string campo)
    {
        if (string.IsNullOrWhiteSpace(campo))
        {
            return "";
        }
        foreach (var grupo in NombresAlternativos)
        {
            if (Contiene(grupo, campo))
            {
                // The first entry names the group, so "NumDoc" is reported as "Numero".
                return grupo[0];
            }
        }
        return campo.Trim();
    }

    public static bool HayOtroNombreEnLaTabla(string campo, IEnumerable<string> columnasDeLaTabla)
    {
        if (string.IsNullOrWhiteSpace(campo) || columnasDeLaTabla == null)
        {
            return false;
        }

        // Columns go into a case-insensitive set of trimmed, non-blank names, so each group lookup
        // is a single set check.
        var columnas = new System.Collections.Generic.HashSet<string>(
            System.StringComparer.OrdinalIgnoreCase);
        foreach (var c in columnasDeLaTabla)
        {
            if (!string.IsNullOrWhiteSpace(c))
            {
                columnas.Add(c.Trim());
            }
        }

        // Every group containing the field is searched, and each group includes the field itself,
        // so a table with the exact column also returns true. A field in no group returns false.
        // For example, "NFactura" finds a table that only has "NumDoc".
        foreach (var grupo in NombresAlternativos)
        {
            if (!Contiene(grupo, campo))
            {
                continue;
            }
            foreach (var candidato in grupo)
            {
                if (columnas.Contains(candidato))
                {
                    return true;
                }
            }
        }
        return false;
    }

    public static bool MerecePenaAvisar(object valor)
    {
        if (valor == null || valor is DBNull)
        {
            return false;
        }
        // Booleans count only when true, numbers only when non-zero, and dates only when not the
        // default value.
        switch (valor)
        {
            case bool b:
                return b;
            case string s:
                return !string.IsNullOrWhiteSpace(s);
            case decimal d:
                return d != 0m;
            case double d:
                return d != 0.0;
            case float f:
                return f != 0f;
            case int i:
                return i != 0;
            case long l:
                return l != 0L;
            case short s:
                return s != 0;
            case byte b:
                return b != 0;
            case DateTime dt:
                return dt != default;
        }

        // Other types count when their invariant-culture text is not blank.
        var texto = Convert.ToString(valor, CultureInfo.InvariantCulture) ?? "";
        return !string.IsNullOrWhiteSpace(texto);
    }

    public static readonly string[][] NombresAlternativos = new[]
    {
        new[] { "Numero", "NumDoc", "NumAlbaran", "NAlbaran", "NumFactura", "NFactura",
                "NumPedido", "NumPresupuesto", "NumPrev", "Presupuesto" },
        new[] { "NumLinea", "Linea" },
        new[] { "NombreCliente", "NombreProveedor" },
        new[] { "Observacions", "Observaciones", "Observaciones1" },
        new[] { "Total", "TotalBruto" },
        new[] { "Pedido", "EsPedido" },
        new[] { "CantidadServida", "Servida", "CantidadAlbaranada" },
    };

    private static bool Contiene(string[] grupo, string campo)
    {
        foreach (var candidato in grupo)
        {
            // Only the field is trimmed; the group entries are compared as written.
            if (string.Equals(candidato, campo.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }
}
