/*
 * Holds shared form plumbing. It builds each tab with a fallback page if it fails, writes every
 * failure to a log file, picks the window's starting size, and rescales all controls as the window
 * changes size. GuardarBase records each control's unscaled bounds and font in baseB and baseF.
 * AplicarEscala then recomputes every control from those records, so GuardarBase must cover the
 * control tree before any scaling. E converts base units with the current Tema.Esc, and
 * DisporAvancado stacks the advanced tab's groups with it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace PescaAuto
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// With Tema.Esc at 1.25, E(36) gives 45.
        /// </summary>
        static int E(int v) { return (int)Math.Round(v * Tema.Esc); }

        TabPage Montar(string nome, Func<TabPage> f)
        {
            // If a tab fails to build, a read-only page showing the full exception takes its
            // place, so the other tabs still open.
            try { return f(); }
            catch (Exception ex)
            {
                Falhou("separador " + nome, ex);
                TabPage t = new TabPage(nome);
                t.BackColor = Tema.Painel;
                TextBox tb = new TextBox();
                tb.Multiline = true; tb.ReadOnly = true; tb.ScrollBars = ScrollBars.Both;
                tb.WordWrap = false;
                tb.BackColor = Tema.Caixa; tb.ForeColor = Tema.Vermelho;
                tb.BorderStyle = BorderStyle.FixedSingle; tb.Font = Tema.M(9f);
                tb.Dock = DockStyle.Fill;
                tb.Text = "Este separador nao conseguiu abrir.\r\n\r\n" + ex.ToString();
                t.Controls.Add(tb);
                return t;
            }
        }

        void Falhou(string onde, Exception ex)
        {
            // falhas keeps every failure, and the whole list is rewritten to the file each time.
            falhas.Add(onde + ": " + ex.ToString());
            // Logging is wrapped, so a failure while reporting can't raise a new exception here.
            try { Reg("FALHA em " + onde + " - ver pesca_erro.txt", Nivel.Erro); } catch { }
            try
            {
                // Writes next to the executable first and falls back to the temp folder; if both
                // writes fail, the error is dropped.
                string dir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                File.WriteAllText(Path.Combine(dir, "pesca_erro.txt"), string.Join("\r\n\r\n", falhas.ToArray()), Encoding.UTF8);
            }
            catch
            {
                try { File.WriteAllText(Path.Combine(Path.GetTempPath(), "pesca_erro.txt"), string.Join("\r\n\r\n", falhas.ToArray()), Encoding.UTF8); }
                catch { }
            }
        }

        // Tamanho inicial adaptado ao ecrã onde a janela abre.
        Size TamanhoInicial()
        {
            try
            {
                // Sizes for the screen under the mouse cursor.
                Rectangle wa = Screen.FromPoint(Cursor.Position).WorkingArea;
                int w = LARG, h = ALT;
                float dpi = dpiApp;
                // Taller work areas get bigger sizes, with thresholds in DPI-scaled pixels: at dpi
                // 1, a 1440-high area gets 1280 by 1040.
                if (wa.Height >= 1300 * dpi) { w = 1280; h = 1040; }
                else if (wa.Height >= 1080 * dpi) { w = 1120; h = 920; }
                w = (int)(w * dpi);
                h = (int)(h * dpi);
                // Clamps to the work area minus margins, but the width never goes below 1020
                // scaled by dpi.
                if (w > wa.Width - 80) w = Math.Max((int)(LARG * dpi), wa.Width - 80);
                if (h > wa.Height - 40) h = Math.Max(560, wa.Height - 40);
                return new Size(w, h);
            }
            catch
            {
                return new Size(LARG, ALT);
            }
        }

        void GuardarBase(Control c)
        {
            if (c != this)
            {
                // Tab pages and the tab control get no stored bounds, so scaling never moves them.
                if (!(c is TabPage) && !(c is TabControl)) baseB[c] = c.Bounds;
                if (c.Font != null) baseF[c] = c.Font;
            }
            foreach (Control d in c.Controls) GuardarBase(d);
        }

        // Escala todo o formulário consoante o tamanho da janela.
        // No mínimo nem escala, para ficar igual ao que era.
        void AplicarEscala()
        {
            if (SemEscala || !escalaPronta || aEscalar) return;
            // Compares the window to a 1020 by 860 base and uses the smaller ratio, so both
            // directions still fit.
            double a = ClientSize.Width / (double)LARG;
            double b = ClientSize.Height / (double)ALT;
            double manter = Math.Min(a, b) / dpiApp;
            // amortecida: a letra só cresce 55% do que a janela cresceu
            float novo = (float)(1 + (manter - 1) * 0.55);
            if (novo < 1f) novo = 1f;
            if (novo > 1.35f) novo = 1.35f;
            novo *= dpiApp;
            novo = (float)Math.Round(novo * 20) / 20;
            // Ignores changes under 0.02, so small resizes don't re-layout the whole form.
            if (Math.Abs(novo - Tema.Esc) < 0.02f) return;
            // aEscalar stops this method from running again while it is setting bounds.
            aEscalar = true;
            Tema.Esc = novo;
            SuspendLayout();
            try
            {
                foreach (KeyValuePair<Control, Font> kv in baseF)
                    kv.Key.Font = Tema.Escalada(kv.Value);
                foreach (KeyValuePair<Control, Rectangle> kv in baseB)
                {
                    Rectangle r = kv.Value;
                    // Every position is recomputed from its stored base, so repeated scaling
                    // doesn't build up rounding error; the Deslizado offset is added unscaled.
                    kv.Key.Bounds = new Rectangle(E(r.X), E(r.Y) + Deslizado(kv.Key), E(r.Width), E(r.Height));
                }
                tabs.Reescalar();
                reg.Reescalar();
            }
            finally
            {
                ResumeLayout(true);
                aEscalar = false;
            }
        }

        void VerTecnicos(bool ver)
        {
            verTecnicos = ver;
            if (tecnicos != null)
                for (int i = 0; i < tecnicos.Length; i++)
                    if (tecnicos[i] != null) tecnicos[i].Visible = ver;
            if (bTecnicos != null)
                bTecnicos.Text = ver ? "Esconder definicoes tecnicas" : "Mostrar definicoes tecnicas";
            try { DisporAvancado(); } catch { }
        }

        void DisporAvancado()
        {
            // Needs at least two groups in the left column before it can lay anything out.
            if (tAdv == null || bTecnicos == null || advEsq.Count < 2) return;
            Centrar(tAdv, advEsq, advDir, CW, CW);
            int gap = E(14);
            Control ca = advEsq[0], cf = advEsq[1];
            int y = E(10);
            // The first two groups and the toggle button always stack at the top of the left
            // column.
            ca.Top = y; y += ca.Height + gap;
            cf.Top = y; y += cf.Height + gap;
            bTecnicos.Bounds = new Rectangle(cf.Left, y, E(280), E(30));
            y += bTecnicos.Height + gap;
            // The right column starts level with the first technical group, just below the button.
            int yTec = y;
            for (int i = 2; i < advEsq.Count; i++)
            {
                Control c = advEsq[i];
                // Hidden groups take no space, so the groups after them move up.
                if (!c.Visible) continue;
                c.Top = y; y += c.Height + gap;
            }
            for (int i = 0; i < advDir.Count; i++)
            {
                Control c = advDir[i];
                if (!c.Visible) continue;
                c.Top = yTec;
                yTec += c.Height + gap;
            }
        }

        void Dispor()
        {
            Dispor(false);
        }
    }
}
