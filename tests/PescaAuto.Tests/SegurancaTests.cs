/*
 * Data safety: the daily copy the start makes in copias/, undo of the last data change
 * through the main window, and the rules of Seguranca they rest on: a snapshot puts back every
 * data file (deleting one that did not exist) and the settings that go with the lists, twenty
 * at most; the export is one file that Ler checks before anything is touched, and Importar keeps
 * what was there, leaves pesca.ini alone when the export has none and forgets the undo; the daily
 * copy only with data, once a day, thirty dated folders kept. A data file that can't be read stops
 * the start instead of being written over, and a bait moved out of the fish keeps the earnings
 * from before. Files live beside the test assembly.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using PescaAuto;
using Xunit;

namespace PescaAuto.Testes
{
    [Collection("Pasta")]
    public class SegurancaTests : IDisposable
    {
        MainForm f;
        readonly string tmp = Path.Combine(Path.GetTempPath(), "seg-" + Guid.NewGuid().ToString("N"));

        public SegurancaTests() { Janela.Limpar(); Seguranca.EsquecerAnular(); Directory.CreateDirectory(tmp); }

        public void Dispose()
        {
            Janela.Fechar(f);
            Janela.Limpar();
            Seguranca.EsquecerAnular();
            try { Directory.Delete(tmp, true); } catch { }
        }

        static string P(string n) { return Pasta.Ficheiro(n); }
        static string Hoje { get { return DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); } }
        const string SESSAO = "quando;id;isca;lances;minutos;verdes;disparos;motivo;custoiscas;custocana;bruto;emiscas;apanhados;registado\n"
            + "2026-01-02 10:00:00;20260102100000;Minhoca;40;60;30;32;limite de lances;14000;14000;150000;0;30;1\n";

        [Fact]
        public void ArranqueCopiaOsDadosUmaVezPorDiaEAnularDesfazACompra()
        {
            File.WriteAllText(P("pesca_sessoes.csv"), SESSAO);
            f = Janela.Abrir();
            string dia = Path.Combine(Seguranca.PastaCopias, Hoje);
            Assert.Equal(SESSAO, File.ReadAllText(Path.Combine(dia, "pesca_sessoes.csv")));
            Assert.Equal(Hoje, Config.Carregar().CopiaDia);
            Assert.True(Janela.Esperar(() => Janela.Campo<Registo>(f, "reg").Texto().Contains("copia de hoje"), 2000));
            Janela.Fechar(f);

            // no mesmo dia a cópia não se refaz por cima
            File.AppendAllText(P("pesca_sessoes.csv"), "x\n");
            f = Janela.Abrir();
            Assert.Equal(SESSAO, File.ReadAllText(Path.Combine(dia, "pesca_sessoes.csv")));

            // uma compra e o «Anular o último»: o stock e o diário voltam ao que eram
            Stock antes = Stock.Carregar();
            string isca = antes.Isca[0].Nome;
            AjudaTests.Quando<Compra>(c => ((IButtonControl)c.AcceptButton).PerformClick());
            Janela.Chamar(f, "CompreiIsca", 0);
            Assert.True(Stock.Carregar().Isca[0].Total > antes.Isca[0].Total);
            Assert.True(File.Exists(P("pesca_diario.csv")));
            Assert.Contains(isca, Seguranca.ProximoAnular);
            AjudaTests.Sim();
            Janela.Chamar(f, "AnularUltimo");
            Assert.Equal(antes.Isca[0].Total, Stock.Carregar().Isca[0].Total);
            Assert.Equal(antes.Isca[0].Total, Janela.Campo<Stock>(f, "stock").Isca[0].Total);
            Assert.False(File.Exists(P("pesca_diario.csv")));
            Assert.Equal(0, Seguranca.QuantosAnular);
        }

        [Fact]
        public void FicheiroPresoParaOArranqueEOsGanhosDeAntesFicamQuandoAIscaSaiDoPeixe()
        {
            // outro programa tem o ficheiro preso: o arranque pára, em vez de seguir com a lista vazia
            // e a escrever por cima dela na próxima gravação
            File.WriteAllText(P("pesca_stock.txt"), "[peixe]\nTruta=2:3000\n[ganhos]\nantigos=5000\n");
            File.WriteAllText(P("pesca_movimentos.csv"), "2026-01-02 10:00;venda;Robalo;1;1000;1000\n");
            File.WriteAllText(P("pesca_sessoes.csv"), SESSAO);
            File.WriteAllText(P("pesca_diario.csv"), "2026-01-02 10:05:00;pesca;peixe;Robalo;1;0\n");
            foreach (string n in new[] { "pesca_movimentos.csv", "pesca_sessoes.csv", "pesca_diario.csv" })
                using (new FileStream(P(n), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    Assert.ThrowsAny<IOException>(() => f = Janela.Abrir());
            Assert.Equal(SESSAO, File.ReadAllText(P("pesca_sessoes.csv")));

            // a truta que estava no peixe passa para as iscas (e grava-se); os ganhos de antes ficam
            Stock.Carregar();
            Stock s = Stock.Carregar();
            Assert.Equal(new long[] { 5000, 6000, 2 }, new long[] { s.GanhosAntigos, s.Ganhos, s.Achar(s.Isca, "Truta").Total });
        }

        [Fact]
        public void FotografarEAnularRepoemFicheirosECamposAteVinte()
        {
            File.WriteAllText(P("pesca_stock.txt"), "A");
            Config c = new Config();
            c.Especies = "Truta:1"; c.PrecosMeus = "Truta";
            Seguranca.Fotografar("um", c);
            File.WriteAllText(P("pesca_stock.txt"), "B");
            File.WriteAllText(P("pesca_diario.csv"), "novo");
            c.Especies = "Truta:2"; c.PrecosMeus = string.Empty; c.Sons = !c.Sons;
            bool sons = c.Sons;
            string o;
            Assert.Equal("um", Seguranca.ProximoAnular);
            Assert.True(Seguranca.Anular(c, out o));
            Assert.Equal("um", o);
            Assert.Equal("A", File.ReadAllText(P("pesca_stock.txt")));
            Assert.False(File.Exists(P("pesca_diario.csv")));
            Assert.Equal("Truta:1", c.Especies);
            Assert.Equal("Truta", c.PrecosMeus);
            Assert.Equal(sons, c.Sons);
            Assert.False(Seguranca.Anular(c, out o));
            Assert.Equal(string.Empty, o);

            // só as vinte mais novas ficam
            for (int i = 0; i < 25; i++) Seguranca.Fotografar("f" + i, null);
            Assert.Equal(20, Seguranca.QuantosAnular);
            string ultima = null;
            while (Seguranca.Anular(null, out o)) ultima = o;
            Assert.Equal("f5", ultima);
        }

        [Fact]
        public void ExportarLerEImportarTrocamOsDadosEGuardamOsDeAntes()
        {
            File.WriteAllText(P("pesca_stock.txt"), "stock velho");
            File.WriteAllText(P("pesca_sessoes.csv"), SESSAO);
            File.WriteAllText(P("pesca.ini"), "CapX=5\n");
            string exp = Path.Combine(tmp, "dados.pesca");
            Assert.Equal(3, Seguranca.Exportar(exp));
            Dictionary<string, byte[]> d = Seguranca.Ler(exp);
            Assert.Equal(new[] { "pesca.ini", "pesca_sessoes.csv", "pesca_stock.txt" }, d.Keys.OrderBy(k => k).ToArray());
            Assert.Equal(SESSAO, Encoding.UTF8.GetString(d["pesca_sessoes.csv"]));

            // o que não é uma exportação, ou não traz nada que se conheça, é recusado sem mexer em nada
            string mau = Path.Combine(tmp, "mau.pesca");
            File.WriteAllText(mau, "outra coisa\n@@ pesca_stock.txt\nQQ==\n");
            Assert.Throws<InvalidDataException>(() => Seguranca.Ler(mau));
            File.WriteAllText(mau, "PESCAAUTO-DADOS 1\n; x\n@@ ../fora.txt\nQQ==\n@@ pesca_stock.txt\n");
            Assert.Throws<InvalidDataException>(() => Seguranca.Ler(mau));

            // importar: os ficheiros do export, o que ele não traz desaparece, os de antes ficam guardados
            d.Remove("pesca.ini");
            d.Remove("pesca_sessoes.csv");
            d["pesca_stock.txt"] = Encoding.UTF8.GetBytes("stock novo");
            File.WriteAllText(P("pesca.ini"), "CapX=6\n");
            Seguranca.Fotografar("antes", null);
            Seguranca.Importar(d);
            Assert.Equal("stock novo", File.ReadAllText(P("pesca_stock.txt")));
            Assert.False(File.Exists(P("pesca_sessoes.csv")));
            Assert.Equal("CapX=6\n", File.ReadAllText(P("pesca.ini")));
            Assert.Equal(0, Seguranca.QuantosAnular);
            string guardada = Directory.GetDirectories(Seguranca.PastaCopias, "antes-de-importar-*").Single();
            Assert.Equal("stock velho", File.ReadAllText(Path.Combine(guardada, "pesca_stock.txt")));
            Assert.Equal(SESSAO, File.ReadAllText(Path.Combine(guardada, "pesca_sessoes.csv")));
            Assert.True(File.Exists(Path.Combine(guardada, "pesca.ini")));
        }

        [Fact]
        public void CopiaDoDiaSoComDadosUmaVezEGuardaTrinta()
        {
            Config c = new Config();
            File.WriteAllText(P("pesca.ini"), "CapX=5\n");
            Assert.False(Seguranca.CopiaDoDia(c));
            Assert.False(Directory.Exists(Seguranca.PastaCopias));

            File.WriteAllText(P("pesca_oficina.txt"), "ofi");
            Directory.CreateDirectory(Path.Combine(Seguranca.PastaCopias, "antes-de-importar-2020-01-01-000000"));
            for (int i = 1; i <= 31; i++) Directory.CreateDirectory(Path.Combine(Seguranca.PastaCopias, "2020-01-" + i.ToString("00")));
            Assert.True(Seguranca.CopiaDoDia(c));
            Assert.Equal(Hoje, c.CopiaDia);
            Assert.Equal(Hoje, Config.Carregar().CopiaDia);
            Assert.Equal("ofi", File.ReadAllText(Path.Combine(Seguranca.PastaCopias, Hoje, "pesca_oficina.txt")));
            Assert.True(File.Exists(Path.Combine(Seguranca.PastaCopias, Hoje, "pesca.ini")));
            string[] dias = Directory.GetDirectories(Seguranca.PastaCopias).Select(Path.GetFileName).OrderBy(x => x).ToArray();
            Assert.Equal(31, dias.Length);
            Assert.Equal("2020-01-03", dias[0]);
            Assert.Contains("antes-de-importar-2020-01-01-000000", dias);
        }
    }
}
