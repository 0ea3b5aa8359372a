using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Drawing.Text;
using System.Globalization;
using System.Net;
using System.Text;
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

}
