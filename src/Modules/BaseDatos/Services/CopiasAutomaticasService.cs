using System.Timers;
using SolvaDor.Modules.BaseDatos.Models;
using SolvaDor.Shared.Config;
using SolvaDor.Shared.Models;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.BaseDatos.Services;

// Las copias que se hacen SOLAS: al cerrar el programa y cada N horas estando abierto.
//
// Separado de CopiaSeguridadService a propósito: ese sabe hacer copias y restaurarlas; aquí
// vive lo que decide SI ha llegado el momento de hacer una.
public static class CopiasAutomaticasService
{
    // Quién pide una copia. Queda escrito en el registro de actividad y en la pantalla, para que
    // ante un susto se distinga la que hizo uno mismo de la que hizo el programa solo.
    public const string MotivoManual = "A mano";
    public const string MotivoAutomatica = "Automática";
    public const string MotivoCierre = "Al cerrar el programa";
    public const string MotivoAntesDeRestaurar = "Antes de restaurar";

    // Mínimo ABSOLUTO entre copias que hace el propio programa, aunque la configuración tenga el
    // tiempo a 0: no se puede arriesgar a que una configuración rara se ponga a hacer una copia
    // cada pocos segundos y llene el disco. La copia A MANO no lleva esto encima.
    public const int MinimoAbsolutoMinutos = 5;

    private static readonly object Candado = new();
    /// <summary>
    /// Guarded by Candado; it only stops overlapping copies inside this process, and the turn on
    /// the folder covers other workstations.
    /// </summary>
    private static bool _copiaEnCurso;
    private static System.Timers.Timer? _temporizador;

    // Con el programa abierto, aquí: así la "empresa abierta" y la carpeta de ficheros son las
    // que son en el momento de copiar, y no un dato viejo de cuando se arrancó.
    public static OrigenCopia? ConstruirOrigen()
    {
        var empresa=AppSession.CurrentCompany;
        if(empresa==null)return null;
        // The Access database path is only looked up for Access companies, and if the lookup fails
        // the path stays empty.
        bool esPostgres=empresa.Motor==MotorBaseDatos.Postgres;
        string rutaAccess="";
        if(!esPostgres)
        {
            try{rutaAccess=AppSession.RutaBaseDatosEmpresa;}catch(Exception){}
        }
        return new OrigenCopia
        {
            CodigoEmpresa=empresa.Codigo,
            NombreEmpresa=empresa.NombreEmpresa,
            EsPostgres=esPostgres,
            CarpetaEmpresa=empresa.PathFicheros??"",
            RutaBaseDatosAccess=rutaAccess,
            BaseDatosPostgres=empresa.BaseDatosPostgres??"",
            RutaPermisos=AppConfig.Motor==MotorBaseDatos.Postgres ? "" : AppConfig.RutaPermisos,
            CarpetaPrograma=AppContext.BaseDirectory,
            Usuario=AppSession.CurrentUser?.Usuario??"",
            VersionPrograma="1.1.000"
        };
    }

    // Cómo se saca el volcado de PostgreSQL para meterlo en la copia. Null si la empresa no
    // está en PostgreSQL o no hay configuración de PostgreSQL.
    public static Func<string, string>? VolcadoPostgres(OrigenCopia origen)
    {
        if(!origen.EsPostgres || AppConfig.Postgres==null)return null;
        var pg=AppConfig.Postgres;
        // The function returns "" on success or the error message, and never throws; it waits
        // synchronously on the async backup, run off the UI thread (the close-time copy runs on
        // it, and the backup's awaits would wait for it).
        return destino =>
        {
            try
            {
                var options=new PostgreSqlBackupOptions(
                    pg.Host,pg.Puerto,origen.BaseDatosPostgres,pg.Usuario,pg.ObtenerContrasenaEnClaro());
                Task.Run(()=>new PostgreSqlBackupService().CreateBackupAsync(options,destino)).GetAwaiter().GetResult();
                return "";
            }
            catch(Exception x){return x.Message;}
        };
    }

    // Cómo se restaura un volcado de PostgreSQL en la base indicada.
    // La copia se monta SIEMPRE como base aparte (nunca encima de la que se está usando).
    public static Func<string, string>? RestauracionPostgres(string baseDatos, bool limpiarAntes)
    {
        // Returns null when there is no PostgreSQL configuration or no target database name.
        if(AppConfig.Postgres==null || string.IsNullOrWhiteSpace(baseDatos))return null;
        var pg=AppConfig.Postgres;
        return volcado =>
        {
            try
            {
                var options=new PostgreSqlBackupOptions(
                    pg.Host,pg.Puerto,baseDatos,pg.Usuario,pg.ObtenerContrasenaEnClaro());
                Task.Run(()=>new PostgreSqlBackupService().RestoreBackupAsync(options,volcado,
                    true,limpiarAntes)).GetAwaiter().GetResult();
                return "";
            }
            catch(Exception x){return x.Message;}
        };
    }

    // El corazón de la pantalla "Copia de seguridad": construye el origen, se asegura de que no
    // hay otra copia en marcha (aquí ni en otro puesto con la misma carpeta) y hace la copia.
    public static ResultadoCopia Copiar(
        ContenidoCopia contenido,
        string motivo,
        Action<string>? progreso=null)
    {
        // The check and the set sit in the same lock so that two threads cannot both start a copy;
        // the flag is always cleared in the finally block.
        lock(Candado)
        {
            if(_copiaEnCurso)
                return new ResultadoCopia{Correcto=false,Mensaje="Ya hay una copia de seguridad en marcha."};
            _copiaEnCurso=true;
        }
        try
        {
            var config=ConfiguracionCopiasService.Leer();
            var origen=ConstruirOrigen();
            if(origen==null)
                return new ResultadoCopia{Correcto=false,Mensaje="No hay ninguna empresa abierta, así que no hay nada que copiar."};
            if(!config.ListaParaAutomaticas)
                return new ResultadoCopia{Correcto=false,Mensaje="No hay carpeta de destino configurada para las copias de seguridad."};

            var servicio=new CopiaSeguridadService();
            // The turn is released when this method is left, and it is still held during retention
            // and when the result is written.
            using var turno=servicio.TomarTurno(config.CarpetaDestino);
            if(turno==null)
                return new ResultadoCopia{
                    Correcto=false,
                    Mensaje="Otro puesto está haciendo una copia en esa carpeta ahora mismo. Inténtalo dentro de un momento."};

            var resultado=servicio.CrearCopia(origen,contenido,config.CarpetaDestino,motivo,VolcadoPostgres(origen),progreso);

            // Tras una copia buena, la retención: se borra lo sobrante de copias anteriores.
            if(resultado.Correcto)
            {
                // Retention only runs after a good copy, so a failed copy never deletes the old
                // ones.
                var borradas=servicio.AplicarRetencion(config.CarpetaDestino,config.MaximoCopias);
                foreach(var vieja in borradas)
                    resultado.Avisos.Add("Se ha borrado la copia antigua "+vieja+
                        " (se conservan las "+config.MaximoCopias+" últimas).");
            }

            // El último resultado, que la pantalla enseña.
            config.UltimaCopiaUtc=DateTime.UtcNow;
            config.UltimaCopiaResultado=(resultado.Correcto?"OK ":"ERROR ")+resultado.Mensaje;
            // Si no se puede escribir el fichero de ajustes, la copia sigue siendo buena.
            try{ConfiguracionCopiasService.Guardar(config);}catch(Exception){}

            // El registro de actividad: lo que queda para cuando alguien pregunte
            // "¿y la copia de ayer?".
            Apuntar(resultado.Correcto
                ?$"Copia de seguridad ({motivo}): {Path.GetFileName(resultado.RutaZip)}, "
                 +$"{resultado.Ficheros} fichero(s), {CopiaSeguridadTextos.Tamano(resultado.Bytes)}."
                :"Copia de seguridad ("+motivo+") FALLIDA: "+resultado.Mensaje);
            return resultado;
        }
        catch(Exception ex)
        {
            return new ResultadoCopia{Correcto=false,Mensaje="No se ha podido hacer la copia: "+ex.Message};
        }
        finally
        {
            lock(Candado)_copiaEnCurso=false;
        }
    }

    // El registro de actividad puede no estar disponible. Una copia que sale bien no se cae
    // porque no haya dónde escribir la acción.
    public static void Apuntar(string texto)
    {
        try{new Modules.Documentos.Repositories.AccessVitacoraRepository().RegistrarCopiaSeguridad(texto);}
        catch(Exception){}
    }

    // La automática no se repite a cada rato: si ya se ha hecho una hace poco (de este puesto o de
    // otro que comparte la carpeta), se deja pasar.
    public static bool SobraLaAutomatica(
        ConfiguracionCopias config,
        OrigenCopia origen,
        bool esAlCerrar,
        out string motivo)
    {
        var servicio=new CopiaSeguridadService();
        // Cuántos están usando la base de Access ahora mismo, uno mismo incluido
        // (en PostgreSQL no se cuenta).
        int conectados=origen.EsPostgres ? 0 : servicio.UsuariosConectadosAccess(origen.RutaBaseDatosAccess);
        // Al cerrar, si quedan otros dentro, la copia se deja para el último que salga.
        bool yoMasCerradores=conectados>0;
        bool quedaSoloUno=conectados<=1;

        // With 0 users (PostgreSQL, or an Access count of 0) this rule never applies.
        if(esAlCerrar && yoMasCerradores && !quedaSoloUno)
        {
            motivo="No se hace la copia al cerrar: quedan "+(conectados-1)+" persona(s) más usando el programa. "
                  +"La hará quien salga el último, que es cuando la copia es de fiar.";
            return true;
        }

        var ultima=servicio.FechaUltimaCopia(config.CarpetaDestino);
        if(ultima==null){motivo="";return false;}
        // This compares against local time, so FechaUltimaCopia is taken to return local time.
        double minutos=(DateTime.Now-ultima.Value).TotalMinutes;

        // No se hacen dos copias seguidas, vengan de donde vengan (intervalo o cierre, a mano o no).
        if(minutos<MinimoAbsolutoMinutos)
        {
            motivo="No se hace la copia: ya hay una de hace "+minutos.ToString("N0")+" minuto(s).";
            return true;
        }

        // The last user to close skips the configured interval and is only bound by the 5-minute
        // floor.
        if(esAlCerrar && yoMasCerradores && quedaSoloUno){motivo="";return false;}

        // En los demás casos se deja pasar si hay una copia reciente de CUALQUIER puesto.
        if(config.MinutosEntreAutomaticas>0 && minutos<config.MinutosEntreAutomaticas)
        {
            motivo="No se hace la copia automática: ya hay una de hace "+minutos.ToString("N0")+
                  " minuto(s) en la carpeta "+"(se deja pasar al menos "+config.MinutosEntreAutomaticas+
                  " minutos entre copias automáticas de todos los puestos).";
            return true;
        }
        motivo="";
        return false;
    }

    // La copia que pidan el intervalo o el cierre del programa, con lo que el responsable tenga
    // configurado para las automáticas.
    private static ResultadoCopia CopiarAutomatica(string motivoCopia,bool esAlCerrar)
    {
        var config=ConfiguracionCopiasService.Leer();
        // These checks come before SobraLaAutomatica, which needs the folder and the origin.
        if(!config.ListaParaAutomaticas)
            return new ResultadoCopia{Correcto=false,Mensaje="Sin carpeta de destino configurada."};
        var origen=ConstruirOrigen();
        if(origen==null)
            return new ResultadoCopia{Correcto=false,Mensaje="No hay ninguna empresa abierta."};
        if(SobraLaAutomatica(config,origen,esAlCerrar,out var motivo))
            return new ResultadoCopia{Correcto=false,Mensaje=motivo};
        return Copiar(config.ContenidoParaAutomatica(),motivoCopia);
    }

    // Se llama al guardar la configuración: el tiempo y la carpeta pueden cambiar desde la pantalla,
    // y el temporizador tiene que enterarse sin esperar a reiniciar el programa.
    public static void ReajustarTemporizador()
    {
        try
        {
            var config=ConfiguracionCopiasService.Leer();
            // The previous timer is always dropped first, so switching copies off also stops any
            // timer already running.
            _temporizador?.Stop();
            _temporizador?.Dispose();
            _temporizador=null;
            if(config.CadaHoras<=0 || !config.ListaParaAutomaticas)return;

            var reloj=new System.Timers.Timer(TimeSpan.FromHours(config.CadaHoras).TotalMilliseconds)
            {
                AutoReset=true
            };
            // The copy runs on a worker task, and a copy already in progress makes Copiar return
            // right away instead of piling up.
            reloj.Elapsed+=(_,_)=>Task.Run(()=>
            {
                // Sin empresa abierta (pantalla de inicio) no se hace nada.
                if(AppSession.CurrentCompany==null)return;
                CopiarAutomatica(MotivoAutomatica,esAlCerrar:false);
            });
            reloj.Start();
            _temporizador=reloj;
        }
        catch(Exception){}
    }

    // La que se hace al cerrar la aplicación, si está configurada y hay empresa abierta.
    public static void CopiarAlCerrarSiProcede()
    {
        try
        {
            var config=ConfiguracionCopiasService.Leer();
            if(!config.CopiarAlCerrar || !config.ListaParaAutomaticas)return;
            if(AppSession.CurrentCompany==null)return;
            CopiarAutomatica(MotivoCierre,esAlCerrar:true);
        }
        catch(Exception){}
    }
}
