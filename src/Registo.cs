/*
 * Provides three dark, owner-drawn controls: a log list, an animated float indicator and a header
 * panel. Registo keeps every line in its own list, capped at Limite, and mirrors it into Items in
 * forward or reversed order. Because of that copy, Inverter can rebuild the view and Texto can
 * export everything whatever the display order. Boia runs a timer only while its state is not
 * Parada, and the timer advances a phase that OnPaint turns into the float's movement. Cabecalho
 * paints its gradient and curves entirely as background and paints nothing on top.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace PescaAuto
{
    /// <summary>
    /// Items holds the same Linha objects as tudo, in forward or reversed order; every change must
    /// update both together, because trimming and Inverter rely on their counts matching.
    /// </summary>
    public class Registo : ListBox
    {
        // Guarda todas as linhas (até ao limite) e mostra-as desenhadas à mão,
        // coloridas pelo nível. Invertido põe a mais recente em cima.
        public bool Invertido;
        /// <summary>
        /// When positive, the time column is measured as this many '0' characters, so text lines up
        /// across rows; at zero or below, each row measures its own time string.
        /// </summary>
        public int CarHora;

        /// <summary>
        /// ToString gives the time-plus-text form that Juntar measures for horizontal scrolling and
        /// that Texto exports.
        /// </summary>
        public class Linha
        {
            public string Hora, Texto;
            public Nivel N;
            public Linha(string h, string t, Nivel n) { Hora = h; Texto = t; N = n; }
            public override string ToString() => Hora + "  " + Texto;
        }

        /// <summary>
        /// When true, Juntar and OnResize scroll to the newest line after each change.
        /// </summary>
        public bool Seguir = true;
        /// <summary>
        /// Once tudo exceeds this count the oldest lines are dropped; for example, with 4000 stored
        /// and 3 added, the three oldest go.
        /// </summary>
        public int Limite = 4000;
        bool proporcional;
        readonly List<Linha> tudo = new List<Linha>();

        public Registo()
        {
            DrawMode = DrawMode.OwnerDrawFixed;
            BorderStyle = BorderStyle.None;
            BackColor = Tema.Campo;
            ForeColor = Tema.Texto;
            IntegralHeight = false;
            // Starts at the monospaced row height; Reescalar switches to Alto when Proporcional
            // changes.
            ItemHeight = (int)(17 * Tema.Esc);
            HorizontalScrollbar = true;
            SelectionMode = SelectionMode.One;
            Font = fonte;
        }

        public bool Proporcional
        {
            get => proporcional;
            set { proporcional = value; Reescalar(); Invalidate(); }
        }

        Font fonte => proporcional ? Tema.F(9f) : Tema.M(9f);
        /// <summary>
        /// The proportional font needs taller rows, 21 instead of 17 before Tema.Esc is applied.
        /// </summary>
        int Alto => (int)((proporcional ? 21 : 17) * Tema.Esc);

        public int Total => tudo.Count;

        /// <summary>
        /// Adds a batch between BeginUpdate and EndUpdate so the list repaints once; an empty batch
        /// returns before any update or scroll.
        /// </summary>
        public void Juntar(List<Linha> novas)
        {
            if (novas.Count == 0) return;
            BeginUpdate();
            try
            {
                for (int i = 0; i < novas.Count; i++)
                {
                    tudo.Add(novas[i]);
                    // In the reversed view each new line is inserted at the top, so the last line
                    // of a batch ends up first, the same order Inverter builds by walking tudo
                    // backwards.
                    if (Invertido) Items.Insert(0, novas[i]); else Items.Add(novas[i]);
                }
                // The oldest line is at the start of tudo and, when reversed, at the end of Items,
                // so both removals drop the same line.
                while (tudo.Count > Limite)
                {
                    tudo.RemoveAt(0);
                    if (Invertido) Items.RemoveAt(Items.Count - 1); else Items.RemoveAt(0);
                }
                // HorizontalExtent only grows here, measured from the new lines alone plus a 24 px
                // margin; Esvaziar resets it to zero.
                int largura = HorizontalExtent;
                using (Graphics g = CreateGraphics())
                    for (int i = 0; i < novas.Count; i++)
                    {
                        int w = TextRenderer.MeasureText(g, novas[i].ToString(), fonte).Width + 24;
                        if (w > largura) largura = w;
                    }
                if (largura != HorizontalExtent) HorizontalExtent = largura;
            }
            finally { EndUpdate(); }
            // Runs after EndUpdate so that TopIndex is set against the final item count.
            if (Seguir) AoFim();
        }

        // "Seguir" é desenhar-se a última: com o registo virado ao contrário a
        // última fica em cima, pelo que se vai para o início.
        public void AoFim()
        {
            if (Items.Count == 0) return;
            TopIndex = Invertido ? 0 : Items.Count - 1;
        }

        /// <summary>
        /// Rebuilds Items from tudo in the requested order; a call with the current value does
        /// nothing.
        /// </summary>
        public void Inverter(bool inv)
        {
            if (inv == Invertido) return;
            Invertido = inv;
            BeginUpdate();
            try
            {
                Items.Clear();
                if (inv) for (int i = tudo.Count - 1; i >= 0; i--) Items.Add(tudo[i]);
                else for (int i = 0; i < tudo.Count; i++) Items.Add(tudo[i]);
            }
            finally { EndUpdate(); }
            AoFim();
        }

        /// <summary>
        /// Reapplies row height and font after Proporcional changes, then returns to the newest
        /// line.
        /// </summary>
        public void Reescalar() { ItemHeight = Alto; Font = fonte; AoFim(); }
        public void Esvaziar() { tudo.Clear(); Items.Clear(); HorizontalExtent = 0; }

        /// <summary>
        /// Always exports in storage order, oldest first, whatever the value of Invertido.
        /// </summary>
        public string Texto()
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < tudo.Count; i++) sb.AppendLine(tudo[i].ToString());
            return sb.ToString();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            if (Seguir) AoFim();
        }

        /// <summary>
        /// Paints the row background, using the border colour when the row is selected, then the
        /// time in a muted colour and the text in a colour picked by level; levels not tested keep
        /// the normal text colour.
        /// </summary>
        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            if (e.Index < 0 || e.Index >= Items.Count) return;
            Linha l = Items[e.Index] as Linha;
            if (l == null) return;
            Graphics g = e.Graphics;
            bool seleccionada = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
            using (SolidBrush fundo = new SolidBrush(seleccionada ? Tema.Borda : Tema.Campo))
                g.FillRectangle(fundo, e.Bounds);
            Color cor = Tema.Texto;
            if (l.N == Nivel.Aviso) cor = Tema.Amarelo;
            else if (l.N == Nivel.Erro) cor = Tema.Vermelho;
            else if (l.N == Nivel.Destaque) cor = Tema.Azul;
            else if (l.N == Nivel.Ok) cor = Tema.Verde;
            int x = e.Bounds.X + 8;
            // With CarHora set, every row uses the same time width; for example, CarHora 8
            // measures '00000000', so the text starts at the same x on every row.
            int w = CarHora > 0 ? TextRenderer.MeasureText(g, new string('0', CarHora), fonte).Width
                : TextRenderer.MeasureText(g, l.Hora, fonte).Width;
            TextRenderer.DrawText(g, l.Hora, fonte, new Rectangle(x, e.Bounds.Y, w + 2, e.Bounds.Height),
                Tema.Apagado, TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            // The text starts 10 px after the measured time column.
            TextRenderer.DrawText(g, l.Texto, fonte, new Rectangle(x + w + 10, e.Bounds.Y, e.Bounds.Width, e.Bounds.Height),
                cor, TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
        }
    }

    /// <summary>
    /// Draws a float inside an optional ring; its look depends on Estado and on the timer-driven
    /// fase.
    /// </summary>
    public class Boia : Control
    {
        EstadoBoia estado;
        readonly Timer t = new Timer();
        double fase;
        public bool Anel = true;

        public Boia()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Size = new Size(46, 46);
            // Every 50 ms the phase grows by 0.05 and wraps to 0 past 1000, which keeps the sine
            // arguments bounded.
            t.Interval = 50; t.Tick += delegate { fase += 0.05; if (fase > 1000) fase = 0; Invalidate(); };
        }

        /// <summary>
        /// Setting the current state again is ignored; any state other than Parada starts the timer
        /// and Parada stops it, so a still float uses no ticks.
        /// </summary>
        public EstadoBoia Estado
        {
            get => estado;
            set
            {
                if (estado == value) return;
                estado = value;
                bool anima = value != EstadoBoia.Parada;
                if (anima && !t.Enabled) t.Start();
                else if (!anima && t.Enabled) t.Stop();
                Invalidate();
            }
        }

        /// <summary>
        /// The timer belongs to the control and is disposed with it.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) t.Dispose(); base.Dispose(disposing); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Fills with the parent's colour so the corners around the circle blend into the
            // surroundings.
            using (SolidBrush fundo = new SolidBrush(Parent != null ? Parent.BackColor : Tema.Caixa))
                g.FillRectangle(fundo, ClientRectangle);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // d is the largest circle that fits with a 1 px margin, and vao centres it.
            int d = Math.Min(Width, Height) - 2;
            Rectangle vao = new Rectangle((Width - d) / 2, (Height - d) / 2, d, d);
            if (Anel)
            {
                using (System.Drawing.Drawing2D.LinearGradientBrush aro = Tema.NacarPincel(vao))
                    g.FillEllipse(aro, vao);
                // The inner disc is inset by d/22 but at least 2 px; for example, d=44 gives an
                // inset of 2.
                Rectangle disco = Rectangle.Inflate(vao, -Math.Max(2, d / 22), -Math.Max(2, d / 22));
                using (SolidBrush luz = new SolidBrush(Tema.Caixa)) g.FillEllipse(luz, disco);
                // Brilho amarelo interior, mais forte quando a boia não está parada.
                using (System.Drawing.Drawing2D.GraphicsPath contorno = new System.Drawing.Drawing2D.GraphicsPath())
                {
                    contorno.AddEllipse(disco);
                    using (System.Drawing.Drawing2D.PathGradientBrush brilho = new System.Drawing.Drawing2D.PathGradientBrush(contorno))
                    {
                        brilho.CenterColor = Color.FromArgb((estado == EstadoBoia.Parada) ? 30 : 70, Tema.Amarelo);
                        brilho.SurroundColors = new[] { Color.FromArgb(0, Tema.Amarelo) };
                        g.FillEllipse(brilho, disco);
                    }
                }
            }
            // incl moves the float down. Pesca bobs it slowly by ±3.5% of d, and Pica sinks it by
            // 7% of d with a faster ±2% jitter. For d=44 in Pica that is 3.08 px plus up to ±0.88
            // px; other states leave it centred.
            double incl = 0;
            if (estado == EstadoBoia.Pesca) incl = Math.Sin(fase * 2.4) * d * 0.035;
            else if (estado == EstadoBoia.Pica) incl = d * 0.07 + Math.Sin(fase * 9.0) * d * 0.02;
            // The float takes 42% of d inside the ring and 70% without one, and it sits low by 8%
            // of its own size.
            int td = (int)(d * (Anel ? 0.42 : 0.70));
            int tx = vao.X + (d - td) / 2;
            int ty = vao.Y + (d - td) / 2 + (int)Math.Round(incl) + (int)(td * 0.08);
            Rectangle corpo = new Rectangle(tx, ty, td, td);
            using (SolidBrush w = new SolidBrush(Color.FromArgb(244, 241, 234)))
                g.FillEllipse(w, corpo);
            using (SolidBrush r = new SolidBrush(Color.FromArgb(227, 87, 74)))
                g.FillPie(r, corpo.X, corpo.Y, corpo.Width, corpo.Height, 180, 180);
            using (Pen linha = new Pen(Tema.Neutro, Math.Max(1.4f, d / 30f)))
            {
                linha.StartCap = linha.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                int cx = corpo.X + corpo.Width / 2;
                // The line rises from the top of the float by 38% of its size, so it moves with
                // the float.
                g.DrawLine(linha, cx, corpo.Y - td * 0.38f, cx, corpo.Y);
            }
        }
    }

    /// <summary>
    /// Does all its drawing in OnPaintBackground; OnPaint is left empty so nothing is painted over
    /// it.
    /// </summary>
    public class Cabecalho : Panel
    {
        public Cabecalho()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Tema.Fundo;
        }
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Rectangle r = ClientRectangle;
            // Stops at a zero-sized area, because LinearGradientBrush throws for an empty
            // rectangle.
            if (r.Width <= 0 || r.Height <= 0) return;
            using (System.Drawing.Drawing2D.LinearGradientBrush b = new System.Drawing.Drawing2D.LinearGradientBrush(r,
                System.Drawing.Color.FromArgb(14, 27, 39), Tema.Fundo, 90f))
                g.FillRectangle(b, r);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            float w = r.Width, h = r.Height;
            using (Pen p = new Pen(System.Drawing.Color.FromArgb(26, 45, 60), 1f))
                for (int i = 0; i < 5; i++)
                {
                    // Five curves, each shifted right by 6% of the width and with changing control
                    // heights, start at the bottom edge and end just past the right edge.
                    float disp = i * 0.06f;
                    g.DrawBezier(p, w * (0.46f + disp), h, w * (0.58f + disp), h * (0.35f - i * 0.03f),
                        w * (0.74f + disp), h * (0.75f - i * 0.05f), w * 1.02f, h * (0.12f + i * 0.14f));
                }
            using (Pen p = new Pen(Tema.Grelha)) g.DrawLine(p, 0, r.Bottom - 1, r.Right, r.Bottom - 1);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
        }
        protected override void OnPaint(PaintEventArgs e) { }
    }
}
