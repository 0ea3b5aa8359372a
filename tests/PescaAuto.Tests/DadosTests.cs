/*
 * Tests for Stats and Historico: the session clock counts only the running stretches and shrugs
 * off repeated Arrancou and Parou calls; the session history survives Juntar, Reescrever and
 * Carregar in start-time order, skips rows it cannot read and finds the oldest session still to
 * register. pesca_sessoes.csv is written beside the test assembly and removed afterwards.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using PescaAuto;
using Xunit;

namespace PescaAuto.Testes
{
    [Collection("Pasta")]
    public class DadosTests
    {
        static string Csv { get { return Pasta.Ficheiro("pesca_sessoes.csv"); } }

        static Historico.Linha Nova(string id, DateTime inicio, bool registado)
        {
            Historico.Linha l = new Historico.Linha();
            l.Id = id; l.Inicio = inicio; l.Isca = "Minhoca"; l.Lances = 40; l.Minutos = 15;
            l.Verdes = 9; l.Disparos = 11; l.Motivo = "parado a mao";
            l.CustoIscas = 400; l.CustoCana = 150; l.Registado = registado;
            return l;
        }

        [Fact]
        public void StatsContaSoOTempoACorrer()
        {
            Stats s = new Stats();
            Assert.False(s.ACorrer);
            Assert.Equal(TimeSpan.Zero, s.Decorrido);
            // retomar chama Arrancou duas vezes: a segunda nao recomeca o troco
            s.Arrancou(); Thread.Sleep(60);
            s.Arrancou(); Thread.Sleep(60);
            Assert.True(s.ACorrer);
            s.Parou();
            TimeSpan d1 = s.Decorrido;
            Assert.False(s.ACorrer);
            Assert.True(d1.TotalMilliseconds >= 115, d1.TotalMilliseconds.ToString());
            // a pausa nao conta e um segundo Parou nao mexe
            Thread.Sleep(300);
            s.Parou();
            Assert.Equal(d1, s.Decorrido);
            s.Arrancou(); Thread.Sleep(30); s.Parou();
            TimeSpan d2 = s.Decorrido;
            Assert.True(d2 > d1 && (d2 - d1).TotalMilliseconds < 250, (d2 - d1).TotalMilliseconds.ToString());

            s.Iscas = 7; s.LancesMao = 1;
            Assert.Equal(8, s.Lances);
        }

        [Fact]
        public void HistoricoGuardaECarrega()
        {
            if (File.Exists(Csv)) File.Delete(Csv);
            try
            {
                Assert.Empty(Historico.Carregar().Linhas);

                Historico h = Historico.Carregar();
                DateTime t1 = new DateTime(2024, 3, 10, 21, 5, 7), t0 = t1.AddHours(-3);
                Historico.Linha a = Nova("20240310210507", t1, false);
                a.Isca = "Isca;com\nquebra";
                h.Juntar(a);
                // pesca registada a mao noutro dia: fica antes, por ordem de hora
                Historico.Linha m = Nova("20240310180507m", t0, true);
                m.Bruto = 900; m.EmIscas = 50; m.Apanhados = 12;
                h.Juntar(m);
                Assert.Same(m, h.Linhas[0]);

                string txt = File.ReadAllText(Csv);
                Assert.StartsWith("quando;", txt);
                Assert.NotEqual(0xEF, File.ReadAllBytes(Csv)[0]);
                // linhas que nao se leem ficam de fora
                File.AppendAllText(Csv, "\nlixo\n10/03/2024 21:00;x;y;1;2;3;4;z;5;6;7;8;9;1\n2024-03-11 10:00:00;curta;Truta\n");

                Historico c = Historico.Carregar();
                Assert.Equal(2, c.Linhas.Count);
                Historico.Linha cm = c.Linhas[0], ca = c.Linhas[1];
                Assert.Equal("20240310180507m", cm.Id);
                Assert.Equal(t0, cm.Inicio);
                Assert.True(cm.Registado);
                Assert.Equal(new long[] { 400, 150, 900, 50 }, new long[] { cm.CustoIscas, cm.CustoCana, cm.Bruto, cm.EmIscas });
                Assert.Equal(new int[] { 40, 15, 9, 11, 12 }, new int[] { cm.Lances, cm.Minutos, cm.Verdes, cm.Disparos, cm.Apanhados });
                Assert.Equal("parado a mao", cm.Motivo);
                Assert.Equal("Isca,com quebra", ca.Isca);
                Assert.False(ca.Registado);

                // Achar pelo id, PorRegistar a mais antiga por registar
                Assert.Same(ca, c.Achar("20240310210507"));
                Assert.Null(c.Achar("20240310210508"));
                Historico.Linha b = Nova("20240309100000", t0.AddDays(-1), false);
                c.Juntar(b);
                Assert.Same(b, c.PorRegistar());
                b.Registado = true;
                Assert.Same(ca, c.PorRegistar());

                // Reescrever: o ficheiro fica como a lista, por ordem de hora
                ca.Registado = true; ca.Bruto = 2000;
                ca.Inicio = t0.AddDays(-2);
                c.Reescrever();
                Historico r = Historico.Carregar();
                Assert.Equal(3, r.Linhas.Count);
                Assert.Equal("20240310210507", r.Linhas[0].Id);
                Assert.Equal(2000, r.Linhas[0].Bruto);
                Assert.Null(r.PorRegistar());
                Assert.Equal(4, File.ReadAllLines(Csv).Length);
            }
            finally
            {
                if (File.Exists(Csv)) File.Delete(Csv);
            }
        }
    }
}
