/*
 * Asks for the real in-game count of an item and, when comPreco is set, its unit price. It shows
 * the app's current count and labels the difference as the number is changed. Corrigir stores Qtd
 * and Preco and closes with OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PescaAuto
{
    public class Acertar : Form
    {
        NumericUpDown nQ, nP;
        Label lDif;
        readonly int tinha;
        public int Qtd, Preco;

        public Acertar(string nome, int tem, bool comPreco, int preco, string rotPreco, string nota)
        {
            tinha = tem;
            // The two heights differ by 34, the height of the optional price row.
            int alt = comPreco ? 268 : 234;
            Janela.Preparar(this, "Corrigir " + nome.ToLower(), 420, alt);

            Controls.Add(Uf.Rot("A app tem " + tem + ". Quantos tens mesmo, no jogo?",
                Uf.E(16), Uf.E(16), Uf.E(388), Tema.Texto, 9.5F));
            Controls.Add(Uf.Rot("Tenho", Uf.E(16), Uf.E(54), Uf.E(130)));
            nQ = Uf.Num(Uf.E(150), Uf.E(50), Uf.E(120), 0, 100000000, tem, 0, null);
            Controls.Add(nQ);
            lDif = Uf.Rot("", Uf.E(280), Uf.E(54), Uf.E(124), Tema.Fraco, 9F, FontStyle.Bold);
            Controls.Add(lDif);

            int y = 88;
            if (comPreco)
            {
                Controls.Add(Uf.Rot(rotPreco, Uf.E(16), Uf.E(y + 4), Uf.E(130)));
                // A negative price starts the field at 0.
                nP = Uf.Num(Uf.E(150), Uf.E(y), Uf.E(120), 0, 100000000, Math.Max(0, preco), 0, "O preço de UMA");
                Controls.Add(nP);
                y += 34;
            }
            var lNota = Uf.Rot(nota, Uf.E(16), Uf.E(y + 6), Uf.E(388), Tema.Apagado, 8.5F);
            lNota.Height = Uf.E(50); lNota.TextAlign = ContentAlignment.TopLeft;
            Controls.Add(lNota);

            nQ.ValueChanged += delegate { Dif(); };
            Dif();

            // The buttons are placed 50 above the window's bottom, so they follow the chosen
            // height.
            int yBotoes = alt - 50;
            BotaoEscuro ok = Uf.Bot("Corrigir", Uf.E(176), Uf.E(yBotoes), Uf.E(120), Uf.E(34), Tema.Azul);
            ok.Cheio = true;
            // Without a price field, Preco returns the preco argument unchanged.
            ok.Click += delegate { Qtd = (int)nQ.Value; Preco = nP != null ? (int)nP.Value : preco;
                DialogResult = DialogResult.OK; Close(); };
            BotaoEscuro no = Uf.Bot("Cancelar", Uf.E(304), Uf.E(yBotoes), Uf.E(100), Uf.E(34), Tema.Fraco);
            no.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(ok); Controls.Add(no);
            AcceptButton = ok; CancelButton = no;
        }

        void Dif()
        {
            // Example: the app had 12. Entering 15 shows "+3" in green, 9 shows "-3" in red, and
            // 12 clears the label.
            int d = (int)nQ.Value - tinha;
            lDif.Text = d == 0 ? "" : (d > 0 ? "+" + d : d.ToString());
            lDif.ForeColor = d > 0 ? Tema.Verde : Tema.Vermelho;
        }

        /// <summary>
        /// Setting the count fires Dif. The price is ignored when the dialog has no price field.
        /// </summary>
        public void Por(int q, int preco)
        {
            nQ.Value = q;
            if (nP != null) nP.Value = preco;
        }
    }
}
