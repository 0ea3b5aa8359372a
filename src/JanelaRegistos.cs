/*
 * Provides a picker for a past day and hour and a window that lists logged records for redating
 * or deletion. DiaRegisto holds the past day shared by the whole process. JanelaRegistos uses
 * EscolherDia.Pedir, Msg and the Operacoes it is given to change records.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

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
}
