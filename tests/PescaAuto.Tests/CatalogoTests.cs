/*
 * Catalogo's tables, which the catch, the workshop and the prices read: what each bait gives, the
 * recycling rules, the name:price lists and where a price is written.
 */
using PescaAuto;
using Xunit;

namespace PescaAuto.Testes
{
    public class CatalogoTests
    {
        [Fact]
        public void IscasEReciclagemLemAsRegrasEIgnoramAsEstragadas()
        {
            // A fresh Config whose IscaDa and ItensCom are overwritten here, so the asserts read
            // only these strings.
            Config c = new Config();
            // "=Nada" has no bait and "Grilo" has no '=', so both are skipped; both Minhoca rules
            // match MINHOCA regardless of case and their fish are joined in order.
            c.IscaDa = "Minhoca=Truta, Bota|=Nada|Grilo|minhoca=Carpa";
            c.ItensCom = "Truta, Caranguejo";
            Assert.Equal(new[] { "Truta", "Bota", "Carpa" }, Catalogo.Da(c, "MINHOCA").ToArray());
            Assert.Empty(Catalogo.Da(c, "Grilo"));
            // Iscas keeps the two spellings as written instead of merging them.
            Assert.Equal(new[] { "Minhoca", "minhoca" }, Catalogo.Iscas(c).ToArray());
            Assert.True(Catalogo.DaItens(c, " caranguejo "));
            Assert.False(Catalogo.DaItens(c, ""));

            // Lata has no product name and Pneu gives zero, so only the two Motor rules and Bota
            // are left.
            c.Reciclar = "Motor=Tubo:5|Bota=Couro|Lata=:2|Pneu=Borracha:0|motor=Fio:9";
            var r = Catalogo.Reciclagem(c);
            Assert.Equal(3, r.Count);
            // A rule without ":n" gives one per item.
            Assert.Equal(1, Catalogo.Recicla(c, "bota").PorUm);
            Assert.Equal("Tubo", Catalogo.Recicla(c, " MOTOR").Nome);      // a primeira regra ganha
            Assert.Null(Catalogo.Recicla(c, "Pneu"));
        }

        [Fact]
        public void PrecosLemEscrevemNaTabelaCertaEMarcamOsDoJogador()
        {
            // The later TRUTA:15 replaces Truta:12, carpa without a price reads as 0, and the
            // empty entry adds nothing.
            var d = Catalogo.Precos("Truta:12|carpa||TRUTA:15");
            Assert.Equal(15, d["truta"]);
            Assert.Equal(0, d["Carpa"]);
            Assert.Equal(2, d.Count);
            // The stored spelling and the trailing ":x" are kept, and the empty entry is dropped.
            Assert.Equal("Truta:12|Carpa:5:x", Catalogo.PorPreco("Truta:12||Carpa:3:x", "carpa", 5));
            Assert.Equal("Truta:12|Raia:7", Catalogo.PorPreco("Truta:12", "Raia", 7));

            Config c = new Config();
            c.Itens = "Motor:100"; c.Especies = "Motor:5|Truta:30"; c.PrecosMeus = "";
            Assert.Equal(100, Catalogo.PrecoDe(c, "motor"));                 // os itens primeiro
            // Motor is updated in Itens only; its Especies entry stays at 5.
            Catalogo.PorPreco(c, "Motor", 150, false);
            Catalogo.PorPreco(c, "Polvo", 80, true);
            Assert.Equal("Motor:150", c.Itens);
            Assert.Equal("Motor:5|Truta:30|Polvo:80", c.Especies);
            Assert.True(Catalogo.EhMeu(c, "POLVO"));
            Assert.False(Catalogo.EhMeu(c, "Motor"));
            Catalogo.MarcarMeu(c, "Polvo");
            Assert.Equal("Polvo", c.PrecosMeus);
        }
    }
}
