/*
 * Main reads the command-line flags and runs this one executable as one of several roles. Those
 * roles are the Windows service, a one-shot install or removal action, or the per-user background
 * copy. Configuration is loaded into the shared Entorno.Config before anything else, because every
 * role reads it. The Servicio class runs the same Actualizador.Bucle as the user copy, but on its
 * own thread. OnStop ends it through a shared ManualResetEvent.
 */
using System;
using System.Linq;
using System.Net;
using System.ServiceProcess;
using System.Threading;

namespace EldeLor;

/// <summary>
/// Punto de entrada. Un solo EXE, varios papeles:
///   --servicio           lo arranca el SCM (SYSTEM)
///   --usuario [--inicio-sesion]   lo arranca la tarea de la cuenta / el Run
///   --cerrar             termina las copias de usuario
///   --instalar-servicio / --quitar-servicio / --avisar
///   (ninguno)            no hace nada (devuelve 1)
/// </summary>
internal static class Programa
{
    [STAThread]
    private static int Main(string[] args)
    {
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        // Flags are matched case-insensitively anywhere in args, so their order does not matter.
        // The first matching branch below wins: for example "--servicio --usuario" runs the
        // service.
        bool Tiene(string a) => args.Any(x => string.Equals(x, a, StringComparison.OrdinalIgnoreCase));
        try
        {
            // Every later branch reads Entorno.Config, so it has to be set before the flags are
            // dispatched.
            Entorno.Config = Configuracion.Cargar();
        }
        catch (Exception)
        {
            // A failed configuration load ends the process with exit code 2 and nothing is logged.
            return 2;
        }
        // This must be set before dispatch so that the service-level operations see the all-users
        // mode.
        Entorno.ParaTodos = Tiene("--servicio") || Tiene("--para-todos")
            || Tiene("--instalar-servicio") || Tiene("--quitar-servicio") || Tiene("--parar-servicio");
        if (Tiene("--servicio"))
        {
            // ServiceBase.Run blocks until the SCM stops the service.
            ServiceBase.Run(new Servicio());
            return 0;
        }
        if (Tiene("--instalar-servicio")) return Registro.InstalarServicio();
        if (Tiene("--quitar-servicio")) return Registro.QuitarServicio();
        if (Tiene("--parar-servicio")) return Registro.PararServicio();
        if (Tiene("--registrar-usuario")) return Registro.RegistrarUsuario();
        if (Tiene("--quitar-usuario")) return Registro.QuitarUsuario();
        if (Tiene("--cerrar")) return Registro.CerrarOtros();
        if (Tiene("--avisar")) return Actualizador.Avisar();
        if (Tiene("--comprobar")) return (int)Actualizador.Comprobar();
        if (Tiene("--usuario"))
        {
            // The Local\ prefix makes the mutex per session, keyed by the configured Clave. When
            // another copy in the same session already owns it, solo is false and this copy exits
            // with 0.
            using var uso = new Mutex(true, @"Local\Pelsanor-" + Entorno.Config.Clave + "-actualizador", out var solo);
            if (!solo) return 0;
            // Nothing in this process ever sets the event, so the loop runs until the process
            // ends.
            using var parar = new ManualResetEvent(false);
            Actualizador.Bucle(Tiene("--inicio-sesion"), parar);
            return 0;
        }
        // With no recognised flag, the process returns 1.
        return 1;
    }
}

/// <summary>Servicio del sistema: corre el bucle del actualizador en un hilo propio.</summary>
internal sealed class Servicio : ServiceBase
{
    private Thread _hilo;
    /// <summary>
    /// OnStop signals this event so that the loop running on _hilo can finish.
    /// </summary>
    private readonly ManualResetEvent _parar = new ManualResetEvent(false);

    public Servicio()
    {
        ServiceName = Entorno.Config.NombreServicio;
        CanStop = true;
        CanShutdown = true;
    }

    protected override void OnStart(string[] args)
    {
        _hilo = new Thread(() =>
        {
            // Exceptions from the loop are logged so they do not take down the service process.
            try { Actualizador.Bucle(false, _parar); }
            catch (Exception e) { Entorno.Log("Error del servicio: " + e); }
        }) { IsBackground = true, Name = "Actualizador" };
        _hilo.Start();
    }

    protected override void OnStop()
    {
        _parar.Set();
        // The wait is bounded at 10 seconds. Because the thread is a background thread, it does
        // not keep the process alive after that.
        _hilo?.Join(TimeSpan.FromSeconds(10));
    }

    protected override void OnShutdown() => OnStop();
}
