/*
 * The start of the program and the settings it keeps. The licence window and the self-test run
 * the real PescaAuto.exe under mono on the test's display, find its windows with xdotool (Mono
 * names every control's X window after its text) and always kill the process at the end. The
 * crash report calls the handler the program installs; the scale switch and the settings use a
 * MainForm behind the licence.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using PescaAuto;
using Xunit;

namespace PescaAuto.Testes
{
    [Collection("Pasta")]
    public class ArranqueTests
    {
        static Process Mono(string args)
        {
            var i = new ProcessStartInfo("mono", "PescaAuto.exe " + args);
            i.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
            i.UseShellExecute = false;
            return Process.Start(i);
        }

        static string Xdo(string args)
        {
            var i = new ProcessStartInfo("xdotool", args);
            i.UseShellExecute = false; i.RedirectStandardOutput = true; i.RedirectStandardError = true;
            using (Process p = Process.Start(i))
            {
                string o = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return o.Trim();
            }
        }

        /// <summary>A primeira janela X com este nome (regex), esperando até ms.</summary>
        static string XVer(string nome, int ms)
        {
            DateTime fim = DateTime.UtcNow.AddMilliseconds(ms);
            string o;
            while ((o = Xdo("search --name \"" + nome + "\"")).Length == 0 && DateTime.UtcNow < fim)
                System.Threading.Thread.Sleep(200);
            Assert.True(o.Length > 0, "sem janela " + nome);
            return o.Split('\n')[0].Trim();
        }

        static void XClicar(string nome, int x, int y)
        {
            string w = XVer(nome, 5000);
            Xdo("mousemove --window " + w + " " + x + " " + y + " click 1");
            System.Threading.Thread.Sleep(300);
        }

        [Fact]
        public void SemChaveAbreAAtivacaoComOCodigoRecusaAChaveEFecharAcaba()
        {
            Janela.Limpar();
            Process p = Mono("");
            try
            {
                XVer("^Pesca Auto - ativar$", 60000);
                // o código deste computador, e o estado
                XVer("^" + Regex.Escape(Licenca.ImpressaoBonita()) + "$", 2000);
                XVer("^por ativar$", 2000);

                // colar uma chave na caixa (acima do rótulo do licenca.key) e ativar: recusada, com a razão
                XClicar("licenca.key ao lado", 40, -40);
                Xdo("type abc.def");
                XClicar("^Ativar$", 10, 10);
                XVer("chave n.*o foi aceite", 10000);
                XVer("^esta chave nao e valida - confirma que a copiaste toda$", 2000);
                XClicar("^Percebi$", 10, 10);

                // fechar a janela acaba o programa, sem nada gravado
                XClicar("^Sair$", 10, 10);
                Assert.True(p.WaitForExit(10000), "o programa continuou aberto");
                Assert.False(File.Exists(Pasta.Ficheiro("pesca_licenca.dat")));
            }
            finally
            {
                if (!p.HasExited) p.Kill();
                p.Dispose();
                Janela.Limpar();
            }
        }

        [Fact]
        public void TesteMostraORelatorioEGuardaEmPescaErro()
        {
            Janela.Limpar();
            string erro = Pasta.Ficheiro("pesca_erro.txt");
            Process p = Mono("-teste");
            try
            {
                XVer("^Pesca Auto - teste$", 120000);
                string r = File.ReadAllText(erro);
                Assert.Contains(Licenca.ImpressaoBonita(), r);
                Assert.Contains(Licenca.Impressao(), r);
                Assert.Contains("  ok    assinatura valida e aceite", r);
                Assert.Contains("  ok    assinatura adulterada e recusada", r);
                Assert.Contains("  ok    da para gravar na pasta do programa", r);
                Assert.Contains("licenca: por ativar", r);
                Assert.Contains("TUDO BEM", r);
                XClicar("^OK$", 5, 5);
                Assert.True(p.WaitForExit(10000));
                // o teste vem antes da licença: nada ficou pedido nem gravado
                Assert.False(File.Exists(Pasta.Ficheiro("pesca_licenca.dat")));
            }
            finally
            {
                if (!p.HasExited) p.Kill();
                p.Dispose();
                Janela.Limpar();
            }
        }

        [Fact]
        public void ErroNaoApanhadoFicaEmPescaErroEAMensagemDizOnde()
        {
            // janelas fechadas por outros testes ainda dão umas voltas ao relógio (e escrevem o
            // pesca_erro.txt); que acabem antes
            Janela.Bombear(1000);
            Janela.Limpar();
            Type prog = typeof(MainForm).Assembly.GetType("PescaAuto.Program");
            string erro = Pasta.Ficheiro("pesca_erro.txt");
            // um ficheiro que passou do limite começa de novo
            File.WriteAllText(erro, new string('x', 200001));
            CaixaMensagem primeira = null;
            int caixas = 0;
            // um relógio fecha cada mensagem; o outro, com a primeira aberta, dá outro erro
            var fecha = new Timer();
            var outro = new Timer();
            fecha.Interval = outro.Interval = 50;
            fecha.Tick += (s, e) =>
            {
                foreach (Form f in Application.OpenForms)
                {
                    CaixaMensagem c = f as CaixaMensagem;
                    if (c == null || !c.Visible || c.Tag != null) continue;
                    c.Tag = c;
                    caixas++;
                    if (primeira == null) { primeira = c; outro.Start(); }
                    else c.Close();
                    return;
                }
            };
            outro.Tick += (s, e) =>
            {
                outro.Stop();
                // com a mensagem aberta: só vai para o ficheiro
                Janela.Chamar(prog, "Rebentou", "segunda", new Exception("outra falha"));
                primeira.Close();
            };
            fecha.Start();
            try
            {
                Janela.Chamar(prog, "Rebentou", "interface", new InvalidOperationException("falha de teste"));
            }
            finally { fecha.Stop(); fecha.Dispose(); outro.Dispose(); }

            Assert.Equal(1, caixas);
            Assert.Contains("A Pesca Auto encontrou um erro (interface).", primeira.Texto);
            Assert.Contains(erro, primeira.Texto);
            string r = File.ReadAllText(erro);
            Assert.StartsWith("PESCA AUTO - falha no interface", r.TrimStart('\uFEFF'));
            Assert.DoesNotContain("xxx", r);
            Assert.Contains("InvalidOperationException: falha de teste", r);
            Assert.Contains("PESCA AUTO - falha no segunda", r);
            Assert.Contains("outra falha", r);
            Assert.Contains(Environment.NewLine + "----" + Environment.NewLine, r);
            Janela.Limpar();
        }

        [Fact]
        public void SemEscalaAJanelaFicaNaEscala1()
        {
            Janela.Limpar();
            MainForm f = null;
            try
            {
                MainForm.SemEscala = true;
                f = Janela.Abrir();
                BotaoEscuro b = Janela.Campo<BotaoEscuro>(f, "bArrancar");
                Size antes = b.Size;
                f.ClientSize = new Size(1600, 1200);
                Janela.Bombear(300);
                Assert.Equal(1f, Tema.Esc);
                Assert.Equal(antes, b.Size);

                // sem o interruptor, o mesmo aumento escala
                MainForm.SemEscala = false;
                f.ClientSize = new Size(1610, 1210);
                Janela.Bombear(300);
                Assert.True(Tema.Esc > 1f, "escala " + Tema.Esc);
                Assert.True(b.Width > antes.Width);
            }
            finally
            {
                MainForm.SemEscala = false;
                Janela.Fechar(f);
                Tema.Esc = 1f;
                Janela.Limpar();
            }
        }

        [Fact]
        public void DefinicoesFicamDeUmArranqueParaOutro()
        {
            Janela.Limpar();
            string ini = Pasta.Ficheiro("pesca.ini");
            MainForm f = Janela.Abrir();
            try
            {
                Janela.Campo<CaixaEscura>(f, "kFome").Checked = true;
                Janela.Campo<CaixaEscura>(f, "kSairFim").Checked = true;
                Janela.Campo<NumericUpDown>(f, "nComidas").Value = 7;
                Assert.False(File.Exists(ini) && File.ReadAllText(ini).Contains("Comidas=7"));
                Janela.Fechar(f);
                // gravado ao fechar
                string t = File.ReadAllText(ini);
                Assert.Contains("GerirFome=1", t);
                Assert.Contains("SairNoFim=1", t);
                Assert.Contains("Comidas=7", t);

                // lido ao arrancar
                f = Janela.Abrir();
                Assert.True(Janela.Campo<CaixaEscura>(f, "kFome").Checked);
                Assert.True(Janela.Campo<CaixaEscura>(f, "kSairFim").Checked);
                Assert.Equal(7m, Janela.Campo<NumericUpDown>(f, "nComidas").Value);
            }
            finally
            {
                Janela.Fechar(f);
                Janela.Limpar();
            }
        }
    }
}
