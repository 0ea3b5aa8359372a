/*
 * The Ajuda jobs and the dev view through the main window behind the licence: the guide and each
 * card's "?", the settings saved as they change or when the tab is left, the support text in
 * the clipboard and a new key refused by the licence's own window; the calibration
 * photographing a painted minigame bar on the test's screen; the preset file beside the
 * exe applied once per version and the board prices brought back; the dev pages filled
 * and editable.
 * Then the preset rules they rest on: which fields a package sets, the version gate, the
 * calibration only for who never calibrated, the player's own prices, and the written form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using PescaAuto;
using Xunit;

namespace PescaAuto.Testes
{
    [Collection("Pasta")]
    public class AjudaTests : IDisposable
    {
        MainForm f;

        public AjudaTests() { Janela.Limpar(); }

        public void Dispose()
        {
            Janela.Fechar(f);
            Janela.Limpar();
        }

        /// <summary>Quando um diálogo T estiver à vista (e pronto), faz o que o jogador faria.</summary>
        internal static void Quando<T>(Func<T, bool> pronto, Action<T> fazer) where T : Form
        {
            var t = new Timer { Interval = 30 };
            t.Tick += (s, e) =>
            {
                foreach (Form x in Application.OpenForms)
                    if (x is T && x.Visible && pronto((T)x)) { t.Stop(); t.Dispose(); fazer((T)x); return; }
            };
            t.Start();
        }
        internal static void Quando<T>(Action<T> fazer) where T : Form { Quando<T>(x => true, fazer); }

        /// <summary>Responde «sim» (o primeiro botão) à próxima caixa de mensagem.</summary>
        internal static void Sim() { Quando<CaixaMensagem>(m => ((IButtonControl)m.AcceptButton).PerformClick()); }

        T C<T>(string campo) { return Janela.Campo<T>(f, campo); }
        Config Cfg { get { return C<Config>("cfg"); } }

        static IEnumerable<Control> Todos(Control c)
        {
            foreach (Control x in c.Controls) { yield return x; foreach (Control y in Todos(x)) yield return y; }
        }

        BotaoEscuro Botao(TabPage t, string texto) { return Todos(t).OfType<BotaoEscuro>().First(b => b.Text == texto); }

        [Fact]
        public void AjudaGuiaCartoesEDefinicoesGuardadas()
        {
            f = Janela.Abrir();
            TabControl tabs = C<TabControl>("tabs");
            TabPage aj = C<TabPage>("tAjuda");
            tabs.SelectedTab = aj;
            Janela.Bombear(100);

            // o guia inteiro e o «?» de cada cartão, com o texto desse cartão
            int partes = 0;
            Quando<JanelaGuia>(j => { partes = Todos(j).OfType<Label>().Count(); j.Close(); });
            Janela.Chamar(C<Label>("jLeitura"), "OnClick", EventArgs.Empty);
            Assert.True(partes > Guia.Partes.Count);
            foreach (Caixa cx in aj.Controls.OfType<Caixa>())
                Assert.Contains(cx.Controls.OfType<BotaoEscuro>(), b => b.Text == "?" && b.Visible);
            string titulo = null;
            Quando<JanelaGuia>(j => { titulo = j.Text; j.Close(); });
            C<Label>("jCal").Parent.Controls.OfType<BotaoEscuro>().First(b => b.Text == "?").PerformClick();
            Assert.Equal(Guia.Achar("ajuda.ecra").Titulo, titulo);

            // o som grava logo; os números dos Ajustes passam aos controlos de cima e ao cfg
            C<CaixaEscura>("jSons").Checked = false;
            Assert.False(Config.Carregar().Sons);
            C<NumericUpDown>("aSede").Value = 3;
            C<NumericUpDown>("aLimiar").Value = 40;
            Assert.Equal(40, C<NumericUpDown>("nLimiarF").Value);
            Config g = Config.Carregar();
            Assert.Equal(3, g.SedeQueda);
            Assert.Equal(40, g.LimiarFome);

            // o ritmo e as teclas gravam-se ao sair do separador, e as teclas passam a valer
            C<ComboBox>("jRitmo").SelectedIndex = 2;
            ComboBox ja = C<ComboBox>("jArrancar");
            ja.SelectedIndex = ja.FindStringExact("F11");
            tabs.SelectedTab = C<TabPage>("tInicio");
            g = Config.Carregar();
            Assert.Equal(90, g.LatenciaMax);
            Assert.Equal(0x7A, g.TeclaArrancar);
            Assert.Equal(0x7A, C<Atalhos>("atalhos").VkArrancar);
            Assert.Contains("F11", C<BotaoEscuro>("bArrancar").Text);

            // o que mudou no Preparar está no cartão dos Ajustes ao voltar à Ajuda, e a tecla e o
            // ritmo escolhidos ficam
            C<NumericUpDown>("nGanhoC").Value = 45;
            tabs.SelectedTab = aj;
            Assert.Equal(45, C<NumericUpDown>("aGanhoC").Value);
            Assert.Equal("F11", ja.Text);
            Assert.Equal(2, C<ComboBox>("jRitmo").SelectedIndex);
        }

        [Fact]
        public void SuporteCopiadoEChaveNovaRecusadaPelaJanelaDaLicenca()
        {
            f = Janela.Abrir();
            Quando<CaixaMensagem>(m => m.Close());
            Janela.Chamar(f, "AjudaCopiarSuporte");
            string clip = Clipboard.GetText();
            Assert.Contains("licenca: " + f.Lic.Resumo(), clip);
            Assert.Contains("FALHAS (0)", clip);
            Assert.Contains("REGISTO", clip);

            // a chave vai à janela de ativação; uma chave má é recusada com a razão e a licença fica
            string razao = null;
            bool presas = false;
            Quando<Activar>(a =>
            {
                presas = C<Atalhos>("atalhos").Bloqueado();
                Janela.Campo<TextBox>(a, "tChave").Text = "abc.def";
                Quando<CaixaMensagem>(m => { razao = m.Texto; m.Close(); });
                Janela.Chamar(a, "Tentar");
                a.Close();
            });
            Janela.Chamar(f, "AjudaChaveNova");
            Assert.True(presas);
            Assert.Contains("esta chave nao e valida", razao);
            Assert.True(f.Lic.Activa);
            Assert.False(C<Atalhos>("atalhos").Bloqueado());
        }

        static Panel Pintado(int x, int y, int w, int h, Color c) { return new Panel { Bounds = new Rectangle(x, y, w, h), BackColor = c }; }

        // o rato na tela do Calibrar, num ponto da fotografia
        static void Rato(Tela t, string ev, int x, int y)
        {
            Janela.Chamar(t, ev, new MouseEventArgs(MouseButtons.Left, 1, (int)((x + 0.5) * t.Zoom), (int)((y + 0.5) * t.Zoom), 0));
        }

        [Fact]
        public void CalibrarFotografaOEcraEGuardaACaixaEAsDuasCores()
        {
            f = Janela.Abrir();
            // o «jogo» no ecrã: a barra escura com a zona cinzenta e o cursor azul
            Form jogo = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, ShowInTaskbar = false,
                Location = new Point(60, 400), ClientSize = new Size(120, 300), BackColor = Color.FromArgb(15, 80, 120) };
            jogo.Controls.Add(Pintado(40, 100, 40, 60, Color.FromArgb(110, 112, 130)));
            jogo.Controls.Add(Pintado(40, 200, 40, 12, Color.FromArgb(24, 140, 252)));
            jogo.Controls.Add(Pintado(40, 20, 40, 260, Color.FromArgb(26, 30, 38)));
            try
            {
                jogo.Show();
                Janela.Bombear(300);
                C<NumericUpDown>("nAtraso").Value = 1;
                Rectangle caixa = Rectangle.Empty, desenhada = Rectangle.Empty;
                Quando<Calibrar>(c => Janela.Campo<Tela>(c, "tela").Imagem != null, c =>
                {
                    Tela t = Janela.Campo<Tela>(c, "tela");
                    // arrasta a caixa à volta da barra, depois clica no cursor e na zona
                    Rato(t, "OnMouseDown", 95, 412);
                    Rato(t, "OnMouseUp", 145, 688);
                    caixa = c.Regiao; desenhada = t.Caixa;
                    Rato(t, "OnMouseDown", 120, 606);
                    Rato(t, "OnMouseDown", 120, 530);
                    Janela.Campo<BotaoEscuro>(c, "bOk").PerformClick();
                });
                Janela.Chamar(f, "CalibrarAgora");

                Config g = Config.Carregar();
                Assert.Equal(desenhada.Size, caixa.Size);
                Assert.True(caixa.Left <= 100 && caixa.Right >= 140 && caixa.Top <= 420 && caixa.Bottom >= 680, caixa.ToString());
                Assert.Equal(new[] { caixa.X, caixa.Y, caixa.Width, caixa.Height, caixa.Top, caixa.Bottom - 1 },
                    new[] { g.CapX, g.CapY, g.CapW, g.CapH, g.BarraTopo, g.BarraFundo });
                Assert.Equal(caixa.X + caixa.Width / 2, g.ColB);
                Assert.Equal(new[] { 24, 140, 252, 24, 64, 62 }, new[] { g.CurR, g.CurG, g.CurB, g.CurTol, g.CurGR, g.CurBG });
                Assert.Equal(new[] { 80, 165, 6, 6, 30 }, new[] { g.ZonaRMin, g.ZonaRMax, g.ZonaNeutro, g.ZonaAzulMin, g.ZonaAzulMax });
                Assert.Equal(Screen.PrimaryScreen.Bounds.Width, g.CalW);
                Assert.Contains("Calibrado", C<Label>("jCal").Text);
                Assert.False(Calibrar.ACalibrar);
            }
            finally { jogo.Dispose(); }
        }

        [Fact]
        public void PredefinicoesEntramUmaVezPorVersaoEOQuadroVolta()
        {
            File.WriteAllText(Pasta.Ficheiro(Predef.FICHEIRO),
                "; do vendedor\nVersao=3\nPrecoCana=65000\nEspecies=Truta:3100|Robalo:5000|Lula:900\nSons=0\nCapX=999\n[iscas]\nMinhoca=400:1\n");
            Config c0 = new Config();
            c0.Especies = "Truta:3000|Robalo:4700:2"; c0.PrecosMeus = "Robalo";
            c0.Guardar();

            f = Janela.Abrir();
            Assert.Equal(3, Cfg.PredefVersao);
            Assert.Equal(65000, Cfg.PrecoCana);
            Assert.Equal("Truta:3100:0|Robalo:4700:2|Lula:900:0", Cfg.Especies);
            Assert.True(Cfg.Sons);
            Assert.Equal(999, Cfg.CapX);
            Stock.Item m = Stock.Carregar().Isca.First(i => i.Nome == "Minhoca");
            Assert.True(m.Preco == 400 && m.Vende);
            Assert.True(Janela.Esperar(() => C<Registo>("reg").Texto().Contains("predefinicoes aplicadas (ficheiro ao lado do exe)"), 2000));
            Janela.Fechar(f);

            // a mesma versão já não pisa o que o jogador mudou
            Config c1 = Config.Carregar(); c1.PrecoCana = 70001; c1.Guardar();
            f = Janela.Abrir();
            Assert.Equal(70001, Cfg.PrecoCana);

            // «Voltar aos preços do quadro»: os meus preços voltam aos do quadro, também no stock
            C<TabControl>("tabs").SelectedTab = C<TabPage>("tAjuda");
            Sim();
            Botao(C<TabPage>("tAjuda"), "Voltar aos preços do quadro").PerformClick();
            Assert.Equal("Truta:3100:0|Robalo:5000:2|Lula:900:0", Config.Carregar().Especies);
            Assert.Equal(string.Empty, Cfg.PrecosMeus);
            Assert.Equal(5000, Stock.Carregar().Peixe.First(i => i.Nome == "Robalo").Preco);
        }

        [Fact]
        public void VistaDevTemAsPaginasCheiasEEditaveis()
        {
            File.WriteAllText(Pasta.Ficheiro("pesca_sessoes.csv"),
                "quando;id;isca;lances;minutos;verdes;disparos;motivo;custoiscas;custocana;bruto;emiscas;apanhados;registado\n"
                + "2026-01-02 10:00:00;20260102100000;Minhoca;40;60;30;32;limite de lances;14000;14000;150000;0;30;1\n");
            f = Janela.Abrir();
            Janela.Chamar(f, "AplicarVista", false);
            TabControl tabs = C<TabControl>("tabs");
            foreach (string p in new[] { "tStats", "tBal", "tStk", "tHis", "tDef", "tAdv" })
                Assert.Contains(C<TabPage>(p), tabs.TabPages.Cast<TabPage>());
            Assert.Empty(C<List<string>>("falhas"));

            // Estatísticas: os números do motor
            Stats st = C<Engine>("eng").St;
            st.Acertos = 5; st.Verdes = 4; st.Vermelhos = 1; st.Iscas = 6;
            tabs.SelectedTab = C<TabPage>("tStats");
            Assert.True(Janela.Esperar(() => Janela.Campo<Label>(C<Mosaico>("mPeixes"), "lblV").Text == "4", 2000));
            Assert.StartsWith("80", Janela.Campo<Label>(C<Mosaico>("mTaxa"), "lblV").Text);

            // Balanço: as linhas do quadro, e o que se escreve faz as contas
            TextBox[] bNome = C<TextBox[]>("bNome");
            Assert.Equal(Catalogo.Nomes(Cfg.Especies)[0], bNome[0].Text);
            C<NumericUpDown[]>("bQtd")[0].Value = 2;
            Assert.Equal(Janela.Chamar(typeof(MainForm), "Mil", 2L * Catalogo.PrecoDe(Cfg, bNome[0].Text)), C<Label>("lBruto").Text);

            // Stock: o peixe guardado, e corrigir uma linha grava
            Stock s = Stock.Carregar();
            Assert.Equal(s.Peixe[0].Nome, C<TextBox[]>("sNome")[0].Text);
            Assert.True(C<TextBox[]>("sNome")[0].ReadOnly);
            C<NumericUpDown[]>("sQtd")[0].Value = 3;
            Assert.Equal(3, Stock.Carregar().Peixe[0].Total);

            // Histórico: a sessão do ficheiro
            ListBox his = C<ListBox>("lstHis");
            Assert.Equal(2, his.Items.Count);
            Assert.Contains("minhoca", his.Items[1].ToString());
            Assert.Contains("1 sessao", C<Label>("lResumoHis").Text);

            // Definições e Avançado mostram o cfg e o «Guardar» grava o que se mudou
            Assert.Equal(Cfg.Margem, C<NumericUpDown>("nMargem").Value);
            Assert.Equal(Cfg.CapX, C<NumericUpDown>("gCapX").Value);
            C<NumericUpDown>("nMargem").Value = 7;
            C<NumericUpDown>("gCapX").Value = 321;
            Janela.Chamar(f, "Guardar", true);
            Config g = Config.Carregar();
            Assert.Equal(7, g.Margem);
            Assert.Equal(321, g.CapX);
        }

        // ---------------- as regras das predefinições ----------------

        [Fact]
        public void AplicarSoOsCamposUmaVezPorVersaoSemPisarOsMeus()
        {
            Predef.Pacote k = Predef.LerTexto("\uFEFFVersao=2\r\nPrecoCana=5\r\nSons=0\r\nEspecies=Truta:9|Lula:1\r\nCapX=7\r\n[iscas]\r\nMinhoca=400:1\r\nNova=50\r\n");
            Config c = new Config();
            c.Especies = "Robalo:4:1|Truta:3:2"; c.PrecosMeus = "Truta|Minhoca";
            Stock s = new Stock();
            s.Isca.Add(new Stock.Item("Minhoca", 5, 0, 350, false));
            string r;
            Assert.True(Predef.Aplicar(c, s, k, false, out r));
            Assert.Equal(5, c.PrecoCana);
            Assert.True(c.Sons);
            Assert.Equal("Truta:3:2|Lula:1:0|Robalo:4:1", c.Especies);
            Assert.Equal("Truta:9|Lula:1", c.EspeciesQuadro);
            Assert.Equal(7, c.CapX);
            Assert.Equal(2, c.PredefVersao);
            Stock.Item m = s.Achar(s.Isca, "Minhoca"), n = s.Achar(s.Isca, "Nova");
            Assert.True(m.Preco == 350 && m.Vende && m.Qtd == 5);
            Assert.True(n.Preco == 50 && !n.Vende);
            Assert.Equal("2 definicoes, 1 de calibracao, 2 iscas", r);

            // a mesma versão não volta a entrar; forçada entra, mas a calibração de quem já calibrou fica
            c.PrecoCana = 6;
            Assert.False(Predef.Aplicar(c, s, k, false, out r));
            Assert.Equal(6, c.PrecoCana);
            c.CalW = 1920; c.CapX = 11;
            Assert.True(Predef.Aplicar(c, null, k, true, out r));
            Assert.Equal(11, c.CapX);
            Assert.Equal(5, c.PrecoCana);
            Assert.Contains("(a tua calibracao ficou como estava)", r);
            Assert.False(Predef.Aplicar(c, s, null, true, out r));
            Assert.Null(Predef.LerTexto("Versao=0\nPrecoCana=5"));
        }

        [Fact]
        public void EscreverDaOQueLerTextoLeEOQuadroVoltaSemQuadroGuardado()
        {
            Config c = new Config();
            c.Especies = "Truta:3:8|Robalo:4:1"; c.CapX = 77;
            Stock s = new Stock();
            s.Isca.Add(new Stock.Item("Minhoca", 1, 0, 350, true));
            Predef.Pacote k = Predef.LerTexto(Predef.Escrever(c, s, 4, true));
            Assert.Equal(4, k.Versao);
            foreach (string n in Predef.Campos)
                if (n != "Especies" && c.Valor(n) != null) Assert.Equal(c.Valor(n), k.Valores[n]);
            Assert.Equal("Truta:3:0|Robalo:4:0", k.Valores["Especies"]);
            Assert.Equal("77", k.Valores["CapX"]);
            Assert.True(k.Iscas.Single().Preco == 350 && k.Iscas.Single().Vende);
            Assert.False(Predef.LerTexto(Predef.Escrever(c, null, 4, false)).Valores.ContainsKey("CapX"));

            // sem quadro guardado, volta-se às espécies de origem; os itens só com quadro deles
            c.PrecosMeus = "Truta"; c.Itens = "Motor:9";
            Stock.Item t = new Stock.Item("Truta", 1, 3);
            s.Peixe.Add(t);
            Predef.VoltarAoQuadro(c, s);
            Assert.Equal(string.Empty, c.PrecosMeus);
            Assert.Equal(Catalogo.PrecoDe(new Config(), "Truta"), t.Preco);
            Assert.StartsWith("Truta:" + t.Preco + ":8|Robalo:" + Catalogo.PrecoDe(new Config(), "Robalo") + ":1|", c.Especies);
            Assert.Equal("Motor:9", c.Itens);
        }
    }
}
