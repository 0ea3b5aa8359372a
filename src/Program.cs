/*
 * Starts the app: installs crash handlers that log to pesca_erro.txt and show a message, reads
 * command-line switches, and runs a self-test mode before any mutex or licence step. It then
 * enforces one copy per edition with a named mutex, runs the licence checks, and creates the main
 * form. A background thread listens on two named events, so a second launch can bring this window
 * forward instead of opening another. The static mutex is held for the whole run, and Reiniciar
 * releases it before restarting. Rebentou uses aMostrar so error dialogs never stack.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace PescaAuto
{
    static class Program
    {
        /// <summary>
        /// Holds the single-instance mutex taken in UmaSo for the whole run; only Reiniciar
        /// releases and clears it.
        /// </summary>
        static Mutex unica;
        /// <summary>
        /// Reentry guard for Rebentou: true while an error dialog is open, so a failure raised
        /// meanwhile is only written to the file.
        /// </summary>
        static bool aMostrar;

        [STAThread]
        static void Main()
        {
            // Both handlers send failures to Rebentou; ExceptionObject may not be an Exception,
            // and the as-cast then gives null, which the report prints as "(sem detalhe)".
            AppDomain.CurrentDomain.UnhandledException += (s, e) => Rebentou("dominio", e.ExceptionObject as Exception);
            Application.ThreadException += (s, e) => Rebentou("interface", e.Exception);

            // "-semescala": arranca a janela sem a escala automática.
            try
            {
                string[] args = Environment.GetCommandLineArgs();
                // Index 0 is the executable path and is skipped; each argument is lowercased and
                // stripped of every '-' and '/', so "-semescala", "/SemEscala" and "--sem-escala"
                // all match.
                for (int i = 1; i < args.Length; i++) { if (args[i].ToLower().Replace("-", "").Replace("/", "") == "semescala") MainForm.SemEscala = true; }
            }
            catch { }

            // Runs before any window exists; a failure is ignored and startup goes on.
            try { Engine.SetProcessDPIAware(); } catch { }

            // SetCompatibleTextRenderingDefault must run before the first window is created, which
            // is why this comes before the self-test dialog and the form.
            try { Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); }
            catch { }    // nunca impedir o arranque por causa disto

            try
            {
                string[] args = Environment.GetCommandLineArgs();
                for (int i = 1; i < args.Length; i++)
                {
                    string arg = args[i].ToLower().Replace("-", "").Replace("/", "");
                    // Same normalisation as the earlier loop, so "/Teste" or "-auto-teste" also
                    // match; the self-test returns before the mutex and the licence are ever
                    // touched.
                    if (arg == "teste" || arg == "autoteste" || arg == "diagnostico")
                    {
                        // NADA que interaja com o utilizador antes deste `if` (mutex, licença):
                        // uma falha desse género deixaria o jogador sem nenhum sítio para consultar.
                        string texto = Licenca.Autoteste();
                        // Saving is best-effort; the dialog still shows the text when the file
                        // can't be written.
                        try { Guardar(texto); } catch { }
                        MessageBox.Show(texto, "Pesca Auto - teste", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                }
            }
            catch (Exception e) { Rebentou("teste", e); return; }

            // `Mutex` com nome `Local\` = uma por sessão do Windows, e o SO SOLTA-O sozinho se a
            // app cair (`AbandonedMutexException`), sem precisar de limpeza.
            if (!UmaSo()) { return; }

            // Any exception from here until the licence is settled is logged as "activacao" and
            // ends the app.
            Licenca licenca = new Licenca();
            try
            {
                // If Arrancar leaves the licence inactive while an online check applies,
                // ConfirmarAgora gets one more try with 8000 before the key dialog; if
                // Activar.Pedir returns false, the app closes.
                licenca.Arrancar();
                // Antes de incomodar o utilizador, confirma uma vez mais, com o prazo largo.
                if (!licenca.Activa && licenca.VerificaOnline) licenca.ConfirmarAgora(8000);
                if (!licenca.Activa && !Activar.Pedir(licenca, null)) { return; }   // fechou sem chave
            }
            catch (Exception e) { Rebentou("activacao", e); return; }

            MainForm f = null;
            try
            {
                // A failure while building the form is logged as "arranque", and the app ends with
                // no window shown.
                f = new MainForm(licenca);
            }
            catch (Exception e)
            {
                Rebentou("arranque", e);
                return;
            }

            // The listener starts before Application.Run, so a second launch that signals during
            // startup is still served.
            EsperarPedidos(f);
            try { Application.Run(f); }
            catch (Exception e) { Rebentou("execucao", e); }
            GC.KeepAlive(unica);   // não deixar o mutex morrer antes da hora
        }

        // -------------------------------------------------------------- uma cópia de cada vez ---

        static string NomeMutex(bool dev) { return dev ? @"Local\PescaAuto_dev" : @"Local\PescaAuto_jogador"; }

        /// <summary>Devolve true se esta cópia pode arrancar.</summary>
        static bool UmaSo()
        {
            try
            {
                bool primeira;
                // Asks for initial ownership; primeira comes back false when a running copy of the
                // same edition already created the mutex, and this process then does not own it.
                unica = new Mutex(true, NomeMutex(Edicao.Dev), out primeira);
                if (!primeira)
                {
                    // Pode ser uma cópia a acabar de fechar: espera um pouco antes de desistir.
                    bool livre = false;
                    // Waits up to 6 s for the other copy to let go; with an abandoned mutex the
                    // wait still gives ownership, so it counts as free.
                    try { livre = unica.WaitOne(6000); }
                    catch (AbandonedMutexException) { livre = true; }   // a outra caiu sem o soltar

                    if (!livre)
                    {
                        // If the running copy confirms within 3 s that it showed its window, this
                        // one exits quietly; otherwise the player gets the instructions below.
                        if (PedirParaAparecer()) { return false; }
                        Msg.Mostrar(null, Msg.Tres("A Pesca Auto já está aberta, mas não consigo mostrá-la.", "Pode ter ficado presa ao fechar.", "Abre o Gestor de Tarefas (Ctrl+Shift+Esc), procura «PescaAuto», carrega em «Terminar tarefa» e abre a app outra vez."),
                            "Pesca Auto", MessageBoxButtons.OK, Tipo.Aviso);
                        return false;
                    }
                }

                // A versão do jogador e a versão dev têm mutex distintos: avisar se a outra estiver aberta.
                bool aqui;
                // Opens the other edition's name without ownership only as a probe: aqui false
                // means that name already exists, so the other edition is running; the handle is
                // disposed straight away.
                using (new Mutex(false, NomeMutex(!Edicao.Dev), out aqui))
                {
                    if (!aqui)
                    {
                        string outra = Edicao.Dev ? "a versão do jogador" : "a tua versão (dev)";
                        // When PerguntarAviso returns false, this copy stops; it only warns and
                        // never closes the other one.
                        if (!Msg.PerguntarAviso(null, "Já há outra Pesca Auto aberta",
                            Msg.Tres("Está aberta " + outra + ".",
                                     "As duas ouvem o F9 e o F10: com as duas abertas, carregar em F9 pode pôr as duas a pescar ao mesmo tempo, e os dados da mesma pasta ficam a ser escritos por duas.",
                                     "Para ver as duas lado a lado não faz mal. Para pescar, fecha uma delas."),
                            "Abrir na mesma", "Não abrir"))
                        { return false; }
                    }
                }
            }
            catch { /* sem mutex: arrancar na mesma, nunca deixar a app presa por isto */ }
            // Also reached after any mutex error, so the app can start without the one-copy guard.
            return true;
        }

        /// <summary>
        /// Event names include the edition, so a dev copy never raises the player copy's window,
        /// and the reverse.
        /// </summary>
        static string NomeSinal(string o) { return @"Local\PescaAuto_" + o + "_" + (Edicao.Dev ? "dev" : "jogador"); }

        /// <summary>
        /// Opens or creates both named events, sets "mostra" to wake the running copy's listener,
        /// then waits up to 3 s for "mostrou"; AutoReset means each Set is used up by one waiter.
        /// </summary>
        static bool PedirParaAparecer()
        {
            try
            {
                using (EventWaitHandle mostra = new EventWaitHandle(false, EventResetMode.AutoReset, NomeSinal("mostra")))
                using (EventWaitHandle ok = new EventWaitHandle(false, EventResetMode.AutoReset, NomeSinal("mostrou")))
                {
                    mostra.Set();
                    return ok.WaitOne(3000);
                }
            }
            catch { return false; }
        }

        /// <summary>Uma thread que espera o pedido de "mostrar a janela" e entrega à da interface.</summary>
        public static void EsperarPedidos(Form f)
        {
            try
            {
                // These handles are never disposed: the listener thread uses them for as long as
                // the process runs.
                EventWaitHandle mostra = new EventWaitHandle(false, EventResetMode.AutoReset, NomeSinal("mostra"));
                EventWaitHandle ok = new EventWaitHandle(false, EventResetMode.AutoReset, NomeSinal("mostrou"));
                // Loop: block until asked, post the restore, show and activate to the UI thread
                // with BeginInvoke, then signal "mostrou" without waiting for that work to finish.
                Thread th = new Thread(delegate()
                {
                    while (true)
                    {
                        try
                        {
                            mostra.WaitOne();
                            // Ends once the form is disposed; a request that fails, such as one
                            // made before the window has its handle, waits for the next one.
                            if (f.IsDisposed) { break; }
                            f.BeginInvoke((Action)delegate
                            {
                                if (f.WindowState == FormWindowState.Minimized) { f.WindowState = FormWindowState.Normal; }
                                f.Show();
                                f.Activate();
                            });
                            ok.Set();
                        }
                        catch { }
                    }
                });
                // Background, so this endless wait never keeps the process alive after the form
                // closes.
                th.IsBackground = true;
                th.Name = "mostra-te";
                th.Start();
            }
            catch { /* sem isto a 2.ª instância só avisa e sai: pior, mas não trava nada */ }
        }

        /// <summary>Solta o mutex e volta a arrancar a app.</summary>
        public static void Reiniciar()
        {
            // Released before Restart starts the new process, so the new copy finds the mutex free
            // instead of waiting in UmaSo; errors here are ignored.
            try { if (unica != null) { unica.ReleaseMutex(); unica.Close(); unica = null; } } catch { }
            Application.Restart();
        }

        // -------------------------------------------------------- nunca morrer em silêncio ---
        public static void Rebentou(string onde, Exception ex)
        {
            // Report: the place name, local time, OS, CLR version, whether the process is 64-bit,
            // then the full exception text.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("PESCA AUTO - falha no " + onde);
            sb.AppendLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine();
            try { sb.AppendLine("Windows: " + Environment.OSVersion); sb.AppendLine("CLR: " + Environment.Version); sb.AppendLine("64 bits: " + (IntPtr.Size == 8)); } catch { }
            sb.AppendLine();
            sb.AppendLine(ex == null ? "(sem detalhe)" : ex.ToString());
            string texto = sb.ToString();

            // Written before any dialog, so the detail survives even if showing the message fails.
            string destino = Guardar(texto);

            // aMostrar is reset in finally, so once this dialog closes, later errors show a dialog
            // again.
            if (aMostrar) { return; }        // a excepção a seguir não a rebentar por sua vez
            aMostrar = true;
            try
            {
                Msg.Mostrar(null,
                    Msg.Tres("A Pesca Auto encontrou um erro (" + onde + ").",
                             "O detalhe ficou guardado" + (destino != null ? " em:\n" + destino : "") + ".",
                             "Se a app continuar aberta, podes continuar. Se voltar a acontecer, envia esse ficheiro ao suporte (ou, na Ajuda, «Copiar informação para o suporte»)."),
                    "Pesca Auto - erro", MessageBoxButtons.OK, Tipo.Erro);
            }
            catch { /* o próprio ecrã de erro falhou: já ficou tudo no ficheiro */ }
            finally { aMostrar = false; }
        }

        /// <summary>
        /// Appends each report, followed by a "----" line, to pesca_erro.txt next to the assembly,
        /// deleting the file first once it passes 200000 bytes. If that fails, it writes to the
        /// temp folder, replacing any file there. Returns the path used, or null if both writes
        /// fail.
        /// </summary>
        static string Guardar(string texto)
        {
            try
            {
                string pasta = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string caminho = Path.Combine(pasta, "pesca_erro.txt");
                if (File.Exists(caminho) && new FileInfo(caminho).Length > 200000) { File.Delete(caminho); }
                File.AppendAllText(caminho, texto + Environment.NewLine + "----" + Environment.NewLine, Encoding.UTF8);
                return caminho;
            }
            catch { /* pasta só de leitura: tentar noutro sítio */ }
            try
            {
                string caminho = Path.Combine(Path.GetTempPath(), "pesca_erro.txt");
                File.WriteAllText(caminho, texto, Encoding.UTF8);
                return caminho;
            }
            catch { }
            return null;
        }
    }
}
