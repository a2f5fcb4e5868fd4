/*
 * These methods install and remove the system service and the per-user copy, and return values
 * that Main passes back as exit codes. The service is created with sc.exe. It gets
 * restart-on-failure actions and an hourly SYSTEM scheduled task that starts it again. The user
 * copy is registered in the HKCU Run key and in an hourly per-user task. Every external command
 * goes through Ejecutar, which quotes the arguments, waits up to 30 seconds and returns the exit
 * code, or -1 when the call fails.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.ServiceProcess;

namespace EldeLor;

/// <summary>
/// Instalar y quitar el servicio y la tarea (--instalar-servicio,
/// --quitar-servicio), y la copia de usuario.
/// </summary>
internal static class Registro
{
    private const string ClaveRun = @"Software\Microsoft\Windows\CurrentVersion\Run";

    private static Configuracion C => Entorno.Config;
    private static string Exe => Path.Combine(Configuracion.CarpetaPrograma, "EldeLor.exe");
    private static string Sc => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "sc.exe");

    public static bool EsAdministrador()
    {
        using var id = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
    }

    public static int InstalarServicio()
    {
        // Without elevation, the method logs the problem and returns exit code 5.
        if (!EsAdministrador()) { Entorno.Log("--instalar-servicio necesita administrador"); return 5; }

        // Any earlier service is stopped and deleted first, but its task is kept, since the /F
        // below overwrites it.
        QuitarServicio(false);
        // The executable path is quoted so paths with spaces work. Ejecutar then wraps this whole
        // value in quotes and escapes the inner quotes as \".
        string binPath = "\"" + Exe + "\" --servicio";
        int rc = Ejecutar(Sc, "create", C.NombreServicio, "binPath=", binPath, "start=", "auto",
                          "DisplayName=", C.Nombre + " - Actualizador");
        // Only a failed create aborts the install. The later description, failure, start and
        // schtasks results are ignored.
        if (rc != 0) { Entorno.Log("sc create devolvió " + rc); return rc; }
        Ejecutar(Sc, "description", C.NombreServicio,
                 "Mantiene " + C.Nombre + " al día: instala en silencio las versiones nuevas con el programa cerrado (Pelsanor).");
        // Si se para, vuelve solo.
        Ejecutar(Sc, "failure", C.NombreServicio, "reset=", "86400",
                 "actions=", "restart/60000/restart/60000/restart/60000");
        // The reset value of 86400 seconds clears the failure count after a day. Each of the first
        // three failures triggers a restart after 60000 ms.
        Ejecutar(Sc, "start", C.NombreServicio);

        // Y cada hora, como SYSTEM, se vuelve a arrancar por si está parado.
        Ejecutar("schtasks.exe", "/Create", "/TN", C.NombreTarea,
                 "/TR", "\"" + Sc + "\" start " + C.NombreServicio, "/SC", "HOURLY", "/MO", "1", "/RU", "SYSTEM", "/F");
        Entorno.Log("Servicio instalado");
        return 0;
    }

    public static int QuitarServicio(bool borrarTarea = true)
    {
        try
        {
            // Any exception is swallowed (a missing service, a failed stop, or the 20-second wait
            // timing out), so the delete below is still attempted.
            using var sc = new ServiceController(C.NombreServicio);
            if (sc.Status != ServiceControllerStatus.Stopped)
            {
                sc.Stop();
                sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(20));
            }
        }
        catch (Exception) { }
        // The delete always runs, and its exit code is ignored, even when the service does not
        // exist.
        Ejecutar(Sc, "delete", C.NombreServicio);
        if (borrarTarea) Ejecutar("schtasks.exe", "/Delete", "/TN", C.NombreTarea, "/F");
        return 0;
    }

    /// <summary>Para el servicio sin quitarlo.</summary>
    public static int PararServicio()
    {
        try
        {
            using var sc = new ServiceController(C.NombreServicio);
            if (sc.Status != ServiceControllerStatus.Stopped) sc.Stop();
            // The 30-second wait returns at once when the service is already stopped.
            sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
        }
        catch (Exception) { }                     // no existe: nada que parar
        return 0;
    }

    /// <summary>
    /// The current user name is added so that each account gets its own task, separate from the
    /// SYSTEM task.
    /// </summary>
    private static string TareaUsuario => C.NombreTarea + " (" + Environment.UserName + ")";

    // ---- la copia de usuario ----------------------------------------------

    public static int RegistrarUsuario()
    {
        try
        {
            // CreateSubKey opens the Run key, or creates it if it is missing. The value starts the
            // user copy with --inicio-sesion at logon.
            using var run = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(ClaveRun);
            run.SetValue(C.NombreTarea, "\"" + Exe + "\" --usuario --inicio-sesion");
        }
        catch (Exception e) { Entorno.Log("No se pudo añadir al inicio de sesión: " + e.Message); }

        // This hourly task relaunches the user copy. Extra launches exit straight away because of
        // the per-session mutex in Main.
        Ejecutar("schtasks.exe", "/Create", "/TN", TareaUsuario,
                 "/TR", "\"" + Exe + "\" --usuario", "/SC", "HOURLY", "/MO", "1", "/F");

        try   // y ya, de arranque
        {
            // The user copy is started immediately. Dispose only releases the handle, so the child
            // process keeps running.
            var p = new ProcessStartInfo(Exe, "--usuario") { UseShellExecute = false, CreateNoWindow = true };
            Process.Start(p)?.Dispose();
        }
        catch (Exception e) { Entorno.Log("No se pudo arrancar: " + e.Message); }
        return 0;
    }

    public static int QuitarUsuario()
    {
        try
        {
            using var run = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(ClaveRun, true);
            // The null check covers a missing key, and passing false to DeleteValue means a
            // missing value does not throw.
            run?.DeleteValue(C.NombreTarea, false);
        }
        catch (Exception) { }
        Ejecutar("schtasks.exe", "/Delete", "/TN", TareaUsuario, "/F");
        CerrarOtros();                            // y la copia que haya en marcha
        return 0;
    }

    /// <summary>Termina las demás copias que corren desde la carpeta del programa.</summary>
    public static int CerrarOtros()
    {
        // The current process is excluded, so --cerrar does not kill itself.
        int yo = Process.GetCurrentProcess().Id;
        foreach (var p in Process.GetProcessesByName("EldeLor"))
        {
            using (p)
            {
                try
                {
                    // Only copies started from the program folder are killed. Reading MainModule
                    // can throw, for example when access is denied, and such processes are skipped
                    // by the catch.
                    if (p.Id != yo
                        && string.Equals(Path.GetDirectoryName(p.MainModule.FileName),
                                         Configuracion.CarpetaPrograma, StringComparison.OrdinalIgnoreCase))
                    {
                        p.Kill();
                        // The method waits up to 5 seconds for each killed process.
                        p.WaitForExit(5000);
                    }
                }
                catch (Exception) { }
            }
        }
        return 0;
    }

    private static int Ejecutar(string exe, params string[] args)
    {
        try
        {
            // An argument without spaces or quotes passes through unchanged, such as binPath=. Any
            // other argument, including an empty one, is wrapped in quotes with its inner quotes
            // escaped, so an empty argument becomes "".
            string linea = string.Join(" ", args.Select(a =>
                a.Length > 0 && a.IndexOfAny(new[] { ' ', '"' }) < 0 ? a : "\"" + a.Replace("\"", "\\\"") + "\""));
            var p = new ProcessStartInfo(exe, linea) { UseShellExecute = false, CreateNoWindow = true };
            using var h = Process.Start(p);
            // When the process is still running after 30 seconds, reading ExitCode throws. The
            // catch then logs the error and returns -1.
            h.WaitForExit(30_000);
            return h.ExitCode;
        }
        catch (Exception e) { Entorno.Log(exe + ": " + e.Message); return -1; }
    }
}
