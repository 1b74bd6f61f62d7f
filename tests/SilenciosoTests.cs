/*
 * Runs the silent installer against a freshly published client and checks its effects on disk, in
 * the registry, on the shortcuts and in the log. Each test publishes its own version, so names
 * such as cliente-v5.zip follow the number given to Publicar. Failures are expected to return exit
 * code 2 with a RESULTADO error line naming the error key, and to leave nothing behind outside the
 * target folder.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.Win32;
using Xunit;
using static DalneZa.Pruebas.Ayuda;

namespace DalneZa.Pruebas
{
    public class SilenciosoTests
    {
        /// <summary>
        /// Where the shortcuts are expected: the desktop, and a folder of its own under the Start
        /// menu programs.
        /// </summary>
        static readonly string Escritorio = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.DesktopDirectory), "Play Game.lnk");
        static readonly string Menu = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Programs), "VelreBex.win", "Play Game.lnk");
        /// <summary>
        /// The HKCU uninstall key that installing creates and uninstalling removes.
        /// </summary>
        const string Clave = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\VelreBex.win";

        [Fact]
        public void InstalaYDesinstala()
        {
            Publicar(3);
            string c = Carpeta();
            Assert.Equal(0, Silencioso("/silencioso", "/carpeta=" + c));
            Assert.Contains("RESULTADO instalado en " + c, LeerLog());
            Assert.Equal("hola 3", File.ReadAllText(Path.Combine(c, "Data", "a.txt")));
            Assert.True(File.Exists(Path.Combine(c, "Desinstalar VelreBex.win.exe")));
            // The marker file records estado=completo once the install has finished.
            Assert.Contains("estado=completo", File.ReadAllText(Path.Combine(c, Motor.Marcador)));
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Clave))
                Assert.Equal(c, k.GetValue("InstallLocation"));
            string launcher = Path.Combine(c, Motor.ExeLauncher);
            Assert.Equal(launcher, Nativo.DestinoAtajo(Escritorio));
            Assert.Equal(launcher, Nativo.DestinoAtajo(Menu));
            Assert.Equal(c, Motor.CarpetaInstalada());

            // Sin /carpeta, la del registro.
            Assert.Equal(0, Silencioso("/silencioso", "/desinstalar"));
            Assert.Contains("RESULTADO desinstalado", LeerLog());
            // Uninstalling removes the whole folder, the registry key and the desktop shortcut.
            Assert.False(Directory.Exists(c));
            Assert.Null(Registry.CurrentUser.OpenSubKey(Clave));
            Assert.False(File.Exists(Escritorio));
        }

        [Fact]
        public void SinAccesosNoHayAtajos()
        {
            Publicar(4);
            // Deleting any shortcut left by an earlier test lets the last assertion show that this
            // run made none.
            File.Delete(Escritorio);
            string c = Carpeta();
            Assert.Equal(0, Silencioso("/silencioso", "/sinaccesos", "/carpeta=" + c));
            Assert.True(File.Exists(Path.Combine(c, Motor.ExeLauncher)));
            Assert.False(File.Exists(Escritorio));
        }

        [Fact]
        public void ShaQueNoCuadraBorraLaParte()
        {
            Publicar(5);
            // 64 'a' characters have the length of a SHA-256 hex digest but not the right value,
            // so the download finishes and then fails verification.
            Cambiar("sha256", "\"" + new string('a', 64) + "\"");
            string c = Carpeta();
            Assert.Equal(2, Silencioso("/silencioso", "/carpeta=" + c));
            Assert.Contains("RESULTADO error err_verificacion", LeerLog());
            // A part that fails verification is removed rather than kept for resuming, and nothing
            // is extracted.
            Assert.False(File.Exists(Path.Combine(c, ".descarga", "cliente-v5.zip.part")));
            Assert.False(File.Exists(Path.Combine(c, Motor.ExeLauncher)));
        }

        [Fact]
        public void RetomaLaParteQueYaHay()
        {
            Publicar(6);
            string c = Carpeta();
            byte[] zip = File.ReadAllBytes(Path.Combine(Servidas, "cliente-v6.zip"));
            Directory.CreateDirectory(Path.Combine(c, ".descarga"));
            // Half of the real zip saved as .part makes the folder Pendiente; the run must resume
            // at that byte count, e.g. "Retomando la descarga: N" with N = zip length / 2, then
            // verify and remove .descarga.
            File.WriteAllBytes(Path.Combine(c, ".descarga", "cliente-v6.zip.part"), zip.Take(zip.Length / 2).ToArray());
            Assert.Equal(TipoCarpeta.Pendiente, Motor.Examinar(c));
            Assert.Equal(0, Silencioso("/silencioso", "/sinaccesos", "/carpeta=" + c));
            Assert.Contains("Retomando la descarga: " + zip.Length / 2, LeerLog());
            Assert.Contains("Descarga verificada", LeerLog());
            Assert.False(Directory.Exists(Path.Combine(c, ".descarga")));
        }

        [Fact]
        public void ClienteJsonConNombreRaro()
        {
            Publicar(7);
            // A file name with .. is refused under err_desconocido with its own message.
            Cambiar("file", "\"../cliente-v7.zip\"");
            Assert.Equal(2, Silencioso("/silencioso", "/carpeta=" + Carpeta()));
            Assert.Contains("RESULTADO error err_desconocido | cliente.json con datos raros", LeerLog());
        }

        [Fact]
        public void EntradaFueraDeLaCarpetaSeRechaza()
        {
            Publicar(8);
            string zip = Path.Combine(Servidas, "cliente-v8.zip");
            File.Delete(zip);
            // A zip with the launcher name and an entry ../x that would land beside the target
            // folder if it were extracted as named.
            using (ZipArchive za = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                za.CreateEntry("Play Game.exe");
                using (var w = new StreamWriter(za.CreateEntry("../x").Open())) w.Write("fuera");
            }
            byte[] b = File.ReadAllBytes(zip);
            // size and sha256 are rewritten to match this zip, so download and verification pass
            // and only extraction can refuse it.
            Cambiar("size", b.Length.ToString());
            Cambiar("sha256", "\"" + string.Concat(SHA256.Create().ComputeHash(b).Select(x => x.ToString("x2"))) + "\"");
            string c = Carpeta();
            Assert.Equal(2, Silencioso("/silencioso", "/sinaccesos", "/carpeta=" + c));
            Assert.Contains("RESULTADO error err_desconocido | ruta fuera de la carpeta: ../x", LeerLog());
            // ../x must not appear in the parent of c.
            Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(c), "x")));
        }

        // El programa entero, como lo arranca el usuario: Main, /log y el codigo de salida.
        [Fact]
        public void ElProgramaNoDesinstalaUnaCarpetaSinMarcador()
        {
            string c = Carpeta(), log = Path.Combine(Carpeta("log"), "d.log");
            Directory.CreateDirectory(c);
            File.WriteAllText(Path.Combine(c, "mio.txt"), "no es del juego");
            // Runs the installer assembly as a separate mono process, so Main, /log and the real
            // exit code are all exercised.
            string exe = typeof(Motor).Assembly.Location;
            Assert.Equal(2, Ejecutar("mono", "\"" + exe + "\" /silencioso /desinstalar \"/carpeta=" + c + "\" \"/log=" + log + "\""));
            // A folder with foreign files and no marker is refused with err_nocarpeta and left
            // untouched.
            Assert.Contains("RESULTADO error err_nocarpeta | " + c, File.ReadAllText(log));
            Assert.True(File.Exists(Path.Combine(c, "mio.txt")));
        }
    }
}
