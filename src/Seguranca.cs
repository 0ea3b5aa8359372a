/*
 * Covers undo snapshots, a once-a-day rotating backup, a single-file text export and import,
 * synthesized alert tones and the dialog for entering a session's catch. Seguranca keeps one
 * static stack shared by every caller: Fotografar must run before a data change so that Anular can
 * pop that snapshot and write it back, and Importar empties the stack once the data is replaced.
 * Sons builds WAV bytes in memory from note tables and plays them on a background thread. Apanhado
 * builds one row per species and item for the chosen bait and keeps running totals. When it closes
 * with OK, the caller reads Resultado, Isca and IscasGastas.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Media;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace PescaAuto {
	/// <summary>
	/// Foto dos dados ANTES de cada alteração, para o Ctrl+Z diferenciado e para
	/// não se perder nada por uma opção apertada sem querer.
	/// Só guarda aquilo que é dado: as coisas da interface têm a sua própria forma de voltar atrás.
	/// </summary>
	public static class Seguranca {
		/// <summary>
		/// The data files that are snapshotted for undo, copied daily, exported and replaced on
		/// import; the config file is added to this list only through Juntos.
		/// </summary>
		public static readonly string[] FICHEIROS = new string[] {
			"pesca_stock.txt", "pesca_movimentos.csv", "pesca_oficina.txt",
			"pesca_oficina.csv", "pesca_diario.csv", "pesca_sessoes.csv"
		};
		/// <summary>As definições têm de ir juntas: a tabela de arvorismo, as receitas e os
		/// hábitos por jogador andam com as listas que apontam para elas.</summary>
		public static readonly string[] CAMPOS = new string[] {
			"Canas","Especies","Itens","PrecosMeus","PrecoCana","IscaSessao","Comidas","Bebidas",
			"ArmadilhasDesde","PrecoArmadilha","TaxaCana","TaxaArmadilha",
			"FomeInicial","SedeInicial","FomeQuando"
		};

		/// <summary>
		/// One snapshot: Ficheiros maps each file name to its bytes, or to null if the file was
		/// absent; Campos maps each config key in CAMPOS to its string value.
		/// </summary>
		class Foto {
			public string Descricao = string.Empty;
			public DateTime Quando = DateTime.Now;
			public readonly Dictionary<string, byte[]> Ficheiros = new Dictionary<string, byte[]>();
			public readonly Dictionary<string, string> Campos = new Dictionary<string, string>();
		}
		/// <summary>
		/// Newest snapshot is at the end; once there are more than MAX_FOTOS, the oldest at index 0
		/// is dropped.
		/// </summary>
		static readonly List<Foto> pilha = new List<Foto>();
		const int MAX_FOTOS = 20;

		/// <summary>Tira a foto. O que estiver indisponível guarda-se a vazio: null quer
		/// dizer «esta coisa não existia».</summary>
		public static void Fotografar(string descricao, Config c) {
			// A file that can't be read is left out of the snapshot, so undo leaves it as it is,
			// and the snapshot is still pushed, so the next undo takes back this change.
			try {
				Foto f = new Foto();
				f.Descricao = descricao ?? string.Empty;
				foreach (string n in FICHEIROS) {
					string p = Pasta.Ficheiro(n);
					try { f.Ficheiros[n] = File.Exists(p) ? File.ReadAllBytes(p) : null; } catch { }
				}
				// With a null config the snapshot has no fields, so undoing it leaves the
				// configuration as it is.
				if (c != null)
					foreach (string k in CAMPOS) f.Campos[k] = c.Valor(k);
				// Example: the 21st call pushes and then removes index 0, leaving 20 snapshots.
				pilha.Add(f);
				while (pilha.Count > MAX_FOTOS) pilha.RemoveAt(0);
			} catch { }
		}

		public static int QuantosAnular { get { return pilha.Count; } }
		/// <summary>
		/// The description Anular would report next, or an empty string when there is nothing to
		/// undo.
		/// </summary>
		public static string ProximoAnular { get { return pilha.Count == 0 ? string.Empty : pilha[pilha.Count - 1].Descricao; } }

		/// <summary>Desfaz a última alteração e devolve a descrição do que desfez.</summary>
		public static bool Anular(Config c, out string oque) {
			oque = string.Empty;
			if (pilha.Count == 0) return false;
			// The snapshot is popped before anything is restored, so a failed restore still uses
			// it up; per-file errors are swallowed so the other files are still written.
			Foto f = pilha[pilha.Count - 1];
			pilha.RemoveAt(pilha.Count - 1);
			foreach (KeyValuePair<string, byte[]> par in f.Ficheiros) {
				string p = Pasta.Ficheiro(par.Key);
				try {
					// A null entry means the file did not exist when the snapshot was taken, so
					// undo deletes any file created since.
					if (par.Value == null) { if (File.Exists(p)) File.Delete(p); }
					else Pasta.Escrever(p, par.Value);
				} catch { }
			}
			// Config values go back through PorValor only; Anular does not call Guardar, so saving
			// them is left to the caller.
			if (c != null)
				foreach (KeyValuePair<string, string> par in f.Campos) c.PorValor(par.Key, par.Value);
			oque = f.Descricao;
			return true;
		}

		/// <summary>Depois de uma importação a pilha passa a dizer respeito a uma realidade
		/// que já não existe: desfazer o que se fazia antes traria um estado que não se viveu.</summary>
		public static void EsquecerAnular() { pilha.Clear(); }

		/// <summary>
		/// Both the daily copies and the pre-import copies live in this subfolder of the data
		/// folder.
		/// </summary>
		public static string PastaCopias { get { return Pasta.Ficheiro("copias"); } }

		/// <summary>Cópia antes da primeira gravação de cada dia, a 30 cópias em rotação.
		/// O primeiro ficheiro que se estraga é o histórico, por isso não chega copiar o resto.</summary>
		public static bool CopiaDoDia(Config c) {
			// The invariant yyyy-MM-dd key serves as the marker in CopiaDia and as the folder
			// name, and its ordinal order is also its chronological order.
			string hoje = DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
			// Already copied today means false with no disk access; with a null config every call
			// copies again, overwriting today's folder.
			if (c != null && c.CopiaDia == hoje) return false;
			try {
				bool algum = false;
				foreach (string n in FICHEIROS) if (File.Exists(Pasta.Ficheiro(n))) algum = true;
				if (!algum) return false;   // nem registo ainda: não há nada para guardar
				string destino = Path.Combine(PastaCopias, hoje);
				Directory.CreateDirectory(destino);
				// pesca.ini is copied too, and overwrite is on, so a repeat on the same day
				// replaces that day's files.
				foreach (string n in Juntos()) {
					string p = Pasta.Ficheiro(n);
					if (File.Exists(p)) File.Copy(p, Path.Combine(destino, n), true);
				}
				List<string> dias = new List<string>();
				foreach (string p in Directory.GetDirectories(PastaCopias)) {
					string nome = Path.GetFileName(p);
					// Only folders named exactly like a date are rotated, so the antes-de-importar
					// folders are never removed here.
					if (Regex.IsMatch(nome, @"^\d{4}-\d{2}-\d{2}$")) dias.Add(p);
				}
				dias.Sort(StringComparer.Ordinal);
				// Example: with 32 dated folders, i runs over 0 and 1, deleting the two oldest and
				// keeping 30.
				for (int i = 0; i < dias.Count - 30; i++) {
					try { Directory.Delete(dias[i], true); } catch { }
				}
				// The marker is saved only after the copy succeeds; any exception returns false
				// without setting it, so the next call tries again.
				if (c != null) { c.CopiaDia = hoje; c.Guardar(); }
				return true;
			} catch { return false; }
		}

		/// <summary>
		/// The data files followed by pesca.ini; used by the backups, by export, and as the list of
		/// names import accepts.
		/// </summary>
		static IEnumerable<string> Juntos() {
			foreach (string n in FICHEIROS) yield return n;
			yield return "pesca.ini";
		}

		// --- exportar / importar ---

		const string CAB = "PESCAAUTO-DADOS 1";

		/// <summary>O registo num único ficheiro de texto, em base64: não precisa de biblioteca
		/// nenhuma para embrulhar, abre num bloco de notas e chega com o correio.</summary>
		public static int Exportar(string destino) {
			// Format: the header line, a line starting with ';', then for each existing file a "@@
			// name" line followed by its bytes as one base64 line. Missing files are skipped, and
			// the return value counts the files written.
			StringBuilder sb = new StringBuilder();
			sb.AppendLine(CAB);
			sb.AppendLine("; exportado em " + DateTime.Now.ToString("dd/MM/yyyy HH:mm"));
			int n = 0;
			foreach (string nome in Juntos()) {
				string p = Pasta.Ficheiro(nome);
				if (!File.Exists(p)) continue;
				sb.AppendLine("@@ " + nome);
				sb.AppendLine(Convert.ToBase64String(File.ReadAllBytes(p)));
				n++;
			}
			// Written as UTF-8 without a byte order mark, so the first line compares equal to CAB
			// when read back.
			File.WriteAllText(destino, sb.ToString(), new UTF8Encoding(false));
			return n;
		}

		/// <summary>Lê o ficheiro sem escrever NADA: o que traz fica à parte até se escolher.</summary>
		public static Dictionary<string, byte[]> Ler(string origem) {
			// Only the trimmed first line is checked against CAB; nothing on disk is touched here.
			string[] linhas = File.ReadAllLines(origem, Encoding.UTF8);
			if (linhas.Length == 0 || linhas[0].Trim() != CAB)
				throw new InvalidDataException("Este ficheiro não é uma exportação da Pesca Auto.");
			Dictionary<string, byte[]> dados = new Dictionary<string, byte[]>();
			HashSet<string> conhecidos = new HashSet<string>(Juntos());
			for (int i = 1; i < linhas.Length; i++) {
				// Lines without the "@@ " marker, including the ';' comment, are ignored.
				if (!linhas[i].StartsWith("@@ ")) continue;
				string nome = linhas[i].Substring(3).Trim();
				// Unknown names and a marker on the last line are skipped. The i++ below steps
				// over the payload so it is never read as a marker. A repeated name keeps the
				// later payload, and bad base64 throws from Convert.
				if (!conhecidos.Contains(nome) || i + 1 >= linhas.Length) continue;
				dados[nome] = Convert.FromBase64String(linhas[i + 1].Trim());
				i++;
			}
			// A file with a valid header but no recognized sections is rejected.
			if (dados.Count == 0) throw new InvalidDataException("O ficheiro está vazio.");
			return dados;
		}

		/// <summary>
		/// Takes the dictionary from Ler. Current files, config included, are first copied to a
		/// timestamped folder. Then each data file is written if present or deleted if absent, so
		/// the data files end up matching the export exactly.
		/// </summary>
		public static void Importar(Dictionary<string, byte[]> dados) {
			// 1.º guarda o que havia a parte: a importação é das coisas mais fáceis de lamentar
			string antes = Path.Combine(PastaCopias, "antes-de-importar-" + DateTime.Now.ToString("yyyy-MM-dd-HHmmss"));
			// The name carries a time suffix, so it does not match the date pattern and daily
			// rotation never deletes it.
			Directory.CreateDirectory(antes);
			foreach (string n in Juntos()) {
				string p = Pasta.Ficheiro(n);
				if (File.Exists(p)) File.Copy(p, Path.Combine(antes, n), true);
			}
			foreach (string n in FICHEIROS) {
				string p = Pasta.Ficheiro(n);
				if (dados.ContainsKey(n)) Pasta.Escrever(p, dados[n]);
				else if (File.Exists(p)) File.Delete(p);
			}
			// a configuração só entra se veio: um registo de outro utilizador não arrasta a tabela de outro rio
			if (dados.ContainsKey("pesca.ini")) Pasta.Escrever(Pasta.Ficheiro("pesca.ini"), dados["pesca.ini"]);
			// Snapshots taken before the import would restore files from the replaced data.
			EsquecerAnular();
		}
	}

	public static class Sons {
		// As notas de cada som, aos pares: frequência em Hz e duração em ms.
		// Frequência 0 é uma pausa.
		static int[] Notas(Som s) {
			// Example Som.Fim: 880, 660 and 440 Hz separated by 40 ms of silence. Any other value
			// gets a single 600 Hz, 150 ms note.
			switch (s) {
				case Som.Ultimo:  return new int[] { 660, 120, 0, 40, 880, 180 };
				case Som.Fim:     return new int[] { 880, 140, 0, 40, 660, 140, 0, 40, 440, 260 };
				case Som.Comida:  return new int[] { 392, 160, 0, 90, 392, 160 };
				case Som.Iscas:   return new int[] { 740, 220 };
				default:          return new int[] { 600, 150 };
			}
		}

		/// <summary>As mesmas notas em WAV (22050 Hz, 16 bits, mono).</summary>
		public static byte[] Wav(Som s) {
			int[] n = Notas(s);
			int total = 0;
			// Uses the same integer expression as the per-note loop, so the header length matches
			// the samples written. Example Som.Ultimo: 2646 + 882 + 3969 = 7497 samples, giving
			// 14994 data bytes.
			for (int i = 1; i < n.Length; i += 2) total += 22050 * n[i] / 1000;
			using (MemoryStream ms = new MemoryStream())
			using (BinaryWriter w = new BinaryWriter(ms)) {
				// Standard 44-byte PCM header: the RIFF size is 36 plus the data bytes, and
				// BinaryWriter writes each char here as one ASCII byte.
				w.Write(new char[] { 'R', 'I', 'F', 'F' }); w.Write(36 + total * 2);
				w.Write(new char[] { 'W', 'A', 'V', 'E', 'f', 'm', 't', ' ' });
				// fmt chunk: 16-byte body, format 1 (PCM) and one channel, then 22050 samples per
				// second, 44100 bytes per second, 2-byte blocks and 16 bits.
				w.Write(16); w.Write((short)1); w.Write((short)1);
				w.Write(22050); w.Write(44100); w.Write((short)2); w.Write((short)16);
				w.Write(new char[] { 'd', 'a', 't', 'a' }); w.Write(total * 2);
				for (int j = 0; j < n.Length; j += 2) {
					int f = n[j];
					int amostras = 22050 * n[j + 1] / 1000;
					for (int i = 0; i < amostras; i++) {
						// Gain rises linearly from 0 over the first 264.6 samples of each note,
						// falls the same way over the last ones and is 1 in between, softening the
						// note edges.
						double envol = Math.Min(1.0, Math.Min(i, amostras - i) / 264.6);
						// Phase restarts at each note; the peak is 0.35 of full scale, and pauses
						// write zeros.
						double amostra = f > 0 ? Math.Sin(2 * Math.PI * f * i / 22050) * 0.35 * envol : 0;
						w.Write((short)(amostra * 32767));
					}
				}
				w.Flush();
				return ms.ToArray();
			}
		}

		public static void Tocar(Som s, bool ligado) {
			if (!ligado) return;
			// Playback is on a background thread so PlaySync does not block the interface or keep
			// the process alive; if it fails, the system asterisk sound plays instead.
			Thread t = new Thread(delegate() {
				try {
					using (MemoryStream ms = new MemoryStream(Wav(s)))
					using (SoundPlayer p = new SoundPlayer(ms)) p.PlaySync();
				} catch {
					try { System.Media.SystemSounds.Asterisk.Play(); } catch { }
				}
			});
			t.IsBackground = true; t.Start();
		}
	}

	/// <summary>
	/// A pesca do que saiu na sessão. Aqui É que se perguntam os preços: se o catálogo
	/// tivesse tudo, era só somar.
	/// </summary>
	public class Apanhado : Form {
		/// <summary>
		/// One row per species or item: its name, whether it is an item, and its label, quantity,
		/// price and value controls.
		/// </summary>
		class Linha { public string Nome = string.Empty; public bool Item; public Label Rot; public NumericUpDown Qtd; public NumericUpDown Preco; public Label Val; }
		readonly List<Linha> linhas = new List<Linha>();
		readonly Config cfg; readonly Stock stock; readonly Contas contas;
		/// <summary>
		/// True when no history line is given: manual entry mode, with the bait combo and the
		/// spent-bait counter.
		/// </summary>
		readonly bool aMao;
		/// <summary>
		/// The count the app recorded: Verdes when positive, otherwise Disparos, and 0 in manual
		/// mode.
		/// </summary>
		readonly int contados;
		Panel lista;
		Label lFalta, lTotal, lSemItens;
		ComboBox cbIsca;
		NumericUpDown nGastas;
		TextBox tNovo; NumericUpDown nNovo;
		/// <summary>
		/// Outputs for the caller, meaningful only after the dialog returns OK.
		/// </summary>
		public int IscasGastas;
		public string Isca = string.Empty;
		public readonly List<Operacoes.Apanha> Resultado = new List<Operacoes.Apanha>();

		public Apanhado(Config c, Stock s, Contas ct, Historico.Linha l, string iscaAMao) {
			cfg = c; stock = s; contas = ct; aMao = l == null;
			Isca = aMao ? iscaAMao : l.Isca;
			contados = aMao ? 0 : (l.Verdes > 0 ? l.Verdes : l.Disparos);
			// cabe tudo sem scroll na maioria dos casos
			int linhasN = Catalogo.Da(c, Isca).Count + (Catalogo.DaItens(c, Isca)
				? Catalogo.Nomes(c.Itens).Count + 4 : 0);
			// Manual mode is always 640 high; otherwise 32 per row plus margins, clamped to 330 to
			// 640. Example: five species and no items give 190 + 160 + 20 = 370.
			int alt = aMao ? 640 : Math.Max(330, Math.Min(640, 190 + linhasN * 32 + 20));
			Janela.Preparar(this, aMao ? "Registar uma pesca à mão" : "O que apanhaste?", 520, alt);
			int y = 14;
			if (aMao) {
				Controls.Add(Uf.Rot("Pescaste sem a app? Escreve aqui o que apanhaste.", Uf.E(16), Uf.E(y), Uf.E(488), Tema.Texto, 10f, FontStyle.Bold));
				y += 36;
				Controls.Add(Uf.Rot("Com que isca", Uf.E(16), Uf.E(y + 3), Uf.E(130)));
				cbIsca = Uf.Combo(Uf.E(150), Uf.E(y), Uf.E(150), null);
				foreach (string n in Catalogo.Iscas(c)) cbIsca.Items.Add(n);
				// Selects the given bait if listed, otherwise the first entry, since IndexOf
				// returns -1.
				int i = Math.Max(0, cbIsca.Items.IndexOf(Isca));
				if (cbIsca.Items.Count > 0) cbIsca.SelectedIndex = Math.Min(i, cbIsca.Items.Count - 1);
				// Changing bait rebuilds every row, discarding the quantities typed so far.
				cbIsca.SelectedIndexChanged += delegate {
					Isca = cbIsca.SelectedItem.ToString();
					Encher();
				};
				Controls.Add(cbIsca);
				y += 34;
				Controls.Add(Uf.Rot("Iscas que gastaste", Uf.E(16), Uf.E(y + 3), Uf.E(130)));
				nGastas = Uf.Num(Uf.E(150), Uf.E(y), Uf.E(100), 0, 99999, 0, 0, "Saem das tuas iscas, com o que te custaram");
				Controls.Add(nGastas);
				Controls.Add(Uf.Rot("saem das tuas iscas", Uf.E(260), Uf.E(y + 3), Uf.E(240), Tema.Apagado, 8.5f, FontStyle.Italic));
				y += 40;
			} else {
				string cab = l.Inicio.ToString("HH:mm") + "  ·  " + MainForm.Relogio(TimeSpan.FromMinutes(l.Minutos)) + "  ·  com " + Isca.ToLower();
				Controls.Add(Uf.Rot("Sessão das " + cab, Uf.E(16), Uf.E(y), Uf.E(488), Tema.Texto, 10.5f, FontStyle.Bold));
				y += 28;
				Controls.Add(Uf.Rot(contados > 0 ? "A app contou " + contados + " peixe" + (contados == 1 ? "" : "s") + ". Diz quantos foram de cada."
					: "Diz quantos apanhaste de cada.", Uf.E(16), Uf.E(y), Uf.E(488), Tema.Fraco, 9f, FontStyle.Regular));
				y += 30;
			}
			// cabeçalho das colunas
			Label hNome = Uf.RotFraco("", Uf.E(16), Uf.E(y), Uf.E(200));
			Label hQtd = Uf.RotFraco("Quantos", Uf.E(222), Uf.E(y), Uf.E(80));
			Label hPre = Uf.RotFraco("Preço de cada", Uf.E(308), Uf.E(y), Uf.E(100));
			Label hVal = Uf.RotFraco("Vale", Uf.E(412), Uf.E(y), Uf.E(88)); hVal.TextAlign = ContentAlignment.MiddleRight;
			Controls.Add(hNome); Controls.Add(hQtd); Controls.Add(hPre); Controls.Add(hVal);
			y += 24;
			// The list fills the space between the headers and the bottom 100 units kept for the
			// totals and buttons.
			lista = new Panel(); lista.Bounds = new Rectangle(Uf.E(0), Uf.E(y), Uf.E(520), Uf.E(alt - y - 100));
			lista.AutoScroll = true; lista.BackColor = Tema.Painel; Moldura.Ligar(lista);
			Controls.Add(lista);
			lFalta = Uf.Rot("", Uf.E(16), Uf.E(alt - 92), Uf.E(300), Tema.Amarelo, 10f, FontStyle.Bold);
			lTotal = Uf.Rot("", Uf.E(300), Uf.E(alt - 92), Uf.E(204), Tema.Texto, 10f, FontStyle.Bold);
			lTotal.TextAlign = ContentAlignment.MiddleRight;
			Controls.Add(lFalta); Controls.Add(lTotal);
			BotaoEscuro grav = Uf.Bot("Guardar", Uf.E(236), Uf.E(alt - 50), Uf.E(150), Uf.E(34), Tema.Verde);
			grav.Cheio = true; grav.Click += delegate { Guardar(); };
			BotaoEscuro can = Uf.Bot(aMao ? "Cancelar" : "Mais tarde", Uf.E(394), Uf.E(alt - 50), Uf.E(110), Uf.E(34), Tema.Fraco);
			can.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
			Controls.Add(grav); Controls.Add(can);
			// Escape acts as the cancel button.
			CancelButton = can;
			// Must run after lista, lFalta and lTotal exist, because Somar writes to them.
			Encher();
		}

		void Encher() {
			lista.SuspendLayout();
			// volta ao topo antes de refazer a lista
			lista.AutoScrollPosition = Point.Empty;
			// The controls are copied out first, then removed and disposed, so the collection is
			// not changed while being enumerated.
			List<Control> ant = new List<Control>();
			foreach (Control ct in lista.Controls) ant.Add(ct);
			lista.Controls.Clear();
			foreach (Control ct in ant) ct.Dispose();
			linhas.Clear();
			// Uses the order from contas when available, otherwise catalogue order.
			List<string> nomes = contas != null ? contas.Ordenar(Isca, Catalogo.Da(cfg, Isca)) : Catalogo.Da(cfg, Isca);
			int y = 0;
			foreach (string n in nomes) { Juntar(n, false, y); y += 32; }
			// com uma só espécie, pré-preenche o que a app contou
			if (linhas.Count == 1 && contados > 0) linhas[0].Qtd.Value = Math.Min(linhas[0].Qtd.Maximum, contados);
			if (Catalogo.DaItens(cfg, Isca)) {
				y += 8;
				lista.Controls.Add(Uf.Rot("OUTROS ITENS", Uf.E(16), Uf.E(y), Uf.E(300), Tema.Azul, 9f, FontStyle.Bold));
				y += 26;
				Label hAj = Uf.Rot("Colchão, motor e satélite só se vendem a jogadores e o preço varia: se não souberes, deixa 0.", Uf.E(16), Uf.E(y), Uf.E(484), Tema.Apagado, 8.5f, FontStyle.Italic);
				hAj.Height = Uf.E(34);
				lista.Controls.Add(hAj);
				y += 36;
				foreach (string n in Catalogo.Nomes(cfg.Itens)) { Juntar(n, true, y); y += 32; }
				// This note is added only when the item catalogue is empty.
				lSemItens = Uf.Rot(Catalogo.Nomes(cfg.Itens).Count == 0 ? "Ainda não há itens. Junta-os aqui em baixo." : "", Uf.E(16), Uf.E(y), Uf.E(480), Tema.Apagado, 8.5f, FontStyle.Italic);
				if (lSemItens.Text.Length > 0) { lista.Controls.Add(lSemItens); y += 26; }
				// os itens também se juntam aqui: não obriga a sair da sessão para isso
				lista.Controls.Add(Uf.Rot("Saiu outro item? Escreve o nome e quanto vale:", Uf.E(16), Uf.E(y), Uf.E(480), Tema.Apagado, 8.5f, FontStyle.Italic));
				y += 24;
				// tNovo and nNovo are recreated on every rebuild, and NovoItem reads the current
				// ones.
				tNovo = Uf.Txt(Uf.E(16), Uf.E(y + 2), Uf.E(286), string.Empty, "O nome do item, como aparece no jogo");
				nNovo = Uf.Num(Uf.E(308), Uf.E(y + 2), Uf.E(96), 0, 100000000, 0, 0, "Quanto vale cada um");
				BotaoEscuro jun = Uf.Bot("+ Juntar", Uf.E(412), Uf.E(y), Uf.E(88), Uf.E(28), Tema.Azul);
				jun.Font = Tema.F(9f, FontStyle.Bold);
				jun.Click += delegate { NovoItem(); };
				lista.Controls.Add(tNovo); lista.Controls.Add(nNovo); lista.Controls.Add(jun);
			}
			lista.ResumeLayout(true);
			Somar();
		}

		void Juntar(string nome, bool item, int y) {
			Linha l = new Linha(); l.Nome = nome; l.Item = item;
			Stock.Item comoIsca = stock.Achar(stock.Isca, nome);
			// The stock entry for the current stock bait wins when its price is positive.
			int pre = (comoIsca != null && comoIsca.Preco > 0) ? comoIsca.Preco : Catalogo.PrecoDe(cfg, nome);  // sem preço no stock, vale o do catálogo
			l.Rot = Uf.Rot(Evento.Bonito(nome), Uf.E(16), Uf.E(y + 3), Uf.E(200), Tema.Texto, 9.5f, FontStyle.Regular);
			l.Qtd = Uf.Num(Uf.E(222), Uf.E(y), Uf.E(80), 0, 100000, 0, 0, null);
			l.Preco = Uf.Num(Uf.E(308), Uf.E(y), Uf.E(96), 0, 100000000, pre, 0, "Se no jogo estiver a outro preço, muda aqui: a app lembra-se.");
			l.Val = Uf.Rot("-", Uf.E(412), Uf.E(y + 3), Uf.E(88), Tema.Fraco, 9.5f, FontStyle.Bold);
			l.Val.TextAlign = ContentAlignment.MiddleRight;
			// Any change recomputes every row and both totals.
			l.Qtd.ValueChanged += delegate { Somar(); };
			l.Preco.ValueChanged += delegate { Somar(); };
			lista.Controls.Add(l.Rot); lista.Controls.Add(l.Qtd); lista.Controls.Add(l.Preco); lista.Controls.Add(l.Val);
			linhas.Add(l);
		}

		void NovoItem() {
			// Separator characters become spaces, so "a|b" turns into "a b"; a name left empty
			// only returns focus.
			string nome = tNovo.Text.Replace('|', ' ').Replace(':', ' ').Replace(',', ' ').Replace('=', ' ').Replace(';', ' ').Replace('[', ' ').Replace(']', ' ').Trim();
			// o preço não se perde: antes de voltar a encher a lista, guarda-se o que está escrito no painel
			if (nome.Length == 0) { tNovo.Focus(); return; }
			// A name already present among species or items, ignoring case, is silently ignored.
			foreach (Linha x in linhas) if (string.Compare(x.Nome, nome, true) == 0) return;
			// The catalogue and config are saved at once, so the new item stays even if this
			// dialog is cancelled.
			cfg.Itens = Catalogo.PorPreco(cfg.Itens, nome, (int)nNovo.Value);
			cfg.Guardar();
			// Quantities and prices are kept by name across the rebuild and restored afterwards,
			// with prices clamped to the field maximum.
			Dictionary<string, decimal> qs = new Dictionary<string, decimal>(), ps = new Dictionary<string, decimal>();
			foreach (Linha x in linhas) { qs[x.Nome] = x.Qtd.Value; ps[x.Nome] = x.Preco.Value; }
			Encher();
			foreach (Linha x in linhas) {
				decimal v;
				if (qs.TryGetValue(x.Nome, out v)) x.Qtd.Value = v;
				if (ps.TryGetValue(x.Nome, out v)) x.Preco.Value = Math.Min(x.Preco.Maximum, v);
			}
		}

		void Somar() {
			int qt = 0; long vale = 0;
			foreach (Linha l in linhas) {
				// The product is long because 100000 × 100000000 = 10^13 does not fit in an int.
				int q = (int)l.Qtd.Value; long v = q * (long)l.Preco.Value;
				l.Val.Text = q > 0 ? Janela.Mil(v) : "-";
				l.Val.ForeColor = q > 0 ? Tema.Texto : Tema.Apagado;
				qt += q;
				// o que está no stock não conta para o total
				if (stock.Achar(stock.Isca, l.Nome) == null) vale += v;
			}
			lTotal.Text = vale > 0 ? "Vale " + Janela.Mil(vale) : string.Empty;
			if (contados > 0) {
				// Example: counted 10 and typed 7 shows "Faltam 3"; typed 12 shows "2 a mais do
				// que a app contou". Rows found in stock still count here.
				int falta = contados - qt;
				lFalta.Text = falta > 0 ? "Faltam " + falta : falta < 0 ? (-falta) + " a mais do que a app contou" : "Bate certo";
				lFalta.ForeColor = falta == 0 ? Tema.Verde : Tema.Amarelo;
			} else {
				lFalta.Text = qt > 0 ? qt + " no total" : string.Empty;
				lFalta.ForeColor = Tema.Fraco;
			}
		}

		void Guardar() {
			Resultado.Clear();
			int qt = 0;
			foreach (Linha l in linhas) {
				// Rows at zero are left out, so Resultado holds only what was caught.
				if (l.Qtd.Value <= 0) continue;
				Resultado.Add(new Operacoes.Apanha(l.Nome, (int)l.Qtd.Value, (int)l.Preco.Value));
				qt += (int)l.Qtd.Value;
			}
			// With nothing typed, manual mode closes as Cancel after confirming; a session
			// continues to OK with an empty Resultado.
			if (qt == 0) {
				if (Msg.Show(this, aMao ? "Não escreveste nada. Fechar?" : "Não escreveste nada. Queres registar esta sessão como \"não apanhei nada\"?",
					"Pesca Auto", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
				if (aMao) { DialogResult = DialogResult.Cancel; Close(); return; }
			} else if (contados > 0 && qt < contados) {
				if (Msg.Show(this, "A app contou " + contados + " e escreveste " + qt + ". Guardar assim mesmo?",
					"Pesca Auto", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
			}
			// Spent bait exists only in manual mode and is 0 for a recorded session.
			IscasGastas = nGastas == null ? 0 : (int)nGastas.Value;
			DialogResult = DialogResult.OK; Close();
		}
	}
}
