/*
 * Builds the dark-styled controls that forms place at fixed coordinates: labels, group boxes,
 * buttons, numeric and text fields, dropdowns and check boxes. Input fields are inset by RECUO,
 * and their hints go to the shared Dicas tooltip. EscalarBounds rescales a tree that is already
 * laid out by one factor, and Estilo turns a tooltip into a dark, owner-drawn one sized to its
 * wrapped text. Mosaico is a value tile whose title is painted with the background and whose value
 * and subtitle change through Por.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PescaAuto
{
    // O que a aplicação precisa além do semáforo: grupos, botões, campos e dicas,
    // todos no mesmo molde escuro.
    public static class Uf
    {
        public const int RECUO = 6; // recuo do conteúdo face à borda da janela

        // Arredonda em vez de truncar, para não perder um píxel em escalas fraccionárias.
        public static int E(int v) { return (int)Math.Round(v * Tema.Esc); }

        // Multiplica posições e tamanhos de todos os filhos pelo factor dado,
        // descendo pela árvore de controlos.
        public static void EscalarBounds(Control raiz, float k)
        {
            // Factors within 0.01 of 1 are skipped, so rounding never shifts controls for no
            // visible change.
            if (Math.Abs(k - 1f) < 0.01f) return;
            foreach (Control c in raiz.Controls)
            {
                // Each coordinate is rounded on its own; for example, k=1.25 turns (10,10,33,20)
                // into (12,12,41,25), because Math.Round by default rounds 12.5 to the even 12.
                Rectangle b = c.Bounds;
                c.Bounds = new Rectangle((int)Math.Round(b.X * k), (int)Math.Round(b.Y * k),
                    (int)Math.Round(b.Width * k), (int)Math.Round(b.Height * k));

                // As colunas das listas também se esticam, senão sobram à direita.
                if (c is ListView)
                    foreach (ColumnHeader cab in ((ListView)c).Columns)
                        cab.Width = (int)Math.Round(cab.Width * k);

                // Não se desce para dentro de campos, listas e caixas de texto, nem de mosaicos,
                // que já arrumam os rótulos ao mudar de tamanho.
                if (c is UpDownBase || c is ComboBox || c is TextBoxBase || c is ListView || c is Mosaico) continue;
                // Recursion only enters ordinary containers; the composite field controls and
                // tiles were skipped above, so their inner parts keep their own layout.
                EscalarBounds(c, k);
            }
        }

        /// <summary>
        /// Height follows the font size as ceil(s × 2.1) + 6, so 9 pt gives 19 + 6 = 25 px. Sizes
        /// of 14 and above use Tema.Num two points larger and ignore st.
        /// </summary>
        public static Label Rot(string t, int x, int y, int w, Color c, float s = 9f, FontStyle st = FontStyle.Regular)
        {
            Label r = new RotuloEscuro();
            r.Text = t; r.Left = x; r.Top = y; r.Width = w;
            r.Height = (int)Math.Ceiling(s * 2.1f) + 6;
            r.ForeColor = c; r.BackColor = Color.Transparent;
            // Os números grandes usam a letra de números; o resto a letra corrida.
            r.Font = s >= 14f ? Tema.Num(s + 2f) : Tema.F(s, st);
            r.TextAlign = ContentAlignment.MiddleLeft; r.UseMnemonic = false;
            return r;
        }
        public static Label Rot(string t, int x, int y, int w)
        {
            return Rot(t, x, y, w, Tema.Texto, 9f, FontStyle.Regular);
        }
        public static Label RotFraco(string t, int x, int y, int w)
        {
            return Rot(t, x, y, w, Tema.Fraco, 9f, FontStyle.Regular);
        }

        public static Caixa Grupo(string titulo, int x, int y, int w, int h)
        {
            return new Caixa { Titulo = titulo, Left = x, Top = y, Width = w, Height = h };
        }
        public static BotaoEscuro Bot(string t, int x, int y, int w, int h, Color acento)
        {
            return new BotaoEscuro { Text = t, Left = x, Top = y, Width = w, Height = h, Acento = acento };
        }

        /// <summary>
        /// Places a CampoNumero inset by RECUO on both sides. Any dec above zero steps by 0.01,
        /// otherwise by 1. The start value is clamped into [min, max] first, because NumericUpDown
        /// throws on out-of-range values.
        /// </summary>
        public static NumericUpDown Num(int x, int y, int w, decimal min, decimal max, decimal val, int dec = 0, string dica = null)
        {
            NumericUpDown n = new CampoNumero();
            n.Left = x + RECUO; n.Top = y;
            n.Width = w - RECUO * 2; n.Minimum = min; n.Maximum = max; n.DecimalPlaces = dec;
            n.Increment = (dec > 0) ? 0.01m : 1m;
            if (val < min) val = min; if (val > max) val = max;
            n.Value = val; n.BackColor = Tema.Campo; n.ForeColor = Tema.Texto;
            n.BorderStyle = BorderStyle.None; n.Font = Tema.F(9.5f);
            // Borderless fields sit 6 px below the given y.
            n.Top = y + 6; n.TextAlign = HorizontalAlignment.Left;
            // Esconde as setas do canto.
            try { foreach (Control c in n.Controls) if (!(c is TextBox)) c.Visible = false; } catch { }
            if (!string.IsNullOrEmpty(dica)) Dicas.SetToolTip(n, dica);
            return n;
        }
        /// <summary>
        /// DropDownList keeps the text read-only; the DrawItem handler paints the rows of the open
        /// list, shading the selected one in the border colour.
        /// </summary>
        public static ComboBox Combo(int x, int y, int w, string dica = null)
        {
            ComboBox c = new ComboEscuro();
            c.Left = x + RECUO; c.Top = y + 3; c.Width = w - RECUO * 2;
            c.DropDownStyle = ComboBoxStyle.DropDownList; c.FlatStyle = FlatStyle.Flat;
            c.BackColor = Tema.Campo; c.ForeColor = Tema.Texto;
            c.Font = Tema.F(9f);
            c.DrawMode = DrawMode.OwnerDrawFixed; c.ItemHeight = 18;
            c.DrawItem += delegate(object s, DrawItemEventArgs e)
            {
                // Index -1 arrives when there is no item to draw, such as with an empty list.
                if (e.Index < 0) return;
                bool sel = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
                using (SolidBrush b = new SolidBrush(sel ? Tema.Borda : Tema.Campo))
                    e.Graphics.FillRectangle(b, e.Bounds);
                TextRenderer.DrawText(e.Graphics, c.Items[e.Index].ToString(), Tema.F(9f),
                    e.Bounds, Tema.Texto, TextFormatFlags.VerticalCenter);
            };
            if (!string.IsNullOrEmpty(dica)) Dicas.SetToolTip(c, dica);
            return c;
        }
        public static TextBox Txt(int x, int y, int w, string val, string dica)
        {
            TextBox t = new TextBox();
            t.Left = x + RECUO; t.Top = y; t.Width = w - RECUO * 2; t.Text = val;
            t.BackColor = Tema.Campo; t.ForeColor = Tema.Texto;
            t.BorderStyle = BorderStyle.None; t.Font = Tema.F(9.5f);
            t.Top = y + 6;
            if (!string.IsNullOrEmpty(dica)) Dicas.SetToolTip(t, dica);
            return t;
        }

        public static CaixaEscura Chk(string t, int x, int y, int w, bool val, string dica = null)
        {
            CaixaEscura c = new CaixaEscura();
            c.Text = t; c.Left = x; c.Top = y; c.Width = w; c.Checked = val;
            if (!string.IsNullOrEmpty(dica)) Dicas.SetToolTip(c, dica);
            return c;
        }

        /// <summary>
        /// The factory methods register their hints here; its dark look comes only from Estilo.
        /// </summary>
        public static ToolTip Dicas = new ToolTip();
        // Dicas desenhadas à mão no molde escuro, com quebra de linha a 320 píxeis.
        public static void Estilo(ToolTip t)
        {
            // Owner drawing uses two handlers: Popup fixes the size and Draw paints into it.
            t.OwnerDraw = true; t.ShowAlways = true; t.InitialDelay = 400;
            t.Draw += delegate(object s, DrawToolTipEventArgs e)
            {
                using (SolidBrush b = new SolidBrush(Tema.Caixa)) e.Graphics.FillRectangle(b, e.Bounds);
                using (Pen p = new Pen(Tema.Borda)) e.Graphics.DrawRectangle(p, 0, 0, e.Bounds.Width - 1, e.Bounds.Height - 1);
                TextRenderer.DrawText(e.Graphics, e.ToolTipText, Tema.F(8.5f),
                    Rectangle.Inflate(e.Bounds, -6, -2), Tema.Texto, TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
            };
            t.Popup += delegate(object s, PopupEventArgs e)
            {
                // Text is measured wrapped at 320 px, and the extra 14 × 10 px leaves room for the
                // inset and border that Draw uses.
                Size sz = TextRenderer.MeasureText(t.GetToolTip(e.AssociatedControl),
                    Tema.F(8.5f), new Size(320, 0), TextFormatFlags.WordBreak);
                e.ToolTipSize = new Size(sz.Width + 14, sz.Height + 10);
            };
        }
    }

    /// <summary>
    /// Tile with a title, a large value and a subtitle pinned to the bottom edge.
    /// </summary>
    public class Mosaico : Panel
    {
        Label lblT, lblV, lblS;
        string titulo;
        public Mosaico(string titulo, int x, int y, int w, int h, Color cor)
        {
            Left = x; Top = y; Width = w; Height = h;
            BackColor = Tema.Caixa;
            lblT = Uf.Rot(titulo.ToUpper(), Uf.E(14), Uf.E(12), w - Uf.E(24), Tema.Fraco, 8f, FontStyle.Bold);
            lblV = Uf.Rot("-", Uf.E(14), Uf.E(30), w - Uf.E(24), cor, 19f, FontStyle.Bold);
            lblV.Height = Uf.E(37);
            lblS = Uf.Rot(string.Empty, Uf.E(14), Uf.E(68), w - Uf.E(24), Tema.Apagado, 8.5f, FontStyle.Regular);
            this.titulo = titulo;
            // lblT stays hidden; the visible title is the one passed to Caixa.Fundo in
            // OnPaintBackground.
            lblT.Visible = false;
            Controls.Add(lblT); Controls.Add(lblV); Controls.Add(lblS);
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }
        protected override void OnPaintBackground(PaintEventArgs e) { Caixa.Fundo(e.Graphics, this, titulo); }
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Setting the size at the start of the constructor already raises OnResize, before the
            // labels exist.
            if (lblT == null || lblV == null || lblS == null) return;
            // Labels leave a 24-unit margin, with a 20 px minimum width for very narrow tiles.
            int tx = Width - Uf.E(24); if (tx < 20) tx = 20;
            lblT.Left = lblV.Left = lblS.Left = Uf.E(15);
            lblT.Top = Uf.E(12); lblV.Top = Uf.E(29); lblV.Height = Uf.E(38);
            lblT.Width = lblV.Width = lblS.Width = tx;
            // The subtitle follows the bottom edge, 26 scaled units above it.
            lblS.Top = Height - Uf.E(26);
        }
        /// <summary>
        /// Assigns only when a value changes, so repeated identical updates cause no repaint.
        /// </summary>
        public void Por(string valor, string sub)
        {
            if (lblV.Text != valor) lblV.Text = valor;
            if (lblS.Text != sub) lblS.Text = sub;
        }
    }
}
