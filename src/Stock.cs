/*
 * Keeps the books for a fishing session. Stock holds fish, bait and lake-item entries, each with
 * warehouse and pocket counts, a cost basis and an owned count. It also keeps a ledger of sales
 * and purchases that drives Ganhos and Investido, appended to pesca_movimentos.csv while the stock
 * itself is rewritten whole to pesca_stock.txt. Carregar must run first: it rebuilds the totals
 * from both files, then seeds default entries and moves bait out of the fish list. Canas tracks
 * how much of each rod is left, spends casts from the pocketed rods and prices them per rod.
 * Intervalo and Leitura hold the result of reading the catch bar.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace PescaAuto
{
    // ---------- STOCK ----------
    // Aqui ficam os ganhos, o investido em canas e o stock de peixe. Grava num ficheiro proprio
    // ao lado dos outros, assim nao mistura com nada.
    public class Stock
    {
        /// <summary>
        /// One stock entry. Qtd and Bolso together make Total, Custo is the summed cost of all
        /// Total units, and Proprias is kept no higher than Total by Tirar, Acertar and Carregar.
        /// </summary>
        public class Item
        {
            public string Nome = string.Empty;
            public int Qtd;            // na armazem (cai quando se vende)
            public int Bolso;          // na bolsa das iscas
            public int Preco;
            /// <summary>
            /// Every method that removes units lowers Custo in proportion, so CustoMedio stays a
            /// per-unit figure; it falls back to Preco when Total is 0.
            /// </summary>
            public long Custo;         // quanto custou o que estes exemplares valem hoje
            public int Proprias;       // quantas sao tuas
            public bool Vende = true;  // false = so para isca
            public Item() { }
            public Item(string n, int q, int p) { Nome = n; Qtd = q; Preco = p; }
            public Item(string n, int q, int b, int p, bool v) { Nome = n; Qtd = q; Bolso = b; Preco = p; Vende = v; }
            /// <summary>
            /// Example: Qtd 1, Bolso 1 and Custo 700 give Total 2 and CustoMedio 350. With Vende
            /// false, Valor of 2 at Preco 350 is -700.
            /// </summary>
            public int Total { get { return Qtd + Bolso; } }
            // quanto a peca custa de verdade, em media
            public double CustoMedio { get { return Total > 0 ? (double)Custo / Total : Preco; } }
            // o que nao se vende entra com sinal negativo
            public long Valor { get { return (long)Total * Preco * (Vende ? 1 : -1); } }
        }
        // Um movimento de venda: que peixe, quantos, por quanto e quando
        public class Venda
        {
            // "venda" entra nos ganhos; "compra" (de canas ou de lembrancas) sai daqui
            public string Tipo = "venda";
            public string Nome = string.Empty;
            public int Qtd;
            public int Preco;
            public DateTime Quando;
            public Venda() { }
            /// <summary>
            /// Only the exact lowercase "compra" counts as a purchase; Carregar lowercases the type
            /// read from file so it matches.
            /// </summary>
            public bool Compra { get { return Tipo == "compra"; } }
            /// <summary>
            /// The multiplication is done in long so large quantities times prices do not overflow
            /// int. Example: Qtd 3 at Preco 2500 gives Bruto 7500, Total +7500 for a sale and -7500
            /// for a purchase.
            /// </summary>
            public long Bruto { get { return (long)Qtd * Preco; } }
            // com sinal: venda positiva, compra negativa - o lucro total e a soma de tudo
            public long Total { get { return Compra ? -Bruto : Bruto; } }
        }

        /// <summary>
        /// Raised by Vender and RegistarVenda, lowered by TirarDoLivro. After Carregar it also
        /// includes GanhosAntigos.
        /// </summary>
        public long Ganhos;          // o que ja recebeste
        public long GanhosAntigos;   // ganhos do recheio antigo (separados dos do livro, para soma sem duplicar)
        /// <summary>
        /// Sum of Bruto over every purchase in the ledger, canes included.
        /// </summary>
        public long Investido;
        /// <summary>
        /// Recounted on load from purchases whose name passes EhCana, so ComprarCanas, which
        /// records under "Cana", survives a reload.
        /// </summary>
        public int CanasCompradas;
        /// <summary>
        /// Names are matched case-insensitively by Achar. A name present in both Peixe and Isca is
        /// folded into Isca by PeixeQueEIsca at load.
        /// </summary>
        public readonly List<Item> Peixe = new List<Item>();
        public readonly List<Item> Isca = new List<Item>();     // iscas (minhoca, truta, caranguejo)
        public readonly List<Item> Itens = new List<Item>();    // lembrancas do lago (ornatos): contam no total em mao
        /// <summary>
        /// In-memory ledger in the order entries were added or read. ReescreverLivro writes it back
        /// in this same order.
        /// </summary>
        public readonly List<Venda> Vendas = new List<Venda>();

        /// <summary>
        /// Linear, case-insensitive scan that returns the first match or null. It does not trim, so
        /// callers trim the name before passing it.
        /// </summary>
        public Item Achar(List<Item> onde, string nome)
        {
            for (int i = 0; i < onde.Count; i++)
                if (string.Compare(onde[i].Nome, nome, true) == 0) return onde[i];
            return null;
        }
        // acerta a quantidade de uma peca na armazem
        public void Somar(List<Item> onde, string nome, int qtd, int preco)
        {
            // Blank names and a zero quantity are ignored. A negative qtd lowers the warehouse
            // count and clamps at 0 without touching Custo, Bolso or Proprias; for example Qtd 2
            // with qtd -5 ends at 0. A preco of 0 or less keeps the stored price.
            if (nome == null || nome.Trim().Length == 0 || qtd == 0) return;
            Item it = Achar(onde, nome.Trim());
            if (it == null) { it = new Item(nome.Trim(), 0, preco); onde.Add(it); }
            it.Qtd += qtd;
            if (it.Qtd < 0) it.Qtd = 0;
            if (preco > 0) it.Preco = preco;
        }
        public void Vender(string nome, int qtd, int preco)
        {
            // This overload always acts on the fish list.
            Vender(Peixe, nome, qtd, preco);
        }
        public void Vender(List<Item> onde, string nome, int qtd, int preco)
        {
            // Nothing is recorded if the name is unknown or qtd is not positive. The quantity is
            // clamped to Total, so selling 10 of 4 records 4.
            Item it = Achar(onde, nome);
            if (it == null || qtd <= 0) return;
            if (qtd > it.Total) qtd = it.Total;
            // The cost share that Tirar returns is not used here; the sale only adds Bruto to
            // Ganhos.
            Tirar(it, qtd, false);   // sai primeiro do bolso
            Venda v = new Venda();   // e entra no dia, fixo no dia a que pertence
            // Stamped with DiaRegisto.Registo, the same instant that Comprar and RegistarVenda
            // use.
            v.Quando = DiaRegisto.Registo; v.Tipo = "venda"; v.Nome = it.Nome; v.Qtd = qtd; v.Preco = preco;
            Vendas.Add(v);
            Ganhos += v.Bruto;
            // Appends one ledger line, then rewrites the stock file. Both writes swallow errors,
            // so memory stays updated even if the disk write fails.
            GuardarVenda(v);
            Guardar();
        }
        // Regista uma venda que ja nao mexe no stock (entra por aqui a edição do livro a maos)
        public void RegistarVenda(string nome, int qtd, int preco)
        {
            // No stock entry is looked up or changed, so the name need not exist in any list. A
            // null name or a non-positive qty is ignored, but a blank name is still recorded.
            if (nome == null || qtd <= 0) return;
            Venda v = new Venda(); v.Quando = DiaRegisto.Registo; v.Tipo = "venda";
            v.Nome = nome.Trim(); v.Qtd = qtd; v.Preco = preco;
            Vendas.Add(v);
            Ganhos += v.Bruto;
            GuardarVenda(v);
            Guardar();
        }
        // Regista uma despesa: aumenta o stock de uma peca e entra no investido
        public void Comprar(List<Item> onde, string nome, int qtd, int preco, bool vende)
        {
            // With onde null only the ledger entry and Investido change. A new entry is created
            // with Bolso 0 and the given Vende flag; an existing entry keeps its own flag.
            if (nome == null || nome.Trim().Length == 0 || qtd <= 0) return;
            nome = nome.Trim();
            if (onde != null)   // as canas nao entram no stock de peixe
            {
                Item it = Achar(onde, nome);
                if (it == null) { it = new Item(nome, 0, 0, preco, vende); onde.Add(it); }
                it.Qtd += qtd;
                // Example: 2 units at 300 added to Custo 1000 over 3 units give Custo 1600 over 5,
                // so CustoMedio is 320.
                it.Custo += (long)qtd * preco;     // e custou o que custou - entra na media de cada peca
                if (preco > 0) it.Preco = preco;   // o preco atual manda
            }
            Venda v = new Venda();
            v.Quando = DiaRegisto.Registo; v.Tipo = "compra"; v.Nome = nome; v.Qtd = qtd; v.Preco = preco;
            Vendas.Add(v);
            Investido += v.Bruto;
            GuardarVenda(v);
            Guardar();
        }
        public void ComprarCanas(int qtd, int preco)
        {
            if (qtd <= 0) return;
            // The "Cana" name makes EhCana true, so Carregar counts these units back into
            // CanasCompradas.
            Comprar(null, "Cana", qtd, preco, false);   // sem pecas: so o investido e a conta das canas
            CanasCompradas += qtd;
        }
        // valor de tudo o que tens em mao - peixe, iscas e lembrancas do lago
        public long EmMao()
        {
            // Fish and lake items count at Total times Preco whatever their Vende flag. Bait
            // counts only when Vende is true, which differs from ValorIscas, where non-selling
            // bait subtracts.
            long tot = ValorStock() + ValorItens();
            for (int i = 0; i < Isca.Count; i++)
                if (Isca[i].Vende) tot += (long)Isca[i].Total * Isca[i].Preco;   // iscas so entram se se venderem
            return tot;
        }
        public long LucroCaixa { get { return Ganhos - Investido; } }
        /// <summary>
        /// Example: Ganhos 10000, Investido 4000 and EmMao 2500 give LucroCaixa 6000 and Posicao
        /// 8500.
        /// </summary>
        public long Posicao { get { return LucroCaixa + EmMao(); } }   // dinheiro no bolso + o que tens em mao
        public long ValorItens()
        {
            long tot = 0L;
            for (int i = 0; i < Itens.Count; i++) tot += (long)Itens[i].Total * Itens[i].Preco;
            return tot;
        }
        // ===== custo medio: uma peca custa o que custa por exemplar, nao o preco da prateleira =====
        // Tira n unidades de uma peca e devolve a parte do custo que lhes pertence (e sai do total)
        public long Tirar(Item it, int n, bool armazemPrimeiro)
        {
            // A null item or n of 0 or less returns 0, and n is clamped to Total.
            if (it == null || n <= 0) return 0;
            if (n > it.Total) n = it.Total;
            if (n <= 0) return 0;
            // The cost share is proportional and rounded. Taking every unit takes all of Custo, so
            // no rounding remnant is left. Example: Custo 1000 over Total 3 with n 1 takes 333 and
            // leaves 667.
            long custo = it.Total == n ? it.Custo : (long)Math.Round((double)it.Custo * n / it.Total);
            // as proprias saem na mesma proporcao
            int proprias = it.Total == n ? it.Proprias : (int)Math.Round((double)it.Proprias * n / it.Total);
            // armazemPrimeiro picks which pool empties first, and the other pool covers the rest.
            // Example: Bolso 2 and Qtd 5 with n 4, pocket first, leave Bolso 0 and Qtd 3.
            if (armazemPrimeiro)
            {
                int daArm = Math.Min(n, it.Qtd);
                it.Qtd -= daArm; it.Bolso = Math.Max(0, it.Bolso - (n - daArm));
            }
            else
            {
                int daSac = Math.Min(n, it.Bolso);
                it.Bolso -= daSac; it.Qtd = Math.Max(0, it.Qtd - (n - daSac));
            }
            it.Custo = Math.Max(0, it.Custo - custo);
            it.Proprias = Math.Max(0, Math.Min(it.Total, it.Proprias - proprias));
            // An emptied entry is reset, so rounding leftovers do not carry into its next
            // purchase.
            if (it.Total == 0) { it.Custo = 0; it.Proprias = 0; }
            return custo;
        }
        // Corrige quantas ha de cada uma (contagem nova do dono): a media de custo acerta-se sozinha
        public void Acertar(Item it, int qtd, int bolso)
        {
            // it is used without a null check. Negative counts are treated as 0.
            int antes = it.Total;
            int agora = Math.Max(0, qtd) + Math.Max(0, bolso);
            // On a shrink, cost scales by agora/antes, so Custo 900 over 3 units becomes 600 over
            // 2. On a growth, the extra units are costed at the current Preco, so 3 to 5 units at
            // Preco 200 adds 400.
            if (agora < antes)            // sumiram: levam a sua parte do custo
            {
                it.Custo = antes > 0 ? (long)Math.Round((double)it.Custo * agora / antes) : 0;
                it.Proprias = Math.Min(it.Proprias, agora);
            }
            else if (agora > antes)
                it.Custo += (long)(agora - antes) * it.Preco;   // o que aparece e ao preco de agora
            it.Qtd = Math.Max(0, qtd); it.Bolso = Math.Max(0, bolso);
            // A count of zero clears Custo and Proprias, as Tirar does.
            if (it.Total == 0) { it.Custo = 0; it.Proprias = 0; }
        }
        // Conta n exemplares a uma peca (com o preco e o custo que se juntar), cria a entrada se faltar
        public Item Por(List<Item> onde, string nome, int n, long custo, bool propria, int preco)
        {
            // Only the warehouse count grows. A negative custo is ignored, and a new entry is
            // created sellable. Nothing is written to the ledger or saved here, so the caller must
            // call Guardar.
            if (nome == null || nome.Trim().Length == 0 || n <= 0) return null;
            Item it = Achar(onde, nome.Trim());
            if (it == null) { it = new Item(nome.Trim(), 0, 0, preco, true); onde.Add(it); }
            it.Qtd += n; it.Custo += Math.Max(0, custo);
            if (propria) it.Proprias += n;
            if (preco > 0) it.Preco = preco;
            return it;
        }
        // tira qtd de uma peca: nas iscas devolve o custo que saiu, no resto o valor ao preco
        public long Perder(List<Item> onde, string nome, int qtd)
        {
            Item it = Achar(onde, nome);
            if (it == null || qtd <= 0) return 0;
            // The quantity is clamped to Total before valuing. Units leave the pocket first. Bait
            // returns the cost basis removed; other lists return qty times Preco, taken before
            // removal. Nothing is saved.
            if (qtd > it.Total) qtd = it.Total;
            long valor = (long)qtd * it.Preco;
            long custo = Tirar(it, qtd, false);
            return onde == Isca ? custo : valor;
        }
        public long ValorStock()
        {
            long tot = 0;
            // Counts Total at shelf Preco, ignoring Custo and the Vende flag.
            for (int i = 0; i < Peixe.Count; i++) tot += (long)Peixe[i].Total * Peixe[i].Preco;
            return tot;
        }
        public long ValorIscas()
        {
            long tot = 0;
            // Uses Valor, so non-selling bait subtracts; 10 Minhoca at 350 contribute -3500.
            for (int i = 0; i < Isca.Count; i++) tot += Isca[i].Valor;
            return tot;
        }
        // gasta qtd da isca indicada, devolve o custo real (tira do custo medio - ver Tirar)
        public long GastarIsca(string nome, int n)
        {
            Item it = Achar(Isca, nome);
            if (it == null || n <= 0) return 0;
            // Takes from the pocket first and returns the cost share. Nothing is saved here.
            return Tirar(it, n, false);
        }

        // ===== ficheiro de stock =====
        public static Stock Carregar()
        {
            // A file that exists but can't be read (locked by another program, say) stops the load:
            // the error reaches the caller, so a half-read stock is never saved over the file.
            Stock s = new Stock();
            long totalFicheiro = 0, antigosFicheiro = 0; bool temAntigos = false, temMovimentos = false;
            string f = Pasta.Ficheiro("pesca_stock.txt");
            if (File.Exists(f))
            {
                string sec = string.Empty;
                foreach (string cru in File.ReadAllLines(f, Encoding.UTF8))
                {
                    string l = cru.Trim();
                    // Blank lines and lines starting with ';' are skipped. A bracketed line
                    // sets the lowercased section name for the lines that follow.
                    if (l.Length == 0 || l[0] == ';') continue;
                    if (l[0] == '[') { sec = l.Trim(new char[] { '[', ']' }).ToLower(); continue; }
                    // The line splits at the last '=', so a name may contain '=' but a value
                    // may not.
                    int e = l.LastIndexOf('=');
                    if (e <= 0) continue;
                    string[] par = new string[] { l.Substring(0, e).Trim(), l.Substring(e + 1) };
                    // In the ganhos section only the keys "antigos" and "total" are read; any
                    // other key is dropped.
                    if (sec == "ganhos")
                    {
                        if (par[0] == "antigos") { antigosFicheiro = (long)Pasta.D(par[1]); temAntigos = true; }
                        else if (par[0] == "total") totalFicheiro = (long)Pasta.D(par[1]);  // formato antigo
                        continue;
                    }
                    // The value fields are qtd:preco:bolso:vende:custo:proprias. Missing
                    // trailing fields default to Vende true and Proprias 0, with Custo 0 for
                    // fish and items but Total times preco for bait. Example: "Truta=2:3000:1"
                    // in [isca] gives Qtd 2, Bolso 1 and Custo 9000.
                    string[] q = par[1].Split(new char[] { ':' });   // formato novo: a quarta casa diz se se vende (1) ou so isca (0)
                    int qtd = Pasta.I(q[0]); int preco = q.Length > 1 ? Pasta.I(q[1]) : 0;
                    int bolso = q.Length > 2 ? Pasta.I(q[2]) : 0;
                    bool vende = q.Length > 3 ? Pasta.I(q[3]) != 0 : true;   // ficheiros antigos: tudo se vendia
                    Item it = new Item(par[0], qtd, bolso, preco, vende);
                    it.Custo = q.Length > 4 ? (long)Pasta.D(q[4]) : (sec == "isca" ? (long)it.Total * preco : 0);
                    it.Proprias = q.Length > 5 ? Math.Min(it.Total, Pasta.I(q[5])) : 0;
                    // Any section other than isca and itens, including lines before the first
                    // header, goes to Peixe.
                    if (sec == "isca") s.Isca.Add(it);
                    else if (sec == "itens") s.Itens.Add(it);
                    else s.Peixe.Add(it);
                }
            }
            // o livro de movimentos; se faltar, le-se o ficheiro antigo de vendas.
            // formatos: quando;tipo;item;quantidade;preco;total (novo, com compras e lembrancas) ou
            //           quando;item;quantidade;preco[;total] (antigo - so vendas, lidas como estavam)
            string fm = Pasta.Ficheiro("pesca_movimentos.csv"); bool antigo = false;
            // If the new ledger is missing, the old sales file is read in its older column
            // order.
            if (!File.Exists(fm)) { fm = Pasta.Ficheiro("pesca_vendas.csv"); antigo = true; }
            if (File.Exists(fm))
            {
                temMovimentos = true;
                foreach (string linha in File.ReadAllLines(fm, Encoding.UTF8))
                {
                    // The header is skipped. Lines are not trimmed, so the column values keep
                    // any spaces.
                    if (linha.Length == 0 || linha.StartsWith("quando;")) continue;   // cabecalho
                    string[] p = linha.Split(new char[] { ';' });
                    if (p.Length < 4) continue;
                    Venda v = new Venda();
                    // The timestamp must match the exact pattern in the invariant culture; a
                    // line that fails to parse is skipped.
                    try { v.Quando = DateTime.ParseExact(p[0], "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture); }
                    catch { continue; }   // sem instante nao sei a que dia pertence - linha partida
                    if (antigo)
                    {
                        // The old layout has no type column, so the item sits at index 1 and
                        // every line is a sale.
                        v.Tipo = "venda"; v.Nome = p[1]; v.Qtd = Pasta.I(p[2]); v.Preco = Pasta.I(p[3]);
                    }
                    else
                    {
                        if (p.Length < 5) continue;
                        string tip = p[1].Trim().ToLower();
                        // Lines with any type other than compra or venda are dropped.
                        if (tip != "compra" && tip != "venda") continue;
                        v.Tipo = tip; v.Nome = p[2]; v.Qtd = Pasta.I(p[3]); v.Preco = Pasta.I(p[4]);
                    }
                    s.Vendas.Add(v);
                    // Ganhos, Investido and CanasCompradas come from the ledger, not from the
                    // stock file.
                    if (v.Compra) { s.Investido += v.Bruto; if (EhCana(v.Nome)) s.CanasCompradas += v.Qtd; }
                    else s.Ganhos += v.Bruto;
                }
                // Migrates the old file by writing pesca_movimentos.csv; the old file is not
                // removed here.
                if (antigo && s.Vendas.Count > 0) s.ReescreverLivro();   // passa o ficheiro antigo para o modo novo
            }
            // Fish are seeded only when the list is empty, while missing default bait is always
            // added. PeixeQueEIsca runs after seeding, so the default bait names are already in
            // Isca, and after the earnings, so the save it may make keeps the old earnings.
            if (s.Peixe.Count == 0) s.SemearPeixe();
            s.SemearIsca();
            // With an antigos key the value is taken as is. With a ledger but no key, it is the
            // stored total minus the ledger sales; for example total 50000 with 30000 in the
            // ledger gives 20000 and Ganhos back at 50000. With neither, the whole total is used.
            if (temAntigos) s.GanhosAntigos = Math.Max(0, antigosFicheiro);
            else if (temMovimentos) s.GanhosAntigos = Math.Max(0, totalFicheiro - s.Ganhos);
            else s.GanhosAntigos = Math.Max(0, totalFicheiro);
            s.Ganhos += s.GanhosAntigos;
            s.PeixeQueEIsca();
            return s;
        }
        // o peixe da casa vem das especies da configuracao.
        // so entra o que ainda nao existe (quem ja tem peixe nao mexe nos precos guardados)
        public void SemearPeixe()
        {
            // The species string splits on '|' into "nome:preco" pairs. Extra fields are ignored,
            // names already present are skipped, and new entries start at quantity 0.
            string[] especies = new Config().Especies.Split(new char[] { '|' });
            for (int i = 0; i < especies.Length; i++)
            {
                string[] kv = especies[i].Split(new char[] { ':' });
                if (kv.Length < 2) continue;
                string nome = kv[0].Trim();
                if (nome.Length == 0 || Achar(Peixe, nome) != null) continue;
                Peixe.Add(new Item(nome, 0, Pasta.I(kv[1])));
            }
        }
        // iscas de raiz: minhoca, truta e caranguejo so entram se ainda nao as tiveres.
        public void SemearIsca()
        {
            // Each default is added only if missing, so stored prices and flags are kept.
            if (Achar(Isca, "Minhoca") == null) Isca.Add(new Item("Minhoca", 0, 0, 350, false));   // nao se vende
            if (Achar(Isca, "Truta") == null) Isca.Add(new Item("Truta", 0, 0, 3000, true));
            if (Achar(Isca, "Caranguejo") == null) Isca.Add(new Item("Caranguejo", 0, 0, 0, true));
        }
        // isco que ja entrou no stock dos peixes (iam entrando truta e attoleira no mesmo
        // monte nas compras da Lota) passa para as iscas, que e o que sao: sem mexer no valor
        public bool PeixeQueEIsca()
        {
            bool mudou = false;
            // Loops backwards so RemoveAt does not skip the next entry. The moved units get a new
            // cost basis of Total times the bait price, or the fish price when the bait price is
            // 0, rather than the fish entry's Custo.
            for (int i = Peixe.Count - 1; i >= 0; i--)
            {
                Item isc = Achar(Isca, Peixe[i].Nome);
                if (isc == null) continue;
                isc.Qtd += Peixe[i].Qtd; isc.Bolso += Peixe[i].Bolso;
                // o custo vem do preco da isca; sem ele, do preco que estava no peixe
                isc.Custo += (long)Peixe[i].Total * (isc.Preco > 0 ? isc.Preco : Peixe[i].Preco);
                if (isc.Preco <= 0) isc.Preco = Peixe[i].Preco;
                Peixe.RemoveAt(i); mudou = true;
            }
            // Saves only when something moved.
            if (mudou) Guardar();
            return mudou;
        }
        /// <summary>
        /// Rewrites the whole file on each call and swallows errors. Once "antigos" is present, the
        /// "total" line is read back but not used, because Ganhos is rebuilt from the ledger plus
        /// GanhosAntigos.
        /// </summary>
        public void Guardar()
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("; PescaAuto - stock.");
                sb.AppendLine("; formato: nome=armazem:preco:bolso:vende-se(1/0):custo:tuas");
                sb.AppendLine("[peixe]");
                foreach (Item it in Peixe) sb.AppendLine(Linha(it));
                sb.AppendLine("[isca]");
                foreach (Item it in Isca) sb.AppendLine(Linha(it));
                sb.AppendLine("[itens]");
                foreach (Item it in Itens) sb.AppendLine(Linha(it));
                sb.AppendLine("[ganhos]");
                sb.AppendLine("total=" + Ganhos);
                sb.AppendLine("antigos=" + GanhosAntigos); // lida no arranque para nao somar o livro em cima do antigo
                Pasta.Escrever(Pasta.Ficheiro("pesca_stock.txt"), sb.ToString(), Encoding.UTF8);
            }
            catch { }
        }
        static string Linha(Item it)
        {
            // The field order matches what Carregar reads: Qtd, Preco, Bolso, Vende flag, Custo,
            // Proprias.
            return it.Nome + "=" + it.Qtd + ":" + it.Preco + ":" + it.Bolso + ":" + (it.Vende ? 1 : 0) + ":" + it.Custo + ":" + it.Proprias;
        }
        // As canas nao entram no stock de peixe, mas o livro fica com elas
        public static bool EhCana(string n) { return n != null && n.Trim().ToLower().StartsWith("cana"); }
        // linha do ficheiro do livro (quando;tipo;item;quantidade;preco;total - ';' nos nomes passa a ',')
        static string LinhaLivro(Venda v)
        {
            // Timestamps are kept to the minute, and ';' in names becomes ',' so the column count
            // stays fixed. The last column is the signed Total, which Carregar does not read back.
            return v.Quando.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + ";" + v.Tipo + ";" +
                   (v.Nome ?? string.Empty).Replace(';', ',') + ";" + v.Qtd + ";" + v.Preco + ";" + v.Total;
        }
        void GuardarVenda(Venda v)
        {
            // junta ao ficheiro (cria o cabecalho se for o primeiro)
            try
            {
                // Always appends to the new ledger file, even when the data was loaded from the
                // old one. The header is written only when the file did not exist.
                string f = Pasta.Ficheiro("pesca_movimentos.csv");
                bool novo = !File.Exists(f);
                using (StreamWriter w = new StreamWriter(f, true, Encoding.UTF8))
                {
                    if (novo) w.WriteLine(CABLIVRO);
                    w.WriteLine(LinhaLivro(v));
                }
            }
            catch { }
        }
        // Procura no livro o movimento com o mesmo tipo, nome, quantidade e valor,
        // o mais proximo do instante dado (ate tres minutos de diferenca).
        public Venda AcharNoLivro(string tipo, string nome, int qtd, long bruto, DateTime quando)
        {
            // A bruto of 0 or less skips the value check. The 180-second window allows for
            // minute-rounded timestamps, and the strict comparison keeps the earliest of equally
            // close matches.
            Venda melhor = null; double dif = double.MaxValue;
            foreach (Venda v in Vendas)
            {
                if (v.Tipo != tipo || v.Qtd != qtd || string.Compare(v.Nome, nome ?? string.Empty, true) != 0) continue;
                if (bruto > 0 && v.Bruto != bruto) continue;
                double d = Math.Abs((v.Quando - quando).TotalSeconds);
                if (d > 180) continue;   // as linhas do ficheiro guardam-se ao minuto; mais longe seriam outras
                if (d < dif) { dif = d; melhor = v; }
            }
            return melhor;
        }
        // Tira do livro a venda/compra da peca e devolve o valor a conta geral (ficheiro reescreve-se inteiro)
        public bool TirarDoLivro(string tipo, string nome, int qtd, long bruto, DateTime quando)
        {
            // Only the ledger and its totals change, with the totals clamped at 0; stock counts
            // are left to the caller. The file is then rewritten from the list.
            Venda v = AcharNoLivro(tipo, nome, qtd, bruto, quando);
            if (v == null) return false;
            Vendas.Remove(v);
            if (v.Compra) { Investido = Math.Max(0, Investido - v.Bruto); if (EhCana(v.Nome)) CanasCompradas = Math.Max(0, CanasCompradas - v.Qtd); }
            else Ganhos = Math.Max(0, Ganhos - v.Bruto);
            ReescreverLivro();
            return true;
        }
        // Grava o livro inteiro (Vendas) no ficheiro de movimentos, com cabecalho
        public void ReescreverLivro()
        {
            // Writes the header and then every entry in list order, replacing the file.
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine(CABLIVRO);
                for (int i = 0; i < Vendas.Count; i++) sb.AppendLine(LinhaLivro(Vendas[i]));
                Pasta.Escrever(Pasta.Ficheiro("pesca_movimentos.csv"), sb.ToString(), Encoding.UTF8);
            }
            catch { }
        }
        /// <summary>
        /// Shared by GuardarVenda and ReescreverLivro, and matched by Carregar's StartsWith test to
        /// skip the header.
        /// </summary>
        private const string CABLIVRO = "quando;tipo;item;quantidade;preco;total";
    }

    // ---------- CANAS ----------
    // Cada cana tem a percentagem que resta. Varias canas em paralelo = mais lances por hora.
    public class Canas
    {
        /// <summary>
        /// Pct, Levo and Custo are parallel lists sharing one index. Juntar adds to all three and
        /// Tirar removes from all, so the positions stay aligned.
        /// </summary>
        public readonly List<double> Pct = new List<double>();
        public readonly List<bool> Levo = new List<bool>();      // false = carro, nao entra no bolso
        public readonly List<long> Custo = new List<long>();     // o que a cana custou (-1 = usa o custo padrao)
        /// <summary>
        /// Number of casts a rod gives at 100%. Ler sets it to at least 1.
        /// </summary>
        public int PorCana = 200;          // lances a 100%
        public long CustoPadrao = 70000;   // fallback se a loja nao der

        public int Quantas { get { return Pct.Count; } }

        public void Juntar(double pct, bool levo) { Juntar(pct, levo, -1); }
        /// <summary>
        /// pct is clamped to 0..100 and any negative cost is stored as -1, which CustoDe reads as
        /// CustoPadrao.
        /// </summary>
        public void Juntar(double pct, bool levo, long custo)
        {
            Pct.Add(Math.Max(0, Math.Min(100, pct)));
            Levo.Add(levo);
            Custo.Add(custo < 0 ? -1 : custo);
        }
        // "2 novas · 1 a 99% · 1 a 94%  —  2 contigo": as cheias juntas, as outras uma a uma
        public string Resumo()
        {
            // Rods at 99.95% or more count as new; the others are sorted highest first and
            // rounded. More than four partial rods collapse to a count. Example: 100, 100, 99.4
            // and 94 with two carried give "2 novas · 1 a 99% · 1 a 94%  —  2 contigo".
            int cheias = 0, contigo = 0;
            List<string> meio = new List<string>();
            List<int> ordem = new List<int>();
            for (int i = 0; i < Pct.Count; i++) { ordem.Add(i); if (Levo[i]) contigo++; }
            ordem.Sort(delegate(int a, int b) { return Pct[b].CompareTo(Pct[a]); });
            foreach (int i in ordem)
            {
                if (Pct[i] >= 99.95) cheias++;
                else meio.Add("1 a " + Math.Round(Pct[i]) + "%");
            }
            List<string> partes = new List<string>();
            if (cheias > 0) partes.Add(cheias + (cheias == 1 ? " nova" : " novas"));
            if (meio.Count > 4) partes.Add(meio.Count + " a meio");
            else partes.AddRange(meio);
            return string.Join(" · ", partes.ToArray()) + "  —  " + (contigo == 0 ? "nenhuma contigo" : contigo + " contigo");
        }

        // As n mais gastas (por percentagem) vao contigo; o resto vai no carro.
        public void LevarAs(int n)
        {
            // Sorts by percentage ascending, with the index breaking ties so the choice is
            // repeatable. Example: Pct [80, 20, 50] with n 2 carries rods 1 and 2. An n of 0 or
            // less puts every rod in the car.
            List<int> ord = new List<int>();
            for (int i = 0; i < Pct.Count; i++) ord.Add(i);
            ord.Sort(delegate(int a, int b) { int r = Pct[a].CompareTo(Pct[b]); return r != 0 ? r : a.CompareTo(b); });
            for (int i = 0; i < ord.Count; i++) Levo[ord[i]] = i < n;
        }
        public long Valor()   // justo por cana: cada vara guarda o seu preco
        {
            // Each rod adds ValorQueResta, its cost scaled by what is left; for example cost 70000
            // at 50% is worth 35000.
            long v = 0;
            for (int i = 0; i < Pct.Count; i++) v += ValorQueResta(i);
            return v;
        }
        /// <summary>
        /// Falls back to CustoPadrao for a -1 cost or an index past the end of Custo.
        /// </summary>
        public long CustoDe(int i) { return i < Custo.Count && Custo[i] >= 0 ? Custo[i] : CustoPadrao; }
        // custo medio por lance das canas que levas
        public double CustoPorLance()
        {
            // Averages the costs of the carried rods and divides by PorCana. With none carried,
            // the defaults give 70000 / 200 = 350.
            double s = 0; int c = 0;
            for (int i = 0; i < Pct.Count; i++) if (Levo[i]) { s += CustoDe(i); c++; }
            if (c == 0) return (double)CustoPadrao / Math.Max(1, PorCana);
            return s / c / Math.Max(1, PorCana);
        }
        // quanto vale o que resta da cana, ao preco com que entrou
        public long ValorQueResta(int i) { return (long)Math.Round(CustoDe(i) * Pct[i] / 100.0); }
        /// <summary>
        /// Later indices shift down by one after the removal.
        /// </summary>
        public void Tirar(int i)
        {
            Pct.RemoveAt(i); Levo.RemoveAt(i);
            if (i < Custo.Count) Custo.RemoveAt(i);   // a lista do custo pode andar curta em recheios antigos
        }
        public static Canas Ler(string s, int porCana)
        {
            // Parts are separated by '|' as pct:levo:custo. Levo defaults to true and custo to -1,
            // and rods at 0% or less are dropped. Example: "100:1|62.5:0:90000".
            Canas c = new Canas(); c.PorCana = Math.Max(1, porCana);
            if (s != null)
                foreach (string part in s.Split(new char[] { '|' }))
                {
                    string t = part.Trim(); if (t.Length == 0) continue;
                    bool levo = true; long custo = -1;
                    string[] q = t.Split(new char[] { ':' });   // formato: pct:levo:custo (o custo e opcional, cana antiga fica com o custo padrao)
                    if (q.Length > 1) levo = Pasta.I(q[1]) != 0;
                    if (q.Length > 2) custo = (long)Pasta.D(q[2]);
                    double p = Pasta.D(q[0]);
                    if (p > 0) c.Juntar(p, levo, custo);
                }
            return c;
        }
        public string Escrever()
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < Pct.Count; i++)
            {
                // Empty rods are not written. The cost is written only when it is 0 or more, so
                // default-cost rods read back as -1.
                if (Pct[i] <= 0) continue;
                if (sb.Length > 0) sb.Append('|');
                sb.Append(Pasta.N(Pct[i], 1));
                sb.Append(':');
                sb.Append(Levo[i] ? "1" : "0");
                if (i < Custo.Count && Custo[i] >= 0) { sb.Append(':'); sb.Append(Custo[i]); }   // o preco com que a cana entrou
            }
            return sb.ToString();
        }

        // So as que vao no bolso contam — as do carro nao
        public int Lances() { return Conta(true); }
        public int LancesTotais() { return Conta(false); }
        /// <summary>
        /// Fractional casts are summed before flooring. Example: PorCana 200 with rods at 100% and
        /// 50.3% gives 300.6, which floors to 300.
        /// </summary>
        private int Conta(bool soBolso)
        {
            double t = 0;
            for (int i = 0; i < Pct.Count; i++)
            {
                if (soBolso && !Levo[i]) continue;
                t += Pct[i] / 100.0 * PorCana;
            }
            return (int)Math.Floor(t);   // nunca "passa" - resto fica para a proxima vez que lance
        }

        // Gasta lances das canas do bolso, das mais gastas para as mais novas, e devolve o custo.
        // As que chegam ao fim saem da lista.
        public long Gastar(int n)
        {
            // Pocketed rods are spent from the lowest percentage up. Each cast is priced at that
            // rod's cost divided by PorCana.
            double custo = 0;
            // quais as que lanca (as do bolso), pela ordem que se gastam
            List<int> usar = new List<int>();
            for (int i = 0; i < Pct.Count; i++) if (Levo[i]) usar.Add(i);
            usar.Sort(delegate(int a, int b) { return Pct[a].CompareTo(Pct[b]); });
            int k = 0;
            while (n > 0 && k < usar.Count)
            {
                int i = usar[k];
                double dispo = Pct[i] / 100.0 * PorCana;   // lances que esta cana ainda da
                if (dispo <= 0) { k++; continue; }          // esta ja nao da - proxima
                double usa = Math.Min(dispo, n);
                custo += usa * CustoDe(i) / PorCana;        // preco deste lote = o desta cana
                Pct[i] = Math.Max(0, Pct[i] - usa * 100.0 / PorCana);
                // n drops by the rounded-up use, so a fractional remainder counts as a whole cast.
                // Example: PorCana 200 with rod A at 1% costing 70000 and rod B at 100%, Gastar(5)
                // takes 2 from A for 700, then 3 from B for 1050, leaving B at 98.5% and returning
                // 1750.
                n -= (int)Math.Ceiling(usa);
                // Moves to the next rod only once this one is at 0.05% or below; otherwise n is
                // already 0 and the loop ends.
                if (Pct[i] <= 0.05) k++;
            }
            // Casts left over are priced at CustoPorLance. This runs before the emptied rods are
            // removed, so their costs still count in the average.
            if (n > 0) custo += n * CustoPorLance();   // sem canas que cheguem: o resto ao custo medio
            // limpa as vazias (de tras para a frente) - mantém os indices alinhados
            for (int i = Pct.Count - 1; i >= 0; i--) if (Pct[i] <= 0.05) Tirar(i);
            return (long)Math.Round(custo);
        }
    }

    // ---------- LEITURA DO ROSTO DA BARRA ----------
    public class Intervalo
    {
        /// <summary>
        /// -1 means unset. Valido needs Fundo at least Topo, and Altura counts both ends, so Topo
        /// 10 and Fundo 14 give 5. Centro uses integer division and does not check Valido.
        /// </summary>
        public int Topo = -1, Fundo = -1;
        public bool Valido { get { return Topo >= 0 && Fundo >= Topo; } }
        public int Altura { get { return Valido ? (Fundo - Topo + 1) : 0; } }
        public int Centro { get { return (Topo + Fundo) / 2; } }
    }

    // Resultado de uma leitura pixel a pixel do barra-peixe
    public class Leitura
    {
        /// <summary>
        /// Filled by the code that reads the bar. Zona, Cursor and CursorLivre start unset and stay
        /// invalid until that code sets them.
        /// </summary>
        public bool Estrutura;              // as paredes estao la?
        public bool Dentro;                 // cursor em cima da barra?
        public Intervalo Zona = new Intervalo();   // a linha branca fina (onde o peixe tem de estar)
        public Intervalo Cursor = new Intervalo(); // o rosto cinzento
        public Intervalo CursorLivre = new Intervalo(); // o segundo rosto
    }
}
