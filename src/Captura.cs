/*
 * Renders the installer window offscreen into image files. Hacer writes one 960x560 PNG per named
 * scene. Video writes a numbered 1440x840 JPEG sequence of a single scene. Both paths open a
 * Ventana with the flag true, pick the scene with PrepararCaptura, then draw through DibujarPara
 * onto a Bitmap. Video advances the animation a fixed 1/30 s per frame, so motion depends on frame
 * count, not on rendering speed.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace DalneZa {
    /*
        Capturas de cada pantalla para la pagina web y fotogramas para el video de la instalacion.
    */
    internal static class Captura {
        public static void Hacer(Opciones op) {
            // CreateDirectory is a no-op when the folder exists, so reruns overwrite earlier
            // files.
            Directory.CreateDirectory(op.Captura);
            using (var v = new Ventana(op, true)) {
                string[] escenas = {
                    "1-bienvenida", "2-descargando", "3-instalando", "4-listo", "5-error",
                    "6-confirmar", "7-desinstalar", "8-desinstalado", "9-error-antivirus", "10-aviso"
                };
                foreach (var escena in escenas) {
                    v.PrepararCaptura(escena, false);
                    using (var bmp = new Bitmap(960, 560, PixelFormat.Format32bppArgb))
                    using (var g = Graphics.FromImage(bmp)) {
                        v.DibujarPara(g, 960, 560);
                        // The language suffix keeps captures in different languages apart.
                        bmp.Save(Path.Combine(op.Captura, escena + "-" + Textos.Idioma + ".png"), ImageFormat.Png);
                    }
                }
            }
        }

        public static void Video(Opciones op) {
            Directory.CreateDirectory(op.Video);
            // This gives 30 frames per second, so 2.5 seconds becomes 75 frames.
            int frames = (int)Math.Round(op.Segundos * 30);
            var enc = ImageCodecInfo.GetImageEncoders();
            ImageCodecInfo jpeg = null;
            // The loop keeps scanning, so the last encoder with this MIME type is used.
            foreach (var c in enc) if (c.MimeType == "image/jpeg") jpeg = c;
            using (var ep = new EncoderParameters(1))
            using (var v = new Ventana(op, true)) {
                ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 95L);
                v.PrepararCaptura(op.Escena, true);
                const int w = 1440, h = 840;
                var sw = System.Diagnostics.Stopwatch.StartNew();
                using (var bmp = new Bitmap(w, h, PixelFormat.Format32bppPArgb)) {
                    for (int f = 0; f < frames; f++) {
                        using (var g = Graphics.FromImage(bmp)) v.DibujarPara(g, w, h);
                        // The "0000" format pads names so they sort in order, as in f0007.jpg.
                        bmp.Save(Path.Combine(op.Video, "f" + f.ToString("0000") + ".jpg"), jpeg, ep);
                        v.AvanzarVideo(1.0f / 30f); /* todo avanza a 30 imagenes por segundo constantes */
                    }
                }
                Log.Escribir("Video: " + frames + " imagenes en " + sw.Elapsed.TotalSeconds.ToString("0.0") + " s");
            }
        }
    }
}
