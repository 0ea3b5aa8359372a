using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Drawing.Text;
using System.Globalization;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;


namespace PescaAuto {
public static class Bloqueio {
    public class Lista {
        public DateTime Gerada = DateTime.UtcNow;
        public readonly HashSet<string> Pcs = new HashSet<string>();
        public readonly HashSet<string> Chaves = new HashSet<string>();
        public bool Tem(string fp, string idChave) {
            return (fp != null && Pcs.Contains(fp.ToLowerInvariant()))
                || (idChave != null && Chaves.Contains(idChave));
        }
    }

    public const int DIAS_SEM_NET = 3;

    const string CAB = "pesca-bloqueadas";   // cabeçalho da lista assinada

    /// resumo do bilhete só para identificar a chave na lista (8 bytes em hex),
    /// para não escrever o bilhete à mão; não é licença nem se guarda
    public static string IdChave(string bilhete) {
        if (string.IsNullOrEmpty(bilhete)) return string.Empty;
        var sb = new StringBuilder();
        foreach (char c in bilhete) if (!char.IsWhiteSpace(c)) sb.Append(c);
        using (var h = System.Security.Cryptography.SHA256.Create()) {
            byte[] b = h.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()));
            var s = new StringBuilder();
            for (int i = 0; i < 8; i++) s.Append(b[i].ToString("x2"));
            return s.ToString();
        }
    }

    /// texto da lista de bloqueio: cabeçalho, data e os bocados a bloquear
    public static string Texto(Lista l) {
        var t = new StringBuilder();
        t.Append(CAB).Append('\n');
        t.Append("gerada=").Append(l.Gerada.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)).Append('\n');
        var pcs = new List<string>(l.Pcs); pcs.Sort(StringComparer.Ordinal);
        foreach (var pc in pcs) t.Append("pc=").Append(pc).Append('\n');
        var chs = new List<string>(l.Chaves); chs.Sort(StringComparer.Ordinal);
        foreach (var ch in chs) t.Append("chave=").Append(ch).Append('\n');
        return t.ToString();
    }

    /// lê o texto da lista, que vem assinado como as licenças (token + assinatura);
    /// null se a assinatura não bater certo (feita por outro) ou se não for a lista
    public static Lista Ler(string token) {
        if (string.IsNullOrEmpty(token)) return null;
        string texto;
        if (!Licenca.Verificar(token.Trim(), out texto) || texto == null) return null;
        string[] linhas = texto.Split('\n');
        if (linhas.Length == 0 || linhas[0].Trim() != CAB) return null;
        var l = new Lista();
        foreach (string raw in linhas) {
            string ln = raw.Trim();
            if (ln.StartsWith("pc=")) l.Pcs.Add(ln.Substring(3).Trim().ToLowerInvariant());
            else if (ln.StartsWith("chave=")) l.Chaves.Add(ln.Substring(6).Trim().ToLowerInvariant());
            else if (ln.StartsWith("gerada=")) {
                DateTime d;
                if (DateTime.TryParseExact(ln.Substring(7), "yyyy-MM-ddTHH:mm:ssZ",
                    CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out d)) l.Gerada = d;
            }
        }
        return l;
    }

    /// vai buscar a lista ao endereço; o pedido leva um número que muda sempre (v=...)
    /// para o intermediário não impingir uma lista velha guardada. Devolve o
    /// texto da lista (já verificado) em token; erro não esvazia nada do que já havia
    public static bool Descarregar(string url, int ms, out string token, out string erro) {
        token = null; erro = string.Empty;
        if (string.IsNullOrEmpty(url)) { erro = "sem endereço"; return false; }
        try {
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
            string u = url + (url.IndexOf('?') >= 0 ? "&" : "?") + "v=" + DateTime.UtcNow.Ticks;
            var req = (HttpWebRequest)WebRequest.Create(u);
            req.Timeout = ms; req.ReadWriteTimeout = ms;
            req.UserAgent = "PescaAuto/7.9.5";
            req.AllowAutoRedirect = true;
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (var stream = resp.GetResponseStream())
            using (var sr = new StreamReader(stream, Encoding.UTF8)) {
                string body = sr.ReadToEnd();
                if (body.Length > 2000000) { erro = "a resposta é grande demais"; return false; }
                body = body.Trim();
                if (Bloqueio.Ler(body) == null) { erro = "o que está nesse endereço não é uma lista assinada por ti"; return false; }
                token = body;
                return true;
            }
        } catch (Exception ex) { erro = ex.Message; return false; }
    }
}

/// Activação: a caixa que pede a chave. No estilo da app (fundo, caixas, botões),
/// com o código deste computador à parte para o poder mandar a quem ta vendeu
public class Activar : Form {
    private readonly Licenca lic;
    private TextBox tChave;
    private Label lEstado, lCodigo;
    private BotaoEscuro bOk;

    public Activar(Licenca l) {
        lic = l;
        Text = "Pesca Auto - ativar";
        try { if (Icones.Janela != null) Icon = Icones.Janela; } catch { }
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = MinimizeBox = false;
        BackColor = Tema.Fundo;
        Font = Tema.F(9f);
        AutoScaleMode = AutoScaleMode.None;
        ClientSize = new Size(Uf.E(560), Uf.E(430));
        int mx = Uf.E(24), w = Uf.E(512);

        // título da caixa; o estado da licença debaixo
        var lt = Uf.Rot("Pesca Auto", mx, Uf.E(14), w, Tema.Texto, 17f, FontStyle.Bold);
        lt.Height = Uf.E(36);
        Controls.Add(lt);
        lEstado = Uf.Rot(string.Empty, mx, Uf.E(52), w, Tema.Amarelo, 9.5f, FontStyle.Regular);
        lEstado.Height = Uf.E(40);
        lEstado.TextAlign = ContentAlignment.TopLeft;
        Controls.Add(lEstado);

        // 1. o código deste computador, com botão para copiar
        var g1 = Uf.Grupo("1.  Envia este código a quem te vendeu", 0, 0, w, Uf.E(118));
        g1.Left = mx; g1.Top = Uf.E(96);
        lCodigo = Uf.Rot(Licenca.ImpressaoBonita(), Uf.E(16), Uf.E(38), w - Uf.E(160), Tema.Azul, 14f, FontStyle.Bold);
        lCodigo.Font = Tema.M(14f);
        g1.Controls.Add(lCodigo);
        var bCopiar = Uf.Bot("Copiar", w - Uf.E(136), Uf.E(36), Uf.E(120), Uf.E(30), Tema.Azul);
        bCopiar.Font = Tema.F(9f, FontStyle.Regular);
        bCopiar.Click += delegate {
            try { Clipboard.SetText(Licenca.Impressao()); bCopiar.Text = "Copiado"; }
            catch { bCopiar.Text = "não deu"; }
        };
        g1.Controls.Add(bCopiar);
        g1.Controls.Add(Uf.Rot("É o código deste computador. A chave que receberes só funciona aqui.",
            Uf.E(16), Uf.E(80), w - Uf.E(32), Tema.Apagado, 8.5f, FontStyle.Italic));
        Controls.Add(g1);

        // 2. a chave, numa caixa; ou, em alternativa, o ficheiro ao lado do programa
        var g2 = Uf.Grupo("2.  Cola aqui a chave que receberes", 0, 0, w, Uf.E(146));
        g2.Left = mx; g2.Top = Uf.E(226);
        tChave = new TextBox();
        tChave.Multiline = true;
        tChave.ScrollBars = ScrollBars.Vertical;
        tChave.Left = Uf.E(22); tChave.Top = Uf.E(38);
        tChave.Width = w - Uf.E(44); tChave.Height = Uf.E(60);
        tChave.BackColor = Tema.Campo;
        tChave.ForeColor = Tema.Texto;
        tChave.BorderStyle = BorderStyle.None;
        tChave.Font = Tema.M(8.5f);
        g2.Controls.Add(tChave);
        g2.Controls.Add(Uf.Rot("Ou põe o ficheiro licenca.key ao lado do programa e volta a abrir.",
            Uf.E(16), Uf.E(108), w - Uf.E(32), Tema.Apagado, 8.5f, FontStyle.Italic));
        Controls.Add(g2);

        // ações: ativar (verde, principal), sair, e verificar na internet se há rede
        bOk = Uf.Bot("Ativar", mx, Uf.E(386), Uf.E(180), Uf.E(34), Tema.Verde);
        bOk.Cheio = true;
        bOk.Click += delegate { Tentar(); };
        var bSair = Uf.Bot("Sair", mx + Uf.E(192), Uf.E(386), Uf.E(140), Uf.E(34), Tema.Fraco);
        bSair.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
        Controls.Add(bOk);
        Controls.Add(bSair);
        AcceptButton = bOk;
        CancelButton = bSair;

        // botão "Verificar outra vez": liga à internet e confere a chave (e se foi
        // desativada); aparece se a app quer confirmar online
        if (lic.VerificaOnline && !lic.Activa) {
            var bNet = Uf.Bot("Verificar outra vez", mx + Uf.E(344), Uf.E(386), Uf.E(168), Uf.E(34), Tema.Azul);
            Uf.Dicas.SetToolTip(bNet, "Liga-te à internet e carrega aqui: a app confirma a chave outra vez");
            bNet.Click += delegate {
                bNet.Text = "A verificar..."; bNet.Refresh();
                bool ok = lic.ConfirmarAgora(10000);
                bNet.Text = "Verificar outra vez";
                Mostrar();
                if (lic.Activa) { DialogResult = DialogResult.OK; Close(); }
                else if (!ok) Msg.Aviso(this, "Sem ligação", "Não consegui confirmar a chave.",
                    "A app não chegou à internet (ou o endereço da lista não respondeu).",
                    "Confirma que o PC tem internet e tenta outra vez daqui a um bocado.");
                else if (lic.Desativada) Msg.Aviso(this, "Chave desativada", "Esta chave continua desativada.",
                    "Quem ta vendeu desativou-a.", "Fala com ele: ele pode reativá-la ou dar-te uma chave nova.");
            };
            Controls.Add(bNet);
        }
        Mostrar();
    }

    private void Mostrar() {
        if (lic.Activa) { lEstado.Text = lic.Resumo(); lEstado.ForeColor = Tema.Verde; }
        else { lEstado.Text = lic.Motivo.Length > 0 ? lic.Motivo : "Por ativar"; lEstado.ForeColor = Tema.Amarelo; }
    }

    private void Tentar() {
        string m;
        if (lic.Activar(tChave.Text, out m)) {
            Mostrar();
            Msg.Show(this, "Ativado. Boa pesca!\n\n" + lic.Resumo(), "Pesca Auto", MessageBoxButtons.OK, MessageBoxIcon.Information);
            if (lic.GravouMal) Msg.Show(this, "A chave está ativa, mas não consegui guardá-la nesta pasta.\n\nPõe a pasta da Pesca Auto noutro sítio (por exemplo em Documentos ou no Ambiente de trabalho) e ativa lá, senão da próxima vez volta a pedir a chave.", "Pesca Auto", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            DialogResult = DialogResult.OK; Close();
        } else {
            Mostrar();
            Msg.Aviso(this, "A chave não foi aceite", m, string.Empty,
                "Confirma que copiaste a chave inteira (sem espaços a mais). Se não resolver, envia ao vendedor o código deste computador (aparece nesta janela).");
        }
    }

    /// devolve true se chegou a ficar ativa
    public static bool Pedir(Licenca lic, IWin32Window dono) {
        float a = Tema.Esc;
        if (dono == null) Tema.Esc = Tema.MedirDpi();
        try {
            using (var f = new Activar(lic)) {
                if (dono != null) f.StartPosition = FormStartPosition.CenterParent;
                f.ShowDialog(dono);
                return lic.Activa;
            }
        } finally { Tema.Esc = a; }
    }
}

/// Janela de espera pouco intrusiva: uma faixa sem moldura no topo do ecrã, que não rouba
/// o teclado ao jogo e espera que a tecla pedida seja premida
public class EsperaTecla : Form {
    [DllImport("user32.dll")] static extern short GetAsyncKeyState(int vKey);
    const int WS_EX_NOACTIVATE = 0x08000000, WS_EX_TOPMOST = 0x00000008, VK_ESC = 0x1B;

    public bool Pronto, Cancelado;
    private readonly Label texto;

    public EsperaTecla(string nome) {
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        TopMost = true;
        ShowInTaskbar = false;
        BackColor = Tema.Caixa;
        ClientSize = new Size(Uf.E(520), Uf.E(76));
        DoubleBuffered = true;
        var w = Screen.PrimaryScreen.WorkingArea;
        Location = new Point(w.Left + (w.Width - ClientSize.Width) / 2, w.Top + Uf.E(40));
        texto = Uf.Rot("Poe o jogo a frente e carrega em " + nome, 0, Uf.E(14), ClientSize.Width,
                       Tema.Texto, 13f, FontStyle.Bold);
        texto.TextAlign = ContentAlignment.MiddleCenter;
        Controls.Add(texto);
        var dica = Uf.Rot("a fotografia sai nesse instante  ·  ESC para desistir", 0, Uf.E(46),
                          ClientSize.Width, Tema.Apagado, 9f, FontStyle.Regular);
        dica.TextAlign = ContentAlignment.MiddleCenter;
        Controls.Add(dica);
    }

    protected override bool ShowWithoutActivation { get { return true; } }

    // o clique não pode dar foco à janela, senão o atalho do jogo deixava de chegar por baixo
    protected override CreateParams CreateParams {
        get {
            CreateParams cp = base.CreateParams;
            cp.ExStyle |= WS_EX_NOACTIVATE | WS_EX_TOPMOST;
            return cp;
        }
    }

    protected override void OnSizeChanged(EventArgs e) {
        base.OnSizeChanged(e);
        using (var path = Tema.Redondo(new Rectangle(0, 0, Width, Height), Uf.E(18)))
            Region = new Region(path);   // janela de cantos redondos
    }

    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        var r = new Rectangle(1, 1, Width - 3, Height - 3);
        using (var path = Tema.Redondo(r, Uf.E(17)))
        using (var pincel = Tema.NacarPincel(r))
        using (var lapis = new Pen(pincel, 2f))
            e.Graphics.DrawPath(lapis, path);   // contorno de nácar, igual ao da app
    }

    /// fica à espera de a tecla ser premida apanhando-a a frio (GetAsyncKeyState); ESC cancela;
    /// ao carregar, fecha a janelinha e faz uma pausa curta ANTES de devolver o controlo
    public static bool Esperar(int vk, string nome) {
        GetAsyncKeyState(vk);          // ignora o que já estava premido antes de pedir
        GetAsyncKeyState(VK_ESC);
        using (var cx = new EsperaTecla(nome)) {
            cx.Show();
            Application.DoEvents();
            DateTime limite = DateTime.UtcNow.AddMinutes(3);
            while (!cx.Pronto && !cx.Cancelado && DateTime.UtcNow < limite) {
                Application.DoEvents();
                Thread.Sleep(12);
                if ((GetAsyncKeyState(vk) & 0x8000) != 0) cx.Pronto = true;
                else if ((GetAsyncKeyState(VK_ESC) & 0x8000) != 0) cx.Cancelado = true;
            }
            cx.Hide();
            Application.DoEvents();
            Thread.Sleep(60);          // dá tempo à janela de sair do ecrã antes de o chamador atuar
            Application.DoEvents();
            return cx.Pronto;
        }
    }
}

/// Contagem decrescente numa faixa no topo do monitor principal; fecha-se sozinha ao chegar a zero
public class Contagem : Form {
    int resta;
    System.Windows.Forms.Timer t;
    public Contagem(int segundos) {
        resta = Math.Max(1, segundos);
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        TopMost = true;
        ShowInTaskbar = false;
        BackColor = Tema.Fundo;
        ClientSize = new Size(360, 96);
        var w = Screen.PrimaryScreen.WorkingArea;
        Location = new Point(w.Left + (w.Width - 360) / 2, w.Top + 60);
        DoubleBuffered = true;
        t = new System.Windows.Forms.Timer();
        t.Interval = 1000;
        t.Tick += delegate { resta--; if (resta <= 0) { t.Stop(); Close(); } else Invalidate(); };
        t.Start();
    }
    protected override void OnPaint(PaintEventArgs e) {
        var g = e.Graphics;
        using (var fundo = new SolidBrush(Tema.Caixa)) g.FillRectangle(fundo, ClientRectangle);
        using (var lapis = new Pen(Tema.Azul, 2f)) g.DrawRectangle(lapis, 1, 1, Width - 3, Height - 3);
        TextRenderer.DrawText(g, "Poe o jogo a frente", Tema.F(10f), new Rectangle(0, 14, Width, 24),
                              Tema.Fraco, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        TextRenderer.DrawText(g, "a fotografar em " + resta, Tema.F(17f, FontStyle.Bold), new Rectangle(0, 40, Width, 40),
                              Tema.Texto, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }
    protected override void Dispose(bool d) { if (d && t != null) { t.Stop(); t.Dispose(); t = null; } base.Dispose(d); }
}

/// Painel que não salta ao pôr um caixa a foco: é isso que faz o .NET ao focar um campo,
/// pondo-o à vista; com rolar à vista desligado, ficar parado é ficar parado
public class VistaSemSalto : Panel {
    public VistaSemSalto() { }
    protected override Point ScrollToControl(Control activeControl) { return AutoScrollPosition; }
}

public class Tela : Control {
    public Bitmap Imagem;
    public Rectangle Caixa = Rectangle.Empty;
    public Rectangle Caixa2 = Rectangle.Empty;
    public Point PontoAzul = Point.Empty, PontoCinza = Point.Empty;
    public bool TemAzul, TemCinza;
    public double Zoom = 1.0;      // pixéis de ecrã por pixel de imagem
    public int Modo;               // 0 desenhar encaixe, 1 clicar no azul, 2 no cinza
    public event Action AoMudarCaixa;
    public event Action<Point> AoClicar;
    public event Action<Point> AoMover;       // posição do rato (coordenadas da imagem)
    public event Action<int, Point> AoRoda;   // +1/-1 e ponto no ecrã

    public Tela() {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
               | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Tema.Fundo;
        Cursor = Cursors.Cross;
    }

    Point inicio, fim;
    bool arrastando;

    public Point ParaImagem(Point p) {
        return new Point((int)Math.Floor(p.X / Zoom), (int)Math.Floor(p.Y / Zoom));
    }
    Rectangle ParaEcra(Rectangle r) {
        return new Rectangle((int)Math.Round(r.X * Zoom), (int)Math.Round(r.Y * Zoom),
                             (int)Math.Max(1, Math.Round(r.Width * Zoom)),
                             (int)Math.Max(1, Math.Round(r.Height * Zoom)));
    }

    protected override void OnMouseDown(MouseEventArgs e) {
        Focus();
        if (e.Button != MouseButtons.Left) return;
        if (Modo == 0) { inicio = fim = ParaImagem(e.Location); arrastando = true; Invalidate(); }
        else if (AoClicar != null) AoClicar(ParaImagem(e.Location));
    }
    protected override void OnMouseMove(MouseEventArgs e) {
        Point pi = ParaImagem(e.Location);
        if (arrastando) { fim = pi; Invalidate(); }
        if (AoMover != null) AoMover(pi);
    }
    protected override void OnMouseUp(MouseEventArgs e) {
        if (!arrastando) return;
        arrastando = false;
        fim = ParaImagem(e.Location);
        var r = Rectangle.FromLTRB(Math.Min(inicio.X, fim.X), Math.Min(inicio.Y, fim.Y),
                                   Math.Max(inicio.X, fim.X) + 1, Math.Max(inicio.Y, fim.Y) + 1);
        if (Imagem != null) r.Intersect(new Rectangle(0, 0, Imagem.Width, Imagem.Height));
        if (r.Width < 2 || r.Height < 2) { Invalidate(); return; }
        Caixa = r;
        Invalidate();
        if (AoMudarCaixa != null) AoMudarCaixa();
    }
    protected override void OnMouseWheel(MouseEventArgs e) {
        if (AoRoda != null) AoRoda(e.Delta > 0 ? 1 : -1, e.Location);
        var hme = e as HandledMouseEventArgs;
        if (hme != null) hme.Handled = true;
    }
    protected override bool IsInputKey(Keys k) { return true; }

    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        if (Imagem == null) return;
        // a imagem à escala de ecrã, cada pixel repetido com nitidez
        Rectangle dest = e.ClipRectangle;
        var origem = new RectangleF((float)(dest.X / Zoom), (float)(dest.Y / Zoom),
                                    (float)(dest.Width / Zoom), (float)(dest.Height / Zoom));
        g.InterpolationMode = Zoom >= 1 ? InterpolationMode.NearestNeighbor : InterpolationMode.HighQualityBicubic;
        g.PixelOffsetMode = PixelOffsetMode.Half;
        g.DrawImage(Imagem, new RectangleF(dest.X, dest.Y, dest.Width, dest.Height), origem, GraphicsUnit.Pixel);
        g.InterpolationMode = InterpolationMode.Default;

        Rectangle arr = arrastando ? Rectangle.FromLTRB(Math.Min(inicio.X, fim.X), Math.Min(inicio.Y, fim.Y),
                                                        Math.Max(inicio.X, fim.X) + 1, Math.Max(inicio.Y, fim.Y) + 1)
                                   : Caixa;
        if (arr.Width > 0 && arr.Height > 0) {
            Rectangle r = ParaEcra(arr);
            using (var pincel = new SolidBrush(Color.FromArgb(40, Tema.Verde))) g.FillRectangle(pincel, r);
            using (var lapis = new Pen(Tema.Verde, 2f)) g.DrawRectangle(lapis, r.X, r.Y, r.Width - 1, r.Height - 1);
        }
        Rectangle c2 = Caixa2;
        if (c2.Width > 0 && c2.Height > 0) {
            Rectangle r = ParaEcra(c2);
            using (var pincel = new SolidBrush(Color.FromArgb(40, Tema.Azul))) g.FillRectangle(pincel, r);
            using (var lapis = new Pen(Tema.Azul, 2f)) g.DrawRectangle(lapis, r.X, r.Y, r.Width - 1, r.Height - 1);
        }

        // marcas dos pontos, suavizadas (o fundo tem de ficar pixélico, a marca não)
        g.SmoothingMode = SmoothingMode.AntiAlias;
        if (TemAzul) Marca(g, PontoAzul, Tema.Azul);
        if (TemCinza) Marca(g, PontoCinza, Tema.Verde);
    }
    void Marca(Graphics g, Point img, Color cor) {
        // o centro do pixel é i+0,5
        float x = (float)((img.X + 0.5) * Zoom), y = (float)((img.Y + 0.5) * Zoom);
        float s = 9f;
        using (var pincel = new SolidBrush(cor)) g.FillEllipse(pincel, x - s, y - s, s * 2, s * 2);
        using (var lapis = new Pen(Color.White, 2f)) g.DrawEllipse(lapis, x - s, y - s, s * 2, s * 2);
    }
}

}
