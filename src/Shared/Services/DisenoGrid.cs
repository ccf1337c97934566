using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace SolvaDor.Shared.Services;

// Disposicion persistida de la rejilla de un catalogo:
//   - Orden:   orden de las columnas personalizables (indices logicos 0..n-1).
//   - Anchos:  ancho de cada columna (un valor por columna de la rejilla).
//   - Unidades: unidad del ancho de cada columna (1=fijo o 4=reparto).
public sealed class DisenoGrid
{
    // Orden de las columnas (indices logicos) y anchos / unidades fisicos (uno por columna).
    public int[]?    Orden     { get; set; }
    /// <summary>
    /// Anchos and Unidades are paired by index; AnchosAplicables requires both to have one entry
    /// per column.
    /// </summary>
    public double[]? Anchos    { get; set; }
    public int[]?    Unidades  { get; set; }
}

// Servicio de dominio: CARGA, DESERIALIZA y GUARDA la disposicion de la rejilla de un
// catalogo. Sin dependencias de UI. Aplica migracion del formato antiguo (Dictionary<string,int[]>
// de solo Orden) al nuevo (Dictionary<string,DisenoGrid> con Orden+Anchos+Unidades).
// La ruta del archivo se recibe por parametro, asi todos los catalogos comparten el mismo codigo.
public static class DisenoGridAlmacen
{
    // Constantes de unidad: 1 = Fijo, 4 = Reparto.
    public const int UnidadFija     = 1;
    /// <summary>
    /// Any other unit value is rejected by AnchoAplicable.
    /// </summary>
    public const int UnidadReparto  = 4;

    // Ancho minimo recordable para una columna en UnidadFija.
    public const double AnchoMinimoRecordable = 12;

    // Carga el diseño de un catalogo. Si existe 'rutaNueva' se lee. Si no, se busca
    // 'rutaAntigua' (formato Orden-solo) y se migra. Si ninguna existe, diccionario vacio.
    // Robusto: ante JSON corrupto devuelve diccionario vacio (el catalogo se abre con su orden por defecto).
    public static Dictionary<string, DisenoGrid> Leer(string rutaNueva, string rutaAntigua)
    {
        try
        {
            // The new file wins even if the old one still exists, so migration runs only until the
            // first save.
            if (File.Exists(rutaNueva)) return Deserializar(File.ReadAllText(rutaNueva));
            if (File.Exists(rutaAntigua)) return MigrarFormatoAntiguo(File.ReadAllText(rutaAntigua));
        }
        catch (Exception) { /* se ignora la disposicion guardada */ }
        // Reached when neither file exists or reading throws (permissions, I/O); any failure means
        // no saved layout.
        return new Dictionary<string, DisenoGrid>();
    }

    // Guarda el diseño de un catalogo. Crea el directorio destino si no existe. True si fue bien, false si fallo.
    public static bool Escribir(string rutaNueva, Dictionary<string, DisenoGrid> datos)
    {
        try
        {
            var dir = Path.GetDirectoryName(rutaNueva);
            // A bare file name has no directory part, so only real folders are created.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // Overwrites the whole file, so datos must hold every catalogue's layout, not just the
            // one being changed.
            File.WriteAllText(rutaNueva, JsonSerializer.Serialize(datos));
            return true;
        }
        catch (Exception) { return false; }
    }

    // Deserializa el JSON del formato nuevo. Puro transformacion texto -> diseño.
    // JSON corrupto o no deserializable -> diccionario vacio.
    public static Dictionary<string, DisenoGrid> Deserializar(string json)
    {
        try
        {
            // Deserialize would throw on empty input; whitespace is treated as "no layout"
            // instead.
            if (string.IsNullOrWhiteSpace(json)) return new Dictionary<string, DisenoGrid>();
            return JsonSerializer.Deserialize<Dictionary<string, DisenoGrid>>(json)
                   ?? new Dictionary<string, DisenoGrid>();
        }
        catch (JsonException) { return new Dictionary<string, DisenoGrid>(); }
    }

    // Migracion pura del formato antiguo (Dictionary<string,int[]>) al nuevo.
    // Los disenos guardados antes solo contenian el orden.
    public static Dictionary<string, DisenoGrid> MigrarFormatoAntiguo(string json)
    {
        var resultado = new Dictionary<string, DisenoGrid>();
        try
        {
            if (string.IsNullOrWhiteSpace(json)) return resultado;
            // Only JsonException is caught; the JSON literal null yields a null dictionary,
            // handled below.
            var antiguo = JsonSerializer.Deserialize<Dictionary<string, int[]>>(json);
            if (antiguo is null) return resultado;
            // Entries whose array is null are dropped; migrated entries have no widths, so
            // AnchosAplicables is false for them.
            foreach (var par in antiguo)
                if (par.Value is not null)
                    resultado[par.Key] = new DisenoGrid { Orden = par.Value };
        }
        catch (JsonException) { return new Dictionary<string, DisenoGrid>(); }
        return resultado;
    }

    // El orden vale para un almacen dado si tiene el numero justo de columnas
    // y todos sus indices estan en rango.
    public static bool OrdenAplicable(int[]? orden, int total)
    {
        // Duplicates are not checked: [0,0,2] with total 3 passes this test.
        if (orden is null || total <= 0 || orden.Length != total) return false;
        foreach (var indice in orden)
            if (indice < 0 || indice >= total) return false;
        return true;
    }

    // Los anchos y unidades valen si existen y tienen una entrada por columna.
    public static bool AnchosAplicables(DisenoGrid? diseno, int total)
    {
        if (diseno?.Anchos is null || diseno.Unidades is null || total <= 0) return false;
        return diseno.Anchos.Length == total && diseno.Unidades.Length == total;
    }

    // Acepta SOLO valores >= AnchoMinimoRecordable (para UnidadFija)
    // o > 0 (para UnidadReparto) — cualquier otra entrada se rechaza (el caller conserva
    // el valor anterior). Devuelve el valor aceptado o false si invalido.
    public static bool AnchoAplicable(double valor, int unidad, out double valorFinal)
    {
        valorFinal = 0;
        if (unidad != UnidadFija && unidad != UnidadReparto) return false;
        // NaN, infinity, zero and negative widths are always rejected; valorFinal stays 0 on
        // rejection.
        if (double.IsNaN(valor) || double.IsInfinity(valor) || valor <= 0) return false;
        // Example: 10 is rejected for UnidadFija but accepted for UnidadReparto.
        if (unidad == UnidadFija && valor < AnchoMinimoRecordable) return false;
        valorFinal = valor;
        return true;
    }
}
