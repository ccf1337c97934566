/*
 * Loads a payment type's PrimerVencimiento, Intervalo and NumVencimientos from the TipoPago table
 * into a TipoPagoConfig. ObtenerPorCodigo returns null for a blank code, a missing table, an
 * unknown code or a DbException while reading. LeerEntero turns each column into an int, giving 0
 * when the column is absent, null or not numeric.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using SolvaDor.Modules.Cartera.Models;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Cartera.Repositories;

public sealed class AccessTipoPagoRepository
{
    private static string C(string identificador) => DbEngineHelper.Comillas(identificador);

    public TipoPagoConfig? ObtenerPorCodigo(string codPago)
    {
        // A blank code returns before any connection is opened.
        if (string.IsNullOrWhiteSpace(codPago))
        {
            return null;
        }

        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        if (!ExisteTabla(cn, "TipoPago"))
        {
            return null;
        }

        using var cmd = cn.CreateCommand();
        cmd.CommandText = $"SELECT * FROM {C("TipoPago")} WHERE {C("CodPago")} = {DbEngineHelper.Placeholder(1)}";
        // The code is trimmed both for the lookup and for the returned CodPago, so " 30D "
        // searches and stores "30D".
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), codPago.Trim());
        try
        {
            using var rd = cmd.ExecuteReader();
            if (!rd.Read())
            {
                return null;
            }

            return new TipoPagoConfig
            {
                CodPago = codPago.Trim(),
                PrimerVencimiento = LeerEntero(rd, "PrimerVencimiento"),
                Intervalo = LeerEntero(rd, "Intervalo"),
                NumVencimientos = LeerEntero(rd, "NumVencimientos")
            };
        }
        catch (DbException)
        {
            return null;
        }
    }

    private static bool ExisteTabla(DbConnection cn, string nombre) => DbEngineHelper.ObtenerNombresTablas(cn).Any(t => t.Equals(nombre, StringComparison.OrdinalIgnoreCase));

    private static int LeerEntero(IDataRecord rd, string campo)
    {
        int ordinal;
        try
        {
            // GetOrdinal throws IndexOutOfRangeException for an unknown column, which is mapped to
            // 0.
            ordinal = rd.GetOrdinal(campo);
        }
        catch (IndexOutOfRangeException)
        {
            return 0;
        }

        if (rd.IsDBNull(ordinal))
        {
            return 0;
        }

        var valor = rd.GetValue(ordinal);
        // Numeric types are cast, and decimal or double values truncate toward zero, e.g. 2.9
        // becomes 2. Strings parse with NumberStyles.Any, so " 30 " gives 30 and "abc" gives 0.
        return valor switch
        {
            int i => i,
            short s => s,
            long l => (int)l,
            decimal d => (int)d,
            double x => (int)x,
            string str when int.TryParse(str, NumberStyles.Any, CultureInfo.InvariantCulture, out var p) => p,
            _ => 0
        };
    }
}
