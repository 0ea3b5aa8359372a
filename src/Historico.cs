/*
 * The history of fishing sessions, one Linha per session, kept in pesca_sessoes.csv beside the
 * program. The file is a fourteen-column semicolon CSV in the same form as the diary: a header
 * line, the start time in invariant format, UTF-8 without a byte-order mark. A new session is
 * appended to the file, and any other change rewrites the whole file from the list. The list is
 * kept in order of start time, earliest first. A line's total cost and real profit are worked out
 * from its stored amounts and are not stored.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace PescaAuto
{
    // cada sessao de pesca: quanto durou, o que gastou e, depois de dizeres o que
    // apanhaste, quanto rendeu.
    public class Historico
    {
        private const string FICHEIRO = "pesca_sessoes.csv";
        private const string CAB = "quando;id;isca;lances;minutos;verdes;disparos;motivo;custoiscas;custocana;bruto;emiscas;apanhados;registado";

        public class Linha
        {
            public string Id = string.Empty;        // yyyyMMddHHmmss[a-z], + "m" se registada a mao
            public DateTime Inicio;
            public string Isca = string.Empty;
            public int Lances, Minutos, Verdes, Disparos;
            public string Motivo = string.Empty;
            public long CustoIscas;                 // as iscas gastas, pelo que custaram
            public long CustoCana;                  // o desgaste das canas nesta sessao
            public long Bruto;                      // o que se apanhou, ao preco mostrado
            public long EmIscas;                    // parte do custo que passou para as iscas apanhadas
            public int Apanhados;
            public bool Registado;                  // ja disseste o que apanhaste

            public long CustoTotal { get { return CustoIscas + CustoCana; } }
            public long LucroReal { get { return Bruto + EmIscas - CustoTotal; } }

            // como no Diario: nem ';' nem mudancas de linha dentro de um campo
            private static string Campo(string x) { return (x ?? string.Empty).Replace(";", ",").Replace("\n", " "); }

            internal string ParaCsv()
            {
                return Inicio.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + ";" +
                    Campo(Id) + ";" + Campo(Isca) + ";" + Lances + ";" + Minutos + ";" + Verdes + ";" + Disparos + ";" +
                    Campo(Motivo) + ";" + CustoIscas + ";" + CustoCana + ";" + Bruto + ";" + EmIscas + ";" +
                    Apanhados + ";" + (Registado ? "1" : "0");
            }

            // linha curta ou data que nao se le: null, e quem carrega salta-a
            internal static Linha DeCsv(string s)
            {
                string[] c = s.Split(';');
                if (c.Length < 14) return null;
                DateTime d;
                if (!DateTime.TryParseExact(c[0], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) return null;
                Linha l = new Linha();
                l.Inicio = d;
                l.Id = c[1]; l.Isca = c[2];
                l.Lances = Pasta.I(c[3]); l.Minutos = Pasta.I(c[4]);
                l.Verdes = Pasta.I(c[5]); l.Disparos = Pasta.I(c[6]);
                l.Motivo = c[7];
                l.CustoIscas = (long)Pasta.D(c[8]); l.CustoCana = (long)Pasta.D(c[9]);
                l.Bruto = (long)Pasta.D(c[10]); l.EmIscas = (long)Pasta.D(c[11]);
                l.Apanhados = Pasta.I(c[12]);
                l.Registado = Pasta.I(c[13]) != 0;
                return l;
            }
        }

        /// <summary>
        /// By start time, earliest first; sessions with the same start keep the order they came in.
        /// </summary>
        public readonly List<Linha> Linhas = new List<Linha>();

        public static Historico Carregar()
        {
            Historico h = new Historico();
            // um ficheiro que nao se le para o arranque: a lista vazia ia por cima dele
            string p = Pasta.Ficheiro(FICHEIRO);
            if (!File.Exists(p)) return h;
            foreach (string s in File.ReadAllLines(p, Encoding.UTF8))
            {
                // linhas vazias, o cabecalho e as que nao se leem ficam de fora
                if (s.Length == 0 || s.StartsWith("quando;")) continue;
                Linha l = Linha.DeCsv(s);
                if (l != null) h.Linhas.Add(l);
            }
            h.Ordenar();
            return h;
        }

        // a sessao mais antiga que ainda espera pelo que apanhaste
        public Linha PorRegistar()
        {
            foreach (Linha l in Linhas) if (!l.Registado) return l;
            return null;
        }

        public Linha Achar(string id)
        {
            foreach (Linha l in Linhas) if (l.Id == id) return l;
            return null;
        }

        public void Juntar(Linha l)
        {
            // na lista fica no sitio da sua hora (uma pesca registada a mao pode ser de outro
            // dia); no ficheiro vai para o fim, e o Carregar volta a ordenar
            int i = Linhas.Count;
            while (i > 0 && Linhas[i - 1].Inicio > l.Inicio) i--;
            Linhas.Insert(i, l);
            try
            {
                string p = Pasta.Ficheiro(FICHEIRO);
                bool primeira = !File.Exists(p);
                File.AppendAllText(p, (primeira ? CAB + "\n" : string.Empty) + l.ParaCsv() + "\n", new UTF8Encoding(false));
            }
            catch { }
        }

        // o ficheiro vale o que a lista diz
        public void Reescrever()
        {
            // mudar o dia de uma sessao mexe no Inicio: volta a por por ordem
            Ordenar();
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.Append(CAB).Append("\n");
                foreach (Linha l in Linhas) sb.Append(l.ParaCsv()).Append("\n");
                Pasta.Escrever(Pasta.Ficheiro(FICHEIRO), sb.ToString(), new UTF8Encoding(false));
            }
            catch { }
        }

        // estavel: as da mesma hora ficam como estavam (cada uma so passa as mais tardias)
        private void Ordenar()
        {
            for (int i = 1; i < Linhas.Count; i++)
            {
                Linha l = Linhas[i];
                int j = i - 1;
                while (j >= 0 && Linhas[j].Inicio > l.Inicio) { Linhas[j + 1] = Linhas[j]; j--; }
                Linhas[j + 1] = l;
            }
        }
    }
}
