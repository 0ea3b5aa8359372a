/*
 * Builds the Sessao tab of the main form and the logic behind its fields: rods, bait and the
 * session limit on the left, and hunger, thirst and end-of-session options on the right. Bait
 * counts move between the two NumericUpDowns and the stock item for the selected bait:
 * MostrarIscasSes copies stock to screen and GravarIscasSes copies screen to stock. The
 * aEscreverIscas flag keeps each of them from setting off the other. Rods live in canasLista:
 * CanasDoEcra copies it with the live casts-per-rod value, and PorCanasNoEcra stores a new list
 * back into cfg.Canas before recalculating. LimiteDaSessao then picks the lower of pocket bait and
 * rod casts, and rod edits are refused while the engine is running.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace PescaAuto
{
    // ------------------------------------------------------------------
    // O separador Sessao, em duas colunas.
    //
    //   esquerda: O que o personagem leva (isca + canas) · Sessao
    //   direita:  Fome e sede · Fim de sessao
    // ------------------------------------------------------------------
    public partial class MainForm
    {
        /// <summary>
        /// Every control goes into a form field so that the handlers and the methods below can read
        /// it later. Keyed labels are also collected in refs and handed to MarcarSessaoJogador once
        /// the layout is complete.
        /// </summary>
        TabPage PagSessao()
        {
            TabPage page = new TabPage("Sessao");
            page.BackColor = Tema.Painel;
            // Sem isto, quando a janela nao chega a altura toda o que
            // sobra sai em baixo e fica inacessivel.
            page.AutoScroll = true;
            // An indexer assignment replaces an existing entry, so each key must be unique or an
            // earlier label is silently lost.
            var refs = new Dictionary<string, Control>();

            // ===================== coluna esquerda: o que o personagem leva =====================
            Caixa escIsca = MontarEscolhaIsca();

            Caixa grpC = Uf.Grupo("Canas", 0, 212, CW, 250);
            // The rod list is rebuilt from the saved cfg.Canas text, using the configured casts
            // per rod.
            canasLista = Canas.Ler(cfg.Canas, cfg.LancesPorCana);
            lCanasTens = Uf.Rot(string.Empty, 16, 34, 424, Tema.Texto, 10f, FontStyle.Bold);
            lCanasQuais = Uf.Rot(string.Empty, 16, 58, 424, Tema.Apagado, 8.5f);
            lCanasQuais.Height = 34;
            lCanasQuais.TextAlign = ContentAlignment.TopLeft;
            grpC.Controls.Add(lCanasTens);
            grpC.Controls.Add(lCanasQuais);
            grpC.Controls.Add(refs["canasDica"] = Uf.Rot("Levo comigo", 16, 100, 130));
            // Escreve-se quantas canas tem o inventario do jogo. As outras ficam no armazem e nao contam.
            nLevoCanas = Uf.Num(150, 96, 80, 0, 100000, 0, 0,
                "Quantas canas tens no inventario do jogo. As outras ficam no armazem. As que ja estao a meio vao primeiro.");
            // MostrarCanas sets this value from code while aPorCanas is true, so only a user edit
            // reaches LevarCanas. Without the guard, every redisplay would rewrite the rod list.
            nLevoCanas.ValueChanged += (s, e) => { if (!aPorCanas) LevarCanas((int)nLevoCanas.Value); };
            grpC.Controls.Add(nLevoCanas);
            grpC.Controls.Add(Uf.Rot("canas", 240, 100, 80, Tema.Fraco, 9f));

            // Corrigir a lista das canas no proprio dia, sem ir ao Stock.
            bCanasVer = Uf.Bot("Ver e corrigir as canas", 16, 206, 220, 30, Tema.Azul);
            bCanasVer.Font = Tema.F(9f);
            Uf.Dicas.SetToolTip(bCanasVer, "A lista de todas as canas: quanto tem cada uma, se a levas e quanto custou. Podes juntar ou tirar canas.");
            bCanasVer.Click += (s, e) => EditarCanas();
            grpC.Controls.Add(bCanasVer);

            grpC.Controls.Add(refs["lancesCanaRot"] = Uf.Rot("Lances/cana", 254, 210, 96, Tema.Fraco, 9f));
            // CanasDoEcra reads this value as the casts per rod, so any change here is followed by
            // a full recalculation.
            nLancesCana = Uf.Num(352, 206, 88, 10, 2000, cfg.LancesPorCana, 0,
                "Quantas iscas uma cana aguenta. No servidor sao 200.");
            nLancesCana.ValueChanged += (s, e) => RecalcularCanas();
            grpC.Controls.Add(nLancesCana);

            lLances = Uf.Rot("-", 16, 134, 424, Tema.Azul, 10f, FontStyle.Bold);
            grpC.Controls.Add(lLances);
            lArmazem = Uf.Rot(string.Empty, 16, 162, 424, Tema.Apagado, 8.5f, FontStyle.Italic);
            lArmazem.Height = 34;
            lArmazem.TextAlign = ContentAlignment.TopLeft;
            grpC.Controls.Add(lArmazem);

            // ===================== Iscas e limite da sessao =====================
            Caixa grpS = Uf.Grupo("Iscas e limite da sessao", 0, 474, CW, 254);
            grpS.Controls.Add(refs["iscaRot"] = Uf.Rot("Isca desta sessao", 16, 34, 170));
            cbIsca = Uf.Combo(190, 30, 150, "De onde saem as iscas gastas e o custo por lancamento");
            // This runs before nIscasSes and nIscasArm exist, so its call to MostrarIscasSes stops
            // at the null guard. The handler on the next line is attached afterwards, so the
            // initial selection triggers none of its calls.
            EncherIscas();
            // A new bait reloads the pocket and warehouse counts from stock and then recalculates
            // rods and prices. MostrarEscolhaIsca is skipped while aEscolherIsca is set.
            cbIsca.SelectedIndexChanged += (s, e) => { MostrarIscasSes(); RecalcularCanas(); MostrarPrecos(); if (!aEscolherIsca) MostrarEscolhaIsca(); };
            grpS.Controls.Add(cbIsca);

            // Duas colunas, como no Stock: o que esta no bolso e o que ficou no armazem.
            Label lBolso = Uf.Rot("NO BOLSO", 190, 64, 110, Tema.Azul, 9f, FontStyle.Bold);
            lBolso.TextAlign = ContentAlignment.MiddleCenter;
            Label lArm = Uf.Rot("NO ARMAZEM", 310, 64, 130, Tema.Fraco, 9f, FontStyle.Bold);
            lArm.TextAlign = ContentAlignment.MiddleCenter;
            grpS.Controls.Add(lBolso);
            grpS.Controls.Add(lArm);
            refs["armazemRot"] = lArm;
            refs["bolsoCab"] = lBolso;
            grpS.Controls.Add(refs["quantasRot"] = Uf.Rot("Quantas iscas", 16, 94, 170));
            nIscasSes = Uf.Num(190, 90, 110, 0, 999999, 0, 0,
                "As que levaste contigo. Sao estas que contam para o limite.");
            // Both boxes save through GravarIscasSes. When MostrarIscasSes fills them,
            // aEscreverIscas is set, so that programmatic fill is never written back.
            nIscasSes.ValueChanged += (s, e) => GravarIscasSes();
            nIscasArm = Uf.Num(310, 90, 130, 0, 999999, 0, 0,
                "As que ficaram em casa. Nao contam para o limite.");
            nIscasArm.ValueChanged += (s, e) => GravarIscasSes();
            grpS.Controls.Add(nIscasSes);
            grpS.Controls.Add(nIscasArm);
            grpS.Controls.Add(refs["iscasDica"] = Uf.Rot("Os mesmos numeros estao no separador Stock.", 16, 122, 424, Tema.Apagado, 8.5f, FontStyle.Italic));
            // When this is unchecked, LimiteDaSessao returns 0 and leaves both of its texts empty.
            kLimitar = Uf.Chk("Parar quando acabar o que levo comigo", 16, 152, 420, cfg.LimitarLances,
                "O limite e o mais baixo dos dois: as iscas do bolso ou os lances das canas que levas. Ao chegar la o motor para e o cronometro tambem.");
            kLimitar.CheckedChanged += (s, e) => RecalcularCanas();
            grpS.Controls.Add(kLimitar);
            lLimite = Uf.Rot("-", 16, 186, 424, Tema.Verde, 10f, FontStyle.Bold);
            grpS.Controls.Add(lLimite);
            lDetLimite = Uf.Rot(string.Empty, 16, 214, 424, Tema.Apagado, 8.5f);
            grpS.Controls.Add(lDetLimite);

            // ===================== coluna direita: Fome e sede =====================
            Caixa grpF = Uf.Grupo("Fome e sede", 0, 12, CW, 462);
            grpFome = grpF;
            kFome = Uf.Chk("Gerir a fome e a sede", 16, CGAP, 420, cfg.GerirFome,
                "A app conta a partir dos valores que escreves aqui: a fome desce 6 e 7 a alternar de 5 em 5 minutos, a sede desce 2. Podes acertar a meio da sessao no separador Inicio.");
            kFome.CheckedChanged += (s, e) => LigarFome();
            grpF.Controls.Add(refs["fomeDica"] = Uf.Rot("Antes de arrancar, le os dois numeros no jogo e escreve-os aqui.", 16, 58, 424, Tema.Apagado, 8.5f, FontStyle.Italic));
            grpF.Controls.Add(Uf.Rot("Fome agora (%)", 16, 86, 180));
            nFomeIni = Uf.Num(200, 82, 90, 0, 100, cfg.FomeInicial, 0, "Le no jogo antes de arrancar");
            grpF.Controls.Add(Uf.Rot("Sede agora (%)", 16, 116, 180));
            nSedeIni = Uf.Num(200, 112, 90, 0, 100, cfg.SedeInicial, 0, "Le no jogo antes de arrancar");
            grpF.Controls.Add(refs["limiarRot"] = Uf.Rot("Agir abaixo de (%)", 16, 146, 180));
            nLimiarF = Uf.Num(200, 142, 90, 5, 90, cfg.LimiarFome, 0,
                "Abaixo desta percentagem a app come ou bebe. Aos 30% ha 23 min de folga na fome.");

            // Comida e bebida em colunas: os dois numeros na mesma altura ficam lado a lado e lê-se de um fôlego.
            Label lComer = Uf.Rot("COMER", 200, 182, 90, Tema.Azul, 9f, FontStyle.Bold);
            lComer.TextAlign = ContentAlignment.MiddleCenter;
            Label lBeber = Uf.Rot("BEBER", 300, 182, 90, Tema.Azul, 9f, FontStyle.Bold);
            lBeber.TextAlign = ContentAlignment.MiddleCenter;
            grpF.Controls.Add(lComer);
            grpF.Controls.Add(lBeber);
            refs["comerCab"] = lComer;
            refs["beberCab"] = lBeber;
            grpF.Controls.Add(refs["teclaRot"] = Uf.Rot("Tecla no jogo", 16, 212, 180));
            cbComer = Uf.Combo(200, 208, 90, "Tecla que usas no jogo para comer");
            cbBeber = Uf.Combo(300, 208, 90, "Tecla que usas no jogo para beber");
            Teclas.Encher(cbComer, Teclas.Digitos(), cfg.TeclaComer);
            Teclas.Encher(cbBeber, Teclas.Digitos(), cfg.TeclaBeber);
            grpF.Controls.Add(refs["quantasComRot"] = Uf.Rot("Quantas tens contigo", 16, 244, 180));
            nComidas = Uf.Num(200, 240, 90, 0, 999, cfg.Comidas, 0, "Quantas comidas tens no inventario");
            nBebidas = Uf.Num(300, 240, 90, 0, 999, cfg.Bebidas, 0, "Quantas bebidas tens no inventario");
            // Mexer nestes numeros manualmente acerta o stock quando a sessao esta a rodar.
            nComidas.ValueChanged += (s, e) => { if (eng.ARodar && nComidas.Focused) cfg.Comidas = (int)nComidas.Value; };
            // While stopped, a change to any of these four reruns the forecast. Any exception it
            // throws is swallowed so that editing still works, and during a run no forecast is
            // made.
            foreach (NumericUpDown n in new NumericUpDown[] { nComidas, nBebidas, nFomeIni, nSedeIni })
                n.ValueChanged += (s, e) => { if (!eng.ARodar) { try { Previsao(); } catch { } } };
            nBebidas.ValueChanged += (s, e) => { if (eng.ARodar && nBebidas.Focused) cfg.Bebidas = (int)nBebidas.Value; };
            grpF.Controls.Add(refs["animRot"] = Uf.Rot("Animacao (ms)", 16, 276, 180));
            nMsAnim = Uf.Num(200, 272, 90, 1000, 20000, cfg.MsAnimacao, 0,
                "Quanto dura a animacao de comer ou beber. Sao ~5s, com folga.");
            grpF.Controls.Add(refs["animDica"] = Uf.Rot("para as duas", 300, 276, 120, Tema.Apagado, 8.5f, FontStyle.Italic));
            kPararSemComida = Uf.Chk("Terminar a sessao se acabar a comida ou a bebida", 16, 306, 420, cfg.PararSemComida);

            // O que cada comida ou bebida repoe de facto no jogo.
            grpF.Controls.Add(refs["ganhoCRot"] = Uf.Rot("Cada comida repoe", 16, 344, 150));
            nGanhoC = Uf.Num(200, 340, 70, 1, 100, cfg.GanhoComida, 0, "Quantos pontos de fome uma comida devolve. Ve no jogo: come uma e repara quanto subiu.");
            grpF.Controls.Add(refs["ganhoCPct"] = Uf.Rot("%", 278, 344, 20, Tema.Apagado, 9f));

            grpF.Controls.Add(refs["ganhoBRot"] = Uf.Rot("Cada bebida repoe", 16, 376, 150));
            nGanhoB = Uf.Num(200, 372, 70, 1, 100, cfg.GanhoBebida, 0, "Quantos pontos de sede uma bebida devolve.");
            grpF.Controls.Add(refs["ganhoBPct"] = Uf.Rot("%", 278, 376, 20, Tema.Apagado, 9f));
            lHud = Uf.Rot(string.Empty, 306, 344, 134, Tema.Apagado, 8.5f);
            grpF.Controls.Add(refs["fomeNota1"] = Uf.Rot("A fome desce 6 e 7 a alternar de 5 em 5 min; a sede desce 2. Se", 16, 408, 424, Tema.Apagado, 8.5f, FontStyle.Italic));
            grpF.Controls.Add(refs["fomeNota2"] = Uf.Rot("nao bater certo, usa \"Corrigir pelo jogo\" no Inicio.", 16, 426, 424, Tema.Apagado, 8.5f, FontStyle.Italic));

            // Mal a fome ou a sede mudam no ecra, o que estava guardado ja nao e deles e o aviso apaga.
            EventHandler fomeMudou = (s, e) =>
            {
                if (!nFomeIni.Focused && !nSedeIni.Focused) return;
                if (cfg.FomeQuando.Length > 0) { cfg.FomeQuando = string.Empty; MostrarFomeGuardada(); }
            };
            nFomeIni.ValueChanged += fomeMudou;
            nSedeIni.ValueChanged += fomeMudou;

            // Onde a fome parou quando a janela fechou.
            // Mostra-se AO LADO dos numeros, para nao passar despercebido.
            lFomeGuardada = Uf.Rot(string.Empty, 300, 80, 140, Tema.Apagado, 8.5f);
            lFomeGuardada.Height = 62;
            lFomeGuardada.TextAlign = ContentAlignment.TopLeft;
            grpF.Controls.Add(lFomeGuardada);
            // This is called once here so the label shows the stored reading as soon as the tab is
            // built.
            MostrarFomeGuardada();

            grpF.Controls.Add(nFomeIni);
            grpF.Controls.Add(nSedeIni);
            grpF.Controls.Add(nLimiarF);
            grpF.Controls.Add(cbComer);
            grpF.Controls.Add(cbBeber);
            grpF.Controls.Add(nComidas);
            grpF.Controls.Add(nBebidas);
            grpF.Controls.Add(nMsAnim);
            grpF.Controls.Add(kFome);
            grpF.Controls.Add(kPararSemComida);
            grpF.Controls.Add(nGanhoC);
            grpF.Controls.Add(nGanhoB);
            grpF.Controls.Add(lHud);

            // ===================== Fim de sessao (em baixo da Fome e sede de proposito) =====================
            Caixa grpFim = Uf.Grupo("Fim de sessao", 0, 486, CW, 222);
            // The field has the same name as the local, so this. is needed to reach it.
            this.grpFim = grpFim;
            kSairFim = Uf.Chk("Sair do jogo quando a sessao terminar", 16, CGAP, 420, cfg.SairNoFim, "Abre a consola, escreve o comando e carrega em Enter");
            grpFim.Controls.Add(refs["consolaRot"] = Uf.Rot("Tecla da consola", 16, 68, 150));
            cbConsola = Uf.Combo(180, 64, 128, "No FiveM e o F8");
            Teclas.Encher(cbConsola, Teclas.Funcoes(), cfg.TeclaConsola);
            grpFim.Controls.Add(refs["comandoRot"] = Uf.Rot("Comando", 16, 100, 150));
            tComando = Uf.Txt(180, 96, 100, cfg.ComandoSair, "O que se escreve na consola");
            grpFim.Controls.Add(refs["esperaRot"] = Uf.Rot("Espera pela consola (ms)", 16, 132, 180));
            nMsConsola = Uf.Num(290, 128, 70, 100, 5000, cfg.MsConsola);
            nMsTecla = Uf.Num(366, 128, 70, 10, 500, cfg.MsTecla, 0, "Pausa entre letras");
            kPausaSemMini = Uf.Chk("Pausar se nao houver minijogo a tempo", 16, 158, 420, cfg.PausarSemMinijogo, "Usa o timeout das Definicoes, que esta em 90s");
            kSairSemMini = Uf.Chk("...e nesse caso sair tambem do jogo", 36, 186, 400, cfg.SairSemMinijogo);
            grpFim.Controls.Add(cbConsola);
            grpFim.Controls.Add(tComando);
            grpFim.Controls.Add(nMsConsola);
            grpFim.Controls.Add(nMsTecla);
            grpFim.Controls.Add(kSairFim);
            grpFim.Controls.Add(kPausaSemMini);
            grpFim.Controls.Add(kSairSemMini);

            // ===================== rodape =====================
            Panel foot = new Panel();
            // The fixed tops stack the left column: grpC spans 212 to 462, grpS spans 474 to 728,
            // and the footer starts at 742. On the right, grpF spans 12 to 474 and grpFim spans
            // 486 to 708.
            foot.Top = 742;
            foot.Width = CW;
            foot.Height = 76;
            foot.BackColor = Tema.Painel;
            BotaoEscuro bSaves = Uf.Bot("Guardar sessao", 0, 0, 200, 34, Tema.Verde);
            // Saving first means the recalculation sees the stored values.
            bSaves.Click += (s, e) => { Guardar(true); RecalcularCanas(); };
            BotaoEscuro bTestSair = Uf.Bot("Testar saida (sem Enter)", 212, 0, 244, 34, Tema.Amarelo);
            bTestSair.Font = Tema.F(9f);
            Uf.Dicas.SetToolTip(bTestSair, "Faz tudo menos o Enter final, para veres se a consola abre e o comando aparece escrito");
            bTestSair.Click += (s, e) => TestarSaida();
            foot.Controls.Add(bSaves);
            foot.Controls.Add(bTestSair);
            // The rod figure in this line is read from cfg once, when the tab is built.
            foot.Controls.Add(Uf.Rot("Fome -6 e -7 por cada 5 min  ·  sede -2  ·  uma cana = " + cfg.LancesPorCana + " lances", 0, 44, CW, Tema.Apagado, 8.5f, FontStyle.Italic));

            // sesEsq and sesDir receive the column members from top to bottom, and each control is
            // also added to the page itself.
            sesEsq.Add(escIsca);
            sesEsq.Add(grpC);
            sesEsq.Add(grpS);
            sesEsq.Add(foot);
            sesDir.Add(grpF);
            sesDir.Add(grpFim);
            page.Controls.Add(escIsca);
            page.Controls.Add(grpC);
            page.Controls.Add(grpS);
            page.Controls.Add(grpF);
            page.Controls.Add(grpFim);
            page.Controls.Add(foot);

            MarcarSessaoJogador(grpC, grpS, grpF, grpFim, foot, refs);
            return page;
        }

        /// <summary>
        /// The list holds the names from stock.Isca, or the two fixed names when the stock has
        /// none, so the combo is never empty. The name matching cfg.IscaSessao (ignoring case) is
        /// selected, otherwise the first one. For example, with stock "Minhoca","Camarao" and cfg
        /// "camarao", idx is 1. If several names match, the last one wins.
        /// </summary>
        void EncherIscas()
        {
            // As iscas do stock; sem nenhuma, as de defeito.
            cbIsca.Items.Clear();
            var nomes = new List<string>();
            foreach (var it in stock.Isca) nomes.Add(it.Nome);
            if (nomes.Count == 0) { nomes.Add("Minhoca"); nomes.Add("Truta"); }
            int idx = 0;
            for (int i = 0; i < nomes.Count; i++)
            {
                cbIsca.Items.Add(nomes[i]);
                if (string.Compare(nomes[i], cfg.IscaSessao, true) == 0) idx = i;
            }
            // Setting SelectedIndex fires SelectedIndexChanged whenever the handler is already
            // attached, which is true for every call after the tab is built.
            if (cbIsca.Items.Count > 0) cbIsca.SelectedIndex = idx;
            MostrarIscasSes();
        }
        void MostrarIscasSes()
        {
            // The null check covers the call made during construction. The aEscreverIscas check
            // stops re-entry from the ValueChanged handlers that the two assignments below fire.
            if (nIscasSes == null || nIscasArm == null || aEscreverIscas) return;
            aEscreverIscas = true;
            try
            {
                Stock.Item it = IscaDaSessao();
                // Math.Min caps the value at the box Maximum (999999), so a larger stock figure
                // cannot throw. A missing item shows 0 and 0, and any other failure is swallowed
                // by the catch.
                nIscasSes.Value = Math.Min(nIscasSes.Maximum, it != null ? it.Bolso : 0);
                nIscasArm.Value = Math.Min(nIscasArm.Maximum, it != null ? it.Qtd : 0);
            }
            catch { }
            aEscreverIscas = false;
        }
        // O mesmo dialogo do Stock: regista de onde vieram as iscas antes de as levar.
        void PedirOrigem(string nome, int levas)
        {
            if (aPedirOrigem) return;
            aPedirOrigem = true;

            this.BeginInvoke((MethodInvoker)delegate()
            {
            try
            {
                Stock.Item it = stock.Achar(stock.Isca, nome);
                int total = it != null ? it.Total : 0;
                // Nothing is asked when the stock already covers what the player carries.
                if (levas <= total) return;
                int preco = it != null ? it.Preco : 0;
                bool got; bool comprei = false; int precoN = 0;
                using (var d = new DeOndeVem(nome, total, levas, preco))
                {
                    got = (d.ShowDialog(this) == DialogResult.OK);
                    comprei = d.Comprei; precoN = d.Preco;
                }
                if (got)
                {
                    // For example, with a total of 50 and 80 carried, the 30 missing units are
                    // recorded either as a purchase at the price chosen in the dialog or as units
                    // that were already owned.
                    int falta = levas - total;
                    Antes((comprei ? "compra de " : "entrada de ") + falta + " " + nome);
                    if (comprei) op.ComprarIsca(nome, falta, precoN);
                    else op.JaTinhaIsca(nome, falta);
                    // Estas iscas vao para o bolso.
                    it = stock.Achar(stock.Isca, nome);
                    if (it != null) stock.Acertar(it, Math.Max(0, it.Total - levas), levas);
                    // The cast to long keeps falta * precoN from overflowing int in the logged
                    // amount.
                    Reg(comprei ? string.Format("comprei {0} {1} por {2}", falta, nome.ToLower(), Mil((long)falta * precoN)) : string.Format("juntei {0} {1} que já tinha", falta, nome.ToLower()), Nivel.Ok);
                    Depois();
                }
                // These run even after a cancelled dialog, so the screen returns to the stock
                // values.
                MostrarIscasSes(); RecalcularCanas(); MostrarEscolhaIsca();
            }
            catch (Exception e) { Falhou("iscas que levas", e); }
            finally { aPedirOrigem = false; }
            });
        }
        /// <summary>
        /// The selected bait is created in stock with 0 and 0 when it does not exist yet. In the
        /// player view only the pocket count is taken: with a total of 120 and 30 carried, the
        /// warehouse becomes 90. Carrying more than the total defers to PedirOrigem and saves
        /// nothing here. The other view stores both numbers exactly as typed.
        /// </summary>
        void GravarIscasSes()
        {
            if (nIscasSes == null || nIscasArm == null || aEscreverIscas) return;
            string nome = NomeDaIsca();
            if (nome == null || nome.Trim().Length == 0) return;
            Stock.Item it = stock.Achar(stock.Isca, nome);
            if (it == null) { it = new Stock.Item(nome.Trim(), 0, 0); stock.Isca.Add(it); }
            if (vistaJogador)
            {
                // As do bolso contam para a sessao: nao se leva isca a mais do que se registou tirar do armazem.
                int sessao = (int)nIscasSes.Value;
                if (sessao > it.Total) { PedirOrigem(it.Nome, sessao); return; }
                stock.Acertar(it, Math.Max(0, it.Total - sessao), sessao);
            }
            else stock.Acertar(it, (int)nIscasArm.Value, (int)nIscasSes.Value);
            stock.Guardar();
            // The flag is set while the Stock tab is refreshed, so that refresh cannot call back
            // into this method.
            aEscreverIscas = true;
            try { MostrarStock(); } catch { }
            aEscreverIscas = false;
            RecalcularCanas();
        }
        // Liga ou desliga a secção da comida inteira.
        void LigarFome()
        {
            if (kFome == null) return;
            bool on = kFome.Checked;
            if (nFomeIni != null) nFomeIni.Enabled = on;
            if (nSedeIni != null) nSedeIni.Enabled = on;
            if (nLimiarF != null) nLimiarF.Enabled = on;
            if (cbComer != null) cbComer.Enabled = on;
            if (cbBeber != null) cbBeber.Enabled = on;
            if (nComidas != null) nComidas.Enabled = on;
            if (nBebidas != null) nBebidas.Enabled = on;
            if (nMsAnim != null) nMsAnim.Enabled = on;
            if (kPararSemComida != null) kPararSemComida.Enabled = on;
            if (nGanhoC != null) nGanhoC.Enabled = on;
            if (nGanhoB != null) nGanhoB.Enabled = on;
            cfg.GerirFome = on;
            // O Inicio tem de se rearrumar.
            if (tInicio != null) porArrumar[tInicio] = true;
            MostrarHud();
        }

        // ------------------------------------------------------------------
        // Canas. Sao varias, com o que cada uma tem de iscas.
        // ------------------------------------------------------------------
        Canas CanasDoEcra()
        {
            // So entram as canas que ainda tem alguma percentagem.
            var c = new Canas();
            c.PorCana = nLancesCana != null ? (int)nLancesCana.Value : cfg.LancesPorCana;
            c.CustoPadrao = ofi != null ? ofi.MedioCana(cfg.PrecoCana) : cfg.PrecoCana;
            for (int i = 0; i < canasLista.Quantas; i++)
                if (canasLista.Pct[i] > 0) c.Juntar(canasLista.Pct[i], canasLista.Levo[i], i < canasLista.Custo.Count ? canasLista.Custo[i] : -1L);
            return c;
        }
        void PorCanasNoEcra(Canas c)
        {
            canasLista = new Canas();
            for (int i = 0; i < c.Quantas; i++)
                if (c.Pct[i] > 0) canasLista.Juntar(c.Pct[i], c.Levo[i], i < c.Custo.Count ? c.Custo[i] : -1L);
            cfg.Canas = canasLista.Escrever();
            RecalcularCanas();
        }
        void LevarCanas(int n)
        {
            Canas c = CanasDoEcra();
            c.LevarAs(n);
            PorCanasNoEcra(c);
            try { cfg.Guardar(); } catch { }
        }
        void MostrarCanas()
        {
            if (lCanasTens == null) return;
            Canas c = CanasDoEcra();
            int sel = 0;
            for (int i = 0; i < c.Quantas; i++) if (c.Levo[i]) sel++;
            lCanasTens.Text = c.Quantas == 0 ? "Não tens canas registadas"
                : "Tens " + c.Quantas + (c.Quantas == 1 ? " cana" : " canas") + "  ·  " + c.LancesTotais().ToString("#,##0", CultureInfo.InvariantCulture).Replace(",", ".") + " lances ao todo";
            lCanasQuais.Text = c.Quantas == 0 ? "Compraste ou fizeste canas? Regista na Oficina, ou junta-as em «Ver e corrigir as canas»." : c.Resumo();
            aPorCanas = true;
            try
            {
                nLevoCanas.Maximum = Math.Max(0, c.Quantas);
                nLevoCanas.Value = Math.Min(nLevoCanas.Maximum, sel);
                nLevoCanas.Enabled = c.Quantas > 0 && !eng.ARodar;
            }
            finally { aPorCanas = false; }
        }
        // As canas so se mexem com a sessao parada.
        bool CanasLivres()
        {
            if (!eng.ARodar) return true;
            AvisoAPescar("mexer nas canas", "Estás a pescar com estas canas: a app vai descontando os lances delas. Mudar a lista agora estragava as contas do fim.");
            return false;
        }
        void EditarCanas()
        {
            if (!CanasLivres()) return;
            using (var d = new EditorCanas(CanasDoEcra(), cfg.PrecoCana))
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                Canas antes = CanasDoEcra();
                Antes("correção das canas");
                PorCanasNoEcra(d.Resultado);
                // Canas que chegam ou saem registam-se como acerto no diário: não podem ficar invisíveis nas contas.
                int dif = d.Resultado.Quantas - antes.Quantas;
                diario.Juntar("acerto", "cana", "Cana", dif, 0L,
                    string.Empty, string.Empty, antes.Quantas + " -> " + d.Resultado.Quantas + " canas");
                Reg("canas corrigidas: " + d.Resultado.Quantas + " (" + d.Resultado.Resumo() + ")", Nivel.Ok);
                Depois();
            }
        }
        // ------------------------------------------------------------------
        // O que manda no fim: as iscas que se levam ou as canas.
        // ------------------------------------------------------------------
        string NomeDaIsca()
        {
            return cbIsca != null && cbIsca.SelectedItem != null ? cbIsca.SelectedItem.ToString() : cfg.IscaSessao;
        }
        Stock.Item IscaDaSessao()
        {
            return stock.Achar(stock.Isca, NomeDaIsca());
        }
        int IscasNoBolso()
        {
            Stock.Item it = IscaDaSessao();
            return it != null ? it.Bolso : 0;
        }
        // `porque` diz qual dos dois e o mais baixo; `detalhe` e o que o painel mostra por baixo do resultado.
        int LimiteDaSessao(out string porque, out string detalhe)
        {
            Canas c = CanasDoEcra();
            int lances = c.Lances();
            int iscas = IscasNoBolso();
            porque = string.Empty;
            detalhe = string.Empty;
            if (!kLimitar.Checked) return 0;
            detalhe = iscas + " iscas contigo  ·  " + lances + " lances nas canas que levas";
            if (lances <= 0 && iscas <= 0) return 0;
            if (lances <= 0) { porque = "iscas"; return iscas; }
            if (iscas <= 0) { porque = "canas"; return lances; }
            if (iscas <= lances) { porque = "iscas"; return iscas; }
            porque = "canas";
            return lances;
        }
    }
}
