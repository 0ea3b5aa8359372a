/*
 * Runs a background loop that reads a narrow strip of the screen, finds the minigame bar, follows
 * the cursor inside the target zone and sends the reel key when the cursor will still be inside
 * after the worst-case delay. CorrerInterno owns the worker thread. It scales the capture geometry
 * to the screen, opens a GDI capture, then loops through these steps: wait for game focus, wait
 * for a fresh bar, chase the cursor, read the green or red result, eat or drink, and recast. The
 * UI drives the worker only through the volatile flags activo, sair, ultimo and lancarAoRetomar,
 * set by the public methods, and the worker reports back through events. Hunger and thirst are
 * never read from the screen; a clock measured from the session start lowers them in fixed ticks.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace PescaAuto
{
    /// <summary>
    /// One worker thread at a time runs CorrerInterno. Capture handles, the pixel buffer and the
    /// geometry fields are filled by that thread, while Arrancar, Pausar, Parar, PedirUltimo and
    /// Corrigir are called from outside.
    /// </summary>
    public class Engine
    {
        /// <summary>
        /// Win32 calls for the screen device context, key injection, the foreground window title
        /// and timer resolution, used by the capture, input and focus sections below.
        /// </summary>
        [DllImport("user32.dll", EntryPoint="GetDC")] private static extern IntPtr GetDC(IntPtr h);
        [DllImport("user32.dll", EntryPoint="ReleaseDC")] private static extern int ReleaseDC(IntPtr h, IntPtr hdc);
        [DllImport("user32.dll", EntryPoint="GetAsyncKeyState")] public static extern short GetAsyncKeyState(int vKey);
        [DllImport("user32.dll", EntryPoint="keybd_event")] private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, int dwExtra);
        [DllImport("user32.dll", EntryPoint="MapVirtualKey")] private static extern uint MapVirtualKey(uint uCode, uint uMapType);
        [DllImport("user32.dll", EntryPoint="GetForegroundWindow")] private static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll", EntryPoint="GetWindowText", CharSet=CharSet.Auto)] private static extern int GetWindowText(IntPtr h, System.Text.StringBuilder s, int max);
        [DllImport("user32.dll", EntryPoint="GetSystemMetrics")] private static extern int GetSystemMetrics(int index);
        [DllImport("user32.dll", EntryPoint="SetProcessDPIAware")] public static extern bool SetProcessDPIAware();
        [DllImport("gdi32.dll", EntryPoint="GetPixel")] private static extern uint GetPixel(IntPtr hdc, int x, int y);
        [DllImport("gdi32.dll", EntryPoint="CreateCompatibleDC")] private static extern IntPtr CreateCompatibleDC(IntPtr hdc);
        [DllImport("gdi32.dll", EntryPoint="CreateCompatibleBitmap")] private static extern IntPtr CreateCompatibleBitmap(IntPtr hdc, int w, int h);
        [DllImport("gdi32.dll", EntryPoint="SelectObject")] private static extern IntPtr SelectObject(IntPtr hdc, IntPtr obj);
        [DllImport("gdi32.dll", EntryPoint="DeleteObject")] private static extern bool DeleteObject(IntPtr obj);
        [DllImport("gdi32.dll", EntryPoint="DeleteDC")] private static extern bool DeleteDC(IntPtr hdc);
        [DllImport("gdi32.dll", EntryPoint="BitBlt")] private static extern bool BitBlt(IntPtr hD, int x, int y, int w, int h, IntPtr hS, int sx, int sy, uint rop);
        [DllImport("gdi32.dll", EntryPoint="GetDIBits")] private static extern int GetDIBits(IntPtr hdc, IntPtr hbm, uint start, uint lines, int[] bits, ref BITMAPINFO bi, uint usage);
        [DllImport("winmm.dll", EntryPoint="timeBeginPeriod")] private static extern uint timeBeginPeriod(uint p);
        [DllImport("winmm.dll", EntryPoint="timeEndPeriod")] private static extern uint timeEndPeriod(uint p);
        /// <summary>
        /// Standard Win32 flag values: plain raster copy for BitBlt, key release, and scan-code
        /// mode for keybd_event.
        /// </summary>
        const uint SRCCOPY = 0x00CC0020, KEYEVENTF_KEYUP = 0x0002, KEYEVENTF_SCANCODE = 0x0008;
        /// <summary>
        /// GetSystemMetrics indexes for the primary screen width and height, read in
        /// CalcularGeometria.
        /// </summary>
        const int SM_CXSCREEN = 0, SM_CYSCREEN = 1;

        /// <summary>
        /// Shared with the caller: Tratar decrements Cfg.Comidas and Cfg.Bebidas in place, so the
        /// counts the UI shows drop as food and drink are used.
        /// </summary>
        public Config Cfg;
        public Stats St = new Stats();
        /// <summary>
        /// Current worker; Arrancar replaces it only once the previous thread is no longer alive.
        /// </summary>
        Thread th;
        /// <summary>
        /// activo separates running from paused, sair tells the worker to leave its loop, and
        /// ultimo asks it to stop after the current fish; they are volatile because the UI thread
        /// writes them while the worker polls them in tight loops.
        /// </summary>
        volatile bool activo, sair, ultimo;
        public bool UltimoPedido { get { return ultimo; } }
        /// <summary>
        /// True after PausarNoUltimo until the pause loop consumes lancarAoRetomar on resume or
        /// Parar clears it.
        /// </summary>
        public bool ParadoNoUltimo { get { return lancarAoRetomar && !activo; } }
        public bool Activo { get { return activo; } }
        public bool ARodar { get { return th != null && th.IsAlive; } }
        /// <summary>
        /// Thread still alive but already told to exit, for example while SairDoJogo waits up to 10
        /// s for focus.
        /// </summary>
        public bool AFechar { get { return ARodar && sair; } }

        // espera pela thread do motor - devolve false se ainda la estiver (para nao lancar outra por cima)
        public bool Esperar(int ms)
        {
            // Copies th to a local so a concurrent Arrancar swapping the field cannot change which
            // thread is joined or null it between the checks.
            Thread t = th;
            if (t == null || !t.IsAlive) return true;
            // Join returns false on timeout; any exception is also reported as "still running" so
            // the caller will not start a second thread.
            try { return t.Join(ms); } catch { return false; }
        }
        volatile bool lancarAoRetomar; // no ultimo lancamento ficou a isca para apanhar - ao retomar lanca logo
        TextWriter log;
        /// <summary>
        /// Set by LancarIsca; on resume it decides between casting automatically and asking for a
        /// manual first cast.
        /// </summary>
        bool lancouNestaSessao;
        /// <summary>
        /// GDI handles created in IniciarCaptura and always released in FecharCaptura from the
        /// finally block of each run.
        /// </summary>
        IntPtr hdcEcra = IntPtr.Zero, hdcMem = IntPtr.Zero, hBmp = IntPtr.Zero, hBmpOld = IntPtr.Zero;
        BITMAPINFO bmi;
        /// <summary>
        /// CAP_W*CAP_H pixels, one int each as 0x00RRGGBB, rows top to bottom, indexed y*CAP_W+x.
        /// </summary>
        int[] buffer;
        /// <summary>
        /// Per-row class scratch (0, 1, 2) reused by AnalisarColuna, reallocated only when CAP_H
        /// changes.
        /// </summary>
        byte[] cls;
        /// <summary>
        /// Set when the BitBlt path cannot be built or returns a flat image; Capturar then reads
        /// only the sample columns with GetPixel.
        /// </summary>
        bool modoLento;
        /// <summary>
        /// Single time base for deadlines, reaction times and the hunger clock. Start on a later
        /// run resumes without resetting, so elapsed time keeps growing and tTique stays comparable
        /// across runs.
        /// </summary>
        Stopwatch relogio = new Stopwatch();

        /// <summary>
        /// Capture rectangle in real screen pixels after scaling; all buffer coordinates are
        /// relative to CAP_X/CAP_Y.
        /// </summary>
        int CAP_X, CAP_Y, CAP_W, CAP_H;
        /// <summary>
        /// COLUNAS holds absolute screen x of the three sample columns; the bar limits, tolerances,
        /// heights and MARGEM are scaled screen pixels.
        /// </summary>
        int[] COLUNAS; int BARRA_TOPO, BARRA_FUNDO, BARRA_TOL, ZONA_ALT_MIN, ZONA_ALT_MAX, CUR_ALT_MIN, CUR_ALT_MAX, MARGEM;
        /// <summary>
        /// Minimum cursor speed in px/ms for a shot; recomputed from the capture height on every
        /// run.
        /// </summary>
        double VEL_MIN = 0.12;
        public int EcraW, EcraH;
        public double EscalaX = 1, EscalaY = 1;
        public string ModoCaptura = "-";
        public string Estado = "Parado";
        public string Fase = "-"; // o que esta a acontecer neste momento
        public long DeslocamentoMs; // acrescentado a fome/sede (para acelerar o relogio ou testar)

        // ---- relogio da fome/sede -------------------------------------------
        // NAO le o jogo - e um relogio a contar desde o inicio da sessao.
        // Corrige-se com o botao se desviar.
        bool fomeComecou;          // o relogio ja esta a correr?
        bool corrigidoAntes;       // corrigiste o valor antes do relogio comecar?
        /// <summary>
        /// -1 means not yet set; RelogioDeParede then restarts the period from the current time.
        /// </summary>
        long tTique = -1;          // instante (ms) do ultimo tique do relogio
        int faseTique;             // o tique de 5% e (0) ou (1)? alterna ao longo do ciclo
        /// <summary>
        /// Events are raised on the thread that calls Reg, Mudou or Terminar, which is usually the
        /// worker, so UI handlers have to hand work back to their own thread.
        /// </summary>
        public event Action<string, Nivel> AoRegistar;
        public event Action AoMudar;
        public event Action<string> AoTerminarSessao; // corre quando a repesca termina sozinha
        public event Action<string, string, Nivel> AoAvisar; // avisar em grande ecra o que fazer
        public event Action AoUltimoPeixe; // corre quando o motor pausa depois do ultimo peixe

        // pede a interface para mostrar um painel grande (titulo, texto, estilo)
        void Avisar(string titulo, string texto, Nivel n)
        {
            // Handler exceptions are swallowed so a failing UI panel cannot stop the worker
            // mid-cycle.
            if (AoAvisar == null) return;
            try { AoAvisar(titulo, texto, n); } catch { }
        }

        /// <summary>
        /// Sends the message to the UI handler first, then appends a timestamped line to the file
        /// log when one is open; write errors are ignored.
        /// </summary>
        void Reg(string m, Nivel n) { if (AoRegistar != null) AoRegistar(m, n); if (log != null) { try { log.WriteLine(DateTime.Now.ToString("HH:mm:ss") + "  " + m); } catch { } } }
        /// <summary>
        /// Tells listeners to re-read Estado, Fase and the counters.
        /// </summary>
        void Mudou() { if (AoMudar != null) AoMudar(); }

        public Engine(Config c) { Cfg = c; }

        /// <summary>
        /// Starts a new worker or resumes a paused one, and never has two threads sending keys at
        /// once.
        /// </summary>
        public void Arrancar()
        {
            // Worker alive and not exiting means it is sitting in its pause loop, so flipping
            // activo is enough; the loop notices within 30 ms and runs its resume steps.
            if (ARodar && !sair) { activo = true; St.Arrancou(); Estado = "A correr"; Mudou(); return; }
            // a thread anterior ainda esta a fechar (a sair do jogo, por exemplo):
            // NAO arranca outra para nao haver duas a carregar em teclas ao mesmo tempo
            if (th != null && th.IsAlive)
            {
                // Gives a closing worker up to 4 s to finish, for example while it types the exit
                // command.
                bool terminou = false;
                try { terminou = th.Join(4000); } catch { }
                // Still alive after the wait: refuses to start and asks the user to try again,
                // rather than overlap two threads.
                if (!terminou) { Reg("a sessao anterior ainda esta a fechar - carrega outra vez daqui a pouco", Nivel.Aviso); Avisar("A sessão anterior ainda está a fechar", "A app ainda está a acabar a sessão de antes (a sair do jogo, por exemplo). Espera uns segundos e carrega outra vez em Começar.", Nivel.Aviso); return; }
            }
            // Flags are reset before Start so the new thread does not see the old sair=true and
            // exit at once.
            sair = false; activo = true;
            // Background thread, so it does not keep the process alive when the window closes.
            th = new Thread(Correr); th.IsBackground = true; th.Start();
        }

        // "ultimo peixe": paro quando apanhar este, em vez de lancar outra isca
        public void PedirUltimo()
        {
            // Only meaningful while running; a paused engine ignores the request.
            if (!activo) return;
            // Read by the main loop after a catch and when no minigame appears, both of which lead
            // to PausarNoUltimo.
            ultimo = true;
            Estado = "Último peixe — paro a seguir";
            Reg("ultimo lancamento: apanho o peixe que esta na linha e paro. F9 cancela, F10 outra vez para ja.", Nivel.Destaque);
            Mudou();
        }

        public void CancelarUltimo()
        {
            if (!ultimo) return;
            ultimo = false;
            // Status text goes back to running only if not paused; a paused engine keeps its pause
            // text.
            if (activo) Estado = "A correr";
            Reg("ultimo lancamento cancelado - continuo a pescar", Nivel.Info);
            Mudou();
        }

        // pausa no sitio certo depois de apanhado o ultimo peixe, e pede para lancar a seguir a retomar
        void PausarNoUltimo(string porque)
        {
            // Clears the request and sets lancarAoRetomar before activo=false, so the pause loop
            // casts straight away when resumed.
            ultimo = false;
            lancarAoRetomar = true;
            activo = false;
            St.Parou();
            Estado = "Último peixe apanhado — em pausa";
            Fase = "Em pausa";
            // Releases every bound key in case one was held when the pause happened.
            LibertarTeclas();
            Reg(porque + " - em pausa. F9 continua (eu lanco a isca), F10 termina.", Nivel.Destaque);
            Mudou();
            // Lets the UI react, for example with a sound; handler errors are ignored.
            if (AoUltimoPeixe != null) { try { AoUltimoPeixe(); } catch { } }
        }

        public void Pausar()
        {
            // The worker sees activo=false at its next check or Dormir slice and drops into the
            // pause loop at the top of the main loop.
            activo = false; St.Parou(); Estado = "Em pausa";
            LibertarTeclas(); // se estava a meio de um tique, larga ja
            Reg("pausado", Nivel.Aviso); Mudou();
        }
        /// <summary>
        /// sair ends the main loop, and its finally block frees the capture and closes the log.
        /// Clearing ultimo and lancarAoRetomar means the next start will not cast by itself.
        /// </summary>
        public void Parar() { ultimo = false; lancarAoRetomar = false; sair = true; activo = false; St.Parou(); Estado = "Parado"; LibertarTeclas(); Mudou(); }

        void Correr()
        {
            // Catches an error that CorrerInterno logs and passes on, and what escapes its finally,
            // such as a throwing event handler, so the thread never dies without a visible state.
            try { CorrerInterno(); }
            catch (Exception e)
            {
                // sem isto a thread morria em silencio e ninguem percebia
                try
                {
                    // Marks the engine stopped so ARodar and AFechar read correctly once the
                    // thread ends.
                    activo = false; sair = true;
                    Estado = "Parado por erro"; Fase = "-";
                    Reg("O MOTOR PAROU POR ERRO: " + e.Message, Nivel.Erro);
                    Reg("a janela continua aberta - carrega em Arrancar para tentar de novo", Nivel.Aviso);
                    Avisar("A pesca parou por causa de um erro", "O que falhou: " + e.Message + ". A app continua aberta: carrega em Começar para tentar outra vez. Se voltar a acontecer, vai à Ajuda e carrega em «Copiar informação para o suporte».", Nivel.Erro);
                    Mudou();
                }
                catch { }
            }
        }
        void CorrerInterno()
        {
            // Raises the system timer resolution to 1 ms so the short sleeps (20 ms, 25 ms slices)
            // last close to what they request; the finally block undoes it.
            try { timeBeginPeriod(1); } catch { }
            try
            {
                // Stopwatch.Start resumes a stopped watch, so after the first run elapsed time
                // continues from where it stopped.
                relogio.Start();
                AbrirLog();
                // Must run before IniciarCaptura, which sizes the buffer and bitmap from CAP_W and
                // CAP_H.
                CalcularGeometria();
                // The return still runs the finally block, which releases any handle already
                // acquired and restores the timer.
                if (!IniciarCaptura()) { Reg("ERRO: nao consegui aceder ao ecra.", Nivel.Erro); Avisar("Não consigo ver o ecrã do jogo", "Sem ver o ecrã a app não encontra o minijogo, por isso não comecei. Põe o jogo em «janela sem bordas» (borderless) em vez de ecrã inteiro e carrega outra vez em Começar.", Nivel.Erro); activo = false; sair = true; Estado = "Parado"; Mudou(); return; }
                ModoCaptura = modoLento ? "Lento (GetPixel)" : "Rapido (BitBlt)";
                Reg("ecra " + EcraW + "x" + EcraH + "  |  captura: " + ModoCaptura, Nivel.Info);
                Reg(string.Format("barra de {0} px  ·  velocidade minima {1:0.000} px/ms  ·  latencia de pior caso {2} ms",
                    CAP_H, VEL_MIN, Cfg.LatenciaMax), Nivel.Info);
                // CalW <= 0 means never calibrated, so the coordinates were stretched from the
                // reference resolution and only a mismatch against RefW/RefH is a concern.
                if (Cfg.CalW <= 0)
                {
                    if (EcraW != Cfg.RefW || EcraH != Cfg.RefH)
                    {
                        Reg(string.Format("AVISO: nunca calibraste e o ecra nao e {0}x{1}.", Cfg.RefW, Cfg.RefH), Nivel.Erro);
                        Reg("as coordenadas foram esticadas de " + Cfg.RefW + "x" + Cfg.RefH + " para " + EcraW + "x" + EcraH + " - pode nao bater certo.", Nivel.Aviso);
                        Reg("vai a Avancado > Calibrar barra do minijogo antes de deixares sozinho.", Nivel.Destaque);
                        Avisar("Ainda não calibraste neste ecrã", "A app está a adivinhar onde fica a barra do minijogo e pode falhar peixes. Na Ajuda, carrega em «Calibrar a barra do minijogo» (só uma vez por ecrã).", Nivel.Aviso);
                    }
                }
                else if (EcraW != Cfg.CalW || EcraH != Cfg.CalH)
                {
                    Reg(string.Format("AVISO: calibraste a {0}x{1} e agora estas a {2}x{3}.", Cfg.CalW, Cfg.CalH, EcraW, EcraH), Nivel.Erro);
                    Reg("as coordenadas foram esticadas, mas o melhor e calibrar outra vez.", Nivel.Aviso);
                    Avisar("O ecrã mudou desde que calibraste", string.Format("Calibraste com o ecrã a {0}x{1} e agora está a {2}x{3}. A app ajusta, mas pode falhar peixes: na Ajuda, carrega em «Calibrar a barra do minijogo».", Cfg.CalW, Cfg.CalH, EcraW, EcraH), Nivel.Aviso);
                }
                else Reg("calibrado neste ecra (" + EcraW + "x" + EcraH + ")", Nivel.Ok);
                // The loop cannot see whether a line is already in the water at start, so the
                // first cast is left to the user and primeiraIsca stays true until a minigame
                // shows.
                Reg("lanca a PRIMEIRA isca a mao (tecla 1)", Nivel.Destaque);

                St.Arrancou(); Estado = "A correr"; Mudou();
                // falhas counts consecutive casts with no minigame and resets after a catch or a
                // resume; primeiraIsca turns a missing minigame into a reminder instead of a
                // failure.
                int falhas = 0; bool primeiraIsca = true;
                lancouNestaSessao = false;
                linhaNaAgua = false;
                // o estado da fome so se repoe aqui quando NAO o corrigiste antes de arrancar
                if (!corrigidoAntes) { fomeComecou = false; tTique = -1; faseTique = 0; }
                // Consumed once: a correction made before this start is honoured only for this
                // start.
                corrigidoAntes = false;
                ultimo = false;
                lancarAoRetomar = false;

                // Each pass is one fishing cycle: focus, wait for bar, chase, pause, eat or drink,
                // then cast.
                while (!sair)
                {
                    // Pause handling; the resume branch below decides whether the app or the user
                    // makes the next cast.
                    if (!activo)
                    {
                        Fase = "Em pausa"; Mudou();
                        while (!activo && !sair) Thread.Sleep(30);
                        if (sair) break;
                        // A resume starts a fresh failure count.
                        falhas = 0; St.Arrancou(); Estado = "A correr";
                        // se parou no ultimo peixe, ao retomar lanca outra isca (salvo se o limite ja foi atingido)
                        if (lancarAoRetomar) { lancarAoRetomar = false; primeiraIsca = false;
                            // Terminar sets sair, so the continue exits the loop.
                            if (LimiteAtingido()) { Terminar("limite de " + St.LimiteLances + " lancamentos atingido", Cfg.SairNoFim); continue; }
                            // If the focus wait is cut short by another pause, lancarAoRetomar is
                            // set again so the next resume still casts.
                            Reg("continuo: lanco a isca", Nivel.Info); if (!EsperarFoco()) { if (sair) break; lancarAoRetomar = true; continue; }
                            if (!LancarIsca()) { if (sair) break; continue; } }
                        else if (lancouNestaSessao && !linhaNaAgua) { primeiraIsca = false;
                            if (LimiteAtingido()) { Terminar("limite de " + St.LimiteLances + " lancamentos atingido", Cfg.SairNoFim); continue; }
                            Reg("continuo: lanco a isca", Nivel.Info); if (!EsperarFoco()) { if (sair) break; continue; }
                            if (!LancarIsca()) { if (sair) break; continue; } }
                        // se o utilizador ja lancou antes nesta sessao, nao voltamos a contar como mao
                        else { primeiraIsca = !lancouNestaSessao; Reg(lancouNestaSessao ? "continuo: a linha ja esta na agua" : "se a linha nao estiver na agua, lanca uma isca a mao", Nivel.Aviso); }
                    }

                    // Bounds every later step to the game window; a pause during the wait loops
                    // back to the pause handling.
                    if (!EsperarFoco()) { if (sair) break; continue; }   // jogo fora do foco: nao lanca
                    AvisarRelogioFome();               // uma vez: avisa de onde vem a fome/sede
                    ActualizarFome();                  // deixa o relogio da fome/sede ao dia
                    // No bar before TimeoutAparecer. Stop and pause are checked first, then the
                    // last-fish request, then the manual first cast, and only then is it counted
                    // as a failure.
                    if (!EsperarBarra(Cfg.TimeoutAparecer)) { if (sair) break; if (!activo) continue; if (ultimo) { PausarNoUltimo("o peixe nao apareceu e nao relanco (ultimo lancamento)"); continue; }
                        // Still waiting for the user's first cast: counts the wait but not a
                        // failure, and shows the big panel only on the first such wait.
                        if (primeiraIsca) { St.SemMinijogo++; Reg("ainda sem minijogo - lanca a primeira isca com a tecla 1", Nivel.Aviso);
                            if (St.SemMinijogo == 1) Avisar("À espera do minijogo", "Lança a primeira isca à mão no jogo (tecla " + Teclas.Nome(Cfg.TeclaLancar) + "). Quando o peixe picar, a app faz o resto sozinha.", Nivel.Info);
                            continue; }
                        St.Falhas++; St.Timeouts++; falhas++;
                        // Example: PausarSemMinijogo on with LancamentosSemMinijogo 3 ends the
                        // session on the third consecutive empty cast; Math.Max stops 0 or
                        // negative from ending it at once.
                        int maxFalhas = Cfg.PausarSemMinijogo ? Math.Max(1, Cfg.LancamentosSemMinijogo) : Math.Max(1, Cfg.MaxFalhasSeguidas);
                        // Example: TimeoutAparecer 30000 and falhas 3 gives "30s sem minijogo (3
                        // lancamentos)".
                        if (falhas >= maxFalhas) { Terminar(string.Format("{0}s sem minijogo ({1} lancamento{2})", Cfg.TimeoutAparecer / 1000, falhas, falhas == 1 ? "" : "s"), Cfg.SairSemMinijogo); continue; }
                        if (LimiteAtingido()) { Terminar("limite de " + St.LimiteLances + " lancamentos atingido", Cfg.SairNoFim); continue; }
                        Reg(string.Format("minijogo nao apareceu em {0}s -> relancar isca ({1}/{2})", Cfg.TimeoutAparecer / 1000, falhas, maxFalhas), Nivel.Aviso);
                        // Recasts and waits again; both paths continue to the top of the loop.
                        if (!LancarIsca()) { if (sair) break; continue; } continue; }
                    // If the user's own cast produced this minigame, it counts once toward the
                    // cast limit; primeiraIsca is cleared on every pass that reaches here.
                    if (primeiraIsca && !lancouNestaSessao && St.LancesMao == 0) St.LancesMao = 1; primeiraIsca = false;

                    // Counted before the chase so the UI shows the new minigame at once.
                    St.Ciclos++; Mudou();                 // actualiza o contador de iscas logo
                    // Returns the relogio time of the reel press, or -1 on timeout, lost bar,
                    // pause or stop.
                    long tAcerto = Perseguir(Cfg.TimeoutMinijogo);
                    linhaNaAgua = false;                // o lancamento de antes ja foi um minijogo a sair dela
                    if (sair) break; if (!activo) continue;
                    // A press counts as a hit and resets failures even when the colour later shows
                    // the fish escaped.
                    if (tAcerto >= 0) { St.Acertos++; falhas = 0; } else St.Falhas++;
                    Mudou();

                    int dormir = Cfg.PausaAposPuxar;
                    // Sleeps only what is left of PausaAposPuxar since the press. Example: 2000 ms
                    // pause with 1200 ms already spent in ClassificarSaida leaves 800 ms; a
                    // negative value skips the sleep.
                    if (tAcerto >= 0) dormir = Cfg.PausaAposPuxar - (int)(relogio.ElapsedMilliseconds - tAcerto);
                    if (dormir > 0) { if (!Dormir(dormir)) { if (sair) break; continue; } }
                    if (!Tratar()) { if (sair) break; continue; }     // fome/sede antes de lancar
                    // Checked after eating and drinking, so a last-fish pause leaves hunger and
                    // thirst already handled.
                    if (ultimo) { PausarNoUltimo("ultimo peixe apanhado"); continue; }
                    // Checked before each automatic cast, so the limit is never passed by a cast
                    // from this loop.
                    if (LimiteAtingido()) { Terminar("limite de " + St.LimiteLances + " lancamentos atingido", Cfg.SairNoFim); continue; }
                    // Leaves a new line in the water and starts the next cycle.
                    if (!LancarIsca()) { if (sair) break; continue; }          // lanca ja deixa a proxima isca na agua
                }

                // o finally em baixo trata do resto quando a thread acaba
                return;
            }
            catch (Exception e)
            {
                // Logged here and passed on to Correr, which marks the engine stopped and warns;
                // the finally block still runs first, so keys are released and handles freed.
                Reg("EXCEPCAO: " + e.Message, Nivel.Erro);
                throw;
            }
            finally
            {
                // Keys are released before the capture handles are freed, the final line is logged
                // before the log closes, and Mudou runs last so the UI sees the final state.
                LibertarTeclas();
                FecharCaptura();
                try { timeEndPeriod(1); } catch { }
                St.Parou();
                // Keeps "Sessao terminada" from Terminar so the UI still shows why the session
                // ended.
                if (Estado != "Sessao terminada") { Estado = "Parado"; Fase = "-"; }
                Reg("motor parado", Nivel.Info);
                FecharLog();
                Mudou();
            }
        }

        // ---- relogio da fome/sede -------------------------------------------------

        // instante actual do relogio da fome (inclui o acelerador e o teste de tique)
        long AgoraFome { get { return relogio.ElapsedMilliseconds + DeslocamentoMs; } }

        /// <summary>
        /// Set once per Engine, not per run, so the hunger clock message appears only on the first
        /// run that manages hunger.
        /// </summary>
        bool avisouFome;
        void AvisarRelogioFome()
        {
            if (avisouFome || !Cfg.GerirFome) return;
            avisouFome = true;
            // NAO le o jogo: conta o tempo - e ha um botao para corrigir.
            Reg(string.Format("fome {0:0}% e sede {1:0}% contadas pelo relogio - se nao baterem certo, carrega em \"Corrigir pelo jogo\"", St.Fome, St.Sede),
                    Nivel.Info);
        }

        // chamar antes de cada lancamento: a primeira vez arranca o relogio,
        // depois aplica os tiques que entretanto passaram
        public void ActualizarFome()
        {
            // Converts the elapsed time into any pending ticks before the next cast.
            long agora = AgoraFome;
            if (!fomeComecou)
            {
                // The first call only starts the period; no tick is applied for time before the
                // clock started.
                fomeComecou = true; tTique = agora;
                return;
            }
            // With management off no ticks are applied and tTique stays put, so the elapsed time
            // is still counted once management is turned on.
            if (!Cfg.GerirFome) return;
            RelogioDeParede(agora);
        }

        // O tempo (desde o inicio da sessao) decide se chegou a vez do tique.
        void RelogioDeParede(long agora)
        {
            // Unset, or time went backwards (for example DeslocamentoMs lowered): restart the
            // period from now instead of applying ticks.
            if (tTique < 0 || agora < tTique) { tTique = agora; return; }
            int aplicados = 0;
            // MinutosTique below 1 counts as 1. Each Tique moves tTique forward by exactly one
            // period, so catch-up keeps the phase. Example: period 5 min and 12 min since tTique
            // gives two ticks, and tTique ends 10 min later with 2 min carried over; at most 500
            // ticks per call.
            long limiar = Math.Max(1, Cfg.MinutosTique) * 60000L;
            while (agora - tTique >= limiar && aplicados++ < 500) Tique(tTique + limiar, "relogio");
        }
        public int FaseQueda { get { return faseTique; } }                 // par = perde FomeQueda1, impar = FomeQueda2
        public double MinutosAteTique
        {
            get
            {
                // Example: period 5 min with 3.2 min passed gives 1.8; the result is clamped to
                // 0..period, and before the clock starts it is the whole period.
                double total = Math.Max(1, Cfg.MinutosTique);
                if (tTique < 0) return total;
                double passados = (AgoraFome - tTique) / 60000.0;
                double falta = total - passados;
                return falta < 0 ? 0 : (falta > total ? total : falta);
            }
        }

        public void Corrigir(double fome, double sede, bool reiniciarCiclo)
        {
            // Values are clamped to 0..100 before use.
            St.Fome = Math.Max(0, Math.Min(100, fome));
            St.Sede = Math.Max(0, Math.Min(100, sede));
            long agora = AgoraFome;
            // Marks the clock as started so the next ActualizarFome does not reset tTique over the
            // correction.
            fomeComecou = true;
            // Restarting the cycle begins a full period now, and the next tick takes FomeQueda1.
            if (reiniciarCiclo) { tTique = agora; faseTique = 0; }
            // Otherwise the periods already gone by are in the values written, so the clock passes
            // them without a drop and keeps its phase.
            else if (tTique >= 0)
            {
                long limiar = Math.Max(1, Cfg.MinutosTique) * 60000L;
                long n = (agora - tTique) / limiar;
                if (n > 0) { tTique += n * limiar; faseTique += (int)n; }
            }
            // se for antes de arrancar, respeita o que escreveste ao arrancar
            if (!ARodar) corrigidoAntes = true;
            Reg(string.Format("valores corrigidos a mao: fome {0:0}%  sede {1:0}%", St.Fome, St.Sede), Nivel.Destaque);
            Mudou();
        }

        // um tique: desce a fome (alterna entre as duas quedas) e a sede
        void Tique(long agora, string origem)
        {
            // tTique takes the scheduled tick time passed in, not the current time, which keeps
            // catch-up ticks aligned to the period grid.
            tTique = agora;
            // Even phase takes FomeQueda1 and odd takes FomeQueda2, alternating on each tick;
            // faseTique only grows.
            int perde = (faseTique++ % 2 == 0) ? Cfg.FomeQueda1 : Cfg.FomeQueda2;
            St.Fome = Math.Max(0, St.Fome - perde);
            St.Sede = Math.Max(0, St.Sede - Cfg.SedeQueda);
            St.Tiques++; St.UltimoTique = agora;
            // Format slots are out of order: {4} is the tick period and {5} the thirst loss.
            Reg(string.Format("{0}: {4} min -> fome {1:0}% (-{2})  sede {3:0}% (-{5})", origem, St.Fome, perde, St.Sede, Cfg.MinutosTique, Cfg.SedeQueda), Nivel.Info);
            Mudou();
        }

        // milissegundos desde o ultimo tique (-1 se o relogio ainda nao comecou la)
        public long MsDesdeTique { get { return tTique < 0 ? -1 : AgoraFome - tTique; } }

        // fome/sede: comer ou beber quando baixo e ainda ha comida/bebida
        bool Tratar()
        {
            ActualizarFome();                  // UMA leitura por ciclo: aplica os tiques que entretanto passaram

            if (!Cfg.GerirFome) return true;   // bot a pescar sem mexer na fome/sede
            // Strictly below the threshold; a bar exactly at LimiarFome is not low.
            bool fomeBaixa = St.Fome < Cfg.LimiarFome;
            bool sedeBaixa = St.Sede < Cfg.LimiarSede;
            if (!fomeBaixa && !sedeBaixa) return true;
            // At most one item per call, with food first; if both are low, drinking waits for the
            // next cycle's Tratar.
            if (fomeBaixa && Cfg.Comidas > 0)
            {
                Fase = "A comer"; Mudou();
                Reg(string.Format("fome a {0:0}% - a comer (restam {1} depois desta)", St.Fome, Cfg.Comidas - 1), Nivel.Destaque);
                EnviarTecla((byte)Cfg.TeclaComer);
                // Decrements the shared config count, so the supply survives across pauses and
                // runs.
                Cfg.Comidas--; St.Comeu++;
                // a comida devolve GanhoComida% (config), nunca acima de 100%
                St.Fome = Math.Min(100, St.Fome + Cfg.GanhoComida);
                Mudou();
                // Waits for the eating animation and returns false if paused or stopped meanwhile,
                // which sends the main loop back to its top.
                return Dormir(Cfg.MsAnimacao);
            }
            if (sedeBaixa && Cfg.Bebidas > 0)
            {
                Fase = "A beber"; Mudou();
                Reg(string.Format("sede a {0:0}% - a beber (restam {1} depois desta)", St.Sede, Cfg.Bebidas - 1), Nivel.Destaque);
                EnviarTecla((byte)Cfg.TeclaBeber);
                Cfg.Bebidas--; St.Bebeu++;
                St.Sede = Math.Min(100, St.Sede + Cfg.GanhoBebida);
                Mudou();
                return Dormir(Cfg.MsAnimacao);
            }
            // Reached only when a low bar has no supply left and nothing was eaten or drunk this
            // call.
            if (Cfg.PararSemComida)
            {
                // Names food when hunger is the low bar with none left, otherwise drink, and
                // quotes the matching threshold.
                string qual = (fomeBaixa && Cfg.Comidas <= 0) ? "comida" : "bebida";
                Terminar("acabou a " + qual + " e a barra esta abaixo dos " + (fomeBaixa ? Cfg.LimiarFome : Cfg.LimiarSede) + "%", Cfg.SairNoFim);
                // Terminar has set sair, so false ends the main loop.
                return false;
            }
            return true;
        }

        // terminar sozinho: pausa tudo e, se a opcao estiver ligada, sai do jogo
        void Terminar(string motivo, bool sairDoJogo)
        {
            // sair ends the main loop after the caller returns; St.Parou freezes the session time
            // used in the summary.
            activo = false; sair = true; St.Motivo = motivo; St.Parou();
            Estado = "Sessao terminada"; Fase = motivo;
            Reg("SESSAO TERMINADA: " + motivo, Nivel.Destaque);
            // Fish count uses confirmed greens when any were read, otherwise presses, because
            // results are only counted when colour checking works.
            Reg(string.Format("{0} lancamentos, {1} peixes, {2} em {3} minutos",
                St.Iscas, St.Verdes > 0 ? St.Verdes : St.Acertos, St.Vermelhos > 0 ? St.Vermelhos + " escaparam" : "nenhum escapou",
                (int)St.Decorrido.TotalMinutes), Nivel.Info);
            Mudou();
            // Runs synchronously on the calling thread, usually the worker, and can block up to
            // about 10 s waiting for focus.
            if (sairDoJogo) SairDoJogo();
            if (AoTerminarSessao != null) { try { AoTerminarSessao(motivo); } catch { } }
        }

        // ---------------- saida do jogo ----------------
        // teste: abre a consola e escreve o comando, sem carregar em Enter
        public void TestarSaida()
        {
            // Same key sequence as SairDoJogo but without the focus check or Enter, so the command
            // is typed but not run; it blocks the caller for the console delay plus each key
            // delay.
            try
            {
                EnviarTecla((byte)Cfg.TeclaConsola);
                // Gives the console at least 100 ms to open before typing.
                Thread.Sleep(Math.Max(100, Cfg.MsConsola));
                string txt = Cfg.ComandoSair ?? "";
                for (int i = 0; i < txt.Length; i++)
                {
                    byte vk = VkDe(txt[i]);
                    // Characters with no mapping are skipped, so symbols in ComandoSair are left
                    // out of what is typed.
                    if (vk == 0) continue;
                    EnviarTecla(vk);
                    Thread.Sleep(Math.Max(10, Cfg.MsTecla));
                }
            }
            catch (Exception e) { Reg("falha no teste de saida: " + e.Message, Nivel.Erro); }
        }

        // abre a consola do jogo, escreve o comando e prime Enter
        public void SairDoJogo()
        {
            try
            {
                // garantia: o comando NUNCA pode ir parar a outra janela
                if (Cfg.VerificarFoco && !JogoEmFoco())
                {
                    Reg("o jogo nao esta a frente - espero ate 10s antes de o fechar", Nivel.Aviso);
                    // Polls focus every 100 ms, up to 100 times, about 10 s.
                    for (int i = 0; i < 100 && !JogoEmFoco(); i++) Thread.Sleep(100);
                    // Gives up rather than send keys to another window.
                    if (!JogoEmFoco()) { Reg("nao saio do jogo: a janela continua sem estar a frente", Nivel.Erro); return; }
                }
                Reg("a abrir a consola (" + Teclas.Nome(Cfg.TeclaConsola) + ") para sair do jogo", Nivel.Aviso);
                // The console key goes first, then the command letters, then Enter.
                EnviarTecla((byte)Cfg.TeclaConsola);
                Thread.Sleep(Math.Max(100, Cfg.MsConsola));

                string txt = Cfg.ComandoSair ?? "";
                for (int i = 0; i < txt.Length; i++)
                {
                    byte vk = VkDe(txt[i]);
                    if (vk == 0) continue;
                    EnviarTecla(vk);
                    Thread.Sleep(Math.Max(10, Cfg.MsTecla));
                }
                // Extra pause before Enter: at least 60 ms or twice the per-key delay.
                Thread.Sleep(Math.Max(60, Cfg.MsTecla * 2));
                EnviarTecla(0x0D); // Enter
                Reg("comando \"" + txt + "\" enviado com Enter - o jogo deve estar a fechar", Nivel.Destaque);
            }
            catch (Exception e) { Reg("falha ao sair do jogo: " + e.Message, Nivel.Erro); }
        }

        // letra -> codigo virtual (teclas de letra sao directas; os simbolos ficam fora)
        static byte VkDe(char c)
        {
            // Lower-case letters map to the virtual-key codes 'A'..'Z'; no Shift is sent, so upper
            // and lower case give the same key press.
            if (c >= 'a' && c <= 'z') return (byte)(c - 'a' + 0x41);
            if (c >= 'A' && c <= 'Z') return (byte)c;
            // Digit and upper-case virtual-key codes equal their ASCII values.
            if (c >= '0' && c <= '9') return (byte)c;
            if (c == ' ') return 0x20;
            // 0 tells the callers to skip the character.
            return 0;
        }

        // ---------------- pesca ----------------
        bool LimiteAtingido() { return St.LimiteLances > 0 && (St.Iscas + St.LancesMao) >= St.LimiteLances; }

        // a linha esta na agua desde o ultimo lancamento e ainda nao houve minijogo
        bool linhaNaAgua;

        /// <summary>
        /// Counts the cast before the wait so the limit check sees it, marks the line as in the
        /// water, and returns false if the post-cast wait is cut by pause or stop.
        /// </summary>
        bool LancarIsca()
        {
            EnviarTecla((byte)Cfg.TeclaLancar);
            St.Iscas++; lancouNestaSessao = true; linhaNaAgua = true;
            Fase = "Isca lancada"; Reg("isca lancada", Nivel.Info); Mudou();
            return Dormir(Cfg.EsperaAposLancar);
        }

        // quantas colunas de amostra veem a barra inteira (zona e cursor com altura valida)
        int ContarBarra()
        {
            // Counts columns that see both a valid zone and a free cursor of plausible height;
            // EsperarBarra uses it for "bar present" (>= ColunasMin) and "bar gone" (0).
            int n = 0;
            for (int i = 0; i < COLUNAS.Length; i++)
            {
                // MARGEM only affects the Dentro flag, which this count ignores.
                Leitura r = AnalisarColuna(COLUNAS[i] - CAP_X, MARGEM);
                if (r.Zona.Valido && r.CursorLivre.Valido && r.CursorLivre.Altura >= CUR_ALT_MIN && r.CursorLivre.Altura <= CUR_ALT_MAX) n++;
            }
            return n;
        }
        // somas do topo e do fundo da zona no frame actual; devolve quantas colunas a veem
        int MedirZona(out int topo, out int fundo)
        {
            // Sums over columns with a valid zone; callers divide by the returned count to get the
            // average top and bottom.
            topo = 0; fundo = 0; int n = 0;
            for (int i = 0; i < COLUNAS.Length; i++)
            {
                Leitura r = AnalisarColuna(COLUNAS[i] - CAP_X, MARGEM);
                if (r.Zona.Valido) { n++; topo += r.Zona.Topo; fundo += r.Zona.Fundo; }
            }
            return n;
        }

        /// <summary>
        /// Two phases share one deadline: first the previous bar must be gone, then a new one must
        /// appear; returns false on timeout, pause or stop.
        /// </summary>
        bool EsperarBarra(int timeoutMs)
        {
            // The deadline is fixed at entry, so time spent in phase one shortens phase two.
            long t0 = relogio.ElapsedMilliseconds, deadline = t0 + timeoutMs;
            // primeiro espera que a barra anterior desapareca de verdade
            // durante MsBarraLimpa seguidos, e so depois aceita uma nova
            long limpa = -1;
            // Phase one: ContarBarra must read 0 for MsBarraLimpa without a break; a frame with
            // the bar or a failed capture restarts the count. If this never happens the deadline
            // passes and phase two does not run.
            while (relogio.ElapsedMilliseconds < deadline)
            {
                if (sair || !activo) return false;
                // Losing focus restarts the clean count, since frames from another window prove
                // nothing.
                if (!JogoEmFoco()) { Thread.Sleep(200); limpa = -1; continue; }
                if (Capturar() && ContarBarra() == 0)
                {
                    if (limpa < 0) limpa = relogio.ElapsedMilliseconds;
                    if (relogio.ElapsedMilliseconds - limpa >= Cfg.MsBarraLimpa) break;
                }
                else limpa = -1;
                Thread.Sleep(20);
            }
            // o tempo de espera conta so a partir daqui
            long comecou = relogio.ElapsedMilliseconds;
            // Wait times recorded below are measured from here, not from the cast.
            Fase = "A espera do minijogo"; Mudou();
            while (relogio.ElapsedMilliseconds < deadline)
            {
                if (sair || !activo) return false;
                if (!JogoEmFoco()) { Thread.Sleep(200); continue; }   // jogo fora do foco: espera
                // A failed capture is treated like an empty frame and retried.
                if (!Capturar()) { Thread.Sleep(Cfg.PeriodoEspera); continue; }
                // Example: ColunasMin 2 accepts the bar when two of the three columns see it.
                if (ContarBarra() >= Cfg.ColunasMin)
                {
                    int topo = 0, fundo = 0;
                    // Takes a second capture so the zone position comes from a fresh frame; that
                    // frame must also meet ColunasMin or the wait goes on.
                    int n = (Capturar() ? MedirZona(out topo, out fundo) : 0);  // releitura NOVA da geometria
                    if (n >= Cfg.ColunasMin)
                    {
                        double seg = (relogio.ElapsedMilliseconds - comecou) / 1000.0;
                        St.Esperas.Add(seg);
                        // Averaged relative rows converted to screen y. Example: topo sum 120 over
                        // n=2 gives 60, and with CAP_Y 400 the zone starts at 460.
                        St.UltimaZona = (topo / n + CAP_Y) + ".." + (fundo / n + CAP_Y);
                        Fase = "Minijogo activo";
                        Reg(string.Format("minijogo detectado apos {0:0.0}s  (zona {1})", seg, St.UltimaZona), Nivel.Info); Mudou();
                        return true;
                    }
                }
                Thread.Sleep(Cfg.PeriodoEspera);
            }
            return false;
        }

        // pixeis "verdes de verdade" - cores ao lado NAO contam
        public bool EhVerde(int r, int g, int b)
        {
            // Example with LimCor 40: (50,150,60) is green because g is at least 80, g-r is 100
            // and g-b is 90; (120,150,60) is not, because g-r is 30.
            if (g < 80) return false;                           // tem de ter brilho a serio
            if (g - r < Cfg.LimCor) return false;               // claramente mais verde que vermelho
            return g - b >= Cfg.LimCor;                         // e mais que azul
        }
        public bool EhVermelho(int r, int g, int b)
        {
            // Mirror of EhVerde with red as the dominant channel.
            if (r < 80) return false;
            if (r - g < Cfg.LimCor) return false;
            return r - b >= Cfg.LimCor;
        }

        // perseguir o cursor e puxar quando ele estiver dentro da zona com folga
        long Perseguir(int timeoutMs)
        {
            // Chases until a press, the deadline, a lost bar, a pause or a stop, and returns the
            // press time or -1.
            long deadline = relogio.ElapsedMilliseconds + timeoutMs;
            long tComecou = relogio.ElapsedMilliseconds;
            // Starts at MARGEM and only goes down as the chase gets longer.
            int margem = MARGEM;
            // velocidade do cursor medida entre frames SEGUIDOS, a partir do cursor
            // inteiro (centro), nunca de um pixel isolado
            int cursorPrev = -1; long tPrev = 0; double velocidade = 0; bool vPrev = false;
            int perdido = 0;             // frames seguidos sem zona, para nao abortar com 1 ilegivel
            // The bar is taken as gone only after more than this many consecutive frames with no
            // zone in any column.
            int maxPerdido = 40;

            int frames = 0;
            while (relogio.ElapsedMilliseconds < deadline)
            {
                if (sair || !activo) return -1;
                // Failed captures do not count as frames.
                if (!Capturar()) { Thread.Sleep(Cfg.PeriodoScan); continue; }
                frames++;

                long t = relogio.ElapsedMilliseconds;
                long decorrido = t - tComecou;        // desde o comeco DA PERSEGUICAO
                // se o minijogo durar, a margem baixa
                int margemEste = MARGEM;
                // Example: MARGEM 3 drops to 2 once MsMargem1 has passed and to 0 once MsMargem0
                // has passed, counted from the start of this chase.
                if (decorrido >= Cfg.MsMargem0) margemEste = 0;
                else if (decorrido >= Cfg.MsMargem1) margemEste = Math.Max(0, MARGEM - 1);
                // Logs only when the margin actually changes.
                if (margemEste != margem)
                {
                    margem = margemEste;
                    Reg("janela apertada - margem baixa para " + margem + "px", Nivel.Aviso);
                }
                // analisa as 3 colunas de uma vez: o cursor, a zona e se o cursor ja esta dentro
                int colunasDentro = 0, colunasEstrutura = 0;
                int cursorN = 0, cursorSoma = 0;   // centro do cursor, visto por cada coluna valida
                int zonaTopo = 0, zonaFundo = 0, zonaOk = 0;
                int alturaSoma = 0;
                for (int i = 0; i < COLUNAS.Length; i++)
                {
                    Leitura l = AnalisarColuna(COLUNAS[i] - CAP_X, margem);
                    // CursorLivre finds the cursor anywhere in the column, which lets speed be
                    // measured even when the zone check fails for that column.
                    if (l.CursorLivre.Valido) { cursorSoma += l.CursorLivre.Centro; cursorN++; }
                    if (l.Zona.Valido) { zonaTopo += l.Zona.Topo; zonaFundo += l.Zona.Fundo; zonaOk++; }
                    // Estrutura means the cursor was found inside a valid zone, and only those
                    // heights feed the average cursor height.
                    if (l.Estrutura) { colunasEstrutura++; alturaSoma += l.Cursor.Altura; }
                    // Dentro is evaluated with the current margin, so it widens as the margin
                    // drops.
                    if (l.Dentro) colunasDentro++;
                }

                // No column sees a zone, so this frame cannot decide anything and the cursor
                // history is kept.
                if (zonaOk == 0)
                {
                    perdido++;
                    // With maxPerdido 40, the chase ends on the 41st empty frame in a row.
                    if (perdido > maxPerdido) { St.BarrasPerdidas++; Reg(string.Format("barra desapareceu antes de acertar ({0} frames)", frames), Nivel.Aviso); return -1; }
                    Thread.Sleep(Cfg.PeriodoScan); continue;
                }
                // Any frame with a zone resets the run of empty frames.
                perdido = 0;

                double velocidadeInstantanea = 0;   // px/ms do CURSOR entre os ultimos frames
                bool velocidadeSegura = false;      // ESTE frame tem uma velocidade PROPRIA, medida entre frames seguidos?
                if (cursorN > 0)
                {
                    // Averages the cursor centre over the columns that saw it.
                    int cursorAgora = cursorSoma / cursorN;
                    if (cursorPrev >= 0)
                    {
                        long dt = t - tPrev;
                        // pausa longa? velocidade nenhuma
                        if (dt > 0 && dt <= 40)
                        {
                            // Rows grow downward, so positive speed means moving down. Example:
                            // centre 100 to 106 in 20 ms gives 0.3 px/ms; gaps over 40 ms give no
                            // speed.
                            velocidadeInstantanea = (double)(cursorAgora - cursorPrev) / dt;
                            // saltos absurdos ou troca de sentido nao contam como velocidade segura
                            velocidadeSegura = vPrev && Math.Abs(velocidadeInstantanea) < 4.0 && velocidadeInstantanea * velocidade >= 0;
                            // Trusted only when the previous frame also had a speed, the value is
                            // under 4 px/ms, and it has the same sign as the last speed; the first
                            // frame after a gap never fires.
                            velocidade = velocidadeInstantanea;
                            vPrev = true;
                        }
                        else vPrev = false;
                    }
                    // From here cursorPrev holds this frame's centre, which the slack maths below
                    // uses.
                    cursorPrev = cursorAgora; tPrev = t;
                }
                else { cursorPrev = -1; vPrev = false; }   // numa pausa mais longa o estado antigo deixa de servir

                // Pressing needs the cursor inside in enough columns, a trusted speed at or above
                // VEL_MIN, and enough slack on both sides.
                bool disparar = false;
                int folgaAtras = 0;
                int folgaFrente = 0;    // quanto falta para o lado da zona (na direccao do cursor)
                if (colunasDentro >= Cfg.ColunasMin && velocidadeSegura && zonaOk > 0 && colunasEstrutura > 0 && Math.Abs(velocidadeInstantanea) >= VEL_MIN)
                {
                    // Average zone limits and cursor height from this frame, in capture rows.
                    int topo = zonaTopo / zonaOk, fundo = zonaFundo / zonaOk;
                    int cursorH = alturaSoma / colunasEstrutura;
                    // folgaAtras is the gap from the zone top to the cursor top; folgaFrente is
                    // the gap from the cursor bottom to the zone bottom.
                    folgaAtras = (cursorPrev - cursorH / 2) - topo;
                    folgaFrente = fundo - (cursorPrev + cursorH / 2);
                    // Example: 0.3 px/ms with LatenciaMax 40 ms gives 12 px of travel before the
                    // press lands.
                    double perigo = Math.Abs(velocidadeInstantanea) * Cfg.LatenciaMax;   // px que o cursor anda durante a latencia
                    // Moving down: the gap ahead minus the travel must still be at least the
                    // margin, and the gap behind must also be at least the margin. Example:
                    // folgaFrente 20, travel 12 and margin 3 leave 8, so it fires; moving up
                    // mirrors this.
                    if (velocidadeInstantanea > 0) disparar = (folgaFrente - perigo >= margem) && !(folgaAtras < margem);
                    else disparar = (folgaAtras - perigo >= margem) && !(folgaFrente < margem);
                }
                if (disparar)
                {
                    // Sends the key first so logging and statistics do not add to the reaction
                    // delay.
                    EnviarTecla((byte)Cfg.TeclaPuxar);
                    long tAcerto = relogio.ElapsedMilliseconds;
                    int topoF = zonaTopo / zonaOk, fundoF = zonaFundo / zonaOk;
                    // Example: 600 ms over 30 frames gives 20 ms per frame.
                    double fp = frames > 0 ? (tAcerto - tComecou) / (double)frames : 0;  // ms por FRAME de captura neste minijogo
                    St.Reaccoes.Add(tAcerto - tComecou);
                    St.MsFrame.Add(fp);
                    St.Velocidades.Add(Math.Abs(velocidadeInstantanea));
                    // Stores the gap on the side the cursor was moving toward.
                    St.FolgasFrente.Add(velocidadeInstantanea > 0 ? folgaFrente : folgaAtras);
                    // Histogram of the margin in use at each press; values outside the array are
                    // not counted.
                    if (margem >= 0 && margem < St.Margens.Length) St.Margens[margem]++;
                    Reg(string.Format("E  cursor={0}  zona={1}..{2}  folgas={3}/{4}px  vel={5:0.00}px/ms  margem={6}  reaccao={7}ms  {8:0.0}ms/frame",
                        cursorPrev + CAP_Y, topoF + CAP_Y, fundoF + CAP_Y, folgaAtras, folgaFrente, velocidadeInstantanea, margem, tAcerto - tComecou, fp), Nivel.Ok);
                    Fase = "Apanhado"; Mudou();
                    double folga = velocidadeInstantanea > 0 ? folgaFrente : folgaAtras;
                    double velAbs = Math.Abs(velocidadeInstantanea);
                    // Reads the result colour for up to 1200 ms; this time comes out of
                    // PausaAposPuxar in the main loop.
                    Resultado res = ClassificarSaida(1200);
                    if (res == Resultado.Verde) { St.Verdes++; Reg("resultado: VERDE - peixe apanhado", Nivel.Ok); }
                    else if (res == Resultado.Vermelho)
                    {
                        St.Vermelhos++;
                        Reg("resultado: VERMELHO - escapou", Nivel.Aviso);
                        // so o resultado confirmado entra nas estatisticas do conselho
                        Conselho(velAbs, folga, margem);
                    }
                    else if (Cfg.VerificarResultado) { St.Indef++; Reg("resultado por confirmar - nao vi verde nem vermelho", Nivel.Info); }
                    // Returns the press time even for a red result; the main loop counts a press
                    // as a hit.
                    return tAcerto;
                }
                Thread.Sleep(Cfg.PeriodoScan);
            }
            // Deadline passed without a press.
            St.Timeouts++;
            Reg(string.Format("timeout na perseguicao ({0} frames)", frames), Nivel.Aviso);
            return -1;
        }
        // Depois de puxar, continua a LER a cor do resultado.
        // Termina quando:  - a barra desapareceu (3 frames) e ja ha cor ou acabou a janela de verificacao, OU  - o limite.
        Resultado ClassificarSaida(int timeoutMs)
        {
            long t0 = relogio.ElapsedMilliseconds;
            long deadline = t0 + timeoutMs;
            // While colour checking is on, an unknown result keeps the loop waiting until
            // MsVerificar even after the bar is gone.
            long prontidaoAte = t0 + (Cfg.VerificarResultado ? Cfg.MsVerificar : 0);
            int gone = 0;
            Resultado res = Resultado.Indefinido;
            // Snapshot of the last frame before the press, so pixels already green or red at that
            // moment are not counted as the result.
            int[] antes = buffer != null ? (int[])buffer.Clone() : null;
            // limites da barra, com a tolerancia
            int g0 = Math.Max(0, BARRA_TOPO - BARRA_TOL - CAP_Y), g1 = Math.Min(CAP_H - 1, BARRA_FUNDO + BARRA_TOL - CAP_Y);
            // If the expected bar band covers fewer than 8 capture rows, the whole capture height
            // is scanned instead.
            if (g1 - g0 < 8) { g0 = 0; g1 = CAP_H - 1; }   // barra fora da captura: le a captura toda
            int n = COLUNAS.Length;
            int[] cols = new int[n];
            // Columns converted to buffer x, as LerCor expects.
            for (int i = 0; i < n; i++) cols[i] = COLUNAS[i] - CAP_X;
            while (relogio.ElapsedMilliseconds < deadline)
            {
                if (sair) return res;
                if (Capturar())
                {
                    // The first defined colour is kept; later frames only matter for seeing the
                    // bar disappear.
                    if (res == Resultado.Indefinido && Cfg.VerificarResultado)
                        res = LerCor(buffer, antes, CAP_W, cols, g0, g1);

                    // Three empty frames in a row mean the bar is gone; one frame with the bar
                    // resets the count.
                    if (ContarBarra() == 0)
                    {
                        gone++;
                        // Exits early only after the bar is gone and either a colour was read or
                        // the minimum check window has passed.
                        if (gone >= 3 && (res != Resultado.Indefinido || relogio.ElapsedMilliseconds >= prontidaoAte))
                            return res;
                    }
                    else gone = 0;
                }
                // no inicio amostra a cor mais depressa
                Thread.Sleep(relogio.ElapsedMilliseconds - t0 < Cfg.MsCorViva ? Cfg.MsAmostraCor : 20);
            }
            // At the deadline returns whatever was read, which may still be Indefinido.
            return res;
        }

        // -------- conselho para a latencia de pior caso --------

        // regista, quando um peixe escapa, a latencia que teria sido precisa
        // e, a partir de 2 falhas, recomenda subir a latencia
        void Conselho(double vel, double folga, int margem)
        {
            // Ignores near-zero speeds, which would give huge latencies.
            if (vel <= 0.01) return;
            // Latency that would have kept the margin on the side of travel. Example: gap 10 px,
            // margin 2 and 0.2 px/ms give 40 ms.
            double lat = (folga - margem) / vel;
            if (lat <= 0 || lat > 500) return;     // fora disto: leitura desviada, nao serve
            // Every plausible value is kept, and the suggestion follows the largest.
            St.LatPrecisa.Add(lat);
            double maior = 0;
            for (int i = 0; i < St.LatPrecisa.Count; i++)
                if (St.LatPrecisa[i] > maior) maior = St.LatPrecisa[i];
            // Adds 25% and rounds up to a multiple of 5. Example: largest 42 ms gives 52.5, 10.5
            // fives, rounded up to 11, so 55 ms.
            int sugerida = (int)Math.Ceiling(maior * 1.25 / 5.0) * 5;
            St.LatSugerida = sugerida;
            // Recommends only after two escapes and only when the suggestion is above the current
            // setting.
            if (St.LatPrecisa.Count >= 2 && sugerida > Cfg.LatenciaMax)
                Reg(string.Format("as falhas sao nos disparos rapidos: sobe a \"latencia de pior caso\" de {0} para {1} ms (Definicoes > Decisao). {2} falhas ate agora.", Cfg.LatenciaMax, sugerida, St.LatPrecisa.Count), Nivel.Erro);
        }
        /// <summary>
        /// Counts pixels in the given columns and rows that turned green or red since the snapshot,
        /// and returns the colour that clearly dominates.
        /// </summary>
        public Resultado LerCor(int[] agora, int[] antes, int largura, int[] cols, int y0, int y1)
        {
            int nv = 0, na = 0;
            // Rows actually present in the frame; the row range is clamped to them.
            int maxY = agora.Length / Math.Max(1, largura);
            if (y0 < 0) y0 = 0;
            if (y1 > maxY - 1) y1 = maxY - 1;
            for (int i = 0; i < cols.Length; i++)
            {
                int x = cols[i];
                // Columns outside the frame are skipped.
                if (x < 0 || x >= largura) continue;
                for (int y = y0; y <= y1; y++)
                {
                    int p = y * largura + x, c = agora[p];
                    // Unpacks 0x00RRGGBB, the layout both capture paths produce.
                    int r = (c >> 16) & 0xFF, g = (c >> 8) & 0xFF, b = c & 0xFF;
                    bool verde = EhVerde(r, g, b);
                    // A pixel counts as green first; it is red only if it is not green.
                    bool vermelho = !verde && EhVermelho(r, g, b);
                    if (!verde && !vermelho) continue;            // nao e cor do resultado
                    if (antes != null && p < antes.Length)
                    {
                        // pixels que JA tinham esta cor antes de puxar nao contam
                        int c0 = antes[p], r0 = (c0 >> 16) & 0xFF, g0 = (c0 >> 8) & 0xFF, b0 = c0 & 0xFF;
                        if (verde && EhVerde(r0, g0, b0)) continue;
                        if (vermelho && EhVermelho(r0, g0, b0)) continue;
                    }
                    if (verde) nv++; else na++;
                }
            }
            // Needs at least PixeisResultado pixels and three times the other colour. Example: 30
            // green and 8 red gives green, since 30 >= 24; 20 green and 8 red gives neither.
            int mn = Cfg.PixeisResultado;
            if (nv >= mn && nv >= na * 3) return Resultado.Verde;
            if (na >= mn && na >= nv * 3) return Resultado.Vermelho;
            return Resultado.Indefinido;
        }

        // -------- analise de uma coluna --------
        // classifica cada pixel (0 fundo, 1 zona, 2 cursor) e procura a barra e o cursor dentro dela
        public Leitura AnalisarColuna(int colRel, int margem)
        {
            // A column outside the capture returns a default Leitura with nothing set.
            Leitura l = new Leitura();
            if (colRel < 0 || colRel >= CAP_W) return l;
            // Scratch array follows the current capture height.
            if (cls == null || cls.Length != CAP_H) cls = new byte[CAP_H];
            for (int y = 0; y < CAP_H; y++)
            {
                // Reads the frame left by the last Capturar, so a capture has to come first.
                int c = buffer[y * CAP_W + colRel];
                int r = (c >> 16) & 0xFF, g = (c >> 8) & 0xFF, b = c & 0xFF;
                // Cursor is tested first, so a pixel matching both colours counts as cursor.
                if (EhCursor(r, g, b)) cls[y] = 2;
                else if (EhZona(r, g, b)) cls[y] = 1;
                else cls[y] = 0;
            }
            // maior bloco de zona+cursor, tolerando buracos ate 2 px
            int topo = -1, fundo = -1, maior = 0, ini = -1, fim = -1, buraco = 0;
            // Joins zone and cursor rows into runs, bridging up to 2 empty rows. Example: rows
            // 10-40 set, 41-42 empty and 43-60 set give one run 10-60, while three empty rows
            // would split it.
            for (int y = 0; y < CAP_H; y++)
            {
                if (cls[y] != 0) { if (ini < 0) ini = y; fim = y; buraco = 0; }
                else if (ini >= 0)
                {
                    buraco++;
                    if (buraco > 2)
                    {
                        int alt = fim - ini + 1;
                        if (alt > maior) { maior = alt; topo = ini; fundo = fim; }
                        ini = -1; fim = -1; buraco = 0;
                    }
                }
            }
            // Closes a run that reaches the bottom row.
            if (ini >= 0) { int alt = fim - ini + 1; if (alt > maior) { maior = alt; topo = ini; fundo = fim; } }

            // Set before any zone check, so the cursor position can be used even when the zone is
            // rejected.
            l.CursorLivre = MaiorRun(cls, 2, 0, CAP_H - 1);
            if (topo < 0) return l;
            // The run must have a plausible zone height and lie inside the expected bar band,
            // compared in screen y via CAP_Y.
            if (maior < ZONA_ALT_MIN || maior > ZONA_ALT_MAX) return l;
            if (topo + CAP_Y < BARRA_TOPO - BARRA_TOL) return l;
            if (fundo + CAP_Y > BARRA_FUNDO + BARRA_TOL) return l;
            l.Zona.Topo = topo; l.Zona.Fundo = fundo;
            if (cls[topo] == 2 || cls[fundo] == 2) return l;   // cursor colado a borda: estrutura duvidosa
            // The cursor is searched only between the zone limits.
            Intervalo cur = MaiorRun(cls, 2, topo, fundo);
            if (!cur.Valido) return l;
            if (cur.Altura < CUR_ALT_MIN || cur.Altura > CUR_ALT_MAX) return l;
            l.Cursor = cur; l.Estrutura = true;
            // Example: zone 50..150, margin 3 and cursor 60..70 give 60 >= 53 and 70 <= 147, so
            // the cursor is inside.
            l.Dentro = cur.Topo >= topo + margem && cur.Fundo <= fundo - margem;
            return l;
        }

        // maior sequencia de pixeis da classe pedida entre de..ate (tolera buracos de 1 px)
        Intervalo MaiorRun(byte[] cls, byte alvo, int de, int ate)
        {
            // Same run search as in AnalisarColuna but bridging only single-row gaps; a run must
            // be strictly longer to replace an earlier one, so the first wins ties.
            Intervalo res = new Intervalo();
            int maior = 0, ini = -1, fim = -1, buraco = 0;
            for (int y = de; y <= ate; y++)
            {
                if (cls[y] == alvo) { if (ini < 0) ini = y; fim = y; buraco = 0; }
                else if (ini >= 0)
                {
                    buraco++;
                    if (buraco > 1)
                    {
                        int alt = fim - ini + 1;
                        if (alt > maior) { maior = alt; res.Topo = ini; res.Fundo = fim; }
                        ini = -1; fim = -1; buraco = 0;
                    }
                }
            }
            if (ini >= 0) { int alt = fim - ini + 1; if (alt > maior) { maior = alt; res.Topo = ini; res.Fundo = fim; } }
            return res;
        }

        bool EhCursor(int r, int g, int b)
        {
            // Each channel within CurTol of the configured cursor colour, with green above red and
            // blue above green by the set amounts.
            return Math.Abs(r - Cfg.CurR) <= Cfg.CurTol && Math.Abs(g - Cfg.CurG) <= Cfg.CurTol && Math.Abs(b - Cfg.CurB) <= Cfg.CurTol
                && g - r > Cfg.CurGR && b - g > Cfg.CurBG;
        }
        bool EhZona(int r, int g, int b)
        {
            // Red in range, red and green close to each other, and a blue excess over green within
            // the set band.
            return r >= Cfg.ZonaRMin && r <= Cfg.ZonaRMax && Math.Abs(r - g) <= Cfg.ZonaNeutro
                && b - g >= Cfg.ZonaAzulMin && b - g <= Cfg.ZonaAzulMax;
        }

        // -------- geometria --------
        void CalcularGeometria()
        {
            // Falls back to the reference size if the screen query returns nothing usable.
            EcraW = GetSystemMetrics(SM_CXSCREEN); EcraH = GetSystemMetrics(SM_CYSCREEN);
            if (EcraW <= 0) EcraW = Cfg.RefW; if (EcraH <= 0) EcraH = Cfg.RefH;

            int refX = Cfg.CalW > 0 ? Cfg.CalW : Cfg.RefW;
            int refY = Cfg.CalH > 0 ? Cfg.CalH : Cfg.RefH;
            // Scale from the calibration resolution, or the reference one if never calibrated.
            // Example: calibrated at 1920x1080 and now at 2560x1440 gives 1.333 on both axes.
            EscalaX = EcraW / (double)refX; EscalaY = EcraH / (double)refY;

            CAP_X = EX(Cfg.CapX); CAP_W = EX(Cfg.CapW);
            CAP_Y = EY(Cfg.CapY); CAP_H = EY(Cfg.CapH);
            // Applies minimum sizes, then clips the rectangle to the screen edge.
            if (CAP_W < 8) CAP_W = 8;
            if (CAP_H < 32) CAP_H = 32;
            if (CAP_X + CAP_W > EcraW) CAP_W = EcraW - CAP_X;
            if (CAP_Y + CAP_H > EcraH) CAP_H = EcraH - CAP_Y;

            // Sample columns stay in absolute screen x; every reader subtracts CAP_X.
            COLUNAS = new int[] { EX(Cfg.ColA), EX(Cfg.ColB), EX(Cfg.ColC) };
            BARRA_TOPO = EY(Cfg.BarraTopo); BARRA_FUNDO = EY(Cfg.BarraFundo);
            // Bar band tolerance scales too, but never below 2 px.
            BARRA_TOL = Math.Max(2, EY(4));
            ZONA_ALT_MIN = Math.Max(8, EY(Cfg.ZonaAltMin)); ZONA_ALT_MAX = EY(Cfg.ZonaAltMax);
            CUR_ALT_MIN = Math.Max(3, EY(Cfg.CurAltMin));   CUR_ALT_MAX = EY(Cfg.CurAltMax);
            MARGEM = Math.Max(0, EY(Cfg.Margem));

            // a velocidade minima acompanha a altura da captura (limitada entre 0.2x e 5x)
            double escalaAltura = Cfg.RefCapH > 0 ? (double)CAP_H / Cfg.RefCapH : 1.0;
            // Clamps the height ratio to 0.2..5 so an odd capture size cannot zero or inflate the
            // speed floor.
            if (escalaAltura < 0.2) escalaAltura = 0.2; if (escalaAltura > 5) escalaAltura = 5;
            // Example: VelMin 0.12 with CAP_H 300 against RefCapH 200 gives 1.5, so 0.18 px/ms.
            VEL_MIN = Cfg.VelMin * escalaAltura;
        }
        /// <summary>
        /// Rounds to the nearest pixel after scaling.
        /// </summary>
        int EX(int v) { return (int)Math.Round(v * EscalaX); }
        int EY(int v) { return (int)Math.Round(v * EscalaY); }

        // -------- captura --------
        bool IniciarCaptura()
        {
            // Each run tests the fast capture again; a fallback of an earlier run doesn't carry over.
            modoLento = false;
            // Device context for the whole screen, released in FecharCaptura.
            hdcEcra = GetDC(IntPtr.Zero);
            if (hdcEcra == IntPtr.Zero) return false;
            // Allocated before any fallback, because the GetPixel path writes into the same
            // buffer.
            buffer = new int[CAP_W * CAP_H];

            hdcMem = CreateCompatibleDC(hdcEcra);
            hBmp = CreateCompatibleBitmap(hdcEcra, CAP_W, CAP_H);
            // No memory DC or bitmap: falls back to GetPixel but still reports success.
            if (hdcMem == IntPtr.Zero || hBmp == IntPtr.Zero) { modoLento = true; return true; }
            hBmpOld = SelectObject(hdcMem, hBmp);

            bmi = new BITMAPINFO();
            // Header for GetDIBits: negative height gives rows top to bottom, 32 bits per pixel,
            // and compression 0 means uncompressed RGB.
            bmi.bmiHeader.biSize = Marshal.SizeOf(typeof(BITMAPINFOHEADER));
            bmi.bmiHeader.biWidth = CAP_W;
            bmi.bmiHeader.biHeight = -CAP_H;
            bmi.bmiHeader.biPlanes = 1;
            bmi.bmiHeader.biBitCount = 32;
            bmi.bmiHeader.biCompression = 0;

            // Test capture; a failure switches to GetPixel instead of stopping.
            if (!Capturar()) { modoLento = true; return true; }
            bool zero = true;
            // Samples a stride of pixels, and if they all equal the first one the image is taken
            // as blank and GetPixel is used.
            for (int i = 1; i < buffer.Length; i += 37) if (buffer[i] != buffer[0]) { zero = false; break; }
            if (zero) modoLento = true;
            return true;
        }

        bool Capturar()
        {
            // Only the sample columns are refreshed; other buffer pixels keep whatever they last
            // held.
            if (modoLento)
            {
                // GetPixel devolve COLORREF (0x00BBGGRR) - reordenar para o mesmo formato do GetDIBits
                for (int y = 0; y < CAP_H; y++)
                {
                    int baseIdx = y * CAP_W;
                    for (int i = 0; i < COLUNAS.Length; i++)
                    {
                        int colRel = COLUNAS[i] - CAP_X;
                        if (colRel < 0 || colRel >= CAP_W) continue;
                        uint cr = GetPixel(hdcEcra, CAP_X + colRel, CAP_Y + y);
                        // Swaps the red and blue bytes so the value matches the 0x00RRGGBB layout
                        // of the BitBlt path.
                        int crr = (int)(cr & 0xFF), cg = (int)((cr >> 8) & 0xFF), cb = (int)((cr >> 16) & 0xFF);
                        buffer[baseIdx + colRel] = (crr << 16) | (cg << 8) | cb;
                    }
                }
                return true;
            }
            // Copies the capture rectangle into the memory bitmap, then GetDIBits copies it into
            // buffer; a return above 0 means rows were copied.
            if (!BitBlt(hdcMem, 0, 0, CAP_W, CAP_H, hdcEcra, CAP_X, CAP_Y, SRCCOPY)) return false;
            return GetDIBits(hdcMem, hBmp, 0, (uint)CAP_H, buffer, ref bmi, 0) > 0;
        }

        void FecharCaptura()
        {
            try
            {
                // Puts the original bitmap back before deleting the DC, so the capture bitmap is
                // not still selected when it is deleted.
                if (hdcMem != IntPtr.Zero) { if (hBmpOld != IntPtr.Zero) SelectObject(hdcMem, hBmpOld); DeleteDC(hdcMem); }
                if (hBmp != IntPtr.Zero) DeleteObject(hBmp);
                if (hdcEcra != IntPtr.Zero) ReleaseDC(IntPtr.Zero, hdcEcra);
            }
            catch { }
            // Clears every handle, so a repeat call does nothing.
            hdcMem = hBmp = hBmpOld = hdcEcra = IntPtr.Zero;
        }

        // -------- entrada (scan code) --------
        void EnviarTecla(byte vk)
        {
            // envia tambem o scan code, para jogos que so leem scan codes
            uint sc = MapVirtualKey(vk, 0);
            // Press, hold for HoldMs, release; the caller's thread blocks for the hold time.
            keybd_event(vk, (byte)sc, KEYEVENTF_SCANCODE, 0);
            Thread.Sleep(Cfg.HoldMs);
            keybd_event(vk, (byte)sc, KEYEVENTF_SCANCODE | KEYEVENTF_KEYUP, 0);
        }

        // tecla solta de certeza (se o jogo perder o foco a meio, pode ficar presa)
        public void LibertarTeclas()
        {
            // Sends only release events for each bound key; keys set to 0 are skipped.
            int[] teclas = { Cfg.TeclaLancar, Cfg.TeclaPuxar, Cfg.TeclaComer, Cfg.TeclaBeber, Cfg.TeclaConsola };
            for (int i = 0; i < teclas.Length; i++)
            {
                try
                {
                    byte vk = (byte)teclas[i]; if (vk == 0) continue;
                    keybd_event(vk, (byte)MapVirtualKey(vk, 0), KEYEVENTF_SCANCODE | KEYEVENTF_KEYUP, 0);
                }
                catch { }
            }
        }

        /// <summary>
        /// Sleeps in slices of up to 25 ms so a pause or stop cuts the wait short. Returns false if
        /// paused or stopped, and with ms &lt;= 0 returns the current state at once.
        /// </summary>
        bool Dormir(int ms)
        {
            int rest = ms;
            while (rest > 0) { if (sair || !activo) return false; int f = rest > 25 ? 25 : rest; Thread.Sleep(f); rest -= f; }
            return !sair && activo;
        }

        // espera ate o jogo estar em primeiro plano. False = paragem a pedido
        bool EsperarFoco()
        {
            // With focus checking off or no title configured, the game always counts as in front.
            if (!Cfg.VerificarFoco || string.IsNullOrEmpty(Cfg.JanelaEsperada)) return true;
            bool avisou = false;
            while (!JogoEmFoco())
            {
                if (sair || !activo) return false;
                // Reports the wait once, not on every 300 ms poll.
                if (!avisou) { Fase = "A aguardar o jogo em primeiro plano"; Mudou(); Reg("a aguardar que o jogo fique em primeiro plano...", Nivel.Info); avisou = true; }
                Thread.Sleep(300);
            }
            if (avisou) Reg("jogo em foco, a continuar.", Nivel.Info);
            return true;
        }

        // -------- foco / log --------
        // identidade e nome da janela que esta a frente - usado para confirmar QUE janela recebe as teclas
        public static IntPtr HandleAFrente()
        {
            // Returns zero if the call throws.
            try { return GetForegroundWindow(); } catch { return IntPtr.Zero; }
        }
        public static string TituloAFrente()
        {
            try
            {
                IntPtr h = GetForegroundWindow(); if (h == IntPtr.Zero) return string.Empty;
                System.Text.StringBuilder sb = new System.Text.StringBuilder(512);
                // Title is cut to the builder's 512-character capacity.
                GetWindowText(h, sb, sb.Capacity);
                return sb.ToString();
            }
            catch { return string.Empty; }
        }

        public bool JogoEmFoco()
        {
            if (!Cfg.VerificarFoco || string.IsNullOrEmpty(Cfg.JanelaEsperada)) return true;
            // Case-insensitive substring match on the front window title; an exception counts as
            // in focus.
            try
            {
                IntPtr h = GetForegroundWindow();
                if (h == IntPtr.Zero) return false;   // ninguem com foco
                System.Text.StringBuilder sb = new System.Text.StringBuilder(256);
                GetWindowText(h, sb, sb.Capacity);
                return sb.ToString().IndexOf(Cfg.JanelaEsperada, StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch { return true; }
        }
        void AbrirLog()
        {
            if (!Cfg.LogFicheiro) return;
            try
            {
                // Appends to a fixed file in the user's temp folder across runs.
                // AutoFlush writes each line at once, so the log survives an abrupt end; the
                // synchronized wrapper keeps the worker's lines and the window's apart.
                StreamWriter w = new StreamWriter(Path.Combine(Path.GetTempPath(), "pesca_log.txt"), true); w.AutoFlush = true;
                log = TextWriter.Synchronized(w);
                log.WriteLine(); log.WriteLine("===== " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " =====");
            }
            catch { log = null; }
        }
        void FecharLog() { try { if (log != null) { log.Close(); log = null; } } catch { } }

        /// <summary>
        /// Bitmap header followed by four ints of colour-table space, laid out in order for
        /// GetDIBits.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] private struct BITMAPINFO { public BITMAPINFOHEADER bmiHeader; public int c0, c1, c2, c3; }
        /// <summary>
        /// Field order and sizes follow the Win32 BITMAPINFOHEADER layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] private struct BITMAPINFOHEADER { public int biSize, biWidth, biHeight; public short biPlanes, biBitCount; public int biCompression, biSizeImage, biXPelsPerMeter, biYPelsPerMeter, biClrUsed, biClrImportant; }
    }
}
