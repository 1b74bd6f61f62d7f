/*
 * Plain data shared by the installer: client package metadata, an installation exception carrying
 * a key, an optional detail and a retry flag, and a progress record that phases fill in.
 */
using System;

namespace DalneZa
{
    // ---------- Datos del cliente ----------
    class InfoCliente
    {
        public int Version;
        public string Archivo;
        public long Tamano;
        public long Descomprimido;
        public int Archivos;
        public string Sha256;
        public string Launcher;
    }

    // ---------- Error de instalación (clave + si se puede reintentar) ----------
    class ErrorInstalacion : Exception
    {
        public readonly string Clave;
        public readonly string Dato;
        public readonly bool Reintentable;
        /// <summary>
        /// The message is the key alone when dato is null or empty, otherwise "clave: dato"; for
        /// example ("red", "timeout") gives "red: timeout".
        /// </summary>
        public ErrorInstalacion(string clave, string dato, bool reintentable)
            : base(clave + (string.IsNullOrEmpty(dato) ? "" : ": " + dato))
        {
            Clave = clave; Dato = dato; Reintentable = reintentable;
        }
    }

    // ---------- Avance que reportan las fases ----------
    class Avance
    {
        public string Fase = "fase_conectando";
        public int Paso = 1;
        public double Fraccion = 0;
        public long Hecho = 0, Total = 0;
        /// <summary>
        /// Velocidad and Restante start as NaN, not zero, so an unset value stays distinct from a
        /// real zero.
        /// </summary>
        public double Velocidad = double.NaN;
        public double Restante = double.NaN;
        public bool Indeterminado = true;
    }
}
