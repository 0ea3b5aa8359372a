/*
 * These are the main form's action handlers for the workshop. Each handler takes input from a
 * modal dialog, returns early on cancel or when nothing changed, and then applies the change to
 * ofi, stock, cfg, diario or op. Recorded actions run in the same order: Antes with a description,
 * the changes, a Reg entry, then Depois. Price edits skip that pair: they save the owning object
 * and call Calcular. The trap timer keeps its start time as a UTC string in cfg.ArmadilhasDesde.
 * TickAgua polls it, repaints through MostrarAgua only when the short text changes, and uses
 * aguaAvisou so the ready alert fires once per timing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Windows.Forms;

namespace PescaAuto
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Stores the price typed in row i as the material's market price, refreshes that row's
        /// value cell, saves the workshop and recalculates.
        /// </summary>
        void PrecoMaterial(int i)
        {
            if (aMostrarOficina || i >= ofi.Materiais.Count) return;   // a escutar pode disparar enquanto se reconstrói
            ofi.Materiais[i].Mercado = (int)oMatPreco[i].Value;
            // The value cell shows "-" unless both quantity and market price are positive, so a
            // material with 0 in stock or no price shows no value.
            oMatValor[i].Text = ofi.Materiais[i].Qtd > 0 && ofi.Materiais[i].Mercado > 0 ? Mil(ofi.Materiais[i].Valor) : "-";
            ofi.Guardar();
            Calcular();
        }

        /// <summary>
        /// Copies the crab bait price from its editor into stock. Nothing happens while the
        /// workshop view is being rebuilt, or if stock has no "Caranguejo" item under Isca.
        /// </summary>
        void PrecoCaranguejo()
        {
            if (aMostrarOficina) return;
            Stock.Item c = stock.Achar(stock.Isca, "Caranguejo");
            if (c == null) return;
            c.Preco = (int)oPrecoCar.Value;
            stock.Guardar();
            MostrarStock();
            Calcular();
            MostrarResultados();
        }

        /// <summary>
        /// Copies the «Receitas e loja» editors into cfg, saves, and rebuilds the workshop view from
        /// the new recipes.
        /// </summary>
        void LerReceitas()
        {
            if (dRecCana == null) return;   // a caixa «Receitas e loja» não foi construída: não há nada a guardar
            cfg.ReceitaCana             = dRecCana.Text.Trim();
            cfg.ReceitaArmadilha        = dRecArm.Text.Trim();
            cfg.PrecoArmadilha          = (int)dPrecoArm.Value;
            cfg.CaranguejosPorArmadilha = (int)dPorArm.Value;
            cfg.PrecoLicenca           = (int)dLicenca.Value;
            cfg.PrecoSegundaVia        = (int)dSegunda.Value;
            // An empty bait box keeps the previous IscaDa value, while the recipe and item texts
            // are stored even when empty.
            if (dIscaDa.Text.Trim().Length > 0) cfg.IscaDa = dIscaDa.Text.Trim();
            cfg.Itens = dItens.Text.Trim();
            // dReciclar gets its own null check, because it can be null even when the other
            // «Receitas e loja» editors exist.
            if (dReciclar != null) cfg.Reciclar = dReciclar.Text.Trim();
            cfg.Guardar();
            MostrarOficina();   // os custos e o «Tenho» são calculados com as receitas atuais
        }

        /// <summary>
        /// Records a marketplace purchase of one material. Every known material is offered, not
        /// only those in stock, and the delegate suggests its market price (0 if the name is not
        /// found).
        /// </summary>
        void ComprarMateriais()
        {
            List<string> nomes = new List<string>();
            foreach (Oficina.Material m in ofi.Materiais) nomes.Add(m.Nome);
            if (nomes.Count == 0) return;
            string item; int qtd, preco;
            if (!Compra.Escolher(this, "Comprei materiais", "O que compraste no marketplace?", nomes.ToArray(),
                0, delegate(string n) { Oficina.Material m = ofi.Achar(n); return m != null ? m.Mercado : 0; }, 10, false, 0, out item, out qtd, out preco)) return;
            Antes("compra de " + qtd + " " + item);
            ofi.ComprarMaterial(stock, item, qtd, preco);
            // The total is computed as long: 50,000 units at 100,000 each gives 5,000,000,000,
            // which would overflow an int.
            diario.Juntar("compra", "material", item, qtd, (long)qtd * preco, "", "", "");
            Reg(string.Format("comprei {0} {1} a {2} cada ({3})", qtd, item, Mil(preco), Mil((long)qtd * preco)), Nivel.Aviso);
            Depois();
        }

        // O preço de compra na loja: grava já.
        void MudarPrecoLoja(int k)
        {
            // k == 1 selects the trap price; any other value selects the rod price.
            bool arm = k == 1;
            int v;
            // The prompt starts from the stored price and accepts 0 to 100,000,000.
            if (!Pergunta.Pedir(this, arm ? "Armadilha na loja" : "Cana na loja", "Quanto custa " + (arm ? "uma armadilha" : "uma cana") + " na loja do jogo?",
                arm ? cfg.PrecoArmadilha : cfg.PrecoCana, 0, 100000000, out v)) return;
            // The editor only exists once its page is built, and it is clamped to its Maximum,
            // while cfg keeps the full value that was typed.
            if (arm) { cfg.PrecoArmadilha = v; if (dPrecoArm != null) dPrecoArm.Value = Math.Min(dPrecoArm.Maximum, v); }
            else { cfg.PrecoCana = v; if (nPrecoCana != null) nPrecoCana.Value = Math.Min(nPrecoCana.Maximum, v); }
            cfg.Guardar();
            Calcular();
        }

        // O que o jogo mostra sobrepõe-se ao que o programa soma: para acertar contas, dá-se-lhe a mão.
        // Corrige a quantidade e o preço do dia; não mexe no caixa, que continua a contar o que se fez.
        void CorrigirMaterial(int i)
        {
            if (i >= ofi.Materiais.Count) return;
            Oficina.Material m = ofi.Materiais[i];
            int qtd, preco;
            // The dialog starts from the current quantity and market price.
            using (Acertar a = new Acertar(m.Nome, m.Qtd, true, m.Mercado, "Preço hoje",
                "Os que tens a mais entram sem custo (já os tinhas). Não mexe no dinheiro: compras e vendas registam-se nos botões de baixo."))
                if (a.ShowDialog(this) != DialogResult.OK) return; else { qtd = a.Qtd; preco = a.Preco; }
            // Nothing is recorded when both quantity and price come back unchanged.
            if (qtd == m.Qtd && preco == m.Mercado) return;
            Antes("correção de " + m.Nome);
            op.AcertarMaterial(m.Nome, qtd, preco);
            Reg(string.Format("corrigi {0}: {1}", m.Nome.ToLower(), qtd), Nivel.Ok);
            Depois();
        }

        void CorrigirArmadilhas()
        {
            int qtd, preco;
            // Traps have no price field here (false, 0), so only the quantity is compared below.
            using (Acertar a = new Acertar("Armadilhas", ofi.Armadilhas, false, 0, "",
                "As que tens a mais entram sem custo; as que tens a menos saem com o que custaram. Roubadas registam-se em «Fui às armadilhas»."))
                if (a.ShowDialog(this) != DialogResult.OK) return; else { qtd = a.Qtd; preco = a.Preco; }
            if (qtd == ofi.Armadilhas) return;
            Antes("correção das armadilhas");
            op.AcertarArmadilhas(qtd);
            Reg("corrigi as armadilhas: " + qtd, Nivel.Ok);
            Depois();
        }

        /// <summary>
        /// Records a sale. Only materials with a positive quantity are offered.
        /// </summary>
        void VendiMateriais()
        {
            List<string> nomes = new List<string>();
            foreach (Oficina.Material m in ofi.Materiais) if (m.Qtd > 0) nomes.Add(m.Nome);
            if (nomes.Count == 0) return;
            string item; int qtd, preco;
            using (Compra a = new Compra("Vendi materiais", "O que vendeste, quantos e a quanto cada?", 1, 0, nomes.ToArray(), 0,
                delegate(string n) { Oficina.Material m = ofi.Achar(n); return m != null ? m.Mercado : 0; }, true))
            {
                // The dialog is given each material's current quantity, so it can cap the amount
                // sold per item.
                a.LimitarPor(delegate(string n) { Oficina.Material m = ofi.Achar(n); return m != null ? m.Qtd : 0; });
                if (a.ShowDialog(this) != DialogResult.OK) return; else { item = a.Item; qtd = a.Qtd; preco = a.Preco; }
            }
            Antes("venda de " + qtd + " " + item);
            // qtd is replaced by the amount op.VenderMaterial reports, and the log uses that
            // figure; zero or less ends the method without a log entry.
            qtd = op.VenderMaterial(item, qtd, preco);
            if (qtd <= 0) return;
            Reg(string.Format("vendi {0} {1} a {2} cada ({3})", qtd, item.ToLower(), Mil(preco), Mil((long)qtd * preco)), Nivel.Ok);
            Depois();
        }

        /// <summary>
        /// Records rods or traps bought ready-made in the game shop, suggesting the remembered shop
        /// price for each.
        /// </summary>
        void ComprarNaLoja()
        {
            string item; int qtd, preco;
            if (!Compra.Escolher(this, "Comprei na loja", "Compraste canas ou armadilhas já feitas?", new string[] { "Cana", "Armadilha" },
                0, delegate(string n) { return Oficina.EhArmadilha(n) ? cfg.PrecoArmadilha : cfg.PrecoCana; }, 1, false, 0, out item, out qtd, out preco)) return;
            // Only rod purchases must pass CanasLivres; trap purchases go ahead without it.
            if (!Oficina.EhArmadilha(item) && !CanasLivres()) return;
            Antes("compra de " + qtd + " " + item.ToLower() + (qtd == 1 ? "" : "s"));
            if (Oficina.EhArmadilha(item))
            {
                // Traps enter stock as a generic purchase, while rods below go through
                // ComprarCanas and are also added to the on-screen rod list.
                stock.Comprar(null, "Armadilha", qtd, preco, false);
                ofi.ComprarNaLoja("Armadilha", qtd, preco);
                // A positive price paid becomes the new remembered shop price; a price of 0 keeps
                // the old one.
                if (preco > 0) { cfg.PrecoArmadilha = preco; if (dPrecoArm != null) dPrecoArm.Value = Math.Min(dPrecoArm.Maximum, preco); }
                diario.Juntar("compra", "armadilha", "Armadilha", qtd, (long)qtd * preco, "", "", "");
                Reg(string.Format("comprei {0} armadilha{1} por {2}", qtd, qtd == 1 ? "" : "s", Mil((long)qtd * preco)), Nivel.Aviso);
            }
            else
            {
                stock.ComprarCanas(qtd, preco);
                ofi.ComprarNaLoja("Cana", qtd, preco);
                if (preco > 0) { cfg.PrecoCana = preco; if (nPrecoCana != null) nPrecoCana.Value = Math.Min(nPrecoCana.Maximum, preco); }
                diario.Juntar("compra", "cana", "Cana", qtd, (long)qtd * preco, "", "", "");
                EntrarCanas(qtd, preco);
                Reg(string.Format("comprei {0} cana{1} por {2}", qtd, qtd == 1 ? "" : "s", Mil((long)qtd * preco)), Nivel.Aviso);
            }
            Depois();
        }

        // O diálogo do jogo mostra quanto fica um de cada fabrico e quanto se gastará no total.
        // Aqui torna-se um registo: consome os materiais e calcula quanto custou cada uma.
        void Fiz()
        {
            int qtd;
            long taxa;
            bool arm, soTaxa;
            using (Fabrico f = new Fabrico(cfg.PrecoCana, cfg.TaxaCana, cfg.PrecoArmadilha, cfg.TaxaArmadilha))
            {
                if (f.ShowDialog(this) != DialogResult.OK) return;
                arm = f.Armadilha; qtd = f.Qtd; taxa = f.Taxa; soTaxa = f.SoTaxa;
            }
            string item = arm ? "Armadilha" : "Cana";
            // RecArm and RecCana supply the parts list used for both the shortage check and
            // ofi.Fazer.
            Receita rec = arm ? RecArm : RecCana;
            if (!arm && !CanasLivres()) return;

            // Sem os materiais necessários não há fabrico: diz-se o que falta.
            if (!soTaxa && ofi.DaPara(rec, stock) < qtd)
            {
                List<string> falta = new List<string>();
                foreach (Receita.Parte p in rec.Partes)
                {
                    // Example: a part needing 3 per item with qtd 4 gives n = 12; having 7 adds "5
                    // <name>" to the list of what is missing.
                    int n = p.Qtd * qtd, tenho = ofi.Tenho(p.Nome, stock);
                    if (tenho < n) falta.Add((n - tenho) + " " + p.Nome);
                }
                Msg.Show(this, "Não chega para " + qtd + " " + item.ToLower() + (qtd == 1 ? "" : "s") + ".\n\nFalta: " + string.Join(", ", falta.ToArray())
                    + "\n\nSe os compraste, regista primeiro em \"Comprei materiais\" (ou corrige o «Tenho»).", "Pesca Auto", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Integer division rounds down: a fee of 1000 for 3 items gives 333 each. A qtd of 0
            // gives 0 and avoids dividing by zero.
            long taxaCada = qtd > 0 ? taxa / qtd : 0;
            Antes((soTaxa ? "taxa de fabrico de " : "fiz ") + qtd + " " + item.ToLower() + (qtd == 1 ? "" : "s"));

            // A taxa é dinheiro que sai: regista-se como compra no stock e no diário, e guarda-se a taxa por unidade.
            Action aTaxa = delegate()
            {
                // The delegate is shared by both branches below, so the fee-only path and the full
                // craft record the fee the same way.
                if (taxa <= 0) return;
                string motivo = "Taxa de fabrico (" + item.ToLower() + ")";
                // When the fee splits evenly, stock gets qtd entries at taxaCada. Otherwise, as
                // with 333 × 3 = 999 against 1000, it gets a single entry for the whole fee, so
                // the stock total still equals taxa.
                if (taxaCada * qtd == taxa) stock.Comprar(null, motivo, qtd, (int)taxaCada, false);
                else stock.Comprar(null, motivo, 1, (int)taxa, false);
                diario.Juntar("compra", "fabrico", motivo, qtd, taxa, "", "", "cobraram menos o que devolveram");
                // The per-unit fee remembered for the next craft is the rounded-down value, e.g.
                // 333.
                if (arm) cfg.TaxaArmadilha = (int)taxaCada; else cfg.TaxaCana = (int)taxaCada;
            };

            if (soTaxa)
            {
                // O jogo já levou por isto: o dinheiro saiu, os materiais não, e o custo das que se fabricaram antes sobe.
                aTaxa();
                if (arm) ofi.CustoArmadilhas += taxa;
                else
                {
                    ofi.CustoCanas += taxa;
                    Canas tela = CanasDoEcra();
                    // Adds taxaCada to the last qtd rods in the screen list, walking back from the
                    // end: with 5 rods and qtd 2, indices 4 and 3 change. If the list is shorter
                    // than qtd, it stops at index 0.
                    for (int i = tela.Quantas - 1, n = 0; i >= 0 && n < qtd; i--, n++) tela.Custo[i] = tela.CustoDe(i) + taxaCada;
                    PorCanasNoEcra(tela);
                }
                Reg(string.Format("taxa de fabrico de {0} {1}{2}: {3} ({4} cada)", qtd, item.ToLower(), qtd == 1 ? "" : "s", Mil(taxa), Mil(taxaCada)), Nivel.Aviso);
                Depois();
                return;
            }

            long custoCada;
            string erro;
            // Fazer consumes the materials and returns the material cost per unit; when it returns
            // false, its reason is shown and nothing further is recorded.
            if (!ofi.Fazer(rec, qtd, stock, out custoCada, out erro)) { Msg.Show(this, "Não consegui fazer (" + erro + ").", "Pesca Auto", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            aTaxa();
            if (arm) ofi.CustoArmadilhas += taxa; else ofi.CustoCanas += taxa;
            // Example: materials at 2,000 each plus a 333 fee give 2,333 per item, and the diary
            // total is 2,333 × qtd.
            custoCada += taxaCada;
            diario.Juntar("feito", arm ? "armadilha" : "cana", item, qtd, custoCada * qtd, "", "", taxa > 0 ? "taxa " + Mil(taxaCada) + " cada" : "");
            // Only rods enter the on-screen list; traps are tracked by ofi alone.
            if (!arm) EntrarCanas(qtd, custoCada);
            Reg(string.Format("fiz {0} {1}{2} - cada uma custou {3}{4}", qtd, item.ToLower(), qtd == 1 ? "" : "s", Mil(custoCada), taxa > 0 ? " (com " + Mil(taxaCada) + " de taxa)" : ""), Nivel.Ok);
            Depois();
        }

        // ---------------- Armadilhas na água ----------------

        DateTime AguaDesde()
        {
            // DateTime.MinValue means no timing is running. The invariant-culture UTC parse reads
            // back the "Z" string written by PusNaAgua, whatever the machine's locale.
            if (string.IsNullOrEmpty(cfg.ArmadilhasDesde)) return DateTime.MinValue;
            DateTime d;
            return DateTime.TryParse(cfg.ArmadilhasDesde, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out d) ? d : DateTime.MinValue;
        }

        string AguaTexto(bool curto)
        {
            DateTime d = AguaDesde();
            if (d == DateTime.MinValue) return "";
            // The waiting time is at least one minute, even if ArmadilhasMin is 0 or negative.
            TimeSpan falta = d.AddMinutes(Math.Max(1, cfg.ArmadilhasMin)) - DateTime.UtcNow;
            // TickAgua compares against the short ready text exactly, and MostrarAgua checks the
            // long text's "Prontas!" prefix, so rewording either one changes their behaviour.
            if (falta.TotalSeconds <= 0) return curto ? "armadilhas prontas" : "Prontas! Vai buscá-las";
            // Minutes are truncated and not wrapped into hours, and seconds are zero-padded: 12
            // min 5 s gives "12:05", and 75 minutes gives "75:00".
            string t = (int)falta.TotalMinutes + ":" + falta.Seconds.ToString("00");
            return curto ? "armadilhas " + t : "Prontas em " + t;
        }

        void PusNaAgua()
        {
            // If a timing is already running, it is only restarted after a Yes.
            if (AguaDesde() != DateTime.MinValue && Msg.Show(this, "Já estava a contar (" + AguaTexto(false).ToLower() + ").\n\nComeçar outra vez do zero?", "Armadilhas",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            cfg.ArmadilhasDesde = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);
            // Clearing aguaAvisou lets the ready alert fire again for this new timing.
            aguaAvisou = false;
            cfg.Guardar();
            Reg("armadilhas na água: ficam prontas às " + DateTime.Now.AddMinutes(cfg.ArmadilhasMin).ToString("HH:mm"), Nivel.Info);
            MostrarAgua();
        }

        void MostrarAgua()
        {
            // The label may not exist yet, in which case there is nothing to update.
            if (oTempoAgua == null) return;
            string txt = AguaTexto(false);
            DateTime d = AguaDesde();
            // Three cases: not timing, which shows the usual duration only when there are traps;
            // ready, which shows the text as is; and counting, which appends the local clock time
            // when the traps will be ready.
            string novo = txt.Length == 0 ? (ofi != null && ofi.Armadilhas > 0 ? "demoram " + cfg.ArmadilhasMin + " min" : "")
                : txt.StartsWith("Prontas!") ? txt : txt + "  (às " + d.AddMinutes(cfg.ArmadilhasMin).ToLocalTime().ToString("HH:mm") + ")";
            if (oTempoAgua.Text != novo) oTempoAgua.Text = novo;   // texto inalterado não se reescreve: não há ecrã a repintar por nada
            Color cor = txt.StartsWith("Prontas!") ? Tema.Verde : txt.Length > 0 ? Tema.Amarelo : Tema.Apagado;
            if (oTempoAgua.ForeColor != cor) oTempoAgua.ForeColor = cor;
        }

        void TickAgua()
        {
            // As armadilhas já foram todas recolhidas (aqui ou no jogo): o cronómetro acaba-se.
            if (ofi != null && ofi.Armadilhas <= 0 && cfg.ArmadilhasDesde.Length > 0)
            {
                cfg.ArmadilhasDesde = ""; aguaAvisou = false;
                // A failed save is ignored, so the timer check still goes on.
                try { cfg.Guardar(); } catch { }
            }
            string txt = AguaTexto(true);
            if (txt == aguaAntes) return;      // texto igual: nada a repintar
            aguaAntes = txt;
            MostrarAgua();
            // The sound and the highlighted log entry fire once per timing. PusNaAgua, Recolhi and
            // the zero-traps reset above clear the flag.
            if (txt == "armadilhas prontas" && !aguaAvisou)
            {
                aguaAvisou = true;
                Sons.Tocar(Som.Fim, true);
                Reg("as armadilhas estão prontas: podes ir buscar os caranguejos", Nivel.Destaque);
            }
        }

        void Recolhi()
        {
            // Nothing to collect when no traps are out.
            if (ofi.Armadilhas <= 0) return;
            int caranguejos;
            using (Armadilhas a = new Armadilhas(ofi.Armadilhas, cfg.CaranguejosPorArmadilha))
            {
                if (a.ShowDialog(this) != DialogResult.OK) return;
                Antes("ida às armadilhas");
                long custo;
                // op.FuiAsArmadilhas reports the crabs gathered and the cost of stolen traps; when
                // it returns false, nothing is logged.
                if (!op.FuiAsArmadilhas(a.Recolhi, a.Roubaram, out caranguejos, out custo)) return;
                if (a.Recolhi > 0) Reg(string.Format("recolhi {0} armadilha{1}: {2} caranguejos",
                    a.Recolhi, a.Recolhi == 1 ? "" : "s", caranguejos), Nivel.Ok);
                if (a.Roubaram > 0) Reg(string.Format("roubaram {0} armadilha{1} - perda de {2}",
                    a.Roubaram, a.Roubaram == 1 ? "" : "s", Mil(custo)), Nivel.Aviso);
                cfg.ArmadilhasDesde = "";   // a próxima ida conta de novo
                aguaAvisou = false;
            }
            Depois();
        }

        // As canas novas entram na lista do ecrã, cada uma com o que custou.
        void EntrarCanas(int q, long custoCada)
        {
            Canas tela = CanasDoEcra();
            // Each new rod is added with the same unit cost.
            for (int i = 0; i < q; i++) tela.Juntar(100, false, custoCada);
            PorCanasNoEcra(tela);
            // Saved here because the on-screen rod list is kept through cfg.
            cfg.Guardar();
        }

        /// <summary>
        /// Forwards to Evento.Bonito.
        /// </summary>
        static string Bonito(string n) { return Evento.Bonito(n); }
    }
}
