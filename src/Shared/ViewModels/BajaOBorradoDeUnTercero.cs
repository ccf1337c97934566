using SolvaDor.Shared.Datos;
using SolvaDor.Shared.I18n;
using SolvaDor.Shared.Repositories;
using System;

namespace SolvaDor.Shared.ViewModels;

// LA PREGUNTA COMUN DE "DAR DE BAJA" O "BORRAR" UN TERCERO, PARA QUE LAS DOS FICHAS (LA DEL CLIENTE Y LA DEL
// PROVEEDOR) LA HAGAN IGUAL. SOLO CAMBIA QUE QUIERE DECIR "TERCERO" EN CADA UNA. CUENTA UNA SOLA COSA:
// LO QUE DICEN LAS REGLAS, Y DE ESO SALEN LAS OPCIONES QUE SE ENSEÑAN.
public static class BajaOBorradoDeUnTercero
{
    // LA PREGUNTA, YA TRADUCIDA Y LISTA PARA LA VENTANA. NO LLEVA NADA DE AVALONIA.
    public static PeticionBajaOBorrado LaPregunta(
        QueEsUnTercero que, string codigo, bool estaDeBaja, string fechaBaja,
        AccessTerceroRepository terceros, Action<QueSeHaceConLaFicha> alElegir)
    {
        // A null code is treated as empty and surrounding spaces are dropped, so the lookup and
        // the rules see the same key the repository stores.
        var c = (codigo ?? "").Trim();
        var loQueTieneti = terceros.LoQueTiene(que, c);
        var porQueSePuedeBors = ReglasBorrarTercero.PorQueNoSePuedeBorrar(que, c, loQueTieneti);
        // An empty reason string is what means deletion is allowed; any text is the reason it is
        // blocked.
        bool seBorrabi = porQueSePuedeBors.Length == 0;

        // LO QUE VA A PASAR EN CADA OPCION, PARA QUE SE VEA ANTES DE APRETAR.
        var mensaje = seBorrabi
            ? ReglasBorrarTercero.LoQueSeVaABorrar(que, c, loQueTieneti, terceros.HayQueBorrarLaSubcuenta(c))
            : porQueSePuedeBors;

        // The deactivation note is appended after either message, so a blocked record that is
        // already deactivated still shows how to reactivate it.
        if (estaDeBaja)
            mensaje += "\n\n" + string.Format(LanguageService.T("Baja.Tercero.YaDeBaja", "Está de baja desde el {0}. Se puede reactivar."), fechaBaja);
        else if (seBorrabi)
            mensaje += "\n\n" + LanguageService.T("Baja.Tercero.MejorBaja",
                "Si solo ya no se usa, también se puede dar de baja: deja de salir en la lista y se puede reactivar.");

        // Anything other than Cliente gets the supplier title.
        return new PeticionBajaOBorrado
        {
            Titulo = que == QueEsUnTercero.Cliente
                ? LanguageService.T("Baja.Cliente.Titulo", "Borrar o dar de baja el cliente")
                : LanguageService.T("Baja.Proveedor.Titulo", "Borrar o dar de baja el proveedor"),
            Mensaje = mensaje,
            Opciones = ReglasBajaYBorrado.LoQueSeOfrece(seBorrabi, estaDeBaja),
            AlElegir = alElegir,
        };
    }
}
