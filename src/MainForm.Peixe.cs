/*
 * Builds and refreshes the player's "O meu peixe" tab: what is stored (fish and lake items, each
 * row with its count, value and sell / lose buttons), the manual catch and other-day card, the
 * money cards (stored value, spent, received, overall), the stored value split by kind, the baits
 * with their buy and sell buttons, and the latest diary records. PagMeuPeixe creates every control
 * once; MostrarMeuPeixe fills them from stock, ofi and diario, places the rows that are in use and
 * stacks the cards through Base, then centres the two columns. It also holds the recycling dialog
 * shared with the Oficina tab and the sale of one stored row.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace PescaAuto
{
    public partial class MainForm
    {
        /// <summary>
        /// Only creates, places and wires the controls. Rows, buttons and cards that depend on how
        /// many things there are get their real bounds in MostrarMeuPeixe.
        /// </summary>
        TabPage PagMeuPeixe()
        {
            // AutoScroll lets the two stacked columns scroll when the cards grow taller than the
            // tab, which happens as more rows are placed by MostrarMeuPeixe.
            TabPage t = new TabPage("O meu peixe");
            t.BackColor = Tema.Painel;
            t.AutoScroll = true;

            // ===================== esquerda: o que tenho guardado =====================
            cGuardado = Uf.Grupo("O que tenho guardado", 0, 12, CW, 400);
            cGuardado.Controls.Add(Uf.Rot("Peixe e itens", 16, 34, 170, Tema.Fraco, 9f, FontStyle.Regular));
            Label hTenho = Uf.Rot("Tenho", 190, 34, 50, Tema.Fraco, 9f, FontStyle.Regular);
            hTenho.TextAlign = ContentAlignment.MiddleRight;
            Label hVale = Uf.Rot("Vale", 244, 34, 82, Tema.Fraco, 9f, FontStyle.Regular);
            hVale.TextAlign = ContentAlignment.MiddleRight;
            cGuardado.Controls.Add(hTenho);
            cGuardado.Controls.Add(hVale);
            // 48 linhas fixas; o MostrarMeuPeixe esconde as que sobram e põe as outras no sítio.
            // k é a cópia de cada volta, para cada botão guardar a sua linha.
            for (int i = 0; i < 48; i++)
            {
                int k = i;
                // Rows are created at y 0. The x positions 16, 190, 244, 334 and 390 match the
                // column headers and the rectangles MostrarMeuPeixe passes to Base, so a column
                // moved here must also be moved there.
                gNome[i] = Uf.Rot(string.Empty, 16, 0, 170, Tema.Texto, 9f, FontStyle.Regular);
                gQtd[i] = Uf.Rot(string.Empty, 190, 0, 50, Tema.Texto, 9f, FontStyle.Bold);
                gQtd[i].TextAlign = ContentAlignment.MiddleRight;
                // The row index is what the handler receives. CorrigirGuardado gets k, not an
                // item, so the row's meaning at click time is whatever the last MostrarMeuPeixe
                // put in gCat and gItem for it.
                Clicavel(gQtd[i], "Clica para corrigir quantos tens", () => CorrigirGuardado(k));
                gValor[i] = Uf.Rot(string.Empty, 244, 0, 82, Tema.Fraco, 9f, FontStyle.Regular);
                gValor[i].TextAlign = ContentAlignment.MiddleRight;
                gVendi[i] = Uf.Bot("Vendi", 334, 0, 52, 24, Tema.Verde);
                gVendi[i].Font = Tema.F(8.5f);
                // The same row can hold a different item after each refresh, because VendiGuardado
                // reads gItem[k] when clicked rather than when wired.
                gVendi[i].Click += (a, b) => VendiGuardado(k);
                gPerdi[i] = Uf.Bot("Perdi", 390, 0, 50, 24, Tema.Vermelho);
                gPerdi[i].Font = Tema.F(8.5f);
                gPerdi[i].Click += (a, b) => PerdiGuardado(k);
                foreach (Control c in new Control[] { gNome[i], gQtd[i], gValor[i], gVendi[i], gPerdi[i] })
                {
                    // Every row control starts hidden, so a tab shown before the first
                    // MostrarMeuPeixe has no empty rows on it.
                    c.Visible = false;
                    cGuardado.Controls.Add(c);
                }
            }
            // o cabeçalho dos itens fica por cima da primeira linha de itens
            gItensCab = Uf.Rot("Itens", 16, 0, 424, Tema.Azul, 9f, FontStyle.Bold);
            gItensCab.Visible = false;
            cGuardado.Controls.Add(gItensCab);
            // Shown only when there is nothing with a count above 0. MostrarMeuPeixe then leaves
            // 44 extra pixels for its 40-pixel height.
            gVazio = Uf.Rot("Ainda não tens peixe nem itens guardados. O que disseres que apanhaste entra aqui.", 16, 60, 424, Tema.Apagado, 8.5f, FontStyle.Italic);
            gVazio.Height = 40;
            gVazio.TextAlign = ContentAlignment.TopLeft;
            gVazio.Visible = false;
            cGuardado.Controls.Add(gVazio);

            // These three buttons also start at y 0. Their real y is set under the last row used.
            bVenderTudo = Uf.Bot("Vendi todo o peixe", 16, 0, 208, CGAP, Tema.Verde);
            Uf.Dicas.SetToolTip(bVenderTudo, "Todo o peixe ao preço do quadro. Se foi a outro preço, usa o Vendi de cada um.");
            bVenderTudo.Click += (a, b) => VenderTudo();
            bPolicia = Uf.Bot("A polícia levou-me coisas", 232, 0, 208, CGAP, Tema.Vermelho);
            Uf.Dicas.SetToolTip(bPolicia, "Escolhes o que te levaram: peixe, itens, iscas ou as canas que levavas");
            bPolicia.Click += (a, b) => PoliciaLevou();
            bReciclei = Uf.Bot("Levei à reciclagem", 16, 0, 208, CGAP, Tema.Azul);
            Uf.Dicas.SetToolTip(bReciclei, "Colchão dá 5 molas, motor 5 tubos, satélite 5 parafusos. As peças vão para a Oficina.");
            bReciclei.Click += (a, b) => Reciclar();
            cGuardado.Controls.Add(bVenderTudo);
            cGuardado.Controls.Add(bPolicia);
            cGuardado.Controls.Add(bReciclei);

            // ===================== esquerda: registar à mão e noutro dia =====================
            cRegistarAMao = Uf.Grupo("Esqueceste-te de alguma coisa?", 0, 424, CW, HAMAO);
            bAMao = Uf.Bot("Registar uma pesca à mão", 16, CGAP + 4, 208, CGAP, Tema.Azul);
            bAMao.Click += (a, b) => AbrirApanhado(null);
            gAMao = Uf.Rot("Pescaste sem a app? Diz o que apanhaste, com que isca e quantas gastaste.", 232, CGAP, 208, Tema.Apagado, 8.5f, FontStyle.Regular);
            gAMao.Height = 42;
            gAMao.TextAlign = ContentAlignment.MiddleLeft;
            bOutroDia = Uf.Bot("Foi noutro dia...", 16, 84, 208, CGAP, Tema.Fraco);
            Uf.Dicas.SetToolTip(bOutroDia, "O que registares a seguir fica no dia e na hora que escolheres");
            bOutroDia.Click += (a, b) => OutroDia();
            // Left empty here. Its text comes from MostrarOutroDia, which MostrarMeuPeixe calls on
            // each refresh.
            lOutroDia = Uf.Rot(string.Empty, 16, 118, 424, Tema.Apagado, 8.5f, FontStyle.Regular);
            lOutroDia.Height = 34;
            lOutroDia.TextAlign = ContentAlignment.TopLeft;
            cRegistarAMao.Controls.Add(bAMao);
            cRegistarAMao.Controls.Add(gAMao);
            cRegistarAMao.Controls.Add(bOutroDia);
            cRegistarAMao.Controls.Add(lOutroDia);

            // ===================== direita: as contas =====================
            cContas = Uf.Grupo("As minhas contas", 0, 12, CW, 176);
            cContas.Controls.Add(Uf.Rot("O que tenho guardado vale", 16, CGAP + 2, 250, Tema.Texto, 9.5f, FontStyle.Regular));
            cvPeixe = Uf.Rot("-", 270, CGAP, 170, Tema.Texto, 11f, FontStyle.Bold);
            cvSoPeixe = Uf.Rot(string.Empty, 16, 58, 424, Tema.Apagado, 8.5f, FontStyle.Regular);
            cContas.Controls.Add(Uf.Rot("Já gastei", 16, 86, 250, Tema.Texto, 9.5f, FontStyle.Regular));
            cvGastei = Uf.Rot("-", 270, 84, 170, Tema.Vermelho, 10f, FontStyle.Bold);
            cContas.Controls.Add(Uf.Rot("Já recebi", 16, 112, 250, Tema.Texto, 9.5f, FontStyle.Regular));
            cvRecebi = Uf.Rot("-", 270, 110, 170, Tema.Verde, 10f, FontStyle.Bold);
            // This text is replaced on each refresh by a winning or losing label that depends on
            // the sign of the total.
            cvTotalRot = Uf.Rot("Ao todo", 16, 142, 250, Tema.Texto, 10.5f, FontStyle.Bold);
            cvTotal = Uf.Rot("-", 270, 140, 170, Tema.Verde, 12f, FontStyle.Bold);
            // Right alignment keeps the four amounts lined up at the same right edge, at x 440.
            foreach (Label l in new[] { cvPeixe, cvGastei, cvRecebi, cvTotal }) l.TextAlign = ContentAlignment.MiddleRight;
            Uf.Dicas.SetToolTip(cvTotal, "O que recebeste - o que gastaste + o que ainda tens");
            foreach (Label l in new[] { cvPeixe, cvSoPeixe, cvGastei, cvRecebi, cvTotalRot, cvTotal }) cContas.Controls.Add(l);

            // ===================== direita: tudo o que tenho, às fatias =====================
            cPartes = Uf.Grupo("Tudo o que tenho", 0, 200, CW, HPARTES);
            // Slice i uses nomes[i], dicas[i], and index i of the valores and quantos arrays in
            // MostrarMeuPeixe. Adding or reordering a slice means changing all four in step.
            string[] nomes = { "Peixe", "Itens", "Iscas", "Materiais da Oficina", "Canas", "Armadilhas" };
            string[] dicas = {
                "Cada peixe ao preço do quadro (o «Vale» de cima)",
                "Cada item ao seu preço",
                "As iscas que se vendem, ao preço de hoje. As que são só para isca não contam.",
                "Os materiais ao «Preço hoje» da Oficina",
                "Cada cana pelo que ainda vale: o que custou vezes a percentagem que lhe resta",
                "Cada armadilha pelo que custou"
            };
            // MostrarMeuPeixe writes pQtd and pValor for all six slices, so NPARTES must be at
            // least 6. Rows past the names exist but stay hidden.
            for (int i = 0; i < NPARTES; i++)
            {
                // Rows are 24 pixels apart from y 34; for example the sixth slice, index 5, sits
                // at y 154.
                int y = 34 + i * 24;
                pNome[i] = Uf.Rot(i < nomes.Length ? nomes[i] : string.Empty, 16, y, 200, Tema.Texto, 9f, FontStyle.Regular);
                pQtd[i] = Uf.Rot(string.Empty, 220, y, 80, Tema.Fraco, 9f, FontStyle.Regular);
                pQtd[i].TextAlign = ContentAlignment.MiddleRight;
                pValor[i] = Uf.Rot(string.Empty, 304, y, 136, Tema.Texto, 9f, FontStyle.Bold);
                pValor[i].TextAlign = ContentAlignment.MiddleRight;
                // The tooltip goes on both the name and the amount, so hovering either one
                // explains how that slice is valued.
                if (i < dicas.Length) { Uf.Dicas.SetToolTip(pNome[i], dicas[i]); Uf.Dicas.SetToolTip(pValor[i], dicas[i]); }
                // só há tantas fatias como nomes: as outras linhas ficam escondidas
                pNome[i].Visible = pQtd[i].Visible = pValor[i].Visible = i < nomes.Length;
                cPartes.Controls.Add(pNome[i]);
                cPartes.Controls.Add(pQtd[i]);
                cPartes.Controls.Add(pValor[i]);
            }

            // ===================== direita: as iscas =====================
            cIscas = Uf.Grupo("As minhas iscas", 0, 452, CW, 360);
            cIscas.Controls.Add(Uf.Rot("Isca", 16, 34, 120, Tema.Fraco, 9f, FontStyle.Regular));
            Label hTens = Uf.Rot("Tenho", 140, 34, 50, Tema.Fraco, 9f, FontStyle.Regular);
            hTens.TextAlign = ContentAlignment.MiddleRight;
            Label hCada = Uf.Rot("Custou cada", 194, 34, 92, Tema.Fraco, 9f, FontStyle.Regular);
            hCada.TextAlign = ContentAlignment.MiddleRight;
            cIscas.Controls.Add(hTens);
            cIscas.Controls.Add(hCada);
            // Unlike the stored rows, bait rows keep fixed positions, 58 + i × 28. Row i always
            // shows stock.Isca[i]; for example row 3 is at y 142.
            for (int i = 0; i < NISCA; i++)
            {
                int k = i;
                int y = 58 + i * 28;
                xNome[i] = Uf.Rot(string.Empty, 16, y, 120, Tema.Texto, 9f, FontStyle.Regular);
                xQtd[i] = Uf.Rot(string.Empty, 140, y, 50, Tema.Texto, 9f, FontStyle.Bold);
                xQtd[i].TextAlign = ContentAlignment.MiddleRight;
                // As with the stored rows, only the index k is captured, and the bait behind it is
                // whatever sits at that index when clicked.
                Clicavel(xQtd[i], "Clica para corrigir quantas tens", () => CorrigirIsca(k));
                xCada[i] = Uf.Rot(string.Empty, 194, y, 92, Tema.Fraco, 9f, FontStyle.Regular);
                xCada[i].TextAlign = ContentAlignment.MiddleRight;
                xComprei[i] = Uf.Bot("Comprei", 294, y, 72, 24, Tema.Amarelo);
                xComprei[i].Font = Tema.F(8.5f);
                xComprei[i].Click += (a, b) => CompreiIsca(k);
                xVendi[i] = Uf.Bot("Vendi", 370, y, 70, 24, Tema.Verde);
                xVendi[i].Font = Tema.F(8.5f);
                xVendi[i].Click += (a, b) => VendiIsca(k);
                foreach (Control c in new Control[] { xNome[i], xQtd[i], xCada[i], xComprei[i], xVendi[i] })
                {
                    c.Visible = false;
                    cIscas.Controls.Add(c);
                }
            }
            // The note and the licence button start at y 0. MostrarMeuPeixe places them under the
            // last bait row.
            xNota = Uf.Rot("O preço é o de UMA. O número não bate certo com o jogo? Clica nele para o corrigir.", 16, 0, 424, Tema.Apagado, 8.5f, FontStyle.Regular);
            xNota.Height = 34;
            xNota.TextAlign = ContentAlignment.TopLeft;
            bLicenca = Uf.Bot("Paguei a licença", 16, 0, 208, CGAP, Tema.Amarelo);
            Uf.Dicas.SetToolTip(bLicenca, "A licença de pesca ou a segunda via: entram no que gastaste");
            bLicenca.Click += (a, b) => PagueiLicenca();
            cIscas.Controls.Add(xNota);
            cIscas.Controls.Add(bLicenca);

            // ===================== direita: os últimos registos =====================
            cRegistos = Uf.Grupo("Últimos registos", 0, 824, CW, 292);
            lstRegistos = new Registo();
            lstRegistos.Proporcional = true;
            lstRegistos.Seguir = false;
            lstRegistos.CarHora = 11;
            // The list takes 200 of the card's 292 pixels, leaving the band at y 244 for the two
            // buttons below it.
            lstRegistos.Bounds = new Rectangle(12, 34, 432, 200);
            Uf.Dicas.SetToolTip(lstRegistos, "Duplo clique num registo para o ver e corrigir");
            // registosNaLista tem os eventos pela mesma ordem das linhas
            lstRegistos.DoubleClick += (a, b) =>
            {
                // SelectedIndex is -1 with no selection. The upper bound also covers the "no
                // records yet" line, which sits at index 0 while registosNaLista is empty, so
                // double-clicking it opens nothing.
                int k = lstRegistos.SelectedIndex;
                if (k >= 0 && k < registosNaLista.Count) AbrirRegistos(registosNaLista[k]);
            };
            bAnular = Uf.Bot("Anular o último", 16, 244, 208, CGAP, Tema.Amarelo);
            bAnular.Click += (a, b) => AnularUltimo();
            bTodosRegistos = Uf.Bot("Ver e corrigir todos", 232, 244, 208, CGAP, Tema.Azul);
            bTodosRegistos.Click += (a, b) => AbrirRegistos(null);
            cRegistos.Controls.Add(lstRegistos);
            cRegistos.Controls.Add(bAnular);
            cRegistos.Controls.Add(bTodosRegistos);

            // The card order in these lists is the top-to-bottom order of each column. Both lists
            // are handed to Centrar at the end of every MostrarMeuPeixe.
            peiEsq.Add(cGuardado); peiEsq.Add(cRegistarAMao);
            peiDir.Add(cContas); peiDir.Add(cPartes); peiDir.Add(cIscas); peiDir.Add(cRegistos);
            foreach (Control c in peiEsq) t.Controls.Add(c);
            foreach (Control c in peiDir) t.Controls.Add(c);
            return t;
        }

        /// <summary>
        /// Returns at once until the tab is built. Any exception goes to Falhou; the columns are
        /// centred last, because the card heights have just changed.
        /// </summary>
        void MostrarMeuPeixe()
        {
            // The page can be refreshed before the tab is built or before stock exists. Either
            // case returns before any control is touched.
            if (cGuardado == null || stock == null) return;
            try
            {
                // ---------- o que tenho guardado: o peixe primeiro, depois os itens
                var linhas = new List<KeyValuePair<string, Stock.Item>>();
                // Only entries with a count above 0 get a row. If fish and items together pass 48,
                // only the first 48 are shown.
                foreach (Stock.Item it in stock.Peixe) if (it.Total > 0) linhas.Add(new KeyValuePair<string, Stock.Item>("peixe", it));
                foreach (Stock.Item it in stock.Itens) if (it.Total > 0) linhas.Add(new KeyValuePair<string, Stock.Item>("item", it));
                // Rows start at y 60, just below the headers at y 34.
                int y = 60;
                bool cabItens = false;
                for (int i = 0; i < 48; i++)
                {
                    bool v = i < linhas.Count;
                    gNome[i].Visible = gQtd[i].Visible = gValor[i].Visible = gVendi[i].Visible = gPerdi[i].Visible = v;
                    // Clearing the category and name of unused rows makes a late click on a hidden
                    // row do nothing, since VendiGuardado checks gItem for null.
                    if (!v) { gCat[i] = null; gItem[i] = null; continue; }
                    string cat = linhas[i].Key;
                    Stock.Item it = linhas[i].Value;
                    // a primeira linha de itens leva o cabeçalho por cima
                    if (cat == "item" && !cabItens)
                    {
                        cabItens = true;
                        // The header takes 30 pixels above the first item. For example, with two
                        // fish the rows sit at 60 and 88, y becomes 116, the header is placed at
                        // 120 and the first item row at 146.
                        Base(gItensCab, new Rectangle(16, y + 4, 424, 25));
                        y += 30;
                    }
                    gCat[i] = cat; gItem[i] = it.Nome;
                    gNome[i].Text = Bonito(it.Nome);
                    gQtd[i].Text = it.Total.ToString();
                    // The cast to long keeps Total × Preco from overflowing int; 3000 items at
                    // 1.000.000 each is already past the int range.
                    gValor[i].Text = it.Preco > 0 ? Mil((long)it.Total * it.Preco) : "-";
                    Uf.Dicas.SetToolTip(gValor[i], it.Preco > 0 ? "a " + Mil(it.Preco) + " cada" : "sem preço");
                    Base(gNome[i], new Rectangle(16, y, 170, 25));
                    Base(gQtd[i], new Rectangle(190, y, 50, 25));
                    Base(gValor[i], new Rectangle(244, y, 82, 25));
                    Base(gVendi[i], new Rectangle(334, y, 52, 24));
                    Base(gPerdi[i], new Rectangle(390, y, 50, 24));
                    y += 28;
                }
                gItensCab.Visible = cabItens;
                gVazio.Visible = linhas.Count == 0;
                // With no rows, y goes from 60 to 104, so the buttons at by = 114 sit below the
                // empty-state text, which runs from 60 to 100.
                if (linhas.Count == 0) y += 44;
                int by = y + 10;
                Base(bVenderTudo, new Rectangle(16, by, 208, CGAP));
                Base(bPolicia, new Rectangle(232, by, 208, CGAP));
                Base(bReciclei, new Rectangle(16, by + 40, 208, CGAP));
                bool temPeixe = false;
                foreach (Stock.Item it in stock.Peixe) if (it.Total > 0) temPeixe = true;
                bVenderTudo.Enabled = temPeixe;
                // The recycling button is enabled by the same check Reciclar uses: at least one
                // stored item with a recycling rule.
                bReciclei.Enabled = OpcoesReciclar().Count > 0;
                // The card ends 16 pixels under the second button row. For example, two fish give
                // y 116 and by 126, so the height is 126 + 40 + CGAP + 16.
                int altG = by + 40 + CGAP + 16;
                Base(cGuardado, new Rectangle(0, 12, CW, altG));
                Base(cRegistarAMao, new Rectangle(0, 12 + altG + 12, CW, HAMAO));
                MostrarOutroDia();

                // ---------- tudo o que tenho, às fatias (pela ordem dos nomes do PagMeuPeixe)
                int qIscas = 0; long vIscas = 0;
                // as iscas só contam se se vendem, como no EmMao
                foreach (Stock.Item it in stock.Isca) { qIscas += it.Total; if (it.Vende) vIscas += (long)it.Total * it.Preco; }
                // Materials are counted only when ofi exists; otherwise that slice shows 0.
                int qMat = 0;
                if (ofi != null) foreach (Oficina.Material m in ofi.Materiais) qMat += m.Qtd;
                Canas cs = CanasDoEcra();
                long vCanas = 0;
                // Each rod is valued separately by ValorQueResta, and the sum becomes the rods
                // slice.
                for (int i = 0; i < cs.Quantas; i++) vCanas += cs.ValorQueResta(i);
                int arm = ofi != null ? ofi.Armadilhas : 0;
                // The order here is the slice order of nomes. Without ofi, materials and traps are
                // 0. The trap cost counts only while the count of traps is above 0.
                long[] valores = {
                    stock.ValorStock(), stock.ValorItens(), vIscas,
                    ofi != null ? ofi.ValorMateriais() : 0,
                    vCanas, arm > 0 ? ofi.CustoArmadilhas : 0
                };
                // PeixeSomar adds entries with a count of 0 too, but they add nothing, so these
                // counts match the rows that are shown.
                int[] quantos = { PeixeSomar(stock.Peixe), PeixeSomar(stock.Itens), qIscas, qMat, cs.Quantas, arm };
                long guardado = 0;
                for (int i = 0; i < valores.Length; i++)
                {
                    guardado += valores[i];
                    pQtd[i].Text = quantos[i].ToString();
                    pValor[i].Text = Mil(valores[i]);
                    // A slice worth 0 or less is drawn in the dimmed colour, so empty slices fade
                    // while keeping their count.
                    pValor[i].ForeColor = valores[i] > 0 ? Tema.Texto : Tema.Apagado;
                }

                // ---------- as contas
                cvPeixe.Text = Mil(guardado);
                cvSoPeixe.Text = "Só o peixe vale " + Mil(valores[0]) + "  ·  o resto está em «Tudo o que tenho»";
                cvGastei.Text = Mil(stock.Investido);
                cvRecebi.Text = Mil(stock.Ganhos);
                // Received minus spent plus stored. For example, 50.000 received, 80.000 spent and
                // 45.000 stored give 15.000, shown with a leading "+" under the winning label.
                // Exactly 0 also counts as winning, but gets no sign.
                long total = stock.Ganhos - stock.Investido + guardado;
                cvTotalRot.Text = total >= 0 ? "Ao todo estás a ganhar" : "Ao todo estás a perder";
                cvTotal.Text = (total > 0 ? "+" : string.Empty) + Mil(total);
                cvTotal.ForeColor = total >= 0 ? Tema.Verde : Tema.Vermelho;

                // ---------- as iscas
                int nIsca = 0;
                for (int i = 0; i < NISCA; i++)
                {
                    // Rows past the number of baits are hidden. Baits past NISCA get no row.
                    bool v = i < stock.Isca.Count;
                    xNome[i].Visible = xQtd[i].Visible = xCada[i].Visible = xComprei[i].Visible = xVendi[i].Visible = v;
                    if (!v) continue;
                    Stock.Item it = stock.Isca[i];
                    xNome[i].Text = Bonito(it.Nome);
                    xQtd[i].Text = it.Total.ToString();
                    xQtd[i].ForeColor = it.Total > 0 ? Tema.Texto : Tema.Apagado;
                    // The average cost is rounded to a whole number and shown only while some of
                    // that bait is held; with none it shows "-".
                    xCada[i].Text = it.Total > 0 ? Mil((long)Math.Round(it.CustoMedio)) : "-";
                    // Vendi is disabled at a count of 0, but Comprei stays enabled so a bait that
                    // has run out can be bought again.
                    xVendi[i].Enabled = it.Total > 0;
                    nIsca++;
                }
                // Max reserves one row's space even with no baits, so the note never climbs onto
                // the header. For example, 3 baits give 58 + 84 = 142, with the note at 146 and
                // the licence button at 186.
                int fimI = 58 + Math.Max(1, nIsca) * 28;
                Base(xNota, new Rectangle(16, fimI + 4, 424, 34));
                Base(bLicenca, new Rectangle(16, fimI + 44, 208, CGAP));
                int altI = fimI + 44 + CGAP + 16;
                Base(cIscas, new Rectangle(0, 452, CW, altI));
                Base(cRegistos, new Rectangle(0, 452 + altI + 12, CW, 292));

                // ---------- os últimos registos, o mais recente primeiro
                List<Evento> ultimos = diario != null ? diario.Ultimos(40) : new List<Evento>();
                var ls = new List<Registo.Linha>();
                foreach (Evento e in ultimos)
                {
                    // Sales and collections show as Ok; purchases, losses and thefts as warnings;
                    // any other type as information.
                    Nivel n = e.Tipo == "venda" || e.Tipo == "recolha" ? Nivel.Ok
                        : e.Tipo == "compra" || e.Tipo == "perda" || e.Tipo == "roubo" ? Nivel.Aviso : Nivel.Info;
                    ls.Add(new Registo.Linha(e.Quando.ToString("dd/MM HH:mm"), e.Frase(), n));
                }
                if (ls.Count == 0) ls.Add(new Registo.Linha(string.Empty, "Ainda não há registos.", Nivel.Info));
                lstRegistos.Esvaziar();
                lstRegistos.Juntar(ls);
                // The list is scrolled back to its first line, so the newest record is in view
                // after each refresh.
                lstRegistos.TopIndex = 0;
                // Stored only after the list is refilled, so the double-click index always points
                // into the same events as the lines shown.
                registosNaLista = ultimos;
                // The undo button is enabled and described from Seguranca's pending count, and its
                // tooltip names the next action to undo.
                bAnular.Enabled = Seguranca.QuantosAnular > 0;
                Uf.Dicas.SetToolTip(bAnular, Seguranca.QuantosAnular > 0 ? "Anular: " + Seguranca.ProximoAnular : "Não há nada para anular");
            }
            catch (Exception ex) { Falhou("o meu peixe", ex); }
            // Centrar sits outside the try, so the columns are still centred after a failure
            // partway through the refresh.
            Centrar(tPeixe, peiEsq, peiDir, CW, CW);
        }

        /// <summary>Soma o que há de cada coisa numa lista do stock.</summary>
        static int PeixeSomar(List<Stock.Item> l)
        {
            int n = 0;
            foreach (Stock.Item it in l) n += it.Total;
            return n;
        }

        // Vendi parte do que está guardado nesta linha, ao preço que o jogo deu.
        void VendiGuardado(int i)
        {
            // Rows cleared by MostrarMeuPeixe hold null and do nothing. Filled rows pass their
            // category and item name.
            if (gItem[i] != null) VenderGuardado(gCat[i], gItem[i]);
        }

        // A venda de parte de um peixe ou item guardado (desta página e do Stock).
        void VenderGuardado(string cat, string nome)
        {
            // The item is looked up again by category and name at click time, so the count offered
            // is the current one, not the one last drawn on the row.
            Stock.Item it = stock.Achar(op.Lista(cat), nome);
            // Não se vende o que não se tem.
            if (it == null || it.Total <= 0) return;
            int q, p;
            // The dialog starts with the whole count and the stored price, and Maximo stops the
            // quantity from going past what is held.
            using (Compra c = new Compra("Vendi " + Bonito(it.Nome).ToLower(),
                "Quantos vendeste e a quanto cada? (tens " + it.Total + ")", it.Total, it.Preco, null, 0, null, true))
            {
                c.Maximo(it.Total);
                if (c.ShowDialog(this) != DialogResult.OK) return;
                // The values are copied before the using block disposes the dialog.
                q = c.Qtd; p = c.Preco;
            }
            // Antes is called with a description of the sale before anything changes, then the
            // sale, the log line and finally Depois, the same order used by the other changes on
            // these tabs.
            Antes("venda de " + q + " " + it.Nome);
            op.Vender(cat, it.Nome, q, p);
            Reg("vendi " + q + " " + Bonito(it.Nome).ToLower() + " por " + Mil((long)q * p), Nivel.Ok);
            Depois();
        }

        /// <summary>
        /// The items in stock that have a recycling rule, one option each, with the part price from
        /// the Oficina and the item's own price. A rule repeated for the same item is offered once,
        /// as Catalogo.Recicla only ever uses the first.
        /// </summary>
        List<Reciclei.Opcao> OpcoesReciclar()
        {
            List<Reciclei.Opcao> r = new List<Reciclei.Opcao>();
            // Without stock the list is empty, which keeps bReciclei disabled and makes Reciclar
            // return.
            if (stock == null) return r;
            foreach (Catalogo.Peca p in Catalogo.Reciclagem(cfg))
            {
                Stock.Item it = stock.Achar(stock.Itens, p.Item);
                // Items that are not stored, or have a count of 0, get no option, even if a rule
                // exists for them.
                if (it == null || it.Total <= 0) continue;
                bool ja = false;
                // The comparison ignores case, so the same item named with different capitals is
                // offered only once.
                foreach (Reciclei.Opcao o in r) if (string.Compare(o.Item, it.Nome, true) == 0) ja = true;
                if (ja) continue;
                Reciclei.Opcao opcao = new Reciclei.Opcao();
                opcao.Item = it.Nome; opcao.Peca = p.Nome; opcao.Tem = it.Total; opcao.PorUm = p.PorUm;
                // Without ofi the part price is 0. The item's own stock price is still passed
                // along.
                opcao.PrecoPeca = ofi != null ? ofi.PrecoMercado(p.Nome, stock) : 0;
                opcao.PrecoItem = it.Preco;
                r.Add(opcao);
            }
            return r;
        }

        // Levei itens à reciclagem: saem do stock e as peças entram nos materiais da Oficina.
        void Reciclar()
        {
            List<Reciclei.Opcao> ops = OpcoesReciclar();
            // Returns silently when there is nothing to recycle, the same case in which the button
            // is disabled.
            if (ops.Count == 0) return;
            string item; int qtd;
            using (Reciclei d = new Reciclei(ops))
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                // Item and quantity are copied before the using block disposes the dialog.
                item = d.Item; qtd = d.Qtd;
            }
            Antes("reciclagem de " + qtd + " " + item);
            Catalogo.Peca peca; int pecas;
            // When this returns false, neither the log line nor Depois runs, although Antes has
            // already been called.
            if (!op.Reciclar(item, qtd, out peca, out pecas)) return;
            // The log line uses the part and the count of parts handed back through the out
            // parameters.
            Reg("reciclei " + qtd + " " + Bonito(item).ToLower() + ": " + Evento.Quantos(pecas, peca.Nome) + " na oficina", Nivel.Ok);
            Depois();
        }
    }
}
