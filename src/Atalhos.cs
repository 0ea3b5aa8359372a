/*
 * Handles the start and stop keys. Each key is first registered as a system hotkey for a window,
 * and a key that can't be registered is polled instead by Sondar, which must be called repeatedly.
 * Both paths end in Disparar, which drops presses while Bloqueado says so and ignores repeats of
 * the same key within 120 ms before raising AoArrancar or AoParar. The window handed to Registar
 * must pass the ids from its WM_HOTKEY messages to Mensagem.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace PescaAuto
{
    // os dois atalhos de arrancar e parar.  e aqui que esta o ponto mais fraco de todos:
    // quem nao arranca pelo sistema tem de estar a sondar o teclado enquanto pesca.
    public class Atalhos
    {
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool RegisterHotKey(IntPtr h, int id, uint mods, uint vk);
        [DllImport("user32.dll")]
        private static extern bool UnregisterHotKey(IntPtr h, int id);

        public const int WM_HOTKEY = 0x0312;

        private const int ID_ARRANCAR = 0x5E01;
        private const int ID_PARAR = 0x5E02;
        private const uint MOD_NOREPEAT = 0x4000;   // para a tecla repetida nao disparar mais que uma vez

        public int VkArrancar;
        public int VkParar;

        private IntPtr dono = IntPtr.Zero;
        /// <summary>
        /// True only if RegisterHotKey succeeded; Sondar skips polling for such a key.
        /// </summary>
        public bool SistemaArrancar { get; private set; }   // o windows aceitou o atalho
        public bool SistemaParar { get; private set; }

        public event Action AoArrancar;
        public event Action AoParar;

        // sem isto, quando a aplicacao vai trabalhar por dentro ela deixa de traduzir a
        // mensagem do windows e a fila enche.  a seguir, quando volta, encontra dois ou tres
        // toques de seguida e arranca duas vezes ou "arranca e para" no mesmo instante.
        // quem manda e o tempo, nao o botao.
        public Func<bool> Bloqueado = () => false;
        public Func<int, short> Estado = Engine.GetAsyncKeyState;
        private static readonly Stopwatch relogio = Stopwatch.StartNew();
        /// <summary>
        /// The offset keeps times large and positive; with the last times starting at -100000, the
        /// first press of each key always passes the 120 ms check.
        /// </summary>
        public Func<long> Agora = () => relogio.ElapsedMilliseconds + 1000000L;
        private long ultimoArr = -100000, ultimoPar = -100000;
        private const int REBOTE_MS = 120;

        // por leitura, o rasto da tecla
        private bool arrAntes, pararAntes;

        public string Resumo
        {
            get
            {
                // Reports, key by key, whether it came from the system or from polling.
                if (SistemaArrancar && SistemaParar) return "teclas do sistema";
                if (!SistemaArrancar && !SistemaParar) return "teclas por leitura";
                return "teclas: " + Teclas.Nome(VkArrancar) + (SistemaArrancar ? " do sistema" : " por leitura") +
                    ", " + Teclas.Nome(VkParar) + (SistemaParar ? " do sistema" : " por leitura");
            }
        }

        public void Registar(IntPtr h, int vkArrancar, int vkParar)
        {
            // Releases any earlier registration, so Registar can be called again to change keys.
            Largar();
            dono = h;
            VkArrancar = vkArrancar;
            VkParar = vkParar;
            SistemaArrancar = Tentar(ID_ARRANCAR, vkArrancar);
            // One key can't be registered under two ids, so when both keys are equal, stop falls
            // back to polling.
            SistemaParar = vkParar != vkArrancar && Tentar(ID_PARAR, vkParar);
            // Reads each key once and discards the result, so a press flag left over from before
            // is used up instead of firing on the first poll.
            try { Estado(vkArrancar); Estado(vkParar); } catch { }
            arrAntes = pararAntes = false;
        }

        private bool Tentar(int id, int vk)
        {
            if (dono == IntPtr.Zero || vk <= 0) return false;
            // MOD_NOREPEAT is the only flag, so the key needs no modifier keys.
            try { return RegisterHotKey(dono, id, MOD_NOREPEAT, (uint)vk); }
            catch { return false; }
        }

        public void Largar()
        {
            // With nothing registered there is nothing to release; afterwards the owner is
            // cleared, so a second call does nothing.
            if (dono == IntPtr.Zero) return;
            try { if (SistemaArrancar) UnregisterHotKey(dono, ID_ARRANCAR); } catch { }
            try { if (SistemaParar) UnregisterHotKey(dono, ID_PARAR); } catch { }
            SistemaArrancar = SistemaParar = false;
            dono = IntPtr.Zero;
        }

        // chamado a partir do WndProc: a mensagem vem da tecla registada
        public bool Mensagem(int id)
        {
            // Returning true tells the caller the message carried one of these two ids.
            if (id == ID_ARRANCAR) { Disparar(true); return true; }
            if (id == ID_PARAR) { Disparar(false); return true; }
            return false;
        }

        public void Sondar()
        {
            if (!SistemaArrancar) Ler(VkArrancar, true, ref arrAntes);
            if (!SistemaParar) Ler(VkParar, false, ref pararAntes);
        }

        private void Ler(int vk, bool arrancar, ref bool antes)
        {
            if (vk <= 0) return;
            short k;
            try { k = Estado(vk); } catch { return; }
            // The code reads the high bit as "held now" and the low bit as "pressed since the last
            // read".
            bool cai = (k & 0x8000) != 0;
            bool novoToque = (k & 0x0001) != 0;
            // Fires on the change from up to down, or when the key is up again but a press
            // happened between reads, so a quick tap between two polls is not lost.
            if ((cai && !antes) || (!cai && novoToque)) Disparar(arrancar);
            antes = cai;
        }

        private void Disparar(bool arrancar)
        {
            // While blocked, presses are dropped, not queued, and the debounce times are left
            // untouched.
            if (Bloqueado()) return;
            long t = Agora();
            if (arrancar)
            {
                // Each key has its own timer: a second start 50 ms after the first is ignored, but
                // a stop 50 ms after a start still fires.
                if (t - ultimoArr < REBOTE_MS) return;
                ultimoArr = t;
                if (AoArrancar != null) AoArrancar();
            }
            else
            {
                if (t - ultimoPar < REBOTE_MS) return;
                ultimoPar = t;
                if (AoParar != null) AoParar();
            }
        }

        // diz se a aplicacao esta a correr como administrador
        public static bool EuSouAdmin()
        {
            // Any failure to read the identity counts as not administrator.
            try
            {
                using (WindowsIdentity id = WindowsIdentity.GetCurrent())
                    return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch { return false; }
        }
    }
}
