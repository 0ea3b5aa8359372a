/*
 * Tests for Config and Pasta: the settings survive Guardar and Carregar through pesca.ini (a
 * missing, unreadable or odd file gives defaults, unknown names are ignored, values may hold '='),
 * every name the presets and the undo snapshots use goes through Valor and PorValor and back, and
 * the number helpers read and write in the invariant culture whatever the machine's culture.
 * pesca.ini is written beside the test assembly and removed afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using PescaAuto;
using Xunit;

namespace PescaAuto.Testes
{
    [Collection("Pasta")]
    public class ConfigTests
    {
        static string Ini { get { return Pasta.Ficheiro("pesca.ini"); } }

        static void Apagar()
        {
            if (Directory.Exists(Ini)) { Directory.Delete(Ini, true); }
            if (File.Exists(Ini)) { File.Delete(Ini); }
        }

        [Fact]
        public void GuardarECarregarMantemOsValores()
        {
            Apagar();
            try
            {
                // sem ficheiro: os de origem
                Assert.Equal(new Config().CapX, Config.Carregar().CapX);

                Config c = new Config();
                c.CapX = 1234; c.VelMin = 0.37; c.GerirFome = !c.GerirFome; c.IscaDa = "Minhoca=Truta|Isco=A,B";
                c.ArmadilhasDesde = "2024-05-01T10:00:00Z";
                c.Guardar();
                Assert.Contains("CapX=1234", File.ReadAllText(Ini));
                Config d = Config.Carregar();
                Assert.Equal(1234, d.CapX);
                Assert.Equal(0.37, d.VelMin);
                Assert.Equal(c.GerirFome, d.GerirFome);
                Assert.Equal("Minhoca=Truta|Isco=A,B", d.IscaDa);
                Assert.Equal("2024-05-01T10:00:00Z", d.ArmadilhasDesde);

                // BOM, comentários, secções, nomes desconhecidos, números que não se lêem e CRLF
                File.WriteAllText(Ini, "; x\r\n[geral]\r\nNada=5\r\nValorPeixe=9\r\nCapY=abc\r\nCapW = 77 \r\nIscaDa=A=B,C\r\n=3\r\nsem igual\r\n", new UTF8Encoding(true));
                Config e = Config.Carregar();
                Assert.Equal(new Config().CapY, e.CapY);
                Assert.Equal(77, e.CapW);
                Assert.Equal("A=B,C", e.IscaDa);
                Assert.Equal(new Config().Especies, e.Especies);

                // ficheiro que não se consegue ler nem escrever: nada rebenta, ficam os de origem
                Apagar();
                Directory.CreateDirectory(Ini);
                Assert.Equal(new Config().CapX, Config.Carregar().CapX);
                c.Guardar();
            }
            finally { Apagar(); }
        }

        [Fact]
        public void ValorEPorValorConhecemTodosOsNomes()
        {
            List<string> nomes = new List<string>(Predef.Campos);
            nomes.AddRange(Predef.Calibracao);
            nomes.AddRange(Seguranca.CAMPOS);
            nomes.Remove("ValorPeixe");
            Config a = new Config(), b = new Config();
            foreach (string n in nomes)
            {
                string v = a.Valor(n);
                Assert.True(v != null, n);
                // um valor diferente do de origem, do mesmo tipo
                int i; string novo;
                if (v == "0" || v == "1") { novo = v == "0" ? "1" : "0"; }
                else if (int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out i)) { novo = (i + 7).ToString(CultureInfo.InvariantCulture); }
                else if (v.Contains(".")) { novo = v + "5"; }
                else { novo = v + "|x:1"; }
                Assert.True(b.PorValor(n, novo), n);
                Assert.Equal(novo, b.Valor(n));
            }
            // desconhecidos, maiúsculas erradas, null e números que não se lêem não mudam nada
            Assert.Null(a.Valor("ValorPeixe"));
            Assert.False(a.PorValor("ValorPeixe", "3"));
            Assert.Null(a.Valor("capx"));
            Assert.False(a.PorValor("capx", "3"));
            Assert.False(a.PorValor("CapX", null));
            Assert.False(a.PorValor("CapX", "abc"));
            Assert.False(a.PorValor("Sons", "2"));
            Assert.Equal(new Config().Valor("CapX"), a.Valor("CapX"));
            Assert.Equal(new Config().Valor("Sons"), a.Valor("Sons"));
        }

        [Fact]
        public void NumerosInvariantesEZeroParaLixo()
        {
            CultureInfo antes = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("pt-PT");
            try
            {
                Assert.Equal(12, Pasta.I(" 12 "));
                Assert.Equal(-3, Pasta.I("-3"));
                Assert.Equal(0, Pasta.I("x"));
                Assert.Equal(0, Pasta.I(null));
                Assert.Equal(62.5, Pasta.D(" 62.5 "));
                Assert.Equal(123456789012.0, Pasta.D("123456789012"));
                Assert.Equal(0, Pasta.D("abc"));
                Assert.Equal(0, Pasta.D(null));
                Assert.Equal("100", Pasta.N(100, 1));
                Assert.Equal("62.5", Pasta.N(62.5, 1));
                Assert.Equal("62.6", Pasta.N(62.56, 1));
                Assert.Equal("3", Pasta.N(2.6, 0));
                Assert.Equal(0.67, Pasta.D(Pasta.N(2.0 / 3, 2)));
                Config c = new Config();
                Assert.True(c.PorValor("VelMin", "0.25"));
                Assert.Equal("0.25", c.Valor("VelMin"));
            }
            finally { Thread.CurrentThread.CurrentCulture = antes; }
        }

        [Fact]
        public void EscreverSubstituiOFicheiroEFalhaAlto()
        {
            string f = Pasta.Ficheiro("pesca_teste_cfg.txt");
            try
            {
                Pasta.Escrever(f, "uma linha bem comprida", Encoding.UTF8);
                Pasta.Escrever(f, "curta", new UTF8Encoding(false));
                Assert.Equal("curta", File.ReadAllText(f));
                Pasta.Escrever(f, new byte[] { 65, 66 });
                Assert.Equal("AB", File.ReadAllText(f));
                Assert.ThrowsAny<Exception>(() => Pasta.Escrever(Path.Combine(f, "nao", "existe.txt"), "x", Encoding.UTF8));
            }
            finally { if (File.Exists(f)) { File.Delete(f); } }
        }
    }
}
