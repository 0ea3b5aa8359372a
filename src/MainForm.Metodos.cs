/*
 * The main form's shared plumbing: the log queue, the undo pair Antes/Depois, saving the controls
 * into cfg, the 200 ms tick, the start and stop keys, starting a session and recording it when it
 * ends, the header, and the layout of the window and its pages. A session starts in Arrancar with
 * a fresh Stats (limit, hunger and thirst from the Preparar page) and a copy of the rods; while it
 * runs, SincronizarSessao shows the food, drink, rod and bait use; RegistarSessao then writes one
 * history line, spends the baits and wears the rods, once per session. Only the open page is laid
 * out on a resize; the others are marked in porArrumar and laid out when they are opened. The
 * Mostrar helpers fill single labels and return early when their page was not built.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;

namespace PescaAuto
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Height of the header in base units.
        /// </summary>
        const int ALTCAB = 66;

        /// <summary>
        /// When the running session started; the history line takes it as Inicio.
        /// </summary>
        DateTime sessaoDesde = DateTime.Now;

        // ---------- registo ----------

        /// <summary>
        /// Queued like the engine's messages; TickInterno shows them, so this works from any thread
        /// and before the log control exists.
        /// </summary>
        void Reg(string m, Nivel n)
        {
            lock (tranca) fila.Add(new KeyValuePair<string, Nivel>(m, n));
        }

        // ---------- antes e depois de cada registo ----------

        /// <summary>
        /// The snapshot reads the data files from disk, so what is only in memory is saved first:
        /// the rods on screen go into cfg.Canas and the stores are written.
        /// </summary>
        void Antes(string desc)
        {
            cfg.Canas = CanasDoEcra().Escrever();
            cfg.Guardar();
            stock.Guardar();
            if (ofi != null) ofi.Guardar();
            Seguranca.Fotografar(desc, cfg);
        }

        /// <summary>
        /// Saves and refreshes every view of the data, as RecarregarDados does. The chosen bait is
        /// kept in cfg first, because EncherIscas selects cfg.IscaSessao again.
        /// </summary>
        void Depois()
        {
            if (cbIsca != null) cfg.IscaSessao = NomeDaIsca();
            cfg.Guardar();
            stock.Guardar();
            if (ofi != null) ofi.Guardar();
            MostrarStock(); EncherIscas(); MostrarPrecos(); MostrarHistorico(); RecalcularCanas(); RecalcularBalanco();
            MostrarMeuPeixe(); if (oTenho != null) MostrarOficina(); MostrarResultados(); MostrarGuia();
        }

        // ---------- guardar ----------

        /// <summary>
        /// Each view writes the controls it shows: the player view the Preparar page and the Ajuda
        /// controls, the developer view the Sessao, Definicoes and Avancado pages.
        /// </summary>
        void Guardar(bool registar)
        {
            LerPreparar();
            if (vistaJogador) LerJogador(); else LerDev();
            cfg.Guardar();
            stock.Guardar();
            if (ofi != null) ofi.Guardar();
            AtalhosDeNovo();
            TextosDasTeclas();
            if (registar) Reg("definicoes guardadas", Nivel.Ok);
        }

        /// <summary>
        /// The player's save, run on leaving Preparar or Ajuda and after every Ajustes edit. While
        /// LerAjuda fills the Ajuda controls nothing is read back.
        /// </summary>
        void GuardarJ()
        {
            if (aLerAjuda) return;
            LerPreparar();
            LerJogador();
            cfg.Guardar();
            AtalhosDeNovo();
            TextosDasTeclas();
        }

        /// <summary>
        /// The Preparar (Sessao) page into cfg. While the engine runs it counts food and drink down
        /// in cfg itself, so the two counts are left alone then.
        /// </summary>
        void LerPreparar()
        {
            if (cbIsca != null) cfg.IscaSessao = NomeDaIsca();
            cfg.LancesPorCana = MetN(nLancesCana, cfg.LancesPorCana);
            cfg.LimitarLances = MetK(kLimitar, cfg.LimitarLances);
            cfg.GerirFome = MetK(kFome, cfg.GerirFome);
            cfg.FomeInicial = MetN(nFomeIni, cfg.FomeInicial);
            cfg.SedeInicial = MetN(nSedeIni, cfg.SedeInicial);
            cfg.LimiarFome = MetN(nLimiarF, cfg.LimiarFome);
            cfg.TeclaComer = Teclas.Vk(cbComer, cfg.TeclaComer);
            cfg.TeclaBeber = Teclas.Vk(cbBeber, cfg.TeclaBeber);
            if (!eng.ARodar)
            {
                cfg.Comidas = MetN(nComidas, cfg.Comidas);
                cfg.Bebidas = MetN(nBebidas, cfg.Bebidas);
            }
            cfg.MsAnimacao = MetN(nMsAnim, cfg.MsAnimacao);
            cfg.PararSemComida = MetK(kPararSemComida, cfg.PararSemComida);
            cfg.GanhoComida = MetN(nGanhoC, cfg.GanhoComida);
            cfg.GanhoBebida = MetN(nGanhoB, cfg.GanhoBebida);
            cfg.SairNoFim = MetK(kSairFim, cfg.SairNoFim);
            cfg.TeclaConsola = Teclas.Vk(cbConsola, cfg.TeclaConsola);
            cfg.ComandoSair = MetT(tComando, cfg.ComandoSair);
            cfg.MsConsola = MetN(nMsConsola, cfg.MsConsola);
            cfg.MsTecla = MetN(nMsTecla, cfg.MsTecla);
            cfg.PausarSemMinijogo = MetK(kPausaSemMini, cfg.PausarSemMinijogo);
            cfg.SairSemMinijogo = MetK(kSairSemMini, cfg.SairSemMinijogo);
        }

        /// <summary>
        /// The Ajuda controls, and the Definicoes boxes that AplicarAjustes writes into.
        /// </summary>
        void LerJogador()
        {
            cfg.TeclaArrancar = Teclas.Vk(jArrancar, cfg.TeclaArrancar);
            cfg.TeclaSair = Teclas.Vk(jSair, cfg.TeclaSair);
            cfg.TeclaLancar = Teclas.Vk(jLancar, cfg.TeclaLancar);
            cfg.TeclaPuxar = Teclas.Vk(jPuxar, cfg.TeclaPuxar);
            // o ritmo escolhe a latência de pior caso; um ritmo que não mudou deixa a que está
            if (jRitmo != null && jRitmo.SelectedIndex >= 0 && jRitmo.SelectedIndex < LATENCIAS.Length)
            {
                int k = 0;
                for (int i = 1; i < LATENCIAS.Length; i++)
                    if (Math.Abs(LATENCIAS[i] - cfg.LatenciaMax) < Math.Abs(LATENCIAS[k] - cfg.LatenciaMax)) k = i;
                if (jRitmo.SelectedIndex != k) cfg.LatenciaMax = LATENCIAS[jRitmo.SelectedIndex];
            }
            cfg.VerificarFoco = MetK(jFoco, cfg.VerificarFoco);
            if (nTimeoutAp != null) cfg.TimeoutAparecer = (int)(nTimeoutAp.Value * 1000M);
            cfg.PausaAposPuxar = MetN(nPausa, cfg.PausaAposPuxar);
            cfg.EsperaAposLancar = MetN(nEspLancar, cfg.EsperaAposLancar);
            cfg.JanelaEsperada = MetT(tJanela, cfg.JanelaEsperada);
        }

        /// <summary>
        /// The Definicoes and Avancado pages, in the units cfg keeps except the timeout box, which
        /// shows seconds.
        /// </summary>
        void LerDev()
        {
            cfg.TeclaArrancar = Teclas.Vk(cbArrancar, cfg.TeclaArrancar);
            cfg.TeclaSair = Teclas.Vk(cbSair, cfg.TeclaSair);
            cfg.TeclaLancar = Teclas.Vk(cbLancar, cfg.TeclaLancar);
            cfg.TeclaPuxar = Teclas.Vk(cbPuxar, cfg.TeclaPuxar);
            cfg.Margem = MetN(nMargem, cfg.Margem);
            cfg.LatenciaMax = MetN(nLatencia, cfg.LatenciaMax);
            if (nVelMin != null) cfg.VelMin = (double)nVelMin.Value;
            cfg.HoldMs = MetN(nHold, cfg.HoldMs);
            cfg.PausaAposPuxar = MetN(nPausa, cfg.PausaAposPuxar);
            cfg.EsperaAposLancar = MetN(nEspLancar, cfg.EsperaAposLancar);
            if (nTimeoutAp != null) cfg.TimeoutAparecer = (int)(nTimeoutAp.Value * 1000M);
            cfg.TimeoutMinijogo = MetN(nTimeoutMg, cfg.TimeoutMinijogo);
            cfg.MaxFalhasSeguidas = MetN(nMaxFalhas, cfg.MaxFalhasSeguidas);
            cfg.JanelaEsperada = MetT(tJanela, cfg.JanelaEsperada);
            cfg.VerificarFoco = MetK(kFoco, cfg.VerificarFoco);
            cfg.LogFicheiro = MetK(kLog, cfg.LogFicheiro);
            cfg.PrecoCana = MetN(nPrecoCana, cfg.PrecoCana);
            // leitura do resultado
            cfg.VerificarResultado = MetK(kResultado, cfg.VerificarResultado);
            cfg.MsVerificar = MetN(nMsVer, cfg.MsVerificar);
            cfg.LimCor = MetN(nLimCor, cfg.LimCor);
            cfg.PixeisResultado = MetN(nPixRes, cfg.PixeisResultado);
            // geometria da captura
            cfg.CapX = MetN(gCapX, cfg.CapX); cfg.CapY = MetN(gCapY, cfg.CapY);
            cfg.CapW = MetN(gCapW, cfg.CapW); cfg.CapH = MetN(gCapH, cfg.CapH);
            cfg.ColA = MetN(gColA, cfg.ColA); cfg.ColB = MetN(gColB, cfg.ColB); cfg.ColC = MetN(gColC, cfg.ColC);
            cfg.BarraTopo = MetN(gTopo, cfg.BarraTopo); cfg.BarraFundo = MetN(gFundo, cfg.BarraFundo);
            cfg.ZonaAltMin = MetN(gZMin, cfg.ZonaAltMin); cfg.ZonaAltMax = MetN(gZMax, cfg.ZonaAltMax);
            cfg.CurAltMin = MetN(gCMin, cfg.CurAltMin); cfg.CurAltMax = MetN(gCMax, cfg.CurAltMax);
            cfg.ColunasMin = MetN(gColMin, cfg.ColunasMin);
            cfg.PeriodoScan = MetN(nScan, cfg.PeriodoScan);
            cfg.PeriodoEspera = MetN(nEspera, cfg.PeriodoEspera);
            cfg.MsMargem1 = MetN(nMs1, cfg.MsMargem1);
            cfg.MsMargem0 = MetN(nMs0, cfg.MsMargem0);
        }

        // um controlo que não foi construído deixa o valor que o cfg já tem
        static int MetN(NumericUpDown n, int v) { return n != null ? (int)n.Value : v; }
        static bool MetK(CheckBox k, bool v) { return k != null ? k.Checked : v; }
        static string MetT(TextBox t, string v) { return t != null ? t.Text.Trim() : v; }

        /// <summary>
        /// Registers the start and stop keys again only when cfg names other keys than the ones
        /// registered.
        /// </summary>
        void AtalhosDeNovo()
        {
            if (atalhos == null || !IsHandleCreated) return;
            if (atalhos.VkArrancar == cfg.TeclaArrancar && atalhos.VkParar == cfg.TeclaSair) return;
            atalhos.Registar(Handle, cfg.TeclaArrancar, cfg.TeclaSair);
            Reg("teclas " + Teclas.Nome(cfg.TeclaArrancar) + " e " + Teclas.Nome(cfg.TeclaSair)
                + " prontas (" + atalhos.Resumo + ")", Nivel.Info);
        }

        // ---------- relógio ----------

        /// <summary>
        /// Every failure is counted in falhasTick; only the first three are reported, so a tick
        /// that keeps failing does not flood the log and the error file.
        /// </summary>
        void Tick(object sender, EventArgs e)
        {
            try { TickInterno(); }
            catch (Exception ex)
            {
                falhasTick++;
                if (falhasTick <= 3) Falhou("relogio", ex);
            }
        }

        // ---------- teclas de arrancar e parar ----------

        /// <summary>
        /// F9: cancels a last-fish request, pauses a running engine, and otherwise starts or
        /// resumes through Arrancar.
        /// </summary>
        void TeclaArrancar()
        {
            if (eng.UltimoPedido) { eng.CancelarUltimo(); return; }
            if (eng.Activo) { eng.Pausar(); return; }
            Arrancar();
        }

        /// <summary>
        /// F10: the first press while fishing asks for the last fish; a second press, or any press
        /// while paused, stops now.
        /// </summary>
        void TeclaParar()
        {
            if (!eng.ARodar) return;
            if (eng.Activo && !eng.UltimoPedido) { eng.PedirUltimo(); return; }
            eng.Parar();
        }

        /// <summary>
        /// A paused engine resumes. Otherwise a new session starts: a session still unrecorded is
        /// recorded first, the preparation goes into cfg, and the engine gets a fresh Stats.
        /// </summary>
        void Arrancar()
        {
            if (eng.ARodar && !eng.AFechar)
            {
                if (!eng.Activo) eng.Arrancar();
                return;
            }
            // a sessão de antes ainda está a acabar (a sair do jogo, por exemplo)
            if (eng.AFechar && !eng.Esperar(4000))
            {
                Reg("a sessao anterior ainda esta a fechar - carrega outra vez daqui a pouco", Nivel.Aviso);
                return;
            }
            if (!sessaoRegistada)
            {
                string por = fimPendente ?? "parado a mao";
                fimPendente = null;
                RegistarSessao(por);
            }
            LerPreparar();
            GuardarUltimaPrep();
            cfg.Guardar();
            // uma sessão é sempre de agora
            if (DiaRegisto.NoutroDia) { DiaRegisto.Voltar(); MostrarOutroDia(); }

            string det;
            Stats st = new Stats();
            st.LimiteLances = LimiteDaSessao(out porqueLimite, out det);
            // o «Corrigir pelo jogo» com a sessão parada escreve nestas duas caixas
            st.Fome = nFomeIni != null ? (double)nFomeIni.Value : cfg.FomeInicial;
            st.Sede = nSedeIni != null ? (double)nSedeIni.Value : cfg.SedeInicial;
            eng.St = st;

            canasDaSessao = CanasDoEcra();
            canasSessaoTexto = string.Empty;
            sessaoDesde = DateTime.Now;
            sessaoRegistada = false;
            avisouComida = avisouIscas = false;
            Reg("a pescar com " + NomeDaIsca().ToLower() + (st.LimiteLances > 0
                ? ": paro ao fim de " + st.LimiteLances + " lancamentos (acabam as " + porqueLimite + ")"
                : ": sem limite de lancamentos"), Nivel.Info);
            eng.Arrancar();
            // o motor recusou (a sessão anterior ainda a fechar): não há sessão a registar
            if (!eng.ARodar) sessaoRegistada = true;
        }

        // ---------- registar a sessão ----------

        void RegistarSessao(string motivo)
        {
            RegistarSessao(motivo, false);
        }

        /// <summary>
        /// Runs once per session. The clock's hunger and thirst become the next session's starting
        /// values. A session without a cast or a reel press leaves no line. With aFechar (the
        /// window is closing) nothing is refreshed and no catch card opens.
        /// </summary>
        void RegistarSessao(string motivo, bool aFechar)
        {
            if (sessaoRegistada) return;
            sessaoRegistada = true;
            Stats st = eng.St;
            // o que o motor comeu e bebeu até ao fim
            PorN(nComidas, cfg.Comidas);
            PorN(nBebidas, cfg.Bebidas);

            // quando paras, a app guarda com quanto ficaste
            if (cfg.GerirFome)
            {
                cfg.FomeInicial = (int)Math.Round(st.Fome);
                cfg.SedeInicial = (int)Math.Round(st.Sede);
                cfg.FomeQuando = DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
                PorN(nFomeIni, cfg.FomeInicial);
                PorN(nSedeIni, cfg.SedeInicial);
                MostrarFomeGuardada();
            }

            if (st.Lances <= 0 && st.Acertos <= 0)
            {
                cfg.Guardar();
                Reg("sessao sem lancamentos: nada a registar", Nivel.Info);
                if (!aFechar) RecalcularCanas();
                return;
            }

            Historico.Linha l = new Historico.Linha();
            l.Id = Operacoes.NovoId();
            l.Inicio = sessaoDesde;
            l.Isca = NomeDaIsca();
            l.Lances = st.Lances;
            l.Minutos = (int)Math.Round(st.Decorrido.TotalMinutes);
            l.Verdes = st.Verdes;
            l.Disparos = st.Acertos;
            l.Motivo = motivo ?? string.Empty;
            l.CustoIscas = op.GastarIscas(l.Isca, l.Lances, l.Id);
            // o desgaste das canas que se levaram: os lances saem delas e o custo fica na sessão
            if (canasDaSessao != null)
            {
                Canas c = CopiaDasCanas(canasDaSessao);
                l.CustoCana = c.Gastar(l.Lances);
                if (aFechar) cfg.Canas = c.Escrever(); else PorCanasNoEcra(c);
            }
            hist.Juntar(l);
            cfg.Guardar();

            int peixes = (cfg.VerificarResultado && st.Verdes + st.Vermelhos > 0) ? st.Verdes : st.Acertos;
            Reg("sessao registada: " + l.Lances + " lancamentos, " + peixes + " peixes em " + l.Minutos
                + " min - custou " + Mil(l.CustoTotal), Nivel.Info);
            if (aFechar) return;
            Depois();
            if (!NaoAbrirCartao) AbrirApanhado(l);
        }

        static Canas CopiaDasCanas(Canas o)
        {
            Canas c = new Canas();
            c.PorCana = o.PorCana;
            c.CustoPadrao = o.CustoPadrao;
            for (int i = 0; i < o.Quantas; i++) c.Juntar(o.Pct[i], o.Levo[i], i < o.Custo.Count ? o.Custo[i] : -1L);
            return c;
        }

        /// <summary>
        /// Every tick while a session runs: the food and drink the engine used go back into the
        /// Preparar boxes, and the rods show the casts spent so far. Redrawn only when the text
        /// changes.
        /// </summary>
        void SincronizarSessao()
        {
            if (sessaoRegistada || !eng.ARodar) return;
            if (nComidas != null && !nComidas.Focused && nComidas.Value != cfg.Comidas) PorN(nComidas, cfg.Comidas);
            if (nBebidas != null && !nBebidas.Focused && nBebidas.Value != cfg.Bebidas) PorN(nBebidas, cfg.Bebidas);
            if (canasDaSessao == null || lLances == null) return;
            Stats st = eng.St;
            int n = st.Lances;
            string t = "Nesta sessão: " + n + (n == 1 ? " isca lançada" : " iscas lançadas")
                + (st.LimiteLances > 0 ? "  ·  faltam " + Math.Max(0, st.LimiteLances - n) : string.Empty);
            if (t == canasSessaoTexto) return;
            canasSessaoTexto = t;
            lLances.Text = t;
            Canas c = CopiaDasCanas(canasDaSessao);
            c.Gastar(n);
            if (lCanasTens != null)
                lCanasTens.Text = c.Quantas == 0 ? "Não tens canas registadas"
                    : "Tens " + c.Quantas + (c.Quantas == 1 ? " cana" : " canas") + "  ·  " + Mil(c.LancesTotais()) + " lances ao todo";
            if (lCanasQuais != null) lCanasQuais.Text = c.Quantas == 0 ? string.Empty : c.Resumo();
        }

        // ---------- cabeçalho ----------

        /// <summary>
        /// Built before the tabs, in base units; GuardarBase records it with the rest and Dispor
        /// keeps the licence and target lines at the right edge.
        /// </summary>
        void Cabecalho()
        {
            cab = new Cabecalho();
            cab.Bounds = new Rectangle(0, 0, LARG, ALTCAB);
            boiaCab = new Boia();
            boiaCab.Bounds = new Rectangle(14, 10, 46, 46);
            lTitulo = Uf.Rot("Pesca Auto", 70, 4, 300, Tema.Texto, 13f, FontStyle.Bold);
            lSub = Uf.Rot(string.Empty, 72, 38, 380, Tema.Fraco, 9f, FontStyle.Regular);
            lLic = Uf.Rot(string.Empty, LARG - 436, 8, 420, Tema.Fraco, 9f, FontStyle.Regular);
            lLic.TextAlign = ContentAlignment.MiddleRight;
            lAlvo = Uf.Rot(string.Empty, LARG - 556, 38, 540, Tema.Fraco, 8.5f, FontStyle.Regular);
            lAlvo.TextAlign = ContentAlignment.MiddleRight;
            cab.Controls.Add(boiaCab);
            cab.Controls.Add(lTitulo);
            cab.Controls.Add(lSub);
            cab.Controls.Add(lLic);
            cab.Controls.Add(lAlvo);
            Controls.Add(cab);
        }

        // ---------- arrumar a janela e as páginas ----------

        /// <summary>
        /// Sizes the header and the tabs to the window. The open page is laid out now and the
        /// others are marked in porArrumar; with todas every page is laid out now.
        /// </summary>
        void Dispor(bool todas)
        {
            if (cab != null)
            {
                cab.Bounds = new Rectangle(0, 0, ClientSize.Width, E(ALTCAB));
                // as linhas da direita encostam à direita, em unidades de base
                int larg = (int)Math.Round(ClientSize.Width / Tema.Esc);
                if (lLic != null) Base(lLic, new Rectangle(larg - 436, 8, 420, baseB.ContainsKey(lLic) ? baseB[lLic].Height : lLic.Height));
                if (lAlvo != null) Base(lAlvo, new Rectangle(larg - 556, 38, 540, baseB.ContainsKey(lAlvo) ? baseB[lAlvo].Height : lAlvo.Height));
            }
            if (tabs == null) return;
            int topo = cab != null ? cab.Bottom : 0;
            tabs.Bounds = new Rectangle(0, topo, ClientSize.Width, Math.Max(0, ClientSize.Height - topo));
            TabPage aberta = tabs.SelectedTab;
            foreach (TabPage p in Paginas())
            {
                if (todas || p == aberta) { porArrumar[p] = false; ArrumarPagina(p); }
                else porArrumar[p] = true;
            }
        }

        void ArrumarSeFalta(TabPage p)
        {
            bool falta;
            if (p == null || !porArrumar.TryGetValue(p, out falta) || !falta) return;
            porArrumar[p] = false;
            ArrumarPagina(p);
        }

        // as páginas que existem, pela ordem em que se constroem
        IEnumerable<TabPage> Paginas()
        {
            foreach (TabPage p in new TabPage[] { tInicio, tSes, tStats, tBal, tStk, tHis, tDef, tAdv, tPeixe, tOficina, tResultados, tAjuda, tAutor })
                if (p != null) yield return p;
        }

        /// <summary>
        /// The same layout each page's Resize handler runs.
        /// </summary>
        void ArrumarPagina(TabPage p)
        {
            if (p == tInicio) DisporInicio();
            else if (p == tStats) DisporStats();
            else if (p == tHis) DisporHistorico();
            else if (p == tAdv) DisporAvancado();
            else if (p == tBal) Centrar(tBal, balEsq, balDir, 600, 312);
            else if (p == tStk) Centrar(tStk, stkEsq, stkDir, 600, 312);
            else if (p == tSes) Centrar(tSes, sesEsq, sesDir, CW, CW);
            else if (p == tDef) Centrar(tDef, colEsq, colDir, CW, CW);
            else if (p == tPeixe) Centrar(tPeixe, peiEsq, peiDir, CW, CW);
            else if (p == tAjuda) Centrar(tAjuda, ajuEsq, ajuDir, CW, CW);
            else if (p == tOficina) Centrar(tOficina, ofiEsq, ofiDir, CW, CW);
            else if (p == tResultados) Centrar(tResultados, resEsq, resDir, CW, CW);
        }

        /// <summary>
        /// Centres the two columns, wEsq and wDir wide with CGAP between them, and sets only Left;
        /// the builders own the tops. A page scrolled sideways keeps its offset.
        /// </summary>
        void Centrar(TabPage t, List<Control> esq, List<Control> dir, int wEsq, int wDir)
        {
            if (t == null) return;
            int total = E(wEsq) + E(CGAP) + E(wDir);
            int x = Math.Max(0, (t.ClientSize.Width - total) / 2) + t.AutoScrollPosition.X;
            foreach (Control c in esq) if (c != null && c.Left != x) c.Left = x;
            int xd = x + E(wEsq) + E(CGAP);
            foreach (Control c in dir) if (c != null && c.Left != xd) c.Left = xd;
        }

        // ---------- canas e limite ----------

        /// <summary>
        /// The casts per rod and the limit switch go into cfg, then the rods, the limit and its
        /// reason (porqueLimite) and the forecast are shown again.
        /// </summary>
        void RecalcularCanas()
        {
            if (nLancesCana == null || kLimitar == null) return;
            cfg.LancesPorCana = (int)nLancesCana.Value;
            cfg.LimitarLances = kLimitar.Checked;
            MostrarCanas();
            Canas c = CanasDoEcra();
            int levo = 0;
            for (int i = 0; i < c.Quantas; i++) if (c.Levo[i]) levo++;
            int lancesArm = c.LancesTotais() - c.Lances();
            string det;
            int lim = LimiteDaSessao(out porqueLimite, out det);
            if (lLances != null)
            {
                lLances.Text = levo == 0 ? "Não levas nenhuma cana"
                    : "Levas " + levo + (levo == 1 ? " cana" : " canas") + ": " + Mil(c.Lances()) + " lances";
                lLances.ForeColor = levo == 0 ? Tema.Amarelo : Tema.Azul;
            }
            if (lArmazem != null)
                lArmazem.Text = c.Quantas - levo <= 0 ? string.Empty
                    : (c.Quantas - levo) + (c.Quantas - levo == 1 ? " cana fica" : " canas ficam") + " no armazém (" + Mil(lancesArm) + " lances): não contam para o limite.";
            if (lLimite != null)
            {
                if (!kLimitar.Checked) { lLimite.Text = "Sem limite: pesca até mandares parar"; lLimite.ForeColor = Tema.Fraco; }
                else if (lim > 0) { lLimite.Text = "Pára ao fim de " + lim + " lançamentos (acabam as " + porqueLimite + ")"; lLimite.ForeColor = Tema.Verde; }
                else { lLimite.Text = "Sem iscas nem canas contigo: não há limite"; lLimite.ForeColor = Tema.Amarelo; }
            }
            if (lDetLimite != null) lDetLimite.Text = det;
            // a sessão que corre volta a mostrar o que já gastou
            canasSessaoTexto = string.Empty;
            Previsao();
        }

        // ---------- rótulos ----------

        void MostrarCal()
        {
            Size ecra = Screen.PrimaryScreen.Bounds.Size;
            bool nunca = cfg.CalW <= 0 || cfg.CalH <= 0;
            bool outro = !nunca && (ecra.Width != cfg.CalW || ecra.Height != cfg.CalH);
            Color cor = nunca || outro ? Tema.Amarelo : Tema.Verde;
            if (lCal != null)
            {
                lCal.Text = nunca ? "nunca calibrado: posicoes esticadas de " + cfg.RefW + "x" + cfg.RefH
                    : "calibrado a " + cfg.CalW + "x" + cfg.CalH + "  ·  captura " + cfg.CapX + "," + cfg.CapY + " " + cfg.CapW + "x" + cfg.CapH
                    + (outro ? "  ·  o ecra esta a " + ecra.Width + "x" + ecra.Height : string.Empty);
                lCal.ForeColor = cor;
            }
            if (jCal != null)
            {
                jCal.Text = nunca ? "Ainda não calibraste neste ecrã. Abre o jogo no sítio onde pescas e carrega no botão."
                    : outro ? "Calibraste com o ecrã a " + cfg.CalW + "x" + cfg.CalH + " e agora está a " + ecra.Width + "x" + ecra.Height + ": calibra outra vez."
                    : "Calibrado para este ecrã (" + cfg.CalW + "x" + cfg.CalH + ").";
                jCal.ForeColor = cor;
            }
        }

        /// <summary>
        /// Runs every tick; the label changes only when the summary text does.
        /// </summary>
        void MostrarLicenca()
        {
            if (lLic == null) return;
            string r = Lic.Resumo();
            if (r == licAntes) return;
            licAntes = r;
            lLic.Text = r;
            lLic.ForeColor = !Lic.Activa ? Tema.Vermelho : Lic.Estado == Estado.Experiencia ? Tema.Amarelo : Tema.Fraco;
        }

        /// <summary>
        /// The developer's one-line view of the hunger clock on the Sessao page.
        /// </summary>
        void MostrarHud()
        {
            if (lHud == null) return;
            Stats st = eng.St;
            string t;
            Color c = Tema.Apagado;
            if (!cfg.GerirFome) t = "desligado";
            else if (!eng.ARodar) t = "relógio parado";
            else
            {
                t = "fome " + st.Fome.ToString("0") + "%  ·  sede " + st.Sede.ToString("0") + "%";
                if (st.Fome < cfg.LimiarFome || st.Sede < cfg.LimiarSede) c = Tema.Amarelo;
            }
            if (lHud.Text != t) lHud.Text = t;
            if (lHud.ForeColor != c) lHud.ForeColor = c;
        }

        /// <summary>
        /// When hunger and thirst reach their thresholds, from the clock's phase while a session
        /// runs and from a whole tick when stopped.
        /// </summary>
        void MostrarPrevisao()
        {
            if (lPrevFome == null || lPrevSede == null) return;
            Stats st = eng.St;
            int fase = eng.ARodar ? eng.FaseQueda : 0;
            double tique = eng.ARodar ? eng.MinutosAteTique : Fome.MIN_TIQUE;
            string f = Fome.Linha(st.Fome, cfg.LimiarFome, true, fase, tique);
            string s = Fome.Linha(st.Sede, cfg.LimiarSede, false, fase, tique);
            if (lPrevFome.Text != f) lPrevFome.Text = f;
            if (lPrevSede.Text != s) lPrevSede.Text = s;
            Color cf = st.Fome <= cfg.LimiarFome ? Tema.Amarelo : Tema.Fraco;
            Color cs = st.Sede <= cfg.LimiarSede ? Tema.Amarelo : Tema.Fraco;
            if (lPrevFome.ForeColor != cf) lPrevFome.ForeColor = cf;
            if (lPrevSede.ForeColor != cs) lPrevSede.ForeColor = cs;
        }

        /// <summary>
        /// Beside the starting numbers: what the last session left and when, until the player types
        /// new ones (FomeQuando empty).
        /// </summary>
        void MostrarFomeGuardada()
        {
            if (lFomeGuardada == null) return;
            string q = cfg.FomeQuando ?? string.Empty;
            if (q.Length == 0) { lFomeGuardada.Text = string.Empty; return; }
            DateTime d;
            string quando = DateTime.TryParseExact(q, "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out d)
                ? (d.Date == DateTime.Today ? "hoje" : d.Date == DateTime.Today.AddDays(-1) ? "ontem" : d.ToString("dd/MM")) + " às " + d.ToString("HH:mm")
                : q;
            lFomeGuardada.Text = "Guardado " + quando + ": fome " + cfg.FomeInicial + "%, sede " + cfg.SedeInicial + "%. Confirma no jogo.";
        }

        // ---------- o registo na linguagem do jogador ----------

        /// <summary>
        /// Rewrites the engine's log lines for the player and drops the technical ones (null). Lines
        /// it does not know, the window's own among them, pass unchanged.
        /// </summary>
        string ParaJogador(string m)
        {
            if (m == null) return null;
            string teclaArrancar = Teclas.Nome(cfg.TeclaArrancar), teclaSair = Teclas.Nome(cfg.TeclaSair);
            // só interessam a quem afina o motor
            string[] tecnicas = {
                "ecra ", "barra de ", "E  cursor=", "resultado por confirmar", "timeout na perseguicao",
                "barra desapareceu", "janela apertada", "relogio:", "calibrado neste ecra",
                "as coordenadas foram esticadas", "vai a Avancado"
            };
            foreach (string t in tecnicas) if (m.StartsWith(t)) return null;

            if (m == "isca lancada") return "isca lançada";
            if (m.StartsWith("minijogo detectado")) return "o peixe picou";
            if (m.StartsWith("resultado: VERDE")) return "apanhaste um peixe";
            if (m.StartsWith("resultado: VERMELHO")) return "o peixe escapou";
            if (m.StartsWith("minijogo nao apareceu")) return "o peixe não picou: lanço outra isca";
            if (m.StartsWith("ainda sem minijogo")) return "ainda nada: lança a primeira isca à mão (tecla " + Teclas.Nome(cfg.TeclaLancar) + ")";
            if (m.StartsWith("lanca a PRIMEIRA isca")) return "lança a primeira isca à mão (tecla " + Teclas.Nome(cfg.TeclaLancar) + ")";
            if ((m.StartsWith("fome a ") || m.StartsWith("sede a ")) && m.Contains("(restam "))
            {
                bool come = m.StartsWith("fome");
                int n = Pasta.I(m.Substring(m.IndexOf("(restam ") + 8).Split(' ')[0]);
                return (come ? "a comer (ficam " : "a beber (ficam ") + n + (come ? (n == 1 ? " comida)" : " comidas)") : (n == 1 ? " bebida)" : " bebidas)"));
            }
            if (m.StartsWith("fome ") && m.Contains("contadas pelo relogio"))
                return "a fome e a sede contam-se pelo relógio: se não baterem com o jogo, carrega em «Corrigir pelo jogo»";
            if (m.StartsWith("valores corrigidos a mao")) return "fome e sede acertadas pelo jogo";
            if (m.StartsWith("ultimo lancamento:")) return "último peixe: apanho o que está na linha e pauso. " + teclaArrancar + " continua a pescar, " + teclaSair + " outra vez pára já.";
            if (m.StartsWith("ultimo lancamento cancelado")) return "continuo a pescar";
            if (m.Contains(" - em pausa. F9 continua")) return "último peixe: em pausa. " + teclaArrancar + " continua (eu lanço a isca), " + teclaSair + " termina.";
            if (m == "pausado") return "em pausa";
            if (m == "motor parado") return "parado";
            if (m == "continuo: lanco a isca") return "continuo: lanço a isca";
            if (m == "continuo: a linha ja esta na agua") return "continuo: a linha já está na água";
            if (m.StartsWith("se a linha nao estiver na agua")) return "se a linha não estiver na água, lança uma isca à mão";
            if (m.StartsWith("a aguardar que o jogo")) return "põe o jogo à frente para continuar";
            if (m.StartsWith("jogo em foco")) return "o jogo está à frente: continuo";
            if (m.StartsWith("AVISO: nunca calibraste")) return "ainda não calibraste neste ecrã: na Ajuda, carrega em «Calibrar a barra do minijogo»";
            if (m.StartsWith("AVISO: calibraste")) return "o ecrã mudou desde que calibraste: na Ajuda, calibra outra vez";
            if (m.StartsWith("ERRO: nao consegui aceder ao ecra")) return "não consigo ver o ecrã do jogo: põe o jogo em janela sem bordas";
            if (m.StartsWith("O MOTOR PAROU POR ERRO: ")) return "a pesca parou por causa de um erro: " + m.Substring("O MOTOR PAROU POR ERRO: ".Length);
            if (m.StartsWith("a janela continua aberta")) return "carrega em Começar para tentar outra vez";
            if (m.StartsWith("as falhas sao nos disparos rapidos")) return "os peixes escapam nos puxões rápidos: na Ajuda, em «Se não pescar bem», escolhe um ritmo mais calmo";
            if (m.StartsWith("a sessao anterior ainda esta a fechar")) return "a sessão anterior ainda está a fechar: carrega outra vez daqui a pouco";
            if (m.StartsWith("SESSAO TERMINADA: ")) return "a sessão acabou: " + m.Substring("SESSAO TERMINADA: ".Length);
            if (m.StartsWith("o jogo nao esta a frente")) return "o jogo não está à frente: espero até 10 s para sair dele";
            if (m.StartsWith("nao saio do jogo")) return "não saí do jogo: a janela dele não ficou à frente";
            if (m.StartsWith("a abrir a consola")) return "a sair do jogo";
            if (m.StartsWith("comando \"")) return "o comando de sair foi enviado: o jogo deve estar a fechar";
            return m;
        }

        // ---------- testar a saída do jogo ----------

        /// <summary>
        /// Types the console key and the command without Enter, after a few seconds to put the game
        /// in front; the typing runs off the window's thread so the window keeps responding.
        /// </summary>
        void TestarSaida()
        {
            if (eng.ARodar) { AvisoAPescar("testar a saída do jogo", null); return; }
            cfg.TeclaConsola = Teclas.Vk(cbConsola, cfg.TeclaConsola);
            cfg.ComandoSair = MetT(tComando, cfg.ComandoSair);
            cfg.MsConsola = MetN(nMsConsola, cfg.MsConsola);
            cfg.MsTecla = MetN(nMsTecla, cfg.MsTecla);
            const int SEGUNDOS = 5;
            Reg("teste de saida: poe o jogo a frente - daqui a " + SEGUNDOS + " s abro a consola (" + Teclas.Nome(cfg.TeclaConsola)
                + ") e escrevo \"" + cfg.ComandoSair + "\" sem Enter", Nivel.Destaque);
            Thread t = new Thread(() =>
            {
                Thread.Sleep(SEGUNDOS * 1000);
                eng.TestarSaida();
                Reg("teste de saida feito", Nivel.Ok);
            });
            t.IsBackground = true;
            t.Start();
        }
    }
}
