/*
 * Runs the update loop in three ways: as a per-user process, as a service under mono-service until
 * SIGTERM, and on a thread in this process that Actualizador.Avisar wakes early. Each test
 * publishes a version on its Instalacion's local server and polls until the installer's argument
 * file or the server's request count shows the effect.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace EldeLor.Pruebas;

/// <summary>El bucle: la copia del usuario, el servicio y el «aplícala ya».</summary>
public class BucleTests
{
    [Fact]
    public void Usuario_comprueba_tras_la_espera_corta_lanza_para_mi_y_sale()
    {
        using var i = new Instalacion("1.0.0");
        i.Publicar("2.0.0");

        Assert.Equal(0, i.Ejecutar("--usuario"));
        Assert.EndsWith("/NORESTART\t/CURRENTUSER", Instalacion.Esperar(Path.Combine(i.Datos, "descargas", "instalador.txt")));
    }

    [Fact]
    public void Servicio_corre_el_bucle_para_todos_hasta_SIGTERM()
    {
        using var i = new Instalacion("1.0.0");
        // The folder name includes this process id so it is unique to the run. Service data lands
        // under /usr/share, and the finally block removes it even if an assertion fails.
        string carpeta = "EldeLorPrueba" + Process.GetCurrentProcess().Id, comun = Path.Combine("/usr/share", carpeta);
        string cerrojo = Path.Combine(i.Raiz, "servicio.lock");
        i.Configurar("carpeta_datos", carpeta);
        i.Publicar("2.0.0");
        try
        {
            // --no-daemon keeps the service in the foreground as p, and -l names the lock file
            // that must be gone once it stops.
            using var p = Process.Start(i.Orden("mono-service", "--no-daemon -l:" + cerrojo + " -d:" + i.Programa + " EldeLor.exe --servicio"));
            Assert.EndsWith("/NORESTART\t/ALLUSERS", Instalacion.Esperar(Path.Combine(comun, "actualizador", "descargas", "instalador.txt")));
            Assert.False(p.HasExited);                  // lanzado y para todos: sigue en marcha

            Process.Start("kill", p.Id.ToString()).WaitForExit();
            Assert.True(p.WaitForExit(20000));
            Assert.False(File.Exists(cerrojo));
        }
        finally { Directory.Delete(comun, true); }
    }

    [Fact]
    public void Avisar_despierta_al_bucle_sin_esperar_el_paseo()
    {
        using var i = new Instalacion();
        i.Publicar("1.0.0");                            // la instalada: el bucle se queda en su paseo de 30–60 s
        string version = Path.Combine(Configuracion.CarpetaPrograma, "version.txt");
        File.WriteAllText(version, "1.0.0");
        // Orden is not used here, so the settings a child process would get are put into this
        // process before Configuracion.Cargar reads them.
        Environment.SetEnvironmentVariable("ELDELOR_URL", i.Url + "publicado.json");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", i.Home);
        Entorno.ParaTodos = false;
        Entorno.Config = Configuracion.Cargar();

        using var parar = new ManualResetEvent(false);
        var hilo = new Thread(() => Actualizador.Bucle(false, parar));
        hilo.Start();
        try
        {
            Assert.True(Instalacion.Hasta(() => i.Veces("publicado.json") == 1, 20));
            Actualizador.Avisar();
            Assert.True(Instalacion.Hasta(() => i.Veces("publicado.json") == 2, 15));
        }
        finally
        {
            parar.Set(); hilo.Join();
            File.Delete(version);
            Environment.SetEnvironmentVariable("ELDELOR_URL", null);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        }
    }
}
