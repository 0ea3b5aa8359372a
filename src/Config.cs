/*
 * Every setting of the program, one public field each, with its default given where it is
 * declared: a new Config is the "factory values". The same instance is shared by the form, the
 * engine and the data operations; the engine thread counts food and drink down in place.
 * Settings live in pesca.ini beside the exe, one Name=value line per field, the same form the
 * preset file uses; Carregar never throws and Guardar swallows its errors. Valor and PorValor
 * read and set a field by its name as text (numbers invariant, bools 1/0), which is how presets,
 * undo snapshots and the file all reach the fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;

namespace PescaAuto
{
    public class Config
    {
        const string FICHEIRO = "pesca.ini";

        // --- teclas (códigos virtuais) ---
        public int TeclaLancar = 0x31;          // tecla 1
        public int TeclaPuxar = 0x45;           // E
        public int TeclaComer = 0x33;           // 3
        public int TeclaBeber = 0x34;           // 4
        public int TeclaConsola = 0x77;         // F8
        public int TeclaArrancar = 0x78;        // F9
        public int TeclaSair = 0x79;            // F10
        public int HoldMs = 50;                 // quanto tempo a tecla fica carregada
        public string ComandoSair = "quit";
        public int MsConsola = 800;             // espera que a consola abra
        public int MsTecla = 60;                // pausa entre letras

        // --- janela do jogo e registo ---
        public string JanelaEsperada = "FiveM";
        public bool VerificarFoco = true;
        public bool LogFicheiro = false;

        // --- geometria (píxeis do ecrã de referência) ---
        public int RefW = 1920, RefH = 1080;
        public int CalW = 0, CalH = 0;          // 0: nunca calibrou
        public int CapX = 1180, CapY = 440, CapW = 44, CapH = 200;
        public int ColA = 1194, ColB = 1201, ColC = 1208;
        public int BarraTopo = 450, BarraFundo = 630;
        public int ZonaAltMin = 20, ZonaAltMax = 100;
        public int CurAltMin = 4, CurAltMax = 16;
        public int Margem = 3;
        public int ColunasMin = 2;
        public int RefCapH = 200;
        public double VelMin = 0.12;

        // --- cores ---
        public int CurR = 20, CurG = 120, CurB = 220, CurTol = 30, CurGR = 55, CurBG = 55;
        public int ZonaRMin = 60, ZonaRMax = 145, ZonaNeutro = 10, ZonaAzulMin = -4, ZonaAzulMax = 20;
        public int LimCor = 40;
        public int PixeisResultado = 30;

        // --- tempos do motor (ms) ---
        public int LatenciaMax = 40;
        public int EsperaAposLancar = 1200;
        public int TimeoutAparecer = 90000;
        public int TimeoutMinijogo = 15000;
        public int PausaAposPuxar = 1500;
        public int PeriodoScan = 5;
        public int PeriodoEspera = 50;
        public int MsMargem1 = 3000, MsMargem0 = 6000;
        public int MsBarraLimpa = 400;
        public int MsVerificar = 600;
        public int MsCorViva = 300;
        public int MsAmostraCor = 10;
        public int MaxFalhasSeguidas = 5;
        public int LancamentosSemMinijogo = 3;
        public bool PausarSemMinijogo = true;
        public bool SairSemMinijogo = false;
        public bool SairNoFim = false;
        public bool VerificarResultado = true;

        // --- fome e sede ---
        public bool GerirFome = false;
        public int LimiarFome = 30, LimiarSede = 30;         // %
        public int GanhoComida = 60, GanhoBebida = 60;       // % que cada uma repõe
        public int FomeQueda1 = 6, FomeQueda2 = 7, SedeQueda = 2;
        public int MinutosTique = 5;
        public int MsAnimacao = 6000;
        public int Comidas = 0, Bebidas = 0;
        public bool PararSemComida = true;
        public int FomeInicial = 100, SedeInicial = 100;
        public string FomeQuando = "";

        // --- canas, armadilhas e preços ---
        public int LancesPorCana = 200;
        public string Canas = "";                            // pct:levo[:custo]|...
        public int PrecoCana = 70000;
        public int PrecoArmadilha = 50000;
        public int PrecoLicenca = 25000;
        public int PrecoSegundaVia = 5000;
        public int TaxaCana = 10000, TaxaArmadilha = 5000;
        public int CaranguejosPorArmadilha = 30;
        public int ArmadilhasMin = 30;
        public string ArmadilhasDesde = "";                  // UTC yyyy-MM-ddTHH:mm:ssZ
        public string ReceitaCana = "Tubo:3|Mola:2|Parafuso:5";
        public string ReceitaArmadilha = "Tubo:1|Mola:3|Parafuso:2|Truta:2";

        // --- tabelas ---
        public string Especies = "Truta:3000|Robalo:4500|Garoupa:5500|Atum:7500|Raia:6000|Polvo:8000|Tubarao:12000";
        public string Itens = "Colchão:0|Motor:0|Satélite:0";
        public string EspeciesQuadro = "";
        public string ItensQuadro = "";
        public string PrecosMeus = "";
        public string IscaDa = "Minhoca=Truta|Truta=Robalo,Garoupa,Atum|Caranguejo=Raia,Polvo,Tubarao";
        public string ItensCom = "Truta,Caranguejo";
        public string Reciclar = "Colchão=Mola:5|Motor=Tubo:5|Satélite=Parafuso:5";

        // --- sessão, painel e arrumação ---
        public string IscaSessao = "Minhoca";
        public string UltimaPrep = "";                       // isca|iscas|comidas|bebidas
        public bool LimitarLances = true;
        public bool Sons = true;
        public bool Painel = false;
        public bool PainelFim = true, PainelComida = false, PainelRitmo = false, PainelArmadilhas = false;
        public int PainelCanto = 1;                          // em cima à direita
        public int PainelX = -1, PainelY = -1;               // -1: usa o canto
        public int PainelTam = 100;                          // %
        public string CopiaDia = "";                         // yyyy-MM-dd
        public int PredefVersao = 0;

        /// <summary>
        /// Lê o pesca.ini por cima dos valores de origem. Sem ficheiro, ou se não se ler, ficam os
        /// de origem; nomes desconhecidos e valores que não se lêem são ignorados.
        /// </summary>
        public static Config Carregar()
        {
            Config c = new Config();
            try
            {
                string f = Pasta.Ficheiro(FICHEIRO);
                if (!File.Exists(f)) { return c; }
                foreach (string cru in File.ReadAllText(f, Encoding.UTF8).Split('\n'))
                {
                    // Como o Predef.LerTexto: tira o '\r' e a marca de ordem de bytes, salta
                    // comentários e secções, e parte no primeiro '='.
                    string l = cru.Trim().TrimStart('\uFEFF');
                    if (l.Length == 0 || l[0] == ';' || l[0] == '[') { continue; }
                    int eq = l.IndexOf('=');
                    if (eq <= 0) { continue; }
                    c.PorValor(l.Substring(0, eq).Trim(), l.Substring(eq + 1).Trim());
                }
            }
            catch { }
            return c;
        }

        /// <summary>
        /// Escreve o pesca.ini inteiro, uma linha por campo. Um erro não chega a quem chamou.
        /// </summary>
        public void Guardar()
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("; PescaAuto - definicoes (nome=valor)");
                foreach (FieldInfo f in Campos()) { sb.AppendLine(f.Name + "=" + Valor(f.Name)); }
                Pasta.Escrever(Pasta.Ficheiro(FICHEIRO), sb.ToString(), new UTF8Encoding(false));
            }
            catch { }
        }

        /// <summary>
        /// O valor do campo em texto (números invariantes, sim/não como 1/0), ou null se não houver
        /// campo com esse nome.
        /// </summary>
        public string Valor(string nome)
        {
            FieldInfo f = Campo(nome);
            if (f == null) { return null; }
            object v = f.GetValue(this);
            if (v is bool) { return (bool)v ? "1" : "0"; }
            if (v is int) { return ((int)v).ToString(CultureInfo.InvariantCulture); }
            if (v is double) { return ((double)v).ToString("R", CultureInfo.InvariantCulture); }
            return (string)v ?? string.Empty;
        }

        /// <summary>
        /// Põe o campo a partir do texto que o Valor escreve. Devolve false para um nome que não
        /// existe, um valor null ou um número que não se lê, e nesses casos não muda nada.
        /// </summary>
        public bool PorValor(string nome, string valor)
        {
            FieldInfo f = Campo(nome);
            if (f == null || valor == null) { return false; }
            string t = valor.Trim();
            if (f.FieldType == typeof(string)) { f.SetValue(this, valor); return true; }
            if (f.FieldType == typeof(bool))
            {
                if (t != "1" && t != "0") { return false; }
                f.SetValue(this, t == "1");
                return true;
            }
            if (f.FieldType == typeof(int))
            {
                int i;
                if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out i)) { return false; }
                f.SetValue(this, i);
                return true;
            }
            double d;
            if (!double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) { return false; }
            f.SetValue(this, d);
            return true;
        }

        /// <summary>
        /// O campo público com este nome exacto (maiúsculas contam), ou null.
        /// </summary>
        static FieldInfo Campo(string nome)
        {
            if (string.IsNullOrEmpty(nome)) { return null; }
            return typeof(Config).GetField(nome, BindingFlags.Public | BindingFlags.Instance);
        }

        /// <summary>
        /// Os campos pela ordem em que estão declarados, que é a ordem das linhas do ficheiro.
        /// </summary>
        static List<FieldInfo> Campos()
        {
            List<FieldInfo> l = new List<FieldInfo>(typeof(Config).GetFields(BindingFlags.Public | BindingFlags.Instance));
            l.Sort((a, b) => a.MetadataToken.CompareTo(b.MetadataToken));
            return l;
        }
    }
}
