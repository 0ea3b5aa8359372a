/*
 * Builds the five developer tabs of the main form and fills them: Balanco (a hand count of the
 * session's catch against what the engine counted), Stock (fish, items and baits, each row
 * editable, with buy and sell buttons, plus the money totals and the cost of one cast), Historico
 * (the session list from pesca_sessoes.csv), Definicoes (keys, decision, timings, window, prices)
 * and Avancado (calibration, result reading and the technical capture numbers). The pages are
 * built in every edition because the player view reads and writes some of their controls, so
 * every Mostrar/Recalcular method here returns quietly until its page exists. The stkAMostrar and
 * balAMostrar flags stop the change handlers from acting while the tables are filled from code.
 * CalibrarAgora opens Calibrar and stores the box and the two colour samples in the config.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace PescaAuto
{
    public partial class MainForm : Form
    {
        // ---------- estado das tabelas ----------
        bool stkAMostrar, balAMostrar;
        // A categoria e o nome de cada linha da tabela do peixe (null = linha vazia).
        readonly string[] stkCat = new string[NSTOCK];
        readonly string[] stkItem = new string[NSTOCK];

        // ==================================================================
        // Balanço: o que se apanhou, contado à mão, contra o que a app contou
        // ==================================================================
        TabPage PagBalanco()
        {
            TabPage t = new TabPage("Balanco");
            t.BackColor = Tema.Painel;
            t.AutoScroll = true;

            // The box height follows the row count: headers sit at y 36, rows start at 62 and each
            // takes 28, with 12 spare below. With 10 rows it would be 62 + 280 + 12 = 354 high.
            Caixa gLinhas = Uf.Grupo("O que apanhaste nesta sessao", 0, 12, 600, 62 + NLINHAS * 28 + 12);
            gLinhas.Controls.Add(Uf.RotFraco("Peixe ou item", 16, 36, 240));
            Label hp = Uf.RotFraco("Preco", 262, 36, 120); gLinhas.Controls.Add(hp);
            Label hq = Uf.RotFraco("Quantos", 388, 36, 90); gLinhas.Controls.Add(hq);
            Label ht = Uf.RotFraco("Total", 484, 36, 100); ht.TextAlign = ContentAlignment.MiddleRight; gLinhas.Controls.Add(ht);
            for (int i = 0; i < NLINHAS; i++)
            {
                // Row i sits 28 pixels below the one before it, so row 0 is at 62 and row 3 is at
                // 146. The header labels above share the same x positions.
                int y = 62 + i * 28;
                bNome[i] = Uf.Txt(16, y, 240, string.Empty, null);
                // Price goes up to 100000000 and quantity up to 99999. RecalcularBalanco
                // multiplies these two as long, so even the largest row fits.
                bPreco[i] = Uf.Num(262, y, 120, 0, 100000000, 0, 0, null);
                bQtd[i] = Uf.Num(388, y, 90, 0, 99999, 0, 0, null);
                // The total label starts as "-". RecalcularBalanco replaces it with the row's
                // total only when the quantity is above zero.
                bTotal[i] = Uf.Rot("-", 484, y + 1, 100, Tema.Fraco, 9f, FontStyle.Regular);
                bTotal[i].TextAlign = ContentAlignment.MiddleRight;
                // Mudar o preço ou a quantidade refaz as contas logo (menos enquanto se enche a tabela).
                bPreco[i].ValueChanged += (s, e) => { if (!balAMostrar) RecalcularBalanco(); };
                bQtd[i].ValueChanged += (s, e) => { if (!balAMostrar) RecalcularBalanco(); };
                gLinhas.Controls.Add(bNome[i]); gLinhas.Controls.Add(bPreco[i]);
                gLinhas.Controls.Add(bQtd[i]); gLinhas.Controls.Add(bTotal[i]);
            }

            // The totals card is also created at y 12. Each of the two cards starts at x 0, and
            // the page's Resize handler places them side by side through balEsq and balDir.
            Caixa gContas = Uf.Grupo("Balanco da sessao", 0, 12, 312, 374);
            // Each DevLinha below moves y2 down by 26, so after the eight lines y2 is 36 + 8 * 26
            // = 244. The tip then sits at 250 and the button at 326, inside the card's height of
            // 374.
            int y2 = 36;
            // These labels are fields that RecalcularBalanco fills. It returns early while lBruto
            // is still null, so nothing is written before this page exists.
            lConfirm = DevLinha(gContas, "Confirmados", ref y2);
            lDisparos = DevLinha(gContas, "Disparos", ref y2);
            lIscasB = DevLinha(gContas, "Iscas", ref y2);
            lBruto = DevLinha(gContas, "Bruto", ref y2);
            lCusto = DevLinha(gContas, "Custo", ref y2);
            lLucroReal = DevLinha(gContas, "Lucro real", ref y2);
            lEstim = DevLinha(gContas, "Estimado", ref y2);
            lDif = DevLinha(gContas, "Diferenca", ref y2);
            Label dica = Uf.Rot("Escreve quantos apanhaste de cada: o bruto e o lucro saem destas linhas. "
                + "O estimado e o que a app contou vezes o valor de um peixe (Definicoes).",
                16, y2 + 6, 280, Tema.Apagado, 8.5f, FontStyle.Italic);
            // The fixed height of 70 with top-left alignment lets the long tip wrap over several
            // lines inside the 280-wide label.
            dica.Height = 70; dica.TextAlign = ContentAlignment.TopLeft;
            gContas.Controls.Add(dica);
            BotaoEscuro bQuadro = Uf.Bot("Precos do quadro", 16, y2 + 82, 280, CGAP, Tema.Azul);
            Uf.Dicas.SetToolTip(bQuadro, "Poe nas linhas as especies e os itens com os precos de hoje. As quantidades ja escritas ficam.");
            // The button and the first fill of the page both run the same method. Quantities
            // already typed are carried over by name.
            bQuadro.Click += (s, e) => PrecosDoQuadroNoBalanco();
            gContas.Controls.Add(bQuadro);

            // These lists are what the page's Resize handler hands to Centrar. A control not added
            // here keeps its first position.
            balEsq.Add(gLinhas);
            balDir.Add(gContas);
            t.Controls.Add(gLinhas);
            t.Controls.Add(gContas);
            // As linhas começam com o quadro de hoje.
            PrecosDoQuadroNoBalanco();
            return t;
        }

        /// <summary>
        /// Refills the rows with the board's species and then its items, at today's prices. A
        /// quantity already typed stays with its name; typed names that are not on the board go
        /// after the board's names, with the price they had.
        /// </summary>
        void PrecosDoQuadroNoBalanco()
        {
            // Returns quietly until PagBalanco has built the rows.
            if (bNome[0] == null) return;
            // Both dictionaries ignore case, so rows typed as "Truta" and "truta" are summed under
            // one name.
            Dictionary<string, decimal> qtd = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, decimal> preco = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
            List<string> escritos = new List<string>();
            for (int i = 0; i < NLINHAS; i++)
            {
                string n = bNome[i].Text.Trim();
                // A row with no name or no quantity is not kept. Its typed price is dropped with
                // it, so the refill gives that name the board price or 0.
                if (n.Length == 0 || bQtd[i].Value <= 0) continue;
                decimal q;
                qtd.TryGetValue(n, out q);
                // Quantities of repeated names add up. Two rows of "truta" with 3 and 2 become one
                // row of 5.
                qtd[n] = q + bQtd[i].Value;
                // With repeated names, the price of the last such row is the one kept.
                preco[n] = bPreco[i].Value;
                // The list keeps the order in which names were first typed. It compares with case,
                // but names that differ only in case are merged later by the case-blind vistos
                // set.
                if (!escritos.Contains(n)) escritos.Add(n);
            }
            List<string> nomes = new List<string>();
            HashSet<string> vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // HashSet.Add returns false for a name already seen, so each name appears once. The
            // order is species, then items, then typed names not on the board.
            foreach (string n in Catalogo.Nomes(cfg.Especies)) if (vistos.Add(n)) nomes.Add(n);
            foreach (string n in Catalogo.Nomes(cfg.Itens)) if (vistos.Add(n)) nomes.Add(n);
            foreach (string n in escritos) if (vistos.Add(n)) nomes.Add(n);
            // The flag mutes the ValueChanged handlers of the rows, so the balance is not
            // recalculated once per box. The finally block clears it even if a write throws.
            balAMostrar = true;
            try
            {
                for (int i = 0; i < NLINHAS; i++)
                {
                    // Names beyond NLINHAS are left out. Rows beyond the names are blanked with an
                    // empty name.
                    string n = i < nomes.Count ? nomes[i] : string.Empty;
                    bNome[i].Text = n;
                    // O preço do quadro manda; sem ele, fica o que estava escrito.
                    decimal p = 0;
                    if (n.Length > 0)
                    {
                        int doQuadro = Catalogo.PrecoDe(cfg, n);
                        // A board price above 0 wins. Otherwise the typed price stays if the name
                        // had one. For example, board 200 and typed 150 give 200, while board 0
                        // and typed 150 give 150. If TryGetValue fails, p is set to the board
                        // value.
                        if (doQuadro > 0 || !preco.TryGetValue(n, out p)) p = doQuadro;
                    }
                    // The price is clamped to the box's range, so a negative board price shows as
                    // 0.
                    bPreco[i].Value = Math.Min(bPreco[i].Maximum, Math.Max(0, p));
                    decimal q;
                    // Quantities come back by name, ignoring case, and are capped at the box
                    // maximum. A name with no typed quantity gets 0.
                    bQtd[i].Value = n.Length > 0 && qtd.TryGetValue(n, out q) ? Math.Min(bQtd[i].Maximum, q) : 0;
                }
            }
            finally { balAMostrar = false; }
            // One recalculation after the fill, since the per-row handlers were muted during it.
            RecalcularBalanco();
        }

        /// <summary>
        /// Runs on every tick while the tab is open, so texts are only assigned when they change.
        /// The fish counted follow the tick's rule: greens when the result is read, shots otherwise.
        /// The cost is the casts made times the cost of one cast (bait at its average cost plus rod
        /// wear), the estimate is the counted fish times nValor.
        /// </summary>
        void RecalcularBalanco()
        {
            // Returns until the Balanco page exists, both its labels and its rows.
            if (lBruto == null || bQtd[0] == null) return;
            Stats st = eng.St;
            long bruto = 0;
            int somados = 0;
            for (int i = 0; i < NLINHAS; i++)
            {
                int q = (int)bQtd[i].Value;
                // The product is taken in long because price times quantity can pass the int
                // range, for example 100000000 * 99999.
                long tl = (long)bPreco[i].Value * q;
                bruto += tl;
                somados += q;
                DevTexto(bTotal[i], q > 0 ? Mil(tl) : "-", q > 0 ? Tema.Texto : Tema.Fraco);
            }
            // feitos counts the casts whose colour was read, green or red.
            int feitos = st.Verdes + st.Vermelhos;
            // With result reading on and at least one colour read, only greens count; otherwise
            // every shot counts. Example: reading is on but no colour has been read yet, so the
            // shots (Acertos) are used.
            int contados = (cfg.VerificarResultado && feitos > 0) ? st.Verdes : st.Acertos;
            double porIsca, porCana;
            DevCustoLance(out porIsca, out porCana);
            // The bait figure leaves out rod wear; the cost below includes it. With 40 casts, bait
            // at 12.5 and rod at 3.2, the bait figure is 500 and the cost is round(40 * 15.7) =
            // 628.
            long custoIscas = (long)Math.Round(st.Lances * porIsca);
            long custo = (long)Math.Round(st.Lances * (porIsca + porCana));
            long lucro = bruto - custo;
            // The estimate needs the price box from Definicoes and is 0 when that box does not
            // exist. For example, 20 counted fish at 150 give 3000.
            long estim = nValor != null ? (long)Math.Round(contados * (double)nValor.Value) : 0;
            long dif = bruto - estim;
            // Shown as "12 de 15". It is green only when the typed total equals the counted fish.
            DevTexto(lConfirm, somados + " de " + contados, somados == contados ? Tema.Verde : Tema.Amarelo);
            DevTexto(lDisparos, st.Acertos + " (" + st.Verdes + " verdes)", Tema.Texto);
            DevTexto(lIscasB, st.Lances + "  ·  " + Mil(custoIscas), Tema.Texto);
            DevTexto(lBruto, Mil(bruto), Tema.Texto);
            DevTexto(lCusto, Mil(custo), Tema.Texto);
            DevTexto(lLucroReal, DevSinal(lucro), lucro >= 0 ? Tema.Verde : Tema.Vermelho);
            // With no estimate, both the estimate and the difference show "-", and the difference
            // uses the faded colour.
            DevTexto(lEstim, estim > 0 ? Mil(estim) : "-", Tema.Texto);
            DevTexto(lDif, estim > 0 ? DevSinal(dif) : "-", estim <= 0 ? Tema.Fraco : dif >= 0 ? Tema.Verde : Tema.Amarelo);
        }

        // ==================================================================
        // Stock: peixe, itens e iscas, com o dinheiro ao lado
        // ==================================================================
        TabPage PagStock()
        {
            TabPage t = new TabPage("Stock");
            t.BackColor = Tema.Painel;
            t.AutoScroll = true;

            // --- peixe e itens
            Caixa gPeixe = Uf.Grupo("Peixe e itens", 0, 12, 600, 62 + NSTOCK * 28 + 12);
            // The four header labels line up with the boxes of each row created in the loop below.
            gPeixe.Controls.Add(Uf.RotFraco("Nome", 16, 36, 176));
            gPeixe.Controls.Add(Uf.RotFraco("Tenho", 202, 36, 68));
            gPeixe.Controls.Add(Uf.RotFraco("Preco", 278, 36, 90));
            Label hv = Uf.RotFraco("Vale", 372, 36, 80); hv.TextAlign = ContentAlignment.MiddleRight; gPeixe.Controls.Add(hv);
            for (int i = 0; i < NSTOCK; i++)
            {
                int y = 62 + i * 28;
                // The lambdas below capture k rather than the loop variable i, which all
                // iterations share. Capturing i would make every row act on index NSTOCK.
                int k = i;
                sNome[i] = Uf.Txt(16, y, 176, string.Empty, "Escreve um nome numa linha vazia para juntar.");
                // Quantity goes up to 999999 and price up to 100000000. The value label shows
                // their product through the stock item.
                sQtd[i] = Uf.Num(196, y, 74, 0, 999999, 0, 0, null);
                sPreco[i] = Uf.Num(272, y, 96, 0, 100000000, 0, 0, null);
                sValor[i] = Uf.Rot("-", 372, y + 1, 80, Tema.Fraco, 9f, FontStyle.Regular);
                sValor[i].TextAlign = ContentAlignment.MiddleRight;
                // Sell and buy buttons are on every row. MostrarStock hides them on blank rows and
                // enables Vendi only when something is held.
                sVender[i] = Uf.Bot("Vendi", 456, y + 2, 60, 24, Tema.Verde);
                sVender[i].Font = Tema.F(8.5f);
                sComprar[i] = Uf.Bot("Comprei", 520, y + 2, 64, 24, Tema.Azul);
                sComprar[i].Font = Tema.F(8.5f);
                // The name is acted on when focus leaves the box, not on each keystroke, so a
                // half-typed name never creates an entry.
                sNome[i].Leave += (s, e) => StkNomeMudou(k);
                // Both number boxes go to StkCorrigir. It writes to stock only when quantity or
                // price differ from the stored item.
                sQtd[i].ValueChanged += (s, e) => StkCorrigir(k);
                sPreco[i].ValueChanged += (s, e) => StkCorrigir(k);
                sVender[i].Click += (s, e) => StkVender(k);
                sComprar[i].Click += (s, e) => StkComprar(k);
                foreach (Control c in new Control[] { sNome[i], sQtd[i], sPreco[i], sValor[i], sVender[i], sComprar[i] })
                    gPeixe.Controls.Add(c);
            }

            // --- iscas: no armazém e no bolso, como no Preparar
            int yIsca = 12 + gPeixe.Height + 12;
            // The bait box sits 12 pixels under the fish box, whatever NSTOCK makes that box's
            // height. The extra 40 holds the note under the last row.
            Caixa gIscas = Uf.Grupo("Iscas", 0, yIsca, 600, 62 + NISCA * 28 + 40);
            gIscas.Controls.Add(Uf.RotFraco("Isca", 16, 36, 136));
            gIscas.Controls.Add(Uf.RotFraco("Armazem", 160, 36, 70));
            gIscas.Controls.Add(Uf.RotFraco("Bolso", 238, 36, 64));
            gIscas.Controls.Add(Uf.RotFraco("Preco", 310, 36, 78));
            gIscas.Controls.Add(Uf.RotFraco("Vende", 386, 36, 52));
            Label hiv = Uf.RotFraco("Vale", 424, 36, 88); hiv.TextAlign = ContentAlignment.MiddleRight; gIscas.Controls.Add(hiv);
            for (int i = 0; i < NISCA; i++)
            {
                int y = 62 + i * 28;
                // Same per-row copy as above, so each handler keeps its own bait index.
                int k = i;
                iNome[i] = Uf.Txt(16, y, 136, string.Empty, "Escreve um nome numa linha vazia para juntar uma isca.");
                iQtd[i] = Uf.Num(154, y, 76, 0, 999999, 0, 0, "As que estao no armazem");
                iBolso[i] = Uf.Num(232, y, 70, 0, 999999, 0, 0, "As que levas contigo: sao estas que contam para a sessao");
                iPreco[i] = Uf.Num(304, y, 84, 0, 100000000, 0, 0, null);
                // A checkbox with no text in the Vende column. Its tooltip carries the meaning.
                iVende[i] = Uf.Chk(string.Empty, 400, y + 4, 24, false, "Vende-se (se nao, so serve de isca)");
                iValor[i] = Uf.Rot("-", 424, y + 1, 88, Tema.Fraco, 9f, FontStyle.Regular);
                iValor[i].TextAlign = ContentAlignment.MiddleRight;
                iComprar[i] = Uf.Bot("Comprei", 520, y + 2, 64, 24, Tema.Azul);
                iComprar[i].Font = Tema.F(8.5f);
                // As with the fish rows, a new bait name is handled on Leave. Warehouse and pocket
                // share one handler, while price and the Vende box have their own.
                iNome[i].Leave += (s, e) => StkIscaNome(k);
                iQtd[i].ValueChanged += (s, e) => StkIscaMudou(k);
                iBolso[i].ValueChanged += (s, e) => StkIscaMudou(k);
                iPreco[i].ValueChanged += (s, e) => StkIscaPreco(k);
                iVende[i].CheckedChanged += (s, e) => StkIscaVende(k);
                iComprar[i].Click += (s, e) => CompreiIsca(k);
                foreach (Control c in new Control[] { iNome[i], iQtd[i], iBolso[i], iPreco[i], iVende[i], iValor[i], iComprar[i] })
                    gIscas.Controls.Add(c);
            }
            // The note goes just under the last bait row, at 62 + NISCA * 28 + 4.
            Label nota = Uf.Rot("Os mesmos numeros estao no Preparar: as do bolso contam para o limite da sessao.",
                16, 62 + NISCA * 28 + 4, 568, Tema.Apagado, 8.5f, FontStyle.Italic);
            gIscas.Controls.Add(nota);

            // --- coluna direita: o que tens, o dinheiro e o custo de um lance
            Caixa gTens = Uf.Grupo("O que tens", 0, 12, 312, 126);
            // The summary line of counts sits above the two value lines, which start at 62.
            lTotalStock = Uf.Rot(string.Empty, 16, 34, 280, Tema.Texto, 9f, FontStyle.Regular);
            gTens.Controls.Add(lTotalStock);
            int yt = 62;
            lValorStock = DevLinha(gTens, "Valor do peixe", ref yt);
            lInvestido = DevLinha(gTens, "O stock custou", ref yt);

            // The right-hand cards stack with 12 pixels between them: 12 + 126 + 12 = 150 for
            // Dinheiro, then 150 + 204 + 12 = 366 for the cast cost.
            Caixa gDinheiro = Uf.Grupo("Dinheiro", 0, 150, 312, 204);
            int yd = 36;
            lInvest = DevLinha(gDinheiro, "Investido", ref yd);
            lRecebido = DevLinha(gDinheiro, "Recebido", ref yd);
            lCaixa = DevLinha(gDinheiro, "Caixa", ref yd);
            lEmMao = DevLinha(gDinheiro, "Em mao", ref yd);
            lPosicao = DevLinha(gDinheiro, "Posicao", ref yd);
            lCanasComp = DevLinha(gDinheiro, "Canas compradas", ref yd);

            Caixa gLance = Uf.Grupo("Custo de um lance", 0, 366, 312, 178);
            // Five lines spaced 26 apart. The last one is bold in the amber colour, being the
            // total cost of one cast.
            lPrecoIsca = Uf.Rot(string.Empty, 16, 36, 280, Tema.Texto, 9f, FontStyle.Regular);
            lPrecoIscaHoje = Uf.Rot(string.Empty, 16, 62, 280, Tema.Fraco, 9f, FontStyle.Regular);
            lDesgaste = Uf.Rot(string.Empty, 16, 88, 280, Tema.Texto, 9f, FontStyle.Regular);
            lDesgasteCanaNova = Uf.Rot(string.Empty, 16, 114, 280, Tema.Fraco, 9f, FontStyle.Regular);
            lCustoLance = Uf.Rot(string.Empty, 16, 140, 280, Tema.Amarelo, 9.5f, FontStyle.Bold);
            foreach (Label l in new Label[] { lPrecoIsca, lPrecoIscaHoje, lDesgaste, lDesgasteCanaNova, lCustoLance }) gLance.Controls.Add(l);

            // As on Balanco, these lists are what the page's Resize handler passes to Centrar.
            stkEsq.Add(gPeixe); stkEsq.Add(gIscas);
            stkDir.Add(gTens); stkDir.Add(gDinheiro); stkDir.Add(gLance);
            foreach (Control c in stkEsq) t.Controls.Add(c);
            foreach (Control c in stkDir) t.Controls.Add(c);
            return t;
        }

        /// <summary>
        /// Fills both tables and the totals from stock. Rows past the data are blank, with their
        /// boxes off and their buttons hidden; a name box being typed in keeps its text. The
        /// constructor and GravarIscasSes call this in either view.
        /// </summary>
        void MostrarStock()
        {
            // Returns until the Stock page exists and stock is loaded.
            if (sNome[0] == null || stock == null) return;
            // While this is set, the change handlers of every box return at once. Without it, the
            // values written below would be saved back as corrections.
            stkAMostrar = true;
            try
            {
                // Fish come first, then items. Each is tagged "peixe" or "item", the category that
                // op.Lista later turns back into the right list.
                List<KeyValuePair<string, Stock.Item>> linhas = new List<KeyValuePair<string, Stock.Item>>();
                foreach (Stock.Item it in stock.Peixe) linhas.Add(new KeyValuePair<string, Stock.Item>("peixe", it));
                foreach (Stock.Item it in stock.Itens) linhas.Add(new KeyValuePair<string, Stock.Item>("item", it));
                for (int i = 0; i < NSTOCK; i++)
                {
                    bool tem = i < linhas.Count;
                    Stock.Item it = tem ? linhas[i].Value : null;
                    stkCat[i] = tem ? linhas[i].Key : null;
                    stkItem[i] = tem ? it.Nome : null;
                    if (!sNome[i].Focused) sNome[i].Text = tem ? it.Nome : string.Empty;
                    // Only empty rows accept a name. A filled row is read-only, which matches
                    // StkNomeMudou ignoring filled rows.
                    sNome[i].ReadOnly = tem;
                    // The number is clamped only for display, so a negative total shows as 0. The
                    // stored item is not changed here.
                    sQtd[i].Value = tem ? Math.Min(sQtd[i].Maximum, Math.Max(0, it.Total)) : 0;
                    sPreco[i].Value = tem ? Math.Min(sPreco[i].Maximum, Math.Max(0, it.Preco)) : 0;
                    sQtd[i].Enabled = sPreco[i].Enabled = tem;
                    // ha means the row holds at least one piece. Selling is enabled and a value
                    // shown only then.
                    bool ha = tem && it.Total > 0;
                    sValor[i].Text = ha ? Mil(it.Valor) : "-";
                    sValor[i].ForeColor = ha ? Tema.Texto : Tema.Apagado;
                    sVender[i].Visible = sComprar[i].Visible = tem;
                    sVender[i].Enabled = ha;
                }
                for (int i = 0; i < NISCA; i++)
                {
                    // Bait rows follow the order of stock.Isca. The handlers below use that same
                    // index to find the item.
                    bool tem = i < stock.Isca.Count;
                    Stock.Item it = tem ? stock.Isca[i] : null;
                    if (!iNome[i].Focused) iNome[i].Text = tem ? it.Nome : string.Empty;
                    iNome[i].ReadOnly = tem;
                    iQtd[i].Value = tem ? Math.Min(iQtd[i].Maximum, Math.Max(0, it.Qtd)) : 0;
                    iBolso[i].Value = tem ? Math.Min(iBolso[i].Maximum, Math.Max(0, it.Bolso)) : 0;
                    iPreco[i].Value = tem ? Math.Min(iPreco[i].Maximum, Math.Max(0, it.Preco)) : 0;
                    iVende[i].Checked = tem && it.Vende;
                    // Blank bait rows have their boxes disabled, so their handlers only ever see
                    // rows that exist.
                    iQtd[i].Enabled = iBolso[i].Enabled = iPreco[i].Enabled = iVende[i].Enabled = tem;
                    // As que não se vendem não valem dinheiro em mão.
                    bool vale = tem && it.Vende && it.Total > 0;
                    // The value is computed in long, total times price, so large stocks do not
                    // wrap around.
                    iValor[i].Text = vale ? Mil((long)it.Total * it.Preco) : "-";
                    iValor[i].ForeColor = vale ? Tema.Texto : Tema.Apagado;
                    iComprar[i].Visible = tem;
                }

                int nPeixe = 0, nItens = 0, nIscas = 0;
                long custou = 0;
                // The piece counts and the cost sum run over all three lists. The fish and item
                // rows above show at most NSTOCK of them.
                foreach (Stock.Item it in stock.Peixe) { nPeixe += it.Total; custou += it.Custo; }
                foreach (Stock.Item it in stock.Itens) { nItens += it.Total; custou += it.Custo; }
                foreach (Stock.Item it in stock.Isca) { nIscas += it.Total; custou += it.Custo; }
                lTotalStock.Text = nPeixe + " peixes  ·  " + nItens + " itens  ·  " + nIscas + " iscas";
                lValorStock.Text = Mil(stock.ValorStock());
                lInvestido.Text = Mil(custou);
                lInvest.Text = Mil(stock.Investido);
                lRecebido.Text = Mil(stock.Ganhos);
                long caixa = stock.LucroCaixa, posicao = stock.Posicao;
                // Cash result and position carry a sign and turn green at zero or above, red
                // below.
                lCaixa.Text = DevSinal(caixa);
                lCaixa.ForeColor = caixa >= 0 ? Tema.Verde : Tema.Vermelho;
                lEmMao.Text = Mil(stock.EmMao());
                lPosicao.Text = DevSinal(posicao);
                lPosicao.ForeColor = posicao >= 0 ? Tema.Verde : Tema.Vermelho;
                lCanasComp.Text = stock.CanasCompradas.ToString();
            }
            finally { stkAMostrar = false; }
            // os mesmos números nas caixas do Preparar (ao abrir, o bolso já guardado)
            MostrarIscasSes();
        }

        /// <summary>
        /// The cost of one cast with the session's bait: the bait at its average cost and at
        /// today's price, the wear of the rods carried and of a new rod at the shop price.
        /// </summary>
        void MostrarPrecos()
        {
            // Returns until the Stock page exists.
            if (lPrecoIsca == null) return;
            // With no session bait the name is empty. The cost then comes from IscaDaSessao, which
            // gives 0 when the bait is not in stock.
            string isca = NomeDaIsca() ?? string.Empty;
            Stock.Item it = IscaDaSessao();
            double porIsca, porCana;
            DevCustoLance(out porIsca, out porCana);
            // The shop price and casts per rod come from the on-screen boxes when they exist,
            // otherwise from the config.
            int loja = nPrecoCana != null ? (int)nPrecoCana.Value : cfg.PrecoCana;
            int porCanaNova = nLancesCana != null ? (int)nLancesCana.Value : cfg.LancesPorCana;
            // Max(1) keeps a zero casts-per-rod from dividing by zero. A rod at 3000 lasting 150
            // casts gives 20 per cast.
            double canaNova = (double)loja / Math.Max(1, porCanaNova);
            lPrecoIsca.Text = Bonito(isca) + ": custou " + Mil((long)Math.Round(porIsca)) + " cada";
            lPrecoIscaHoje.Text = "a preco de hoje: " + Mil(it != null ? it.Preco : 0);
            lDesgaste.Text = "Cana: " + Mil((long)Math.Round(porCana)) + " por lance (as que levas)";
            lDesgasteCanaNova.Text = "cana nova a " + Mil(loja) + ": " + Mil((long)Math.Round(canaNova)) + " por lance";
            // Each part is rounded on its own for display, while the total rounds the unrounded
            // sum. So the lines may not add up exactly.
            lCustoLance.Text = "Um lance custa " + Mil((long)Math.Round(porIsca + porCana));
        }

        /// <summary>
        /// Bait cost per cast is the session bait's average cost (0 when it is not in stock); rod
        /// wear is the average over the rods carried, from the rods on screen.
        /// </summary>
        void DevCustoLance(out double porIsca, out double porCana)
        {
            Stock.Item it = IscaDaSessao();
            // The average cost is used, not today's price. MostrarPrecos shows today's price on a
            // separate line.
            porIsca = it != null ? it.CustoMedio : 0;
            // Rod wear is taken from the rods shown on screen, not from saved data.
            porCana = CanasDoEcra().CustoPorLance();
        }

        // Linha da tabela do peixe: quantidade e preço corrigidos à mão.
        void StkCorrigir(int i)
        {
            // Ignored while the table is being filled and on blank rows.
            if (stkAMostrar || stkItem[i] == null) return;
            // The item is found again by category and name. If it has gone from stock meanwhile,
            // nothing happens.
            Stock.Item it = stock.Achar(op.Lista(stkCat[i]), stkItem[i]);
            if (it == null) return;
            int nq = (int)sQtd[i].Value, np = (int)sPreco[i].Value;
            // Each box fires separately. When nothing differs from stock, no change is recorded.
            if (nq == it.Total && np == it.Preco) return;
            // Every stock change in this file is made between Antes, given a description, and
            // Depois.
            Antes("correção de " + it.Nome);
            // Quantity and price are written together, even when only one of them changed.
            op.AcertarStock(stkCat[i], it.Nome, nq, np);
            Reg("corrigi " + Bonito(it.Nome).ToLower() + ": " + nq + ", a " + Mil(np) + " cada", Nivel.Ok);
            Depois();
        }

        /// <summary>
        /// A name typed in an empty row adds an entry (to the items when the catalogue lists the
        /// name as an item, to the fish otherwise); a name another entry already has is cleared. A
        /// filled row keeps its name: the diary and the catch rules know the item by it.
        /// </summary>
        void StkNomeMudou(int i)
        {
            if (stkAMostrar) return;
            string novo = sNome[i].Text.Trim();
            if (stkItem[i] != null || novo.Length == 0) return;
            // The category is chosen by the catalogue: an item name goes to the items list, and
            // anything else becomes fish.
            string cat = Catalogo.EhItem(cfg, novo) ? "item" : "peixe";
            // A name that already exists is wiped from the box, and the tables are refilled so the
            // row stays blank.
            if (stock.Achar(op.Lista(cat), novo) != null) { sNome[i].Text = string.Empty; MostrarStock(); return; }
            Antes("entrada de " + novo);
            // The new entry starts at quantity 0 with the board price for that name.
            op.Lista(cat).Add(new Stock.Item(novo, 0, Catalogo.PrecoDe(cfg, novo)));
            stock.Guardar();
            Reg("juntei " + Bonito(novo).ToLower() + " ao stock", Nivel.Ok);
            Depois();
        }

        void StkVender(int i)
        {
            // Blank rows do nothing. Otherwise selling is handed to VenderGuardado with the row's
            // category and name.
            if (stkItem[i] != null) VenderGuardado(stkCat[i], stkItem[i]);
        }

        // Uma compra de peixe ou de um item: entra no stock com o que custou e sai do dinheiro.
        void StkComprar(int i)
        {
            if (stkItem[i] == null) return;
            Stock.Item it = stock.Achar(op.Lista(stkCat[i]), stkItem[i]);
            if (it == null) return;
            string cat = stkCat[i];
            int q, p;
            // The dialog offers 1 and the item's current price as defaults. Cancelling leaves
            // stock, diary and log untouched.
            if (!Compra.Pedir(this, "Comprei " + Bonito(it.Nome).ToLower(), "Quantos compraste e a quanto cada?",
                1, it.Preco, out q, out p)) return;
            Antes("compra de " + q + " " + it.Nome);
            // The category is read before the dialog opens, and the sale flag is taken from the
            // item.
            stock.Comprar(op.Lista(cat), it.Nome, q, p, it.Vende);
            // The diary stores the total paid as a long, q * p.
            diario.Juntar("compra", cat, it.Nome, q, (long)q * p, string.Empty, string.Empty, string.Empty);
            Reg("comprei " + q + " " + Bonito(it.Nome).ToLower() + " por " + Mil((long)q * p), Nivel.Aviso);
            Depois();
        }

        /// <summary>
        /// Warehouse and pocket as typed, as GravarIscasSes does in the dev view. Skipped while
        /// the tables or the Preparar boxes are being written from code (aEscreverIscas).
        /// </summary>
        void StkIscaMudou(int i)
        {
            // Blank bait rows (index past stock.Isca) are ignored as well.
            if (stkAMostrar || aEscreverIscas || i >= stock.Isca.Count) return;
            Stock.Item it = stock.Isca[i];
            int arm = (int)iQtd[i].Value, bolso = (int)iBolso[i].Value;
            if (arm == it.Qtd && bolso == it.Bolso) return;
            // Unlike the price and sale changes, this one is saved without Antes and Depois.
            stock.Acertar(it, arm, bolso);
            stock.Guardar();
            // The refill runs under stkAMostrar, so its own writes do not come back into this
            // handler. RecalcularCanas then works with the new pocket count.
            MostrarStock();
            RecalcularCanas();
        }

        void StkIscaPreco(int i)
        {
            // As for fish, blank rows and fills from code are ignored.
            if (stkAMostrar || i >= stock.Isca.Count) return;
            Stock.Item it = stock.Isca[i];
            int np = (int)iPreco[i].Value;
            if (np == it.Preco) return;
            Antes("preço de " + it.Nome);
            // The quantity passed is the item's current total, so only the price changes.
            op.AcertarStock("isca", it.Nome, it.Total, np);
            Reg("preço de " + it.Nome.ToLower() + ": " + Mil(np), Nivel.Ok);
            Depois();
        }

        void StkIscaVende(int i)
        {
            if (stkAMostrar || i >= stock.Isca.Count) return;
            Stock.Item it = stock.Isca[i];
            // Nothing is done when the box already matches the item, which is the case after every
            // fill from code.
            if (it.Vende == iVende[i].Checked) return;
            Antes((iVende[i].Checked ? "vende-se " : "não se vende ") + it.Nome);
            it.Vende = iVende[i].Checked;
            stock.Guardar();
            Reg(it.Nome.ToLower() + (it.Vende ? ": vende-se" : ": só serve de isca"), Nivel.Ok);
            Depois();
        }

        /// <summary>
        /// Adds a bait like StkNomeMudou, then refills the session bait list. A filled row keeps
        /// its name.
        /// </summary>
        void StkIscaNome(int i)
        {
            if (stkAMostrar) return;
            string novo = iNome[i].Text.Trim();
            // Only a row past the existing baits can add one.
            if (i < stock.Isca.Count || novo.Length == 0) return;
            // A bait name that already exists is cleared from the box, just like for fish.
            if (stock.Achar(stock.Isca, novo) != null) { iNome[i].Text = string.Empty; MostrarStock(); return; }
            Antes("entrada de " + novo);
            // Unlike fish and items, no catalogue price is looked up for a new bait.
            stock.Isca.Add(new Stock.Item(novo, 0, 0, 0, true));
            stock.Guardar();
            Reg("juntei a isca " + novo.ToLower(), Nivel.Ok);
            // The session bait list is refilled only when the Preparar combo box exists.
            if (cbIsca != null) EncherIscas();
            Depois();
        }

        // ==================================================================
        // Histórico: as sessões, uma por linha
        // ==================================================================
        TabPage PagHistorico()
        {
            TabPage t = new TabPage("Historico");
            t.BackColor = Tema.Painel;
            lResumoHis = Uf.Rot(string.Empty, 16, 12, 900, Tema.Texto, 10f, FontStyle.Bold);
            lContasHis = Uf.Rot(string.Empty, 16, 40, 900, Tema.Fraco, 9f, FontStyle.Regular);
            lstHis = new Registo();
            lstHis.Seguir = false;
            lstHis.CarHora = 5;
            lstHis.Bounds = new Rectangle(16, 72, 900, 560);
            BotaoEscuro bDizer = Uf.Bot("Dizer o que apanhei", 16, 644, 220, CGAP, Tema.Amarelo);
            Uf.Dicas.SetToolTip(bDizer, "Abre o «O que apanhaste?» da sessao mais antiga por registar");
            // Nothing opens when PorRegistar finds no pending session.
            bDizer.Click += (s, e) => { Historico.Linha l = hist.PorRegistar(); if (l != null) AbrirApanhado(l); };
            BotaoEscuro bMao = Uf.Bot("Registar a mao", 246, 644, 220, CGAP, Tema.Azul);
            Uf.Dicas.SetToolTip(bMao, "Uma pesca que a app nao viu: a isca, as que gastaste e o que apanhaste");
            // Passing null opens the same dialog without a session, for a catch entered by hand.
            bMao.Click += (s, e) => AbrirApanhado(null);
            BotaoEscuro bRegistos = Uf.Bot("Abrir os registos", 476, 644, 220, CGAP, Tema.Fraco);
            bRegistos.Click += (s, e) => AbrirRegistos(null);
            BotaoEscuro bDesfazer = Uf.Bot("Anular o ultimo", 706, 644, 210, CGAP, Tema.Fraco);
            bDesfazer.Click += (s, e) => AnularUltimo();
            // The order of this array matters. MostrarHistorico enables entry 0 and entry 3 by
            // position.
            hisBotoes = new Control[] { bDizer, bMao, bRegistos, bDesfazer };
            t.Controls.Add(lResumoHis);
            t.Controls.Add(lContasHis);
            t.Controls.Add(lstHis);
            foreach (Control c in hisBotoes) t.Controls.Add(c);
            return t;
        }

        // As duas linhas de cima, a lista a ocupar o resto e os botões no fundo.
        void DisporHistorico()
        {
            // Returns until the page and its list exist.
            if (tHis == null || lstHis == null) return;
            int m = E(16), gap = E(10), bh = E(CGAP);
            // The width is never below E(300), however narrow the page is.
            int w = Math.Max(E(300), tHis.ClientSize.Width - 2 * m);
            int y = E(12);
            lResumoHis.Bounds = new Rectangle(m, y, w, E(26)); y += E(28);
            lContasHis.Bounds = new Rectangle(m, y, w, E(24)); y += E(32);
            // The buttons go to the bottom of the page, but never higher than E(120) plus the gap
            // below the list's top. So the list keeps that minimum height.
            int yb = Math.Max(y + E(120) + gap, tHis.ClientSize.Height - bh - E(12));
            // The list fills from under the two text lines down to the gap above the buttons.
            lstHis.Bounds = new Rectangle(m, y, w, yb - gap - y);
            int x = m;
            foreach (Control b in hisBotoes)
            {
                // All four buttons take E(220) width in a row, starting at the left margin.
                b.Bounds = new Rectangle(x, yb, E(220), bh);
                x += E(220) + gap;
            }
        }

        /// <summary>
        /// Newest session first under a header line, every column through FORMATO_HIS; pending
        /// sessions show the count the app made and no money.
        /// </summary>
        void MostrarHistorico()
        {
            if (lstHis == null || hist == null) return;
            // The summary spans DateTime.MinValue to DateTime.MaxValue, which is every session in
            // the history.
            Contas ct = new Contas(hist, diario);
            Contas.Periodo p = ct.Resumo(DateTime.MinValue, DateTime.MaxValue, stock);
            lResumoHis.Text = p.Sessoes + (p.Sessoes == 1 ? " sessao" : " sessoes") + "  ·  "
                + (p.Minutos > 0 ? Relogio(TimeSpan.FromMinutes(p.Minutos)) : "0 min") + " a pescar  ·  " + p.Lances + " lances  ·  " + p.Peixes + " peixes";
            // The per-hour figure appears only when minutes are above 0. For example, a profit of
            // 9000 over 90 minutes shows as 6000 per hour.
            double horas = p.Minutos / 60.0;
            lContasHis.Text = "valor " + Mil(p.Valor) + "  ·  custo " + Mil(p.Custo) + "  ·  lucro " + DevSinal(p.Lucro)
                + (horas > 0 ? "  ·  " + DevSinal((long)Math.Round(p.Lucro / horas)) + " por hora" : string.Empty)
                + (p.PorRegistar > 0 ? "  ·  " + p.PorRegistar + " por registar" : string.Empty);
            lContasHis.ForeColor = p.PorRegistar > 0 ? Tema.Amarelo : Tema.Fraco;

            List<Registo.Linha> ls = new List<Registo.Linha>();
            // The header goes through the same FORMATO_HIS as the rows so the columns line up. The
            // day goes in the time column of the list.
            ls.Add(new Registo.Linha("dia", string.Format(FORMATO_HIS, "hora", "min", "lances", "peixe",
                "bruto", "custo", "lucro", "isca"), Nivel.Destaque));
            // The lines are walked from last to first, so the list is reversed from their stored
            // order.
            for (int i = hist.Linhas.Count - 1; i >= 0; i--)
            {
                Historico.Linha l = hist.Linhas[i];
                // The bait is lowercased and the reason, when present, is added after it.
                string isca = (l.Isca ?? string.Empty).ToLower() + (string.IsNullOrEmpty(l.Motivo) ? string.Empty : "  ·  " + l.Motivo);
                // Registered sessions show the catch typed in. Pending ones show the greens
                // instead, with "-" for gross and profit, while the cost is still shown.
                string txt = l.Registado
                    ? string.Format(FORMATO_HIS, l.Inicio.ToString("HH:mm"), l.Minutos, l.Lances, l.Apanhados,
                        Mil(l.Bruto), Mil(l.CustoTotal), DevSinal(l.LucroReal), isca)
                    : string.Format(FORMATO_HIS, l.Inicio.ToString("HH:mm"), l.Minutos, l.Lances, l.Verdes,
                        "-", Mil(l.CustoTotal), "-", isca + "  (por registar)");
                // Pending rows are marked as warnings. Registered ones show as OK at zero or
                // above, and as errors at a loss.
                ls.Add(new Registo.Linha(l.Inicio.ToString("dd/MM"), txt,
                    !l.Registado ? Nivel.Aviso : l.LucroReal >= 0 ? Nivel.Ok : Nivel.Erro));
            }
            if (hist.Linhas.Count == 0) ls.Add(new Registo.Linha(string.Empty, "Ainda nao ha sessoes.", Nivel.Info));
            // The list is emptied before refilling, so repeated calls do not stack rows. TopIndex
            // 0 shows the header and the newest sessions.
            lstHis.Esvaziar();
            lstHis.Juntar(ls);
            lstHis.TopIndex = 0;
            if (hisBotoes != null)
            {
                // The first button needs a pending session, and the last needs something to undo.
                hisBotoes[0].Enabled = hist.PorRegistar() != null;
                hisBotoes[3].Enabled = Seguranca.QuantosAnular > 0;
            }
        }

        // ==================================================================
        // Definições: teclas, decisão, tempos, janela e preços
        // ==================================================================
        TabPage PagDefinicoes()
        {
            TabPage t = new TabPage("Definicoes");
            t.BackColor = Tema.Painel;
            t.AutoScroll = true;

            Caixa gTeclas = Uf.Grupo("Teclas", 0, 12, CW, 212);
            int y = CGAP;
            // The start and stop keys are picked only from function keys, while the two game keys
            // may be digits, letters or function keys.
            cbArrancar = DefTecla(gTeclas, "Arrancar e pausar", Teclas.Funcoes(), cfg.TeclaArrancar, ref y,
                "Funciona mesmo com o jogo a frente");
            cbSair = DefTecla(gTeclas, "Parar", Teclas.Funcoes(), cfg.TeclaSair, ref y,
                "Uma vez: acaba o peixe na linha e pausa. Outra vez: para ja.");
            cbLancar = DefTecla(gTeclas, "Lancar a isca", DefTeclasTodas(), cfg.TeclaLancar, ref y,
                "A tecla do jogo que lanca a isca");
            cbPuxar = DefTecla(gTeclas, "Puxar o peixe", DefTeclasTodas(), cfg.TeclaPuxar, ref y,
                "A tecla do jogo que puxa a linha no minijogo");
            // The photo key starts at a fixed key code rather than a config value.
            cbFoto = DefTecla(gTeclas, "Tirar a fotografia", Teclas.Funcoes(), 0x2D, ref y,
                "Ao calibrar sem atraso, a fotografia sai quando carregares nesta tecla");

            Caixa gDecisao = Uf.Grupo("Decisao", 0, 236, CW, 180);
            int yd = CGAP;
            nMargem = Linha(gDecisao, "Margem dentro da zona", "px", 0, 20, ref yd,
                "Quantos pixeis o cursor tem de estar dentro da zona para puxar");
            PorN(nMargem, cfg.Margem);
            nLatencia = Linha(gDecisao, "Latencia de pior caso", "ms", 0, 500, ref yd,
                "Quanto tempo passa entre ver o cursor e a tecla chegar ao jogo");
            PorN(nLatencia, cfg.LatenciaMax);
            nVelMin = Linha(gDecisao, "Velocidade minima", "px/ms", 0, 5, ref yd,
                "Abaixo disto o cursor conta como parado (medida numa barra de referencia)");
            // Three decimals with a 0.01 step, set after Linha creates the box.
            nVelMin.DecimalPlaces = 3; nVelMin.Increment = 0.01M;
            PorN(nVelMin, (decimal)cfg.VelMin);
            nHold = Linha(gDecisao, "Segurar a tecla", "ms", 10, 1000, ref yd,
                "Quanto tempo cada tecla fica carregada");
            PorN(nHold, cfg.HoldMs);

            // Both Guardar buttons, here and on Avancado, call Guardar(true).
            BotaoEscuro bGuardar = Uf.Bot("Guardar definicoes", 0, 428, 220, 34, Tema.Verde);
            bGuardar.Click += (s, e) => Guardar(true);

            Caixa gTempos = Uf.Grupo("Tempos", 0, 12, CW, 214);
            int yt = CGAP;
            nPausa = Linha(gTempos, "Depois de puxar, esperar", "ms", 0, 10000, ref yt,
                "Entre apanhar o peixe e lancar a isca seguinte");
            PorN(nPausa, cfg.PausaAposPuxar);
            nEspLancar = Linha(gTempos, "Depois de lancar, esperar", "ms", 0, 10000, ref yt,
                "Antes de procurar o minijogo");
            PorN(nEspLancar, cfg.EsperaAposLancar);
            nTimeoutAp = Linha(gTempos, "O minijogo nao apareceu em", "seg.", 10, 600, ref yt,
                "Sem minijogo ate aqui, lanca outra vez (ou pausa, se a opcao estiver ligada)");
            // The config holds milliseconds, but the box shows whole seconds. 45500 shows as 45,
            // because integer division truncates.
            PorN(nTimeoutAp, cfg.TimeoutAparecer / 1000);
            // The minigame limit stays in milliseconds, from 500 up to 120000.
            nTimeoutMg = Linha(gTempos, "Um minijogo dura no maximo", "ms", 500, 120000, ref yt,
                "Passado isto sem puxar, o minijogo conta como falhado");
            PorN(nTimeoutMg, cfg.TimeoutMinijogo);
            nMaxFalhas = Linha(gTempos, "Parar depois de falhas seguidas", "vezes", 1, 100, ref yt,
                "Quantas falhas seguidas terminam a sessao");
            PorN(nMaxFalhas, cfg.MaxFalhasSeguidas);

            Caixa gJanela = Uf.Grupo("Janela do jogo", 0, 238, CW, 136);
            gJanela.Controls.Add(Uf.Rot("Nome da janela", 16, CGAP + 4, 230, Tema.Texto, 9.5f, FontStyle.Regular));
            tJanela = Uf.Txt(250, CGAP, 190, cfg.JanelaEsperada, "Parte do nome da janela do jogo");
            gJanela.Controls.Add(tJanela);
            kFoco = Uf.Chk("So carregar em teclas com o jogo a frente", 16, 68, 420, cfg.VerificarFoco, null);
            kLog = Uf.Chk("Escrever o registo do motor num ficheiro", 16, 96, 420, cfg.LogFicheiro, null);
            gJanela.Controls.Add(kFoco);
            gJanela.Controls.Add(kLog);

            Caixa gPrecos = Uf.Grupo("Precos", 0, 386, CW, 112);
            int yp = CGAP;
            nValor = Linha(gPrecos, "Um peixe vale em media", string.Empty, 0, 100000000, ref yp,
                "Para o estimado do Balanco: peixes contados vezes este valor");
            // The starting value is ValorPorPeixe rounded to a whole number, not a stored setting.
            PorN(nValor, (decimal)Math.Round(ValorPorPeixe()));
            // Changing it redoes the Balanco estimate straight away.
            nValor.ValueChanged += (s, e) => RecalcularBalanco();
            nPrecoCana = Linha(gPrecos, "Uma cana na loja", string.Empty, 0, 100000000, ref yp,
                "O preco de uma cana nova");
            PorN(nPrecoCana, cfg.PrecoCana);
            // Changing the shop price redoes the cost-of-a-cast lines on Stock.
            nPrecoCana.ValueChanged += (s, e) => MostrarPrecos();

            // The save button sits in the left column under the two groups, so Centrar moves it
            // with them.
            colEsq.Add(gTeclas); colEsq.Add(gDecisao); colEsq.Add(bGuardar);
            colDir.Add(gTempos); colDir.Add(gJanela); colDir.Add(gPrecos);
            foreach (Control c in colEsq) t.Controls.Add(c);
            foreach (Control c in colDir) t.Controls.Add(c);
            return t;
        }

        // Uma linha de tecla: o nome e a lista para escolher.
        ComboBox DefTecla(Caixa g, string rot, List<Teclas.Item> itens, int vk, ref int y, string dica)
        {
            // The caption sits 4 pixels lower than the list so the two line up. Each key row takes
            // 34 pixels.
            g.Controls.Add(Uf.Rot(rot, 16, y + 4, 230, Tema.Texto, 9.5f, FontStyle.Regular));
            ComboBox cb = Uf.Combo(250, y, 190, dica);
            Teclas.Encher(cb, itens, vk);
            g.Controls.Add(cb);
            y += 34;
            return cb;
        }

        // Digitos, letras e teclas de funcao: as teclas do jogo podem ser qualquer uma.
        static List<Teclas.Item> DefTeclasTodas()
        {
            // Digits come first, then letters, then function keys, in one list.
            List<Teclas.Item> l = Teclas.Digitos();
            l.AddRange(Teclas.Letras());
            l.AddRange(Teclas.Funcoes());
            return l;
        }

        // ==================================================================
        // Avançado: calibrar, ler o resultado e os números técnicos
        // ==================================================================
        TabPage PagAvancado()
        {
            TabPage t = new TabPage("Avancado");
            t.BackColor = Tema.Painel;
            t.AutoScroll = true;

            Caixa gCal = Uf.Grupo("Calibrar barra do minijogo", 0, 12, CW, 200);
            // The label starts empty. The calibration state is written into it later by
            // MostrarCal.
            lCal = Uf.Rot(string.Empty, 16, 34, 424, Tema.Texto, 9.5f, FontStyle.Bold);
            gCal.Controls.Add(lCal);
            Label dCal = Uf.Rot("Desenha um retangulo a volta da barra, clica no cursor azul e depois na zona cinzenta. "
                + "Com atraso 0 a fotografia sai quando carregares na tecla da fotografia (Definicoes).",
                16, 60, 424, Tema.Apagado, 8.5f, FontStyle.Regular);
            dCal.Height = 52; dCal.TextAlign = ContentAlignment.TopLeft;
            gCal.Controls.Add(dCal);
            gCal.Controls.Add(Uf.Rot("Atraso da fotografia", 16, 120, 230, Tema.Texto, 9.5f, FontStyle.Regular));
            // The delay runs from 0 to 30 seconds. At 0, Calibrar waits for the photo key instead.
            nAtraso = Uf.Num(250, 116, 90, 0, 30, 0, 0, "Segundos ate a fotografia; 0 = espera pela tecla");
            gCal.Controls.Add(nAtraso);
            gCal.Controls.Add(Uf.Rot("seg.", 346, 120, 94, Tema.Fraco, 9f, FontStyle.Regular));
            BotaoEscuro bCal = Uf.Bot("Calibrar barra do minijogo", 16, 154, 260, CGAP, Tema.Azul);
            bCal.Click += (s, e) => CalibrarAgora();
            gCal.Controls.Add(bCal);

            Caixa gRes = Uf.Grupo("Leitura do resultado", 0, 226, CW, 214);
            // The checkbox starts from the config. RecalcularBalanco reads cfg.VerificarResultado
            // directly, not this box.
            kResultado = Uf.Chk("Ler a cor da barra no fim (verde ou vermelho)", 16, CGAP, 420, cfg.VerificarResultado,
                "Sem isto, cada disparo conta como peixe");
            gRes.Controls.Add(kResultado);
            // The lines start at 66, under the checkbox, and the Guardar button follows 4 pixels
            // below the last one.
            int yr = 66;
            nMsVer = Linha(gRes, "Esperar pela cor", "ms", 0, 5000, ref yr,
                "Quanto tempo se procura a cor depois de puxar");
            PorN(nMsVer, cfg.MsVerificar);
            nLimCor = Linha(gRes, "Diferenca minima de cor", string.Empty, 0, 255, ref yr,
                "Quanto o verde (ou o vermelho) tem de passar as outras cores");
            PorN(nLimCor, cfg.LimCor);
            nPixRes = Linha(gRes, "Pixeis para decidir", string.Empty, 1, 10000, ref yr,
                "Quantos pixeis da cor certa bastam");
            PorN(nPixRes, cfg.PixeisResultado);
            BotaoEscuro bGuardar = Uf.Bot("Guardar", 16, yr + 4, 160, 30, Tema.Verde);
            bGuardar.Click += (s, e) => Guardar(true);
            gRes.Controls.Add(bGuardar);

            // O botão fica solto na página: o DisporAvancado põe-no debaixo dos dois primeiros grupos.
            bTecnicos = Uf.Bot("Mostrar definicoes tecnicas", 0, 454, 280, 30, Tema.Fraco);
            // Each click flips the current state of verTecnicos.
            bTecnicos.Click += (s, e) => VerTecnicos(!verTecnicos);

            Caixa gCap = Uf.Grupo("Captura (pixeis do ecra)", 0, 498, CW, 350);
            int yc = CGAP;
            // Each technical box is created and then loaded from the matching config field.
            // CalibrarAgora loads them again after a calibration.
            gCapX = Linha(gCap, "Caixa: esquerda", "px", 0, 20000, ref yc, null); PorN(gCapX, cfg.CapX);
            gCapY = Linha(gCap, "Caixa: topo", "px", 0, 20000, ref yc, null); PorN(gCapY, cfg.CapY);
            gCapW = Linha(gCap, "Caixa: largura", "px", 0, 20000, ref yc, null); PorN(gCapW, cfg.CapW);
            gCapH = Linha(gCap, "Caixa: altura", "px", 0, 20000, ref yc, null); PorN(gCapH, cfg.CapH);
            gColA = Linha(gCap, "Coluna A", "px", 0, 20000, ref yc, "Coluna lida, em x do ecra"); PorN(gColA, cfg.ColA);
            gColB = Linha(gCap, "Coluna B", "px", 0, 20000, ref yc, "Coluna lida, em x do ecra"); PorN(gColB, cfg.ColB);
            gColC = Linha(gCap, "Coluna C", "px", 0, 20000, ref yc, "Coluna lida, em x do ecra"); PorN(gColC, cfg.ColC);
            gTopo = Linha(gCap, "Barra: topo", "px", 0, 20000, ref yc, "Em y do ecra"); PorN(gTopo, cfg.BarraTopo);
            gFundo = Linha(gCap, "Barra: fundo", "px", 0, 20000, ref yc, "Em y do ecra"); PorN(gFundo, cfg.BarraFundo);

            Caixa gZona = Uf.Grupo("Zona e cursor", 0, 0, CW, 214);
            int yz = CGAP;
            gZMin = Linha(gZona, "Zona: altura minima", "px", 0, 2000, ref yz, null); PorN(gZMin, cfg.ZonaAltMin);
            gZMax = Linha(gZona, "Zona: altura maxima", "px", 0, 2000, ref yz, null); PorN(gZMax, cfg.ZonaAltMax);
            gCMin = Linha(gZona, "Cursor: altura minima", "px", 0, 2000, ref yz, null); PorN(gCMin, cfg.CurAltMin);
            gCMax = Linha(gZona, "Cursor: altura maxima", "px", 0, 2000, ref yz, null); PorN(gCMax, cfg.CurAltMax);
            // Between 1 and 3 of the three read columns must see the bar.
            gColMin = Linha(gZona, "Colunas que bastam", "de 3", 1, 3, ref yz,
                "Quantas das tres colunas tem de ver a barra"); PorN(gColMin, cfg.ColunasMin);

            Caixa gRitmo = Uf.Grupo("Ritmo da leitura", 0, 0, CW, 180);
            int yi = CGAP;
            nScan = Linha(gRitmo, "Entre leituras no minijogo", "ms", 0, 200, ref yi, null); PorN(nScan, cfg.PeriodoScan);
            nEspera = Linha(gRitmo, "Entre leituras a espera", "ms", 0, 2000, ref yi, null); PorN(nEspera, cfg.PeriodoEspera);
            nMs1 = Linha(gRitmo, "Margem menos 1 depois de", "ms", 0, 120000, ref yi, null); PorN(nMs1, cfg.MsMargem1);
            nMs0 = Linha(gRitmo, "Margem a 0 depois de", "ms", 0, 120000, ref yi, null); PorN(nMs0, cfg.MsMargem0);

            advEsq.Add(gCal); advEsq.Add(gRes); advEsq.Add(gCap);
            advDir.Add(gZona); advDir.Add(gRitmo);
            // These are the three groups that VerTecnicos shows or hides. The first two groups and
            // the button stay visible.
            tecnicos = new Control[] { gCap, gZona, gRitmo };
            foreach (Control c in advEsq) t.Controls.Add(c);
            foreach (Control c in advDir) t.Controls.Add(c);
            t.Controls.Add(bTecnicos);
            // Os técnicos começam escondidos.
            VerTecnicos(false);
            return t;
        }

        /// <summary>
        /// Opens Calibrar with the delay from nAtraso and the photo key (the Ajuda one in the
        /// player view, else the Definicoes one; 0 lets Calibrar use its own). On OK the box
        /// becomes the capture rectangle, the bar runs from its top to its bottom with the three
        /// columns at a third, a half and two thirds of its width, the screen size is stored
        /// as the calibration size, and each colour sample taken replaces its thresholds.
        /// </summary>
        void CalibrarAgora()
        {
            // The delay is 0 when the Avancado box does not exist.
            int atraso = nAtraso != null ? (int)nAtraso.Value : 0;
            // The Definicoes key is read with 0 as fallback. In the player view, the Ajuda key is
            // read with that value as its fallback.
            int tecla = Teclas.Vk(cbFoto, 0);
            if (vistaJogador && jFoto != null) tecla = Teclas.Vk(jFoto, tecla);
            Rectangle r;
            bool cor, zona;
            // The dialog is disposed when the using block ends, so its results are copied into r
            // and cfg inside it.
            using (Calibrar c = new Calibrar(atraso, tecla))
            {
                // Any result other than OK returns before the config is touched.
                if (c.ShowDialog(this) != DialogResult.OK) return;
                r = c.Regiao;
                cor = c.TemCor; zona = c.TemZona;
                // Each colour sample replaces its own group of thresholds, and only when that
                // sample was taken. A missing sample keeps the old values.
                if (cor)
                {
                    cfg.CurR = c.CurR; cfg.CurG = c.CurG; cfg.CurB = c.CurB;
                    cfg.CurTol = c.CurTol; cfg.CurGR = c.CurGR; cfg.CurBG = c.CurBG;
                }
                if (zona)
                {
                    cfg.ZonaRMin = c.ZonaRMin; cfg.ZonaRMax = c.ZonaRMax; cfg.ZonaNeutro = c.ZonaNeutro;
                    cfg.ZonaAzulMin = c.ZonaAzulMin; cfg.ZonaAzulMax = c.ZonaAzulMax;
                }
            }
            cfg.CapX = r.X; cfg.CapY = r.Y; cfg.CapW = r.Width; cfg.CapH = r.Height;
            // Integer thirds of the box width. A box at x 400 and 90 wide puts the columns at 430,
            // 445 and 460.
            cfg.ColA = r.X + r.Width / 3; cfg.ColB = r.X + r.Width / 2; cfg.ColC = r.X + r.Width * 2 / 3;
            // The bottom is Bottom - 1, the last row inside the box. A box at y 300 and 240 high
            // gives 300 to 539.
            cfg.BarraTopo = r.Y; cfg.BarraFundo = r.Bottom - 1;
            // The full bounds of the primary screen are stored, not its working area.
            Rectangle ecra = Screen.PrimaryScreen.Bounds;
            cfg.CalW = ecra.Width; cfg.CalH = ecra.Height;
            // The config is saved before the boxes are updated, so the file already has the new
            // values.
            cfg.Guardar();
            // Os números técnicos passam a mostrar a calibração, senão o Guardar punha os antigos de volta.
            PorN(gCapX, cfg.CapX); PorN(gCapY, cfg.CapY); PorN(gCapW, cfg.CapW); PorN(gCapH, cfg.CapH);
            PorN(gColA, cfg.ColA); PorN(gColB, cfg.ColB); PorN(gColC, cfg.ColC);
            PorN(gTopo, cfg.BarraTopo); PorN(gFundo, cfg.BarraFundo);
            MostrarCal();
            Reg("calibrado: caixa " + r.Width + "x" + r.Height + " em " + r.X + "," + r.Y + " (ecra " + cfg.CalW + "x" + cfg.CalH + ")"
                + (cor ? "  ·  cursor " + cfg.CurR + "," + cfg.CurG + "," + cfg.CurB : string.Empty)
                + (zona ? "  ·  zona amostrada" : string.Empty), Nivel.Ok);
        }

        // ---------- pequenas ajudas destas páginas ----------

        // Uma linha de legenda e valor à direita, num cartão estreito.
        Label DevLinha(Caixa g, string rot, ref int y)
        {
            // The caption is 120 wide. The value runs from x 136 to 16 pixels short of the card's
            // edge, so a 312-wide card gives it 160.
            g.Controls.Add(Uf.Rot(rot, 16, y, 120, Tema.Fraco, 9f, FontStyle.Regular));
            Label v = Uf.Rot("-", 136, y, g.Width - 152, Tema.Texto, 9.5f, FontStyle.Bold);
            v.TextAlign = ContentAlignment.MiddleRight;
            g.Controls.Add(v);
            // Each call moves the caller's y down by 26, which is how the cards stack their lines.
            y += 26;
            return v;
        }

        // Só escreve o que mudou: há textos que se refazem a cada tique.
        static void DevTexto(Label l, string t, Color c)
        {
            // A null label is skipped, so callers can pass labels of pages not built yet.
            if (l == null) return;
            if (l.Text != t) l.Text = t;
            if (l.ForeColor != c) l.ForeColor = c;
        }

        /// <summary>
        /// Only positive values get a "+". Zero and negative values are written by Mil alone.
        /// </summary>
        static string DevSinal(long v) { return (v > 0 ? "+" : string.Empty) + Mil(v); }
    }
}
