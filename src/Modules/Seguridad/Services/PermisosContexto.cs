using System;
using System.Collections.Generic;
using SolvaDor.Modules.Seguridad.Models;
using SolvaDor.Modules.Seguridad.Repositories;

namespace SolvaDor.Modules.Seguridad.Services;

/// <summary>
/// Traduce los permisos del usuario en algo que aplicar al mostrar un formulario.
///
/// <para>
/// Es estático mientras sea el mismo usuario quien trabaje.
/// </para>
/// </summary>
public static class PermisosContexto
{
    /// <summary>
    /// Excepciones del usuario tal como están guardadas, por formulario, subformulario e ítem.
    /// Si es null, no se aplica nada.
    /// </summary>
    private static Dictionary<(int CodFormulario, int CodSubFormulario, int CodItemSubFormulario), string>? _excepciones;

    /// <summary>
    /// Si no se pudieron leer los permisos del usuario: entonces no se le muestra nada y solo consulta.
    /// </summary>
    private static bool _sinPermisosLeidos;

    /// <summary>
    /// Lee los permisos del usuario en la empresa indicada.
    /// </summary>
    public static void Inicializar(string codEmpresa, int codUsuario, bool esAdministrador)
    {
        _sinPermisosLeidos = false;
        // A null exception map is what makes every check below allow everything.
        if (esAdministrador) { _excepciones = null; return; }  // al administrador no le afecta nada

        try
        {
            var rep = new PermisosRepository();
            var dict = new Dictionary<(int, int, int), string>();
            // If the same key appears twice, the last permission read wins.
            foreach (var p in rep.ObtenerPermisos(codEmpresa, codUsuario))
                dict[(p.CodFormulario, p.CodSubFormulario, p.CodItemSubFormulario)] = p.CodPermiso;
            _excepciones = dict;
        }
        catch
        {
            _excepciones = new Dictionary<(int, int, int), string>();
            // Reading failed: every control is hidden and the level is only "C", rather than
            // falling back to full access.
            _sinPermisosLeidos = true;   // sin sus permisos, no se le muestra nada
        }
    }

    /// <summary>Se borra al cerrar la sesión.</summary>
    public static void Limpiar()
    {
        _excepciones = null;
        // Without this reset, a failed read would keep hiding everything for the next user.
        _sinPermisosLeidos = false;
    }

    /// <summary>Si el usuario ve este control: solo se oculta lo que tiene permiso "0".</summary>
    public static bool EsVisible(NodoPermiso nodo)
    {
        if (_sinPermisosLeidos) return false;
        if (_excepciones == null) return true;
        // Only an explicit "0" hides; any other value, or no entry, leaves the control visible.
        return !(_excepciones.TryGetValue(CatalogoPermisos.ClaveDe(nodo), out var p) && p == "0");
    }

    /// <summary>
    /// Qué se puede hacer en el formulario: <b>C</b>onsulta, <b>A</b>ñadir, <b>M</b>odificar, <b>T</b> (todo e incluido borrar),
    /// acumulativos. Sin excepción para el formulario, es "T".
    /// </summary>
    public static string NivelFormulario(NodoPermiso nodo)
    {
        if (_sinPermisosLeidos) return "C";
        if (_excepciones == null) return "T";   // no se recorta nada
        if (!_excepciones.TryGetValue(CatalogoPermisos.ClaveDe(nodo), out var p)) return "T";

        // The stored value is returned as it stands, even if it is not one of C, A, M or T.
        return p;
    }

    /// <summary>Si el usuario puede dar de alta un registro nuevo (nivel A, M o T).</summary>
    public static bool PuedeAnadir(NodoPermiso nodo) => NivelAlMenos(nodo, "A");

    /// <summary>Si el usuario puede modificar el registro visible (nivel M o T).</summary>
    public static bool PuedeModificar(NodoPermiso nodo) => NivelAlMenos(nodo, "M");

    /// <summary>Si el usuario puede borrar (solo en T, que lo incluye todo).</summary>
    public static bool PuedeBorrar(NodoPermiso nodo) => NivelAlMenos(nodo, "T");

    /// <summary>
    /// Los niveles en el orden en que cada uno incluye al anterior.
    /// </summary>
    private static readonly string[] OrdenNiveles = ["C", "A", "M", "T"];

    private static bool NivelAlMenos(NodoPermiso nodo, string minimo)
    {
        var actual = NivelFormulario(nodo);
        var i = Array.IndexOf(OrdenNiveles, actual);
        var m = Array.IndexOf(OrdenNiveles, minimo);
        // An unrecognised stored level, such as "0", is treated as "T" and grants everything.
        if (i < 0) i = OrdenNiveles.Length - 1;   // nivel desconocido: no se recorta nada
        if (m < 0) return true;                   // el mínimo pedido es desconocido
        // Example: level "M" has index 2 and minimum "A" has index 1, so adding is allowed.
        return i >= m;
    }
}
