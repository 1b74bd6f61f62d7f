/*
 * Drives the real installer window through VentanaAbierta: clicks go to painted zones found by
 * key, and each test waits on the window's screen, passing the log as the failure message. It
 * covers a full install that opens the game, uninstalling from the window, a refused path, a
 * failed fetch followed by a retry, quitting mid-download, the panel notice, and the still and
 * video captures. The fields pantalla, hilo, error and confirmando are read directly to see where
 * the flow stands.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using Xunit;
using static DalneZa.Pruebas.Ayuda;

namespace DalneZa.Pruebas
{
    public class VentanaTests
    {
        [Fact]
        public void InstalaYAbreElJuegoAlAcabarLaCuenta()
        {
            Publicar(11);
            string c = Carpeta();
            NuevoLog();
            using (var w = new VentanaAbierta("/carpeta=" + c))
            {
                // Waits until the folder line is filled, which the test takes as cliente.json
                // having been read.
                Assert.True(w.Esperar(v => v.LineaCarpeta(out _) != ""), "no llego cliente.json");
                w.Pulsar("btn_instalar");
                Assert.True(w.Esperar(v => v.pantalla == Pantalla.Listo), LeerLog());
                Assert.Equal("hola 11", File.ReadAllText(Path.Combine(c, "Data", "a.txt")));
                // "Abrir el juego al terminar" viene marcado: la cuenta atras abre el launcher.
                Assert.True(w.Cerrada(15000), "la ventana no se cerro");
                // The launcher appends its working folder to abierto.log, so a line starting with
                // c shows the game was started inside the install folder.
                Assert.True(Esperar(() => File.Exists(Path.Combine(c, "abierto.log"))));
                Assert.StartsWith(c + " |", File.ReadAllText(Path.Combine(c, "abierto.log")));
            }
        }

        [Fact]
        public void DesinstalaDesdeLaVentana()
        {
            Publicar(12);
            string c = Carpeta();
            // Installing silently first makes the window open straight on the uninstall screen.
            Assert.Equal(0, Silencioso("/silencioso", "/sinaccesos", "/carpeta=" + c));
            using (var w = new VentanaAbierta("/desinstalar", "/carpeta=" + c))
            {
                Assert.Equal(Pantalla.Desinstalar, w.En(() => w.V.pantalla));
                w.Pulsar("op_datos");
                w.Pulsar("btn_desinstalar");
                Assert.True(w.Esperar(v => v.pantalla == Pantalla.Desinstalado), LeerLog());
                Assert.False(Directory.Exists(c));
                Assert.NotNull(w.Zona("btn_cerrar"));
            }
        }

        [Fact]
        public void UnaRutaConEnieNoEmpiezaNada()
        {
            using (var w = new VentanaAbierta("/carpeta=" + Carpeta("Juegoñ")))
            {
                // The ñ is reported on the folder line, and clicking install leaves the welcome
                // screen with no worker thread started.
                Assert.Equal(Textos.T("ruta_tildes"), w.En(() => w.V.LineaCarpeta(out _)));
                w.Pulsar("btn_instalar");
                Assert.Equal(Pantalla.Bienvenida, w.En(() => w.V.pantalla));
                Assert.Null(w.V.hilo);
            }
        }

        [Fact]
        public void SinServidorFallaYReintentarVuelveAEmpezar()
        {
            Publicar(13);
            string json = Path.Combine(Servidas, "cliente.json");
            // Hiding cliente.json makes the install end in err_red; putting it back before
            // REINTENTAR lets the retry finish.
            File.Move(json, json + ".fuera");
            string c = Carpeta();
            NuevoLog();
            using (var w = new VentanaAbierta("/carpeta=" + c))
            {
                w.Pulsar("op_abrir");
                w.Pulsar("btn_instalar");
                Assert.True(w.Esperar(v => v.pantalla == Pantalla.Error), LeerLog());
                Assert.Equal("err_red", w.V.error.Clave);
                File.Move(json + ".fuera", json);
                w.Pulsar("btn_reintentar");
                Assert.True(w.Esperar(v => v.pantalla == Pantalla.Listo), LeerLog());
                Assert.True(File.Exists(Path.Combine(c, Motor.ExeLauncher)));
            }
        }

        [Fact]
        public void SalirDuranteLaDescargaGuardaLaParte()
        {
            // A 64 MiB random Main.dll keeps the zip large enough that the download is still
            // running when the test cancels.
            Publicar(14, 64 * 1048576);
            string c = Carpeta();
            NuevoLog();
            using (var w = new VentanaAbierta("/carpeta=" + c))
            {
                w.Pulsar("btn_instalar");
                string part = Path.Combine(c, ".descarga", "cliente-v14.zip.part");
                // Waits for the first bytes of the part, so cancelling happens mid-download.
                Assert.True(Esperar(() => File.Exists(part) && new FileInfo(part).Length > 0), LeerLog());
                // La X de la ventana pregunta, como CANCELAR; SEGUIR vuelve a la instalacion.
                w.Pulsar("cerrar");
                Assert.True(w.En(() => w.V.confirmando));
                w.Pulsar("btn_seguir");
                Assert.False(w.En(() => w.V.confirmando));
                w.Pulsar("btn_cancelar");
                w.Pulsar("btn_salir");
                Assert.True(w.Cerrada(10000));
                Assert.True(w.V.hilo.Join(10000));
                // The part is kept for resuming: at least one byte and shorter than the full zip,
                // checked after both the window thread and the worker have ended.
                Assert.InRange(new FileInfo(part).Length, 1, new FileInfo(Path.Combine(Servidas, "cliente-v14.zip")).Length - 1);
                Assert.Contains("Cancelado por el jugador", LeerLog());
            }
        }

        [Fact]
        public void ElAvisoDelPanelSeVe()
        {
            Publicar(15);
            // A panel file with a notice link, a second link and a notice text for every language
            // ("*").
            File.WriteAllText(Path.Combine(Servidas, "instalador.json"),
                "{\"aviso_url\": \"https://velrebex.win/aviso\", \"discord\": \"https://discord.gg/prueba\", \"textos\": {\"*\": {\"aviso\": \"Mantenimiento el martes\"}}}");
            try
            {
                using (var w = new VentanaAbierta())
                {
                    // w.Zona runs inside the condition, already on the window thread, where Invoke
                    // runs it directly.
                    Assert.True(w.Esperar(v => w.Zona("aviso") != null));
                    Assert.Equal("https://velrebex.win/aviso", Textos.UrlAviso);
                    Assert.Equal("https://discord.gg/prueba", Textos.UrlDiscord);
                    Assert.Equal("Mantenimiento el martes", Textos.Opcional("aviso"));
                }
            }
            finally { File.Delete(Path.Combine(Servidas, "instalador.json")); }
        }

        [Fact]
        public void CapturasDeLasDiezEscenas()
        {
            string d = Carpeta("capturas");
            Textos.Elegir("de");
            // German is set first and restored to English even if the capture throws, so every
            // file name ends in -de.
            try { Captura.Hacer(Opciones.Leer(new[] { "/captura=" + d })); }
            finally { Textos.Elegir("en"); }
            string[] png = Directory.GetFiles(d, "*.png").Select(Path.GetFileName).OrderBy(x => x).ToArray();
            // Ten scenes in all, each saved at 960x560.
            Assert.Equal(10, png.Length);
            Assert.All(png, f => Assert.EndsWith("-de.png", f));
            Assert.Contains("9-error-antivirus-de.png", png);
            using (var b = new Bitmap(Path.Combine(d, "6-confirmar-de.png"))) Assert.Equal(new Size(960, 560), b.Size);
        }

        [Fact]
        public void FotogramasDelVideo()
        {
            string d = Carpeta("video");
            // Half a second of the 2-descargando scene gives 15 frames, so 30 frames a second, at
            // 1440x840, which is 1.5 times 960x560.
            Captura.Video(Opciones.Leer(new[] { "/video=" + d, "/escena=2-descargando", "/segundos=0.5" }));
            string[] jpg = Directory.GetFiles(d, "*.jpg").OrderBy(x => x).ToArray();
            Assert.Equal(15, jpg.Length);
            using (var b = new Bitmap(jpg[14])) Assert.Equal(new Size(1440, 840), b.Size);
            // La barra avanza: el primer fotograma y el ultimo no son iguales.
            Assert.NotEqual(File.ReadAllBytes(jpg[0]), File.ReadAllBytes(jpg[14]));
        }
    }
}
