/*
 * The bookkeeping jobs through the main window, with every dialog answered as the player would:
 * the Preparar page (bait, baits carried, rods in the rod editor, food, drink and starting hunger)
 * saved on leaving it and used by the next session, and "Como da última vez"; the stored
 * catch on O meu peixe corrected, sold by row, lost, taken by the police, recycled and sold
 * whole; a catch registered by hand on another day; baits bought, sold and corrected, the
 * licence paid and the money cards; the diary list, undoing the last change and the records
 * window that redates and deletes. Then the rules they rest on (Operacoes): a session's cost
 * spread over the baits caught, and each kind of diary line taken back by Apagar.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using PescaAuto;
using Xunit;

namespace PescaAuto.Testes
{
    [Collection("Pasta")]
    public class LivroTests : IDisposable
    {
        MainForm f;
        readonly string teclas = Path.Combine(Path.GetTempPath(), "pesca_livro_" + Guid.NewGuid().ToString("N") + ".txt");

        public LivroTests()
        {
            Janela.Limpar();
            // o jogo não está à frente: uma sessão arranca e fica à espera, sem teclas
            Environment.SetEnvironmentVariable("PESCA_JANELA", "Bloco de notas");
            Environment.SetEnvironmentVariable("PESCA_TECLAS", teclas);
        }

        public void Dispose()
        {
            Janela.Fechar(f);
            DiaRegisto.Voltar();
            Janela.Limpar();
            Environment.SetEnvironmentVariable("PESCA_JANELA", null);
            Environment.SetEnvironmentVariable("PESCA_TECLAS", null);
            try { File.Delete(teclas); } catch { }
        }

        // responde ao próximo diálogo do tipo T (o jogador mexe nos campos e fecha-o)
        static void Responder<T>(Action<T> fazer) where T : Form
        {
            var t = new Timer { Interval = 30 };
            t.Tick += (s, e) =>
            {
                foreach (Form x in Application.OpenForms)
                    if (x is T && x.Visible) { t.Stop(); t.Dispose(); fazer((T)x); return; }
            };
            t.Start();
        }

        static void Aceitar(Form d) { ((IButtonControl)d.AcceptButton).PerformClick(); }
        static void Num(object o, string campo, decimal v) { Janela.Campo<NumericUpDown>(o, campo).Value = v; }

        // escreve no campo como o jogador (a caixa de texto de dentro) e sai dele
        void Escrever(string campo, string texto)
        {
            NumericUpDown n = C<NumericUpDown>(campo);
            foreach (Control c in n.Controls) if (c is TextBox) c.Text = texto;
            Assert.Equal(decimal.Parse(texto), n.Value);
        }

        static BotaoEscuro Botao(Control c, string texto)
        {
            foreach (Control x in c.Controls)
            {
                if (x is BotaoEscuro && x.Text == texto) return (BotaoEscuro)x;
                BotaoEscuro b = Botao(x, texto);
                if (b != null) return b;
            }
            return null;
        }

        T C<T>(string campo) { return Janela.Campo<T>(f, campo); }
        // só se carrega nos botões da página que está à vista
        void Pagina(string campo) { C<TabsEscuros>("tabs").SelectedTab = C<TabPage>(campo); Janela.Bombear(50); }
        string Txt(string campo, int i = -1) { return i < 0 ? C<Control>(campo).Text : C<Control[]>(campo)[i].Text; }
        int Linha(string nome) { return Array.IndexOf(C<string[]>("gItem"), nome); }
        int LinhaIsca(string nome) { return C<Stock>("stock").Isca.FindIndex(it => it.Nome == nome); }
        Stock S { get { return C<Stock>("stock"); } }
        Engine Eng { get { return C<Engine>("eng"); } }

        void Parar()
        {
            // o motor já está à espera do jogo (antes disso, o arranque limpava o pedido do F10)
            Assert.True(Janela.Esperar(() => Eng.Fase == "A aguardar o jogo em primeiro plano", 5000));
            Janela.Chamar(f, "TeclaParar");
            Janela.Chamar(f, "TeclaParar");
            Assert.True(Janela.Esperar(() => !Eng.ARodar, 5000));
            Janela.Bombear(300);
        }

        // põe peixe, itens e iscas no stock pela pesca registada à mão
        void Semear()
        {
            Operacoes op = C<Operacoes>("op");
            op.ComprarIsca("Truta", 20, 3000);
            op.RegistarAMao("Truta", 0, new List<Operacoes.Apanha> {
                new Operacoes.Apanha("Robalo", 4, 4500), new Operacoes.Apanha("Garoupa", 2, 5500), new Operacoes.Apanha("Colchão", 2, 2000) });
            Janela.Chamar(f, "Depois");
        }

        // as contas batem: o total é o recebido menos o gasto mais o que se tem, às fatias
        void ContasBatem()
        {
            long guardado = 0;
            for (int i = 0; i < 6; i++) guardado += Pasta.I(Txt("pValor", i).Replace(".", ""));
            Assert.Equal(Evento.Mil(guardado), Txt("cvPeixe"));
            Assert.Equal(Evento.Mil(S.Investido), Txt("cvGastei"));
            Assert.Equal(Evento.Mil(S.Ganhos), Txt("cvRecebi"));
            long total = S.Ganhos - S.Investido + guardado;
            Assert.Equal((total > 0 ? "+" : "") + Evento.Mil(total), Txt("cvTotal"));
        }

        [Fact]
        public void PrepararGuardaOQueSeLevaEAProximaSessaoUsaIsso()
        {
            f = Janela.Abrir();
            Pagina("tSes");
            // a isca escolhe-se no botão; 20 no bolso sem nenhuma registada: «Comprei-as» a 3.000
            Janela.Campo<BotaoEscuro[]>(f, "bIsca")[Array.IndexOf(C<string[]>("nomeIsca"), "Truta")].PerformClick();
            Responder<DeOndeVem>(d => { Num(d, "nPreco", 3000); Botao(d, "Comprei-as").PerformClick(); });
            Escrever("nIscasSes", "20");
            Assert.True(Janela.Esperar(() => S.Achar(S.Isca, "Truta").Bolso == 20, 3000));
            Assert.Equal(60000, S.Investido);
            // duas canas novas no editor, uma contigo
            Responder<EditorCanas>(d =>
            {
                Num(d, "nJQ", 2);
                Botao(d, "+ Juntar").PerformClick();
                Janela.Campo<CheckBox>(((IList)Janela.Campo<object>(d, "linhas"))[0], "Levo").Checked = true;
                Aceitar(d);
            });
            Janela.Chamar(f, "EditarCanas");
            Assert.Equal("Levas 1 cana: 200 lances", Txt("lLances"));
            C<CheckBox>("kFome").Checked = true;
            C<NumericUpDown>("nFomeIni").Value = 70;
            C<NumericUpDown>("nSedeIni").Value = 80;
            Escrever("nComidas", "3");
            Escrever("nBebidas", "2");
            // sair do Preparar guarda
            Pagina("tInicio");
            Config lido = Config.Carregar();
            Assert.True(lido.GerirFome && lido.LimitarLances);
            Assert.Equal(new object[] { "Truta", 3, 2, 70, 80, "100:1:70000|100:0:70000" },
                new object[] { lido.IscaSessao, lido.Comidas, lido.Bebidas, lido.FomeInicial, lido.SedeInicial, lido.Canas });

            // a sessão seguinte, depois de fechar e abrir, parte do que ficou
            Janela.Fechar(f);
            f = Janela.Abrir();
            Assert.Equal(20, C<NumericUpDown>("nIscasSes").Value);
            Janela.Campo<BotaoEscuro>(f, "bArrancar").PerformClick();
            Assert.True(Eng.ARodar);
            Assert.Equal(new double[] { 20, 70, 80 }, new double[] { Eng.St.LimiteLances, Eng.St.Fome, Eng.St.Sede });
            Parar();
            Assert.Equal("Truta|20|3|2", C<Config>("cfg").UltimaPrep);

            // «Como da última vez»: volta a isca, a comida e a bebida, e arranca
            Pagina("tSes");
            Janela.Campo<BotaoEscuro[]>(f, "bIsca")[Array.IndexOf(C<string[]>("nomeIsca"), "Minhoca")].PerformClick();
            C<NumericUpDown>("nComidas").Value = 0;
            C<NumericUpDown>("nBebidas").Value = 0;
            Pagina("tInicio");
            C<BotaoEscuro>("bRepetir").PerformClick();
            Assert.True(Eng.ARodar);
            Assert.Equal("Truta", (string)Janela.Chamar(f, "NomeDaIsca"));
            Assert.Equal(new decimal[] { 3, 2, 20 }, new[] { C<NumericUpDown>("nComidas").Value, C<NumericUpDown>("nBebidas").Value, Eng.St.LimiteLances });
            Parar();
        }

        [Fact]
        public void GuardadoCorrigeVendePerdePoliciaReciclaEVendeTudo()
        {
            f = Janela.Abrir();
            Semear();
            Pagina("tPeixe");
            Assert.Equal(new[] { "Robalo", "Garoupa", "Colchão" }, new[] { C<string[]>("gItem")[0], C<string[]>("gItem")[1], C<string[]>("gItem")[2] });
            // corrigir: tenho 5 robalos
            Responder<Acertar>(d => { Num(d, "nQ", 5); Aceitar(d); });
            Janela.Chamar(f, "CorrigirGuardado", Linha("Robalo"));
            Assert.Equal("5", Txt("gQtd", Linha("Robalo")));
            // vendi 1 garoupa a 6.000
            Responder<Compra>(d => { Num(d, "nq", 1); Num(d, "np", 6000); Aceitar(d); });
            C<BotaoEscuro[]>("gVendi")[Linha("Garoupa")].PerformClick();
            Assert.Equal("6.000", Txt("cvRecebi"));
            // perdi 1 robalo (não foi a polícia)
            Responder<Perda>(d => { Num(d, "n", 1); Janela.Campo<CheckBox>(d, "kPol").Checked = false; Aceitar(d); });
            C<BotaoEscuro[]>("gPerdi")[Linha("Robalo")].PerformClick();
            Assert.Equal("4", Txt("gQtd", Linha("Robalo")));
            // a polícia levou a outra garoupa e 2 trutas
            Responder<Confisco>(d =>
            {
                foreach (Confisco.Linha l in d.Linhas) if (l.Nome == "Garoupa" || l.Nome == "Truta") l.Qtd.Value = l.Nome == "Truta" ? 2 : 1;
                Botao(d, "Registar").PerformClick();
            });
            C<BotaoEscuro>("bPolicia").PerformClick();
            Assert.Equal(-1, Linha("Garoupa"));
            Assert.Equal(18, S.Achar(S.Isca, "Truta").Total);
            // levei 1 colchão à reciclagem: 5 molas na Oficina
            Responder<Reciclei>(d => { Num(d, "n", 1); Aceitar(d); });
            C<BotaoEscuro>("bReciclei").PerformClick();
            Assert.Equal("1", Txt("gQtd", Linha("Colchão")));
            Assert.Equal(5, C<Oficina>("ofi").Achar("Mola").Qtd);
            ContasBatem();
            // vendi todo o peixe ao preço do quadro
            Responder<CaixaMensagem>(Aceitar);
            C<BotaoEscuro>("bVenderTudo").PerformClick();
            Assert.Equal(-1, Linha("Robalo"));
            Assert.Equal("24.000", Txt("cvRecebi"));
            Assert.False(C<BotaoEscuro>("bVenderTudo").Enabled);
            ContasBatem();
            string d2 = File.ReadAllText(Pasta.Ficheiro("pesca_diario.csv"));
            foreach (string l in new[] { ";acerto;peixe;Robalo;1;0;;;4 -> 5", ";venda;peixe;Garoupa;1;6000;", ";perda;peixe;Robalo;1;4500;;;outro",
                ";perda;peixe;Garoupa;1;5500;;;policia", ";perda;isca;Truta;2;6000;;;policia", ";reciclagem;item;Colchão;1;", ";venda;peixe;Robalo;4;18000;" })
                Assert.Contains(l, d2);
        }

        [Fact]
        public void PescaAMaoNoutroDiaFicaNoDiaEscolhido()
        {
            f = Janela.Abrir();
            C<Operacoes>("op").ComprarIsca("Truta", 10, 3000);
            Pagina("tPeixe");
            // «Foi noutro dia...»: ontem às 10:30
            Responder<EscolherDia>(d => { Janela.Campo<ComboBox>(d, "cbDia").SelectedIndex = 1; Num(d, "nHora", 10); Num(d, "nMin", 30); Aceitar(d); });
            C<BotaoEscuro>("bOutroDia").PerformClick();
            Assert.True(DiaRegisto.NoutroDia);
            Assert.Equal("Voltar a hoje", Txt("bOutroDia"));
            // à mão: 4 trutas gastas, 2 atuns
            Responder<Apanhado>(d =>
            {
                ComboBox cb = Janela.Campo<ComboBox>(d, "cbIsca");
                cb.SelectedIndex = cb.Items.IndexOf("Truta");
                Num(d, "nGastas", 4);
                foreach (object l in (IList)Janela.Campo<object>(d, "linhas"))
                    if (Janela.Campo<string>(l, "Nome") == "Atum") Num(l, "Qtd", 2);
                Janela.Chamar(d, "Guardar");
            });
            C<BotaoEscuro>("bAMao").PerformClick();
            DateTime ontem = DateTime.Today.AddDays(-1).AddHours(10).AddMinutes(30);
            Historico.Linha h = Assert.Single(C<Historico>("hist").Linhas);
            Assert.True(h.Id.EndsWith("m") && h.Registado && h.Motivo == "registada à mão" && h.Isca == "Truta");
            Assert.Equal(new object[] { 4, 2, 15000L, 12000L }, new object[] { h.Lances, h.Apanhados, h.Bruto, h.CustoIscas });
            Assert.InRange(h.Inicio, ontem, ontem.AddMinutes(1));
            foreach (Evento e in C<Diario>("diario").Lista)
                if (e.Sessao == h.Id) Assert.InRange(e.Quando, ontem, ontem.AddMinutes(1));
            Assert.Equal(2, S.Achar(S.Peixe, "Atum").Total);
            Assert.Equal(6, S.Achar(S.Isca, "Truta").Total);
            // o mesmo botão volta a hoje
            C<BotaoEscuro>("bOutroDia").PerformClick();
            Assert.False(DiaRegisto.NoutroDia);
        }

        [Fact]
        public void IscasLicencaEAsContasBatemCerto()
        {
            f = Janela.Abrir();
            Config cfg = C<Config>("cfg");
            Pagina("tPeixe");
            // comprei 50 minhocas a 350 e 10 trutas a 3.000
            Responder<Compra>(d => { Num(d, "nq", 50); Num(d, "np", 350); Aceitar(d); });
            C<BotaoEscuro[]>("xComprei")[LinhaIsca("Minhoca")].PerformClick();
            Responder<Compra>(d => { Num(d, "nq", 10); Num(d, "np", 3000); Aceitar(d); });
            C<BotaoEscuro[]>("xComprei")[LinhaIsca("Truta")].PerformClick();
            Assert.Equal(new[] { "50", "10", "350", "3.000" },
                new[] { Txt("xQtd", LinhaIsca("Minhoca")), Txt("xQtd", LinhaIsca("Truta")), Txt("xCada", LinhaIsca("Minhoca")), Txt("xCada", LinhaIsca("Truta")) });
            // vendi 2 trutas a 3.200; afinal tenho 9 (uma a mais, sem custo)
            Responder<Compra>(d => { Num(d, "nq", 2); Num(d, "np", 3200); Aceitar(d); });
            C<BotaoEscuro[]>("xVendi")[LinhaIsca("Truta")].PerformClick();
            Responder<Acertar>(d => { Num(d, "nQ", 9); Aceitar(d); });
            Janela.Chamar(f, "CorrigirIsca", LinhaIsca("Truta"));
            Assert.Equal("9", Txt("xQtd", LinhaIsca("Truta")));
            Assert.Equal(24000, S.Achar(S.Isca, "Truta").Custo);
            // a segunda via da licença, ao preço das definições
            Responder<Compra>(d => { Janela.Campo<ComboBox>(d, "cb").SelectedIndex = 1; Aceitar(d); });
            C<BotaoEscuro>("bLicenca").PerformClick();
            Assert.Equal(Evento.Mil(17500 + 30000 + cfg.PrecoSegundaVia), Txt("cvGastei"));
            Assert.Equal("6.400", Txt("cvRecebi"));
            // as minhocas são só isca: não valem dinheiro em mão
            Assert.Equal(new[] { "59", "27.000" }, new[] { Txt("pQtd", 2), Txt("pValor", 2) });
            ContasBatem();
            Assert.Contains(";compra;licenca;Segunda via;1;" + cfg.PrecoSegundaVia + ";", File.ReadAllText(Pasta.Ficheiro("pesca_diario.csv")));
        }

        [Fact]
        public void RegistosMostramAnulamMudamODiaEApagam()
        {
            f = Janela.Abrir();
            Semear();
            Pagina("tPeixe");
            Responder<Compra>(d => { Num(d, "nq", 2); Num(d, "np", 5000); Aceitar(d); });
            C<BotaoEscuro[]>("gVendi")[Linha("Garoupa")].PerformClick();
            // a lista: o mais recente primeiro
            List<Evento> lista = C<List<Evento>>("registosNaLista");
            Assert.Equal("Vendi 2 · Garoupa por 10.000", lista[0].Frase());
            Assert.Equal("Comprei 20 · Truta por 60.000", lista[lista.Count - 1].Frase());
            // anular o último: a venda desaparece e a garoupa volta
            Responder<CaixaMensagem>(Aceitar);
            C<BotaoEscuro>("bAnular").PerformClick();
            Assert.Equal("2", Txt("gQtd", Linha("Garoupa")));
            Assert.Equal("Apanhei 2 · Colchão", C<List<Evento>>("registosNaLista")[0].Frase());
            Assert.Equal(0, S.Ganhos);

            // a janela dos registos: a sessão passa para ontem às 9:00, a compra apaga-se
            Diario diario = C<Diario>("diario");
            Evento robalo = diario.Lista.Find(e => e.Nome == "Robalo"), compra = diario.Lista.Find(e => e.Tipo == "compra");
            Responder<JanelaRegistos>(jr =>
            {
                Registo l = Janela.Campo<Registo>(jr, "lista");
                l.SelectedIndex = Janela.Campo<List<Evento>>(jr, "mostrados").IndexOf(robalo);
                Responder<EscolherDia>(d => { Janela.Campo<ComboBox>(d, "cbDia").SelectedIndex = 1; Num(d, "nHora", 9); Num(d, "nMin", 0); Aceitar(d); });
                Responder<CaixaMensagem>(Aceitar);
                Janela.Chamar(jr, "MudarDia");
                l.SelectedIndex = Janela.Campo<List<Evento>>(jr, "mostrados").IndexOf(compra);
                Responder<CaixaMensagem>(Aceitar);
                Janela.Chamar(jr, "Apagar");
                jr.Close();
            });
            C<BotaoEscuro>("bTodosRegistos").PerformClick();
            DateTime ontem9 = DateTime.Today.AddDays(-1).AddHours(9);
            Historico.Linha h = Assert.Single(C<Historico>("hist").Linhas);
            Assert.Equal(ontem9, h.Inicio);
            diario = C<Diario>("diario");
            Assert.All(diario.Lista.FindAll(e => e.Sessao == h.Id), e => Assert.InRange(e.Quando, ontem9, ontem9.AddMinutes(1)));
            Assert.DoesNotContain(diario.Lista, e => e.Tipo == "compra");
            Assert.Equal(0, S.Investido);
            Assert.Equal(0, S.Achar(S.Isca, "Truta").Total);
            string csv = File.ReadAllText(Pasta.Ficheiro("pesca_sessoes.csv"));
            Assert.Contains(ontem9.ToString("yyyy-MM-dd HH:mm"), csv);
        }

        // ------------------------------------------------------------ as regras (Operacoes)

        static Operacoes Livro()
        {
            return new Operacoes(new Config(), Stock.Carregar(), new Oficina(), Historico.Carregar(), Diario.Carregar());
        }

        [Fact]
        public void RegistarRepartOCustoPelasIscasApanhadasEApagarTiraDaSessao()
        {
            Operacoes op = Livro();
            var l = new Historico.Linha { Id = "s1", Isca = "Truta", Lances = 10, CustoIscas = 100, Inicio = DateTime.Now };
            op.H.Juntar(l);
            // 10 apanhados, 3 deles iscas: estas levam 30 do custo, a última o que sobra
            op.Registar(l, new List<Operacoes.Apanha> {
                new Operacoes.Apanha("Truta", 2, 3000), new Operacoes.Apanha("Robalo", 7, 5000), new Operacoes.Apanha("Caranguejo", 1, 0) });
            Stock s = op.S;
            Assert.Equal(new object[] { 30L, 35000L, 10, true }, new object[] { l.EmIscas, l.Bruto, l.Apanhados, l.Registado });
            Assert.Equal(new long[] { 20, 10 }, new[] { s.Achar(s.Isca, "Truta").Custo, s.Achar(s.Isca, "Caranguejo").Custo });
            // o preço que o jogo mostrou passa a ser o do quadro
            Assert.Equal(5000, Catalogo.PrecoDe(op.Cfg, "Robalo"));
            Assert.Equal(5000, s.Achar(s.Peixe, "Robalo").Preco);
            // apagar uma apanha tira-a do stock e da sessão
            op.Apagar(op.D.Lista.Find(e => e.Nome == "Truta"));
            op.Apagar(op.D.Lista.Find(e => e.Nome == "Robalo"));
            Assert.Equal(new object[] { 10L, 0L, 1 }, new object[] { l.EmIscas, l.Bruto, l.Apanhados });
            Assert.Equal(0, s.Achar(s.Isca, "Truta").Total);
            Historico.Linha lida = Historico.Carregar().Achar("s1");
            Assert.Equal(new object[] { 10L, 0L, 1 }, new object[] { lida.EmIscas, lida.Bruto, lida.Apanhados });
        }

        [Fact]
        public void ApagarDesfazVendaPerdaECompraMesmoDepoisDeMudarODia()
        {
            Operacoes op = Livro();
            Stock s = op.S;
            op.ComprarIsca("Truta", 10, 3000);
            op.Vender("isca", "Truta", 3, 3500);
            Assert.Equal(6000, op.Perder("isca", "Truta", 2, "policia"));
            Evento compra = op.D.Lista[0], venda = op.D.Lista[1], perda = op.D.Lista[2];
            // a venda passa para ontem, no diário e no livro do stock
            DateTime ontem = DateTime.Today.AddDays(-1).AddHours(20);
            op.MudarData(venda, ontem);
            Assert.Equal(ontem, s.Vendas.Find(v => !v.Compra).Quando);
            // apagar a venda: as 3 voltam ao custo médio e o dinheiro sai do recebido
            Assert.True(op.Apagar(venda).Feito);
            Assert.Equal(0, s.Ganhos);
            Assert.Equal(new long[] { 8, 24000 }, new long[] { s.Achar(s.Isca, "Truta").Total, s.Achar(s.Isca, "Truta").Custo });
            // a perda volta com o que custou
            op.Apagar(perda);
            Assert.Equal(3000, s.Achar(s.Isca, "Truta").CustoMedio);
            // a compra, com 4 já gastas: saem as 6 que sobram e o investido volta a zero
            op.GastarIscas("Truta", 4, "s2");
            Operacoes.Correcao r = op.Apagar(compra);
            Assert.Equal("Só tinhas 6 (as outras já foram usadas): saíram essas.", r.Falta);
            Stock lido = Stock.Carregar();
            Assert.Equal(new long[] { 0, 0, 0 }, new long[] { lido.Investido, lido.Ganhos, lido.Achar(lido.Isca, "Truta").Total });
            Assert.Single(Diario.Carregar().Lista);
        }
    }
}
