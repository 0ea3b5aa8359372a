/*
 * Builds the settings card whose numeric boxes mirror the main controls elsewhere in the window
 * and fields of cfg, and keeps the two in step both ways. LerAjustes copies the current main
 * values into the card while aLerAjustes is set, so the card's own change events are ignored. Any
 * edit on the card runs AplicarAjustes, which writes back to the main controls and cfg, then calls
 * Fome.Usar, GuardarJ and the dependent refreshes. The rest of the file adds "?" help buttons to
 * cards, switches the "another day" record mode, queues corner notices so that only the most
 * severe pending one is shown, turns session stop reasons into player text, and runs a background
 * thread that logs when the window stops responding.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace PescaAuto
{
    public partial class MainForm
    {
        // ==================================================================
        // Ajustes: os números com que a app faz as contas
        // ==================================================================
        private Caixa MontarAjustes(int y0)
        {
            Caixa cAj = Uf.Grupo("Ajustes (para corrigir)", 0, y0, CW, 660);
            // cy is the running vertical cursor. Secao and Linha move it down by ref, so the order
            // of the calls below is the order of the rows on screen.
            int cy = CGAP;
            Label lIntro = Uf.Rot("Os números com que a app faz as contas. Os de origem são os do servidor: "
                + "só mudes se no jogo for diferente. Passa o rato por cima de cada um para saber mais.",
                16, cy, 424, Tema.Apagado, 8.5F, FontStyle.Regular);
            // The label is 52 px tall and the cursor moves 60, leaving an 8 px gap before the
            // first section.
            lIntro.Height = 52; lIntro.TextAlign = ContentAlignment.TopLeft; cAj.Controls.Add(lIntro); cy = cy + 60;

            Secao(cAj, "COMER E BEBER", ref cy);
            aGanhoC = Linha(cAj, "Cada comida repõe", "%", 1, 100, ref cy,
                "Olha no jogo quanto sobe a barra da fome quando comes uma. No servidor são 60.");
            aGanhoB = Linha(cAj, "Cada bebida repõe", "%", 1, 100, ref cy,
                "Quanto sobe a barra da sede quando bebes uma. No servidor são 60.");
            // The range 5 to 90 stops the threshold from being zero or nearly full.
            aLimiar = Linha(cAj, "Comer ou beber abaixo de", "%", 5, 90, ref cy,
                "A app come (ou bebe) quando a barra fica abaixo deste valor. Com 30 tens ~23 minutos de folga.");
            aAnim = Linha(cAj, "Comer ou beber demora", "seg.", 1, 20, ref cy,
                "Quanto tempo dura a animação de comer no jogo. A app espera isto antes de voltar a lançar.");

            // Fome desce de 6, depois 7, depois 6... (em cadeia)
            cAj.Controls.Add(Uf.Rot("A fome desce (alterna)", 16, cy + 4, 230, Tema.Texto, 9.5F, FontStyle.Regular));
            // The two alternating hunger drops share one row, so they are placed by hand instead
            // of through Linha. They get no unit label, and the cursor is moved by the same 34 px
            // as a Linha row.
            aF1 = Uf.Num(250, cy, 60, 0, 50, 6, 0, "Quanto desce a fome da primeira vez (no servidor: 6)");
            cAj.Controls.Add(Uf.Rot("e", 316, cy + 4, 16, Tema.Fraco, 9.5F));
            aF2 = Uf.Num(336, cy, 60, 0, 50, 7, 0, "E da vez seguinte (no servidor: 7). Vai alternando: 6, 7, 6, 7...");
            cAj.Controls.Add(aF1); cAj.Controls.Add(aF2);
            cy = cy + 34;
            aSede = Linha(cAj, "A sede desce", "cada vez", 0, 50, ref cy,
                "Quanto desce a sede de cada vez (no servidor: 2).");
            aMin = Linha(cAj, "De quanto em quanto", "minutos", 1, 60, ref cy,
                "De quanto em quanto tempo o jogo desce a fome e a sede (no servidor: 5 minutos).");

            // An extra 8 px of space goes before each new section title.
            cy = cy + 8;
            Secao(cAj, "CANAS E ARMADILHAS", ref cy);
            aLances = Linha(cAj, "Uma cana dá", "lances", 10, 2000, ref cy,
                "Quantas iscas se lançam com uma cana nova (no servidor: 200).");
            aCar = Linha(cAj, "Uma armadilha dá", "caranguejos", 1, 1000, ref cy,
                "Quantos caranguejos tem uma armadilha quando a recolhes (no servidor: 30).");
            aArmMin = Linha(cAj, "As armadilhas demoram", "minutos", 1, 600, ref cy,
                "Quanto tempo até haver caranguejo para apanhar (30 minutos).");

            cy = cy + 8;
            Secao(cAj, "PESCA E SAIR DO JOGO", ref cy);
            // This box is in seconds. cfg.TimeoutAparecer is divided by 1000 when it is read, so
            // for example 30000 in cfg shows as 30 here.
            aTimeout = Linha(cAj, "O peixe não apareceu em", "seg.", 10, 600, ref cy,
                "Quanto tempo a app espera pelo minijogo. Se não aparecer, lança outra vez (ou pausa, se a opção estiver ligada).");
            aPausa = Linha(cAj, "Depois de apanhar, esperar", "seg.", 0, 10, ref cy,
                "Quanto tempo a app espera entre apanhar o peixe e lançar a isca seguinte (1,5 s). "
                + "Se a isca às vezes não sai, aumenta um pouco.");
            aEspLancar = Linha(cAj, "Depois de lançar, esperar", "seg.", 0, 10, ref cy,
                "Quanto tempo a app espera depois de lançar, antes de procurar o minijogo (1,2 s).");
            // These two boxes show seconds with one decimal, while the main boxes hold
            // milliseconds. For example, 1.5 here becomes 1500 in nPausa through AplicarAjustes.
            foreach (NumericUpDown nn in new[] { aPausa, aEspLancar }) { nn.DecimalPlaces = 1; nn.Increment = 0.1M; }

            cAj.Controls.Add(Uf.Rot("Nome da janela do jogo", 16, cy + 4, 230, Tema.Texto, 9.5F, FontStyle.Regular));
            aJanela = Uf.Txt(250, cy, 150, cfg.JanelaEsperada,
                "Parte do nome da janela do jogo (FiveM). A app só carrega em teclas quando esta janela está à frente.");
            cAj.Controls.Add(aJanela); cy = cy + 34;
            cAj.Controls.Add(Uf.Rot("Tecla da consola do jogo", 16, cy + 4, 230, Tema.Texto, 9.5F, FontStyle.Regular));
            aConsola = Uf.Combo(250, cy, 150, "A tecla que abre a consola no FiveM (F8). Só é usada para sair do jogo no fim.");
            Teclas.Encher(aConsola, Teclas.Funcoes(), cfg.TeclaConsola);
            cAj.Controls.Add(aConsola); cy = cy + 34;
            cAj.Controls.Add(Uf.Rot("Comando para sair", 16, cy + 4, 230, Tema.Texto, 9.5F, FontStyle.Regular));
            aComando = Uf.Txt(250, cy, 150, cfg.ComandoSair, "O que se escreve na consola para sair do jogo (quit).");
            cAj.Controls.Add(aComando); cy = cy + 44;

            // The button's height is CGAP, the same value used as the card's top padding.
            BotaoEscuro bOrigem = Uf.Bot("Valores de origem", 16, cy, 200, CGAP, Tema.Fraco);
            bOrigem.Font = Tema.F(9F, FontStyle.Regular);
            Uf.Dicas.SetToolTip(bOrigem, "Põe todos estes números como vêm de origem (os do servidor)");
            bOrigem.Click += (a, e) => AjustesDeOrigem();
            cAj.Controls.Add(bOrigem);
            cAj.Controls.Add(Uf.Rot("Muda logo, também a pescar.", 226, cy + 8, 214, Tema.Apagado, 8.5F, FontStyle.Italic));
            cy = cy + 48;
            // The card's height follows the final cursor, so adding or removing rows above resizes
            // it without further changes.
            cAj.Height = cy;

            // ValueChanged also fires when LerAjustes or AjustesDeOrigem set values from code.
            // That is why both set aLerAjustes first, and AplicarAjustes returns early while it is
            // set.
            foreach (NumericUpDown n in new[] { aGanhoC, aGanhoB, aLimiar, aAnim, aF1, aF2, aSede, aMin,
                                                aLances, aCar, aArmMin, aTimeout, aPausa, aEspLancar })
                n.ValueChanged += (a, e) => AplicarAjustes();
            aConsola.SelectedIndexChanged += (a, e) => AplicarAjustes();
            aComando.Leave += (a, e) => AplicarAjustes();
            aJanela.Leave += (a, e) => AplicarAjustes();
            return cAj;
        }

        /// <summary>Um título pequeno de uma secção do ecrã «Ajustes».</summary>
        private static void Secao(Caixa g, string t, ref int y)
        {
            // A section title spans the card width minus 16 px on each side and moves the cursor
            // down 28 px.
            g.Controls.Add(Uf.Rot(t, 16, y, CW - 32, Tema.Azul, 9F, FontStyle.Bold));
            y = y + 28;
        }

        /// <summary>Uma linha do ecrã «Ajustes»: o nome, o número e a unidade. Com uma dica no rato.</summary>
        private NumericUpDown Linha(Caixa g, string rot, string unid, int min, int max, ref int y, string dica)
        {
            // The tooltip goes on both the label and the number box, so hovering either one
            // explains the setting.
            Label l = Uf.Rot(rot, 16, y + 4, 230, Tema.Texto, 9.5F, FontStyle.Regular);
            Uf.Dicas.SetToolTip(l, dica);
            // The number box sits a fixed distance from the card's right edge (CW - 206), and the
            // unit label follows at x 346.
            NumericUpDown n = Uf.Num(CW - 206, y, 90, min, max, min, 0, dica);
            Label u = Uf.Rot(unid, 346, y + 4, CW - 362, Tema.Fraco, 9F);
            g.Controls.Add(l); g.Controls.Add(n); g.Controls.Add(u);
            y = y + 34;
            return n;
        }
        /// <summary>
        /// Clamps the value into the box's own range before assigning it, because
        /// NumericUpDown.Value throws for values outside Minimum..Maximum. For example, with
        /// Maximum 100 a value of 120 becomes 100. A null box is skipped, which lets callers pass
        /// main controls that may not exist.
        /// </summary>
        private static void PorN(NumericUpDown n, decimal v)
        {
            if (n == null) return;
            n.Value = Math.Max(n.Minimum, Math.Min(n.Maximum, v));
        }

        /// <summary>Ajustes: mostra no ecrã próprio os valores que o pesca.ini traz na altura.</summary>
        private void LerAjustes()
        {
            // Does nothing until MontarAjustes has built the card.
            if (aGanhoC == null) return;
            // Blocks AplicarAjustes while values are copied in, so loading does not write the same
            // values straight back or save.
            aLerAjustes = true;
            try
            {
                // Each value comes from the main control when it exists, and falls back to cfg
                // otherwise.
                PorN(aGanhoC, nGanhoC != null ? nGanhoC.Value : cfg.GanhoComida);
                PorN(aGanhoB, nGanhoB != null ? nGanhoB.Value : cfg.GanhoBebida);
                PorN(aLimiar, nLimiarF != null ? nLimiarF.Value : cfg.LimiarFome);
                // Milliseconds become whole seconds. Decimal Math.Round rounds half to even, so
                // 2500 ms gives 2.5, which rounds to 2 s.
                PorN(aAnim, Math.Round((nMsAnim != null ? nMsAnim.Value : cfg.MsAnimacao) / 1000M));
                PorN(aF1, cfg.FomeQueda1); PorN(aF2, cfg.FomeQueda2);
                PorN(aSede, cfg.SedeQueda); PorN(aMin, cfg.MinutosTique);
                PorN(aLances, nLancesCana != null ? nLancesCana.Value : cfg.LancesPorCana);
                PorN(aCar, dPorArm != null ? dPorArm.Value : cfg.CaranguejosPorArmadilha);
                PorN(aArmMin, cfg.ArmadilhasMin);
                // The main timeout box already holds seconds; only the cfg fallback needs dividing
                // by 1000.
                PorN(aTimeout, nTimeoutAp != null ? nTimeoutAp.Value : cfg.TimeoutAparecer / 1000);
                PorN(aPausa, (nPausa != null ? nPausa.Value : cfg.PausaAposPuxar) / 1000M);
                PorN(aEspLancar, (nEspLancar != null ? nEspLancar.Value : cfg.EsperaAposLancar) / 1000M);
                // A text box that has focus is left alone, so a refresh does not overwrite what
                // the player is typing.
                if (!aJanela.Focused) aJanela.Text = tJanela != null ? tJanela.Text : cfg.JanelaEsperada;
                // The index is copied only if it fits aConsola, which relies on both combos
                // listing the same keys in the same order.
                if (cbConsola != null && cbConsola.SelectedIndex >= 0 && cbConsola.SelectedIndex < aConsola.Items.Count)
                    aConsola.SelectedIndex = cbConsola.SelectedIndex;
                if (!aComando.Focused) aComando.Text = tComando != null ? tComando.Text : cfg.ComandoSair;
                // The casts-per-rod box is locked while the engine runs. AplicarAjustes also skips
                // writing it in that state.
                aLances.Enabled = !eng.ARodar;
            }
            finally { aLerAjustes = false; }
        }

        /// <summary>Ajustes: aplica o que mudou logo (a pescar ou não), guardado no pesca.ini.</summary>
        private void AplicarAjustes()
        {
            // Ignores changes made during LerAjustes or AjustesDeOrigem, and any calls made before
            // the card exists.
            if (aLerAjustes || aGanhoC == null) return;
            try
            {
                PorN(nGanhoC, aGanhoC.Value); PorN(nGanhoB, aGanhoB.Value);
                PorN(nLimiarF, aLimiar.Value);
                // Seconds become milliseconds for the main box. For example, 3 becomes 3000.
                PorN(nMsAnim, aAnim.Value * 1000M);
                if (!eng.ARodar) PorN(nLancesCana, aLances.Value);
                PorN(dPorArm, aCar.Value);
                PorN(nTimeoutAp, aTimeout.Value);
                // For example, 1.5 s becomes 1500 ms. Math.Round removes any leftover fraction of
                // a millisecond.
                PorN(nPausa, Math.Round(aPausa.Value * 1000M));
                PorN(nEspLancar, Math.Round(aEspLancar.Value * 1000M));
                // Blank or whitespace-only text is ignored, so the previous window name and quit
                // command are kept.
                if (tJanela != null && aJanela.Text.Trim().Length > 0) tJanela.Text = aJanela.Text.Trim();
                if (cbConsola != null && aConsola.SelectedIndex >= 0 && aConsola.SelectedIndex < cbConsola.Items.Count)
                    cbConsola.SelectedIndex = aConsola.SelectedIndex;
                if (tComando != null && aComando.Text.Trim().Length > 0) tComando.Text = aComando.Text.Trim();
                // These values are written straight into cfg. The crab count goes both to dPorArm
                // and to cfg.
                cfg.FomeQueda1 = (int)aF1.Value; cfg.FomeQueda2 = (int)aF2.Value;
                cfg.SedeQueda = (int)aSede.Value; cfg.MinutosTique = (int)aMin.Value;
                cfg.ArmadilhasMin = (int)aArmMin.Value; cfg.CaranguejosPorArmadilha = (int)aCar.Value;
                // Fome.Usar is called only after the cfg fields above are updated, so it receives
                // the new drop and tick values.
                Fome.Usar(cfg);
                GuardarJ();
                // Each refresh has its own catch, so a failure in one still lets the others run
                // and does not reach Falhou.
                try { MostrarPrevisao(); } catch { } try { RecalcularCanas(); } catch { } try { MostrarAgua(); } catch { }
            }
            catch (Exception ex) { Falhou("ajustes", ex); }
        }

        private void AjustesDeOrigem()
        {
            if (Msg.Show(this, "Pôr todos os ajustes como vêm de origem (os do servidor)?",
                "Ajustes", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // A new Config supplies the default values that are loaded into the card.
            Config o = new Config();
            aLerAjustes = true;
            try
            {
                PorN(aGanhoC, o.GanhoComida); PorN(aGanhoB, o.GanhoBebida); PorN(aLimiar, o.LimiarFome);
                // The same rounding as LerAjustes applies here: milliseconds become whole seconds,
                // with halves rounded to even.
                PorN(aAnim, Math.Round(o.MsAnimacao / 1000M));
                PorN(aF1, o.FomeQueda1); PorN(aF2, o.FomeQueda2); PorN(aSede, o.SedeQueda); PorN(aMin, o.MinutosTique);
                PorN(aLances, o.LancesPorCana); PorN(aCar, o.CaranguejosPorArmadilha); PorN(aArmMin, o.ArmadilhasMin);
                PorN(aTimeout, o.TimeoutAparecer / 1000); PorN(aPausa, o.PausaAposPuxar / 1000M);
                PorN(aEspLancar, o.EsperaAposLancar / 1000M);
                aJanela.Text = o.JanelaEsperada;
                // The console key is matched by its displayed name. If no item matches, the
                // current selection stays.
                for (int i = 0; i < aConsola.Items.Count; i++) if (Teclas.Nome(o.TeclaConsola) == aConsola.Items[i].ToString()) aConsola.SelectedIndex = i;
                aComando.Text = o.ComandoSair;
            }
            finally { aLerAjustes = false; }
            // The values are applied once, after the guard is lifted, so the defaults give one
            // write and one save instead of one per box.
            AplicarAjustes();
            Reg("ajustes de origem", Nivel.Ok);
        }

        /// <summary>Liga ao topo direito de um cartão o botão «? O que é isto?» que o explica (Ajuda, Guia).</summary>
        private void AjudaEm(Control cartao, string id)
        {
            // Skips a missing card and any id for which Guia.Achar finds nothing.
            if (cartao == null || Guia.Achar(id) == null) return;
            BotaoEscuro b = new BotaoEscuro();
            b.Text = "?"; b.Acento = Tema.Azul; b.Font = Tema.F(9F, FontStyle.Bold);
            // The button is at least E(32) wide, or wider if the "?" text plus E(20) of padding
            // needs more room.
            int bx = Math.Max(E(32), TextRenderer.MeasureText("?", b.Font).Width + E(20));
            b.Size = new Size(bx, E(24));
            b.Location = new Point(cartao.Width - bx - E(12), E(5));
            // Keeps the button pinned to the card's right edge whenever the card is resized.
            cartao.Resize += (a, e) => { b.Left = cartao.Width - b.Width - E(12); };
            // Starts visible only if vistaJogador is set, and is added to soJog alongside the
            // other controls kept there.
            b.Visible = vistaJogador;
            Uf.Dicas.SetToolTip(b, "O que é isto e como se usa");
            b.Click += (a, e) => Guia.Mostrar(this, id);
            cartao.Controls.Add(b); b.BringToFront();
            soJog.Add(b);
            Caixa cx = cartao as Caixa;
            // Only Caixa cards get ReservaDireita set to 50.
            if (cx != null) cx.ReservaDireita = 50;
        }
        /// <summary>Liga o «? O que é isto» a cada cartão do jogador (ajuda contextual diferente por aba).</summary>
        private void PorAjudas()
        {
            AjudaEm(cControlo, "pescar.controlo");
            AjudaEm(cEstado, "pescar.estado");
            AjudaEm(cFome, "pescar.fome");
            AjudaEm(gIsca, "preparar.isca");
            // Some cards are reached through the parent of a control inside them. A null passed on
            // is dropped by AjudaEm's check.
            AjudaEm(nLevoCanas != null ? nLevoCanas.Parent : null, "preparar.canas");
            AjudaEm(nIscasSes != null ? nIscasSes.Parent : null, "preparar.iscas");
            AjudaEm(grpFome, "preparar.comer");
            AjudaEm(grpFim, "preparar.fim");
            AjudaEm(cGuardado, "peixe.guardado");
            AjudaEm(cRegistarAMao, "peixe.amao");
            AjudaEm(cContas, "peixe.contas");
            AjudaEm(cPartes, "peixe.tudo");
            AjudaEm(cIscas, "peixe.iscas");
            AjudaEm(cRegistos, "peixe.registos");
            AjudaEm(oTenho, "oficina.tenho");
            AjudaEm(oCalc, "oficina.calc");
            AjudaEm(oRender, "oficina.render");
            AjudaEm(rPeriodo != null ? rPeriodo.Parent : null, "res.quando");
            // Only the first element is checked; rVal itself must already exist here.
            AjudaEm(rVal[0] != null ? rVal[0].Parent : null, "res.numeros");
            AjudaEm(rGraf != null ? rGraf.Parent : null, "res.lucro");
            AjudaEm(rcDias, "res.dias");
            AjudaEm(rcDrop, "res.drop");
            AjudaEm(rcComprar, "res.comprar");
        }
        // ==================================================================
        // Avisos e janela curta de mexer no registo (uma só, ajustável)
        // ==================================================================
        /// <summary>Abre a janela de corrigir os registos; se algo mudou, guarda e recarrega os dados.</summary>
        private void AbrirRegistos(Evento escolhido)
        {
            // Needs both diario and op before the dialog can open.
            if (diario == null || op == null) return;
            // Copies the on-screen rods into cfg.Canas before the dialog opens. A failure here is
            // ignored and the dialog still opens.
            try { cfg.Canas = CanasDoEcra().Escrever(); } catch { }
            using (JanelaRegistos jr = new JanelaRegistos(diario, op, escolhido))
            {
                // The dialog asks through a delegate each time, so whether it may edit follows the
                // engine's state while it is open.
                jr.PodeMexer = delegate { return !eng.ARodar; };
                jr.ShowDialog(this);
                // When nothing changed, the method returns with no save or reload. The using block
                // disposes the dialog in either case.
                if (!jr.Mudou) return;
            }
            // Saving and reloading happen only after the dialog has been disposed.
            cfg.Guardar();
            RecarregarDados();
            Reg("registos corrigidos", Nivel.Ok);
        }
        // ==================================================================
        // «Esqueci-me de registar» / «Foi noutro dia...»  (por cima de tudo)
        // ==================================================================

        /// <summary>
        /// «Foi noutro dia...»: escolhe o dia (ontem, à partida) em que fica o que se registar a seguir.
        /// Se já se está a registar noutro dia, volta a hoje. Não dá enquanto a app está a pescar.
        /// </summary>
        private void OutroDia()
        {
            // The same button toggles the mode: when already recording on another day, it returns
            // to today and shows a notice.
            if (DiaRegisto.NoutroDia) { DiaRegisto.Voltar(); MostrarOutroDia(); Avisar("Voltaste a hoje", "O que registares agora fica com a data e a hora de agora.", Tipo.Ok); return; }
            // Changing the day is refused while a session runs, because that session records with
            // the current time.
            if (eng.ARodar)
            {
                Msg.Aviso(this, "Estás a pescar",
                    "Não dá para registar noutro dia enquanto a app está a pescar.",
                    "A sessão que está a correr é de agora: o que ela registar tem de ficar com a hora de agora.",
                    "Pára a sessão (F10) e volta aqui.");
                return;
            }
            DateTime quando;
            // The date picker starts at yesterday. Cancelling leaves the record day unchanged.
            if (!EscolherDia.Pedir(this, "Esqueci-me de registar",
                    "Quando aconteceu o que te esqueceste de registar? Tudo o que registares a seguir fica nesse dia.",
                    DateTime.Now.AddDays(-1), out quando)) return;
            DiaRegisto.Por(quando);
            MostrarOutroDia();
            Reg("a registar como se fosse " + DiaRegisto.Texto, Nivel.Aviso);
        }

        /// <summary>Mostra, no separador e no título, que se está a registar noutro dia.</summary>
        private void MostrarOutroDia()
        {
            // Reads the mode once, so the button, the label and the title all show the same state.
            bool noutroDia = DiaRegisto.NoutroDia;
            // «Foi noutro dia...» vira «Voltar a hoje» (amarelo) quando se está a registar num dia que não é hoje
            if (bOutroDia != null) { bOutroDia.Text = noutroDia ? "Voltar a hoje" : "Foi noutro dia..."; bOutroDia.Acento = noutroDia ? Tema.Amarelo : Tema.Fraco; bOutroDia.Invalidate(); }
            if (lOutroDia != null) { lOutroDia.Text = noutroDia
                ? "Os registos que fizeres agora (aqui e na Oficina) ficam em " + DiaRegisto.Texto + ". "
                  + "Quando acabares, carrega em «Voltar a hoje»."
                : "Esqueceste-te de registar uma venda, uma compra ou uma pesca? "
                  + "Carrega em «Foi noutro dia» e escolhe quando foi."; lOutroDia.ForeColor = noutroDia ? Tema.Amarelo : Tema.Apagado; }
            // The dev edition adds a suffix to the title, and the other-day text is added after
            // that.
            string nt = Edicao.Dev ? "Pesca Auto  -  dev" : "Pesca Auto";
            Text = noutroDia ? nt + "   ·   a registar em " + DiaRegisto.Texto : nt;
        }
        // ==================================================================
        // Notificação limpa (canto de baixo à direita)
        // ==================================================================
        public static Tipo TipoDe(Nivel n)
        {
            // Maps a log level to a notice type. Any level not listed becomes Info.
            switch (n)
            {
                case Nivel.Erro: return Tipo.Erro;
                case Nivel.Aviso: return Tipo.Aviso;
                case Nivel.Ok: return Tipo.Ok;
                default: return Tipo.Info;
            }
        }

        /// <summary>Mostra um aviso junto ao canto de baixo à direita.</summary>
        public void Avisar(string titulo, string texto, Tipo t)
        {
            // The queue is locked because Avisar can be called from threads other than the
            // window's.
            lock (trancaAvisos) filaAvisos.Enqueue(new KeyValuePair<string, KeyValuePair<string, Tipo>>(titulo, new KeyValuePair<string, Tipo>(texto, t)));
            // The notice is shown at once only on the UI thread with a created handle. Otherwise
            // it stays queued until the next MostrarAvisos call, and any error here is swallowed.
            try { if (IsHandleCreated && !InvokeRequired) MostrarAvisos(); }
            catch { }
        }

        /// <summary>Título do aviso que está à vista (vazio se não há nenhum).</summary>
        public string AvisoAVista { get { return aviso != null && aviso.Visible ? aviso.Titulo : string.Empty; } }

        /// <summary>Mostra, dos avisos em fila, o mais grave (o último, se empatarem).</summary>
        private void MostrarAvisos()
        {
            // Empties the whole queue and keeps one entry. Only a strictly lower weight is
            // skipped, so ties go to the later entry. For example, the queue Aviso, Erro, Ok, Erro
            // shows the second Erro and drops the rest.
            KeyValuePair<string, KeyValuePair<string, Tipo>>? melhor = null;
            lock (trancaAvisos)
            {
                while (filaAvisos.Count > 0)
                {
                    KeyValuePair<string, KeyValuePair<string, Tipo>> x = filaAvisos.Dequeue();
                    if (melhor.HasValue && Peso(x.Value.Value) < Peso(melhor.Value.Value.Value)) continue;
                    melhor = x;
                }
            }
            if (melhor == null) return;
            // The notice control is created once, on first use, and repositions itself on every
            // resize from then on.
            if (aviso == null)
            {
                aviso = new Notificacao();
                Controls.Add(aviso);
                Resize += delegate { PorAviso(); };
            }
            // The width is a third of the client width, kept between E(300) and E(440).
            aviso.Mostrar(melhor.Value.Key, melhor.Value.Value.Key, melhor.Value.Value.Value, Math.Min(E(440), Math.Max(E(300), ClientSize.Width / 3)));
            PorAviso();
        }

        /// <summary>Diz ao jogador que não dá para fazer «oque» enquanto a app está a pescar, e porquê.</summary>
        private void AvisoAPescar(string oque, string porque)
        {
            // A null porque falls back to the default reason. The stop key named in the message
            // comes from cfg.TeclaSair.
            Msg.Aviso(this, "Estás a pescar",
                "Não dá para " + oque + " enquanto a app está a pescar.",
                porque ?? "A sessão que está a correr está a usar as tuas iscas, canas e comida: mexer agora estragava as contas do fim.",
                "Pára a sessão (" + Teclas.Nome(cfg.TeclaSair) + ", ou o botão Parar no Pescar) e volta aqui.");
        }
        private static int Peso(Tipo t)
        {
            // Erro weighs 3 and Aviso 2. Ok and Info both weigh 1, so they tie.
            return t == Tipo.Erro ? 3 : t == Tipo.Aviso ? 2 : 1;
        }
        private void PorAviso()
        {
            if (aviso == null || !aviso.Visible) return;
            // Keeps the notice E(46) from the right edge and E(22) from the bottom, and brings it
            // above other controls.
            aviso.Location = new Point(ClientSize.Width - aviso.Width - E(46), ClientSize.Height - aviso.Height - E(22));
            aviso.BringToFront();
        }
        /// <summary>Traduz o motivo da paragem da sessão para o jogador; «t» diz se é um aviso.</summary>
        public static string FimParaJogador(string m, out Tipo t)
        {
            // The type starts as Info and changes only for the warning cases below.
            t = Tipo.Info;
            m = m ?? string.Empty;
            // The checks run in order and the first match wins. "limite de" and the food/drink
            // reasons must be prefixes, while "sem minijogo" can appear anywhere.
            if (m.StartsWith("limite de ")) return "Acabou o que levaste (as iscas ou as canas). Diz o que apanhaste quando aparecer a janela.";
            if (m.StartsWith("acabou a comida")) { t = Tipo.Aviso; return "Acabou a comida e a fome estava a ficar baixa, por isso parei. Compra mais comida e diz no Preparar quantas levas."; }
            if (m.StartsWith("acabou a bebida")) { t = Tipo.Aviso; return "Acabou a bebida e a sede estava a ficar baixa, por isso parei. Compra mais bebida e diz no Preparar quantas levas."; }
            if (m.Contains("sem minijogo")) { t = Tipo.Aviso; return "Lancei várias vezes e o minijogo não apareceu, por isso parei para não gastar iscas. Vê se a personagem está virada para a água, se a cana está na mão e se a tecla de lançar é a do jogo (Ajuda > Teclas)."; }
            // A manual stop or an empty reason gives empty text. Any other reason is passed
            // through, for example "xyz" becomes "Motivo: xyz.".
            return m == "parado a mao" || m.Length == 0 ? string.Empty : "Motivo: " + m + ".";
        }
        private void Vigiar()
        {
            // Only one watchdog thread is ever started.
            if (vigia != null) return;
            vigia = new Thread(() =>
            {
                while (true)
                {
                    // Checks about once a second.
                    Thread.Sleep(1000);
                    try
                    {
                        // The loop ends when the form is disposed, and any exception, such as
                        // BeginInvoke on a destroyed handle, also ends it.
                        if (IsDisposed) break;
                        if (!IsHandleCreated) continue;
                        long t0 = Environment.TickCount;
                        string quem = Lento.Agora;                 // o que a app dizia estar a fazer
                        // Pede à janela que corra uma acção vazia; se não a correr em 2 s, está sem responder.
                        IAsyncResult r = BeginInvoke(new Action(() => { }));
                        // A reply within 2 s counts as responsive, and nothing is logged.
                        if (r.AsyncWaitHandle.WaitOne(2000)) continue;
                        // Once the window has been stuck for 2 s, the thread waits up to another
                        // 60 s for it to catch up before logging.
                        r.AsyncWaitHandle.WaitOne(60000);          // espera que volte a responder (até 1 minuto)
                        // The elapsed time is measured from t0, so it includes the first 2 s of
                        // waiting.
                        long ms = Environment.TickCount - t0;
                        Lento.Escrever("a janela ficou sem responder " + ms + " ms"
                            + (quem.Length > 0 ? " (a " + quem + ")" : string.Empty)
                            + (Lento.Agora.Length > 0 ? " [agora: " + Lento.Agora + "]" : string.Empty)
                            + "  estado: " + WindowState);
                    }
                    catch { break; }
                }
            });
            // A background thread does not keep the process alive after the window closes.
            vigia.IsBackground = true; vigia.Name = "vigia"; vigia.Start();
        }
        private void AoRedimensionar(object a, EventArgs b) { PorAviso(); }

        private static readonly System.Globalization.CultureInfo PT = new System.Globalization.CultureInfo("pt-PT");
        /// <summary>
        /// Short day names starting with Sunday, the same order as DayOfWeek.
        /// </summary>
        private static readonly string[] DIAS = new[] { "dom", "seg", "ter", "qua", "qui", "sex", "sáb" };

        private static readonly int[] LATENCIAS = new[] { 50, 70, 90 };

        private static readonly string[] DoJogador = new[] { "Especies", "Itens", "PrecoCana", "PrecoArmadilha", "PrecoLicenca", "PrecoSegundaVia", "TaxaCana", "TaxaArmadilha", "Canas", "Comidas", "Bebidas" };
    }
}
