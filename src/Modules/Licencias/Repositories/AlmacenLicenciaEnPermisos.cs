using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using SolvaDor.Shared.Config;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Licencias;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Licencias.Repositories;

/// <summary>
/// El almacenamiento de la licencia en la tabla Licencia de la base de datos de Permisos
/// (una sola fila) y de la activación de este puesto en su archivo.
/// </summary>
public sealed class AlmacenLicenciaEnPermisos : IAlmacenLicencia
{
    public const string Tabla = "Licencia";
    private const int IdUnico = 1;

    private readonly Func<DbConnection> _conexion;
    private readonly MotorBaseDatos _motor;

    /// <summary>La activación de este puesto, en su archivo.</summary>
    private readonly ArchivoActivacion _activacion;

    public AlmacenLicenciaEnPermisos()
        : this(DbEngineHelper.CrearConexionPermisos, AppConfig.Motor, new ArchivoActivacion(null)) { }

    public AlmacenLicenciaEnPermisos(
        Func<DbConnection> conexion, MotorBaseDatos motor, ArchivoActivacion activacion)
    {
        _conexion   = conexion;
        _motor      = motor;
        _activacion = activacion;
    }

    private string C(string identificador) => DbEngineHelper.Comillas(identificador, _motor);

    private string P(int indice) => DbEngineHelper.Placeholder(indice, _motor);

    public string? LeerLicencia()
    {
        using DbConnection cn = _conexion();
        cn.Open();

        // Si la base todavía no trae la tabla (instalación que no ha sido actualizada): no hay licencia guardada.
        if (!ExisteTabla(cn)) return null;

        // Una tabla con menos columnas que las de siempre no es lo mismo que una sin licencia guardada:
        // se dice, y no dice que no hay licencia (que invitaría a cargarla).
        ComprobarColumnas(cn);
        using DbCommand cmd = cn.CreateCommand();
        cmd.CommandText   = $"SELECT {C("Texto")} FROM {C(Tabla)} WHERE {C("Id")} = {P(1)}";
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), IdUnico);
        var valor = cmd.ExecuteScalar();
        // NULL, DBNull and blank text all count as no licence. Any text found is trimmed.
        var texto = valor is null || valor is DBNull ? "" : Convert.ToString(valor) ?? "";
        return texto.Trim().Length == 0 ? null : texto.Trim();
    }

    public void GuardarLicencia(string? texto)
    {
        using DbConnection cn = _conexion();
        cn.Open();

        // Saving creates the table when it is missing, but reading never does, so a read-only
        // check leaves the schema as it found it.
        AsegurarTabla(cn);

        ComprobarColumnas(cn);

        // Sin texto que guardar: se borra la fila (o no existe y no hace nada).
        if (string.IsNullOrWhiteSpace(texto))
        {
            using DbCommand borrar = cn.CreateCommand();
            borrar.CommandText = $"DELETE FROM {C(Tabla)} WHERE {C("Id")} = {P(1)}";
            DbEngineHelper.AgregarParametro(borrar, DbEngineHelper.NombreParametro(1), IdUnico);
            var borradas = borrar.ExecuteNonQuery();
            // Zero deleted rows is accepted, because removing a licence that was never stored is
            // not an error.
            if (borradas > 1) throw new InvalidOperationException(
                $"Al quitar la licencia se han borrado {borradas} filas de {Tabla}, y solo debía haber una.");
            return;
        }

        using DbCommand cmd = cn.CreateCommand();
        cmd.CommandText = $"UPDATE {C(Tabla)} SET {C("Texto")} = {P(1)}, {C("FechaCarga")} = {P(2)} WHERE {C("Id")} = {P(3)}";
        DbEngineHelper.AgregarParametroTextoLargo(cmd, DbEngineHelper.NombreParametro(1), texto.Trim());
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), Ahora());
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(3), IdUnico);
        var filas = cmd.ExecuteNonQuery();

        // When the UPDATE touches no row, the single row does not exist yet, so the code falls
        // through to the INSERT.
        if (filas == 1) return;
        // More than one changed row means the table has broken the single-row rule, so the code
        // fails instead of writing on top of it.
        if (filas > 1) throw new InvalidOperationException(
            $"Al guardar la licencia se han cambiado {filas} filas de {Tabla}, y solo debía haber una.");

        using DbCommand inserta = cn.CreateCommand();
        inserta.CommandText = $"INSERT INTO {C(Tabla)} ({C("Id")}, {C("Texto")}, {C("FechaCarga")}) VALUES ({P(1)}, {P(2)}, {P(3)})";
        DbEngineHelper.AgregarParametro(inserta, DbEngineHelper.NombreParametro(1), IdUnico);
        DbEngineHelper.AgregarParametroTextoLargo(inserta, DbEngineHelper.NombreParametro(2), texto.Trim());
        DbEngineHelper.AgregarParametro(inserta, DbEngineHelper.NombreParametro(3), Ahora());
        if (inserta.ExecuteNonQuery() != 1) throw new InvalidOperationException(
            "No se ha podido guardar la licencia.");
    }

    /// <summary>La activación registrada en el archivo de este puesto.</summary>
    public string? LeerActivacion() => _activacion.Leer();

    public void GuardarActivacion(string? texto) => _activacion.Guardar(texto);

    /// <summary>Fecha de ahora sin milisegundos.</summary>
    private static DateTime Ahora()
    {
        var t = DateTime.Now;
        // Milliseconds are dropped so the timestamp fits the DATETIME column of the Access table,
        // for example 10:15:30.742 is stored as 10:15:30.
        return new DateTime(t.Year, t.Month, t.Day, t.Hour, t.Minute, t.Second);
    }

    private static bool ExisteTabla(DbConnection cn)
        => DbEngineHelper.ObtenerNombresTablas(cn)
                         .Any(n => n.Equals(Tabla, StringComparison.OrdinalIgnoreCase));

    /// <summary>Comprueba que la tabla trae las columnas Id, Texto y FechaCarga.</summary>
    private static void ComprobarColumnas(DbConnection cn)
    {
        var columnas     = DbEngineHelper.ObtenerColumnasTabla(cn, Tabla);
        var hay          = new HashSet<string>(columnas.Keys, StringComparer.OrdinalIgnoreCase);
        string[] faltan  = new[] { "Id", "Texto", "FechaCarga" }.Where(c => !hay.Contains(c)).ToArray();
        if (faltan.Length > 0) throw new InvalidOperationException(
            $"A la tabla {Tabla} de Permisos le faltan columnas: {string.Join(", ", faltan)}.");
    }

    /// <summary>Crea la tabla cuando falta (instalación recién hecha), según el motor.</summary>
    private void AsegurarTabla(DbConnection cn)
    {
        if (ExisteTabla(cn)) return;

        // PostgreSQL and Access need different quoting and types; the Access branch uses LONG and
        // MEMO.
        var sql = _motor == MotorBaseDatos.Postgres
            ? "CREATE TABLE \"Licencia\" (\"Id\" INTEGER PRIMARY KEY, \"Texto\" TEXT, \"FechaCarga\" TIMESTAMP)"
            : "CREATE TABLE [Licencia] ([Id] LONG CONSTRAINT PK_Licencia PRIMARY KEY, [Texto] MEMO, [FechaCarga] DATETIME)";
        using DbCommand cmd = cn.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
        // The table was just created, so the cached catalogue for this connection is cleared and
        // later checks for the table see it.
        CatalogoDeLaBaseDatos.OlvidarLaBaseDatos(cn.ConnectionString);
    }
}
