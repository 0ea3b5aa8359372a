/*
 * Decides whether the program may run. A key is base64 data, a dot, then a signature; it is
 * checked against the embedded RSA public key, and its fields must name this computer's
 * fingerprint. Its dates, plan and type then set Estado, Plano, Expira and the trial counters.
 * Arrancar must run first: it restores state from pesca_licenca.dat and the current-user registry,
 * re-accepts the stored key and picks up a licenca.key file. Tique is then called repeatedly to
 * apply downloaded lists, enforce the three-day online rule, catch a clock set back, end expired
 * keys and count trial minutes, with Gravar saving after changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace PescaAuto
{
    /// <summary>
    /// Holds one licence state per instance; every check that blocks writes its reason into Motivo
    /// so the user is told why.
    /// </summary>
    public class Licenca
    {
        // a parte PUBLICA da assinatura. So da para VERIFICAR, e por
        // mais que alguem olhe para aqui nada consegue assinar
        const string CHAVE_PUBLICA =
          "<RSAKeyValue><Modulus>r9tyWp972LFt7hm/H53z7JMRMSPdInsUhpkQeXylotKYIxUBwiKAs9lCWVZLpDgioB/cESKhOQzOz+lc2jOTcEKgaKVMGnJoBGTbyIqz8GANf8afy4D5WPQLMRJJUsoD7Dr4/Dtjnox5IPvj8NNZWlUAYZ+AXGjWTUcJ9tHflFFPrVXXD8gJjwjDXrLNdtXznD1aaFd1opedOTGGUhoCrHfh3NeXU0vx+rXKy9sCC50i240nkgCjep1sO/0JJRlaBrvJ0likidlBJKav/YBzXtqFwx6++VrLtloLk91dOnECeWfCF/YtywZEJaD5Ca0u2TCNygb+izLrnBDcDVwA5Q==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// Starts blocked, so nothing runs until Aceitar or Livre succeeds.
        /// </summary>
        public Estado    Estado       = Estado.Bloqueado;
        public string    Plano        = string.Empty;   // "base" ou "pro"
        public string    Motivo       = "por ativar";
        public DateTime  Expira       = DateTime.MinValue;
        public bool      Vitalicia;
        /// <summary>
        /// -1 marks a non-trial key; MinutosRestantes then returns -1 and Resumo only shows minutes
        /// for Experiencia.
        /// </summary>
        public int       MinutosTotais = -1;            // so a experiencia
        public int       MinutosUsados;

        const string REG = @"Software\PescaAuto";
        /// <summary>
        /// Hours of slack before a clock behind visto or behind the key's issue time counts as set
        /// back; with visto at 12:00 the clock may read 06:00 but 05:59 blocks.
        /// </summary>
        const int TOLERA_H = 6;

        /// <summary>
        /// Path of the state file, fixed once in the constructor.
        /// </summary>
        readonly string fich;
        string bilhete = string.Empty;        // a ultima chave aceite
        /// <summary>
        /// Highest UTC time recorded so far; Marcar only raises it and Ler takes the later of the
        /// file and registry copies, so it is the reference for a clock set back.
        /// </summary>
        DateTime visto = DateTime.MinValue;
        /// <summary>
        /// Start of the current trial count; Tique charges whole minutes since it and then moves it
        /// to now.
        /// </summary>
        DateTime marcaUso = DateTime.MinValue;
        string urlChave = string.Empty;
        /// <summary>
        /// Raw text of the last downloaded list; Aceitar passes it to Bloqueio.Ler to decide
        /// whether this key is deactivated.
        /// </summary>
        string listaToken = string.Empty;
        DateTime confirmado = DateTime.MinValue;   // ultima vez confirmado online
        /// <summary>
        /// When the last download started; background attempts are spaced at least 60 minutes from
        /// it.
        /// </summary>
        DateTime ultimaTentativa = DateTime.MinValue;
        /// <summary>
        /// Tique saves a licensed state again once 60 minutes have passed since this.
        /// </summary>
        DateTime ultimaGravacao = DateTime.MinValue;
        /// <summary>
        /// Written by the worker thread and taken by Tique on the caller's thread, so AplicarLista
        /// itself never runs on the worker.
        /// </summary>
        volatile string resultado;             // a receber da rede
        /// <summary>
        /// True while a download thread runs, so VerificarEmFundo never starts a second one.
        /// </summary>
        volatile bool aVerificar;
        /// <summary>
        /// Set by Livre; makes Tique, Resumo and the online checks return early.
        /// </summary>
        bool livre;

        public const string MOTIVO_DESATIVADA =
          "Esta chave foi desativada por quem ta vendeu. Fala com ele.";
        public const string MOTIVO_SEMNET =
          "Há 3 dias que a app não consegue confirmar a chave. " +
          "Liga-te à internet e carrega em «Verificar outra vez».";

        /// <summary>
        /// Resolved with Pasta.Ficheiro and the same name LerUsados uses, so both read one file.
        /// </summary>
        public Licenca() { fich = Pasta.Ficheiro("pesca_licenca.dat"); }

        public int MinutosRestantes
        {
            // Total minus used, never below zero: 60 total and 75 used gives 0, which Tique and
            // Aceitar treat as used up.
            get { return MinutosTotais < 0 ? -1 : Math.Max(0, MinutosTotais - MinutosUsados); }
        }

        public bool SemNet { get; private set; }
        public bool Desativada { get; private set; }

        /// <summary>URL da lista, se houver.</summary>
        public string UrlLista
        {
            // urlChave comes from the 'lista' field of an accepted or deactivated key; empty means
            // no online check at all.
            get { return urlChave.Length > 0 ? urlChave : string.Empty; }
        }

        /// <summary>Bilhete + URL da lista: da pra confirmar online.</summary>
        public bool VerificaOnline
        {
            // When false, ConfirmarAgora, VerificarEmFundo and VerPrazo do nothing and Gravar
            // stores no confirmation time.
            get { return !livre && UrlLista.Length > 0 && bilhete.Length > 0; }
        }

        /// <summary>Ultima vez em que confirmou online. MinValue = nunca.</summary>
        public DateTime Confirmado { get { return confirmado; } }

        /// <summary>Identificador curto da chave, para a janela mostrar.</summary>
        public string IdChave { get { return Bloqueio.IdChave(bilhete); } }

        /// <summary>
        /// Marca a data com a impressao desta maquina. Uma data copiada de
        /// outra maquina nao vale aqui.
        /// </summary>
        static string Selo(DateTime d)
        {
            // The stamp is the ISO text plus a Bloqueio.IdChave digest of that text joined with
            // this machine's fingerprint and a fixed tag, so the same date stamped on another
            // machine gets a different suffix.
            string b = Iso(d);
            return b + ";" + Bloqueio.IdChave(b + "|" + Impressao() + "|pesca-conf-7");
        }

        static DateTime DeSelo(string s)
        {
            // Empty input, a missing or leading ';', an unparsable date or a mismatched stamp all
            // give MinValue, which callers read as never confirmed.
            if (string.IsNullOrEmpty(s)) return DateTime.MinValue;
            int i = s.IndexOf(';');
            if (i <= 0) return DateTime.MinValue;
            DateTime d = Data(s.Substring(0, i));
            // Rebuilding the stamp from the parsed date and comparing the whole string is the
            // check; any change to the date or the suffix fails it.
            return d != DateTime.MinValue && Selo(d) == s ? d : DateTime.MinValue;
        }

        /// <summary>
        /// Vai buscar a lista ao URL da chave e aplica o que veio. Se a
        /// chave foi desativada, bloqueia aqui e agora.
        /// </summary>
        public bool ConfirmarAgora(int ms)
        {
            // Returns false without touching the network when online confirmation doesn't apply.
            if (!VerificaOnline) return false;
            // Stamped before downloading, so the hourly background attempt also waits after a
            // manual one.
            ultimaTentativa = DateTime.UtcNow;

            string tok, erro;
            // On failure nothing changes: confirmado stays old, so VerPrazo keeps counting toward
            // the three-day block.
            if (!Bloqueio.Descarregar(UrlLista, ms, out tok, out erro))
                return false;

            AplicarLista(tok);
            return true;
        }

        void AplicarLista(string tok)
        {
            // Replaced before re-checking, because Aceitar reads listaToken to decide
            // deactivation.
            listaToken = tok;
            // Any successful download counts as confirmation and restarts the three-day window,
            // even if the key is then refused.
            confirmado = DateTime.UtcNow;

            // a chave antiga foi para a lista? bloqueia ja
            if (bilhete.Length > 0)
            {
                string porque;
                // Re-runs the full Aceitar, so expiry and the clock are also rechecked; acceptance
                // also reloads trial minutes and resets marcaUso.
                bool aceite = Aceitar(bilhete, out porque);
                if (!aceite && porque.Length > 0) Motivo = porque;
                if (aceite) Motivo = string.Empty;
            }
            // Saved even on refusal, so the list and confirmation time survive a restart.
            Gravar();
        }

        /// <summary>
        /// Bloqueia quando ha mais de 3 dias que nao consegue confirmar online.
        /// </summary>
        void VerPrazo()
        {
            // Cleared on every call; only the branch below sets it again.
            SemNet = false;
            if (!VerificaOnline || Estado == Estado.Bloqueado) return;
            // MinValue means no confirmation time exists yet from file, registry or Aceitar, so
            // the count has not started.
            if (confirmado == DateTime.MinValue) return;   // ainda a arrancar

            // Strictly more than 3 days: a confirmation 72 hours ago still runs, while 72 hours
            // and one second blocks.
            if ((DateTime.UtcNow - confirmado).TotalDays > 3)
            {
                Estado = Estado.Bloqueado;
                Motivo = MOTIVO_SEMNET;
                SemNet = true;
            }
        }

        /// <summary>
        /// Vai buscar a lista em segundo plano, no maximo uma vez por hora.
        /// O resultado fica para o proximo tique.
        /// </summary>
        void VerificarEmFundo()
        {
            // Skips while a download runs, so at most one worker thread exists.
            if (!VerificaOnline || aVerificar) return;

            double h = (DateTime.UtcNow - ultimaTentativa).TotalMinutes;
            // MinValue means never tried, so the first call downloads at once; later ones wait 60
            // minutes from the last attempt, not the last success.
            if (ultimaTentativa != DateTime.MinValue && h < 60) return;
            // Stamped before starting, so a failing download is also not retried for an hour.
            ultimaTentativa = DateTime.UtcNow;

            aVerificar = true;
            // Copied to a local, so the thread downloads the URL as it was when started.
            string url = UrlLista;
            var t = new Thread(delegate()
            {
                try
                {
                    string tok, erro;
                    // Only a success is handed back; failures and exceptions leave resultado
                    // untouched, and finally always clears aVerificar so the next attempt can
                    // start.
                    if (Bloqueio.Descarregar(url, 15000, out tok, out erro))
                        resultado = tok;
                }
                catch { }
                finally { aVerificar = false; }
            });
            // Background, so an unfinished download never keeps the process alive at exit.
            t.IsBackground = true;
            t.Start();
        }

        public bool Activa { get { return Estado != Estado.Bloqueado; } }
        /// <summary>
        /// A blocked pro key reports false, since Pro also needs Activa.
        /// </summary>
        public bool Pro    { get { return Activa && Plano == "pro"; } }

        /// <summary>
        /// Filled once per process; an empty result is cached too, so a missing MachineGuid isn't
        /// looked up again.
        /// </summary>
        static string cacheNova;

        public static string Impressao()
        {
            // a NOVA primeiro. A antiga fica so para quem nao a tem.
            string n = ImpressaoNova();
            // The older fingerprint is used only when the MachineGuid one is empty.
            return n.Length > 0 ? n : ImpressaoAntiga();
        }

        /// <summary>
        /// Derivada do MachineGuid do registo, que vive nesta maquina.
        /// </summary>
        static string ImpressaoNova()
        {
            if (cacheNova != null) return cacheNova;
            string maq = string.Empty;
            // num processo de 32 bits num Windows de 64 o registo normal
            // mostrava o Wow6432Node, onde o MachineGuid nao existe. Pedir
            // a vista de 64 bits le sempre o mesmo sitio.
            try
            {
                using (RegistryKey b = RegistryKey.OpenBaseKey(
                    Microsoft.Win32.RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey k = b.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    if (k != null)
                    {
                        object v = k.GetValue("MachineGuid");
                        // Trimmed and lowercased, so spacing or case in the stored value doesn't
                        // change the hash.
                        if (v != null) maq = v.ToString().Trim().ToLowerInvariant();
                    }
            }
            catch { }
            // Fewer than 8 characters, including no value at all, counts as unavailable and is
            // cached as empty.
            if (maq.Length < 8) { cacheNova = string.Empty; return cacheNova; }

            // Only a hash of the MachineGuid with a prefix leaves this method, never the value
            // itself.
            cacheNova = Hex12("pescaauto|" + maq);
            return cacheNova;
        }

        static string Hex12(string texto)
        {
            try
            {
                using (SHA256 sha = SHA256.Create())
                {
                    byte[] d = sha.ComputeHash(Encoding.UTF8.GetBytes(texto));
                    var sb = new StringBuilder();
                    // First 12 of the 32 hash bytes as lowercase hex, 24 characters; a byte 0x0a
                    // becomes "0a".
                    for (int i = 0; i < 12; i++) sb.Append(d[i].ToString("x2"));
                    return sb.ToString();
                }
            }
            catch { return "000000000000"; }
        }

        public static bool EDesteComputador(string fp)
        {
            // A key without a fingerprint never matches.
            if (string.IsNullOrEmpty(fp)) return false;

            // a nova e a antiga, as duas
            string n = ImpressaoNova();
            // Either fingerprint matches; the new one is compared only when not empty, so keys
            // issued against the older form keep working.
            return (n.Length > 0 && fp == n) || fp == ImpressaoAntiga();
        }

        /// <summary>A antiga. Junta computador + utilizador + disco.</summary>
        public static string ImpressaoAntiga()
        {
            // Each part is read in its own try, so one unreadable value leaves its slot empty
            // while the '|' separators are always written.
            var sb = new StringBuilder();
            try { sb.Append(Environment.MachineName); } catch { }
            sb.Append('|');
            try { sb.Append(Environment.UserName); } catch { }
            sb.Append('|');
            try
            {
                // Drive of the system folder; its name and total size join the hash, so the result
                // changes with machine name, user name, that disk or the processor count.
                string raiz = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System));
                var d = new DriveInfo(raiz);
                sb.Append(d.Name).Append(d.TotalSize);
            }
            catch { }
            sb.Append('|');
            try { sb.Append(Environment.ProcessorCount); }
            catch { }

            return Hex12(sb.ToString());
        }

        /// <summary>Para mostrar, em grupos de 4.</summary>
        public static string ImpressaoBonita()
        {
            string s = Impressao();
            var sb = new StringBuilder();
            // Groups of 4 joined by '-', upper-cased; 24 characters give 6 groups, as "ab12cd34"
            // starts "AB12-CD34".
            for (int i = 0; i < s.Length; i += 4)
            {
                if (sb.Length > 0) sb.Append('-');
                sb.Append(s.Substring(i, Math.Min(4, s.Length - i)));
            }
            return sb.ToString().ToUpper();
        }

        // ---------------------------------------------------------------
        //  CHAVE
        // ---------------------------------------------------------------

        internal static bool Verificar(string t, out string json)
        {
            json = null;
            try
            {
                // The first '.' splits signed data from signature; a key without one, or starting
                // with one, fails.
                int p = t.IndexOf('.');
                if (p <= 0) return false;

                byte[] dados = DeB64(t.Substring(0, p));
                byte[] sig   = DeB64(t.Substring(p + 1));
                if (dados == null || sig == null) return false;

                // Machine, nao Default: num arranque elevado o Default e o
                // perfil do administrador
                var prov = new CspParameters(24);      // PROV_RSA_AES
                prov.Flags = CspProviderFlags.UseMachineKeyStore;
                using (var rsa = new RSACryptoServiceProvider(prov))
                {
                    // Keeps the imported public key out of the machine key container.
                    rsa.PersistKeyInCsp = false;
                    rsa.FromXmlString(CHAVE_PUBLICA);
                    // Accepted only if the SHA-256 RSA signature checks against CHAVE_PUBLICA;
                    // json stays null on any failure or exception.
                    if (!rsa.VerifyData(dados, "SHA256", sig))
                        return false;
                }
                // Decoded to text only after the signature passes, so Campos never sees unsigned
                // data.
                json = Encoding.UTF8.GetString(dados);
                return true;
            }
            catch { return false; }
        }

        static byte[] DeB64(string s)
        {
            try
            {
                // base64 meio-modificado para encaixar em linha de comando:
                //   -    -> +
                //   _    -> /
                // e sem sinais de preenchimento
                string r = s.Replace('-', '+').Replace('_', '/').Trim();
                // Base64 needs a length that is a multiple of 4: 10 characters get "==" to reach
                // 12, 11 get "=", and a remainder of 1 can never be valid.
                switch (r.Length % 4)
                {
                    case 2: r += "=="; break;
                    case 3: r += "=";  break;
                    case 1: return null;
                }
                return Convert.FromBase64String(r);
            }
            catch { return null; }
        }

        /// <summary>
        /// A flat reader: for each quoted name it takes the next ':' and reads either a quoted
        /// value up to the next quote or bare text up to ',' or '}'. Null input gives an empty
        /// dictionary and a later duplicate name overwrites an earlier one;
        /// {"tipo":"trial","minutos": 90} yields tipo=trial and minutos=90.
        /// </summary>
        internal static Dictionary<string, string> Campos(string json)
        {
            var d = new Dictionary<string, string>();
            if (json == null) return d;
            int i = 0;

            while (i < json.Length)
            {
                int k1 = json.IndexOf('"', i);
                // Stops at the first incomplete name, keeping fields read so far.
                if (k1 < 0) break;
                int k2 = json.IndexOf('"', k1 + 1);
                if (k2 < 0) break;

                string chave = json.Substring(k1 + 1, k2 - k1 - 1);

                int colon = json.IndexOf(':', k2);
                if (colon < 0) break;
                int v = colon + 1;
                while (v < json.Length && json[v] == ' ') v++;

                string valor;
                if (v < json.Length && json[v] == '"')
                {
                    int v2 = json.IndexOf('"', v + 1);
                    if (v2 < 0) break;
                    valor = json.Substring(v + 1, v2 - v - 1);
                    // Parsing resumes after the value; for a bare value it resumes at the ',' or
                    // '}', which the next quote search skips.
                    i = v2 + 1;
                }
                else
                {
                    int f = v;
                    while (f < json.Length && json[f] != ',' && json[f] != '}') f++;
                    valor = json.Substring(v, f - v).Trim();
                    i = f;
                }
                d[chave] = valor;
            }
            return d;
        }

        static DateTime Data(string s)
        {
            DateTime d;
            // Only this exact form with a trailing Z parses, as UTC; anything else gives MinValue,
            // which callers read as absent.
            if (DateTime.TryParseExact(s, "yyyy-MM-ddTHH:mm:ssZ",
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out d))
                return d;
            return DateTime.MinValue;
        }

        static string Iso(DateTime d)
        {
            // Callers pass UTC times; the value is written as is with a literal Z, the form Data
            // reads back.
            return d.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        }

        public bool Activar(string chave, out string porque)
        {
            porque = string.Empty;
            // Null becomes empty, so it reaches the same paste-the-key message.
            if (chave == null) chave = string.Empty;
            chave = chave.Trim();
            if (chave.Length == 0)
            {
                porque = "cola aqui a chave que recebeste";
                Motivo = porque;
                return false;
            }

            // ao email as quebras de linha vem a meio do codigo. Se tocarem
            // num carater so do assinamento, a licenca nao bate certa
            var sb = new StringBuilder();
            foreach (char c in chave) if (!char.IsWhiteSpace(c)) sb.Append(c);
            chave = sb.ToString();

            // Se a chave for invalida o que estava antes mantem-se.
            Estado ant = Estado; string ap = Plano, am = Motivo, abil = bilhete;
            DateTime aex = Expira; bool avit = Vitalicia;
            int atot = MinutosTotais, aus = MinutosUsados;

            bool ok = Aceitar(chave, out porque);
            if (ok)
            {
                Motivo = string.Empty;
                // An accepted key is saved at once, replacing the stored bilhete.
                Gravar();
                return true;
            }

            // If something was already active, a bad key restores the earlier state and message,
            // so a typo never stops a working licence; if blocked, the user sees why the new key
            // failed.
            if (ant != Estado.Bloqueado)
            {
                Estado = ant; Plano = ap; bilhete = abil; Expira = aex;
                Vitalicia = avit; MinutosTotais = atot; MinutosUsados = aus;
                Motivo = am;
            }
            else Motivo = porque;
            return false;
        }

        /// <summary>
        /// Checks in a fixed order: signature, fingerprint, clock against visto and against the
        /// issue time, expiry, the deactivation list, then type. Public fields are filled only as
        /// far as it gets. Called by Activar for typed keys, by Ler for the stored key and by
        /// AplicarLista after each list.
        /// </summary>
        bool Aceitar(string t, out string porque)
        {
            porque = string.Empty;

            string json;
            if (!Verificar(t, out json))
            {
                porque = "esta chave nao e valida - confirma que a copiaste toda";
                return false;
            }

            var d = Campos(json);

            string fp;
            if (!d.TryGetValue("fp", out fp) || !EDesteComputador(fp))
            {
                porque = "esta chave foi emitida para outro computador";
                return false;
            }

            // tolerancia de 6h para o relogio
            if (visto != DateTime.MinValue && DateTime.UtcNow < visto.AddHours(-TOLERA_H))
            {
                porque = "o relogio do sistema esta atrasado - acerta a data e a hora";
                return false;
            }

            // A missing or unreadable issue time skips this check instead of refusing the key.
            DateTime emitido = Data(d.ContainsKey("emitido") ? d["emitido"] : string.Empty);
            if (emitido != DateTime.MinValue && DateTime.UtcNow < emitido.AddHours(-TOLERA_H))
            {
                porque = "o relogio do sistema esta atrasado - acerta a data e a hora";
                return false;
            }

            Vitalicia = false;
            Expira = Data(d.ContainsKey("expira") ? d["expira"] : string.Empty);
            // Unlike the issue time, an expiry is required, even for lifetime keys.
            if (Expira == DateTime.MinValue)
            {
                porque = "chave sem data de fim";
                return false;
            }
            // Blocks on expiry; Activar restores an earlier active state afterwards.
            if (DateTime.UtcNow >= Expira)
            {
                porque = "esta chave expirou em " + Expira.ToLocalTime().ToString("dd/MM/yyyy");
                Estado = Estado.Bloqueado;
                return false;
            }

            // so conta como desativada se ESTE computador esta na lista
            Desativada = false;
            Bloqueio.Lista li = Bloqueio.Ler(listaToken);
            // Matched by fingerprint and by Bloqueio.IdChave of the whole key text; an unreadable
            // list gives null and never blocks.
            if (li != null && li.Tem(fp, Bloqueio.IdChave(t)))
            {
                porque = MOTIVO_DESATIVADA;
                Estado = Estado.Bloqueado;
                Desativada = true;
                // a chave e o URL ficam guardados para a verificacao online continuar
                bilhete = t;
                urlChave = d.ContainsKey("lista") ? d["lista"] : string.Empty;
                return false;
            }

            // A key without 'plano' gets the base plan.
            Plano = d.ContainsKey("plano") ? d["plano"] : "base";
            bilhete = t;
            urlChave = d.ContainsKey("lista") ? d["lista"] : string.Empty;

            // havendo bilhete e lista, marca ja o confirmado para correr o
            // prazo dos 3 dias. A primeira confirmacao real substitui esta data.
            if (confirmado == DateTime.MinValue && VerificaOnline)
                confirmado = DateTime.UtcNow;
            SemNet = false;

            // Raises visto to now, so later clock checks measure against this moment.
            Marcar();

            string tipo = d.ContainsKey("tipo") ? d["tipo"] : "licenca";
            if (tipo == "trial")
            {
                int m = 0;
                // A missing or non-numeric 'minutos' leaves 0, which makes the trial count as used
                // up below.
                int.TryParse(d.ContainsKey("minutos") ? d["minutos"] : "0", out m);
                MinutosTotais  = m;
                // Used minutes come from storage, not the key, so activating the same trial again
                // doesn't reset them.
                MinutosUsados  = LerUsados();
                if (MinutosRestantes <= 0)
                {
                    porque = "esta experiencia ja foi toda usada";
                    Estado = Estado.Bloqueado;
                    return false;
                }
                Estado = Estado.Experiencia;
            }
            else
            {
                MinutosTotais = -1;
                // Any other 'tipo', or none, is a time-limited licence unless it is "vitalicia".
                Vitalicia = tipo == "vitalicia";
                Estado = Estado.Licenciado;
            }

            // Restarts trial counting from now, so time spent blocked or before activation isn't
            // charged.
            marcaUso = DateTime.UtcNow;
            return true;
        }

        /// <summary>
        /// Value names carry the older fingerprint, so values saved under another user, machine
        /// name, system disk or processor count are not read here.
        /// </summary>
        string ChaveReg { get { return "u_" + ImpressaoAntiga(); } }

        /// <summary>
        /// Takes the larger of the file's "usados=" and the registry value, so lowering one copy
        /// doesn't lower the count; a missing copy counts as 0.
        /// </summary>
        int LerUsados()
        {
            int d = 0, r = 0;
            try
            {
                string f = Pasta.Ficheiro("pesca_licenca.dat");
                if (File.Exists(f))
                    foreach (string l in File.ReadAllLines(f, Encoding.UTF8))
                        if (l.StartsWith("usados=")) int.TryParse(l.Substring(7), out d);
            }
            catch { }
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(REG))
                    if (k != null)
                    {
                        object v = k.GetValue(ChaveReg);
                        if (v != null) int.TryParse(v.ToString(), out r);
                    }
            }
            catch { }
            return Math.Max(d, r);
        }

        void GravarUsados(int m)
        {
            try
            {
                // CreateSubKey opens or creates the key, so the first save works on a fresh
                // account.
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(REG))
                    if (k != null) k.SetValue(ChaveReg, m);
            }
            catch { }
        }

        void Marcar()
        {
            DateTime n = DateTime.UtcNow;
            // visto only moves forward; a clock set back leaves it at the later time.
            if (n > visto) visto = n;
        }

        // gravou ou nao, da ultima vez
        public bool GravouMal { get; private set; }

        /// <summary>
        /// Writes the state file, then the registry copies; only the file result sets GravouMal and
        /// the return value, since registry errors are swallowed.
        /// </summary>
        bool Gravar()
        {
            Marcar();
            bool f = true;
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine("bilhete=" + bilhete);
                sb.AppendLine("visto="   + Iso(visto));
                sb.AppendLine("usados="  + MinutosUsados);
                if (confirmado != DateTime.MinValue && VerificaOnline)
                    sb.AppendLine("confirmado=" + Selo(confirmado));
                if (listaToken.Length > 0) sb.AppendLine("lista=" + listaToken);
                Pasta.Escrever(fich, sb.ToString(), Encoding.UTF8);
            }
            catch { f = false; }

            // Written even when the file failed, so LerUsados still has one copy.
            GravarUsados(MinutosUsados);
            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(REG))
                    if (k != null)
                    {
                        k.SetValue("v_" + ImpressaoAntiga(), Iso(visto));
                        if (confirmado != DateTime.MinValue && VerificaOnline)
                            k.SetValue("c_" + ImpressaoAntiga(), Selo(confirmado));
                    }
            }
            catch { }
            // Set on every attempt, failed or not, so Tique retries only after another hour.
            ultimaGravacao = DateTime.UtcNow;
            GravouMal = !f;
            return f;
        }

        DateTime VistoNoRegisto()
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(REG))
                    if (k != null)
                    {
                        object v = k.GetValue("v_" + ImpressaoAntiga());
                        if (v != null) return Data(v.ToString());
                    }
            }
            catch { }
            return DateTime.MinValue;
        }

        /// <summary>
        /// Restores in a set order: file fields, the later visto from the registry, the earliest
        /// valid confirmation, dropping an unreadable list, and only then re-checks the stored key,
        /// because Aceitar reads visto, confirmado and listaToken.
        /// </summary>
        void Ler()
        {
            string t = string.Empty;
            try
            {
                if (File.Exists(fich))
                    foreach (string l in File.ReadAllLines(fich, Encoding.UTF8))
                    {
                        int e = l.IndexOf('=');
                        if (e <= 0) continue;
                        string k = l.Substring(0, e), v = l.Substring(e + 1);
                        // The key is held until the end, so it is checked against the fully
                        // restored state.
                        if (k == "bilhete") t = v;
                        else if (k == "visto")
                        {
                            // Unreadable times are skipped instead of resetting visto.
                            DateTime d = Data(v); if (d != DateTime.MinValue) visto = d;
                        }
                        else if (k == "lista") listaToken = v.Trim();
                        else if (k == "confirmado") confirmado = DeSelo(v.Trim());
                    }
            }
            catch { }

            // guarda em dois sitios e usa o mais recente. Apagar o ficheiro
            // ja nao fazia regredir - assim o relogio so anda para a frente
            DateTime r = VistoNoRegisto();
            if (r > visto) visto = r;

            // o mais antigo ganha
            try
            {
                using (RegistryKey k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(REG))
                    if (k != null)
                    {
                        object v = k.GetValue("c_" + ImpressaoAntiga());
                        DateTime m = v != null ? DeSelo(v.ToString()) : DateTime.MinValue;
                        // The earlier confirmation wins, so rewriting or removing the file can't
                        // extend the three-day window.
                        if (m != DateTime.MinValue && (confirmado == DateTime.MinValue || m < confirmado))
                            confirmado = m;
                    }
            }
            catch { }

            // lista que nao se le nao tem valia
            if (Bloqueio.Ler(listaToken) == null) listaToken = string.Empty;

            string porque;
            // A refused stored key leaves the fields as Aceitar left them with its reason in
            // Motivo; no stored key keeps the initial blocked state.
            if (t.Length > 0 && !Aceitar(t, out porque))
                if (porque.Length > 0) Motivo = porque;
        }

        public bool LerFicheiroChave(out string porque)
        {
            porque = string.Empty;
            try
            {
                string f = Pasta.Ficheiro("licenca.key");
                if (!File.Exists(f)) { porque = "nao ha licenca.key nesta pasta"; return false; }
                string c = File.ReadAllText(f, Encoding.UTF8);
                // Goes through Activar, so a bad file never replaces a working key.
                if (!Activar(c, out porque)) return false;

                // Deleted only after success; a failed delete is ignored because Activar has
                // already saved the key.
                try { File.Delete(f); } catch { }
                return true;
            }
            catch (Exception e) { porque = e.Message; return false; }
        }

        /// <summary>Sem verificacao: completa e vitalicia.</summary>
        public void Livre()
        {
            // Active, pro and lifetime without any key; livre then skips saving, online checks and
            // Tique.
            Estado = Estado.Licenciado;
            Plano = "pro";
            Motivo = string.Empty;
            Vitalicia = true;
            Expira = DateTime.UtcNow.AddYears(50);
            MinutosTotais = -1;
            livre = true;
        }

        public void Arrancar()
        {
            // Ler runs first, so a licenca.key file is checked with visto and the list already
            // restored.
            Ler();
            string porque;
            LerFicheiroChave(out porque);
            // Keeps any reason set by Ler or the key file; only a blank message gets the default.
            if (!Activa && Motivo.Length == 0) Motivo = "por ativar";
            // Applies the three-day rule at once, so a machine offline too long is blocked at
            // start.
            VerPrazo();
            // Saves straight away to record visto and the stamped confirmation, only for an active
            // keyed state.
            if (Activa && !livre && bilhete.Length > 0) Gravar();
        }

        /// <summary>
        /// Order matters: apply any downloaded list, maybe start a new download, then the three-day
        /// rule, then the clock, expiry and trial minutes.
        /// </summary>
        public void Tique()
        {
            if (livre) return;

            // Read once into a local and cleared, so each downloaded list is applied once.
            string tok = resultado;
            if (tok != null)
            {
                resultado = null;
                AplicarLista(tok);
            }
            // Runs even when blocked, so a deactivated key that still has its bilhete and URL can
            // become active again when the list changes.
            VerificarEmFundo();

            if (!Activa) return;
            VerPrazo();
            if (!Activa) return;

            if (Estado == Estado.Licenciado)
            {
                DateTime agora = DateTime.UtcNow;
                // Lifetime licences skip the set-back check here, though Aceitar still applies it
                // when the key is re-checked.
                if (visto != DateTime.MinValue && agora < visto.AddHours(-TOLERA_H) && !Vitalicia)
                {
                    Estado = Estado.Bloqueado;
                    Motivo = "o relogio do sistema esta atrasado - acerta a data e a hora";
                    return;
                }
                // The hourly save keeps visto current on disk, so a restart with the clock set
                // back is caught.
                if ((agora - ultimaGravacao).TotalMinutes >= 60) Gravar();
                if (Vitalicia) return;
                if (DateTime.UtcNow >= Expira)
                {
                    Estado = Estado.Bloqueado;
                    Motivo = "a licenca acabou em " + Expira.ToLocalTime().ToString("dd/MM/yyyy");
                }
                return;
            }

            // experiencia: conta os minutos de uso
            DateTime n = DateTime.UtcNow;
            // The first call only starts the count.
            if (marcaUso == DateTime.MinValue) { marcaUso = n; return; }
            // A clock that went back restarts the count from now without charging or blocking.
            if (n < marcaUso) { marcaUso = n; return; }

            Marcar();
            // Whole minutes only; a charge moves marcaUso to now, so after a start at 0:00, ticks
            // at 0:40 and 1:10 charge 1 minute and counting restarts at 1:10.
            int mins = (int)(n - marcaUso).TotalMinutes;
            if (mins >= 1)
            {
                MinutosUsados += mins;
                marcaUso = n;
                Gravar();
            }
            // A trial also ends at its expiry, checked before the minutes.
            if (n >= Expira)
            {
                Estado = Estado.Bloqueado;
                Motivo = "o prazo para usar esta experiencia acabou";
                return;
            }
            if (MinutosRestantes <= 0)
            {
                Estado = Estado.Bloqueado;
                Motivo = "a experiencia de " + MinutosTotais + " minutos acabou";
            }
        }

        /// <summary>Relatorio do que esta maquina consegue fazer para validar chaves.</summary>
        public static string Autoteste()
        {
            // Plain-text report: environment, the fingerprint in both display forms, a
            // sign-and-verify round trip with a throwaway key, loading the embedded public key, a
            // write test, and the state seen by a fresh Licenca.
            var sb = new StringBuilder();
            sb.AppendLine("PESCA AUTO - teste do licenciamento");
            sb.AppendLine();
            try { sb.AppendLine("Windows : " + Environment.OSVersion); } catch { }
            try { sb.AppendLine("CLR     : " + Environment.Version); } catch { }
            sb.AppendLine();
            sb.AppendLine("codigo deste computador:");
            sb.AppendLine("   " + ImpressaoBonita());
            sb.AppendLine("   (em baixo, como o deves escrever no emissor)");
            sb.AppendLine("   " + Impressao());
            sb.AppendLine();

            bool tudoBem = true;
            try
            {
                var prov = new CspParameters(24);
                prov.Flags = CspProviderFlags.UseMachineKeyStore;
                byte[] dados = Encoding.UTF8.GetBytes("pesca auto");
                string publica;
                byte[] sig;
                // A new 2048-bit pair signs sample data; only its public half is exported, so the
                // second provider tests verification alone.
                using (var rsa = new RSACryptoServiceProvider(2048, prov))
                {
                    rsa.PersistKeyInCsp = false;
                    sig = rsa.SignData(dados, "SHA256");
                    publica = rsa.ToXmlString(false);
                }
                bool aceite, recusada;
                using (var rsa = new RSACryptoServiceProvider(prov))
                {
                    rsa.PersistKeyInCsp = false;
                    rsa.FromXmlString(publica);
                    aceite = rsa.VerifyData(dados, "SHA256", sig);
                    // Flipping every bit of the first byte must make the same signature fail.
                    dados[0] ^= 255;
                    recusada = !rsa.VerifyData(dados, "SHA256", sig);
                }
                sb.AppendLine((aceite ? "  ok  " : " FALHA") + "  assinatura valida e aceite");
                sb.AppendLine((recusada ? "  ok  " : " FALHA") + "  assinatura adulterada e recusada");
                if (!aceite || !recusada) tudoBem = false;
            }
            catch (Exception e)
            {
                tudoBem = false;
                sb.AppendLine(" FALHA  a criptografia nao funciona nesta maquina");
                sb.AppendLine("        " + e.Message);
            }

            try
            {
                var prov = new CspParameters(24);
                prov.Flags = CspProviderFlags.UseMachineKeyStore;
                using (var rsa = new RSACryptoServiceProvider(prov))
                {
                    rsa.PersistKeyInCsp = false;
                    rsa.FromXmlString(CHAVE_PUBLICA);
                    sb.AppendLine("  ok    chave publica embebida lida (" + rsa.KeySize + " bits)");
                }
            }
            catch (Exception e)
            {
                tudoBem = false;
                sb.AppendLine(" FALHA  a chave publica embebida nao se le: " + e.Message);
            }

            try
            {
                string f = Pasta.Ficheiro("pesca_escrita_teste.tmp");
                // Resolved through Pasta.Ficheiro like the state file, since Gravar needs that
                // folder writable.
                File.WriteAllText(f, "x");
                File.Delete(f);
                sb.AppendLine("  ok    da para gravar na pasta do programa");
            }
            catch
            {
                tudoBem = false;
                sb.AppendLine(" FALHA  nao da para gravar na pasta do programa");
                sb.AppendLine("        poe a app fora de Program Files ou do Ambiente de Trabalho");
            }

            sb.AppendLine();
            // A separate instance runs the full start, so the report shows what the program would
            // see, and it may save state as Arrancar does.
            var lic = new Licenca();
            lic.Arrancar();
            sb.AppendLine("licenca: " + lic.Resumo());
            sb.AppendLine();
            sb.AppendLine(tudoBem
                ? "TUDO BEM - esta maquina consegue validar chaves."
                : "HA PROBLEMAS - ve as linhas com FALHA acima.");
            return sb.ToString();
        }

        public string Resumo()
        {
            // Empty when free, so there is no licence text to display.
            if (livre) return string.Empty;

            switch (Estado)
            {
                case Estado.Licenciado:
                    if (Vitalicia)
                        return (Plano == "pro" ? "Completa" : "Base") + "  ·  vitalícia";
                    // Days left rounded up: 1.2 days shows 2 dias, while 0.5 rounds to 1 and shows
                    // último dia.
                    int dias = (int)Math.Ceiling((Expira - DateTime.UtcNow).TotalDays);
                    return (Plano == "pro" ? "Completa" : "Base") + " até "
                        + Expira.ToLocalTime().ToString("dd/MM/yyyy") + "  ·  "
                        + (dias <= 1 ? "último dia" : dias + " dias");
                case Estado.Experiencia:
                    return "Experiência  ·  " + MinutosRestantes + " min por usar";
                default:
                    // Blocked states show the stored reason, with a default when it is empty.
                    return Motivo.Length > 0 ? Motivo : "Por ativar";
            }
        }
    }
}
