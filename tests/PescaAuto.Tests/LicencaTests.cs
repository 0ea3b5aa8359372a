/*
 * The licence rules in licenca.cs, through the code's own paths and without any valid key: a bad
 * key refused with its reason (malformed, bad signature) while a working state stays; only this
 * computer's fingerprint matches; Tique ends an expired licence, a clock set back, three days
 * without confirming and a used-up trial, whose minutes survive the state file; Arrancar reads
 * pesca_licenca.dat, the registry (Mono keeps it in ~/.mono/registry) and licenca.key; and a
 * licence that ends with the app open asks for a key and closing that window closes the app.
 * States are set through the public fields and, for private ones, reflection; the registry key
 * and the files are removed before and after each test.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using PescaAuto;
using Xunit;

namespace PescaAuto.Testes
{
    [Collection("Pasta")]
    public class LicencaTests : IDisposable
    {
        const string NAO_VALIDA = "esta chave nao e valida - confirma que a copiaste toda";
        const string ATRASADO = "o relogio do sistema esta atrasado - acerta a data e a hora";

        static string Dat { get { return Pasta.Ficheiro("pesca_licenca.dat"); } }

        public LicencaTests() { Limpar(); }
        public void Dispose() { Limpar(); }

        static void Limpar()
        {
            Janela.Limpar();
            try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\PescaAuto", false); } catch { }
        }

        static void Por(Licenca l, string campo, object v)
        {
            typeof(Licenca).GetField(campo, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(l, v);
        }

        static DateTime Data(Licenca l, string campo) { return Janela.Campo<DateTime>(l, campo); }

        static Licenca Licenciada(DateTime expira)
        {
            var l = new Licenca();
            l.Estado = Estado.Licenciado; l.Plano = "pro"; l.Motivo = string.Empty; l.Expira = expira;
            return l;
        }

        [Fact]
        public void ChaveMaRecusadaComARazaoEAQueHaviaFica()
        {
            var l = new Licenca();
            string m;
            Assert.False(l.Activar(" \r\n ", out m));
            Assert.Equal("cola aqui a chave que recebeste", m);

            // sem ponto, ponto à cabeça, base64 impossível, assinatura que não bate
            string dados = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(
                "{\"fp\":\"" + Licenca.Impressao() + "\",\"expira\":\"2099-01-01T00:00:00Z\",\"tipo\":\"vitalicia\"}")).TrimEnd('=');
            byte[] b = new byte[256];
            new Random(7).NextBytes(b);
            string sig = Convert.ToBase64String(b).TrimEnd('=');
            foreach (string k in new[] { dados, "." + sig, "abcde." + sig, dados + "." + sig })
            {
                Assert.False(l.Activar(k, out m));
                Assert.Equal(NAO_VALIDA, m);
                Assert.Equal(NAO_VALIDA, l.Motivo);
                Assert.False(l.Activa);
            }
            Assert.False(File.Exists(Dat));

            // com uma licença a correr, a chave má não a estraga
            l = Licenciada(DateTime.UtcNow.AddDays(30));
            Assert.False(l.Activar(dados + "." + sig, out m));
            Assert.Equal(NAO_VALIDA, m);
            Assert.Equal(Estado.Licenciado, l.Estado);
            Assert.True(l.Pro);
            Assert.Equal(string.Empty, l.Motivo);
        }

        [Fact]
        public void SoOCodigoDesteComputadorServe()
        {
            Assert.False(Licenca.EDesteComputador(null));
            Assert.False(Licenca.EDesteComputador(string.Empty));
            Assert.False(Licenca.EDesteComputador("0123456789abcdef01234567"));
            Assert.True(Licenca.EDesteComputador(Licenca.Impressao()));
            Assert.True(Licenca.EDesteComputador(Licenca.ImpressaoAntiga()));
            // o que a janela mostra é o mesmo código, em grupos de 4
            Assert.Matches("^([0-9A-F]{4}-){5}[0-9A-F]{4}$", Licenca.ImpressaoBonita());
            Assert.Equal(Licenca.Impressao(), Licenca.ImpressaoBonita().Replace("-", string.Empty).ToLowerInvariant());
        }

        [Fact]
        public void TiqueAcabaALicencaORelogioAtrasadoEOsTresDiasSemConfirmar()
        {
            DateTime agora = DateTime.UtcNow;
            // a data de fim passou; vitalícia não acaba
            Licenca l = Licenciada(agora.AddMinutes(-1));
            l.Tique();
            Assert.False(l.Activa);
            Assert.Equal("a licenca acabou em " + l.Expira.ToLocalTime().ToString("dd/MM/yyyy"), l.Motivo);
            l = Licenciada(agora.AddMinutes(-1));
            l.Vitalicia = true;
            l.Tique();
            Assert.True(l.Activa);

            // o relógio voltou atrás mais de 6 horas; menos ainda passa
            l = Licenciada(agora.AddDays(30));
            Por(l, "visto", agora.AddHours(7));
            l.Tique();
            Assert.False(l.Activa);
            Assert.Equal(ATRASADO, l.Motivo);
            l = Licenciada(agora.AddDays(30));
            Por(l, "visto", agora.AddHours(5));
            l.Tique();
            Assert.True(l.Activa);

            // chave com lista: mais de 3 dias sem confirmar bloqueia
            foreach (int dias in new[] { 2, 4 })
            {
                l = Licenciada(agora.AddDays(30));
                Por(l, "bilhete", "a.b");
                Por(l, "urlChave", "http://127.0.0.1:9/lista");
                Por(l, "ultimaTentativa", agora);
                Por(l, "confirmado", agora.AddDays(-dias));
                l.Tique();
                Assert.Equal(dias < 3, l.Activa);
                Assert.Equal(dias > 3, l.SemNet);
                if (dias > 3) Assert.Equal(Licenca.MOTIVO_SEMNET, l.Motivo);
            }
        }

        [Fact]
        public void ExperienciaAcabaNosMinutosEElesFicamMesmoSemOFicheiro()
        {
            var l = new Licenca();
            l.Estado = Estado.Experiencia; l.Expira = DateTime.UtcNow.AddDays(5);
            l.MinutosTotais = 60; l.MinutosUsados = 58;
            Por(l, "marcaUso", DateTime.UtcNow.AddMinutes(-3.5));
            l.Tique();
            Assert.Equal(61, l.MinutosUsados);
            Assert.False(l.Activa);
            Assert.Equal("a experiencia de 60 minutos acabou", l.Motivo);
            Assert.Contains("usados=61", File.ReadAllText(Dat));

            // baixar uma das cópias (ficheiro ou registo) não devolve minutos
            File.WriteAllText(Dat, "usados=5\n");
            Assert.Equal(61, (int)Janela.Chamar(new Licenca(), "LerUsados"));
            File.WriteAllText(Dat, "usados=61\n");
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\PescaAuto", true))
                k.DeleteValue("u_" + Licenca.ImpressaoAntiga());
            Assert.Equal(61, (int)Janela.Chamar(new Licenca(), "LerUsados"));
        }

        [Fact]
        public void ArrancarLeOFicheiroORegistoEALicencaKey()
        {
            DateTime agora = DateTime.UtcNow;
            // um estado gravado: visto no futuro, confirmado há um dia
            Licenca a = Licenciada(agora.AddDays(30));
            Por(a, "bilhete", "a.b");
            Por(a, "urlChave", "http://127.0.0.1:9/lista");
            Por(a, "visto", agora.AddDays(2));
            Por(a, "confirmado", agora.AddDays(-1));
            Assert.True((bool)Janela.Chamar(a, "Gravar"));

            // o ficheiro perde o visto, diz confirmado agora e traz uma lista que não se lê
            string selo = (string)Janela.Chamar(typeof(Licenca), "Selo", agora);
            File.WriteAllText(Dat, "bilhete=a.b\nconfirmado=" + selo + "\nlista=lixo\n");
            File.WriteAllText(Pasta.Ficheiro("licenca.key"), "  \n");
            var b = new Licenca();
            b.Arrancar();
            // visto vem do registo; o confirmado mais antigo ganha
            Assert.Equal(Data(a, "visto").ToString("s"), Data(b, "visto").ToString("s"));
            Assert.Equal(agora.AddDays(-1).ToString("s"), Data(b, "confirmado").ToString("s"));
            Assert.Equal(string.Empty, Janela.Campo<string>(b, "listaToken"));
            // a licenca.key foi lida e recusada, e fica onde estava
            Assert.False(b.Activa);
            Assert.Equal("cola aqui a chave que recebeste", b.Motivo);
            Assert.True(File.Exists(Pasta.Ficheiro("licenca.key")));

            // um selo com a data mudada não vale
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\PescaAuto", true))
                k.DeleteValue("c_" + Licenca.ImpressaoAntiga());
            File.WriteAllText(Dat, "confirmado=2099" + selo.Substring(4) + "\n");
            b = new Licenca();
            b.Arrancar();
            Assert.Equal(DateTime.MinValue, Data(b, "confirmado"));
        }

        [Fact]
        public void LicencaQueAcabaComAAppAbertaPedeChaveEFecharFechaAApp()
        {
            string estado = null;
            var t = new Timer();
            t.Interval = 50;
            t.Tick += (s, e) =>
            {
                foreach (Form f in Application.OpenForms)
                {
                    if (!(f is Activar) || !f.Visible) continue;
                    estado = Janela.Campo<Label>(f, "lEstado").Text;
                    foreach (Control c in f.Controls)
                        if (c is BotaoEscuro && c.Text == "Sair") ((BotaoEscuro)c).PerformClick();
                    return;
                }
            };
            MainForm m = new MainForm(Licenciada(DateTime.UtcNow.AddMinutes(-1)));
            t.Start();
            try
            {
                m.Show();
                Assert.True(Janela.Esperar(() => m.IsDisposed, 10000), "a janela continuou aberta");
                Assert.StartsWith("a licenca acabou em ", estado);
            }
            finally
            {
                t.Stop(); t.Dispose();
                Janela.Fechar(m);
            }
        }
    }
}
