/*
 * Freezes a screenshot of one monitor, lets the user zoom and pan over it, and lets them drag a
 * box that becomes Regiao in real screen coordinates. After that, clicks sample the blue cursor
 * and the grey zone through 9x9 medians, and the results fill the public thresholds that the
 * caller reads after DialogResult.OK. Fotografar must run first, since most handlers return early
 * while ecra is null. Zoom is either fit-to-window (ajustado) or a step in NIVEIS picked by nivel,
 * and mexeuNoZoom keeps the user's view across recaptures. Receita converts between item parts and
 * "name:qty|name:qty" text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace PescaAuto
{
    // ------------------------------------------------------------
    // Calibrar cores: foto congelada + duas marcacoes (azul e
    // cinzento) + caixa em volta da barra do minijogo
    // ------------------------------------------------------------
    public class Calibrar : Form
    {
        /// <summary>
        /// The frozen capture, owned by this form. Each recapture replaces and disposes it, and
        /// Dispose releases the last one. Its pixel coordinates are relative to monitor.
        /// </summary>
        Bitmap ecra;
        /// <summary>
        /// Bounds of the captured monitor. Adding its X,Y turns image coordinates into real screen
        /// coordinates in CaixaFeita and Mover.
        /// </summary>
        Rectangle monitor;
        Panel vista;
        Tela tela;
        Label lPasso, lEstado;
        BotaoEscuro bRecap, bMenos, bMais, bAzul, bCinza, bOk;
        Label lZoom, swAzul, swCinza;

        readonly int atraso;
        readonly int teclaFoto;
        bool cancelado;
        ComboBox cbEcra;
        string tituloAlvo = "";
        /// <summary>
        /// Set from the combo index minus one, so the first entry gives -1 and capture falls back
        /// to the foreground window's screen.
        /// </summary>
        int ecraEscolhido = -1;        // -1 = ecra onde esta o jogo
        /// <summary>
        /// Zoom steps indexed by nivel. Index 1 is 1x, so stepping lands on exact scales instead of
        /// drifting.
        /// </summary>
        static readonly double[] NIVEIS = { 0.5, 1, 2, 3, 4, 6, 8, 12 };
        int nivel = 1;                 // em cima de NIVEIS[1] = vista a 100%
        /// <summary>
        /// While true, the zoom is Fit() rather than NIVEIS[nivel], and resizing the form refits.
        /// </summary>
        bool ajustado = true;          // caber inteiro na janela, a espera de a mexer
        /// <summary>
        /// Set once the user zooms. It keeps their scroll position across recaptures and stops
        /// Aproximar from moving the view.
        /// </summary>
        bool mexeuNoZoom;

        /// <summary>
        /// Filled by CaixaFeita from the drawn box plus the monitor offset.
        /// </summary>
        public Rectangle Regiao = Rectangle.Empty;   // coordenadas do ECRA real
        /// <summary>
        /// Cur* come from the blue sample and Zona* from the grey one. TemCor and TemZona say which
        /// of the two were taken, because Confirmar also accepts a box with no samples.
        /// </summary>
        public int CurR, CurG, CurB, CurTol, CurGR, CurBG;
        public int ZonaRMin, ZonaRMax, ZonaNeutro, ZonaAzulMin, ZonaAzulMax;
        public bool TemCor, TemZona;
        /// <summary>
        /// True from construction until OnFormClosed.
        /// </summary>
        public static bool ACalibrar;

        public Calibrar(int atrasoSegundos, int tecla)
        {
            atraso = atrasoSegundos;
            // A tecla of 0 means none was given and falls back to 45.
            teclaFoto = tecla == 0 ? 45 : tecla;
            ACalibrar = true;
            Text = "Calibrar barra do minijogo";
            BackColor = Tema.Painel;
            ForeColor = Tema.Texto;
            Font = Tema.F(9f);
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(880, 620);
            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            // Client size is capped at 1180x820 and kept 80 px smaller than the primary working
            // area.
            ClientSize = new Size(Math.Min(1180, area.Width - 80), Math.Min(820, area.Height - 80));

            lPasso = Uf.Rot("", 0, 0, 10, Tema.Azul, 10.5f, FontStyle.Bold);
            lPasso.Dock = DockStyle.Top; lPasso.Height = 34;
            lPasso.Padding = new Padding(14, 0, 0, 0);
            Panel barra = new Panel(); barra.Dock = DockStyle.Bottom; barra.Height = 52; barra.BackColor = Tema.Painel;
            lEstado = Uf.Rot("", 0, 0, 10, Tema.Fraco, 8.5f, FontStyle.Regular);
            lEstado.Dock = DockStyle.Bottom; lEstado.Height = 26;
            lEstado.Padding = new Padding(14, 0, 0, 0);

            vista = new VistaSemSalto();
            vista.Dock = DockStyle.Fill;
            vista.AutoScroll = true;
            vista.BackColor = Tema.Fundo;
            vista.Padding = new Padding(1);
            tela = new Tela();
            // The canvas events drive everything: a finished box, a click to sample, a move for
            // the pixel readout, and the wheel for zoom anchored at the pointer.
            tela.AoMudarCaixa += () => CaixaFeita();
            tela.AoClicar += (Point p) => Amostrar(p);
            tela.AoMover += (Point p) => Mover(p);
            tela.AoRoda += (int d, Point onde) => MudarZoom(d, onde);
            vista.Controls.Add(tela);

            bRecap = Uf.Bot("Recapturar", 14, 10, 116, 32, Tema.Fraco);
            bRecap.Font = Tema.F(9f, FontStyle.Regular);
            bRecap.Click += delegate { Fotografar(); };
            cbEcra = Uf.Combo(0, 0, 10, "Que monitor fotografar");
            cbEcra.Visible = false;
            // The monitor picker appears only with more than one screen. If querying screens
            // throws, the combo just stays hidden.
            try
            {
                Screen[] ecras = Screen.AllScreens;
                if (ecras.Length > 1)
                {
                    cbEcra.Items.Add("ecra do jogo");
                    for (int i = 0; i < ecras.Length; i++)
                        cbEcra.Items.Add("ecra " + (i + 1) + "  " + ecras[i].Bounds.Width + "x" + ecras[i].Bounds.Height
                            + (ecras[i].Primary ? "  (principal)" : ""));
                    cbEcra.SelectedIndex = 0;
                    cbEcra.Visible = true;
                    // Changing the monitor recaptures at once, which also clears the box and both
                    // samples.
                    cbEcra.SelectedIndexChanged += delegate { ecraEscolhido = cbEcra.SelectedIndex - 1; Fotografar(); };
                }
            }
            catch { }
            bMenos = Uf.Bot("Zoom -", 142, 10, 86, 32, Tema.Fraco);
            bMenos.Font = Tema.F(9f, FontStyle.Regular);
            bMenos.Click += delegate { MudarZoom(-1); };
            lZoom = Uf.Rot("", 232, 10, 76, Tema.Texto, 9.5f, FontStyle.Bold);
            lZoom.Height = 32; lZoom.TextAlign = ContentAlignment.MiddleCenter;
            lZoom.Cursor = Cursors.Hand;
            Uf.Dicas.SetToolTip(lZoom, "Clica para voltar a ver o ecra todo.\n\nA roda do rato amplia onde esta o ponteiro. Depois de a usares, a vista fica onde a puseste - mudar de passo ou tirar outra fotografia ja nao te tira de la.");
            lZoom.Click += delegate { Ajustar(); };
            bMais = Uf.Bot("Zoom +", 312, 10, 86, 32, Tema.Fraco);
            bMais.Font = Tema.F(9f, FontStyle.Regular);
            bMais.Click += delegate { MudarZoom(1); };

            bAzul = Uf.Bot("2.  Amostrar azul", 418, 10, 168, 32, Tema.Azul);
            bAzul.Visible = true;
            bAzul.Font = Tema.F(9f, FontStyle.Regular);
            // Mode 1 makes the next canvas click a blue sample and mode 2 a grey sample. Passos
            // then rewrites the instructions.
            bAzul.Click += delegate { tela.Modo = 1; Passos(); };
            swAzul = Amostra(592, 16);

            bCinza = Uf.Bot("3.  Amostrar cinzento", 628, 10, 192, 32, Tema.Fraco);
            bCinza.Visible = true;
            bCinza.Font = Tema.F(9f, FontStyle.Regular);
            bCinza.Click += delegate { tela.Modo = 2; Passos(); };
            swCinza = Amostra(826, 16);

            bOk = Uf.Bot("Confirmar", 0, 10, 150, 32, Tema.Verde);
            bOk.Font = Tema.F(9.5f, FontStyle.Bold);
            bOk.Click += delegate { Terminar(); };

            barra.Controls.Add(cbEcra);
            barra.Controls.Add(bRecap);
            barra.Controls.Add(bMenos);
            barra.Controls.Add(lZoom);
            barra.Controls.Add(bMais);
            barra.Controls.Add(bAzul); barra.Controls.Add(swAzul);
            barra.Controls.Add(bCinza); barra.Controls.Add(swCinza);
            barra.Controls.Add(bOk);
            // Keeps Confirmar 14 px from the right edge and the monitor combo 14 px to its left.
            barra.Resize += delegate
            {
                bOk.Left = barra.ClientSize.Width - 14 - bOk.Width;
                if (cbEcra.Visible) { cbEcra.Width = 190; cbEcra.Left = bOk.Left - 14 - cbEcra.Width; cbEcra.Top = 16; }
            };

            Controls.Add(vista);
            Controls.Add(lEstado);
            Controls.Add(barra);
            Controls.Add(lPasso);
            KeyPreview = true;
            KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); }
                else if (e.KeyCode == Keys.Add || e.KeyCode == Keys.Oemplus) MudarZoom(1);
                else if (e.KeyCode == Keys.Subtract || e.KeyCode == Keys.OemMinus) MudarZoom(-1);
                else if (e.KeyCode == Keys.D0 || e.KeyCode == Keys.NumPad0) Ajustar();
            };
            // The first capture waits for Shown, so the form already has its real size when Fit()
            // runs.
            Shown += delegate { Fotografar(); };
            // Called before any capture: the box is empty, so this shows step 1 and disables the
            // sample and confirm buttons.
            Passos();

        }

        static Label Amostra(int x, int y)
        {
            return new Label { Left = x, Top = y, Width = 24, Height = 20, BackColor = Tema.Painel, BorderStyle = BorderStyle.FixedSingle };
        }

        void Fotografar()
        {
            // sair do caminho: a janela de calibrar nunca pode sair na foto,
            // e a Pesca Auto tambem nao (viamos os dois pontos de saida)
            Point ondeEu = Location;
            // When the form is not yet visible, the finally block centres it on the primary
            // working area instead of restoring the old spot.
            bool primeira = !Visible;
            // Both this form and a visible owner are moved out of view, so neither appears in the
            // screenshot. The finally block puts them back.
            Location = new Point(-32000, -32000);
            Form pesca = Owner;
            Point ondeP = Point.Empty;
            bool tinhaPesca = pesca != null && pesca.Visible;
            if (tinhaPesca) { ondeP = pesca.Location; pesca.Location = new Point(-32000, -32000); }
            try
            {
                // With a delay, a countdown dialog runs, then pending paints are processed before
                // and after a short sleep so the screen is redrawn without these windows.
                if (atraso > 0)
                {
                    using (Contagem cont = new Contagem(atraso)) cont.ShowDialog();
                    Application.DoEvents();
                    Thread.Sleep(350);          // da tempo ao Windows de pintar o ecra sem nos
                    Application.DoEvents();
                }
                else
                {
                    // sem tarefa no relogio: espera a tecla, que e quando o jogo esta visivel
                    if (!EsperaTecla.Esperar(teclaFoto, Teclas.Nome(teclaFoto)))   // fechou-se: nao fotografa o ecra atras da janela
                    {
                        // Cancelling the key wait skips the capture. The finally block still
                        // restores the windows and reports whether an older image remains.
                        cancelado = true;
                        return;
                    }
                }

                // The foreground title is only shown in the status line by Passos.
                tituloAlvo = Engine.TituloAFrente();
                Screen[] ecras = Screen.AllScreens;
                Screen alvo = null;
                // Screen choice: the picked monitor if its index is valid, else the monitor of the
                // foreground window's handle, else the primary. Bounds under 16 px also fall back
                // to the primary.
                if (ecraEscolhido >= 0 && ecraEscolhido < ecras.Length) alvo = ecras[ecraEscolhido];
                if (alvo == null)
                {
                    try
                    {
                        IntPtr h = Engine.HandleAFrente();
                        if (h != IntPtr.Zero) alvo = Screen.FromHandle(h);
                    }
                    catch { }
                }
                if (alvo == null) alvo = Screen.PrimaryScreen;
                monitor = alvo.Bounds;
                if (monitor.Width < 16 || monitor.Height < 16) monitor = Screen.PrimaryScreen.Bounds;
                Bitmap b = new Bitmap(monitor.Width, monitor.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                try
                {
                    using (Graphics g = Graphics.FromImage(b))
                        g.CopyFromScreen(monitor.X, monitor.Y, 0, 0, new Size(monitor.Width, monitor.Height), CopyPixelOperation.SourceCopy);
                }
                catch { b.Dispose(); throw; }

                // The old bitmap is disposed only after the new capture succeeded, so a failure
                // keeps the previous image on the canvas.
                if (ecra != null) ecra.Dispose();
                ecra = b;
                tela.Imagem = ecra;
                // The box, both samples and the mode are cleared because they referred to the
                // previous image.
                tela.Caixa = Rectangle.Empty;
                tela.Caixa2 = Rectangle.Empty;
                tela.TemAzul = tela.TemCinza = false;
                tela.Modo = 0;
                TemCor = TemZona = false;
                swAzul.BackColor = Tema.Painel; swCinza.BackColor = Tema.Painel;
                // painel novo: ou fica onde o operador a tinha posto, ou cabe tudo
                if (mexeuNoZoom)
                {
                    // AutoScrollPosition reads back negative, so it is negated before being
                    // written again after the canvas is resized.
                    Point onde = new Point(-vista.AutoScrollPosition.X, -vista.AutoScrollPosition.Y);
                    AplicarZoom();
                    vista.AutoScrollPosition = onde;
                }
                else { ajustado = true; AplicarZoom(); }
                Passos();
            }
            catch (Exception ex)
            {
                // Any capture failure ends here. The windows are still restored by finally.
                Msg.Erro(this, "Calibrar", "Não consegui tirar a fotografia do ecrã.",
                    "O Windows não deixou (" + ex.Message + ").",
                    "Põe o jogo em «janela sem bordas» e tenta outra vez. Se o jogo estiver aberto como administrador, fecha a Pesca Auto e abre-a com o botão direito > Executar como administrador.");
            }
            finally
            {
                // The owner is only moved back if it was moved and still exists.
                if (tinhaPesca && !pesca.IsDisposed) pesca.Location = ondeP;
                if (primeira) { Rectangle wa = Screen.PrimaryScreen.WorkingArea; ondeEu = new Point(wa.Left + (wa.Width - Width) / 2, wa.Top + (wa.Height - Height) / 2); }
                Location = ondeEu;
                Activate();
                // The flag is reset here so a later successful capture does not show the cancel
                // message.
                if (cancelado) { cancelado = false; lEstado.Text = ecra == null ? "Desististe da fotografia. Carrega em \"Recapturar\"." : "Desististe da fotografia - ficou a anterior."; lEstado.ForeColor = Tema.Amarelo; }
            }
        }

        double Fit()
        {
            if (ecra == null) return 1;
            // 4 px are kept for padding and border, and the smaller ratio wins. For example, a
            // 1180x700 view and a 1920x1080 image give 1176/1920 = 0.6125 and 696/1080 = 0.644, so
            // the zoom is 0.6125, with 0.05 as the floor.
            double f = (double)(vista.ClientSize.Width - 4) / ecra.Width;
            double g = (double)(vista.ClientSize.Height - 4) / ecra.Height;
            return Math.Max(0.05, Math.Min(f, g));
        }

        void AplicarZoom()
        {
            if (ecra == null) return;
            double z = ajustado ? Fit() : NIVEIS[nivel];
            tela.Zoom = z;
            // The canvas is the image size times zoom, at least 1x1. The panel's scroll range
            // follows from that size.
            tela.Size = new Size(Math.Max(1, (int)Math.Round(ecra.Width * z)), Math.Max(1, (int)Math.Round(ecra.Height * z)));
            tela.Invalidate();
            // Steps below 1 show one decimal, for example 0.5x, and the others show none, for
            // example 3x.
            lZoom.Text = ajustado ? "ajustado" : (NIVEIS[nivel] < 1 ? NIVEIS[nivel].ToString("0.0") : NIVEIS[nivel].ToString("0")) + "x";
        }

        void Ajustar()
        {
            if (ecra == null) return;
            // Clearing mexeuNoZoom makes later recaptures fit again and lets Aproximar zoom to the
            // next box.
            mexeuNoZoom = false;
            ajustado = true;
            AplicarZoom();
            vista.AutoScrollPosition = new Point(0, 0);
        }

        // Mantem-se em cima dos niveis certos, para 100% ser mesmo 100%
        void MudarZoom(int d) { MudarZoom(d, Point.Empty, false); }

        // Amplia ONDE esta o ponteiro: o que se quer ver fica no mesmo sitio.
        // So serve para apontar com a roda de facto no painel, que e o que
        // o operador faz - as teclas e o botao continuam a ir para o centro.
        void MudarZoom(int d, Point ratoNaTela) { MudarZoom(d, ratoNaTela, true); }

        /// <summary>
        /// Finds the image point under the anchor and where it sits in the view, changes the step,
        /// then scrolls so that point stays put. Without an anchor it uses the centre of the
        /// visible area.
        /// </summary>
        void MudarZoom(int d, Point ratoNaTela, bool ancorar)
        {
            if (ecra == null) return;
            PointF doPonto;
            Point noEcra;
            if (ancorar)
            {
                doPonto = new PointF((float)(ratoNaTela.X / tela.Zoom), (float)(ratoNaTela.Y / tela.Zoom));
                noEcra = new Point(ratoNaTela.X + tela.Left, ratoNaTela.Y + tela.Top);
            }
            else
            {
                Point c = CentroVisivel();
                doPonto = new PointF(c.X, c.Y);
                noEcra = new Point(vista.ClientSize.Width / 2, vista.ClientSize.Height / 2);
            }
            if (ajustado)
            {
                // o primeiro passo parte do ajuste, senao toda a gente via 0.50x
                double fit = Fit();
                // Leaving fit mode starts from the largest step not above the fit, with a small
                // tolerance. A fit of 0.6125 gives step 0 (0.5x), so "+" goes straight to 1x.
                nivel = 0;
                for (int i = 0; i < NIVEIS.Length; i++) if (NIVEIS[i] <= fit + 0.001) nivel = i;
            }
            int antes = nivel;
            nivel += d;
            if (nivel < 0) nivel = 0;
            if (nivel >= NIVEIS.Length) nivel = NIVEIS.Length - 1;
            // o Windows diz que uma janela passa de 32767px a meio - e em
            // fotografias maiores (monitores altos) deixava de se poder ampliar
            while (nivel > 0 && Math.Max(ecra.Width, ecra.Height) * NIVEIS[nivel] > 32000) nivel--;
            // Returns when clamping left the step unchanged, without touching the view, unless
            // this step leaves fit mode.
            if (nivel == antes && !ajustado) return;
            ajustado = false;
            mexeuNoZoom = true;
            AplicarZoom();
            // Where the canvas origin must sit so the anchored point lands at noEcra. At zoom 2,
            // image X 500 and view X 300 give x0 = -700, so the scroll becomes 700.
            int x0 = noEcra.X - (int)Math.Round(doPonto.X * tela.Zoom);
            int y0 = noEcra.Y - (int)Math.Round(doPonto.Y * tela.Zoom);
            vista.AutoScrollPosition = new Point(Math.Max(0, -x0), Math.Max(0, -y0));
            // guard-rail: se ainda assim nao calhou no sitio, age no concreto
            int dx = tela.Left - x0, dy = tela.Top - y0;
            if (dx != 0 || dy != 0) vista.AutoScrollPosition = new Point(Math.Max(0, dx - x0), Math.Max(0, dy - y0));
        }

        Point CentroVisivel()
        {
            int cx = -vista.AutoScrollPosition.X + vista.ClientSize.Width / 2;
            int cy = -vista.AutoScrollPosition.Y + vista.ClientSize.Height / 2;
            // Converts the view centre, in canvas pixels, to image pixels through tela.ParaImagem.
            return tela.ParaImagem(new Point(cx, cy));
        }

        void Centrar(Point img)
        {
            int x = (int)Math.Round(img.X * tela.Zoom) - vista.ClientSize.Width / 2;
            int y = (int)Math.Round(img.Y * tela.Zoom) - vista.ClientSize.Height / 2;
            // Scrolls so the image point sits mid-view. Negative values clamp to 0 near the
            // top-left edge.
            vista.AutoScrollPosition = new Point(Math.Max(0, x), Math.Max(0, y));
        }

        protected override void OnFormClosed(FormClosedEventArgs e) { ACalibrar = false; base.OnFormClosed(e); }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            if (ajustado) AplicarZoom();          // continua a caber tudo
        }

        void CaixaFeita()
        {
            Rectangle c = tela.Caixa;
            // The box is in image pixels, and adding the monitor origin gives real screen
            // coordinates.
            Regiao = new Rectangle(c.X + monitor.X, c.Y + monitor.Y, c.Width, c.Height);
            // A ceiling of 99 never binds, since the top step is 12.
            Aproximar(c, 99);
            // Drawing a box moves straight on to sampling the blue cursor.
            tela.Modo = 1;
            Passos();
        }

        // A barra do minijogo e estreita e comprida. Aproxima o que a caixa
        // pede (ate caber na janela) e leva-a para o centro.
        void Aproximar(Rectangle cx, double tecto)
        {
            // A zoom the user chose is never overridden.
            if (mexeuNoZoom) return;
            double porW = (double)(vista.ClientSize.Width - 40) / Math.Max(1, cx.Width);
            double porH = (double)(vista.ClientSize.Height - 40) / Math.Max(1, cx.Height);
            // Zoom is limited by box width and the ceiling, while height may ask for at least 3x.
            // For a 1100x720 usable view and a 30x400 box: porW 36.7, porH 1.8 raised to 3, so z =
            // 3 and nivel = 3.
            double z = Math.Min(Math.Min(porW, tecto), Math.Max(porH, 3));
            nivel = 0;
            for (int i = 0; i < NIVEIS.Length; i++) if (NIVEIS[i] <= z) nivel = i;
            ajustado = false;
            AplicarZoom();
            Centrar(new Point(cx.X + cx.Width / 2, cx.Y + cx.Height / 2));
        }

        // ------------------------------------------------------------
        void Amostrar(Point p)
        {
            if (ecra == null) return;
            // Radius 4 covers a 9x9 square, up to 81 pixels, trimmed at the image edges.
            int raio = 4;                         // mediana de um quadrado de 9x9
            List<int> R = new List<int>(), G = new List<int>(), B = new List<int>(), D = new List<int>();
            for (int y = p.Y - raio; y <= p.Y + raio; y++)
                for (int x = p.X - raio; x <= p.X + raio; x++)
                {
                    if (x < 0 || y < 0 || x >= ecra.Width || y >= ecra.Height) continue;
                    Color px = ecra.GetPixel(x, y);
                    // In blue mode, only pixels with B > G > R are kept, so grey around the cursor
                    // does not pull the median.
                    if (tela.Modo == 1 && (px.B <= px.G || px.G <= px.R)) continue; // nao e azul/ciano
                    R.Add(px.R); G.Add(px.G); B.Add(px.B);
                    D.Add(Math.Abs(px.R - px.G));
                }
            // Fewer than 3 usable pixels sets no value and keeps the current mode.
            if (R.Count < 3)
            {
                lEstado.Text = tela.Modo == 1 ? "Nao ha azul nesse ponto. Clica mesmo em cima do cursor." : "Nao consegui ler ai. Tenta outro ponto.";
                lEstado.ForeColor = Tema.Amarelo;
                return;
            }
            R.Sort(); G.Sort(); B.Sort(); D.Sort();
            // Each channel's median comes from its own sorted list, so r, g and b may come from
            // different pixels. Even counts take the upper middle.
            int r = R[R.Count / 2], g = G[G.Count / 2], b = B[B.Count / 2];

            if (tela.Modo == 1)
            {
                CurR = r; CurG = g; CurB = b;
                int amplitude = Math.Max(Math.Max(Amplitude(R), Amplitude(G)), Amplitude(B));
                // Tolerance is the widest middle-80% channel spread plus 10, kept in 24..60.
                // Spreads of 8, 12 and 20 give 30.
                CurTol = Math.Min(60, Math.Max(24, amplitude + 10));
                // Both gaps keep 55% of the sampled gap, with 10 as the minimum. r=20, g=120,
                // b=220 gives CurGR = 55 and CurBG = 55.
                CurGR = Math.Max(10, (int)Math.Round((g - r) * 0.55));
                CurBG = Math.Max(10, (int)Math.Round((b - g) * 0.55));
                TemCor = true;
                tela.PontoAzul = p; tela.TemAzul = true;
                swAzul.BackColor = Color.FromArgb(r, g, b);
                // Goes on to the grey step unless the grey sample already exists.
                tela.Modo = TemZona ? 0 : 2;
            }
            else if (tela.Modo == 2)
            {
                // Red is allowed 30 below to 55 above the median, clipped to 0..255. r=90 gives
                // 60..145.
                ZonaRMin = Math.Max(0, r - 30);
                ZonaRMax = Math.Min(255, r + 55);
                // Uses the largest |R-G| in the square plus 3, kept in 6..16.
                ZonaNeutro = Math.Min(16, Math.Max(6, D[D.Count - 1] + 3));
                int bgDif = b - g;
                // Blue-minus-green is allowed ±12 around the median gap. g=92, b=100 gives -4..20.
                ZonaAzulMin = bgDif - 12;
                ZonaAzulMax = bgDif + 12;
                TemZona = true;
                tela.PontoCinza = p; tela.TemCinza = true;
                swCinza.BackColor = Color.FromArgb(r, g, b);
                tela.Modo = TemCor ? 0 : 1;
            }
            tela.Invalidate();
            Passos();
        }

        /// <summary>
        /// Expects a sorted list. With 81 values it reads indexes 72 and 8, and fewer than 4 values
        /// return a fixed 14.
        /// </summary>
        static int Amplitude(List<int> v)    // amplitude dos 80% do meio
        {
            if (v.Count < 4) return 14;
            return Math.Abs(v[v.Count * 9 / 10] - v[v.Count / 10]);
        }

        void Mover(Point p)
        {
            // The readout only runs while a sampling mode is active, and points off the image are
            // ignored.
            if (ecra == null || tela.Modo == 0) return;
            if (p.X < 0 || p.Y < 0 || p.X >= ecra.Width || p.Y >= ecra.Height) return;
            Color cc = ecra.GetPixel(p.X, p.Y);
            lEstado.Text = string.Format("pixel {0}, {1}   ·   RGB {2}, {3}, {4}", p.X + monitor.X, p.Y + monitor.Y, cc.R, cc.G, cc.B);
            lEstado.ForeColor = Tema.Fraco;
        }

        void Passos()
        {
            Rectangle c = tela.Caixa;
            // A box counts once its width passes 1. That alone unlocks sampling and Confirmar,
            // while Terminar checks size separately.
            bool temCaixa = c.Width > 1;
            bAzul.Enabled = temCaixa; bCinza.Enabled = temCaixa;
            bOk.Enabled = temCaixa;
            // Step text is chosen in order: no box, blue mode, grey mode, both samples taken, or
            // box only.
            if (!temCaixa) lPasso.Text = "Passo 1:  arrasta um rectangulo a volta de toda a barra vertical do minijogo.";
            else if (tela.Modo == 1) lPasso.Text = "Passo 2:  clica mesmo em cima do cursor AZUL.";
            else if (tela.Modo == 2) lPasso.Text = "Passo 3:  clica dentro da zona CINZENTA, longe do cursor.";
            else if (TemCor && TemZona) lPasso.Text = "Pronto. Carrega em Confirmar.";
            else lPasso.Text = "Caixa definida. Amostra as cores, ou confirma so a regiao.";
            lPasso.ForeColor = (TemCor && TemZona && temCaixa) ? Tema.Verde : Tema.Azul;
            string alvo = tituloAlvo.Length > 0 ? tituloAlvo : "(nao sei qual era a janela)";
            // Long window titles are cut to 64 characters so the status line stays readable.
            if (alvo.Length > 64) alvo = alvo.Substring(0, 64) + "...";
            string s = "Janela: " + alvo + "   ·   ecra " + (ecra != null ? ecra.Width + "x" + ecra.Height : "-");
            if (temCaixa) s += "   ·   caixa " + c.Width + "x" + c.Height + " em " + Regiao.X + "," + Regiao.Y;
            s += "   ·   roda do rato ou +/- para zoom";
            lEstado.Text = s;
            lEstado.ForeColor = Tema.Fraco;
        }

        void Terminar()
        {
            Rectangle c = tela.Caixa;
            // The box must be at least 6 wide and 24 tall, matching a narrow, tall bar. Colour
            // samples are optional, so OK can return with the region only.
            if (c.Width < 6 || c.Height < 24)
            {
                Msg.Aviso(this, "Calibrar", "O retângulo que desenhaste é pequeno demais.",
                    "A barra do minijogo é estreita mas alta: o retângulo tem de a apanhar de cima a baixo.",
                    "Usa a roda do rato para aproximar e desenha outra vez à volta da barra toda.");
                return;
            }
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Releases the last capture when the form is disposed.
        /// </summary>
        protected override void Dispose(bool d) { if (d && ecra != null) { ecra.Dispose(); ecra = null; } base.Dispose(d); }
    }

    /// <summary>
    /// A named list of parts with positive quantities, stored as "name:qty" blocks joined by '|'.
    /// </summary>
    public class Receita
    {
        public string Nome = "";
        public readonly List<Parte> Partes = new List<Parte>();
        public class Parte {
            public string Nome; public int Qtd;
            public Parte(string n, int q) { Nome = n; Qtd = q; }
        }
        public static Receita Ler(string nome, string txt)
        {
            Receita r = new Receita();
            r.Nome = nome;
            // Null text yields no parts. Each block splits on ':', and fields after the second are
            // ignored.
            foreach (string bloco in (txt ?? "").Split('|'))
            {
                string[] p = bloco.Split(':');
                if (p.Length < 2 || p[0].Trim().Length == 0) continue;
                int q;
                // Blocks with an empty name, a non-numeric quantity or a quantity of zero or less
                // are skipped. "madeira:3|pedra:x|:2" keeps only madeira with 3.
                if (!int.TryParse(p[1].Trim(), out q) || q <= 0) continue;
                r.Partes.Add(new Parte(p[0].Trim(), q));
            }
            return r;
        }
        public string Escrever()
        {
            List<string> partes = new List<string>();
            foreach (Parte p in Partes) partes.Add(p.Nome + ":" + p.Qtd);
            // Writes parts in list order with the same separators Ler reads.
            return string.Join("|", partes.ToArray());
        }
    }
}
