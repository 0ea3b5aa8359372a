/*
 * Six modal dialogs each collect one tracker event and return it through public fields after the
 * form closes with DialogResult.OK. The caller builds a dialog from its own data, shows it, and
 * reads the results afterwards. Confisco leaves the chosen amounts in the Qtd control of each of
 * its Linhas. Armadilhas, Perda, DeOndeVem and Reciclei copy control values into plain fields on
 * the confirming click, and EditorCanas builds a new Canas. Totals are recomputed from the live
 * controls on every change, so nothing is cached between edits.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace PescaAuto
{
    /// <summary>
    /// A polícia levou-me coisas. Lista o que o jogador tem de cada tipo e diz-se quanto desapareceu; o valor
    /// do que se perdeu aparece em baixo. Há atalhos para marcar de uma vez.
    /// </summary>
    public class Confisco : Form
    {
        /// <summary>
        /// Holds only the lines whose Tem is above zero, in the order given, each with its Qtd
        /// control attached; after OK the caller reads the amounts taken from here.
        /// </summary>
        public readonly List<Linha> Linhas = new List<Linha>();
        private Label lValor;
        /// <summary>
        /// Supplied by the caller: given a line and an amount taken, it returns the value lost.
        /// Somar calls it for every line, including lines at zero.
        /// </summary>
        private readonly Func<Linha, int, long> valorDe;

        /// <summary>
        /// Cat picks the heading and decides which shortcuts touch the line; Tem is the amount held
        /// and the upper bound of the Qtd spinner the constructor creates.
        /// </summary>
        public class Linha
        {
            public string Cat = "";
            public string Nome = "";
            public int Tem;
            public NumericUpDown Qtd;
        }

        public Confisco(List<Linha> tudo, Func<Linha, int, long> valor)
        {
            this.valorDe = valor;
            Janela.Preparar(this, "A polícia levou-me coisas", 480, 600);

            Controls.Add(Uf.Rot("O que é que a polícia te levou?", Uf.E(16), Uf.E(14), Uf.E(448), Tema.Texto, 10.5f, FontStyle.Bold));
            Controls.Add(Uf.Rot("Usa os atalhos e acerta linha a linha. O que sai conta como perda.", Uf.E(16), Uf.E(40), Uf.E(448), Tema.Fraco, 8.5f, FontStyle.Italic));

            // The position of each label is the shortcut code that Atalho reads: 0 takes item
            // lines, 1 takes fish lines, 2 takes everything and 3 clears everything.
            string[] ats = { "Só os ilegais", "Todo o peixe", "Tudo", "Nada" };
            for (int i = 0; i < ats.Length; i++)
            {
                // Copied into a loop-local so each delegate captures its own index, not the single
                // loop variable that would be 4 by the time of any click.
                int atalho = i;
                BotaoEscuro b = Uf.Bot(ats[i], Uf.E(16 + i * 112), Uf.E(68), Uf.E(104), Uf.E(28),
                                       i == 3 ? Tema.Fraco : Tema.Azul);
                b.Font = Tema.F(8.5f, FontStyle.Regular);
                b.Click += delegate { Atalho(atalho); };
                Controls.Add(b);
            }

            Panel lista = new Panel();
            lista.Bounds = new Rectangle(0, Uf.E(108), Uf.E(480), Uf.E(396));
            lista.AutoScroll = true;
            lista.BackColor = Tema.Painel;
            Moldura.Ligar(lista);
            Controls.Add(lista);

            // y is kept in the same units as the other layout numbers and only wrapped by Uf.E
            // when a control is placed; a heading adds 30 and a row adds 32.
            int y = 0;
            string cabecalho = "";
            foreach (Linha l in tudo)
            {
                if (l.Tem <= 0) continue;            // linha sem nada não preenche o ecrã
                // A heading is written whenever Cat differs from the previous shown line, so the
                // input must arrive grouped by category or headings repeat. Any Cat other than
                // peixe, item or isca is labelled as rods.
                if (l.Cat != cabecalho)
                {
                    cabecalho = l.Cat;
                    string cabTit = l.Cat == "peixe" ? "PEIXE" : l.Cat == "item" ? "OUTROS ITENS"
                                  : l.Cat == "isca" ? "ISCAS" : "CANAS";
                    lista.Controls.Add(Uf.Rot(cabTit, Uf.E(16), Uf.E(y + 4), Uf.E(300), Tema.Azul, 9f, FontStyle.Bold));
                    y += 30;
                }
                lista.Controls.Add(Uf.Rot(Evento.Bonito(l.Nome), Uf.E(16), Uf.E(y + 3), Uf.E(200), Tema.Texto, 9.5f, FontStyle.Regular));
                lista.Controls.Add(Uf.Rot("tens " + l.Tem, Uf.E(216), Uf.E(y + 3), Uf.E(90), Tema.Apagado, 8.5f, FontStyle.Regular));
                l.Qtd = Uf.Num(Uf.E(312), Uf.E(y), Uf.E(100), 0, l.Tem, 0, 0, null);
                // Every change to a single line reprices the whole list.
                l.Qtd.ValueChanged += delegate { Somar(); };
                lista.Controls.Add(l.Qtd);
                Linhas.Add(l);
                y += 32;
            }
            // Lines with nothing held were skipped above, so an empty Linhas means a message
            // instead of rows; Somar then leaves the value label empty.
            if (Linhas.Count == 0)
                lista.Controls.Add(Uf.Rot("Não tens nada registado que possa ser levado.", Uf.E(16), Uf.E(8),
                    Uf.E(440), Tema.Apagado, 9f, FontStyle.Italic));

            lValor = Uf.Rot("", Uf.E(16), Uf.E(514), Uf.E(448), Tema.Vermelho, 10f, FontStyle.Bold);
            Controls.Add(lValor);

            BotaoEscuro registar = Uf.Bot("Registar", Uf.E(196), Uf.E(550), Uf.E(150), Uf.E(34), Tema.Vermelho);
            registar.Cheio = true;
            // Registar accepts any state, including every quantity at zero.
            registar.Click += delegate { DialogResult = DialogResult.OK; Close(); };
            BotaoEscuro cancelar = Uf.Bot("Cancelar", Uf.E(354), Uf.E(550), Uf.E(110), Uf.E(34), Tema.Fraco);
            cancelar.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(registar); Controls.Add(cancelar);
            CancelButton = cancelar;
            // Runs once lValor exists, so the label matches the starting quantities of zero.
            Somar();
        }

        /// <summary>
        /// Shortcuts 0 and 1 only raise matching lines to the full amount and leave the others
        /// untouched, so they add to earlier choices. Shortcuts 2 and 3 overwrite every line, to
        /// Tem or to 0. Example: with fish and item lines, pressing 0 then 1 fills both, and
        /// pressing 3 afterwards sets both back to 0.
        /// </summary>
        private void Atalho(int qual)
        {
            foreach (Linha l in Linhas)
            {
                bool leva = qual == 2 || (qual == 0 && l.Cat == "item") || (qual == 1 && l.Cat == "peixe");
                if (qual == 3) leva = false;
                if (qual == 0 || qual == 1)
                {
                    if (leva) l.Qtd.Value = l.Tem;
                }
                else
                    l.Qtd.Value = leva ? l.Tem : 0;
            }
            // Each changed Value already calls Somar through its handler; this call refreshes the
            // label once more after every line is set.
            Somar();
        }

        /// <summary>
        /// Asks valorDe for each line at its current amount and sums the results in a long. The
        /// label shows the total through Janela.Mil, or stays empty when the sum is zero or less.
        /// Example: lines worth 1500 and 0 show "Perdes" with 1500.
        /// </summary>
        private void Somar()
        {
            long valor = 0;
            foreach (Linha l in Linhas) valor += valorDe(l, (int)l.Qtd.Value);
            lValor.Text = valor > 0 ? "Perdes " + Janela.Mil(valor) : "";
        }
    }

    /// <summary>
    /// Fui às armadilhas. As recolhidas dão caranguejos para as iscas; as roubadas contam como perda.
    /// </summary>
    public class Armadilhas : Form
    {
        /// <summary>
        /// Set only when Registar passes its checks; otherwise both stay 0.
        /// </summary>
        public int Recolhi;
        public int Roubaram;
        private NumericUpDown nRec, nRoub;
        private Label lRes;

        /// <summary>
        /// tens is the number of traps in the water and bounds each spinner on its own;
        /// porArmadilha is used only to preview the crab count.
        /// </summary>
        public Armadilhas(int tens, int porArmadilha)
        {
            Janela.Preparar(this, "Fui às armadilhas", 400, 230);
            Controls.Add(Uf.Rot("Tens " + tens + " armadilha" + (tens == 1 ? "" : "s") + " na água.",
                Uf.E(16), Uf.E(14), Uf.E(368), Tema.Texto, 10f, FontStyle.Bold));

            Controls.Add(Uf.Rot("Recolhi", Uf.E(16), Uf.E(54), Uf.E(180)));
            nRec = Uf.Num(Uf.E(200), Uf.E(50), Uf.E(90), 0, tens, tens, 0);
            Controls.Add(Uf.Rot("Roubaram", Uf.E(16), Uf.E(88), Uf.E(180)));
            nRoub = Uf.Num(Uf.E(200), Uf.E(84), Uf.E(90), 0, tens, 0, 0,
                           "Não deram caranguejos: contam como perda");
            Controls.Add(nRec); Controls.Add(nRoub);

            lRes = Uf.Rot("", Uf.E(16), Uf.E(122), Uf.E(368), Tema.Fraco, 9f, FontStyle.Regular);
            Controls.Add(lRes);

            // One handler serves both spinners. Each may reach tens alone, so their sum is checked
            // here and shown as a warning rather than clamped. Example: tens 5 and porArmadilha 3,
            // with 4 collected and 1 stolen, show 12 crabs and 1 lost.
            EventHandler ver = delegate
            {
                if (nRec.Value + nRoub.Value > tens)
                { lRes.Text = "Só tens " + tens + "."; lRes.ForeColor = Tema.Amarelo; }
                else
                {
                    lRes.ForeColor = Tema.Fraco;
                    lRes.Text = ((int)nRec.Value * porArmadilha) + " caranguejos entram nas iscas"
                              + (nRoub.Value > 0 ? "  ·  " + nRoub.Value + " perdida" + (nRoub.Value == 1 ? "" : "s") : "");
                }
            };
            // Called once by hand so the preview is filled before any change.
            nRec.ValueChanged += ver; nRoub.ValueChanged += ver; ver(null, EventArgs.Empty);

            BotaoEscuro ok = Uf.Bot("Registar", Uf.E(176), Uf.E(176), Uf.E(110), Uf.E(34), Tema.Verde);
            ok.Cheio = true;
            ok.Click += delegate
            {
                // The click is ignored, leaving the dialog open, when the two counts exceed the
                // traps held or both are zero. The label warns only about the first case.
                if (nRec.Value + nRoub.Value > tens || nRec.Value + nRoub.Value == 0) return;
                Recolhi = (int)nRec.Value; Roubaram = (int)nRoub.Value;
                DialogResult = DialogResult.OK; Close();
            };
            BotaoEscuro cancelar = Uf.Bot("Cancelar", Uf.E(294), Uf.E(176), Uf.E(90), Uf.E(34), Tema.Fraco);
            cancelar.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(ok); Controls.Add(cancelar);
            AcceptButton = ok; CancelButton = cancelar;
        }
    }

    /// <summary>
    /// Perdi peixe. O que sai não recebe dinheiro e conta como perda.
    /// </summary>
    public class Perda : Form
    {
        /// <summary>
        /// Copied from the controls only when Registar is clicked.
        /// </summary>
        public int Qtd;
        public bool Policia;
        private NumericUpDown n;
        private CaixaEscura kPol;

        public Perda(string nome, int tem)
        {
            Janela.Preparar(this, "Perdi " + nome.ToLower(), 380, 190);
            Controls.Add(Uf.Rot("Quantos perdeste? (tens " + tem + ")", Uf.E(16), Uf.E(16), Uf.E(348), Tema.Texto,
                9.5f, FontStyle.Regular));

            // Math.Max(1, tem) keeps the bound from falling below 1 when tem is 0.
            n = Uf.Num(Uf.E(16), Uf.E(50), Uf.E(120), 1, Math.Max(1, tem), tem, 0);
            Controls.Add(n);
            kPol = Uf.Chk("Foi a polícia", Uf.E(150), Uf.E(50), Uf.E(200), true);
            Controls.Add(kPol);
            Controls.Add(Uf.Rot("Sai sem entrar dinheiro e conta como perda.", Uf.E(16), Uf.E(88), Uf.E(348),
                Tema.Apagado, 8.5f, FontStyle.Italic));

            BotaoEscuro ok = Uf.Bot("Registar", Uf.E(156), Uf.E(140), Uf.E(110), Uf.E(32), Tema.Vermelho);
            ok.Cheio = true;
            // The spinner bounds are the only limit on the amount; nothing here compares it with
            // tem again.
            ok.Click += delegate { Qtd = (int)n.Value; Policia = kPol.Checked; DialogResult = DialogResult.OK; Close(); };
            BotaoEscuro cancelar = Uf.Bot("Cancelar", Uf.E(274), Uf.E(140), Uf.E(90), Uf.E(32), Tema.Fraco);
            cancelar.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(ok); Controls.Add(cancelar);
            AcceptButton = ok; CancelButton = cancelar;
        }
    }

    /// <summary>
    /// O jogador leva mais iscas do que as registadas: pergunta-se de onde vem a diferença.
    /// </summary>
    public class DeOndeVem : Form
    {
        public bool Comprei;
        public int Preco;
        private NumericUpDown nPreco;
        private Label lTotal;
        /// <summary>
        /// The number of extra baits to explain, levas minus tens. It is fixed for the life of the
        /// dialog and used in the title, the text and the total.
        /// </summary>
        private readonly int falta;

        public DeOndeVem(string isca, int tens, int levas, int precoQuadro)
        {
            falta = levas - tens;
            string n = isca.ToLower();
            // The plural "s" is added only when the count is not 1, both in the title and in the
            // warning.
            Janela.Preparar(this, "Faltam " + falta + " " + n + (falta == 1 ? "" : "s"), 440, 292);

            Label aviso = Uf.Rot("A app tem " + tens + " " + n + (tens == 1 ? "" : "s") + " registada"
                               + (tens == 1 ? "" : "s") + " e dizes que levas " + levas + ". De onde vêm as outras "
                               + falta + "?", Uf.E(16), Uf.E(16), Uf.E(408), Tema.Texto, 9.5f, FontStyle.Regular);
            aviso.Height = Uf.E(44); aviso.TextAlign = ContentAlignment.TopLeft;
            Controls.Add(aviso);

            Controls.Add(Uf.Rot("Preço de cada " + n, Uf.E(16), Uf.E(72), Uf.E(200), Tema.Texto, 9.5f, FontStyle.Regular));
            // Starts at precoQuadro, raised to 0 when that is negative.
            nPreco = Uf.Num(Uf.E(230), Uf.E(68), Uf.E(130), 0, 100000000, Math.Max(0, precoQuadro), 0,
                            "O que pagaste por UMA " + n + " na loja ou a outro jogador");
            nPreco.ValueChanged += delegate { Total(); };
            Controls.Add(nPreco);

            Label nota = Uf.Rot("É o preço de uma só, não o total. O total aparece aqui:", Uf.E(16), Uf.E(104), Uf.E(408),
                                Tema.Apagado, 8.5f, FontStyle.Regular);
            Controls.Add(nota);
            lTotal = Uf.Rot("", Uf.E(16), Uf.E(126), Uf.E(408), Tema.Amarelo, 10f, FontStyle.Bold);
            Controls.Add(lTotal);
            // Called after lTotal is created, so the total shows before the price is first
            // changed.
            Total();

            BotaoEscuro comprei = Uf.Bot("Comprei-as", Uf.E(16), Uf.E(168), Uf.E(200), Uf.E(34), Tema.Amarelo);
            comprei.Cheio = true;
            Uf.Dicas.SetToolTip(comprei, "Entram com este preço e contam em \"Já gastei\"");
            // Preco holds the unit price from the spinner, not falta times it.
            comprei.Click += delegate { Comprei = true; Preco = (int)nPreco.Value; DialogResult = DialogResult.OK; Close(); };
            BotaoEscuro ja = Uf.Bot("Já as tinha", Uf.E(224), Uf.E(168), Uf.E(200), Uf.E(34), Tema.Fraco);
            Uf.Dicas.SetToolTip(ja, "Apanhadas antes de usares a app, ou oferecidas: entram sem custo");
            // Both answers close with OK and only Cancel returns Cancel, so after OK the caller
            // tells them apart by Comprei.
            ja.Click += delegate { Comprei = false; Preco = 0; DialogResult = DialogResult.OK; Close(); };
            Controls.Add(comprei); Controls.Add(ja);

            Controls.Add(Uf.Rot("«Já as tinha»: apanhadas antes da app ou oferecidas. Entram sem custo.", Uf.E(16), Uf.E(208), Uf.E(408),
                Tema.Apagado, 8.5f, FontStyle.Regular));

            BotaoEscuro cancelar = Uf.Bot("Cancelar", Uf.E(314), Uf.E(240), Uf.E(110), Uf.E(32), Tema.Fraco);
            cancelar.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(cancelar);
            CancelButton = cancelar;
        }

        /// <summary>
        /// Multiplies in long so a large gap times a price of up to 100000000 cannot overflow an
        /// int. Example: falta 4 and price 250 show 4 × 250 = 1000, each number passed through
        /// Evento.Mil.
        /// </summary>
        private void Total()
        {
            long t = (long)falta * (long)nPreco.Value;
            lTotal.Text = falta + " × " + Evento.Mil((long)nPreco.Value) + " = " + Evento.Mil(t);
        }
    }

    /// <summary>
    /// Reciclei itens. As peças entram nos materiais da Oficina, e compara-se o valor das peças com o de vender
    /// o item inteiro a um jogador.
    /// </summary>
    public class Reciclei : Form
    {
        /// <summary>
        /// Item is the chosen Opcao.Item and Qtd the spinner value; both are set only on OK with a
        /// valid selection.
        /// </summary>
        public string Item = "";
        public int Qtd;
        private readonly List<Opcao> ops;
        private ComboBox cb;
        private NumericUpDown n;
        private Label lPecas, lCompara;

        /// <summary>
        /// Tem is the amount held, PorUm the parts per item, PrecoPeca the price of one part and
        /// PrecoItem the price of one whole item. A price of 0 or less counts as unknown in
        /// TextoCompara.
        /// </summary>
        public class Opcao
        {
            public string Item = "", Peca = "";
            public int Tem, PorUm, PrecoPeca, PrecoItem;
        }

        public Reciclei(List<Opcao> opcoes)
        {
            ops = opcoes;
            Janela.Preparar(this, "Reciclei itens", 440, 272);

            Label aviso = Uf.Rot("Levaste itens à reciclagem? Escolhe qual e quantos. As peças entram nos materiais da Oficina.",
                                 Uf.E(16), Uf.E(14), Uf.E(408), Tema.Texto, 9.5f, FontStyle.Regular);
            aviso.Height = Uf.E(40); aviso.TextAlign = ContentAlignment.TopLeft;
            Controls.Add(aviso);

            Controls.Add(Uf.Rot("O quê", Uf.E(16), Uf.E(66), Uf.E(110)));
            cb = Uf.Combo(Uf.E(130), Uf.E(62), Uf.E(230));
            // Entries are added in the same order as ops, so Atual maps SelectedIndex straight
            // back to its Opcao.
            foreach (Opcao o in ops) cb.Items.Add(Evento.Bonito(o.Item) + "  (tens " + o.Tem + ")");
            Controls.Add(cb);

            Controls.Add(Uf.Rot("Quantos", Uf.E(16), Uf.E(100), Uf.E(110)));
            n = Uf.Num(Uf.E(130), Uf.E(96), Uf.E(110), 1, 999999, 1, 0);
            Controls.Add(n);

            lPecas = Uf.Rot("", Uf.E(16), Uf.E(134), Uf.E(408), Tema.Verde, 10f, FontStyle.Bold);
            Controls.Add(lPecas);
            lCompara = Uf.Rot("", Uf.E(16), Uf.E(160), Uf.E(408), Tema.Fraco, 9f, FontStyle.Regular);
            lCompara.Height = Uf.E(40); lCompara.TextAlign = ContentAlignment.TopLeft;
            Controls.Add(lCompara);

            // Choosing an item sets both the spinner's maximum and its value to the amount held,
            // at least 1. Maximum is set first so the new Value is never outside the old range,
            // which NumericUpDown would reject with an exception.
            cb.SelectedIndexChanged += delegate
            {
                Opcao o = Atual();
                if (o == null) return;
                n.Maximum = Math.Max(1, o.Tem);
                n.Value = Math.Max(1, o.Tem);
                Mostrar();
            };
            n.ValueChanged += delegate { Mostrar(); };
            // Selecting the first entry fires the handler above, which fills both labels. With no
            // options nothing is selected and the labels stay empty.
            if (cb.Items.Count > 0) cb.SelectedIndex = 0;

            BotaoEscuro ok = Uf.Bot("Reciclei", Uf.E(194), Uf.E(222), Uf.E(120), Uf.E(34), Tema.Verde);
            ok.Cheio = true;
            ok.Click += delegate
            {
                Opcao o = Atual();
                // With nothing selected the click is ignored and the dialog stays open.
                if (o == null) return;
                Item = o.Item; Qtd = (int)n.Value; DialogResult = DialogResult.OK; Close();
            };
            BotaoEscuro cancelar = Uf.Bot("Cancelar", Uf.E(322), Uf.E(222), Uf.E(102), Uf.E(34), Tema.Fraco);
            cancelar.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(ok); Controls.Add(cancelar);
            AcceptButton = ok; CancelButton = cancelar;
        }

        /// <summary>
        /// Returns null when nothing is selected or the index falls outside ops.
        /// </summary>
        private Opcao Atual()
        {
            return (cb.SelectedIndex < 0 || cb.SelectedIndex >= ops.Count) ? null : ops[cb.SelectedIndex];
        }

        /// <summary>
        /// Parts are q times PorUm. Their value is added only when PrecoPeca is positive, and the
        /// count is widened to long before multiplying. Example: 3 items at 4 parts each and a part
        /// price of 50 give 12 parts worth 600.
        /// </summary>
        public static string TextoPecas(Opcao o, int q)
        {
            int pecas = q * o.PorUm;
            string s = "Entram " + Evento.Quantos(pecas, o.Peca) + " na Oficina";
            if (o.PrecoPeca > 0) s += "  ·  valem " + Evento.Mil((long)pecas * o.PrecoPeca);
            return s;
        }

        /// <summary>
        /// Compares recycling, q × PorUm × PrecoPeca, with selling whole, q × PrecoItem, both in
        /// long. A missing part price is reported before a missing item price. Example: 2 items of
        /// 5 parts at 30 give 300, against 2 × 120 = 240, so recycling wins by 60.
        /// </summary>
        public static string TextoCompara(Opcao o, int q)
        {
            long compensa = (long)q * o.PorUm * o.PrecoPeca, inteiro = (long)q * o.PrecoItem;
            if (o.PrecoPeca <= 0) return "Põe o preço de hoje das peças na Oficina («Preço hoje») para veres quanto valem.";
            if (o.PrecoItem <= 0) return "Inteiro, só se vende a jogadores. Quando souberes o preço, põe-no no Vendi e a app compara.";
            if (compensa == inteiro) return "Reciclar ou vender inteiro a um jogador dá o mesmo.";
            return compensa > inteiro
                ? "Compensa reciclar: +" + Evento.Mil(compensa - inteiro) + " do que vender inteiro (a " + Evento.Mil(o.PrecoItem) + " cada)."
                : "Vender inteiro a um jogador dava mais " + Evento.Mil(inteiro - compensa) + " (a " + Evento.Mil(o.PrecoItem) + " cada).";
        }

        /// <summary>
        /// Rebuilds both texts from the current choice and amount. The two text builders are static
        /// and take all their input as arguments, so they hold no dialog state.
        /// </summary>
        private void Mostrar()
        {
            Opcao o = Atual();
            if (o == null) return;
            int q = (int)n.Value;
            lPecas.Text = TextoPecas(o, q);
            lCompara.Text = TextoCompara(o, q);
        }
    }

    /// <summary>
    /// O que tenho das canas, linha a linha. Junta ainda mais quantas iguais se quiser e corrige uma percentagem.
    /// Com 0% a linha desaparece, que é como se diz que aquela cana já não está na água.
    /// </summary>
    public class EditorCanas : Form
    {
        /// <summary>
        /// A new Canas built by Ler when Guardar is clicked; it stays null on Cancel.
        /// </summary>
        public Canas Resultado;
        /// <summary>
        /// One entry per row in the panel, in display order. Rows are only ever added; a row at 0%
        /// is left out only when Ler builds a Canas.
        /// </summary>
        private readonly List<Linha> linhas = new List<Linha>();
        /// <summary>
        /// Taken from the incoming Canas and copied into every Canas that Ler builds.
        /// </summary>
        private readonly int porCana;
        private Panel lista;
        private Label lSoma;
        private NumericUpDown nJQ, nJP, nJC;

        private class Linha
        {
            public NumericUpDown Pct, Custo;
            public CaixaEscura Levo;
        }

        /// <summary>
        /// precoCana only seeds the cost spinner used for new rods.
        /// </summary>
        public EditorCanas(Canas c, int precoCana)
        {
            this.porCana = c.PorCana;
            Janela.Preparar(this, "As tuas canas", 480, 560);

            Label ajuda = Uf.Rot("Quanto tem cada cana (%), se a levas contigo e quanto te custou. 0% tira a cana da lista.",
                Uf.E(16), Uf.E(12), Uf.E(448), Tema.Texto, 9.5f, FontStyle.Regular);
            ajuda.Height = Uf.E(40); ajuda.TextAlign = ContentAlignment.TopLeft;
            Controls.Add(ajuda);

            Controls.Add(Uf.RotFraco("", Uf.E(16), Uf.E(56), Uf.E(80)));
            Label h = Uf.RotFraco("Tem (%)", Uf.E(96), Uf.E(56), Uf.E(90));
            Label hc = Uf.RotFraco("Custou", Uf.E(282), Uf.E(56), Uf.E(120));
            Controls.Add(h); Controls.Add(hc);

            lista = new Panel();
            lista.Bounds = new Rectangle(0, Uf.E(80), Uf.E(480), Uf.E(300));
            lista.AutoScroll = true;
            lista.BackColor = Tema.Painel;
            Moldura.Ligar(lista);
            Controls.Add(lista);

            // One row for each existing rod, from its percentage, its carry flag and CustoDe(i).
            for (int i = 0; i < c.Quantas; i++) Juntar(c.Pct[i], c.Levo[i], c.CustoDe(i));

            // juntar mais quantas iguais
            Controls.Add(Uf.Rot("Juntar", Uf.E(16), Uf.E(398), Uf.E(60)));
            nJQ = Uf.Num(Uf.E(76), Uf.E(394), Uf.E(70), 1, 999, 1, 0, "Quantas canas juntas");
            Controls.Add(nJQ);
            Controls.Add(Uf.Rot("a", Uf.E(152), Uf.E(398), Uf.E(16)));
            nJP = Uf.Num(Uf.E(168), Uf.E(394), Uf.E(70), 1, 100, 100, 0, "Quanto tem cada uma (%)");
            nJP.Increment = 1;
            Controls.Add(nJP);
            Controls.Add(Uf.Rot("% a", Uf.E(244), Uf.E(398), Uf.E(36)));
            nJC = Uf.Num(Uf.E(282), Uf.E(394), Uf.E(96), 0, 100000000, Math.Max(0, precoCana), 0,
                         "Quanto custou cada uma");
            Controls.Add(nJC);
            BotaoEscuro juntar = Uf.Bot("+ Juntar", Uf.E(384), Uf.E(392), Uf.E(80), Uf.E(30), Tema.Azul);
            juntar.Font = Tema.F(9f, FontStyle.Bold);
            juntar.Click += delegate
            {
                // Layout is suspended while possibly many rows are added, then resumed once.
                lista.SuspendLayout();
                // Every added rod starts not carried, with the chosen percentage and cost.
                // Example: 3 rods at 80% and 500 add three more rows after the existing ones, each
                // at 80, unchecked, costing 500.
                for (int i = 0; i < (int)nJQ.Value; i++) Juntar((double)nJP.Value, false, (long)nJC.Value);
                lista.ResumeLayout(true);
                // Called once here, because rows get their handlers only after their starting
                // values are set.
                Somar();
            };
            Controls.Add(juntar);

            Label obs = Uf.Rot("Não mexe no dinheiro: as canas que compraste ou fizeste registam-se na Oficina.",
                Uf.E(16), Uf.E(432), Uf.E(448), Tema.Apagado, 8.5f, FontStyle.Italic);
            Controls.Add(obs);
            lSoma = Uf.Rot("", Uf.E(16), Uf.E(460), Uf.E(448), Tema.Azul, 10f, FontStyle.Bold);
            Controls.Add(lSoma);

            BotaoEscuro ok = Uf.Bot("Guardar", Uf.E(236), Uf.E(508), Uf.E(120), Uf.E(34), Tema.Verde);
            ok.Cheio = true;
            ok.Click += delegate { Resultado = Ler(); DialogResult = DialogResult.OK; Close(); };
            BotaoEscuro cancelar = Uf.Bot("Cancelar", Uf.E(364), Uf.E(508), Uf.E(100), Uf.E(34), Tema.Fraco);
            cancelar.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(ok); Controls.Add(cancelar);
            AcceptButton = ok; CancelButton = cancelar;

            Somar();
        }

        /// <summary>
        /// Each row sits 32 units below the previous one. Its label number is the row count plus
        /// one, so numbering follows the order of insertion and keeps counting rows set to 0%.
        /// </summary>
        private void Juntar(double pct, bool levo, long custo)
        {
            // Estas canas juntam-se à lista que JÁ está com a barra a meio: sem isto a posição ia 0,0 e a
            // primeira linha nova aparecia por cima do título «Tem (%)» e do que já estava ali.
            int y = Uf.E(linhas.Count * 32 + 4) + lista.AutoScrollPosition.Y;
            Linha l = new Linha();
            lista.Controls.Add(Uf.Rot("Cana " + (linhas.Count + 1), Uf.E(16), y + Uf.E(3), Uf.E(76), Tema.Fraco, 9f, FontStyle.Regular));
            // The percentage is rounded to one decimal before becoming a decimal.
            l.Pct = Uf.Num(Uf.E(96), y, Uf.E(80), 0, 100, (decimal)Math.Round(pct, 1), 1, "0 = tirar esta cana");
            l.Pct.Increment = 1;
            l.Levo = Uf.Chk("levo", Uf.E(186), y, Uf.E(86), levo, "Marcada: está contigo e conta para o limite");
            l.Custo = Uf.Num(Uf.E(282), y, Uf.E(120), 0, 100000000, custo, 0, "O que custou a cana inteira");
            // Only Pct and Levo refresh the summary; Custo does not affect Somar.
            l.Pct.ValueChanged += delegate { Somar(); };
            l.Levo.CheckedChanged += delegate { Somar(); };
            lista.Controls.Add(l.Pct); lista.Controls.Add(l.Levo); lista.Controls.Add(l.Custo);
            linhas.Add(l);
        }

        /// <summary>
        /// Builds a fresh Canas on each call, skipping rows at 0%, so a rod is dropped here and not
        /// from the panel. Example: rows at 50, 0 and 100 give a Canas with two rods.
        /// </summary>
        private Canas Ler()
        {
            Canas c = new Canas();
            c.PorCana = porCana;
            foreach (Linha l in linhas)
                if (l.Pct.Value > 0) c.Juntar((double)l.Pct.Value, l.Levo.Checked, (long)l.Custo.Value);
            return c;
        }

        /// <summary>
        /// Rebuilds the result through Ler on every change, counts the rods whose Levo flag is set,
        /// and takes the last figure from c.Lances().
        /// </summary>
        private void Somar()
        {
            Canas c = Ler();
            int lev = 0;
            for (int i = 0; i < c.Quantas; i++) if (c.Levo[i]) lev++;
            lSoma.Text = c.Quantas + (c.Quantas == 1 ? " cana" : " canas") + "  ·  " + lev + " contigo  ·  "
                       + c.Lances() + " lances nas que levas";
        }
    }
}
