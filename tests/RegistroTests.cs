/*
 * Checks the commands issued when registering or removing the machine service and the per-user
 * autostart. The sc and schtasks found through PATH write one line per call to a .txt file in the
 * test home, with each argument in brackets, and Llamadas reads it back. The Run value comes from
 * Mono's file-based registry under HOME.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace EldeLor.Pruebas;

/// <summary>Las órdenes de registro, con sc.exe y schtasks.exe de pega en el PATH y el registro de Mono en el HOME de la prueba.</summary>
public class RegistroTests
{
    /// <summary>
    /// Throws if the tool was never called, because the file then does not exist.
    /// </summary>
    private static string[] Llamadas(Instalacion i, string herramienta) => File.ReadAllLines(Path.Combine(i.Home, herramienta + ".txt"));

    private static string ValorRun(Instalacion i)
    {
        string ruta = Path.Combine(i.Home, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/run/values.xml");
        // Null covers both a missing values file and a missing entry, which is how the removal is
        // checked.
        return File.Exists(ruta) ? XDocument.Load(ruta).Descendants("value").FirstOrDefault(v => (string)v.Attribute("name") == "EldeLor Actualizador")?.Value : null;
    }

    [Fact]
    public void InstalarServicio_lo_crea_lo_arranca_y_programa_la_tarea_de_SYSTEM()
    {
        using var i = new Instalacion();
        Assert.Equal(0, i.Ejecutar("--instalar-servicio"));

        var sc = Llamadas(i, "sc");
        // Keeps the first bracketed argument of each call, the subcommand, so this fixes both
        // which sc calls run and their order.
        Assert.Equal(new[] { "delete", "create", "description", "failure", "start" }, sc.Select(l => l.Substring(1, l.IndexOf(']') - 1)));
        Assert.Equal("[create][PelsanorEldeLorActualizador][binPath=][\"" + Path.Combine(i.Programa, "EldeLor.exe")
                     + "\" --servicio][start=][auto][DisplayName=][EldeLor - Actualizador]", sc[1]);
        Assert.EndsWith("[actions=][restart/60000/restart/60000/restart/60000]", sc[3]);
        Assert.Equal(new[] { "[/Create][/TN][EldeLor Actualizador][/TR][\"sc.exe\" start PelsanorEldeLorActualizador][/SC][HOURLY][/MO][1][/RU][SYSTEM][/F]" },
                     Llamadas(i, "schtasks"));
    }

    [Fact]
    public void QuitarServicio_lo_borra_con_su_tarea()
    {
        using var i = new Instalacion();
        Assert.Equal(0, i.Ejecutar("--quitar-servicio"));

        Assert.Equal(new[] { "[delete][PelsanorEldeLorActualizador]" }, Llamadas(i, "sc"));
        Assert.Equal(new[] { "[/Delete][/TN][EldeLor Actualizador][/F]" }, Llamadas(i, "schtasks"));
    }

    [Fact]
    public void RegistrarUsuario_deja_Run_tarea_y_copia_en_marcha_y_QuitarUsuario_los_quita()
    {
        using var i = new Instalacion("1.0.0");
        i.Publicar("2.0.0");                            // la copia que arranca lanza y termina sola
        // The task name carries Environment.UserName, so each user gets a separate task.
        string exe = "\"" + Path.Combine(i.Programa, "EldeLor.exe") + "\"", tarea = "[EldeLor Actualizador (" + Environment.UserName + ")]";

        Assert.Equal(0, i.Ejecutar("--registrar-usuario"));
        Assert.Equal(exe + " --usuario --inicio-sesion", ValorRun(i));
        Assert.Equal("[/Create][/TN]" + tarea + "[/TR][" + exe + " --usuario][/SC][HOURLY][/MO][1][/F]", Llamadas(i, "schtasks")[0]);
        Assert.EndsWith("/CURRENTUSER", Instalacion.Esperar(Path.Combine(i.Datos, "descargas", "instalador.txt")));

        Assert.Equal(0, i.Ejecutar("--quitar-usuario"));
        Assert.Null(ValorRun(i));
        // Index 1 relies on the delete call being appended to the same schtasks file after the
        // create call.
        Assert.Equal("[/Delete][/TN]" + tarea + "[/F]", Llamadas(i, "schtasks")[1]);
    }
}
