/*
 * Main window of the fishing helper. The constructor loads the saved data objects, hands them to
 * an Operacoes and an Engine, and hooks the hotkey and engine events. It then builds the pages
 * through Montar, lays them out on resize and scales them from bases recorded once by GuardarBase.
 * Engine events only fill fields or add to a locked list, so controls are never touched from
 * inside those handlers. Two timers then drive the window: one at 200 ms and one at 25 ms that
 * polls hotkeys. Closing stops the engine, records an unregistered session and saves.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace PescaAuto
{
	public partial class MainForm : Form
	{
		/// <summary>
		/// Left and right column controls of the Oficina page, handed to Centrar by that page's
		/// Resize handler; the other Esq/Dir list pairs work the same way for their pages.
		/// </summary>
		private readonly List<Control> ofiEsq = new List<Control>();

		private readonly List<Control> ofiDir = new List<Control>();

		private Label[] oMatNome = new Label[NMAT];

		private Label[] oMatQtd = new Label[NMAT];

		private Label[] oMatValor = new Label[NMAT];

		private NumericUpDown[] oMatPreco = new NumericUpDown[NMAT];

		private Label[] cNome = new Label[17];

		private Label[] cPreciso = new Label[17];

		private Label[] cTenho = new Label[17];

		private Label[] cFalta = new Label[17];

		private Label[] cCusto = new Label[17];

		private Label[] vNome = new Label[2];

		private Label[] vFazer = new Label[2];

		private Label[] vLoja = new Label[2];

		private Label[] vPoupa = new Label[2];

		private Label[] vCab = new Label[3];

		private string aguaAntes = string.Empty;

		private Label[] pNome = new Label[NPARTES];

		private Label[] pQtd = new Label[NPARTES];

		private Label[] pValor = new Label[NPARTES];

		private Label[] gNome = new Label[48];

		private Label[] gQtd = new Label[48];

		private Label[] gValor = new Label[48];

		private BotaoEscuro[] gVendi = new BotaoEscuro[48];

		private BotaoEscuro[] gPerdi = new BotaoEscuro[48];

		private string[] gCat = new string[48];

		private string[] gItem = new string[48];

		private Label[] xNome = new Label[NISCA];

		private Label[] xQtd = new Label[NISCA];

		private Label[] xCada = new Label[NISCA];

		private BotaoEscuro[] xComprei = new BotaoEscuro[NISCA];

		private BotaoEscuro[] xVendi = new BotaoEscuro[NISCA];

		/// <summary>
		/// Starts as a one-character NUL string, not empty, so it differs from an empty string.
		/// </summary>
		private string pendenteAntes = "\0";

		private BotaoEscuro[] bIsca = new BotaoEscuro[3];

		private Label[] lIscaCusto = new Label[3];

		private string[] nomeIsca = new string[3];

		private string painelAntes = string.Empty;

		private string segIsca = string.Empty;

		private int segVersao = -1;

		private string porqueLimite = string.Empty;

		private string valorIsca = string.Empty;

		private int valorVersao = -1;

		private readonly List<Control> resEsq = new List<Control>();

		private readonly List<Control> resDir = new List<Control>();

		private int resModo = 1;

		private BotaoEscuro[] rModo = new BotaoEscuro[4];

		private Label[] rCap = new Label[4];

		private Label[] rVal = new Label[4];

		private string rIscaDrop = "Truta";

		private BotaoEscuro[] rIscaB = new BotaoEscuro[3];

		private Label[] rdNome = new Label[NDROP];

		private Label[] rdPct = new Label[NDROP];

		private Label[] rdQtd = new Label[NDROP];

		private Barra[] rdBar = new Barra[NDROP];

		/// <summary>
		/// Messages raised through the engine's AoRegistar, added only while holding tranca.
		/// </summary>
		private readonly List<KeyValuePair<string, Nivel>> fila = new List<KeyValuePair<string, Nivel>>();

		private readonly object tranca = new object();

		private Label[] capMet = new Label[8];

		private Label[] valMet = new Label[8];

		private readonly List<Control> colEsq = new List<Control>();

		private readonly List<Control> colDir = new List<Control>();

		private readonly List<Control> advEsq = new List<Control>();

		private readonly List<Control> advDir = new List<Control>();

		private TextBox[] bNome = new TextBox[NLINHAS];

		private NumericUpDown[] bPreco = new NumericUpDown[NLINHAS];

		private NumericUpDown[] bQtd = new NumericUpDown[NLINHAS];

		private Label[] bTotal = new Label[NLINHAS];

		private readonly List<Control> balEsq = new List<Control>();

		private readonly List<Control> balDir = new List<Control>();

		private readonly List<Control> sesEsq = new List<Control>();

		private readonly List<Control> sesDir = new List<Control>();

		private Canas canasLista = new Canas();

		private readonly List<Control> stkEsq = new List<Control>();

		private readonly List<Control> stkDir = new List<Control>();

		private TextBox[] sNome = new TextBox[NSTOCK];

		private NumericUpDown[] sQtd = new NumericUpDown[NSTOCK];

		private NumericUpDown[] sPreco = new NumericUpDown[NSTOCK];

		private Label[] sValor = new Label[NSTOCK];

		private BotaoEscuro[] sVender = new BotaoEscuro[NSTOCK];

		private BotaoEscuro[] sComprar = new BotaoEscuro[NSTOCK];

		private BotaoEscuro[] iComprar = new BotaoEscuro[NISCA];

		private TextBox[] iNome = new TextBox[NISCA];

		private NumericUpDown[] iQtd = new NumericUpDown[NISCA];

		private NumericUpDown[] iBolso = new NumericUpDown[NISCA];

		private NumericUpDown[] iPreco = new NumericUpDown[NISCA];

		private CaixaEscura[] iVende = new CaixaEscura[NISCA];

		private Label[] iValor = new Label[NISCA];

		/// <summary>
		/// Starts true so closing the window before any session never records one; FormClosing
		/// records only when this is false.
		/// </summary>
		private bool sessaoRegistada = true;

		private readonly Dictionary<Control, Rectangle> baseB = new Dictionary<Control, Rectangle>();

		private readonly Dictionary<Control, Font> baseF = new Dictionary<Control, Font>();

		private readonly List<string> falhas = new List<string>();

		private readonly Dictionary<TabPage, bool> porArrumar = new Dictionary<TabPage, bool>();

		/// <summary>
		/// Layout scale worked out in the constructor from the screen DPI and working area; never
		/// below 1.
		/// </summary>
		private float dpiApp = 1f;

		private readonly List<string> regTecnico = new List<string>();

		private string canasSessaoTexto = string.Empty;

		private readonly Dictionary<TabPage, Panel> tapados = new Dictionary<TabPage, Panel>();

		private string licAntes = "\0";

		private string fimDica = string.Empty;

		private readonly List<Control> peiEsq = new List<Control>();

		private readonly List<Control> peiDir = new List<Control>();

		private readonly List<Control> ajuEsq = new List<Control>();

		private readonly List<Control> ajuDir = new List<Control>();

		private readonly List<Control> soDev = new List<Control>();

		private readonly Dictionary<Control, Point> posJog = new Dictionary<Control, Point>();

		private readonly Dictionary<Control, int> altJog = new Dictionary<Control, int>();

		private readonly Dictionary<Control, string> txtJog = new Dictionary<Control, string>();

		private readonly Dictionary<Control, Rectangle> baseDev = new Dictionary<Control, Rectangle>();

		private readonly Dictionary<Control, string> txtDev = new Dictionary<Control, string>();

		private readonly List<Control> soJog = new List<Control>();

		private Label[] guiaFeito = new Label[3];

		/// <summary>
		/// Lock and queue of their own, separate from tranca and fila.
		/// </summary>
		private readonly object trancaAvisos = new object();

		private readonly Queue<KeyValuePair<string, KeyValuePair<string, Tipo>>> filaAvisos = new Queue<KeyValuePair<string, KeyValuePair<string, Tipo>>>();

		private List<Evento> registosNaLista = new List<Evento>();

		public MainForm(Licenca l)
		{
			// A null licence is replaced by a new one that is started here; a supplied licence is
			// used as it is.
			Lic = l ?? new Licenca();
			if (l == null)
			{
				Lic.Arrancar();
			}

			cfg = Config.Carregar();
			stock = Stock.Carregar();
			hist = Historico.Carregar();
			// Only the workshop load falls back to an empty object on failure; a failing load of
			// config, stock, history or diary is not caught here and escapes the constructor.
			try
			{
				ofi = Oficina.Carregar();
			}
			catch
			{
				ofi = new Oficina();
			}
			diario = Diario.Carregar();
			op = new Operacoes(cfg, stock, ofi, hist, diario);

			string avisoPredef = null;
			if (!Edicao.Dev)
			{
				try
				{
					Predef.Pacote pacote = Predef.Ler();
					string resumo;
					if (Predef.Aplicar(cfg, stock, pacote, false, out resumo))
					{
						cfg.Guardar();
						stock.Guardar();
						avisoPredef = "predefinicoes aplicadas (" + pacote.Origem + "): " + resumo;
					}
				}
				catch
				{
				}
			}

			eng = new Engine(cfg);
			atalhos = new Atalhos();
			// Hotkeys are ignored while calibration runs or while a key is being requested.
			atalhos.Bloqueado = () => Calibrar.ACalibrar || aPedirChave;
			// Handler exceptions are reported through Falhou under the key name instead of leaving
			// the key poll.
			atalhos.AoArrancar += () =>
			{
				try
				{
					TeclaArrancar();
				}
				catch (Exception ex)
				{
					Falhou("F9", ex);
				}
			};
			atalhos.AoParar += () =>
			{
				try
				{
					TeclaParar();
				}
				catch (Exception ex)
				{
					Falhou("F10", ex);
				}
			};
			// These handlers only store values or queue messages, leaving the controls to code on
			// the form's own timers.
			eng.AoTerminarSessao += msg => fimPendente = msg;
			eng.AoAvisar += (titulo, texto, nivel) => Avisar(titulo, texto, TipoDe(nivel));
			eng.AoUltimoPeixe += () => somPendente = 1;
			eng.AoRegistar += (msg, nivel) =>
			{
				lock (tranca)
				{
					fila.Add(new KeyValuePair<string, Nivel>(msg, nivel));
				}
			};

			Uf.Estilo(Uf.Dicas);
			Text = Edicao.Dev ? "Pesca Auto  -  dev" : "Pesca Auto";
			try
			{
				if (Icones.Janela != null)
				{
					Icon = Icones.Janela;
				}
			}
			catch
			{
			}

			AutoScaleMode = AutoScaleMode.None;
			StartPosition = FormStartPosition.CenterScreen;
			Rectangle area = Screen.PrimaryScreen.WorkingArea;
			Tema.MedirDpi();
			// The scale is the smaller of the screen DPI and the width that fits a 1036-pixel
			// layout. It is floored to steps of 0.05 and never below 1. Example: DPI 1.25 with a
			// 1280-wide area gives (1280-40)/1036 = 1.197, then floor(23.94)/20 = 1.15.
			dpiApp = Math.Max(1f, Math.Min(Tema.Dpi, (area.Width - 40f) / 1036f));
			dpiApp = (float)Math.Floor(dpiApp * 20f) / 20f;
			// Width is capped at the working area. Height is 780 scaled, capped by the area height
			// less 20, but that cap is never below 560.
			MinimumSize = new Size(
				Math.Min(area.Width, (int)(1036f * dpiApp)),
				Math.Min((int)(780f * dpiApp), Math.Max(560, area.Height - 20)));
			ClientSize = TamanhoInicial();
			BackColor = Tema.Fundo;
			Font = Tema.F(9f);
			DoubleBuffered = true;
			Cabecalho();

			tabs = new TabsEscuros();
			tInicio = Montar("Inicio", PagInicio);
			tSes = Montar("Sessao", PagSessao);
			tStats = Montar("Estatisticas", PagStats);
			tBal = Montar("Balanco", PagBalanco);
			tStk = Montar("Stock", PagStock);
			tHis = Montar("Historico", PagHistorico);
			tDef = Montar("Definicoes", PagDefinicoes);
			tAdv = Montar("Avancado", PagAvancado);
			tPeixe = Montar("O meu peixe", PagMeuPeixe);
			tOficina = Montar("Oficina", PagOficina);
			tResultados = Montar("Resultados", PagResultados);
			tAjuda = Montar("Ajuda", PagAjuda);

			// Leaving Sessao or Ajuda in the player view runs GuardarJ first. The newly chosen
			// page is then laid out only if still pending, and layout errors are swallowed.
			tabs.SelectedIndexChanged += (s, e) =>
			{
				if (vistaJogador && (tabAnterior == tSes || tabAnterior == tAjuda))
				{
					GuardarJ();
				}
				tabAnterior = tabs.SelectedTab;
				try
				{
					ArrumarSeFalta(tabs.SelectedTab);
				}
				catch
				{
				}
			};

			tabs.TabPages.Add(tInicio);
			tabs.TabPages.Add(tSes);
			tabs.TabPages.Add(tStats);
			tabs.TabPages.Add(tBal);
			tabs.TabPages.Add(tStk);
			tabs.TabPages.Add(tHis);
			tabs.TabPages.Add(tDef);
			tabs.TabPages.Add(tAdv);
			tabs.TabPages.Add(tPeixe);
			tabs.TabPages.Add(tOficina);
			tabs.TabPages.Add(tResultados);
			tabs.TabPages.Add(tAjuda);
			// tAutor is not built in this constructor; it is added last only when already set.
			if (tAutor != null)
			{
				tabs.TabPages.Add(tAutor);
			}
			Controls.Add(tabs);

			tInicio.Resize += (s, e) => DisporInicio();
			tStats.Resize += (s, e) => DisporStats();
			// Balanco and Stock centre columns of 600 and 312; most other pages use CW for both.
			tBal.Resize += (s, e) => Centrar(tBal, balEsq, balDir, 600, 312);
			tSes.Resize += (s, e) => Centrar(tSes, sesEsq, sesDir, CW, CW);
			tStk.Resize += (s, e) => Centrar(tStk, stkEsq, stkDir, 600, 312);
			tHis.Resize += (s, e) => DisporHistorico();
			tDef.Resize += (s, e) => Centrar(tDef, colEsq, colDir, CW, CW);
			tAdv.Resize += (s, e) => DisporAvancado();
			tPeixe.Resize += (s, e) => Centrar(tPeixe, peiEsq, peiDir, CW, CW);
			tAjuda.Resize += (s, e) => Centrar(tAjuda, ajuEsq, ajuDir, CW, CW);
			tOficina.Resize += (s, e) => Centrar(tOficina, ofiEsq, ofiDir, CW, CW);
			tResultados.Resize += (s, e) => Centrar(tResultados, resEsq, resDir, CW, CW);

			// Base bounds and fonts are recorded before any scaling; if this fails, escalaPronta
			// stays false.
			try
			{
				GuardarBase(this);
				escalaPronta = true;
			}
			catch (Exception ex)
			{
				Falhou("registo da escala", ex);
				escalaPronta = false;
			}

			// Minimised windows, client sizes under 200 in either direction and an unchanged size
			// are skipped.
			Resize += (s, e) =>
			{
				if (WindowState == FormWindowState.Minimized)
				{
					return;
				}
				if (ClientSize.Width < 200 || ClientSize.Height < 200)
				{
					return;
				}
				if (ClientSize == tamanhoArrumado)
				{
					return;
				}
				// The size is recorded before layout runs, so a layout that throws is not retried
				// for the same size.
				tamanhoArrumado = ClientSize;
				try
				{
					string etapa = "arrumar a janela (" + ClientSize.Width + "x" + ClientSize.Height + ")";
					Lento.Medir(etapa, () => Rolos.SemDesenhar(tabs, () =>
					{
						AplicarEscala();
						Dispor();
					}));
				}
				catch (Exception ex)
				{
					Falhou("layout", ex);
				}
			};

			try
			{
				AplicarEscala();
			}
			catch (Exception ex)
			{
				Falhou("escala", ex);
				escalaPronta = false;
			}

			try
			{
				// The player view is used in every edition except dev.
				AplicarVista(!Edicao.Dev);
			}
			catch (Exception ex)
			{
				Falhou("vista", ex);
			}

			// Recording the size after the first layout makes a later Resize to the same size do
			// nothing.
			tamanhoArrumado = ClientSize;
			Vigiar();

			try
			{
				PorAjudas();
			}
			catch (Exception ex)
			{
				Falhou("ajudas", ex);
			}

			// Fome gets the config before LigarFome runs further down.
			Fome.Usar(cfg);

			try
			{
				RecalcularBalanco();
			}
			catch (Exception ex)
			{
				Falhou("balanco", ex);
			}

			// These share one try, so a failure in one step skips every later step.
			try
			{
				MostrarStock();
				MostrarHistorico();
				RecalcularCanas();
				LigarFome();
				MostrarPrecos();
				MostrarCal();
				MostrarLicenca();
				MostrarOficina();
				MostrarResultados();
			}
			catch (Exception ex)
			{
				Falhou("dados", ex);
			}

			tmr = new Timer();
			tmr.Interval = 200;
			tmr.Tick += Tick;
			tmr.Start();

			// Hotkeys are polled every 25 ms, separately from the 200 ms timer, and polling errors
			// are ignored.
			tmrTeclas = new Timer();
			tmrTeclas.Interval = 25;
			tmrTeclas.Tick += (s, e) =>
			{
				try
				{
					if (atalhos != null)
					{
						atalhos.Sondar();
					}
				}
				catch
				{
				}
			};
			tmrTeclas.Start();

			FormClosing += (s, e) =>
			{
				// A running engine gets up to 2000 ms to stop before its keys are released. A
				// session not yet registered is then recorded as "app fechada".
				if (eng.ARodar)
				{
					eng.Parar();
					eng.Esperar(2000);
					eng.LibertarTeclas();
					if (!sessaoRegistada)
					{
						// Opening the card is suppressed only for this recording, then restored.
						bool cartaoAntes = NaoAbrirCartao;
						NaoAbrirCartao = true;
						try
						{
							RegistarSessao("app fechada", true);
						}
						catch
						{
						}
						NaoAbrirCartao = cartaoAntes;
					}
				}
				// Parar is called whether or not the engine was running.
				eng.Parar();
				if (!naoGuardarAoFechar)
				{
					// A failing Guardar is ignored, so the config is still saved after it.
					try
					{
						Guardar(false);
					}
					catch
					{
					}
					cfg.Guardar();
				}
			};

			// Logged only here, once the window exists, even though the package was applied
			// earlier.
			if (avisoPredef != null)
			{
				Reg(avisoPredef, Nivel.Ok);
			}

			try
			{
				if (Seguranca.CopiaDoDia(cfg))
				{
					Reg("copia de hoje dos teus dados feita (pasta copias)", Nivel.Info);
				}
			}
			catch
			{
			}

			// Reminds the player of a session still waiting for its catch, naming its start time.
			Historico.Linha porRegistar = hist.PorRegistar();
			if (porRegistar != null)
			{
				Reg("falta dizer o que apanhaste na sessao de " + porRegistar.Inicio.ToString("dd/MM HH:mm") + " - ha um botao no Pescar", Nivel.Destaque);
			}
			// Names whatever key the config assigns to start.
			Reg("pronto. Lança a primeira isca à mão e carrega " + Teclas.Nome(cfg.TeclaArrancar) + ".", Nivel.Destaque);
		}

		/// <summary>
		/// Parsed from the config text on every read, so a changed ReceitaCana takes effect on the
		/// next access; RecArm does the same with ReceitaArmadilha.
		/// </summary>
		private Receita RecCana
		{
			get { return Receita.Ler("Cana", cfg.ReceitaCana); }
		}

		private Receita RecArm
		{
			get { return Receita.Ler("Armadilha", cfg.ReceitaArmadilha); }
		}
	}
}
