/*
 * Resolves every user-facing string of the installer for the chosen language, plus the culture
 * used to format numbers, sizes and durations. Call Elegir first: it sets Idioma and Cultura and
 * loads the embedded translations. Call AplicarConfig after it, because it uses Idioma to pick the
 * per-language registration address and text batch. T then looks a key up in three layers in turn:
 * panel texts (remotos), embedded translations (traducidos), and the es/en/pt table filled by the
 * static constructor. Helpers such as F, Mayus, Tamano, Duracion and Consejos all format through
 * that lookup and Cultura.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace DalneZa
{
    // 21 idiomas. Los textos del panel (instalador.json) mandan sobre las traducciones
    // embebidas en el .exe (textos.json), y estas sobre la tabla del código.
    internal static class Textos
    {
        /// <summary>
        /// Elegir overwrites this, and every lookup reads it: T picks the table column from it,
        /// AplicarConfig picks the registration URL and text batch, and UrlRegistro picks the page
        /// path.
        /// </summary>
        public static string Idioma = "es";                  // código de dos letras: es, en, pt, fr, de, it, nl, pl, ru
        /// <summary>
        /// Elegir replaces this with the matching entry of Culturas, or with InvariantCulture if
        /// that culture can't be created; F, Tamano and Mayus format with it.
        /// </summary>
        public static CultureInfo Cultura = new CultureInfo("es-ES"); // la del idioma elegido, no la del sistema

        /// <summary>
        /// Idiomas, Culturas and Registros are parallel arrays of 21 entries matched by index, so
        /// adding or reordering a language means changing all three in the same position.
        /// </summary>
        private static readonly string[] Idiomas = { "es","en","pt","fr","de","it","nl","pl","ru","uk","cs","hu","tr","ro","bg","el","vi","id","th","lv","lt" };

        // Una cultura por idioma, fija, para todo lo que se formatea con . o ,
        private static readonly string[] Culturas = { "es-ES","en-US","pt-BR","fr-FR","de-DE","it-IT","nl-NL","pl-PL","ru-RU","uk-UA","cs-CZ","hu-HU","tr-TR","ro-RO","bg-BG","el-GR","vi-VN","id-ID","th-TH","lv-LV","lt-LT" };

        // La inscripción no tiene página con ese nombre en todos los idiomas: /registro/ en
        // español, /pt/cadastro/ en portugués, /en/register/ en inglés...
        private static readonly string[] Registros = { "/registro/","/en/register/","/pt/cadastro/","/fr/inscription/","/de/registrieren/","/it/registrazione/","/nl/registreren/","/pl/rejestracja/",
            "/ru/registratsiya/","/uk/reiestratsiia/","/cs/registrace/","/hu/regisztracio/","/tr/kayit/","/ro/inregistrare/","/bg/registratsiya/","/el/eggrafi/","/vi/dang-ky/","/id/daftar/","/th/register/","/lv/registracija/","/lt/registracija/" };

        // Los textos que manda el panel (instalador.json); la clave es el campo del JSON.
        private static readonly Dictionary<string, string> remotos = new Dictionary<string, string>();
        /// <summary>
        /// Only replaced when the panel sends a "discord" value that passes UrlValida.
        /// </summary>
        private static string urlDiscord = "https://discord.gg/EJEMPLO";
        /// <summary>
        /// Null until AplicarConfig accepts a panel address; while null, UrlRegistro builds the
        /// page from Registros.
        /// </summary>
        private static string urlRegistro;
        /// <summary>
        /// Stays null unless the panel sends a valid "aviso_url"; callers of UrlAviso must handle
        /// null.
        /// </summary>
        private static string urlAviso;
        public static string UrlDiscord { get { return urlDiscord; } }
        public static string UrlAviso { get { return urlAviso; } }

        // Lo que manda el panel del instalador (discord, registro, aviso y la tabla de
        // textos). Las direcciones y los textos se validan aquí antes de admitirlos.
        public static void AplicarConfig(Dictionary<string, object> c)
        {
            // A missing config leaves every default untouched and writes no log line.
            if (c == null) return;
            object v;
            // The `as string` test makes non-string values fail UrlValida, so only valid https
            // addresses replace the default.
            if (c.TryGetValue("discord", out v) && UrlValida(v as string)) urlDiscord = (string)v;
            if (c.TryGetValue("aviso_url", out v) && UrlValida(v as string)) urlAviso = (string)v;
            // "registro" may be a plain string or an object keyed by language code.
            if (c.TryGetValue("registro", out v))
            {
                string url = v as string;
                var porIdioma = v as Dictionary<string, object>;
                // With a per-language object, a missing language makes TryGetValue set v to null,
                // so url stays null and the current address is kept.
                if (porIdioma != null && porIdioma.TryGetValue(Idioma, out v)) url = v as string;
                if (url != null) url = url.Replace("{idioma}", Idioma);
                if (UrlValida(url)) urlRegistro = url;
            }
            object t;
            // "textos" holds batches keyed by language code, each mapping a text key to its
            // string.
            if (c.TryGetValue("textos", out t))
            {
                var textos = t as Dictionary<string, object>;
                if (textos != null)
                    foreach (string cod in new[] { "*", Idioma })
                    {
                        Dictionary<string, object> lote = textos.TryGetValue(cod, out v) ? v as Dictionary<string, object> : null;
                        // A batch that is missing or is not an object is skipped silently.
                        if (lote == null) continue;
                        foreach (var kv in lote)
                        {
                            var s = kv.Value as string;
                            // Non-string values, texts over 400 characters and keys over 40
                            // characters are dropped one by one. remotos is never cleared, so a
                            // second call adds to or overwrites the earlier texts.
                            if (s != null && s.Length <= 400 && kv.Key.Length <= 40) remotos[kv.Key] = s;
                        }
                    }
            }
            Log.Escribir("instalador.json aplicado: " + remotos.Count + " textos, discord " + urlDiscord);
        }

        private static bool UrlValida(string u)
        {
            return u != null && u.Length <= 300 && u.StartsWith("https://", StringComparison.OrdinalIgnoreCase) && Uri.IsWellFormedUriString(u, UriKind.Absolute);
        }

        // La escritura del idioma, para elegir la fuente de cada una.
        public static string Escritura
        {
            // ru, uk and bg map to Cyrillic, el to Greek, th to Thai, and every other language to
            // Latin.
            get { return Idioma == "ru" || Idioma == "uk" || Idioma == "bg" ? "cirilico" : (Idioma == "el" ? "griego" : (Idioma == "th" ? "tai" : "latin")); }
        }

        // El texto de la clave si existe y no está vacío; si no, null.
        public static string Opcional(string clave)
        {
            // Tiene is checked first because T returns the key itself for unknown keys, which
            // would look like a real text.
            if (!Tiene(clave)) return null;
            string v = T(clave);
            // An empty value counts as absent, so the panel can blank a key to make callers get
            // null.
            return string.IsNullOrEmpty(v) ? null : v;
        }

        private static bool Tiene(string clave)
        {
            // True when the key exists in any of the three layers, even if its value there is
            // empty.
            return remotos.ContainsKey(clave) || (traducidos != null && traducidos.ContainsKey(clave)) || t.ContainsKey(clave);
        }

        // Elige el idioma y carga sus textos traducidos.
        // Prioridad: parámetro /idioma= (forzado desde fuera) > idioma de la descarga
        // (?lang= de instalar.htm, guardado como Zone.Identifier del .exe) > idioma de
        // Windows > inglés.
        public static void Elegir(string forzado)
        {
            string origen;
            // Each source is passed through Valido, so a code the installer doesn't list counts as
            // no answer and the next source is tried.
            string i = Valido(forzado);
            // origen is set before the test and overwritten on each fallback, so the log names the
            // source that actually won.
            origen = "forzado"; if (i == null) { i = Valido(IdiomaDeLaDescarga()); origen = "descarga"; }
            if (i == null) { i = Valido(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName); origen = "Windows"; }
            // Un Windows en un idioma que este instalador no tiene cae en inglés,
            // no en el primer idioma de la lista.
            if (i == null) { i = "en"; origen = "por defecto"; }
            Idioma = i;
            // i is always in Idiomas at this point, so IndexOf finds it and the catch only covers
            // a culture that can't be created on this system.
            try { Cultura = new CultureInfo(Culturas[Array.IndexOf(Idiomas, i)]); }
            catch { Cultura = CultureInfo.InvariantCulture; }
            // Reset first so a previous language's translations never leak into a new choice.
            traducidos = null;
            // Spanish, English and Portuguese come straight from the code table, so the embedded
            // resource is only read for the other 18 languages.
            if (i != "es" && i != "en" && i != "pt") traducidos = CargarTraducciones(i);
            Log.Escribir("Idioma " + i + " (" + origen + ")" + (traducidos != null ? ", " + traducidos.Count + " textos traducidos" : ""));
        }

        // Las dos letras del idioma si el instalador las tiene; null si no.
        private static string Valido(string i)
        {
            if (string.IsNullOrEmpty(i)) return null;
            // Example: " DE " becomes "de" and is accepted; "zh" is not in Idiomas and yields
            // null.
            i = i.Trim().ToLowerInvariant();
            return Array.IndexOf(Idiomas, i) < 0 ? null : i;
        }

        // El idioma con el que se bajó el instalador: instalar.htm escribe ?lang=de en la
        // URL y Windows (Zone.Identifier) la guarda con el .exe. Sin ello, nada.
        private static string IdiomaDeLaDescarga()
        {
            string u = Nativo.LeerZona(Application.ExecutablePath);
            if (u == null) return null;
            // Multiline and case-insensitive: finds the HostUrl line and takes the two letters
            // after ?lang= or &lang=, e.g. "...instalar.htm?v=2&lang=de" gives "de". Uppercase
            // letters also match, and Valido lowercases them.
            Match m = Regex.Match(u, @"(?im)^HostUrl=[^\r\n]*?[?&]lang=([a-z]{2})\b");
            return m.Success ? m.Groups[1].Value : null;
        }

        // Los textos traducidos del idioma (textos.json, embebido en el .exe como recurso).
        private static Dictionary<string, string> CargarTraducciones(string idioma)
        {
            try
            {
                // The resource name must match exactly; when the stream is missing the method
                // returns null and T falls back to the English column for these languages.
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("textos.json"))
                {
                    if (s == null) return null;
                    using (var r = new StreamReader(s, Encoding.UTF8))
                    {
                        // Expects a top-level object keyed by language code, each holding key→text
                        // pairs. The length limit is raised to 8 MB so the whole file deserializes
                        // in one call.
                        var datos = new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024 }.Deserialize<Dictionary<string, object>>(r.ReadToEnd());
                        object o; var d = datos.TryGetValue(idioma, out o) ? o as Dictionary<string, object> : null;
                        if (d == null) return null;
                        // NFC: las fuentes no enlazan bien las letras compuestas descompuestas (ó, ç...).
                        var t = new Dictionary<string, string>();
                        foreach (var kv in d)
                        {
                            string txt = kv.Value as string;
                            // Empty and non-string values are left out, so T falls through to the
                            // code table for those keys.
                            if (!string.IsNullOrEmpty(txt)) t[kv.Key] = txt.Normalize(NormalizationForm.FormC);
                        }
                        return t;
                    }
                }
            }
            catch (Exception e)
            {
                Log.Escribir("Traducciones " + idioma + ": " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Null means no translation layer: either the language is es/en/pt or loading failed.
        /// </summary>
        private static Dictionary<string, string> traducidos;

        // { es, en, pt } por cada clave
        private static readonly Dictionary<string, string[]> t = new Dictionary<string, string[]>();
        /// <summary>
        /// Columns are always es, en, pt in that order, matching the indexes T reads. Repeating a
        /// key overwrites the earlier entry.
        /// </summary>
        private static void A(string k, string es, string en, string pt) { t[k] = new[] { es, en, pt }; }
        /// <summary>
        /// Fills the fallback table once, before any member of the class is first used, so T always
        /// has the three base languages available.
        /// </summary>
        static Textos()
        {
            // ===== Ventana principal =====
            A("app_titulo",    "Instalar VelreBex.win",        "Install VelreBex.win",        "Instalar VelreBex.win");
            A("app_titulo_des","Desinstalar VelreBex.win",     "Uninstall VelreBex.win",      "Desinstalar VelreBex.win");
            A("marca_tag",     "INSTALADOR",  "INSTALLER",  "INSTALADOR");

            // bienvenida
            A("eyebrow_bienvenida", "SEASON 6 · EPISODE 3", "SEASON 6 · EPISODE 3", "SEASON 6 · EPISODE 3");
            A("h1a_bienvenida", "INSTALA", "INSTALL", "INSTALE");
            A("h1b",            "VELREBEX", "VELREBEX", "VELREBEX");
            A("sub_bienvenida", "Descargamos el juego, lo instalamos y te dejamos el acceso directo en el escritorio. Gratis y en unos minutos.",
                                "We download the game, install it and put a shortcut on your desktop. Free, and done in a few minutes.",
                                "Baixamos o jogo, instalamos e deixamos o atalho na sua área de trabalho. Grátis e em poucos minutos.");
            A("carpeta",        "CARPETA DE INSTALACIÓN", "INSTALL FOLDER", "PASTA DE INSTALAÇÃO");
            A("cambiar",        "CAMBIAR", "CHANGE", "ALTERAR");
            A("elegir_carpeta", "Elige dónde instalar VelreBex.win", "Choose where to install VelreBex.win", "Escolha onde instalar o VelreBex.win");
            // Placeholders like {0} and {1} are filled by F, which formats with Cultura.
            A("espacio",        "Necesitas {0} libres · Tienes {1}", "You need {0} free · You have {1}", "Você precisa de {0} livres · Você tem {1}");
            A("espacio_falta",  "No hay espacio suficiente: necesitas {0} y tienes {1}.", "Not enough space: you need {0} and you have {1}.", "Espaço insuficiente: você precisa de {0} e tem {1}.");
            A("pendiente_aqui", "Hay una descarga a medias en esta carpeta: seguirá donde se quedó.", "There's an unfinished download in this folder: it will resume where it stopped.", "Há um download pela metade nesta pasta: ele continua de onde parou.");
            A("actualizar_aqui","Ya hay un VelreBex.win en esta carpeta: se actualizará.", "VelreBex.win is already in this folder: it will be updated.", "Já existe um VelreBex.win nesta pasta: ele será atualizado.");
            A("ruta_tildes",    "Elige una carpeta sin tildes ni ñ: el juego no funciona en esas rutas.", "Choose a folder without accents or special letters: the game doesn't work in those paths.", "Escolha uma pasta sem acentos nem ç: o jogo não funciona nesses caminhos.");
            A("ruta_admin",     "Esa carpeta necesita permisos de administrador. Elige otra, por ejemplo C:\\VelreBex.", "That folder needs administrator rights. Choose another one, for example C:\\VelreBex.", "Essa pasta precisa de permissão de administrador. Escolha outra, por exemplo C:\\VelreBex.");
            A("op_escritorio",  "Crear acceso directo en el escritorio", "Create a desktop shortcut", "Criar atalho na área de trabalho");
            A("op_abrir",       "Abrir el juego al terminar", "Open the game when done", "Abrir o jogo ao terminar");
            A("info_cliente",   "Descarga de {0} · Cliente v{1}", "{0} download · Client v{1}", "Download de {0} · Cliente v{1}");
            A("info_conectando","Conectando con el servidor de descargas…", "Connecting to the download server…", "Conectando ao servidor de downloads…");
            A("info_sin_conexion","Sin conexión con el servidor de descargas", "Can't reach the download server", "Sem conexão com o servidor de downloads");
            A("btn_instalar",      "INSTALAR", "INSTALL", "INSTALAR");
            A("btn_instalar_sub",  "GRATIS", "FREE", "GRÁTIS");

            // instalación
            A("eyebrow_paso",   "PASO {0} DE 2", "STEP {0} OF 2", "PASSO {0} DE 2");
            A("h1a_instalando", "INSTALANDO", "INSTALLING", "INSTALANDO");
            A("sub_instalando", "No cierres esta ventana. Puedes seguir usando el PC mientras tanto.", "Don't close this window. You can keep using your PC meanwhile.", "Não feche esta janela. Você pode continuar usando o PC enquanto isso.");
            A("fase_conectando",  "Conectando con el servidor", "Connecting to the server", "Conectando ao servidor");
            A("fase_comprobando", "Comprobando la descarga anterior", "Checking the previous download", "Verificando o download anterior");
            A("fase_descargando", "Descargando el juego", "Downloading the game", "Baixando o jogo");
            A("fase_verificando", "Verificando el archivo", "Verifying the file", "Verificando o arquivo");
            A("fase_instalando",  "Instalando archivos", "Installing files", "Instalando arquivos");
            A("fase_finalizando", "Creando accesos directos", "Creating shortcuts", "Criando atalhos");
            A("fase_borrando",    "Borrando archivos", "Deleting files", "Apagando arquivos");
            A("de",      "{0} de {1}", "{0} of {1}", "{0} de {1}");
            A("quedan",  "Quedan {0}", "{0} left", "Faltam {0}");
            A("calculando", "Calculando el tiempo…", "Estimating time…", "Calculando o tempo…");
            A("consejo", "CONSEJO", "TIP", "DICA");
            // Consejos reads consejo1, consejo2… in order and stops at the first missing number,
            // so tips must stay consecutive. The panel can add consejo6 or blank one to hide it.
            A("consejo1","Crea tu cuenta gratis en velrebex.win mientras se descarga: es la misma para la web y para el juego.", "Create your free account at velrebex.win while it downloads: the same account works on the website and in the game.", "Crie sua conta grátis em velrebex.win enquanto baixa: é a mesma no site e no jogo.");
            A("consejo2","Únete a nuestro Discord: allí avisamos de los eventos y te ayudamos si algo falla.", "Join our Discord: we announce the events there and help you if something goes wrong.", "Entre no nosso Discord: lá avisamos dos eventos e ajudamos se algo der errado.");
            A("consejo3","Cuando pulses JUGAR, Windows pedirá permiso de administrador. Pulsa «Sí»: lo necesita el antihack.", "When you press PLAY, Windows will ask for administrator permission. Click “Yes”: the anti-cheat needs it.", "Ao clicar em JOGAR, o Windows vai pedir permissão de administrador. Clique em “Sim”: o antihack precisa disso.");
            A("consejo4","Play Game mantiene el juego al día solo: no tendrás que volver a descargarlo.", "Play Game keeps the game up to date by itself: you won't have to download it again.", "O Play Game mantém o jogo atualizado sozinho: você não vai precisar baixar de novo.");
            A("consejo5","Si tu antivirus avisa del juego, no borres nada: escríbenos en Discord y te ayudamos.", "If your antivirus warns about the game, don't delete anything: message us on Discord and we'll help.", "Se o seu antivírus avisar sobre o jogo, não apague nada: fale com a gente no Discord que ajudamos.");
            A("btn_cancelar","CANCELAR", "CANCEL", "CANCELAR");
            // The unit labels u_h, u_min and u_s are the words Duracion inserts between the
            // numbers.
            A("u_h", "h", "h", "h");
            A("u_min", "min", "min", "min");
            A("u_s", "s", "s", "s");
            A("discord_titulo", "ÚNETE A NUESTRO DISCORD", "JOIN OUR DISCORD", "ENTRE NO NOSSO DISCORD");
            A("discord_sub", "Mientras se instala el juego, entra en la comunidad: haz clic aquí",
                "While the game installs, join the community: click here",
                "Enquanto o jogo instala, entre na comunidade: clique aqui");

            // listo
            A("eyebrow_listo","INSTALACIÓN COMPLETADA", "INSTALLATION COMPLETE", "INSTALAÇÃO CONCLUÍDA");
            A("h1a_listo",    "LISTO", "READY", "PRONTO");
            A("h1b_listo",    "PARA JUGAR", "TO PLAY", "PARA JOGAR");
            A("sub_listo",    "VelreBex.win está instalado en {0}.", "VelreBex.win is installed in {0}.", "O VelreBex.win está instalado em {0}.");
            A("nota_uac",     "Al abrir el juego, Windows te pedirá permiso. Pulsa «Sí»: el antihack lo necesita para protegerte.", "When the game opens, Windows will ask for permission. Click “Yes”: the anti-cheat needs it to protect you.", "Ao abrir o jogo, o Windows vai pedir permissão. Clique em “Sim”: o antihack precisa disso para te proteger.");
            A("btn_jugar",    "JUGAR AHORA", "PLAY NOW", "JOGAR AGORA");
            A("abriendo_en",  "SE ABRE EN {0}", "OPENS IN {0}", "ABRE EM {0}");
            A("abriendo",     "ABRIENDO…", "OPENING…", "ABRINDO…");
            A("btn_cuenta",   "CREAR CUENTA", "CREATE ACCOUNT", "CRIAR CONTA");
            A("btn_cerrar",   "CERRAR", "CLOSE", "FECHAR");

            // errores
            A("eyebrow_error","ALGO HA FALLADO", "SOMETHING WENT WRONG", "ALGO DEU ERRADO");
            A("h1a_error",    "NO SE PUDO", "COULDN'T", "NÃO FOI POSSÍVEL");
            A("h1b_error",    "INSTALAR", "INSTALL", "INSTALAR");
            A("h1b_error_des","DESINSTALAR", "UNINSTALL", "DESINSTALAR");
            A("btn_reintentar","REINTENTAR", "TRY AGAIN", "TENTAR DE NOVO");
            A("btn_ayuda",    "AYUDA EN DISCORD", "HELP ON DISCORD", "AJUDA NO DISCORD");
            A("err_red",      "No hay conexión con el servidor de descargas. Revisa tu internet y vuelve a intentarlo: la descarga seguirá donde se quedó.",
                              "Can't reach the download server. Check your internet connection and try again: the download will resume where it stopped.",
                              "Sem conexão com o servidor de downloads. Verifique sua internet e tente de novo: o download continua de onde parou.");
            A("err_espacio",  "No hay espacio suficiente en el disco. Libera espacio o elige otra carpeta.",
                              "Not enough disk space. Free some space or choose another folder.",
                              "Não há espaço suficiente no disco. Libere espaço ou escolha outra pasta.");
            A("err_permiso",  "No se puede escribir en esa carpeta. Elige otra, por ejemplo C:\\VelreBex.",
                              "Can't write to that folder. Choose another one, for example C:\\VelreBex.",
                              "Não é possível gravar nessa pasta. Escolha outra, por exemplo C:\\VelreBex.");
            A("err_verificacion", "El archivo descargado llegó dañado. Vuelve a intentarlo: se descargará de nuevo.",
                                  "The downloaded file arrived damaged. Try again: it will be downloaded again.",
                                  "O arquivo baixado chegou danificado. Tente de novo: ele será baixado outra vez.");
            A("err_en_uso",   "El juego o Play Game están abiertos. Ciérralos y vuelve a intentarlo.",
                              "The game or Play Game is open. Close them and try again.",
                              "O jogo ou o Play Game estão abertos. Feche-os e tente de novo.");
            A("err_antivirus","Tu antivirus ha bloqueado archivos del juego ({0}). Es un falso positivo habitual con los clientes de MU: pídenos ayuda en Discord y te explicamos cómo solucionarlo.", "Your antivirus blocked game files ({0}). It's a common false positive with MU clients: ask us on Discord and we'll explain how to fix it.", "Seu antivírus bloqueou arquivos do jogo ({0}). É um falso positivo comum com clientes de MU: peça ajuda no nosso Discord que explicamos como resolver.");
            A("err_desconocido","Ha ocurrido un error inesperado. Vuelve a intentarlo y, si se repite, escríbenos en Discord.",
                              "Something unexpected happened. Try again and, if it keeps happening, message us on Discord.",
                              "Aconteceu um erro inesperado. Tente de novo e, se continuar, fale com a gente no Discord.");
            A("err_abrir",    "No se pudo abrir el juego. Ábrelo desde el acceso directo «Play Game».",
                              "The game couldn't be opened. Open it from the “Play Game” shortcut.",
                              "Não foi possível abrir o jogo. Abra-o pelo atalho “Play Game”.");
            A("err_nocarpeta","No se encuentra la instalación de VelreBex.win en {0}.",
                              "The VelreBex.win installation can't be found in {0}.",
                              "A instalação do VelreBex.win não foi encontrada em {0}.");
            A("err_desinstalar", "No se pudieron borrar algunos archivos ({0}). Cierra el juego y vuelve a intentarlo.",
                                 "Some files couldn't be deleted ({0}). Close the game and try again.",
                                 "Não foi possível apagar alguns arquivos ({0}). Feche o jogo e tente de novo.");

            // confirmación de cancelar
            A("confirmar_titulo", "¿CANCELAR LA INSTALACIÓN?", "CANCEL THE INSTALLATION?", "CANCELAR A INSTALAÇÃO?");
            A("confirmar_texto",  "Lo descargado se guarda: si vuelves a abrir el instalador, seguirá donde lo dejaste.",
                                  "What you downloaded is kept: if you open the installer again, it will continue where it stopped.",
                                  "O que já foi baixado fica salvo: se abrir o instalador de novo, ele continua de onde parou.");
            A("btn_seguir", "SEGUIR", "KEEP GOING", "CONTINUAR");
            A("btn_salir",  "SALIR",  "EXIT", "SAIR");

            // desinstalador
            A("eyebrow_desinstalar","DESINSTALADOR", "UNINSTALLER", "DESINSTALADOR");
            A("h1a_desinstalar","DESINSTALAR", "UNINSTALL", "DESINSTALAR");
            A("sub_desinstalar","Se borrará el juego de {0} y sus accesos directos.", "The game will be deleted from {0} along with its shortcuts.", "O jogo será apagado de {0}, junto com os atalhos.");
            A("op_datos",       "Borrar también los ajustes y registros del launcher", "Also delete the launcher's settings and logs", "Apagar também as configurações e registros do launcher");
            A("btn_desinstalar","DESINSTALAR", "UNINSTALL", "DESINSTALAR");
            A("eyebrow_desinstalado","DESINSTALACIÓN COMPLETADA", "UNINSTALL COMPLETE", "DESINSTALAÇÃO CONCLUÍDA");
            A("h1a_desinstalado","HASTA", "SEE YOU", "ATÉ");
            A("h1b_desinstalado","PRONTO", "SOON", "BREVE");
            A("sub_desinstalado","VelreBex.win se ha desinstalado. ¡Te esperamos de vuelta!", "VelreBex.win has been uninstalled. We hope to see you back!", "O VelreBex.win foi desinstalado. Esperamos você de volta!");

            // ventana sin bordes
            A("minimizar", "Minimizar", "Minimize", "Minimizar");
            A("cerrar",    "Cerrar", "Close", "Fechar");
        }
        public static string T(string clave)
        {
            string v;
            // The layer order here sets the priority: panel, then embedded translation, then the
            // table. Tiene must check the same three layers.
            if (remotos.TryGetValue(clave, out v)) return v;               // el panel manda (instalador.json)
            if (traducidos != null && traducidos.TryGetValue(clave, out v)) return v;
            string[] v2;
            // An unknown key comes back unchanged, so missing texts show up in the interface
            // instead of failing.
            if (!t.TryGetValue(clave, out v2)) return clave;               // sin traducir: se ve la clave
            // Any language other than es or pt reads the English column. This also covers the 18
            // translated languages when a key is missing from their resource.
            return Idioma == "es" ? v2[0] : (Idioma == "pt" ? v2[2] : v2[1]);
        }

        // Mayúsculas del idioma activo. En griego las mayúsculas van sin tilde:
        // se quita el acento agudo (U+0301) tras descomponer las letras.
        public static string Mayus(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            // Upper-cases with the language's own culture rather than the system's, so casing
            // follows the chosen language's rules.
            string m = s.ToUpper(Cultura);
            if (Idioma != "el") return m;
            var sb = new StringBuilder();
            // FormD splits each accented capital into a base letter plus combining marks, e.g. Ά
            // becomes Α followed by U+0301, so the acute can be dropped. Other marks such as the
            // diaeresis are kept, and FormC recombines them.
            string d = m.Normalize(NormalizationForm.FormD);
            for (int i = 0; i < d.Length; i++)
            {
                char ch = d[i];
                if (ch != '\u0301') sb.Append(ch);
            }
            return sb.ToString().Normalize(NormalizationForm.FormC);
        }

        /// <summary>
        /// Numbers in the arguments follow Cultura. An unknown key is used as the format string
        /// itself.
        /// </summary>
        public static string F(string clave, params object[] a) { return string.Format(Cultura, T(clave), a); }

        /// <summary>
        /// Yields the table entries resolved through T, then every translated and every panel
        /// value, so the same text can appear more than once.
        /// </summary>
        public static IEnumerable<string> Todos()
        {
            foreach (var k in t.Keys) yield return T(k);
            if (traducidos != null) foreach (string v in traducidos.Values) yield return v;
            foreach (string v in remotos.Values) yield return v;
        }

        // Los consejos numerados (consejo1, consejo2...) mientras existan, sin los vacíos.
        public static string[] Consejos()
        {
            var r = new List<string>();
            // The loop ends at the first number with no key in any layer. A present but empty tip
            // is skipped without ending the loop.
            for (int i = 1; Tiene("consejo" + i); i++)
            {
                string d = T("consejo" + i);
                if (!string.IsNullOrEmpty(d)) r.Add(d);
            }
            return r.ToArray();
        }

        // Tamaños: "2,4 GB"/"589 MB" en el idioma — "2,4", no "2.4" en alemán.
        public static string Tamano(long bytes)
        {
            // Sizes are divided by powers of 1024 but labelled GB/MB.
            double gb = bytes / (1024.0 * 1024 * 1024);
            // The switch to GB happens at 1000 MiB, so 1,048,576,000 bytes gives gb 0.977 and
            // prints "1,0 GB" with es-ES.
            if (bytes >= 1000L * 1024 * 1024) return gb.ToString("0.0", Cultura) + " GB";
            double mb = bytes / (1024.0 * 1024);
            // Below 10 MB one decimal is kept ("5,0 MB" for 5,242,880 bytes with es-ES); from 10
            // MB on, whole numbers ("589 MB").
            return mb.ToString(mb >= 10 ? "0" : "0.0", Cultura) + " MB";
        }

        // Tiempo restante ("1 min 54 s"); por debajo del minuto, nunca menos de 1 s.
        public static string Duracion(double segundos)
        {
            // Invalid or negative estimates return an empty string, which lets callers show
            // nothing instead of a nonsense time.
            if (double.IsNaN(segundos) || double.IsInfinity(segundos) || segundos < 0) return "";
            // Rounding happens before splitting, so 114.4 s becomes 114 and prints "1 min 54 s".
            long s = (long)Math.Round(segundos);
            // From one hour on, the seconds are dropped: 3725 s prints "1 h 2 min".
            if (s >= 3600) return (s / 3600) + " " + T("u_h") + " " + ((s % 3600) / 60) + " " + T("u_min");
            if (s >= 60)   return (s / 60) + " " + T("u_min") + " " + (s % 60) + " " + T("u_s");
            // Anything that rounds to 0 still shows as "1 s", so a near-finished estimate never
            // reads zero.
            return Math.Max(1, s) + " " + T("u_s");
        }

        // La página de registro del idioma, salvo que el panel haya mandado otra.
        public static string UrlRegistro()
        {
            // A panel address that passed UrlValida always wins over the built-in pages.
            if (urlRegistro != null) return urlRegistro;
            int i = Array.IndexOf(Idiomas, Idioma);
            // An Idioma not found in Idiomas (only possible if the public field is set directly)
            // uses index 1, the English page.
            return "https://velrebex.win" + Registros[i < 0 ? 1 : i];
        }
    }
}
