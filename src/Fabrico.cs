/*
 * Collects one workshop job: the item, how many, and the charged and refunded totals, whose
 * difference becomes the fee. Changing the item or quantity calls Propor, which proposes both
 * totals from the known prices and then labels the fee once through Somar. Typing a total calls
 * Somar directly. On Registar the public fields are filled and the dialog closes with OK, so
 * callers read them only after that result. Por prefills the dialog for an existing entry.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PescaAuto
{
    // A oficina do jogo cobra o preço da loja e DEVOLVE uma parte quando lhe entregas os materiais.
    // A parte que ficou para trás é a taxa, e entra nas contas como custo adicional. Propõe-se o que
    // sai dos preços conhecidos, mas pedem-se os totais, que é o que o jogo te diz.
    public class Fabrico : Form
    {
        ComboBox cb;
        NumericUpDown nQ;
        NumericUpDown nCob, nDev;
        CaixaEscura kSo;
        Label lTaxa;
        readonly int precoCana, taxaCana, precoArm, taxaArm;
        /// <summary>
        /// True only while Propor writes both totals, so their ValueChanged handlers skip Somar and
        /// the label is not refreshed with one total updated and the other stale.
        /// </summary>
        bool aPor;

        /// <summary>
        /// Result fields, set only when Registar succeeds.
        /// </summary>
        public bool Armadilha, SoTaxa;
        public int Qtd;
        public long Taxa;

        public Fabrico(int precoCana, int taxaCana, int precoArm, int taxaArm)
        {
            this.precoCana = precoCana; this.taxaCana = taxaCana; this.precoArm = precoArm; this.taxaArm = taxaArm;
            Janela.Preparar(this, "Fiz canas ou armadilhas", 460, 402);

            Controls.Add(Uf.Rot("O quê", Uf.E(16), Uf.E(20), Uf.E(120)));
            cb = Uf.Combo(Uf.E(150), Uf.E(16), Uf.E(180)); cb.Items.Add("Cana"); cb.Items.Add("Armadilha"); cb.SelectedIndex = 0;
            Controls.Add(cb);
            Controls.Add(Uf.Rot("Quantas", Uf.E(16), Uf.E(54), Uf.E(120)));
            nQ = Uf.Num(Uf.E(150), Uf.E(50), Uf.E(110), 1, 9999, 1, 0, null);
            Controls.Add(nQ);

            var lMod = Uf.Rot("NA OFICINA DO JOGO", Uf.E(16), Uf.E(92), Uf.E(300), Tema.Azul, 9F, FontStyle.Bold);
            Controls.Add(lMod);
            var t = Uf.Rot("Cobram o preço da loja e devolvem uma parte quando entregas os materiais. Escreve os dois totais, como aparecem no jogo.",
                Uf.E(16), Uf.E(114), Uf.E(428), Tema.Apagado, 8.5F);
            t.Height = Uf.E(34); t.TextAlign = ContentAlignment.TopLeft;
            Controls.Add(t);
            Controls.Add(Uf.Rot("Cobraram (total)", Uf.E(16), Uf.E(158), Uf.E(130)));
            nCob = Uf.Num(Uf.E(150), Uf.E(154), Uf.E(140), 0, 1000000000, 0, 0, "O total que o jogo te cobrou");
            Controls.Add(nCob);
            Controls.Add(Uf.Rot("Devolveram (total)", Uf.E(16), Uf.E(192), Uf.E(130)));
            nDev = Uf.Num(Uf.E(150), Uf.E(188), Uf.E(140), 0, 1000000000, 0, 0, "O total que o jogo te devolveu");
            Controls.Add(nDev);
            lTaxa = Uf.Rot("", Uf.E(16), Uf.E(226), Uf.E(428), Tema.Amarelo, 10F, FontStyle.Bold);
            Controls.Add(lTaxa);
            var nt = Uf.Rot("A taxa sai do bolso (entra em «Já gastei») e soma-se ao custo de cada uma.",
                Uf.E(16), Uf.E(252), Uf.E(428), Tema.Apagado, 8.5F);
            Controls.Add(nt);

            kSo = Uf.Chk("Já as tinha registado: só falta a taxa", Uf.E(16), Uf.E(282), Uf.E(428), false,
                "Para canas feitas antes desta versão: não gasta materiais, só regista a taxa e junta-a ao custo das últimas canas da lista");
            Controls.Add(kSo);

            cb.SelectedIndexChanged += delegate { Propor(); };
            nQ.ValueChanged += delegate { Propor(); };
            nCob.ValueChanged += delegate { if (!aPor) Somar(); };
            nDev.ValueChanged += delegate { if (!aPor) Somar(); };
            // Seeds the totals and label for the default selection before the dialog is shown.
            Propor();

            BotaoEscuro ok = Uf.Bot("Registar", Uf.E(214), Uf.E(350), Uf.E(120), Uf.E(34), Tema.Verde);
            ok.Cheio = true;
            ok.Click += delegate
            {
                // The dialog stays open on invalid totals, so Taxa is never negative.
                if (nDev.Value > nCob.Value) { lTaxa.Text = "Devolveram mais do que cobraram?"; return; }
                Armadilha = cb.SelectedIndex == 1; Qtd = (int)nQ.Value; SoTaxa = kSo.Checked;
                // Both controls hold decimals; the difference is cast to long because the fee can
                // exceed the int range of the prices.
                Taxa = (long)(nCob.Value - nDev.Value);
                DialogResult = DialogResult.OK; Close();
            };
            BotaoEscuro no = Uf.Bot("Cancelar", Uf.E(342), Uf.E(350), Uf.E(102), Uf.E(34), Tema.Fraco);
            no.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(ok); Controls.Add(no);
            AcceptButton = ok; CancelButton = no;
        }

        void Propor()
        {
            bool arm = cb.SelectedIndex == 1;
            int preco = arm ? precoArm : precoCana, taxa = arm ? taxaArm : taxaCana;
            long q = (long)nQ.Value;
            aPor = true;
            try
            {
                // Example: cana price 500, fee 50, quantity 3 gives charged 1500 and refunded
                // 3×450 = 1350, so the fee is 150. Negative prices or a fee above the price give
                // 0, and both totals are capped at the control maximum.
                nCob.Value = Math.Min(nCob.Maximum, q * Math.Max(0, preco));
                nDev.Value = Math.Min(nDev.Maximum, q * Math.Max(0, preco - taxa));
            }
            finally { aPor = false; }
            Somar();
        }

        void Somar()
        {
            long t = (long)(nCob.Value - nDev.Value);
            // Integer division truncates: a fee of 100 over 3 items shows 33 each. Taking at least
            // 1 keeps the division from ever being by zero.
            long q = Math.Max(1, (long)nQ.Value);
            lTaxa.ForeColor = t < 0 ? Tema.Vermelho : Tema.Amarelo;
            lTaxa.Text = t < 0 ? "Devolveram mais do que cobraram?"
                : (t == 0 ? "Sem taxa" : "Taxa: " + Evento.Mil(t) + "  (" + Evento.Mil(t / q) + " cada)");
        }

        /// <summary>
        /// Order matters: setting the item and quantity can fire Propor and overwrite the totals,
        /// so the given totals are written last. Setting them fires Somar, which updates the label.
        /// </summary>
        public void Por(bool arm, int q, long cobrado, long devolvido, bool soTaxa)
        {
            cb.SelectedIndex = arm ? 1 : 0;
            nQ.Value = q; nCob.Value = cobrado; nDev.Value = devolvido; kSo.Checked = soTaxa;
        }
    }
}
