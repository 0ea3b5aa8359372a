/*
 * What the job tests share: the program folder (beside the test assembly) emptied of the data
 * files, a MainForm built behind the licence (Licenca.Livre) and shown, the message loop pumped
 * while a test waits, and reflection to reach the form's private controls and methods, the way a
 * click reaches them. Every test that touches the program folder joins the "Pasta" collection, so
 * none runs beside another.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using PescaAuto;
using Xunit;

namespace PescaAuto.Testes
{
    [CollectionDefinition("Pasta", DisableParallelization = true)]
    public class PastaColecao { }

    public static class Janela
    {
        static readonly string[] DADOS = { "pesca.ini", "pesca_stock.txt", "pesca_movimentos.csv", "pesca_vendas.csv",
            "pesca_oficina.txt", "pesca_oficina.csv", "pesca_diario.csv", "pesca_sessoes.csv", "pesca_erro.txt",
            "pesca_lento.txt", "predefinicoes.ini", "licenca.key", "pesca_licenca.dat" };

        const BindingFlags TUDO = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>Apaga os ficheiros de dados da pasta do programa (e as cópias).</summary>
        public static void Limpar()
        {
            foreach (string f in DADOS) { try { File.Delete(Pasta.Ficheiro(f)); } catch { } }
            try { if (Directory.Exists(Pasta.Ficheiro("copias"))) Directory.Delete(Pasta.Ficheiro("copias"), true); } catch { }
        }

        /// <summary>A janela principal por trás da licença, mostrada e com a primeira volta do ciclo feita.</summary>
        public static MainForm Abrir()
        {
            Licenca lic = new Licenca();
            lic.Livre();
            MainForm f = new MainForm(lic);
            f.Show();
            Bombear(300);
            return f;
        }

        /// <summary>Fecha a janela como o jogador (FormClosing corre) e espera que feche.</summary>
        public static void Fechar(MainForm f)
        {
            if (f == null || f.IsDisposed) return;
            f.Close();
            // a janela fechada não pára os relógios: no processo dos testes continuariam a bater
            foreach (string t in new[] { "tmr", "tmrTeclas", "amostra" })
                Campo<System.Windows.Forms.Timer>(f, t)?.Stop();
            Bombear(100);
            if (!f.IsDisposed) f.Dispose();
        }

        /// <summary>Corre o ciclo de mensagens durante ms.</summary>
        public static void Bombear(int ms)
        {
            DateTime fim = DateTime.UtcNow.AddMilliseconds(ms);
            while (DateTime.UtcNow < fim) { Application.DoEvents(); Thread.Sleep(10); }
        }

        /// <summary>Corre o ciclo de mensagens até cond ser verdade ou passarem ms; devolve cond.</summary>
        public static bool Esperar(Func<bool> cond, int ms)
        {
            DateTime fim = DateTime.UtcNow.AddMilliseconds(ms);
            while (DateTime.UtcNow < fim)
            {
                Application.DoEvents();
                if (cond()) return true;
                Thread.Sleep(20);
            }
            return cond();
        }

        /// <summary>Um campo privado (controlo ou estado) do objecto.</summary>
        public static T Campo<T>(object o, string nome)
        {
            Type t = o as Type ?? o.GetType();
            FieldInfo c = null;
            for (Type x = t; c == null && x != null; x = x.BaseType) c = x.GetField(nome, TUDO);
            if (c == null) throw new MissingFieldException(t.Name, nome);
            return (T)c.GetValue(o is Type ? null : o);
        }

        /// <summary>Chama um método privado com estes argumentos (escolhido pelo número deles).</summary>
        public static object Chamar(object o, string nome, params object[] a)
        {
            Type t = o as Type ?? o.GetType();
            foreach (MethodInfo m in t.GetMethods(TUDO))
                if (m.Name == nome && m.GetParameters().Length == a.Length)
                    try { return m.Invoke(o is Type ? null : o, a); }
                    catch (TargetInvocationException e) { throw e.InnerException; }
            throw new MissingMethodException(t.Name, nome);
        }
    }
}
