using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using SolvaDor.Modules.Contabilidad.Models;
using SolvaDor.Shared.Context;
using SolvaDor.Shared.Contabilidad;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.I18n;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Contabilidad.Repositories;

// Cambiar la decisión de una factura YA CONTABILIZADA, moviendo su asiento SIN mentir.
//
//   · Se rehace el asiento a su fecha, su nº y su sección, y solo cambia lo
//     que la regla de IVA no deducible manda.
//
//   · La marca va en «ComFacturas.IvaNoDeducible».
public sealed class AccessIvaNoDeducibleRepository
{
    /// <summary>
    /// Name of the column in ComFacturas that holds the invoice's non-deductible VAT mark;
    /// TieneSitio looks for it and MarcarLaFactura writes it.
    /// </summary>
    public const string ColMarca = "IvaNoDeducible";
    private static string C(string x) => DbEngineHelper.Comillas(x);

    // Solo lo tienen las empresas a las que han pasado «Actualizar» (Permisos ▸ Empresas).
    public bool TieneSitio()
    {
        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        var t = DbEngineHelper
            .ObtenerNombresTablas(cn)
            .FirstOrDefault(n => n.Equals("ComFacturas", StringComparison.OrdinalIgnoreCase));
        // The table name is matched case-insensitively and the name actually found is used, so the
        // column lookup works whatever casing the database reports.
        return t != null && DbEngineHelper.ObtenerColumnasTabla(cn, t).ContainsKey(ColMarca);
    }

    // Por qué NO; vacío si sí.
    public static string PorQueNoSePuedeCambiar(AccessInmovilizadoRepository.FacturaDeProveedor? f)
    {
        if (f == null) return "No se encuentra la factura.";

        // Sin asiento no hay asiento que cambiar.
        if (!f.TieneAsiento)
            return "Esta factura no está contabilizada: no hay asiento que cambiar.";

        return "";
    }

    // Deduce / deja de deducir. Devuelve el IVA no deducido que corresponde a
    // la marca que deja de valer o que pasa a valer.
    public decimal Cambiar(AccessInmovilizadoRepository.FacturaDeProveedor f, bool deducir)
    {
        if (!TieneSitio())
            throw new InvalidOperationException(
                "Esta empresa todavía no tiene dónde apuntarlo: pasa «Actualizar» (Permisos > Empresas).");

        var porQue = PorQueNoSePuedeCambiar(f);
        if (porQue.Length > 0) throw new InvalidOperationException(porQue);

        // The current state comes from the stored mark, not the journal entry, so asking for the
        // state the invoice already has is refused before the entry is read.
        var noDeduce = ReglasIvaNoDeducible.NoDeduce(f.IvaNoDeducible);
        if (deducir && !noDeduce)
            throw new InvalidOperationException("Esta factura ya deduce su IVA.");
        if (!deducir && noDeduce)
            throw new InvalidOperationException("Esta factura ya está con el IVA no deducible.");

        var asientos = new AccessAsientoRepository();

        // Con el nº de asiento, la fecha y la sección exactas salen sus
        // apuntes y no los de otro.
        var fecha = f.FechaAsiento.Value.Date;
        // Date, number and section together identify the entry; leaving any one out could load
        // lines from another entry.
        var antes = asientos.ObtenerApuntes(fecha, f.Asiento, f.Seccion);
        var despues0 = antes.Select(a => new ApunteCalculado
        {
            Cuenta = a.CodCuenta, Descripcion = a.Descripcion,
            Debe = a.CantidadD, Haber = a.CantidadH
        }).ToList();

        IReadOnlyList<ApunteCalculado> despues;
        string marca;
        if (deducir)
        {
            var (lista, err) = ReglasIvaNoDeducible.Deduciendo(despues0, f.IvaNoDeducible);
            if (err.Length > 0) throw new InvalidOperationException("No se puede volver a deducir: " + err + ".");
            despues = lista;
            marca = "";
        }
        else
        {
            var (lista, marcaNueva, err) = ReglasIvaNoDeducible.SinDeducir(despues0);
            if (err.Length > 0) throw new InvalidOperationException("No se puede dejar de deducir: " + err + ".");
            despues = lista;
            marca = marcaNueva;
        }

        // La primera fila hace de cabecera para los apuntes nuevos.
        var cab = antes.Count > 0 ? antes[0] : new ApunteLinea();
        var modelo = new List<ApunteLinea>();

        // Cada fila existente se usa para un solo apunte.
        var usadas = new HashSet<ApunteLinea>();
        foreach (var d in despues)
        {
            // La fila de ese apunte, si ya existía.
            var old = antes.FirstOrDefault(o => !usadas.Contains(o)
                && string.Equals(o.CodCuenta.Trim(), d.Cuenta.Trim(), StringComparison.OrdinalIgnoreCase));
            if (old != null) usadas.Add(old);

            // Partiendo SIEMPRE de una fila completa (la suya o la cabecera),
            // para que no se pierda lo que no se cambia.
            var fila = (old ?? cab).Clone();
            fila.CodCuenta = d.Cuenta;
            fila.Descripcion = d.Descripcion;
            fila.CantidadD = d.Debe;
            fila.CantidadH = d.Haber;

            // La fila que sale de la de otra cuenta no se queda con su centro de coste.
            if (old == null)
                fila.CentroCoste = "";

            modelo.Add(fila);
        }

        // The entry is rewritten in place under the same date, number and section, so it keeps its
        // place in the journal.
        asientos.GuardarAsiento(
            new AsientoCabecera
            {
                FechaAsiento = fecha,
                Asiento = f.Asiento,
                Seccion = f.Seccion,
                Tipo = ""
            },
            modelo,
            esNuevo: false,
            fechaOriginal: fecha,
            asientoOriginal: f.Asiento,
            seccionOriginal: f.Seccion);

        // Y la factura y su ficha. El asiento ya está cambiado: si esto
        // fallara, se dice hasta dónde se ha llegado.
        try
        {
            // The invoice mark is written before the asset card, so if the asset update fails the
            // mark already matches the new entry.
            MarcarLaFactura(f, marca);
            PonerAlDiaLaFicha(f, despues);
        }
        catch (Exception ex)
        {
            // The journal entry has already been saved at this point and is not rolled back, so
            // the message says it changed and only the invoice or asset may be out of step.
            throw new InvalidOperationException(
                $"⚠ El asiento nº {f.Asiento} SÍ se ha cambiado, pero no se ha podido apuntar en la " +
                $"factura o en su ficha ({ex.Message}). Revísalo: el 303 mira la marca de la factura.");
        }

        // When deducting, the amount comes from the old mark that is being removed; when stopping,
        // it comes from the new mark.
        return deducir
            ? ReglasIvaNoDeducible.ElIvaNoDeducido(f.IvaNoDeducible)
            : ReglasIvaNoDeducible.ElIvaNoDeducido(marca);
    }

    // La política «por defecto no deducible», al crear la factura. Se llama
    // DESDE el guardado, que ya tiene el asiento hecho: si la empresa lo pide
    // y el asiento deduce IVA (472 al Debe), lo pasa a no deducible.
    // Devuelve el aviso si no se ha podido, null si no hay nada que decir.
    public static string AplicarSiLaEmpresaLoPide(string codProveedor, string nOrden,
        string seccion)
    {
        try
        {
            // Nothing is done unless the company option is on; that is the normal case, not a
            // failure.
            if (!SolvaDorRuntimeContext.Opciones.IvaSoportadoNoDeducible) return null;

            var repo = new AccessIvaNoDeducibleRepository();
            if (!repo.TieneSitio()) return null;

            var f = new AccessInmovilizadoRepository()
                .LeerFacturaDeProveedor(codProveedor, nOrden, seccion);
            if (f == null || !f.TieneAsiento
                || ReglasIvaNoDeducible.NoDeduce(f.IvaNoDeducible))
                return null;

            // The change is only attempted when the entry debits an account starting with 472;
            // otherwise there is no deducted VAT to move.
            bool refleja = new AccessAsientoRepository().ObtenerApuntes(f.FechaAsiento.Value.Date,
                    f.Asiento, f.Seccion)
                .Any(a => a.CodCuenta.Trim().StartsWith("472", StringComparison.Ordinal)
                    && a.CantidadD > 0);
            if (!refleja) return null;

            // Cambiar runs its own checks again; any exception it throws ends in the catch below
            // and becomes a warning, so saving the invoice never fails here.
            repo.Cambiar(f, deducir: false);
            return null;
        }
        catch (Exception ex)
        {
            var aviso = $"La factura de proveedor {nOrden} se ha creado DEDUCIENDO su IVA, aunque la empresa tiene marcado que por defecto no " +
                        $"es deducible: no se ha podido cambiar ({ex.Message}). Cámbiala con «IVA deducible / no deducible».";
            IncidenciaHelper.Registrar(aviso);
            return aviso;
        }
    }

    // La marca de la FACTURA.
    private static void MarcarLaFactura(AccessInmovilizadoRepository.FacturaDeProveedor f,
        string marca)
    {
        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        var tabla = DbEngineHelper.ObtenerNombresTablas(cn)
            .First(n => n.Equals("ComFacturas", StringComparison.OrdinalIgnoreCase));

        using var cmd = cn.CreateCommand();
        cmd.CommandText =
            $"UPDATE {C(tabla)} SET {C(ColMarca)} = {DbEngineHelper.Placeholder(1)} " +
            $"WHERE {C("CodProveedor")} = {DbEngineHelper.Placeholder(2)} AND {C("NOrden")} = {DbEngineHelper.Placeholder(3)} " +
            $"AND {C("Seccion")} = {DbEngineHelper.Placeholder(4)}";
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1),
            (object?)(marca.Length == 0 ? DBNull.Value : marca));
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), f.CodProveedor);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(3), f.NOrden);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(4), f.Seccion);

        // Exactly one row must change; zero or several means the key does not identify a single
        // invoice, and the error reaches Cambiar's message.
        if (cmd.ExecuteNonQuery() != 1)
            throw new InvalidOperationException("la factura no está o está repetida");
    }

    // El VALOR del bien de los activos de esta factura, según el asiento nuevo.
    private readonly AccessInmovilizadoRepository _inmovilizado = new();

    private void PonerAlDiaLaFicha(AccessInmovilizadoRepository.FacturaDeProveedor f,
        IReadOnlyList<ApunteCalculado> despues)
    {
        // Assets are linked to the invoice by order number and supplier, trimmed and without case.
        foreach (var a in _inmovilizado.ObtenerActivos().Where(a =>
                     string.Equals(a.NOrdenFactura.Trim(), f.NOrden.Trim(),
                         StringComparison.OrdinalIgnoreCase)
                     && string.Equals(a.Proveedor.Trim(), f.CodProveedor.Trim(),
                         StringComparison.OrdinalIgnoreCase)))
        {
            var valor = ReglasCompraDeInmovilizado.ElValorDelBien(despues, a.SubInmovilizado);
            // A value of zero or less is skipped, keeping the asset's current value, and an
            // unchanged value is not saved again.
            if (valor <= 0 || valor == a.ImpCompra) continue;

            a.ImpCompra = valor;

            _inmovilizado.GuardarActivo(a, false, a.CodInventario);
        }
    }
}
