/*
 * Reads the settings' text tables (bait rules, the item box, recycling rules and the name:price
 * tables for items and species) by splitting the Config strings on '|' and then on ',', '=' or
 * ':'. The split runs on every query, so nothing is cached and each call sees the current text.
 * Price writes go through PorPreco, which rebuilds the same text, picks the Itens table when the
 * name is already there and Especies otherwise, and can also record the name in PrecosMeus.
 */
using System;
using System.Collections.Generic;

namespace PescaAuto
{
    /// Consultas às tabelas que o Config guarda.
    /// As listas vivem no Config como texto, no formato nome:preço|nome:preço do pesca.ini.
    public static class Catalogo
    {
        // --- Isca + Itens --------------------------------------------------------

        /// Lista completa de uma isca, já dividida. Vazia se não houver regra para ela.
        public static List<string> Da(Config c, string isca)
        {
            List<string> r = new List<string>();
            // Entries without '=' or with nothing before it are skipped. The key is trimmed and
            // compared case-insensitively, and every matching entry adds its items, so
            // "Minhoca=Truta, Bota|Grilo=Carpa" with "minhoca" gives Truta and Bota; blank items
            // between commas are dropped.
            foreach (string par in (c.IscaDa ?? string.Empty).Split(new char[] { '|' }))
            {
                int eq = par.IndexOf('=');
                if (eq <= 0)
                    continue;
                if (String.Compare(par.Substring(0, eq).Trim(), isca ?? string.Empty, true) != 0)
                    continue;
                foreach (string it in par.Substring(eq + 1).Split(new char[] { ',' }))
                    if (it.Trim().Length > 0)
                        r.Add(it.Trim());
            }
            return r;
        }

        /// Diz se a isca consta da caixa única ItensCom.
        public static bool DaItens(Config c, string isca)
        {
            // Either ',' or '|' separates entries here; a null or blank isca never matches because
            // blank entries are skipped.
            foreach (string it in (c.ItensCom ?? string.Empty).Split(new char[] { ',', '|' }))
                if (it.Trim().Length > 0 && String.Compare(it.Trim(), (isca ?? string.Empty).Trim(), true) == 0)
                    return true;
            return false;
        }

        // --- Reciclar ------------------------------------------------------------

        public class Peca
        {
            public string Item = string.Empty;
            public string Nome = string.Empty;
            public int PorUm;
        }

        /// A lista Reciclar, no formato item=nome:porUm, já virada para uma lista de
        /// Peca. Sem porUm, vale 1.
        public static List<Peca> Reciclagem(Config c)
        {
            List<Peca> r = new List<Peca>();

            foreach (string par in (c.Reciclar ?? string.Empty).Split(new char[] { '|' }))
            {
                int eq = par.IndexOf('=');
                if (eq <= 0)
                    continue;
                // po[0] is the name and po[1], when present, the count per one: "Bota=Couro:3"
                // gives Item Bota, Nome Couro and PorUm from Pasta.I("3"). Rules with an empty
                // item or name, or a PorUm of zero or less, are left out.
                string[] po = par.Substring(eq + 1).Split(new char[] { ':' });
                Peca p = new Peca();
                p.Item  = par.Substring(0, eq).Trim();
                p.Nome  = po[0].Trim();
                p.PorUm = po.Length > 1 ? Pasta.I(po[1]) : 1;
                if (p.Item.Length > 0 && p.Nome.Length > 0 && p.PorUm > 0)
                    r.Add(p);
            }

            return r;
        }

        /// A regra de reciclagem de um item, ou null se não houver.
        public static Peca Recicla(Config c, string item)
        {
            // The whole recycling list is rebuilt on every call and the first case-insensitive
            // match wins, so a repeated item later in the list is never reached.
            foreach (Peca p in Reciclagem(c))
                if (String.Compare(p.Item, (item ?? string.Empty).Trim(), true) == 0)
                    return p;
            return null;
        }

        /// A sugestão para o separador Isca: as iscas que têm regra no IscaDa.
        public static List<string> Iscas(Config c)
        {
            List<string> r = new List<string>();
            // Keys come back in written order with repeats kept; the item lists are not read.
            foreach (string par in (c.IscaDa ?? string.Empty).Split(new char[] { '|' }))
            {
                int eq = par.IndexOf('=');
                if (eq > 0)
                    r.Add(par.Substring(0, eq).Trim());
            }
            return r;
        }

        // --- consultas às tabelas Especies e Itens do Config ---
        // No Config as tabelas ficam do modo como o Config as lê e escreve (nome:0|nome:0),
        // mas na hora de usar viram um Dictionary.

        public static Dictionary<string, int> Precos(string lista)
        {
            // Keys are case-insensitive. A repeated name takes the last price but keeps its first
            // spelling, and a name without ':' gets 0, so "Truta:12|carpa|TRUTA:15" gives Truta=15
            // and carpa=0.
            Dictionary<string, int> d = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (string par in (lista ?? string.Empty).Split(new char[] { '|' }))
            {
                string[] po = par.Split(new char[] { ':' });
                if (po[0].Trim().Length == 0)
                    continue;
                d[po[0].Trim()] = po.Length > 1 ? Pasta.I(po[1]) : 0;
            }
            return d;
        }

        public static List<string> Nomes(string lista)
        {
            List<string> r = new List<string>();
            // Names come back in order with repeats; prices and any further fields are ignored.
            foreach (string par in (lista ?? string.Empty).Split(new char[] { '|' }))
            {
                string nome = par.Split(new char[] { ':' })[0].Trim();
                if (nome.Length > 0)
                    r.Add(nome);
            }
            return r;
        }

        /// O preço não anda à parte: anda junto no nome (nome:preço).
        /// Se o nome não estiver na lista, fica acrescentado.
        public static string PorPreco(string lista, string nome, int preco)
        {
            List<string> o = new List<string>();
            bool feito = false;
            foreach (string par in (lista ?? string.Empty).Split(new char[] { '|' }))
            {
                if (par.Trim().Length == 0)
                    continue;
                string[] pp = par.Split(new char[] { ':' });
                // Every entry whose name matches gets the new price in its second field, keeping
                // its spelling and any later fields, and blank entries disappear from the result.
                // For example, "Truta:12|Carpa" with carpa and 5 becomes "Truta:12|Carpa:5", and a
                // name that is absent is appended at the end.
                if (String.Compare(pp[0].Trim(), nome, true) == 0)
                {
                    feito = true;
                    if (pp.Length < 2)
                        o.Add(pp[0] + ":" + preco);
                    else
                    {
                        pp[1] = preco.ToString();
                        o.Add(String.Join(":", pp));
                    }
                }
                else
                    o.Add(par);
            }
            if (!feito)
                o.Add(nome + ":" + preco);
            return String.Join("|", o.ToArray());
        }

        /// O item tem tabela à parte das espécies.
        public static bool EhItem(Config c, string nome)
        {
            // Whether a name is an item depends on the Itens table alone, compared
            // case-insensitively.
            return Precos(c.Itens).ContainsKey(nome ?? string.Empty);
        }

        public static int PrecoDe(Config c, string nome)
        {
            int p;
            // Itens are looked up first, so a name in both tables gets the item price. The method
            // returns 0 both for unknown names and for names listed without a price.
            if (Precos(c.Itens).TryGetValue(nome ?? string.Empty, out p))
                return p;
            if (Precos(c.Especies).TryGetValue(nome ?? string.Empty, out p))
                return p;
            return 0;
        }

        // Os nomes cujo preço foi posto pelo jogador, marcados à parte no Config.
        public static void MarcarMeu(Config c, string nome)
        {
            // Existing entries are compared without trimming. On write-back, blank entries are
            // removed, which also drops the empty entry that a null PrecosMeus splits into.
            List<string> l = new List<string>((c.PrecosMeus ?? string.Empty).Split(new char[] { '|' }));
            foreach (string v in l)
                if (String.Compare(v, nome, true) == 0)
                    return;
            l.Add(nome);
            c.PrecosMeus = String.Join("|", l.FindAll(delegate(string x) { return x.Trim().Length > 0; }).ToArray());
        }

        public static bool EhMeu(Config c, string nome)
        {
            foreach (string v in (c.PrecosMeus ?? string.Empty).Split(new char[] { '|' }))
                if (String.Compare(v.Trim(), nome, true) == 0)
                    return true;
            return false;
        }

        public static void PorPreco(Config c, string nome, int preco, bool doJogador)
        {
            // A name not yet in Itens is written to Especies, so an item must already be listed in
            // Itens for its price to land there.
            if (EhItem(c, nome))
                c.Itens = PorPreco(c.Itens, nome, preco);
            else
                c.Especies = PorPreco(c.Especies, nome, preco);
            if (doJogador)
                MarcarMeu(c, nome);
        }
    }
}
