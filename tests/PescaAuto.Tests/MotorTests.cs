/*
 * Runs the fishing engine (Engine) on the stand-in for the Windows screen, keyboard and game
 * (stubs/janelas.c, libjanelas.so beside the test assembly, reached through PescaAuto's dllmap):
 * a session that waits while another window is in front, and the rule that reads the result
 * colour. A session that casts, reels and reads the green result runs through the window in
 * PescaTests.
 * The settings (pesca.ini) and the stand-in's key log live in a temporary folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using PescaAuto;
using Xunit;

namespace PescaAuto.Testes
{
    [Collection("Pasta")]
    public class MotorTests : IDisposable
    {
        // o que o sucedaneo le do pesca.ini
        static readonly string[] NOMES = { "RefW", "RefH", "CalW", "CalH", "ColA", "ColB", "ColC", "BarraTopo", "BarraFundo",
            "ZonaAltMin", "ZonaAltMax", "CurAltMin", "CurAltMax", "CurR", "CurG", "CurB", "ZonaRMin", "ZonaRMax",
            "ZonaAzulMin", "ZonaAzulMax", "TeclaLancar", "TeclaPuxar" };

        readonly string pasta, teclas;
        readonly Config cfg = new Config();

        public MotorTests()
        {
            pasta = Path.Combine(Path.GetTempPath(), "pesca_motor_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(pasta);
            teclas = Path.Combine(pasta, "teclas.txt");
            string ini = Path.Combine(pasta, "pesca.ini");
            using (var w = new StreamWriter(ini))
                foreach (string n in NOMES) w.WriteLine(n + "=" + cfg.Valor(n));
            Environment.SetEnvironmentVariable("PESCA_INI", ini);
            Environment.SetEnvironmentVariable("PESCA_TECLAS", teclas);
            Environment.SetEnvironmentVariable("PESCA_MORDIDA_MS", "1500");
            Environment.SetEnvironmentVariable("PESCA_JANELA", "FiveM");
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("PESCA_JANELA", null);
            try { Directory.Delete(pasta, true); } catch { }
        }

        static bool Ate(Func<bool> cond, int ms)
        {
            var sw = Stopwatch.StartNew();
            while (!cond() && sw.ElapsedMilliseconds < ms) Thread.Sleep(50);
            return cond();
        }

        [Fact]
        public void ComOutraJanelaAFrenteEsperaENaoCarregaEmTeclas()
        {
            Environment.SetEnvironmentVariable("PESCA_JANELA", "Bloco de notas - sem titulo");
            var eng = new Engine(cfg);
            bool continuou = false;
            eng.AoRegistar += (m, n) => { if (m.StartsWith("jogo em foco")) continuou = true; };
            eng.Arrancar();
            try
            {
                Assert.True(Ate(() => eng.Fase == "A aguardar o jogo em primeiro plano", 5000), eng.Fase);
                Thread.Sleep(1000);
                Assert.Equal("A aguardar o jogo em primeiro plano", eng.Fase);
                Assert.Equal(0, eng.St.Iscas + eng.St.Ciclos);
                Assert.False(File.Exists(teclas) && File.ReadAllText(teclas).Contains("baixo"));
                // o jogo volta a frente: continua
                Environment.SetEnvironmentVariable("PESCA_JANELA", "FiveM - servidor");
                Assert.True(Ate(() => continuou, 3000), eng.Fase);
            }
            finally { eng.Parar(); eng.Esperar(5000); }
        }

        [Fact]
        public void LerCorContaSoOQueMudouEPedeMaioriaClara()
        {
            cfg.LimCor = 40; cfg.PixeisResultado = 30;
            var eng = new Engine(cfg);
            const int W = 4, A = 60;
            int verde = (50 << 16) | (200 << 8) | 90, vermelho = (205 << 16) | (45 << 8) | 45, quase = (120 << 16) | (150 << 8) | 60, fundo = (30 << 16) | (90 << 8) | 120;
            Func<int, int, int, int, int[]> quadro = (cor1, n1, cor2, n2) =>
            {
                var q = new int[W * A];
                for (int i = 0; i < q.Length; i++) q[i] = fundo;
                for (int y = 0; y < n1; y++) q[y * W + 1] = cor1;
                for (int y = 0; y < n2; y++) q[(A - 1 - y) * W + 2] = cor2;
                return q;
            };
            int[] cols = { 1, 2, 9 };   // a coluna 9 fica fora do quadro
            Assert.Equal(Resultado.Verde, eng.LerCor(quadro(verde, 30, vermelho, 10), null, W, cols, 0, A - 1));
            Assert.Equal(Resultado.Vermelho, eng.LerCor(quadro(verde, 10, vermelho, 30), null, W, cols, -5, 500));
            // abaixo do minimo, sem maioria de 3 para 1, ou so quase verde: nada
            Assert.Equal(Resultado.Indefinido, eng.LerCor(quadro(verde, 29, vermelho, 0), null, W, cols, 0, A - 1));
            Assert.Equal(Resultado.Indefinido, eng.LerCor(quadro(verde, 40, vermelho, 14), null, W, cols, 0, A - 1));
            Assert.Equal(Resultado.Indefinido, eng.LerCor(quadro(quase, 50, vermelho, 0), null, W, cols, 0, A - 1));
            // ja estava verde antes de puxar: nao conta; linhas fora de y0..y1 tambem nao
            Assert.Equal(Resultado.Indefinido, eng.LerCor(quadro(verde, 50, vermelho, 0), quadro(verde, 50, vermelho, 0), W, cols, 0, A - 1));
            Assert.Equal(Resultado.Indefinido, eng.LerCor(quadro(verde, 50, vermelho, 0), null, W, cols, 25, A - 1));
        }
    }
}
