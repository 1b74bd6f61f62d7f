using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace DalneZa
{
    // La instalacion: deja el cliente, completo e identico al del juego, en
    // una carpeta que el jugador elige. Fases: comprobar espacio y antivirus,
    // descargar el zip (retomable), verificar el sha256, extraer y marcar.
    internal class Motor
    {
        public const string Base = "https://descargas.juego.example/";
        public const string Marcador = ".velrebex-instalador";
        public const string ExeLauncher = "Play Game.exe";
        private const string ClaveDesinstalar = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\VelreBex.win";

        public volatile bool Cancelar;
        public Action<Avance> AlAvanzar;
        private HttpWebRequest peticionActual;

        static Motor()
        {
            // Obliga a la sesion a saber hablar TLS 1.2.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
            ServicePointManager.DefaultConnectionLimit = 8;
        }

        public static string AgenteUsuario
        {
            get
            {
                Version v = Environment.OSVersion.Version;
                return "VelreBex-Instalador/" + Instalador.Version + " (Windows NT "
                    + v.Major + "." + v.Minor + "; " + Textos.Idioma + ")";
            }
        }

        public void Detener()
        {
            Cancelar = true;
            HttpWebRequest p = peticionActual;
            if (p != null) { try { p.Abort(); } catch { } }
        }

        private static HttpWebRequest Peticion(string url)
        {
            var r = (HttpWebRequest)WebRequest.Create(url);
            r.UserAgent = AgenteUsuario;
            r.AllowAutoRedirect = true;
            r.Timeout = 30000;
            r.ReadWriteTimeout = 60000;
            r.KeepAlive = true;
            r.AutomaticDecompression = DecompressionMethods.None;  // es un zip ya empaquetado
            return r;
        }

        // instalador.json: configuracion remota. Rapido y sin lanzar excepciones.
        public static Dictionary<string, object> LeerConfig()
        {
            // The ticks query string makes every request a different URL, which keeps caches from
            // serving an old file.
            HttpWebRequest peticion = Peticion(Base + "instalador.json?t=" +
                DateTime.UtcNow.Ticks);
            peticion.Timeout = 8000;
            try
            {
                using (var resp = (HttpWebResponse)peticion.GetResponse())
                using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    string texto = sr.ReadToEnd();
                    // Responses over 64 KiB are ignored and treated as having no configuration.
                    if (texto.Length > 65536) return null;
                    var js = new JavaScriptSerializer();
                    return js.Deserialize<Dictionary<string, object>>(texto);
                }
            }
            catch (Exception ex)
            {
                Log.Escribir("instalador.json: " + ex.Message);
                return null;
            }
        }

        // cliente.json: la versión, el archivo, el tamaño, lo extraido y el sha.
        public static InfoCliente LeerInfo()
        {
            HttpWebRequest peticion = Peticion(Base + "cliente.json?t=" +
                DateTime.UtcNow.Ticks);
            peticion.Timeout = 15000;
            try
            {
                using (var resp = (HttpWebResponse)peticion.GetResponse())
                using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    var js = new JavaScriptSerializer();
                    Dictionary<string, object> d =
                        js.Deserialize<Dictionary<string, object>>(sr.ReadToEnd());
                    var inf = new InfoCliente();
                    inf.Version = Convert.ToInt32(d["version"]);
                    inf.Archivo = Convert.ToString(d["file"]);
                    inf.Tamano = Convert.ToInt64(d["size"]);
                    inf.Descomprimido = Convert.ToInt64(d["unpacked"]);
                    inf.Archivos = d.ContainsKey("files") ? Convert.ToInt32(d["files"]) : 0;
                    // Lowercased because Hex produces lowercase and the comparison is ordinal.
                    inf.Sha256 = Convert.ToString(d["sha256"]).ToLowerInvariant();
                    inf.Launcher = d.ContainsKey("launcher") ? Convert.ToString(d["launcher"]) : "";

                    // The file name may only use letters, digits, '.', '_' and '-' and must end in
                    // ".zip". It becomes both part of the URL and the part file name, so path
                    // separators must not get through.
                    if (!Regex.IsMatch(inf.Archivo, @"^[A-Za-z0-9._-]+\.zip$") ||
                        inf.Tamano <= 0 || !Regex.IsMatch(inf.Sha256, @"^[0-9a-f]{64}$"))
                        throw new ErrorInstalacion("err_desconocido",
                            "cliente.json con datos raros", true);

                    Log.Escribir("Cliente v" + inf.Version + ": " + inf.Archivo + ", " + inf.Tamano +
                        " bytes, " + inf.Archivos + " archivos, launcher " + inf.Launcher);
                    return inf;
                }
            }
            catch (ErrorInstalacion) { throw; }
            catch (Exception ex)
            {
                Log.Escribir("cliente.json: " + ex.Message);
                throw new ErrorInstalacion("err_red", ex.Message, true);
            }
        }

        // =================================================== carpetas y sitio

        // La carpeta por defecto: la del cliente ya instalado o, si no hay,
        // VelreBex en la unidad raiz de Windows.
        public static string CarpetaPorDefecto
        {
            get
            {
                string instalada = CarpetaInstalada();   // ya hay cliente alli
                if (instalada != null) return instalada;
                string raiz = "C:\\";
                try { raiz = Path.GetPathRoot(Environment.SystemDirectory); } catch { }
                return Path.Combine(raiz, "VelreBex");
            }
        }

        // La carpeta del cliente ya instalado, si la apunta el registro de
        // desinstalacion y el launcher sigue alli.
        public static string CarpetaInstalada()
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(ClaveDesinstalar))
                {
                    // The trailing backslash is trimmed so the result compares equal to paths
                    // built elsewhere without one.
                    string l = k == null ? null : k.GetValue("InstallLocation") as string;
                    if (!string.IsNullOrEmpty(l) && File.Exists(Path.Combine(l, ExeLauncher)))
                        return l.TrimEnd('\\');
                }
            }
            catch { }
            return null;
        }

        public static TipoCarpeta Examinar(string carpeta)
        {
            try
            {
                // The launcher check comes before the marker check, so a working install counts as
                // ours even if a marker or a .descarga folder is left over.
                if (!Directory.Exists(carpeta)) return TipoCarpeta.Nueva;
                if (File.Exists(Path.Combine(carpeta, ExeLauncher))) return TipoCarpeta.Nuestra;
                if (File.Exists(Path.Combine(carpeta, Marcador)) ||
                    Directory.Exists(Path.Combine(carpeta, ".descarga"))) return TipoCarpeta.Pendiente;
                // Any error while reading the folder makes it count as foreign, which leads to
                // installing in a subfolder.
                if (!Directory.EnumerateFileSystemEntries(carpeta).Any()) return TipoCarpeta.Vacia;
                return TipoCarpeta.Ajena;
            }
            catch { return TipoCarpeta.Ajena; }
        }

        // La carpeta que de verdad se usa, y que es aquella en la que se ha
        // escrito. "elegida" puede ser la raiz de una unidad (lo admite la
        // caja de texto) o una carpeta ajena de un usuario con varios juegos:
        // en los dos casos se instala en un VelreBex dentro, jamas sobre sus
        // Descargas ni nada por el estilo.
        public static string CarpetaEfectiva(string elegida)
        {
            string full;
            try { full = Path.GetFullPath(elegida).TrimEnd('\\'); }
            catch { return elegida; }
            // "C:" (length 2) and a drive root like "D:\" (trimmed to "D:") both install into a
            // subfolder. Example: "D:\" becomes "D:\VelreBex".
            if (full.Length <= 2 || string.Equals(
                Path.GetPathRoot(full).TrimEnd('\\'), full, StringComparison.OrdinalIgnoreCase))
                return Path.Combine(full + "\\", "VelreBex");
            // A non-empty folder that is not ours, or that could not be read, gets a
            // "VelreBex.win" subfolder, so its existing contents are never mixed with the client.
            if (Examinar(full) == TipoCarpeta.Ajena) return Path.Combine(full, "VelreBex.win");
            return full;
        }

        // Rutas que la instalacion rechaza: con caracteres fuera de ASCII o
        // dentro de zonas protegidas de Windows.
        public static string ProblemaRuta(string carpeta)
        {
            // Any character above '~' (0x7E) is rejected, so every non-ASCII path fails. This runs
            // on the raw text, before the path is normalized.
            foreach (char c in carpeta) if (c > '~') return "ruta_tildes";

            string full;
            // The trailing backslash lets the folder "C:\Program Files" itself match the protected
            // prefix, while "C:\Program FilesX" does not.
            try { full = Path.GetFullPath(carpeta).TrimEnd('\\') + "\\"; }
            catch { return "err_permiso"; }

            var proteg = new[] { Environment.SpecialFolder.ProgramFiles,
                                 Environment.SpecialFolder.ProgramFilesX86,
                                 Environment.SpecialFolder.Windows };
            foreach (var sf in proteg)
            {
                string zona = Environment.GetFolderPath(sf);
                if (!string.IsNullOrEmpty(zona) && full.StartsWith(
                    zona.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))
                    return "ruta_admin";
            }
            return null;
        }

        // Lo que hace falta libre en el disco DURANTE la instalacion: lo que
        // falta por bajar del zip, lo que ocupa lo extraido y un margen.
        public static long Necesario(InfoCliente info, string carpeta)
        {
            if (info == null) return 0;
            long parcial = 0;
            try
            {
                string ruta = Path.Combine(Path.Combine(carpeta, ".descarga"),
                    info.Archivo + ".part");
                // A part file longer than the archive is counted as at most the full size, so the
                // result never drops below the extraction and margin needs.
                if (File.Exists(ruta)) parcial = Math.Min(info.Tamano, new FileInfo(ruta).Length);
            }
            catch { }
            // Over an existing client the extracted files replace others of similar size, so no
            // extra room is counted.
            long extraido = Examinar(carpeta) == TipoCarpeta.Nuestra ? 0 : info.Descomprimido;
            // Example: a 2 GB zip with 500 MB already downloaded and 5 GB unpacked needs 1.5 GB +
            // 5 GB + 300 MiB.
            return info.Tamano - parcial + extraido + 300L * 1048576;
        }

        public static long Libre(string carpeta)
        {
            // -1 means unknown. Callers must treat it as "do not check".
            try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(carpeta))).AvailableFreeSpace; }
            catch { return -1; }
        }

        // ======================================================== instalar

        public void Instalar(string carpeta, InfoCliente info, bool escritorio, bool registrar)
        {
            string raiz = Path.GetFullPath(carpeta).TrimEnd('\\');
            Log.Escribir("Instalar en " + raiz + " (escritorio " + escritorio +
                ", registrar " + registrar + ")");
            Avisar(new Avance(), true);

            string problema = ProblemaRuta(raiz);
            if (problema != null) throw new ErrorInstalacion(
                problema == "ruta_tildes" ? "ruta_tildes" : "err_permiso", raiz, false);

            try { Directory.CreateDirectory(raiz); }
            catch (Exception ex) { throw new ErrorInstalacion("err_permiso", ex.Message, false); }
            ProbarEscritura(raiz);

            if (info == null) info = LeerInfo();

            ComprobarEnUso(raiz);

            // Un cliente ya instalado se queda marcado como tal DURANTE la
            // descarga de la actualizacion: si el jugador cierra el launcher
            // (y con el, esta ventana) a media caida, el cliente sigue
            // siendo el cliente.
            if (!File.Exists(Path.Combine(raiz, ExeLauncher))) EscribirMarcador(raiz, info, "instalando");

            string des = Path.Combine(raiz, ".descarga");
            Directory.CreateDirectory(des);
            try { File.SetAttributes(des, FileAttributes.Hidden | FileAttributes.Directory); }
            catch { }
            string part = Path.Combine(des, info.Archivo + ".part");

            // Los zips de versiones anteriores ocupan cientos de megas y ya no
            // sirven: se borran, dejando solo el actual.
            foreach (string f in Directory.GetFiles(des))
                if (!f.Equals(part, StringComparison.OrdinalIgnoreCase)) Borrar(f);

            long libre = Libre(raiz);
            long nec = Necesario(info, raiz);
            // Libre returns -1 when free space cannot be read. In that case the check is skipped
            // rather than blocking the install.
            if (libre >= 0 && libre < nec)
                throw new ErrorInstalacion("err_espacio", Textos.Tamano(nec) + " / " + Textos.Tamano(libre), true);

            // A failure during extraction keeps the verified part file. On the next run pos equals
            // the size, the file is only rehashed, and extraction repeats without downloading
            // again.
            Descargar(info, part);
            Extraer(part, raiz);

            // Extraer deja cientos de miles de archivos nuevos y el antivirus
            // tarda en dejarlos: el que escribe su paquete y arranca el
            // launcher de inmediato se topa con el.
            Avisar(new Avance { Fase = "fase_finalizando", Paso = 2, Fraccion = 1.0 }, true);
            ComprobarAntivirus();

            // The "completo" marker is written only after the executables pass their check.
            // Registration comes after it, and the archive is deleted last.
            EscribirMarcador(raiz, info, "completo");
            if (registrar)
            {
                CopiarDesinstalador(raiz);
                CrearAccesos(raiz, escritorio);
                RegistrarDesinstalacion(raiz, info);
            }
            Borrar(part);
            // The non-recursive delete removes .descarga only if it is empty.
            try { Directory.Delete(des, false); } catch { }
            Log.Escribir("Instalacion completa en " + raiz);
        }

        private static void ProbarEscritura(string raiz)
        {
            string prueba = Path.Combine(raiz, ".prueba-" + Guid.NewGuid().ToString("N").Substring(0, 6));
            try { File.WriteAllText(prueba, "ok"); File.Delete(prueba); }
            catch (Exception ex) { throw new ErrorInstalacion("err_permiso", ex.Message, false); }
        }

        // Si un archivo del cliente corre, sustituirlo choca contra el: que se
        // le cierre de la tarea antes de instalar.
        private static void ComprobarEnUso(string raiz)
        {
            string[] probar = { ExeLauncher, "Main.exe", "Main.dll", "MOMGuard.dll" };
            foreach (string n in probar)
            {
                string r = Path.Combine(raiz, n);
                if (!File.Exists(r)) continue;
                try { File.SetAttributes(r, FileAttributes.Normal); } catch { }
                try
                {
                    // Opening for read and write with no sharing fails while any process holds the
                    // file, which detects a running client before files are replaced.
                    using (var s = new FileStream(r, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
                }
                catch (Exception ex)
                {
                    Log.Escribir("En uso: " + n + " (" + ex.Message + ")");
                    throw new ErrorInstalacion("err_en_uso", n, true);
                }
            }
        }

        // =========================================================== bajada

        private void Descargar(InfoCliente info, string part)
        {
            // An existing part file larger than the announced size cannot be a prefix of it, so it
            // is discarded.
            long pos = File.Exists(part) ? new FileInfo(part).Length : 0;
            if (pos > info.Tamano) { Borrar(part); pos = 0; }

            var sha = SHA256.Create();
            var buf = new byte[256 * 1024];

            // Si ya hay una parte de la descarga, hay que pasar por sus bytes
            // antes de que el SHA256 pueda seguir acumulandose.
            if (pos > 0)
            {
                Log.Escribir("Retomando la descarga: " + pos + " de " + info.Tamano + " bytes");
                using (var fs = new FileStream(part, FileMode.Open, FileAccess.Read, FileShare.Read, 65536))
                {
                    long leido = 0;
                    int n;
                    // Rehashes exactly the pos bytes already on disk, so the SHA256 state matches
                    // the file before new bytes are appended. If the file turns out shorter than
                    // pos, the loop stops at end of file, and the final size and hash check
                    // catches the gap.
                    while (leido < pos && (n = fs.Read(buf, 0, (int)Math.Min(buf.Length, pos - leido))) > 0)
                    {
                        if (Cancelar) throw new OperationCanceledException();
                        sha.TransformBlock(buf, 0, n, null, 0);
                        leido += n;
                        Avisar(new Avance { Fase = "fase_comprobando",
                            Fraccion = (double)leido / pos, Hecho = leido, Total = pos,
                            Indeterminado = false }, false);
                    }
                }
            }

            var vel = new Velocimetro();
            int parado = 0;
            while (pos < info.Tamano)
            {
                long justoAntes = pos;
                try
                {
                    HttpWebRequest peticion = Peticion(Base + info.Archivo);
                    if (pos > 0) peticion.AddRange(pos);
                    // Kept so Detener can abort the request from another thread.
                    peticionActual = peticion;

                    using (var resp = (HttpWebResponse)peticion.GetResponse())
                    {
                        // Si el servidor no entiende el rango, se empieza de
                        // cero: no hay manera de retomar a ciegas.
                        if (pos > 0 && resp.StatusCode != HttpStatusCode.PartialContent)
                        {
                            Log.Escribir("El servidor no respeta el rango: se empieza de cero");
                            pos = 0;
                            // The server ignored the range, so the body starts at byte 0. The hash
                            // restarts, and with pos at 0 the file below is opened with
                            // FileMode.Create, which truncates the old partial bytes instead of
                            // appending after them.
                            sha = SHA256.Create();
                        }
                        using (Stream st = resp.GetResponseStream())
                        using (var fs = new FileStream(part, pos > 0 ? FileMode.Append : FileMode.Create,
                            FileAccess.Write, FileShare.Read, 65536))
                        {
                            int n;
                            while ((n = st.Read(buf, 0, buf.Length)) > 0)
                            {
                                if (Cancelar) throw new OperationCanceledException();
                                fs.Write(buf, 0, n);
                                sha.TransformBlock(buf, 0, n, null, 0);
                                pos += n;
                                vel.Sumar(pos);
                                Avisar(new Avance
                                {
                                    Fase = "fase_descargando",
                                    Paso = 1,
                                    Fraccion = Math.Min(1.0, (double)pos / info.Tamano),
                                    Indeterminado = false,
                                    Hecho = pos, Total = info.Tamano,
                                    Velocidad = vel.Bps,
                                    Restante = vel.Bps > 1 ? (info.Tamano - pos) / vel.Bps : double.NaN
                                }, false);
                                // Stops reading once more than the announced size has arrived. pos
                                // then differs from info.Tamano, so the check after the loop
                                // deletes the file and fails.
                                if (pos > info.Tamano) break;   // el servidor manda algo de mas
                            }
                        }
                    }
                    peticionActual = null;

                    // Termino sin error pero sin avanzar: un servidor que se
                    // acaba aqui mismo no puede hacer girar el bucle para
                    // siempre.
                    if (pos == justoAntes) { if (++parado >= 6) throw new ErrorInstalacion("err_red", "el servidor no envia datos", true); }
                    // Any progress clears the counter of consecutive stalls.
                    if (pos > justoAntes) parado = 0;
                }
                catch (OperationCanceledException) { throw; }
                catch (ErrorInstalacion) { throw; }
                catch (Exception ex)
                {
                    peticionActual = null;
                    // Detener aborts the request, and the abort surfaces here as a WebException.
                    // Checking the flag turns it into a cancellation instead of a retry.
                    if (Cancelar) throw new OperationCanceledException();
                    if (EsDiscoLleno(ex)) throw new ErrorInstalacion("err_espacio", ex.Message, true);
                    // Un 404/410 no se arregla reintentando: el archivo ya no
                    // esta (se ha retirado una version).
                    var we = ex as WebException;
                    var hr = we == null ? null : we.Response as HttpWebResponse;
                    if (hr != null && (hr.StatusCode == HttpStatusCode.NotFound ||
                        hr.StatusCode == HttpStatusCode.Gone))
                        throw new ErrorInstalacion("err_red",
                            "version retirada: " + info.Archivo, true);
                    // The error response holds a pooled connection until it is closed.
                    if (hr != null) hr.Close();
                    // Progreso y fallo no van juntos: el reloj se ajusta en
                    // funcion de si ha avanzado la descarga.
                    if (pos > justoAntes) parado = 0;
                    parado++;
                    Log.Escribir("Fallo de red (" + parado + "): " + ex.Message);
                    // Six failures without progress in between end the download. The partial file
                    // stays, so a later run can resume it.
                    if (parado >= 6) throw new ErrorInstalacion("err_red", ex.Message, true);
                    // Backoff of 20 × min(parado, 5) sleeps of 100 ms: 2 s after the first failure
                    // and at most 10 s. Cancel is checked every 100 ms so Detener takes effect
                    // quickly.
                    for (int i = 0; i < 20 * Math.Min(parado, 5); i++)   // 2 s, 4, 6…, con troceo para cancelar
                    {
                        if (Cancelar) throw new OperationCanceledException();
                        System.Threading.Thread.Sleep(100);
                    }
                }
            }

            Avisar(new Avance { Fase = "fase_verificando", Fraccion = 1.0,
                Hecho = info.Tamano, Total = info.Tamano }, true);
            // Finishes the hash with an empty final block. All data was already fed through
            // TransformBlock.
            sha.TransformFinalBlock(buf, 0, 0);
            string real = Hex(sha.Hash);
            // Both the byte count and the hash must match. On mismatch the part file is deleted,
            // so the next attempt downloads from zero rather than resuming corrupt data.
            if (pos != info.Tamano || real != info.Sha256)
            {
                Log.Escribir("Verificacion fallida: " + pos + " bytes, sha256 " + real +
                    " (se esperaba " + info.Sha256 + ")");
                Borrar(part);
                throw new ErrorInstalacion("err_verificacion", real, true);
            }
            Log.Escribir("Descarga verificada (sha256 correcto)");
        }

        // ========================================================= extraer

        // Los ejecutables extraidos y su tamano, para comprobarlos despues.
        private readonly List<KeyValuePair<string, long>> criticos = new List<KeyValuePair<string, long>>();

        private void Extraer(string zip, string raiz)
        {
            // The trailing separator keeps a sibling folder such as "C:\VelreBex2" from passing
            // the prefix check for "C:\VelreBex".
            string prefijo = raiz + Path.DirectorySeparatorChar;
            var crono = Stopwatch.StartNew();
            criticos.Clear();

            using (ZipArchive za = ZipFile.OpenRead(zip))
            {
                long total = 0, hecho = 0;
                foreach (ZipArchiveEntry e in za.Entries) total += e.Length;

                // Si todo cuelga de una carpeta (p.ej. VelreBex/), se quita.
                string pref = PrefijoComun(za);

                int archivos = 0;
                var buf = new byte[256 * 1024];
                foreach (ZipArchiveEntry en in za.Entries)
                {
                    if (Cancelar) throw new OperationCanceledException();
                    string rel = en.FullName.Replace('\\', '/');
                    if (pref.Length > 0 && rel.StartsWith(pref, StringComparison.Ordinal))
                        rel = rel.Substring(pref.Length);
                    // After the common folder is stripped, that folder's own entry becomes empty
                    // and is skipped.
                    if (rel.Length == 0) continue;

                    // Entry names are resolved to an absolute path and must stay under raiz. Names
                    // such as "../x" or rooted paths are rejected before anything is written.
                    string destino = Path.GetFullPath(Path.Combine(raiz, rel.Replace('/', '\\')));
                    if (!destino.StartsWith(prefijo, StringComparison.OrdinalIgnoreCase))
                        throw new ErrorInstalacion("err_desconocido",
                            "ruta fuera de la carpeta: " + rel, false);

                    // Zip directory entries end in "/". They only create the folder and carry no
                    // data.
                    if (rel.EndsWith("/")) { Directory.CreateDirectory(destino); continue; }

                    Directory.CreateDirectory(Path.GetDirectoryName(destino));
                    // Clears read-only or hidden attributes left on an existing file, which would
                    // otherwise make FileMode.Create fail with access denied.
                    if (File.Exists(destino)) { try { File.SetAttributes(destino, FileAttributes.Normal); } catch { } }
                    try
                    {
                        using (Stream st = en.Open())
                        using (var fs = new FileStream(destino, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
                        {
                            int n;
                            while ((n = st.Read(buf, 0, buf.Length)) > 0)
                            {
                                fs.Write(buf, 0, n);
                                hecho += n;
                                double segundos = crono.Elapsed.TotalSeconds;
                                Avisar(new Avance
                                {
                                    Fase = "fase_instalando",
                                    Paso = 2,
                                    Fraccion = total > 0 ? (double)hecho / total : 1,
                                    Indeterminado = false,
                                    Hecho = hecho, Total = total,
                                    // Se calcula sobre lo que de verdad se escribe.
                                    Velocidad = segundos > 0.5 ?
                                        hecho / segundos : double.NaN,
                                    Restante = segundos > 1.5 && hecho > 0 ?
                                        (total - hecho) / (hecho / segundos) : double.NaN
                                }, false);
                            }
                        }
                    }
                    catch (IOException ex)
                    {
                        if (EsDiscoLleno(ex)) throw new ErrorInstalacion("err_espacio", ex.Message, true);
                        if (EsCompartido(ex)) throw new ErrorInstalacion("err_en_uso", Path.GetFileName(rel), true);
                        throw new ErrorInstalacion("err_desconocido", rel + ": " + ex.Message, true);
                    }
                    catch (UnauthorizedAccessException ex)
                    {
                        Log.Escribir("Sin permiso para escribir " + rel + ": " + ex.Message);
                        // Access denied on an executable is reported as antivirus interference. On
                        // any other file it is reported as a permission problem.
                        if (EsEjecutable(rel)) throw new ErrorInstalacion("err_antivirus", Path.GetFileName(rel), true);
                        throw new ErrorInstalacion("err_permiso", rel, false);
                    }
                    if (EsEjecutable(rel))
                        criticos.Add(new KeyValuePair<string, long>(destino, en.Length));
                    archivos++;
                }
                Log.Escribir("Extraidos " + archivos + " archivos (" + hecho + " bytes) en " +
                    crono.Elapsed.TotalSeconds.ToString("0.0") + " s");
            }
        }

        private static string PrefijoComun(ZipArchive za)
        {
            string uno = null;
            foreach (ZipArchiveEntry e in za.Entries)
            {
                string n = e.FullName.Replace('\\', '/');
                int i = n.IndexOf('/');
                // An entry at the top level (no "/" or a leading "/") means there is no shared
                // folder. Example: "VelreBex/a.exe" and "VelreBex/b/c.dll" give "VelreBex/", while
                // adding "x.txt" gives "". An empty archive also gives "".
                if (i <= 0) return "";
                string p = n.Substring(0, i + 1);
                if (uno == null) uno = p;
                else if (uno != p) return "";
            }
            return uno ?? "";
        }

        // El antivirus puede llevarse por delante ejecutables del cliente
        // justo despues de extraerlos. Por eso se miran de nuevo un momento
        // despues, y nunca se da por buena una instalacion a la que le falta
        // alguno o lo tiene recortado.
        private void ComprobarAntivirus()
        {
            // Waits 1.5 s so that security software has time to act on the new files before they
            // are checked.
            System.Threading.Thread.Sleep(1500);
            var faltan = new List<string>();
            foreach (KeyValuePair<string, long> it in criticos)
            {
                var fi = new FileInfo(it.Key);
                // A file that is missing or has a different length counts as removed or altered.
                if (!fi.Exists || fi.Length != it.Value) faltan.Add(Path.GetFileName(it.Key));
            }
            if (faltan.Count > 0)
            {
                Log.Escribir("Faltan tras instalar (antivirus?): " + string.Join(", ", faltan));
                throw new ErrorInstalacion("err_antivirus",
                    string.Join(", ", faltan.Take(3)) + (faltan.Count > 3 ? "…" : ""), true);
            }
        }

        private static void EscribirMarcador(string raiz, InfoCliente info, string estado)
        {
            string r = Path.Combine(raiz, Marcador);
            // El marcador se reescribe en cada actualizacion y se deja oculto:
            // hay que quitarle los atributos antes de escribirlo.
            try { if (File.Exists(r)) File.SetAttributes(r, FileAttributes.Normal); } catch { }
            File.WriteAllText(r,
                "instalador=" + Instalador.Version + "\r\n" +
                "cliente=" + info.Version + "\r\n" +
                "estado=" + estado + "\r\n" +
                "fecha=" + DateTime.Now.ToString("s") + "\r\n");
            try { File.SetAttributes(r, FileAttributes.Hidden); } catch { }
        }

        // El propio instalador se copia en la carpeta del cliente y hace de
        // desinstalador.
        private static void CopiarDesinstalador(string raiz)
        {
            string copia = Path.Combine(raiz, Instalador.NombreDesinstalador);
            string este = Path.GetFullPath(Application.ExecutablePath);
            // When running from the copy inside the client folder, copying onto itself is skipped.
            if (este.Equals(copia, StringComparison.OrdinalIgnoreCase)) return;
            try { if (File.Exists(copia)) File.SetAttributes(copia, FileAttributes.Normal); } catch { }
            File.Copy(este, copia, true);
        }

        private static string CarpetaMenu
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "VelreBex.win"); }
        }
        private static string AtajoEscritorio
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Play Game.lnk"); }
        }

        private static void CrearAccesos(string raiz, bool escritorio)
        {
            string ejec = Path.Combine(raiz, ExeLauncher);
            string des = Path.Combine(raiz, Instalador.NombreDesinstalador);

            // Sin atajo en el escritorio se anota en el registro la ruta del
            // launcher.
            if (escritorio) Nativo.CrearAtajo(AtajoEscritorio, ejec, "", raiz, ejec, "Play Game · VelreBex.win");
            else
            {
                try
                {
                    using (RegistryKey k = Registry.CurrentUser.CreateSubKey(
                        @"Software\VelreBex.win\Launcher"))
                        k.SetValue("ShortcutExe", ejec);
                }
                catch { }
            }

            try
            {
                Directory.CreateDirectory(CarpetaMenu);
                Nativo.CrearAtajo(Path.Combine(CarpetaMenu, "Play Game.lnk"),
                    ejec, "", raiz, ejec, "Play Game · VelreBex.win");
                string nombre = Textos.T("app_titulo_des");
                // The translated title is used as a file name, so characters Windows forbids in
                // file names are removed.
                foreach (char c in Path.GetInvalidFileNameChars()) nombre = nombre.Replace(c.ToString(), "");
                Nativo.CrearAtajo(Path.Combine(CarpetaMenu, nombre.Trim() + ".lnk"),
                    des, "/idioma=" + Textos.Idioma, raiz, ejec, Textos.T("app_titulo_des"));
            }
            catch (Exception ex) { Log.Escribir("Menu Inicio: " + ex.Message); }

            Nativo.RefrescarIconos();
        }

        private static void RegistrarDesinstalacion(string raiz, InfoCliente info)
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(ClaveDesinstalar))
            {
                k.SetValue("DisplayName", "VelreBex.win");
                k.SetValue("DisplayVersion", info.Version.ToString());
                k.SetValue("Publisher", "VelreBex.win");
                k.SetValue("Comments", "VelreBex Season 6 · Play Game");
                k.SetValue("DisplayIcon", "\"" + Path.Combine(raiz, ExeLauncher) + "\",0");
                k.SetValue("InstallLocation", raiz);
                k.SetValue("UninstallString", "\"" + Path.Combine(raiz, Instalador.NombreDesinstalador) +
                    "\" /idioma=" + Textos.Idioma);
                k.SetValue("URLInfoAbout", "https://juego.example/");
                k.SetValue("HelpLink", Textos.UrlDiscord);
                k.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
                k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                // EstimatedSize is in KiB and clamped so it fits a DWORD.
                k.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, info.Descomprimido / 1024), RegistryValueKind.DWord);
            }
        }

        // =========================================================== baja

        public void Desinstalar(string carpeta, bool borrarDatos)
        {
            string raiz;
            try { raiz = Path.GetFullPath(carpeta).TrimEnd('\\'); }
            catch { throw new ErrorInstalacion("err_nocarpeta", carpeta, false); }
            Log.Escribir("Desinstalar " + raiz + " (borrar datos " + borrarDatos + ")");

            // Solo se borra una carpeta con el marcador, y nunca una unidad entera.
            bool unidad = string.Equals(Path.GetPathRoot(raiz).TrimEnd('\\'), raiz, StringComparison.OrdinalIgnoreCase);
            // Deletion requires the marker file, so a folder that never held an install is
            // refused.
            if (unidad || !Directory.Exists(raiz) || !File.Exists(Path.Combine(raiz, Marcador)))
                throw new ErrorInstalacion("err_nocarpeta", raiz, false);

            ComprobarEnUso(raiz);

            // Se borran ficheros sueltos y despues las carpetas que hayan
            // quedado vacias; lo que no se pueda borrar se anota.
            string[] archivos = Directory.GetFiles(raiz, "*", SearchOption.AllDirectories);
            var omitidos = new List<string>();
            int hecho = 0;
            foreach (string f in archivos)
            {
                if (Cancelar) throw new OperationCanceledException();
                // Read-only files are made normal first, and files that still fail are recorded
                // and skipped rather than stopping the uninstall.
                try { File.SetAttributes(f, FileAttributes.Normal); File.Delete(f); }
                catch { omitidos.Add(Path.GetFileName(f)); }
                hecho++;
                Avisar(new Avance { Fase = "fase_borrando", Paso = 1,
                    Fraccion = archivos.Length > 0 ? (double)hecho / archivos.Length : 1,
                    Indeterminado = false, Hecho = hecho, Total = archivos.Length }, false);
            }
            // Las carpetas que queden, si estan vacias: mas profundas primero.
            foreach (string d in Directory.GetDirectories(raiz, "*", SearchOption.AllDirectories)
                                          .OrderByDescending(x => x.Length))
            {
                // Resetting attributes clears hidden or read-only flags that would block the
                // delete.
                try { File.SetAttributes(d, FileAttributes.Directory); Directory.Delete(d, false); }
                catch { /* no esta vacia */ }
            }
            try { File.SetAttributes(raiz, FileAttributes.Directory); Directory.Delete(raiz, false); }
            catch { }

            QuitarAccesos(raiz);
            try { Registry.CurrentUser.DeleteSubKeyTree(ClaveDesinstalar, false); }
            catch (Exception ex) { Log.Escribir("Registro: " + ex.Message); }

            if (borrarDatos)
            {
                // Lo que el launcher guarda bajo %LocalAppData% y sus ajustes
                // en el registro.
                try
                {
                    string dlocal = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelreBex.win");
                    if (Directory.Exists(dlocal)) Directory.Delete(dlocal, true);
                }
                catch (Exception ex) { Log.Escribir("Datos del launcher: " + ex.Message); }
                try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\VelreBex.win", false); }
                catch { }
            }

            Log.Escribir("Desinstalado: " + hecho + " archivos, fallidos " + omitidos.Count);
            // Reported only after shortcuts and registry entries are gone, so a partial file
            // cleanup still removes the install's registration.
            if (omitidos.Count > 0)
                throw new ErrorInstalacion("err_desinstalar",
                    string.Join(", ", omitidos.Take(3)) + (omitidos.Count > 3 ? "…" : ""), true);
        }

        private static void QuitarAccesos(string raiz)
        {
            string pref = raiz.TrimEnd('\\') + Path.DirectorySeparatorChar;
            try
            {
                string destino = Nativo.DestinoAtajo(AtajoEscritorio);
                // The desktop shortcut is deleted only if it points inside this install, so a
                // same-named shortcut for another folder is left alone.
                if (destino != null && destino.StartsWith(pref, StringComparison.OrdinalIgnoreCase))
                    File.Delete(AtajoEscritorio);
            }
            catch (Exception ex) { Log.Escribir("Atajo del escritorio: " + ex.Message); }
            try { if (Directory.Exists(CarpetaMenu)) Directory.Delete(CarpetaMenu, true); }
            catch (Exception ex) { Log.Escribir("Menu Inicio: " + ex.Message); }
            Nativo.RefrescarIconos();
        }

        // ============================================================ util

        private DateTime ultimoAviso = DateTime.MinValue;

        private void Avisar(Avance a, bool forzar)
        {
            DateTime ahora = DateTime.UtcNow;
            // Unforced updates are throttled to one per 80 ms. Phase changes pass forzar and are
            // always delivered.
            if (!forzar && (ahora - ultimoAviso).TotalMilliseconds < 80) return;
            ultimoAviso = ahora;
            // Copied to a local first, so an unsubscribe on another thread between the check and
            // the call cannot cause a null call.
            Action<Avance> f = AlAvanzar;
            if (f != null) f(a);
        }

        private static bool EsEjecutable(string rel)
        {
            string e = Path.GetExtension(rel).ToLowerInvariant();
            return e == ".exe" || e == ".dll" || e == ".premium" || e == ".asi";
        }

        private static bool EsDiscoLleno(Exception ex)
        {
            // The low 16 bits of an IOException's HResult hold the Win32 error code.
            int w = ex.HResult & 0xFFFF;
            return ex is IOException && (w == 112 /* ERROR_DISK_FULL */ || w == 39 /* HANDLE_DISK_FULL */);
        }

        private static bool EsCompartido(Exception ex)
        {
            int w = ex.HResult & 0xFFFF;
            return w == 32 /* ERROR_SHARING_VIOLATION */ || w == 33 /* ERROR_LOCK_VIOLATION */;
        }

        private static void Borrar(string p)
        {
            try { if (File.Exists(p)) { File.SetAttributes(p, FileAttributes.Normal); File.Delete(p); } }
            catch { }
        }

        private static string Hex(byte[] b)
        {
            var sb = new StringBuilder(b.Length * 2);
            foreach (byte x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }
    }
}
