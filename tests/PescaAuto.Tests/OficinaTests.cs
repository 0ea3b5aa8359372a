/*
 * The workshop job through the main window: the Oficina page filled on opening, today's
 * material prices, buying materials, crafting rods with the game's fee, traps bought in the shop,
 * put in the water and collected (one stolen), and the calculator of what is left to buy. Then the
 * rules it rests on (Oficina.cs): average costs through buying, selling and crafting, a shortfall
 * that changes nothing, the calculator's merged parts and the bait priced at its stock average,
 * the trap pool on collecting and theft, and the state file round trip; and Fiz's fee-only branch.
 */
using System;
using System.IO;
using System.Windows.Forms;
using PescaAuto;
using Xunit;

namespace PescaAuto.Testes
{
    [Collection("Pasta")]
    public class OficinaTests : IDisposable
    {
        MainForm f;

        public OficinaTests() { Janela.Limpar(); }

        public void Dispose()
        {
            Janela.Fechar(f);
            Janela.Limpar();
        }

        // responde ao próximo diálogo do tipo T (mexe nos controlos e carrega no botão de aceitar)
        internal static void Responder<T>(Action<T> fazer) where T : Form
        {
            var t = new Timer { Interval = 30 };
            t.Tick += (s, e) =>
            {
                foreach (Form x in Application.OpenForms)
                    if (x is T && x.Visible) { t.Stop(); t.Dispose(); fazer((T)x); ((IButtonControl)x.AcceptButton).PerformClick(); return; }
            };
            t.Start();
        }

        static void Num(Form d, string campo, decimal v) { Janela.Campo<NumericUpDown>(d, campo).Value = v; }

        // «Comprei materiais»: o i-ésimo da lista, q a p cada
        void Comprar(string botao, int i, int q, int p)
        {
            Responder<Compra>(c => { Janela.Campo<ComboBox>(c, "cb").SelectedIndex = i; Num(c, "nq", q); Num(c, "np", p); });
            Janela.Chamar(f, botao);
        }

        string T(string campo, int i = -1)
        {
            object o = Janela.Campo<object>(f, campo);
            return (i < 0 ? (Control)o : ((Control[])o)[i]).Text;
        }

        [Fact]
        public void OficinaMostraCompraFazRecolheECalcula()
        {
            f = Janela.Abrir();
            Oficina ofi = Janela.Campo<Oficina>(f, "ofi");
            Config cfg = Janela.Campo<Config>(f, "cfg");
            // a página abre já com as peças das receitas
            Label[] nomes = Janela.Campo<Label[]>(f, "oMatNome");
            Assert.Equal(new[] { "Tubo", "Mola", "Parafuso" }, new[] { nomes[0].Text, nomes[1].Text, nomes[2].Text });

            // o preço de hoje de cada material entra na calculadora (1 cana: 3 tubos, 2 molas, 5 parafusos)
            NumericUpDown[] precos = Janela.Campo<NumericUpDown[]>(f, "oMatPreco");
            precos[0].Value = 1500; precos[1].Value = 800; precos[2].Value = 300;
            Assert.Equal(800, ofi.Achar("Mola").Mercado);
            Assert.Equal("Para comprar o que falta: 7.600", T("cTotal"));
            Assert.Equal("17.600", T("vFazer", 0));     // materiais + 10.000 de taxa, contra 70.000 na loja

            Comprar("ComprarMateriais", 0, 10, 1400);
            Comprar("ComprarMateriais", 1, 10, 800);
            Comprar("ComprarMateriais", 2, 20, 300);
            Assert.Equal("10", T("oMatQtd", 0));
            Assert.Equal(1400, (int)precos[0].Value);
            Assert.Equal("Já tens tudo. Não precisas de comprar nada.", T("cTotal"));

            // duas canas na oficina do jogo: cobraram 140.000 e devolveram 120.000, taxa 20.000
            Responder<Fabrico>(d => d.Por(false, 2, 140000, 120000, false));
            Janela.Chamar(f, "Fiz");
            Assert.Equal(new[] { "4", "6", "10" }, new[] { T("oMatQtd", 0), T("oMatQtd", 1), T("oMatQtd", 2) });
            Assert.StartsWith("2 canas (0 contigo)", T("oCanas"));
            Assert.EndsWith("cada uma custou 17.300", T("oCanas"));
            Assert.Equal(10000, cfg.TaxaCana);

            // três armadilhas já feitas, na água e recolhidas (uma roubada)
            Comprar("ComprarNaLoja", 1, 3, 50000);
            Assert.Equal("3 armadilhas   ·   cada uma custou 50.000", T("oArm"));
            Janela.Chamar(f, "PusNaAgua");
            Assert.StartsWith("Prontas em ", T("oTempoAgua"));
            // passados os 30 minutos o relógio avisa uma vez
            cfg.ArmadilhasDesde = DateTime.UtcNow.AddMinutes(-31).ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);
            Assert.True(Janela.Esperar(() => T("oTempoAgua") == "Prontas! Vai buscá-las", 2000));
            Assert.True(Janela.Campo<bool>(f, "aguaAvisou"));
            Janela.Campo<NumericUpDown>(f, "oPrecoCar").Value = 2000;
            Responder<Armadilhas>(a => { Num(a, "nRec", 2); Num(a, "nRoub", 1); });
            Janela.Chamar(f, "Recolhi");
            Assert.Equal("0 armadilhas", T("oArm"));
            Assert.Equal("", cfg.ArmadilhasDesde);
            Assert.StartsWith("2 recolhidas  ·  60 caranguejos a valer 120.000  ·  custaram 100.000", T("rResumo"));
            Assert.Equal("Perderam 30.000", T("rLucro"));
            Stock s = Janela.Campo<Stock>(f, "stock");
            Assert.Equal(60, s.Achar(s.Isca, "Caranguejo").Total);
            // o preço de hoje do caranguejo chega logo aos Resultados
            Janela.Campo<NumericUpDown>(f, "oPrecoCar").Value = 2500;
            Assert.Contains("comprado, 2.500", T("rcCaranguejo"));

            // a calculadora junta o que as canas e as armadilhas pedem (a truta vem das iscas)
            Janela.Campo<NumericUpDown>(f, "cNCanas").Value = 2;
            Janela.Campo<NumericUpDown>(f, "cNArm").Value = 1;
            Assert.Equal(new[] { "7", "3" }, new[] { T("cPreciso", 0), T("cFalta", 0) });
            Assert.Equal("Truta", T("cNome", 3));
            Assert.Equal("Para comprar o que falta: 11.600", T("cTotal"));
            string diario = File.ReadAllText(Pasta.Ficheiro("pesca_diario.csv"));
            Assert.Contains(";feito;cana;Cana;2;34600;", diario);
            Assert.Contains(";roubo;armadilha;Armadilha;1;50000;", diario);
        }

        [Fact]
        public void FizSoComTaxaSobeAsUltimasCanasESemMaterialNaoGasta()
        {
            f = Janela.Abrir();
            Oficina ofi = Janela.Campo<Oficina>(f, "ofi");
            Stock s = Janela.Campo<Stock>(f, "stock");
            Comprar("ComprarNaLoja", 0, 3, 1000);
            long investido = s.Investido;
            // a taxa de canas já registadas: 1001 por 2 dá 500 a cada uma das duas últimas
            Responder<Fabrico>(d => d.Por(false, 2, 1001, 0, true));
            Janela.Chamar(f, "Fiz");
            Canas c = (Canas)Janela.Chamar(f, "CanasDoEcra");
            Assert.Equal(new long[] { 1000, 1500, 1500 }, new[] { c.CustoDe(0), c.CustoDe(1), c.CustoDe(2) });
            Assert.Equal(4001, ofi.CustoCanas);
            Assert.Equal(3, ofi.CanasEntradas);
            Assert.Equal(investido + 1001, s.Investido);
            Assert.Equal(500, Janela.Campo<Config>(f, "cfg").TaxaCana);

            // sem material: diz o que falta e não mexe em nada
            Responder<Fabrico>(d => d.Por(true, 1, 50000, 45000, false));
            string aviso = null;
            Responder<CaixaMensagem>(m => aviso = m.Texto);
            Janela.Chamar(f, "Fiz");
            Assert.Contains("Falta: 1 Tubo, 3 Mola, 2 Parafuso, 2 Truta", aviso);
            Assert.Equal(0, ofi.Armadilhas);
            Assert.Equal(investido + 1001, s.Investido);
            Assert.DoesNotContain(";feito;", File.ReadAllText(Pasta.Ficheiro("pesca_diario.csv")));
        }

        [Fact]
        public void MateriaisGuardamOCustoMedioEOFabricoGastaPeloMedio()
        {
            Stock s = new Stock();
            Stock.Item truta = new Stock.Item("Truta", 4, 0, 3000, true) { Custo = 2000 };
            s.Isca.Add(truta);
            Oficina o = new Oficina();
            // compras pesam na média; o nome vem aparado e sem distinguir maiúsculas
            o.ComprarMaterial(null, "  Fio ", 4, 100);
            o.ComprarMaterial(null, "fio", 6, 150);
            o.ComprarMaterial(null, "Fio", 0, 500);
            Oficina.Material fio = Assert.Single(o.Materiais);
            Assert.Equal(new long[] { 10, 1300, 150 }, new long[] { fio.Qtd, fio.Custo, fio.Mercado });
            // vender tira o custo na proporção: a média fica; isca não é material
            Assert.Equal(4, o.VenderMaterial("Fio", 4, 999));
            Assert.Equal(780, fio.Custo);
            Assert.Equal(0, o.VenderMaterial("Truta", 1, 10));

            // falta truta para duas: nada muda
            Receita arm = Receita.Ler("Armadilha", "Fio:2|Truta:3");
            long cada; string falta;
            Assert.False(o.Fazer(arm, 2, s, out cada, out falta));
            Assert.Equal("2 Truta", falta);
            Assert.Equal(6, fio.Qtd);
            Assert.Equal(4, truta.Total);
            // uma: o fio sai à média (2 x 130) e a truta ao custo do stock (3 de 4 de 2000)
            Assert.True(o.Fazer(arm, 1, s, out cada, out falta));
            Assert.Equal(1760, cada);
            Assert.Equal(new long[] { 4, 520, 1, 500 }, new long[] { fio.Qtd, fio.Custo, truta.Total, truta.Custo });
            Assert.Equal(new long[] { 1, 1760, 0 }, new long[] { o.Armadilhas, o.CustoArmadilhas, o.CanasEntradas });
            // o que não é armadilha é cana; o custo de cada uma arredonda para baixo
            fio.Custo = 521;
            Assert.True(o.Fazer(Receita.Ler("Cana", "Fio:1"), 4, s, out cada, out falta));
            Assert.Equal(130, cada);
            Assert.Equal(new long[] { 0, 0, 4, 521 }, new long[] { fio.Qtd, fio.Custo, o.CanasEntradas, o.CustoCanas });
            Assert.Contains(";fiz;Armadilha;1;1760\n", File.ReadAllText(Pasta.Ficheiro(o.Livro)));
        }

        [Fact]
        public void CalculadoraJuntaAsPecasEPoeAIscaAoCustoMedio()
        {
            Stock s = new Stock();
            s.Isca.Add(new Stock.Item("Truta", 5, 0, 20, true) { Custo = 62 });
            Oficina o = new Oficina();
            o.ComprarMaterial(null, "Fio", 7, 10);
            Receita cana = Receita.Ler("Cana", "Fio:2|Ripa:1"), arm = Receita.Ler("Armadilha", "Fio:3|Truta:3");
            // as peças que não são isca entram na lista, uma vez
            o.Garantir(new[] { cana, arm, cana }, s);
            Assert.Equal(new[] { "Fio", "Ripa" }, o.Materiais.ConvertAll(m => m.Nome).ToArray());

            // 1 cana e 2 armadilhas: o fio em comum junta-se; a truta vem das iscas
            var l = o.Calcular(cana, 1, arm, 2, s);
            Assert.Equal(new[] { "Fio:8:7:1:10", "Ripa:1:0:1:0", "Truta:6:5:1:20" },
                l.ConvertAll(x => x.Nome + ":" + x.Preciso + ":" + x.Tenho + ":" + x.Falta + ":" + x.CustoFalta).ToArray());
            Assert.Empty(o.Calcular(null, 5, arm, 0, s));
            Assert.Equal(0, o.Calcular(cana, 1, null, 0, s)[0].Falta);

            // dá para tantas quantas a peça mais curta deixar; sem peças, nenhuma
            Assert.Equal(1, o.DaPara(arm, s));
            Assert.Equal(0, o.DaPara(cana, s));
            Assert.Equal(0, o.DaPara(new Receita(), s));
            // o fio ao preço de hoje; a truta à média do stock quando chega (3 x 12,4), senão ao preço
            Assert.Equal(30 + 37, o.CustoUma(arm, s));
            Assert.Equal(new long[] { 62, 6 * 20 }, new[] { o.CustoUma(Receita.Ler("x", "Truta:5"), s), o.CustoUma(Receita.Ler("x", "Truta:6"), s) });
            Assert.True(o.FaltaPreco(cana, s));
            Assert.False(o.FaltaPreco(arm, s));
        }

        [Fact]
        public void ArmadilhasSaemPeloCustoMedioEFicamGuardadas()
        {
            Stock s = new Stock();
            Oficina o = new Oficina();
            o.ComprarNaLoja("Armadilha", 2, 100);
            o.ComprarNaLoja("armadilha grande", 1, 151);
            o.ComprarNaLoja("Cana", 2, 70);
            Assert.Equal(new long[] { 3, 351, 2, 140 }, new long[] { o.Armadilhas, o.CustoArmadilhas, o.CanasEntradas, o.CustoCanas });
            Assert.Equal(70, o.MedioCana(5));
            Assert.Equal(5, new Oficina().MedioCana(5));

            int car; long lucro;
            Assert.False(o.Recolher(4, 5, s, out car, out lucro));
            Assert.False(o.Recolher(0, 5, s, out car, out lucro));
            Assert.Equal(3, o.Armadilhas);
            // duas a 117: os caranguejos entram nas iscas com esse custo; sem preço, não rendem
            Assert.True(o.Recolher(2, 5, s, out car, out lucro));
            Stock.Item c = s.Achar(s.Isca, "Caranguejo");
            Assert.Equal(new long[] { 10, 10, 234, 10, -234 }, new long[] { car, c.Total, c.Custo, c.Proprias, lucro });
            Assert.Equal(117, o.CustoArmadilhas);
            // a última leva o resto do custo
            c.Preco = 40;
            Assert.True(o.Recolher(1, 5, s, out car, out lucro));
            Assert.Equal(83, lucro);
            Assert.Equal(0, o.CustoArmadilhas);
            // roubadas: não mais do que as que há
            Assert.Equal(0, o.Roubadas(5));
            o.ComprarNaLoja("Armadilha", 2, 50);
            Assert.Equal(100, o.Roubadas(5));
            Assert.Equal(new long[] { 0, 2, 100, 3, 15, 200, 351 }, new long[] { o.Armadilhas, o.Roubos, o.CustoRoubos, o.Recolhidas, o.Caranguejos, o.ValorCaranguejos, o.CustoRecolhidas });
            Assert.Equal(200 - 351 - 100, o.LucroArmadilhas);

            o.ComprarMaterial(null, "Fio", 3, 7);
            o.Guardar();
            Oficina b = Oficina.Carregar();
            Assert.Equal("Fio:3:21:7", string.Join("|", b.Materiais.ConvertAll(m => m.Nome + ":" + m.Qtd + ":" + m.Custo + ":" + m.Mercado)));
            Assert.Equal(new long[] { 0, 0, 2, 140, 3, 15, 200, 351, 2, 100 }, new long[] { b.Armadilhas, b.CustoArmadilhas, b.CanasEntradas, b.CustoCanas,
                b.Recolhidas, b.Caranguejos, b.ValorCaranguejos, b.CustoRecolhidas, b.Roubos, b.CustoRoubos });
        }
    }
}
