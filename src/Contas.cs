/*
 * Computes read-only totals over the session history (hist.Linhas) and the event diary
 * (diario.Lista), both supplied once in the constructor. Resumo builds a period's totals: it joins
 * fishing events to sessions by session id, and events without an id are placed by their own time.
 * Drops counts what each bait brought in across the whole diary, and Ordenar and Comparar build on
 * it. Rendimento and SegPorLance turn session minutes into hourly rates and seconds per cast, and
 * CustoDaPropria averages the recorded value of bait that was caught.
 */
using System;
using System.Collections.Generic;

namespace PescaAuto
{
    /// Somas feitas sobre o Historico e o Diario, para o painel pedir uma vez.
    /// Nada aqui escreve ficheiros.
    public class Contas
    {
        public class Periodo
        {
            public DateTime De;
            public DateTime Ate;
            public int Sessoes;
            public int Minutos;
            public int Lances;
            public int Peixes;
            public int IscasApanhadas;
            public int Itens;
            public long Valor;
            public long Custo;
            public long Lucro;
            public long Perdas;
            public long Vendas;
            public int PorRegistar;
            /// <summary>
            /// Holds the history lines whose start falls in the period, in history order.
            /// </summary>
            public readonly List<Historico.Linha> Linhas = new List<Historico.Linha>();
        }

        public class Drop
        {
            public string Nome = string.Empty;
            public int Qtd;
            public double Pct;
        }

        public class Rende
        {
            public int Sessoes;
            public int Peixes;
            public int Lances;
            public double Horas;
            public long Valor;
            public long Custo;
            public string Isca = string.Empty;
            /// <summary>
            /// Each rate is 0 when no hours were counted, so nothing divides by zero. For example,
            /// 2 hours and 240 casts give SegPorLance = 2*3600/240 = 30 seconds.
            /// </summary>
            public double PeixesHora  { get { return Horas > 0 ? Peixes / Horas : 0; } }
            public double ValorHora   { get { return Horas > 0 ? Valor / Horas : 0; } }
            public double CustoHora   { get { return Horas > 0 ? Custo / Horas : 0; } }
            /// Segundos por lance, a partir das horas.
            public double SegPorLance { get { return Lances > 0 ? Horas * 3600.0 / Lances : 0; } }
        }

        readonly Historico hist;
        readonly Diario diario;

        public Contas(Historico h, Diario d)
        {
            hist = h;
            diario = d;
        }

        public bool EhIsca(string nome, Stock s)
        {
            // Returns false when there is no stock; otherwise the name must be found by Achar in
            // the stock's Isca list.
            return s != null && s.Achar(s.Isca, nome) != null;
        }

        /// O apanhado de uma sessão: peixes e iscas, sem contar os itens.
        public void Apanhado(string sessao, Stock s, out int peixes, out int iscas)
        {
            peixes = 0;
            iscas = 0;
            // Only 'pesca' events of this session count. Cat 'isca' goes to bait, 'item' is
            // skipped, and every other category counts as fish.
            foreach (Evento ev in diario.Lista)
            {
                if (ev.Tipo != "pesca" || ev.Sessao != sessao)
                    continue;
                if (ev.Cat == "isca")
                    iscas += ev.Qtd;
                else if (ev.Cat != "item")
                    peixes += ev.Qtd;
            }
        }

        /// As caixas das Contas. Cruza as duas pernas pelo id da sessão; os eventos
        /// sem id entram pela altura.
        public Periodo Resumo(DateTime de, DateTime ate, Stock s)
        {
            Periodo p = new Periodo();
            p.De = de;
            p.Ate = ate;
            Dictionary<string, bool> idsSessao = new Dictionary<string, bool>();

            foreach (Historico.Linha l in hist.Linhas)
            {
                // A session belongs to the period by its start time in the half-open range [de,
                // ate), so a session starting exactly at ate falls in the next period.
                if (l.Inicio < de || l.Inicio >= ate)
                    continue;
                p.Linhas.Add(l);
                idsSessao[l.Id] = true;
                p.Sessoes++;
                p.Minutos += l.Minutos;
                p.Lances  += l.Lances;
                p.Custo   += l.CustoTotal;
                // An unregistered session still adds to sessions, minutes, casts and cost, and its
                // Verdes count as fish, but it adds no value or profit.
                if (!l.Registado)
                {
                    p.PorRegistar++;
                    p.Peixes += l.Verdes;
                    continue;
                }
                p.Valor += l.Bruto;
                p.Lucro += l.LucroReal;
            }

            foreach (Evento ev in diario.Lista)
            {
                if (ev.Tipo == "pesca")
                {
                    // com id, pertence a uma sessão do período; sem id, conta pela altura
                    bool ja = ev.Sessao.Length > 0 ? idsSessao.ContainsKey(ev.Sessao)
                                                   : (ev.Quando >= de && ev.Quando < ate);
                    // A fishing event with a session id counts whenever that session started in
                    // the period, even if the event's own time falls outside it.
                    if (!ja)
                        continue;
                    if (ev.Cat == "isca")
                        p.IscasApanhadas += ev.Qtd;
                    else if (ev.Cat == "item")
                        p.Itens += ev.Qtd;
                    else
                        p.Peixes += ev.Qtd;
                    // sem sessão, o valor sai aqui; com sessão, foi pelo cabeçalho já
                    if (ev.Sessao.Length == 0 && ev.Cat != "isca")
                    {
                        p.Valor += ev.Valor;
                        p.Lucro += ev.Valor;
                    }
                    continue;
                }
                // Other event types are filtered by their own time. Only perda, roubo and venda
                // are summed; any other type is ignored.
                if (ev.Quando < de || ev.Quando >= ate)
                    continue;
                if (ev.Tipo == "perda" || ev.Tipo == "roubo")
                    p.Perdas += ev.Valor;
                else if (ev.Tipo == "venda")
                    p.Vendas += ev.Valor;
            }
            p.Lucro -= p.Perdas;                // o lucro desconta o que se perdeu
            return p;
        }

        /// Drop por isca: quantidade e percentagem de cada nome, do mais para o menos.
        /// O total é o dos eventos contados.
        public List<Drop> Drops(string isca, out int total)
        {
            // Counts every fishing event with this bait across the whole diary, in any category,
            // so items and caught bait share the total. For example, Truta 30 and Bota 10 give a
            // total of 40, with 75% and 25%.
            Dictionary<string, int> conta = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            total = 0;
            foreach (Evento ev in diario.Lista)
            {
                if (ev.Tipo != "pesca" || String.Compare(ev.Isca, isca, true) != 0)
                    continue;
                int q;
                conta.TryGetValue(ev.Nome, out q);
                conta[ev.Nome] = q + ev.Qtd;
                total += ev.Qtd;
            }
            List<Drop> r = new List<Drop>();
            foreach (KeyValuePair<string, int> kv in conta)
                r.Add(new Drop { Nome = kv.Key, Qtd = kv.Value,
                                 Pct = total > 0 ? 100.0 * kv.Value / total : 0 });
            // Sorted by quantity, largest first. List.Sort is not stable, so names with equal
            // counts come out in no fixed order.
            r.Sort(delegate(Drop a, Drop b) { return b.Qtd.CompareTo(a.Qtd); });
            return r;
        }

        /// Os nomes ordenados pelo drop real desta isca, do mais para o menos.
        public List<string> Ordenar(string isca, List<string> nomes)
        {
            int total;
            List<Drop> drops = Drops(isca, out total);
            List<string> r = new List<string>(nomes);
            // Names absent from the drops count as 0, and each comparison rescans the drop list.
            // Ties fall back to the first position of each name in the given list.
            r.Sort(delegate(string a, string b) {
                int qa = 0, qb = 0;
                foreach (Drop d in drops)
                {
                    if (String.Compare(d.Nome, a, true) == 0) qa = d.Qtd;
                    if (String.Compare(d.Nome, b, true) == 0) qb = d.Qtd;
                }
                if (qa != qb)
                    return qb.CompareTo(qa);
                // em empate, vale a ordem que o jogador escreveu
                return nomes.IndexOf(a).CompareTo(nomes.IndexOf(b));
            });
            return r;
        }

        /// O rendimento por isca para o painel: peixes, valor e custo por hora. Cruza as
        /// duas pernas pelo id da sessão, como as caixas acima. Sessões com minutos a 0
        /// nunca contam; o valor usa o preço de hoje.
        public Rende Rendimento(string isca, Func<string, int> precoHoje)
        {
            Rende r = new Rende();
            r.Isca = isca;
            Dictionary<string, bool> ids = new Dictionary<string, bool>();
            foreach (Historico.Linha l in hist.Linhas)
            {
                // Only registered sessions with this bait and positive minutes are read, so
                // sessions, hours, casts, cost and the ids used for the event pass all come from
                // the same sessions.
                if (String.Compare(l.Isca, isca, true) != 0 || l.Minutos <= 0)
                    continue;
                if (!l.Registado)
                    continue;
                r.Lances += l.Lances;
                ids[l.Id] = true;
                r.Sessoes++;
                r.Horas  += l.Minutos / 60.0;
                r.Custo  += l.CustoTotal;
            }
            foreach (Evento ev in diario.Lista)
            {
                if (ev.Tipo != "pesca" || !ids.ContainsKey(ev.Sessao))
                    continue;
                if (ev.Cat != "item")
                    r.Peixes += ev.Qtd;
                // Peixes leaves out items but includes caught bait, while Valor covers every
                // event, priced by precoHoje times the quantity. For example, 4 of a name priced
                // 25 add 100.
                r.Valor += (long)ev.Qtd * precoHoje(ev.Nome);
            }
            return r;
        }

        /// Segundos por lance desta isca (ou de todas, com null). Dá 0 com menos de 20
        /// lances contados.
        public double SegPorLance(string isca)
        {
            double minutos = 0;
            int lances = 0;
            foreach (Historico.Linha l in hist.Linhas)
            {
                if (isca != null && String.Compare(l.Isca, isca, true) != 0)
                    continue;
                // The minutes are summed, so multiplying by 60 gives seconds: 50 minutes over 100
                // casts gives 30. Only lines with positive casts and minutes count.
                if (l.Lances <= 0 || l.Minutos <= 0)
                    continue;
                minutos += l.Minutos;
                lances += l.Lances;
            }
            return lances >= 20 ? minutos * 60.0 / lances : 0;
        }

        /// Valor médio por peça da isca apanhada com este nome; contadas devolve a
        /// quantidade contada.
        public long CustoDaPropria(string nome, out int contadas)
        {
            long custo = 0;
            contadas = 0;
            foreach (Evento ev in diario.Lista)
                if (ev.Tipo == "pesca" && ev.Cat == "isca" && String.Compare(ev.Nome, nome, true) == 0)
                {
                    custo += ev.Valor;
                    contadas += ev.Qtd;
                }
            // Integer division truncates the average, so a value of 25 over 10 pieces gives 2; the
            // result is 0 when no such bait was caught.
            return contadas > 0 ? custo / contadas : 0;
        }

        /// O aviso da comparação com o costume da isca, para o resultado. Nada com menos
        /// de 10 peças na sessão ou menos de 50 no resto, nem para nomes com menos de 3.
        public string Comparar(Historico.Linha l)
        {
            if (l == null || !l.Registado)
                return string.Empty;
            int totalCostume;
            // These usual drops include this session's own events, which is why the code below
            // subtracts them to compare against the rest of the history.
            List<Drop> costume = Drops(l.Isca, out totalCostume);
            Dictionary<string, int> esta = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            int naCaixa = 0;
            // Every fishing event of this session counts, whatever its Isca field says.
            foreach (Evento ev in diario.Lista)
            {
                if (ev.Tipo != "pesca" || ev.Sessao != l.Id)
                    continue;
                int q;
                esta.TryGetValue(ev.Nome, out q);
                esta[ev.Nome] = q + ev.Qtd;
                naCaixa += ev.Qtd;
            }
            // totalCostume - naCaixa is the number of pieces from other sessions, and it is at
            // least 50 once this check passes.
            if (naCaixa < 10 || totalCostume - naCaixa < 50)
                return string.Empty;
            string pior = string.Empty;
            // A share is reported only when it is more than 1.5 times the usual one, and each
            // higher ratio replaces the message, so the largest ratio wins.
            double maior = 1.5;
            foreach (Drop d in costume)
            {
                int q;
                esta.TryGetValue(d.Nome, out q);
                if (q < 3)
                    continue;
                double pctCostume = 100.0 * (d.Qtd - q) / Math.Max(1, totalCostume - naCaixa);
                double pctAqui = 100.0 * q / naCaixa;
                // A name seen only in this session has no share elsewhere and is skipped. For
                // example, 8 of 20 here is 40%, and 28 of 220 overall leaves 20 of 200 elsewhere,
                // or 10%: the ratio is 4, reported as "o dobro" because it is at least 1.9.
                if (pctCostume <= 0)
                    continue;
                double razao = pctAqui / pctCostume;
                if (razao > maior)
                {
                    maior = razao;
                    pior = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                            "Saiu {0} de {1}: {2:0.#}% contra os {3:0.#}% do costume.",
                            (razao >= 1.9 ? "o dobro" : "mais"), Evento.Bonito(d.Nome), pctAqui, pctCostume);
                }
            }
            // Returns an empty string when no name passes the thresholds.
            return pior;
        }
    }
}
