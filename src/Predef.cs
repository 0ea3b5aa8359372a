/*
 * Loads a preset package, parses it into a Pacote, merges it into Config and Stock, and writes the
 * same format back out. It reads predefinicoes.ini next to the exe, or the embedded resource if
 * that is missing. Data flows Ler → LerTexto → Pacote → Aplicar. Aplicar skips a package whose
 * Versao is not above c.PredefVersao unless forced, and stores the applied version afterwards.
 * Species and item lists are '|'-separated "name:price:quantity" entries merged by JuntarEspecies.
 * Escrever produces key=value lines, ';' comments and a trailing [iscas] section, which LerTexto
 * reads.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace PescaAuto
{
    /// <summary>
    /// "Predefinições": ficheiro que acompanha a distribuição (pasta ao lado do exe) ou que vem
    /// embutido no exe do jogador.
    /// </summary>
    public static class Predef
    {
        /// <summary>
        /// The file beside the exe wins over the embedded copy.
        /// </summary>
        public const string FICHEIRO = "predefinicoes.ini";
        const string RECURSO = "PescaAuto.predefinicoes.ini";

        /// <summary>
        /// Procura ao lado do exe e, se não houver, usa a que vem embutida.
        /// </summary>
        public static Pacote Ler()
        {
            try
            {
                // A file that throws or parses to null, for example one with no positive Versao,
                // falls through to the embedded resource.
                string f = Pasta.Ficheiro(FICHEIRO);
                if (File.Exists(f))
                {
                    Pacote p = LerTexto(File.ReadAllText(f, System.Text.Encoding.UTF8));
                    if (p != null) { p.Origem = "ficheiro ao lado do exe"; return p; }
                }
            }
            catch { }
            try
            {
                using (Stream s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(RECURSO))
                {
                    // Nothing embedded and no usable file: null, so there is nothing to apply.
                    if (s == null) { return null; }
                    using (StreamReader r = new StreamReader(s, System.Text.Encoding.UTF8))
                    {
                        Pacote p = LerTexto(r.ReadToEnd());
                        if (p != null) { p.Origem = "embutidas no exe"; }
                        return p;
                    }
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Minimal INI parser. Splits on '\n', skips blank and ';' lines, and makes '[name]' the
        /// current section, lowercased. Lines with no '=' or a leading '=' are dropped. In [iscas],
        /// each key becomes a Stock.Item; elsewhere, "Versao" sets the version and any other key
        /// goes into Valores, where a later duplicate replaces an earlier one. Returns null unless
        /// Versao &gt; 0.
        /// </summary>
        public static Pacote LerTexto(string txt)
        {
            if (string.IsNullOrEmpty(txt)) { return null; }
            Pacote p = new Pacote();
            string sec = string.Empty;
            foreach (string cru in txt.Split('\n'))
            {
                // Trim strips the '\r' of CRLF files; the extra TrimStart removes a byte-order
                // mark left at the start of the first line.
                string l = cru.Trim().TrimStart('\uFEFF');
                if (l.Length == 0 || l[0] == ';') { continue; }
                // Every section other than iscas, including the part before any header, feeds
                // Valores alike.
                if (l[0] == '[') { sec = l.Trim('[', ']').ToLower(); continue; }
                int eq = l.IndexOf('=');
                if (eq <= 0) { continue; }
                string chave = l.Substring(0, eq).Trim(), val = l.Substring(eq + 1).Trim();
                if (sec == "iscas")
                {
                    string[] v = val.Split(':');
                    // A missing or non-numeric price gives 0; only a trimmed "1" marks it as sold.
                    // "Minhoca=12:1" gives price 12, sold; "Minhoca=12" gives price 12, not sold.
                    int pr; int.TryParse(v[0], out pr);
                    bool vende = v.Length > 1 && v[1].Trim() == "1";
                    p.Iscas.Add(new Stock.Item(chave, 0, 0, pr, vende));
                }
                else if (chave == "Versao") { int.TryParse(val, out p.Versao); }
                else { p.Valores[chave] = val; }
            }
            return p.Versao > 0 ? p : null;
        }

        /// <summary>
        /// Aplica as predefinições. Devolve false se não tiver nada para aplicar ou se já for
        /// versão <= à que o utilizador traz. `forcar` aplica-as na mesma.
        /// </summary>
        public static bool Aplicar(Config c, Stock s, Pacote k, bool forcar, out string resumo)
        {
            resumo = string.Empty;
            if (k == null) { return false; }
            // Without forcar, a package at or below the stored version changes nothing: Versao=3
            // against PredefVersao 3 returns false with an empty resumo.
            if (!forcar && k.Versao <= c.PredefVersao) { return false; }

            int qt = 0;
            // Only names in Campos are taken; other keys are ignored. Species and items keep the
            // package list in EspeciesQuadro/ItensQuadro and merge it with the user's list,
            // protecting names in PrecosMeus. Other fields go through c.PorValor and count only
            // when it returns true.
            foreach (string nome in Campos)
            {
                string v;
                if (!k.Valores.TryGetValue(nome, out v)) { continue; }
                if (nome == "Especies") { c.EspeciesQuadro = v; c.Especies = JuntarEspecies(c.Especies, v, c.PrecosMeus); qt++; }
                else if (nome == "Itens") { c.ItensQuadro = v; c.Itens = JuntarEspecies(c.Itens, v, c.PrecosMeus); qt++; }
                else if (c.PorValor(nome, v)) { qt++; }
            }

            // A calibração das predefinições só entra para quem nunca calibrou.
            bool jaCalibrou = c.CalW > 0;
            // Counts calibration values only when PorValor returns true.
            int calibracoes = 0;
            if (!jaCalibrou)
            {
                foreach (string nome in Calibracao) { string v; if (k.Valores.TryGetValue(nome, out v) && c.PorValor(nome, v)) { calibracoes++; } }
            }

            int iscas = 0;
            if (s != null)
            {
                // A new bait is added with the package price and flag. An existing one always
                // takes the flag, and also the price unless Catalogo.EhMeu claims it. Every
                // package bait counts, whether added or updated.
                foreach (Stock.Item it in k.Iscas)
                {
                    Stock.Item meu = s.Achar(s.Isca, it.Nome);
                    if (meu == null) { s.Isca.Add(new Stock.Item(it.Nome, 0, 0, it.Preco, it.Vende)); iscas++; }
                    else
                    {
                        if (!Catalogo.EhMeu(c, it.Nome)) { meu.Preco = it.Preco; }
                        meu.Vende = it.Vende;
                        iscas++;
                    }
                }
            }

            // Stored even when no field matched, so the same package isn't applied again without
            // forcar.
            c.PredefVersao = k.Versao;
            // With 5 fields, a package that has calibration, a user who already calibrated, and 2
            // baits: "5 definicoes (a tua calibracao ficou como estava), 2 iscas".
            resumo = qt + " definicoes" + (calibracoes > 0 ? ", " + calibracoes + " de calibracao" : "")
                + (jaCalibrou && HaCalibracao(k) ? " (a tua calibracao ficou como estava)" : "") + (iscas > 0 ? ", " + iscas + " iscas" : "");
            return true;
        }

        /// <summary>
        /// True when the package has any calibration key, whether or not it was applied.
        /// </summary>
        static bool HaCalibracao(Pacote k) { foreach (string x in Calibracao) { if (k.Valores.ContainsKey(x)) { return true; } } return false; }

        /// <summary>
        /// No protected names, so every price comes from the new list.
        /// </summary>
        public static string JuntarEspecies(string dele, string novas) { return JuntarEspecies(dele, novas, string.Empty); }

        /// <summary>
        /// Volta às espécies do quadro.
        /// </summary>
        public static void VoltarAoQuadro(Config c, Stock s)
        {
            // Falls back to a fresh Config's species when no board list was stored; clearing
            // PrecosMeus makes every species take the board price again.
            string q = (c.EspeciesQuadro ?? string.Empty).Length > 0 ? c.EspeciesQuadro : new Config().Especies;
            c.PrecosMeus = string.Empty;
            c.Especies = JuntarEspecies(c.Especies, q, string.Empty);
            // Items are only reset when an item board was stored.
            if ((c.ItensQuadro ?? string.Empty).Length > 0) { c.Itens = JuntarEspecies(c.Itens, c.ItensQuadro, string.Empty); }
            if (s != null)
            {
                // Stock prices change only where the board has a positive price for that name;
                // zero or unknown names keep their price. Items use c.Itens as just merged.
                Dictionary<string, int> precosQuadro = Catalogo.Precos(q);
                foreach (Stock.Item it in s.Peixe) { int v; if (precosQuadro.TryGetValue(it.Nome, out v) && v > 0) { it.Preco = v; } }
                foreach (Stock.Item it in s.Isca) { int v; if (precosQuadro.TryGetValue(it.Nome, out v) && v > 0) { it.Preco = v; } }
                Dictionary<string, int> precosItens = Catalogo.Precos(c.Itens);    // os objectos
                foreach (Stock.Item it in s.Itens) { int v; if (precosItens.TryGetValue(it.Nome, out v) && v > 0) { it.Preco = v; } }
            }
        }

        /// <summary>
        /// Junta o quadro novo com a lista de quem já pescou: a ordem e os preços são os do quadro
        /// (excepto os «meus», que guardam o preço que já tinham), as quantidades ficam as dele,
        /// e as que saíram do quadro ficam no fim.
        /// </summary>
        public static string JuntarEspecies(string dele, string novas, string meus)
        {
            // Protected names, compared ignoring case; blank entries are skipped.
            HashSet<string> protegidos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string x in (meus ?? string.Empty).Split('|')) { if (x.Trim().Length > 0) { protegidos.Add(x.Trim()); } }
            Dictionary<string, string> precoDele = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // From the user's list, each name's price (field 2) and third field; a repeated name
            // keeps the last values, while ordem keeps every raw entry.
            Dictionary<string, string> qtdDele = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            List<string> ordem = new List<string>();
            foreach (string e in (dele ?? string.Empty).Split('|'))
            {
                string[] pp = e.Split(':');
                if (pp[0].Trim().Length == 0) { continue; }
                qtdDele[pp[0].Trim()] = pp.Length > 2 ? pp[2] : "0";
                precoDele[pp[0].Trim()] = pp.Length > 1 ? pp[1] : "0";
                ordem.Add(e);
            }
            List<string> final = new List<string>();
            HashSet<string> novos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Board order. The price comes from the board unless the name is protected and the
            // user has it; the third field always comes from the user, and is "0" for new names.
            // dele "Truta:5:3|Carpa:8:1", novas "Carpa:9|Lucio:20", meus "Carpa" gives
            // "Carpa:8:1|Lucio:20:0|Truta:5:3".
            foreach (string e in (novas ?? string.Empty).Split('|'))
            {
                string[] pp = e.Split(':');
                string nome = pp[0].Trim();
                if (nome.Length == 0) { continue; }
                string preco = pp.Length > 1 ? pp[1] : "0";
                string pvp;
                if (protegidos.Contains(nome) && precoDele.TryGetValue(nome, out pvp)) { preco = pvp; }
                string qtd;
                if (!qtdDele.TryGetValue(nome, out qtd)) { qtd = "0"; }
                final.Add(nome + ":" + preco + ":" + qtd);
                novos.Add(nome);
            }
            // User entries absent from the board are appended unchanged, in their original order.
            foreach (string e in ordem) { string nome = e.Split(':')[0].Trim(); if (!novos.Contains(nome)) { final.Add(e); } }
            return string.Join("|", final.ToArray());
        }

        public static string Escrever(Config c, Stock s, int versao, bool comCalibracao)
        {
            // No overrides: each bait keeps its stored price.
            return Escrever(c, s, versao, comCalibracao, null);
        }

        /// <summary>Igual a Escrever, mas com `precoIsca` a substituir o preço gravado por nome.</summary>
        public static string Escrever(Config c, Stock s, int versao, bool comCalibracao, Dictionary<string, int> precoIsca)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendLine("; PESCA AUTO - predefinicoes para os jogadores");
            sb.AppendLine("; Exportadas em " + DateTime.Now.ToString("dd/MM/yyyy HH:mm") + " a partir da versao dev.");
            sb.AppendLine("; Ponha este ficheiro ao lado do compilar.bat e compile a versao do");
            sb.AppendLine("; jogador: fica embutido no exe. Ou ponha-o ao lado do exe do jogador,");
            sb.AppendLine("; que tambem serve e nao obriga a recompilar.");
            sb.AppendLine();
            // LerTexto rejects the output unless versao is positive.
            sb.AppendLine("Versao=" + versao);
            sb.AppendLine();
            // Campos order sets the line order; fields for which Valor returns null are left out.
            foreach (string nome in Campos)
            {
                string v = c.Valor(nome);
                if (nome == "Especies") { v = SemQuantidades(v); }     // quem exporta está a pescar.
                if (v != null) { sb.AppendLine(nome + "=" + v); }
            }
            // Calibration is written only on request; Aplicar uses it only for users whose CalW is
            // not above 0.
            if (comCalibracao)
            {
                sb.AppendLine();
                sb.AppendLine("; calibracao do ecra de quem exportou - so se aplica a quem");
                sb.AppendLine("; nunca calibrou, e so faz sentido para ecras iguais a este");
                foreach (string nome in Calibracao)
                {
                    string v = c.Valor(nome);
                    if (v != null) { sb.AppendLine(nome + "=" + v); }
                }
            }
            // [iscas] must come last: LerTexto has no way back to the main section, so any key
            // after it would be read as a bait.
            if (s != null && s.Isca.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("[iscas]");
                sb.AppendLine("; nome=preco:vende-se (1 sim, 0 nao)");
                foreach (Stock.Item it in s.Isca)
                {
                    if (it.Nome.Trim().Length == 0) { continue; }
                    int pr = it.Preco, p;
                    // Looked up by trimmed lowercase name, so precoIsca must use keys in that
                    // form.
                    if (precoIsca != null && precoIsca.TryGetValue(it.Nome.Trim().ToLower(), out p)) { pr = p; }
                    sb.AppendLine(it.Nome.Trim() + "=" + pr + ":" + (it.Vende ? "1" : "0"));
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Keeps name and price and zeroes the third field, dropping blank entries: "Truta:5:3"
        /// becomes "Truta:5:0", and "Truta" becomes "Truta:0:0".
        /// </summary>
        static string SemQuantidades(string especies)
        {
            List<string> saida = new List<string>();
            foreach (string e in (especies ?? string.Empty).Split('|'))
            {
                string[] p = e.Split(':');
                if (p[0].Trim().Length == 0) { continue; }
                saida.Add(p[0].Trim() + ":" + (p.Length > 1 ? p[1] : "0") + ":0");
            }
            return string.Join("|", saida.ToArray());
        }

        /// <summary>
        /// Shared by Aplicar and Escrever, so a key missing here is neither exported nor applied.
        /// </summary>
        public static readonly string[] Campos = new string[] {
            "TeclaLancar", "TeclaPuxar", "HoldMs",
            "TeclaConsola", "ComandoSair", "MsConsola", "MsTecla", "Margem", "LatenciaMax", "VelMin", "RefCapH", "EsperaAposLancar", "TimeoutAparecer",
            "TimeoutMinijogo", "PausaAposPuxar", "PeriodoScan", "PeriodoEspera", "MsMargem1", "MsMargem0", "MsBarraLimpa", "MaxFalhasSeguidas",
            "JanelaEsperada", "VerificarFoco", "VerificarResultado",
            "MsVerificar", "LimCor", "MsCorViva", "MsAmostraCor", "PixeisResultado",
            "ValorPeixe", "Especies", "LancesPorCana", "PrecoCana", "ReceitaCana", "ReceitaArmadilha", "PrecoArmadilha", "CaranguejosPorArmadilha", "PrecoLicenca", "PrecoSegundaVia",
            // «meus» nunca entram no predefinicoes.ini: são da máquina que os pôs.
            "IscaDa", "ItensCom", "Itens", "Reciclar", "LimiarFome", "LimiarSede", "GanhoComida", "GanhoBebida",
            "MsAnimacao", "PararSemComida", "PausarSemMinijogo", "LancamentosSemMinijogo"
        };

        /// <summary>
        /// Calibração do ecrã: só se aplica a quem nunca calibrou.
        /// </summary>
        public static readonly string[] Calibracao = new string[] {
            "RefW", "RefH", "CalW", "CalH", "CapX", "CapY", "CapW", "CapH",
            "ColA", "ColB", "ColC", "ColunasMin", "BarraTopo", "BarraFundo",
            "ZonaAltMin", "ZonaAltMax", "CurAltMin", "CurAltMax", "CurR", "CurG", "CurB",
            "CurTol", "CurGR", "CurBG",
            "ZonaRMin", "ZonaRMax", "ZonaNeutro", "ZonaAzulMin", "ZonaAzulMax"
        };

        /// <summary>
        /// Parsed package; LerTexto returns one only when Versao is positive. Ler sets Origem, and
        /// Valores keys are case-sensitive.
        /// </summary>
        public class Pacote
        {
            public int Versao;
            public string Origem = string.Empty;
            public readonly Dictionary<string, string> Valores = new Dictionary<string, string>();
            public readonly List<Stock.Item> Iscas = new List<Stock.Item>();
        }
    }
}
