/*
 * Checks language choice and the embedded translations: a forced language, falling back to the
 * language in the download's Zone.Identifier, the formatting helpers, and the log line that
 * reports the choice. Each test chooses en again at the end, because Textos keeps the language in
 * static state that other tests read.
 */
using System.IO;
using System.Windows.Forms;
using Xunit;
using static DalneZa.Pruebas.Ayuda;

namespace DalneZa.Pruebas
{
    public class TextosTests
    {
        [Fact]
        public void TraduccionesEmbebidas()
        {
            NuevoLog();
            Textos.Elegir("fr");
            Assert.Equal("ANNULER", Textos.T("btn_cancelar"));
            // F puts the step number into the translated pattern.
            Assert.Equal("ÉTAPE 2 SUR 2", Textos.F("eyebrow_paso", 2));
            // Lo largo no se traduce: queda el ingles.
            Assert.StartsWith("Can't reach the download server.", Textos.T("err_red"));
            Assert.Contains("Idioma fr (forzado), 56 textos traducidos", LeerLog());
            Textos.Elegir("ru");
            // 65 seconds is 1 minute and 5 seconds, written with Russian units.
            Assert.Equal("1 мин 5 с", Textos.Duracion(65));
            Assert.Equal("cirilico", Textos.Escritura);
            Textos.Elegir("en");
        }

        [Fact]
        public void IdiomaDeLaDescarga()
        {
            // The Zone.Identifier stream of the running executable carries the download URL; its
            // lang parameter is what Elegir(null) picks when nothing is forced.
            string zona = Application.ExecutablePath + ":Zone.Identifier";
            File.WriteAllText(zona, "[ZoneTransfer]\r\nZoneId=3\r\nHostUrl=https://velrebex.win/instalar.htm?lang=de\r\n");
            try
            {
                NuevoLog();
                Textos.Elegir(null);
                Assert.Equal("de", Textos.Idioma);
                // Un /idioma que el instalador no tiene cae en la siguiente fuente.
                Textos.Elegir("xx");
                Assert.Equal("de", Textos.Idioma);
                Assert.Contains("Idioma de (descarga)", LeerLog());
                Assert.Equal("ABBRECHEN", Textos.T("btn_cancelar"));
            }
            finally { File.Delete(zona); Textos.Elegir("en"); }
        }
    }
}
