/*
 * Provides the app's message dialogs, a corner notice that hides itself, a picker for a past day
 * and hour, a window that lists logged records for redating or deletion, and a timer that logs
 * slow steps. Msg maps MessageBox-style calls onto CaixaMensagem and falls back to the standard
 * MessageBox if that fails. Notificacao takes its accent colour from CaixaMensagem. JanelaRegistos
 * uses EscolherDia.Pedir, Msg and the Operacoes it is given to change records. DiaRegisto and
 * Lento hold static state shared by the whole process, and Lento's list is guarded by a lock.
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
}

namespace PescaAuto {

/* O dia em que o registo aconteceu. Vazio = agora.
   O tempo registo-agora já passou: o registo soma o tempo desde que se
   escolheu o dia, para a ordem de chegada num dia atrasado não ser toda
   da mesma hora. */
public static class DiaRegisto {
    /// <summary>
    /// Null means records use the current time. desde holds the moment Por was last called.
    /// </summary>
    private static DateTime? dia;
    private static DateTime desde;

    public static bool NoutroDia { get { return dia != null; } }
    public static DateTime Escolhido { get { return dia != null ? (DateTime)dia : DateTime.Now; } }
    /// <summary>
    /// Adds the time elapsed since Por to the chosen moment. It stops at zero if the clock went
    /// back and never returns a time later than now. For example, Por(yesterday 20:00) called at
    /// 10:00 gives yesterday 20:05 for a record made at 10:05.
    /// </summary>
    public static DateTime Registo { get {
        if (dia == null) return DateTime.Now;
        TimeSpan s = DateTime.Now - desde;
        if (s < TimeSpan.Zero) s = TimeSpan.Zero;
        DateTime q = (DateTime)dia + s;
        return q > DateTime.Now ? DateTime.Now : q;
    } }
    /// <summary>
    /// A future time is replaced by now. Each call restarts the elapsed count. Voltar returns to
    /// now mode, and desde is ignored while dia is null.
    /// </summary>
    public static void Por(DateTime quando) { if (quando > DateTime.Now) quando = DateTime.Now; dia = quando; desde = DateTime.Now; }
    public static void Voltar() { dia = null; }
    /// <summary>
    /// Empty when no day is set. It is based on the chosen moment, not on Registo. For example,
    /// yesterday 21:30 gives "ontem às 21:30".
    /// </summary>
    public static string Texto { get {
        if (dia == null) return string.Empty;
        DateTime d = (DateTime)dia;
        string quando = d.Date == DateTime.Today.AddDays(-1) ? "ontem" : d.Date == DateTime.Today ? "hoje" : d.ToString("dd/MM");
        return quando + " às " + d.ToString("HH:mm");
    } }
}

// Escolher o dia em que uma coisa aconteceu.
public class EscolherDia : Form {
    /// <summary>
    /// Indexed by DayOfWeek, where Sunday is 0.
    /// </summary>
    private static readonly string[] SEMANA = { "dom", "seg", "ter", "qua", "qui", "sex", "sáb" };
    /// <summary>
    /// Returns capitalised "Hoje" or "Ontem" for recent days, otherwise the weekday abbreviation
    /// plus dd/MM. Callers lowercase it when they put it inside a sentence.
    /// </summary>
    public static string NomeDia(DateTime d) { if (d.Date == DateTime.Today) return "Hoje"; if (d.Date == DateTime.Today.AddDays(-1)) return "Ontem"; return SEMANA[(int)d.DayOfWeek] + " " + d.ToString("dd/MM"); }

    /// <summary>
    /// dias runs parallel to the items of cbDia. Quando holds a value only after OK.
    /// </summary>
    private readonly ComboBox cbDia; private readonly NumericUpDown nHora, nMin; private readonly List<DateTime> dias = new List<DateTime>(); public DateTime Quando;
    public EscolherDia(string titulo, string pergunta, DateTime inicial) {
        Janela.Preparar(this, titulo, 400, 212);
        Label q = Uf.Rot(pergunta, Uf.E(16), Uf.E(14), Uf.E(368), Tema.Texto, 9.5f); q.Height = Uf.E(40); q.TextAlign = ContentAlignment.TopLeft; Controls.Add(q);
        Controls.Add(Uf.Rot("Dia", Uf.E(16), Uf.E(70), Uf.E(90)));
        cbDia = Uf.Combo(Uf.E(110), Uf.E(66), Uf.E(200), "O dia em que aconteceu");
        // The item index equals the number of days back: 90 entries, from today to 89 days ago.
        for (int i = 0; i < 90; i++) { DateTime d = DateTime.Today.AddDays(-i); dias.Add(d); cbDia.Items.Add(NomeDia(d)); }
        // Pré-escolhe o dia inicial (no máximo 89 dias para trás).
        int idx = Math.Max(0, Math.Min(89, (int)(DateTime.Today - inicial.Date).TotalDays));
        // For example, inicial three days ago gives index 3. A future date clamps to 0, and 200
        // days ago clamps to 89.
        cbDia.SelectedIndex = idx;
        Controls.Add(cbDia);

        Controls.Add(Uf.Rot("Hora", Uf.E(16), Uf.E(108), Uf.E(90)));
        // Hour and minute start from inicial even when the day was clamped.
        nHora = Uf.Num(Uf.E(110), Uf.E(104), Uf.E(64), 0, 23, inicial.Hour, 0, "A hora (0 a 23)"); Controls.Add(nHora);
        Controls.Add(Uf.Rot(":", Uf.E(178), Uf.E(108), Uf.E(12)));
        nMin  = Uf.Num(Uf.E(192), Uf.E(104), Uf.E(64), 0, 59, inicial.Minute, 0, "Os minutos"); Controls.Add(nMin);

        BotaoEscuro ok = Uf.Bot("Escolher", Uf.E(170), Uf.E(162), Uf.E(110), Uf.E(34), Tema.Azul); ok.Cheio = true;
        // The time is the chosen midnight plus hour and minutes, with a missing selection treated
        // as today. A future time shows a warning and keeps the dialog open, so with today chosen
        // only times up to now pass.
        ok.Click += delegate { DateTime d = dias[Math.Max(0, cbDia.SelectedIndex)].AddHours((int)nHora.Value).AddMinutes((int)nMin.Value);
                               if (d > DateTime.Now) { Msg.Aviso(this, "Essa hora ainda não chegou", "Escolheste " + NomeDia(d).ToLower() + " às " + d.ToString("HH:mm") + ", que ainda não passou.", "Os registos só podem ser de agora ou de antes.", "Escolhe uma hora mais cedo (ou o dia de ontem)."); return; }
                               Quando = d; DialogResult = DialogResult.OK; Close(); };
        // Cancel leaves Quando unset.
        BotaoEscuro no = Uf.Bot("Cancelar", Uf.E(288), Uf.E(162), Uf.E(96), Uf.E(34), Tema.Fraco); no.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
        Controls.Add(ok); Controls.Add(no); AcceptButton = ok; CancelButton = no;
    }
    /// <summary>
    /// On cancel, returns false with quando left as inicial. The dialog is always disposed.
    /// </summary>
    public static bool Pedir(IWin32Window dono, string titulo, string pergunta, DateTime inicial, out DateTime quando) {
        quando = inicial;
        using (EscolherDia e = new EscolherDia(titulo, pergunta, inicial)) { if (e.ShowDialog(dono) != DialogResult.OK) return false; quando = e.Quando; return true; }
    }
}

// A janela dos registos para escolher, mudar a data ou apagar uma entrada.
public class JanelaRegistos : Form {
    /// <summary>
    /// The position of each TIPOS entry is the case number in DoTipo, and PERIODOS positions are
    /// read in Encher, so reordering either list changes the filters.
    /// </summary>
    private static readonly string[] TIPOS = { "Tudo", "O que apanhei", "Vendas", "Compras", "Perdas e roubos", "Oficina e armadilhas", "Correções" };
    private static readonly string[] PERIODOS = { "Últimos 7 dias", "Últimos 30 dias", "Tudo" };

    private readonly Diario diario; private readonly Operacoes op;
    private readonly Registo lista; private readonly ComboBox cbTipo, cbQuando;
    private readonly Label lDetalhe, lContagem; private readonly BotaoEscuro bData, bApagar;
    public  bool Mudou;                 // serve para quem abriu saber se tem de refazer os números
    public  Func<bool> PodeMexer;       // pode corrigir registos agora (não está a pescar)?
    /// <summary>
    /// Row index equals position in this list, which Actual relies on.
    /// </summary>
    private readonly List<Evento> mostrados = new List<Evento>();   // o que está em cada linha

    /// <summary>
    /// Builds the controls and makes each filter change refill the list with no selection. It then
    /// fills the list keeping escolhido selected.
    /// </summary>
    public JanelaRegistos(Diario d, Operacoes o, Evento escolhido) {
        diario = d; op = o;
        Janela.Preparar(this, "Os meus registos", 640, 560);

        Label aj = Uf.Rot("Tudo o que registaste. Escolhe um para mudar o dia ou para o apagar: o que ele mexeu volta atrás (o peixe, as iscas, o dinheiro). Enganaste-te? «Anular o último» desfaz a correção.",
                          Uf.E(16), Uf.E(12), Uf.E(608), Tema.Fraco, 9f);
        aj.Height = Uf.E(38); aj.TextAlign = ContentAlignment.TopLeft; Controls.Add(aj);

        Controls.Add(Uf.Rot("Mostrar", Uf.E(16), Uf.E(60), Uf.E(64)));
        cbTipo = Uf.Combo(Uf.E(84), Uf.E(56), Uf.E(220), "Que registos mostrar");
        foreach (string t in TIPOS) cbTipo.Items.Add(t);
        cbTipo.SelectedIndex = 0; Controls.Add(cbTipo);

        cbQuando = Uf.Combo(Uf.E(312), Uf.E(56), Uf.E(180), "De quando");
        foreach (string p in PERIODOS) cbQuando.Items.Add(p);
        // An event older than 7 days opens with "Tudo", so it is guaranteed to be listed. Anything
        // else opens with 30 days.
        cbQuando.SelectedIndex = escolhido != null && escolhido.Quando < DateTime.Now.AddDays(-7) ? 2 : 1;
        Controls.Add(cbQuando);

        lContagem = Uf.Rot(string.Empty, Uf.E(500), Uf.E(60), Uf.E(124), Tema.Apagado, 8.5f);
        lContagem.TextAlign = ContentAlignment.MiddleRight; Controls.Add(lContagem);

        lista = new Registo();
        lista.Proporcional = true; lista.Seguir = false;
        // A hora vai com o dia (05/07 23:26): 11 caracteres.
        lista.CarHora = 11;
        lista.Bounds = new Rectangle(Uf.E(16), Uf.E(96), Uf.E(608), Uf.E(290));
        Controls.Add(lista);

        lDetalhe = Uf.Rot("Escolhe um registo na lista.", Uf.E(16), Uf.E(396), Uf.E(608), Tema.Texto, 9.5f); lDetalhe.Height = Uf.E(92); lDetalhe.TextAlign = ContentAlignment.TopLeft; Controls.Add(lDetalhe);

        bData   = Uf.Bot("Mudar o dia",           Uf.E(16),  Uf.E(506), Uf.E(170), Uf.E(36), Tema.Azul);
        bApagar = Uf.Bot("Apagar este registo",   Uf.E(194), Uf.E(506), Uf.E(200), Uf.E(36), Tema.Vermelho);
        BotaoEscuro bFechar = Uf.Bot("Fechar", Uf.E(508), Uf.E(506), Uf.E(116), Uf.E(36), Tema.Fraco);
        bFechar.Click += delegate { Close(); };
        Uf.Dicas.SetToolTip(bData,   "Aconteceu noutro dia? Passa a contar nos Resultados desse dia");
        Uf.Dicas.SetToolTip(bApagar, "Tira o registo e desfaz o que ele mexeu");
        bData.Click   += delegate { MudarDia(); };
        bApagar.Click += delegate { Apagar(); };
        Controls.Add(bData); Controls.Add(bApagar); Controls.Add(bFechar); CancelButton = bFechar;

        cbTipo.SelectedIndexChanged   += delegate { Encher(null); };
        cbQuando.SelectedIndexChanged += delegate { Encher(null); };
        lista.SelectedIndexChanged    += delegate { Detalhe(); };

        Encher(escolhido);
    }

    /// <summary>
    /// t is the index of cbTipo, and 0 or any unknown value matches everything. Case 5 also matches
    /// on Cat, so an entry can appear under two filters.
    /// </summary>
    private static bool DoTipo(Evento e, int t) {
        switch (t) {
            case 1: return e.Tipo == "pesca";
            case 2: return e.Tipo == "venda";
            case 3: return e.Tipo == "compra" || e.Tipo == "entrada";
            case 4: return e.Tipo == "perda" || e.Tipo == "roubo";
            case 5: return e.Tipo == "feito" || e.Tipo == "recolha" || e.Tipo == "reciclagem" || e.Cat == "material" || e.Cat == "armadilha";
            case 6: return e.Tipo == "acerto";
            default: return true;
        }
    }

    /// <summary>
    /// Rebuilds the rows from scratch. Session expenses are skipped, as are entries before the
    /// cutoff, which counts from midnight today, so "7 days" also covers today.
    /// </summary>
    private void Encher(Evento escolher) {
        mostrados.Clear(); lista.Esvaziar();
        DateTime desde = cbQuando.SelectedIndex == 0 ? DateTime.Today.AddDays(-7) : cbQuando.SelectedIndex == 1 ? DateTime.Today.AddDays(-30) : DateTime.MinValue;
        var linhas = new List<Registo.Linha>();
        // Walks the diary from the end so later-added entries are read first.
        for (int i = diario.Lista.Count - 1; i >= 0; i--) {
            Evento e = diario.Lista[i];
            if (e.Tipo == "gasto" && e.Sessao.Length > 0) continue;   // a conta de uma sessão mostra-se pela sessão
            if (e.Quando < desde || !DoTipo(e, cbTipo.SelectedIndex)) continue;
            mostrados.Add(e);
        }
        // Mais recente primeiro; à mesma hora, ficam na ordem em que foram lidos (do fim do diário para o início)
        var ordem = new Dictionary<Evento, int>();
        for (int i = 0; i < mostrados.Count; i++) ordem[mostrados[i]] = i;
        // Newest first. Equal times keep their reading order through the ordem map, since
        // List.Sort is not stable.
        mostrados.Sort(delegate(Evento x, Evento y) { int c = y.Quando.CompareTo(x.Quando); return c != 0 ? c : ordem[x].CompareTo(ordem[y]); });

        // Loss and theft show as errors, sales and catches as ok, corrections as warnings, and
        // everything else as info.
        foreach (Evento e in mostrados)
            linhas.Add(new Registo.Linha(e.Quando.ToString("dd/MM HH:mm"), e.Frase(),
                e.Tipo == "perda" || e.Tipo == "roubo" ? Nivel.Erro : e.Tipo == "venda" || e.Tipo == "pesca" ? Nivel.Ok : e.Tipo == "acerto" ? Nivel.Aviso : Nivel.Info));

        // This placeholder row is not in mostrados, so selecting it leaves Actual null. The count
        // still comes from mostrados.
        if (linhas.Count == 0) linhas.Add(new Registo.Linha(string.Empty, "Não há registos com este filtro.", Nivel.Info));
        lista.Juntar(linhas);
        lista.TopIndex = 0;   // começa no mais recente
        lContagem.Text = mostrados.Count == 1 ? "1 registo" : mostrados.Count + " registos";

        // Se se está a mexer num registo concreto (escolhido), volta a escolhê-lo - e mostra os registos em volta.
        int pos = escolher != null ? mostrados.IndexOf(escolher) : -1;
        // If the event no longer passes the filters, pos is -1 and nothing is selected. Otherwise
        // three earlier rows stay in view above it.
        if (pos >= 0) { lista.SelectedIndex = pos; lista.TopIndex = Math.Max(0, pos - 3); }
        // Called even with no selection so the buttons and text match the list.
        Detalhe();
    }

    /// <summary>
    /// Null with no selection or on the placeholder row.
    /// </summary>
    private Evento Actual {
        get { int i = lista.SelectedIndex; return i >= 0 && i < mostrados.Count ? mostrados[i] : null; }
    }

    /// <summary>
    /// Both buttons are enabled only when an event is selected. The text shows the phrase, day and
    /// time, the session if any, and what deleting would undo, as given by op.OQueFaz.
    /// </summary>
    private void Detalhe() {
        Evento e = Actual;
        bData.Enabled = bApagar.Enabled = (e != null);
        if (e == null) { lDetalhe.Text = "Escolhe um registo na lista."; lDetalhe.ForeColor = Tema.Apagado; return; }
        lDetalhe.ForeColor = Tema.Texto;
        string quando = EscolherDia.NomeDia(e.Quando) + " às " + e.Quando.ToString("HH:mm");
        string sessao = e.Sessao.Length > 0 ? "  ·  da sessão de " + SessaoTexto(e) : string.Empty;
        lDetalhe.Text = e.Frase() + "\n" + quando + sessao
                      + "\n\nSe o apagares: " + op.OQueFaz(e);
    }

    /// <summary>
    /// Shows the session's start time when Historico finds it, otherwise the raw session value.
    /// </summary>
    private string SessaoTexto(Evento e) {
        Historico.Linha h = op.H.Achar(e.Sessao);
        return h != null ? h.Inicio.ToString("dd/MM HH:mm") : e.Sessao;
    }

    /// <summary>
    /// A null PodeMexer always allows changes. Otherwise a refusal shows a warning and blocks the
    /// change.
    /// </summary>
    private bool Livre() {
        if (PodeMexer != null && !PodeMexer()) {
            Msg.Aviso(this, "Estás a pescar", "Não dá para corrigir registos enquanto a app está a pescar.",
                      "A sessão que está a correr usa as iscas e as canas que tens: mexer nelas agora estragava as contas do fim.", "Pára a sessão (F10) e volta aqui.");
            return false;
        }
        return true;
    }

    /// <summary>
    /// For a session entry, the picker opens on the session start, since the change moves the whole
    /// session.
    /// </summary>
    private void MudarDia() {
        Evento e = Actual; if (e == null || !Livre()) return;
        string pergunta = e.Sessao.Length > 0
            ? "Quando foi esta sessão? Muda a sessão inteira (e tudo o que apanhaste nela)."
            : "Quando aconteceu «" + e.Frase() + "»?";
        DateTime quando; DateTime atual = e.Sessao.Length > 0 && op.H.Achar(e.Sessao) != null ? op.H.Achar(e.Sessao).Inicio : e.Quando;
        if (!EscolherDia.Pedir(this, "Mudar o dia", pergunta, atual, out quando)) return;
        // The text returned by op.MudarData becomes the confirmation. The list is refilled keeping
        // this event selected.
        string r = op.MudarData(e, quando);
        Mudou = true; Encher(e);
        Msg.Ok(this, "Mudado", r + "\n\nOs Resultados já contam com isto. Se te enganaste, «Anular o último» volta atrás.");
    }

    private void Apagar() {
        Evento e = Actual; if (e == null || !Livre()) return;
        if (!Msg.PerguntarAviso(this, "Apagar este registo?",
            "Apagar «" + e.Frase() + "» (" + EscolherDia.NomeDia(e.Quando).ToLower() + " às " + e.Quando.ToString("HH:mm") + ")?\n\n"
            + op.OQueFaz(e) + "\n\nSe te enganares, «Anular o último» (no O meu peixe) volta a pôr tudo como estava.",
            "Apagar", "Manter")) return;
        // After deleting, the list is refilled with no selection. A non-empty Falta adds a warning
        // with the correction's own sentence.
        Operacoes.Correcao c = op.Apagar(e);
        Mudou = true; Encher(null);
        if (c.Falta.Length > 0) Msg.Aviso(this, "Apagado, mas falta uma coisa", c.Frase, c.Falta, string.Empty);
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
        // Each line holds the timestamp, a fixed label, " dev" when Edicao.Dev is set, and then
        // the text. The oldest entry is dropped once there are more than 30.
        string s = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  7.9.5" + (Edicao.Dev ? " dev" : string.Empty) + "  " + linha;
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
