/*
 * Keeps the workshop's own books: each non-bait material with its count, the total paid for it and
 * its market price, plus the count and cost of the traps and rods owned, and running totals for
 * traps collected or stolen. Bait is never held here. Any part name that the Stock recognises as
 * bait is read from that Stock and taken out of it, so most methods need the same Stock passed in.
 * Building, buying, selling, collecting and theft each change counts and costs and append a log
 * row through Anotar at once. Guardar must then be called for the state file to keep the changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace PescaAuto
{
    // o material e a loja, para quem faz a propria armadilha e a propria cana.
    //
    // o stock ja conta cada coisa que usas como isca (minhocao, soneca, e por ai fora).
    // aqui meti as coisas que nao sao isca: a ripa, o bordo, o fio, o anzol de solar, o
    // caranguejo que apanhaste.  cada um com quantas tens e o que pagaste por elas, para
    // o preco medio ser de verdade e o lucro nao ser inventado.
    public class Oficina
    {
        /// <summary>
        /// One workshop material; Custo is the total paid for every unit on hand, so the average is
        /// always Custo divided by Qtd.
        /// </summary>
        public class Material
        {
            public string Nome = string.Empty;
            public int Qtd;
            public long Custo;          // o que gastaste em todos
            public int Mercado;          // preco de venda, para o lucro contar

            /// <summary>
            /// With nothing on hand the average falls back to the market price; 4 units that cost
            /// 100 in all give 25.
            /// </summary>
            public double Medio { get { return Qtd > 0 ? (double)Custo / Qtd : Mercado; } }
            /// <summary>
            /// Valued at market price, not at what was paid; the cast to long keeps large counts
            /// from overflowing int.
            /// </summary>
            public long Valor { get { return (long)Qtd * Mercado; } }
        }

        /// <summary>
        /// Garantir, ComprarMaterial and Entrar check Achar before adding, so they never add a name
        /// twice.
        /// </summary>
        public readonly List<Material> Materiais = new List<Material>();

        // o que e teu e nao e isca: as armadilhas, as canas, e as recolhas
        public int Armadilhas;
        /// <summary>
        /// Total cost of the traps on hand; it drops by their average cost when traps leave and is
        /// reset to zero when the last one goes.
        /// </summary>
        public long CustoArmadilhas;
        /// <summary>
        /// Rods only ever go up in this class: buying or building adds to count and cost, and
        /// nothing removes them.
        /// </summary>
        public int CanasEntradas;
        public long CustoCanas;

        /// <summary>
        /// Lifetime totals: traps collected, crabs they produced, and traps stolen.
        /// </summary>
        public int Recolhidas, Caranguejos, Roubos;
        /// <summary>
        /// Cost taken out of the trap pool by collecting or theft, and the market value of the
        /// crabs collected; crabs worth 400 against 300 collected and 50 stolen give
        /// LucroArmadilhas of 50.
        /// </summary>
        public long CustoRecolhidas, CustoRoubos, ValorCaranguejos;

        /// <summary>
        /// A relative name resolved through Pasta.Ficheiro; Carregar sets it to the name it read
        /// from.
        /// </summary>
        public string Ficheiro = "pesca_oficina.txt";
        /// <summary>
        /// Append-only CSV log written by Anotar, separate from the state file.
        /// </summary>
        public string Livro = "pesca_oficina.csv";

        public Oficina() { }

        /// <summary>
        /// Average cost of one trap on hand, 0 when there are none, so collecting or losing then
        /// costs nothing.
        /// </summary>
        public double MedioArmadilha { get { return Armadilhas > 0 ? (double)CustoArmadilhas / Armadilhas : 0; } }

        // o que ganhaste a recolher as armadilhas: os caranguejos que vendeste ou comeste
        // menos o que elas te custaram.  e o numero que diz se as deves continuar a por.
        public long LucroArmadilhas { get { return ValorCaranguejos - CustoRecolhidas - CustoRoubos; } }

        public Material Achar(string nome)
        {
            // Case-insensitive, first match wins; null when no material has that name.
            foreach (Material m in Materiais) if (string.Compare(m.Nome, nome, true) == 0) return m;
            return null;
        }

        // as iscas continuam a viver no stock: la os precos medios e as compras.
        public static bool EhIsca(Stock s, string nome) { return s != null && s.Achar(s.Isca, nome) != null; }

        // garante que cada peca das receitas ja aparece na lista, com os que ja tens
        public void Garantir(IEnumerable<Receita> receitas, Stock s)
        {
            // Adds an empty entry (zero count, cost and price) for each recipe part that is
            // neither bait in the stock nor already listed. If s is null nothing counts as bait,
            // so bait names would be added as materials.
            foreach (Receita r in receitas)
                foreach (Receita.Parte p in r.Partes)
                {
                    if (EhIsca(s, p.Nome) || Achar(p.Nome) != null) continue;
                    Material m = new Material();
                    m.Nome = p.Nome;
                    Materiais.Add(m);
                }
        }

        public long ValorMateriais()
        {
            long v = 0;
            foreach (Material m in Materiais) v += m.Valor;
            return v;
        }

        // quantos tem de uma peca, seja ela isca do stock ou material da oficina
        public int Tenho(string nome, Stock s)
        {
            // Bait counts come from the stock item's Total; a name unknown on both sides counts as
            // 0.
            if (EhIsca(s, nome)) return s.Achar(s.Isca, nome).Total;
            Material m = Achar(nome);
            return m != null ? m.Qtd : 0;
        }

        /// <summary>
        /// Market price per unit from the stock for bait, from the material otherwise; 0 means no
        /// price is known yet.
        /// </summary>
        public int PrecoMercado(string nome, Stock s)
        {
            if (EhIsca(s, nome)) return s.Achar(s.Isca, nome).Preco;
            Material m = Achar(nome);
            return m != null ? m.Mercado : 0;
        }

        // de quantas dava para fazer esta receita com o que ja se tem
        public int DaPara(Receita r, Stock s)
        {
            // A recipe with no parts makes nothing rather than int.MaxValue.
            if (r.Partes.Count == 0) return 0;
            int menor = int.MaxValue;
            // Each part limits the count to what is held divided by what one needs, rounded down,
            // and the smallest limit wins: 7 held with 2 needed and 10 held with 3 needed give
            // min(3, 3) = 3. Each part's Qtd is a divisor, so it must be above zero.
            foreach (Receita.Parte p in r.Partes) menor = Math.Min(menor, Tenho(p.Nome, s) / p.Qtd);
            return menor;
        }

        // quanto ficaria uma, ao preco medio das iscas que ja tens e ao de mercado do resto
        public long CustoUma(Receita r, Stock s)
        {
            long custo = 0;
            foreach (Receita.Parte p in r.Partes)
            {
                // Bait is costed at its average only when the stock holds enough for one;
                // otherwise the whole amount is priced at market. Non-bait materials are always
                // priced at market, even when some are on hand.
                Stock.Item isca = EhIsca(s, p.Nome) ? s.Achar(s.Isca, p.Nome) : null;
                // 3 needed with 5 held at an average of 12.4 gives round(37.2) = 37; with only 2
                // held it becomes 3 times the stock price.
                if (isca != null && isca.Total >= p.Qtd)
                    custo += (long)Math.Round(p.Qtd * isca.CustoMedio);
                else
                    custo += (long)p.Qtd * PrecoMercado(p.Nome, s);
            }
            return custo;
        }

        // ha alguma peca de que ainda nao sabes o preco: entao o custo nao e exacto
        public bool FaltaPreco(Receita r, Stock s)
        {
            // A single part with a zero or negative market price marks the recipe cost as
            // incomplete.
            foreach (Receita.Parte p in r.Partes) if (PrecoMercado(p.Nome, s) <= 0) return true;
            return false;
        }

        // o material que falta para um certo numero de canas e de armadilhas: soma o que vai
        // em comum para comprares uma vez so.
        public class Linha
        {
            public string Nome = string.Empty;
            public int Preciso;
            /// <summary>
            /// Snapshot of the amount held, taken when the row is created.
            /// </summary>
            public int Tenho;
            public int Preco;           // o que te custa por unidade, que falta comprar

            /// <summary>
            /// Never negative: holding more than needed leaves 0 to buy.
            /// </summary>
            public int Falta { get { return Math.Max(0, Preciso - Tenho); } }
            public long CustoFalta { get { return (long)Falta * Preco; } }
        }

        /// <summary>
        /// Rod parts are merged first, then trap parts, into one list ordered by first appearance.
        /// </summary>
        public List<Linha> Calcular(Receita cana, int nCanas, Receita arm, int nArm, Stock s)
        {
            List<Linha> r = new List<Linha>();
            Juntar(r, cana, nCanas, s);
            Juntar(r, arm, nArm, s);
            return r;
        }

        /// <summary>
        /// Adds n times each part's quantity to the row with that name, creating the row with
        /// current holdings and market price the first time. A rod needing 2 fio and a trap needing
        /// 3 fio, for 1 rod and 2 traps, give one fio row needing 8. A null recipe or an n of zero
        /// or less adds nothing.
        /// </summary>
        private void Juntar(List<Linha> r, Receita rec, int n, Stock s)
        {
            if (rec == null || n <= 0) return;
            foreach (Receita.Parte p in rec.Partes)
            {
                Linha l = null;
                foreach (Linha x in r) if (string.Compare(x.Nome, p.Nome, true) == 0) l = x;
                if (l == null)
                {
                    l = new Linha();
                    l.Nome = p.Nome;
                    l.Tenho = Tenho(p.Nome, s);
                    l.Preco = PrecoMercado(p.Nome, s);
                    r.Add(l);
                }
                l.Preciso += p.Qtd * n;
            }
        }

        /// <summary>
        /// Each purchase adds to the count and the total cost, so the average becomes a weighted
        /// mean of all purchases. Blank names and non-positive quantities are ignored, and the name
        /// is trimmed.
        /// </summary>
        public void ComprarMaterial(Stock s, string nome, int qtd, int preco)
        {
            if (qtd <= 0 || nome == null || nome.Trim().Length == 0) return;
            Material m = Achar(nome.Trim());
            if (m == null) { m = new Material(); m.Nome = nome.Trim(); Materiais.Add(m); }
            m.Qtd += qtd;
            m.Custo += (long)qtd * preco;
            // A free item (price 0) keeps the last market price but still lowers the average.
            if (preco > 0) m.Mercado = preco;
            // The purchase is also passed to the stock under the trimmed name, when a stock is
            // given.
            if (s != null) s.Comprar(null, m.Nome, qtd, preco, false);
            Anotar("comprei", m.Nome, qtd, preco);
        }

        /// <summary>
        /// Adds recycled material at a total cost rather than a unit price. Negative costs count as
        /// 0, the market price is untouched and the log shows price 0. Returns the material, or
        /// null when the input is rejected.
        /// </summary>
        public Material Entrar(string nome, int qtd, long custo)
        {
            if (qtd <= 0 || nome == null || nome.Trim().Length == 0) return null;
            Material m = Achar(nome.Trim());
            if (m == null) { m = new Material(); m.Nome = nome.Trim(); Materiais.Add(m); }
            m.Qtd += qtd;
            m.Custo += Math.Max(0, custo);
            Anotar("reciclei", m.Nome, qtd, 0);
            return m;
        }

        /// <summary>
        /// A name that starts with "armad", in any case, is a trap; every other built or bought
        /// item is counted as a rod.
        /// </summary>
        public static bool EhArmadilha(string n) { return n != null && n.ToLower().StartsWith("armad"); }

        // vende material que ja nao queres, so o que nao e isca
        public int VenderMaterial(string nome, int qtd, int preco)
        {
            // Only workshop materials can be sold; a bait name with no material entry sells
            // nothing.
            Material m = Achar(nome);
            if (m == null || qtd <= 0) return 0;
            qtd = Math.Min(qtd, m.Qtd);
            if (qtd <= 0) return 0;
            // The cost removed is proportional, so the average stays the same. 10 units costing
            // 250, selling 4, remove round(100) = 100, leaving 6 at 150, still 25 each; selling
            // all removes the whole cost.
            long parte = m.Qtd == qtd ? m.Custo : (long)Math.Round(m.Custo * (double)qtd / m.Qtd);
            m.Qtd -= qtd;
            m.Custo = m.Qtd == 0 ? 0 : Math.Max(0, m.Custo - parte);
            // The sale price is only logged; the return value is the number actually sold, capped
            // at what was held.
            Anotar("vendi", m.Nome, qtd, preco);
            return qtd;
        }

        // o que compraste na loja, ja pronto: nao gasta materiais
        public void ComprarNaLoja(string oque, int qtd, int preco)
        {
            // Ready-made items use no materials; quantity times price is booked to traps or rods
            // by name.
            if (qtd <= 0) return;
            if (EhArmadilha(oque)) { Armadilhas += qtd; CustoArmadilhas += (long)qtd * preco; }
            else { CanasEntradas += qtd; CustoCanas += (long)qtd * preco; }
            Anotar("loja", oque, qtd, preco);
        }

        // fazer com teu proprio material: diz o que falta, ou gasta as pecas e conta o custo
        public bool Fazer(Receita r, int n, Stock s, out long custoCada, out string falta)
        {
            custoCada = 0; falta = string.Empty;
            if (n <= 0 || r.Partes.Count == 0) { falta = "nada para fazer"; return false; }

            // The first pass only checks, so a shortfall changes nothing; falta then lists each
            // missing amount and name, such as "3 fio, 1 ripa".
            List<string> faltam = new List<string>();
            foreach (Receita.Parte p in r.Partes)
            {
                int preciso = p.Qtd * n;
                int tenho = Tenho(p.Nome, s);
                if (tenho < preciso) faltam.Add((preciso - tenho) + " " + p.Nome);
            }
            if (faltam.Count > 0) { falta = string.Join(", ", faltam.ToArray()); return false; }

            // The second pass consumes every part and adds up its cost.
            long total = 0;
            foreach (Receita.Parte p in r.Partes)
            {
                int preciso = p.Qtd * n;
                if (EhIsca(s, p.Nome))
                {
                    Stock.Item it = s.Achar(s.Isca, p.Nome);
                    // The stock removes the bait and reports its cost; the logged unit price is
                    // that cost divided by the amount, rounded down.
                    long c = s.Tirar(it, preciso, true);
                    total += c;
                    Anotar("usei", p.Nome, preciso, preciso > 0 ? (int)(c / preciso) : 0);
                }
                else
                {
                    Material m = Achar(p.Nome);
                    // Materials leave at their current average: 6 units at 25 cost 150, and the
                    // same sum comes off Custo, so the remaining average holds apart from
                    // rounding.
                    long c = (long)Math.Round(m.Medio * preciso);
                    total += c;
                    m.Custo = Math.Max(0, m.Custo - c);
                    m.Qtd -= preciso;
                    // Clears any rounding remainder once the material is used up. The logged unit
                    // price is what was charged, since the average is gone once the count is 0.
                    if (m.Qtd == 0) m.Custo = 0;
                    Anotar("usei", p.Nome, preciso, preciso > 0 ? (int)(c / preciso) : 0);
                }
            }

            // The per-unit cost is truncated by integer division (101 over 2 gives 50), but the
            // full total goes into the equipment cost.
            custoCada = total / n;

            if (EhArmadilha(r.Nome)) { Armadilhas += n; CustoArmadilhas += total; }
            else { CanasEntradas += n; CustoCanas += total; }
            Anotar("fiz", r.Nome, n, (int)custoCada);
            return true;
        }

        // recolher: tiras as armadilhas, aparecem os caranguejos no stock, e conta o lucro
        public bool Recolher(int n, int porArmadilha, Stock s, out int caranguejos, out long lucro)
        {
            // Collecting needs between 1 and Armadilhas traps; otherwise it returns false and
            // changes nothing.
            caranguejos = 0; lucro = 0;
            if (n <= 0 || n > Armadilhas) return false;

            // Removes n traps at their average cost and clears the pool cost when the last trap
            // goes.
            long custo = (long)Math.Round(MedioArmadilha * n);
            Armadilhas -= n;
            CustoArmadilhas = Armadilhas == 0 ? 0 : Math.Max(0, CustoArmadilhas - custo);

            caranguejos = n * porArmadilha;
            // The crabs enter the stock's bait list, which is created if missing, and carry the
            // traps' cost as their own, so their stock average reflects what the traps cost.
            Stock.Item c = s.Achar(s.Isca, "Caranguejo");
            if (c == null) { c = new Stock.Item("Caranguejo", 0, 0, 0, true); s.Isca.Add(c); }
            c.Qtd += caranguejos;
            c.Custo += custo;
            c.Proprias += caranguejos;

            // The value uses the crab item's market price, 0 for a newly created item. 2 traps
            // averaging 150 cost 300; at 5 each they give 10 crabs, worth 400 at 40 each, so lucro
            // is 100.
            long vale = (long)caranguejos * c.Preco;
            Recolhidas += n;
            Caranguejos += caranguejos;
            ValorCaranguejos += vale;
            CustoRecolhidas += custo;
            lucro = vale - custo;

            Anotar("usei", "Armadilha", n, n > 0 ? (int)(custo / n) : 0);
            Anotar("apanhei", "Caranguejo", caranguejos, c.Preco);
            return true;
        }

        /// <summary>
        /// Removes up to n traps at their average cost, counts them as stolen and returns the cost
        /// lost; asking for more than are held takes them all.
        /// </summary>
        public long Roubadas(int n)
        {
            if (n <= 0) return 0;
            n = Math.Min(n, Armadilhas);
            long custo = (long)Math.Round(MedioArmadilha * n);
            Armadilhas -= n;
            CustoArmadilhas = Armadilhas == 0 ? 0 : Math.Max(0, CustoArmadilhas - custo);
            Roubos += n;
            CustoRoubos += custo;
            Anotar("roubaram", "Armadilha", n, n > 0 ? (int)(custo / n) : 0);
            return custo;
        }

        /// <summary>
        /// Only writes a catch to the log; no counts change.
        /// </summary>
        public void Apanhei(string nome, int qtd, int preco) { Anotar("apanhei", nome, qtd, preco); }

        /// <summary>
        /// Average rod cost, truncated to int; senao is returned when no rods were ever recorded.
        /// </summary>
        public int MedioCana(int senao) { return CanasEntradas > 0 ? (int)(CustoCanas / CanasEntradas) : senao; }

        /// <summary>
        /// Appends one row to the log, writing the header first when the file does not exist yet.
        /// Any failure, a null name included, is swallowed, so logging never stops the bookkeeping.
        /// </summary>
        private void Anotar(string tipo, string nome, int qtd, int preco)
        {
            try
            {
                string p = Pasta.Ficheiro(Livro);
                bool primeira = !File.Exists(p);
                // The timestamp is DiaRegisto.Registo at minute precision in invariant format.
                // Semicolons in the name become commas so the row keeps five columns, and the file
                // is UTF-8 without a BOM.
                File.AppendAllText(p,
                    (primeira ? "quando;tipo;item;quantidade;preco\n" : string.Empty) +
                    DiaRegisto.Registo.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + ";" +
                    tipo + ";" + nome.Replace(";", ",") + ";" + qtd + ";" + preco + "\n",
                    new UTF8Encoding(false));
            }
            catch { }
        }

        /// <summary>
        /// Writes the whole state as sections of key=fields lines, with fields separated by colons,
        /// and replaces the file through Pasta.Escrever; failures are ignored.
        /// </summary>
        public void Guardar()
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("; PescaAuto - oficina");
                sb.AppendLine("[materiais]");
                sb.AppendLine("; nome=quantidade:o que pagaste por elas:preco de mercado");
                foreach (Material m in Materiais) sb.AppendLine(m.Nome + "=" + m.Qtd + ":" + m.Custo + ":" + m.Mercado);
                sb.AppendLine("[equipamento]");
                sb.AppendLine("armadilhas=" + Armadilhas + ":" + CustoArmadilhas);
                sb.AppendLine("canas=" + CanasEntradas + ":" + CustoCanas);
                sb.AppendLine("[armadilhas]");
                sb.AppendLine("recolhidas=" + Recolhidas + ":" + Caranguejos + ":" + ValorCaranguejos + ":" + CustoRecolhidas);
                sb.AppendLine("roubadas=" + Roubos + ":" + CustoRoubos);
                Pasta.Escrever(Pasta.Ficheiro(Ficheiro), sb.ToString(), new UTF8Encoding(false));
            }
            catch { }
        }

        public static Oficina Carregar() { return Carregar("pesca_oficina.txt"); }
        /// <summary>
        /// Reads back what Guardar wrote. A missing file gives an empty workshop, and any error
        /// stops reading and returns what was loaded so far.
        /// </summary>
        public static Oficina Carregar(string ficheiro)
        {
            Oficina o = new Oficina();
            o.Ficheiro = ficheiro;
            try
            {
                string p = Pasta.Ficheiro(ficheiro);
                if (!File.Exists(p)) return o;
                string sec = string.Empty;
                foreach (string raw in File.ReadAllLines(p, Encoding.UTF8))
                {
                    string linha = raw.Trim();
                    // Blank lines and lines starting with ';' are comments.
                    if (linha.Length == 0 || linha[0] == ';') continue;
                    // A bracketed line switches the current section, compared in lower case.
                    if (linha[0] == '[') { sec = linha.Trim('[', ']').ToLower(); continue; }
                    int i = linha.IndexOf('=');
                    // Lines without '=' or with an empty key are skipped.
                    if (i <= 0) continue;
                    string k = linha.Substring(0, i).Trim();
                    // Everything after the first '=' is split on ':'. Missing trailing fields
                    // default to 0, and the recolhidas line is only read when it has all four
                    // fields.
                    string[] f = linha.Substring(i + 1).Split(':');
                    if (sec == "materiais")
                    {
                        Material m = new Material();
                        m.Nome = k;
                        m.Qtd = Pasta.I(f[0]);
                        m.Custo = f.Length > 1 ? (long)Pasta.D(f[1]) : 0;
                        m.Mercado = f.Length > 2 ? Pasta.I(f[2]) : 0;
                        o.Materiais.Add(m);
                    }
                    else if (sec == "equipamento" && k == "armadilhas") { o.Armadilhas = Pasta.I(f[0]); o.CustoArmadilhas = f.Length > 1 ? (long)Pasta.D(f[1]) : 0; }
                    else if (sec == "equipamento" && k == "canas") { o.CanasEntradas = Pasta.I(f[0]); o.CustoCanas = f.Length > 1 ? (long)Pasta.D(f[1]) : 0; }
                    else if (sec == "armadilhas" && k == "recolhidas" && f.Length >= 4)
                    { o.Recolhidas = Pasta.I(f[0]); o.Caranguejos = Pasta.I(f[1]); o.ValorCaranguejos = (long)Pasta.D(f[2]); o.CustoRecolhidas = (long)Pasta.D(f[3]); }
                    else if (sec == "armadilhas" && k == "roubadas") { o.Roubos = Pasta.I(f[0]); o.CustoRoubos = f.Length > 1 ? (long)Pasta.D(f[1]) : 0; }
                }
            }
            catch { }
            return o;
        }
    }
}
