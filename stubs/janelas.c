/*
 * Stand-in, for Linux under Mono, of the Windows calls the program imports from user32.dll,
 * gdi32.dll and winmm.dll, and of the game (FiveM) whose fishing minigame the engine reads from the
 * screen. It is neither Windows nor the game: PescaAuto.exe.config maps those three DLL names to
 * this library, and the "screen" it hands out is drawn from a simulated game and the clock.
 *
 * The game: a line is in the water when the library starts (the first cast, made by hand); after
 * the cast key (TeclaLancar) a fish bites after a short wait; the minigame bar then appears where
 * pesca.ini says (BarraTopo..BarraFundo, around ColA/ColB/ColC): a dark track, a grey zone and a
 * blue cursor sweeping up and down. The reel key (TeclaPuxar) turns the bar green when the cursor
 * is inside the zone and red when not; then the bar goes. A fish not reeled in 12 s escapes (red).
 * The background is a textured "water" that matches none of the engine's colour tests.
 *
 * Settings: pesca.ini (Name=value lines) from $PESCA_INI, else ./pesca.ini, else beside this
 * library; names it lacks keep the program's defaults; re-read when the file changes. Environment:
 * PESCA_JANELA  title of the front window (default "FiveM");
 * PESCA_TECLAS  log of keys and game events, "ms tecla 0x31 baixo|cima" and "ms mordida|verde|
 *               vermelho|fugiu", ms since the library started (default /tmp/pesca_teclas.txt);
 * PESCA_MORDIDA_MS  fixed wait from a cast to the bite (default 2.5 to 5 s at random, so a fish
 *               never bites before the engine has settled after the cast).
 * GetAsyncKeyState reads the X keyboard (XQueryKeymap; 0 without a display) and the keys held
 * through keybd_event. RegisterHotKey answers 0, so the program polls. Every call is thread safe.
 * Build: gcc -shared -fPIC -O2 -o libjanelas.so janelas.c -lX11 -lpthread
 */
#define _GNU_SOURCE
#include <X11/Xlib.h>
#include <X11/keysym.h>
#include <dlfcn.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

typedef void *HANDLE;
static pthread_mutex_t mx = PTHREAD_MUTEX_INITIALIZER, mxX = PTHREAD_MUTEX_INITIALIZER;

/* ---- definicoes lidas do pesca.ini (os valores de origem sao os do programa) ---- */
enum { RefW, RefH, CalW, CalH, ColA, ColB, ColC, BarraTopo, BarraFundo, ZonaAltMin, ZonaAltMax,
       CurAltMin, CurAltMax, CurR, CurG, CurB, ZonaRMin, ZonaRMax, ZonaAzulMin, ZonaAzulMax,
       TeclaLancar, TeclaPuxar, NDEF };
static const char *NOMES[NDEF] = { "RefW", "RefH", "CalW", "CalH", "ColA", "ColB", "ColC",
    "BarraTopo", "BarraFundo", "ZonaAltMin", "ZonaAltMax", "CurAltMin", "CurAltMax", "CurR", "CurG",
    "CurB", "ZonaRMin", "ZonaRMax", "ZonaAzulMin", "ZonaAzulMax", "TeclaLancar", "TeclaPuxar" };
static const int ORIGEM[NDEF] = { 1920, 1080, 0, 0, 1194, 1201, 1208, 450, 630, 20, 100, 4, 16,
    20, 120, 220, 60, 145, -4, 20, 0x31, 0x45 };
static int D[NDEF];
static char iniVisto[4096];
static struct timespec iniMt;
static off_t iniTam;
static long iniLido = -100000, t0;
static int iniciado;

static long agoraAbs(void) { struct timespec ts; clock_gettime(CLOCK_MONOTONIC, &ts); return ts.tv_sec * 1000L + ts.tv_nsec / 1000000L; }
static long agora(void) { return agoraAbs() - t0; }

static void caminhoIni(char *p, size_t n)
{
    const char *e = getenv("PESCA_INI"); struct stat st; Dl_info di;
    if (e && *e) { snprintf(p, n, "%s", e); return; }
    snprintf(p, n, "pesca.ini");
    if (stat(p, &st) == 0) return;
    // ao lado desta biblioteca
    if (dladdr((void *)caminhoIni, &di) && di.dli_fname && strrchr(di.dli_fname, '/'))
        snprintf(p, n, "%.*s/pesca.ini", (int)(strrchr(di.dli_fname, '/') - di.dli_fname), di.dli_fname);
}

// com mx: volta a ler o ficheiro quando mudou (no maximo de 250 em 250 ms)
static void lerIni(long t)
{
    char p[4096]; struct stat st;
    if (t - iniLido < 250) return;
    iniLido = t;
    caminhoIni(p, sizeof p);
    int existe = stat(p, &st) == 0;
    if (existe && strcmp(p, iniVisto) == 0 && st.st_mtim.tv_sec == iniMt.tv_sec
        && st.st_mtim.tv_nsec == iniMt.tv_nsec && st.st_size == iniTam) return;
    if (!existe && !iniVisto[0] && D[RefW]) return;
    memcpy(D, ORIGEM, sizeof D);
    iniVisto[0] = 0;
    FILE *f = existe ? fopen(p, "r") : NULL;
    if (!f) return;
    snprintf(iniVisto, sizeof iniVisto, "%s", p); iniMt = st.st_mtim; iniTam = st.st_size;
    char *l = NULL; size_t cap = 0;
    while (getline(&l, &cap, f) > 0)
    {
        char *s = l, *ig;
        if ((unsigned char)s[0] == 0xEF && (unsigned char)s[1] == 0xBB && (unsigned char)s[2] == 0xBF) s += 3;
        if (!(ig = strchr(s, '='))) continue;
        *ig = 0;
        while (*s == ' ' || *s == '\t') s++;
        for (char *q = ig - 1; q >= s && (*q == ' ' || *q == '\t'); q--) *q = 0;
        for (int i = 0; i < NDEF; i++) if (strcmp(s, NOMES[i]) == 0) D[i] = (int)strtol(ig + 1, NULL, 10);
    }
    free(l); fclose(f);
}

/* ---- o jogo ---- */
enum { SEM_LINHA, LINHA, MINIJOGO, RESULTADO };
static int fase, res, zTopo, zFundo, cAlt;
static long tMordida, tFase, tFim;
static double vel, fase0;
static unsigned semente;

static int sorte(int n) { return n > 0 ? (int)(rand_r(&semente) % (unsigned)n) : 0; }

static void registar(long t, const char *s)
{
    const char *p = getenv("PESCA_TECLAS");
    FILE *f = fopen(p && *p ? p : "/tmp/pesca_teclas.txt", "a");
    if (!f) return;
    fprintf(f, "%ld %s\n", t, s); fclose(f);
}

static long esperaMordida(void)
{
    const char *e = getenv("PESCA_MORDIDA_MS");
    return e && *e ? atol(e) : 2500 + sorte(2500);
}

// o peixe pica: zona cinzenta num sitio ao acaso, cursor a varrer a barra
static void novoPeixe(void)
{
    int alt = D[BarraFundo] - D[BarraTopo] + 1, a0 = D[ZonaAltMin], a1 = D[ZonaAltMax];
    int zh = a0 + (a1 - a0) / 4 + sorte((a1 - a0) / 4 + 1);
    if (zh > alt) zh = alt;
    if (zh < 1) zh = 1;
    cAlt = (D[CurAltMin] + D[CurAltMax]) / 2; if (cAlt < 1) cAlt = 1;
    zTopo = D[BarraTopo] + sorte(alt - zh + 1); zFundo = zTopo + zh - 1;
    vel = alt / (double)(600 + sorte(400));        // px/ms: uma volta da barra em 0,6 a 1 s
    int L = alt - cAlt; if (L < 1) L = 1;
    fase0 = sorte(2 * L);
}

static int cursorTopo(long t)
{
    int L = D[BarraFundo] - D[BarraTopo] + 1 - cAlt; if (L < 1) L = 1;
    long d = (long)(fase0 + vel * (t - tFase)) % (2L * L);
    return D[BarraTopo] + (int)(d < L ? d : 2 * L - d);
}

// com mx: arranca na primeira chamada e faz andar o jogo ate t
static long avancar(void)
{
    if (!iniciado) { iniciado = 1; t0 = agoraAbs(); semente = (unsigned)time(NULL) ^ (unsigned)getpid(); }
    long t = agora();
    lerIni(t);
    if (iniciado == 1) { iniciado = 2; fase = LINHA; tMordida = t + esperaMordida(); }   // a isca lancada a mao
    if (fase == LINHA && t >= tMordida) { fase = MINIJOGO; tFase = tMordida; novoPeixe(); registar(tMordida, "mordida"); }
    if (fase == MINIJOGO && t - tFase >= 12000) { fase = RESULTADO; res = 2; tFim = tFase + 12700; registar(tFase + 12000, "fugiu"); }
    if (fase == RESULTADO && t >= tFim) fase = SEM_LINHA;
    return t;
}

static void jogar(int vk, long t)
{
    if (vk == D[TeclaLancar] && fase != MINIJOGO) { fase = LINHA; tMordida = t + esperaMordida(); }
    else if (vk == D[TeclaPuxar] && fase == MINIJOGO)
    {
        int ct = cursorTopo(t);
        res = ct >= zTopo && ct + cAlt - 1 <= zFundo ? 1 : 2;
        fase = RESULTADO; tFim = t + 700;
        registar(t, res == 1 ? "verde" : "vermelho");
    }
}

/* ---- o ecra ---- */
#define RGB(r, g, b) ((uint32_t)(((r) < 0 ? 0 : (r) > 255 ? 255 : (r)) << 16 | ((g) < 0 ? 0 : (g) > 255 ? 255 : (g)) << 8 | ((b) < 0 ? 0 : (b) > 255 ? 255 : (b))))
static uint32_t ruido(int x, int y) { uint32_t h = (uint32_t)x * 374761393u + (uint32_t)y * 668265263u; h = (h ^ (h >> 13)) * 1274126177u; return h ^ (h >> 16); }
static int largura(void) { return D[CalW] > 0 ? D[CalW] : D[RefW]; }
static int altura(void) { return D[CalH] > 0 ? D[CalH] : D[RefH]; }

// com mx: cor 0x00RRGGBB de um ponto do ecra no instante t
static uint32_t pixel(int x, int y, long t)
{
    uint32_t n = ruido(x, y);
    int k = (int)(n & 3) - 1;
    int a = D[ColA] < D[ColB] ? D[ColA] : D[ColB], z = D[ColA] > D[ColB] ? D[ColA] : D[ColB];
    int x0 = (a < D[ColC] ? a : D[ColC]) - 4, x1 = (z > D[ColC] ? z : D[ColC]) + 5;   // a barra cobre as tres colunas
    if (fase >= MINIJOGO && x >= x0 && x <= x1 && y >= D[BarraTopo] && y <= D[BarraFundo])
    {
        if (fase == RESULTADO) return res == 1 ? RGB(52 + k, 198 - k, 92 + k) : RGB(202 - k, 48 + k, 48 + k);
        int ct = cursorTopo(t);
        if (y >= ct && y < ct + cAlt) return RGB(D[CurR] + k, D[CurG] + k, D[CurB] + k);
        int zr = (D[ZonaRMin] + D[ZonaRMax]) / 2, zb = zr + (D[ZonaAzulMin] + D[ZonaAzulMax]) / 2;
        if (y >= zTopo && y <= zFundo) return RGB(zr + k, zr + k, zb + k);
        return RGB(26 + k, 30 + k, 38 + k);         // trilho escuro
    }
    return RGB(15 + (int)(n % 30), 70 + (int)((n >> 8) % 40), 100 + (int)((n >> 16) % 50));   // agua
}

#define H_ECRA ((HANDLE)(intptr_t)0x5C00)
#define H_JANELA ((HANDLE)(intptr_t)0x5C01)
#define H_STOCK ((HANDLE)(intptr_t)0x5C02)
#define NH 64
static struct { int usado, bmp; } dcs[NH];            // bmp: indice+1 do bitmap escolhido
static struct { int usado, w, h; uint32_t *px; } bmps[NH];
static int dcDe(HANDLE h) { intptr_t i = (intptr_t)h - 0x10000; return i >= 0 && i < NH && dcs[i].usado ? (int)i : -1; }
static int bmpDe(HANDLE h) { intptr_t i = (intptr_t)h - 0x20000; return i >= 0 && i < NH && bmps[i].usado ? (int)i : -1; }

int GetSystemMetrics(int i) { pthread_mutex_lock(&mx); avancar(); int r = i == 0 ? largura() : i == 1 ? altura() : 0; pthread_mutex_unlock(&mx); return r; }
int SetProcessDPIAware(void) { return 1; }
HANDLE GetDC(HANDLE h) { return H_ECRA; }
int ReleaseDC(HANDLE h, HANDLE hdc) { return hdc == H_ECRA; }
HANDLE GetForegroundWindow(void) { return H_JANELA; }
unsigned timeBeginPeriod(unsigned p) { return 0; }
unsigned timeEndPeriod(unsigned p) { return 0; }
int RegisterHotKey(HANDLE h, int id, unsigned mods, unsigned vk) { return 0; }
int UnregisterHotKey(HANDLE h, int id) { return 0; }

int GetWindowText(HANDLE h, char *s, int max)
{
    const char *e = getenv("PESCA_JANELA");
    if (!s || max <= 0 || h != H_JANELA) return 0;
    snprintf(s, (size_t)max, "%s", e ? e : "FiveM");
    return (int)strlen(s);
}

HANDLE CreateCompatibleDC(HANDLE hdc)
{
    HANDLE r = NULL; pthread_mutex_lock(&mx);
    for (int i = 0; i < NH && !r; i++) if (!dcs[i].usado) { dcs[i].usado = 1; dcs[i].bmp = 0; r = (HANDLE)(intptr_t)(0x10000 + i); }
    pthread_mutex_unlock(&mx); return r;
}

HANDLE CreateCompatibleBitmap(HANDLE hdc, int w, int h)
{
    HANDLE r = NULL; if (w <= 0 || h <= 0) return NULL;
    pthread_mutex_lock(&mx);
    for (int i = 0; i < NH && !r; i++)
        if (!bmps[i].usado && (bmps[i].px = calloc((size_t)w * h, 4)))
        { bmps[i].usado = 1; bmps[i].w = w; bmps[i].h = h; r = (HANDLE)(intptr_t)(0x20000 + i); }
    pthread_mutex_unlock(&mx); return r;
}

HANDLE SelectObject(HANDLE hdc, HANDLE obj)
{
    HANDLE r = NULL; pthread_mutex_lock(&mx);
    int d = dcDe(hdc), b = bmpDe(obj);
    if (d >= 0 && (b >= 0 || obj == H_STOCK))
    {
        r = dcs[d].bmp ? (HANDLE)(intptr_t)(0x20000 + dcs[d].bmp - 1) : H_STOCK;
        dcs[d].bmp = b + 1;
    }
    pthread_mutex_unlock(&mx); return r;
}

int DeleteObject(HANDLE obj)
{
    pthread_mutex_lock(&mx);
    int b = bmpDe(obj);
    if (b >= 0) { free(bmps[b].px); bmps[b].px = NULL; bmps[b].usado = 0; }
    pthread_mutex_unlock(&mx); return b >= 0;
}

int DeleteDC(HANDLE hdc)
{
    pthread_mutex_lock(&mx);
    int d = dcDe(hdc); if (d >= 0) dcs[d].usado = 0;
    pthread_mutex_unlock(&mx); return d >= 0;
}

// copia um rectangulo do ecra para o bitmap escolhido no DC de memoria
int BitBlt(HANDLE hd, int x, int y, int w, int h, HANDLE hs, int sx, int sy, unsigned rop)
{
    int ok = 0; pthread_mutex_lock(&mx);
    long t = avancar();
    int d = dcDe(hd), b = d >= 0 ? dcs[d].bmp - 1 : -1, W = largura(), A = altura();
    if (b >= 0 && hs == H_ECRA)
    {
        for (int j = 0; j < h; j++)
            for (int i = 0; i < w; i++)
            {
                int bx = x + i, by = y + j, ex = sx + i, ey = sy + j;
                if (bx < 0 || by < 0 || bx >= bmps[b].w || by >= bmps[b].h) continue;
                bmps[b].px[by * bmps[b].w + bx] = ex < 0 || ey < 0 || ex >= W || ey >= A ? 0 : pixel(ex, ey, t);
            }
        ok = 1;
    }
    pthread_mutex_unlock(&mx); return ok;
}

typedef struct { int32_t biSize, biWidth, biHeight; int16_t biPlanes, biBitCount; int32_t biCompression, biSizeImage, biXPelsPerMeter, biYPelsPerMeter, biClrUsed, biClrImportant; } BITMAPINFOHEADER;

// linhas do bitmap em 32 bits 0x00RRGGBB; altura negativa = de cima para baixo
int GetDIBits(HANDLE hdc, HANDLE hbm, unsigned start, unsigned lines, int32_t *bits, BITMAPINFOHEADER *bi, unsigned usage)
{
    int n = 0; pthread_mutex_lock(&mx);
    int b = bmpDe(hbm);
    if (b >= 0 && bits && bi && bi->biBitCount == 32 && bi->biWidth > 0)
    {
        int w = bmps[b].w, h = bmps[b].h, larg = bi->biWidth < w ? bi->biWidth : w;
        for (unsigned j = start; j < start + lines && (int)j < h; j++, n++)
        {
            int orig = bi->biHeight < 0 ? (int)j : h - 1 - (int)j;
            memcpy(bits + (size_t)(j - start) * bi->biWidth, bmps[b].px + (size_t)orig * w, (size_t)larg * 4);
        }
    }
    pthread_mutex_unlock(&mx); return n;
}

// COLORREF 0x00BBGGRR
unsigned GetPixel(HANDLE hdc, int x, int y)
{
    unsigned r = 0xFFFFFFFFu; pthread_mutex_lock(&mx);
    long t = avancar();
    if (hdc == H_ECRA && x >= 0 && y >= 0 && x < largura() && y < altura())
    { uint32_t c = pixel(x, y, t); r = (c >> 16 & 0xFF) | (c & 0xFF00) | (c & 0xFF) << 16; }
    pthread_mutex_unlock(&mx); return r;
}

/* ---- teclado ---- */
static unsigned char simPremida[256], premiu[256], antes[256];

// codigo de varrimento (conjunto 1) de uma tecla virtual
unsigned MapVirtualKey(unsigned vk, unsigned tipo)
{
    static const char *filas[] = { "QWERTYUIOP", "ASDFGHJKL", "ZXCVBNM" };
    static const unsigned base[] = { 0x10, 0x1E, 0x2C };
    static const unsigned short outras[][2] = { {0x1B,0x01}, {0x08,0x0E}, {0x09,0x0F}, {0x0D,0x1C}, {0x11,0x1D},
        {0x10,0x2A}, {0x12,0x38}, {0x20,0x39}, {0x7A,0x57}, {0x7B,0x58}, {0x91,0x46}, {0x24,0x47}, {0x26,0x48},
        {0x21,0x49}, {0x25,0x4B}, {0x27,0x4D}, {0x23,0x4F}, {0x28,0x50}, {0x22,0x51}, {0x2D,0x52}, {0x2E,0x53} };
    if (tipo != 0) return 0;
    if (vk >= '1' && vk <= '9') return 0x02 + vk - '1';
    if (vk == '0') return 0x0B;
    if (vk >= 0x70 && vk <= 0x79) return 0x3B + vk - 0x70;
    for (int f = 0; f < 3; f++) { const char *c = strchr(filas[f], (int)vk); if (vk && c) return base[f] + (unsigned)(c - filas[f]); }
    for (size_t i = 0; i < sizeof outras / sizeof outras[0]; i++) if (outras[i][0] == vk) return outras[i][1];
    return 0;
}

// a tecla vai para o jogo e fica no registo
void keybd_event(unsigned char vk, unsigned char scan, unsigned flags, int extra)
{
    char s[64]; int baixo = !(flags & 2);
    pthread_mutex_lock(&mx);
    long t = avancar();
    snprintf(s, sizeof s, "tecla 0x%02X %s", vk, baixo ? "baixo" : "cima");
    registar(t, s);
    if (baixo && !simPremida[vk]) { jogar(vk, t); premiu[vk] = 1; }
    simPremida[vk] = (unsigned char)baixo;
    pthread_mutex_unlock(&mx);
}

static KeySym keysym(int vk)
{
    static const unsigned short outras[][2] = { {0x08,XK_BackSpace}, {0x09,XK_Tab}, {0x0D,XK_Return}, {0x10,XK_Shift_L},
        {0x11,XK_Control_L}, {0x12,XK_Alt_L}, {0x13,XK_Pause}, {0x1B,XK_Escape}, {0x20,XK_space}, {0x21,XK_Prior},
        {0x22,XK_Next}, {0x23,XK_End}, {0x24,XK_Home}, {0x25,XK_Left}, {0x26,XK_Up}, {0x27,XK_Right}, {0x28,XK_Down},
        {0x2D,XK_Insert}, {0x2E,XK_Delete}, {0x91,XK_Scroll_Lock} };
    if (vk >= '0' && vk <= '9') return XK_0 + (vk - '0');
    if (vk >= 'A' && vk <= 'Z') return XK_a + (vk - 'A');
    if (vk >= 0x60 && vk <= 0x69) return XK_KP_0 + (vk - 0x60);
    if (vk >= 0x70 && vk <= 0x87) return XK_F1 + (vk - 0x70);
    for (size_t i = 0; i < sizeof outras / sizeof outras[0]; i++) if (outras[i][0] == vk) return outras[i][1];
    return NoSymbol;
}

// bit 0x8000: em baixo agora; bit 1: premida desde a leitura anterior
short GetAsyncKeyState(int vk)
{
    static Display *dpy; static int tentou;
    int x = 0; char mapa[32];
    if (vk <= 0 || vk > 255) return 0;
    pthread_mutex_lock(&mxX);
    if (!dpy && !tentou) { tentou = 1; dpy = XOpenDisplay(NULL); }
    KeySym ks = keysym(vk);
    if (dpy && ks != NoSymbol)
    {
        KeyCode kc = XKeysymToKeycode(dpy, ks);
        XQueryKeymap(dpy, mapa);
        x = kc && (mapa[kc / 8] & (1 << (kc % 8)));
    }
    pthread_mutex_unlock(&mxX);
    pthread_mutex_lock(&mx);
    int baixo = x || simPremida[vk], r = baixo ? 0x8000 : 0;
    if (baixo && !antes[vk]) premiu[vk] = 1;
    if (premiu[vk]) r |= 1;
    premiu[vk] = 0; antes[vk] = (unsigned char)baixo;
    pthread_mutex_unlock(&mx);
    return (short)r;
}
