/*
 * Shared helpers for the tests: finding the repository root and the served download folder, making
 * fresh temporary folders, publishing a small client through stubs/publicar, editing the served
 * cliente.json, and running the installer either silently in-process or as a live window. Every
 * path helper depends on Raiz and Servidas, which the static constructor sets once. VentanaAbierta
 * hosts the real Ventana on its own STA thread and sends every query or click to that thread
 * through Invoke, so a test can poll the window from its own thread. Tests run one at a time,
 * which matters because they all share the served folder, the log and the chosen language.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using DalneZa;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DalneZa.Pruebas
{
    // Lo comun a las pruebas: el servidor de stubs/servidor, un cliente publicado con
    // stubs/publicar, carpetas nuevas y el log de cada prueba.
    static class Ayuda
    {
        public static readonly string Raiz, Servidas;

        static Ayuda()
        {
            string d = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(d, "stubs", "publicar"))) d = Path.GetDirectoryName(d.TrimEnd('/'));
            Raiz = d;
            Servidas = Environment.GetEnvironmentVariable("VELREBEX_DESCARGAS") ?? "/srv/velrebex";
            // Mono pone el atajo del escritorio en ~/Desktop, que ha de existir.
            Directory.CreateDirectory(Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? "/root", "Desktop"));
        }

        public static string Carpeta(string nombre = "VelreBex")
        {
            // Each call picks a new random eight-hex-digit folder under the temp folder, so tests
            // never meet each other's leftovers; the named leaf is not created, so callers can
            // test a folder that does not exist yet.
            return Path.Combine(Path.GetTempPath(), "velrebex-pruebas", Guid.NewGuid().ToString("N").Substring(0, 8), nombre);
        }

        // Un cliente con un archivo en una subcarpeta, una dll y el launcher.
        public static void Publicar(int version, int bytes = 200000)
        {
            string c = Carpeta("cliente");
            Directory.CreateDirectory(Path.Combine(c, "Data"));
            File.WriteAllText(Path.Combine(c, "Data", "a.txt"), "hola " + version);
            var datos = new byte[bytes];
            // Seeding Random with the version makes Main.dll the same for a given version and
            // different between versions; random bytes barely compress, so the zip is about as
            // large as bytes.
            new Random(version).NextBytes(datos);
            File.WriteAllBytes(Path.Combine(c, "Main.dll"), datos);
            Ejecutar("bash", "\"" + Path.Combine(Raiz, "stubs", "publicar") + "\" \"" + c + "\" " + version);
            // Removes any instalador.json left by an earlier test, so the window shows no panel
            // notice unless a test writes one after publishing.
            File.Delete(Path.Combine(Servidas, "instalador.json"));
        }

        // Cambia un campo de cliente.json, como si el servidor lo mandara asi.
        public static void Cambiar(string campo, string valor)
        {
            string f = Path.Combine(Servidas, "cliente.json");
            // Replaces the value of "campo" whether it is a quoted string or a bare integer; valor
            // carries its own quotes for strings, e.g. Cambiar("size", "1234") versus
            // Cambiar("file", "\"x.zip\""). Only one blank after the colon is matched.
            File.WriteAllText(f, Regex.Replace(File.ReadAllText(f), "\"" + campo + "\": (\"[^\"]*\"|\\d+)", "\"" + campo + "\": " + valor));
        }

        public static string NuevoLog()
        {
            string l = Path.Combine(Carpeta("log"), "prueba.log");
            // Points the program log at a new file, so LeerLog returns only this test's lines.
            Log.Iniciar(l);
            return l;
        }

        public static string LeerLog()
        {
            return File.Exists(Log.Ruta) ? File.ReadAllText(Log.Ruta) : "";
        }

        public static int Silencioso(params string[] args)
        {
            NuevoLog();
            // Runs the silent path in-process on the parsed arguments; the tests expect 0 on
            // success and 2 on failure.
            return DalneZa.Silencioso.Ejecutar(Opciones.Leer(args));
        }

        public static int Ejecutar(string programa, string args)
        {
            var psi = new ProcessStartInfo(programa, args) { UseShellExecute = false };
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (var p = Process.Start(psi))
            {
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        public static bool Esperar(Func<bool> cond, int ms = 30000)
        {
            var sw = Stopwatch.StartNew();
            // Polls every 50 ms until the deadline, then checks once more, so a condition that
            // turns true right at the deadline still counts.
            while (sw.ElapsedMilliseconds < ms) { if (cond()) return true; Thread.Sleep(50); }
            return cond();
        }
    }

    // La ventana de verdad, con su propio bucle de mensajes en un hilo STA.
    sealed class VentanaAbierta : IDisposable
    {
        public Ventana V;
        readonly Thread hilo;

        public VentanaAbierta(params string[] args)
        {
            // Set from Shown, so the constructor returns only once the window is on screen and its
            // message loop is running, and V is already assigned.
            var lista = new ManualResetEvent(false);
            hilo = new Thread(() =>
            {
                V = new Ventana(Opciones.Leer(args));
                V.Shown += (s, e) => lista.Set();
                Application.Run(V);
            });
            hilo.SetApartmentState(ApartmentState.STA);
            // A background thread cannot keep the test process alive if a window never closes.
            hilo.IsBackground = true;
            hilo.Start();
            Assert.True(lista.WaitOne(30000), "la ventana no se abrio");
        }

        public T En<T>(Func<T> f) { return (T)V.Invoke(f); }

        // Las zonas de la pantalla actual, dibujada de nuevo.
        public Ventana.Zona Zona(string clave)
        {
            return En(() =>
            {
                using (var b = new System.Drawing.Bitmap(960, 560))
                using (var g = System.Drawing.Graphics.FromImage(b)) V.DibujarPara(g, 960, 560);
                // Painting into an off-screen 960x560 bitmap rebuilds V.zonas for the current
                // screen before the search; the result is null when no zone has that key.
                return V.zonas.Find(z => z.Clave == clave);
            });
        }

        public void Pulsar(string clave)
        {
            Ventana.Zona z = Zona(clave);
            Assert.True(z != null, "no hay zona " + clave);
            // Clicks two pixels inside the zone's top-left corner.
            En(() => { V.Clic(new System.Drawing.PointF(z.Rect.X + 2, z.Rect.Y + 2)); return 0; });
        }

        public bool Esperar(Func<Ventana, bool> cond, int ms = 30000)
        {
            return Ayuda.Esperar(() =>
            {
                // A window that is closing or already disposed counts as not yet, instead of
                // failing the poll.
                try { return En(() => cond(V)); }
                catch (ObjectDisposedException) { return false; }
                catch (InvalidOperationException) { return false; }
            }, ms);
        }

        /// <summary>
        /// The thread ends when Application.Run returns, so a finished join means the window
        /// closed.
        /// </summary>
        public bool Cerrada(int ms) { return hilo.Join(ms); }

        public void Dispose()
        {
            // Errors from a window that is already gone are ignored, and the join waits at most
            // five seconds.
            try { if (!V.IsDisposed) V.Invoke(new Action(() => V.Dispose())); } catch { }
            hilo.Join(5000);
        }
    }
}
