/*
 * Checks the rules under a single check: reading both manifest layouts, equal, lower and forced
 * versions, hash mismatches, the small package, retry delays, and exit codes for bad
 * configuration. Most tests run the executable against an Instalacion and then read estado.json,
 * the log or the server's request counts. Manifiesto.Leer and Estado.EsperaTras are called
 * directly.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace EldeLor.Pruebas;

/// <summary>Las reglas en las que descansa `--comprobar`.</summary>
public class ReglasTests
{
    [Fact]
    public void Manifiesto_lee_los_dos_formatos_y_rechaza_lo_que_no_vale()
    {
        var direccion = new Uri("https://ejemplo.test/canal/publicado.json");
        var m = Manifiesto.Leer("{\"forzar\": true, \"reintento\": \"b\", \"frontend\": {\"version\": \"3.0\", \"url\": \"EldeLor.exe\", \"sha256\": \"AB\"},"
                              + " \"package\": {\"base\": \"1.4.0\", \"url\": \"https://otro.test/p.zip\", \"sha256\": \"cd\", \"size\": 7}}", direccion);
        // "3.0" must equal Version(3, 0, 0), so a missing build part is filled in.
        Assert.Equal(new Version(3, 0, 0), m.Version);
        Assert.True(m.Forzar);
        Assert.Equal("b", m.Reintento);
        Assert.Equal("https://ejemplo.test/canal/EldeLor.exe", m.Instalador.Url);   // relativa al manifiesto
        // "AB" comes back as "ab": hashes are kept lowercase.
        Assert.Equal("ab", m.Instalador.Sha256);
        Assert.Equal(("1.4.0", 7L), (m.BasePaquete, m.Paquete.Tamano));

        // The older layout has version at the top level and the installer under installer instead
        // of frontend.
        var viejo = Manifiesto.Leer("{\"version\": \"2.1.0\", \"installer\": {\"url\": \"http://127.0.0.1/i.exe\", \"sha256\": \"ef\"},"
                                  + " \"package\": {\"url\": \"http://ejemplo.test/p.zip\", \"sha256\": \"cd\"}}", direccion);
        Assert.Equal(new Version(2, 1, 0), viejo.Version);
        Assert.Equal("http://127.0.0.1/i.exe", viejo.Instalador.Url);              // loopback sí
        Assert.Null(viejo.Paquete);                                                // ni https ni loopback: fuera

        // An unreadable version rejects the whole manifest rather than leaving a manifest without
        // one.
        Assert.Null(Manifiesto.Leer("{\"frontend\": {\"version\": \"tres\"}}", direccion));
    }

    [Fact]
    public void La_version_instalada_no_hace_nada_y_limpia_los_intentos_una_menor_solo_con_forzar()
    {
        using var i = new Instalacion("2.0.0");
        string estado = Path.Combine(i.Datos, "estado.json"), log = Path.Combine(i.Datos, "actualizador.log");
        Directory.CreateDirectory(i.Datos);
        // Two attempts are recorded for 2.0.0; finding that version installed must log the count
        // and reset it to 0.
        File.WriteAllText(estado, "{\"version\":\"2.0.0\",\"reintento\":\"\",\"intentos\":2,\"ultimo\":\"2026-01-01T00:00:00Z\",\"siguiente\":\"2026-01-01T00:00:00Z\"}");
        i.Publicar("2.0.0");
        Assert.Equal(0, i.Ejecutar("--comprobar"));
        Assert.Contains("Versión 2.0.0 instalada (intentos: 2)", i.Leer(log));
        Assert.Contains("\"intentos\":0", i.Leer(estado));

        i.Publicar("1.0.0");
        Assert.Equal(0, i.Ejecutar("--comprobar"));
        // A lower version without forzar is not even downloaded.
        Assert.Equal(0, i.Veces("EldeLor-1.0.0.exe"));

        i.Publicar("1.0.0", "\"forzar\": true, ");
        Assert.Equal(2, i.Ejecutar("--comprobar"));
        Assert.Contains("Instalando 1.0.0 (vuelta atrás)", i.Leer(log));
    }

    [Fact]
    public void Un_sha256_distinto_se_borra_se_descarta_y_no_se_vuelve_a_bajar()
    {
        using var i = new Instalacion("1.0.0");
        string falso = new string('0', 64);
        i.Subir("EldeLor-2.0.0.exe");
        // The manifest's hash differs from the one Subir returned, so the download fails
        // verification.
        i.Manifiesto("{\"frontend\": {\"version\": \"2.0.0\", \"url\": \"EldeLor-2.0.0.exe\", \"sha256\": \"" + falso + "\"}}");

        Assert.Equal(0, i.Ejecutar("--comprobar"));
        Assert.Empty(Directory.GetFiles(Path.Combine(i.Datos, "descargas")));
        Assert.Equal(falso, i.Leer(Path.Combine(i.Datos, "descartados.txt")).Trim());

        // The second run skips the download because the hash is in descartados.txt, so the server
        // has counted only one request.
        Assert.Equal(0, i.Ejecutar("--comprobar"));
        Assert.Equal(1, i.Veces("EldeLor-2.0.0.exe"));
    }

    [Fact]
    public void El_paquete_pequeno_saca_el_aplicador_del_zip_y_lo_lanza_con_sus_argumentos()
    {
        using var i = new Instalacion("1.0.0");
        // The installed base-id.txt matches the package's base 1.4.0, so the package is used
        // instead of the full installer, as the zero count below confirms.
        File.WriteAllText(Path.Combine(i.Programa, "base-id.txt"), "1.4.0");
        string zip = Path.Combine(i.Raiz, "p.zip");
        using (var z = ZipFile.Open(zip, ZipArchiveMode.Create))
            z.CreateEntryFromFile(Path.Combine(Instalacion.Salida, "Instalador.exe"), "aplicador.exe");
        string sha = i.Subir("paquete-2.0.0.zip", zip);
        i.Publicar("2.0.0", "\"package\": {\"base\": \"1.4.0\", \"url\": \"paquete-2.0.0.zip\", \"sha256\": \"" + sha + "\"}, ");

        using var p = i.Arrancar("--comprobar");
        p.WaitForExit();
        Assert.Equal(2, p.ExitCode);
        // The aplicador gets the zip's path, the id of the running program and /CURRENTUSER. p is
        // mono running the executable, so p.Id is that id.
        Assert.Equal(Path.Combine(i.Datos, "descargas", "paquete-2.0.0.zip") + "\t" + p.Id + "\t/CURRENTUSER",
                     Instalacion.Esperar(Path.Combine(i.Datos, "descargas", "instalador.txt")));
        Assert.Equal(0, i.Veces("EldeLor-2.0.0.exe"));
    }

    [Fact]
    public void Las_esperas_escalonan_y_un_reintento_nuevo_vuelve_a_empezar()
    {
        // Attempt 1 waits 5 minutes, 2 one hour, 3 six hours, and 4 or more 24 hours, as attempt 9
        // shows.
        Assert.Equal(new[] { TimeSpan.FromMinutes(5), TimeSpan.FromHours(1), TimeSpan.FromHours(6), TimeSpan.FromHours(24), TimeSpan.FromHours(24) },
                     new[] { 1, 2, 3, 4, 9 }.Select(Estado.EsperaTras));

        using var i = new Instalacion("1.0.0");
        i.Publicar("2.0.0");
        Assert.Equal(2, i.Ejecutar("--comprobar"));    // intento 1: el siguiente, dentro de 5 min
        i.Publicar("2.0.0", "\"reintento\": \"b\", ");
        Assert.Equal(2, i.Ejecutar("--comprobar"));
        // The new reintento "b" restarts the count, so two launches leave 1 attempt. The second
        // run was not held back by the 5-minute wait.
        Assert.Contains("\"reintento\":\"b\",\"intentos\":1,", i.Leer(Path.Combine(i.Datos, "estado.json")));
    }

    [Fact]
    public void Sin_campo_obligatorio_o_con_clave_rara_sale_con_2_y_sin_orden_con_1()
    {
        using var i = new Instalacion();
        // No argument exits with 1. --avisar exits with 0 when the settings are valid, and with 2
        // once clave is changed or url is removed.
        Assert.Equal(1, i.Ejecutar());
        Assert.Equal(0, i.Ejecutar("--avisar"));

        i.Configurar("clave", "Elde-Lor");
        Assert.Equal(2, i.Ejecutar("--avisar"));
        i.Configurar("clave", "EldeLor");
        i.Configurar("url", null);
        Assert.Equal(2, i.Ejecutar("--avisar"));
    }
}
