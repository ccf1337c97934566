using System;
using System.Collections.Generic;
using System.Linq;

namespace SolvaDor.Shared.Datos;

// Qué precio le toca al artículo a ese cliente. En orden de prioridad:
//
//   1. precio especial del artículo para el cliente
//   2. subfamilia del artículo en la tarifa del cliente
//   3. familia del artículo en la tarifa del cliente
//   4. precio especial del artículo para el grupo
//   5. subfamilia del artículo en la tarifa del grupo
//   6. familia del artículo en la tarifa del grupo
//
// Las tarifas propias del cliente van por delante de las de su grupo.
public static class OrdenDePrecio
{
    // La prioridad de cada fila, o ninguna si la fila no aplica a este artículo y cliente.
    public static NivelDePrecio? NivelDeLaFila(FilaDeTarifa? fila, string codArticulo,
        string codFamiliaDelArticulo, string codSubFamiliaDelArticulo, bool esDelCliente)
    {
        // Rows with no price or a zero price never match any level, so a lower-priority row can
        // win.
        if (fila == null || !TienePrecio(fila.Precio)) return null;

        // A matching article code wins over any family or subfamily on the same row.
        if (Casan(fila.CodArticulo, codArticulo))
            return esDelCliente ? NivelDePrecio.ArticuloCliente : NivelDePrecio.ArticuloGrupo;

        bool filaDeSubfamilia = NoVacio(fila.CodSubFamilia);
        bool filaDeFamilia = NoVacio(fila.CodFamilia);

        // Subfamilia, y si la fila trae familia tiene que casar con la del artículo.
        if (filaDeSubfamilia && Casan(fila.CodSubFamilia, codSubFamiliaDelArticulo)
            && (!filaDeFamilia || Casan(fila.CodFamilia, codFamiliaDelArticulo)))
            return esDelCliente ? NivelDePrecio.SubfamiliaCliente : NivelDePrecio.SubfamiliaGrupo;

        // A row that has a subfamily but did not match does not fall back to its family.
        if (filaDeFamilia && !filaDeSubfamilia && Casan(fila.CodFamilia, codFamiliaDelArticulo))
            return esDelCliente ? NivelDePrecio.FamiliaCliente : NivelDePrecio.FamiliaGrupo;

        return null;
    }

    // La fila de más prioridad entre las del cliente y las del grupo; a igual prioridad, la
    // primera que se encuentra.
    public static PrecioElegido? Elegir(IEnumerable<FilaDeTarifa>? filasDelCliente,
        IEnumerable<FilaDeTarifa>? filasDelGrupo,
        string codArticulo, string codFamiliaDelArticulo, string codSubFamiliaDelArticulo)
    {
        PrecioElegido? termino = null;

        // Client rows are read before group rows. A lower enum value is assumed to mean higher
        // priority, and the strict < keeps the first row found when levels tie.
        foreach ((IEnumerable<FilaDeTarifa>? grupoDeFilas, bool esDelCliente) in new[]
                 { (filasDelCliente, true), (filasDelGrupo, false) })
        {
            foreach (FilaDeTarifa fila in grupoDeFilas ?? Enumerable.Empty<FilaDeTarifa>())
            {
                NivelDePrecio? nivel = NivelDeLaFila(fila, codArticulo, codFamiliaDelArticulo,
                    codSubFamiliaDelArticulo, esDelCliente);
                if (nivel.HasValue && (termino == null || nivel.Value < termino.Nivel))
                    termino = new PrecioElegido(fila, nivel.Value);
            }
        }

        return termino;
    }

    public static string Origen(NivelDePrecio nivel) => nivel switch
    {
        NivelDePrecio.ArticuloCliente => "Precio especial cliente",
        NivelDePrecio.SubfamiliaCliente => "Precio cliente por subfamilia",
        NivelDePrecio.FamiliaCliente => "Precio cliente por familia",
        NivelDePrecio.ArticuloGrupo => "Precio especial grupo",
        NivelDePrecio.SubfamiliaGrupo => "Precio grupo por subfamilia",
        NivelDePrecio.FamiliaGrupo => "Precio grupo por familia",
        NivelDePrecio.TarifaDelCliente => "Tarifa cliente",
        NivelDePrecio.PrecioBaseDelArticulo => "Precio articulo",
        _ => "",
    };

    public static bool TienePrecio(string? precio)
    {
        string lo = (precio ?? "").Trim();
        // El 0,00 no es un precio: si viene a cero, gana la fila siguiente.
        return lo.Length > 0 && NumeroDeTexto.Leer(lo) != 0m;
    }

    private static bool NoVacio(string? valor) => !string.IsNullOrWhiteSpace(valor);

    /// <summary>
    /// Two blanks never match, so a row with an empty code cannot match an article with an empty
    /// code.
    /// </summary>
    private static bool Casan(string? a, string? b) => NoVacio(a) && NoVacio(b)
        && string.Equals(a!.Trim(), b!.Trim(), StringComparison.OrdinalIgnoreCase);

    public sealed record PrecioElegido(FilaDeTarifa Fila, NivelDePrecio Nivel)
    {
        public string Precio => Fila.Precio;
        public string Comision => Fila.Comision;

        // El descuento de línea de la fila elegida, que todavía no se aplica.
        public string DtoLineaNoAplicadoTodavia => Fila.DtoLinea;
    }
}
