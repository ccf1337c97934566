using System;
using System.Data.Common;
using System.Globalization;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Tablas.Configuracion.Repositories;

/// <summary>
/// Acceso a la tabla ConfiguracionVerifactu (par Clave/Valor). El acceso es un
/// SELECT/UPDATE/INSERT de Clave/Valor, escrito a mano y común a todos los motores.
/// </summary>
public sealed class AccessAjustesVerifactuRepository
{
    public const string Tabla = "ConfiguracionVerifactu";
    public const string CampoClave = "Clave";
    public const string CampoValor = "Valor";

    /// <summary>Clave del ajuste con la ruta del certificado.</summary>
    public const string ClaveCertificadoRuta = "CertificadoRuta";

    /// <summary>
    /// Every table and column name goes through this quoting so the same SQL text works across
    /// database engines.
    /// </summary>
    private static string C(string identificador) => DbEngineHelper.Comillas(identificador);

    /// <summary>
    /// Lee una clave. Devuelve <c>""</c> si no existe la fila, no existe la tabla o falla la lectura:
    /// una instalación a la que aún no se le han distribuido los ajustes no es un error.
    /// </summary>
    public string Leer(string clave)
    {
        try
        {
            using DbConnection cn = AppSession.CrearConexionEmpresa();
            cn.Open();
            return LeerEnConexion(cn, clave);
        }
        catch (Exception)
        {
            // En una base recién creada, abrir la conexión o la lectura puede fallar mientras
            // provisiona: el ajuste simplemente no está todavía.
            return "";
        }
    }

    /// <summary>
    /// Unlike Leer, this lets exceptions through to the caller. It returns "" when the table is
    /// missing, the row is missing or the value is NULL.
    /// </summary>
    public static string LeerEnConexion(DbConnection cn, string clave)
    {
        // sin tabla no hay ajustes
        if (DbEngineHelper.ObtenerColumnasTabla(cn, Tabla).Count == 0)
        {
            return "";
        }

        using DbCommand cmd = cn.CreateCommand();
        cmd.CommandText = DbEngineHelper.NumerarPlaceholders(
            $"SELECT {C(CampoValor)} FROM {C(Tabla)} WHERE {C(CampoClave)} = ?");
        // The key is trimmed here, as in Guardar, so " CertificadoRuta " and "CertificadoRuta"
        // match the same row. A null key searches for "".
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), (clave ?? "").Trim());

        using DbDataReader rd = cmd.ExecuteReader();
        // Only the first row is read. The value is trimmed, so a stored " x " comes back as "x".
        return rd.Read() && !rd.IsDBNull(0)
            ? (Convert.ToString(rd.GetValue(0), CultureInfo.InvariantCulture) ?? "").Trim()
            : "";
    }

    /// <summary>
    /// Guarda una clave: actualiza si ya existe la fila y la inserta si no. Va en su propia
    /// transacción.
    ///
    /// Exige que la tabla ya exista: la crea Actualiza.dbq. Si falta, lo dice, en vez de un SQL roto.
    /// </summary>
    public void Guardar(string clave, string valor)
    {
        // An empty or whitespace-only key becomes "" and is rejected. A null value is stored as
        // "", never as NULL.
        string k = (clave ?? "").Trim();
        if (k.Length == 0)
        {
            throw new InvalidOperationException("Ajuste sin nombre.");
        }
        string v = (valor ?? "").Trim();

        using DbConnection cn = AppSession.CrearConexionEmpresa();
        cn.Open();

        if (DbEngineHelper.ObtenerColumnasTabla(cn, Tabla).Count == 0)
        {
            throw new InvalidOperationException(
                $"La tabla {Tabla} todavía no existe en esta empresa. Pasa Actualiza.dbq (Seleccione empresa > Actualizar) y vuelve a intentarlo.");
        }

        // Whether the row exists is decided before the transaction opens, with no transaction
        // attached. The answer picks UPDATE or INSERT.
        bool existe = LeerFilaExiste(cn, null, k);
        using DbTransaction tx = cn.BeginTransaction();
        try
        {
            using (DbCommand cmd = cn.CreateCommand())
            {
                cmd.Transaction = tx;
                if (existe)
                {
                    cmd.CommandText =
                        $"UPDATE {C(Tabla)} SET {C(CampoValor)} = {DbEngineHelper.Placeholder(1)} " +
                        $"WHERE {C(CampoClave)} = {DbEngineHelper.Placeholder(2)}";
                    DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), v);
                    DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), k);
                }
                else
                {
                    cmd.CommandText =
                        $"INSERT INTO {C(Tabla)} ({C(CampoClave)}, {C(CampoValor)}) " +
                        $"VALUES ({DbEngineHelper.Placeholder(1)}, {DbEngineHelper.Placeholder(2)})";
                    DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), k);
                    DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), v);
                }
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }
        catch
        {
            // A failing rollback is ignored so that the original exception is the one rethrown.
            try { tx.Rollback(); } catch { }
            throw;
        }
    }

    private static bool LeerFilaExiste(DbConnection cn, DbTransaction? tx, string clave)
    {
        using DbCommand cmd = cn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = $"SELECT COUNT(*) FROM {C(Tabla)} WHERE {C(CampoClave)} = {DbEngineHelper.Placeholder(1)}";
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), clave);
        return Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) > 0;
    }
}
