/*
 * Gives each test a throwaway copy of the program in a fresh temp folder, plus a loopback HTTP
 * server. The constructor creates the folders and starts the server. Publicar, Subir and
 * Manifiesto place files under Web, which Servir returns and records by name for Veces. Orden
 * points HOME, the manifest URL and PATH at this instance, and Dispose closes the server and
 * deletes the folder. Parallel test runs are turned off for the assembly, because some tests
 * change this process's environment and static settings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace EldeLor.Pruebas;

/// <summary>
/// Una instalación de prueba como la ve quien usa el programa: la carpeta del programa
/// (EldeLor.exe, actualizador.json, version.txt), un HOME propio y un servidor en 127.0.0.1
/// que sirve lo publicado y anota lo que le piden.
/// </summary>
internal sealed class Instalacion : IDisposable
{
    public static readonly string Salida = AppDomain.CurrentDomain.BaseDirectory;
    public static readonly string Stubs = Path.GetFullPath(Path.Combine(Salida, "../../../../stubs"));

    public readonly string Raiz = Path.Combine(Path.GetTempPath(), "eldelor-" + Guid.NewGuid().ToString("N"));
    public string Programa => Path.Combine(Raiz, "prog");
    public string Home => Path.Combine(Raiz, "home");
    public string Web => Path.Combine(Raiz, "web");
    public string Datos => Path.Combine(Home, ".local/share/EldeLor/actualizador");
    public readonly string Url;
    private readonly List<string> _pedidos = new List<string>();
    private readonly HttpListener _servidor = new HttpListener();

    public Instalacion(string version = "1.0.0")
    {
        foreach (var d in new[] { Programa, Home, Web }) Directory.CreateDirectory(d);
        foreach (var f in new[] { "EldeLor.exe", "actualizador.json" }) File.Copy(Path.Combine(Salida, f), Path.Combine(Programa, f));
        File.WriteAllText(Path.Combine(Programa, "version.txt"), version);

        var libre = new TcpListener(IPAddress.Loopback, 0);
        // Port 0 makes the system choose a free port; it is read and released so HttpListener can
        // bind the same one.
        libre.Start(); Url = "http://127.0.0.1:" + ((IPEndPoint)libre.LocalEndpoint).Port + "/"; libre.Stop();
        _servidor.Prefixes.Add(Url);
        _servidor.Start();
        _servidor.BeginGetContext(Servir, null);
    }

    private void Servir(IAsyncResult r)
    {
        HttpListenerContext c;
        // The next BeginGetContext is queued before this request is served, so the listener keeps
        // accepting. After Dispose closes it, EndGetContext fails and the chain ends.
        try { c = _servidor.EndGetContext(r); _servidor.BeginGetContext(Servir, null); }
        catch (Exception) { return; }
        string nombre = c.Request.Url.AbsolutePath.TrimStart('/'), ruta = Path.Combine(Web, nombre);
        // Every request is recorded, including those answered with 404; the lock is shared with
        // Veces on the test thread.
        lock (_pedidos) _pedidos.Add(nombre);
        if (File.Exists(ruta)) { var b = File.ReadAllBytes(ruta); c.Response.OutputStream.Write(b, 0, b.Length); }
        else c.Response.StatusCode = 404;
        c.Response.Close();
    }

    public int Veces(string nombre) { lock (_pedidos) return _pedidos.Count(p => p == nombre); }

    /// <summary>Sube un fichero (por defecto el instalador de pega) y devuelve su sha256.</summary>
    public string Subir(string nombre, string origen = null)
    {
        string ruta = Path.Combine(Web, nombre);
        // An existing file of that name is overwritten, and the hash is taken from the served copy
        // as lowercase hex.
        File.Copy(origen ?? Path.Combine(Salida, "Instalador.exe"), ruta, true);
        using (var e = File.OpenRead(ruta)) using (var h = SHA256.Create())
            return string.Concat(h.ComputeHash(e).Select(b => b.ToString("x2")));
    }

    /// <summary>Publica una versión con su instalador en el formato de Pelsanor.</summary>
    public void Publicar(string version, string extra = "")
    {
        string sha = Subir("EldeLor-" + version + ".exe");
        // extra goes straight before the frontend key, so it must end with a comma, as in
        // "forzar": true, .
        Manifiesto("{" + extra + "\"frontend\": {\"version\": \"" + version + "\", \"url\": \"EldeLor-" + version + ".exe\", \"sha256\": \"" + sha + "\"}}");
    }

    public void Manifiesto(string json) => File.WriteAllText(Path.Combine(Web, "publicado.json"), json);

    /// <summary>Cambia un campo de actualizador.json (null lo quita).</summary>
    public void Configurar(string campo, object valor)
    {
        string ruta = Path.Combine(Programa, "actualizador.json");
        var ser = new JavaScriptSerializer();
        var d = (Dictionary<string, object>)ser.DeserializeObject(File.ReadAllText(ruta));
        if (valor == null) d.Remove(campo); else d[campo] = valor;
        File.WriteAllText(ruta, ser.Serialize(d));
    }

    public ProcessStartInfo Orden(string exe, string args)
    {
        var p = new ProcessStartInfo(exe, args) { UseShellExecute = false, WorkingDirectory = Raiz };
        p.EnvironmentVariables["HOME"] = Home;
        p.EnvironmentVariables["ELDELOR_URL"] = Url + "publicado.json";
        // The stubs folder comes before the inherited PATH, so tools looked up by name resolve
        // there first.
        p.EnvironmentVariables["PATH"] = Stubs + ":" + Environment.GetEnvironmentVariable("PATH");
        // An inherited XDG_DATA_HOME is dropped so HOME alone decides where data goes, matching
        // Datos.
        p.EnvironmentVariables.Remove("XDG_DATA_HOME");
        return p;
    }

    public Process Arrancar(params string[] args) => Process.Start(Orden("mono", "\"" + Path.Combine(Programa, "EldeLor.exe") + "\" " + string.Join(" ", args)));

    public int Ejecutar(params string[] args)
    {
        using (var p = Arrancar(args))
        {
            Xunit.Assert.True(p.WaitForExit(60000), "EldeLor.exe no terminó");
            return p.ExitCode;
        }
    }

    public string Leer(string ruta) => File.Exists(ruta) ? File.ReadAllText(ruta) : "";

    /// <summary>Lo que el instalador de pega anotó al arrancar, cuando lo haya hecho.</summary>
    public static string Esperar(string ruta, int segundos = 30)
    {
        // Waits for a non-empty file, since the file may exist before anything is written. Hasta's
        // result is ignored, so an empty string means nothing arrived in time.
        Hasta(() => File.Exists(ruta) && new FileInfo(ruta).Length > 0, segundos);
        return File.Exists(ruta) ? File.ReadAllText(ruta).Trim() : "";
    }

    public static bool Hasta(Func<bool> cumplido, int segundos)
    {
        // Checks every 100 ms, at most segundos * 10 times, then once more; 20 seconds allows up
        // to 200 sleeps.
        for (int i = 0; i < segundos * 10 && !cumplido(); i++) Thread.Sleep(100);
        return cumplido();
    }

    public void Dispose()
    {
        _servidor.Close();
        try { Directory.Delete(Raiz, true); } catch (Exception) { }
    }
}
