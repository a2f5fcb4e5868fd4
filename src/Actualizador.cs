using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;

namespace EldeLor
{
    /// <summary>
    /// El bucle del motor: consulta, descarga con sha256, vuelve atrás en retrocesos y
    /// aplica a la primera ventana en la que el programa no está abierto.
    /// </summary>
    internal static class Actualizador
    {
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)] private static extern IntPtr OpenProcess(int acceso, bool heredar, int pid);
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern bool QueryFullProcessImageName(IntPtr h, int flags, System.Text.StringBuilder ruta, ref int tamano);
        [System.Runtime.InteropServices.DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr h);

        private static Configuracion C { get { return Entorno.Config; } }
        private static readonly Random Azar = new Random();

        // ═════════════════════ bucle (módulo compartido) ═════════════════════

        /// <summary>
        /// El bucle entero: espera una comprobación corta al arrancar (si el equipo lleva
        /// horas sin conexión no hay que entretenerlo para eso), comprueba y duerme a saltos
        /// de 30–60 s, escuchando al mismo tiempo «aplícala ya» y el «parad» de quien lo llama.
        /// </summary>
        public static void Bucle(bool alIniciarSesion, WaitHandle parar)
        {
            using (var ahora = CrearEventoAhora())
            {
                // Only `parar` is watched here, so index 0 means stop. A timeout returns
                // WaitHandle.WaitTimeout, and the loop then starts.
                if (WaitHandle.WaitAny(new WaitHandle[] { parar }, alIniciarSesion ? TimeSpan.FromMinutes(1) : TimeSpan.FromSeconds(5)) == 0)
                    return;
                while (true)
                {
                    Resultado r;
                    try { r = Comprobar(); }
                    catch (Exception ex) { Entorno.Log("Error: " + ex); r = Resultado.Nada; }

                    // lanzado y solo para este usuario: se cierra; la instalación mirará si hay más y volverá
                    if (r == Resultado.Lanzado && !Entorno.ParaTodos) return;

                    // The upper bound of Random.Next is exclusive, so the pause is 30 to 60
                    // seconds inclusive.
                    var suspiro = TimeSpan.FromSeconds(Azar.Next(30, 61));
                    int quien = WaitHandle.WaitAny(new WaitHandle[] { parar, ahora }, suspiro);
                    if (quien == 0) return;                 // el del programa: ¿nos vamos?
                    // The updater was told a version is ready. It polls up to 40 times every 500
                    // ms (20 s at most) until the program is free, then goes straight back to
                    // Comprobar. A blank Estado has PidInstalador 0, so only mutexes and running
                    // processes count here.
                    if (quien == 1)                         // el equipo: ¡hay una versión!
                        for (int espera = 0; espera < 40 && ProgramaOcupado(new Estado()); espera++)
                            if (parar.WaitOne(500)) return;
                }
            }
        }

        /// <summary>«Aplícala ya»: abre una ventana al `Bucle` para que salte sin los 30–60 s del paseo.
        /// Si no está lo que avisa no pasa nada: la versión nueva llega con el siguiente paseo.
        /// </summary>
        private static EventWaitHandle CrearEventoAhora()
        {
            // This must build the same name that Avisar opens. `Clave` is limited to letters and
            // digits when it is loaded.
            string nombre = (Entorno.ParaTodos ? @"Global\" : @"Local\") + "Pelsanor-" + C.Clave + "-ahora";
            if (!Entorno.ParaTodos)
                return new EventWaitHandle(false, EventResetMode.AutoReset, nombre);

            // The event lives in `Global\` when the updater runs for everyone. Every user is
            // granted Modify and Synchronize so that processes in user sessions can open it in
            // Avisar, which asks only for Modify, and set it.
            var seguridad = new EventWaitHandleSecurity();
            seguridad.AddAccessRule(new EventWaitHandleAccessRule(
                new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.WorldSid, null),
                EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize, AccessControlType.Allow));
            seguridad.AddAccessRule(new EventWaitHandleAccessRule(
                new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalSystemSid, null),
                EventWaitHandleRights.FullControl, AccessControlType.Allow));

            // If the event already exists, it is opened as it is and this security is not applied.
            // Whether it was created is not used.
            return new EventWaitHandle(false, EventResetMode.AutoReset, nombre, out _, seguridad);
        }

        /// <summary>Despierta a los bucles que escuchan «aplícala ya», el de todos y el de este usuario.</summary>
        public static int Avisar()
        {
            // Both scopes are tried because the caller does not know whether the loop runs for
            // everyone or per user. A scope that has no event, or cannot be opened, is skipped
            // silently. The result is always 0.
            foreach (var ambito in new[] { "Global", "Local" })
                try
                {
                    EventWaitHandle ahora;
                    if (EventWaitHandle.TryOpenExisting(ambito + @"\Pelsanor-" + C.Clave + "-ahora", EventWaitHandleRights.Modify, out ahora))
                        using (ahora) ahora.Set();
                }
                catch (Exception) { }
            return 0;
        }

        // ═════════════════════════ el motor (compartido) ═════════════════════════

        /// <summary>Una comprobación entera.</summary>
        public static Resultado Comprobar()
        {
            var instalada = VersionInstalada();
            if (instalada == null) return Resultado.Nada;            // aún no está instalado

            var estado = Estado.Cargar();
            var m = Consultar(instalada, estado);
            if (m == null) return Resultado.Nada;                    // sin red; en silencio

            // ¿estamos en el mismo carril? Si no, reseteamos los intentos: lo que funcionó en 3.8
            // puede reventar en 4.2. Un fallo viejo lanza uno nuevo en seguida; uno continuado se
            // reanota en +5 min, +1h, +6h, +24h y se queda. `reintento` pasa por alto la tirada.
            if (estado.Version != m.Version.ToString(3) || estado.Reintento != m.Reintento)
                estado = new Estado { Version = m.Version.ToString(3), Reintento = m.Reintento };

            // Both sides are normalized the same way, so 4.2 and 4.2.0 compare as equal.
            if (m.Version == instalada)
            {
                if (estado.Intentos > 0)
                {
                    Entorno.Log(string.Format("Versión {0} instalada (intentos: {1})", instalada.ToString(3), estado.Intentos));
                    estado.Intentos = 0; estado.Siguiente = DateTime.MinValue; estado.PidInstalador = 0; estado.Guardar();
                }
                LimpiarDescargas(null); return Resultado.Nada;
            }

            // otra cosa (abajo o arriba) solo si el manifiesto la pide y forzar no estorba
            if (m.Version <= instalada && !m.Forzar) { LimpiarDescargas(null); return Resultado.Nada; }

            // sigue en la espera anotada y no han pedido forzar: tragar manifiestos para reescribir Siguiente no lo pasa
            if (DateTime.UtcNow < estado.Siguiente) return Resultado.Esperando;

            string baseId = Leer("base-id.txt");
            // The small package is used only when an applier is configured, the manifest offers a
            // package, and the installed `base-id.txt` matches the manifest's base. Leer returns
            // "" when the file is missing, which rules the package out.
            bool pequeno = C.Aplicador != "" && C.Aplicador != null && m.Paquete != null && baseId != "" && m.BasePaquete == baseId;
            var a = pequeno ? m.Paquete : m.Instalador;
            // A hash that failed verification once is never downloaded again.
            if (a == null || Descartado(a.Sha256)) return Resultado.Nada;

            // LocalPath drops the query string. A URL that ends in "/" yields an empty name and
            // the check is abandoned.
            string archivo = Path.GetFileName(new Uri(a.Url).LocalPath);
            if (archivo.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || archivo == "") return Resultado.Nada;
            string ruta = Path.Combine(Entorno.CarpetaDatos, "descargas", archivo);

            // The target and its `.part` file are kept so an interrupted download can resume.
            // Everything else in the folder is removed.
            LimpiarDescargas(ruta);
            if (!File.Exists(ruta) || Sha256(ruta) != a.Sha256)
                if (!Descargar(a, ruta)) return Resultado.Nada;

            // The busy check comes after the download, so the file is already in place for the
            // first moment the program is closed.
            if (ProgramaOcupado(estado)) return Resultado.Esperando;

            // una nota antes de empezar: si el instalador revienta o la tarea muere, la próxima
            // comprobación ya sabe que hubo un intento. La espera escalona.
            estado.Intentos++; estado.Ultimo = DateTime.UtcNow;
            // EsperaTras gives 5 min after the 1st attempt, 1 h after the 2nd, 6 h after the 3rd
            // and 24 h after every later one.
            estado.Siguiente = DateTime.UtcNow + Estado.EsperaTras(estado.Intentos);
            int pid = Lanzar(ruta, pequeno);
            estado.PidInstalador = pid;
            estado.Guardar();

            Entorno.Log("Instalando " + m.Version.ToString(3) + (m.Version < instalada ? " (vuelta atrás)" : "")
                      + (pequeno ? " con el paquete pequeño" : "") + string.Format(" · intento {0}", estado.Intentos)
                      + (pid == 0 ? " · NO SE PUDO LANZAR" : ""));
            // A failed launch still counts as an attempt and still sets Siguiente.
            return pid == 0 ? Resultado.Nada : Resultado.Lanzado;
        }

        /// <summary>La versión de `version.txt`, normalizada igual que la del manifiesto; null si no hay.</summary>
        public static Version VersionInstalada()
        {
            Version v;
            return Version.TryParse(Leer("version.txt"), out v) ? Manifiesto.Normalizar(v) : null;
        }

        private static string Leer(string nombre)
        {
            try { return File.ReadAllText(Path.Combine(Configuracion.CarpetaPrograma, nombre)).Trim(); }
            catch (Exception) { return ""; }
        }

        /// <summary>
        /// Las pruebas apuntan a un manifiesto propio con `ELDELOR_URL` sin tocar
        /// `actualizador.json`. Solo cabe en loopback; si no, la `url` de la configuración.
        /// </summary>
        private static string DireccionManifiesto
        {
            get
            {
                Uri u;
                // Only a loopback address is accepted from the environment. Anything else,
                // including an unparsable value, falls back to the configured url.
                return Uri.TryCreate(Environment.GetEnvironmentVariable("ELDELOR_URL"), UriKind.Absolute, out u) && u.IsLoopback
                    ? u.ToString() : C.Url;
            }
        }

        /// <summary>Pone los cuatro saludos. Lo usan todas las peticiones que salen de aquí, el manifiesto y lo que de él cuelga.</summary>
        private static HttpWebRequest Peticion(string url, Version instalada)
        {
            var p = (HttpWebRequest)WebRequest.Create(url);
            // For example, "Name/4.2.0 (actualizador, servicio)". Descargar passes 0.0.0 when
            // nothing is installed.
            p.UserAgent = C.UserAgent + "/" + instalada.ToString(3) + " (actualizador" + (Entorno.ParaTodos ? ", servicio" : "") + ")";
            p.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            // The cache is bypassed so a stale manifest or file is never served.
            p.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            // The machine header is omitted when the id could not be read or created ("").
            if (Entorno.Equipo != "") p.Headers["X-Pelsanor-Equipo"] = Entorno.Equipo;
            p.Headers["X-Pelsanor-Windows"] = Entorno.Windows;
            p.Headers["X-Pelsanor-Idioma"]  = Entorno.Idioma;

            return p;
        }

        private static Manifiesto Consultar(Version instalada, Estado estado)
        {
            try
            {
                var peticion = Peticion(DireccionManifiesto, instalada);
                peticion.Timeout = peticion.ReadWriteTimeout = 5000;   // el manifiesto es pequeño; si no sale, en silencio
                // Failures are reported only when attempts were made for a version other than the
                // one installed and the last attempt is more than 3 minutes old, i.e. the
                // installer had time and did not take. The header value looks like "2 4.2.0".
                if (estado.Intentos > 0 && estado.Version != instalada.ToString(3)
                    && DateTime.UtcNow - estado.Ultimo > TimeSpan.FromMinutes(3))
                    peticion.Headers["X-Pelsanor-Fallos"] = estado.Intentos + " " + estado.Version;

                using (var respuesta = (HttpWebResponse)peticion.GetResponse())
                using (var lector = new StreamReader(respuesta.GetResponseStream(), System.Text.Encoding.UTF8))
                    return Manifiesto.Leer(lector.ReadToEnd(), respuesta.ResponseUri);
            }
            catch (Exception) { return null; }
        }

        private static bool Descargar(Archivo archivo, string ruta)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ruta));
            string parcial = ruta + ".part";
            long ya = File.Exists(parcial) ? new FileInfo(parcial).Length : 0;
            // A partial file that is already at or past the declared size cannot be resumed, so it
            // is started over. A Tamano of 0 skips this check.
            if (archivo.Tamano > 0 && ya >= archivo.Tamano)
            {
                File.Delete(parcial);
                ya = 0;
            }

            try
            {
                var peticion = Peticion(archivo.Url, VersionInstalada() ?? new Version(0, 0, 0));
                peticion.Timeout = peticion.ReadWriteTimeout = 30000;
                // This asks for the bytes from offset `ya` to the end.
                if (ya > 0) peticion.AddRange(ya);   // que se reanude donde se cortó, no desde cero

                using (var respuesta = (HttpWebResponse)peticion.GetResponse())
                using (var entrada = respuesta.GetResponseStream())
                using (var salida = new FileStream(parcial,
                                                   respuesta.StatusCode == HttpStatusCode.PartialContent && ya > 0 ? FileMode.Append : FileMode.Create,
                                                   FileAccess.Write, FileShare.None))
                    entrada.CopyTo(salida, 262144);
            }
            catch (WebException ex) when ((ex.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
            {
                // el rango pasó del final: fuera y otra vez.
                File.Delete(parcial);
                return false;
            }
            catch (Exception) { return false; }

            // Sha256 produces lowercase hex, and the match is an exact string comparison.
            if (Sha256(parcial) != archivo.Sha256)
            {
                // caché infectada o a medias: el mismo archivo no entra dos veces
                File.Delete(parcial);
                // The list is only ever appended to, so the hash stays rejected for good.
                Descartar(archivo.Sha256);   // que ni siquiera lo baje el próximo
                Entorno.Log("Descartado (sha256 distinto): " + archivo.Url);
                return false;
            }
            // File.Move does not overwrite, so an old copy of the target must go first.
            if (File.Exists(ruta)) File.Delete(ruta);
            File.Move(parcial, ruta);
            return true;
        }

        private static string Sha256(string ruta)
        {
            try { using (var e = File.OpenRead(ruta)) using (var h = SHA256.Create()) return string.Concat(h.ComputeHash(e).Select(b => b.ToString("x2"))); }
            catch (Exception) { return ""; }
        }

        // ═════════════════════ los sha256 que no hay que volver a bajar (módulo compartido) ═════════════════════

        /// <summary>Los sha que no hay que volver a bajar.</summary>
        private static string ListaDescartados { get { return Path.Combine(Entorno.CarpetaDatos, "descartados.txt"); } }
        private static bool Descartado(string sha)
        {
            // Lines are trimmed and compared case-sensitively. A read error counts as not
            // rejected.
            try { return File.Exists(ListaDescartados) && File.ReadLines(ListaDescartados).Any(l => l.Trim() == sha); }
            catch (Exception) { return false; }
        }
        private static void Descartar(string sha)
        {
            try { File.AppendAllLines(ListaDescartados, new[] { sha }); }
            catch (Exception) { }
        }

        /// <summary>Todo salvo la descarga en curso, que de ahí reanudamos.</summary>
        private static void LimpiarDescargas(string conservar)
        {
            try
            {
                string carpeta = Path.Combine(Entorno.CarpetaDatos, "descargas");
                if (!Directory.Exists(carpeta)) return;
                foreach (var f in Directory.GetFiles(carpeta))
                    if (conservar == null || (!f.Equals(conservar, StringComparison.OrdinalIgnoreCase) && !f.Equals(conservar + ".part", StringComparison.OrdinalIgnoreCase)))
                        try { File.Delete(f); } catch (Exception) { }
                foreach (var d in Directory.GetDirectories(carpeta)) try { Directory.Delete(d, true); } catch (Exception) { }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// ¿Hay que posponer? Lo primero de todo, el `PidInstalador` aún vivo (hasta dos horas);
        /// luego los `mutex_instalando` y cualquier proceso que corra desde la carpeta del programa.
        /// </summary>
        private static bool ProgramaOcupado(Estado estado)
        {
            if (estado.PidInstalador != 0)
                try
                {
                    // The two-hour limit keeps a pid that was reused by an unrelated process from
                    // blocking updates forever.
                    using (var p = Process.GetProcessById(estado.PidInstalador))
                        if (!p.HasExited && DateTime.UtcNow - estado.Ultimo < TimeSpan.FromHours(2))
                            return true;
                }
                catch (Exception) { /* ya murió */ }

            // Each name is checked both in the current session namespace and in `Global\`.
            foreach (var nombre in C.MutexInstalando)
                if (ExisteMutex(nombre) || ExisteMutex(@"Global\" + nombre)) return true;

            // The trailing backslash keeps a sibling folder such as "…\App2" from matching
            // "…\App".
            string carpeta = Configuracion.CarpetaPrograma + "\\";
            int miPid = Process.GetCurrentProcess().Id;
            foreach (var p in Process.GetProcesses())
                using (p)
                {
                    // Pids 0 and 4 are the Windows Idle and System processes, which cannot be
                    // opened.
                    if (p.Id == miPid || p.Id == 0 || p.Id == 4) continue;
                    string ruta = RutaProceso(p.Id);
                    // EldeLor.exe is skipped so copies of this updater in the program folder do
                    // not count as the program being open.
                    if (ruta != null && ruta.StartsWith(carpeta, StringComparison.OrdinalIgnoreCase)
                        && !Path.GetFileName(ruta).Equals("EldeLor.exe", StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            return false;
        }

        private static bool ExisteMutex(string nombre)
        {
            try
            {
                Mutex m;
                // uno que existe pero no se deja abrir por permisos cuenta igualmente como ocupado.
                if (!Mutex.TryOpenExisting(nombre, System.Security.AccessControl.MutexRights.Synchronize, out m))
                    return false;
                m.Dispose();
                return true;
            }
            catch (UnauthorizedAccessException) { return true; }
            catch (Exception) { return false; }
        }

        /// <summary>La ruta del fichero de un proceso con los derechos mínimos (`QueryFullProcessImageName`).</summary>
        private static string RutaProceso(int pid)
        {
            // 4096 = PROCESS_QUERY_LIMITED_INFORMATION
            IntPtr h = OpenProcess(4096, false, pid);
            // Processes that refuse even limited access are ignored, not treated as busy.
            if (h == IntPtr.Zero) return null;
            try
            {
                var ruta = new System.Text.StringBuilder(1024);
                // The size is in characters on input and is the written length on output. Paths
                // longer than 1024 characters fail and give null.
                int tamano = ruta.Capacity;
                return QueryFullProcessImageName(h, 0, ruta, ref tamano) ? ruta.ToString() : null;
            }
            finally { CloseHandle(h); }
        }

        /// <summary>Devuelve el pid de lo que se ha lanzado, o <c>0</c> si no salió. Lo que hay que vigilar.</summary>
        private static int Lanzar(string ruta, bool pequeno)
        {
            try
            {
                string a;
                IEnumerable<string> args;
                if (pequeno)
                {
                    // The applier is taken from the package if it carries one, otherwise from the
                    // installed program. It is written into `descargas`, so the next
                    // LimpiarDescargas removes it.
                    a = Path.Combine(Entorno.CarpetaDatos, "descargas", C.Aplicador);
                    using (var zip = ZipFile.OpenRead(ruta))
                    {
                        var e = zip.GetEntry(C.Aplicador);
                        if (e != null) e.ExtractToFile(a, true);
                        else File.Copy(Path.Combine(Configuracion.CarpetaPrograma, C.Aplicador), a, true);
                    }
                    args = C.ArgumentosPaquete;
                }
                else { a = ruta; args = C.Instalador; }

                // "{archivo}" becomes the full path of the downloaded file and "{pid}" becomes
                // this process's id, e.g. "--wait {pid}" becomes "--wait 5120".
                args = args.Concat(Entorno.ParaTodos ? C.ParaTodos : C.ParaMi)
                           .Select(x => x.Replace("{archivo}", ruta).Replace("{pid}", Process.GetCurrentProcess().Id.ToString()));

                var p = Process.Start(new ProcessStartInfo(
                    a, string.Join(" ", args.Select(Comillas)))
                { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(a) });
                // Process.Start can return null, which is reported as 0 (not launched).
                using (p) return p?.Id ?? 0;
            }
            catch (Exception ex) { Entorno.Log("No se pudo lanzar la instalación: " + ex.Message); return 0; }
        }

        private static string Comillas(string a)
        {
            // An empty argument or one with spaces, tabs or quotes is wrapped in quotes with inner
            // quotes escaped, e.g. `a "b"` becomes `"a \"b\""`.
            return a.Length == 0 || a.IndexOfAny(new[] { ' ', '\t', '"' }) >= 0
                 ? "\"" + a.Replace("\"", "\\\"") + "\"" : a;
        }
    }

    /// <summary>
    /// Lo que quiere el programa, en el `actualizador.json` que está junto al ejecutable.
    /// Es la única diferencia entre los programas: la mecánica de arriba no sabe ni le importa de quién es
    /// la instalación.
    /// </summary>
    internal sealed class Configuracion
    {
        public string Nombre, Clave, Url, UserAgent, CarpetaDatos;
        public string[] Instalador, ParaTodos, ParaMi, MutexInstalando, ArgumentosPaquete;
        public string Aplicador;

        public static string CarpetaPrograma
        {
            // No trailing backslash is kept. ProgramaOcupado appends its own.
            get { return AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\'); }
        }

        public static Configuracion Cargar()
        {
            string ruta = Path.Combine(CarpetaPrograma, "actualizador.json");
            var d = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(ruta));
            var c = new Configuracion
            {
                Nombre = Texto(d, "nombre"), Clave = Texto(d, "clave"), Url = Texto(d, "url"),
                UserAgent = Texto(d, "user_agent"), CarpetaDatos = Texto(d, "carpeta_datos"),
                Instalador = Lista(d, "instalador"), ParaTodos = Lista(d, "para_todos"), ParaMi = Lista(d, "para_mi"),
                MutexInstalando = Lista(d, "mutex_instalando")
            };
            object paquete;
            // "paquete" is optional. Without it, Aplicador stays null and only the full installer
            // is used.
            if (d.TryGetValue("paquete", out paquete) && paquete is Dictionary<string, object> p)
            {
                c.Aplicador = Texto(p, "aplicador");
                c.ArgumentosPaquete = Lista(p, "argumentos");
            }

            foreach (var (valor, campo) in new[] { (c.Nombre, "nombre"), (c.Clave, "clave"), (c.Url, "url"),
                                                   (c.UserAgent, "user_agent"), (c.CarpetaDatos, "carpeta_datos") })
                if (string.IsNullOrWhiteSpace(valor))
                    throw new InvalidDataException("actualizador.json: falta «" + campo + "»");

            // Va a parar al nombre del servicio y al de los eventos `Global\`:
            // una `clave` con acentos, barras o espacios los reventaba.
            if (c.Clave.Any(ch => !char.IsLetterOrDigit(ch)))
                throw new InvalidDataException("actualizador.json: «clave» solo letras y números");

            return c;
        }

        /// <summary>
        /// A missing key or a non-string value reads as "".
        /// </summary>
        private static string Texto(Dictionary<string, object> d, string k) { object v; return d.TryGetValue(k, out v) ? v as string ?? "" : ""; }

        private static string[] Lista(Dictionary<string, object> d, string k)
        {
            // A string is IEnumerable too, so it is excluded explicitly. Anything that is not a
            // list gives an empty array. A null element becomes "".
            object v; if (!d.TryGetValue(k, out v) || !(v is System.Collections.IEnumerable e) || v is string) return new string[0];
            return e.Cast<object>().Select(x => Convert.ToString(x)).ToArray();
        }

        public string NombreServicio { get { return "Pelsanor" + Clave + "Actualizador"; } }
        public string NombreTarea { get { return Nombre + " Actualizador"; } }
    }

    /// <summary>
    /// Lo que rodea al motor: para quién corre, dónde guarda sus datos y su registro,
    /// y con qué equipo, Windows e idioma se presenta en cada petición.
    /// </summary>
    internal static class Entorno
    {
        public static bool ParaTodos;
        public static Configuracion Config;

        [System.Runtime.InteropServices.DllImport("kernel32.dll")] private static extern ushort GetUserDefaultUILanguage();
        [System.Runtime.InteropServices.DllImport("kernel32.dll")] private static extern ushort GetSystemDefaultUILanguage();

        private static string Base(Environment.SpecialFolder carpeta) { return Environment.GetFolderPath(carpeta); }

        public static string CarpetaDatos
        {
            get
            {
                // For example, %ProgramData%\<carpeta_datos>\actualizador for everyone, or
                // %LocalAppData%\<carpeta_datos>\actualizador per user.
                return Path.Combine(Base(ParaTodos ? Environment.SpecialFolder.CommonApplicationData : Environment.SpecialFolder.LocalApplicationData), Config.CarpetaDatos, "actualizador");
            }
        }

        /// <summary>
        /// La matrícula de este Windows: primero la del fichero de la carpeta de datos común; si no la hay,
        /// se crea en la común (para todos) o en la del usuario (solo para mí).
        /// </summary>
        private static string _equipo;
        public static string Equipo { get { return _equipo ?? (_equipo = CargarEquipo()); } }

        private static string CargarEquipo()
        {
            string comun = Path.Combine(Base(Environment.SpecialFolder.CommonApplicationData), "Pelsanor", "equipo-id.txt");
            string propio = Path.Combine(Base(Environment.SpecialFolder.LocalApplicationData), "Pelsanor", "equipo-id.txt");
            string leido = Leer(comun);
            // The shared file is read first even per user, so per-user and all-users updaters on
            // one machine report the same id when it exists.
            return leido != null ? leido : LeerOCrear(ParaTodos ? comun : propio);
        }

        private static string Leer(string archivo) {
            try
            {
                string t = File.ReadAllText(archivo).Trim().ToLowerInvariant();
                // Anything other than exactly 32 hex digits is treated as absent, which matches
                // Guid format "N".
                return t.Length == 32 && t.All(c => Uri.IsHexDigit(c)) ? t : null;
            }
            catch (Exception) { return null; }
        }

        private static string LeerOCrear(string archivo)
        {
            string existente = Leer(archivo);
            if (existente != null) return existente;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(archivo));
                // por un fichero propio y el «File.Move» sin «overwrite»: dos bucles arrancando a la vez cargan también sin la matrícula; así gana el primer movimiento y el que llega después se queda con la del otro.
                string tmp = archivo + "." + Process.GetCurrentProcess().Id + ".tmp";
                File.WriteAllText(tmp, Guid.NewGuid().ToString("N"));
                try { File.Move(tmp, archivo); }
                catch (IOException) { File.Delete(tmp); }   // ya estaba, o no es nuestro: se lee el que ganó y adiós.
                // Whichever file won the race is read back. "" means no id could be obtained.
                return Leer(archivo) ?? "";
            }
            catch (Exception) { return ""; }
        }

        /// <summary>Versión del Windows.</summary>
        public static string Windows { get { return Environment.OSVersion.Version.ToString(3); } }

        /// <summary>El idioma de la interfaz: el del sistema si corre para todos, el del usuario si no.</summary>
        public static string Idioma
        {
            get
            {
                // Both calls return a language id (LCID). An unknown one throws and falls back to
                // the installed UI culture.
                try { return System.Globalization.CultureInfo.GetCultureInfo(ParaTodos ? GetSystemDefaultUILanguage() : GetUserDefaultUILanguage()).Name; }
                catch (Exception) { return System.Globalization.CultureInfo.InstalledUICulture.Name; }
            }
        }

        public static void Log(string texto)
        {
            lock (Cerrojo)
            {
                try
                {
                    Directory.CreateDirectory(CarpetaDatos);
                    string ruta = Path.Combine(CarpetaDatos, "actualizador.log");
                    // Once over 256 KiB, the log is deleted and starts again empty.
                    if (File.Exists(ruta) && new FileInfo(ruta).Length > 256 * 1024) File.Delete(ruta);   // vuelta a empezar
                    File.AppendAllText(ruta, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + texto + Environment.NewLine, System.Text.Encoding.UTF8);
                }
                catch (Exception) { }
            }
        }
        /// <summary>
        /// The lock serializes writers only inside this process.
        /// </summary>
        private static readonly object Cerrojo = new object();
    }

    /// <summary>
    /// Los intentos que llevamos con esta versión y cuándo toca el próximo:
    /// cinco minutos, una hora, seis y a partir de ahí cada día.
    /// </summary>
    internal sealed class Estado
    {
        public string Version = "";
        public string Reintento = "";
        public int Intentos;
        public DateTime Ultimo = DateTime.MinValue;
        public DateTime Siguiente = DateTime.MinValue;
        public int PidInstalador;

        private const System.Globalization.DateTimeStyles Universal = System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal;

        private static readonly TimeSpan[] Esperas = { TimeSpan.FromMinutes(5), TimeSpan.FromHours(1), TimeSpan.FromHours(6), TimeSpan.FromHours(24) };
        /// <summary>
        /// The count is clamped to 1..4: 0 or less gives 5 min, 7 gives 24 h.
        /// </summary>
        public static TimeSpan EsperaTras(int intentos) { return Esperas[Math.Min(Math.Max(intentos, 1), Esperas.Length) - 1]; }

        private static string Ruta { get { return Path.Combine(Entorno.CarpetaDatos, "estado.json"); } }

        public static Estado Cargar()
        {
            try
            {
                // Any missing key or bad value discards the whole state, which resets the
                // attempts. Only pid_instalador may be absent.
                var d = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(Ruta));
                object pid;
                return new Estado
                {
                    Version = d["version"] as string ?? "", Reintento = d["reintento"] as string ?? "",
                    Intentos = Convert.ToInt32(d["intentos"]),
                    Ultimo   = DateTime.Parse((string)d["ultimo"],   null, Universal),
                    Siguiente = DateTime.Parse((string)d["siguiente"], null, Universal),
                    PidInstalador = d.TryGetValue("pid_instalador", out pid) ? Convert.ToInt32(pid) : 0
                };
            }
            catch (Exception) { return new Estado(); }
        }

        public void Guardar()
        {
            try
            {
                Directory.CreateDirectory(Entorno.CarpetaDatos);
                string json = new JavaScriptSerializer().Serialize(new Dictionary<string, object>
                { ["version"] = Version, ["reintento"] = Reintento, ["intentos"] = Intentos,
                    ["ultimo"] = Ultimo.ToString("o"), ["siguiente"] = Siguiente.ToString("o"),
                    ["pid_instalador"] = PidInstalador });
                // Writing to a temporary file first means an interruption leaves either the old
                // state or the new one, never half a file. File.Replace needs an existing target,
                // hence the Move branch.
                File.WriteAllText(Ruta + ".tmp", json);
                if (File.Exists(Ruta)) File.Replace(Ruta + ".tmp", Ruta, null);
                else File.Move(Ruta + ".tmp", Ruta);
            }
            catch (Exception) { }
        }
    }

    /// <summary>Un fichero que cuelga del manifiesto: de dónde se baja, su sha256 y su tamaño.</summary>
    internal sealed class Archivo
    {
        public string Url;
        public string Sha256;
        /// <summary>
        /// 0 means unknown. Descargar then skips its size check.
        /// </summary>
        public long Tamano;
    }
}
