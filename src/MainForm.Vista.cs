/*
 * Runs the main panel of a Windows Forms program in two parts. A periodic tick re-checks the
 * licence and takes queued log messages out under a lock. It also records a finished session and
 * copies the engine's state, metrics and button states into the controls, refreshing only the tab
 * that is open. The other part switches between a player view and a developer view. While the form
 * is built, helpers record each control's player position, height, text and visibility list, and
 * AplicarVistaJa later applies those records or restores the saved developer bounds and texts.
 * MarcarSessaoJogador fills these records for the session setup page.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Text;
using System.Drawing.Drawing2D;
using System.Globalization;
using Cursor = System.Windows.Forms.Cursor;
using Cursors = System.Windows.Forms.Cursors;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;
using Color = System.Drawing.Color;


namespace PescaAuto {
    // =======================================================================
    // FORMULÁRIO PRINCIPAL — constrói o painel e liga tudo
    // =======================================================================
    public partial class MainForm : Form {
        /// <summary>
        /// Called on every UI tick. It runs its steps in order: licence, log messages, session end,
        /// state, metrics, buttons, target line, then the open tab.
        /// </summary>
        void TickInterno() {
            Lic.Tique();
            // aPedirChave stops a later tick from opening a second key prompt while this one is
            // still running. The finally block clears it even if the prompt throws.
            if (!Lic.Activa && !aPedirChave) {
                aPedirChave = true;
                try {
                    // The engine is stopped before the key is asked for. If the prompt is refused,
                    // the form closes and the rest of the tick is skipped.
                    eng.Parar();
                    Reg("a licenca acabou: " + Lic.Motivo, Nivel.Erro);
                    MostrarLicenca();
                    if (!Activar.Pedir(Lic, this)) { Close(); return; }
                    Reg("licenca renovada - " + Lic.Resumo(), Nivel.Ok);
                } finally { aPedirChave = false; }
            }
            MostrarLicenca();
            // 1 — mensagens
            List<KeyValuePair<string, Nivel>> novas = null;
            // The shared queue is copied and emptied while tranca is held, and the copy is
            // processed after the lock is released. This way anything else locking tranca waits
            // only for the copy.
            lock (tranca) {
                if (fila.Count > 0) { novas = new List<KeyValuePair<string, Nivel>>(fila); fila.Clear(); }
            }
            if (novas != null) {
                // The whole batch gets one timestamp, so messages drained together show the same
                // time.
                string hora = DateTime.Now.ToString("HH:mm:ss");
                var batch = new List<Registo.Linha>();
                for (int i = 0; i < novas.Count; i++) {
                    // The technical log always keeps the raw text. In the player view, ParaJogador
                    // may rewrite a line, and when it returns null the line is left out of the
                    // visible log.
                    regTecnico.Add(hora + "  " + novas[i].Key);
                    string v = vistaJogador ? ParaJogador(novas[i].Key) : novas[i].Key;
                    if (v != null) batch.Add(new Registo.Linha(hora, v, novas[i].Value));
                }
                // Trimming starts only above 600 lines and cuts back to the newest 500. For
                // example, 601 lines lose the oldest 101, so the list is cut about once every 100
                // messages.
                if (regTecnico.Count > 600) regTecnico.RemoveRange(0, regTecnico.Count - 500);
                if (batch.Count > 0) reg.Juntar(batch);
            }
            // The pending end reason is taken and cleared before it is handled, so the sound, the
            // session record and the notice happen once per end. Without a pending reason, an
            // engine that is not running and a session not yet recorded count as a manual stop.
            if (fimPendente != null) {
                string por = fimPendente;
                fimPendente = null;
                Sons.Tocar(Som.Fim, cfg.Sons);
                RegistarSessao(por);
                Tipo tf;
                string ft = FimParaJogador(por, out tf);
                if (ft.Length > 0) Avisar("A sessão acabou", ft, tf);
            } else if (!eng.ARodar && !sessaoRegistada) RegistarSessao("parado a mao");
            SincronizarSessao();
            MostrarAvisos();
            Stats st = eng.St;

            // 2 — estado
            lEstado.Text = eng.Estado;
            // Green when the engine is active, yellow when it is running but not active, dim when
            // it is stopped.
            lEstado.ForeColor = eng.Activo ? Tema.Verde : (eng.ARodar ? Tema.Amarelo : Tema.Fraco);
            // boia: parada / a pescar / a puxar (minijogo activo)
            EstadoBoia be = !eng.Activo ? EstadoBoia.Parada
                : (eng.Fase == "Minijogo activo" || eng.Fase == "Apanhado") ? EstadoBoia.Pica
                : EstadoBoia.Pesca;
            pEstado.Estado = be;
            if (boiaCab != null) boiaCab.Estado = be;

            // fome e sede (barras verde/amarelo)
            if (bFome != null && cfg.GerirFome) {
                // Hunger and thirst are divided by 100 to give the bar fraction, so 40 fills 0.4
                // of the bar. A value under its threshold turns the bar yellow.
                bFome.Por(st.Fome / 100.0, st.Fome < cfg.LimiarFome ? Tema.Amarelo : Tema.Verde);
                bSede.Por(st.Sede / 100.0, st.Sede < cfg.LimiarSede ? Tema.Amarelo : Tema.Verde);
            }
            string faseM = vistaJogador ? Amigavel(eng.Fase) : eng.Fase;
            if (lFase.Text != faseM) lFase.Text = faseM;

            // 3 — métricas
            double horas = st.Decorrido.TotalHours;
            int feitos = st.Verdes + st.Vermelhos;
            // When result reading is on and at least one green or red result exists, only green
            // results count as fish. Otherwise every hit counts. With 12 green, 3 red and 20 hits,
            // the count is 12; with result reading off, it is 20.
            int contados = (cfg.VerificarResultado && feitos > 0) ? st.Verdes : st.Acertos;
            // Below 0.0005 hours the rate stays 0 and is shown as "-". For example, 6 fish after
            // 0.1 hours gives 60/h.
            double porHora = horas > 0.0005 ? contados / horas : 0;
            double ms = Stats.Media(st.MsFrame);
            Por(0, st.Decorrido.TotalSeconds >= 1 ? Cronometro(st.Decorrido) : "-", st.ACorrer ? Tema.Verde : Tema.Texto);
            Por(1, contados.ToString(), Tema.Texto);
            Por(2, porHora > 0 ? porHora.ToString("0") + "/h" : "-", Tema.Texto);
            if (vistaJogador) {
                string fim = eng.ARodar ? FimPrevisto() : string.Empty;
                // Shows at most five characters after the first '~' of the predicted end text. A
                // text "a~12:05 b" shows "12:05", and a text with no '~' shows "-". The tooltip is
                // only reset when the full text changes.
                int ci = fim.IndexOf('~');
                Por(7, ci >= 0 ? fim.Substring(ci + 1, Math.Min(5, fim.Length - ci - 1)) : "-", Tema.Nacar1);
                if (ci >= 0 && fim != fimDica) {
                    fimDica = fim; Uf.Dicas.SetToolTip(valMet[7], fim);
                }
            }
            // Shows the most recent wait, not an average.
            Por(3, st.Esperas.Count > 0 ? Stats.Ultimo(st.Esperas).ToString("0.0") + "s" : "-", Tema.Texto);
            // A mean frame time above 25 ms is shown in yellow.
            Por(4, st.MsFrame.Count > 0 ? ms.ToString("0.0") + "ms" : "-", ms > 25 ? Tema.Amarelo : Tema.Texto);
            if (cfg.GerirFome) {
                Por(5, st.Fome.ToString("0") + "%", st.Fome < cfg.LimiarFome ? Tema.Amarelo : Tema.Texto);
                Por(6, st.Sede.ToString("0") + "%", st.Sede < cfg.LimiarSede ? Tema.Amarelo : Tema.Texto);
                MostrarPrevisao();
            }

            // 4 — botões
            bArrancar.Enabled = !eng.Activo;
            bPausar.Enabled = eng.Activo;
            bParar.Enabled = eng.ARodar;

            // 5 — alvo
            bool jogoEmFoco = eng.JogoEmFoco();
            // With the focus check off, the text says so and the expected window name is left out
            // of the line.
            string foco = !cfg.VerificarFoco ? "sem verificação de foco"
                : (jogoEmFoco ? "jogo em foco" : "jogo fora de foco");
            string tela = eng.EcraW > 0 ? eng.EcraW + "x" + eng.EcraH + "  ·  " + eng.ModoCaptura : string.Empty;
            string agua = AguaTexto(true);
            lAlvo.Text = (agua.Length > 0 ? agua + "  ·  " : string.Empty)
                + (cfg.VerificarFoco ? cfg.JanelaEsperada + "  ·  " : string.Empty)
                + foco + (tela.Length > 0 ? "  ·  " + tela : string.Empty);
            // Yellow only when the focus check is on and the game window is not in focus.
            lAlvo.ForeColor = (cfg.VerificarFoco && !jogoEmFoco) ? Tema.Amarelo : Tema.Fraco;

            // 6 — abas, só a que está aberta
            TabPage aba = null;
            // If reading the selected tab throws, aba stays null and none of the tab refreshes
            // below run this tick.
            try { aba = tabs.SelectedTab; } catch { }
            // Only the visible tab is recalculated, so hidden tabs cost nothing on each tick.
            if (aba == tStats) AtualizarStats(st, porHora);
            if (aba == tBal) RecalcularBalanco();
            if (aba == tInicio || aba == tSes) MostrarHud();
            TickAvisos();
        }

        // hh:mm:ss a contar, em texto curto
        public static string Relogio(TimeSpan t) {
            if (t.TotalSeconds < 1) return "-";
            if (t.TotalMinutes < 1) return ((int)t.TotalSeconds) + "s";
            if (t.TotalHours < 1) return ((int)t.TotalMinutes) + " min";
            return ((int)t.TotalHours) + "h" + t.Minutes.ToString("00");
        }
        // minutos e segundos a contar, sempre com relógio (min:seg)
        public static string Cronometro(TimeSpan t) {
            if (t.TotalMinutes < 1) return ((int)t.TotalSeconds) + "s";
            if (t.TotalHours < 1) return ((int)t.TotalMinutes) + "m " + t.Seconds.ToString("00") + "s";
            return ((int)t.TotalHours) + "h " + t.Minutes.ToString("00") + "m " + t.Seconds.ToString("00") + "s";
        }

        /// <summary>
        /// Writes to metric slot i only when the text or colour differs, so unchanged values are
        /// not reassigned on every tick.
        /// </summary>
        void Por(int i, string v, Color c) {
            if (valMet[i].Text != v) valMet[i].Text = v;
            if (valMet[i].ForeColor != c) valMet[i].ForeColor = c;
        }

        /// <summary>
        /// Fills the statistics cards, each with a main value and a subtitle, using the same
        /// fish-count rule as the tick. The success rate is green over green plus red: 30 green and
        /// 10 red give 75.0%.
        /// </summary>
        void AtualizarStats(Stats st, double porHora) {
            TimeSpan dur = st.Decorrido;
            int feitos = st.Verdes + st.Vermelhos;
            bool temCor = cfg.VerificarResultado && feitos > 0;
            int contados = temCor ? st.Verdes : st.Acertos;
            mPeixes.Por(contados.ToString(),
                st.Iscas == 0 ? "lanca a primeira isca a mao"
                : (temCor ? st.Vermelhos + " escaparam  ·  " + st.Iscas + " iscas" : st.Iscas + " iscas gastas"));
            mTaxa.Por(temCor ? (100.0 * st.Verdes / feitos).ToString("0.0") + "%" : "-",
                !cfg.VerificarResultado ? "leitura da cor desligada" : feitos == 0 ? "ainda sem resultado lido" : feitos + " de " + st.Acertos + " disparos lidos" + (st.Indef > 0 ? "  ·  " + st.Indef + " por confirmar" : string.Empty));
            mHora.Por(porHora > 0 ? porHora.ToString("0") : "-", contados > 0 ? "peixes por hora de pesca" : "ainda sem peixes");
            mTempo.Por(Relogio(dur), st.ACorrer
                ? string.Format("{0:00}:{1:00}:{2:00} a correr agora", (int)dur.TotalHours, dur.Minutes, dur.Seconds) : dur.TotalSeconds < 1 ? "por arrancar" : "parado");
            // The remaining casts are clamped at 0, so passing the limit shows "faltam 0" and
            // never a negative number.
            mLances.Por(st.Iscas.ToString(), st.LimiteLances > 0
                ? "limite " + st.LimiteLances + "  ·  faltam " + Math.Max(0, st.LimiteLances - st.Lances) : "sem limite nesta sessao");
            mEspera.Por(st.Esperas.Count > 0 ? Stats.Mediana(st.Esperas).ToString("0.0") + "s" : "-",
                st.Esperas.Count > 0 ? Stats.Min(st.Esperas).ToString("0.0") + "s a " + Stats.Max(st.Esperas).ToString("0.0") + "s" : string.Empty);
            mReaccao.Por(st.Reaccoes.Count > 0 ? Stats.Mediana(st.Reaccoes).ToString("0") + "ms" : "-",
                st.Reaccoes.Count > 0 ? Stats.Min(st.Reaccoes).ToString("0") + "ms a " + Stats.Max(st.Reaccoes).ToString("0") + "ms" : string.Empty);
            // Works on the list returned by Stats.Copia, so the count, minimum and median all come
            // from the same list.
            List<double> fl = Stats.Copia(st.FolgasFrente);
            mFolga.Por(fl.Count > 0 ? Stats.Min(fl).ToString("0") + "px" : "-",
                fl.Count > 0 ? "mediana " + Stats.Mediana(fl).ToString("0") + "px em " + fl.Count + " disparos" : string.Empty);
            // Index 0, and any index not listed, plots reaction times.
            switch (cbSerie.SelectedIndex) {
                case 1: gLinha.Por(st.Esperas); break;
                case 2: gLinha.Por(st.Velocidades); break;
                case 3: gLinha.Por(st.MsFrame); break;
                default: gLinha.Por(st.Reaccoes); break;
            }
            // The margin counts are passed in reverse order, so the 2 px bar comes first.
            gMargem.Por(new string[] { "2 px", "1 px", "0 px" },
                new double[] { st.Margens[2], st.Margens[1], st.Margens[0] });
            lDetalhe.Text = Detalhe(st);
        }
        /// <summary>
        /// Groups thousands with the invariant culture and then swaps commas for dots. For example,
        /// 1234567 becomes "1.234.567".
        /// </summary>
        static string Mil(long v) { return v.ToString("#,##0", CultureInfo.InvariantCulture).Replace(",", "."); }

        string Detalhe(Stats st) {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("LEITURA DE ECRA         media " + F1(Stats.Media(st.MsFrame)) + " ms por frame   max " + F1(Stats.Max(st.MsFrame)) + " ms");
            sb.AppendLine("VELOCIDADE NO DISPARO   media " + F2(Stats.Media(st.Velocidades)) + " px/ms   max " + F2(Stats.Max(st.Velocidades)) + " px/ms");
            sb.AppendLine();
            // Minigames without a trigger are failures minus timeouts, clamped at 0 so the text
            // never shows a negative count.
            int semDisparo = st.Falhas - st.Timeouts; if (semDisparo < 0) semDisparo = 0;
            sb.AppendLine("ISCAS                   " + st.Iscas + " lancadas pelo programa   ·   " + st.Ciclos + " minijogos apanhados");
            if (cfg.VerificarResultado) sb.AppendLine("RESULTADO NA BARRA      " + st.Verdes + " verdes   " + st.Vermelhos + " vermelhas   " + st.Indef + " por confirmar");
            // The latency line appears only when the stats hold a positive suggested value.
            if (st.LatSugerida > 0) sb.AppendLine("LATENCIA                " + cfg.LatenciaMax + " ms configurados   as falhas pediam " + F0(st.LatSugerida) + " ms");
            sb.Append("INCIDENTES              " + st.BarrasPerdidas + " barras perdidas   " + st.Timeouts + " sem minijogo a tempo   " + semDisparo + " minijogos sem disparo   ·   ultima zona " + st.UltimaZona);
            return sb.ToString();
        }
        static string F0(double v) { return v.ToString("0"); }
        static string F1(double v) { return v.ToString("0.0"); }
        static string F2(double v) { return v.ToString("0.00"); }


        /// <summary>
        /// Marks a control as developer-only. AplicarVistaJa hides it in the player view. It
        /// returns the same control so the call can wrap a construction.
        /// </summary>
        T SoDev<T>(T c) where T : Control { soDev.Add(c); return c; }

        /// <summary>
        /// Creates a hidden, player-only explanation label inside pai. It becomes visible only when
        /// the player view is applied.
        /// </summary>
        Label Explica(Control pai, string t, int x, int y, int w, int h) {
            Label l = Uf.Rot(t, x, y, w, Tema.Apagado, 8.5f, FontStyle.Regular);
            l.Height = h; l.TextAlign = ContentAlignment.TopLeft; l.Visible = false;
            pai.Controls.Add(l); soJog.Add(l); return l;
        }

        /// <summary>
        /// Records where a control sits in the player view. Text boxes and up-down boxes are
        /// shifted 6 right and 6 down, and combo boxes 6 right and 3 down. For example,
        /// Pos(nIscasSes, 190, 34) stores (196, 40).
        /// </summary>
        T Pos<T>(T c, int x, int y) where T : Control {
            if (c is TextBoxBase || c is UpDownBase || c is ComboBox) x += 6;
            if (c is TextBoxBase || c is UpDownBase) y += 6;
            else if (c is ComboBox) y += 3;
            posJog[c] = new Point(x, y);
            return c;
        }
        /// <summary>
        /// Records a control's height for the player view. AplicarVistaJa uses it in place of the
        /// developer height.
        /// </summary>
        void Alt(Control c, int h) { altJog[c] = h; }

        /// <summary>
        /// Records a control's player-view text. The developer text is captured later, the first
        /// time the view is applied.
        /// </summary>
        T TxtJ<T>(T c, string t) where T : Control { txtJog[c] = t; return c; }

        /// <summary>
        /// A Caixa keeps its heading in Titulo rather than Text. TextoDe and PorTexto handle both
        /// kinds so the view switch can save and restore either.
        /// </summary>
        static string TextoDe(Control c) {
            Caixa g = c as Caixa;
            return g != null ? g.Titulo : c.Text;
        }
        static void PorTexto(Control c, string t) {
            Caixa g = c as Caixa;
            if (g != null) { g.Titulo = t; g.Invalidate(); } else c.Text = t;
        }
        /// <summary>
        /// AutoScrollPosition.Y is zero or negative once the parent has scrolled. Adding it places
        /// the control relative to the scrolled content rather than the visible area.
        /// </summary>
        static int Deslizado(Control c) {
            ScrollableControl p = c.Parent as ScrollableControl;
            return p != null && p.AutoScroll ? p.AutoScrollPosition.Y : 0;
        }
        /// <summary>
        /// Stores the unconverted rectangle in baseB and sets the bounds with each value passed
        /// through E. Inside a TabPage, an X of 0 keeps the control's current Left.
        /// </summary>
        void Base(Control c, Rectangle r) {
            baseB[c] = r;
            int bx = c.Parent is TabPage && r.X == 0 ? c.Left : E(r.X);
            c.Bounds = new Rectangle(bx, E(r.Y) + Deslizado(c), E(r.Width), E(r.Height));
        }

        /// <summary>
        /// Runs the switch inside Lento.Medir with a descriptive label, and inside
        /// Rolos.SemDesenhar on the tab control.
        /// </summary>
        void AplicarVista(bool jogador) {
            Lento.Medir(jogador ? "mudar para a vista do jogador" : "mudar para a vista dev", () =>
                Rolos.SemDesenhar(tabs, () => AplicarVistaJa(jogador)));
        }
        /// <summary>
        /// Sets vistaJogador first, because TextosDasTeclas and the Mostrar helpers called
        /// afterwards read it.
        /// </summary>
        void AplicarVistaJa(bool jogador) {
            vistaJogador = jogador;
            SuspendLayout();
            try {
                TabPage atual = tabs.SelectedTab;
                // The tabs are removed and added again in the order for the chosen view. Null
                // pages are skipped, and tAutor is added only when it exists.
                tabs.TabPages.Clear();
                List<TabPage> ordem = new List<TabPage>();
                if (jogador) { ordem.Add(tInicio); ordem.Add(tSes); ordem.Add(tPeixe); ordem.Add(tOficina); ordem.Add(tResultados); ordem.Add(tAjuda); }
                else { ordem.Add(tInicio); ordem.Add(tSes); ordem.Add(tStats); ordem.Add(tBal); ordem.Add(tStk); ordem.Add(tHis); ordem.Add(tDef); ordem.Add(tAdv); ordem.Add(tOficina); ordem.Add(tResultados); if (tAutor != null) ordem.Add(tAutor); }
                foreach (TabPage tp in ordem) if (tp != null) tabs.TabPages.Add(tp);
                tabs.Largura = jogador ? 150 : 92;
                // The previously selected tab stays selected if it is part of the new view;
                // otherwise the first tab is selected.
                if (atual != null && tabs.TabPages.Contains(atual)) tabs.SelectedTab = atual;
                else tabs.SelectedIndex = 0;
                tInicio.Text = jogador ? "Pescar" : "Inicio";
                tSes.Text = jogador ? "Preparar" : "Sessao";

                foreach (Control c in soDev) c.Visible = !jogador;
                foreach (Control c in soJog) c.Visible = jogador;
                // The first time a control is handled, its rectangle from baseB is saved in
                // baseDev. Going back to the developer view then restores it even after the player
                // layout has overwritten baseB through Base. Controls with no rectangle in baseB
                // are skipped.
                foreach (Control c in Juntos(posJog.Keys, altJog.Keys)) {
                    Rectangle r;
                    if (!baseDev.TryGetValue(c, out r)) {
                        if (!baseB.TryGetValue(c, out r)) continue;
                        baseDev[c] = r;
                    }
                    if (jogador) {
                        Point p;
                        if (posJog.TryGetValue(c, out p)) { r.X = p.X; r.Y = p.Y; }
                        int a;
                        if (altJog.TryGetValue(c, out a)) r.Height = a;
                    }
                    Base(c, r);
                }
                // The developer text is captured only once, before the first player text
                // overwrites it, so later switches can restore it.
                foreach (KeyValuePair<Control, string> kv in txtJog) {
                    if (!txtDev.ContainsKey(kv.Key)) txtDev[kv.Key] = TextoDe(kv.Key);
                    PorTexto(kv.Key, jogador ? kv.Value : txtDev[kv.Key]);
                }

                TextosDasTeclas();
                lSub.Text = jogador
                    ? "Pesca sossegada: a app trata da cana, tu descansas."
                    : "deteccao por cor  ·  decisao por folga e direccao";
            } finally { ResumeLayout(true); }
            // Runs after ResumeLayout. An error during layout is reported through Falhou and does
            // not stop the rest of the switch.
            try { Dispor(true); } catch (Exception ex) { Falhou("layout da vista", ex); }
            if (jogador) { MostrarGuia(); MostrarMeuPeixe(); LerAjuda(); }
            MostrarEscolhaIsca();
            Invalidate(true);
        }

        /// <summary>
        /// Yields every control from a and then from b, each only once and in first-seen order. A
        /// control with both a position and a height is therefore laid out a single time.
        /// </summary>
        static System.Collections.Generic.IEnumerable<Control> Juntos(
            System.Collections.Generic.IEnumerable<Control> a, System.Collections.Generic.IEnumerable<Control> b) {
            HashSet<Control> vistos = new HashSet<Control>();
            foreach (Control c in a) if (vistos.Add(c)) yield return c;
            foreach (Control c in b) if (vistos.Add(c)) yield return c;
        }

        /// <summary>
        /// Returns early if the buttons have not been created yet. In the player view the button
        /// texts show the configured start and stop key names.
        /// </summary>
        void TextosDasTeclas() {
            if (bArrancar == null) return;
            if (vistaJogador) {
                bArrancar.Text = "Começar a pescar   (" + Teclas.Nome(cfg.TeclaArrancar) + ")";
                bPausar.Text = "Pausar   (" + Teclas.Nome(cfg.TeclaArrancar) + ")";
                bParar.Text = "Parar   (" + Teclas.Nome(cfg.TeclaSair) + ")";
            } else { bArrancar.Text = "Arrancar"; bPausar.Text = "Pausar"; bParar.Text = "Parar"; }
            if (lDicaParar != null) lDicaParar.Text = Teclas.Nome(cfg.TeclaSair) + " (ou Parar) uma vez: acaba o peixe que está na linha e pausa."
                + "   " + Teclas.Nome(cfg.TeclaSair) + " outra vez: pára já."
                + "   " + Teclas.Nome(cfg.TeclaArrancar) + ": pausa e continua.";
        }

        /// <summary>
        /// Maps the engine's phase texts to player wording. Any phase not listed is returned
        /// unchanged.
        /// </summary>
        static string Amigavel(string fase) {
            switch (fase) {
                case "A espera do minijogo": return "À espera que o peixe pique";
                case "Minijogo activo": return "Peixe na linha — a puxar";
                case "Isca lancada": return "Isca na água";
                case "Apanhado": return "Apanhado!";
                case "A comer": return "A comer";
                case "A beber": return "A beber";
                case "A aguardar o jogo em primeiro plano": return "Põe o jogo à frente para continuar";
                case "Em pausa": return "Em pausa";
                case "-": return "—";
            }
            return fase;
        }
        /// <summary>
        /// Falls back to "iscas" when NomeDaIsca throws or returns empty. Otherwise it lowercases
        /// the name and adds "s" unless the name already ends in "s". For example, "Minhoca"
        /// becomes "minhocas".
        /// </summary>
        string PluralIsca() {
            string s = string.Empty;
            try { s = NomeDaIsca(); } catch { }
            return string.IsNullOrEmpty(s) ? "iscas" : s.ToLower() + (s.EndsWith("s") ? string.Empty : "s");
        }
        /// <summary>O título "Quantas ... levas" segue a isca escolhida, e a dica da comida
        /// avisa quando não há comida ou bebida para gastar.</summary>
        void MostrarPreparaJogador() {
            // Does nothing outside the player view, or before the setup page has assigned
            // cIscasLevas.
            if (!vistaJogador || cIscasLevas == null) return;
            string plural = PluralIsca();
            string t = "Quantas " + plural + " levas";
            if (cIscasLevas.Titulo != t) {
                cIscasLevas.Titulo = t;
                // Also updates txtJog, so the next view switch sets this title and not the older
                // one.
                txtJog[cIscasLevas] = t;
                cIscasLevas.Invalidate();
            }
            if (lIscasUnid != null && lIscasUnid.Text != plural) lIscasUnid.Text = plural;
            if (lComidaDica != null) {
                bool com = kFome != null && kFome.Checked;
                string dica = TEXTO_COMIDA;
                Color cor = Tema.Apagado;
                // The warnings apply only when food management is checked. Both counts at zero is
                // tested first, then each count alone; otherwise the default hint is shown in the
                // faded colour.
                if (com && nComidas != null && nComidas.Value == 0 && nBebidas.Value == 0) {
                    dica = "Escreveste 0 comidas e 0 bebidas: a app não vai conseguir comer nem beber. Diz quantas tens no inventário.";
                    cor = Tema.Amarelo;
                } else if (com && nComidas != null && nComidas.Value == 0) {
                    dica = "Escreveste 0 comidas: a app não vai conseguir comer. Diz quantas tens no inventário.";
                    cor = Tema.Amarelo;
                } else if (com && nBebidas != null && nBebidas.Value == 0) {
                    dica = "Escreveste 0 bebidas: a app não vai conseguir beber. Diz quantas tens no inventário.";
                    cor = Tema.Amarelo;
                }
                if (lComidaDica.Text != dica) lComidaDica.Text = dica;
                lComidaDica.ForeColor = cor;
            }
        }

        /// <summary>
        /// Records the player layout for the session page: positions, heights, player texts and
        /// which controls belong to only one view. It acts only through those records, so nothing
        /// moves until AplicarVistaJa applies the player view. The refs dictionary supplies labels
        /// by key.
        /// </summary>
        void MarcarSessaoJogador(Caixa caixaCanas, Caixa caixaIscas, Caixa caixaComer, Caixa caixaFim, Panel rodape, Dictionary<string, Control> refs) {
            Pos(caixaIscas, 0, 212); Pos(caixaCanas, 0, 428);
            cIscasLevas = caixaIscas;
            TxtJ(caixaCanas, "As tuas canas");
            TxtJ(refs["canasDica"], "Levo comigo");
            SoDev(refs["lancesCanaRot"]); SoDev(nLancesCana);
            TxtJ(caixaIscas, "Quantas iscas levas");
            SoDev(refs["iscaRot"]); SoDev(cbIsca);
            SoDev(refs["bolsoCab"]);
            TxtJ(refs["quantasRot"], "Levo comigo");
            Pos(refs["quantasRot"], 16, 38);
            Pos(nIscasSes, 190, 34);
            // The unit label is created here, hidden and marked player-only. Its text follows the
            // chosen bait through MostrarPreparaJogador.
            lIscasUnid = Uf.Rot(PluralIsca(), 312, 38, 128, Tema.Fraco, 9.0f, FontStyle.Regular);
            lIscasUnid.Visible = false;
            caixaIscas.Controls.Add(lIscasUnid);
            soJog.Add(lIscasUnid);
            SoDev(refs["armazemRot"]); SoDev(nIscasArm); SoDev(refs["iscasDica"]);
            TxtJ(kLimitar, "Parar sozinho quando acabar o que levo");
            Explica(caixaIscas, "As que tens agora no inventário do jogo. Se forem mais do que as que a app tem registadas, ela pergunta de onde vieram (compradas ou já as tinhas).", 16, 66, 424, 34);
            Pos(kLimitar, 16, 106);
            Pos(lLimite, 16, 140); Pos(lDetLimite, 16, 168);
            Alt(caixaIscas, 204);
            SoDev(rodape);
            TxtJ(caixaComer, "Comer e beber");
            TxtJ(kFome, "Comer e beber sozinho quando for preciso");
            TxtJ(refs["fomeDica"], "Escreve a fome e a sede que o jogo mostra. A app desconta com o tempo.");
            SoDev(refs["limiarRot"]); SoDev(nLimiarF);
            Pos(refs["comerCab"], 200, 150); Pos(refs["beberCab"], 300, 150);
            Pos(refs["teclaRot"], 16, 184);
            Pos(cbComer, 200, 180); Pos(cbBeber, 300, 180);
            Pos(refs["quantasComRot"], 16, 216); Pos(nComidas, 200, 212); Pos(nBebidas, 300, 212);
            TxtJ(refs["ganhoCRot"], "Cada uma repõe (%)");
            Pos(refs["ganhoCRot"], 16, 248); Pos(nGanhoC, 200, 244); Pos(nGanhoB, 300, 244);
            // Changing either count or the food checkbox refreshes the food hint and its warning
            // colour.
            foreach (NumericUpDown nq in new NumericUpDown[] { nComidas, nBebidas })
                nq.ValueChanged += (sq, eq) => MostrarPreparaJogador();
            kFome.CheckedChanged += (sq, eq) => MostrarPreparaJogador();
            SoDev(refs["ganhoCPct"]); SoDev(refs["ganhoBRot"]); SoDev(refs["ganhoBPct"]);
            SoDev(refs["animRot"]); SoDev(nMsAnim); SoDev(refs["animDica"]);
            TxtJ(kPararSemComida, "Parar se a comida ou a bebida acabarem");
            lComidaDica = Explica(caixaComer, TEXTO_COMIDA, 16, 280, 424, 34);
            Pos(kPararSemComida, 16, 320);
            SoDev(lHud);                      // a linha de estado fica só no dev
            SoDev(refs["fomeNota1"]); SoDev(refs["fomeNota2"]);
            Alt(caixaComer, 362);
            TxtJ(caixaFim, "Quando acabar");
            // The end-of-session box is placed only in the player view; in the developer view it
            // keeps its saved position.
            Pos(caixaFim, 0, 386);
            TxtJ(kSairFim, "Sair do jogo sozinho no fim");
            SoDev(refs["consolaRot"]); SoDev(cbConsola);
            SoDev(refs["comandoRot"]); SoDev(tComando);
            SoDev(refs["esperaRot"]); SoDev(nMsConsola); SoDev(nMsTecla);
            TxtJ(kPausaSemMini, "Pausar se o peixe deixar de aparecer");
            Pos(kPausaSemMini, 16, 62);
            TxtJ(kSairSemMini, "...e nesse caso sair também do jogo");
            // Indented under the pause checkbox above, as its follow-up option.
            Pos(kSairSemMini, 36, 90);
            Alt(caixaFim, 130);
        }
    }
}
