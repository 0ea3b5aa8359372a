/*
 * Sends mouse-wheel input from field controls to the nearest scrollable container instead of
 * letting the field react. Roda.Passar walks up the parent chain and scrolls the first suitable
 * ancestor; CampoNumero and ComboEscuro call it from their wheel handling. CampoNumero also hides
 * its spin buttons. ComboEscuro paints its own closed face: on Windows it draws through a bitmap,
 * and elsewhere it draws over what the base painted.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PescaAuto
{
    // Passa a roda do rato ao primeiro antepassado com 'AutoScroll' e barra
    // vertical visível, rolando-o sem redesenhar a meio.
    public static class Roda
    {
        public static void Passar(Control c, int delta)
        {
            // Ancestors without AutoScroll or a visible vertical bar are skipped; if none
            // qualifies, the wheel input is dropped.
            for (Control p = c.Parent; p != null; p = p.Parent)
            {
                ScrollableControl sc = p as ScrollableControl;
                if (sc == null || !sc.AutoScroll || !sc.VerticalScroll.Visible) continue;
                // AutoScrollPosition reads back negative but is set with positive values, hence
                // the sign flips; scrolled 300 px down with delta +120, the new Y is 180, and it
                // never goes below 0.
                Point pos = sc.AutoScrollPosition;
                Rolos.SemDesenhar(sc, () =>
                    sc.AutoScrollPosition = new Point(-pos.X, Math.Max(0, -pos.Y - delta)));
                // Only the nearest suitable ancestor scrolls.
                return;
            }
        }
    }

    // Campo numérico sem setas, com a caixa de texto a ocupar tudo; a roda
    // rola o painel em vez de mudar o valor.
    public class CampoNumero : NumericUpDown
    {
        /// <summary>
        /// After the base layout, the text box gets the whole client area and every other child is
        /// hidden at the right edge with zero size.
        /// </summary>
        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            foreach (Control c in Controls)
                if (c is TextBox) c.SetBounds(0, 0, ClientSize.Width, ClientSize.Height);
                else { c.Visible = false; c.SetBounds(ClientSize.Width, 0, 0, 0); }
        }

        /// <summary>
        /// Fills the client area with BackColor so no frame from the base control shows.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            using (SolidBrush f = new SolidBrush(BackColor)) e.Graphics.FillRectangle(f, ClientRectangle);
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // The base handler is never called, so the value never changes on the wheel; Handled
            // marks the event as consumed.
            HandledMouseEventArgs h = e as HandledMouseEventArgs;
            if (h != null) h.Handled = true;
            Roda.Passar(this, e.Delta);
        }

        // Como no .NET: escrever o texto por código acaba a mudança (o Mono deixava-a presa e a
        // primeira tecla do jogador não contava como edição).
        public override string Text { get { return base.Text; } set { base.Text = value; ChangingText = false; } }
    }

    // Lista de escolha pintada no molde escuro: o texto escolhido e uma seta
    // desenhada à mão. Com a lista fechada, a roda rola o painel.
    public class ComboEscuro : ComboBox
    {
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr BeginPaint(IntPtr h, ref PAINTSTRUCT ps);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool EndPaint(IntPtr h, ref PAINTSTRUCT ps);
        /// <summary>
        /// Sequential layout for the paint structure that BeginPaint fills and EndPaint reads back.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct PAINTSTRUCT { public IntPtr hdc; public int fErase; public int l, t, r, b; public int fRestore, fIncUpdate; [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public byte[] rgb; }

        public ComboEscuro() { }
        protected override void OnSelectedIndexChanged(EventArgs e) { base.OnSelectedIndexChanged(e); Invalidate(); }
        protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }

        protected override void WndProc(ref Message m)
        {
            // With the list closed, the wheel message goes to the panel: the signed high word of
            // WParam is the delta, so a high word of 0xFF88 reads as -120.
            if (m.Msg == 0x20A && !DroppedDown) { int d = (short)((long)m.WParam >> 16 & 0xFFFF); Roda.Passar(this, d); return; }
            // On Windows the whole face is painted here and the base painting is skipped; if
            // PintarTudo throws, the base paints instead.
            if (Windows && IsHandleCreated)
            {
                if (m.Msg == 0x14) { m.Result = new IntPtr(1); return; } // 'WM_ERASEBKGND': o fundo pinta-se no próprio 'WM_PAINT'
                if (m.Msg == 0xF) { try { PintarTudo(ref m); return; } catch { } }
            }
            base.WndProc(ref m);
            // Fora do Windows pinta-se por cima do que a base desenhou.
            if (m.Msg != 0xF || Windows) return;
            // Outside Windows the base paints first and Pintar draws over it; drawing errors are
            // ignored.
            try { using (Graphics g = Graphics.FromHwnd(Handle)) Pintar(g); } catch { }
        }

        private static bool Windows { get { return Environment.OSVersion.Platform == PlatformID.Win32NT; } }
        /// <summary>
        /// Draws into an off-screen bitmap so the face appears in one step. When WParam carries a
        /// device context the bitmap is drawn there; otherwise BeginPaint and EndPaint supply one
        /// and validate the update region.
        /// </summary>
        private void PintarTudo(ref Message m)
        {
            // Width and height are kept at 1 or more, because a zero-sized Bitmap throws.
            int w = Math.Max(1, Width), h = Math.Max(1, Height);
            using (Bitmap img = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format24bppRgb))
            {
                using (Graphics gm = Graphics.FromImage(img)) Pintar(gm);
                if (m.WParam != IntPtr.Zero)
                    using (Graphics g = Graphics.FromHdc(m.WParam)) g.DrawImageUnscaled(img, 0, 0);
                else
                {
                    PAINTSTRUCT ps = new PAINTSTRUCT();
                    IntPtr dc = BeginPaint(Handle, ref ps);
                    try { using (Graphics g = Graphics.FromHdc(dc)) g.DrawImageUnscaled(img, 0, 0); }
                    finally { EndPaint(Handle, ref ps); }
                }
            }
            m.Result = IntPtr.Zero;
        }

        /// <summary>
        /// Keeps the right bw pixels, 22 scaled, for the arrow; the text shows the selected item,
        /// or Text when nothing is selected, and is dimmed when disabled.
        /// </summary>
        private void Pintar(Graphics g)
        {
            int bw = (int)(22 * Tema.Esc);
            using (SolidBrush f = new SolidBrush(Tema.Campo))
                g.FillRectangle(f, 0, 0, Width, Height);
            string s = SelectedIndex >= 0 ? GetItemText(Items[SelectedIndex]) : Text;
            TextRenderer.DrawText(g, s, Font, new Rectangle(2, 0, Width - bw - 2, Height),
                Enabled ? ForeColor : Tema.Apagado, Tema.Campo,
                TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // The chevron is centred in that strip and reaches g2 on each side; at scale 1 with
            // width 120, cx is 120 − 22 + 11 = 109.
            int cx = Width - bw + bw / 2, cy = Height / 2, g2 = (int)(4 * Tema.Esc);
            using (Pen p = new Pen(Enabled ? Tema.Fraco : Tema.Borda, 1.6f))
            {
                p.StartCap = p.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                g.DrawLines(p, new[] { new Point(cx - g2, cy - g2 / 2), new Point(cx, cy + g2 / 2), new Point(cx + g2, cy - g2 / 2) });
            }
        }
    }
}
