/*
 * Builds an in-memory provider preloaded with sample rows for three groups: one header row of
 * company fields, one empty row under GENERAL, and three COS rows holding numbers, dates, decimal
 * amounts and codes. Each call to Create returns a new provider with new row dictionaries.
 */
namespace SolvaDor.Modules.Impresos.Data;

public static class RiesgoCliSampleDataProvider
{
    public static InMemoryImpresoDataProvider Create()
    {
        // GENERAL gets one row with no fields, which GetRows returns as a single row rather than
        // the empty array an unknown group yields. The last COS row stores null for
        // FechaVencimiento.
        return new InMemoryImpresoDataProvider()
            .AddGroup("CABECERA",
            [
                Row(new Dictionary<string, object?>
                {
                    ["NombreComercial"] = "EMPRESA DEMO, S.L.",
                    ["Domicilio"] = "Calle de ejemplo, 1",
                    ["Direc"] = "08191 - Rubí",
                    ["Provincia"] = "Barcelona",
                    ["Tel"] = "Tel : 935000000",
                    ["Nif"] = "B00000000"
                })
            ])
            .AddGroup("GENERAL",
            [
                Row(new Dictionary<string, object?>())
            ])
            .AddGroup("COS",
            [
                Row(new Dictionary<string, object?>
                {
                    ["Tipo"] = "RC",
                    ["NumFactura"] = "202600123",
                    ["FechaEmision"] = new DateTime(2026, 7, 1),
                    ["FechaVencimiento"] = new DateTime(2026, 7, 31),
                    ["Importe"] = 1250.35m,
                    ["CodPago"] = "REC",
                    ["Conta"] = "SI"
                }),
                Row(new Dictionary<string, object?>
                {
                    ["Tipo"] = "RE",
                    ["NumFactura"] = "202600124",
                    ["FechaEmision"] = new DateTime(2026, 7, 3),
                    ["FechaVencimiento"] = new DateTime(2026, 8, 2),
                    ["Importe"] = 430.20m,
                    ["CodPago"] = "TRF",
                    ["Conta"] = "NO"
                }),
                Row(new Dictionary<string, object?>
                {
                    ["Tipo"] = "AL",
                    ["NumFactura"] = "81025",
                    ["FechaEmision"] = new DateTime(2026, 7, 10),
                    ["FechaVencimiento"] = null,
                    ["Importe"] = 92.10m,
                    ["CodPago"] = "30D",
                    ["Conta"] = "NO"
                })
            ]);
    }

    /// <summary>
    /// Returns its argument unchanged, typed as IReadOnlyDictionary so that each collection
    /// expression builds the element type AddGroup takes.
    /// </summary>
    private static IReadOnlyDictionary<string, object?> Row(Dictionary<string, object?> values) => values;
}
