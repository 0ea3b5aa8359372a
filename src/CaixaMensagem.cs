/*
 * Sets up the shared dark dialog style and a dark replacement for MessageBox. Janela.Preparar
 * applies the common form settings that both CaixaMensagem and JanelaGuia call first.
 * CaixaMensagem splits its text at the first blank line into a bold heading and a body, and sizes
 * both to fit. It then lays out the buttons from the right edge to the left, and paints a coloured
 * circle with a sign in OnPaint. Each button closes the box with its own DialogResult, and
 * Responder lets code close it the same way.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace PescaAuto {

/* Base das janelas internas: diálogo fixo ao centro, fundo escuro, moldura e
   barras de rolar escuras. */
public static class Janela
{
	/// <summary>
	/// Callers set their own ClientSize afterwards; the w and h given here are only a starting
	/// size. AutoScaleMode.None stops the form from rescaling the sizes set explicitly here and by
	/// the caller.
	/// </summary>
	public static void Preparar(Form f, string titulo, int w, int h)
	{
		f.Text = titulo;
		f.FormBorderStyle = FormBorderStyle.FixedDialog;
		f.StartPosition = FormStartPosition.CenterParent;
		f.MaximizeBox = f.MinimizeBox = false;
		f.BackColor = Tema.Painel; f.Font = Tema.F(9f);
		f.AutoScaleMode = AutoScaleMode.None;
		// Any failure while setting the icon is ignored, and the form keeps its default icon.
		try { if (Icones.Janela != null) f.Icon = Icones.Janela; } catch {}
		f.ClientSize = new Size(Uf.E(w), Uf.E(h));
		Moldura.Ligar(f);
		Rolos.Escurecer(f);
	}

	public static string Mil(long v) { return PescaAuto.Evento.Mil(v); }
}

/* MessageBox em escuro com o sinal colorido. */
public class CaixaMensagem : Form
{
	/// <summary>
	/// Holds the buttons from left to right; the loop fills it in reverse with Insert(0).
	/// </summary>
	readonly List<BotaoEscuro> bots = new List<BotaoEscuro>();
	public MessageBoxButtons Botoes;
	public Tipo Genero;
	public string Texto = string.Empty;

	public CaixaMensagem(string titulo, string texto, MessageBoxButtons botoes, Tipo tipo, string[] nomes)
	{
		Texto = texto ?? string.Empty;
		Botoes = botoes; Genero = tipo;
		Janela.Preparar(this, string.IsNullOrEmpty(titulo) ? "Pesca Auto" : titulo, 460, 200);
		ShowInTaskbar = false;

		// Line endings are changed to "\n" before searching for the first blank line. For example,
		// "Parar?\n\nO peixe fica" gives the heading "Parar?" and the body "O peixe fica". Text
		// without a blank line becomes the heading only.
		string s = Texto.Replace("\r\n", "\n").Trim();
		string cabeca = s, resto = string.Empty;
		int i = s.IndexOf("\n\n");
		if (i > 0) { cabeca = s.Substring(0, i).Trim(); resto = s.Substring(i + 2).Trim(); }

		int topo = Uf.E(20);
		int tw = Uf.E(460 - 20 - 64);
		// The text starts at x = 64, which leaves room for the 32-unit circle painted at x = 18.
		Label a = Rotulo(cabeca, Uf.E(64), topo, tw, Tema.Texto, 10.5f, FontStyle.Bold);
		Controls.Add(a);
		topo = a.Bottom + Uf.E(8);
		if (resto.Length > 0)
		{
			Label b = Rotulo(resto, Uf.E(64), topo, tw, Tema.Fraco, 9.5f, FontStyle.Regular);
			Controls.Add(b); topo = b.Bottom + Uf.E(8);
		}
		int altura = Uf.E(20) + Uf.E(36); /* ? e uma folga */
		// The buttons go below both the text and the circle's area, whichever is lower, plus a gap
		// of 14.
		int botTopo = Math.Max(topo, altura) + Uf.E(14);

		if (nomes == null || nomes.Length == 0) nomes = Nomes(botoes);
		DialogResult[] res = Resultados(botoes);
		int x = Uf.E(444);
		// Goes from the last name to the first, starting at the right and moving left. Each button
		// is at least 96 wide, or the text width plus 30. The first name ends up on the left, as
		// the filled button in the type's colour.
		for (int k = nomes.Length - 1; k >= 0; k--)
		{
			int wb = Math.Max(Uf.E(96), TextRenderer.MeasureText(nomes[k], Tema.F(9f, FontStyle.Bold)).Width + Uf.E(30));
			x -= wb;
			BotaoEscuro b = Uf.Bot(nomes[k], x, botTopo, wb, Uf.E(34), k == 0 ? Cor(tipo) : Tema.Fraco);
			b.Cheio = (k == 0);
			// Extra names beyond what the button set defines return OK. The variable r is declared
			// inside the loop, so each click handler keeps its own result.
			DialogResult r = k < res.Length ? res[k] : DialogResult.OK;
			b.Click += delegate { DialogResult = r; Close(); };
			Controls.Add(b);
			bots.Insert(0, b);
			x -= Uf.E(8);
		}
		AcceptButton = bots[0];
		// Enter gives the first button and Esc the last; with a single button both are the same.
		CancelButton = bots[bots.Count - 1];

		ClientSize = new Size(Uf.E(460), botTopo + Uf.E(34) + Uf.E(16));
	}

	static Label Rotulo(string t, int x, int y, int w, Color c, float s, FontStyle st)
	{
		Label l = Uf.Rot(t, x, y, w, c, s, st);
		l.TextAlign = ContentAlignment.TopLeft;
		Size sz = TextRenderer.MeasureText(t, l.Font, new Size(w - 4, 4000), TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak);
		l.Height = sz.Height + Uf.E(6);
		return l;
	}

	protected override void OnPaint(PaintEventArgs e)
	{
		base.OnPaint(e);
		Graphics g = e.Graphics; g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
		/* Círculo com o sinal, não o emoji: desenha-se em todas as máquinas.
		   As cores são as do tema: ? azul, OK verde, aviso amarelo, erro vermelho. */
		Rectangle q = new Rectangle(Uf.E(18), Uf.E(20), Uf.E(32), Uf.E(32));
		Color cor = Cor(Genero);
		using (SolidBrush fundo = new SolidBrush(Color.FromArgb(40, cor))) g.FillEllipse(fundo, q);
		using (Pen p = new Pen(cor, Math.Max(1.5f, 2.0f * Tema.Esc))) g.DrawEllipse(p, q);
		// Erro and Aviso both show "!", and only their colour tells them apart.
		string sinal = Genero == Tipo.Pergunta ? "?" : Genero == Tipo.Ok ? "✓" : Genero == Tipo.Info ? "i" : "!";
		TextRenderer.DrawText(g, sinal, Tema.F(12f, FontStyle.Bold), q, cor,
			TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
	}

	/// <summary>
	/// Pergunta, Info and any other type fall through to the default blue.
	/// </summary>
	public static Color Cor(Tipo t)
	{
		switch (t)
		{
			case Tipo.Erro:   return Tema.Vermelho;
			case Tipo.Aviso:  return Tema.Amarelo;
			case Tipo.Ok:     return Tema.Verde;
			default:          return Tema.Azul;
		}
	}

	static string[] Nomes(MessageBoxButtons b)
	{
		switch (b)
		{
			case MessageBoxButtons.YesNo:       return new string[] { "Sim", "Não" };
			case MessageBoxButtons.YesNoCancel: return new string[] { "Sim", "Não", "Cancelar" };
			case MessageBoxButtons.OKCancel:    return new string[] { "Continuar", "Cancelar" };
			case MessageBoxButtons.RetryCancel: return new string[] { "Tentar outra vez", "Cancelar" };
			default: return new string[] { "Percebi" };
		}
	}

	static DialogResult[] Resultados(MessageBoxButtons b)
	{
		switch (b)
		{
			case MessageBoxButtons.YesNo:       return new DialogResult[] { DialogResult.Yes, DialogResult.No };
			case MessageBoxButtons.YesNoCancel: return new DialogResult[] { DialogResult.Yes, DialogResult.No, DialogResult.Cancel };
			case MessageBoxButtons.OKCancel:    return new DialogResult[] { DialogResult.OK, DialogResult.Cancel };
			case MessageBoxButtons.RetryCancel: return new DialogResult[] { DialogResult.Retry, DialogResult.Cancel };
			default: return new DialogResult[] { DialogResult.OK };
		}
	}

	public void Responder(bool sim)
	{
		// true picks the first result and false the last. For YesNoCancel, false gives Cancel, not
		// No. With a single OK button, both give OK.
		DialogResult = Resultados(Botoes)[sim ? 0 : Resultados(Botoes).Length - 1]; Close();
	}
}
}
