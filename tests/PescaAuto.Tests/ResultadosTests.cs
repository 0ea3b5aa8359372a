/*
 * The results job through the main window: sessions registered through the program's own
 * operations on several days plus one still pending, then the day, week, month and all-time views
 * with the arrows, the numbers and the bars, the drop per bait, the catch-or-buy comparison and the
 * summary copied to the clipboard. Then the period sums they rest on (Contas.cs): sessions and
 * events joined by session id or by time, pending sessions, losses and sales; the drop per bait,
 * its order, the hourly yield, seconds per cast, the cost of own bait and the comparison with the
 * usual drop.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using PescaAuto;
using Xunit;

namespace PescaAuto.Testes
{
    [Collection("Pasta")]
    public class ResultadosTests : IDisposable
    {
        MainForm f;

        public ResultadosTests() { Janela.Limpar(); }

        public void Dispose()
        {
            DiaRegisto.Voltar();
            Janela.Fechar(f);
            Janela.Limpar();
        }

        static List<Operacoes.Apanha> Apanhei(params object[] a)
        {
            var l = new List<Operacoes.Apanha>();
            for (int i = 0; i < a.Length; i += 3) l.Add(new Operacoes.Apanha((string)a[i], (int)a[i + 1], (int)a[i + 2]));
            return l;
        }

        string T(string campo, int i) { return ((Control[])Janela.Campo<object>(f, campo))[i].Text; }
        void Clicar(string campo, int i = -1)
        {
            object o = Janela.Campo<object>(f, campo);
            (i < 0 ? (BotaoEscuro)o : ((BotaoEscuro[])o)[i]).PerformClick();
        }
        List<long> Barras() { return Janela.Campo<List<long>>(Janela.Campo<BarrasDia>(f, "rGraf"), "vals"); }
        string Dias()
        {
            var l = new List<string>();
            foreach (object x in Janela.Campo<Registo>(f, "rDias").Items) l.Add(Janela.Campo<string>(x, "Texto"));
            return string.Join("\n", l);
        }

        [Fact]
        public void ResultadosPorDiaSemanaMesESempreComDropECopia()
        {
            f = Janela.Abrir();
            // a página abre já preenchida, na semana
            Assert.Equal("Esta semana", Janela.Campo<Label>(f, "rPeriodo").Text);
            Operacoes op = Janela.Campo<Operacoes>(f, "op");
            Historico hist = Janela.Campo<Historico>(f, "hist");
            // hoje: 38.000 por 30.000 de iscas; ontem: perda de 12.000; há 40 dias; há 7 dias, com minhocas
            Historico.Linha hoje = op.RegistarAMao("Truta", 10, Apanhei("Robalo", 6, 4500, "Garoupa", 2, 5500));
            DiaRegisto.Por(DateTime.Today.AddDays(-1).AddHours(20));
            Historico.Linha ontem = op.RegistarAMao("Truta", 10, Apanhei("Robalo", 4, 4500));
            DiaRegisto.Por(DateTime.Today.AddDays(-40).AddHours(20));
            Historico.Linha antiga = op.RegistarAMao("Truta", 5, Apanhei("Atum", 1, 7500));
            DiaRegisto.Por(DateTime.Today.AddDays(-7).AddHours(20));
            Historico.Linha semana = op.RegistarAMao("Minhoca", 20, Apanhei("Truta", 10, 3000, "Robalo", 2, 4500));
            DiaRegisto.Voltar();
            hoje.Minutos = 90; ontem.Minutos = 30; semana.Minutos = 60; antiga.Minutos = 60;
            hist.Reescrever();
            // e uma por registar, agora
            hist.Juntar(new Historico.Linha { Id = Operacoes.NovoId(), Inicio = DateTime.Now, Isca = "Truta", Lances = 4, Verdes = 3 });
            Janela.Chamar(f, "Depois");
            Janela.Campo<TabControl>(f, "tabs").SelectedTab = Janela.Campo<TabPage>(f, "tResultados");
            Assert.Equal(new long[] { 8000, -12000, 7833, -7500 }, new[] { hoje.LucroReal, ontem.LucroReal, semana.LucroReal, antiga.LucroReal });

            Clicar("rModo", 0);
            Assert.Equal("Hoje", Janela.Campo<Label>(f, "rPeriodo").Text);
            Assert.Equal(new[] { "1h30", "11", "38.000", "+8.000" }, new[] { T("rVal", 0), T("rVal", 1), T("rVal", 2), T("rVal", 3) });
            Assert.Contains("1 sessão", Janela.Campo<Label>(f, "rFalta").Text);
            Assert.True(Janela.Campo<BotaoEscuro>(f, "rDizer").Visible);
            Assert.Equal(new long[] { 8000, 0 }, Barras());
            Clicar("rAntes");
            Assert.Equal("Ontem", Janela.Campo<Label>(f, "rPeriodo").Text);
            Assert.Equal("-12.000", T("rVal", 3));
            Assert.True(Janela.Campo<BotaoEscuro>(f, "rDepois").Enabled);

            // semana: um dia por barra, de segunda a domingo; a passada traz a das minhocas
            Clicar("rModo", 1);
            Assert.Equal("Esta semana", Janela.Campo<Label>(f, "rPeriodo").Text);
            Assert.Equal(7, Barras().Count);
            Assert.Equal(8000, Barras()[((int)DateTime.Today.DayOfWeek + 6) % 7]);
            Clicar("rAntes");
            Assert.Equal("Semana passada", Janela.Campo<Label>(f, "rPeriodo").Text);
            Assert.Contains("minhoca  ·  2 peixes  ·  +7.833", Dias());
            // mês: um dia por barra; o de há 40 dias nunca é deste mês
            Clicar("rModo", 2);
            Assert.Equal("Este mês", Janela.Campo<Label>(f, "rPeriodo").Text);
            Assert.Equal(DateTime.DaysInMonth(DateTime.Today.Year, DateTime.Today.Month), Barras().Count);
            Assert.Equal(8000, Barras()[DateTime.Today.Day - 1]);
            Assert.DoesNotContain(DateTime.Today.AddDays(-40).ToString("dd/MM"), Dias());
            // sempre: um mês por barra desde o da primeira sessão, sem setas
            Clicar("rModo", 3);
            DateTime m0 = DateTime.Today.AddDays(-40);
            Assert.Equal((DateTime.Today.Year - m0.Year) * 12 + DateTime.Today.Month - m0.Month + 1, Barras().Count);
            Assert.Equal(new[] { "4h00", "18", "72.500", "-3.667" }, new[] { T("rVal", 0), T("rVal", 1), T("rVal", 2), T("rVal", 3) });
            Assert.False(Janela.Campo<BotaoEscuro>(f, "rAntes").Visible);

            // o que sai com cada isca: a truta deu 10 robalos, 2 garoupas e 1 atum
            Assert.Equal(new[] { "Robalo", "77%", "10", "Atum", "7,7%" }, new[] { T("rdNome", 0), T("rdPct", 0), T("rdQtd", 0), T("rdNome", 2), T("rdPct", 2) });
            Assert.StartsWith("Com base em 13 apanhados", Janela.Campo<Label>(f, "rdBase").Text);
            Assert.StartsWith("Por hora: ~4 apanhados", Janela.Campo<Label>(f, "rdRende").Text);
            Clicar("rIscaB", 0);
            Assert.Equal(new[] { "Truta", "83%" }, new[] { T("rdNome", 0), T("rdPct", 0) });
            // a truta apanhada custou 5.833 por 10
            Assert.StartsWith("Truta: uma tua custa ~583 (minhocas e cana, 10 apanhadas); comprada, 3.000. Apanhar poupa 2.417",
                Janela.Campo<Label>(f, "rcTruta").Text);

            string msg = null;
            OficinaTests.Responder<CaixaMensagem>(c => msg = c.Texto);
            Clicar("rDiscord");
            const string resumo = "Pesca Auto · desde sempre: 4h00 a pescar · 18 peixes · apanhado 72.500 · lucro -3.667";
            Assert.StartsWith(resumo, msg);
            Assert.Equal(resumo, Clipboard.GetText());
        }

        static Historico.Linha Sessao(Historico h, string id, DateTime quando, string isca, int min, int lances, bool registada)
        {
            var l = new Historico.Linha { Id = id, Inicio = quando, Isca = isca, Minutos = min, Lances = lances, Registado = registada };
            h.Linhas.Add(l);
            return l;
        }

        static void Ev(Diario d, DateTime quando, string tipo, string cat, string nome, int qtd, long valor, string sessao = "", string isca = "")
        {
            d.Lista.Add(new Evento { Quando = quando, Tipo = tipo, Cat = cat, Nome = nome, Qtd = qtd, Valor = valor, Sessao = sessao, Isca = isca });
        }

        [Fact]
        public void ResumoJuntaSessoesEEventosPeloPeriodo()
        {
            DateTime d0 = new DateTime(2024, 3, 10);
            Historico h = new Historico();
            Diario d = new Diario();
            var a = Sessao(h, "a", d0.AddHours(10), "Truta", 30, 50, true);
            a.CustoIscas = 100; a.CustoCana = 20; a.Bruto = 500; a.EmIscas = 40;
            Sessao(h, "c", d0.AddHours(12), "Truta", 10, 10, false).Verdes = 5;
            h.Linhas[1].CustoIscas = 30;
            // começa no fim do dia: é do dia seguinte
            Sessao(h, "b", d0.AddDays(1), "Truta", 0, 0, false).Verdes = 7;
            // os da sessão contam pela sessão, mesmo com outra data; a isca não vale dinheiro aqui
            Ev(d, d0.AddDays(-5), "pesca", "peixe", "Robalo", 3, 300, "a", "Truta");
            Ev(d, d0.AddHours(11), "pesca", "isca", "Truta", 4, 40, "a", "Truta");
            Ev(d, d0.AddHours(11), "pesca", "item", "Bota", 1, 0, "a", "Truta");
            // sem sessão: pela hora, e o valor entra aqui
            Ev(d, d0.AddHours(15), "pesca", "peixe", "Atum", 2, 150);
            Ev(d, d0.AddDays(1).AddHours(8), "pesca", "peixe", "Atum", 1, 999);
            Ev(d, d0.AddHours(16), "perda", "peixe", "Robalo", 1, 80);
            Ev(d, d0.AddHours(17), "roubo", "armadilha", "Armadilha", 1, 20);
            Ev(d, d0.AddHours(18), "venda", "peixe", "Robalo", 2, 1000);
            Ev(d, d0.AddHours(18), "compra", "isca", "Minhoca", 10, 7777);
            Ev(d, d0.AddDays(-1), "perda", "peixe", "Robalo", 1, 5);

            Contas ct = new Contas(h, d);
            Contas.Periodo p = ct.Resumo(d0, d0.AddDays(1), null);
            Assert.Equal(new long[] { 2, 40, 60, 150, 1, 10, 4, 1, 650, 100, 1000, 420 + 150 - 100 },
                new long[] { p.Sessoes, p.Minutos, p.Lances, p.Custo, p.PorRegistar, p.Peixes, p.IscasApanhadas, p.Itens, p.Valor, p.Perdas, p.Vendas, p.Lucro });
            Assert.Equal("a,c", string.Join(",", p.Linhas.ConvertAll(x => x.Id)));
            Contas.Periodo q = ct.Resumo(d0.AddDays(1), d0.AddDays(2), null);
            Assert.Equal(new long[] { 1, 1, 8, 999, 999 }, new long[] { q.Sessoes, q.PorRegistar, q.Peixes, q.Valor, q.Lucro });
            int peixes, iscas;
            ct.Apanhado("a", null, out peixes, out iscas);
            Assert.Equal(new[] { 3, 4 }, new[] { peixes, iscas });
        }

        [Fact]
        public void DropRendimentoCustoDaPropriaEComparacao()
        {
            Historico h = new Historico();
            Diario d = new Diario();
            DateTime t = new DateTime(2024, 3, 10, 10, 0, 0);
            Sessao(h, "a", t, "Truta", 30, 50, true).CustoIscas = 120;
            Sessao(h, "c", t, "Truta", 10, 10, false);
            Sessao(h, "z", t, "Truta", 0, 99, true);
            Sessao(h, "m", t, "Minhoca", 5, 10, true);
            Ev(d, t, "pesca", "peixe", "Robalo", 3, 300, "a", "Truta");
            Ev(d, t, "pesca", "isca", "Truta", 4, 40, "a", "truta");
            Ev(d, t, "pesca", "item", "Bota", 1, 0, "a", "Truta");
            Ev(d, t, "pesca", "isca", "Truta", 3, 25, "m", "Minhoca");
            Contas ct = new Contas(h, d);

            // o drop conta todas as categorias, do mais para o menos
            int tot;
            var dr = ct.Drops("TRUTA", out tot);
            Assert.Equal(8, tot);
            Assert.Equal("Truta:4:50|Robalo:3:37.5|Bota:1:12.5", string.Join("|", dr.ConvertAll(x => x.Nome + ":" + x.Qtd + ":" + x.Pct.ToString(System.Globalization.CultureInfo.InvariantCulture))));
            Assert.Equal(new[] { "Truta", "Robalo", "Bota", "Garoupa" }, ct.Ordenar("Truta", new List<string> { "Bota", "Garoupa", "Robalo", "Truta" }).ToArray());
            // por hora: só as registadas com minutos, lances incluídos (os das por registar não contam)
            var r = ct.Rendimento("Truta", n => n == "Robalo" ? 100 : n == "Truta" ? 10 : 5);
            Assert.Equal(new double[] { 1, 0.5, 50, 120, 7, 345 }, new double[] { r.Sessoes, r.Horas, r.Lances, r.Custo, r.Peixes, r.Valor });
            Assert.Equal(690, r.ValorHora);
            Assert.Equal(36, r.SegPorLance);
            // segundos por lance: minutos x 60 / lances, nada com menos de 20
            Assert.Equal(40 * 60.0 / 60, ct.SegPorLance("Truta"));
            Assert.Equal(0, ct.SegPorLance("Minhoca"));
            // a isca apanhada vale a média do que custou (65 por 7, arredondado para baixo)
            int n7;
            Assert.Equal(9, ct.CustoDaPropria("truta", out n7));
            Assert.Equal(7, n7);

            // a comparação com o costume: 40% de robalos contra 10% no resto
            Diario d2 = new Diario();
            Historico h2 = new Historico();
            var s = Sessao(h2, "s", t, "Truta", 30, 40, true);
            Ev(d2, t, "pesca", "peixe", "Robalo", 20, 0, "o", "Truta");
            Ev(d2, t, "pesca", "peixe", "Garoupa", 180, 0, "o", "Truta");
            Ev(d2, t, "pesca", "peixe", "Robalo", 8, 0, "s", "Truta");
            Ev(d2, t, "pesca", "peixe", "Garoupa", 12, 0, "s", "Truta");
            Contas c2 = new Contas(h2, d2);
            Assert.Equal("Saiu o dobro de Robalo: 40% contra os 10% do costume.", c2.Comparar(s));
            s.Registado = false;
            Assert.Equal("", c2.Comparar(s));
            s.Registado = true;
            d2.Lista[3].Qtd = 1;
            Assert.Equal("", c2.Comparar(s));
        }
    }
}
