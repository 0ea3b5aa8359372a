/*
 * Builds and refreshes the workshop tab of the main form. It shows the materials owned with
 * today's prices, the rods and traps owned, a calculator of what still has to be bought, and a
 * report on what the traps earned. PagOficina creates every control once; many start at a y of 0
 * and get their real bounds later through Base. MostrarOficina fills the controls from ofi, stock
 * and cfg and lays out the left column by the number of material rows. Calcular then lays out the
 * calculator and trap groups by the number of result lines and calls Comparar for each recipe. The
 * aMostrarOficina flag makes Calcular return at once while MostrarOficina runs, and MostrarOficina
 * calls it a single time when it finishes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
namespace PescaAuto {
  public partial class MainForm : Form {
    /// <summary>
    /// Only creates and places controls and wires their events. Controls created with y 0 get their
    /// bounds later from MostrarOficina or Calcular.
    /// </summary>
    TabPage PagOficina() {
      var t = new TabPage("Oficina"); t.BackColor = Tema.Painel; t.AutoScroll = true;
      // The 470 height is only the starting size: MostrarOficina resizes oTenho to fit the visible
      // rows.
      oTenho = Uf.Grupo("O que tenho", 0, 12, CW, 470);
      oCanas = Uf.Rot("", 16, 34, 424, Tema.Texto, 10, FontStyle.Bold);
      oArm = Uf.Rot("", 16, 60, 424, Tema.Texto, 10, FontStyle.Bold);
      oTenho.Controls.Add(oCanas);
      oTenho.Controls.Add(oArm);
      Clicavel(oArm, "Clica para corrigir quantas armadilhas tens", () => CorrigirArmadilhas());
      Clicavel(oCanas, "Clica para ver e corrigir as canas", () => EditarCanas());
      oTenho.Controls.Add(Uf.RotFraco("Material", 16, 96, 170));
      oTenho.Controls.Add(Uf.RotFraco("Tenho", 190, 96, 60));
      oTenho.Controls.Add(Uf.RotFraco("Preço hoje", 262, 96, 90));
      var cabVale = Uf.RotFraco("Vale", 356, 96, 84); cabVale.TextAlign = System.Drawing.ContentAlignment.MiddleRight; oTenho.Controls.Add(cabVale);
      // There are always 16 material rows, and MostrarOficina hides those past
      // ofi.Materiais.Count. Row i sits at 120 + i*28, so row 0 is at 120 and row 15 at 540. k is
      // a per-iteration copy so that each lambda keeps its own row index rather than the loop
      // variable.
      for (int i = 0; i < NMAT; i++) {
        int y = 120 + i * 28; int k = i;
        oMatNome[i] = Uf.Rot("", 16, y + 1, 170, Tema.Texto);
        oMatQtd[i] = Uf.Rot("", 190, y + 1, 60, Tema.Fraco); oMatQtd[i].TextAlign = System.Drawing.ContentAlignment.MiddleRight;
        Clicavel(oMatQtd[i], "Clica para corrigir quantos tens", () => CorrigirMaterial(k));
        oMatPreco[i] = Uf.Num(262, y, 86, 0, 100000000, 0, 0, "Quanto custa hoje no marketplace. Muda sempre que o preço mudar.");
        // Besides user edits, this handler also fires when MostrarOficina writes the stored price
        // into the box.
        oMatPreco[i].ValueChanged += (a, b) => PrecoMaterial(k);
        oMatValor[i] = Uf.Rot("", 356, y + 1, 84, Tema.Fraco, 9.5f); oMatValor[i].TextAlign = System.Drawing.ContentAlignment.MiddleRight;
        oTenho.Controls.Add(oMatNome[i]); oTenho.Controls.Add(oMatQtd[i]); oTenho.Controls.Add(oMatPreco[i]); oTenho.Controls.Add(oMatValor[i]);
      }
      // trutas para as armadilhas: o texto e a posição preenchem-se no MostrarOficina
      oTrutas = Uf.Rot("", 16, 0, 424, Tema.Apagado, 8.5f, FontStyle.Italic);
      oTenho.Controls.Add(oTrutas);
      oDicaPreco = Uf.Rot("«Preço hoje»: quanto custa agora no jogo. O «Tenho» não bate certo? Clica no número para o corrigir.", 16, 0, 424, Tema.Apagado, 8.5f, FontStyle.Regular);
      oDicaPreco.Height = 34; oTenho.Controls.Add(oDicaPreco);

      // These buttons are created at y 0, and MostrarOficina places them below the material rows
      // and the hints. oBAgua and oBRecolhi are only added to oRender further down, with fixed
      // bounds.
      oBCompMat = Uf.Bot("Comprei materiais", 16, 0, 208, CGAP, Tema.Azul);
      oBCompMat.Click += (a, b) => ComprarMateriais();
      oBLoja = Uf.Bot("Comprei na loja", 232, 0, 208, CGAP, Tema.Azul); Uf.Dicas.SetToolTip(oBLoja, "Canas ou armadilhas compradas já feitas");
      oBLoja.Click += (a, b) => ComprarNaLoja();
      oBFiz = Uf.Bot("Fiz canas ou armadilhas", 16, 0, 208, CGAP, Tema.Verde); oBFiz.Cheio = true;
      oBFiz.Click += (a, b) => Fiz();
      oBRecolhi = Uf.Bot("Fui às armadilhas", 232, 0, 208, CGAP, Tema.Verde);
      oBRecolhi.Click += (a, b) => Recolhi();
      oTenho.Controls.Add(oBCompMat); oTenho.Controls.Add(oBLoja); oTenho.Controls.Add(oBFiz);
      oBVendMat = Uf.Bot("Vendi materiais", 16, 0, 208, CGAP, Tema.Verde);
      Uf.Dicas.SetToolTip(oBVendMat, "Molas, parafusos, tubos ou outro material que vendeste: o dinheiro entra no que recebeste");
      oBVendMat.Click += (a, b) => VendiMateriais();
      oBRecicla = Uf.Bot("Levei à reciclagem", 232, 0, 208, CGAP, Tema.Azul);
      Uf.Dicas.SetToolTip(oBRecicla, "Colchão dá 5 molas, motor 5 tubos, satélite 5 parafusos. As peças entram aqui.");
      oBRecicla.Click += (a, b) => Reciclar();
      oTenho.Controls.Add(oBVendMat); oTenho.Controls.Add(oBRecicla);
      oBAgua = Uf.Bot("Pus as armadilhas na água", 16, 0, 208, CGAP, Tema.Amarelo);
      Uf.Dicas.SetToolTip(oBAgua, "Começa a contar o tempo até haver caranguejo. Avisa com um som quando estiverem prontas.");
      oBAgua.Click += (a, b) => PusNaAgua();
      oTempoAgua = Uf.Rot("", 232, 0, 208, Tema.Fraco, 9f, FontStyle.Bold); oTempoAgua.Height = CGAP;

      // --- receitas e loja: só na versão dev
      oReceitas = Uf.Grupo("Receitas e loja (so na versao dev)", 0, 494, CW, 362);
      oReceitas.Controls.Add(Uf.Rot("Cana", 16, 36, 90));
      dRecCana = Uf.Txt(110, CGAP, 330, cfg.ReceitaCana, "material:quantidade|material:quantidade|...");
      oReceitas.Controls.Add(Uf.Rot("Armadilha", 16, 68, 90));
      dRecArm = Uf.Txt(110, 64, 330, cfg.ReceitaArmadilha, "material:quantidade|...  (Truta vem das iscas)");
      oReceitas.Controls.Add(Uf.Rot("Armadilha na loja", 16, 104, 180));
      dPrecoArm = Uf.Num(300, 100, 140, 0, 100000000, cfg.PrecoArmadilha);
      oReceitas.Controls.Add(Uf.Rot("Caranguejos por armadilha", 16, 136, 220));
      dPorArm = Uf.Num(300, 132, 140, 1, 1000, cfg.CaranguejosPorArmadilha);
      oReceitas.Controls.Add(Uf.Rot("Licença de pesca", 16, 168, 180));
      dLicenca = Uf.Num(300, 164, 140, 0, 100000000, cfg.PrecoLicenca);
      oReceitas.Controls.Add(Uf.Rot("Segunda via", 16, 200, 180));
      dSegunda = Uf.Num(300, 196, 140, 0, 100000000, cfg.PrecoSegundaVia);
      oReceitas.Controls.Add(Uf.Rot("Cada isca dá", 16, 236, 90));
      dIscaDa = Uf.Txt(110, 232, 330, cfg.IscaDa, "isca=nome,nome|isca=... - o que aparece no \"o que apanhaste?\"");
      oReceitas.Controls.Add(Uf.Rot("Itens", 16, 268, 90));
      dItens = Uf.Txt(110, 264, 330, cfg.Itens, "nome:preço|nome:preço - saem com a isca " + cfg.ItensCom);
      oReceitas.Controls.Add(Uf.Rot("Reciclagem", 16, 300, 90));
      dReciclar = Uf.Txt(110, 296, 330, cfg.Reciclar, "item=peça:quantas|...  (as peças entram nos materiais)");
      oReceitas.Controls.Add(Uf.Rot("Mudam o que o jogador vê no fim da sessão. Vão nas predefinições.", 16, 328, 424, Tema.Apagado, 8.5f, FontStyle.Italic));
      // The recipe fields are read back through LerReceitas when focus leaves them, not on every
      // keystroke or value step.
      foreach (var d in new Control[] { dRecCana, dRecArm, dPrecoArm, dPorArm, dLicenca, dSegunda, dIscaDa, dItens, dReciclar }) {
        oReceitas.Controls.Add(d); d.Leave += (a, b) => LerReceitas();
      }
      // as receitas só se mostram na versão dev
      SoDev(oReceitas);

      // --- calculadora do que falta comprar e de se compensa fazer ou comprar na loja
      oCalc = Uf.Grupo("Calculadora", 0, 12, CW, 470);
      oCalc.Controls.Add(Uf.Rot("Quero fazer", 16, 38, 100, Tema.Texto, 10));
      cNCanas = Uf.Num(118, 34, 64, 0, 999, 1);
      oCalc.Controls.Add(Uf.Rot("canas e", 190, 38, 64, Tema.Texto, 10));
      cNArm = Uf.Num(258, 34, 64, 0, 999, 0);
      oCalc.Controls.Add(Uf.Rot("armadilhas", 330, 38, 110, Tema.Texto, 10));
      cNCanas.ValueChanged += (a, b) => Calcular();
      cNArm.ValueChanged += (a, b) => Calcular();
      oCalc.Controls.Add(cNCanas); oCalc.Controls.Add(cNArm);
      cDica = Uf.Rot("Diz quantas queres fazer: vês o que te falta comprar e se fica mais barato fazer ou comprar feitas.", 16, 66, 424, Tema.Apagado, 8.5f);
      cDica.Height = 34; oCalc.Controls.Add(cDica);
      string[] cH = { "Material", "Preciso", "Tenho", "Falta", "Custa" };
      // cX and cW give the left edge and width of each of the five columns, and the rows below
      // reuse them so headers and values line up.
      int[] cX = { 16, 176, 238, 300, 350 }, cW = { 156, 58, 58, 46, 90 };
      for (int i = 0; i < cH.Length; i++) {
        var h = Uf.RotFraco(cH[i], cX[i], 104, cW[i]); if (i > 0) h.TextAlign = System.Drawing.ContentAlignment.MiddleRight; oCalc.Controls.Add(h);
      }
      // There are 17 fixed rows at 128 + i*24. Calcular hides the unused ones, but its totals
      // still include any lines past the 17th.
      for (int i = 0; i < 17; i++) {
        int y = 128 + i * 24;
        cNome[i] = Uf.Rot("", cX[0], y, cW[0], Tema.Texto); cPreciso[i] = Uf.Rot("", cX[1], y, cW[1], Tema.Fraco);
        cTenho[i] = Uf.Rot("", cX[2], y, cW[2], Tema.Fraco); cFalta[i] = Uf.Rot("", cX[3], y, cW[3], Tema.Amarelo, 9.5f, FontStyle.Bold);
        cCusto[i] = Uf.Rot("", cX[4], y, cW[4], Tema.Texto);
        foreach (var c in new[] { cPreciso[i], cTenho[i], cFalta[i], cCusto[i] }) c.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
        foreach (var c in new[] { cNome[i], cPreciso[i], cTenho[i], cFalta[i], cCusto[i] }) oCalc.Controls.Add(c);
      }
      // cTotal, the comparison rows and the hints below are all positioned in Calcular, under the
      // last visible line.
      cTotal = Uf.Rot("", 16, 0, 424, Tema.Amarelo, 10.5f, FontStyle.Bold);
      string[] vH = { "Fazer", "Comprar", "" };
      int[] vX = { 130, 224, 318 };
      // The third header is empty and sits over the "poupas" column, which is wider (122) than the
      // other two.
      for (int i = 0; i < 3; i++) { vCab[i] = Uf.RotFraco(vH[i], vX[i], 0, i == 2 ? 122 : 90); vCab[i].TextAlign = System.Drawing.ContentAlignment.MiddleRight; oCalc.Controls.Add(vCab[i]); }
      for (int i = 0; i < 2; i++) {
        // Row 0 is the rod and row 1 the trap. The same index is passed to Comparar and
        // MudarPrecoLoja, so the order must match.
        vNome[i] = Uf.Rot(i == 0 ? "Uma cana" : "Uma armadilha", 16, 0, 112, Tema.Texto);
        vFazer[i] = Uf.Rot("", vX[0], 0, 90, Tema.Texto); vLoja[i] = Uf.Rot("", vX[1], 0, 90, Tema.Texto); vPoupa[i] = Uf.Rot("", vX[2], 0, 122, Tema.Verde, 9f);
        foreach (var c in new[] { vFazer[i], vLoja[i], vPoupa[i] }) c.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
        foreach (var c in new[] { vNome[i], vFazer[i], vLoja[i], vPoupa[i] }) oCalc.Controls.Add(c);
        int k = i; Clicavel(vLoja[i], "Clica para mudar o preço da loja", () => MudarPrecoLoja(k));
      }
      // cAviso is 36 high so that a list of materials with no price can wrap onto two lines.
      cDa = Uf.Rot("", 16, 0, 424, Tema.Fraco); cAviso = Uf.Rot("", 16, 0, 424, Tema.Amarelo, 8.5f, FontStyle.Italic); cAviso.Height = 36;
      foreach (var c in new[] { cTotal, cDa, cAviso }) oCalc.Controls.Add(c);
      // --- relatório da casa: o que renderam as armadilhas e por quanto se vendem os caranguejos hoje
      oRender = Uf.Grupo("Armadilhas", 0, 494, CW, HREND);
      // These two buttons were created earlier with y 0, and here they get fixed places inside the
      // trap group.
      oBAgua.Bounds = new System.Drawing.Rectangle(16, 34, 208, CGAP); oTempoAgua.Bounds = new System.Drawing.Rectangle(236, 34, 204, CGAP);
      oBRecolhi.Bounds = new System.Drawing.Rectangle(16, 74, 208, CGAP);
      oArmTens = Uf.Rot("", 236, 74, 204, Tema.Fraco, 9f); oArmTens.Height = CGAP;
      oRender.Controls.Add(oBAgua); oRender.Controls.Add(oTempoAgua);
      oRender.Controls.Add(oBRecolhi); oRender.Controls.Add(oArmTens);
      oRender.Controls.Add(Uf.Rot("Um caranguejo vale hoje", 16, 122, 250, Tema.Texto));
      // Setting this value from stock in MostrarOficina also raises ValueChanged and so calls
      // PrecoCaranguejo.
      oPrecoCar = Uf.Num(300, 118, 140, 0, 100000000, 0, 0, "O preço a que se vende hoje. É com ele que as armadilhas e o que apanhas se contam.");
      oPrecoCar.ValueChanged += (a, b) => PrecoCaranguejo();
      oRender.Controls.Add(oPrecoCar);
      rDica = Uf.Rot("O preço a que vendes um caranguejo hoje. É com ele que se vê se as armadilhas deram lucro.", 16, 150, 424, Tema.Apagado, 8.5f);
      rDica.Height = 34; oRender.Controls.Add(rDica);
      rResumo = Uf.Rot("", 16, 188, 424, Tema.Fraco);
      rResumo.Height = 40;
      rLucro = Uf.Rot("", 16, 230, 424, Tema.Verde, 11, FontStyle.Bold);
      oRender.Controls.Add(rResumo); oRender.Controls.Add(rLucro);

      // The two column lists are also handed to Centrar at the end of each refresh.
      ofiEsq.Add(oTenho); ofiEsq.Add(oReceitas);
      ofiDir.Add(oCalc); ofiDir.Add(oRender);
      foreach (var c in ofiEsq) t.Controls.Add(c);
      foreach (var c in ofiDir) t.Controls.Add(c);
      return t;
    }

    /// <summary>
    /// Returns without doing anything until the tab is built and ofi exists. Any exception goes to
    /// Falhou, and the finally block always clears the flag so that Calcular is not blocked
    /// afterwards.
    /// </summary>
    void MostrarOficina() {
      if (oTenho == null || ofi == null) return;
      aMostrarOficina = true; try {
      ofi.Garantir(new[] { RecCana, RecArm }, stock);
      // Adds a material row for every recycling part that is not yet listed and is not a bait in
      // stock. The Achar check keeps repeated refreshes from adding duplicates.
      foreach (var p in Catalogo.Reciclagem(cfg)) if (ofi.Achar(p.Nome) == null && !Oficina.EhIsca(stock, p.Nome)) ofi.Materiais.Add(new Oficina.Material { Nome = p.Nome });
      var c = CanasDoEcra();
      // contigo is the number of true entries in c.Levo.
      int contigo = 0; for (int i = 0; i < c.Levo.Count; i++) if (c.Levo[i]) contigo++;
      int medio = ofi.MedioCana(cfg.PrecoCana);
      // For example, 1 rod with none in c.Levo reads "1 cana (0 contigo)", followed by the average
      // cost from MedioCana.
      oCanas.Text = c.Quantas + (c.Quantas == 1 ? " cana" : " canas") + " (" + contigo + " contigo)   ·   cada uma custou " + Mil(medio);
      oArm.Text = ofi.Armadilhas + (ofi.Armadilhas == 1 ? " armadilha" : " armadilhas") + (ofi.Armadilhas > 0 ? "   ·   cada uma custou " + Mil((long)Math.Round(ofi.MedioArmadilha)) : "");
      int visiveis = 0;
      for (int i = 0; i < NMAT; i++) {
        // visiveis ends up as the smaller of 16 and the material count, and it drives the layout
        // below.
        bool v = i < ofi.Materiais.Count; oMatNome[i].Visible = oMatQtd[i].Visible = oMatPreco[i].Visible = oMatValor[i].Visible = v; if (!v) continue;
        var m = ofi.Materiais[i];
        oMatNome[i].Text = m.Nome; oMatQtd[i].Text = m.Qtd.ToString(); oMatQtd[i].ForeColor = m.Qtd > 0 ? Tema.Texto : Tema.Apagado;
        // Math.Min keeps a stored price above the box's Maximum from making the NumericUpDown
        // Value setter throw.
        oMatPreco[i].Value = Math.Min(oMatPreco[i].Maximum, m.Mercado);
        // The value column shows "-" unless the material has both a quantity and a price.
        oMatValor[i].Text = m.Qtd > 0 && m.Mercado > 0 ? Mil(m.Valor) : "-";
        visiveis++;
      }
      // as trutas para as armadilhas estão nas iscas: contam-se aqui
      Stock.Item truta = stock.Achar(stock.Isca, "Truta");
      // Worked example with 5 visible rows: 120+140+6 gives 266 for oTrutas and 288 for the hint.
      // fimTrutas then becomes 302, the buttons go at 302+CGAP, 374 and 414, and the group height
      // is 430+CGAP.
      int fimTrutas = 120 + visiveis * 28 + 6;
      // The height is taken from baseB for this control, so only its position follows the rows.
      Base(oTrutas, new System.Drawing.Rectangle(16, fimTrutas, 424, baseB[oTrutas].Height));
      Base(oDicaPreco, new System.Drawing.Rectangle(16, fimTrutas + 22, 424, 34));
      fimTrutas += 36;
      // When there is no "Truta" in the baits, it shows 0 trout at a price of 0.
      oTrutas.Text = "Trutas para as armadilhas: " + (truta != null ? truta.Total : 0) + " (estão nas iscas, a " + Mil(truta != null ? truta.Preco : 0) + " cada)";
      Base(oBCompMat, new System.Drawing.Rectangle(16, fimTrutas + CGAP, 208, CGAP));
      Base(oBLoja, new System.Drawing.Rectangle(232, fimTrutas + CGAP, 208, CGAP));
      Base(oBFiz, new System.Drawing.Rectangle(16, fimTrutas + 72, 208, CGAP));
      Base(oBRecicla, new System.Drawing.Rectangle(232, fimTrutas + 72, 208, CGAP));
      Base(oBVendMat, new System.Drawing.Rectangle(16, fimTrutas + 112, 208, CGAP));
      // Collecting and putting traps in the water both need at least one trap.
      oBRecolhi.Enabled = ofi.Armadilhas > 0;
      oArmTens.Text = ofi.Armadilhas == 0 ? "não tens armadilhas" : (ofi.Armadilhas == 1 ? "tens 1 armadilha" : "tens " + ofi.Armadilhas + " armadilhas");
      // só faz sentido se houver material para vender
      bool algo = false; foreach (var m in ofi.Materiais) if (m.Qtd > 0) algo = true;
      oBVendMat.Enabled = algo;
      // Recycling is only offered when OpcoesReciclar returns at least one option.
      oBRecicla.Enabled = OpcoesReciclar().Count > 0;
      oBAgua.Enabled = ofi.Armadilhas > 0; MostrarAgua();
      int alturaEsq = fimTrutas + 112 + CGAP + 16;
      Base(oTenho, new System.Drawing.Rectangle(0, 12, CW, alturaEsq));
      Base(oReceitas, new System.Drawing.Rectangle(0, 12 + alturaEsq + 12, CW, 362));
      // não se apaga o que se estiver a escrever
      if (dItens != null && !dItens.Focused) dItens.Text = cfg.Itens;
      if (dReciclar != null && !dReciclar.Focused) dReciclar.Text = cfg.Reciclar;
      // relatório da casa: o preço do caranguejo e as armadilhas recolhidas
      Stock.Item car = stock.Achar(stock.Isca, "Caranguejo");
      // The same clamp as for material prices, and the price is 0 when there is no "Caranguejo"
      // bait.
      oPrecoCar.Value = Math.Min(oPrecoCar.Maximum, car != null ? car.Preco : 0);
      // The stolen part is only added when Roubos > 0, with "roubada" for 1 and "roubadas" for
      // more.
      rResumo.Text = ofi.Recolhidas == 0 ? "Ainda não recolheste nenhuma. Carrega em \"Fui às armadilhas\" quando o fizeres no jogo."
        : ofi.Recolhidas + " recolhidas  ·  " + ofi.Caranguejos + " caranguejos a valer " + Mil(ofi.ValorCaranguejos) + "  ·  custaram " + Mil(ofi.CustoRecolhidas) + (ofi.Roubos > 0 ? "  ·  " + ofi.Roubos + " roubada" + (ofi.Roubos == 1 ? "" : "s") + " (" + Mil(ofi.CustoRoubos) + ")" : "");
      long l = ofi.LucroArmadilhas;
      // The sign picks the word and Math.Abs keeps the amount positive: for example -1200 shows as
      // "Perderam" followed by 1200 through Mil.
      rLucro.Text = ofi.Recolhidas == 0 ? "" : (l >= 0 ? "Renderam +" : "Perderam ") + Mil(Math.Abs(l));
      rLucro.ForeColor = l >= 0 ? Tema.Verde : Tema.Vermelho;
      } catch (Exception ex) { Falhou("oficina", ex); }
      finally { aMostrarOficina = false; }
      // Runs after the finally block, so the flag is already clear and the calculator lays itself
      // out against the refreshed data.
      Calcular(); Centrar(tOficina, ofiEsq, ofiDir, CW, CW);
    }

    // compara o que falta comprar com o que custa comprar a cana/armadilha já feita na loja
    void Calcular() {
      // Skips work before the tab is built and while MostrarOficina is running, which calls it
      // again at the end.
      if (oCalc == null || ofi == null || aMostrarOficina) return;
      try {
        Receita rc = RecCana, ro = RecArm;
        int nC = (int)cNCanas.Value, nA = (int)cNArm.Value;
        var linhas = ofi.Calcular(rc, nC, ro, nA, stock);
        long tudo = 0;
        var semPreco = new System.Collections.Generic.List<string>();
        // Fills at most 17 rows, and rows without a line are hidden.
        for (int i = 0; i < 17; i++) {
          bool v = i < linhas.Count;
          foreach (var c in new[] { cNome[i], cPreciso[i], cTenho[i], cFalta[i], cCusto[i] }) c.Visible = v;
          if (!v) continue;
          var l = linhas[i];
          cNome[i].Text = l.Nome; cPreciso[i].Text = l.Preciso.ToString(); cTenho[i].Text = l.Tenho.ToString();
          cFalta[i].Text = l.Falta > 0 ? l.Falta.ToString() : "-"; cFalta[i].ForeColor = l.Falta > 0 ? Tema.Amarelo : Tema.Apagado;
          cCusto[i].Text = l.Falta == 0 ? "-" : (l.Preco > 0 ? Mil(l.CustoFalta) : "?");
        }
        // The total and the list of missing prices cover every line, even those past the visible
        // rows. A line that is short of stock but has no price adds its name once.
        foreach (var l in linhas) {
          if (l.Falta > 0 && l.Preco <= 0 && !semPreco.Contains(l.Nome)) semPreco.Add(l.Nome);
          tudo += l.CustoFalta;
        }
        // The line count is clamped to 1..17, so an empty result still leaves space for one row.
        // With 4 lines fimRefs is 236, the headers are at 270, the rows at 292 and 316, cDa at
        // 348, cAviso at 372, and the group height is 424.
        int fimRefs = 128 + Math.Max(1, Math.Min(linhas.Count, 17)) * 24 + 12;
        Base(cTotal, new System.Drawing.Rectangle(16, fimRefs, 424, baseB[cTotal].Height));
        int[] vX = { 130, 224, 318 };
        for (int i = 0; i < 3; i++) Base(vCab[i], new System.Drawing.Rectangle(vX[i], fimRefs + 34, i == 2 ? 122 : 90, baseB[vCab[i]].Height));
        for (int i = 0; i < 2; i++) {
          int y = fimRefs + 56 + i * 24;
          Base(vNome[i], new System.Drawing.Rectangle(16, y, 112, baseB[vNome[i]].Height)); Base(vFazer[i], new System.Drawing.Rectangle(130, y, 90, baseB[vFazer[i]].Height));
          Base(vLoja[i], new System.Drawing.Rectangle(224, y, 90, baseB[vLoja[i]].Height)); Base(vPoupa[i], new System.Drawing.Rectangle(318, y, 122, baseB[vPoupa[i]].Height));
        }
        Base(cDa, new System.Drawing.Rectangle(16, fimRefs + 112, 424, baseB[cDa].Height));
        Base(cAviso, new System.Drawing.Rectangle(16, fimRefs + 136, 424, 36));
        int altCalc = fimRefs + 136 + 52;
        Base(oCalc, new System.Drawing.Rectangle(0, 12, CW, altCalc));
        Base(oRender, new System.Drawing.Rectangle(0, 12 + altCalc + 12, CW, HREND));
        // When nothing is owed but some prices are missing, it still shows the "Para comprar" text
        // with 0 plus the note about missing prices.
        cTotal.Text = linhas.Count == 0 ? "Escolhe quantas queres fazer." : (tudo == 0 && semPreco.Count == 0 ? "Já tens tudo. Não precisas de comprar nada." : "Para comprar o que falta: " + Mil(tudo) + (semPreco.Count > 0 ? " + o que não tem preço" : ""));
        cTotal.ForeColor = (tudo == 0 && semPreco.Count == 0) ? Tema.Verde : Tema.Amarelo;
        // cfg.PrecoCana and cfg.PrecoArmadilha are the ready-made prices, and the tax is added to
        // the crafting side.
        Comparar(0, rc, cfg.PrecoCana, cfg.TaxaCana);
        Comparar(1, ro, cfg.PrecoArmadilha, cfg.TaxaArmadilha);
        int dc = ofi.DaPara(rc, stock), da = ofi.DaPara(ro, stock);
        cDa.Text = "Com o que já tens dá para " + dc + (dc == 1 ? " cana" : " canas") + " ou " + da + (da == 1 ? " armadilha." : " armadilhas.");
        // avisa se falta o preço de algum material do que se compra: sem ele estes números não contam
        var semP = new System.Collections.Generic.List<string>();
        // Unlike semPreco, this looks at every part of both recipes, including parts already
        // owned, because Comparar prices the whole recipe at market value.
        foreach (var p in rc.Partes) if (ofi.PrecoMercado(p.Nome, stock) <= 0 && !semP.Contains(p.Nome)) semP.Add(p.Nome);
        foreach (var p in ro.Partes) if (ofi.PrecoMercado(p.Nome, stock) <= 0 && !semP.Contains(p.Nome)) semP.Add(p.Nome);
        cAviso.Text = semP.Count > 0 ? "Escreve o preço de hoje de: " + string.Join(", ", semP.ToArray()) : "";
      } catch (Exception ex) { Falhou("calculadora", ex); }
    }

    /// <summary>
    /// k selects the rod (0) or trap (1) row. Crafting cost is CustoUma plus the tax, with a
    /// negative tax counted as 0. When any recipe price is missing it shows "?" and makes no
    /// comparison.
    /// </summary>
    void Comparar(int k, Receita r, int loja, int taxa) {
      bool semP = ofi.FaltaPreco(r, stock);
      long fazer = semP ? 0 : ofi.CustoUma(r, stock) + Math.Max(0, taxa);
      Uf.Dicas.SetToolTip(vFazer[k], "Os materiais ao preço de hoje" + (taxa > 0 ? " + " + Mil(taxa) + " de taxa da oficina" : "") + ". Mesmo os que já tens contam: podias vendê-los.");
      vFazer[k].Text = semP ? "?" : Mil(fazer); vLoja[k].Text = loja > 0 ? Mil(loja) : "-";
      var norm = Tema.F(9.5f, FontStyle.Regular);
      // Colours and fonts are reset on every call so that a bold green left by an earlier result
      // does not stay.
      vLoja[k].ForeColor = vFazer[k].ForeColor = Tema.Texto; vLoja[k].Font = vFazer[k].Font = norm;
      vPoupa[k].Text = "";
      // Without a known crafting cost or a shop price above 0 the savings cell stays empty.
      if (semP || loja <= 0) return;
      // A positive dif means crafting is cheaper. For example, a shop price of 5000 and a crafting
      // cost of 4200 give dif 800, so "Fazer" turns bold green and the cell reads "poupas"
      // followed by 800 through Mil.
      long dif = loja - fazer;
      if (dif == 0) { vPoupa[k].Text = "igual"; vPoupa[k].ForeColor = Tema.Fraco; return; }
      var melhor = dif > 0 ? vFazer[k] : vLoja[k];
      melhor.ForeColor = Tema.Verde; melhor.Font = Tema.F(9.5f, FontStyle.Bold);
      vPoupa[k].ForeColor = Tema.Verde;
      vPoupa[k].Text = "poupas " + Mil(Math.Abs(dif));
    }
  }
}
