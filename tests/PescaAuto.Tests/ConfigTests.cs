/*
 * Tests for Config: a missing, unreadable or odd pesca.ini gives defaults (unknown names are
 * ignored, values may hold '='), every name the presets and the undo snapshots use goes through
 * Valor and PorValor and back, and numbers are read in the invariant culture whatever the
 * machine's culture. pesca.ini is written beside the test assembly and removed afterwards.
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
        public void FicheiroEstranhoOuIlegivelDaOsDeOrigem()
        {
            Apagar();
            try
            {
                // sem ficheiro: os de origem
                Assert.Equal(new Config().CapX, Config.Carregar().CapX);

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
                new Config().Guardar();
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
        public void NumerosComPontoEmQualquerCultura()
        {
            CultureInfo antes = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("pt-PT");
            try
            {
                Config c = new Config();
                Assert.True(c.PorValor("VelMin", "0.25"));
                Assert.Equal("0.25", c.Valor("VelMin"));
            }
            finally { Thread.CurrentThread.CurrentCulture = antes; }
        }
    }
}
