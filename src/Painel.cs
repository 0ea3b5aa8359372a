/*
 * The small overlay box shown over the game while fishing: a borderless, topmost window that
 * never takes the focus and is never placed inside another control. It shows a coloured status
 * line (with the end time at its right), a second line and any number of coloured detail lines,
 * and sizes itself to them at tam percent. It sits in a corner of the working area of its screen
 * (the primary one until NoEcra says otherwise), or at a dragged position kept relative to that
 * screen. While adjusting, it can be dragged to move and its bottom-right corner dragged to resize;
 * each finished drag raises Mudou and a double-click raises Acabou.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PescaAuto
{
    public class Painel : Form
    {
        [DllImport("user32.dll")]
        static extern bool SetWindowPos(IntPtr h, IntPtr depois, int x, int y, int cx, int cy, uint f);
        const int WS_EX_NOACTIVATE = 0x08000000, WS_EX_TOPMOST = 0x00000008;
        const uint SWP_NOSIZE = 0x1, SWP_NOMOVE = 0x2, SWP_NOACTIVATE = 0x10;
        static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
        // Limites do tamanho em percentagem.
        const int TAM_MIN = 50, TAM_MAX = 300;

        int canto, px = -1, py = -1, tam = 100;
        Screen ecra = Screen.PrimaryScreen;
        string estado = string.Empty, fim = string.Empty, linha2 = string.Empty;
        List<KeyValuePair<string, Color>> linhas = new List<KeyValuePair<string, Color>>();
        Color cor = Tema.Verde;
        bool ajustar;
        // Arrasto: 0 nada, 1 a mover, 2 a mudar o tamanho.
        int modo;
        Point inicio;
        Rectangle caixaInicio;
        int tamInicio;

        public Painel()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            TopMost = true;
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Tema.Caixa;
            DoubleBuffered = true;
            Medir();
        }

        protected override bool ShowWithoutActivation { get { return true; } }

        // Não rouba o teclado ao jogo, nem com um clique.
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ExStyle |= WS_EX_NOACTIVATE | WS_EX_TOPMOST;
                return cp;
            }
        }

        /// <summary>
        /// x, y (relative to the top-left of the panel's screen) and size in percent after a drag or
        /// a resize.
        /// </summary>
        public event Action<int, int, int> Mudou;
        /// <summary>
        /// A double-click while adjusting.
        /// </summary>
        public event Action Acabou;

        public bool AAjustar { get { return ajustar; } }
        public bool AVista { get { return Visible; } }

        /// <summary>
        /// 0 top-left, 1 top-right, 2 bottom-left, 3 bottom-right of the working area; used while
        /// no position has been dragged.
        /// </summary>
        public void Canto(int c)
        {
            canto = Math.Max(0, Math.Min(3, c));
            Colocar();
        }

        /// <summary>
        /// The dragged position (relative to the screen), or -1, -1 for the corner, and the size in
        /// percent.
        /// </summary>
        public void Escolhido(int x, int y, int tam)
        {
            px = x; py = y;
            this.tam = Math.Max(TAM_MIN, Math.Min(TAM_MAX, tam));
            Medir();
        }

        public void NoEcra(Screen s)
        {
            if (s.DeviceName == ecra.DeviceName && s.Bounds == ecra.Bounds && s.WorkingArea == ecra.WorkingArea) return;
            ecra = s;
            Colocar();
        }

        /// <summary>
        /// Turns dragging on or off.
        /// </summary>
        public void Ajustar(bool a)
        {
            ajustar = a;
            modo = 0;
            Cursor = a ? Cursors.SizeAll : Cursors.Default;
            Invalidate();
        }

        /// <summary>
        /// Three lines: the first in cor, the second in the text colour, the third dimmed.
        /// </summary>
        public void Por(string l1, string l2, string l3, Color cor)
        {
            var l = new List<KeyValuePair<string, Color>>();
            if (!string.IsNullOrEmpty(l3)) l.Add(new KeyValuePair<string, Color>(l3, Tema.Fraco));
            PorLinhas(l1, string.Empty, l2, l, cor);
        }

        /// <summary>
        /// The status in cor with fim at its right, linha2 below and then each line in its own
        /// colour.
        /// </summary>
        public void PorLinhas(string estado, string fim, string linha2, List<KeyValuePair<string, Color>> linhas, Color cor)
        {
            this.estado = estado ?? string.Empty;
            this.fim = fim ?? string.Empty;
            this.linha2 = linha2 ?? string.Empty;
            this.linhas = new List<KeyValuePair<string, Color>>(linhas);
            this.cor = cor;
            Medir();
            Invalidate();
        }

        public void Mostrar()
        {
            Colocar();
            if (!Visible) Show();
        }

        public void Esconder()
        {
            modo = 0;
            if (Visible) Hide();
        }

        /// <summary>
        /// Puts the panel back on top of other topmost windows (its caller does it at most once a
        /// second).
        /// </summary>
        public void Reafirmar()
        {
            if (Rolos.Windows)
            {
                try { SetWindowPos(Handle, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE); } catch { }
            }
            else BringToFront();
        }

        // Base em unidades escaladas pelo tema e pelo tamanho escolhido.
        float K { get { return tam / 100f; } }
        int P(int v) { return (int)Math.Round(v * Tema.Esc * K); }
        Font Letra1 { get { return Tema.F(11f * K, FontStyle.Bold); } }
        Font Letra2 { get { return Tema.F(9.5f * K); } }
        Font Letra3 { get { return Tema.F(8.5f * K); } }
        const TextFormatFlags LINHA = TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter;

        static Size Tamanho(string s, Font f) { return TextRenderer.MeasureText(s, f, new Size(int.MaxValue, int.MaxValue), LINHA); }

        // Ajusta o tamanho às linhas (com um mínimo de largura) e volta a pôr no sítio.
        void Medir()
        {
            int larg = Tamanho(estado, Letra1).Width + (fim.Length > 0 ? P(18) + Tamanho(fim, Letra1).Width : 0);
            int alt = Tamanho("Ag", Letra1).Height;
            if (linha2.Length > 0)
            {
                larg = Math.Max(larg, Tamanho(linha2, Letra2).Width);
                alt += P(2) + Tamanho("Ag", Letra2).Height;
            }
            foreach (var l in linhas)
            {
                larg = Math.Max(larg, Tamanho(l.Key, Letra3).Width);
                alt += Tamanho("Ag", Letra3).Height;
            }
            if (linhas.Count > 0) alt += P(4);
            ClientSize = new Size(Math.Max(P(240), P(24) + larg + P(14)), P(10) + alt + P(12));
            Colocar();
        }

        void Colocar()
        {
            Rectangle b = ecra.Bounds, a = ecra.WorkingArea;
            int x, y;
            if (px == -1 && py == -1)
            {
                int m = Uf.E(16);
                x = canto % 2 == 0 ? a.Left + m : a.Right - Width - m;
                y = canto < 2 ? a.Top + m : a.Bottom - Height - m;
            }
            else { x = b.Left + px; y = b.Top + py; }
            // Fica sempre inteiro dentro do ecrã.
            x = Math.Max(b.Left, Math.Min(b.Right - Width, x));
            y = Math.Max(b.Top, Math.Min(b.Bottom - Height, y));
            Location = new Point(x, y);
        }

        // O canto de baixo à direita, onde se puxa para mudar o tamanho.
        bool NaPega(Point p) { int g = Math.Max(P(18), 10); return p.X >= Width - g && p.Y >= Height - g; }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (!ajustar || e.Button != MouseButtons.Left) return;
            modo = NaPega(e.Location) ? 2 : 1;
            inicio = Cursor.Position;
            caixaInicio = Bounds;
            tamInicio = tam;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!ajustar) return;
            if (modo == 0) { Cursor = NaPega(e.Location) ? Cursors.SizeNWSE : Cursors.SizeAll; return; }
            Point p = Cursor.Position;
            int dx = p.X - inicio.X, dy = p.Y - inicio.Y;
            if (modo == 1) { Location = new Point(caixaInicio.X + dx, caixaInicio.Y + dy); return; }
            // O tamanho segue a média do que cresceu na largura e na altura.
            double k = ((caixaInicio.Width + dx) / (double)caixaInicio.Width + (caixaInicio.Height + dy) / (double)caixaInicio.Height) / 2;
            int novo = Math.Max(TAM_MIN, Math.Min(TAM_MAX, (int)Math.Round(tamInicio * k)));
            if (novo == tam) return;
            tam = novo;
            Medir();
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (modo == 0) return;
            modo = 0;
            // Um clique sem arrastar não muda nada: só um arrasto escolhe o sítio.
            if (Bounds == caixaInicio && tam == tamInicio) return;
            ecra = Screen.FromRectangle(Bounds);
            px = Left - ecra.Bounds.Left; py = Top - ecra.Bounds.Top;
            Colocar();
            px = Left - ecra.Bounds.Left; py = Top - ecra.Bounds.Top;
            if (Mudou != null) Mudou(px, py, tam);
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            if (ajustar && Acabou != null) Acabou();
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            Region antes = Region;
            using (GraphicsPath p = Tema.Redondo(new Rectangle(0, 0, Width, Height), P(12)))
                Region = new Region(p);
            if (antes != null) antes.Dispose();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (GraphicsPath p = Tema.Redondo(new Rectangle(0, 0, Width - 1, Height - 1), P(12)))
            using (Pen l = new Pen(ajustar ? Tema.Amarelo : Tema.Mistura(Tema.Caixa, cor, 0.5), ajustar ? 2f : 1f))
            {
                if (ajustar) l.DashStyle = DashStyle.Dash;
                g.DrawPath(l, p);
            }
            // Barra de cor à esquerda, como nos avisos.
            using (SolidBrush b = new SolidBrush(cor)) g.FillRectangle(b, P(9), P(12), Math.Max(3, P(4)), Height - P(24));
            g.SmoothingMode = SmoothingMode.None;
            int x = P(24), y = P(10), larg = Width - x - P(14);
            int h = Tamanho("Ag", Letra1).Height;
            int wFim = fim.Length > 0 ? Tamanho(fim, Letra1).Width : 0;
            TextRenderer.DrawText(g, estado, Letra1, new Rectangle(x, y, larg - (wFim > 0 ? wFim + P(18) : 0), h), cor,
                LINHA | TextFormatFlags.EndEllipsis);
            if (wFim > 0)
                TextRenderer.DrawText(g, fim, Letra1, new Rectangle(x, y, larg, h), Tema.Nacar1, LINHA | TextFormatFlags.Right);
            y += h;
            if (linha2.Length > 0)
            {
                y += P(2);
                h = Tamanho("Ag", Letra2).Height;
                TextRenderer.DrawText(g, linha2, Letra2, new Rectangle(x, y, larg, h), Tema.Texto, LINHA | TextFormatFlags.EndEllipsis);
                y += h;
            }
            if (linhas.Count > 0) y += P(4);
            h = Tamanho("Ag", Letra3).Height;
            foreach (var l in linhas)
            {
                TextRenderer.DrawText(g, l.Key, Letra3, new Rectangle(x, y, larg, h), l.Value, LINHA | TextFormatFlags.EndEllipsis);
                y += h;
            }
            if (!ajustar) return;
            // A pega do canto: três riscos na diagonal.
            using (Pen l = new Pen(Tema.Amarelo, Math.Max(1f, Tema.Esc * K)))
                for (int i = 1; i <= 3; i++)
                {
                    int d = P(4) * i;
                    g.DrawLine(l, Width - P(5) - d, Height - P(5), Width - P(5), Height - P(5) - d);
                }
        }
    }
}
