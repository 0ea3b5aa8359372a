/*
 * Applies every bookkeeping action of the fishing game to the shared Stock, Oficina, Historico and
 * Config objects, records one matching Diario entry, and then saves the stores it changed.
 * Registering a session spreads the session's bait cost over its catch and fills in the session
 * line. Selling, losing, buying, recycling, trap handling and manual corrections each change
 * quantities and costs and log one typed entry. Apagar reverses an entry through Desfazer, going
 * by its Tipo and Cat, so every action's diary fields (Qtd, Valor, Sessao, Nota) must keep holding
 * what the reversal reads. MudarData moves one entry, or a whole session with all its entries, to
 * a new time.
 */
using System;
using System.Collections.Generic;

namespace PescaAuto
{
    // Tudo o que acontece no dinheiro, concentrado num sítio só. Cada acção
    // mexe no stock e escreve uma linha no Diário, para não haver stock que
    // saiba a uma coisa e o Diário a contradizer.
    public class Operacoes
    {
        /// <summary>
        /// These are the shared stores passed in by the constructor. O may be null, and most
        /// Oficina paths return early or skip their Oficina part when it is.
        /// </summary>
        public Config Cfg;
        public Stock S;
        public Oficina O;
        public Historico H;
        public Diario D;

        /// <summary>
        /// These fields are static, so ids stay distinct across all Operacoes instances in the
        /// process. They hold the last plain id issued and how many ids have repeated it.
        /// </summary>
        private static string ultimoId = string.Empty;
        private static int repetidos;

        public Operacoes(Config c, Stock s, Oficina o, Historico h, Diario d) { Cfg = c; S = s; O = o; H = h; D = d; }

        // Um id que não repete o anterior. Formato AAAAMMDDHHMMSS, mais uma
        // letra quando dois saírem no mesmo segundo.
        public static string NovoId()
        {
            // The timestamp has one-second resolution, so calls within the same second produce the
            // same string and take the suffix branch.
            string id = DateTime.Now.ToString("yyyyMMddHHmmss");
            if (id == ultimoId)
            {
                repetidos++;
                // The first repeat gets 'a', the second 'b', and so on. Math.Min keeps the suffix
                // at 'z' from the 26th repeat on. Only the plain id is stored, so a new second
                // resets the count.
                return id + (char)('a' + Math.Min(25, repetidos - 1));
            }
            ultimoId = id;
            repetidos = 0;
            return id;
        }

        // A categoria de uma coisa apanhada: isca se está nas iscas, item se o
        // catálogo o diz, peixe no resto.
        public string Categoria(string nome)
        {
            // The order matters: a name found in the bait list counts as bait even if the
            // catalogue also lists it as an item.
            if (S.Achar(S.Isca, nome) != null) return "isca";
            if (Catalogo.EhItem(Cfg, nome)) return "item";
            return "peixe";
        }

        // ------------------------------------------------------------ pesca

        // Uma sessão acabada. As apanhas guardam, para cada uma, o preço que o
        // cliente do jogo mostrou: se divergir do Cfg, ajusta-se aqui.
        public class Apanha
        {
            /// <summary>
            /// Preco is the unit price the game client showed. When it is zero or less, Registar
            /// leaves the catalogue price untouched.
            /// </summary>
            public string Nome = string.Empty;
            public int Qtd, Preco;
            public Apanha(string n, int q, int p) { Nome = n; Qtd = q; Preco = p; }
        }

        // O que vai para uma sessão: em iscas (as que baixaram) e no que ficou.
        public void Registar(Historico.Linha l, List<Apanha> apanhado)
        {
            // The first pass only counts the total caught units and how many of them are bait.
            // Entries with zero or negative Qtd are skipped in both passes.
            int apanhadas = 0, iscaApanhadas = 0;
            foreach (Apanha a in apanhado)
            {
                if (a.Qtd <= 0) continue;
                apanhadas += a.Qtd;
                if (Categoria(a.Nome) == "isca") iscaApanhadas += a.Qtd;
            }
            // O custo da sessão reparte-se pelas apanhas: a parte que cabe às
            // iscas apanhadas entra no stock de iscas como custo delas.
            // Example: CustoTotal 100 with 10 units caught, 3 of them bait, gives round(100*3/10)
            // = 30. Math.Round uses banker's rounding, so 2.5 becomes 2. When nothing was caught,
            // the share is 0.
            long custoIscas = apanhadas > 0 ? (long)Math.Round(l.CustoTotal * (double)iscaApanhadas / apanhadas) : 0;

            long bruto = 0;
            // These are running remainders of the bait cost and bait units. The last bait entry
            // takes whatever is left, so the per-entry costs add up exactly to custoIscas.
            long iscaCusto = custoIscas, iscaResto = iscaApanhadas;
            foreach (Apanha a in apanhado)
            {
                if (a.Qtd <= 0) continue;
                string cat = Categoria(a.Nome);
                // A shown price that differs from the catalogue price is written into the
                // catalogue before the stock is updated.
                if (a.Preco > 0 && a.Preco != Catalogo.PrecoDe(Cfg, a.Nome))
                    Catalogo.PorPreco(Cfg, a.Nome, a.Preco, true);

                if (cat == "isca")
                {
                    // Example: custoIscas 10 spread over three bait entries of one unit each gives
                    // round(10/3) = 3, then 3, and the last entry (where iscaResto equals its Qtd)
                    // gets the remaining 4.
                    long custo = iscaResto == a.Qtd ? iscaCusto : (long)Math.Round(custoIscas * (double)a.Qtd / Math.Max(1, iscaApanhadas));
                    iscaCusto -= custo; iscaResto -= a.Qtd;
                    // Caught bait enters stock carrying its share of the session cost. Its diary
                    // line holds that cost, which the pesca reversal subtracts from EmIscas.
                    S.Por(S.Isca, a.Nome, a.Qtd, custo, true, a.Preco);
                    D.Juntar("pesca", "isca", a.Nome, a.Qtd, custo, l.Id, l.Isca, string.Empty);
                }
                else
                {
                    // Fish and items enter stock with no cost. Their value is quantity times the
                    // shown price, and it adds to the session's gross.
                    long valor = (long)a.Qtd * a.Preco;
                    bruto += valor;
                    Stock.Item si = S.Por(cat == "item" ? S.Itens : S.Peixe, a.Nome, a.Qtd, 0, true, a.Preco);
                    // The shown price replaces the stored unit price, so a later VenderTudo sells
                    // at it.
                    if (si != null && a.Preco > 0) si.Preco = a.Preco;
                    D.Juntar("pesca", cat, a.Nome, a.Qtd, valor, l.Id, l.Isca, string.Empty);
                }
            }
            // The session totals are set once, after the loop. Bait value goes to EmIscas, not to
            // Bruto, and Registado marks the line as processed.
            l.Bruto = bruto; l.EmIscas = custoIscas; l.Apanhados = apanhadas; l.Registado = true;
            H.Reescrever(); S.Guardar(); Cfg.Guardar();
        }

        // Registrar à mão: quando não deu para ler as sessões todas, registras a
        // mão com o que apanhaste e as iscas que a sessão gastou. É uma sessão
        // como as outras.
        public Historico.Linha RegistarAMao(string isca, int iscasGastas, List<Apanha> apanhado)
        {
            // A manual session is an ordinary Historico line that starts on the registration day,
            // with 'm' appended to its id and Lances set to the baits spent.
            Historico.Linha l = new Historico.Linha();
            l.Inicio = DiaRegisto.Registo;
            l.Id = NovoId() + "m";
            l.Isca = isca;
            l.Lances = iscasGastas;
            l.Motivo = "registada à mão";
            // Baits are spent before the line is added and registered. This ties the gasto diary
            // line to this session id and sets CustoIscas before Registar reads l.CustoTotal.
            if (iscasGastas > 0) l.CustoIscas = GastarIscas(isca, iscasGastas, l.Id);
            H.Juntar(l);
            Registar(l, apanhado);
            return l;
        }

        // Gasta iscas de uma sessão: o custo fica no Diário ligado à sessão.
        public long GastarIscas(string isca, int n, string sessao)
        {
            if (n <= 0) return 0;
            Stock.Item i = S.Achar(S.Isca, isca);
            int emStock = i != null ? i.Total : 0;
            long custo = S.GastarIsca(isca, n);
            // Units spent beyond those in stock are costed at the bait's unit price and added to
            // what S.GastarIsca returned. Example: with 8 in stock, 10 spent and Preco 20, this
            // adds 2*20 = 40.
            if (n > emStock && i != null) custo += (long)(n - emStock) * i.Preco;
            D.Juntar("gasto", "isca", isca, n, custo, sessao, isca, string.Empty);
            S.Guardar();
            return custo;
        }

        // ------------------------------------------------------------ vender e perder

        // A lista certa de uma categoria de stock.
        public List<Stock.Item> Lista(string cat) { return cat == "isca" ? S.Isca : (cat == "item" ? S.Itens : S.Peixe); }

        // Vende quantidade dum stock ao preço que mandaste. Nos itens, o preço
        // fica guardado no item e no catálogo.
        public void Vender(string cat, string nome, int qtd, int preco)
        {
            // An unknown name or a non-positive quantity does nothing. A larger quantity is cut to
            // what is held, and the diary value uses that cut quantity.
            Stock.Item si = S.Achar(Lista(cat), nome);
            if (si == null || qtd <= 0) return;
            qtd = Math.Min(qtd, si.Total);
            // Only items keep the sale price as their new price and in the catalogue; fish and
            // bait keep their stored prices.
            if (cat == "item" && preco > 0) { si.Preco = preco; Catalogo.PorPreco(Cfg, si.Nome, preco, true); }
            S.Vender(Lista(cat), nome, qtd, preco);
            D.Juntar("venda", cat, nome, qtd, (long)qtd * preco, string.Empty, string.Empty, string.Empty);
        }

        // Vende todos os peixes da tua lista ao preço que lá tens.
        public long VenderTudo(out int quantos)
        {
            long valor = 0;
            quantos = 0;
            // The loop runs over a copy of S.Peixe, so entries that Vender changes or removes
            // cannot break it. Each fish is sold in full at its stored price, and a price of 0
            // still sells while adding nothing to the total.
            foreach (Stock.Item p in new List<Stock.Item>(S.Peixe))
            {
                if (p.Total <= 0) continue;
                int n = p.Total;
                valor += (long)n * p.Preco;
                quantos += n;
                Vender("peixe", p.Nome, n, p.Preco);
            }
            return valor;
        }

        // Perde quantidade dum stock, com uma nota do porquê. Devolve o que custou.
        public long Perder(string cat, string nome, int qtd, string nota)
        {
            // A non-positive quantity or an unknown name returns 0 and writes nothing. The diary
            // value is the cost S.Perder reports, which the perda reversal later puts back for
            // bait.
            if (qtd <= 0) return 0;
            List<Stock.Item> l = Lista(cat);
            Stock.Item si = S.Achar(l, nome);
            if (si == null) return 0;
            qtd = Math.Min(qtd, si.Total);
            long custo = S.Perder(l, nome, qtd);
            D.Juntar("perda", cat, nome, qtd, custo, string.Empty, string.Empty, nota);
            S.Guardar();
            return custo;
        }

        // Compra isca e regista no Diário. Se o preço for outro do que a isca já
        // tinha, fica marcado como preço teu.
        public void ComprarIsca(string nome, int qtd, int preco)
        {
            Stock.Item ja = S.Achar(S.Isca, nome);
            // Only a different, positive price on an existing bait marks it as the user's own. A
            // new bait is created with Vende true, while an existing one keeps its flag.
            if (ja != null && preco > 0 && preco != ja.Preco)
                Catalogo.MarcarMeu(Cfg, nome);
            S.Comprar(S.Isca, nome, qtd, preco, ja != null ? ja.Vende : true);
            D.Juntar("compra", "isca", nome, qtd, (long)qtd * preco, string.Empty, string.Empty, string.Empty);
        }

        /// <summary>
        /// Adds bait the user already had, at zero cost and at the price the bait already has (0 if
        /// the bait is new).
        /// </summary>
        public void JaTinhaIsca(string nome, int qtd)
        {
            if (qtd <= 0) return;
            Stock.Item ja = S.Achar(S.Isca, nome);
            S.Por(S.Isca, nome, qtd, 0, true, ja != null ? ja.Preco : 0);
            // Regista-se na mesma, sem custo, para o Diário saber por onde entrou isca.
            D.Juntar("entrada", "isca", nome, qtd, 0, string.Empty, string.Empty, "ja tinha");
        }

        // Paga uma licença ou um fabrico, ou qualquer compra que o jogo mostrou.
        public void Pagar(string oque, int qtd, int preco)
        {
            // No stock list is given, and the diary line always uses the licenca category, so
            // deleting it only takes the amount out of what was invested.
            S.Comprar(null, oque, qtd, preco, false);
            D.Juntar("compra", "licenca", oque, qtd, (long)qtd * preco, string.Empty, string.Empty, string.Empty);
        }
        // ------------------------------------------------------------ oficina

        // Recicla itens em pecas grossas, no preco de mercado de cada peca.
        public bool Reciclar(string item, int n, out Catalogo.Peca peca, out int pecas)
        {
            // The out values are set before any early return, so a caller sees a null or zero
            // result on failure. Catalogo.Recicla gives null for items that cannot be recycled.
            peca = Catalogo.Recicla(Cfg, item);
            pecas = 0;
            if (peca == null || n <= 0 || O == null) return false;
            Stock.Item si = S.Achar(S.Itens, item);
            if (si == null || si.Total <= 0) return false;
            n = Math.Min(n, si.Total);
            // The value of the removed items becomes the cost of the materials entering the
            // Oficina.
            long valor = S.Tirar(si, n, false);
            pecas = n * peca.PorUm;
            Oficina.Material m = O.Entrar(peca.Nome, pecas, valor);
            // The diary value is the market value of the pieces, not their cost. Example: 3 items
            // with PorUm 4 give 12 pieces, so at Mercado 50 the line holds 600. The note carries
            // the piece count for the reversal message.
            long rendeu = m != null ? (long)pecas * m.Mercado : 0;
            D.Juntar("reciclagem", "item", si.Nome, n, rendeu, string.Empty, string.Empty,
                Evento.Quantos(pecas, peca.Nome));
            S.Guardar(); O.Guardar();
            return true;
        }

        public int VenderMaterial(string nome, int qtd, int preco)
        {
            if (O == null) return 0;
            // v is how many units the Oficina actually sold, and nothing is logged when it is zero
            // or less. The sale also goes to the Stock sale book, where deleting it will look for
            // it.
            int v = O.VenderMaterial(nome, qtd, preco);
            if (v <= 0) return 0;
            S.RegistarVenda(nome, v, preco);
            D.Juntar("venda", "material", nome, v, (long)v * preco, string.Empty, string.Empty, string.Empty);
            O.Guardar();
            return v;
        }

        // ------------------------------------------------------------ acertar

        // Mudar a quantidade e o preço de uma coisa no stock (peixe, isca ou item).
        // Se o novo for menor, sai do stock; se for maior, junta-se ao que lá está.
        public void AcertarStock(string cat, string nome, int qtd, int preco)
        {
            List<Stock.Item> l = Lista(cat);
            Stock.Item si = S.Achar(l, nome);
            // A negative quantity or an unknown name does nothing, while a negative price means
            // the current price is kept.
            if (si == null || qtd < 0) return;
            int antes = si.Total;
            // A decrease goes through S.Tirar, which takes cost out with the units. An increase
            // only raises Qtd, so the added units come at no cost.
            if (qtd < antes) S.Tirar(si, antes - qtd, true);
            else if (qtd > antes)
            {
                si.Qtd += qtd - antes;
                // For bait, the added units also count as the user's own, capped at Total.
                if (cat == "isca") si.Proprias = Math.Min(si.Total, si.Proprias + (qtd - antes));
            }
            bool mudouPreco = preco >= 0 && preco != si.Preco;
            if (preco >= 0) si.Preco = preco;
            // A changed price goes to the catalogue for fish and items, while bait is only marked
            // as carrying the user's own price.
            if (mudouPreco && cat != "isca") Catalogo.PorPreco(Cfg, si.Nome, preco, true);
            if (mudouPreco && cat == "isca") Catalogo.MarcarMeu(Cfg, si.Nome);
            // The diary Qtd is the signed change (10 -> 7 stores -3) and Valor is 0. The ' cada'
            // text in the note flags a price change, which the acerto reversal checks to warn that
            // prices are not undone.
            if (qtd != antes || mudouPreco)
                D.Juntar("acerto", cat, si.Nome, qtd - antes, 0, string.Empty, string.Empty,
                    antes + " -> " + qtd + (mudouPreco ? ", a " + Evento.Mil(preco) + " cada" : string.Empty));
            S.Guardar(); Cfg.Guardar();
        }

        // Mudar a quantidade de uma coisa da Oficina. Se o novo for menor, o custo
        // desce na mesma proporção; o preço de mercado muda se vier mandado.
        public void AcertarMaterial(string nome, int qtd, int mercado)
        {
            if (O == null) return;
            Oficina.Material m = O.Achar(nome);
            if (m == null || qtd < 0) return;
            int antes = m.Qtd;
            if (qtd < antes)
            {
                // Cost leaves in proportion to the units removed. Example: 10 units costing 200
                // cut to 4 removes round(200*6/10) = 120, leaving 80; cutting to 0 removes the
                // whole cost.
                long sai = qtd == 0 ? m.Custo : (long)Math.Round(m.Custo * (double)(antes - qtd) / Math.Max(1, antes));
                m.Custo = Math.Max(0, m.Custo - sai);
            }
            m.Qtd = qtd;
            // An increase keeps the cost unchanged, so the new units come free, and a material at
            // zero units always has zero cost.
            if (m.Qtd == 0) m.Custo = 0;
            bool mudouMercado = mercado >= 0 && mercado != m.Mercado;
            if (mercado >= 0) m.Mercado = mercado;
            // A market change with an unchanged quantity still logs a zero-change line, whose note
            // shows the same count twice.
            if (qtd != antes || mudouMercado)
                D.Juntar("acerto", "material", m.Nome, qtd - antes, 0, string.Empty, string.Empty, antes + " -> " + qtd);
            O.Guardar();
        }

        // Ajustar o nº de armadilhas. Menos: o custo fica no médio de cada uma
        // pelas que ficam.
        public void AcertarArmadilhas(int n)
        {
            if (O == null || n < 0) return;
            int antes = O.Armadilhas;
            if (n == antes) return;
            // Only a decrease changes the cost, setting it to MedioArmadilha times the traps left;
            // an increase adds traps at no cost. Example: 5 traps with MedioArmadilha 30 cut to 2
            // gives a cost of 60.
            if (n < antes) O.CustoArmadilhas = n == 0 ? 0 : (long)Math.Round(O.MedioArmadilha * n);
            O.Armadilhas = n;
            D.Juntar("acerto", "armadilha", "Armadilha", n - antes, 0, string.Empty, string.Empty, antes + " -> " + n);
            O.Guardar();
        }

        // Recolher armadilhas (dão caranguejos) e registar as que foram roubadas.
        public bool FuiAsArmadilhas(int recolhi, int roubaram,
            out int caranguejos, out long custoRoubo)
        {
            caranguejos = 0; custoRoubo = 0;
            // The call rejects a missing workshop, negative counts, an empty request and more traps
            // than are out, and nothing is saved in those cases.
            if (O == null || recolhi < 0 || roubaram < 0 || recolhi + roubaram <= 0
                || recolhi + roubaram > O.Armadilhas) return false;
            if (recolhi > 0)
            {
                long lucro;
                // O custo da recolha é o quanto o custo das recolhidas subiu.
                long antes = O.CustoRecolhidas;
                // A failed collection returns false before robbery is handled or anything is
                // saved, even when the counts were valid.
                if (!O.Recolher(recolhi, Cfg.CaranguejosPorArmadilha, S, out caranguejos, out lucro)) return false;
                D.Juntar("recolha", "isca", "Caranguejo", caranguejos, O.CustoRecolhidas - antes, string.Empty, string.Empty, string.Empty);
            }
            if (roubaram > 0)
            {
                // Robbery is handled after collection, and both counts were checked together
                // against the traps out, so the sum never exceeds them.
                custoRoubo = O.Roubadas(roubaram);
                D.Juntar("roubo", "armadilha", "Armadilha", roubaram, custoRoubo, string.Empty, string.Empty, string.Empty);
            }
            O.Guardar(); S.Guardar();
            return true;
        }

        // ------------------------------------------------------------ desfazer

        // O que acontece às contas se uma linha do Diário for apagada, dito numa
        // frase.
        public string OQueFaz(Evento e)
        {
            // Builds the sentence shown before deleting. The verb endings switch between singular
            // and plural on Qtd, and o is only used for acerto.
            string o = Evento.Bonito(e.Nome).ToLower(), q = Evento.Quantos(e.Qtd, e.Nome);
            switch (e.Tipo)
            {
                case "venda":
            return q + " volta" + (e.Qtd == 1 ? string.Empty : "m") + " ao que tens e os "
                        + Evento.Mil(e.Valor) + " saem do dinheiro recebido.";
                // Cane purchases also remove new canes, matching CanasATirar in Desfazer. Licence
                // and crafting payments only change the invested total.
                case "compra":
                    if (e.Cat == "cana") return "Os " + Evento.Mil(e.Valor)
                        + " saem do investido e " + (e.Qtd == 1 ? "a cana nova sai"
                        : "as " + e.Qtd + " canas novas saem") + " da tua lista (as que ainda estão a 100%).";
            return e.Cat == "licenca" || e.Cat == "fabrico" ? "Os " + Evento.Mil(e.Valor)
                        + " saem do investido."
                        : q + " sa" + (e.Qtd == 1 ? "i" : "em") + " do que tens e os "
                        + Evento.Mil(e.Valor) + " saem do investido.";
                case "perda":
            return e.Cat == "cana"
                        ? "Sai só dos Resultados. A cana que a polícia levou não volta à lista sozinha: junta-a no Preparar (Canas)."
                        : q + " volta" + (e.Qtd == 1 ? string.Empty : "m") + " ao que tens.";
                case "pesca":
            return q + " sa" + (e.Qtd == 1 ? "i" : "em") + " do que tens"
                        + (e.Sessao.Length > 0 ? " e da sessão onde foi apanhado." : ".");
                case "gasto":
            return q + " volta" + (e.Qtd == 1 ? string.Empty : "m") + " às tuas iscas.";
                case "entrada":
            return q + " sa" + (e.Qtd == 1 ? "i" : "em") + " das tuas iscas.";
                case "reciclagem":
            return q + " volta" + (e.Qtd == 1 ? string.Empty : "m") + " ao que tens e as peças ("
                        + e.Nota + ") saem da Oficina.";
                case "recolha":
            return "Os " + e.Qtd + " caranguejos saem das iscas e as armadilhas voltam a estar na água.";
                case "roubo":
            return (e.Qtd == 1 ? "A armadilha volta" : "As " + e.Qtd + " armadilhas voltam") + " a ser tuas.";
                case "feito":
            return "Os materiais voltam à Oficina e " + (e.Cat == "armadilha"
                        ? (e.Qtd == 1 ? "a armadilha sai." : "as " + e.Qtd + " armadilhas saem.")
                        : ((e.Qtd == 1 ? "a cana sai da tua lista" : "as " + e.Qtd + " canas saem da tua lista") + " (as que ainda estão a 100%)."));
                // A positive stored change means the reversal takes units away, and a negative one
                // adds them back.
                case "acerto":
                    return e.Cat == "cana"
                        ? "Sai só dos Resultados. As canas corrigem-se no Preparar (Canas)."
                        : "O " + o + " volta a " + (e.Qtd >= 0 ? "ter menos " + e.Qtd : "ter mais " + -e.Qtd)
                        + ", como estava antes do acerto.";
            }
            // Types without their own case only change the results.
            return "Sai dos Resultados.";
        }

        /// <summary>
        /// This is the result of Apagar. Feito says the entry was removed, CanasATirar how many
        /// canes the reversal asked to drop, Frase the message to show, and Falta any part that
        /// could not be reversed.
        /// </summary>
        public class Correcao
        {
            public bool Feito;
            public int CanasATirar;
            public string Frase = string.Empty;
            public string Falta = string.Empty;
        }

        // Apaga um registo do Diário e acerta as contas.
        public Correcao Apagar(Evento e)
        {
            Correcao r = new Correcao();
            // A null entry, or one no longer in the diary, returns Feito false and changes
            // nothing.
            if (e == null || !D.Lista.Contains(e)) return r;
            Seguranca.Fotografar("apagar: " + e.Frase().ToLower(), Cfg);
            // A failing reversal is caught and reported in Falta, yet the entry is still removed,
            // every store saved and Feito set to true. Whatever part of the reversal already ran
            // stays in place.
            try { Desfazer(e, r); }
            catch (Exception ex) { r.Falta = "Não consegui desfazer tudo (" + ex.Message + "). Usa «Anular o último» para voltar atrás."; }
            D.Tirar(e);
            S.Guardar();
            if (O != null) O.Guardar();
            H.Reescrever();
            Cfg.Guardar();
            r.Feito = true;
            if (r.Frase.Length == 0) r.Frase = "Apagado: " + e.Frase().ToLower() + ".";
            return r;
        }

        /// <summary>
        /// Reverses one entry by its Tipo and Cat, changing the stores only in memory; Apagar saves
        /// them afterwards. Partial reversals leave a message in r.Falta, and a later message
        /// replaces an earlier one.
        /// </summary>
        private void Desfazer(Evento e, Correcao r)
        {
            // Negative quantities count as 0 for every type except acerto, which reads the signed
            // e.Qtd itself.
            int q = Math.Max(0, e.Qtd);
            switch (e.Tipo)
            {
                case "venda":
                    // Os materiais vendidos voltam à Oficina; o resto volta ao stock.
                    if (e.Cat == "material")
                    {
                        if (O != null)
                        {
                            Oficina.Material om = O.Achar(e.Nome);
                            // Returned material adds units but no cost, and a material no longer
                            // present is recreated at zero cost.
                            if (om != null) om.Qtd += q; else O.Entrar(e.Nome, q, 0);
                        }
                    }
                    else
                    {
                        List<Stock.Item> l = Lista(e.Cat);
                        Stock.Item si = S.Achar(l, e.Nome);
                        // Returned bait carries its current average cost times the units, while
                        // fish and items return at no cost.
                        long por = si != null && e.Cat == "isca" ? (long)Math.Round(si.CustoMedio * q) : 0;
                        S.Por(l, e.Nome, q, por, false, 0);
                    }
                    // The sale also leaves the Stock sale book, matched by name, quantity, value
                    // and time.
                    S.TirarDoLivro("venda", e.Nome, e.Qtd, e.Valor, e.Quando);
                    break;

                case "compra":
                    if (e.Cat == "isca" || e.Cat == "peixe" || e.Cat == "item")
                    {
                        Stock.Item si = S.Achar(Lista(e.Cat), e.Nome);
                        // Only units still held can leave. When some were already used, what
                        // remains leaves and Falta says so.
                        int dele = si != null ? si.Total : 0;
                        if (si != null) S.Tirar(si, Math.Min(q, dele), true);
                        if (dele < q) r.Falta = "Só tinhas " + dele + " (as outras já foram usadas): saíram essas.";
                    }
                    else if (e.Cat == "material" && O != null)
                    {
                        Oficina.Material om = O.Achar(e.Nome);
                        if (om != null)
                        {
                            int n = Math.Min(q, om.Qtd);
                            // Cost leaves in proportion to the units taken, using integer division
                            // and never more than the cost held. Example: 10 bought for 500 with 6
                            // left removes 500*6/10 = 300.
                            long por = Math.Min(om.Custo, e.Valor * n / Math.Max(1, q));
                            om.Qtd -= n; om.Custo = om.Qtd == 0 ? 0 : Math.Max(0, om.Custo - por);
                            if (n < q) r.Falta = "Só tinhas " + n + " " + Evento.Bonito(e.Nome).ToLower() + " (o resto já foi usado): saíram esses.";
                        }
                    }
                    else if (e.Cat == "armadilha" && O != null)
                    {
                        int n = Math.Min(q, O.Armadilhas);
                        O.Armadilhas -= n;
                        // Traps use the same proportional cost, and with no traps left the cost is
                        // set to 0.
                        O.CustoArmadilhas = O.Armadilhas == 0 ? 0 : Math.Max(0, O.CustoArmadilhas - e.Valor * n / Math.Max(1, q));
                    }
                    else if (e.Cat == "cana")
                    {
                        if (O != null) { O.CanasEntradas = Math.Max(0, O.CanasEntradas - q); O.CustoCanas = Math.Max(0, O.CustoCanas - e.Valor); }
                        // Canes are counted off here and removed from the cane list at the end of
                        // Desfazer.
                        r.CanasATirar = q;
                    }
                    // If no book line matches the full quantity, a line for a single unit with the
                    // same value and time is tried.
                    if (!S.TirarDoLivro("compra", e.Nome, e.Qtd, e.Valor, e.Quando))
                        S.TirarDoLivro("compra", e.Nome, 1, e.Valor, e.Quando);
                    break;

                case "perda":
                    if (e.Cat == "cana") { r.Falta = "A cana não volta à lista sozinha: se ainda a tens, junta-a no Preparar (Canas)."; break; }
                    // Lost bait comes back with its recorded cost, while other stock returns with
                    // no cost.
                    S.Por(Lista(e.Cat), e.Nome, q, e.Cat == "isca" ? e.Valor : 0, false, 0);
                    break;

                case "pesca":
                    {
                        Stock.Item si = S.Achar(Lista(e.Cat), e.Nome);
                        int dele = si != null ? si.Total : 0;
                        if (si != null) S.Tirar(si, Math.Min(q, dele), true);
                        if (dele < q) r.Falta = "Só tinhas " + dele + " (o resto já tinha saído): saíram esses.";
                    }
                    // Pesca entries keep the session id, so the session's caught count and its
                    // bait or gross total shrink by this entry, never below zero.
                    Historico.Linha s = e.Sessao.Length > 0 ? H.Achar(e.Sessao) : null;
                    if (s != null)
                    {
                        s.Apanhados = Math.Max(0, s.Apanhados - q);
                        if (e.Cat == "isca") s.EmIscas = Math.Max(0, s.EmIscas - e.Valor);
                        else s.Bruto = Math.Max(0, s.Bruto - e.Valor);
                    }
                    break;

                case "gasto":
                    // Spent baits return to stock carrying the cost that was charged for them.
                    S.Por(S.Isca, e.Nome, q, e.Valor, false, 0);
                    break;

                case "entrada":
                    {
                        Stock.Item si = S.Achar(S.Isca, e.Nome);
                        // Bait that entered at no cost leaves again, at most as many units as
                        // remain.
                        if (si != null) S.Tirar(si, Math.Min(q, si.Total), true);
                    }
                    break;

                case "reciclagem":
                    // As peças saem da Oficina com a parte do custo que lhes cabe, e
                    // esse custo volta com os itens.
                    {
                        Catalogo.Peca p = Catalogo.Recicla(Cfg, e.Nome);
                        long pago = 0;
                        if (p != null && O != null)
                        {
                            Oficina.Material om = O.Achar(p.Nome);
                            int nPecas = q * p.PorUm;
                            if (om != null)
                            {
                                int n = Math.Min(nPecas, om.Qtd);
                                // Pieces leave with their proportional cost. Example: 20 pieces
                                // costing 400 with 12 to remove gives round(400*12/20) = 240,
                                // leaving 8 pieces costing 160. Removing all the pieces takes the
                                // whole cost.
                                pago = om.Qtd == n ? om.Custo : (long)Math.Round(om.Custo * (double)n / Math.Max(1, om.Qtd));
                                om.Qtd -= n; om.Custo = om.Qtd == 0 ? 0 : Math.Max(0, om.Custo - pago);
                                if (n < nPecas) r.Falta = "Já tinhas usado parte das peças: saíram " + n + " de " + nPecas + ".";
                            }
                        }
                        // The items come back carrying the cost taken from the pieces, or no cost
                        // when the recipe or the material is gone.
                        S.Por(S.Itens, e.Nome, q, pago, false, 0);
                    }
                    break;

                case "recolha":
                    // Os caranguejos saem das iscas e as armadilhas recolhidas voltam
                    // à água com o custo que tinham.
                    {
                        Stock.Item ca = S.Achar(S.Isca, "Caranguejo");
                        if (ca != null) S.Tirar(ca, Math.Min(q, ca.Total), true);
                        if (O != null)
                        {
                            // Quantas armadilhas eram, pelos caranguejos que cada uma traz.
                            int nArm = Math.Max(1, (int)Math.Round(q / (double)Math.Max(1, Cfg.CaranguejosPorArmadilha)));
                            // nArm is the crab count divided by crabs per trap. Example: 12 crabs
                            // at 4 per trap gives 3 traps, and 5 crabs gives round(1.25) = 1. A
                            // setting of 0 is treated as 1, and at least one trap always returns.
                            O.Armadilhas += nArm;
                            O.CustoArmadilhas += Math.Max(0, e.Valor);
                            O.Recolhidas = Math.Max(0, O.Recolhidas - nArm);
                            O.Caranguejos = Math.Max(0, O.Caranguejos - q);
                            O.CustoRecolhidas = Math.Max(0, O.CustoRecolhidas - e.Valor);
                            // The crab value taken off uses the bait's current price, not the
                            // price it had at collection.
                            O.ValorCaranguejos = Math.Max(0, O.ValorCaranguejos - (long)q * (ca != null ? ca.Preco : 0));
                        }
                    }
                    break;

                case "roubo":
                    // As armadilhas roubadas voltam a ser tuas, com o custo que tinham.
                    if (O != null)
                    {
                        // The traps come back with the robbed cost, and the robbery counters drop
                        // by the same amounts, floored at zero.
                        O.Armadilhas += q;
                        O.CustoArmadilhas += Math.Max(0, e.Valor);
                        O.Roubos = Math.Max(0, O.Roubos - q);
                        O.CustoRoubos = Math.Max(0, O.CustoRoubos - e.Valor);
                    }
                    break;

                case "feito":
                    Receita rc = Receita.Ler(e.Cat == "armadilha" ? "Armadilha" : "Cana", e.Cat == "armadilha" ? Cfg.ReceitaArmadilha : Cfg.ReceitaCana);
                    int tot = 0;
                    // tot is the recipe's total part count, used to split the entry's value across
                    // the parts by their share.
                    foreach (Receita.Parte p in rc.Partes) tot += p.Qtd;
                    foreach (Receita.Parte p in rc.Partes)
                    {
                        // Each part returns its recipe quantity times the units undone. It goes to
                        // an existing Oficina material first, then to an existing bait, and
                        // otherwise is created in the Oficina.
                        int n = p.Qtd * q;
                        // Example: a recipe of 2 wood and 1 rope with value 300 gives 200 and 100,
                        // using integer division.
                        long por = tot > 0 ? e.Valor * p.Qtd / tot : 0;
                        // os materiais voltam aonde estavam (oficina ou stock)
                        if (O != null && O.Achar(p.Nome) != null) { Oficina.Material om = O.Achar(p.Nome); om.Qtd += n; om.Custo += por; }
                        else if (S.Achar(S.Isca, p.Nome) != null) S.Por(S.Isca, p.Nome, n, por, false, 0);
                        else if (O != null) O.Entrar(p.Nome, n, por);
                    }
                    if (e.Cat == "armadilha" && O != null)
                    {
                        int n = Math.Min(q, O.Armadilhas);
                        O.Armadilhas -= n;
                        // The whole entry value leaves the trap cost here, not a per-unit share.
                        O.CustoArmadilhas = O.Armadilhas == 0 ? 0 : Math.Max(0, O.CustoArmadilhas - e.Valor);
                    }
                    else
                    {
                        if (O != null) { O.CanasEntradas = Math.Max(0, O.CanasEntradas - q); O.CustoCanas = Math.Max(0, O.CustoCanas - e.Valor); }
                        r.CanasATirar = q;
                    }
                    break;

                case "acerto":
                    // O guardado diz quanto acertou (ficou o que o utilizador viu):
                    // desfazer-se é voltar a acertar ao contrário.
                    int mudou = e.Qtd; // qtd +n (mais) ou -n (menos)
                    // Undoing subtracts the signed change the adjustment made, so +3 removes three
                    // units and -3 adds three back. Canes are not touched.
                    if (e.Cat == "cana") r.Falta = "As canas corrigem-se no Preparar (Canas).";
                    else
                    {
                        if (e.Cat == "material" && O != null)
                        {
                            Oficina.Material om = O.Achar(e.Nome);
                            // Material and trap counts are set directly. Material left at zero
                            // also loses its cost, while trap cost is not changed.
                            if (om != null) { om.Qtd = Math.Max(0, om.Qtd - mudou); if (om.Qtd == 0) om.Custo = 0; }
                        }
                        else if (e.Cat == "armadilha" && O != null) O.Armadilhas = Math.Max(0, O.Armadilhas - mudou);
                        else
                        {
                            List<Stock.Item> l = Lista(e.Cat);
                            Stock.Item si = S.Achar(l, e.Nome);
                            // A stock name no longer present leaves the switch at once, which
                            // skips the price warning.
                            if (si == null) break;
                            // Removing goes through S.Tirar with its cost, while adding back only
                            // raises Qtd.
                            if (mudou > 0) S.Tirar(si, Math.Min(mudou, si.Total), true);
                            else if (mudou < 0) si.Qtd += -mudou;
                        }
                        if (e.Nota.Contains(" cada")) r.Falta = "O preço que mudaste nesse acerto fica como está.";
                        break;
                    }
                    break;
            }

            // As canas novas (a 100%) saem da lista, das últimas para as primeiras.
            if (r.CanasATirar > 0)
            {
                Canas cs = Canas.Ler(Cfg.Canas, Cfg.LancesPorCana);
                int tiradas = 0;
                // The loop walks from the end of the list, so the most recently added canes go
                // first. Only canes at 99.95% or more count as new.
                for (int i = cs.Quantas - 1; i >= 0 && tiradas < r.CanasATirar; i--)
                {
                    if (cs.Pct[i] >= 99.95) { cs.Tirar(i); tiradas++; }
                }
                // The cane list is written back to the config even when no cane was removed.
                Cfg.Canas = cs.Escrever();
                if (tiradas < r.CanasATirar)
                    r.Falta = "Só " + tiradas + " das canas estavam novas: as outras já foram usadas e ficam na lista. Se não as tens, tira-as no Preparar (Canas).";
            }
        }

        // ------------------------------------------------------------ mudar o dia

        // Muda a data de uma linha do Diário. Se a linha é de uma sessão, muda a
        // sessão inteira.
        public string MudarData(Evento e, DateTime nova)
        {
            if (e == null) return string.Empty;
            // A future date is clamped to now, and a snapshot is taken before anything changes.
            if (nova > DateTime.Now) nova = DateTime.Now;
            Seguranca.Fotografar("mudar o dia: " + e.Frase().ToLower(), Cfg);
            Historico.Linha s = e.Sessao.Length > 0 ? H.Achar(e.Sessao) : null;
            if (s != null)
            {
                // Mudar a hora da sessão leva com ela tudo o que foi apanhado nela.
                TimeSpan atraso = nova - s.Inicio;
                // Every diary entry of the session, this one included, moves by the same offset.
                // Example: moving a session from 14:00 to 12:00 shifts each of its catch lines two
                // hours earlier.
                s.Inicio = nova;
                foreach (Evento p in D.Lista) if (p.Sessao == e.Sessao) p.Quando = p.Quando + atraso;
                H.Reescrever(); D.Reescrever();
                return "A sessão (e tudo o que foi apanhado nela) passou para " + nova.ToString("dd/MM 'às' HH:mm") + ".";
            }
            // Vendas e compras também estão no livro do Stock: muda-se lá a data.
            // Se não se acha pela quantidade, procura-se a linha de uma só.
            if (e.Tipo == "venda" || e.Tipo == "compra")
            {
                // The matching stock book line is searched by full quantity first, then as a
                // single-unit line. If neither is found, only the diary entry moves.
                Stock.Venda v = S.AcharNoLivro(e.Tipo, e.Nome, e.Qtd, e.Valor, e.Quando);
                if (v == null) v = S.AcharNoLivro(e.Tipo, e.Nome, 1, e.Valor, e.Quando);
                if (v != null) { v.Quando = nova; S.ReescreverLivro(); }
            }
            // On this path only the diary and, for sales and purchases, the stock book are
            // rewritten; the session history is not.
            e.Quando = nova;
            D.Reescrever();
            return "Passou para " + nova.ToString("dd/MM 'às' HH:mm") + ".";
        }
    }
}
