/*
 * Holds the main window's state as the fields of a partial Form class: the controls of each tab
 * page, the timers, the shared objects for config, engine, stock and history, and bool flags.
 * Nothing here runs. Every field starts at its default (null, false or zero); op, like the other
 * data objects, is made in the constructor.
 */
using System.Drawing;
using System.Windows.Forms;


namespace PescaAuto {
public partial class MainForm : Form {
    const int NMAT = 16;
    Oficina ofi;
    TabPage tOficina;
    Label oCanas, oArm, oTrutas;
    Caixa oTenho, oCalc, oRender, oReceitas;
    const int HREND = 272;
    NumericUpDown cNCanas, cNArm, oPrecoCar;
    Label cTotal, cDa, cAviso, rResumo, rLucro, oTempoAgua, oArmTens;
    TextBox dRecCana, dRecArm, dIscaDa, dItens, dReciclar;
    NumericUpDown dPrecoArm, dPorArm, dLicenca, dSegunda;
    bool aMostrarOficina;
    bool aguaAvisou;

    // ---------- estado principal ----------
    const int NITENS = 24;
    Diario diario;
    Operacoes op;
    Caixa cGuardado, cContas, cIscas, cRegistos, cPartes;
    const int NPARTES = 8, HPARTES = 240;
    Label cvPeixe, cvSoPeixe, cvGastei, cvRecebi, cvTotal, cvTotalRot;
    Label gVazio, gItensCab, oDicaPreco, cDica, rDica;
    BotaoEscuro oBCompMat, oBLoja, oBFiz, oBRecolhi, oBAgua, oBVendMat, oBRecicla;
    BotaoEscuro bVenderTudo, bPolicia, bAMao, bReciclei;
    Label gAMao;
    BotaoEscuro bLicenca;
    Label xNota;
    Registo lstRegistos;
    BotaoEscuro bAnular;
    Caixa cRegistarAMao;
    const int HAMAO = 160;
    Caixa cPendente;
    Label lPendente;
    BotaoEscuro bPendente;
    bool aAbrirApanhado;
    bool rolosFeitos;
    Caixa gIsca;
    Label lPrev1, lPrev2;
    BotaoEscuro bRepetir;
    bool aEscolherIsca;
    CaixaEscura jSons, jPainel;
    ComboBox jCanto;
    CaixaEscura jpFim, jpComida, jpRitmo, jpArm;
    Painel painel;
    int painelTopo;
    System.Windows.Forms.Timer amostra;
    BotaoEscuro bAjustarPainel, rAntes, rDepois;
    double segHistorico;
    double valorPorPeixe;
    TabPage tResultados;
    int resRecua;
    Label rPeriodo, rPerdas, rVendas, rFalta;
    BotaoEscuro rDizer;
    BarrasDia rGraf;
    Registo rDias;
    BotaoEscuro rDiscord;
    const int NDROP = 20;
    Label rdBase, rdRende, rdCmp;
    Caixa rcDrop, rcComprar, rcDias;
    Label rcTruta, rcCaranguejo;
    Config cfg;
    Engine eng;
    Panel cab;
    Label lTitulo, lSub, lAlvo, lLic;

    TabsEscuros tabs;
    TabPage tInicio;
    Caixa cControlo, cEstado, cRegisto, cFome;
    Label lPrevFome, lPrevSede, capPrevFome, capPrevSede, lPrevNota;
    BotaoEscuro bCorrigir;
    BotaoEscuro bArrancar, bPausar, bParar, bLimpar, bAbrir;
    CaixaEscura kSeguir, kInverter;
    Boia pEstado;
    Barra bFome, bSede;
    Label lEstado, lFase, capEstado, capFase;
    Registo reg;
    TabPage tStats;
    Mosaico mPeixes, mTaxa, mHora, mEspera, mReaccao, mFolga, mTempo, mLances;
    GraficoLinha gLinha;
    GraficoBarras gMargem;
    ComboBox cbSerie;
    Caixa cDetalhe;
    Label lDetalhe;
    BotaoEscuro bLimparSt;
    TabPage tDef, tAdv;
    ComboBox cbArrancar, cbSair, cbLancar, cbPuxar, cbFoto;
    NumericUpDown nMargem, nLatencia, nVelMin, nPausa, nTimeoutAp, nTimeoutMg,
        nEspLancar, nMaxFalhas, nHold;
    NumericUpDown nValor, nPrecoCana;
    NumericUpDown nScan, nEspera, nMs1, nMs0;
    TextBox tJanela;
    CaixaEscura kFoco, kLog;
    NumericUpDown gCapX, gCapY, gCapW, gCapH, gColA, gColB, gColC,
        gTopo, gFundo, gZMin, gZMax, gCMin, gCMax, gColMin;
    TabPage tBal;
    const int NLINHAS = 24;
    Label lConfirm, lDisparos, lIscasB, lBruto, lCusto, lLucroReal, lEstim, lDif;
    TabPage tSes;
    Label lCanasTens, lCanasQuais;
    NumericUpDown nLevoCanas;
    BotaoEscuro bCanasVer;
    bool aPorCanas;
    Label lLances, lLimite, lArmazem, lDetLimite;
    Caixa grpFome, grpFim;
    CaixaEscura kLimitar, kFome, kPararSemComida, kSairFim, kPausaSemMini, kSairSemMini;
    Label lHud;
    NumericUpDown nGanhoC, nGanhoB;
    ComboBox cbIsca, cbComer, cbBeber, cbConsola;
    NumericUpDown nFomeIni, nSedeIni, nLimiarF, nComidas, nBebidas;
    NumericUpDown nMsAnim, nMsConsola, nMsTecla, nLancesCana, nIscasSes, nIscasArm;
    TextBox tComando;
    TabPage tStk;
    const int NSTOCK = 24;
    const int NISCA = 8;
    Label lValorStock, lTotalStock, lInvestido;
    Label lPrecoIsca, lPrecoIscaHoje, lDesgaste, lDesgasteCanaNova, lCustoLance;
    Label lInvest, lRecebido, lCaixa, lEmMao, lPosicao, lCanasComp;
    TabPage tHis;
    Registo lstHis;
    Label lResumoHis, lContasHis;
    Stock stock;
    Historico hist;
    string fimPendente;
    volatile int somPendente;
    bool avisouComida, avisouIscas;
    CaixaEscura kResultado;
    Label lCal;
    NumericUpDown nMsVer, nLimCor, nPixRes, nAtraso;
    bool escalaPronta;

    // ---------- relógio e atalhos ----------
    System.Windows.Forms.Timer tmr, tmrTeclas;
    Atalhos atalhos;

    // ---------- geometria ----------
    const int LARG = 1020, ALT = 860;
    const int CW = 456, CGAP = 32;

    public readonly Licenca Lic;
    TabPage tabAnterior;
    public static bool SemEscala;
    bool aEscalar;

    public MainForm() : this(null) { }

    System.Windows.Forms.Control[] tecnicos;
    BotaoEscuro bTecnicos;
    bool verTecnicos = false;
    Size tamanhoArrumado;
    Label lDicaParar;
    Boia boiaCab;
    bool aEscreverIscas;
    bool aPedirOrigem;
    System.Windows.Forms.Control[] hisBotoes;

    // ---------- o histórico ----------
    const string FORMATO_HIS = "{0,6}  {1,6} {2,6} {3,5}  {4,12} {5,12} {6,12}   {7}";
    Label lFomeGuardada;
    public static bool NaoAbrirCartao = false;
    Canas canasDaSessao;

    int falhasTick;

    bool proAntes, planoFeito, ultimoCorre;
    bool aPedirChave;
    bool vistaJogador;

    TabPage tPeixe, tAjuda;
    Caixa cIscasLevas;
    Label lIscasUnid;
    Label lComidaDica;
    const string TEXTO_COMIDA
        = "Tecla: a que come ou bebe no jogo. Quantas: as que tens no "
        + "inventário. Repõe: quanto sobe a barra com uma (no servidor, 60%).";


    Caixa cGuia;
    BotaoEscuro bGuiaCal, bGuiaPrep, bGuiaFechar;

    // ---------- o separador Ajuda ----------
    ComboBox jRitmo, jArrancar, jSair, jLancar, jPuxar, jFoto;
    CaixaEscura jFoco;
    Label jCal, jLeitura, jVersao;
    bool aLerAjuda;
    bool naoGuardarAoFechar = false;

    // ---------- ao vivo ----------
    NumericUpDown aGanhoC, aGanhoB, aLimiar, aAnim, aF1, aF2, aSede,
        aMin, aLances, aCar, aArmMin, aTimeout, aPausa, aEspLancar;
    ComboBox aConsola;
    TextBox aComando, aJanela;
    bool aLerAjustes;
    BotaoEscuro bTodosRegistos, bOutroDia;
    Label lOutroDia;
    Notificacao aviso;
    /// <summary>
    /// Controls may only be used from the thread that created them. Anything this thread changes on
    /// the form must go through Invoke or BeginInvoke.
    /// </summary>
    System.Threading.Thread vigia;
    TabPage tAutor;
}

}
