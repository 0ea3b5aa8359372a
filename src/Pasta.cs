/*
 * The program's folder and the small text helpers every file reader uses. Ficheiro joins a name
 * to the folder the exe runs from; Escrever replaces a whole file and lets the error through to
 * the caller. I, D and N read and write numbers in the invariant culture, so a file written on
 * one machine reads the same on another; I and D give 0 for anything they cannot read.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace PescaAuto
{
    public static class Pasta
    {
        /// <summary>
        /// O ficheiro ao lado do exe (a pasta base do domínio da aplicação). Não cria nada.
        /// </summary>
        public static string Ficheiro(string nome)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, nome);
        }

        /// <summary>
        /// Substitui o ficheiro inteiro. Se falhar, a excepção segue para quem chamou.
        /// </summary>
        public static void Escrever(string caminho, string texto, Encoding enc)
        {
            File.WriteAllText(caminho, texto ?? string.Empty, enc);
        }

        public static void Escrever(string caminho, byte[] dados)
        {
            File.WriteAllBytes(caminho, dados);
        }

        /// <summary>
        /// Inteiro invariante; o que não se lê vale 0 (" 12 " dá 12, "x" e null dão 0).
        /// </summary>
        public static int I(string s)
        {
            int v;
            return int.TryParse((s ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : 0;
        }

        /// <summary>
        /// Número com ponto decimal, invariante; o que não se lê vale 0 ("62.5" dá 62,5).
        /// </summary>
        public static double D(string s)
        {
            double v;
            return double.TryParse((s ?? string.Empty).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0;
        }

        /// <summary>
        /// No máximo `casas` decimais, sem zeros a mais: 100 dá "100", 62.5 dá "62.5".
        /// </summary>
        public static string N(double v, int casas)
        {
            string f = casas > 0 ? "0." + new string('#', casas) : "0";
            return v.ToString(f, CultureInfo.InvariantCulture);
        }
    }
}
