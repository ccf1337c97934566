/*
 * Builds a plain-text help document that tells the user which database engine installer to
 * download, and writes it next to the running executable. Every choice comes from whether the
 * current process is 64-bit, not from the bitness of the operating system. Texto assembles the
 * document by filling in the file to pick, the file to avoid and the bit counts, plus a
 * fixed-width box drawn line by line with LineaRecuadro. Escribir writes that text to the path
 * from Ruta and reports the outcome as a boolean instead of throwing. Nothing is cached: each
 * property reads the process bitness again, so the members can be called in any order.
 */
using System;

namespace SolvaDor.Shared.Data
{
    /// <summary>
    /// Guarda el texto de la ayuda sobre el componente de Microsoft que le falta a
    /// un ordenador para abrir los datos de Access.
    /// </summary>
    public static class AyudaAccessArchivo
    {
        /// <summary>
        /// File name of the generated help text; Ruta joins it to the application's base directory.
        /// </summary>
        public const string NombreArchivo = "LEEME - falta el componente de Access.txt";
        /// <summary>
        /// The two installer names the text tells apart. ComoSeReconoce relies on only the 64-bit
        /// name containing "_X64", so renaming either one must keep that difference.
        /// </summary>
        public const string FicheroDe64 = "accessdatabaseengine_X64.exe";
        public const string FicheroDe32 = "accessdatabaseengine.exe";
        public const string PaginaDeMicrosoft =
            "https://www.microsoft.com/es-es/download/details.aspx?id=54920";

        /// <summary>
        /// Inner width of the box in characters. The border and every LineaRecuadro line both use
        /// it, so each is 74 characters long: three spaces of indent, a left edge, 69 inside and a
        /// right edge.
        /// </summary>
        private const int AnchoRecuadro = 69;

        public static string Ruta()
        {
            // BaseDirectory is the folder of the running application, so the file lands beside the
            // executable, which may be an install folder that cannot be written to.
            return System.IO.Path.Combine(System.AppContext.BaseDirectory, NombreArchivo);
        }

        /// <summary>
        /// Cuántos bits tiene el propio DorneMex.exe que está corriendo ahora.
        /// Es el dato del que hay que partir siempre: no cuántos bits tiene el ordenador.
        /// </summary>
        public static int BitsDelPrograma =>
            System.Environment.Is64BitProcess ? 64 : 32;

        public static string FicheroQueHayQueDescargar =>
            System.Environment.Is64BitProcess ? FicheroDe64 : FicheroDe32;

        /// <summary>
        /// Always the opposite of FicheroQueHayQueDescargar, so the box shows one file to tick and
        /// one to leave unticked.
        /// </summary>
        public static string FicheroQueNoSirve =>
            System.Environment.Is64BitProcess ? FicheroDe32 : FicheroDe64;

        /// <summary>
        /// Phrased around the "_X64" marker because that is the only visible difference between the
        /// two names on the download page.
        /// </summary>
        public static string ComoSeReconoce =>
            System.Environment.Is64BitProcess
                ? "es el que SÍ lleva \"_X64\" en el nombre"
                : "es el que NO lleva \"_X64\" en el nombre";

        /// <summary>
        /// Returns false rather than throwing, so the caller can carry on when the file cannot be
        /// written. A file already at that path is overwritten.
        /// </summary>
        public static bool Escribir()
        {
            try
            {
                System.IO.File.WriteAllText(Ruta(), Texto());
                return true;
            }
            catch (System.Exception)
            {
                // La carpeta de instalación puede estar protegida o ser de solo lectura.
                return false;
            }
        }

        /// <summary>Una línea del recuadro, contenida y alineada con los bordes.</summary>
        private static string LineaRecuadro(string texto)
        {
            // Two leading spaces keep the text off the left edge. The total is then cut to
            // AnchoRecuadro, so text longer than 67 characters loses its end instead of pushing
            // the right edge out. For example, an 80-character text becomes 82 characters and is
            // cut to 69.
            string contenido = "  " + texto;
            if (contenido.Length > AnchoRecuadro)
            {
                contenido = contenido.Substring(0, AnchoRecuadro);
            }
            // PadRight fills short lines with spaces up to 69 so the closing bar lines up with the
            // border's corner. For example, an empty text gives three spaces, "|", 69 spaces and
            // "|".
            return "   |" + contenido.PadRight(AnchoRecuadro) + "|";
        }

        public static string Texto()
        {
            string hay = FicheroQueHayQueDescargar;
            string noSirve = FicheroQueNoSirve;
            int bits = BitsDelPrograma;
            // The other width, used in the section about a mixed installation: a 64-bit process
            // gives 32, and a 32-bit process gives 64.
            int bitsDelOtro = bits == 64 ? 32 : 64;
            // Matches LineaRecuadro's layout: three spaces, a corner, 69 dashes and a corner, so
            // edges and corners fall in the same columns.
            string borde = "   +" + new string('-', AnchoRecuadro) + "+";
            // The box is built before the main literal and inserted whole where {recuadro}
            // appears, with its lines joined by "\n".
            string recuadro = string.Join("\n", new[]
            {
                borde,
                LineaRecuadro("MARCA SOLO ESTE:   " + hay),
                LineaRecuadro("NO marques este:   " + noSirve),
                LineaRecuadro(""),
                LineaRecuadro("EN LA PAGINA NO PONE \"32 BITS\" NI \"64 BITS\" EN NINGUN SITIO."),
                LineaRecuadro("El que necesitas " + ComoSeReconoce + "."),
                borde
            });

            // In this verbatim interpolated string, doubled quotes produce one quote and
            // backslashes stay literal in the shown commands. Each brace expression is filled from
            // the values above, so the file to pick shows up at once in the intro, in the box, in
            // the quiet-install command and in the support section. For a 32-bit process, all of
            // these name the installer without "_X64".
            return
$@"QUE FALTA EN ESTE ORDENADOR Y COMO SE ARREGLA
=============================================================================
DorneMex - componente de Microsoft para bases de datos de Access

Son cinco minutos y es gratis. No hace falta saber de informatica: basta con
seguir los pasos de abajo en orden.


QUE PASA
-----------------------------------------------------------------------------
DorneMex guarda los datos en ficheros de Microsoft Access (los .accdb). Para
poder leerlos, Windows necesita tener instalada una pieza de Microsoft que se
llama ""Access Database Engine"". Este ordenador no la tiene.

No es un fallo de DorneMex ni de tus datos: tus datos estan bien. Es
sencillamente que falta esa pieza. Se instala una vez y no se vuelve a tocar.


LO UNICO QUE HAY QUE TENER CLARO
-----------------------------------------------------------------------------
Esa pieza de Microsoft viene en dos versiones, de 32 y de 64 bits, y
{"   TIENE QUE SER LA MISMA QUE LA DEL PROGRAMA QUE LA VA A USAR."}

   Este DorneMex es de {bits} BITS.
   Por tanto necesitas la pieza de {bits} bits, que es el fichero:

        {hay}

   NO vale la otra ({noSirve}).

No te fijes en si tu Windows es de 32 o de 64: eso no manda aqui. Manda la
anchura del programa, y la de este es {bits}.


PASO 1 - ABRIR LA PAGINA DE DESCARGA
-----------------------------------------------------------------------------
Abre esta direccion en el navegador (Chrome, Edge, el que uses):

    {PaginaDeMicrosoft}

Si ese enlace no funciona, busca en Google:
    Microsoft Access Database Engine 2016 Redistributable
y entra en el resultado que sea de microsoft.com. Es una pagina oficial de
Microsoft y la descarga es gratuita.


PASO 2 - ELEGIR EL FICHERO CORRECTO  <-- EL PASO QUE SE FALLA
-----------------------------------------------------------------------------
Pulsa el boton ""Descargar"" (o ""Download"", si la pagina sale en ingles).

Te saldra una lista con DOS ficheros para marcar. Son estos:

    [ ]  {FicheroDe32}          77,8 MB
    [ ]  {FicheroDe64}      79,5 MB

{recuadro}

Si marcas los dos, te descargara los dos y te hara dudar. Marca uno.

Pulsa ""Siguiente"" / ""Next"" y espera a que se descargue.


PASO 3 - INSTALARLO
-----------------------------------------------------------------------------
Abre el fichero que acabas de descargar (normalmente estara en la carpeta
""Descargas""; en el navegador te saldra abajo, o arriba a la derecha).

Puede que Windows te pregunte si permites que haga cambios en el equipo:
di que SI.

Luego: Siguiente -> acepto los terminos -> Instalar -> Finalizar.


PASO 4 - VOLVER A ABRIR DorneMex
-----------------------------------------------------------------------------
Cierra DorneMex del todo si lo tienes abierto, y vuelve a abrirlo.
Ya deberia dejarte entrar con normalidad.


=============================================================================
SI ALGO SALE MAL
=============================================================================


A) ""Windows ha protegido su PC"" (una pantalla azul al abrir el fichero)
-----------------------------------------------------------------------------
Es el aviso que pone Windows a los programas descargados de internet. El
fichero es de Microsoft y no tiene ningun problema.

Pulsa el enlace pequeno ""Mas informacion"" y luego el boton
""Ejecutar de todas formas"".


B) ""You cannot install the {bits}-bit version ... because you currently have
   {bitsDelOtro}-bit Office products installed""
-----------------------------------------------------------------------------
(Sale en ingles aunque tu Windows este en espanol. Habla de versiones de 32 y
64 bits y de productos de Office ya instalados.)

Significa que en este ordenador hay un Office de {bitsDelOtro} bits y Microsoft, por
precaucion, no te deja poner al lado la pieza de {bits} bits. NO hay que
desinstalar Office: se puede, y conviven bien. Solo hay que arrancar la
instalacion de otra manera:

  1. Pulsa la tecla de Windows y escribe:  cmd
  2. Sobre ""Simbolo del sistema"", pulsa con el BOTON DERECHO y elige
     ""Ejecutar como administrador"". Di que si a la pregunta de Windows.
  3. En la ventana negra, escribe esto tal cual y pulsa Enter:

         cd %USERPROFILE%\Downloads

  4. Y ahora esto, tambien tal cual, y Enter (ojo al espacio antes de la barra):

         {hay} /quiet

  5. No veras ninguna ventana ni ninguna barra de progreso: es normal, eso es
     lo que significa ""/quiet"". Espera medio minuto, cierra la ventana negra
     y vuelve a abrir DorneMex.

  (Si la descarga no esta en ""Descargas"", en el paso 3 pon la carpeta donde
   la tengas, por ejemplo:  cd C:\Users\TuNombre\Escritorio )


C) Sigue sin funcionar
-----------------------------------------------------------------------------
En la carpeta del programa hay un fichero llamado ""comprobar_access.bat"".
Haz doble clic: no instala ni cambia nada, solo mira que hay en este ordenador
y lo enseña en una ventana. Hazle una foto y mandasela a quien te da soporte
de DorneMex; con eso se resuelve en un minuto.


=============================================================================
PARA QUIEN DA EL SOPORTE
=============================================================================
Este proceso de DorneMex es de {bits} bits, asi que necesita un proveedor OLE DB
de Access de {bits} bits. Acepta cualquiera de estos dos:

    Microsoft.ACE.OLEDB.12.0   (Access Database Engine 2010)
    Microsoft.ACE.OLEDB.16.0   (Access Database Engine 2016, y el que registra
                                el ""Office 16 Click-to-Run Extensibility
                                Component"" que trae Office)

En ""Ayuda -> Informacion de empresa"" hay una linea, ""Proveedor de Access en
uso"", que dice cual esta usando este ordenador.

Normalmente esto NO deberia pasar: desde la release691 el instalador de DorneMex
mira que componente de Access tiene ya el ordenador y pone la version del
programa que le va -- de 32 o de 64 bits -- sin instalar ni descargar nada. Si
estas leyendo esto es que este equipo no tenia NINGUNO de los dos, o que el
programa se copio a mano sin pasar por el instalador.
";
        }
    }
}
