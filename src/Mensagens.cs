/*
 * Provides the app's message dialogs, a corner notice that hides itself, and a timer that logs
 * slow steps. Msg maps MessageBox-style calls onto CaixaMensagem and falls back to the standard
 * MessageBox if that fails. Notificacao takes its accent colour from CaixaMensagem. Lento holds
 * static state shared by the whole process, and its list is guarded by a lock.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Windows.Forms;


namespace PescaAuto {
public static class Msg {
    // Se os dois botões significam sim e não, é uma pergunta; se é só um «OK», é uma informação
    private static Tipo De(MessageBoxIcon i, MessageBoxButtons b) {
        if (i == MessageBoxIcon.Error || i == MessageBoxIcon.Hand || i == MessageBoxIcon.Stop) return Tipo.Erro;
        if (i == MessageBoxIcon.Warning) return Tipo.Aviso;
        if (i == MessageBoxIcon.Question) return Tipo.Pergunta;
        if (b != MessageBoxButtons.OK) return Tipo.Pergunta;
        return Tipo.Info;
    }

    /// <summary>
    /// nomes is passed on as the button captions. If building or showing the custom dialog throws,
    /// the standard MessageBox shows the same text and buttons instead, with "Pesca Auto" as the
    /// title when titulo is null. In that case the type styling and custom captions are lost.
    /// </summary>
    public static DialogResult Mostrar(IWin32Window dono, string texto, string titulo, MessageBoxButtons b, Tipo t, params string[] nomes) {
        try {
            using (CaixaMensagem jm = new CaixaMensagem(titulo, texto, b, t, nomes)) {
                if (dono == null) jm.StartPosition = FormStartPosition.CenterScreen;
                return dono != null ? jm.ShowDialog(dono) : jm.ShowDialog();
            }
        } catch {
            return MessageBox.Show(texto, titulo ?? "Pesca Auto", b);
        }
    }

    /// <summary>
    /// These overloads take the same arguments as MessageBox.Show, so calls can be swapped over.
    /// Without a title, "Pesca Auto" is used. Without an icon, the type comes from the buttons
    /// through De.
    /// </summary>
    public static DialogResult Show(string texto)
        { return Mostrar(null, texto, "Pesca Auto", MessageBoxButtons.OK, Tipo.Info); }
    public static DialogResult Show(string texto, string titulo)
        { return Mostrar(null, texto, titulo, MessageBoxButtons.OK, Tipo.Info); }
    public static DialogResult Show(string texto, string titulo, MessageBoxButtons b)
        { return Mostrar(null, texto, titulo, b, De(MessageBoxIcon.None, b)); }
    public static DialogResult Show(string texto, string titulo, MessageBoxButtons b, MessageBoxIcon i)
        { return Mostrar(null, texto, titulo, b, De(i, b)); }
    public static DialogResult Show(IWin32Window dono, string texto)
        { return Mostrar(dono, texto, "Pesca Auto", MessageBoxButtons.OK, Tipo.Info); }
    public static DialogResult Show(IWin32Window dono, string texto, string titulo)
        { return Mostrar(dono, texto, titulo, MessageBoxButtons.OK, Tipo.Info); }
    public static DialogResult Show(IWin32Window dono, string texto, string titulo, MessageBoxButtons b)
        { return Mostrar(dono, texto, titulo, b, De(MessageBoxIcon.None, b)); }
    public static DialogResult Show(IWin32Window dono, string texto, string titulo, MessageBoxButtons b, MessageBoxIcon i)
        { return Mostrar(dono, texto, titulo, b, De(i, b)); }

    // O que aconteceu, porquê e o que fazer, separados por uma linha em branco
    public static string Tres(string oque, string porque, string fazer) {
        // A null oque becomes empty, and empty parts are skipped so no stray blank lines appear.
        // For example, Tres("A", null, "C") gives "A\n\nC".
        string s = oque ?? string.Empty;
        if (!string.IsNullOrEmpty(porque)) s = s + "\n\n" + porque;
        if (!string.IsNullOrEmpty(fazer)) s = s + "\n\n" + fazer;
        return s;
    }

    /// <summary>
    /// Erro, Aviso, Info and Ok always show a single OK button and ignore the result.
    /// </summary>
    public static void Erro(IWin32Window dono, string titulo, string oque, string porque, string fazer)
        { Mostrar(dono, Tres(oque, porque, fazer), titulo, MessageBoxButtons.OK, Tipo.Erro); }
    public static void Aviso(IWin32Window dono, string titulo, string oque, string porque, string fazer)
        { Mostrar(dono, Tres(oque, porque, fazer), titulo, MessageBoxButtons.OK, Tipo.Aviso); }
    public static void Info(IWin32Window dono, string titulo, string texto)
        { Mostrar(dono, texto, titulo, MessageBoxButtons.OK, Tipo.Info); }
    public static void Ok(IWin32Window dono, string titulo, string texto)
        { Mostrar(dono, texto, titulo, MessageBoxButtons.OK, Tipo.Ok); }
    /// <summary>
    /// Returns true only for Yes, so closing the dialog counts as no. sim and nao become the two
    /// button captions.
    /// </summary>
    public static bool Perguntar(IWin32Window dono, string titulo, string texto, string sim, string nao)
        { return Mostrar(dono, texto, titulo, MessageBoxButtons.YesNo, Tipo.Pergunta, sim, nao) == DialogResult.Yes; }
    public static bool PerguntarAviso(IWin32Window dono, string titulo, string texto, string sim, string nao)
        { return Mostrar(dono, texto, titulo, MessageBoxButtons.YesNo, Tipo.Aviso, sim, nao) == DialogResult.Yes; }
}

// Avisos que não param ninguém: aparecem no canto e desaparecem sozinhos. Um pop-up POR CIMA da
// janela obrigava a fechá-lo antes de continuar - a maneira mais rápida de a app passar a chata.
public class Notificacao : Control {
    /// <summary>
    /// Chooses the accent colour and decides whether the countdown runs.
    /// </summary>
    private Tipo tipo;
    /// <summary>
    /// Rebuilt on every paint from the current width.
    /// </summary>
    private Rectangle xFechar;      // o X fecha logo: pára a contagem

    public string Titulo { get { return titulo; } }
    public string Texto  { get { return texto;  } }
    public Tipo   Genero { get { return tipo;   } }

    private string titulo = string.Empty, texto = string.Empty;
    /// <summary>
    /// A Windows Forms timer, so Tick runs on the UI thread. It is disposed together with the
    /// control.
    /// </summary>
    private readonly Timer relogio = new Timer();   // a contagem para as mensagens de sucesso

    /// <summary>
    /// The control paints itself double-buffered and stays hidden until Mostrar is called. The tick
    /// handler stops the timer first, so each countdown fires once.
    /// </summary>
    public Notificacao() {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Visible = false;
        Cursor = Cursors.Hand;
        relogio.Tick += delegate { relogio.Stop(); Esconder(); };
    }

    /// <summary>
    /// Raised only when a visible notice is hidden, whether by click, countdown or a direct call to
    /// Esconder.
    /// </summary>
    public event EventHandler Fechou;

    /// <summary>
    /// Calling this again while a notice is visible replaces the text and restarts the countdown.
    /// </summary>
    public void Mostrar(string tit, string txt, Tipo t, int largura) {
        titulo = tit ?? string.Empty; texto = txt ?? string.Empty; tipo = t;
        // Text is measured at the width minus a scaled 68 pixels. The body is measured only when
        // there is text.
        int w = largura, dentro = w - Uf.E(68);
        int alt = System.Windows.Forms.TextRenderer.MeasureText(titulo, Tema.F(9.5f, FontStyle.Bold), new Size(dentro, 400), TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl).Height;
        int corpo = texto.Length == 0 ? 0 : System.Windows.Forms.TextRenderer.MeasureText(texto, Tema.F(9f), new Size(dentro, 2000), TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl).Height;
        // Height is the top margin plus title plus, if there is a body, a 4 gap and the body, plus
        // the bottom margin. For example, a title 17 high with no body gives 14 + 17 + 14 = 45
        // before scaling.
        Size = new Size(w, Uf.E(14) + alt + (corpo > 0 ? Uf.E(4) + corpo : 0) + Uf.E(14));
        // Clips the control to a rounded shape. If this fails, the notice simply stays
        // rectangular.
        try { using (GraphicsPath gp = Tema.Redondo(new Rectangle(0, 0, Width, Height), Uf.E(12))) Region = new Region(gp); } catch {}
        relogio.Stop();
        // Errors and warnings stay until clicked. Every other type hides after 12000 ms.
        if (t != Tipo.Erro && t != Tipo.Aviso) { relogio.Interval = 12000; relogio.Start(); }
        Visible = true; BringToFront(); Invalidate();
    }

    /// <summary>
    /// Stops the timer first, so a hide by click gets no later tick. It returns early when already
    /// hidden, so Fechou fires once per showing.
    /// </summary>
    public void Esconder() {
        relogio.Stop();
        if (!Visible) return;
        Visible = false;
        if (Fechou != null) Fechou(this, EventArgs.Empty);
    }

    /// <summary>
    /// The whole surface acts as the close button, not just the drawn ×.
    /// </summary>
    protected override void OnClick(EventArgs e) {
        base.OnClick(e);
        // Qualquer clique fecha - o «×» também.
        Esconder();
    }

    protected override void Dispose(bool disposing) {
        if (disposing) relogio.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// The parent's colour is painted first so the corners outside the rounded path blend in.
    /// Antialiasing is on for the shapes and off for the text.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        Color fundo = Parent != null ? Parent.BackColor : Tema.Fundo;
        using (SolidBrush b = new SolidBrush(fundo)) g.FillRectangle(b, ClientRectangle);
        Color cor = CaixaMensagem.Cor(tipo);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The fill is the box colour mixed 10% toward the type colour, and the border is the type
        // colour at alpha 160.
        using (GraphicsPath gp = Tema.Redondo(new Rectangle(0, 0, Width - 1, Height - 1), Uf.E(12)))
        using (SolidBrush pincel = new SolidBrush(Tema.Mistura(Tema.Caixa, cor, 0.10)))
        using (Pen caneta = new Pen(Color.FromArgb(160, cor))) { g.FillPath(pincel, gp); g.DrawPath(caneta, gp); }
        // A left accent bar at least 3 pixels wide, inset by a scaled 12 at top and bottom.
        using (SolidBrush b = new SolidBrush(cor)) g.FillRectangle(b, Uf.E(8), Uf.E(12), Math.Max(3, Uf.E(4)), Height - Uf.E(24));
        g.SmoothingMode = SmoothingMode.None;
        int x = Uf.E(22), larg = Width - x - Uf.E(30);
        Rectangle tr = new Rectangle(x, Uf.E(12), larg, Height);
        Size ts = System.Windows.Forms.TextRenderer.MeasureText(g, titulo, Tema.F(9.5f, FontStyle.Bold), new Size(larg, 400), TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl);
        System.Windows.Forms.TextRenderer.DrawText(g, titulo, Tema.F(9.5f, FontStyle.Bold), tr, Tema.Texto, TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl);
        // The body starts below the measured title height plus a scaled 4 gap.
        if (texto.Length > 0) System.Windows.Forms.TextRenderer.DrawText(g, texto, Tema.F(9f), new Rectangle(x, Uf.E(12) + ts.Height + Uf.E(4), larg, Height), Tema.Fraco, TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl);
        // The × sits in an 18-square box, 26 from the right edge.
        xFechar = new Rectangle(Width - Uf.E(26), Uf.E(8), Uf.E(18), Uf.E(18));
        System.Windows.Forms.TextRenderer.DrawText(g, "×", Tema.F(11f, FontStyle.Bold), xFechar, Tema.Apagado, TextFormatFlags.NoPadding | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }
}

/* Lentidão silenciosa. Quando um passo demora meio segundo ou mais, guarda
   o nome do passo e quanto demorou: no pesca_lento.txt e numa lista com
   os 30 mais recentes. */
public static class Lento {
    /// <summary>
    /// Volatile so other threads can read the current step. Medir puts back the previous value on
    /// exit, so nested calls unwind correctly.
    /// </summary>
    public static volatile string Agora = string.Empty;   // o passo de agora
    /// <summary>
    /// Guarded by locking on itself, and never holds more than 30 entries.
    /// </summary>
    private static readonly List<string> recentes = new List<string>();

    /// <summary>
    /// The finally block runs even when the action throws, so a slow failing step is still logged
    /// and Agora restored before the exception propagates. For example, 730 ms logs "oque: 730 ms",
    /// while 499 ms logs nothing.
    /// </summary>
    public static void Medir(string oque, Action a) {
        string ant = Agora; Agora = oque;
        System.Diagnostics.Stopwatch r = System.Diagnostics.Stopwatch.StartNew();
        try { a(); }
        finally { r.Stop(); Agora = ant; if (r.ElapsedMilliseconds >= 500) Escrever(oque + ": " + r.ElapsedMilliseconds + " ms"); }
    }

    // Só acrescenta ao ficheiro; se passar dos 100 KB, começa um novo
    public static void Escrever(string linha) {
        // Each line holds the timestamp, the version, " dev" when Edicao.Dev is set, and then
        // the text. The oldest entry is dropped once there are more than 30.
        string s = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + Edicao.Versao + (Edicao.Dev ? " dev" : string.Empty) + "  " + linha;
        lock (recentes) { recentes.Add(s); if (recentes.Count > 30) recentes.RemoveAt(0); }
        // A file over 100000 bytes is deleted before appending. File errors are swallowed, but the
        // in-memory list has already been updated.
        try {
            string f = Pasta.Ficheiro("pesca_lento.txt");
            if (File.Exists(f) && new FileInfo(f).Length > 100000) File.Delete(f);
            File.AppendAllText(f, s + "\r\n", System.Text.Encoding.UTF8);
        } catch {}
    }

    /// <summary>
    /// Returns a copy taken under the lock, so callers can use it while logging continues.
    /// </summary>
    public static string[] Recentes() { lock (recentes) return recentes.ToArray(); }
}

public enum EstadoBoia { Parada, Pesca, Pica }

public enum Estado { Bloqueado, Experiencia, Licenciado }

public enum Resultado { Indefinido, Verde, Vermelho }

/// <summary>
/// JanelaRegistos uses these values to colour its rows.
/// </summary>
public enum Nivel { Info, Ok, Aviso, Erro, Destaque, Adiante }

// Como uma mensagem aparece: pergunta (sim, não), informação (ok), ou um erro.
public enum Tipo { Info, Pergunta, Aviso, Erro, Ok }

public enum Som { Ultimo, Fim, Comida, Iscas }
}
