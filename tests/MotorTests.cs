/*
 * Checks Motor's folder logic: how a target folder is classified, where the client actually goes,
 * which paths are refused, and how much space an install needs.
 */
using System.IO;
using Xunit;
using static DalneZa.Pruebas.Ayuda;

namespace DalneZa.Pruebas
{
    public class MotorTests
    {
        [Fact]
        public void ExaminarYCarpetaEfectiva()
        {
            // Carpeta returns a path that does not exist yet, so the first classification is Nueva
            // and the client goes there unchanged.
            string c = Carpeta();
            Assert.Equal(TipoCarpeta.Nueva, Motor.Examinar(c));
            Assert.Equal(c, Motor.CarpetaEfectiva(c));
            Directory.CreateDirectory(c);
            Assert.Equal(TipoCarpeta.Vacia, Motor.Examinar(c));
            File.WriteAllText(Path.Combine(c, "otro.txt"), "");
            Assert.Equal(TipoCarpeta.Ajena, Motor.Examinar(c));
            // Una carpeta ajena recibe el cliente en una subcarpeta.
            Assert.Equal(Path.Combine(c, "VelreBex.win"), Motor.CarpetaEfectiva(c));
            // The marker file alone makes the folder Pendiente; adding the launcher beside it
            // makes it Nuestra, and then the client goes in the folder itself.
            File.WriteAllText(Path.Combine(c, Motor.Marcador), "estado=instalando");
            Assert.Equal(TipoCarpeta.Pendiente, Motor.Examinar(c));
            File.WriteAllText(Path.Combine(c, Motor.ExeLauncher), "");
            Assert.Equal(TipoCarpeta.Nuestra, Motor.Examinar(c));
            Assert.Equal(c, Motor.CarpetaEfectiva(c));
        }

        [Fact]
        public void ProblemaRuta()
        {
            // A path with ñ yields the ruta_tildes key; a plain temp path yields null.
            Assert.Equal("ruta_tildes", Motor.ProblemaRuta("/tmp/Juegos/Añejo"));
            Assert.Null(Motor.ProblemaRuta(Carpeta()));
        }

        [Fact]
        public void NecesarioDescuentaLaParteYLoYaInstalado()
        {
            const long MiB = 1048576;
            var info = new InfoCliente { Archivo = "c.zip", Tamano = 100 * MiB, Descomprimido = 250 * MiB };
            string c = Carpeta();
            Assert.Equal(0, Motor.Necesario(null, c));
            // With nothing on disk the need is the zip (100 MiB) plus the extracted size (250 MiB)
            // plus a fixed 300 MiB: 650 MiB.
            Assert.Equal((100 + 250 + 300) * MiB, Motor.Necesario(info, c));
            Directory.CreateDirectory(Path.Combine(c, ".descarga"));
            using (var f = File.Create(Path.Combine(c, ".descarga", "c.zip.part"))) f.SetLength(40 * MiB);
            // A 40 MiB part leaves 60 MiB of zip to fetch: 60 + 250 + 300 = 610 MiB.
            Assert.Equal((60 + 250 + 300) * MiB, Motor.Necesario(info, c));
            // Una parte mas larga que el zip cuenta como el zip entero.
            using (var f = File.OpenWrite(Path.Combine(c, ".descarga", "c.zip.part"))) f.SetLength(150 * MiB);
            // A 150 MiB part exceeds the 100 MiB zip, so the zip term is zero rather than
            // negative: 550 MiB.
            Assert.Equal((250 + 300) * MiB, Motor.Necesario(info, c));
            // Sobre un cliente ya instalado, lo extraido no suma.
            File.WriteAllText(Path.Combine(c, Motor.ExeLauncher), "");
            // With the launcher present only the fixed 300 MiB remains.
            Assert.Equal(300 * MiB, Motor.Necesario(info, c));
        }
    }
}
