/*
 * The fishing jobs through the main window, on the stand-in for the game and the Windows calls
 * (stubs/janelas.c): fishing with start, pause, resume and the two stops, and what the Pescar page
 * shows; hunger and thirst on the session clock, eating below the threshold, "Corrigir pelo
 * jogo" and the forecast; the cast limit, the session ending at it and leaving the game
 * through the console, the end without a minigame, and the exit test without Enter; the
 * session line, once per session, the catch card and the pending banner; the overlay
 * panel. Then the hunger clock's rules: the alternating drops, eating strictly below the threshold,
 * food before drink, and the end when the food runs out. The settings go into the program folder's
 * pesca.ini before the window opens; the stand-in reads the same file and logs the keys and the
 * game's events in a temporary folder.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using PescaAuto;
using Xunit;

namespace PescaAuto.Testes
{
    [Collection("Pasta")]
    public class PescaTests : IDisposable
    {
        // a primeira isca lança-se à mão, no jogo
        [DllImport("libjanelas.so")] static extern void keybd_event(byte vk, byte sc, uint flags, int extra);

        // tempos curtos para o motor (os de origem são de segundos)
        static readonly string[] RAPIDO = { "EsperaAposLancar=150", "PausaAposPuxar=200", "MsBarraLimpa=100",
            "MsConsola=100", "MsTecla=10", "MsAnimacao=1000" };

        readonly string pasta, teclas;
        MainForm f;
        Config cfg;
        Engine eng;

        public PescaTests()
        {
            Janela.Limpar();
            pasta = Path.Combine(Path.GetTempPath(), "pesca_tpesca_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(pasta);
            teclas = Path.Combine(pasta, "teclas.txt");
            Environment.SetEnvironmentVariable("PESCA_INI", Pasta.Ficheiro("pesca.ini"));
            Environment.SetEnvironmentVariable("PESCA_TECLAS", teclas);
            Environment.SetEnvironmentVariable("PESCA_MORDIDA_MS", "1500");
            Environment.SetEnvironmentVariable("PESCA_JANELA", "FiveM");
            // o cartão «O que apanhaste?» abre-se pela faixa, como quem carregou em «Mais tarde»
            MainForm.NaoAbrirCartao = true;
        }

        public void Dispose()
        {
            if (eng != null) { eng.Parar(); eng.Esperar(3000); }
            Janela.Fechar(f);
            MainForm.NaoAbrirCartao = false;
            Environment.SetEnvironmentVariable("PESCA_INI", null);
            Environment.SetEnvironmentVariable("PESCA_MORDIDA_MS", null);
            Environment.SetEnvironmentVariable("PESCA_TECLAS", null);
            Janela.Limpar();
            try { Directory.Delete(pasta, true); } catch { }
        }

        // a janela com estas definições no pesca.ini
        void Abrir(params string[] ini)
        {
            File.WriteAllLines(Pasta.Ficheiro("pesca.ini"), RAPIDO);
            File.AppendAllLines(Pasta.Ficheiro("pesca.ini"), ini);
            f = Janela.Abrir();
            cfg = Janela.Campo<Config>(f, "cfg");
            eng = Janela.Campo<Engine>(f, "eng");
        }

        // a primeira isca lança-se à mão (recolhe-se antes o que estiver na linha) e depois Começar;
        // mordida é a espera pelo peixe nas iscas que a app lançar
        void Comecar(string mordida = "1500")
        {
            foreach (int vk in new[] { cfg.TeclaPuxar, cfg.TeclaLancar }) { keybd_event((byte)vk, 0, 0, 0); keybd_event((byte)vk, 0, 2, 0); }
            Environment.SetEnvironmentVariable("PESCA_MORDIDA_MS", mordida);
            Janela.Campo<BotaoEscuro>(f, "bArrancar").PerformClick();
            Assert.True(Janela.Esperar(() => eng.Fase == "A espera do minijogo" || eng.St.Ciclos > 0, 5000), eng.Fase);
        }

        void F9() { Janela.Chamar(f, "TeclaArrancar"); }
        void F10() { Janela.Chamar(f, "TeclaParar"); }
        string Texto(string campo) { return Janela.Campo<Control>(f, campo).Text; }
        string Registo() { return File.Exists(teclas) ? File.ReadAllText(teclas) : string.Empty; }
        static string Tecla(int vk) { return string.Format("tecla 0x{0:X2} baixo", vk); }

        // as teclas pela ordem dada, cada uma depois da anterior
        static bool PorOrdem(string log, params string[] seq)
        {
            int desde = 0;
            foreach (string s in seq) { desde = log.IndexOf(s, desde, StringComparison.Ordinal); if (desde < 0) return false; desde++; }
            return true;
        }

        // responde a um diálogo modal quando ele abrir
        static void Responder<T>(Action<T> fazer) where T : Form
        {
            var t = new Timer { Interval = 50 };
            t.Tick += (s, e) =>
            {
                foreach (Form x in Application.OpenForms)
                    if (x is T && x.Visible) { t.Stop(); t.Dispose(); fazer((T)x); return; }
            };
            t.Start();
        }

        // as iscas da sessão que se levam no bolso
        void IscaNoBolso(int n)
        {
            Stock s = Janela.Campo<Stock>(f, "stock");
            s.Achar(s.Isca, (string)Janela.Chamar(f, "NomeDaIsca")).Bolso = n;
            Janela.Chamar(f, "RecalcularCanas");
        }

        [Fact]
        public void PescaPausaRetomaEParaComF10UmaEDuasVezes()
        {
            Abrir();
            // o peixe das iscas da app demora a picar: dá tempo às teclas com a linha na água
            Comecar("3000");
            Assert.True(Janela.Esperar(() => eng.St.Verdes >= 1 && eng.St.Iscas >= 1, 10000), "verdes " + eng.St.Verdes + ", fase " + eng.Fase);
            // o Pescar: estado, fase, tempo, peixes e ritmo
            Janela.Bombear(250);
            Label[] met = Janela.Campo<Label[]>(f, "valMet");
            Assert.Equal("A correr", Texto("lEstado"));
            Assert.Contains(Texto("lFase"), new[] { "Isca na água", "À espera que o peixe pique", "Peixe na linha — a puxar", "Apanhado!" });
            Assert.Equal(eng.St.Verdes.ToString(), met[1].Text);
            Assert.EndsWith("s", met[0].Text);
            Assert.EndsWith("/h", met[2].Text);

            // F10 pede o último peixe e F9 cancela-o; F9 pausa e retoma
            F10();
            Assert.True(eng.UltimoPedido);
            F9();
            Assert.True(!eng.UltimoPedido && eng.Activo);
            F9();
            Assert.False(eng.Activo);
            Janela.Bombear(250);
            Assert.Equal("Em pausa", Texto("lEstado"));
            F9();
            Assert.True(eng.Activo);

            // F10 uma vez: apanha o peixe que está na linha e pausa sem lançar
            int v = eng.St.Acertos;
            F10();
            Assert.True(Janela.Esperar(() => eng.ParadoNoUltimo, 10000), eng.Estado);
            Assert.True(eng.ARodar && eng.St.Acertos == v + 1);
            string log = Registo();
            Assert.DoesNotContain(Tecla(cfg.TeclaLancar), log.Substring(log.LastIndexOf(Tecla(cfg.TeclaPuxar))));
            // no registo do jogo: pica, a app puxa, verde, e a app lança a isca seguinte
            Assert.True(PorOrdem(log, "mordida", Tecla(cfg.TeclaPuxar), " verde", Tecla(cfg.TeclaLancar)), log);

            // F9 continua e lança; F10 duas vezes pára já, sem esperar pelo peixe
            int iscas = eng.St.Iscas;
            F9();
            Assert.True(Janela.Esperar(() => eng.St.Iscas > iscas, 3000));
            F10();
            F10();
            Assert.True(Janela.Esperar(() => !eng.ARodar, 2500));
            Assert.Equal(v + 1, eng.St.Acertos);
            Janela.Bombear(300);
            Assert.Equal("Parado", Texto("lEstado"));
        }

        [Fact]
        public void FomeDescePeloRelogioComeAbaixoDoLimiarECorrigePeloJogo()
        {
            Abrir("GerirFome=1", "FomeInicial=90", "SedeInicial=90", "LimiarFome=30", "LimiarSede=30", "Comidas=2", "Bebidas=2",
                "MinutosTique=5", "FomeQueda1=6", "FomeQueda2=7", "SedeQueda=2", "GanhoComida=60");
            // «Corrigir pelo jogo» com a sessão parada: vai para as caixas do Preparar e para a previsão
            Responder<Corrigir>(d =>
            {
                Janela.Campo<NumericUpDown>(d, "nF").Value = 40;
                Janela.Campo<NumericUpDown>(d, "nS").Value = 35;
                ((IButtonControl)d.AcceptButton).PerformClick();
            });
            Janela.Campo<BotaoEscuro>(f, "bCorrigir").PerformClick();
            Assert.Equal(40, Janela.Campo<NumericUpDown>(f, "nFomeIni").Value);
            Assert.Equal(35, Janela.Campo<NumericUpDown>(f, "nSedeIni").Value);
            // 40 -> 34 -> 27 e 35 -> 33 -> 31 -> 29, de 5 em 5 minutos
            Assert.StartsWith("40%   chega aos 30% daqui a 10 min", Texto("lPrevFome"));
            Assert.StartsWith("35%   chega aos 30% daqui a 15 min", Texto("lPrevSede"));

            // a sessão conta a partir do que se corrigiu
            Comecar();
            Assert.True(eng.St.Fome == 40 && eng.St.Sede == 35);
            // passam dez minutos no relógio da sessão: dois tiques, a fome fica abaixo dos 30 e come
            Assert.True(Janela.Esperar(() => eng.MsDesdeTique >= 0, 5000));
            eng.DeslocamentoMs = 10 * 60000;
            Assert.True(Janela.Esperar(() => eng.St.Comeu == 1, 10000), "fome " + eng.St.Fome);
            Assert.Equal(2, eng.St.Tiques);
            Assert.Equal(27 + 60, eng.St.Fome);
            Assert.Equal(31, eng.St.Sede);
            Assert.Equal(1, cfg.Comidas);
            Assert.Equal(2, cfg.Bebidas);
            Assert.Contains(Tecla(cfg.TeclaComer), Registo());
            Assert.DoesNotContain(Tecla(cfg.TeclaBeber), Registo());
            Janela.Bombear(300);
            Assert.Equal(1, Janela.Campo<NumericUpDown>(f, "nComidas").Value);
            Assert.Equal("87%", Janela.Campo<Label[]>(f, "valMet")[5].Text);
            Assert.StartsWith("87%", Texto("lPrevFome"));

            // ao parar, o que o relógio deixou fica para a próxima sessão
            F10();
            F10();
            Assert.True(Janela.Esperar(() => !eng.ARodar, 3000));
            Janela.Bombear(300);
            Assert.Equal(87, Janela.Campo<NumericUpDown>(f, "nFomeIni").Value);
            Assert.Equal(31, Janela.Campo<NumericUpDown>(f, "nSedeIni").Value);
            Assert.True(cfg.FomeInicial == 87 && cfg.SedeInicial == 31);
        }

        [Fact]
        public void SessaoAcabaNoLimiteOuSemMinijogoESaiDoJogoETestarEscreveSemEnter()
        {
            Abrir("SairNoFim=1", "LimitarLances=1", "LancesPorCana=200", "ComandoSair=quit", "PausarSemMinijogo=1",
                "LancamentosSemMinijogo=2", "SairSemMinijogo=0");
            // o limite é o mais baixo das iscas e das canas que se levam
            var a = new object[2];
            Func<int> limite = () => (int)Janela.Chamar(f, "LimiteDaSessao", a);
            IscaNoBolso(0);
            Assert.Equal(0, limite());
            Assert.StartsWith("Sem iscas nem canas", Texto("lLimite"));
            IscaNoBolso(30);
            Assert.True(limite() == 30 && (string)a[0] == "iscas");
            // uma cana a 10% que se leva (20 lances) e uma que fica no carro
            var c = new Canas();
            c.Juntar(10, true);
            c.Juntar(100, false);
            Janela.Chamar(f, "PorCanasNoEcra", c);
            Assert.True(limite() == 20 && (string)a[0] == "canas");
            Assert.StartsWith("Pára ao fim de 20 lançamentos (acabam as canas)", Texto("lLimite"));
            Janela.Chamar(f, "PorCanasNoEcra", new Canas());
            IscaNoBolso(2);

            // a isca à mão e uma da app: o limite acaba a sessão depois do segundo peixe e sai do jogo
            Comecar();
            Assert.Equal(2, eng.St.LimiteLances);
            Assert.True(Janela.Esperar(() => !eng.ARodar, 15000), eng.Fase);
            Assert.Equal("limite de 2 lancamentos atingido", eng.St.Motivo);
            Assert.Equal(2, eng.St.Lances);
            string log = Registo(), fim = log.Substring(log.LastIndexOf(Tecla(cfg.TeclaPuxar)));
            Assert.DoesNotContain(Tecla(cfg.TeclaLancar), fim);
            Assert.True(PorOrdem(fim, Tecla(0x77), Tecla('Q'), Tecla('U'), Tecla('I'), Tecla('T'), Tecla(0x0D)), fim);
            Janela.Bombear(300);
            Assert.Equal("Sessao terminada", Texto("lEstado"));
            Assert.Equal("limite de 2 lancamentos atingido", Janela.Campo<Historico>(f, "hist").Linhas[0].Motivo);

            // sem limite, e depois da isca à mão o peixe deixa de picar: acaba ao segundo lançamento
            // vazio, sem sair do jogo
            Janela.Campo<CheckBox>(f, "kLimitar").Checked = false;
            cfg.TimeoutAparecer = 2000;
            int marca = Registo().Length;
            Comecar("600000");
            Assert.True(Janela.Esperar(() => !eng.ARodar, 15000), eng.Fase);
            Assert.True(eng.St.Ciclos == 1 && eng.St.Timeouts == 2, "ciclos " + eng.St.Ciclos + ", timeouts " + eng.St.Timeouts);
            Assert.Equal("2s sem minijogo (2 lancamentos)", eng.St.Motivo);
            Assert.DoesNotContain(Tecla(cfg.TeclaConsola), Registo().Substring(marca));

            // «Testar»: a consola e o comando, sem o Enter
            marca = Registo().Length;
            Janela.Chamar(f, "TestarSaida");
            Assert.True(Janela.Esperar(() => Registo().Substring(marca).Contains("tecla 0x54 cima"), 9000));
            Janela.Bombear(300);
            string teste = Registo().Substring(marca);
            Assert.True(PorOrdem(teste, Tecla(0x77), Tecla('Q'), Tecla('U'), Tecla('I'), Tecla('T')), teste);
            Assert.DoesNotContain(Tecla(0x0D), teste);
        }

        [Fact]
        public void SessaoFicaRegistadaUmaVezEOApanhadoEntraNoStockENoDiario()
        {
            Abrir();
            Historico hist = Janela.Campo<Historico>(f, "hist");
            // uma sessão sem lançamentos não deixa linha
            Janela.Campo<BotaoEscuro>(f, "bArrancar").PerformClick();
            F10();
            F10();
            Assert.True(Janela.Esperar(() => !eng.ARodar, 3000));
            Janela.Bombear(300);
            Assert.Empty(hist.Linhas);

            Comecar();
            Assert.True(Janela.Esperar(() => eng.St.Verdes >= 1, 10000));
            F10();
            F10();
            Assert.True(Janela.Esperar(() => !eng.ARodar, 3000));
            Janela.Bombear(300);
            Historico.Linha l = Assert.Single(hist.Linhas);
            Assert.True(l.Motivo == "parado a mao" && l.Verdes == eng.St.Verdes && l.Lances == eng.St.Lances && !l.Registado);
            Assert.Contains(l.Id + ";", File.ReadAllText(Pasta.Ficheiro("pesca_sessoes.csv")));
            // uma vez por sessão
            Janela.Chamar(f, "RegistarSessao", "outra vez");
            Assert.Single(hist.Linhas);

            // a faixa fica à vista até se dizer o que se apanhou
            Assert.True(Janela.Campo<Control>(f, "cPendente").Visible);
            Assert.Contains("a app contou " + l.Verdes + " peixes", Texto("lPendente"));
            Stock s = Janela.Campo<Stock>(f, "stock");
            Stock.Item truta = s.Achar(s.Isca, "Truta");
            int antes = truta != null ? truta.Total : 0;
            // «Dizer agora»: com uma espécie, o cartão já traz o que a app contou
            Responder<Apanhado>(ap => Janela.Chamar(ap, "Guardar"));
            Janela.Campo<BotaoEscuro>(f, "bPendente").PerformClick();
            Janela.Bombear(300);
            Assert.True(l.Registado);
            Assert.False(Janela.Campo<Control>(f, "cPendente").Visible);
            Assert.Equal(antes + l.Verdes, s.Achar(s.Isca, "Truta").Total);
            Assert.Contains(";pesca;isca;Truta;" + l.Verdes + ";", File.ReadAllText(Pasta.Ficheiro("pesca_diario.csv")));

            // com os resultados lidos e todos vermelhos, o registo não conta peixes
            eng.St.Verdes = 0; eng.St.Vermelhos = eng.St.Acertos;
            typeof(MainForm).GetField("sessaoRegistada", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(f, false);
            Janela.Chamar(f, "RegistarSessao", "vermelhos", true);
            Janela.Bombear(200);
            Assert.Contains(" 0 peixes em ", Janela.Campo<System.Collections.Generic.List<string>>(f, "regTecnico").FindLast(x => x.Contains("sessao registada")));
        }

        [Fact]
        public void PainelMostraAPescaPorCimaEGuardaOSitioEOTamanho()
        {
            Abrir("Painel=1", "LimitarLances=1");
            IscaNoBolso(5);
            Janela.Campo<BotaoEscuro>(f, "bArrancar").PerformClick();
            Janela.Bombear(400);
            Painel p = Janela.Campo<Painel>(f, "painel");
            Assert.True(p.Visible && p.TopMost);
            Assert.Equal("A correr", Janela.Campo<string>(p, "estado"));
            Assert.Equal("0 peixes", Janela.Campo<string>(p, "linha2").Split(new[] { "  ·  " }, StringSplitOptions.None)[0]);
            Assert.EndsWith("faltam 5 lances", Janela.Campo<string>(p, "linha2"));

            // «Mudar sítio e tamanho»: arrasta-se o painel e depois o canto de baixo
            Janela.Campo<TabControl>(f, "tabs").SelectedTab = Janela.Campo<TabPage>(f, "tAjuda");
            Janela.Bombear(200);
            Janela.Campo<BotaoEscuro>(f, "bAjustarPainel").PerformClick();
            Assert.True(p.AAjustar);
            Rectangle ecra = Screen.PrimaryScreen.Bounds;
            // um clique sem arrastar deixa-o seguir o canto
            Arrastar(p, new Point(20, 10), Point.Empty);
            p.Canto(0);
            Assert.Equal(Screen.PrimaryScreen.WorkingArea.Left + Uf.E(16), p.Left);
            Arrastar(p, new Point(20, 10), new Point(-300, 200));
            Assert.Equal(p.Left - ecra.Left, cfg.PainelX);
            Assert.Equal(p.Top - ecra.Top, cfg.PainelY);
            int w = p.Width;
            Arrastar(p, new Point(p.Width - 3, p.Height - 3), new Point(p.Width / 2, p.Height / 2));
            Assert.True(cfg.PainelTam > 100 && p.Width > w, cfg.PainelTam + "%");
            string ini = File.ReadAllText(Pasta.Ficheiro("pesca.ini"));
            Assert.Contains("PainelX=" + cfg.PainelX, ini);
            Assert.Contains("PainelTam=" + cfg.PainelTam, ini);
            // acabar de ajustar a meio da pesca deixa-o à vista; ao parar esconde-se
            Janela.Campo<BotaoEscuro>(f, "bAjustarPainel").PerformClick();
            Janela.Bombear(300);
            Assert.True(!p.AAjustar && p.Visible);
            F10();
            F10();
            Assert.True(Janela.Esperar(() => !eng.ARodar, 3000));
            Janela.Bombear(300);
            Assert.False(p.Visible);
        }

        // o rato carrega em «em» (dentro do painel), anda «por» e larga
        static void Arrastar(Painel p, Point em, Point por)
        {
            Point a = p.PointToScreen(em);
            Cursor.Position = a;
            Janela.Chamar(p, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, em.X, em.Y, 0));
            Cursor.Position = new Point(a.X + por.X, a.Y + por.Y);
            Janela.Chamar(p, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, em.X + por.X, em.Y + por.Y, 0));
            Janela.Chamar(p, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, em.X + por.X, em.Y + por.Y, 0));
        }

        [Fact]
        public void RelogioAlternaAsQuedasComeSoAbaixoDoLimiarEAcabaSemComida()
        {
            var c = new Config { GerirFome = true, LimiarFome = 30, LimiarSede = 30, Comidas = 1, Bebidas = 1, GanhoComida = 60,
                GanhoBebida = 60, MsAnimacao = 0, PararSemComida = true, SairNoFim = false, MinutosTique = 5, FomeQueda1 = 6, FomeQueda2 = 7, SedeQueda = 2 };
            var e = new Engine(c);
            e.St.Fome = 43; e.St.Sede = 33;
            // o primeiro acerto só põe o relógio a andar
            e.ActualizarFome();
            Assert.Equal(0, e.St.Tiques);
            // doze minutos: dois tiques (-6 e -7), e faltam três para o seguinte
            e.DeslocamentoMs = 12 * 60000;
            e.ActualizarFome();
            Assert.True(e.St.Tiques == 2 && e.St.Fome == 30 && e.St.Sede == 29 && e.FaseQueda == 2);
            Assert.Equal(3, e.MinutosAteTique, 3);
            // a fome nos 30 não é baixa: bebe (a sede está nos 29)
            Janela.Chamar(e, "Tratar");
            Assert.True(e.St.Comeu == 0 && e.St.Bebeu == 1 && c.Bebidas == 0 && e.St.Sede == 89);
            // o tique seguinte volta a tirar 6: come, e a comida vem antes da bebida
            e.DeslocamentoMs += 3 * 60000;
            e.St.Sede = 20;
            Janela.Chamar(e, "Tratar");
            Assert.True(e.St.Fome == 24 + 60 && e.St.Comeu == 1 && c.Comidas == 0 && e.St.Bebeu == 1);
            // «Corrigir pelo jogo» com o número a mudar agora: ciclo novo, a começar nos 6
            e.Corrigir(25, 90, true);
            Assert.True(e.FaseQueda == 0 && e.MinutosAteTique == 5 && e.St.Fome == 25);
            // corrigido meia hora depois sem o número a mudar: os tiques dessa meia hora já estão
            // no que se escreveu, e o ciclo segue no mesmo passo
            e.DeslocamentoMs += 32 * 60000;
            e.Corrigir(25, 90, false);
            e.ActualizarFome();
            Assert.True(e.St.Fome == 25 && e.St.Sede == 90 && e.FaseQueda == 6);
            Assert.Equal(3, e.MinutosAteTique, 3);
            // sem comida e com a fome baixa, a sessão acaba e diz porquê
            Assert.False((bool)Janela.Chamar(e, "Tratar"));
            Assert.Equal("acabou a comida e a barra esta abaixo dos 30%", e.St.Motivo);
            // a previsão do Pescar com a barra já no limiar
            Assert.StartsWith("30%   ja esta abaixo dos 30%", Fome.Linha(30, 30, true, 0, 2));
        }
    }
}
