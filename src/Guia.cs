/*
 * Keeps the guide's help sections as one ordered list and shows them in three ways: one section by
 * its id in a small window (the "?" on each card), the whole guide in a scrolling window, or the
 * whole guide as plain text wrapped to 64 columns. Achar looks a section up by id, and Mostrar
 * uses it. Texto and JanelaGuia both walk the list in order and start a new heading each time
 * Separador changes. Because of that, the list order decides how the guide is grouped. Quebrar
 * does the word wrapping for the text version only; the window measures each label instead.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace PescaAuto {

/* O que aparece no "?" de cada cartão e no guia inteiro. */
public static class Guia
{
	/// <summary>
	/// One help section. Id is the key that Achar matches. Separador is the group heading shared by
	/// neighbouring sections, and an empty value means no heading. Titulo and Texto are shown as
	/// they are, with "\n" separating lines and "\n\n" separating paragraphs.
	/// </summary>
	public class Parte
	{
		public string Id, Separador, Titulo, Texto;
		public Parte(string id, string sep, string t, string x)
		{ Id = id; Separador = sep; Titulo = t; Texto = x; }
	}

	/// <summary>
	/// The order here is the order in the guide. Sections with the same Separador must stay next to
	/// each other, or both Texto and JanelaGuia print that heading a second time. If two sections
	/// share an Id, Achar only ever returns the first one.
	/// </summary>
	public static readonly List<Parte> Partes = new List<Parte>
	{
	new Parte("inicio", "", "Antes de tudo",
"A Pesca Auto olha para o ecrã do jogo e carrega nas teclas por ti, como tu farias: lança a isca, espera pelo minijogo e puxa o peixe no momento certo. Não mexe no jogo por dentro.\n\nNa primeira vez:\n1. Abre o jogo e vai até ao sítio onde pescas.\n2. Na Ajuda, carrega em «Calibrar a barra do minijogo» (só uma vez por ecrã).\n3. No Preparar, escolhe a isca e diz o que levas: iscas, canas e comida.\n4. No jogo, lança a primeira isca à mão (tecla 1).\n5. Carrega em «Começar a pescar» ou em F9.\n\nPara pausar: F9. Para parar: F10 uma vez (a app apanha o peixe que está na linha e pausa) e F10 outra vez (pára logo).\n\nEm cada cartão há um «?» que explica esse cartão."),

	new Parte("pescar.controlo", "Pescar", "Começar e parar",
"«Começar a pescar» (ou F9) põe a app a pescar. O jogo tem de estar à frente e a primeira isca lança-se à mão.\n\n«Pausar» (ou F9 outra vez) pára por um bocado; F9 continua.\n\n«Parar» (ou F10): uma vez, a app acaba o peixe que está na linha e fica em pausa, sem gastar mais iscas. Carrega outra vez e a sessão acaba.\n\n«Como da última vez» usa a mesma isca, as mesmas iscas no bolso e a mesma comida da sessão anterior, e começa logo.\n\nAs teclas F9 e F10 mudam-se na Ajuda, em «Teclas»."),

	new Parte("pescar.estado", "Pescar", "Como está a correr",
"Tempo: há quanto tempo estás a pescar (as pausas não contam).\nPeixes: quantos apanhaste nesta sessão.\nPor hora: o ritmo desta sessão.\nFome e Sede: o que a app calcula que tens agora.\nAcaba às: a que horas acaba o que levaste (iscas, canas ou comida, o que acabar primeiro).\n\nPassa o rato por cima de cada número para ver o que quer dizer."),

	new Parte("pescar.fome", "Pescar", "Fome e sede",
"A app não lê a fome do ecrã: parte do que escreveste no Preparar e vai descontando com o tempo, como o jogo faz.\n\nSe os números da app não baterem com os do jogo, carrega em «Corrigir pelo jogo» e escreve o que o jogo mostra. Podes fazê-lo a meio da pesca. Se o número do jogo acabou de mudar, marca essa caixa: a app acerta também o relógio.\n\nQuanto desce e quanto sobe com cada comida muda-se na Ajuda, em «Ajustes»."),

	new Parte("pescar.registo", "Pescar", "O que se está a passar",
"A lista do que a app vai fazendo: lançou, apanhou, comeu, parou e porquê.\n\nSe alguma coisa correr mal, é aqui que se vê o motivo. Para pedir ajuda, vai à Ajuda e carrega em «Copiar informação para o suporte»: copia isto tudo para colares numa mensagem."),

	new Parte("preparar.isca", "Preparar", "Com que isca vais pescar",
"Carrega na isca que vais usar. O número é quantas tens registadas.\n\nMinhoca dá trutas. Truta dá robalos, garoupas, atuns (e às vezes colchões, motores e satélites). Caranguejo dá raias, polvos, tubarões e os outros itens.\n\nPor baixo aparece quanto tempo dá o que levas e quanto costumas apanhar por hora com essa isca."),

	new Parte("preparar.canas", "Preparar", "As tuas canas",
"Cada cana dá um certo número de lances (no servidor, 200). A app desconta um por cada isca lançada.\n\n«Levo comigo»: quantas canas tens no inventário do jogo. As que já estão a meio vão primeiro.\n\n«Ver e corrigir as canas» mostra-as todas: quanto tem cada uma (%), se a levas e quanto te custou. Se não bater certo com o jogo, corrige lá. Com 0% a cana sai da lista.\n\nAs canas que compras ou fazes registam-se na Oficina e entram aqui sozinhas."),

	new Parte("preparar.iscas", "Preparar", "Quantas iscas levas",
"Logo a seguir a escolheres a isca: escreve quantas dessa isca tens agora no inventário do jogo. Se forem mais do que a app tem registadas, ela pergunta de onde vieram: «Comprei-as» (e o preço de cada) ou «Já as tinha».\n\n«Parar sozinho quando acabar o que levo»: a app pára quando acabarem as iscas ou os lances das canas que levas, o que vier primeiro. Por baixo diz qual é o limite."),

	new Parte("preparar.comer", "Preparar", "Comer e beber",
"Liga «Comer e beber sozinho» e a app come e bebe quando a fome ou a sede baixarem.\n\nFome e sede agora: olha para o jogo e escreve os dois números. Quando paras, a app guarda com quanto ficaste; se passou tempo, confirma no jogo.\n\nTecla no jogo: a tecla da comida e a da bebida no teu inventário.\nQuantas tens contigo: a app desconta uma de cada vez que come ou bebe. Com 0 a app avisa que não vai conseguir.\nCada uma repõe (%): quanto sobe a barra quando comes (ou bebes) uma. Olha no jogo; no servidor são 60.\n\nQuando come e quanto desce a fome mudam-se na Ajuda, em «Ajustes»."),

	new Parte("preparar.fim", "Preparar", "Quando acabar",
"«Sair do jogo sozinho no fim»: quando a sessão acabar, a app abre a consola do jogo e escreve o comando para sair (a tecla e o comando mudam-se na Ajuda, em «Ajustes»).\n\n«Pausar se o peixe deixar de aparecer»: se o minijogo não aparecer durante algum tempo (morreste, foste puxado, o jogo fechou), a app pausa em vez de continuar a carregar em teclas."),

	new Parte("peixe.guardado", "O meu peixe", "O que tenho guardado",
"O peixe e os outros itens que tens, com quanto valem.\n\nVendeste no jogo? Carrega em «Vendi» e escreve quantos e a quanto cada. Perdeste? «Perdi».\nO número não bate certo com o jogo? Clica nele e escreve o certo (não mexe no dinheiro).\n\n«Levei à reciclagem»: um colchão dá 5 molas, um motor 5 tubos, um satélite 5 parafusos. As peças vão para a Oficina.\n\n«Vendi todo o peixe»: todo o peixe ao preço do quadro. «A polícia levou-me coisas»: escolhes o que te levaram."),

	new Parte("peixe.amao", "O meu peixe", "Esqueceste-te de alguma coisa?",
"«Registar uma pesca à mão»: pescaste sem a app? Regista aqui o que apanhaste, com que isca e quantas gastaste. Assim as contas e as percentagens do que sai continuam certas.\n\n«Foi noutro dia...»: esqueceste-te de registar uma venda, uma compra, uma pesca ou algo da Oficina? Escolhe o dia e a hora em que foi. A partir daí, tudo o que registares (aqui e na Oficina) fica nesse dia e conta nos Resultados desse dia. O título da janela diz em que dia estás a registar. Quando acabares, carrega em «Voltar a hoje» (volta sozinho quando começas a pescar ou fechas a app)."),

	new Parte("peixe.contas", "O meu peixe", "As minhas contas",
"O que tenho guardado vale: tudo o que tens, ao preço de hoje.\nJá gastei: tudo o que pagaste (iscas, canas, materiais, licenças, taxas).\nJá recebi: tudo o que vendeste.\n\nAo todo = o que recebeste - o que gastaste + o que ainda tens. É quanto estás a ganhar desde que usas a app."),

	new Parte("peixe.tudo", "O meu peixe", "Tudo o que tenho",
"O «O que tenho guardado vale» às fatias: peixe, itens, iscas, materiais da Oficina, canas e armadilhas. Passa o rato por cima de cada linha para ver como é contada."),

	new Parte("peixe.iscas", "O meu peixe", "As minhas iscas",
"Quantas tens de cada isca e quanto te custou cada uma. As trutas e os caranguejos que apanhas entram aqui sozinhos, com o custo da pesca que os deu.\n\n«Comprei» e «Vendi» registam compras e vendas (o preço é de UMA). Clica no número para corrigir.\n«Paguei a licença»: a licença de pesca ou a segunda via, para entrar nas contas."),

	new Parte("peixe.registos", "O meu peixe", "Últimos registos",
"Tudo o que registaste, o mais recente primeiro.\n\nEnganaste-te? «Anular o último» desfaz o último registo como se nunca tivesse acontecido. Podes anular vários, um de cada vez.\n\n«Ver e corrigir todos» (ou duplo clique num registo): a lista completa. Escolhe um e:\n- «Mudar o dia»: aconteceu noutro dia? Passa a contar nos Resultados desse dia. Numa pesca, muda a sessão inteira.\n- «Apagar este registo»: sai dos Resultados e o que ele mexeu volta atrás (o peixe vendido volta, o dinheiro sai, as iscas compradas saem...). Antes de apagar a app diz-te exatamente o que vai acontecer.\nCada correção também se desfaz com «Anular o último»."),

	new Parte("oficina.tenho", "Oficina", "O que tenho (Oficina)",
"As tuas canas, armadilhas e materiais.\n\n«Preço hoje»: quanto custa cada material agora no jogo. Muda-o quando o preço mudar: é com ele que a calculadora e os valores se fazem. O «Tenho» não bate certo? Clica no número.\n\nOs botões de baixo registam o que fazes no jogo: comprei materiais, comprei na loja, fiz canas ou armadilhas, levei à reciclagem, vendi materiais.\n\n«Fiz canas ou armadilhas»: na oficina do jogo cobram o preço da loja e devolvem uma parte. Escreve os dois totais: a diferença é a taxa de fabrico.\n\nO que é das armadilhas está no cartão «Armadilhas», ao lado."),

	new Parte("oficina.calc", "Oficina", "Calculadora",
"Diz quantas canas e armadilhas queres fazer: vês o que te falta comprar e quanto custa.\n\nEm baixo compara fazer (os materiais ao preço de hoje + a taxa da oficina) com comprar feita na loja. O mais barato fica a verde. Clica no preço da loja para o mudar."),

	new Parte("oficina.render", "Oficina", "Armadilhas",
"Tudo o que é das armadilhas, por ordem:\n1. «Pus as armadilhas na água»: a app conta o tempo até estarem prontas e avisa com um som.\n2. «Fui às armadilhas»: diz quantas recolheste (e se te roubaram alguma). Os caranguejos entram nas iscas.\n3. «Um caranguejo vale hoje»: o preço de hoje. Com ele a app diz quanto as armadilhas renderam, menos o que custaram (e as roubadas)."),

	new Parte("res.quando", "Resultados", "Quando",
"Escolhe o período: hoje, esta semana, este mês ou sempre. As setas andam para trás e para a frente."),

	new Parte("res.numeros", "Resultados", "Os números",
"Quanto tempo pescaste, quantos peixes, quanto vale o que apanhaste e o lucro (o que apanhaste menos o que gastaste em iscas e canas, menos as perdas).\n\nUma sessão só conta no lucro depois de dizeres o que apanhaste («O que apanhaste?» no fim de cada sessão)."),

	new Parte("res.lucro", "Resultados", "Lucro por dia",
"Uma barra por dia (ou por sessão, em «Hoje»). Para cima ganhaste, para baixo perdeste. Passa o rato por cima de uma barra para ver o valor."),

	new Parte("res.dias", "Resultados", "Dia a dia",
"As sessões de cada dia. «Copiar resumo para o Discord» copia um resumo curto para colares no Discord."),

	new Parte("res.drop", "Resultados", "O que sai com cada isca",
"De tudo o que apanhaste com cada isca, que percentagem foi de cada peixe ou item. Com poucas pescas as percentagens ainda mudam muito."),

	new Parte("res.comprar", "Resultados", "Apanhar ou comprar",
"Quanto te custa uma truta ou um caranguejo que apanhas tu, comparado com comprar."),

	new Parte("ajuda.ecra", "Ajuda", "O teu ecrã (calibrar)",
"A app tem de saber onde fica a barra do minijogo no teu ecrã. Faz-se uma vez por ecrã (e outra vez se mudares a resolução ou o modo de janela do jogo).\n\nCarrega em «Calibrar a barra do minijogo». Vai ao jogo e, com um peixe na linha (a barra à vista), carrega na tecla da fotografia. Depois, na fotografia:\n1. Desenha um retângulo à volta da barra.\n2. Clica no cursor azul.\n3. Clica na zona cinzenta.\nUsa a roda do rato para aproximar. No fim confirma.\n\nO jogo tem de estar no ecrã principal do Windows."),

	new Parte("ajuda.ritmo", "Ajuda", "Se não pescar bem",
"Se o peixe foge muitas vezes, o teu jogo pode estar com poucos FPS: a barra anda aos saltos. Escolhe «Um pouco lento» ou «Muito lento» e a app carrega um pouco mais cedo.\n\n«Só pescar com o jogo à frente»: a app só carrega em teclas quando o jogo é a janela ativa. Deixa ligado."),

	new Parte("ajuda.teclas", "Ajuda", "Teclas",
"Começar e pausar (F9) e Parar (F10) funcionam mesmo com o jogo à frente.\n\nLançar a isca e Puxar o peixe têm de ser as mesmas teclas que usas no jogo.\n\nO F9 não responde com o jogo à frente? O jogo pode estar aberto como administrador: o Windows não deixa uma app normal carregar em teclas nele. Fecha a Pesca Auto e abre-a com o botão direito > Executar como administrador."),

	new Parte("ajuda.suporte", "Ajuda", "Precisas de ajuda?",
"«Copiar informação para o suporte» copia o que é preciso para te ajudarem: cola na mensagem com Ctrl+V.\n\n«Repor tudo» volta às definições de origem (a calibração, as canas, o peixe e os preços ficam).\n\n«Pôr uma chave nova»: recebeste uma chave nova (renovação)? Cola-a aqui."),

	new Parte("ajuda.durante", "Ajuda", "Durante a pesca",
"Avisos: quando alguma coisa não corre bem (a sessão acabou, o minijogo não aparece, o ecrã mudou...), aparece um cartão no canto de baixo da janela a dizer o que aconteceu e o que fazer. Clica nele para o fechar.\n\nSons: um som diferente para o último peixe, o fim da sessão, a comida e as iscas a acabar.\n\nPainel pequeno: um quadrado por cima do jogo com o estado, os peixes e os lances que faltam. Escolhes o que mais mostra: quando acaba (e o que acaba primeiro), quando a app vai comer e beber (e quantas levas), os peixes por hora e o valor do que já apanhaste, e as armadilhas. Ao marcar, aparece um exemplo durante 5 segundos. «Mudar sítio e tamanho»: arrasta-o e puxa o canto de baixo; duplo clique para acabar. Só aparece com o jogo em janela sem bordas."),

	new Parte("ajuda.dados", "Ajuda", "Os teus dados",
"Todos os dias a app guarda uma cópia dos teus dados na pasta «copias».\n\nMudar de PC: «Exportar os meus dados» cria um ficheiro; no outro PC, «Importar». A chave pede-se de novo (está presa a cada PC).\n\nMudar de versão: abre sempre a app a partir da mesma pasta, ou copia para a pasta nova os ficheiros que começam por «pesca_» e o «pesca.ini».\n\n«Voltar aos preços do quadro»: os preços que mudaste voltam aos do servidor."),

	new Parte("ajuda.ajustes", "Ajuda", "Ajustes",
"Os números que a app usa para fazer as contas. Os de origem são os do servidor; se o servidor mudar alguma coisa, ou se no teu caso for diferente, corrige aqui.\n\nExemplo: se uma sandes te repõe 40% e não 60%, escreve 40 em «Cada comida repõe». Se a fome desce 5 e 5 em vez de 6 e 7, escreve 5 e 5.\n\nEnganaste-te? «Valores de origem» põe tudo como estava.")
	};

	/// <summary>
	/// Looks through the list from the start and returns the first section whose Id matches. It
	/// returns null when nothing matches, and Mostrar treats null as "show nothing".
	/// </summary>
	public static Parte Achar(string id)
	{
		// The == test on strings compares them exactly and is case-sensitive, so "Pescar.controlo"
		// would not find "pescar.controlo".
		foreach (Parte p in Partes) if (p.Id == id) return p;
		return null;
	}

	/// <summary>
	/// Builds the whole guide as plain text. Each group gets a banner, each title is in capitals
	/// with two spaces of indent, and each body is wrapped to 64 characters with four spaces of
	/// indent.
	/// </summary>
	public static string Texto()
	{
		System.Text.StringBuilder sb = new System.Text.StringBuilder();
		// ultimo starts as null, so the first section always counts as a change. With "inicio",
		// whose Separador is "", ultimo becomes "" and no banner is written. The next section's
		// "Pescar" then differs and gets the first banner.
		string ultimo = null;
		foreach (Parte p in Partes)
		{
			if (p.Separador != ultimo)
			{
				ultimo = p.Separador;
				// An empty separator still updates ultimo, but it writes no banner, so the opening
				// section sits above every group.
				if (ultimo.Length > 0)
				{
					sb.AppendLine(); sb.AppendLine("================================================================");
					sb.AppendLine("  " + ultimo.ToUpper());
					sb.AppendLine("================================================================");
				}
			}
			sb.AppendLine();
			sb.AppendLine("  " + p.Titulo.ToUpper());
			// Every line that Quebrar returns gets the same four-space indent, including the empty
			// lines it keeps for blank paragraphs.
			foreach (string l in Quebrar(p.Texto, 64)) sb.AppendLine("    " + l);
		}
		return sb.ToString();
	}

	/// <summary>
	/// Greedy word wrap: splits on "\n" into paragraphs, then fills each line with whole words
	/// until the next word would go past w. Example with w = 10 and "abc defg hij": "abc" plus
	/// "defg" gives 3+1+4 = 8, which fits. Adding "hij" would give 8+1+3 = 12, so "abc defg" is
	/// written out and "hij" starts the next line.
	/// </summary>
	static List<string> Quebrar(string t, int w)
	{
		List<string> r = new List<string>();
		foreach (string par in t.Split('\n'))
		{
			// An empty paragraph comes from the second "\n" of a "\n\n". It becomes an empty line,
			// which keeps the paragraph gaps in the output.
			if (par.Length == 0) { r.Add(string.Empty); continue; }
			string lin = string.Empty;
			foreach (string p in par.Split(' '))
			{
				// The lin.Length > 0 test stops an empty line being written before a word longer
				// than w. Such a word goes on its own line without being broken, so a line can be
				// longer than w.
				if (lin.Length > 0 && lin.Length + 1 + p.Length > w) { r.Add(lin); lin = string.Empty; }
				lin = lin.Length == 0 ? p : lin + " " + p;
			}
			// The last, partly filled line of each paragraph is added here, because the loop only
			// writes a line out when a word overflows it.
			r.Add(lin);
		}
		return r;
	}

	/* Uma parte do guia numa janela: o "?" de cada cartão. */
	public static void Mostrar(IWin32Window dono, string id)
	{
		// An unknown id makes the method return without doing anything, so a "?" whose id has no
		// section simply does nothing.
		Parte p = Achar(id);
		if (p == null) return;
		// A list with just this section makes JanelaGuia lay out the single-section form, with the
		// section's title as the window caption. The using block disposes the window once the
		// modal ShowDialog returns.
		using (JanelaGuia j = new JanelaGuia(new List<Parte> { p }, p.Titulo)) j.ShowDialog(dono);
	}

	/* O guia inteiro. */
	public static void MostrarTudo(IWin32Window dono)
	{
		// Passing the whole list, which has more than one section, is what switches JanelaGuia
		// into full-guide layout with group and section headings.
		using (JanelaGuia j = new JanelaGuia(Partes, "Guia passo a passo")) j.ShowDialog(dono);
	}
}

/* Janela com o texto do guia. Às vezes uma só parte, às vezes o guia inteiro. */
public class JanelaGuia : Form
{
	public JanelaGuia(List<Guia.Parte> partes, string titulo)
	{
		// Whether this is the full guide depends only on how many sections are passed, so a list
		// with one section always gets the compact layout without headings.
		bool inteiro = partes.Count > 1;
		int w = 520;
		int h = inteiro ? 640 : 0; /* se for uma só parte, a altura calcula-se a seguir */
		// 200 is only a placeholder height for Preparar; ClientSize is set again below, once the
		// content height is known.
		Janela.Preparar(this, titulo, w, 200);

		// The panel scrolls, so the labels can be placed at any y even when the content is taller
		// than the panel.
		Panel lista = new Panel(); lista.AutoScroll = true; lista.BackColor = Tema.Painel;
		Controls.Add(lista);

		// y is where the next label goes in the panel. It grows by each label's height plus a gap,
		// and the single-section window's height is later taken from it.
		int y = Uf.E(14);
		int tw = Uf.E(w - 40);
		string sep = null;
		foreach (Guia.Parte p in partes)
		{
			// Group headings appear only in the full guide, and never for an empty separator, so
			// the opening section has none. sep changes only when a heading is written.
			if (inteiro && p.Separador != sep && p.Separador.Length > 0)
			{
				sep = p.Separador;
				Label s = Uf.Rot(sep.ToUpper(), Uf.E(16), y + Uf.E(6), tw, Tema.Azul, 9f, FontStyle.Bold);
				lista.Controls.Add(s); y += Uf.E(32);
			}
			// In the single-section form the title is already the window caption, so no title
			// label is added there.
			if (inteiro)
			{
				Label t = Uf.Rot(p.Titulo, Uf.E(16), y, tw, Tema.Texto, 10.5f, FontStyle.Bold);
				lista.Controls.Add(t); y += Uf.E(28);
			}
			Label l = Uf.Rot(p.Texto, Uf.E(16), y, tw, Tema.Fraco, 9.5f, FontStyle.Regular);
			l.TextAlign = System.Drawing.ContentAlignment.TopLeft;
			// The text is measured with word breaking at width tw, and 10000 allows any height.
			// The label's height then fits the whole wrapped text, so no lines are cut off.
			Size sz = TextRenderer.MeasureText(p.Texto, l.Font, new Size(tw, 10000), TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak);
			l.Height = sz.Height + Uf.E(8);
			lista.Controls.Add(l); y += l.Height + Uf.E(14);
		}

		// For a single section the height is y divided by Tema.Esc plus 70, capped at 600. For
		// example, y/Tema.Esc = 300 gives h = 370. A long section that works out to 700 is capped
		// at 600, and the panel scrolls.
		if (!inteiro) h = Math.Min(600, (int)(y / Tema.Esc) + 70);
		ClientSize = new Size(Uf.E(w), Uf.E(h));
		// The panel stops 56 units above the bottom, which leaves a strip for the button placed at
		// h - 48.
		lista.Bounds = new Rectangle(0, 0, Uf.E(w), Uf.E(h - 56));

		// The button's right edge is 16 units from the window's right edge (w - 136 + 120 = w -
		// 16), and it sits in the strip below the panel.
		BotaoEscuro ok = Uf.Bot("Percebi", Uf.E(w - 136), Uf.E(h - 48), Uf.E(120), Uf.E(34), Tema.Verde);
		ok.Cheio = true;
		ok.Click += delegate { Close(); };
		Controls.Add(ok);
		// The same button is both the accept and cancel button, so Enter and Esc both close the
		// window.
		AcceptButton = ok; CancelButton = ok;
	}
}
}
