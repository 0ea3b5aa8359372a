/*
 * Builds the results tab and refreshes it from the history. The period buttons set resModo and
 * resRecua. Periodo turns those into a date range and a label. MostrarResultados then runs Contas
 * over hist and diario and fills the summary numbers, the profit chart, the day-by-day list, the
 * per-bait drop table and the catch-or-buy comparison. Every click handler changes one of the
 * shared fields (resModo, resRecua, rIscaDrop) and then redraws everything through
 * MostrarResultados. PagResultados must run first, because the refresh returns early while
 * rPeriodo is still null. CopiarResumo repeats the same summary as text for the clipboard.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PescaAuto
{
    public partial class MainForm : Form
    {
        // ---------- resultados -------------------------------------------------
        TabPage PagResultados()
        {
            // Creates every control of the tab once; the texts start blank or as "-" and are
            // filled by MostrarResultados.
            TabPage t = new TabPage("Resultados");
            t.BackColor = Tema.Painel;
            t.AutoScroll = true;

            // Groups go into two column lists, resEsq (period, numbers, chart) and resDir (days,
            // drops, comparison), which Centrar lays out at the end of each refresh.
            Caixa quando = Uf.Grupo("Quando", 0, 12, CW, 112);
            string[] nomes = { "Hoje", "Semana", "Mês", "Sempre" };
            for (int i = 0; i < 4; i++)
            {
                // Each handler needs its own copy of the index; a for-loop variable is shared, so
                // without the copy every button would read i after the loop, which is 4.
                int k = i;
                rModo[i] = Uf.Bot(nomes[i], 16 + i * 106, CGAP, 98, CGAP, Tema.Azul);
                // Choosing a mode always resets resRecua, so the new mode opens on the current
                // day, week or month.
                rModo[i].Click += (a, b) => { resModo = k; resRecua = 0; MostrarResultados(); };
                quando.Controls.Add(rModo[i]);
            }
            rAntes = Uf.Bot("‹", 16, 72, 36, 28, Tema.Fraco);
            // resRecua has no upper bound; each click only moves the range one more period into
            // the past.
            rAntes.Click += (a, b) => { resRecua++; MostrarResultados(); };
            rDepois = Uf.Bot("›", 404, 72, 36, 28, Tema.Fraco);
            // Going forward stops at 0, so a future period is never shown; MostrarResultados also
            // disables this button at 0.
            rDepois.Click += (a, b) => { if (resRecua > 0) resRecua--; MostrarResultados(); };
            rPeriodo = Uf.Rot("", 58, 74, 340, Tema.Texto, 10f, FontStyle.Bold);
            rPeriodo.TextAlign = ContentAlignment.MiddleCenter;
            quando.Controls.Add(rAntes);
            quando.Controls.Add(rDepois);
            quando.Controls.Add(rPeriodo);

            Caixa nums = Uf.Grupo("Os números", 0, 136, CW, 246);
            string[] caps = { "A pescar", "Peixes", "Valor apanhado", "Lucro" };
            for (int i = 0; i < 4; i++)
            {
                // Places the four numbers in a two-by-two grid: i % 2 picks the column and i / 2
                // picks the row, so i = 3 lands at x 232, y CGAP + 62.
                int x = 16 + (i % 2) * 216;
                int y = CGAP + (i / 2) * 62;
                rCap[i] = Uf.RotFraco(caps[i], x, y, 200);
                rVal[i] = Uf.Rot("-", x, y + 20, 200, Tema.Texto, 16f, FontStyle.Bold);
                rVal[i].Height = CGAP;
                nums.Controls.Add(rCap[i]);
                nums.Controls.Add(rVal[i]);
            }
            rPerdas = Uf.Rot("", 16, 158, 210, Tema.Vermelho, 9f, FontStyle.Regular);
            rVendas = Uf.Rot("", 232, 158, 208, Tema.Fraco, 9f, FontStyle.Regular);
            rVendas.TextAlign = ContentAlignment.MiddleRight;
            nums.Controls.Add(rPerdas);
            nums.Controls.Add(rVendas);
            rFalta = Uf.Rot("", 16, 184, 280, Tema.Amarelo, 8.5f, FontStyle.Regular);
            rFalta.Height = 40;
            rFalta.TextAlign = ContentAlignment.TopLeft;
            nums.Controls.Add(rFalta);
            rDizer = Uf.Bot("Dizer agora", 304, 186, 136, 30, Tema.Amarelo);
            rDizer.Cheio = true;
            rDizer.Click += (a, b) =>
            {
                // Opens catch entry for the session hist still has pending; when there is none, it
                // switches to the tPeixe tab instead.
                Historico.Linha l = hist.PorRegistar();
                if (l != null) AbrirApanhado(l); else tabs.SelectedTab = tPeixe;
            };
            nums.Controls.Add(rDizer);

            Caixa grafico = Uf.Grupo("Lucro por dia", 0, 394, CW, 222);
            rGraf = new BarrasDia();
            rGraf.Bounds = new Rectangle(12, 34, 432, 170);
            grafico.Controls.Add(rGraf);

            rcDias = Uf.Grupo("Dia a dia", 0, 12, CW, 300);
            rDias = new Registo();
            rDias.Proporcional = true;
            rDias.Seguir = false;
            rDias.CarHora = 10;
            rDias.Bounds = new Rectangle(12, 34, 432, 206);
            rcDias.Controls.Add(rDias);
            rDiscord = Uf.Bot("Copiar resumo para o Discord", 16, 252, 260, CGAP, Tema.Azul);
            rDiscord.Font = Tema.F(9f, FontStyle.Regular);
            rDiscord.Click += (a, b) => CopiarResumo();
            rcDias.Controls.Add(rDiscord);

            rcDrop = Uf.Grupo("O que sai com cada isca", 0, 324, CW, 420);
            // Only three bait buttons exist, so baits after the third in the catalog can't be
            // picked here.
            for (int i = 0; i < 3; i++)
            {
                int k = i;
                rIscaB[i] = Uf.Bot("", 16 + i * 144, CGAP, 136, 30, Tema.Azul);
                rIscaB[i].Font = Tema.F(9f, FontStyle.Bold);
                rIscaB[i].Click += (a, b) =>
                {
                    // Reads the catalog again on click, and ignores an index past its end, since
                    // the list may have changed since the buttons were labelled.
                    List<string> isc = Catalogo.Iscas(cfg);
                    if (k < isc.Count) { rIscaDrop = isc[k]; MostrarResultados(); }
                };
                rcDrop.Controls.Add(rIscaB[i]);
            }
            // Rows sit 24 apart from y 74; the bar is 6 lower than the labels so it sits inside
            // the row.
            for (int i = 0; i < NDROP; i++)
            {
                int y = 74 + i * 24;
                rdNome[i] = Uf.Rot("", 16, y, 150, Tema.Texto, 9f, FontStyle.Regular);
                rdBar[i] = new Barra();
                rdBar[i].Bounds = new Rectangle(170, y + 6, 150, 12);
                rdPct[i] = Uf.Rot("", 324, y, 56, Tema.Texto, 9f, FontStyle.Bold);
                rdPct[i].TextAlign = ContentAlignment.MiddleRight;
                rdQtd[i] = Uf.Rot("", 382, y, 58, Tema.Apagado, 8.5f, FontStyle.Regular);
                rdQtd[i].TextAlign = ContentAlignment.MiddleRight;
                rcDrop.Controls.Add(rdNome[i]);
                rcDrop.Controls.Add(rdBar[i]);
                rcDrop.Controls.Add(rdPct[i]);
                rcDrop.Controls.Add(rdQtd[i]);
            }
            // These three labels are created at y 0 because MostrarDrop places them under the last
            // drop row it uses.
            rdBase = Uf.Rot("", 16, 0, 424, Tema.Apagado, 8.5f, FontStyle.Italic);
            rdRende = Uf.Rot("", 16, 0, 424, Tema.Texto, 9f, FontStyle.Regular);
            rdRende.Height = 38;
            rdCmp = Uf.Rot("", 16, 0, 424, Tema.Verde, 9f, FontStyle.Regular);
            rdCmp.Height = 38;
            rcDrop.Controls.Add(rdBase);
            rcDrop.Controls.Add(rdRende);
            rcDrop.Controls.Add(rdCmp);

            // The 756 is only a starting value; MostrarDrop moves this group to sit below rcDrop.
            rcComprar = Uf.Grupo("Apanhar ou comprar?", 0, 756, CW, 130);
            rcTruta = Uf.Rot("", 16, CGAP, 424, Tema.Texto, 9f, FontStyle.Regular);
            rcTruta.Height = 40;
            rcCaranguejo = Uf.Rot("", 16, 76, 424, Tema.Texto, 9f, FontStyle.Regular);
            rcCaranguejo.Height = 40;
            rcComprar.Controls.Add(rcTruta);
            rcComprar.Controls.Add(rcCaranguejo);

            resEsq.Add(quando);
            resEsq.Add(nums);
            resEsq.Add(grafico);
            resDir.Add(rcDias);
            resDir.Add(rcDrop);
            resDir.Add(rcComprar);
            foreach (Control c in resEsq) t.Controls.Add(c);
            foreach (Control c in resDir) t.Controls.Add(c);
            return t;
        }

        // modo: 0 dia, 1 semana, 2 mes, 3 tudo; recua 0 = o actual, 1 = o anterior...
        void Periodo(int modo, int recua, out DateTime de, out DateTime ate, out string nome)
        {
            // The range is half-open, from de inclusive to ate exclusive, which is how
            // MostrarBarras filters session starts.
            DateTime h = DateTime.Today;
            switch (modo)
            {
                case 0:
                    de = h.AddDays(-recua);
                    ate = de.AddDays(1);
                    nome = (recua == 0 ? "Hoje" : recua == 1 ? "Ontem" : de.ToString("dddd, d 'de' MMMM", PT));
                    break;
                case 1:
                    // Counts the days since Monday, so weeks run Monday to Sunday; on a Thursday
                    // (4) seg is 3, and with recua 1 de falls on the Monday ten days back.
                    int seg = ((int)h.DayOfWeek + 6) % 7;
                    de = h.AddDays(-seg - 7 * recua);
                    ate = de.AddDays(7);
                    nome = (recua == 0 ? "Esta semana" : recua == 1 ? "Semana passada" :
                        "Semana de " + de.ToString("d MMM", PT) + " a " + ate.AddDays(-1).ToString("d MMM", PT));
                    break;
                case 2:
                    de = new DateTime(h.Year, h.Month, 1).AddMonths(-recua);
                    ate = de.AddMonths(1);
                    nome = recua == 0 ? "Este mês" : de.ToString("MMMM 'de' yyyy", PT);
                    // Uppercases the first character of whichever label was built, so a formatted
                    // month name also starts with a capital.
                    nome = char.ToUpper(nome[0]) + nome.Substring(1);
                    break;
                default:
                    // Mode 3, and any other value, covers all time and ignores recua.
                    de = DateTime.MinValue;
                    ate = DateTime.MaxValue;
                    nome = "Desde sempre";
                    break;
            }
        }

        void MostrarResultados()
        {
            // Returns without doing anything until the tab is built and the history and diary are
            // loaded.
            if (rPeriodo == null || hist == null || diario == null) return;
            try
            {
            // One Contas instance is shared by every section redrawn below.
            Contas ct = new Contas(hist, diario);
            for (int i = 0; i < 4; i++)
            {
                bool sel = i == resModo;
                // Repaints a mode button only when its selected state actually changes.
                if (rModo[i].Cheio != sel) { rModo[i].Cheio = sel; rModo[i].Invalidate(); }
            }
            // All-time mode has no earlier or later period, so both arrows are hidden.
            rAntes.Visible = rDepois.Visible = resModo != 3;
            rDepois.Enabled = resRecua > 0;
            DateTime de, ate;
            string nome;
            Periodo(resModo, resRecua, out de, out ate, out nome);
            rPeriodo.Text = nome;
            Contas.Periodo p = ct.Resumo(de, ate, stock);

            rVal[0].Text = p.Minutos > 0 ? Relogio(TimeSpan.FromMinutes(p.Minutos)) : "-";
            // Replaces spaces and non-breaking spaces with dots, so thousands always read as 1.234
            // whatever group separator the formatting produced.
            rVal[1].Text = p.Peixes.ToString("#,##0", PT).Replace(" ", ".").Replace("\u00A0", ".");
            List<string> extra = new List<string>();
            if (p.IscasApanhadas > 0) extra.Add(p.IscasApanhadas + " iscas");
            if (p.Itens > 0) extra.Add(p.Itens + " itens");
            rCap[1].Text = extra.Count > 0 ? "Peixes  (+" + string.Join(", ", extra.ToArray()) + ")" : "Peixes";
            rVal[2].Text = Mil(p.Valor);
            // Only a positive profit gets a plus sign, but zero is still coloured green.
            rVal[3].Text = (p.Lucro > 0 ? "+" : "") + Mil(p.Lucro);
            rVal[3].ForeColor = p.Lucro >= 0 ? Tema.Verde : Tema.Vermelho;
            rPerdas.Text = p.Perdas > 0 ? "Perdas (polícia, roubos): " + Mil(p.Perdas) : "Sem perdas";
            rPerdas.ForeColor = p.Perdas > 0 ? Tema.Vermelho : Tema.Apagado;
            rVendas.Text = p.Vendas > 0 ? "Vendeste " + Mil(p.Vendas) : "";
            rFalta.Text = p.PorRegistar > 0 ?
                "Falta dizer o que apanhaste em " + (p.PorRegistar == 1 ? "1 sessão" : p.PorRegistar + " sessões") +
                ": até lá o valor e o lucro delas não contam."
                : "";
            // Shown only while the period has pending sessions, hist can return one, and
            // eng.ARodar is false.
            rDizer.Visible = p.PorRegistar > 0 && hist.PorRegistar() != null && !eng.ARodar;

            MostrarBarras(ct, de, ate);
            MostrarDias(ct, p);
            MostrarDrop(ct);
            MostrarComprar(ct);
            // Centrar runs last, because MostrarDrop has just changed the height of rcDrop and the
            // top of rcComprar.
            Centrar(tResultados, resEsq, resDir, CW, CW);
            }
            catch (Exception ex) { Falhou("resultados", ex); }
        }

        /// <summary>
        /// Bars depend on mode: one per session for a day, one per day for a week or month, and one
        /// per month for all time.
        /// </summary>
        void MostrarBarras(Contas ct, DateTime de, DateTime ate)
        {
            List<string> nomes = new List<string>();
            List<long> vals = new List<long>();
            List<string> dica = new List<string>();
            if (resModo == 0)
            {
                foreach (Historico.Linha l in hist.Linhas)
                {
                    if (l.Inicio < de || l.Inicio >= ate) continue;
                    nomes.Add(l.Inicio.ToString("HH:mm"));
                    // Sessions not yet registered are drawn with 0, since their profit isn't
                    // known.
                    vals.Add(l.Registado ? l.LucroReal : 0);
                    dica.Add(l.Inicio.ToString("HH:mm") + " com " + (l.Isca ?? "").ToLower() + ": "
                        + (l.Registado ? (l.LucroReal >= 0 ? "+" : "") + Mil(l.LucroReal) : "falta registar"));
                }
            }
            else if (resModo == 3)
            {
                // All time shows at most the last 12 months, counting the current one, and starts
                // no earlier than the month of the first history line. With no history, only the
                // current month is shown.
                DateTime primeiro = hist.Linhas.Count > 0 ? hist.Linhas[0].Inicio : DateTime.Today;
                DateTime m = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-11);
                DateTime inicio = new DateTime(primeiro.Year, primeiro.Month, 1);
                if (inicio > m) m = inicio;
                // m is always the 1st of a month, so the current month passes the <= Today test.
                for (; m <= DateTime.Today; m = m.AddMonths(1))
                {
                    Contas.Periodo mp = ct.Resumo(m, m.AddMonths(1), stock);
                    nomes.Add(m.ToString("MMM", PT));
                    vals.Add(mp.Lucro);
                    dica.Add(m.ToString("MMMM yyyy", PT) + ": " + (mp.Lucro >= 0 ? "+" : "") + Mil(mp.Lucro));
                }
            }
            else
            {
                for (DateTime d = de; d < ate; d = d.AddDays(1))
                {
                    Contas.Periodo dp = ct.Resumo(d, d.AddDays(1), stock);
                    // A week is labelled by weekday name and a month by day number; the tooltip
                    // always gives both.
                    nomes.Add(resModo == 1 ? DIAS[(int)d.DayOfWeek] : d.Day.ToString());
                    vals.Add(dp.Lucro);
                    dica.Add(DIAS[(int)d.DayOfWeek] + " " + d.ToString("d/MM") + ": "
                        + (dp.Sessoes == 0 && dp.Perdas == 0 ? "sem pesca" :
                        (dp.Lucro >= 0 ? "+" : "") + Mil(dp.Lucro) + "  ·  " + dp.Sessoes + " sess."));
                }
            }
            // In day mode, the empty text depends on whether any session started that day at all.
            string vazio = resModo == 0
                ? (nomes.Count > 0 ? "Há sessões por registar: diz o que apanhaste para ver o lucro." : "Sem sessões neste dia.")
                : "Sem pesca neste período.";
            rGraf.Por(nomes, vals, dica, vazio);
        }

        void MostrarDias(Contas ct, Contas.Periodo p)
        {
            // The list is rebuilt from scratch on every refresh.
            rDias.Esvaziar();
            List<Registo.Linha> l = new List<Registo.Linha>();
            List<Historico.Linha> ordem = new List<Historico.Linha>(p.Linhas);
            // Newest first, so the sessions of each date come together under one header.
            ordem.Sort(delegate(Historico.Linha a, Historico.Linha b) { return b.Inicio.CompareTo(a.Inicio); });
            DateTime dia = DateTime.MinValue;
            int n = 0;
            foreach (Historico.Linha x in ordem)
            {
                // The check runs before adding, so at most 61 sessions are listed; day header
                // lines don't count toward n.
                if (n > 60) break;
                // dia starts at MinValue, so the first session always gets a header line.
                if (x.Inicio.Date != dia)
                {
                    dia = x.Inicio.Date;
                    // The header sums the whole day through Resumo, not just the sessions listed
                    // under it.
                    Contas.Periodo dp = ct.Resumo(dia, dia.AddDays(1), stock);
                    string resumo = dp.Sessoes + (dp.Sessoes == 1 ? " sessão" : " sessões") + "  ·  "
                        + Relogio(TimeSpan.FromMinutes(dp.Minutos)) + "  ·  " + dp.Peixes + " peixes  ·  "
                        + (dp.Lucro >= 0 ? "+" : "") + Mil(dp.Lucro);
                    l.Add(new Registo.Linha(DIAS[(int)dia.DayOfWeek] + " " + dia.ToString("dd/MM"), resumo,
                        dp.Lucro >= 0 ? Nivel.Ok : Nivel.Erro));
                }
                int npeixe, niscas;
                ct.Apanhado(x.Id, stock, out npeixe, out niscas);
                string det = Relogio(TimeSpan.FromMinutes(x.Minutos)) + "  ·  " + (x.Isca ?? "").ToLower() + "  ·  " +
                    (x.Registado
                        ? (npeixe > 0 ? npeixe + " peixes" : niscas > 0 ? niscas + " iscas" : "nada") + "  ·  " +
                          (x.LucroReal >= 0 ? "+" : "") + Mil(x.LucroReal)
                        : x.Verdes + " contados, falta dizer");
                // Indented time line: pending sessions are Aviso, zero or positive profit is
                // Adiante, and a loss is Erro.
                l.Add(new Registo.Linha("   " + x.Inicio.ToString("HH:mm"), det,
                    !x.Registado ? Nivel.Aviso : x.LucroReal >= 0 ? Nivel.Adiante : Nivel.Erro));
                n++;
            }
            if (l.Count == 0) l.Add(new Registo.Linha("", "Sem sessões neste período.", Nivel.Info));
            rDias.Juntar(l);
            // Scrolls back to the top, so the newest day is visible after each rebuild.
            rDias.TopIndex = 0;
        }

        void MostrarDrop(Contas ct)
        {
            List<string> iscas = Catalogo.Iscas(cfg);
            // When the chosen bait isn't in the catalog, the second bait is used if there are at
            // least two, else the first.
            if (!iscas.Contains(rIscaDrop) && iscas.Count > 0) rIscaDrop = iscas.Count > 1 ? iscas[1] : iscas[0];
            for (int i = 0; i < 3; i++)
            {
                bool tem = i < iscas.Count;
                rIscaB[i].Visible = tem;
                if (!tem) continue;
                rIscaB[i].Text = iscas[i];
                bool sel = iscas[i] == rIscaDrop;
                if (rIscaB[i].Cheio != sel) { rIscaB[i].Cheio = sel; rIscaB[i].Invalidate(); }
            }
            int tot;
            List<Contas.Drop> todos = ct.Drops(rIscaDrop, out tot);
            // Catalog drops never recorded are added after the recorded ones with zero values, so
            // every possible drop gets a row; names are compared ignoring case.
            foreach (string nm in Catalogo.Da(cfg, rIscaDrop))
            {
                bool existe = false;
                foreach (Contas.Drop d in todos) if (string.Compare(d.Nome, nm, true) == 0) existe = true;
                if (!existe) { Contas.Drop d = new Contas.Drop(); d.Nome = nm; todos.Add(d); }
            }
            double max = 0;
            // Bars are scaled to the largest share, so the top drop fills its bar: shares 40 and
            // 20 give 1.0 and 0.5.
            foreach (Contas.Drop d in todos) max = Math.Max(max, d.Pct);
            int usados = 0;
            for (int i = 0; i < NDROP; i++)
            {
                bool tem = i < todos.Count;
                rdNome[i].Visible = rdQtd[i].Visible = rdPct[i].Visible = rdBar[i].Visible = tem;
                if (!tem) continue;
                rdNome[i].Text = Bonito(todos[i].Nome);
                rdBar[i].Por(max > 0 ? todos[i].Pct / max : 0,
                    Catalogo.EhItem(cfg, todos[i].Nome) ? Tema.Amarelo : Tema.Serie);
                // Shares under 10 get one decimal place, so a small 7.2 isn't shown as 7.
                rdPct[i].Text = tot > 0 ? todos[i].Pct.ToString(todos[i].Pct < 10 ? "0.0" : "0", PT) + "%" : "-";
                rdQtd[i].Text = todos[i].Qtd > 0 ? todos[i].Qtd.ToString() : "";
                usados++;
            }
            // fim is just below the last used row, and counts at least one row when there are
            // none. With 5 rows, fim = 74 + 120 + 6 = 200, the rate line goes at 226 and the
            // comparison at 266.
            int fim = 74 + Math.Max(1, usados) * 24 + 6;
            // Keeps the height already stored for rdBase in baseB and only changes its position.
            Base(rdBase, new Rectangle(16, fim, 424, baseB[rdBase].Height));
            rdBase.Text = tot == 0
                ? "Ainda não registaste nada com " + rIscaDrop.ToLower() + "."
                : (tot < 100 ? "Com base em " + tot + " apanhados - ainda a aprender, as percentagens vão mudar."
                    : "Com base em " + tot + " apanhados.");
            // Under 100 recorded catches, the base line turns yellow as a warning that the shares
            // are still unsettled.
            rdBase.ForeColor = tot < 100 ? Tema.Amarelo : Tema.Apagado;

            // Values the catches with PrecoHoje, which the label calls today's price.
            Contas.Rende r = ct.Rendimento(rIscaDrop, delegate(string n) { return PrecoHoje(n); });
            Base(rdRende, new Rectangle(16, fim + 26, 424, 38));
            // Left blank when there are no sessions or under 0.05 hours in total (3 minutes).
            rdRende.Text = r.Sessoes == 0 || r.Horas < 0.05 ? ""
                : "Por hora: ~" + r.PeixesHora.ToString("0") + " apanhados, a valer ~" + Mil((long)r.ValorHora) + " (preço de hoje); custa ~" + Mil((long)r.CustoHora) + " em iscas e cana.";
            Historico.Linha ultima = null;
            // Walks backwards to find the latest registered session with this bait, comparing
            // names ignoring case.
            for (int i = hist.Linhas.Count - 1; i >= 0; i--)
                if (hist.Linhas[i].Registado && string.Compare(hist.Linhas[i].Isca, rIscaDrop, true) == 0) { ultima = hist.Linhas[i]; break; }
            string cmp = ct.Comparar(ultima);
            Base(rdCmp, new Rectangle(16, fim + 66, 424, 38));
            rdCmp.Text = cmp.Length > 0 ? "Última sessão: " + cmp : "";

            // Resizes the group to end 12 below the comparison line and moves rcComprar 12 further
            // down; with fim 200 that puts its top at 324 + 316 + 12 = 652.
            Base(rcDrop, new Rectangle(0, 324, CW, fim + 66 + 38 + 12));
            Base(rcComprar, new Rectangle(0, 324 + fim + 66 + 38 + 12 + 12, CW, 130));
        }

        void MostrarComprar(Contas ct)
        {
            int n;
            // n is how many own trout the cost is based on; the comparison is shown only when n >
            // 0.
            long custo = ct.CustoDaPropria("Truta", out n);
            Stock.Item loja = stock.Achar(stock.Isca, "Truta");
            // A fixed 3000 is used when stock has no trout entry.
            int pc = loja != null ? loja.Preco : 3000;
            if (n > 0)
            {
                rcTruta.Text = "Truta: uma tua custa ~" + Mil(custo) + " (minhocas e cana, " + n + " apanhadas); comprada, " + Mil(pc) + ". " +
                    (custo < pc ? "Apanhar poupa " + Mil(pc - custo) + " por truta." : "Comprar sai mais barato " + Mil(custo - pc) + ".");
                rcTruta.ForeColor = Tema.Texto;
            }
            else { rcTruta.Text = "Truta: regista uma sessão de minhocas para saber quanto te custa uma tua."; rcTruta.ForeColor = Tema.Apagado; }
            Stock.Item lojac = stock.Achar(stock.Isca, "Caranguejo");
            // A crab price of 0 means no shop price is known, so the text asks for one instead of
            // comparing.
            int pcr = lojac != null ? lojac.Preco : 0;
            if (ofi != null && ofi.Caranguejos > 0)
            {
                // Integer division of the total trap cost by crabs collected, guarded by the count
                // being above 0: 10000 over 3 gives 3333.
                long custoC = ofi.CustoRecolhidas / ofi.Caranguejos;
                rcCaranguejo.Text = "Caranguejo: um das tuas armadilhas custa ~" + Mil(custoC) +
                    (pcr > 0 ? "; comprado, " + Mil(pcr) + ". " + (custoC < pcr ? "Apanhar poupa " + Mil(pcr - custoC) + " cada." : "Comprar sai mais barato " + Mil(custoC - pcr) + ".") : ". Escreve o preço de hoje na Oficina para comparar.");
                rcCaranguejo.ForeColor = Tema.Texto;
            }
            else { rcCaranguejo.Text = "Caranguejo: vai às armadilhas uma vez para saber quanto te custa um teu."; rcCaranguejo.ForeColor = Tema.Apagado; }
        }

        void CopiarResumo()
        {
            try
            {
                DateTime de, ate;
                string nome;
                // Uses the same mode and offset as the screen, so the copied text matches the
                // period on display.
                Periodo(resModo, resRecua, out de, out ate, out nome);
                Contas.Periodo p = new Contas(hist, diario).Resumo(de, ate, stock);
                string txt = "Pesca Auto · " + nome.ToLower() + ": " +
                    Relogio(TimeSpan.FromMinutes(p.Minutos)) + " a pescar · " + p.Peixes + " peixes · apanhado " +
                    Mil(p.Valor) + " · lucro " + (p.Lucro >= 0 ? "+" : "") + Mil(p.Lucro) +
                    (p.Perdas > 0 ? " (perdas " + Mil(p.Perdas) + ")" : "");
                // Clipboard failures fall to the catch below and are recorded through Falhou.
                Clipboard.SetText(txt);
                Reg("copiado: " + txt, Nivel.Ok);
                Msg.Show(this, txt + "\n\nCopiado. No Discord, carrega em Ctrl+V.", "Copiar resumo",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex) { Falhou("copiar resumo", ex); }
        }
    }
}
