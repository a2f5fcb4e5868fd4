using System;
using System.Collections.Generic;

namespace EldeLor;

/// <summary>
/// publicado.json en formato Pelsanor:
/// { "forzar": bool,
///   "frontend": { "version": "3.0.5", "url": "...", "sha256": "..." },
///   "package":  { "base": "1.4.0", "url": "...", "sha256": "...", "size": 0 } }
///
/// Las rutas de la URL pueden ser relativas al propio manifiesto; el listado
/// antiguo (version / installer / package directo) se acepta para poder
/// desplegar el actualizador anterior ya instalado.
/// </summary>
internal sealed class Manifiesto
{
    public Version Version;
    public string BasePaquete = "";
    public Archivo Instalador;
    public Archivo Paquete;
    public bool Forzar;
    public string Reintento = "";

    /// <summary>
    /// Returns null when the JSON is not an object or has no parseable version, even if a package
    /// is present.
    /// </summary>
    public static Manifiesto Leer(string json, Uri direccion)
    {
        var ser = new System.Web.Script.Serialization.JavaScriptSerializer();
        if (!(ser.DeserializeObject(json) is Dictionary<string, object> r))
            return null;

        var m = new Manifiesto
        {
            Forzar = r.TryGetValue("forzar", out var fz) && fz is bool b && b,
            Reintento = r.TryGetValue("reintento", out var rt) ? Convert.ToString(rt) ?? "" : ""
        };
        // frontend propio + paquete del nivel actual (modelo propagado);
        // o el listado de una sola de sus imágenes.
        string versionTxt;
        // A "frontend" object wins; top-level "version" and "installer" are read only without it.
        if (r.TryGetValue("frontend", out var f) && f is Dictionary<string, object> fr)
        {
            versionTxt = fr.TryGetValue("version", out var ve) ? ve as string : null;
            m.Instalador = LeerArchivo(fr, direccion);
        }
        else
        {
            versionTxt = r.TryGetValue("version", out var ve2) ? ve2 as string : null;
            m.Instalador = r.TryGetValue("installer", out var iv) ? LeerArchivo(iv as Dictionary<string, object>, direccion) : null;
        }
        if (r.TryGetValue("package", out var pk) && pk is Dictionary<string, object> pkd)
        {
            m.Paquete = LeerArchivo(pkd, direccion);
            m.BasePaquete = pkd.TryGetValue("base", out var bb) ? bb as string ?? "" : "";
        }

        // Version.TryParse needs at least major.minor, so "3" is rejected.
        if (!Version.TryParse(versionTxt ?? "", out var v))
            return null;
        m.Version = Normalizar(v);
        return m;
    }

    private static Archivo LeerArchivo(Dictionary<string, object> d, Uri direccion)
    {
        if (d == null) return null;
        var url = d.TryGetValue("url", out var u) ? u as string : null;
        var sha = d.TryGetValue("sha256", out var s) ? s as string : null;
        if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(sha)) return null;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var absoluta))
            absoluta = new Uri(direccion, url);   // ruta relativa al manifiesto
        // Only HTTPS, or any scheme on a loopback address; otherwise the file is dropped as if
        // absent.
        if (absoluta.Scheme != Uri.UriSchemeHttps && !absoluta.IsLoopback) return null;
        long tam = d.TryGetValue("size", out var t) ? Convert.ToInt64(t) : 0;
        // Hash trimmed and lowercased for comparison; a missing size stays 0.
        return new Archivo { Url = absoluta.ToString(), Sha256 = sha.Trim().ToLowerInvariant(), Tamano = tam };
    }

    public static Version Normalizar(Version v)
        => new Version(v.Major, Math.Max(v.Minor, 0), Math.Max(v.Build, 0));
}
