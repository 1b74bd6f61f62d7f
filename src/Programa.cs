/*
 * Runs an installer or uninstaller, depending on command-line switches and the executable's own
 * name. Main parses the arguments into Opciones, starts the shared static Log and picks the UI
 * language. It then branches: an interactive uninstall relaunches from a temp copy, silent mode
 * drives Motor without a window and returns an exit code, and capture or video modes run alone.
 * Otherwise a named mutex allows one window per mode. Log writes nothing until Iniciar has set its
 * path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace DalneZa
{
    static class Instalador
    {
        public const string Version = "1.2.0", NombreDesinstalador = "Desinstalar VelreBex.win.exe";

        [STAThread]
        static int Main(string[] args)
        {
            Opciones op = Opciones.Leer(args);
            // Install and uninstall get separate default logs, e.g. /desinstalar without /log
            // writes to VelreBex-Desinstalador.log in the temp folder.
            Log.Iniciar(op.Log ?? Path.Combine(Path.GetTempPath(), op.Desinstalar ? "VelreBex-Desinstalador.log" : "VelreBex-Instalador.log"));
            Log.Escribir("Inicio " + Version + " | args: " + string.Join(" ", args) + " | exe: " + Application.ExecutablePath);
            Textos.Elegir(op.Idioma);

            // El desinstalador se relanza desde una copia en la carpeta temporal,
            // porque no puede borrarse a sí mismo.
            if (op.Desinstalar && !op.DesdeTemp && !op.Silencioso && op.Captura == null && op.Video == null && RelanzarDesdeTemp(op))
                return 0;

            // Silent runs return Silencioso's code (0 success, 2 installation error, 1 other
            // exception) and skip the visual-style setup below.
            if (op.Silencioso) return Silencioso.Ejecutar(op);

            // Both calls must come before any form is created, including those of the capture and
            // video modes.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            if (op.Captura != null) { Captura.Hacer(op); return 0; }
            if (op.Video != null) { Captura.Video(op); return 0; }

            bool creado;
            // The name depends on the mode, so an installer and an uninstaller may run side by
            // side but not two of either; creado is false when another process already owns the
            // mutex.
            using (Mutex mutex = new Mutex(true, op.Desinstalar ? @"VelreBex.win.Desinstalador" : @"VelreBex.win.Instalador", out creado))
            {
                // A second instance brings the existing window, found by its localized title, to
                // the front and exits with 0.
                if (!creado) { Nativo.TraerAlFrente(Textos.T("app_titulo")); return 0; }
                Application.Run(new Ventana(op));
            }
            return 0;
        }

        /// <summary>
        /// Returns true only once the copy has been started, so Main exits; on any failure it
        /// returns false and the uninstaller carries on from its own location.
        /// </summary>
        static bool RelanzarDesdeTemp(Opciones op)
        {
            try
            {
                string carpeta = op.Carpeta;
                // Without /carpeta, the folder to remove is the one this executable runs from.
                if (string.IsNullOrEmpty(carpeta)) carpeta = Path.GetDirectoryName(Application.ExecutablePath);
                // An 8-hex-character random suffix keeps copies apart; File.Copy overwrites an
                // existing file of that name.
                string tmp = Path.Combine(Path.GetTempPath(), "VelreBex-Desinstalar-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".exe");
                File.Copy(Application.ExecutablePath, tmp, true);
                // /temp stops the copy from relaunching again. The folder is quoted for spaces,
                // and a trailing backslash is trimmed so it cannot escape the closing quote.
                ProcessStartInfo psi = new ProcessStartInfo(tmp, "/desinstalar /temp /idioma=" + Textos.Idioma + " \"/carpeta=" + carpeta.TrimEnd('\\') + "\"");
                psi.UseShellExecute = false;
                psi.WorkingDirectory = Path.GetTempPath();
                Process.Start(psi);
                Log.Escribir("Desinstalador relanzado desde " + tmp);
                return true;
            }
            catch (Exception ex)
            {
                Log.Escribir("No se pudo relanzar el desinstalador desde temp: " + ex.Message);
                return false;
            }
        }
    }

    class Opciones
    {
        public bool Desinstalar, Silencioso, DesdeTemp, SinAccesos, BorrarDatos;
        public string Carpeta, Captura, Idioma, Log, Video;
        public string Escena = "1-bienvenida";
        public float Segundos = 8f;

        /// <summary>
        /// Switches match case-insensitively, but values come from the trimmed original text so
        /// their case is kept; unknown arguments are ignored and a repeated switch overwrites the
        /// earlier one.
        /// </summary>
        public static Opciones Leer(string[] args)
        {
            Opciones o = new Opciones();
            foreach (string crudo in args)
            {
                string a = crudo.Trim();
                string b = a.ToLowerInvariant();
                if (b == "/desinstalar" || b == "/uninstall") o.Desinstalar = true;
                else if (b == "/silencioso") o.Silencioso = true;
                else if (b == "/temp") o.DesdeTemp = true;
                else if (b == "/sinaccesos") o.SinAccesos = true;
                else if (b == "/borrardatos") o.BorrarDatos = true;
                else if (b.StartsWith("/carpeta=")) o.Carpeta = a.Substring(9).Trim('"');
                else if (b.StartsWith("/captura=")) o.Captura = a.Substring(9).Trim('"');
                else if (b.StartsWith("/idioma=")) o.Idioma = a.Substring(8).Trim('"').ToLowerInvariant();
                else if (b.StartsWith("/log=")) o.Log = a.Substring(5).Trim('"');
                else if (b.StartsWith("/video=")) o.Video = a.Substring(7).Trim('"');
                else if (b.StartsWith("/escena=")) o.Escena = a.Substring(8).Trim('"');
                else if (b.StartsWith("/segundos="))
                {
                    // A value that does not parse keeps the default instead of the 0 TryParse writes.
                    float s;
                    if (float.TryParse(a.Substring(10), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out s))
                        o.Segundos = s;
                }
            }
            // The file name alone can force uninstall mode, e.g. the temp copy
            // "VelreBex-Desinstalar-xxxxxxxx.exe" lowercases to a name containing "desinstalar".
            string nom = Path.GetFileNameWithoutExtension(Application.ExecutablePath).ToLowerInvariant();
            if (nom.Contains("desinstalar") || nom.Contains("uninstall")) o.Desinstalar = true;
            return o;
        }
    }

    internal static class Log
    {
        static string ruta;
        static readonly object cerrojo = new object();
        /// <summary>
        /// If the folder cannot be created or the old file deleted, ruta becomes null and every
        /// later write is dropped; logs over 512 KB restart empty.
        /// </summary>
        public static void Iniciar(string archivo)
        {
            try
            {
                ruta = archivo;
                string carpeta = Path.GetDirectoryName(ruta);
                if (!string.IsNullOrEmpty(carpeta)) Directory.CreateDirectory(carpeta);
                if (File.Exists(ruta) && new FileInfo(ruta).Length > 512 * 1024) File.Delete(ruta);
            }
            catch { ruta = null; }
        }
        public static string Ruta { get { return ruta; } }
        public static void Escribir(string texto)
        {
            if (ruta == null) return;
            try
            {
                // The lock serializes appends from this process's threads; write errors are
                // swallowed so logging never stops the caller.
                lock (cerrojo) File.AppendAllText(ruta, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + texto + "\r\n", System.Text.Encoding.UTF8);
            }
            catch { }
        }
    }

    /// <summary>
    /// Turns cumulative byte totals into bytes per second over a window of about 4 seconds.
    /// </summary>
    internal class Velocimetro
    {
        readonly Queue<KeyValuePair<long, long>> muestras = new Queue<KeyValuePair<long, long>>();
        readonly Stopwatch reloj = Stopwatch.StartNew();
        /// <summary>
        /// Stays NaN until samples span at least 0.8 s.
        /// </summary>
        public double Bps = double.NaN;
        public void Sumar(long total)
        {
            long ahora = reloj.ElapsedMilliseconds;
            muestras.Enqueue(new KeyValuePair<long, long>(ahora, total));
            while (muestras.Count > 2 && ahora - muestras.Peek().Key > 4000) muestras.Dequeue();
            KeyValuePair<long, long> vieja = muestras.Peek();
            double segundos = (ahora - vieja.Key) / 1000.0;
            // Example: oldest sample (1000 ms, 0 bytes), now (3000 ms, 4 MB) gives 2 MB/s; with a
            // shorter span the previous value is kept.
            if (segundos >= 0.8) Bps = (total - vieja.Value) / segundos;
        }
    }

    internal static class Silencioso
    {
        public static int Ejecutar(Opciones op)
        {
            Motor motor = new Motor();
            DateTime ult = DateTime.MinValue;
            // ult starts at MinValue, so the first progress report is always logged; dividing by
            // 1024 twice gives MB/s.
            motor.AlAvanzar = a => {
                // nunca más de un aviso cada 5 s
                if ((DateTime.UtcNow - ult).TotalSeconds < 5) return;
                ult = DateTime.UtcNow;
                Log.Escribir(a.Fase + " " + (a.Fraccion * 100).ToString("0.0") + "% " + a.Hecho + "/" + a.Total +
                             (double.IsNaN(a.Velocidad) ? "" : " " + (a.Velocidad / 1024 / 1024).ToString("0.0") + " MB/s"));
            };
            try
            {
                if (op.Desinstalar)
                {
                    // The folder is /carpeta, else the one Motor finds installed, else an empty
                    // string.
                    motor.Desinstalar(op.Carpeta ?? Motor.CarpetaInstalada() ?? "", op.BorrarDatos);
                    Log.Escribir("RESULTADO desinstalado");
                    return 0;
                }
                string carpeta = Motor.CarpetaEfectiva(string.IsNullOrEmpty(op.Carpeta) ? Motor.CarpetaPorDefecto : op.Carpeta);
                InfoCliente info = Motor.LeerInfo();
                // /sinaccesos turns off both boolean arguments together.
                motor.Instalar(carpeta, info, !op.SinAccesos, !op.SinAccesos);
                Log.Escribir("RESULTADO instalado en " + carpeta);
                return 0;
            }
            catch (ErrorInstalacion ex) { Log.Escribir("RESULTADO error " + ex.Clave + " | " + ex.Dato); return 2; }
            catch (Exception ex) { Log.Escribir("RESULTADO excepcion " + ex); return 1; }
        }
    }
}
