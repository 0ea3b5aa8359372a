/*
 * Counters and measurements of one fishing session, written by the engine's worker thread and read
 * by the window every tick. The running time only counts the stretches between Arrancou and
 * Parou, so pauses are left out; both threads call those two, so they take a lock and do nothing
 * when the clock is already in that state. The static helpers summarise a measurement list that
 * the worker may still be appending to: they work on a copy and give 0 for an empty list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace PescaAuto
{
    // uma sessao: o motor conta, a janela mostra. cada sessao nova tem a sua.
    public class Stats
    {
        // o relogio so anda entre Arrancou e Parou; as pausas ficam de fora
        private readonly Stopwatch relogio = new Stopwatch();
        private readonly object trinco = new object();

        public int Iscas;          // lancadas pelo programa
        public int LancesMao;      // a primeira, lancada a mao, que deu minijogo
        public int LimiteLances;   // 0 = sem limite
        public int Ciclos, Acertos, Falhas, Timeouts, SemMinijogo, BarrasPerdidas;
        public int Verdes, Vermelhos, Indef;

        public List<double> Esperas = new List<double>();       // s ate ao minijogo
        public List<double> Reaccoes = new List<double>();      // ms ate ao disparo
        public List<double> MsFrame = new List<double>();       // ms por frame
        public List<double> Velocidades = new List<double>();   // px/ms no disparo
        public List<double> FolgasFrente = new List<double>();  // px de folga
        public List<double> LatPrecisa = new List<double>();    // latencia que teria chegado
        public int[] Margens = new int[3];                      // disparos com margem 0, 1, 2 px
        public int LatSugerida;                                 // 0 = nenhuma
        public string UltimaZona = "-";

        // relogio da fome: cheio ate a sessao dizer outra coisa
        public double Fome = 100, Sede = 100;
        public int Tiques, Comeu, Bebeu;
        public long UltimoTique;
        public string Motivo = string.Empty;

        public int Lances { get { return Iscas + LancesMao; } }

        public void Arrancou()
        {
            // retomar chama duas vezes: a segunda nao faz nada
            lock (trinco) { if (!relogio.IsRunning) relogio.Start(); }
        }

        public void Parou()
        {
            lock (trinco) { if (relogio.IsRunning) relogio.Stop(); }
        }

        public bool ACorrer { get { lock (trinco) return relogio.IsRunning; } }

        public TimeSpan Decorrido { get { lock (trinco) return relogio.Elapsed; } }

        // o motor pode estar a juntar enquanto se copia: le-se so ate onde a lista ia
        public static List<double> Copia(List<double> l)
        {
            int n = l.Count;
            List<double> c = new List<double>(n);
            for (int i = 0; i < n; i++) c.Add(l[i]);
            return c;
        }

        public static double Media(List<double> l)
        {
            List<double> c = Copia(l);
            if (c.Count == 0) return 0;
            double s = 0;
            foreach (double v in c) s += v;
            return s / c.Count;
        }

        public static double Max(List<double> l)
        {
            List<double> c = Copia(l);
            if (c.Count == 0) return 0;
            double m = c[0];
            foreach (double v in c) if (v > m) m = v;
            return m;
        }

        public static double Min(List<double> l)
        {
            List<double> c = Copia(l);
            if (c.Count == 0) return 0;
            double m = c[0];
            foreach (double v in c) if (v < m) m = v;
            return m;
        }

        public static double Mediana(List<double> l)
        {
            List<double> c = Copia(l);
            if (c.Count == 0) return 0;
            c.Sort();
            int n = c.Count;
            // numero par: a media das duas do meio
            return n % 2 == 1 ? c[n / 2] : (c[n / 2 - 1] + c[n / 2]) / 2.0;
        }

        public static double Ultimo(List<double> l)
        {
            List<double> c = Copia(l);
            return c.Count == 0 ? 0 : c[c.Count - 1];
        }
    }
}
