/*
 * Enums naming installer screens and kinds of install folder.
 */
namespace DalneZa {
    internal enum Pantalla { Bienvenida, Instalando, Listo, Error, Desinstalar, Desinstalando, Desinstalado }

    internal enum TipoCarpeta { Nueva, Vacia, Nuestra, Pendiente, Ajena }
}
