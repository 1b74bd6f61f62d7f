/*
 * Draws every installer and uninstaller screen by hand on a fixed 960x560 logical canvas, scaled
 * to whatever size is being painted. Each paint rebuilds the list of clickable zones, and mouse
 * presses are mapped back into logical units so the last matching zone's action runs. Install and
 * uninstall run on a background thread through a Motor; progress, results and failures come back
 * through EnLaVentana, which queues them on the UI thread and repaints. A 40 ms timer advances the
 * clock and the launch countdown, while capture mode skips the text box, timer and loader so
 * PrepararCaptura, AvanzarVideo and DibujarPara can render fixed scenes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace DalneZa
{
    // La ventana del instalador y del desinstalador: sin bordes, 960x560, dibujada
    // a mano. DibujarPara pinta la pantalla actual a cualquier tamaño (capturas
    // 960x560, video 1440x840); cada boton deja una zona que recibe el clic.
    internal class Ventana : Form
    {
        /// <summary>
        /// Logical canvas size; every rectangle in the Dibujar methods is in these units, and both
        /// DibujarPara and OnMouseDown scale by the ratio to the real size.
        /// </summary>
        private const float Ancho = 960f, Alto = 560f;
        /// <summary>
        /// Fondo also serves as the text colour on accent-filled buttons, so dark text sits on the
        /// amber fill.
        /// </summary>
        private static readonly Color Fondo = Color.FromArgb(14, 15, 20), Panel = Color.FromArgb(26, 28, 38),
            Acento = Color.FromArgb(232, 176, 74), Blanco = Color.FromArgb(242, 242, 245), Gris = Color.FromArgb(154, 160, 174),
            Rojo = Color.FromArgb(229, 72, 77), Discord = Color.FromArgb(88, 101, 242);

        /// <summary>
        /// A clickable rectangle in logical units, the key it was registered under (usually the
        /// text key of the button) and the action a click runs.
        /// </summary>
        internal class Zona
        {
            public RectangleF Rect;
            public string Clave;
            public Action Accion;
        }

        /// <summary>
        /// Desinstalar in these options picks the first screen and how carpetaFinal is filled.
        /// </summary>
        private readonly Opciones op;
        /// <summary>
        /// True builds a window with no text box, timer or loader thread; CarpetaEscrita then reads
        /// carpetaCaptura instead.
        /// </summary>
        private readonly bool captura;
        /// <summary>
        /// Chooses which Dibujar method runs; the worker thread changes it only through
        /// EnLaVentana.
        /// </summary>
        internal Pantalla pantalla;
        /// <summary>
        /// While true the cancel dialog is drawn over the screen and clears the zones, so only its
        /// two buttons answer clicks.
        /// </summary>
        internal bool confirmando;
        /// <summary>
        /// The failure DibujarError shows; when it is null that screen falls back to
        /// err_desconocido and offers retry.
        /// </summary>
        internal ErrorInstalacion error;
        /// <summary>
        /// OnFormClosing checks whether this thread is still alive to decide whether closing must
        /// ask first.
        /// </summary>
        internal Thread hilo;
        /// <summary>
        /// Null in capture mode.
        /// </summary>
        internal TextBox cajaCarpeta;
        /// <summary>
        /// Filled in drawing order on each paint; Clic searches from the end, so a zone added later
        /// wins where rectangles overlap.
        /// </summary>
        internal readonly List<Zona> zonas = new List<Zona>();

        /// <summary>
        /// Progress snapshot drawn by Barra and the progress screens; worker reports replace it
        /// whole, while AvanzarVideo changes it in place.
        /// </summary>
        private Avance avance = new Avance();
        /// <summary>
        /// Null while the loader runs and after it fails; sinConexion tells the two cases apart for
        /// the welcome screen.
        /// </summary>
        private InfoCliente info;
        /// <summary>
        /// The desktop-shortcut and open-after-install boxes start checked; saliendo lets Salir
        /// close past the OnFormClosing guard.
        /// </summary>
        private bool sinConexion, escritorio = true, abrir = true, borrarDatos, saliendo;
        /// <summary>
        /// The Motor of the latest run, kept so Salir can call Detener on it.
        /// </summary>
        private Motor motor;
        /// <summary>
        /// Instalar or Desinstalar, whichever started the last run; the retry button calls it
        /// again.
        /// </summary>
        private Action reintentar;
        /// <summary>
        /// carpetaFinal is the absolute folder the game is launched from and shown in texts; for
        /// installs it stays null until Instalar sets it.
        /// </summary>
        private string carpetaFinal, carpetaCaptura, avisoCaptura;
        /// <summary>
        /// reloj counts seconds and drives the tip rotation and the sliding bar; cuentaAtras is
        /// seconds left before launch, with -1 meaning no countdown.
        /// </summary>
        private float reloj, cuentaAtras = -1;
        /// <summary>
        /// Client position where a drag of the top strip began; Point.Empty means no drag is in
        /// progress.
        /// </summary>
        private Point arrastre = Point.Empty;
        private readonly System.Windows.Forms.Timer temporizador;
        private readonly string familia;
        /// <summary>
        /// One Font per size and style, disposed together in Dispose.
        /// </summary>
        private readonly Dictionary<string, Font> fuentes = new Dictionary<string, Font>();

        public Ventana(Opciones op) : this(op, false) { }

        public Ventana(Opciones op, bool captura)
        {
            this.op = op;
            this.captura = captura;
            // The family is picked before any Fuente call, because the text box font below already
            // needs it.
            familia = ElegirFamilia();
            Text = Textos.T("app_titulo");
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size((int)Ancho, (int)Alto);
            BackColor = Fondo;
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            pantalla = op.Desinstalar ? Pantalla.Desinstalar : Pantalla.Bienvenida;
            // Uninstall takes the folder from the options, then the recorded installed folder,
            // then an empty string.
            carpetaFinal = op.Desinstalar ? (op.Carpeta ?? Motor.CarpetaInstalada() ?? "") : null;
            // Capture mode stops here, so cajaCarpeta and temporizador stay null.
            if (captura) return;

            cajaCarpeta = new TextBox();
            cajaCarpeta.BorderStyle = BorderStyle.None;
            cajaCarpeta.BackColor = Panel;
            cajaCarpeta.ForeColor = Blanco;
            cajaCarpeta.Font = Fuente(15, FontStyle.Regular);
            // Bounds are device pixels and are not scaled, so the box lines up with the drawn
            // field at 48,266 only at 960x560.
            cajaCarpeta.SetBounds(60, 273, 360, 22);
            // Prefilled with the folder from the options or the default, passed through
            // CarpetaEfectiva.
            cajaCarpeta.Text = Motor.CarpetaEfectiva(string.IsNullOrEmpty(op.Carpeta) ? Motor.CarpetaPorDefecto : op.Carpeta);
            // Only the welcome screen shows the box; Trabajar hides it when work starts.
            cajaCarpeta.Visible = pantalla == Pantalla.Bienvenida;
            // Repainting on each edit makes LineaCarpeta re-evaluate the folder as the player
            // types.
            cajaCarpeta.TextChanged += (s, e) => Invalidate();
            Controls.Add(cajaCarpeta);

            temporizador = new System.Windows.Forms.Timer();
            temporizador.Interval = 40;
            // Each tick adds a fixed 0.04 s to the clock, whatever time really passed between
            // ticks.
            temporizador.Tick += (s, e) => Avanzar(0.04f);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (captura) return;
            temporizador.Start();
            // Config and client info are read off the UI thread and handed back through
            // EnLaVentana; a failed LeerInfo is logged and leaves i null, so sinConexion becomes
            // true and the welcome screen shows the offline line.
            var cargar = new Thread(() =>
            {
                var config = Motor.LeerConfig();
                EnLaVentana(() => Textos.AplicarConfig(config));
                InfoCliente i = null;
                try { i = Motor.LeerInfo(); }
                catch (Exception ex) { Log.Escribir("Info del cliente: " + ex.Message); }
                EnLaVentana(() => { info = i; sinConexion = i == null; });
            });
            // A background thread does not keep the process alive if the window closes while a
            // read is still pending.
            cargar.IsBackground = true;
            cargar.Start();
        }

        // Lo que llega de un hilo de trabajo se hace en el de la ventana.
        private void EnLaVentana(Action a)
        {
            // BeginInvoke queues the action without waiting and repaints after it; if the handle
            // is not created yet, the form is disposed or BeginInvoke throws, the update is
            // dropped.
            try { if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action(() => { a(); Invalidate(); })); }
            catch { }
        }

        private void Avanzar(float dt)
        {
            reloj += dt;
            if (pantalla == Pantalla.Listo && cuentaAtras > 0)
            {
                // Clamping to zero lets the countdown land exactly on 0; from 5, about 125 ticks
                // of 0.04 s reach it and Jugar runs on that tick.
                cuentaAtras = Math.Max(0, cuentaAtras - dt);
                if (cuentaAtras == 0) Jugar();
            }
            // Repaints only while something moves: a progress screen, a running countdown or the
            // still-connecting info line.
            if (pantalla == Pantalla.Instalando || pantalla == Pantalla.Desinstalando || cuentaAtras > 0 || (info == null && !sinConexion)) Invalidate();
        }

        // =================================================== el trabajo

        private void Instalar()
        {
            // A path problem is already shown in red under the field, so the click does nothing; a
            // lack of space, also shown in red, does not stop the install here.
            if (Motor.ProblemaRuta(CarpetaEscrita) != null) return;
            string carpeta = Motor.CarpetaEfectiva(CarpetaEscrita);
            // Normalised for launching and display, for example "C:\Games\" becomes "C:\Games".
            carpetaFinal = Path.GetFullPath(carpeta).TrimEnd('\\');
            // Copied into a local so the worker sees the checkbox as it was at the click, not any
            // later toggle.
            bool conAtajo = escritorio;
            Trabajar(Pantalla.Instalando, Pantalla.Listo, m => m.Instalar(carpeta, info, conAtajo, true), Instalar);
        }

        private void Desinstalar()
        {
            // Folder and data choice are copied now, for the same reason as in Instalar.
            string carpeta = carpetaFinal;
            bool datos = borrarDatos;
            Trabajar(Pantalla.Desinstalando, Pantalla.Desinstalado, m => m.Desinstalar(carpeta, datos), Desinstalar);
        }

        private void Trabajar(Pantalla durante, Pantalla despues, Action<Motor> tarea, Action otraVez)
        {
            reintentar = otraVez;
            error = null;
            confirmando = false;
            avance = new Avance();
            // Uninstall starts with the deleting phase text so the first frame has something to
            // show before the first report.
            if (durante == Pantalla.Desinstalando) avance.Fase = "fase_borrando";
            pantalla = durante;
            if (cajaCarpeta != null) cajaCarpeta.Visible = false;
            // Each run gets a new Motor; the field keeps it for Salir.
            Motor m = motor = new Motor();
            // AlAvanzar fires on the worker thread, so each report is moved onto the UI thread
            // before replacing avance.
            m.AlAvanzar = a => EnLaVentana(() => avance = a);
            hilo = new Thread(() =>
            {
                try
                {
                    tarea(m);
                    EnLaVentana(() =>
                    {
                        pantalla = despues;
                        // The five-second countdown starts only after a successful install with
                        // the open box checked.
                        if (despues == Pantalla.Listo && abrir) cuentaAtras = 5;
                    });
                }
                catch (OperationCanceledException) { Log.Escribir("Cancelado por el jugador"); }
                catch (ErrorInstalacion ex) { Log.Escribir("Error: " + ex.Message); EnLaVentana(() => Fallo(ex)); }
                catch (Exception ex)
                {
                    Log.Escribir("Error inesperado: " + ex);
                    // Any other exception becomes a retryable err_desconocido carrying the
                    // exception message.
                    EnLaVentana(() => Fallo(new ErrorInstalacion("err_desconocido", ex.Message, true)));
                }
            });
            hilo.IsBackground = true;
            hilo.Start();
        }

        private void Fallo(ErrorInstalacion ex)
        {
            error = ex;
            // Clearing confirmando keeps the cancel dialog from covering the error screen.
            confirmando = false;
            pantalla = Pantalla.Error;
        }

        private void Jugar()
        {
            // Resetting first stops the timer from triggering another launch, whether this came
            // from the button or the countdown.
            cuentaAtras = -1;
            try
            {
                // The launcher is started from the final folder with that folder as its working
                // directory.
                var psi = new ProcessStartInfo(Path.Combine(carpetaFinal, Motor.ExeLauncher));
                psi.WorkingDirectory = carpetaFinal;
                Process.Start(psi);
                Log.Escribir("Juego abierto desde " + carpetaFinal);
                // Closing here is not blocked, because the screen is Listo and OnFormClosing only
                // guards Instalando.
                Close();
            }
            catch (Exception ex)
            {
                Log.Escribir("No se pudo abrir el juego: " + ex.Message);
                // A launch failure is not retryable, so the error screen offers only the help
                // button.
                Fallo(new ErrorInstalacion("err_abrir", ex.Message, false));
                Invalidate();
            }
        }

        private static void AbrirWeb(string url)
        {
            if (string.IsNullOrEmpty(url)) return;
            // Process.Start hands the address to the shell; an empty one is ignored and failures
            // are only logged.
            try { Process.Start(url); }
            catch (Exception ex) { Log.Escribir("No se pudo abrir " + url + ": " + ex.Message); }
        }

        private void Cambiar()
        {
            using (var d = new FolderBrowserDialog())
            {
                d.Description = Textos.T("elegir_carpeta");
                // The dialog opens at the typed folder, and Cancel leaves the text unchanged.
                d.SelectedPath = CarpetaEscrita;
                if (d.ShowDialog(this) == DialogResult.OK) cajaCarpeta.Text = d.SelectedPath;
            }
        }

        private void Salir()
        {
            // saliendo must be set before Close, or OnFormClosing would cancel the close and
            // reopen the dialog.
            saliendo = true;
            if (motor != null) motor.Detener();
            Close();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Cerrar a media instalacion pregunta antes, como CANCELAR.
            if (!saliendo && pantalla == Pantalla.Instalando && hilo != null && hilo.IsAlive)
            {
                // Closing from the top-bar cross or the system is turned into the cancel dialog
                // while install work runs; uninstall closes without asking.
                e.Cancel = true;
                confirmando = true;
                Invalidate();
            }
            base.OnFormClosing(e);
        }

        private string CarpetaEscrita
        {
            // Trimmed text of the box, or the fixed capture folder when there is no box.
            get { return cajaCarpeta != null ? cajaCarpeta.Text.Trim() : carpetaCaptura; }
        }

        // La linea bajo la carpeta: el primer aviso que le toca, o el espacio.
        internal string LineaCarpeta(out bool mala)
        {
            // Checks in order: path problem, then missing space (both red), then folder type, then
            // the plain space line. Example: needing 5 GB with 3 GB free returns espacio_falta in
            // red even for an existing installation.
            mala = true;
            string escrita = CarpetaEscrita;
            string problema = Motor.ProblemaRuta(escrita);
            if (problema != null) return Textos.T(problema);
            string carpeta = Motor.CarpetaEfectiva(escrita);
            long libre = Motor.Libre(carpeta), nec = Motor.Necesario(info, carpeta);
            // A negative free value means it could not be measured, so no shortage is reported and
            // the last line stays empty.
            if (libre >= 0 && libre < nec) return Textos.F("espacio_falta", Textos.Tamano(nec), Textos.Tamano(libre));
            mala = false;
            TipoCarpeta tipo = Motor.Examinar(carpeta);
            if (tipo == TipoCarpeta.Pendiente) return Textos.T("pendiente_aqui");
            if (tipo == TipoCarpeta.Nuestra) return Textos.T("actualizar_aqui");
            // With unknown client info or unknown free space the line is blank.
            return info == null || libre < 0 ? "" : Textos.F("espacio", Textos.Tamano(nec), Textos.Tamano(libre));
        }

        // =================================================== capturas

        public void PrepararCaptura(string escena, bool video)
        {
            // All state is reset before each scene so scenes do not inherit anything; an unknown
            // scene name leaves the welcome screen.
            pantalla = Pantalla.Bienvenida;
            confirmando = false;
            error = null;
            avisoCaptura = null;
            reloj = 0;
            cuentaAtras = -1;
            carpetaCaptura = carpetaFinal = @"C:\VelreBex";
            // Fixed sample client so sizes and version render the same in every capture.
            info = new InfoCliente { Version = 7, Archivo = "cliente-v7.zip", Tamano = 2580000000L, Descomprimido = 5400000000L, Archivos = 41236 };
            avance = new Avance();
            switch (escena)
            {
                case "2-descargando":
                case "6-confirmar":
                    pantalla = Pantalla.Instalando;
                    // 37% of 2580000000 gives Hecho 954600000 bytes at 6.4 MiB/s, with 241 s left.
                    avance = new Avance { Fase = "fase_descargando", Paso = 1, Fraccion = 0.37, Indeterminado = false,
                        Total = info.Tamano, Hecho = (long)(info.Tamano * 0.37), Velocidad = 6.4 * 1048576, Restante = 241 };
                    // The confirm scene is the download scene with the cancel dialog on top.
                    confirmando = escena == "6-confirmar";
                    break;
                case "3-instalando":
                    pantalla = Pantalla.Instalando;
                    avance = new Avance { Fase = "fase_instalando", Paso = 2, Fraccion = 0.62, Indeterminado = false,
                        Total = info.Descomprimido, Hecho = (long)(info.Descomprimido * 0.62), Velocidad = 48.0 * 1048576, Restante = 43 };
                    break;
                case "4-listo":
                    pantalla = Pantalla.Listo;
                    // There is no timer in capture mode; AvanzarVideo counts this down for video.
                    cuentaAtras = 5;
                    break;
                case "5-error":
                    Fallo(new ErrorInstalacion("err_red", "", true));
                    break;
                case "7-desinstalar":
                    pantalla = Pantalla.Desinstalar;
                    break;
                case "8-desinstalado":
                    pantalla = Pantalla.Desinstalado;
                    break;
                case "9-error-antivirus":
                    Fallo(new ErrorInstalacion("err_antivirus", "Main.exe, Main.dll", true));
                    break;
                case "10-aviso":
                    // Uses the configured notice if any, otherwise a tip text, so the notice panel
                    // always has content.
                    avisoCaptura = Textos.Opcional("aviso") ?? Textos.T("consejo1");
                    break;
            }
        }

        public void AvanzarVideo(float dt)
        {
            // Steps one video frame deterministically; at 6.4 MiB/s (6710886.4 B/s) and dt 1/30,
            // Hecho grows by 223696 bytes per frame.
            reloj += dt;
            if (pantalla == Pantalla.Listo && cuentaAtras > 0) cuentaAtras = Math.Max(0, cuentaAtras - dt);
            // Progress stays frozen while the dialog is up or the bar is indeterminate.
            if (pantalla != Pantalla.Instalando || confirmando || avance.Indeterminado) return;
            // La muestra avanza como una descarga de verdad, a la velocidad que dice.
            avance.Hecho = Math.Min(avance.Total, avance.Hecho + (long)(avance.Velocidad * dt));
            // Hecho is capped at Total, so the fraction stops at 1 and Restante at 0.
            avance.Fraccion = (double)avance.Hecho / avance.Total;
            avance.Restante = (avance.Total - avance.Hecho) / avance.Velocidad;
        }

        // =================================================== dibujo

        protected override void OnPaint(PaintEventArgs e)
        {
            // The live window paints at its client size through the same path captures use.
            DibujarPara(e.Graphics, ClientSize.Width, ClientSize.Height);
        }

        public void DibujarPara(Graphics g, int w, int h)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            g.ResetTransform();
            // At 1440x840 both factors are 1.5; a size with another aspect ratio stretches each
            // axis separately.
            g.ScaleTransform(w / Ancho, h / Alto);
            // Zones are rebuilt on each paint so they always match what is on screen.
            zonas.Clear();
            g.Clear(Fondo);
            DibujarArte(g);
            DibujarBarra(g);
            switch (pantalla)
            {
                case Pantalla.Bienvenida: DibujarBienvenida(g); break;
                case Pantalla.Instalando: DibujarInstalando(g); break;
                case Pantalla.Listo: DibujarListo(g); break;
                case Pantalla.Error: DibujarError(g); break;
                case Pantalla.Desinstalar:
                case Pantalla.Desinstalando:
                case Pantalla.Desinstalado: DibujarDesinstalar(g); break;
            }
            // The dialog is drawn last so it covers the screen and replaces its zones.
            if (confirmando) DibujarConfirmacion(g);
        }

        private void DibujarArte(Graphics g)
        {
            var arte = new RectangleF(600, 0, 360, Alto);
            using (var b = new LinearGradientBrush(arte, Color.FromArgb(58, 30, 92), Color.FromArgb(14, 15, 20), 120f))
                g.FillRectangle(b, arte);
            using (var p = new Pen(Color.FromArgb(70, Acento), 2))
                for (int i = 0; i < 4; i++) g.DrawEllipse(p, 690 - i * 30, 140 - i * 30, 180 + i * 60, 180 + i * 60);
            using (var b = new SolidBrush(Color.FromArgb(90, Acento)))
                g.FillPolygon(b, new[] { new PointF(780, 170), new PointF(840, 230), new PointF(780, 290), new PointF(720, 230) });
            Escribir(g, "VELREBEX", Fuente(40, FontStyle.Bold), Color.FromArgb(60, Blanco), new RectangleF(600, 340, 360, 50), StringAlignment.Center);
        }

        private void DibujarBarra(Graphics g)
        {
            Escribir(g, "VELREBEX", Fuente(15, FontStyle.Bold), Acento, new RectangleF(24, 12, 100, 22), StringAlignment.Near);
            Escribir(g, Textos.T("marca_tag"), Fuente(11, FontStyle.Regular), Gris, new RectangleF(118, 15, 200, 18), StringAlignment.Near);
            // Los botones de la ventana: minimizar y cerrar.
            NuevaZona(new RectangleF(872, 6, 36, 28), "minimizar", () => WindowState = FormWindowState.Minimized);
            NuevaZona(new RectangleF(912, 6, 36, 28), "cerrar", Close);
            using (var p = new Pen(Blanco, 1.6f))
            {
                // A horizontal stroke for minimise, then the two diagonals of the close cross.
                g.DrawLine(p, 884, 21, 896, 21);
                g.DrawLine(p, 924, 14, 936, 26);
                g.DrawLine(p, 936, 14, 924, 26);
            }
        }

        /// <summary>
        /// Eyebrow, two upper-cased title lines (the second in accent) and an optional subtitle
        /// paragraph.
        /// </summary>
        private void Cabecera(Graphics g, string ceja, string h1a, string h1b, string sub)
        {
            Escribir(g, ceja, Fuente(13, FontStyle.Bold), Acento, new RectangleF(48, 62, 540, 20), StringAlignment.Near);
            Escribir(g, Textos.Mayus(h1a), Fuente(42, FontStyle.Bold), Blanco, new RectangleF(44, 82, 560, 54), StringAlignment.Near);
            Escribir(g, Textos.Mayus(h1b), Fuente(42, FontStyle.Bold), Acento, new RectangleF(44, 128, 560, 54), StringAlignment.Near);
            if (sub != null) Parrafo(g, sub, Fuente(14, FontStyle.Regular), Gris, new RectangleF(48, 186, 520, 48));
        }

        private void DibujarBienvenida(Graphics g)
        {
            Cabecera(g, Textos.T("eyebrow_bienvenida"), Textos.T("h1a_bienvenida"), Textos.T("h1b"), Textos.T("sub_bienvenida"));
            // Capture mode shows its own notice; a click on the panel opens UrlAviso.
            string aviso = captura ? avisoCaptura : Textos.Opcional("aviso");
            if (aviso != null)
            {
                var r = new RectangleF(624, 420, 312, 96);
                Relleno(g, r, Color.FromArgb(200, Panel));
                Parrafo(g, aviso, Fuente(13, FontStyle.Regular), Blanco, RectangleF.Inflate(r, -12, -10));
                NuevaZona(r, "aviso", () => AbrirWeb(Textos.UrlAviso));
            }

            Escribir(g, Textos.T("carpeta"), Fuente(12, FontStyle.Bold), Gris, new RectangleF(48, 244, 400, 18), StringAlignment.Near);
            Relleno(g, new RectangleF(48, 266, 384, 34), Panel);
            // Without a text box the folder is drawn as plain text in the same spot.
            if (cajaCarpeta == null) Escribir(g, carpetaCaptura, Fuente(15, FontStyle.Regular), Blanco, new RectangleF(60, 273, 360, 22), StringAlignment.Near);
            Boton(g, new RectangleF(440, 266, 128, 34), "cambiar", Panel, Acento, Fuente(13, FontStyle.Bold), Cambiar);
            bool mala;
            // Recomputed on every paint, so free space and folder type are checked again at each
            // repaint.
            string linea = LineaCarpeta(out mala);
            Escribir(g, linea, Fuente(12, FontStyle.Regular), mala ? Rojo : Gris, new RectangleF(48, 306, 540, 20), StringAlignment.Near);

            // Each row toggles its flag; Clic repaints afterwards.
            Casilla(g, 338, "op_escritorio", escritorio, () => escritorio = !escritorio);
            Casilla(g, 366, "op_abrir", abrir, () => abrir = !abrir);

            // Three states: info loaded, offline after a failed read, or still connecting.
            string infoLinea = info != null ? Textos.F("info_cliente", Textos.Tamano(info.Tamano), info.Version)
                : Textos.T(sinConexion ? "info_sin_conexion" : "info_conectando");
            Escribir(g, infoLinea, Fuente(12, FontStyle.Regular), Gris, new RectangleF(48, 402, 540, 20), StringAlignment.Near);

            // Drawn by hand instead of with Boton because it has two lines of text.
            var btn = new RectangleF(48, 436, 260, 64);
            Relleno(g, btn, Acento);
            Escribir(g, Textos.Mayus(Textos.T("btn_instalar")), Fuente(22, FontStyle.Bold), Fondo, new RectangleF(btn.X, btn.Y + 8, btn.Width, 30), StringAlignment.Center);
            Escribir(g, Textos.T("btn_instalar_sub"), Fuente(11, FontStyle.Bold), Color.FromArgb(150, Fondo), new RectangleF(btn.X, btn.Y + 38, btn.Width, 18), StringAlignment.Center);
            NuevaZona(btn, "btn_instalar", Instalar);
        }

        private void DibujarInstalando(Graphics g)
        {
            Cabecera(g, Textos.F("eyebrow_paso", avance.Paso), Textos.T("h1a_instalando"), Textos.T("h1b"), Textos.T("sub_instalando"));
            Escribir(g, Textos.T(avance.Fase), Fuente(16, FontStyle.Bold), Blanco, new RectangleF(48, 244, 520, 24), StringAlignment.Near);
            Barra(g, new RectangleF(48, 274, 520, 14));

            string datos = "", tiempo = "";
            if (!avance.Indeterminado)
            {
                datos = Textos.F("de", Textos.Tamano(avance.Hecho), Textos.Tamano(avance.Total));
                // A NaN speed is left out; a NaN remaining time shows the calculating text.
                if (!double.IsNaN(avance.Velocidad)) datos += " · " + Textos.Tamano((long)avance.Velocidad) + "/s";
                tiempo = double.IsNaN(avance.Restante) ? Textos.T("calculando") : Textos.F("quedan", Textos.Duracion(avance.Restante));
            }
            Escribir(g, datos, Fuente(12, FontStyle.Regular), Gris, new RectangleF(48, 294, 300, 20), StringAlignment.Near);
            Escribir(g, tiempo, Fuente(12, FontStyle.Regular), Gris, new RectangleF(300, 294, 268, 20), StringAlignment.Far);

            string[] consejos = Textos.Consejos();
            if (consejos.Length > 0)
            {
                var r = new RectangleF(48, 330, 520, 92);
                Relleno(g, r, Panel);
                Escribir(g, Textos.T("consejo"), Fuente(12, FontStyle.Bold), Acento, new RectangleF(62, 340, 400, 18), StringAlignment.Near);
                // Un consejo cada 8 segundos del reloj.
                Parrafo(g, consejos[(int)(reloj / 8) % consejos.Length], Fuente(13, FontStyle.Regular), Blanco, new RectangleF(62, 362, 492, 56));
            }

            var discord = new RectangleF(624, 436, 312, 80);
            Relleno(g, discord, Discord);
            Escribir(g, Textos.T("discord_titulo"), Fuente(15, FontStyle.Bold), Color.White, new RectangleF(640, 446, 284, 22), StringAlignment.Near);
            Parrafo(g, Textos.T("discord_sub"), Fuente(12, FontStyle.Regular), Color.White, new RectangleF(640, 470, 284, 40));
            NuevaZona(discord, "discord_titulo", () => AbrirWeb(Textos.UrlDiscord));

            // Cancel only opens the dialog; the work stops through btn_salir and Salir.
            Boton(g, new RectangleF(48, 448, 180, 44), "btn_cancelar", Panel, Blanco, Fuente(15, FontStyle.Bold), () => confirmando = true);
        }

        private void DibujarConfirmacion(Graphics g)
        {
            // Solo el dialogo recibe clics mientras esta abierto.
            zonas.Clear();
            // Semi-transparent black over the whole canvas.
            using (var b = new SolidBrush(Color.FromArgb(190, 0, 0, 0))) g.FillRectangle(b, 0, 0, Ancho, Alto);
            var r = new RectangleF(250, 160, 460, 240);
            Relleno(g, r, Panel);
            Escribir(g, Textos.Mayus(Textos.T("confirmar_titulo")), Fuente(22, FontStyle.Bold), Blanco, new RectangleF(274, 180, 412, 34), StringAlignment.Near);
            Parrafo(g, Textos.T("confirmar_texto"), Fuente(14, FontStyle.Regular), Gris, new RectangleF(274, 222, 412, 80));
            // Keep going just closes the dialog; exit stops the motor and closes the window.
            Boton(g, new RectangleF(274, 326, 196, 48), "btn_seguir", Acento, Fondo, Fuente(15, FontStyle.Bold), () => confirmando = false);
            Boton(g, new RectangleF(490, 326, 196, 48), "btn_salir", Fondo, Blanco, Fuente(15, FontStyle.Bold), Salir);
        }

        private void DibujarListo(Graphics g)
        {
            Cabecera(g, Textos.T("eyebrow_listo"), Textos.T("h1a_listo"), Textos.T("h1b_listo"), Textos.F("sub_listo", carpetaFinal));
            Parrafo(g, Textos.T("nota_uac"), Fuente(13, FontStyle.Regular), Gris, new RectangleF(48, 240, 520, 44));
            Boton(g, new RectangleF(48, 300, 300, 64), "btn_jugar", Acento, Fondo, Fuente(24, FontStyle.Bold), Jugar);
            // Ceiling rounds up, so 4.2 s left shows 5; at exactly 0 the opening text shows
            // instead.
            if (cuentaAtras >= 0)
                Escribir(g, cuentaAtras > 0 ? Textos.F("abriendo_en", (int)Math.Ceiling(cuentaAtras)) : Textos.T("abriendo"),
                    Fuente(12, FontStyle.Bold), Acento, new RectangleF(48, 372, 300, 20), StringAlignment.Center);
            Boton(g, new RectangleF(48, 410, 200, 44), "btn_cuenta", Panel, Blanco, Fuente(14, FontStyle.Bold), () => AbrirWeb(Textos.UrlRegistro()));
            Boton(g, new RectangleF(258, 410, 150, 44), "btn_cerrar", Panel, Gris, Fuente(14, FontStyle.Bold), Close);
        }

        private void DibujarError(Graphics g)
        {
            // Without an error the screen falls back to the unknown-error text with an empty
            // detail.
            string clave = error != null ? error.Clave : "err_desconocido";
            Cabecera(g, Textos.T("eyebrow_error"), Textos.T("h1a_error"), Textos.T(op.Desinstalar ? "h1b_error_des" : "h1b_error"), null);
            Parrafo(g, Textos.F(clave, error != null ? error.Dato : ""), Fuente(15, FontStyle.Regular), Blanco, new RectangleF(48, 190, 520, 100));
            float x = 48;
            // Retry is offered only for retryable errors; otherwise the help button moves left to
            // x 48.
            if (error == null || error.Reintentable)
            {
                Boton(g, new RectangleF(x, 310, 220, 54), "btn_reintentar", Acento, Fondo, Fuente(18, FontStyle.Bold), () => { if (reintentar != null) reintentar(); });
                x += 232;
            }
            Boton(g, new RectangleF(x, 310, 260, 54), "btn_ayuda", Discord, Color.White, Fuente(15, FontStyle.Bold), () => AbrirWeb(Textos.UrlDiscord));
        }

        private void DibujarDesinstalar(Graphics g)
        {
            // One method serves three screens: finished, confirm with options, and progress.
            if (pantalla == Pantalla.Desinstalado)
            {
                Cabecera(g, Textos.T("eyebrow_desinstalado"), Textos.T("h1a_desinstalado"), Textos.T("h1b_desinstalado"), Textos.T("sub_desinstalado"));
                Boton(g, new RectangleF(48, 260, 200, 54), "btn_cerrar", Acento, Fondo, Fuente(18, FontStyle.Bold), Close);
                return;
            }
            Cabecera(g, Textos.T("eyebrow_desinstalar"), Textos.T("h1a_desinstalar"), Textos.T("h1b"), Textos.F("sub_desinstalar", carpetaFinal));
            if (pantalla == Pantalla.Desinstalar)
            {
                Casilla(g, 254, "op_datos", borrarDatos, () => borrarDatos = !borrarDatos);
                Boton(g, new RectangleF(48, 300, 260, 60), "btn_desinstalar", Rojo, Color.White, Fuente(20, FontStyle.Bold), Desinstalar);
                return;
            }
            Escribir(g, Textos.T(avance.Fase), Fuente(16, FontStyle.Bold), Blanco, new RectangleF(48, 254, 520, 24), StringAlignment.Near);
            Barra(g, new RectangleF(48, 284, 520, 14));
            if (!avance.Indeterminado)
                Escribir(g, Textos.F("de", avance.Hecho, avance.Total), Fuente(12, FontStyle.Regular), Gris, new RectangleF(48, 304, 520, 20), StringAlignment.Near);
        }

        // =================================================== piezas

        private void Barra(Graphics g, RectangleF r)
        {
            Relleno(g, r, Panel);
            RectangleF lleno = r;
            if (avance.Indeterminado)
            {
                // Sin tamaño conocido, un trozo va y viene solo.
                float t = (reloj * 0.6f) % 2f;
                lleno.Width = r.Width * 0.25f;
                lleno.X = r.X + (r.Width - lleno.Width) * (t < 1 ? t : 2 - t);
            }
            else lleno.Width = (float)(r.Width * Math.Max(0, Math.Min(1, avance.Fraccion)));
            // Zero width draws nothing.
            if (lleno.Width > 0) Relleno(g, lleno, Acento);
        }

        private void Casilla(Graphics g, float y, string clave, bool marcada, Action cambiar)
        {
            // The box is 18x18 but the click zone covers the whole 520-wide row including the
            // label.
            var caja = new RectangleF(48, y, 18, 18);
            Relleno(g, caja, marcada ? Acento : Panel);
            if (marcada)
                using (var p = new Pen(Fondo, 2.4f))
                    g.DrawLines(p, new[] { new PointF(52, y + 9), new PointF(56, y + 13), new PointF(62, y + 5) });
            Escribir(g, Textos.T(clave), Fuente(14, FontStyle.Regular), Blanco, new RectangleF(76, y - 1, 490, 22), StringAlignment.Near);
            NuevaZona(new RectangleF(48, y - 2, 520, 24), clave, cambiar);
        }

        /// <summary>
        /// Fill, upper-cased translated label centred, and a zone under the same key.
        /// </summary>
        private void Boton(Graphics g, RectangleF r, string clave, Color fondo, Color color, Font f, Action accion)
        {
            Relleno(g, r, fondo);
            Escribir(g, Textos.Mayus(Textos.T(clave)), f, color, r, StringAlignment.Center);
            NuevaZona(r, clave, accion);
        }

        private void NuevaZona(RectangleF r, string clave, Action accion)
        {
            zonas.Add(new Zona { Rect = r, Clave = clave, Accion = accion });
        }

        private static void Relleno(Graphics g, RectangleF r, Color c)
        {
            using (var b = new SolidBrush(c)) g.FillRectangle(b, r);
        }

        private static void Escribir(Graphics g, string s, Font f, Color c, RectangleF r, StringAlignment al)
        {
            // Empty and null strings draw nothing.
            if (string.IsNullOrEmpty(s)) return;
            using (var b = new SolidBrush(c))
            using (var sf = new StringFormat(StringFormatFlags.NoWrap))
            {
                sf.Alignment = al;
                sf.LineAlignment = StringAlignment.Center;
                sf.Trimming = StringTrimming.EllipsisCharacter;
                g.DrawString(s, f, b, r, sf);
            }
        }

        private static void Parrafo(Graphics g, string s, Font f, Color c, RectangleF r)
        {
            using (var b = new SolidBrush(c))
            using (var sf = new StringFormat())
            {
                // Wraps inside the rectangle and cuts at a whole word with an ellipsis.
                sf.Trimming = StringTrimming.EllipsisWord;
                g.DrawString(s, f, b, r, sf);
            }
        }

        // La fuente de la escritura del idioma, la primera que este instalada.
        private static string ElegirFamilia()
        {
            // Thai script gets fonts with Thai glyphs; the first installed candidate in list order
            // wins, otherwise the generic sans-serif.
            string[] candidatas = Textos.Escritura == "tai"
                ? new[] { "Leelawadee UI", "Tahoma", "Loma", "Garuda", "Waree", "Tlwg Typo" }
                : new[] { "Segoe UI", "DejaVu Sans", "Arial" };
            using (var instaladas = new InstalledFontCollection())
                foreach (string c in candidatas)
                    foreach (FontFamily f in instaladas.Families)
                        if (string.Equals(f.Name, c, StringComparison.OrdinalIgnoreCase)) return f.Name;
            return FontFamily.GenericSansSerif.Name;
        }

        private Font Fuente(float px, FontStyle estilo)
        {
            // Key like "14|Bold"; pixel units make sizes logical-canvas units, so the scale
            // transform scales text with everything else.
            string k = px + "|" + estilo;
            Font f;
            if (!fuentes.TryGetValue(k, out f)) fuentes[k] = f = new Font(familia, px, estilo, GraphicsUnit.Pixel);
            return f;
        }

        // =================================================== raton

        internal void Clic(PointF p)
        {
            // Searched from the end so the zone added last wins; only the first hit runs, then the
            // window repaints.
            for (int i = zonas.Count - 1; i >= 0; i--)
            {
                if (!zonas[i].Rect.Contains(p)) continue;
                zonas[i].Accion();
                Invalidate();
                return;
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Maps device pixels back to logical units; at 960x560 the point is unchanged.
            var p = new PointF(e.X * Ancho / ClientSize.Width, e.Y * Alto / ClientSize.Height);
            // A hit zone takes the press; otherwise a press in the top 44 units starts a drag,
            // stored in device client coordinates.
            if (zonas.Exists(z => z.Rect.Contains(p))) Clic(p);
            else if (p.Y < 44) arrastre = e.Location;   // la franja de arriba mueve la ventana
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (arrastre != Point.Empty && e.Button == MouseButtons.Left)
                Location = new Point(Location.X + e.X - arrastre.X, Location.Y + e.Y - arrastre.Y);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // Releasing any button ends the drag.
            arrastre = Point.Empty;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The timer is null in capture mode; the cached fonts include the one given to the
                // text box.
                if (temporizador != null) temporizador.Dispose();
                foreach (Font f in fuentes.Values) f.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
