/*
 * Builds the "during fishing" and "your data" settings groups and drives a small overlay panel
 * that reports on the running session. The checkbox and combo handlers write straight into cfg,
 * save it and refresh the panel; while aLerAjuda is set, the handlers that check it do nothing.
 * The overlay is created lazily by CriarPainel and is then shown in one of three ways: as a
 * five-second sample by AmostraPainel, in drag-and-resize mode by ComecarAjuste and AcabarAjuste,
 * or with live data by MostrarPainel. MostrarPainel builds its lines from the estimate helpers
 * below, which cache history-based averages keyed on the bait name and the history line count.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace PescaAuto
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Returns the box so the caller can stack it at vertical offset y; the coordinates of the
        /// child controls are given inside the box.
        /// </summary>
        Caixa MontarDurante(int y)
        {
            Caixa c = Uf.Grupo("Durante a pesca", 0, y, CW, 306);
            jSons = Uf.Chk("Tocar um som quando acontece alguma coisa", 16, CGAP, 424, cfg.Sons,
                "Último peixe, fim da sessão, comida e iscas a acabar - cada um com o seu som");
            // Turning sounds on plays Som.Ultimo once as an audible sample; turning them off only
            // saves.
            jSons.CheckedChanged += delegate { if (aLerAjuda) return; cfg.Sons = jSons.Checked; cfg.Guardar(); if (cfg.Sons) Sons.Tocar(Som.Ultimo, true); };
            jPainel = Uf.Chk("Mostrar um painel pequeno por cima do jogo", 16, 62, 424, cfg.Painel,
                "O estado, os peixes e o que escolheres aqui em baixo, num canto do ecrã do jogo");
            // MostrarPainel hides the panel when no session is running, so the sample shown
            // afterwards is what makes the panel appear right after it is enabled.
            jPainel.CheckedChanged += delegate { if (aLerAjuda) return; cfg.Painel = jPainel.Checked; cfg.Guardar(); MostrarPainel(); if (jPainel.Checked) AmostraPainel(); };
            c.Controls.Add(Uf.Rot("O painel mostra também:", 36, 94, 300, Tema.Fraco, 9f));
            jpFim = Uf.Chk("Quando acaba", 36, 118, 200, cfg.PainelFim, "A hora a que acaba o que levas (iscas ou canas) e quanto falta");
            jpComida = Uf.Chk("Comida e bebida", 244, 118, 196, cfg.PainelComida, "Quando a app vai comer e beber, e quantas levas (só com «Comer e beber sozinho» ligado)");
            jpRitmo = Uf.Chk("Peixes por hora e valor", 36, 146, 200, cfg.PainelRitmo, "O ritmo desta sessão e quanto vale o que já apanhaste (estimado pelas tuas sessões com esta isca)");
            jpArm = Uf.Chk("Armadilhas", 244, 146, 196, cfg.PainelArmadilhas, "A que horas as armadilhas ficam prontas (só se as puseste na água)");
            // One shared handler serves all four boxes and rewrites every flag from the current
            // checks, so the order in which they change does not matter.
            foreach (CaixaEscura x in new[] { jpFim, jpComida, jpRitmo, jpArm })
            {
                c.Controls.Add(x);
                // Clearing painelAntes makes the next EncherPainel redraw, because no signature
                // will equal the empty string; the sample is only shown when no session is
                // running.
                x.CheckedChanged += delegate { if (aLerAjuda) return; cfg.PainelFim = jpFim.Checked; cfg.PainelComida = jpComida.Checked; cfg.PainelRitmo = jpRitmo.Checked; cfg.PainelArmadilhas = jpArm.Checked; cfg.Guardar(); painelAntes = string.Empty; if (cfg.Painel && !eng.ARodar) AmostraPainel(); };
            }
            c.Controls.Add(Uf.Rot("Canto do ecrã", 36, 184, 140, Tema.Fraco, 9f));
            jCanto = Uf.Combo(180, 180, 180);
            foreach (string s in new[] { "Em cima à esquerda", "Em cima à direita", "Em baixo à esquerda", "Em baixo à direita" }) jCanto.Items.Add(s);
            // Clamps the stored corner to 0..3, so a saved 7 becomes 3 and -2 becomes 0.
            jCanto.SelectedIndex = Math.Max(0, Math.Min(3, cfg.PainelCanto));
            // Choosing a corner drops any dragged position by setting PainelX and PainelY to -1,
            // and passes -1, -1 to the panel together with the current size.
            jCanto.SelectedIndexChanged += delegate { if (aLerAjuda) return; cfg.PainelCanto = jCanto.SelectedIndex; cfg.PainelX = -1; cfg.PainelY = -1; cfg.Guardar(); if (painel != null) { painel.Canto(cfg.PainelCanto); painel.Escolhido(-1, -1, cfg.PainelTam); } if (cfg.Painel) AmostraPainel(); };
            bAjustarPainel = Uf.Bot("Mudar sítio e tamanho", 16, 216, 220, 30, Tema.Fraco);
            Uf.Dicas.SetToolTip(bAjustarPainel, "O painel aparece: arrasta-o e puxa o canto de baixo. Duplo clique nele para acabar.");
            // The same button toggles: while the panel is being adjusted it ends the adjustment,
            // otherwise it starts one.
            bAjustarPainel.Click += delegate { if (painel != null && painel.AAjustar) AcabarAjuste(); else ComecarAjuste(); };
            BotaoEscuro bReset = Uf.Bot("Tamanho normal", 244, 216, 196, 30, Tema.Fraco);
            // Only the size goes back to 100; the saved X and Y are kept. This handler does not
            // check aLerAjuda.
            bReset.Click += delegate { cfg.PainelTam = 100; cfg.Guardar(); if (painel != null) painel.Escolhido(cfg.PainelX, cfg.PainelY, 100); if (cfg.Painel) AmostraPainel(); };
            c.Controls.Add(bAjustarPainel);
            c.Controls.Add(bReset);
            Label lNota = Uf.Rot("Aparece enquanto pescas, no ecrã do jogo. Com o jogo em janela sem bordas; em ecrã inteiro o jogo tapa-o.", 16, 256, 424, Tema.Apagado, 8.5f, FontStyle.Italic);
            lNota.Height = 34;
            c.Controls.Add(lNota);
            c.Controls.Add(jSons);
            c.Controls.Add(jPainel);
            c.Controls.Add(jCanto);
            return c;
        }

        Caixa MontarDados(int y)
        {
            Caixa c = Uf.Grupo("Os teus dados", 0, y, CW, 200);
            c.Controls.Add(Uf.Rot("Todos os dias a app guarda uma cópia na pasta \"copias\". Para mudar", 16, CGAP, 424, Tema.Apagado, 8.5f, FontStyle.Italic));
            c.Controls.Add(Uf.Rot("de PC, exporta aqui e importa no outro (a chave pede-se nova).", 16, 50, 424, Tema.Apagado, 8.5f, FontStyle.Italic));
            BotaoEscuro bExp = Uf.Bot("Exportar os meus dados", 16, 80, 210, CGAP, Tema.Azul);
            bExp.Font = Tema.F(9.0f);
            bExp.Click += delegate { ExportarDados(); };
            BotaoEscuro bImp = Uf.Bot("Importar", 234, 80, 120, CGAP, Tema.Amarelo);
            bImp.Font = Tema.F(9.0f);
            bImp.Click += delegate { ImportarDados(); };
            c.Controls.Add(bExp);
            c.Controls.Add(bImp);
            c.Controls.Add(Uf.Rot("Queres os preços do quadro de volta?", 16, 122, 424, Tema.Apagado, 8.5f, FontStyle.Italic));
            BotaoEscuro bQ = Uf.Bot("Voltar aos preços do quadro", 16, 146, 240, CGAP, Tema.Fraco);
            bQ.Font = Tema.F(9.0f);
            bQ.Click += delegate
            {
                // Any answer other than Yes leaves the prices untouched.
                if (Msg.Show(this, "Os preços que mudaste voltam aos do quadro. As quantidades ficam. Continuar?", "Preços do quadro", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                // The reset runs between Antes and Depois, and Reg logs it before Depois is
                // called.
                Antes("voltar aos preços do quadro"); Predef.VoltarAoQuadro(cfg, stock); Reg("precos do quadro de volta", Nivel.Ok); Depois();
            };
            c.Controls.Add(bQ);
            return c;
        }

        void ExportarDados()
        {
            using (SaveFileDialog d = new SaveFileDialog())
            {
                d.Title = "Exportar os meus dados";
                d.Filter = "Dados da Pesca Auto (*.pesca)|*.pesca";
                // The suggested name carries today's date in year-month-day form.
                d.FileName = "PescaAuto-dados-" + DateTime.Now.ToString("yyyy-MM-dd") + ".pesca";
                if (d.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // Guardar(false) runs before Seguranca.Exportar. The file count n it returns
                    // is used only in the log line.
                    Guardar(false);
                    int n = Seguranca.Exportar(d.FileName);
                    Reg("dados exportados (" + n + " ficheiros) para " + d.FileName, Nivel.Ok);
                    Msg.Show(this, "Pronto. Leva este ficheiro para o outro PC e carrega lá em Importar.", "Exportar", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex) { Msg.Erro(this, "Exportar", "Não consegui criar o ficheiro.", "O Windows respondeu: " + ex.Message, "Escolhe outra pasta (por exemplo Documentos ou o Ambiente de trabalho) e tenta outra vez."); }
            }
        }

        void ImportarDados()
        {
            // Refuses while a session is running; the warning text gives the reason.
            if (eng.ARodar) { AvisoAPescar("importar dados", "Importar troca todos os teus dados pelos do ficheiro, e a app está a usá-los agora."); return; }
            using (OpenFileDialog d = new OpenFileDialog())
            {
                d.Title = "Importar dados";
                d.Filter = "Dados da Pesca Auto (*.pesca)|*.pesca|Todos os ficheiros|*.*";
                if (d.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // The file is read first, so the count can be shown before anything is
                    // replaced; if Ler throws, the catch reports it and nothing has been imported.
                    var ficheiros = Seguranca.Ler(d.FileName);
                    if (Msg.Show(this, "Isto troca os dados deste PC pelos do ficheiro (" + ficheiros.Count + " ficheiros).\n\nOs de agora ficam guardados na pasta \"copias\". Continuar?", "Importar", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
                    Seguranca.Importar(ficheiros);
                    Msg.Show(this, "Importado. A app vai reabrir.", "Importar", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    naoGuardarAoFechar = true;
                    Program.Reiniciar();
                }
                catch (Exception ex) { Msg.Erro(this, "Importar", "Não consegui importar esse ficheiro.", "O que falhou: " + ex.Message, "Confirma que é o ficheiro .pesca criado com «Exportar os meus dados» e que não está aberto noutro programa. Os teus dados de agora não foram mexidos."); }
            }
        }

        void CriarPainel()
        {
            // Idempotent: the panel is built once and reused for the sample, the adjustment and
            // live use.
            if (painel != null) return;
            painel = new Painel();
            painel.Canto(cfg.PainelCanto);
            painel.Escolhido(cfg.PainelX, cfg.PainelY, cfg.PainelTam);
            // Every drag or resize reported by the panel is saved at once, so PainelX, PainelY and
            // PainelTam always hold the last placement.
            painel.Mudou += delegate(int x, int y, int tam) { cfg.PainelX = x; cfg.PainelY = y; cfg.PainelTam = tam; cfg.Guardar(); };
            // When the panel itself signals the end, the same AcabarAjuste runs as for the button.
            painel.Acabou += delegate { AcabarAjuste(); };
        }

        void ComecarAjuste()
        {
            try
            {
                CriarPainel();
                // Stops the sample timer, whose tick would otherwise hide the panel in the middle
                // of the adjustment.
                if (amostra != null) amostra.Stop();
                // The instruction text is only put in when no session is running; during a session
                // the panel keeps its live content while it is moved.
                if (!eng.ARodar) { painelAntes = string.Empty; painel.Por("Arrasta-me para onde quiseres", "puxa o canto de baixo para o tamanho", "duplo clique para acabar", Tema.Amarelo); }
                painel.Mostrar();
                painel.Ajustar(true);
                if (bAjustarPainel != null) bAjustarPainel.Text = "Acabar de ajustar";
            }
            catch (Exception e) { Falhou("ajustar o painel", e); }
        }

        void AcabarAjuste()
        {
            // Returns unless an adjustment is active, so a second call, from the button and from
            // Acabou, does nothing.
            if (painel == null || !painel.AAjustar) return;
            painel.Ajustar(false);
            if (bAjustarPainel != null) bAjustarPainel.Text = "Mudar sítio e tamanho";
            // Clears the signature so that the next live fill redraws over the instruction text.
            painelAntes = string.Empty;
            // Outside a session the panel is hidden again; during one it stays visible.
            if (!eng.ARodar) painel.Esconder();
            Reg("painel no sítio novo (" + cfg.PainelTam + "%)", Nivel.Ok);
        }

        void AmostraPainel()
        {
            // A sample never replaces the live panel of a running session.
            if (eng.ARodar) { AvisoAPescar("mudar o painel de sítio", "O painel está a mostrar a pesca que está a correr."); return; }
            // No sample while the panel is being moved, so the instruction text is not
            // overwritten.
            if (painel != null && painel.AAjustar) return;
            try
            {
                CriarPainel();
                painelAntes = string.Empty;
                var linhas = new List<KeyValuePair<string, Color>>();
                string fim = string.Empty;
                if (cfg.PainelFim)
                {
                    // All figures in the sample are fixed example values; only the clock times
                    // come from the current time.
                    fim = "acaba ~" + DateTime.Now.AddMinutes(47).ToString("HH:mm");
                    linhas.Add(new KeyValuePair<string, Color>("daqui a 47 min  (acabam as iscas)", Tema.Fraco));
                }
                // The food line needs GerirFome as well, which matches the condition in
                // EncherPainel.
                if (cfg.PainelComida && cfg.GerirFome) linhas.Add(new KeyValuePair<string, Color>("come às " + DateTime.Now.AddMinutes(25).ToString("HH:mm") + "  ·  bebe às " + DateTime.Now.AddMinutes(95).ToString("HH:mm") + "  ·  12 comidas, 8 bebidas", Tema.Fraco));
                if (cfg.PainelRitmo) linhas.Add(new KeyValuePair<string, Color>("112 peixes/h  ·  ~284.000 apanhados", Tema.Fraco));
                if (cfg.PainelArmadilhas) linhas.Add(new KeyValuePair<string, Color>("armadilhas prontas às " + DateTime.Now.AddMinutes(12).ToString("HH:mm") + "  (daqui a 12 min)", Tema.Fraco));
                painel.PorLinhas("Assim (exemplo)", fim, "56 peixes  ·  30m 12s  ·  faltam 146 lances", linhas, Tema.Verde);
                painel.Mostrar();
                // The timer is created once and reused; Stop then Start restarts the five-second
                // countdown, so repeated changes keep the sample visible for five seconds after
                // the last one.
                if (amostra == null)
                {
                    amostra = new System.Windows.Forms.Timer();
                    amostra.Interval = 5000;
                    amostra.Tick += delegate
                    {
                        amostra.Stop();
                        // The tick stops itself and hides the panel only if no session started
                        // meanwhile. Any exception in the sample is swallowed by the empty catch.
                        if (!eng.ARodar && painel != null) painel.Esconder();
                    };
                }
                amostra.Stop();
                amostra.Start();
            }
            catch { }
        }

        /* Segundos por lance nesta sessão; se ainda não há, usa a média das tuas sessões */
        double SegPorLance()
        {
            Stats s = eng.St;
            // Live pace needs at least 3 casts and more than 30 s; for example 600 s over 25 casts
            // gives 24 s per cast.
            if (s.Lances >= 3 && s.Decorrido.TotalSeconds > 30) return s.Decorrido.TotalSeconds / s.Lances;
            string isca = NomeDaIsca();
            // The history figure is recomputed only when the bait changes or the history gains or
            // loses lines.
            if (segIsca != isca || segVersao != hist.Linhas.Count)
            {
                segIsca = isca; segVersao = hist.Linhas.Count;
                try
                {
                    Contas c = new Contas(hist, diario);
                    segHistorico = c.SegPorLance(isca);
                    // If there is no average for this bait, it falls back to the average over all
                    // baits, asked for with null; with nothing at all it uses 22 s.
                    if (segHistorico <= 0) segHistorico = c.SegPorLance(null);
                }
                catch { segHistorico = 0; }
                if (segHistorico <= 0) segHistorico = 22;  /* valor por omissão se não há histórico */
            }
            return segHistorico;
        }

        /* Duração prevista da comida e bebida; -1 se a app não gere a comida */
        void DuracaoComida(out double minComida, out double minBebida)
        {
            // Both values stay -1 when food is not managed; callers treat a negative value as "no
            // limit".
            minComida = minBebida = -1;
            if (!cfg.GerirFome) return;
            Stats s = eng.St;
            // Outside a session the estimate starts at phase 0 with a full Fome.MIN_TIQUE
            // interval.
            int fase = eng.ARodar ? eng.FaseQueda : 0;
            double tique = eng.ARodar ? eng.MinutosAteTique : Fome.MIN_TIQUE;
            minComida = Fome.MinutosComComida(s.Fome, cfg.LimiarFome, true,  fase, tique, cfg.Comidas, cfg.GanhoComida);
            minBebida = Fome.MinutosComComida(s.Sede, cfg.LimiarSede, false, fase, tique, cfg.Bebidas, cfg.GanhoBebida);
        }

        string FimPrevisto()
        {
            Stats s = eng.St;
            if (s.LimiteLances <= 0) return "sem fim marcado: pesca até mandares parar";
            // Remaining casts times seconds per cast; for example a limit of 200 with 54 done at
            // 22 s gives 146 × 22 / 60 ≈ 53.5 min. Max keeps it at 0 if the casts go past the
            // limit.
            double min = Math.Max(0, s.LimiteLances - s.Lances) * SegPorLance() / 60.0;
            string quem = porqueLimite == "canas" ? "as canas" : porqueLimite == "iscas" ? "as iscas" : "o que levas";
            // Food and drink only count when the app stops for lack of them; whichever of casts,
            // food or drink runs out first sets the time and the reason.
            if (cfg.GerirFome && cfg.PararSemComida)
            {
                double mc, mb;
                DuracaoComida(out mc, out mb);
                if (mc >= 0 && mc < min) { min = mc; quem = "a comida"; }
                if (mb >= 0 && mb < min) { min = mb; quem = "a bebida"; }
            }
            DateTime hora = DateTime.Now.AddMinutes(min);
            // The first "  ·  " separator is relied on by EncherPainel, which splits the "acaba
            // ~HH:mm" head from the rest.
            return "acaba ~" + hora.ToString("HH:mm") + "  ·  daqui a " + Relogio(TimeSpan.FromMinutes(min)) + "  (acabam " + quem + ")";
        }

        /* Quando a app vai comer/beber e com quantas; aviso se já só resta uma ou nenhuma */
        string LinhaComida(out bool aviso)
        {
            aviso = false;
            if (!cfg.GerirFome) return string.Empty;
            Stats s = eng.St;
            int fase = eng.ARodar ? eng.FaseQueda : 0;
            double tique = eng.ARodar ? eng.MinutosAteTique : Fome.MIN_TIQUE;
            double fome = Fome.MinutosAte(s.Fome, cfg.LimiarFome, true, fase, tique);
            double sede = Fome.MinutosAte(s.Sede, cfg.LimiarSede, false, fase, tique);
            // A negative number of minutes is shown as "-" instead of a time.
            string comer = cfg.Comidas <= 0 ? "sem comida" : "come às " + (fome < 0 ? "-" : DateTime.Now.AddMinutes(fome).ToString("HH:mm"));
            string beber = cfg.Bebidas <= 0 ? "sem bebida" : "bebe às " + (sede < 0 ? "-" : DateTime.Now.AddMinutes(sede).ToString("HH:mm"));
            // The warning turns on when either stock is 1 or 0.
            aviso = cfg.Comidas <= 1 || cfg.Bebidas <= 1;
            return comer + "  ·  " + beber + "  ·  " + cfg.Comidas + (cfg.Comidas == 1 ? " comida, " : " comidas, ") + cfg.Bebidas + (cfg.Bebidas == 1 ? " bebida" : " bebidas");
        }

        /* Quanto vale um peixe com esta isca, pelas tuas sessões; 0 se ainda não há base. */
        double ValorPorPeixe()
        {
            string isca = NomeDaIsca();
            if (valorIsca != isca || valorVersao != hist.Linhas.Count)
            {
                // Resetting to 0 before the attempt means a failed calculation leaves 0 and is not
                // retried until the bait or the history changes.
                valorIsca = isca; valorVersao = hist.Linhas.Count; valorPorPeixe = 0;
                try
                {
                    Contas.Rende r = new Contas(hist, diario).Rendimento(isca, delegate(string n) { return Catalogo.PrecoDe(cfg, n); });
                    // The cast to double avoids integer division; for example a value of 50000
                    // over 200 fish gives 250 per fish.
                    if (r.Peixes > 0) valorPorPeixe = (double)r.Valor / r.Peixes;
                }
                catch { }
            }
            return valorPorPeixe;
        }

        /* Ritmo, e quanto valem os peixes já apanhados (estimado) */
        string LinhaRitmo(int peixes)
        {
            Stats s = eng.St;
            double horas = s.Decorrido.TotalHours;
            // A rate is shown only after more than 0.02 h, that is 72 s, and at least one fish;
            // for example 56 fish in 0.5 h gives 112 per hour.
            string ritmo = horas > 0.02 && peixes > 0 ? (peixes / horas).ToString("0") + " peixes/h" : "ritmo: ainda a contar";
            double vp = ValorPorPeixe();
            // The value part is left out when there is no average yet (0) or no fish.
            return ritmo + (vp > 0 && peixes > 0 ? "  ·  ~" + Mil((long)Math.Round(vp * peixes)) + " apanhados" : string.Empty);
        }

        /* A que horas as armadilhas ficam prontas; aviso se já estão. */
        string LinhaArmadilhas(out bool prontas)
        {
            prontas = false;
            DateTime posta = AguaDesde();
            // DateTime.MinValue from AguaDesde means no traps are in the water, so there is no
            // line.
            if (posta == DateTime.MinValue) return string.Empty;
            // At least one minute is added even if ArmadilhasMin is 0 or negative.
            DateTime pronto = posta.AddMinutes(Math.Max(1, cfg.ArmadilhasMin));
            // The time is compared with UtcNow, so AguaDesde is treated as UTC; it is converted
            // back only for display.
            TimeSpan falta = pronto - DateTime.UtcNow;
            if (falta.TotalSeconds <= 0) { prontas = true; return "armadilhas prontas: vai buscá-las"; }
            return "armadilhas prontas às " + pronto.ToLocalTime().ToString("HH:mm") + "  (daqui a " + Relogio(falta) + ")";
        }

        void EncherPainel(string estado, string linha2, int peixes, Color cor)
        {
            var linhas = new List<KeyValuePair<string, Color>>();
            string fim = string.Empty;
            // With a fixed end, the "acaba ~HH:mm" head goes to fim and the rest, after the
            // 5-character separator, becomes a line; the no-limit text goes in whole as a line.
            if (cfg.PainelFim) { string f = FimPrevisto(); int p = f.IndexOf("  ·  "); if (f.StartsWith("acaba") && p > 0) { fim = f.Substring(0, p); linhas.Add(new KeyValuePair<string, Color>(f.Substring(p + 5), Tema.Fraco)); } else linhas.Add(new KeyValuePair<string, Color>(f, Tema.Fraco)); }
            if (cfg.PainelComida && cfg.GerirFome) { bool aviso; string c = LinhaComida(out aviso); if (c.Length > 0) linhas.Add(new KeyValuePair<string, Color>(c, aviso ? Tema.Amarelo : Tema.Fraco)); }
            if (cfg.PainelRitmo) linhas.Add(new KeyValuePair<string, Color>(LinhaRitmo(peixes), Tema.Fraco));
            if (cfg.PainelArmadilhas) { bool prontasA; string arm = LinhaArmadilhas(out prontasA); if (arm.Length > 0) linhas.Add(new KeyValuePair<string, Color>(arm, prontasA ? Tema.Amarelo : Tema.Fraco)); }
            string assinatura = estado + linha2 + fim;
            // The signature includes each line's colour as ARGB, so a change of colour alone, such
            // as a warning turning on, also forces a redraw.
            foreach (var x in linhas) assinatura += "|" + x.Key + x.Value.ToArgb();
            // Unchanged content skips PorLinhas, so repeated calls do not redraw the panel.
            if (assinatura == painelAntes) return;
            painelAntes = assinatura;
            painel.PorLinhas(estado, fim, linha2, linhas, cor);
        }

        void MostrarPainel()
        {
            bool aoVivo = cfg.Painel && eng.ARodar;
            // When no live panel is wanted, a running sample or an adjustment keeps the panel as
            // it is instead of hiding it.
            if (!aoVivo && amostra != null && amostra.Enabled) return;  /* a mostrar o exemplo de 5 segundos */
            if (!aoVivo && painel != null && painel.AAjustar) return;   /* a ajustar o sítio */
            if (!aoVivo)
            {
                if (painel != null) painel.Esconder();
                return;
            }
            CriarPainel();
            Stats s = eng.St;
            // When results are checked and at least one green or red has been counted, greens are
            // shown as the fish count; otherwise Acertos is used.
            int pesc = cfg.VerificarResultado && (s.Verdes + s.Vermelhos) > 0 ? s.Verdes : s.Acertos;
            string l2 = pesc + " peixes  ·  " + Cronometro(s.Decorrido) + (s.LimiteLances > 0 ? "  ·  faltam " + Math.Max(0, s.LimiteLances - s.Lances) + " lances" : string.Empty);
            // The colour is yellow when the engine is not active or UltimoPedido is set, and green
            // otherwise.
            EncherPainel(eng.Estado, l2, pesc, eng.Activo ? (eng.UltimoPedido ? Tema.Amarelo : Tema.Verde) : Tema.Amarelo);
            /* Põe o painel no ecrã onde está o jogo */
            try
            {
                // The panel follows the game to its screen only while the game has focus; any
                // failure there is ignored.
                if (eng.JogoEmFoco())
                {
                    IntPtr h = Engine.HandleAFrente();
                    if (h != IntPtr.Zero) painel.NoEcra(Screen.FromHandle(h));
                }
            }
            catch { }
            // A hidden panel is shown; a visible one is reasserted at most once per second, timed
            // with painelTopo against Environment.TickCount.
            if (!painel.AVista) { try { painel.Mostrar(); } catch { } }
            else if (Environment.TickCount - painelTopo > 1000) { painelTopo = Environment.TickCount; painel.Reafirmar(); }
        }
    }
}
