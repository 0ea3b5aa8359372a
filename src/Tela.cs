/*
 * The screen-photo helpers Calibrar uses: EsperaTecla (a strip that waits for a key without taking
 * the keyboard from the game), Contagem (a countdown strip), VistaSemSalto (a panel that does not
 * jump to the focused control) and Tela (the frozen photo, where the box is dragged and the
 * samples are clicked).
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace PescaAuto {
/// Janela de espera pouco intrusiva: uma faixa sem moldura no topo do ecrã, que não rouba
/// o teclado ao jogo e espera que a tecla pedida seja premida
public class EsperaTecla : Form {
    [DllImport("user32.dll")] static extern short GetAsyncKeyState(int vKey);
    const int WS_EX_NOACTIVATE = 0x08000000, WS_EX_TOPMOST = 0x00000008, VK_ESCAPE = 0x1B;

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
        GetAsyncKeyState(VK_ESCAPE);
        using (var cx = new EsperaTecla(nome)) {
            cx.Show();
            Application.DoEvents();
            DateTime limite = DateTime.UtcNow.AddMinutes(3);
            while (!cx.Pronto && !cx.Cancelado && DateTime.UtcNow < limite) {
                Application.DoEvents();
                Thread.Sleep(12);
                if ((GetAsyncKeyState(vk) & 0x8000) != 0) cx.Pronto = true;
                else if ((GetAsyncKeyState(VK_ESCAPE) & 0x8000) != 0) cx.Cancelado = true;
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
