/*
 * Edition constants; Dev picks the mutex and event names in Program.
 */
namespace PescaAuto
{
    public static class Edicao
    {
        public const string Versao = "7.9.5";
        public const string ListaBloqueadas = "";
        public static readonly bool Dev = false;
    }
}
