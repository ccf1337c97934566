/*
 * Reads and writes the fixed-asset data of the current company database and posts the related
 * accounting entries through AccessAsientoRepository. That data is the asset cards in
 * I_Amortizacion, plus amortization groups, concepts and locations; the entries cover periodic
 * amortization, disposal, purchase, payment, and turning an already posted supplier invoice into
 * an asset purchase. Most methods open their own connection from AppSession.CrearConexionEmpresa
 * and resolve the stored table and column names ignoring letter case. They then build SQL from
 * those names plus numbered parameters. The accounting rules themselves come from
 * ReglasAmortizacion and ReglasCompraDeInmovilizado; this class gathers their inputs, acts on
 * their verdicts and persists the result. In AplicarAmortizaciones, RegistrarPago and
 * GenerarAsientoDeCompra the entry is written before the card, and a failure in the second step is
 * reported with the entry number rather than undone.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using SolvaDor.Modules.Contabilidad.Models;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Contabilidad.Repositories
{
    /// <summary>
    /// The class holds no instance fields, only constants, so every call works from the database
    /// alone and a new instance can be created wherever one is needed.
    /// </summary>
    public sealed class AccessInmovilizadoRepository
    {
        /// <summary>
        /// Every table or column name spliced into SQL text in this class passes through
        /// DbEngineHelper.Comillas here, while values always travel as numbered parameters.
        /// </summary>
        private static string C(string identificador) => DbEngineHelper.Comillas(identificador);

        // === I_Amortizacion (AmorCpt) ===

        public List<ActivoInmovilizado> ObtenerActivos()
        {
            // Returns every card of I_Amortizacion ordered by inventory code, or an empty list
            // when the company has no such table. Each field is read through the Get helpers,
            // which return "", 0, 0m or null when a column is absent or its value will not
            // convert, so a database missing some columns still loads.
            using var cn = AppSession.CrearConexionEmpresa();
            cn.Open();

            var tabla = ResolverTabla(cn, "I_Amortizacion");
            if (string.IsNullOrWhiteSpace(tabla))
                return [];

            // Column names are resolved once per call. If CodInventario is not among them,
            // ResolverCampo hands back the literal name, and the ORDER BY uses that name as
            // written.
            var campos = ObtenerCampos(cn, tabla);
            var colInventario = ResolverCampo(campos, "CodInventario");

            using var cmd = cn.CreateCommand();
            cmd.CommandText = $"SELECT * FROM {C(tabla)} ORDER BY {C(colInventario)}";
            using var rd = cmd.ExecuteReader();
            var lista = new List<ActivoInmovilizado>();
            while (rd.Read())
            {
                // Tipo is read as decimal and narrowed to float for the model. The pattern "is > 0
                // and var x ? x : null" turns the 0 that GetInt yields for a missing column, an
                // empty value or a zero into null, so such a card reads as having no purchase or
                // payment entry.
                lista.Add(new ActivoInmovilizado
                {
                    CodInventario   = GetString(rd, campos, "CodInventario"),
                    Seccion         = GetString(rd, campos, "Seccion"),
                    Documento       = GetString(rd, campos, "Documento"),
                    Proveedor       = GetString(rd, campos, "Proveedor"),
                    NumFactura      = GetString(rd, campos, "NumFactura"),
                    FechaCompra     = GetDate(rd, campos, "Fecha Compra"),
                    ImpCompra       = GetDecimal(rd, campos, "ImpCompra"),
                    Concepto        = GetString(rd, campos, "Concepto"),
                    CodGrupo        = GetString(rd, campos, "CodGrupo"),
                    FechaInicio     = GetDate(rd, campos, "FechaInicio"),
                    Meses           = GetInt(rd, campos, "Meses"),
                    Tipo            = (float)GetDecimal(rd, campos, "Tipo"),
                    FechaFin        = GetDate(rd, campos, "FechaFin"),
                    FechaUltima     = GetDate(rd, campos, "FechaUltima"),
                    ImpAmortizado   = GetDecimal(rd, campos, "ImpAmortizado"),
                    SubInmovilizado = GetString(rd, campos, "SubInmovilizado"),
                    SubDotacion     = GetString(rd, campos, "SubDotacion"),
                    SubAmortizacion = GetString(rd, campos, "SubAmortizacion"),
                    CodAlmacen      = GetString(rd, campos, "CodAlmacen"),
                    Ubicacion       = GetString(rd, campos, "Ubicacion"),
                    FechaBaja       = GetDate(rd, campos, "FechaBaja"),
                    CausaBaja       = GetString(rd, campos, "CausaBaja"),
                    ImpBaja         = GetDecimal(rd, campos, "ImpBaja"),
                    // Los asientos de compra y de pago: si esta empresa no tiene las columnas
                    // (la base es antigua y aún no se ha pasado "Actualizar"), salen como nada.
                    AsientoCompra      = GetInt(rd, campos, ColAsientoCompra) is > 0 and var ac ? ac : null,
                    FechaAsientoCompra = GetDate(rd, campos, ColFechaAsientoCompra),
                    AsientoPago        = GetInt(rd, campos, ColAsientoPago) is > 0 and var ap ? ap : null,
                    FechaAsientoPago   = GetDate(rd, campos, ColFechaAsientoPago),
                    NOrdenFactura      = GetString(rd, campos, ColNOrdenFactura)
                });
            }
            return lista;
        }

        public void GuardarActivo(ActivoInmovilizado a, bool esNuevo, string? codigoOriginal = null)
        {
            // Inserts a new card or updates an existing one. On update the row is located by
            // codigoOriginal when given, so the inventory code itself can be renamed; without it
            // the card's current code is the key. a.CodInventario must be non-null because it is
            // trimmed directly, while the other text fields default to "" (Seccion to "0").
            using var cn = AppSession.CrearConexionEmpresa();
            cn.Open();

            // Every column is resolved up front so the SQL uses the exact stored spelling,
            // including names with a space such as "Fecha Compra".
            var tabla       = ResolverTabla(cn, "I_Amortizacion");
            var campos      = ObtenerCampos(cn, tabla);
            var cInv        = ResolverCampo(campos, "CodInventario");
            var cSecc       = ResolverCampo(campos, "Seccion");
            var cDoc        = ResolverCampo(campos, "Documento");
            var cProv       = ResolverCampo(campos, "Proveedor");
            var cNum        = ResolverCampo(campos, "NumFactura");
            var cFecCompra  = ResolverCampo(campos, "Fecha Compra");
            var cImpCompra  = ResolverCampo(campos, "ImpCompra");
            var cConcepto   = ResolverCampo(campos, "Concepto");
            var cGrupo      = ResolverCampo(campos, "CodGrupo");
            var cFecIni     = ResolverCampo(campos, "FechaInicio");
            var cMeses      = ResolverCampo(campos, "Meses");
            var cTipo       = ResolverCampo(campos, "Tipo");
            var cFecFin     = ResolverCampo(campos, "FechaFin");
            var cFecUlt     = ResolverCampo(campos, "FechaUltima");
            var cImpAmort   = ResolverCampo(campos, "ImpAmortizado");
            var cSubInm     = ResolverCampo(campos, "SubInmovilizado");
            var cSubDot     = ResolverCampo(campos, "SubDotacion");
            var cSubAmort   = ResolverCampo(campos, "SubAmortizacion");
            var cAlmacen    = ResolverCampo(campos, "CodAlmacen");
            var cUbic       = ResolverCampo(campos, "Ubicacion");
            var cFecBaja    = ResolverCampo(campos, "FechaBaja");
            var cCausaBaja  = ResolverCampo(campos, "CausaBaja");
            var cImpBaja    = ResolverCampo(campos, "ImpBaja");
            // aEscribir lists the string values about to be written, with a flag saying whether
            // their column may be widened to fit. The key-like columns (inventory code, section,
            // group) are flagged false and never widened. The same list later feeds the error
            // explanation in EjecutarDiciendoQueCampoNoCabe; dates and amounts are not in it.
            List<(string Campo, string Valor, bool Texto)> aEscribir = new List<(string, string, bool)>
            {
                (cInv,        a.CodInventario.Trim(), Texto:false),
                (cSecc,       a.Seccion ?? "0",        Texto:false),
                (cGrupo,      a.CodGrupo ?? "",         Texto:false),
                (cDoc,        a.Documento ?? "",        Texto:true),
                (cProv,       a.Proveedor ?? "",        Texto:true),
                (cNum,        a.NumFactura ?? "",       Texto:true),
                (cConcepto,   a.Concepto ?? "",         Texto:true),
                (cSubInm,     a.SubInmovilizado ?? "",  Texto:true),
                (cSubDot,     a.SubDotacion ?? "",      Texto:true),
                (cSubAmort,   a.SubAmortizacion ?? "",  Texto:true),
                (cAlmacen,    a.CodAlmacen ?? "",       Texto:true),
                (cUbic,       a.Ubicacion ?? "",        Texto:true)
            };
            // CausaBaja joins the list only on update, because the INSERT below does not write
            // that column.
            if (!esNuevo) aEscribir.Add((cCausaBaja, a.CausaBaja ?? "", Texto: true));
            // Widening runs before the command is built and executed, so the write meets columns
            // already large enough for these values.
            AsegurarSitioParaLosTextos(cn, tabla, aEscribir);

            if (esNuevo)
            {
                // The insert writes 18 columns. Amortization progress (FechaUltima, ImpAmortizado)
                // and disposal data (FechaBaja, CausaBaja, ImpBaja) are not written here; the
                // update branch and DarDeBajaActivo fill them later.
                using var cmd = cn.CreateCommand();
                // Enumerable.Range(1, 18) produces placeholders 1 to 18 for the VALUES list. That
                // count has to equal both the column list and the number of parameters added
                // below.
                cmd.CommandText =
                    $"INSERT INTO {C(tabla)} ({C(cInv)}, {C(cSecc)}, {C(cDoc)}, {C(cProv)}, {C(cNum)}, " +
                    $"{C(cFecCompra)}, {C(cImpCompra)}, {C(cConcepto)}, {C(cGrupo)}, {C(cFecIni)}, {C(cMeses)}, " +
                    $"{C(cTipo)}, {C(cFecFin)}, {C(cSubInm)}, {C(cSubDot)}, {C(cSubAmort)}, {C(cAlmacen)}, {C(cUbic)}) " +
                    $"VALUES ({string.Join(", ", Enumerable.Range(1, 18).Select(DbEngineHelper.Placeholder))})";
                // Parameters are added in placeholder order, and each index must match the column
                // at the same position in the INSERT list. For example, index 6 is Fecha Compra
                // and index 10 is FechaInicio.
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1),  a.CodInventario.Trim());
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2),  a.Seccion ?? "0");
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(3),  a.Documento ?? "");
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(4),  a.Proveedor ?? "");
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(5),  a.NumFactura ?? "");
                // Dates go through AddFechaNullable, which keeps only the day and writes DBNull
                // when the model has no date.
                AddFechaNullable(cmd, DbEngineHelper.NombreParametro(6),  a.FechaCompra);
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(7),  a.ImpCompra);
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(8),  a.Concepto ?? "");
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(9),  a.CodGrupo ?? "");
                AddFechaNullable(cmd, DbEngineHelper.NombreParametro(10), a.FechaInicio);
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(11), a.Meses);
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(12), a.Tipo);
                AddFechaNullable(cmd, DbEngineHelper.NombreParametro(13), a.FechaFin);
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(14), a.SubInmovilizado ?? "");
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(15), a.SubDotacion ?? "");
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(16), a.SubAmortizacion ?? "");
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(17), a.CodAlmacen ?? "");
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(18), a.Ubicacion ?? "");
                // Runs the insert, turning a row-too-large or field-too-small failure into a
                // readable message built from aEscribir.
                EjecutarDiciendoQueCampoNoCabe(cmd, cn, tabla, aEscribir);
            }
            else
            {
                using var cmd = cn.CreateCommand();
                // The update rewrites 23 columns from the in-memory model, including amortization
                // progress and disposal data, so callers must pass a fully loaded card. Any
                // property left at its default overwrites what is stored. Placeholder 24 is the
                // key in the WHERE clause.
                cmd.CommandText =
                    $"UPDATE {C(tabla)} SET {C(cInv)}={DbEngineHelper.Placeholder(1)}, {C(cSecc)}={DbEngineHelper.Placeholder(2)}, " +
                    $"{C(cDoc)}={DbEngineHelper.Placeholder(3)}, {C(cProv)}={DbEngineHelper.Placeholder(4)}, {C(cNum)}={DbEngineHelper.Placeholder(5)}, " +
                    $"{C(cFecCompra)}={DbEngineHelper.Placeholder(6)}, {C(cImpCompra)}={DbEngineHelper.Placeholder(7)}, {C(cConcepto)}={DbEngineHelper.Placeholder(8)}, " +
                    $"{C(cGrupo)}={DbEngineHelper.Placeholder(9)}, {C(cFecIni)}={DbEngineHelper.Placeholder(10)}, {C(cMeses)}={DbEngineHelper.Placeholder(11)}, " +
                    $"{C(cTipo)}={DbEngineHelper.Placeholder(12)}, {C(cFecFin)}={DbEngineHelper.Placeholder(13)}, " +
                    $"{C(cFecUlt)}={DbEngineHelper.Placeholder(14)}, {C(cImpAmort)}={DbEngineHelper.Placeholder(15)}, " +
                    $"{C(cSubInm)}={DbEngineHelper.Placeholder(16)}, {C(cSubDot)}={DbEngineHelper.Placeholder(17)}, {C(cSubAmort)}={DbEngineHelper.Placeholder(18)}, " +
                    $"{C(cAlmacen)}={DbEngineHelper.Placeholder(19)}, {C(cUbic)}={DbEngineHelper.Placeholder(20)}, " +
                    $"{C(cFecBaja)}={DbEngineHelper.Placeholder(21)}, {C(cCausaBaja)}={DbEngineHelper.Placeholder(22)}, {C(cImpBaja)}={DbEngineHelper.Placeholder(23)} " +
                    $"WHERE {C(cInv)} = {DbEngineHelper.Placeholder(24)}";
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1),  a.CodInventario.Trim());
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2),  a.Seccion ?? "0");
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(3),  a.Documento ?? "");
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(4),  a.Proveedor ?? "");
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(5),  a.NumFactura ?? "");
                AddFechaNullable(cmd, DbEngineHelper.NombreParametro(6),  a.FechaCompra);
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(7),  a.ImpCompra);
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(8),  a.Concepto ?? "");
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(9),  a.CodGrupo ?? "");
                AddFechaNullable(cmd, DbEngineHelper.NombreParametro(10), a.FechaInicio);
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(11), a.Meses);
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(12), a.Tipo);
                AddFechaNullable(cmd, DbEngineHelper.NombreParametro(13), a.FechaFin);
                AddFechaNullable(cmd, DbEngineHelper.NombreParametro(14), a.FechaUltima);
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(15), a.ImpAmortizado);
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(16), a.SubInmovilizado ?? "");
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(17), a.SubDotacion ?? "");
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(18), a.SubAmortizacion ?? "");
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(19), a.CodAlmacen ?? "");
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(20), a.Ubicacion ?? "");
                AddFechaNullable(cmd, DbEngineHelper.NombreParametro(21), a.FechaBaja);
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(22), a.CausaBaja ?? "");
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(23), a.ImpBaja);
                // The key uses codigoOriginal when the code is being renamed. Example: a card
                // loaded as "000012" and renamed to "000099" is passed with codigoOriginal
                // "000012"; the WHERE finds the old row while placeholder 1 writes the new code.
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(24), (codigoOriginal ?? a.CodInventario).Trim());
                EjecutarDiciendoQueCampoNoCabe(cmd, cn, tabla, aEscribir);
            }
        }

        public void EliminarActivo(string codInventario)
        {
            // Deletes the card whose code equals the trimmed argument; no accounting entry linked
            // to it is touched here.
            using var cn = AppSession.CrearConexionEmpresa();
            cn.Open();

            var tabla  = ResolverTabla(cn, "I_Amortizacion");
            var campos = ObtenerCampos(cn, tabla);
            var cInv   = ResolverCampo(campos, "CodInventario");

            using var cmd = cn.CreateCommand();
            cmd.CommandText = $"DELETE FROM {C(tabla)} WHERE {C(cInv)} = {DbEngineHelper.Placeholder(1)}";
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), codInventario.Trim());
            cmd.ExecuteNonQuery();
        }

        public void DarDeBajaActivo(string codInventario, DateTime fecha, string causa, decimal importe)
        {
            // Marks a card as disposed by setting only the three disposal columns. The date is
            // reduced to its day, a null cause is stored as "", and no accounting entry is
            // produced here; GenerarAsientoBaja posts that separately.
            using var cn = AppSession.CrearConexionEmpresa();
            cn.Open();

            var tabla  = ResolverTabla(cn, "I_Amortizacion");
            var campos = ObtenerCampos(cn, tabla);
            var cInv   = ResolverCampo(campos, "CodInventario");
            var cFec   = ResolverCampo(campos, "FechaBaja");
            var cCausa = ResolverCampo(campos, "CausaBaja");
            var cImp   = ResolverCampo(campos, "ImpBaja");

            using var cmd = cn.CreateCommand();
            cmd.CommandText =
                $"UPDATE {C(tabla)} SET {C(cFec)}={DbEngineHelper.Placeholder(1)}, {C(cCausa)}={DbEngineHelper.Placeholder(2)}, " +
                $"{C(cImp)}={DbEngineHelper.Placeholder(3)} WHERE {C(cInv)} = {DbEngineHelper.Placeholder(4)}";
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), fecha.Date);
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), causa ?? "");
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(3), importe);
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(4), codInventario.Trim());
            cmd.ExecuteNonQuery();
        }

        public void AnularBajaActivo(string codInventario)
        {
            using var cn = AppSession.CrearConexionEmpresa();
            cn.Open();

            var tabla  = ResolverTabla(cn, "I_Amortizacion");
            var campos = ObtenerCampos(cn, tabla);
            var cInv   = ResolverCampo(campos, "CodInventario");
            var cFec   = ResolverCampo(campos, "FechaBaja");
            var cCausa = ResolverCampo(campos, "CausaBaja");
            var cImp   = ResolverCampo(campos, "ImpBaja");

            using var cmd = cn.CreateCommand();
            // Undoing a disposal writes fixed values straight into the SQL: a NULL date, an empty
            // cause and a zero amount. These are the same values the Get helpers return for an
            // absent column.
            cmd.CommandText =
                $"UPDATE {C(tabla)} SET {C(cFec)}=NULL, {C(cCausa)}='', {C(cImp)}=0 " +
                $"WHERE {C(cInv)} = {DbEngineHelper.Placeholder(1)}";
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), codInventario.Trim());
            cmd.ExecuteNonQuery();
        }

        public string ObtenerSiguienteCodInventario()
        {
            // Proposes the next inventory code as the highest purely numeric existing code plus
            // one, left-padded with zeros to six digits. Codes that do not parse as int are
            // ignored. Example: codes "000041", "A-3" and "7" give a maximum of 41 and the result
            // "000042"; an empty table gives "000001". A result longer than six digits is not
            // shortened.
            var activos = ObtenerActivos();
            var codigos = activos.Select(a => a.CodInventario).ToList();
            int maxNum = 0;
            foreach (var c in codigos)
            {
                // A negative code parses but never exceeds the starting maximum of 0, so it is
                // ignored as well.
                if (int.TryParse(c, out var n) && n > maxNum)
                    maxNum = n;
            }
            return (maxNum + 1).ToString().PadLeft(6, '0');
        }

        // === I_CuentasAmort (AmorGpo) ===

        public List<GrupoAmortizacion> ObtenerGrupos()
        {
            // Loads the amortization groups from I_CuentasAmort ordered by group code. The column
            // names, with their spaces and question marks, are passed exactly as stored;
            // ResolverCampo only relaxes letter case, so any other spelling difference makes that
            // value read as its default.
            using var cn = AppSession.CrearConexionEmpresa();
            cn.Open();

            var tabla = ResolverTabla(cn, "I_CuentasAmort");
            if (string.IsNullOrWhiteSpace(tabla))
                return [];

            var campos = ObtenerCampos(cn, tabla);
            var colGrupo = ResolverCampo(campos, "Grupo");

            using var cmd = cn.CreateCommand();
            cmd.CommandText = $"SELECT * FROM {C(tabla)} ORDER BY {C(colGrupo)}";
            using var rd = cmd.ExecuteReader();
            var lista = new List<GrupoAmortizacion>();
            while (rd.Read())
            {
                // The percentage column is read as an integer, so a stored fraction goes through
                // Convert.ToInt32. That rounds halves to the nearest even number: 12.5 becomes 12.
                lista.Add(new GrupoAmortizacion
                {
                    Grupo                    = GetString(rd, campos, "Grupo"),
                    Titulo                   = GetString(rd, campos, "Titulo"),
                    PorcentajeAmortizacion   = GetInt(rd, campos, "¿ Procentaje amortizacion ?"),
                    Meses                    = GetInt(rd, campos, "Meses"),
                    SubCuentaAmortizacion    = GetString(rd, campos, "Sub Cuenta Amortizacion"),
                    SubCuentaDotacion        = GetString(rd, campos, "Sub Cuenta ¿dotacion?")
                });
            }
            return lista;
        }

        public void GuardarGrupo(GrupoAmortizacion g, bool esNuevo, string? codigoOriginal = null)
        {
            // Follows the same insert-or-update pattern as GuardarActivo. The group code is the
            // key, codigoOriginal allows renaming it, and only the title and the two subaccounts
            // are flagged as text that may be widened. g.Grupo must be non-null since it is
            // trimmed.
            using var cn = AppSession.CrearConexionEmpresa();
            cn.Open();

            var tabla  = ResolverTabla(cn, "I_CuentasAmort");
            var campos = ObtenerCampos(cn, tabla);
            var cGrupo = ResolverCampo(campos, "Grupo");
            var cTit   = ResolverCampo(campos, "Titulo");
            var cPerc  = ResolverCampo(campos, "¿ Procentaje amortizacion ?");
            var cMeses = ResolverCampo(campos, "Meses");
            var cSubA  = ResolverCampo(campos, "Sub Cuenta Amortizacion");
            var cSubD  = ResolverCampo(campos, "Sub Cuenta ¿dotacion?");
            List<(string Campo, string Valor, bool Texto)> aEscribir = new List<(string, string, bool)>
            {
                (cGrupo, g.Grupo.Trim(),                    Texto:false),
                (cTit,   g.Titulo ?? "",                    Texto:true),
                (cSubA,  g.SubCuentaAmortizacion ?? "",     Texto:true),
                (cSubD,  g.SubCuentaDotacion ?? "",         Texto:true)
            };
            AsegurarSitioParaLosTextos(cn, tabla, aEscribir);

            if (esNuevo)
            {
                using var cmd = cn.CreateCommand();
                cmd.CommandText =
                    $"INSERT INTO {C(tabla)} ({C(cGrupo)}, {C(cTit)}, {C(cPerc)}, {C(cMeses)}, {C(cSubA)}, {C(cSubD)}) " +
                    $"VALUES ({DbEngineHelper.Placeholder(1)}, {DbEngineHelper.Placeholder(2)}, {DbEngineHelper.Placeholder(3)}, {DbEngineHelper.Placeholder(4)}, {DbEngineHelper.Placeholder(5)}, {DbEngineHelper.Placeholder(6)})";
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), g.Grupo.Trim());
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), g.Titulo ?? "");
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(3), g.PorcentajeAmortizacion);
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(4), g.Meses);
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(5), g.SubCuentaAmortizacion ?? "");
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(6), g.SubCuentaDotacion ?? "");
                EjecutarDiciendoQueCampoNoCabe(cmd, cn, tabla, aEscribir);
            }
            else
            {
                using var cmd = cn.CreateCommand();
                cmd.CommandText =
                    $"UPDATE {C(tabla)} SET {C(cGrupo)}={DbEngineHelper.Placeholder(1)}, {C(cTit)}={DbEngineHelper.Placeholder(2)}, " +
                    $"{C(cPerc)}={DbEngineHelper.Placeholder(3)}, {C(cMeses)}={DbEngineHelper.Placeholder(4)}, " +
                    $"{C(cSubA)}={DbEngineHelper.Placeholder(5)}, {C(cSubD)}={DbEngineHelper.Placeholder(6)} " +
                    $"WHERE {C(cGrupo)} = {DbEngineHelper.Placeholder(7)}";
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), g.Grupo.Trim());
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), g.Titulo ?? "");
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(3), g.PorcentajeAmortizacion);
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(4), g.Meses);
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(5), g.SubCuentaAmortizacion ?? "");
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(6), g.SubCuentaDotacion ?? "");
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(7), (codigoOriginal ?? g.Grupo).Trim());
                EjecutarDiciendoQueCampoNoCabe(cmd, cn, tabla, aEscribir);
            }
        }

        public void EliminarGrupo(string grupo)
        {
            // Removes the group by its trimmed code; cards that still name this group in CodGrupo
            // are left as they are.
            using var cn = AppSession.CrearConexionEmpresa();
            cn.Open();

            var tabla  = ResolverTabla(cn, "I_CuentasAmort");
            var campos = ObtenerCampos(cn, tabla);
            var cGrupo = ResolverCampo(campos, "Grupo");

            using var cmd = cn.CreateCommand();
            cmd.CommandText = $"DELETE FROM {C(tabla)} WHERE {C(cGrupo)} = {DbEngineHelper.Placeholder(1)}";
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), grupo.Trim());
            cmd.ExecuteNonQuery();
        }

        // === I_ConcepAmort ===

        public List<ConceptoAmortizacion> ObtenerConceptosAmort()
        {
            using var cn = AppSession.CrearConexionEmpresa();
            cn.Open();

            var tabla = ResolverTabla(cn, "I_ConcepAmort");
            if (string.IsNullOrWhiteSpace(tabla))
                return [];

            var campos = ObtenerCampos(cn, tabla);
            var colTipo = ResolverCampo(campos, "Tipo (G/N/B)");

            using var cmd = cn.CreateCommand();
            // Concepts are ordered by the Tipo column only; within one type the order is whatever
            // the engine returns.
            cmd.CommandText = $"SELECT * FROM {C(tabla)} ORDER BY {C(colTipo)}";
            using var rd = cmd.ExecuteReader();
            var lista = new List<ConceptoAmortizacion>();
            while (rd.Read())
            {
                lista.Add(new ConceptoAmortizacion
                {
                    Tipo          = GetString(rd, campos, "Tipo (G/N/B)"),
                    Concepto      = GetString(rd, campos, "Concepto"),
                    TextoConcepto = GetString(rd, campos, "Texto Concepto")
                });
            }
            return lista;
        }

        public void GuardarConceptoAmort(ConceptoAmortizacion c, bool esNuevo, string? tipoOriginal = null, string? conceptoOriginal = null)
        {
            // Concepts are keyed by the pair Tipo and Concepto, so each original is accepted
            // separately for renaming, and each missing original falls back to the new value.
            // Example: editing only the text leaves both originals null, and the WHERE matches the
            // current pair. Tipo and Concepto must be non-null because they are trimmed.
            using var cn = AppSession.CrearConexionEmpresa();
            cn.Open();

            var tabla  = ResolverTabla(cn, "I_ConcepAmort");
            var campos = ObtenerCampos(cn, tabla);
            var cTipo  = ResolverCampo(campos, "Tipo (G/N/B)");
            var cConc  = ResolverCampo(campos, "Concepto");
            var cTxt   = ResolverCampo(campos, "Texto Concepto");
            List<(string Campo, string Valor, bool Texto)> aEscribir = new List<(string, string, bool)>
            {
                (cTipo, c.Tipo.Trim(),  Texto:false),
                (cConc, c.Concepto.Trim(),  Texto:false),
                (cTxt,  c.TextoConcepto ?? "", Texto:true)
            };
            AsegurarSitioParaLosTextos(cn, tabla, aEscribir);

            if (esNuevo)
            {
                using var cmd = cn.CreateCommand();
                cmd.CommandText =
                    $"INSERT INTO {C(tabla)} ({C(cTipo)}, {C(cConc)}, {C(cTxt)}) " +
                    $"VALUES ({DbEngineHelper.Placeholder(1)}, {DbEngineHelper.Placeholder(2)}, {DbEngineHelper.Placeholder(3)})";
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), c.Tipo.Trim());
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), c.Concepto.Trim());
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(3), c.TextoConcepto ?? "");
                EjecutarDiciendoQueCampoNoCabe(cmd, cn, tabla, aEscribir);
            }
            else
            {
                using var cmd = cn.CreateCommand();
                cmd.CommandText =
                    $"UPDATE {C(tabla)} SET {C(cTipo)}={DbEngineHelper.Placeholder(1)}, {C(cConc)}={DbEngineHelper.Placeholder(2)}, {C(cTxt)}={DbEngineHelper.Placeholder(3)} " +
                    $"WHERE {C(cTipo)} = {DbEngineHelper.Placeholder(4)} AND {C(cConc)} = {DbEngineHelper.Placeholder(5)}";
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), c.Tipo.Trim());
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), c.Concepto.Trim());
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(3), c.TextoConcepto ?? "");
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(4), (tipoOriginal ?? c.Tipo).Trim());
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(5), (conceptoOriginal ?? c.Concepto).Trim());
                EjecutarDiciendoQueCampoNoCabe(cmd, cn, tabla, aEscribir);
            }
        }

        public void EliminarConceptoAmort(string tipo, string concepto)
        {
            using var cn = AppSession.CrearConexionEmpresa();
            cn.Open();

            var tabla  = ResolverTabla(cn, "I_ConcepAmort");
            var campos = ObtenerCampos(cn, tabla);
            var cTipo  = ResolverCampo(campos, "Tipo (G/N/B)");
            var cConc  = ResolverCampo(campos, "Concepto");

            using var cmd = cn.CreateCommand();
            cmd.CommandText =
                $"DELETE FROM {C(tabla)} WHERE {C(cTipo)} = {DbEngineHelper.Placeholder(1)} AND {C(cConc)} = {DbEngineHelper.Placeholder(2)}";
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), tipo.Trim());
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), concepto.Trim());
            cmd.ExecuteNonQuery();
        }

        // === I_Ubicaciones ===

        public List<UbicacionInmovilizado> ObtenerUbicaciones()
        {
            using var cn = AppSession.CrearConexionEmpresa();
            cn.Open();

            var tabla = ResolverTabla(cn, "I_Ubicaciones");
            if (string.IsNullOrWhiteSpace(tabla))
                return [];

            var campos = ObtenerCampos(cn, tabla);
            var cUbic  = ResolverCampo(campos, "Ubicacion");

            using var cmd = cn.CreateCommand();
            cmd.CommandText = $"SELECT * FROM {C(tabla)} ORDER BY {C(cUbic)}";
            using var rd = cmd.ExecuteReader();
            var lista = new List<UbicacionInmovilizado>();
            while (rd.Read())
            {
                lista.Add(new UbicacionInmovilizado
                {
                    Ubicacion = GetString(rd, campos, "Ubicacion"),
                    Direccion = GetString(rd, campos, "Direccion"),
                    Situacion = GetString(rd, campos, "Situacion")
                });
            }
            return lista;
        }

        public void GuardarUbicacion(UbicacionInmovilizado u, bool esNuevo, string? codigoOriginal = null)
        {
            // Locations are keyed by their Ubicacion code; codigoOriginal lets that code change on
            // update, and Direccion and Situacion are the widenable text columns.
            using var cn = AppSession.CrearConexionEmpresa();
            cn.Open();

            var tabla  = ResolverTabla(cn, "I_Ubicaciones");
            var campos = ObtenerCampos(cn, tabla);
            var cUbic  = ResolverCampo(campos, "Ubicacion");
            var cDir   = ResolverCampo(campos, "Direccion");
            var cSit   = ResolverCampo(campos, "Situacion");
            List<(string Campo, string Valor, bool Texto)> aEscribir = new List<(string, string, bool)>
            {
                (cUbic, u.Ubicacion.Trim(),  Texto:false),
                (cDir,  u.Direccion ?? "",   Texto:true),
                (cSit,  u.Situacion ?? "",   Texto:true)
            };
            AsegurarSitioParaLosTextos(cn, tabla, aEscribir);

            if (esNuevo)
            {
                using var cmd = cn.CreateCommand();
                cmd.CommandText =
                    $"INSERT INTO {C(tabla)} ({C(cUbic)}, {C(cDir)}, {C(cSit)}) " +
                    $"VALUES ({DbEngineHelper.Placeholder(1)}, {DbEngineHelper.Placeholder(2)}, {DbEngineHelper.Placeholder(3)})";
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), u.Ubicacion.Trim());
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), u.Direccion ?? "");
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(3), u.Situacion ?? "");
                EjecutarDiciendoQueCampoNoCabe(cmd, cn, tabla, aEscribir);
            }
            else
            {
                using var cmd = cn.CreateCommand();
                cmd.CommandText =
                    $"UPDATE {C(tabla)} SET {C(cUbic)}={DbEngineHelper.Placeholder(1)}, {C(cDir)}={DbEngineHelper.Placeholder(2)}, {C(cSit)}={DbEngineHelper.Placeholder(3)} " +
                    $"WHERE {C(cUbic)} = {DbEngineHelper.Placeholder(4)}";
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), u.Ubicacion.Trim());
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), u.Direccion ?? "");
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(3), u.Situacion ?? "");
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(4), (codigoOriginal ?? u.Ubicacion).Trim());
                EjecutarDiciendoQueCampoNoCabe(cmd, cn, tabla, aEscribir);
            }
        }

        public void EliminarUbicacion(string codigo)
        {
            using var cn = AppSession.CrearConexionEmpresa();
            cn.Open();

            var tabla  = ResolverTabla(cn, "I_Ubicaciones");
            var campos = ObtenerCampos(cn, tabla);
            var cUbic  = ResolverCampo(campos, "Ubicacion");

            using var cmd = cn.CreateCommand();
            cmd.CommandText = $"DELETE FROM {C(tabla)} WHERE {C(cUbic)} = {DbEngineHelper.Placeholder(1)}";
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), codigo.Trim());
            cmd.ExecuteNonQuery();
        }

        // === AMORTIZAR ===

        /// <summary>
        /// Calcula la amortización de cada activo hasta la fecha dada.
        /// Método: lineal (ImpCompra / Meses) * meses_transcurridos
        /// </summary>
        public List<(ActivoInmovilizado Activo, decimal Dotacion, decimal NuevaAmortizacionAcumulada)>
            CalcularAmortizaciones(DateTime hasta, string? seccionDesde, string? seccionHasta)
        {
            // Nothing is written here. For each card that qualifies, the result gives the amount
            // still to post up to hasta and the accumulated total after posting, for
            // AplicarAmortizaciones to apply.
            var resultado = new List<(ActivoInmovilizado, decimal, decimal)>();
            var activos = ObtenerActivos();
            foreach (var a in activos)
            {
                // Solo activos no dados de baja y con fecha de inicio
                if (a.EstaDeBaja) continue;
                // A card needs a start date, a positive term and a positive cost. The positive
                // term also keeps the division below away from zero.
                if (!(a.FechaInicio.HasValue && a.Meses > 0 && a.ImpCompra > 0)) continue;
                // Section bounds are compared as strings ignoring case, and a blank bound means no
                // limit on that side. Being textual, "10" sorts before "9".
                if (!string.IsNullOrWhiteSpace(seccionDesde) && string.Compare(a.Seccion, seccionDesde, StringComparison.OrdinalIgnoreCase) < 0) continue;
                if (!string.IsNullOrWhiteSpace(seccionHasta) && string.Compare(a.Seccion, seccionHasta, StringComparison.OrdinalIgnoreCase) > 0) continue;

                decimal cuotaMensual = a.ImpCompra / a.Meses;
                // Months are counted by calendar month, inclusive at both ends, ignoring the day.
                // A start in March and hasta in December of the same year gives 0*12 + 12 - 3 + 1
                // = 10 months. A hasta before the start gives a negative count, which is clamped
                // to 0 on the next line.
                int mesesTranscurridos = ((hasta.Year - a.FechaInicio!.Value.Year) * 12) + hasta.Month - a.FechaInicio.Value.Month + 1;
                mesesTranscurridos = Math.Max(0, Math.Min(mesesTranscurridos, a.Meses));
                // Example: a cost of 1200 over 24 months gives 50 a month. After 10 months the
                // accumulated total is 500, and with 300 already amortized the dotación is 200.
                // The cap at ImpCompra stops the total from passing the cost when the monthly
                // quota is rounded.
                decimal amorAcumulada = Math.Min(cuotaMensual * mesesTranscurridos, a.ImpCompra);
                decimal dotacion = amorAcumulada - a.ImpAmortizado;
                // A card already amortized up to or beyond the computed total produces no line.
                if (dotacion <= 0) continue;
                resultado.Add((a, dotacion, amorAcumulada));
            }
            return resultado;
        }

        public ResultadoAplicarAmortizaciones AplicarAmortizaciones(List<(ActivoInmovilizado, decimal Dotacion, decimal AmorAcumulada)> calculo,
            DateTime fechaCalculo, string seccionAsiento)
        {
            // Cada activo entra entero o no entra: si le falta algo o no sale su asiento, se
            // deja con el motivo y se sigue con el siguiente.
            ResultadoAplicarAmortizaciones ra = new ResultadoAplicarAmortizaciones();
            // Applies a list from CalcularAmortizaciones one asset at a time: validate, post the
            // entry, then save the new accumulated amount and FechaUltima on the card. A null list
            // returns an empty result.
            if (calculo is null) return ra;

            foreach ((var activo, decimal dotacion, decimal amorAcumulada) in calculo)
            {
                // ReglasAmortizacion decides what the card still lacks for this dotación. A
                // non-empty list leaves the card untouched and records its reasons in Dejados.
                IReadOnlyList<string> falta = SolvaDor.Shared.Contabilidad.ReglasAmortizacion.LoQueFaltaParaAsentarLaDotacion(DatosDe(activo), dotacion);
                if (falta.Count > 0)
                {
                    ra.Dejados.Add((activo.CodInventario, activo.Concepto, falta));
                    continue;
                }

                int asiento;
                try
                {
                    // A null from GenerarAsientoAmortizacion, meaning no lines, is turned into an
                    // exception so that it and any thrown error end up in the same kind of Dejados
                    // entry.
                    int? generado = GenerarAsientoAmortizacion(activo, dotacion, fechaCalculo, seccionAsiento);
                    if (!generado.HasValue) throw new InvalidOperationException("no se ha podido crear el asiento");
                    asiento = generado.Value;
                }
                catch (Exception ex)
                {
                    ra.Dejados.Add((activo.CodInventario, activo.Concepto,
                        new[] { $"no se ha podido generar el asiento: {ex.Message}" }));
                    continue;
                }
                // El asiento ya está escrito, así que desde aquí ya no puede "dejarse" nada: si
                // el activo se guarda mal, se corta la campaña entera y se dice claro cuál ha
                // quedado mal, en lugar de seguir escribiendo sobre un estado roto.
                try
                {
                    // The card object from the caller's list is changed in place before saving.
                    // The new accumulated amount replaces ImpAmortizado rather than adding to it,
                    // and the update branch of GuardarActivo is used with the card's own code as
                    // key.
                    activo.ImpAmortizado = amorAcumulada;
                    activo.FechaUltima = fechaCalculo;
                    GuardarActivo(activo, false, activo.CodInventario);
                }
                catch (Exception ex)
                {
                    // The stop flag and message name the entry number of the card that could not
                    // be saved. Cards already in Aplicados keep their entries and updates, and
                    // later cards are not processed.
                    ra.SeHaParado = true;
                    ra.PorQueSeHaParado =
                        $"⚠ ATENCIÓN: el asiento nº {asiento} del activo {activo.CodInventario} SÍ se ha generado, pero no se ha podido actualizar el activo " +
                        $"({ex.Message}). Ese activo y su asiento están descuadrados y hay que repasarlos a mano. Se ha parado aquí para no dejar más casos como este.";
                    return ra;
                }
                ra.Aplicados.Add((activo.CodInventario, dotacion, asiento));
            }
            return ra;
        }

        public ResultadoDeshacerAmortizaciones DeshacerAmortizaciones(DateTime fecha)
        {
            // Undoes the amortization run dated fecha. It finds the cards whose FechaUltima is
            // that day, deletes their entries from that day, and restores their amount and
            // previous date as computed by ReglasAmortizacion.ComoQuedaAlDeshacer. The closed-year
            // check runs first, so nothing changes when the date falls inside a closed year.
            var rd = new ResultadoDeshacerAmortizaciones();
            // Antes de tocar nada: si la fecha cae en un ejercicio cerrado, no se deshace.
            string? ejercicioCerrado = new AccessAsientoRepository().EjercicioCerradoDe(fecha);
            // The message comes from LanguageService under its key, with a Spanish fallback; {0}
            // receives the value returned by EjercicioCerradoDe and {1} the requested date.
            if (ejercicioCerrado is not null)
                throw new System.InvalidOperationException(string.Format(
                    SolvaDor.Shared.I18n.LanguageService.T("Ejercicios.Cerrado.RechazoManual",
                        "El ejercicio {0} está cerrado y el {1:dd/MM/yyyy} cae dentro. Para tocarlo hay que anular antes su cierre en Contabilidad → Ejercicio."),
                    ejercicioCerrado, fecha));

            // Las cuentas de dotación y de amortización de cada activo no dan dónde están
            // los asientos de esa fecha: hay que leer todos los que ahí hubiera.
            var asientos = new List<(string desc, string cuenta, DateTime fecha, int num, string seccion, decimal cantidadH)>();
            // This reading connection is disposed at the end of its block, before ObtenerActivos
            // and the deletions below open their own.
            using (var cn = AppSession.CrearConexionEmpresa())
            {
                cn.Open();
                var tabla  = ResolverTabla(cn, "Apuntes");
                var campos = ObtenerCampos(cn, tabla);
                using var cmd = cn.CreateCommand();
                // Each column name is resolved from the Apuntes schema. The LIKE parameter selects
                // every entry line whose description starts with "Amortización ", across all dates
                // and sections, so the filtering per card happens in memory.
                cmd.CommandText =
                    $"SELECT {C(ResolverCampo(campos, "Descripcion"))}, {C(ResolverCampo(campos, "CodCuenta"))}, " +
                    $"{C(ResolverCampo(campos, "FechaAsiento"))}, {C(ResolverCampo(campos, "Asiento"))}, " +
                    $"{C(ResolverCampo(campos, "Seccion"))}, {C(ResolverCampo(campos, "CantidadH"))} " +
                    $"FROM {C(tabla)} WHERE {C(ResolverCampo(campos, "Descripcion"))} LIKE {DbEngineHelper.Placeholder(1)}";
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), "Amortización %");
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    // Values are taken by position in the SELECT order: description, account,
                    // date, entry number, section and credit amount. The account and section are
                    // trimmed, and a NULL credit amount is read as 0, so that line cannot pass the
                    // credit test later.
                    asientos.Add((Convert.ToString(reader.GetValue(0), System.Globalization.CultureInfo.InvariantCulture) ?? "",
                                  (Convert.ToString(reader.GetValue(1), System.Globalization.CultureInfo.InvariantCulture) ?? "").Trim(),
                                  Convert.ToDateTime(reader.GetValue(2), System.Globalization.CultureInfo.InvariantCulture),
                                  Convert.ToInt32(reader.GetValue(3), System.Globalization.CultureInfo.InvariantCulture),
                                  (Convert.ToString(reader.GetValue(4), System.Globalization.CultureInfo.InvariantCulture) ?? "0").Trim(),
                                  reader.IsDBNull(5) ? 0m : Convert.ToDecimal(reader.GetValue(5), System.Globalization.CultureInfo.InvariantCulture)));
                }
            }

            // Solo se deshacen los activos cuya última amortización cae en esa fecha.
            foreach (var activo in ObtenerActivos()
                .Where(a => a.FechaUltima?.Date == fecha.Date))
            {
                // Sus apuntes son los que llevan su referencia ("Amortización N - ...") en su
                // cuenta de amortización acumulada, por el haber.
                string prefijo = "Amortización " + activo.CodInventario + " - ";
                // A line belongs to the card when its description starts with the card's exact
                // prefix (ordinal comparison), it sits on the card's SubAmortizacion account, and
                // it is a credit. The trailing " - " keeps card 12 from taking card 123's lines,
                // because "Amortización 12 - " is not a prefix of "Amortización 123 - ".
                var suyos = asientos.Where(d =>
                    d.desc.StartsWith(prefijo, StringComparison.Ordinal) &&
                    string.Equals(d.cuenta, activo.SubAmortizacion.Trim(), StringComparison.OrdinalIgnoreCase) &&
                    d.cantidadH > 0m).ToList();

                (decimal importe, DateTime? ultima, decimal restado)? nuevo =
                    SolvaDor.Shared.Contabilidad.ReglasAmortizacion.ComoQuedaAlDeshacer(activo.ImpAmortizado, activo.FechaUltima, fecha,
                        suyos.Select(d => (d.fecha, d.cantidadH)).ToList());
                // ComoQuedaAlDeshacer receives the card's current amount and date plus all its
                // matching lines from any date. A null result means no previous state can be
                // rebuilt, so the card is only listed in NoSePuede and none of its entries is
                // deleted.
                if (nuevo is null) { rd.NoSePuede.Add($"{activo.CodInventario} ({activo.Concepto})"); continue; }

                // Only the lines dated on fecha are removed, with one EliminarAsiento call per
                // matching line, each identified by date, number and section.
                foreach (var d in suyos.Where(d => d.fecha.Date == fecha.Date))
                    new AccessAsientoRepository().EliminarAsiento(new AsientoCabecera { FechaAsiento = d.fecha, Asiento = d.num, Seccion = d.seccion });

                // The card is saved only after its entries of that day are gone, and the amount
                // returned as restado is reported in Deshechos.
                activo.ImpAmortizado = nuevo.Value.importe;
                activo.FechaUltima = nuevo.Value.ultima;
                GuardarActivo(activo, false, activo.CodInventario);
                rd.Deshechos.Add((activo.CodInventario, nuevo.Value.restado));
            }
            return rd;
        }

        // === AMORTIZAR, líneas del asiento: ver SolvaDor.Shared.Contabilidad.ReglasAmortizacion ===

        internal static SolvaDor.Shared.Contabilidad.DatosDelActivo DatosDe(ActivoInmovilizado a) => new()
        {
            CodInventario   = a.CodInventario,
            Concepto        = a.Concepto,
            ImpCompra       = a.ImpCompra,
            ImpAmortizado   = a.ImpAmortizado,
            ImpBaja         = a.ImpBaja,
            SubInmovilizado = a.SubInmovilizado,
            SubDotacion     = a.SubDotacion,
            SubAmortizacion = a.SubAmortizacion
        };

        // === ASIENTO CONTABLE AL DAR DE BAJA ===

        public ResultadoAsientoBaja GenerarAsientoBaja(ActivoInmovilizado activo,
            string cuentaDelCobro, string cuentaDePerdidasOBeneficios, DateTime fecha, string seccion)
        {
            // Posts the disposal entry without changing the card. It checks what is missing for
            // the two given accounts, builds the lines and requires them to balance, then takes
            // the next number in seccion and saves the entry with Tipo "B". Each refusal returns
            // ResultadoAsientoBaja.No with its reasons instead of throwing.
            var datos = DatosDe(activo);
            IReadOnlyList<string> falta = SolvaDor.Shared.Contabilidad.ReglasAmortizacion.LoQueFaltaParaAsentarLaBaja(datos, cuentaDelCobro, cuentaDePerdidasOBeneficios);
            if (falta.Count > 0) return ResultadoAsientoBaja.No(falta);

            var lineas = SolvaDor.Shared.Contabilidad.ReglasAmortizacion.ApuntesDeLaBaja(datos, cuentaDelCobro, cuentaDePerdidasOBeneficios);
            if (lineas.Count == 0) return ResultadoAsientoBaja.No(new[] { "no se han podido componer las líneas del asiento de baja." });
            if (!SolvaDor.Shared.Contabilidad.ReglasAmortizacion.Cuadra(lineas, out _, out _))
                return ResultadoAsientoBaja.No(new[] { SolvaDor.Shared.Contabilidad.ReglasAmortizacion.ExplicarDescuadre(lineas) });

            var repo = new AccessAsientoRepository();
            // The number comes from the section's sequence in AccessAsientoRepository and is
            // returned in the result together with the count of lines written.
            int numero = repo.ObtenerSiguienteNumeroAsiento(seccion);
            var cab = new AsientoCabecera { FechaAsiento = fecha, Asiento = numero, Seccion = seccion, Tipo = "B" };
            repo.GuardarAsiento(cab, ALineas(lineas), true, null, null, null);
            return ResultadoAsientoBaja.Si(numero, lineas.Count);
        }

        /// <summary>El asiento de la dotación de un periodo; null si no salen líneas.</summary>
        public int? GenerarAsientoAmortizacion(ActivoInmovilizado activo, decimal dotacionPeriodo, DateTime fecha, string seccion)
        {
            // An unbalanced set of lines throws with ExplicarDescuadre's text, while no lines at
            // all returns null; AplicarAmortizaciones turns both cases into a Dejados entry. The
            // entry gets an empty Tipo.
            var lineas = SolvaDor.Shared.Contabilidad.ReglasAmortizacion.ApuntesDeLaDotacion(DatosDe(activo), dotacionPeriodo);
            if (lineas.Count == 0) return null;
            if (!SolvaDor.Shared.Contabilidad.ReglasAmortizacion.Cuadra(lineas, out _, out _))
                throw new InvalidOperationException(SolvaDor.Shared.Contabilidad.ReglasAmortizacion.ExplicarDescuadre(lineas));

            var repo = new AccessAsientoRepository();
            int numero = repo.ObtenerSiguienteNumeroAsiento(seccion);
            var cab = new AsientoCabecera { FechaAsiento = fecha, Asiento = numero, Seccion = seccion, Tipo = "" };
            repo.GuardarAsiento(cab, ALineas(lineas), true, null, null, null);
            return numero;
        }

        /// <summary>
        /// Arregla el asiento de compra cuando se ha corregido la ficha después de contabilizarla.
        /// Si cambia la sección, se borra el viejo y se genera uno nuevo en la nueva; si no, se
        /// reescribe el mismo número con lo que ahora dice la ficha.
        /// </summary>
        public int RehacerAsientoDeCompra(ActivoInmovilizado antes, ActivoInmovilizado ahora, string nombreProveedor)
        {
            // Ficha sin asiento todavía: se genera ahora.
            if (!antes.TieneAsientoDeCompra) return GenerarAsientoDeCompra(ahora, nombreProveedor);
            // A blank section counts as "0" on both sides, so a card moving from blank to "0" is
            // treated as staying in the same section and keeps its entry.
            string seccionAntes = (string.IsNullOrWhiteSpace(antes.Seccion) ? "0" : antes.Seccion.Trim());
            string seccionAhora = (string.IsNullOrWhiteSpace(ahora.Seccion) ? "0" : ahora.Seccion.Trim());
            if (!string.Equals(seccionAntes, seccionAhora, StringComparison.Ordinal))
            {
                // On a section change the old entry is deleted and the entry columns on the card's
                // row are cleared. ahora's two fields are cleared as well, because
                // GenerarAsientoDeCompra refuses a card for which TieneAsientoDeCompra holds.
                BorrarAsientoDeCompra(antes);
                ahora.AsientoCompra = null; ahora.FechaAsientoCompra = null;
                return GenerarAsientoDeCompra(ahora, nombreProveedor);
            }

            // In the same section, the 523 is ensured (created if needed), the purchase is rebuilt
            // from ahora and validated, and its lines are computed. Each of these steps throws on
            // a gap before anything is written.
            string cuenta523 = AsegurarLa523(nombreProveedor);
            var compra = LaCompraDe(ahora, cuenta523, nombreProveedor);
            var lineas = LasLineasDeLaCompra(compra);
            DateTime fecha = compra.FechaCompra!.Value.Date;
            int numero = antes.AsientoCompra!.Value;

            // Se conserva el número: se reescribe el asiento que había con lo que dice la ficha.
            new AccessAsientoRepository().GuardarAsiento(new AsientoCabecera { FechaAsiento = fecha, Asiento = numero, Seccion = seccionAhora, Tipo = "" },
                lineas, false, antes.FechaAsientoCompra!.Value.Date, numero, seccionAntes);

            // The old date, number and section were passed as the key of the entry to replace,
            // while the header carries the new purchase date. The card's columns are rewritten
            // because that date may have changed.
            ApuntarAsiento(ahora.CodInventario, ColAsientoCompra, ColFechaAsientoCompra, numero, fecha);
            return numero;
        }

        public void BorrarAsientoDeCompra(ActivoInmovilizado activo)
        {
            // Does nothing for a card without a purchase entry. The entry is deleted first;
            // clearing the two columns afterwards is attempted, and any failure there is
            // swallowed, so the method returns normally once the entry is gone.
            if (!activo.TieneAsientoDeCompra) return;
            string seccion = string.IsNullOrWhiteSpace(activo.Seccion) ? "0" : activo.Seccion.Trim();
            // La misma regla de siempre para borrar un apunte: la fecha, el número y la sección.
            new AccessAsientoRepository().EliminarAsiento(new AsientoCabecera { FechaAsiento = activo.FechaAsientoCompra!.Value.Date, Asiento = activo.AsientoCompra!.Value, Seccion = seccion });
            try { ApuntarAsiento(activo.CodInventario, ColAsientoCompra, ColFechaAsientoCompra, null, null); } catch { }
        }

        private static SolvaDor.Shared.Contabilidad.CompraDeInmovilizado LaCompraDe(ActivoInmovilizado a, string cuenta523, string nombreProveedor)
        {
            // Maps the card onto a CompraDeInmovilizado with the given 523 and supplier name, then
            // asks ReglasCompraDeInmovilizado.LoQueFalta for gaps. Any gap throws, with all gaps
            // joined by commas in the message.
            var compra = new SolvaDor.Shared.Contabilidad.CompraDeInmovilizado
            {
                CuentaDelBien     = a.SubInmovilizado,
                CuentaDelProveedor = cuenta523,
                CodProveedor      = a.Proveedor,
                NombreProveedor   = nombreProveedor,
                NumFactura        = a.NumFactura,
                Descripcion       = a.Concepto,
                FechaCompra       = a.FechaCompra,
                Importe           = a.ImpCompra,
                Seccion           = a.Seccion
            };
            var falta = SolvaDor.Shared.Contabilidad.ReglasCompraDeInmovilizado.LoQueFalta(compra);
            if (falta.Count > 0) throw new InvalidOperationException($"No se puede hacer el asiento de compra: falta {string.Join(", ", falta)}.");
            return compra;
        }

        private static List<ApunteLinea> LasLineasDeLaCompra(SolvaDor.Shared.Contabilidad.CompraDeInmovilizado compra)
        {
            // An empty set of lines is treated like an unbalanced one: both throw with
            // ExplicarDescuadre's text.
            var calculadas = SolvaDor.Shared.Contabilidad.ReglasCompraDeInmovilizado.LosApuntes(compra);
            if (calculadas.Count == 0 || !SolvaDor.Shared.Contabilidad.ReglasAmortizacion.Cuadra(calculadas, out _, out _))
                throw new InvalidOperationException(SolvaDor.Shared.Contabilidad.ReglasAmortizacion.ExplicarDescuadre(calculadas));
            return ALineas(calculadas);
        }

        /// <summary>
        /// La 523 de un proveedor de inmovilizado, y la crea si todavía no existe.
        /// </summary>
        private string AsegurarLa523(string nombreProveedor)
        {
            // Looks up the 523 subaccount whose title matches the supplier through La523QueToca.
            // When none matches, it saves the proposed free code with the title from
            // ElTituloDeLaSubcuenta and DebeHaber "H". A blank name throws because the lookup
            // works by name.
            if (string.IsNullOrWhiteSpace(nombreProveedor))
                throw new InvalidOperationException("No se sabe cómo se llama el proveedor, así que no se puede buscar ni crear su 523.");
            var repoSub = new AccessAsientoRepository();
            var (cuenta523, esNueva) = La523QueToca(nombreProveedor);
            if (esNueva)
                repoSub.GuardarSubCuenta(new SubCuentaContable
                {
                    CodCuenta  = cuenta523,
                    Titulo     = SolvaDor.Shared.Contabilidad.ReglasCompraDeInmovilizado.ElTituloDeLaSubcuenta(nombreProveedor),
                    DebeHaber  = "H"
                }, true, null);
            return cuenta523;
        }

        // Anota el asiento en la ficha del activo sin pasar por GuardarActivo, para no
        // reescribir el resto de la ficha.
        private static void ApuntarAsiento(string codInventario, string colNumero, string colFecha, int? numero, DateTime? fecha)
        {
            // Writes an entry number and date straight into a card row. Null for both clears the
            // columns with DBNull. The column names are used as given rather than resolved, so
            // callers pass the Col constants. Exactly one row must be updated; zero or several
            // throw.
            using var cn = AppSession.CrearConexionEmpresa();
            cn.Open();
            string tabla = ResolverTabla(cn, "I_Amortizacion");
            string cInv  = ResolverCampo(ObtenerCampos(cn, tabla), "CodInventario");
            using var cmd = cn.CreateCommand();
            cmd.CommandText = $"UPDATE {C(tabla)} SET {C(colNumero)} = {DbEngineHelper.Placeholder(1)}, {C(colFecha)} = {DbEngineHelper.Placeholder(2)} " +
                              $"WHERE {C(cInv)} = {DbEngineHelper.Placeholder(3)}";
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), numero.HasValue ? (object)numero.Value : DBNull.Value);
            AddFechaNullable(cmd, DbEngineHelper.NombreParametro(2), fecha);
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(3), (codInventario ?? "").Trim());
            if (cmd.ExecuteNonQuery() != 1) throw new InvalidOperationException($"la ficha {codInventario} no está o está repetida");
        }

        private static List<ApunteLinea> ALineas(IReadOnlyList<SolvaDor.Shared.Contabilidad.ApunteCalculado> calculadas)
        {
            // Converts computed lines to ApunteLinea with currency "EUR" and an exchange rate of
            // 1, keeping their order.
            var res = new List<ApunteLinea>();
            foreach (var c in calculadas)
                res.Add(new ApunteLinea { CodCuenta = c.Cuenta, Descripcion = c.Descripcion, CantidadD = c.Debe, CantidadH = c.Haber, Divisa = "EUR", Cambio = 1 });
            return res;
        }

        // === Utilidades privadas ===

        private static HashSet<string> ObtenerNombresTablas(DbConnection cn)
            => new(DbEngineHelper.ObtenerNombresTablas(cn), StringComparer.OrdinalIgnoreCase);

        private static string ResolverTabla(DbConnection cn, string tableName)
        {
            // The set already ignores case, but the scan returns the name as the database spells
            // it, which is what gets spliced into SQL. "" means the table does not exist; several
            // callers check for it, and ObtenerCampos returns an empty set for it.
            var todas = ObtenerNombresTablas(cn);
            var match = todas.FirstOrDefault(n => n.Equals(tableName, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(match)) return match;
            return "";
        }

        private static HashSet<string> ObtenerCampos(DbConnection cn, string tabla)
        {
            // Column names come from DbEngineHelper.ObtenerColumnasTabla and are kept
            // case-insensitive, so later Contains checks ignore letter case too.
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(tabla)) return set;
            foreach (var campo in DbEngineHelper.ObtenerColumnasTabla(cn, tabla).Keys) set.Add(campo);
            return set;
        }

        private static string ResolverCampo(HashSet<string> campos, params string[] candidatos)
        {
            // Tries each candidate in turn and returns the stored spelling of the first column
            // present. If none is present it returns the first candidate unchanged, and "" only
            // when called with no candidates. Every call here passes a single name, so an absent
            // column yields the requested name itself; the Get helpers catch the resulting lookup
            // error and return their defaults.
            foreach (var candidato in candidatos)
            {
                var match = campos.FirstOrDefault(c => c.Equals(candidato, StringComparison.OrdinalIgnoreCase));
                if (match is not null) return match;
            }
            return candidatos.FirstOrDefault() ?? "";
        }

        /// <summary>Amplía los campos de texto antes de escribir, para que un texto largo no se
        /// quede sin sitio (ver DbEngineHelper.AsegurarLongitudCampoTexto).</summary>
        private static void AsegurarSitioParaLosTextos(DbConnection cn, string tabla, List<(string Campo, string Valor, bool Texto)> aEscribir)
        {
            // Only flagged text values that are non-empty reach
            // DbEngineHelper.AsegurarLongitudCampoTexto, which receives the value's character
            // count; a 300-character concept passes 300.
            foreach (var (campo, valor, texto) in aEscribir)
            {
                if (texto && !string.IsNullOrEmpty(valor))
                    DbEngineHelper.AsegurarLongitudCampoTexto(cn, tabla, campo, valor.Length);
            }
        }

        private static void EjecutarDiciendoQueCampoNoCabe(DbCommand cmd, DbConnection cn, string tabla, List<(string Campo, string Valor, bool Texto)> aEscribir)
        {
            // Executes a write and translates two kinds of engine error. A record-too-large
            // message is checked first and becomes a fixed explanation. A field-too-small error
            // gets DbEngineHelper's per-column explanation, built from aEscribir's names and
            // values. Any other error, or an empty explanation, is rethrown with "throw;", keeping
            // the original exception and stack.
            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                if (DiagnosticoCampos.EsErrorDeRegistroDemasiadoGrande(ex.Message))
                    throw new InvalidOperationException(
                        "No se ha podido guardar porque esa FILA de la base de datos ya no admite más datos: Access no deja pasar de unos 4.000 caracteres entre todos los campos de un mismo registro, y esa tabla ya está en el límite. No es culpa del dato que acabas de escribir (aunque fuera corto). Hay que guardarlo en otro sitio, no acortarlo.", ex);
                if (!DbEngineHelper.EsErrorDeCampoDemasiadoPequeno(ex)) throw;
                string explicacion = DbEngineHelper.ExplicarCampoDemasiadoPequeno(cn, tabla,
                    aEscribir.Select(c => c.Campo).ToList(),
                    aEscribir.Select(c => (object)c.Valor).ToList());
                if (string.IsNullOrWhiteSpace(explicacion)) throw;
                throw new InvalidOperationException(explicacion, ex);
            }
        }

        /// <summary>
        /// Reduces a date to its day part and writes DBNull when there is none, so stored dates
        /// never carry a time from these writes.
        /// </summary>
        private static void AddFechaNullable(DbCommand cmd, string nombreParametro, DateTime? fecha)
            => DbEngineHelper.AgregarParametro(cmd, nombreParametro, fecha.HasValue ? (object)fecha.Value.Date : DBNull.Value);

        /// <summary>
        /// The four Get helpers share one shape: resolve the column, map DBNull to a default,
        /// convert, and return the same default on any exception such as an absent column or a
        /// failed conversion. A stored "" or 0 therefore looks the same as a missing value.
        /// GetString also trims.
        /// </summary>
        private static string GetString(IDataRecord rd, HashSet<string> campos, string nombre)
        {
            try
            {
                var valor = rd[ResolverCampo(campos, nombre)];
                return valor is DBNull ? "" : valor.ToString()?.Trim() ?? "";
            }
            catch { return ""; }
        }

        private static int GetInt(IDataRecord rd, HashSet<string> campos, string nombre)
        {
            try
            {
                var valor = rd[ResolverCampo(campos, nombre)];
                return valor is DBNull ? 0 : Convert.ToInt32(valor);
            }
            catch { return 0; }
        }

        /// <summary>
        /// The invariant culture matters when the stored value is text: "12.50" converts to 12.50
        /// whatever decimal separator the machine uses.
        /// </summary>
        private static decimal GetDecimal(IDataRecord rd, HashSet<string> campos, string nombre)
        {
            try
            {
                var valor = rd[ResolverCampo(campos, nombre)];
                return valor is DBNull ? 0m : Convert.ToDecimal(valor, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch { return 0m; }
        }

        private static DateTime? GetDate(IDataRecord rd, HashSet<string> campos, string nombre)
        {
            try
            {
                var valor = rd[ResolverCampo(campos, nombre)];
                // A value that will not convert to a date reads as null, the same as an empty
                // column, rather than interrupting the row.
                return valor is DBNull ? null : Convert.ToDateTime(valor, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch { return null; }
        }

        /// <summary>El NOrden de la factura de donde viene el bien.</summary>
        public const string ColNOrdenFactura = "NOrdenFactura";

        /// <summary>La marca de la factura de proveedor pasada a inmovilizado: la 523 contra la que
        /// se pagan sus recibos.</summary>
        public const string ColCuenta523DeLaFactura = "Cuenta523Inmovilizado";

        /// <summary>El asiento de compra del bien y el de su pago, con sus fechas.</summary>
        public const string ColAsientoCompra      = "AsientoCompra";
        public const string ColFechaAsientoCompra = "FechaAsientoCompra";
        /// <summary>
        /// The payment columns are checked together by TieneSitioParaElPago and written together by
        /// ApuntarAsiento, exactly like the purchase pair above.
        /// </summary>
        public const string ColAsientoPago        = "AsientoPago";
        public const string ColFechaAsientoPago   = "FechaAsientoPago";

        /// <summary>Si la base de datos de esta empresa ya tiene las columnas del asiento de
        /// compra; a las anteriores hay que ponérselas con «Actualizar».</summary>
        public bool TieneSitioParaElAsientoDeCompra()
            => TieneLasColumnas(new[] { ColAsientoCompra, ColFechaAsientoCompra });

        /// <summary>Lo mismo, con las columnas del pago.</summary>
        public bool TieneSitioParaElPago()
            => TieneLasColumnas(new[] { ColAsientoPago, ColFechaAsientoPago });

        private static bool TieneLasColumnas(params string[] columnas)
        {
            // Returns false when I_Amortizacion is absent. Otherwise every requested name must
            // exist, ignoring letter case because the field set is case-insensitive.
            using var cn = AppSession.CrearConexionEmpresa();
            cn.Open();
            string tabla = ResolverTabla(cn, "I_Amortizacion");
            if (string.IsNullOrWhiteSpace(tabla)) return false;
            var campos = ObtenerCampos(cn, tabla);
            return columnas.All(campos.Contains);
        }

        /// <summary>
        /// La 523 del proveedor que el pago tiene que cancelar: la del asiento de compra del
        /// activo si lo tiene; si no, la del proveedor (creándola si hace falta).
        /// </summary>
        public string La523DelPago(ActivoInmovilizado activo, string nombreProveedor)
        {
            // Prefers the 523 actually used on the card's purchase entry, read back from its lines
            // by La523DelAsientoDeCompra, so the payment cancels the account the purchase
            // credited. Only when there is no entry, or no 523 is found in it, does it fall back
            // to the lookup by supplier name, which may create the account.
            if (activo.TieneAsientoDeCompra)
            {
                string seccion = string.IsNullOrWhiteSpace(activo.Seccion) ? "0" : activo.Seccion.Trim();
                var apuntes = new AccessAsientoRepository().ObtenerApuntes(activo.FechaAsientoCompra!.Value.Date,
                    activo.AsientoCompra!.Value, seccion);
                string? del_asiento = SolvaDor.Shared.Contabilidad.ReglasCompraDeInmovilizado.La523DelAsientoDeCompra(
                    apuntes.Select(a => (a.CodCuenta, a.CantidadD, a.CantidadH)));
                if (del_asiento is not null) return del_asiento;
            }
            return AsegurarLa523(nombreProveedor);
        }

        /// <summary>El asiento del pago del activo: el cargo por la 523 y el abono por la cuenta
        /// del banco, con la fecha que se teclee.</summary>
        public int RegistrarPago(ActivoInmovilizado activo, string cuentaDelBanco, DateTime fecha, decimal importe, string nombreProveedor)
        {
            // All checks run before a number is taken: the columns, the absence of an earlier
            // payment, the 523 (possibly created), the gaps and the balance. The entry then goes
            // into the card's section, dated with fecha's day only.
            if (!TieneSitioParaElPago())
                throw new InvalidOperationException(
                    "Esta empresa todavía no tiene dónde apuntar el pago en la ficha. Pasa «Actualizar» (Permisos > Empresas) y vuelve a intentarlo.");
            if (activo.TienePago)
                throw new InvalidOperationException($"Esta ficha ya tiene su pago (asiento nº {activo.AsientoPago}).");

            string cuenta523 = La523DelPago(activo, nombreProveedor);
            string concepto = SolvaDor.Shared.Contabilidad.ReglasCompraDeInmovilizado.ElConceptoDelPago(activo.NumFactura, nombreProveedor);
            var falta = SolvaDor.Shared.Contabilidad.ReglasCompraDeInmovilizado.LoQueFaltaParaElPago(cuenta523, cuentaDelBanco, fecha, importe);
            if (falta.Count > 0) throw new InvalidOperationException($"No se puede registrar el pago: falta {string.Join(", ", falta)}.");

            var calculadas = SolvaDor.Shared.Contabilidad.ReglasCompraDeInmovilizado.LosApuntesDelPago(cuenta523, cuentaDelBanco, fecha, importe, concepto);
            if (!SolvaDor.Shared.Contabilidad.ReglasAmortizacion.Cuadra(calculadas, out _, out _))
                throw new InvalidOperationException(SolvaDor.Shared.Contabilidad.ReglasAmortizacion.ExplicarDescuadre(calculadas));

            // El pago se escribe en la sección del bien, como el asiento de la compra.
            var repoApun = new AccessAsientoRepository();
            string seccion = string.IsNullOrWhiteSpace(activo.Seccion) ? "0" : activo.Seccion.Trim();
            int numero = repoApun.ObtenerSiguienteNumeroAsiento(seccion);
            repoApun.GuardarAsiento(new AsientoCabecera { FechaAsiento = fecha.Date, Asiento = numero, Seccion = seccion, Tipo = "" }, ALineas(calculadas), true, null, null, null);

            try
            {
                // Recording the number on the card is the last step. If it fails, the entry stays,
                // and the exception text gives its number so that the payment is not posted twice.
                ApuntarAsiento(activo.CodInventario, ColAsientoPago, ColFechaAsientoPago, numero, fecha.Date);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    $"⚠ El asiento del pago nº {numero} del {fecha:d} SÍ se ha generado, " +
                    $"pero no se ha podido apuntar en la ficha ({ex.Message}). No lo vuelvas a registrar: apunta ese número.");
            }
            return numero;
        }

        /// <summary>
        /// La factura de proveedor de donde viene el bien, en la sección donde está; null si
        /// no está.
        /// </summary>
        public FacturaDeProveedor? LeerFacturaDeProveedor(string codProveedor, string nOrden, string seccion)
        {
            // Looks up one purchase invoice in ComFacturas by supplier, order number and section,
            // with a blank section meaning "0". It returns null when the table or the row is
            // missing, and only the first matching row is read.
            using var cn = AppSession.CrearConexionEmpresa();
            cn.Open();
            string tabla = ResolverTabla(cn, "ComFacturas");
            if (string.IsNullOrWhiteSpace(tabla)) return null;
            var campos = ObtenerCampos(cn, tabla);
            string aSeccion = string.IsNullOrWhiteSpace(seccion) ? "0" : seccion.Trim();
            using var cmd = cn.CreateCommand();
            cmd.CommandText = $"SELECT * FROM {C(tabla)} WHERE {C(ResolverCampo(campos, "CodProveedor"))} = {DbEngineHelper.Placeholder(1)} " +
                              $"AND {C(ResolverCampo(campos, "NOrden"))} = {DbEngineHelper.Placeholder(2)} AND {C(ResolverCampo(campos, "Seccion"))} = {DbEngineHelper.Placeholder(3)}";
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), (codProveedor ?? "").Trim());
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), (nOrden ?? "").Trim());
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(3), aSeccion);
            FacturaDeProveedor? f = null;
            // This using block closes the reader before RecibosPagadosDe runs its own command on
            // the same connection.
            using (var rd = cmd.ExecuteReader())
            {
                if (!rd.Read()) return null;
                // Contabilizada is stored as free text and counts as true only when SiONoTecleado
                // returns true; null and false both give false.
                string contabilizada = GetString(rd, campos, "Contabilizada");
                // Seccion is the normalized argument rather than the stored column, so a blank
                // request yields "0" here too.
                f = new FacturaDeProveedor
                {
                    CodProveedor  = GetString(rd, campos, "CodProveedor"),
                    NOrden        = GetString(rd, campos, "NOrden"),
                    NumFactura    = GetString(rd, campos, "NumFactura"),
                    Seccion       = aSeccion,
                    FechaFactura  = GetDate(rd, campos, "FechaFactura"),
                    NombreProveedor = GetString(rd, campos, "NombreFiscal"),
                    Contabilizada = SolvaDor.Shared.Datos.ValoresDeAccess.SiONoTecleado(contabilizada) == true,
                    Asiento       = GetInt(rd, campos, "Asiento"),
                    FechaAsiento  = GetDate(rd, campos, "FechaAsiento"),
                    Cuenta523     = GetString(rd, campos, ColCuenta523DeLaFactura),
                    IvaNoDeducible = GetString(rd, campos, "IvaNoDeducible")
                };
            }

            // Los recibos ya pagados de esta factura, si los tiene: pasarla entre dos pagos
            // de los recibos no encaja, porque cada pago aplica contra una cuenta distinta.
            f = new FacturaDeProveedor
            {
                CodProveedor = f.CodProveedor, NOrden = f.NOrden, NumFactura = f.NumFactura, Seccion = f.Seccion,
                FechaFactura = f.FechaFactura, NombreProveedor = f.NombreProveedor, Contabilizada = f.Contabilizada,
                Asiento = f.Asiento, FechaAsiento = f.FechaAsiento, Cuenta523 = f.Cuenta523, IvaNoDeducible = f.IvaNoDeducible,
                RecibosPagados = RecibosPagadosDe(cn, f)
            };

            // The properties are init-only, so adding RecibosPagados required building a second
            // object that copies every other field; that copy is the one returned.
            return f;
        }

        private static int RecibosPagadosDe(DbConnection cn, FacturaDeProveedor f)
        {
            // Counts receipts of the same supplier and section whose NumFactura column equals the
            // invoice's NOrden, or its NumFactura when that is non-empty, ignoring case, and whose
            // Contabilizado text reads as yes. Example: for NOrden "15" and NumFactura "F-9",
            // receipts marked "15" or "F-9" both count. Returns 0 when ComRecibos is absent.
            string tabla = ResolverTabla(cn, "ComRecibos");
            if (string.IsNullOrWhiteSpace(tabla)) return 0;
            var campos = ObtenerCampos(cn, tabla);
            using var cmd = cn.CreateCommand();
            cmd.CommandText = $"SELECT {C(ResolverCampo(campos, "NumFactura"))}, {C(ResolverCampo(campos, "Contabilizado"))} FROM {C(tabla)} " +
                              $"WHERE {C(ResolverCampo(campos, "CodProveedor"))} = {DbEngineHelper.Placeholder(1)} AND {C(ResolverCampo(campos, "Seccion"))} = {DbEngineHelper.Placeholder(2)}";
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), f.CodProveedor);
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), f.Seccion);
            int pagados = 0;
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                string nFactura = rd.IsDBNull(0) ? "" : Convert.ToString(rd.GetValue(0), System.Globalization.CultureInfo.InvariantCulture)?.Trim() ?? "";
                if (!string.Equals(nFactura, f.NOrden.Trim(), StringComparison.OrdinalIgnoreCase) &&
                    !(f.NumFactura.Trim().Length > 0 && string.Equals(nFactura, f.NumFactura.Trim(), StringComparison.OrdinalIgnoreCase)))
                    continue;
                // A receipt with a NULL Contabilizado counts as not paid.
                if (rd.IsDBNull(1)) continue;
                string? pagado = Convert.ToString(rd.GetValue(1), System.Globalization.CultureInfo.InvariantCulture);
                if (SolvaDor.Shared.Datos.ValoresDeAccess.SiONoTecleado(pagado) == true) pagados++;
            }
            return pagados;
        }

        public bool TieneSitioParaLasFacturasDeInmovilizado()
        {
            // Requires NOrdenFactura on the asset table and Cuenta523Inmovilizado on ComFacturas.
            // The first check opens and closes its own connection before this second one opens.
            if (!TieneLasColumnas(new[] { ColNOrdenFactura })) return false;
            // También en la tabla de facturas: sin la columna de la marca no se puede pasar.
            using var cn = AppSession.CrearConexionEmpresa();
            cn.Open();
            string tabla = ResolverTabla(cn, "ComFacturas");
            return !string.IsNullOrWhiteSpace(tabla) && ObtenerCampos(cn, tabla).Contains(ColCuenta523DeLaFactura);
        }

        /// <summary>Por qué una factura no se puede pasar a inmovilizado; vacío si se puede.</summary>
        public static string PorQueNoSePuedePasar(FacturaDeProveedor f)
        {
            // Checks in a fixed order and returns only the first reason: missing invoice, already
            // converted (non-blank Cuenta523), not posted, paid receipts. "" means the invoice can
            // be converted; ComoQuedaria and PasarFacturaAInmovilizado both gate on it.
            if (f is null) return "No se encuentra la factura.";
            if (f.YaEsDeInmovilizado)
                return $"Esta factura ya está pasada a inmovilizado (su deuda está en la {f.Cuenta523}).";
            if (!f.TieneAsiento)
                return "Esta factura no está contabilizada: contabilízala primero, y luego pásala a inmovilizado.";
            if (f.RecibosPagados > 0)
                return $"Esta factura ya tiene {f.RecibosPagados} recibo(s) pagado(s) contra la cuenta del proveedor. Deshaz esos pagos en cartera, " +
                       "pásala a inmovilizado y vuelve a pagarlos: así se pagarán contra la 523.";
            return "";
        }

        /// <summary>Cómo quedaría el asiento de la factura, para enseñarlo antes de tocar nada,
        /// y el valor del bien que sale de él.</summary>
        public (IReadOnlyList<SolvaDor.Shared.Contabilidad.ApunteCalculado> Actual, IReadOnlyList<SolvaDor.Shared.Contabilidad.ApunteCalculado> Nuevo, string Cuenta523, bool Es523Nueva, decimal ImporteDelBien, string Pendiente)
            ComoQuedaria(FacturaDeProveedor f, string cuentaDelBien)
        {
            // Preview only, with nothing written. It reads the invoice's current lines and picks
            // the 523 without creating it (Es523Nueva says whether it would be new).
            // ElAsientoComoInmovilizado then computes the rewritten lines and any pending problem.
            // A refusal comes back as empty lines, no account, 0, and the reason in Pendiente.
            string aMano = PorQueNoSePuedePasar(f);
            if (aMano.Length > 0) return (Array.Empty<SolvaDor.Shared.Contabilidad.ApunteCalculado>(), Array.Empty<SolvaDor.Shared.Contabilidad.ApunteCalculado>(), "", false, 0, aMano);
            // A blank fiscal name on the invoice falls back to the supplier table through
            // NombreDelProveedor.
            string nombre = f.NombreProveedor.Trim().Length > 0 ? f.NombreProveedor : NombreDelProveedor(f.CodProveedor);
            var (cuenta523, es523Nueva) = La523QueToca(nombre);
            var actual = LasLineasDelAsiento(f);
            var (nuevas, pendiente) = SolvaDor.Shared.Contabilidad.ReglasCompraDeInmovilizado.ElAsientoComoInmovilizado(actual, f.CodProveedor, cuentaDelBien, cuenta523);
            return (actual, nuevas, cuenta523, es523Nueva, SolvaDor.Shared.Contabilidad.ReglasCompraDeInmovilizado.ElValorDelBien(nuevas, cuentaDelBien), pendiente);
        }

        /// <summary>
        /// Pasa la factura a inmovilizado: reescribe su asiento, la marca como pasada y crea la
        /// ficha del bien. Primero el asiento, así si algo falla la factura se queda tal cual;
        /// después la marca de la factura, que es la que decide que sus recibos se pagan contra la 523.
        /// </summary>
        public string PasarFacturaAInmovilizado(FacturaDeProveedor f, string cuentaDelBien, string codGrupo, string descripcion)
        {
            // Three gates throw before any write: the schema columns, PorQueNoSePuedePasar, and a
            // non-blank description. The entry is then recomputed from its stored lines and must
            // come back with no pending problem.
            if (!TieneSitioParaLasFacturasDeInmovilizado())
                throw new InvalidOperationException("Esta empresa todavía no tiene dónde apuntarlo: pasa «Actualizar» (Permisos > Empresas).");
            string aMano = PorQueNoSePuedePasar(f);
            if (aMano.Length > 0) throw new InvalidOperationException(aMano);
            if (string.IsNullOrWhiteSpace(descripcion)) throw new InvalidOperationException("Falta la descripción del bien.");

            string nombre = f.NombreProveedor.Trim().Length > 0 ? f.NombreProveedor : NombreDelProveedor(f.CodProveedor);
            var repoApun = new AccessAsientoRepository();
            // FechaAsiento can be read with "!" because PorQueNoSePuedePasar has already required
            // TieneAsiento, which includes FechaAsiento.HasValue.
            var actuales = repoApun.ObtenerApuntes(f.FechaAsiento!.Value.Date, f.Asiento, f.Seccion);
            string cuenta523 = La523QueToca(nombre).Cuenta;
            var (nuevas, pendiente) = SolvaDor.Shared.Contabilidad.ReglasCompraDeInmovilizado.ElAsientoComoInmovilizado(
                actuales.Select(a => new SolvaDor.Shared.Contabilidad.ApunteCalculado
                    { Cuenta = a.CodCuenta, Descripcion = a.Descripcion, Debe = a.CantidadD, Haber = a.CantidadH }).ToList(),
                f.CodProveedor, cuentaDelBien, cuenta523);
            if (pendiente.Length > 0) throw new InvalidOperationException($"No se puede pasar a inmovilizado: {pendiente}.");
            decimal importe = SolvaDor.Shared.Contabilidad.ReglasCompraDeInmovilizado.ElValorDelBien(nuevas, cuentaDelBien);
            // AsegurarLa523 repeats the lookup that gave cuenta523 and creates the account if it
            // is new, before the entry that will use it is rewritten.
            AsegurarLa523(nombre);

            // El asiento se reescribe entero con las cuentas nuevas y el mismo encabezado de
            // siempre: la fecha, el número y la sección. Las descripciones se quedan como estaban.
            var lineas = new List<ApunteLinea>();
            // Each stored line is cloned and takes the account from nuevas at the same position,
            // so the two lists are paired by index. Descriptions and amounts stay as cloned.
            // Example: if the second line moves from the supplier's account to the 523, only its
            // account and its cost centre change.
            for (int i = 0; i < actuales.Count; i++)
            {
                var l = actuales[i].Clone();
                bool cambiaDeCuenta = !string.Equals(l.CodCuenta.Trim(), nuevas[i].Cuenta, StringComparison.OrdinalIgnoreCase);
                l.CodCuenta = nuevas[i].Cuenta;
                // Si la línea cambia de cuenta, pierde el centro de coste.
                if (cambiaDeCuenta) l.CentroCoste = "";
                lineas.Add(l);
            }
            // The old and new keys are the same date, number and section, so the entry is replaced
            // in place under its own number.
            repoApun.GuardarAsiento(new AsientoCabecera { FechaAsiento = f.FechaAsiento!.Value.Date, Asiento = f.Asiento, Seccion = f.Seccion, Tipo = "" },
                lineas, false, f.FechaAsiento!.Value.Date, f.Asiento, f.Seccion);

            // trozos collects each completed step so that a later failure can list what was
            // already done. The entry rewrite goes in first because nothing below undoes it.
            var trozos = new List<string> { $"el asiento nº {f.Asiento} ya va a la {cuentaDelBien.Trim()} y a la {cuenta523}" };
            try
            {
                MarcarLaFactura(f, cuenta523);
                trozos.Add($"la factura está marcada (sus recibos se pagarán contra la {cuenta523})");

                // The term in months is 0 when the group is not found, the group's Meses when
                // positive, and otherwise derived from its percentage by MesesDesdePorcentaje.
                // With 0 months FechaFin stays null, and CalcularAmortizaciones skips the card
                // until it has a term.
                var grupo = ObtenerGrupos().FirstOrDefault(g => string.Equals(g.Grupo, (codGrupo ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
                int meses = grupo is null ? 0 : grupo.Meses > 0 ? grupo.Meses : SolvaDor.Shared.Contabilidad.ReglasAmortizacion.MesesDesdePorcentaje(grupo.PorcentajeAmortizacion);
                // Purchase and start dates are the invoice date, or the entry date when the
                // invoice has none. The cost is the asset value read from the new lines, and
                // NumFactura falls back to NOrden when blank.
                DateTime inicio = (f.FechaFactura ?? f.FechaAsiento.Value).Date;
                var activo = new ActivoInmovilizado
                {
                    CodInventario = ObtenerSiguienteCodInventario(),
                    Seccion = f.Seccion, Proveedor = f.CodProveedor, NumFactura = f.NumFactura.Trim().Length > 0 ? f.NumFactura : f.NOrden,
                    FechaCompra = inicio, ImpCompra = importe, Concepto = descripcion.Trim(),
                    CodGrupo = (codGrupo ?? "").Trim(), FechaInicio = inicio, Meses = meses,
                    FechaFin = meses > 0 ? inicio.AddMonths(meses) : null,
                    SubInmovilizado = cuentaDelBien.Trim(), SubDotacion = grupo?.SubCuentaDotacion ?? "", SubAmortizacion = grupo?.SubCuentaAmortizacion ?? ""
                };
                // The card is inserted first and the invoice's NOrden written afterwards through
                // ApuntarTexto, because GuardarActivo's insert does not include that column.
                GuardarActivo(activo, esNuevo: true);
                ApuntarTexto(activo.CodInventario, ColNOrdenFactura, f.NOrden);
                return activo.CodInventario;
            }
            catch (Exception ex)
            {
                // This catch covers marking the invoice, creating the card and annotating it. Its
                // message lists the finished steps from trozos together with the cause.
                throw new InvalidOperationException(
                    "⚠ Se ha quedado a medias: " + string.Join("; ", trozos) +
                    ". Lo que ha fallado: " + ex.Message + ". Revisa la factura y crea la ficha a mano si falta.");
            }
        }

        /// <summary>Las facturas ya pasadas, con la 523 contra la que se pagan sus recibos,
        /// por la clave de cada factura (por su NOrden y por su número).</summary>
        public static Dictionary<string, string> FacturasDeCompraDeInmovilizado()
        {
            // Builds a lookup of converted invoices. Every ComFacturas row with a non-empty
            // Cuenta523Inmovilizado is entered twice, under its NOrden and under its NumFactura,
            // each key made by LaClaveDeLaFactura with supplier and section. Empty numbers are
            // skipped, and a later row with the same key overwrites an earlier one. Read errors
            // are rethrown wrapped.
            var res = new Dictionary<string, string>(StringComparer.Ordinal);
            try
            {
                using var cn = AppSession.CrearConexionEmpresa();
                cn.Open();
                string tabla = ResolverTabla(cn, "ComFacturas");
                if (string.IsNullOrWhiteSpace(tabla)) return res;
                var campos = ObtenerCampos(cn, tabla);
                if (!campos.Contains(ColCuenta523DeLaFactura)) return res;
                using var cmd = cn.CreateCommand();
                // The marker column name is used directly rather than resolved; the Contains check
                // above ignores letter case.
                cmd.CommandText = $"SELECT * FROM {C(tabla)} WHERE {C(ColCuenta523DeLaFactura)} IS NOT NULL AND {C(ColCuenta523DeLaFactura)} <> ''";
                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                {
                    string codProv = GetString(rd, campos, "CodProveedor"), seccion = GetString(rd, campos, "Seccion"), cuenta = GetString(rd, campos, ColCuenta523DeLaFactura);
                    foreach (string nFactura in new[] { GetString(rd, campos, "NOrden"), GetString(rd, campos, "NumFactura") })
                    {
                        if (nFactura.Length > 0) res[SolvaDor.Shared.Contabilidad.ReglasCompraDeInmovilizado.LaClaveDeLaFactura(codProv, nFactura, seccion)] = cuenta;
                    }
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("No se han podido leer las facturas pasadas a inmovilizado: " + ex.Message, ex);
            }
            return res;
        }

        private List<SolvaDor.Shared.Contabilidad.ApunteCalculado> LasLineasDelAsiento(FacturaDeProveedor f)
        {
            // Reads the invoice entry back from AccessAsientoRepository and keeps only account,
            // description, debit and credit per line, in the order returned.
            var apuntes = new AccessAsientoRepository().ObtenerApuntes(f.FechaAsiento!.Value.Date, f.Asiento, f.Seccion);
            return apuntes.Select(a => new SolvaDor.Shared.Contabilidad.ApunteCalculado
                { Cuenta = a.CodCuenta, Descripcion = a.Descripcion, Debe = a.CantidadD, Haber = a.CantidadH }).ToList();
        }

        private static void MarcarLaFactura(FacturaDeProveedor f, string cuenta523)
        {
            // Writes the 523 into the invoice's marker column, locating the row by supplier, order
            // number and section, and requires exactly one row to change. From then on
            // YaEsDeInmovilizado holds for that invoice.
            using var cn = AppSession.CrearConexionEmpresa();
            cn.Open();
            string tabla = ResolverTabla(cn, "ComFacturas");
            var campos = ObtenerCampos(cn, tabla);
            using var cmd = cn.CreateCommand();
            cmd.CommandText = $"UPDATE {C(tabla)} SET {C(ColCuenta523DeLaFactura)} = {DbEngineHelper.Placeholder(1)} " +
                              $"WHERE {C(ResolverCampo(campos, "CodProveedor"))} = {DbEngineHelper.Placeholder(2)} AND {C(ResolverCampo(campos, "NOrden"))} = {DbEngineHelper.Placeholder(3)} " +
                              $"AND {C(ResolverCampo(campos, "Seccion"))} = {DbEngineHelper.Placeholder(4)}";
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), cuenta523);
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), f.CodProveedor);
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(3), f.NOrden);
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(4), f.Seccion);
            if (cmd.ExecuteNonQuery() != 1) throw new InvalidOperationException("la factura no está o está repetida");
        }

        private static void ApuntarTexto(string codInventario, string columna, string valor)
        {
            // Writes one text column of a card directly, like ApuntarAsiento, and requires exactly
            // one matched row. A null value is stored as "", and the column name is used as the
            // caller gives it.
            using var cn = AppSession.CrearConexionEmpresa();
            cn.Open();
            string tabla = ResolverTabla(cn, "I_Amortizacion");
            var campos = ObtenerCampos(cn, tabla);
            using var cmd = cn.CreateCommand();
            cmd.CommandText = $"UPDATE {C(tabla)} SET {C(columna)} = {DbEngineHelper.Placeholder(1)} WHERE {C(ResolverCampo(campos, "CodInventario"))} = {DbEngineHelper.Placeholder(2)}";
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), valor ?? "");
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), (codInventario ?? "").Trim());
            if (cmd.ExecuteNonQuery() != 1) throw new InvalidOperationException($"la ficha {codInventario} no está o está repetida");
        }

        /// <summary>Borra el asiento del pago del activo y deja la ficha sin él.</summary>
        public void DeshacerPago(ActivoInmovilizado activo)
        {
            // Deletes the payment entry by date, number and normalized section, then clears the
            // two payment columns. Unlike BorrarAsientoDeCompra, a failure while clearing is not
            // swallowed.
            if (!activo.TienePago) return;
            string seccion = string.IsNullOrWhiteSpace(activo.Seccion) ? "0" : activo.Seccion.Trim();
            var repoApun = new AccessAsientoRepository();
            repoApun.EliminarAsiento(new AsientoCabecera { FechaAsiento = activo.FechaAsientoPago!.Value.Date, Asiento = activo.AsientoPago!.Value, Seccion = seccion });
            ApuntarAsiento(activo.CodInventario, ColAsientoPago, ColFechaAsientoPago, null, null);
        }

        /// <summary>El nombre del proveedor: el fiscal o, si no lo tiene, el otro.</summary>
        public string NombreDelProveedor(string codProveedor)
        {
            // Returns "" for a blank code, a missing Proveedores table or an unknown supplier;
            // otherwise NombreFiscal, or Nombre when the fiscal name is empty.
            string cod = (codProveedor ?? "").Trim();
            if (cod.Length == 0) return "";
            using var cn = AppSession.CrearConexionEmpresa();
            cn.Open();
            string tabla = ResolverTabla(cn, "Proveedores");
            if (string.IsNullOrWhiteSpace(tabla)) return "";
            var campos = ObtenerCampos(cn, tabla);
            using var cmd = cn.CreateCommand();
            cmd.CommandText = $"SELECT * FROM {C(tabla)} WHERE {C(ResolverCampo(campos, "CodProveedor"))} = {DbEngineHelper.Placeholder(1)}";
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), cod);
            using var rd = cmd.ExecuteReader();
            if (!rd.Read()) return "";
            string nombre = GetString(rd, campos, "NombreFiscal");
            return nombre.Length > 0 ? nombre : GetString(rd, campos, "Nombre");
        }

        /// <summary>
        /// La 523 que toca para un proveedor: la que ya existe a su nombre si la hay, y si no
        /// la siguiente libre.
        /// </summary>
        public (string Cuenta, bool EsNueva) La523QueToca(string nombreProveedor)
        {
            // Reads all subaccounts once and uses them twice. La523DelProveedor matches an
            // existing 523 by title, and only when none matches does LaSiguiente523Libre propose a
            // free code from the same list, with EsNueva true. Nothing is created here.
            var subcuentas = new AccessAsientoRepository().ObtenerSubCuentas();
            string? cuenta = SolvaDor.Shared.Contabilidad.ReglasCompraDeInmovilizado.La523DelProveedor(
                subcuentas.Select(s => (s.CodCuenta, s.Titulo)), nombreProveedor);
            return cuenta is not null
                ? (cuenta, false)
                : (SolvaDor.Shared.Contabilidad.ReglasCompraDeInmovilizado.LaSiguiente523Libre(subcuentas.Select(s => s.CodCuenta)), true);
        }

        /// <summary>
        /// El asiento de compra del bien, con la fecha de la compra, en la sección del activo.
        /// El número se anota en la ficha al final, una vez guardado el asiento.
        /// </summary>
        public int GenerarAsientoDeCompra(ActivoInmovilizado activo, string nombreProveedor)
        {
            // Refuses, before anything is written, when the card table lacks the entry columns or
            // the card already has a purchase entry. The 523 is ensured first because the purchase
            // needs its code; LaCompraDe and LasLineasDeLaCompra may still throw before the entry
            // is saved.
            if (!TieneSitioParaElAsientoDeCompra())
                throw new InvalidOperationException(
                    "Esta empresa todavía no tiene dónde apuntar el asiento de compra en la ficha. Pasa «Actualizar» (Permisos > Empresas) y vuelve a guardarla.");
            if (activo.TieneAsientoDeCompra)
                throw new InvalidOperationException($"Esta ficha ya tiene su asiento de compra (nº {activo.AsientoCompra}).");

            string cuenta523 = AsegurarLa523(nombreProveedor);
            SolvaDor.Shared.Contabilidad.CompraDeInmovilizado compra = LaCompraDe(activo, cuenta523, nombreProveedor);
            var lineas = LasLineasDeLaCompra(compra);

            var repoApun = new AccessAsientoRepository();
            string seccion = string.IsNullOrWhiteSpace(activo.Seccion) ? "0" : activo.Seccion.Trim();
            int numero = repoApun.ObtenerSiguienteNumeroAsiento(seccion);
            // The header date is the purchase date without time, and the same value is written on
            // the card afterwards.
            var cabecera = new AsientoCabecera { FechaAsiento = compra.FechaCompra!.Value.Date, Asiento = numero, Seccion = seccion, Tipo = "" };
            repoApun.GuardarAsiento(cabecera, lineas, true, null, null, null);

            // El asiento ya está guardado. Si anotarlo en la ficha falla, el asiento NO se
            // borra: se explica el fallo y el número se puede colocar a mano en la ficha.
            try
            {
                ApuntarAsiento(activo.CodInventario, ColAsientoCompra, ColFechaAsientoCompra, numero, cabecera.FechaAsiento);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    $"⚠ El asiento de compra nº {numero} del {cabecera.FechaAsiento:d} SÍ se ha generado, " +
                    $"pero no se ha podido apuntar en la ficha ({ex.Message}). No lo vuelvas a generar: apunta ese número.");
            }

            return numero;
        }

        /// <summary>
        /// A read-only snapshot of an invoice row as LeerFacturaDeProveedor builds it. All
        /// properties are init-only, so any change means building a new instance.
        /// </summary>
        public sealed class FacturaDeProveedor
        {
            public string CodProveedor { get; init; } = "";
            public string NOrden { get; init; } = "";
            public string NumFactura { get; init; } = "";
            public string Seccion { get; init; } = "0";
            public DateTime? FechaFactura { get; init; }
            public string NombreProveedor { get; init; } = "";
            public bool Contabilizada { get; init; }
            public int Asiento { get; init; }
            public DateTime? FechaAsiento { get; init; }
            public string Cuenta523 { get; init; } = "";
            public string IvaNoDeducible { get; init; } = "";
            public int RecibosPagados { get; init; }

            /// <summary>
            /// Any non-blank 523 marker means the invoice has already been converted to an asset
            /// purchase.
            /// </summary>
            public bool YaEsDeInmovilizado => !string.IsNullOrWhiteSpace(Cuenta523);

            /// <summary>
            /// An invoice counts as posted only with the Contabilizada flag, a positive entry
            /// number and an entry date, the three things needed to read its entry back.
            /// </summary>
            public bool TieneAsiento => Contabilizada && Asiento > 0 && FechaAsiento.HasValue;
        }
    }
}
