/*
 * Builds the Inicio tab (the player's "Pescar") and the developer Estatisticas tab. Inicio holds
 * the start and stop buttons, the engine state with its float and eight metric slots, the hunger
 * and thirst bars with their forecast, the log list, the pending-catch banner and a three-step
 * guide for new players. TickInterno fills these controls; this file only creates them, records
 * their player layout (SoDev, Pos, TxtJ) and wires their buttons. DisporInicio stacks the cards
 * according to what is showing (banner, guide, hunger), and DisporStats centres the statistics
 * tiles, which AtualizarStats fills while that tab is open.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace PescaAuto
{
    public partial class MainForm
    {
        // O guia do Pescar: escondido à mão (só até fechar a app) e se está à vista agora.
        bool pescarGuiaFechada;
        bool pescarGuiaAVista;

        /// <summary>
        /// Builds the controls in base coordinates; the card tops are set by DisporInicio, so the
        /// Y given here only matters before the first layout.
        /// </summary>
        TabPage PagInicio()
        {
            TabPage t = new TabPage("Inicio");
            t.BackColor = Tema.Painel;
            t.AutoScroll = true;

            // A sessão por registar fica em cima de tudo.
            MontarPendente(t);

            // ===================== guia dos primeiros passos (só jogador) =====================
            cGuia = Uf.Grupo("Antes de tudo", 0, 12, CW + CGAP + CW, 126);
            string[] passos =
            {
                "Calibra a barra do minijogo, com o jogo aberto onde pescas.",
                "No Preparar, escolhe a isca e diz o que levas: iscas, canas e comida.",
                "No jogo, lança a primeira isca à mão e carrega em «Começar a pescar»."
            };
            for (int i = 0; i < 3; i++)
            {
                int x = 16 + i * 306;
                guiaFeito[i] = Uf.Rot((i + 1).ToString(), x, 36, 28, Tema.Amarelo, 12f, FontStyle.Bold);
                guiaFeito[i].TextAlign = ContentAlignment.MiddleCenter;
                Label lp = Uf.Rot(passos[i], x + 32, 34, 266, Tema.Texto, 9f, FontStyle.Regular);
                lp.Height = 42;
                lp.TextAlign = ContentAlignment.TopLeft;
                cGuia.Controls.Add(guiaFeito[i]);
                cGuia.Controls.Add(lp);
            }
            bGuiaCal = Uf.Bot("Calibrar agora", 48, 82, 200, 30, Tema.Azul);
            bGuiaCal.Click += (s, e) => { CalibrarAgora(); MostrarGuia(); };
            bGuiaPrep = Uf.Bot("Ir ao Preparar", 354, 82, 200, 30, Tema.Azul);
            bGuiaPrep.Click += (s, e) => { tabs.SelectedTab = tSes; };
            bGuiaFechar = Uf.Bot("Já sei, esconder", 782, 82, 146, 30, Tema.Fraco);
            Uf.Dicas.SetToolTip(bGuiaFechar, "Esconde estes passos. O guia inteiro está na Ajuda.");
            bGuiaFechar.Click += (s, e) => { pescarGuiaFechada = true; MostrarGuia(); };
            cGuia.Controls.Add(bGuiaCal);
            cGuia.Controls.Add(bGuiaPrep);
            cGuia.Controls.Add(bGuiaFechar);
            // Só aparece quando MostrarGuia o decide, na vista do jogador.
            cGuia.Visible = false;

            // ===================== começar e parar =====================
            cControlo = Uf.Grupo("Controlo", 0, 12, CW, 178);
            bArrancar = Uf.Bot("Arrancar", 16, 36, 280, 44, Tema.Verde);
            bArrancar.Cheio = true;
            bArrancar.Font = Tema.F(10.5f, FontStyle.Bold);
            bArrancar.Click += (s, e) => Arrancar();
            bRepetir = Uf.Bot("Como da última vez", 304, 36, 136, 44, Tema.Azul);
            bRepetir.Font = Tema.F(9f);
            Uf.Dicas.SetToolTip(bRepetir, "A mesma isca, as mesmas iscas no bolso e a mesma comida da sessão anterior, e começa logo");
            bRepetir.Click += (s, e) => RepetirUltima();
            bPausar = Uf.Bot("Pausar", 16, 88, 208, 34, Tema.Amarelo);
            bPausar.Click += (s, e) => eng.Pausar();
            bParar = Uf.Bot("Parar", 232, 88, 208, 34, Tema.Vermelho);
            // Uma vez acaba o peixe da linha; outra vez (ou em pausa) pára já, como o F10.
            bParar.Click += (s, e) => TeclaParar();
            lDicaParar = Uf.Rot(string.Empty, 16, 130, 424, Tema.Apagado, 8.5f, FontStyle.Regular);
            lDicaParar.Height = 38;
            lDicaParar.TextAlign = ContentAlignment.TopLeft;
            cControlo.Controls.Add(bArrancar);
            cControlo.Controls.Add(bRepetir);
            cControlo.Controls.Add(bPausar);
            cControlo.Controls.Add(bParar);
            cControlo.Controls.Add(lDicaParar);
            TxtJ(cControlo, "Começar e parar");

            // ===================== estado =====================
            cEstado = Uf.Grupo("Estado", 0, 202, CW, 226);
            pEstado = new Boia();
            pEstado.Bounds = new Rectangle(16, 38, 52, 52);
            capEstado = Uf.Rot("Estado", 80, 36, 64, Tema.Fraco, 8.5f, FontStyle.Regular);
            lEstado = Uf.Rot("-", 146, 33, 294, Tema.Fraco, 11f, FontStyle.Bold);
            capFase = Uf.Rot("Fase", 80, 66, 64, Tema.Fraco, 8.5f, FontStyle.Regular);
            lFase = Uf.Rot("-", 146, 64, 294, Tema.Texto, 10f, FontStyle.Regular);
            TxtJ(capEstado, "Agora");
            TxtJ(capFase, "A fazer");
            cEstado.Controls.Add(pEstado);
            cEstado.Controls.Add(capEstado);
            cEstado.Controls.Add(lEstado);
            cEstado.Controls.Add(capFase);
            cEstado.Controls.Add(lFase);

            // Oito lugares: 0 Tempo, 1 Peixes, 2 Por hora, 3 Espera, 4 ms/frame, 5 Fome, 6 Sede,
            // 7 Acaba às. No dev ficam em 4 colunas; o jogador vê 0, 1, 2, 5, 6 e 7 em 3 colunas.
            string[] caps = { "Tempo", "Peixes", "Por hora", "Espera", "ms/frame", "Fome", "Sede", "Acaba às" };
            string[] dicas =
            {
                "Há quanto tempo estás a pescar (as pausas não contam)",
                "Quantos peixes apanhaste nesta sessão",
                "O ritmo desta sessão, em peixes por hora",
                "Quanto demorou o peixe a picar depois do último lançamento",
                "Quanto demora a ler o ecrã, em média por imagem",
                "A fome que a app calcula que tens agora",
                "A sede que a app calcula que tens agora",
                "A que horas acaba o que levaste (iscas, canas ou comida, o que acabar primeiro)"
            };
            int[] ordemJog = { 0, 1, 2, -1, -1, 3, 4, 5 };
            for (int i = 0; i < 8; i++)
            {
                int x = 16 + (i % 4) * 106;
                int y = 104 + (i / 4) * 58;
                capMet[i] = Uf.Rot(caps[i], x, y, 104, Tema.Fraco, 8.5f, FontStyle.Regular);
                valMet[i] = Uf.Rot("-", x, y + 20, 104, Tema.Texto, 12f, FontStyle.Bold);
                Uf.Dicas.SetToolTip(capMet[i], dicas[i]);
                Uf.Dicas.SetToolTip(valMet[i], dicas[i]);
                cEstado.Controls.Add(capMet[i]);
                cEstado.Controls.Add(valMet[i]);
                int k = ordemJog[i];
                if (k < 0)
                {
                    SoDev(capMet[i]);
                    SoDev(valMet[i]);
                    continue;
                }
                int xj = 16 + (k % 3) * 142;
                int yj = 104 + (k / 3) * 58;
                Pos(capMet[i], xj, yj);
                Pos(valMet[i], xj, yj + 20);
            }
            // "Acaba às" só se calcula na vista do jogador.
            capMet[7].Visible = valMet[7].Visible = false;
            soJog.Add(capMet[7]);
            soJog.Add(valMet[7]);
            TxtJ(cEstado, "Como está a correr");

            // ===================== fome e sede =====================
            cFome = Uf.Grupo("Fome e sede", 0, 440, CW, 186);
            capPrevFome = Uf.Rot("Fome", 16, 36, 60, Tema.Texto, 9.5f, FontStyle.Bold);
            bFome = new Barra();
            bFome.Bounds = new Rectangle(80, 44, 360, 12);
            lPrevFome = Uf.Rot("-", 80, 60, 360, Tema.Fraco, 8.5f, FontStyle.Regular);
            capPrevSede = Uf.Rot("Sede", 16, 88, 60, Tema.Texto, 9.5f, FontStyle.Bold);
            bSede = new Barra();
            bSede.Bounds = new Rectangle(80, 96, 360, 12);
            lPrevSede = Uf.Rot("-", 80, 112, 360, Tema.Fraco, 8.5f, FontStyle.Regular);
            lPrevNota = Uf.Rot("Conta a partir do que escreveste. Não bate certo com o jogo? Corrige.",
                16, 138, 256, Tema.Apagado, 8.5f, FontStyle.Italic);
            lPrevNota.Height = 44;
            lPrevNota.TextAlign = ContentAlignment.TopLeft;
            bCorrigir = Uf.Bot("Corrigir pelo jogo", 280, 142, 160, 32, Tema.Azul);
            Uf.Dicas.SetToolTip(bCorrigir, "Escreve a fome e a sede que o jogo mostra agora. Dá para fazer a meio da pesca.");
            bCorrigir.Click += (s, e) => PescarCorrigir();
            cFome.Controls.Add(capPrevFome);
            cFome.Controls.Add(bFome);
            cFome.Controls.Add(lPrevFome);
            cFome.Controls.Add(capPrevSede);
            cFome.Controls.Add(bSede);
            cFome.Controls.Add(lPrevSede);
            cFome.Controls.Add(lPrevNota);
            cFome.Controls.Add(bCorrigir);

            // ===================== registo =====================
            cRegisto = Uf.Grupo("Registo", 0, 12, CW, 614);
            kSeguir = Uf.Chk("Seguir o fim", 16, 34, 120, true, "Mostra sempre a linha mais recente");
            kSeguir.CheckedChanged += (s, e) => { reg.Seguir = kSeguir.Checked; if (reg.Seguir) reg.AoFim(); };
            kInverter = Uf.Chk("Recentes em cima", 140, 34, 150, false, "Põe a linha mais recente no topo da lista");
            kInverter.CheckedChanged += (s, e) => reg.Inverter(kInverter.Checked);
            bLimpar = Uf.Bot("Limpar", 296, 34, 70, 26, Tema.Fraco);
            Uf.Dicas.SetToolTip(bLimpar, "Apaga a lista do ecrã");
            bLimpar.Click += (s, e) => reg.Esvaziar();
            bAbrir = Uf.Bot("Abrir", 372, 34, 68, 26, Tema.Fraco);
            Uf.Dicas.SetToolTip(bAbrir, "Abre o registo num ficheiro de texto (o do motor, se estiver ligado nas Definicoes)");
            bAbrir.Click += (s, e) => PescarAbrirRegisto();
            reg = new Registo();
            // A hora tem sempre 8 caracteres (HH:mm:ss): o texto fica alinhado.
            reg.CarHora = 8;
            reg.Bounds = new Rectangle(12, 68, CW - 24, 534);
            cRegisto.Controls.Add(kSeguir);
            cRegisto.Controls.Add(kInverter);
            cRegisto.Controls.Add(bLimpar);
            cRegisto.Controls.Add(bAbrir);
            cRegisto.Controls.Add(reg);
            SoDev(bAbrir);
            Pos(bLimpar, 372, 34);
            TxtJ(cRegisto, "O que se está a passar");

            t.Controls.Add(cGuia);
            t.Controls.Add(cControlo);
            t.Controls.Add(cEstado);
            t.Controls.Add(cFome);
            t.Controls.Add(cRegisto);

            // PorAjudas só chega aos outros três cartões.
            AjudaEm(cRegisto, "pescar.registo");
            AjudaEm(cGuia, "inicio");

            // Os passos do guia mudam noutros separadores: revêem-se ao voltar aqui.
            tabs.SelectedIndexChanged += (s, e) =>
            {
                try { if (tInicio != null && tabs.SelectedTab == tInicio) MostrarGuia(); }
                catch { }
            };
            return t;
        }

        /// <summary>
        /// Developer page: eight tiles, the chosen series as a line, the press margins as bars and
        /// the detail text. All values come from AtualizarStats on the tick.
        /// </summary>
        TabPage PagStats()
        {
            TabPage t = new TabPage("Estatisticas");
            t.BackColor = Tema.Painel;
            t.AutoScroll = true;

            // Duas linhas de quatro; o X de cada um é do DisporStats.
            mPeixes = new Mosaico("Peixes", 0, 12, 224, 104, Tema.Verde);
            mTaxa = new Mosaico("Sucesso", 0, 12, 224, 104, Tema.Verde);
            mHora = new Mosaico("Por hora", 0, 12, 224, 104, Tema.Azul);
            mTempo = new Mosaico("Tempo a pescar", 0, 12, 224, 104, Tema.Texto);
            mLances = new Mosaico("Iscas lancadas", 0, 128, 224, 104, Tema.Texto);
            mEspera = new Mosaico("Espera (mediana)", 0, 128, 224, 104, Tema.Amarelo);
            mReaccao = new Mosaico("Reaccao (mediana)", 0, 128, 224, 104, Tema.Azul);
            mFolga = new Mosaico("Folga minima", 0, 128, 224, 104, Tema.Serie);

            Caixa cSerie = Uf.Grupo("Ao longo da sessao", 0, 244, CW, 254);
            cbSerie = Uf.Combo(270, 30, 176, "O que o grafico mostra");
            // A ordem é a do AtualizarStats: 0 reacção, 1 espera, 2 velocidade, 3 ms/frame.
            cbSerie.Items.Add("Reaccao (ms)");
            cbSerie.Items.Add("Espera (s)");
            cbSerie.Items.Add("Velocidade (px/ms)");
            cbSerie.Items.Add("Leitura (ms/frame)");
            cbSerie.SelectedIndex = 0;
            gLinha = new GraficoLinha();
            gLinha.Bounds = new Rectangle(12, 66, CW - 24, 176);
            cSerie.Controls.Add(cbSerie);
            cSerie.Controls.Add(gLinha);

            Caixa cMargem = Uf.Grupo("Margem no disparo", 0, 244, CW, 254);
            gMargem = new GraficoBarras();
            gMargem.Bounds = new Rectangle(12, 40, CW - 24, 202);
            cMargem.Controls.Add(gMargem);

            cDetalhe = Uf.Grupo("Detalhe", 0, 510, CW + CGAP + CW, 150);
            lDetalhe = Uf.Rot(string.Empty, 16, 34, CW + CGAP + CW - 32, Tema.Texto, 9f, FontStyle.Regular);
            lDetalhe.Font = Tema.M(9f);
            lDetalhe.Height = 104;
            lDetalhe.TextAlign = ContentAlignment.TopLeft;
            cDetalhe.Controls.Add(lDetalhe);

            bLimparSt = Uf.Bot("Limpar estatisticas", 0, 672, 220, 32, Tema.Fraco);
            Uf.Dicas.SetToolTip(bLimparSt, "Recomeca as contas do zero (so com o motor parado)");
            bLimparSt.Click += (s, e) => PescarLimparStats();

            foreach (Control c in new Control[] { mPeixes, mTaxa, mHora, mTempo, mLances, mEspera, mReaccao, mFolga,
                cSerie, cMargem, cDetalhe, bLimparSt })
                t.Controls.Add(c);
            return t;
        }

        /// <summary>
        /// Stacks the Inicio cards from the top: the pending banner and the guide across both
        /// columns when they show, then the controls, state and (with GerirFome) hunger cards on
        /// the left. The log takes the right column down to the page bottom or the left column's
        /// end, whichever is lower.
        /// </summary>
        void DisporInicio()
        {
            if (tInicio == null || cRegisto == null || cPendente == null) return;
            int larg = CW + CGAP + CW;
            int y = 12;
            bool pend = PendenteVisivel;
            cPendente.Visible = pend;
            if (pend)
            {
                Base(cPendente, new Rectangle(0, y, larg, 70));
                y += 70 + 12;
            }
            cGuia.Visible = pescarGuiaAVista;
            if (pescarGuiaAVista)
            {
                int hg = PescarAlt(cGuia);
                Base(cGuia, new Rectangle(0, y, larg, hg));
                y += hg + 12;
            }
            int topo = y;
            foreach (Caixa c in new Caixa[] { cControlo, cEstado, cFome })
            {
                if (c == cFome)
                {
                    cFome.Visible = cfg.GerirFome;
                    if (!cfg.GerirFome) continue;
                }
                int h = PescarAlt(c);
                Base(c, new Rectangle(0, y, CW, h));
                y += h + 12;
            }
            // O registo desce até ao fundo da página, mas nunca acaba antes da coluna da esquerda.
            int fundo = Math.Max(y - 12, (int)(tInicio.ClientSize.Height / Tema.Esc) - 12);
            int hr = Math.Max(260, fundo - topo);
            Base(cRegisto, new Rectangle(0, topo, CW, hr));
            Base(reg, new Rectangle(12, 68, CW - 24, hr - 80));
            Centrar(tInicio, new List<Control> { cPendente, cGuia, cControlo, cEstado, cFome },
                new List<Control> { cRegisto }, CW, CW);
        }

        /// <summary>
        /// Centres the two columns; the second tile of each column pair sits 232 to the right of
        /// the first.
        /// </summary>
        void DisporStats()
        {
            if (tStats == null || bLimparSt == null) return;
            Control cSerie = gLinha.Parent, cMargem = gMargem.Parent;
            Centrar(tStats, new List<Control> { mPeixes, mLances, cSerie, cDetalhe, bLimparSt },
                new List<Control> { mHora, mReaccao, cMargem }, CW, CW);
            mTaxa.Left = mPeixes.Left + E(232);
            mEspera.Left = mLances.Left + E(232);
            mTempo.Left = mHora.Left + E(232);
            mFolga.Left = mReaccao.Left + E(232);
        }

        /// <summary>
        /// Ticks the three first-time steps and shows the guide only in the player view, while a
        /// step is missing and the player has not hidden it. Re-lays out the Inicio tab.
        /// </summary>
        void MostrarGuia()
        {
            if (cGuia == null) return;
            bool[] feito = PescarPassos();
            for (int i = 0; i < 3; i++)
            {
                string tx = feito[i] ? "✓" : (i + 1).ToString();
                if (guiaFeito[i].Text != tx) guiaFeito[i].Text = tx;
                guiaFeito[i].ForeColor = feito[i] ? Tema.Verde : Tema.Amarelo;
            }
            pescarGuiaAVista = vistaJogador && !pescarGuiaFechada && !(feito[0] && feito[1] && feito[2]);
            DisporInicio();
        }

        // Calibrou (CalW), tem iscas no bolso, e já pescou (ou está a pescar).
        bool[] PescarPassos()
        {
            return new bool[]
            {
                cfg.CalW > 0,
                IscasNoBolso() > 0,
                eng.ARodar || hist.Linhas.Count > 0
            };
        }

        // A altura de base de um cartão (a do jogador, depois de AplicarVistaJa).
        int PescarAlt(Control c)
        {
            Rectangle r;
            if (baseB.TryGetValue(c, out r)) return r.Height;
            return (int)Math.Round(c.Height / Tema.Esc);
        }

        /// <summary>
        /// «Corrigir pelo jogo»: the player types what the game shows and the engine counts from
        /// there. Before a session the same values go into Preparar's starting boxes, so the
        /// session start keeps them.
        /// </summary>
        void PescarCorrigir()
        {
            Stats st = eng.St;
            double f, s;
            bool reiniciar;
            if (!Corrigir.Pedir(this, st.Fome, st.Sede, out f, out s, out reiniciar)) return;
            eng.Corrigir(f, s, reiniciar);
            if (!eng.ARodar)
            {
                if (nFomeIni != null) nFomeIni.Value = Math.Min(nFomeIni.Maximum, Math.Max(nFomeIni.Minimum, (decimal)f));
                if (nSedeIni != null) nSedeIni.Value = Math.Min(nSedeIni.Maximum, Math.Max(nSedeIni.Minimum, (decimal)s));
            }
            MostrarPrevisao();
        }

        /// <summary>
        /// Gives the engine fresh statistics, only while it is stopped and the last session is
        /// already recorded (the recording reads eng.St). Hunger and thirst are not statistics and
        /// carry over.
        /// </summary>
        void PescarLimparStats()
        {
            if (eng.ARodar || !sessaoRegistada)
            {
                Reg("para a sessao antes de limpar as estatisticas", Nivel.Aviso);
                return;
            }
            Stats velho = eng.St;
            Stats novo = new Stats();
            novo.Fome = velho.Fome;
            novo.Sede = velho.Sede;
            eng.St = novo;
            AtualizarStats(novo, 0);
            Reg("estatisticas limpas", Nivel.Info);
        }

        /// <summary>
        /// Opens the engine's log file when that log is on and exists (the engine writes it to
        /// pesca_log.txt in the temp folder); otherwise writes the list on screen to a text file
        /// there and opens that.
        /// </summary>
        void PescarAbrirRegisto()
        {
            string f = Path.Combine(Path.GetTempPath(), "pesca_log.txt");
            try
            {
                if (!cfg.LogFicheiro || !File.Exists(f))
                {
                    f = Path.Combine(Path.GetTempPath(), "pesca_registo.txt");
                    File.WriteAllText(f, reg.Texto(), Encoding.UTF8);
                }
                Process.Start(f);
            }
            catch (Exception ex)
            {
                Reg("nao consegui abrir " + f + ": " + ex.Message, Nivel.Erro);
            }
        }
    }
}
