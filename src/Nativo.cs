using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace DalneZa
{
    // Lo que el instalador pide a Windows: la ventana ya abierta, la zona de la
    // descarga, los atajos (.lnk) y el aviso de iconos nuevos. Los atajos se
    // escriben y se leen aqui mismo, sin COM, con el formato MS-SHLLINK.
    internal static class Nativo
    {
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindow(string clase, string titulo);
        [DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr h);
        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr h, int modo);
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr h);
        [DllImport("shell32.dll")]
        private static extern void SHChangeNotify(int evento, uint flags, IntPtr a, IntPtr b);

        // La ventana de otra instancia, restaurada si esta minimizada y al frente.
        public static void TraerAlFrente(string titulo)
        {
            try
            {
                IntPtr h = FindWindow(null, titulo);
                if (h == IntPtr.Zero) return;
                if (IsIconic(h)) ShowWindow(h, 9 /* SW_RESTORE */);
                SetForegroundWindow(h);
            }
            catch (Exception ex) { Log.Escribir("TraerAlFrente: " + ex.Message); }
        }

        // El texto del Zone.Identifier del archivo, o null. Fuera de Windows es
        // un archivo con ese nombre al lado.
        public static string LeerZona(string archivo)
        {
            try { return File.ReadAllText(archivo + ":Zone.Identifier"); }
            catch { return null; }
        }

        public static void RefrescarIconos()
        {
            try { SHChangeNotify(0x08000000 /* SHCNE_ASSOCCHANGED */, 0, IntPtr.Zero, IntPtr.Zero); }
            catch { }
        }

        private static readonly byte[] ClsidAtajo = new Guid("00021401-0000-0000-C000-000000000046").ToByteArray();

        public static void CrearAtajo(string lnk, string destino, string argumentos, string carpetaTrabajo, string icono, string descripcion)
        {
            // HasLinkInfo, IsUnicode, y cada cadena que tenga texto.
            int flags = 0x02 | 0x80;
            if (!string.IsNullOrEmpty(descripcion)) flags |= 0x04;
            if (!string.IsNullOrEmpty(carpetaTrabajo)) flags |= 0x10;
            if (!string.IsNullOrEmpty(argumentos)) flags |= 0x20;
            if (!string.IsNullOrEmpty(icono)) flags |= 0x40;

            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms))
            {
                // ShellLinkHeader: 76 bytes.
                w.Write(0x4C);
                w.Write(ClsidAtajo);
                w.Write(flags);
                w.Write(0x20 /* FILE_ATTRIBUTE_ARCHIVE */);
                w.Write(new byte[24]);           // tres fechas a cero
                w.Write(0);                      // tamaño del destino
                w.Write(0);                      // indice del icono
                w.Write(1 /* SW_SHOWNORMAL */);
                w.Write(new byte[12]);           // tecla, reservados

                // LinkInfo con VolumeID y la ruta local, en ANSI y en Unicode.
                byte[] volumen = { 17, 0, 0, 0, 3, 0, 0, 0, 0, 0, 0, 0, 16, 0, 0, 0, 0 };  // DRIVE_FIXED, sin etiqueta
                byte[] ansi = Encoding.Default.GetBytes(destino + "\0");
                byte[] uni = Encoding.Unicode.GetBytes(destino + "\0");
                const int cabecera = 0x24;
                int pVol = cabecera, pAnsi = pVol + volumen.Length, pSufijo = pAnsi + ansi.Length;
                int pUni = pSufijo + 1, pSufijoUni = pUni + uni.Length;
                w.Write(pSufijoUni + 2);
                w.Write(cabecera);
                w.Write(1 /* VolumeIDAndLocalBasePath */);
                w.Write(pVol);
                w.Write(pAnsi);
                w.Write(0);
                w.Write(pSufijo);
                w.Write(pUni);
                w.Write(pSufijoUni);
                w.Write(volumen);
                w.Write(ansi);
                w.Write((byte)0);
                w.Write(uni);
                w.Write((short)0);

                // StringData, en este orden: descripcion, carpeta, argumentos, icono.
                foreach (string s in new[] { descripcion, carpetaTrabajo, argumentos, icono })
                {
                    if (string.IsNullOrEmpty(s)) continue;
                    w.Write((ushort)s.Length);
                    w.Write(Encoding.Unicode.GetBytes(s));
                }
                w.Write(0);                      // TerminalBlock
                File.WriteAllBytes(lnk, ms.ToArray());
            }
        }

        // La ruta a la que apunta un atajo; null si falta o no se entiende.
        public static string DestinoAtajo(string lnk)
        {
            try
            {
                byte[] b = File.ReadAllBytes(lnk);
                if (BitConverter.ToInt32(b, 0) != 0x4C) return null;
                int flags = BitConverter.ToInt32(b, 20);
                int p = 0x4C;
                if ((flags & 0x01) != 0) p += 2 + BitConverter.ToUInt16(b, p);   // LinkTargetIDList
                if ((flags & 0x02) == 0) return null;
                int cab = BitConverter.ToInt32(b, p + 4);
                if (cab >= 0x24 && BitConverter.ToInt32(b, p + 28) > 0)
                    return Cadena(b, p + BitConverter.ToInt32(b, p + 28), Encoding.Unicode, 2);
                return Cadena(b, p + BitConverter.ToInt32(b, p + 16), Encoding.Default, 1) +
                    Cadena(b, p + BitConverter.ToInt32(b, p + 24), Encoding.Default, 1);
            }
            catch { return null; }
        }

        private static string Cadena(byte[] b, int desde, Encoding cod, int ancho)
        {
            int fin = desde;
            while (b[fin] != 0 || (ancho == 2 && b[fin + 1] != 0)) fin += ancho;
            return cod.GetString(b, desde, fin - desde);
        }
    }
}
