/*
 * Collects the outcome of an import, stores each import as a batch of recorded changes and
 * provides the wrapper that records those changes. OperacionesRegistradas sits in front of another
 * IOperacionesImportacion and forwards every call to it. After each insert or update it appends a
 * CambioLote with the keys, the new values and, for updates, the values read just before writing.
 * ValorGuardado turns each value into a type tag plus invariant text so it survives JSON.
 * LoteImportacion serialises itself, and the two registries keep batches either as JSON strings in
 * memory or as lote_<Id>.json files in a folder.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using SolvaDor.Shared.Datos;

namespace SolvaDor.Shared.Importacion.Proceso
{
    public sealed record FilaResultado(int FilaExcel, string Codigo, string Detalle);

    public sealed class ResultadoImportacion
    {
        public string? Lote { get; set; }

        public string? AvisoLote { get; set; }
        public List<FilaResultado> Creadas { get; } = new();
        public List<FilaResultado> Actualizadas { get; } = new();
        public List<FilaResultado> Saltadas { get; } = new();
        public List<FilaResultado> Rechazadas { get; } = new();
        public List<string> CodigosPostalesCreados { get; } = new();

        public List<string> CodigosPropiosCreados { get; } = new();

        public string? Error { get; set; }

        /// <summary>
        /// Depends only on Error, so the row lists may already hold entries when the import is
        /// reported as failed.
        /// </summary>
        public bool Correcta => Error is null;

        public string Resumen()
        {
            // When Error is set the summary is just the error text and the counts are not shown.
            if (!Correcta) return "No se ha importado nada: " + Error;
            // The two code segments are appended only when non-empty; e.g. 2 created and nothing
            // else gives "Creadas 2 · actualizadas 0 · saltadas 0 · rechazadas 0".
            return $"Creadas {Creadas.Count} · actualizadas {Actualizadas.Count} · " +
                   $"saltadas {Saltadas.Count} · rechazadas {Rechazadas.Count}" +
                   (CodigosPostalesCreados.Count > 0 ? $" · {CodigosPostalesCreados.Count} códigos postales nuevos" : string.Empty) +
                   (CodigosPropiosCreados.Count > 0 ? $" · {CodigosPropiosCreados.Count} códigos propios nuevos" : string.Empty);
        }
    }

    public sealed class ResultadoDeshacer
    {
        public List<string> Conflictos { get; } = new();

        public List<string> Notas { get; } = new();

        public string? Error { get; set; }

        public int Borradas { get; set; }

        public int Restauradas { get; set; }

        /// <summary>
        /// Any conflict makes the undo unsuccessful even when Error is null.
        /// </summary>
        public bool Correcto => Error is null && Conflictos.Count == 0;

        public string Resumen()
        {
            if (!Correcto)
                return Error ?? $"No se ha deshecho nada: {Conflictos.Count} problema(s)";
            return $"Deshecha: {Borradas} filas borradas y {Restauradas} restauradas" +
                   (Notas.Count > 0 ? $" ({Notas.Count} avisos)" : string.Empty);
        }
    }

    /// <summary>
    /// T is a short type tag and V the value as invariant text, so that De and Valor round-trip
    /// values through JSON.
    /// </summary>
    public sealed record ValorGuardado(string T, string? V)
    {
        public static ValorGuardado De(object? v)
        {
            // The round trip is not exact for every type: float comes back as double, short and
            // byte come back as int, and other IFormattable values come back as strings. DateTime
            // uses the "O" format, so that Valor can restore its Kind.
            return v switch
            {
                null or DBNull => new ValorGuardado("null", null),
                string s => new ValorGuardado("s", s),
                bool b => new ValorGuardado("b", b ? "1" : "0"),
                DateTime d => new ValorGuardado("f", d.ToString("O", CultureInfo.InvariantCulture)),
                decimal dc => new ValorGuardado("d", dc.ToString(CultureInfo.InvariantCulture)),
                double dd => new ValorGuardado("x", dd.ToString("R", CultureInfo.InvariantCulture)),
                float f => new ValorGuardado("x", ((double)f).ToString("R", CultureInfo.InvariantCulture)),
                long l => new ValorGuardado("l", l.ToString(CultureInfo.InvariantCulture)),
                int i => new ValorGuardado("i", i.ToString(CultureInfo.InvariantCulture)),
                short sh => new ValorGuardado("i", sh.ToString(CultureInfo.InvariantCulture)),
                byte by => new ValorGuardado("i", by.ToString(CultureInfo.InvariantCulture)),
                IFormattable fo => new ValorGuardado("s", fo.ToString(null, CultureInfo.InvariantCulture)),
                _ => new ValorGuardado("s", v.ToString())
            };
        }

        public object? Valor()
        {
            // An unknown tag returns V as plain text, and "b" is true only for "1". The Parse
            // calls throw if V is malformed or null.
            return T switch
            {
                "null" => null,
                "s" => V,
                "b" => V == "1",
                "f" => DateTime.Parse(V!, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                "d" => decimal.Parse(V!, CultureInfo.InvariantCulture),
                "x" => double.Parse(V!, CultureInfo.InvariantCulture),
                "l" => long.Parse(V!, CultureInfo.InvariantCulture),
                "i" => int.Parse(V!, CultureInfo.InvariantCulture),
                _ => V
            };
        }
    }

    /// <summary>
    /// As produced by OperacionesRegistradas, Op is "I" for an insert or "U" for an update, Antes
    /// is filled only for updates, and Opcional is true only for updates to Secciones.
    /// </summary>
    public sealed class CambioLote
    {
        public string Op { get; set; } = "I";

        public string Tabla { get; set; } = string.Empty;

        public Dictionary<string, ValorGuardado> Claves { get; set; } = new();

        public Dictionary<string, ValorGuardado> Valores { get; set; } = new();

        public Dictionary<string, ValorGuardado> Antes { get; set; } = new();

        public bool Opcional { get; set; }
    }

    public sealed class LoteImportacion
    {
        public string Id { get; set; } = string.Empty;
        public DateTime Fecha { get; set; }

        public string Usuario { get; set; } = string.Empty;

        public string Fichero { get; set; } = string.Empty;

        public string Destino { get; set; } = string.Empty;

        public string Resumen { get; set; } = string.Empty;

        public List<CambioLote> Cambios { get; set; } = new();

        public DateTime? DeshechoEl { get; set; }

        public string? DeshechoPor { get; set; }

        /// <summary>
        /// DeTexto throws InvalidDataException when the JSON is the literal null, and
        /// JsonSerializer throws JsonException when the JSON is malformed.
        /// </summary>
        public string ATexto() => JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });

        public static LoteImportacion DeTexto(string json) =>
            JsonSerializer.Deserialize<LoteImportacion>(json) ?? throw new InvalidDataException("Lote vacío.");
    }

    public sealed class RegistroLotesEnMemoria : IRegistroLotes
    {
        /// <summary>
        /// Batches are held as JSON text, so every Listar call returns fresh copies. Changes to a
        /// returned batch are not kept until Guardar is called with it.
        /// </summary>
        private readonly List<string> _lotes = new();

        public IReadOnlyList<LoteImportacion> Listar() =>
            _lotes.Select(LoteImportacion.DeTexto).OrderByDescending(l => l.Fecha).ThenByDescending(l => l.Id).ToList();

        public void Guardar(LoteImportacion lote)
        {
            // Any stored batch with the same Id is replaced; finding it deserialises every stored
            // text.
            _lotes.RemoveAll(t => LoteImportacion.DeTexto(t).Id == lote.Id);
            _lotes.Add(lote.ATexto());
        }
    }

    public sealed class RegistroLotesEnCarpeta : IRegistroLotes
    {
        private readonly string _carpeta;

        public RegistroLotesEnCarpeta(string carpeta)
        {
            _carpeta = carpeta;
        }

        public IReadOnlyList<LoteImportacion> Listar()
        {
            // A folder that does not exist yields an empty list rather than an error.
            if (!Directory.Exists(_carpeta)) return Array.Empty<LoteImportacion>();
            var lista = new List<LoteImportacion>();
            foreach (var fichero in Directory.GetFiles(_carpeta, "lote_*.json"))
            {
                try { lista.Add(LoteImportacion.DeTexto(File.ReadAllText(fichero))); }
                catch (Exception e) when (e is IOException || e is JsonException || e is InvalidDataException) { }
            }
            return lista.OrderByDescending(l => l.Fecha).ThenByDescending(l => l.Id).ToList();
        }

        public void Guardar(LoteImportacion lote)
        {
            Directory.CreateDirectory(_carpeta);
            string destino = Path.Combine(_carpeta, "lote_" + lote.Id + ".json");
            // The text is written to a temporary file and then moved over the destination, so the
            // final name holds a complete file only once all the text is written.
            string temporal = destino + ".tmp";
            File.WriteAllText(temporal, lote.ATexto());
            File.Move(temporal, destino, overwrite: true);
        }
    }

    /// <summary>
    /// Forwards every call to _interno and records inserts and updates in Cambios. Reads, deletes,
    /// counts and log entries are passed through without being recorded.
    /// </summary>
    internal sealed class OperacionesRegistradas : IOperacionesImportacion
    {
        private IOperacionesImportacion _interno;

        public OperacionesRegistradas(IOperacionesImportacion interno)
        {
            _interno = interno;
            Cambios = new List<CambioLote>();
        }

        public List<CambioLote> Cambios { get; }

        /// <summary>
        /// Table names are matched without regard to case; the result is null for tables that are
        /// not listed.
        /// </summary>
        internal static string[]? ClaveDe(string tabla) => tabla.ToUpperInvariant() switch
        {
            "CLIENTES" => new[] { "CodCliente" },
            "PROVEEDORES" => new[] { "CodProveedor" },
            "DIRECCIONES" => new[] { "CodCliente", "CodDireccion" },
            "CUENTASBANC" => new[] { "CodCliente", "CodCuenta" },
            "CODIGOSPOSTALES" => new[] { "CodPais", "CodPostal" },
            "ARTICULOS" => new[] { "CodArticulo" },
            "FAMILIAS" => new[] { "CodFamilia" },
            "SUBFAMILIAS" => new[] { "CodSubFamilia" },
            "STOCKS" => new[] { "CodAlmacen", "CodArticulo" },
            "MOVIMIENTOS" => new[] { "CodArticulo", "CodAlmacen", "Origen" },
            "SUBCUENTAS08" => new[] { "CodCuenta" },
            "ASIENTOS" => new[] { "FechaAsiento", "Asiento", "Seccion" },
            "APUNTES" => new[] { "FechaAsiento", "Asiento", "Seccion", "Apunte" },
            "VENRECIBOS" => new[] { "CodCliente", "Seccion", "NumFactura", "NumRecibo" },
            "COMRECIBOS" => new[] { "CodProveedor", "Seccion", "NumFactura", "NumRecibo" },
            "SECCIONES" => new[] { "Seccion" },
            _ => null
        };

        public void Insertar(string tabla, IReadOnlyDictionary<string, object?> valores)
        {
            // The inner insert runs first, so no change is recorded if it throws.
            _interno.Insertar(tabla, valores);
            string[]? clave = ClaveDe(tabla);
            // When every key column is present (ignoring case), Claves keeps just those columns.
            // Otherwise it keeps every value except double and float values. E.g. table "Otra"
            // with {A=1, B=2.5 as double} gives Claves {A}.
            IEnumerable<KeyValuePair<string, object?>> que =
                clave is not null && clave.All(k => valores.Keys.Contains(k, StringComparer.OrdinalIgnoreCase))
                    ? valores.Where(kv => clave.Contains(kv.Key, StringComparer.OrdinalIgnoreCase))
                    : valores.Where(kv => kv.Value is not (double or float));
            Cambios.Add(new CambioLote
            {
                Op = "I",
                Tabla = tabla,
                Claves = que.ToDictionary(kv => kv.Key, kv => ValorGuardado.De(kv.Value)),
                Valores = valores.ToDictionary(kv => kv.Key, kv => ValorGuardado.De(kv.Value))
            });
        }

        public void Actualizar(string tabla, IReadOnlyDictionary<string, object?> claves,
            IReadOnlyDictionary<string, object?> valores)
        {
            // The row is read before the update so that Antes holds its old values, only for the
            // columns being updated. If there is no row, every entry in Antes is tagged "null".
            IReadOnlyDictionary<string, object?>? fila = _interno.Leer(tabla, claves);
            var antes = valores.Keys.ToDictionary(k => k, k => ValorGuardado.De(fila is null ? null : Buscar(fila, k)));
            _interno.Actualizar(tabla, claves, valores);
            Cambios.Add(new CambioLote
            {
                Op = "U",
                Tabla = tabla,
                Claves = claves.ToDictionary(kv => kv.Key, kv => ValorGuardado.De(kv.Value)),
                Valores = valores.ToDictionary(kv => kv.Key, kv => ValorGuardado.De(kv.Value)),
                Antes = antes,
                Opcional = string.Equals(tabla, "Secciones", StringComparison.OrdinalIgnoreCase)
            });
        }

        public IReadOnlyDictionary<string, object?>? Leer(string tabla, IReadOnlyDictionary<string, object?> claves) =>
            _interno.Leer(tabla, claves);

        public void Borrar(string tabla, IReadOnlyDictionary<string, object?> claves) =>
            _interno.Borrar(tabla, claves);

        public int Contar(string tabla, IReadOnlyDictionary<string, object?> claves) =>
            _interno.Contar(tabla, claves);

        public void AnotarBitacora(string usuario, string texto) => _interno.AnotarBitacora(usuario, texto);

        /// <summary>
        /// Returns the first column whose name matches ignoring case, or null when none does,
        /// because the default pair has a null Value.
        /// </summary>
        internal static object? Buscar(IReadOnlyDictionary<string, object?> fila, string columna) =>
            fila.FirstOrDefault(kv => string.Equals(kv.Key, columna, StringComparison.OrdinalIgnoreCase)).Value;

        /// <summary>
        /// Compares normalised text, so 1.00000m and "1" are equal, and so are true and "TRUE".
        /// </summary>
        internal static bool Iguales(object? a, object? b) => Normal(a) == Normal(b);

        /// <summary>
        /// Dates are cut to whole seconds, and numbers are rounded to 4 decimals without trailing
        /// zeros; e.g. 2.123456 becomes "2.1235".
        /// </summary>
        private static string Normal(object? v)
        {
            switch (v)
            {
                case null or DBNull:
                    return string.Empty;
                case bool bo:
                    return bo ? "1" : "0";
                case DateTime d:
                    return d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                case decimal or double or float or long or int or short or byte:
                    return Math.Round(Convert.ToDecimal(v, CultureInfo.InvariantCulture), 4)
                        .ToString("0.####", CultureInfo.InvariantCulture);
            }
            string s = (Convert.ToString(v, CultureInfo.InvariantCulture) ?? string.Empty).Trim();
            if (s.Equals("true", StringComparison.OrdinalIgnoreCase)) return "1";
            if (s.Equals("false", StringComparison.OrdinalIgnoreCase)) return "0";
            // Text starting with '0' and longer than one character is parsed as a number only when
            // it begins "0.". So "007" stays "007" and does not match "7", while "0.50" becomes
            // "0.5".
            if (s.Length <= 1 || s[0] != '0' || s[1] == '.')
                if (decimal.TryParse(s, System.Globalization.NumberStyles.Number, CultureInfo.InvariantCulture, out decimal n))
                    return Math.Round(n, 4).ToString("0.####", CultureInfo.InvariantCulture);
            return s;
        }
    }
}
