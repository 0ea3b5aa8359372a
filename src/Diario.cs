/*
 * Keeps a dated journal of game events. Each Evento is one row of a nine-column semicolon CSV, and
 * Diario holds the loaded rows in memory. A new event is appended to the file as it is added,
 * while a removal rewrites the whole file from the list, so the list is what counts. Evento also
 * turns its fields into short Portuguese sentences for display, with helpers that tidy names,
 * pluralise and group thousands.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace PescaAuto
{
    // o livro onde fica escrito cada coisa que se apanha, se vende, se compra, se perde.
    // o stock e a oficina fiam a conta, mas nao se lembram do dia e da hora; este
    // ficheiro lembra.
    public class Evento
    {
        /// <summary>
        /// Stamped from DiaRegisto.Registo when the event is created; DeCsv replaces it with the
        /// stored time.
        /// </summary>
        public DateTime Quando = DiaRegisto.Registo;
        public string Tipo = string.Empty;   // pesca, venda, compra, perda, roubo, recolha, feito, gasto, entrada, acerto, reciclagem
        public string Cat = string.Empty;    // peixe, isca, item, material, armadilha, cana, licenca, fabrico
        public string Nome = string.Empty;
        public int Qtd;
        public long Valor;
        public string Sessao = string.Empty;
        public string Isca = string.Empty;
        public string Nota = string.Empty;    // motivo do acerto, ou outra nota do evento

        public Evento() { }

        /// <summary>
        /// Null becomes empty, and semicolons and line breaks are replaced, so a field can never
        /// split into extra columns or rows.
        /// </summary>
        private static string Campo(string x) { return (x ?? string.Empty).Replace(";", ",").Replace("\n", " ").Replace("\r", " "); }

        /// <summary>
        /// Seconds precision in invariant format, the exact format DeCsv expects.
        /// </summary>
        public string ParaCsv()
        {
            return Quando.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + ";" +
                Campo(Tipo) + ";" + Campo(Cat) + ";" + Campo(Nome) + ";" + Qtd + ";" + Valor + ";" +
                Campo(Sessao) + ";" + Campo(Isca) + ";" + Campo(Nota);
        }

        public static Evento DeCsv(string l)
        {
            string[] c = l.Split(';');
            // A row needs at least six columns; shorter rows, and rows whose time doesn't parse
            // exactly, give null and the loader skips them.
            if (c.Length < 6) return null;
            Evento e = new Evento();
            DateTime d;
            if (!DateTime.TryParseExact(c[0], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) return null;
            e.Quando = d;
            e.Tipo = c[1]; e.Cat = c[2]; e.Nome = c[3];
            e.Qtd = Pasta.I(c[4]);
            e.Valor = (long)Pasta.D(c[5]);
            // Older rows with fewer than nine columns load with an empty session, bait or note.
            if (c.Length > 6) e.Sessao = c[6];
            if (c.Length > 7) e.Isca = c[7];
            if (c.Length > 8) e.Nota = c[8];
            return e;
        }

        // a forma como se conta em voz alta
        public string Frase()
        {
            // Only the name shown is tidied; quantities and values are used as stored.
            string n = Bonito(Nome);
            switch (Tipo)
            {
                case "pesca": return "Apanhei " + Qtd + " · " + n;
                case "venda": return "Vendi " + Qtd + " · " + n + " por " + Mil(Valor);
                case "compra": return "Comprei " + Qtd + " · " + n + " por " + Mil(Valor);
                // A loss whose note is "policia" gets its own wording.
                case "perda": return (Nota == "policia" ? "A polícia levou " : "Perdi ") + Qtd + " · " + n;
                case "roubo": return "Roubaram " + Qtd + " armadilha" + (Qtd == 1 ? "" : "s");
                case "recolha": return "Recolhi " + Qtd + " caranguejos das armadilhas";
                case "feito": return "Fiz " + Qtd + " · " + n;
                case "gasto": return "Gastei " + Qtd + " · " + n + " a pescar";
                case "entrada": return "Juntei " + Qtd + " · " + n + " que já tinha";
                case "acerto": return "Corrigi " + n + ": " + Nota;
                case "reciclagem": return "Reciclei " + Qtd + " · " + n + (Nota.Length > 0 ? " → " + Nota : "");
            }
            // Unknown types fall back to the raw type, quantity and name.
            return Tipo + " " + Qtd + " " + n;
        }

        // os nomes que ganham acento na apresentacao
        private static readonly string[,] ACENTOS = {
            {"tubarao", "tubarão"}, {"salmao", "salmão"}, {"camarao", "camarão"},
            {"peixe espada", "peixe-espada"} };

        public static string Quantos(int n, string nome)
        {
            string p = Bonito(nome).ToLower();
            // Lowercases the tidied name and adds "s" for every count but 1, unless it already
            // ends in one: 0 and "salmao" give "0 salmãos".
            if (n != 1 && p.Length > 0 && !p.EndsWith("s")) p += "s";
            return n + " " + p;
        }

        public static string Mil(long v)
        {
            // Groups thousands with dots and puts the sign in front: -1234567 gives "-1.234.567".
            string s = Math.Abs(v).ToString("#,##0", CultureInfo.InvariantCulture).Replace(",", ".");
            return (v < 0 ? "-" : "") + s;
        }

        // o nome do jogo vem com "_": na apresentacao troca-se por espaco, poem-se os
        // acentos e a maiuscula.  so a apresentacao: a conta continua.
        public static string Bonito(string nome)
        {
            if (string.IsNullOrEmpty(nome)) return string.Empty;
            string s = nome.Replace('_', ' ');
            // Each pattern matches anywhere, in any case, and is replaced by the lowercase
            // accented form: "TUBARAO_TIGRE" becomes "tubarão TIGRE".
            for (int i = 0; i < ACENTOS.GetLength(0); i++)
                s = System.Text.RegularExpressions.Regex.Replace(s, ACENTOS[i, 0], ACENTOS[i, 1],
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // Only the first character is raised, giving "Tubarão TIGRE" in that example; the rest
            // keeps its case.
            return char.ToUpper(s[0]) + s.Substring(1);
        }
    }

    public class Diario
    {
        public const string FICHEIRO = "pesca_diario.csv";
        private const string CAB = "quando;tipo;categoria;nome;quantidade;valor;sessao;isca;nota";

        /// <summary>
        /// Kept in file order, then in the order events are added.
        /// </summary>
        public readonly List<Evento> Lista = new List<Evento>();
        public string Ficheiro = FICHEIRO;

        public static Diario Carregar() { return Carregar(FICHEIRO); }
        public static Diario Carregar(string ficheiro)
        {
            Diario d = new Diario();
            d.Ficheiro = ficheiro;
            // A file that can't be read stops the load: an empty diary would be written over it
            // at the next removal.
            string p = Pasta.Ficheiro(ficheiro);
            if (!File.Exists(p)) return d;
            foreach (string l in File.ReadAllLines(p, Encoding.UTF8))
            {
                // Skips blank lines, the header and, through DeCsv, any row that doesn't
                // parse.
                if (l.Length == 0 || l.StartsWith("quando;")) continue;
                Evento e = Evento.DeCsv(l);
                if (e != null) d.Lista.Add(e);
            }
            return d;
        }

        public Evento Juntar(string tipo, string cat, string nome, int qtd, long valor, string sessao, string isca, string nota)
        {
            Evento e = new Evento();
            e.Tipo = tipo; e.Cat = cat; e.Nome = nome; e.Qtd = qtd; e.Valor = valor;
            // A null session, bait or note becomes empty; the event is stored and written at once.
            e.Sessao = sessao ?? string.Empty; e.Isca = isca ?? string.Empty; e.Nota = nota ?? string.Empty;
            Juntar(e);
            return e;
        }

        public void Juntar(Evento e)
        {
            // The event stays in the list even if the file append fails, since errors are ignored;
            // the header is written only when the file is created.
            Lista.Add(e);
            try
            {
                string p = Pasta.Ficheiro(Ficheiro);
                bool primeira = !File.Exists(p);
                File.AppendAllText(p, (primeira ? CAB + "\n" : string.Empty) + e.ParaCsv() + "\n", new UTF8Encoding(false));
            }
            catch { }
        }

        // quando se muda ou estorna um dia inteiro: o ficheiro vale o que a lista diz
        public void Reescrever()
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                // Writes the header and every event in list order, replacing the file through
                // Pasta.Escrever.
                sb.Append(CAB).Append("\n");
                foreach (Evento e in Lista) sb.Append(e.ParaCsv()).Append("\n");
                Pasta.Escrever(Pasta.Ficheiro(Ficheiro), sb.ToString(), new UTF8Encoding(false));
            }
            catch { }
        }

        public bool Tirar(Evento e)
        {
            // Removal is by reference, since Evento does not override Equals; the file is
            // rewritten only when something was removed.
            if (!Lista.Remove(e)) return false;
            Reescrever();
            return true;
        }

        public List<Evento> Ultimos(int n)
        {
            List<Evento> r = new List<Evento>();
            // Newest first, at most n; an n of zero or less gives an empty list.
            for (int i = Lista.Count - 1; i >= 0 && r.Count < n; i--) r.Add(Lista[i]);
            return r;
        }
    }
}
