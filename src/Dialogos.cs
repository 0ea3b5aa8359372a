/*
 * Modal Windows Forms dialogs collect a number, a purchase or sale, or the game's hunger and
 * thirst readings. Each dialog has a static helper that builds the form, shows it over an owner
 * window, copies its public result fields into out parameters and disposes it. Compra can add an
 * item combo whose selection sets the unit price and can cap the quantity, and it recomputes its
 * total whenever quantity or price changes. Teclas builds named key-code lists for combos and maps
 * a code back to its name. Fome predicts from static drop rates that Usar must load from a Config
 * before custom values apply.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PescaAuto
{
    /// <summary>Janelinha de pergunta com um número, escura, no tipo de letra da app e no tamanho do monitor.</summary>
    public class Pergunta : Form
    {
        NumericUpDown n;
        /// <summary>
        /// Set only by the OK button, so it stays 0 when the dialog is cancelled or closed.
        /// </summary>
        public int Valor;

        public Pergunta(string titulo, string texto, int val, int min, int max)
        {
            Text = titulo;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = MinimizeBox = false;
            BackColor = Tema.Painel;
            Font = Tema.F(9f);
            AutoScaleMode = AutoScaleMode.None;
            Moldura.Ligar(this);
            ClientSize = new Size(Uf.E(380), Uf.E(140));
            Controls.Add(Uf.Rot(texto, Uf.E(16), Uf.E(16), Uf.E(348), Tema.Texto, 9.5f, FontStyle.Regular));
            // The starting value is clamped into min..max first, so val 500 with max 100 starts
            // the box at 100.
            n = Uf.Num(Uf.E(16), Uf.E(52), Uf.E(140), min, max, Math.Max(min, Math.Min(max, val)), 0, null);
            Controls.Add(n);
            var d = Uf.Bot("OK", Uf.E(180), Uf.E(94), Uf.E(88), Uf.E(30), Tema.Verde);
            d.Click += (a, b) => { Valor = (int)n.Value; DialogResult = DialogResult.OK; Close(); };
            var c = Uf.Bot("Cancelar", Uf.E(276), Uf.E(94), Uf.E(88), Uf.E(30), Tema.Fraco);
            c.Click += (a, b) => { DialogResult = DialogResult.Cancel; Close(); };
            Controls.AddRange(new Control[] { d, c });
            // These let Enter act as OK and Escape as Cancel.
            AcceptButton = d; CancelButton = c;
        }

        /// <summary>
        /// The out value is read even on cancel, so callers must check the returned bool before
        /// trusting saida.
        /// </summary>
        public static bool Pedir(IWin32Window dono, string titulo, string texto, int val, int min, int max, out int saida)
        {
            using (var p = new Pergunta(titulo, texto, val, min, max))
            {
                bool ok = p.ShowDialog(dono) == DialogResult.OK;
                saida = p.Valor; return ok;
            }
        }
    }

    public class Compra : Form
    {
        NumericUpDown nq, np;
        ComboBox cb;
        Label lTot, lPr, lUma;
        BotaoEscuro ok;
        /// <summary>
        /// Chooses the wording and colours throughout: green "Vendi" with money coming in, or
        /// "Comprei" with money going out.
        /// </summary>
        readonly bool venda;
        /// <summary>
        /// Qtd, Preco and Item are filled only by the OK button; after a cancel they keep 0, 0 and
        /// the empty string.
        /// </summary>
        public int Qtd;
        public int Preco;

        public Compra(string titulo, string texto, int qtd, int preco)
            : this(titulo, texto, qtd, preco, null, 0, null, false) { }

        public string Item = string.Empty;

        public Compra(string titulo, string texto, int qtd, int preco,
            string[] itens, int sel, Func<string, int> precoDe, bool venda)
        {
            this.venda = venda;
            Text = titulo;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = MinimizeBox = false;
            BackColor = Tema.Painel;
            Font = Tema.F(9f);
            AutoScaleMode = AutoScaleMode.None;
            Moldura.Ligar(this);
            try { if (Icones.Janela != null) Icon = Icones.Janela; } catch { }
            // When an item list is given, every row below the text moves down 34 units to make
            // room for the combo row.
            int off = itens != null ? 34 : 0;
            ClientSize = new Size(Uf.E(400), Uf.E(206 + off));

            Controls.Add(Uf.Rot(texto, Uf.E(16), Uf.E(14), Uf.E(368), Tema.Texto, 9.5f, FontStyle.Regular));
            if (itens != null)
            {
                Controls.Add(Uf.Rot("O quê", Uf.E(16), Uf.E(54), Uf.E(120)));
                cb = Uf.Combo(Uf.E(140), Uf.E(50), Uf.E(200), null);
                foreach (string it in itens) cb.Items.Add(it);
                // sel is clamped into the list bounds, so an out-of-range index selects the first
                // or last item instead of failing.
                if (cb.Items.Count > 0) cb.SelectedIndex = Math.Max(0, Math.Min(sel, cb.Items.Count - 1));
                Controls.Add(cb);
            }

            Controls.Add(Uf.Rot("Quantos", Uf.E(16), Uf.E(54 + off), Uf.E(120)));
            // Quantity is at least 1. Maximo or LimitarPor may lower the upper bound later.
            nq = Uf.Num(Uf.E(140), Uf.E(50 + off), Uf.E(120), 1, 999999, Math.Max(1, qtd), 0, null);
            Controls.Add(nq);

            lPr = Uf.Rot("Preço de cada", Uf.E(16), Uf.E(88 + off), Uf.E(120));
            Controls.Add(lPr);
            np = Uf.Num(Uf.E(140), Uf.E(84 + off), Uf.E(120), 0, 100000000, Math.Max(0, preco), 0,
                "O preço de UMA unidade. A app multiplica pela quantidade.");
            Controls.Add(np);
            lUma = Uf.Rot("de uma só, não o total", Uf.E(270), Uf.E(88 + off), Uf.E(114), Tema.Apagado, 8.5f, FontStyle.Regular);
            Controls.Add(lUma);

            // Automatic pricing needs both the combo and a price lookup, so the two-string
            // constructor never gets it.
            if (cb != null && precoDe != null)
            {
                EventHandler poePreco = (a, b) =>
                {
                    if (cb.SelectedItem == null) return;
                    int p = precoDe(cb.SelectedItem.ToString());
                    // The looked-up price is clamped into 0..np.Maximum so that setting Value
                    // cannot go out of range.
                    np.Value = Math.Min(np.Maximum, Math.Max(0, p));
                };
                cb.SelectedIndexChanged += poePreco;
                // Called once by hand so the price matches the item selected at start, before any
                // change event fires.
                poePreco(null, EventArgs.Empty);
            }

            lTot = Uf.Rot(string.Empty, Uf.E(16), Uf.E(120 + off), Uf.E(368), venda ? Tema.Verde : Tema.Amarelo, 11f, FontStyle.Bold);
            lTot.TextAlign = ContentAlignment.MiddleRight;
            Controls.Add(lTot);
            nq.ValueChanged += (a, b) => Somar();
            np.ValueChanged += (a, b) => Somar();
            // Called once so the total label is filled before any value changes.
            Somar();

            ok = Uf.Bot(venda ? "Vendi" : "Comprei", Uf.E(196), Uf.E(158 + off), Uf.E(92), Uf.E(30), venda ? Tema.Verde : Tema.Azul);
            ok.Cheio = true;
            ok.Click += (a, b) => { Qtd = (int)nq.Value; Preco = (int)np.Value; Item = cb != null && cb.SelectedItem != null ? cb.SelectedItem.ToString() : string.Empty; DialogResult = DialogResult.OK; Close(); };
            var c = Uf.Bot("Cancelar", Uf.E(296), Uf.E(158 + off), Uf.E(88), Uf.E(30), Tema.Fraco);
            c.Click += (a, b) => { DialogResult = DialogResult.Cancel; Close(); };
            Controls.AddRange(new Control[] { ok, c });
            AcceptButton = ok; CancelButton = c;
        }

        // Deixa de se pedir o preço, para o que não é compra: fica só o quê e quanto.
        public void SemPreco(string botao)
        {
            // Only the price row and total are hidden. np keeps its value, so Preco still comes
            // back when OK is pressed.
            lPr.Visible = lUma.Visible = np.Visible = lTot.Visible = false;
            ok.Text = botao;
        }

        public static bool Quantos(IWin32Window dono, string titulo, string texto, string[] itens, string botao, out string item, out int q)
        {
            // Built without a price lookup and with a starting price of 0, so q and item are the
            // only meaningful results.
            using (var d = new Compra(titulo, texto, 1, 0, itens, 0, null, false))
            {
                d.SemPreco(botao);
                bool ok = d.ShowDialog(dono) == DialogResult.OK;
                item = d.Item; q = d.Qtd; return ok;
            }
        }

        // Não se põe mais do que houver.
        public void Maximo(int m)
        {
            // A zero or negative m leaves the 999999 limit untouched. A current quantity above the
            // new limit is pulled down to it.
            if (m > 0) { nq.Maximum = m; if (nq.Value > m) nq.Value = m; }
        }

        // Quando há um seleccionador por trás, o máximo muda com o que se escolhe.
        public void LimitarPor(Func<string, int> maxDe)
        {
            // With no combo, the limit is applied once for an empty item name and never changes
            // afterwards.
            if (maxDe == null) return;
            EventHandler ponha = (a, b) =>
            {
                string item = cb != null && cb.SelectedItem != null ? cb.SelectedItem.ToString() : string.Empty;
                int m = maxDe(item);
                // The limit never drops below 1, since 1 is the box's minimum. A lookup of 0 still
                // allows one unit.
                nq.Maximum = Math.Max(1, m);
                // Every new selection resets the quantity to the full allowed amount, replacing
                // what the user typed.
                nq.Value = Math.Max(1, m);
            };
            if (cb != null) cb.SelectedIndexChanged += ponha;
            ponha(null, EventArgs.Empty);
        }

        void Somar()
        {
            // Multiplies in long because the two boxes allow up to 999999 × 100000000, which
            // overflows int.
            long t = (long)nq.Value * (long)np.Value;
            // The invariant format groups thousands with commas, and these are swapped for dots,
            // so 1234567 shows as 1.234.567.
            string ts = t.ToString("#,##0", System.Globalization.CultureInfo.InvariantCulture).Replace(",", ".");
            string ps = ((long)np.Value).ToString("#,##0", System.Globalization.CultureInfo.InvariantCulture).Replace(",", ".");
            // For 3 units at 1500 the label reads "3 × 1.500 = 4.500" plus the in-pocket or
            // out-of-pocket note.
            lTot.Text = nq.Value + " × " + ps + " = " + ts + (venda ? "   (entra no bolso)" : "   (sai do bolso)");
        }

        public static bool Pedir(IWin32Window dono, string titulo, string texto, int qtd, int preco, out int q, out int pr)
        {
            using (var d = new Compra(titulo, texto, qtd, preco))
            {
                bool ok = d.ShowDialog(dono) == DialogResult.OK;
                q = d.Qtd; pr = d.Preco; return ok;
            }
        }

        public static bool Escolher(IWin32Window dono, string titulo, string texto, string[] itens,
            int sel, Func<string, int> precoDe, int qtd, bool venda, int maximo,
            out string item, out int q, out int pr)
        {
            // The starting price is looked up for the same clamped index the combo will select.
            // With no items or no lookup it is 0.
            int p = itens != null && itens.Length > 0 && precoDe != null
                ? precoDe(itens[Math.Max(0, Math.Min(sel, itens.Length - 1))]) : 0;
            using (var d = new Compra(titulo, texto, qtd, p, itens, sel, precoDe, venda))
            {
                // Applied after construction, so a maximum of 0 or less means no extra cap.
                d.Maximo(maximo);
                bool ok = d.ShowDialog(dono) == DialogResult.OK;
                item = d.Item; q = d.Qtd; pr = d.Preco; return ok;
            }
        }
    }

    /// <summary>As teclas que a app pode carregar: F1 a F12 e mais uns quantos, os dígitos e as letras.</summary>
    public static class Teclas
    {
        /// <summary>
        /// A key as shown in a combo: ToString returns Nome, so the combo lists names while Vk
        /// holds the code sent for that key.
        /// </summary>
        public class Item
        {
            public string Nome; public int Vk;
            public Item(string n, int v) { Nome = n; Vk = v; }
            public override string ToString() { return Nome; }
        }

        public static System.Collections.Generic.List<Item> Funcoes()
        {
            var l = new System.Collections.Generic.List<Item>();
            // The function keys use consecutive codes, so F1 gets 0x70 and F12 gets 0x7B.
            for (int i = 1; i <= 12; i++) l.Add(new Item("F" + i, 0x70 + i - 1));
            l.Add(new Item("PAUSE", 0x13)); l.Add(new Item("SCROLL LOCK", 0x91)); l.Add(new Item("INSERT", 0x2D));
            l.Add(new Item("HOME", 0x24)); l.Add(new Item("END", 0x23));
            l.Add(new Item("PAGE UP", 0x21)); l.Add(new Item("PAGE DOWN", 0x22));
            return l;
        }

        public static System.Collections.Generic.List<Item> Digitos()
        {
            var l = new System.Collections.Generic.List<Item>();
            // Digit i gets code 0x30 + i, so "5" becomes 0x35.
            for (int i = 0; i <= 9; i++) l.Add(new Item(i.ToString(), 0x30 + i));
            return l;
        }

        public static System.Collections.Generic.List<Item> Letras()
        {
            var l = new System.Collections.Generic.List<Item>();
            // Each letter's code is its own character value, so 'A' is 65.
            for (char c = 'A'; c <= 'Z'; c++) l.Add(new Item(c.ToString(), c));
            return l;
        }

        /// <summary>
        /// The combo is refilled, not appended to. If no item has the given vk, the first item is
        /// selected.
        /// </summary>
        public static void Encher(ComboBox cb, System.Collections.Generic.List<Item> itens, int vk)
        {
            cb.Items.Clear();
            int pos = 0;
            for (int i = 0; i < itens.Count; i++)
            {
                cb.Items.Add(itens[i]);
                if (itens[i].Vk == vk) pos = i;
            }
            if (cb.Items.Count > 0) cb.SelectedIndex = pos;
        }

        /// <summary>
        /// Returns the fallback when there is no combo, no selection, or a selected entry that is
        /// not a Teclas.Item.
        /// </summary>
        public static int Vk(ComboBox cb, int fallback)
        {
            if (cb == null) return fallback;
            var it = cb.SelectedItem as Item;
            return it != null ? it.Vk : fallback;
        }

        // O nome que fica guardado num perfil, para não o ter de conhecer de cor.
        public static string Nome(int vk)
        {
            // The lists are rebuilt on every call and searched in order: function keys, then
            // digits, then letters.
            foreach (var l in new[] { Funcoes(), Digitos(), Letras() })
                foreach (var it in l)
                    if (it.Vk == vk) return it.Nome;
            // Codes outside the lists come back as hexadecimal text of at least two digits, so 27
            // gives "0x1B".
            return "0x" + vk.ToString("X2");
        }
    }

    /// <summary>Quanto é que o personagem perde de fome e de sede de cada vez que o número do
    /// cronómetro muda, e em quanto tempo chega a um patamar.
    ///
    /// Por defeito, de 5 em 5 minutos a fome alterna descidas de 6 e 7 e a sede desce 2.</summary>
    public static class Fome
    {
        /// <summary>
        /// These rates are public and mutable. Usar overwrites them from configuration, and every
        /// prediction below reads them.
        /// </summary>
        public static int QUEDA_PAR = 6;   // de um minuto par para o ímpar seguinte
        public static int QUEDA_IMPAR = 7;
        public static int QUEDA_SEDE = 2;
        /// <summary>
        /// Minutes between two changes of the game's number. It is a double so the minute totals
        /// below can carry fractions.
        /// </summary>
        public static double MIN_TIQUE = 5;

        public static void Usar(Config c)
        {
            // Negative drops are raised to 0, and the tick length is kept at least 1 minute.
            QUEDA_PAR = Math.Max(0, c.FomeQueda1);
            QUEDA_IMPAR = Math.Max(0, c.FomeQueda2);
            QUEDA_SEDE = Math.Max(0, c.SedeQueda);
            MIN_TIQUE = Math.Max(1, c.MinutosTique);
        }

        // Quantos minutos faltam, a partir do momento em que o número começa a contar, para o
        // valor atingir o limiar. "ate1" é quantos minutos falta até ao próximo salto (entre 0 e
        // MIN_TIQUE), e "fase" diz se o minuto que está a correr é par ou ímpar (par beneficia da
        // queda de 6) para a fome ir alternando certo.
        public static double MinutosAte(double valor, int limiar, bool eFome, int fase, double ate1)
        {
            // A value already at or below the threshold needs no time.
            if (valor <= limiar) return 0;
            // The first drop comes after ate1 minutes, with a negative ate1 counted as 0, and each
            // later drop comes MIN_TIQUE minutes after the one before.
            double total = ate1 < 0 ? 0 : ate1;
            for (int i = 0; i < 400; i++)
            {
                // For hunger, the drop alternates with the parity of fase + i, starting on
                // QUEDA_PAR when fase is even. For example, 50 down to 30 with fase 0 and ate1 2
                // goes 44, 37, 31, 24, giving 2 + 5 + 5 + 5 = 17 minutes.
                valor -= eFome ? (((fase + i) % 2 == 0) ? QUEDA_PAR : QUEDA_IMPAR) : QUEDA_SEDE;
                if (valor <= limiar) return total;
                total += MIN_TIQUE;
            }
            // After 400 drops without reaching the threshold the result is -1, which callers treat
            // as unknown or very long.
            return -1;
        }

        // Os minutos até ao limiar contando com o que se ganha ao comer ou beber "quantas" vezes
        // "ganho" pontos de cada vez.
        public static double MinutosComComida(double valor, int limiar, bool eFome, int fase, double ate1,
            int quantas, int ganho)
        {
            double semComer = MinutosAte(valor, limiar, eFome, fase, ate1);
            if (semComer < 0) return -1;
            // Food is handled with an average loss per minute, not with exact ticks. With the
            // defaults, hunger loses (6+7)/2/5 = 1.3 per minute and thirst loses 2/5 = 0.4.
            double perdaPorMin = eFome ? (QUEDA_PAR + QUEDA_IMPAR) / 2.0 / MIN_TIQUE : QUEDA_SEDE / MIN_TIQUE;
            if (perdaPorMin <= 0) return -1;
            // Each gained point adds time at that rate. Eating twice for 13 points with the
            // default hunger rates adds 26 / 1.3 = 20 minutes.
            return semComer + (Math.Max(0, quantas) * Math.Max(0, ganho)) / perdaPorMin;
        }

        // O valor que ficará daqui a "minutos", sem nunca descer abaixo de 0.
        public static double Daqui(double valor, bool eFome, int fase, double ate1, double minutos)
        {
            double total = ate1 < 0 ? 0 : ate1;
            // A drop counts only if its time is at or before the given minutes. From 50 with fase
            // 0, ate1 2 and 10 minutes, drops at 2 and 7 minutes leave 37.
            for (int i = 0; total <= minutos && i < 400; i++)
            {
                valor -= eFome ? (((fase + i) % 2 == 0) ? QUEDA_PAR : QUEDA_IMPAR) : QUEDA_SEDE;
                total += MIN_TIQUE;
            }
            return valor < 0 ? 0 : valor;
        }

        public static string Tempo(double min)
        {
            // A negative input, such as the -1 from MinutosAte, is shown as a long wait rather
            // than a number.
            if (min < 0) return "muito tempo";
            if (min < 1) return "agora";
            int t = (int)Math.Round(min);
            if (t < 60) return t + " min";
            // Rounded minutes from 60 up become hours plus two-digit minutes, so 125.4 becomes
            // "2h05".
            return (t / 60) + "h" + (t % 60).ToString("00");
        }

        public static string Linha(double valor, int limiar, bool eFome, int fase, double ate1)
        {
            double m = MinutosAte(valor, limiar, eFome, fase, ate1);
            // When MinutosAte gives 0 the value is already at or below the threshold, and its -1
            // (never reached) shows as a long wait with no clock time. Otherwise the line shows the
            // wait and the clock time it is reached, taken from the local time now.
            return m == 0
                ? string.Format("{0:0}%   ja esta abaixo dos {1}%", valor, limiar)
                : m < 0 ? string.Format("{0:0}%   chega aos {1}% daqui a {2}", valor, limiar, Tempo(m))
                : string.Format("{0:0}%   chega aos {1}% daqui a {2}   ({3})", valor, limiar, Tempo(m), DateTime.Now.AddMinutes(m).ToString("HH:mm"));
        }
    }

    /// <summary>Para acertar os números que a app tem para a fome e a sede com o que o HUD do jogo
    /// mostra: escreve-se o que lá está, e a app conta a partir daí.</summary>
    public class Corrigir : Form
    {
        NumericUpDown nF, nS;
        CaixaEscura kCiclo;
        /// <summary>
        /// Fome, Sede and Reiniciar are set only when Aplicar is pressed and keep their defaults
        /// after a cancel.
        /// </summary>
        public double Fome, Sede;
        /// <summary>
        /// True when the user confirms they have just seen the number change. Callers can then
        /// count the next drop from a full tick.
        /// </summary>
        public bool Reiniciar;

        public Corrigir(double fome, double sede)
        {
            Text = "Valores do jogo";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = MinimizeBox = false;
            BackColor = Tema.Painel;
            Font = Tema.F(9f);
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size(Uf.E(420), Uf.E(226));

            Controls.Add(Uf.Rot("Olha para o HUD do jogo e escreve o que la esta.",
                Uf.E(16), Uf.E(16), Uf.E(388), Tema.Texto, 9.5f, FontStyle.Regular));

            Controls.Add(Uf.Rot("Fome (%)", Uf.E(16), Uf.E(54), Uf.E(140)));
            // The current estimates are rounded to whole percent, because the boxes take no
            // decimals.
            nF = Uf.Num(Uf.E(160), Uf.E(50), Uf.E(110), 0, 100, (decimal)Math.Round(fome), 0, null);
            Controls.Add(nF);
            Controls.Add(Uf.Rot("Sede (%)", Uf.E(16), Uf.E(88), Uf.E(140)));
            nS = Uf.Num(Uf.E(160), Uf.E(84), Uf.E(110), 0, 100, (decimal)Math.Round(sede), 0, null);
            Controls.Add(nS);

            kCiclo = Uf.Chk("O numero acabou de mudar agora mesmo", Uf.E(16), Uf.E(122), Uf.E(388), false,
                "Marca isto se viste o numero mudar neste instante: os 5 minutos voltam a contar do zero e a previsao fica mais certa.");
            Controls.Add(kCiclo);

            Controls.Add(Uf.Rot("A fome desce 6 e 7 a alternar, de 5 em 5 minutos. A sede desce 2.",
                Uf.E(16), Uf.E(150), Uf.E(388), Tema.Apagado, 8.5f, FontStyle.Italic));

            var ok = Uf.Bot("Aplicar", Uf.E(160), Uf.E(180), Uf.E(110), Uf.E(32), Tema.Verde);
            ok.Click += (a, b) => { Fome = (double)nF.Value; Sede = (double)nS.Value; Reiniciar = kCiclo.Checked; DialogResult = DialogResult.OK; Close(); };
            var no = Uf.Bot("Cancelar", Uf.E(280), Uf.E(180), Uf.E(110), Uf.E(32), Tema.Fraco);
            no.Click += (a, b) => { DialogResult = DialogResult.Cancel; Close(); };
            Controls.AddRange(new Control[] { ok, no });
            AcceptButton = ok; CancelButton = no;
        }

        public static bool Pedir(IWin32Window dono, double fome, double sede, out double f, out double s, out bool reiniciar)
        {
            using (var d = new Corrigir(fome, sede))
            {
                bool ok = d.ShowDialog(dono) == DialogResult.OK;
                // The results are copied even on cancel, so callers must check the returned bool
                // before applying them.
                f = d.Fome; s = d.Sede; reiniciar = d.Reiniciar;
                return ok;
            }
        }
    }
}
