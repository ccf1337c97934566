/*
 * Holds process-wide static caches, each a dictionary with ordinal string keys, plus a
 * per-connection weak table and three init-only result holders. Each dictionary has its own lock
 * object, so work on one cache never blocks another.
 */
using System.Data.Common;
using Npgsql;
using NpgsqlTypes;
using SolvaDor.Modules.Contabilidad.Models;
using SolvaDor.Shared.Contabilidad;

namespace SolvaDor.Modules.Contabilidad.Repositories;

public sealed partial class AccessAnaliticaRepository
{
    private static readonly HashSet<string> _seccionesYaMiradas = new(StringComparer.Ordinal);
    private static readonly object _cerrojoDelInterruptor = new();
    private static string _interruptorDeQueEmpresa = "";

    /// <summary>
    /// ConditionalWeakTable keeps an entry only while its DbConnection is alive, so it never keeps
    /// a connection from being collected; StrongBox lets the nullable DateTime be changed in place.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<DbConnection, System.Runtime.CompilerServices.StrongBox<DateTime?>> _bloqueoPorConexion = new();

    /// <summary>
    /// Dictionary is not safe for concurrent writes, so access to the paired dictionary must hold
    /// this lock.
    /// </summary>
    private static readonly object _cerrojoColumnas = new();
    private static readonly Dictionary<string, List<string>> _columnasPorEmpresa = new(StringComparer.Ordinal);

    private static readonly object _cerrojoReglas = new();
    private static readonly Dictionary<string, LoQueHaceFaltaParaLasReglas> _reglasPorEmpresa = new(StringComparer.Ordinal);

    private static readonly object _cerrojoRangos = new();
    private static readonly Dictionary<string, List<RangoDeCuentasAnaliticas>> _rangosPorEmpresa = new(StringComparer.Ordinal);

    /// <summary>
    /// The properties default to empty collections, so a new instance has non-null lists.
    /// </summary>
    public sealed class LoQueHaceFaltaParaLasReglas
    {
        public List<ReglaDeImputacion> Reglas { get; init; } = new();
        public Dictionary<int, List<LineaDeReparto>> LineasPorPlantilla { get; init; } = new();
        public LoQueSeSabeDeLosEjes Ejes { get; init; } = new();
    }

    /// <summary>
    /// The counters are init-only, so they are fixed once the object is built.
    /// </summary>
    public sealed class LoQueHaEntradoDeAnalitica
    {
        public int Imputados { get; init; }
        public int Sustituidos { get; init; }
        public int Iguales { get; init; }
        public int FilasMalas { get; init; }
    }

    public sealed class LoQueHaEntrado
    {
        public int Creados { get; init; }
        public int Actualizados { get; init; }
        public int Malas { get; init; }
        public int Igual { get; init; }
    }
}
