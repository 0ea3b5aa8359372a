/*
 * Handles the form's bookkeeping actions: correcting stock by hand, logging losses, police
 * confiscations, sales, purchases and licence fees, undoing the last record, reporting a session's
 * catch, and estimating how long the supplies carried will last. Every change follows the same
 * order: an early return on a cancelled or empty dialog, then Antes with a label naming the
 * change, then the Operacoes call that alters the data, then Reg to write the log line, then
 * Depois. Undo reloads every store and rebuilds op, so op must never be kept past RecarregarDados.
 * Tabs build their native windows one per timer tick after the form appears, and TickAvisos
 * refreshes the pending-catch banner and the buttons on each tick.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace PescaAuto
{
public partial class MainForm : Form
{
        /// <summary>
        /// Makes a label act as a link. It turns blue on hover and goes back to its earlier colour
        /// on leave. On click it calls fazer, unless the engine is running, in which case it only
        /// shows a warning. The leave handler restores the colour only while it is still blue, so a
        /// colour that fazer or a refresh set in the meantime is kept.
        /// </summary>
        private void Clicavel(Label l, string dica, Action fazer)
        {
            l.Cursor = Cursors.Hand; Uf.Dicas.SetToolTip(l, dica);
            Color antes = l.ForeColor;
            l.MouseEnter += delegate { antes = l.ForeColor; l.ForeColor = Tema.Azul; };
            l.MouseLeave += delegate { if (l.ForeColor == Tema.Azul) l.ForeColor = antes; };
            l.Click += delegate {
                // Com o motor a correr não se corrige nada: só avisa.
                if (l.ForeColor == Tema.Azul) l.ForeColor = antes;
                if (eng.ARodar) { AvisoAPescar("corrigir quantas tens", null); return; }
                fazer();
            };
        }
        // Acertar à mão o que se tem guardado (a peça partiu, a moeda perdeu-se).
        // Não mexe no dinheiro: para isso há o Vendi e o Perdi.
        private void CorrigirGuardado(int i)
        {
            // A null gItem entry means nothing is shown in that slot, so there is nothing to
            // correct.
            if (gItem[i] == null) return;
            Stock.Item it = stock.Achar(op.Lista(gCat[i]), gItem[i]);
            if (it == null) return;
            int nq;
            int np;
            using (Acertar ac = new Acertar(Bonito(it.Nome), it.Total, true, it.Preco, "Vale cada um",
                "Só corrige o que a app tem. Não mexe no dinheiro que gastaste ou recebeste: "
                + "para isso há o Vendi e o Perdi."))
            {
                if (ac.ShowDialog(this) != DialogResult.OK) return;
                nq = ac.Qtd; np = ac.Preco;
            }
            // Returning when nothing changed means that reopening and confirming the dialog adds
            // no undo record and no log line.
            if (nq == it.Total && np == it.Preco) return;
            Antes("correção de " + it.Nome);
            op.AcertarStock(gCat[i], it.Nome, nq, np);
            Reg("corrigi " + Bonito(it.Nome).ToLower() + ": " + nq + ", a " + Mil(np) + " cada", Nivel.Ok);
            Depois();
        }

        // Acertar o que se tem de isca. Não mexe no dinheiro.
        private void CorrigirIsca(int i)
        {
            // Out-of-range indexes are ignored, since the bait list can be shorter than the row
            // that was clicked.
            if (i >= stock.Isca.Count) return;
            Stock.Item it = stock.Isca[i];
            int nq;
            int np;
            // Unlike CorrigirGuardado, which always passes true here, the third argument comes
            // from the item's own Vende flag.
            using (Acertar ac = new Acertar(Bonito(it.Nome), it.Total, it.Vende, it.Preco, "Vende-se a",
                "As que tens a mais entram sem custo (já as tinhas); "
                + "as que tens a menos saem com o que custaram. Não mexe no dinheiro."))
            {
                if (ac.ShowDialog(this) != DialogResult.OK) return;
                nq = ac.Qtd; np = ac.Preco;
            }
            if (nq == it.Total && np == it.Preco) return;
            Antes("correção de " + it.Nome);
            op.AcertarStock("isca", it.Nome, nq, np);
            Reg("corrigi " + it.Nome.ToLower() + ": tens " + nq, Nivel.Ok);
            Depois();
            // Bait counts feed the session bait display and the rod calculation, so both are
            // refreshed here; the non-bait correction does not refresh them.
            MostrarIscasSes();
            RecalcularCanas();
        }
        // Registar que se perdeu (ou que a polícia levou) parte do que está guardado.
        private void PerdiGuardado(int i)
        {
            if (gItem[i] == null) return;
            Stock.Item it = stock.Achar(op.Lista(gCat[i]), gItem[i]);
            // A missing item or an empty stock stops the dialog from opening, so a loss is never
            // asked for on zero.
            if (it == null || it.Total <= 0) return;
            using (Perda p = new Perda(Bonito(it.Nome), it.Total))
            {
                if (p.ShowDialog(this) != DialogResult.OK) return;
                Antes("perda de " + p.Qtd + " " + it.Nome);
                // op.Perder returns the cost it booked, and the log shows that figure. The last
                // argument marks the loss as a police confiscation or as "outro".
                long custo = op.Perder(gCat[i], it.Nome, p.Qtd, p.Policia ? "policia" : "outro");
                Reg((p.Policia ? "a policia levou " : "perdi ") + p.Qtd + " " + Bonito(it.Nome).ToLower()
                    + " - perda de " + Mil(custo), Nivel.Aviso);
            }
            // Depois sits outside the using block, but a cancelled dialog returns inside it, so
            // Depois only runs after a recorded loss.
            Depois();
        }

        // ---------- VenderTudo ----------
        private void VenderTudo()
        {
            // The preview is taken from the current board prices. The long cast keeps the total
            // from overflowing int: for example, 3 fish at 1200 plus 5 at 800 gives q 8 and tot
            // 7600.
            int q = 0; long tot = 0;
            foreach (Stock.Item it in stock.Peixe)
                if (it.Total > 0) { q += it.Total; tot += (long)it.Total * it.Preco; }
            if (q == 0) return;
            if (Msg.Show(this, "Vendeste os " + q + " peixes por " + Mil(tot) + "?\n\n"
                + "(ao preço do quadro; se foi outro, usa o Vendi de cada um)",
                "Vendi todo o peixe", MessageBoxButtons.YesNo, MessageBoxIcon.Question)
                != DialogResult.Yes) return;
            Antes("venda de todo o peixe");
            int nq;
            // The count and value in the log come from op.VenderTudo, not from the preview, so
            // they match what was actually booked.
            long nv = op.VenderTudo(out nq);
            Reg("vendi todo o peixe: " + nq + " por " + Mil(nv), Nivel.Ok);
            Depois();
        }

        // ---------- PoliciaLevou ----------
        private void PoliciaLevou()
        {
            if (eng.ARodar)
            {
                // Confiscation is refused while the engine runs, because the baits and rods of a
                // live session would also be taken.
                AvisoAPescar("registar o que a polícia levou", "A polícia leva também o que estás a usar agora (as iscas e as canas da sessão).");
                return;
            }
            // Only positive counts become lines. Rods appear as one line whose count is the number
            // of rods marked Levo.
            List<Confisco.Linha> ls = new List<Confisco.Linha>();
            foreach (Stock.Item it in stock.Peixe) Juntar(ls, "peixe", it.Nome, it.Total);
            foreach (Stock.Item it in stock.Itens) Juntar(ls, "item", it.Nome, it.Total);
            foreach (Stock.Item it in stock.Isca) Juntar(ls, "isca", it.Nome, it.Total);
            // As canas contam pelas que levas.
            Canas cv = CanasDoEcra();
            int levo = 0;
            for (int i = 0; i < cv.Quantas; i++) if (cv.Levo[i]) levo++;
            Juntar(ls, "cana", "Canas que levavas", levo);
            // The dialog calls ValorPerda to price each line as the quantity changes.
            using (Confisco c = new Confisco(ls, delegate(Confisco.Linha l, int q) { return ValorPerda(l, q); }))
            {
                if (c.ShowDialog(this) != DialogResult.OK) return;
                bool algo = false;
                // If every quantity is zero, the method returns before Antes, so no empty undo
                // record is made.
                foreach (Confisco.Linha l in c.Linhas) if (l.Qtd.Value > 0) algo = true;
                if (!algo) return;
                Antes("o que a polícia levou");
                long tot = 0;
                foreach (Confisco.Linha l in c.Linhas)
                {
                    int q = (int)l.Qtd.Value;
                    if (q <= 0) continue;
                    // Rods go through PerderCanas, which prices and removes them one by one;
                    // everything else is booked through op.Perder with the reason "policia".
                    if (l.Cat == "cana") tot += PerderCanas(q);
                    else tot += op.Perder(l.Cat, l.Nome, q, "policia");
                }
                Reg("a policia levou coisas - perda de " + Mil(tot), Nivel.Aviso);
            }
            Depois();
        }
        private static void Juntar(List<Confisco.Linha> l, string cat, string nome, int tem)
        {
            // Zero or negative stock adds no line, so the dialog never offers something that is
            // not held.
            if (tem <= 0) return;
            Confisco.Linha x = new Confisco.Linha();
            x.Cat = cat; x.Nome = nome; x.Tem = tem;
            l.Add(x);
        }
        // O valor do que se perde: as canas pelo que lhes resta, as iscas pelo
        // que custaram, o resto pelo preço.
        private long ValorPerda(Confisco.Linha l, int q)
        {
            if (q <= 0) return 0;
            // Sums what is left of the first q rods marked Levo, in screen order. For example,
            // with q 2 and Levo false, true, true, it adds rods 1 and 2 and skips rod 0.
            if (l.Cat == "cana") { Canas tc = CanasDoEcra(); long tv = 0; for (int i = 0, k = 0; k < tc.Quantas && i < q; k++) if (tc.Levo[k]) { tv += tc.ValorQueResta(k); i++; } return tv; }
            Stock.Item it = stock.Achar(op.Lista(l.Cat), l.Nome);
            if (it == null) return 0;
            // Bait is priced at its rounded average cost, for example 3 baits at 4.4 gives 13.2,
            // which rounds to 13. Other items use quantity times board price.
            return l.Cat == "isca" ? (long)Math.Round(it.CustoMedio * q) : (long)q * it.Preco;
        }
        // Cada cana levada que se perde conta pelo valor que ainda lhe resta.
        private long PerderCanas(int q)
        {
            // Walks the rods in order and removes the first q marked Levo. Each one is logged to
            // diario as a loss with the reason "policia" and its remaining value, and the method
            // returns the sum of those values.
            Canas cs = CanasDoEcra();
            long v = 0; int i = 0;
            while (i < cs.Quantas && q > 0)
            {
                // Rods not being carried are skipped and cannot be confiscated.
                if (!cs.Levo[i]) { i++; continue; }
                long resta = cs.ValorQueResta(i);
                v += resta;
                diario.Juntar("perda", "cana", "Cana", 1, resta, "", "", "policia");
                // i is not advanced after Tirar, so the same index is checked again on the next
                // pass.
                cs.Tirar(i);
                q--;
            }
            // The changed rod set is written back to the screen; without this the removal would
            // only exist in the local copy.
            PorCanasNoEcra(cs);
            return v;
        }

        // ---------- Isca: comprar e vender ----------
        private void CompreiIsca(int i)
        {
            if (i >= stock.Isca.Count) return;
            Stock.Item it = stock.Isca[i];
            int q; int p;
            // The default quantity is 50 for bait whose name starts with "minhoca" and 10
            // otherwise. The suggested price is the current stock price.
            if (!Compra.Pedir(this, "Comprei " + Bonito(it.Nome).ToLower(),
                "Quantas compraste e a quanto cada?",
                it.Nome.ToLower().StartsWith("minhoca") ? 50 : 10, it.Preco, out q, out p)) return;
            Antes("compra de " + q + " " + it.Nome);
            op.ComprarIsca(it.Nome, q, p);
            Reg("comprei " + q + " " + it.Nome.ToLower() + " por " + Mil((long)q * p), Nivel.Aviso);
            Depois();
        }

        private void VendiIsca(int i)
        {
            if (i >= stock.Isca.Count) return;
            Stock.Item it = stock.Isca[i];
            // Nothing is offered for sale when none is held.
            if (it.Total <= 0) return;
            int q; int p;
            // Não se vende mais do que se tem.
            using (Compra c = new Compra("Vendi " + Bonito(it.Nome).ToLower(),
                "Quantas vendeste? (tens " + it.Total + ")", it.Total, it.Preco, null, 0, null, true))
            {
                // Maximo caps the quantity at the amount held, so a sale can never drive the stock
                // negative.
                c.Maximo(it.Total);
                if (c.ShowDialog(this) != DialogResult.OK) return;
                q = c.Qtd; p = c.Preco;
            }
            Antes("venda de " + q + " " + it.Nome);
            op.Vender("isca", it.Nome, q, p);
            Reg("vendi " + q + " " + it.Nome.ToLower() + " por " + Mil((long)q * p), Nivel.Ok);
            Depois();
        }

        // ---------- Despesas e correcoes ----------
        private void PagueiLicenca()
        {
            // Licença ou segunda via, cada uma com o seu preço.
            string escolha; int q, p;
            // Offers two choices. The delegate gives each its price from cfg: names starting with
            // "Seg" use PrecoSegundaVia and the rest use PrecoLicenca. The chosen name comes back
            // in escolha.
            if (!Compra.Escolher(this, "Paguei a licença", "O que pagaste?",
                new string[] { "Licença de pesca", "Segunda via" }, 0,
                delegate(string n) { return n.StartsWith("Seg") ? cfg.PrecoSegundaVia : cfg.PrecoLicenca; },
                1, false, 0, out escolha, out q, out p)) return;
            // The lowercased choice becomes the undo label, so the undo prompt names what was
            // paid.
            Antes(escolha.ToLower());
            op.Pagar(escolha, q, p);
            Reg("paguei " + escolha.ToLower() + ": " + Mil((long)q * p), Nivel.Aviso);
            Depois();
        }

        // Anular o último registo: os dados voltam a estar como antes dele.
        private void AnularUltimo()
        {
            // Undo is unavailable while the engine runs or when nothing is recorded.
            if (eng.ARodar || Seguranca.QuantosAnular == 0) return;
            if (!Msg.Perguntar(this, "Anular o último",
                "Anular: " + Seguranca.ProximoAnular + "?\n\nFica tudo como estava antes deste registo.",
                "Anular", "Manter"))
                return;
            string a;
            // a receives the description of the undone record, which is used in the log line.
            if (!Seguranca.Anular(cfg, out a)) return;
            // cfg is saved first, then every store is reloaded so the form shows the state the
            // undo left behind.
            cfg.Guardar();
            RecarregarDados();
            Reg("anulado: " + a, Nivel.Ok);
        }

        /// <summary>
        /// Reloads stock, history, diary and workshop from storage and rebuilds op over the new
        /// objects, then refreshes every view. Any Operacoes kept from before this call would point
        /// at stale objects.
        /// </summary>
        private void RecarregarDados()
        {
            stock = Stock.Carregar();
            hist = Historico.Carregar();
            diario = Diario.Carregar();
            // A workshop that fails to load is replaced by an empty one, so a bad file does not
            // stop the reload.
            try { ofi = Oficina.Carregar(); } catch { ofi = new Oficina(); }
            // op must be built after all four loads, because it holds references to them.
            op = new Operacoes(cfg, stock, ofi, hist, diario);
            PorCanasNoEcra(Canas.Ler(cfg.Canas, cfg.LancesPorCana));
            try { PrecosDoQuadroNoBalanco(); } catch { }
            // Each stored value is clamped into the control's range before assignment, since
            // NumericUpDown throws when Value is outside Minimum and Maximum. The fields checked
            // against null are the controls that may not have been built yet.
            if (nPrecoCana != null) nPrecoCana.Value = Math.Min(nPrecoCana.Maximum, Math.Max(0, cfg.PrecoCana));
            if (dPrecoArm != null) dPrecoArm.Value = Math.Min(dPrecoArm.Maximum, Math.Max(0, cfg.PrecoArmadilha));
            if (nFomeIni != null) nFomeIni.Value = Math.Min(nFomeIni.Maximum, Math.Max(0, cfg.FomeInicial));
            if (nSedeIni != null) nSedeIni.Value = Math.Min(nSedeIni.Maximum, Math.Max(0, cfg.SedeInicial));
            // The food and drink counts are only clamped from above.
            if (nComidas != null) nComidas.Value = Math.Min(nComidas.Maximum, cfg.Comidas);
            if (nBebidas != null) nBebidas.Value = Math.Min(nBebidas.Maximum, cfg.Bebidas);
            MostrarStock(); EncherIscas(); MostrarPrecos(); MostrarHistorico(); RecalcularCanas(); RecalcularBalanco();
            MostrarMeuPeixe(); if (oTenho != null) MostrarOficina(); MostrarResultados(); MostrarGuia();
        }

        // ---------- A pesca por apanhar ----------
        // Quando uma sessão acabou sem se dizer o que se apanhou (Fora, o X),
        // fica aqui à vista até se dizer.
        private void MontarPendente(TabPage t)
        {
            // Builds the banner for a session that ended without its catch being reported. It
            // starts hidden, and its button opens the catch dialog for the first unreported
            // session.
            cPendente = Uf.Grupo("Falta dizer o que apanhaste", 16, 16, 900, 70);
            lPendente = Uf.Rot(string.Empty, 16, 34, 560, Tema.Texto, 10f, FontStyle.Regular);
            bPendente = Uf.Bot("Dizer agora", 620, 30, 170, 30, Tema.Amarelo);
            bPendente.Cheio = true;
            bPendente.Click += delegate
            {
                Historico.Linha h = hist.PorRegistar();
                if (h != null) AbrirApanhado(h);
            };
            cPendente.Controls.Add(lPendente);
            cPendente.Controls.Add(bPendente);
            cPendente.Visible = false;
            t.Controls.Add(cPendente);
        }
        private bool PendenteVisivel
        {
            // True only when the banner exists, the engine is idle and an unreported session
            // remains.
            get { return cPendente != null && !eng.ARodar && hist.PorRegistar() != null; }
        }
        private void MostrarPendente()
        {
            if (cPendente == null) return;
            // While the engine runs, the banner behaves as if nothing were pending.
            Historico.Linha h = eng.ARodar ? null : hist.PorRegistar();
            string id = h == null ? string.Empty : h.Id;
            // This is called on every tick, so the label and layout are only redone when the
            // pending session's id changes; an empty id means none.
            if (id == pendenteAntes) return;
            pendenteAntes = id;
            if (h != null)
                lPendente.Text = "Sessão de " + h.Inicio.ToString("dd/MM 'às' HH:mm")
                    + " com " + (h.Isca ?? string.Empty).ToLower() + ": a app contou "
                    + (h.Verdes > 0 ? h.Verdes : h.Disparos) + " peixes.";
            DisporInicio();
        }
        // Diz o que se apanhou numa sessão (ou numa pesca registada à mão, com
        // l a null). Fechar o diálogo sem confirmar não regista nada e a
        // pendência continua à vista.
        private void AbrirApanhado(Historico.Linha l)
        {
            // A session already reported is not reopened.
            if (l != null && l.Registado) return;
            // The flag blocks a second dialog from opening while one is already up, for example
            // from the banner button and a tick together. The finally clears it even on errors.
            if (aAbrirApanhado) return;
            aAbrirApanhado = true;
            try
            {
                // With l null this is a manual record, and the bait comes from the current session
                // choice.
                string iscaNome = l != null ? l.Isca : NomeDaIsca();
                using (Apanhado ap = new Apanhado(cfg, stock, new Contas(hist, diario), l, iscaNome))
                {
                    // Com a janela minimizada o diálogo ficava escondido: traz
                    // a janela para a frente.
                    try
                    {
                        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                        Activate();
                    }
                    catch { }
                    // Cancelling records nothing and refreshes the banner, so the session stays
                    // pending.
                    if (ap.ShowDialog(this) != DialogResult.OK)
                    {
                        if (l != null) Reg("fica para depois: no Pescar ha um botao para dizer o que apanhaste", Nivel.Info);
                        MostrarPendente();
                        return;
                    }
                    Antes(l != null ? "o que apanhei na sessão das " + l.Inicio.ToString("HH:mm") : "a pesca registada à mão");
                    if (l != null) op.Registar(l, ap.Resultado);
                    else l = op.RegistarAMao(ap.Isca, ap.IscasGastas, ap.Resultado);
                    int peixes = 0;
                    foreach (Operacoes.Apanha a in ap.Resultado) peixes += a.Qtd;
                    Reg("registado: " + peixes + " apanhado" + (peixes == 1 ? string.Empty : "s")
                        + " - " + Mil(l.Bruto) + " de peixe, sessao "
                        + (l.LucroReal >= 0 ? "+" : string.Empty) + Mil(l.LucroReal), l.LucroReal >= 0 ? Nivel.Ok : Nivel.Aviso);
                    // EmIscas above zero means caught bait took on this session's cost, and a note
                    // says so.
                    if (l.EmIscas > 0)
                        Reg("as iscas que apanhaste ficaram com o custo desta pescaria (" + Mil(l.EmIscas) + ")", Nivel.Info);
                    // Comparar returns an empty string when there is nothing to report, and then
                    // no line is logged.
                    string quadro = new Contas(hist, diario).Comparar(l);
                    if (quadro.Length > 0) Reg(quadro, Nivel.Destaque);
                    MostrarHistorico();
                    Depois();
                    MostrarResultados();
                    MostrarPendente();
                }
            }
            catch (Exception ex) { Falhou("o que apanhaste", ex); }
            finally { aAbrirApanhado = false; }
        }
        protected override void OnShown(EventArgs e)
        {
            // Depois de a janela aparecer, as janelas de cada separador criam-se
            // aos poucos, um separador a cada tique.
            base.OnShown(e);
            // Native windows of each tab are created one tab per 60 ms tick after the form
            // appears. The counter i is shared with the tick handler.
            System.Windows.Forms.Timer t = new System.Windows.Forms.Timer();
            t.Interval = 60;
            int i = 0;
            t.Tick += delegate
            {
                try
                {
                    // Once every tab is done, or tabs is null, the timer stops and is disposed. An
                    // exception stops the timer without disposing it.
                    if (tabs == null || i >= tabs.TabPages.Count) { t.Stop(); t.Dispose(); return; }
                    CriarJanelas(tabs.TabPages[i++]);
                }
                catch { t.Stop(); }
            };
            t.Start();
        }
        private static void CriarJanelas(Control c)
        {
            // Reading Handle forces the native window to be created. The recursion does the same
            // for every child control.
            IntPtr w = c.Handle;
            foreach (Control f in c.Controls) CriarJanelas(f);
        }
        // Escurece a janela uma vez e regista as teclas de atalho.
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Rolos.Escurecer runs only on the first handle creation, while the hotkeys are
            // registered again on every new handle.
            if (!rolosFeitos) { rolosFeitos = true; Rolos.Escurecer(this); }
            if (atalhos == null) return;
            atalhos.Registar(Handle, cfg.TeclaArrancar, cfg.TeclaSair);
            Reg("teclas " + Teclas.Nome(cfg.TeclaArrancar) + " e " + Teclas.Nome(cfg.TeclaSair)
                + " prontas (" + atalhos.Resumo + ")", Nivel.Info);
        }
        protected override void OnHandleDestroyed(EventArgs e)
        {
            // Hotkeys are released before the handle goes away, pairing with the registration in
            // OnHandleCreated.
            if (atalhos != null) atalhos.Largar();
            base.OnHandleDestroyed(e);
        }
        protected override void WndProc(ref Message m)
        {
            // WParam holds the hotkey id. When atalhos handles the message it is swallowed, and
            // the base window procedure never sees it.
            if (m.Msg == Atalhos.WM_HOTKEY && atalhos != null && atalhos.Mensagem(m.WParam.ToInt32())) return;
            base.WndProc(ref m);
        }
        private void TickAvisos()
        {
            // A sound can be queued by setting somPendente to 1. It plays once here and is
            // cleared.
            if (somPendente == 1) { somPendente = 0; Sons.Tocar(Som.Ultimo, cfg.Sons); }
            Stats st = eng.St;
            if (eng.Activo)
            {
                // Warns once, when either the food count or the drink count is 1 or less.
                if (cfg.GerirFome && !avisouComida && (cfg.Comidas <= 1 || cfg.Bebidas <= 1))
                {
                    avisouComida = true;
                    Sons.Tocar(Som.Comida, cfg.Sons);
                    Reg("a comida ou a bebida esta a acabar", Nivel.Aviso);
                }
                // Warns once when 10 or fewer casts remain. For example, with a limit of 200 and
                // 192 casts made, it plays the sound and logs "faltam 8".
                if (!avisouIscas && st.LimiteLances > 0 && st.LimiteLances - st.Lances <= 10)
                {
                    avisouIscas = true;
                    Sons.Tocar(Som.Iscas, cfg.Sons);
                    Reg("faltam " + Math.Max(0, st.LimiteLances - st.Lances) + " lancamentos para acabar o que levas", Nivel.Aviso);
                }
            }
            TickAgua();
            // The stop button has three labels, depending on whether a final stop was asked for,
            // whether the engine runs, or neither.
            string tp = eng.UltimoPedido ? "Parar já" : eng.ARodar ? "Parar no fim" : "Parar";
            if (vistaJogador) tp += "   (" + Teclas.Nome(cfg.TeclaSair) + ")";
            // The text and tooltip are set only when they differ, since this runs every tick.
            if (bParar.Text != tp)
            {
                bParar.Text = tp;
                Uf.Dicas.SetToolTip(bParar, eng.UltimoPedido ? "Pára já, sem esperar pelo peixe"
                    : "Acaba o peixe que está na linha e pausa (outra vez: pára já)");
            }
            if (bRepetir != null)
            {
                // Repeat is enabled only while idle and when a previous preparation was saved.
                bool pode = !eng.ARodar && (cfg.UltimaPrep ?? string.Empty).Length > 0;
                if (bRepetir.Enabled != pode) bRepetir.Enabled = pode;
            }
            MostrarPendente();
            MostrarPainel();
        }
        private Caixa MontarEscolhaIsca()
        {
            gIsca = Uf.Grupo("Com que isca vais pescar?", 0, 12, CW, 188);
            for (int i = 0; i < 3; i++)
            {
                // Each button's handler gets its own copy of the index. Capturing i would make
                // every handler see 3 once the loop ended.
                int cx = i;
                bIsca[i] = Uf.Bot(string.Empty, 16 + i * 144, CGAP, 136, 40, Tema.Azul);
                bIsca[i].Font = Tema.F(10, FontStyle.Bold);
                bIsca[i].Click += delegate { EscolherIsca(cx); };
                lIscaCusto[i] = Uf.Rot(string.Empty, 16 + i * 144, 74, 136, Tema.Apagado, 8.5f, FontStyle.Regular);
                lIscaCusto[i].TextAlign = ContentAlignment.MiddleCenter;
                gIsca.Controls.Add(bIsca[i]); gIsca.Controls.Add(lIscaCusto[i]);
            }
            // A previsão são duas linhas.
            lPrev1 = Uf.Rot(string.Empty, 16, 98, 424, Tema.Verde, 9.5f, FontStyle.Bold);
            lPrev1.Height = 42;
            lPrev2 = Uf.Rot(string.Empty, 16, 142, 424, Tema.Fraco, 9f, FontStyle.Regular);
            lPrev2.Height = 38;
            gIsca.Controls.Add(lPrev1); gIsca.Controls.Add(lPrev2);
            return gIsca;
        }
        private void MostrarEscolhaIsca()
        {
            if (gIsca == null) return;
            List<string> lst = Catalogo.Iscas(cfg);
            string nome = NomeDaIsca();
            // Only the first three catalogue baits get buttons; any extra slots are hidden.
            for (int i = 0; i < 3; i++)
            {
                bool ocup = i < lst.Count;
                bIsca[i].Visible = lIscaCusto[i].Visible = ocup;
                if (!ocup) continue;
                nomeIsca[i] = lst[i];
                Stock.Item it = stock.Achar(stock.Isca, lst[i]);
                int q = it != null ? it.Total : 0;
                string txt = lst[i] + "  ·  " + q;
                if (bIsca[i].Text != txt) bIsca[i].Text = txt;
                // The selected bait is matched case-insensitively against the session bait, and a
                // repaint happens only when the fill state changes.
                bool sel = string.Compare(lst[i], nome, true) == 0;
                if (bIsca[i].Cheio != sel) { bIsca[i].Cheio = sel; bIsca[i].Invalidate(); }
                // A non-zero count guarantees it is non-null here, so CustoMedio is safe to read.
                lIscaCusto[i].Text = q > 0 ? "custou " + Mil((long)Math.Round(it.CustoMedio)) + " cada" : "não tens";
            }
            Previsao(); MostrarPreparaJogador();
        }
        private void EscolherIsca(int i)
        {
            // The flag stops re-entry while SelectedIndex is being changed below.
            if (aEscolherIsca || nomeIsca[i] == null || cbIsca == null) return;
            if (string.Compare(nomeIsca[i], NomeDaIsca(), true) == 0) return;
            if (eng.ARodar)
            {
                if (Msg.Show(this, "Estás a meio de uma sessão com " + NomeDaIsca().ToLower()
                    + ".\n\nTermino esta sessão para começares outra com "
                    + nomeIsca[i].ToLower() + "?", "Mudar de isca",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return;
                // Switching bait mid-session stops the engine and records the session before the
                // new bait is selected.
                eng.Parar(); RegistarSessao("mudou de isca");
            }
            aEscolherIsca = true;
            try
            {
                for (int k = 0; k < cbIsca.Items.Count; k++)
                    if (string.Compare(cbIsca.Items[k].ToString(), nomeIsca[i], true) == 0) cbIsca.SelectedIndex = k;
                // The saved session bait is read back from the combo box, so it is whatever the
                // combo actually selected.
                cfg.IscaSessao = NomeDaIsca(); cfg.Guardar();
            }
            finally { aEscolherIsca = false; }
            MostrarEscolhaIsca();
        }

        // Tempo que dá pescar com o que se leva: manda o que acaba primeiro,
        // as iscas, as canas, a comida ou a bebida. Em minutos.
        private void Previsao()
        {
            if (lPrev1 == null) return;
            string isca = NomeDaIsca();
            Contas c = new Contas(hist, diario);
            // Seconds per cast come from this bait's history, falling back to all baits, and then
            // to a fixed 22 seconds.
            double segLance = c.SegPorLance(isca);
            if (segLance <= 0) segLance = c.SegPorLance(null);
            if (segLance <= 0) segLance = 22.0;
            double min = double.MaxValue;
            string que = string.Empty;
            int iscas = IscasNoBolso();
            // Minutes equal count times seconds per cast divided by 60; for example, 40 baits at
            // 30 s gives 20 minutes. The smallest result wins and que names it.
            if (iscas > 0) { min = iscas * segLance / 60.0; que = "as iscas"; }
            int lances = CanasDoEcra().Lances();
            if (lances > 0 && lances * segLance / 60.0 < min) { min = lances * segLance / 60.0; que = "as canas"; }
            // Unbuilt controls fall back to the stored settings.
            bool gerir = kFome != null ? kFome.Checked : cfg.GerirFome;
            bool parar = kPararSemComida != null ? kPararSemComida.Checked : cfg.PararSemComida;
            if (gerir && parar)
            {
                double fome = nFomeIni != null ? (double)nFomeIni.Value : cfg.FomeInicial;
                double sede = nSedeIni != null ? (double)nSedeIni.Value : cfg.SedeInicial;
                int comidas = nComidas != null ? (int)nComidas.Value : cfg.Comidas;
                int bebidas = nBebidas != null ? (int)nBebidas.Value : cfg.Bebidas;
                int ganhoC = nGanhoC != null ? (int)nGanhoC.Value : cfg.GanhoComida;
                int ganhoB = nGanhoB != null ? (int)nGanhoB.Value : cfg.GanhoBebida;
                int limiarF = nLimiarF != null ? (int)nLimiarF.Value : cfg.LimiarFome;
                // For example, hunger 80, threshold 20, 2 foods worth 30 each gives (60 + 60) /
                // 1.3, about 92 minutes. The drink line uses cfg.LimiarSede directly, since it has
                // no control.
                double minComida = (Math.Max(0.0, fome - limiarF) + comidas * ganhoC) / 1.3;
                double minBebida = (Math.Max(0.0, sede - cfg.LimiarSede) + bebidas * ganhoB) / 0.4;
                if (minComida < min) { min = minComida; que = "a comida"; }
                if (minBebida < min) { min = minBebida; que = "a bebida"; }
            }
            // Zero bait carried takes priority over any other estimate.
            if (iscas == 0)
            {
                lPrev1.Text = "Diz aqui em baixo quantas " + isca.ToLower() + "s levas para saber quanto tempo dá.";
                lPrev1.ForeColor = Tema.Amarelo;
            }
            else if (que.Length == 0)
            {
                lPrev1.Text = "Diz quantas iscas levas para saber quanto tempo dá.";
                lPrev1.ForeColor = Tema.Fraco;
            }
            else
            {
                lPrev1.Text = "Com o que levas pescas ~" + Relogio(TimeSpan.FromMinutes(min)) + ". Acaba primeiro: " + que + ".";
                // Under 15 minutes is shown in yellow.
                lPrev1.ForeColor = min < 15 ? Tema.Amarelo : Tema.Verde;
            }
            Contas.Rende r = c.Rendimento(isca, delegate(string n) { return PrecoHoje(n); });
            // Rates are only shown with at least one session and 0.2 hours of data.
            if (r.Sessoes > 0 && r.Horas >= 0.2)
            {
                lPrev2.Text = "Com " + isca.ToLower() + " costumas apanhar ~" + r.PeixesHora.ToString("0") + "/h, a valer ~" + Mil((long)r.ValorHora) + " por hora (" + r.Sessoes + " sessões).";
            }
            else lPrev2.Text = "Ainda não há sessões registadas com " + isca.ToLower() + " para comparar.";
        }

        /// <summary>
        /// The stock price is used when positive; otherwise the catalogue price is used.
        /// </summary>
        private int PrecoHoje(string nome)
        {
            Stock.Item it = stock.Achar(stock.Isca, nome);
            if (it != null && it.Preco > 0) return it.Preco;
            return Catalogo.PrecoDe(cfg, nome);
        }

        // ---------- Repetir o que funcionou ----------
        private void GuardarUltimaPrep()
        {
            // Stored as four pipe-separated fields: bait, bait count, food and drinks. For example
            // "Name|40|3|2".
            cfg.UltimaPrep = NomeDaIsca() + "|" + IscasNoBolso() + "|" + cfg.Comidas + "|" + cfg.Bebidas;
        }
        private void RepetirUltima()
        {
            if (eng.ARodar) return;
            string[] v = (cfg.UltimaPrep ?? string.Empty).Split('|');
            // Fewer than four fields means nothing usable was saved, so the method does nothing.
            if (v.Length < 4) return;
            for (int i = 0; i < cbIsca.Items.Count; i++)
                if (string.Compare(cbIsca.Items[i].ToString(), v[0], true) == 0) cbIsca.SelectedIndex = i;
            Stock.Item isco = IscaDaSessao();
            int quer = Pasta.I(v[1]);
            if (isco != null && quer > 0)
            {
                // The amount taken is capped by stock: wanting 40 while holding 25 takes 25.
                int iscas = Math.Min(quer, isco.Total);
                stock.Acertar(isco, isco.Total - iscas, iscas); stock.Guardar(); MostrarIscasSes(); MostrarStock();
            }
            // Food and drinks are clamped only at Maximum before assignment.
            if (nComidas != null) nComidas.Value = Math.Min(nComidas.Maximum, Pasta.I(v[2]));
            if (nBebidas != null) nBebidas.Value = Math.Min(nBebidas.Maximum, Pasta.I(v[3]));
            Reg("como da ultima vez: " + v[0].ToLower() + ", " + IscasNoBolso() + " iscas, " + v[2] + " comidas e " + v[3] + " bebidas", Nivel.Info);
            // A shortfall is logged as a warning, and the session still starts with what was
            // taken.
            if (isco != null && quer > IscasNoBolso())
                Reg("so tens " + IscasNoBolso() + " " + v[0].ToLower() + " - levas essas", Nivel.Aviso);
            Arrancar();
        }
}
}
