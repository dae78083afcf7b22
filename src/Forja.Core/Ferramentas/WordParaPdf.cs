using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Forja.Core.Fontes;
using SkiaSharp;
using A = DocumentFormat.OpenXml.Drawing;
using Wp = DocumentFormat.OpenXml.Drawing.Wordprocessing;

namespace Forja.Core.Ferramentas;

/// <summary>Documento do Word (.docx) para PDF: o texto dos parágrafos (negrito, itálico, tamanho e fonte do padrão do
/// documento, do estilo do parágrafo e das partes), quebras de linha e de página, as células de cada linha de tabela e
/// as figuras, distribuído no tamanho e nas margens da seção.</summary>
public static class WordParaPdf
{
    public static readonly HashSet<string> Extensoes = [".docx"];

    private sealed record Estilo(string? Familia, bool Negrito, bool Italico, float Tamanho);

    /// <summary>Um trecho de texto com o seu estilo. Espaco: vem depois de um espaço (só ali a linha pode quebrar);
    /// o texto "\n" é uma quebra de linha.</summary>
    private sealed record Peca(string Texto, Estilo Estilo, bool Espaco);

    /// <summary>Um parágrafo: os trechos, ou uma figura com a largura e a altura em pontos. Quebra = começa numa página nova.</summary>
    private sealed record Paragrafo(List<Peca> Pecas, bool Quebra, SKImage? Imagem = null, float Largura = 0, float Altura = 0);

    public static ResultadoOperacao Converter(string entrada, string saida, IProgress<(double Fracao, string Texto)>? prog, CancellationToken ct)
    {
        using var docx = WordprocessingDocument.Open(entrada, false);
        var corpo = docx.MainDocumentPart?.Document?.Body ?? throw new InvalidDataException("O documento não tem corpo de texto.");
        var secao = corpo.Elements<SectionProperties>().LastOrDefault();
        float Pt(uint? twips, float padrao) => twips is { } t ? t / 20f : padrao;
        float largura = Pt(secao?.GetFirstChild<PageSize>()?.Width?.Value, 595), altura = Pt(secao?.GetFirstChild<PageSize>()?.Height?.Value, 842);
        var m = secao?.GetFirstChild<PageMargin>();
        float esq = Pt(m?.Left?.Value, 72), dir = Pt(m?.Right?.Value, 72);
        float topo = m?.Top?.Value is { } t0 ? Math.Abs(t0) / 20f : 72, base_ = m?.Bottom?.Value is { } b0 ? Math.Abs(b0) / 20f : 72;

        var avisos = new List<string>();
        var imagens = new List<SKImage>();
        var fontes = new Dictionary<Estilo, SKFont>();
        try
        {
            int semFigura = 0;
            var estilos = docx.MainDocumentPart!.StyleDefinitionsPart?.Styles;
            var padrao = Aplicar(new Estilo(null, false, false, 11), estilos?.DocDefaults?.RunPropertiesDefault?.RunPropertiesBaseStyle);
            Style? Achar(string? id) => id is null ? null : estilos?.Elements<Style>().FirstOrDefault(s => s.StyleId?.Value == id);
            var estiloPadrao = estilos?.Elements<Style>().FirstOrDefault(s => s.Type?.Value == StyleValues.Paragraph && s.Default?.Value == true)?.StyleId?.Value;

            // O estilo do parágrafo (w:pStyle, ou o padrão), seguindo w:basedOn, sobre o padrão do documento.
            Estilo DoParagrafo(Paragraph p)
            {
                var cadeia = new List<Style>();
                for (var s = Achar(p.ParagraphProperties?.ParagraphStyleId?.Val?.Value ?? estiloPadrao); s is not null && !cadeia.Contains(s); s = Achar(s.BasedOn?.Val?.Value))
                    cadeia.Insert(0, s);
                return cadeia.Aggregate(padrao, (e, s) => Aplicar(e, s.StyleRunProperties));
            }

            // Figura: a imagem do a:blip que o SkiaSharp decodifica, no tamanho do wp:extent (EMU para pontos).
            Paragrafo? Figura(OpenXmlElement el)
            {
                var id = el.Descendants<A.Blip>().FirstOrDefault()?.Embed?.Value;
                var extensao = el.Descendants<Wp.Extent>().FirstOrDefault();
                SKImage? img = null;
                if (id is not null && extensao is not null && docx.MainDocumentPart.TryGetPartById(id, out var parte))
                    using (var s = parte.GetStream()) img = SKImage.FromEncodedData(s);
                if (img is null) { semFigura++; return null; }
                imagens.Add(img);
                return new Paragrafo([], false, img, (extensao!.Cx?.Value ?? 0) / 12700f, (extensao.Cy?.Value ?? 0) / 12700f);
            }

            // Os trechos das partes (runs); uma quebra de página ou uma figura parte o parágrafo.
            void Ler(Paragraph p, List<Paragrafo> saida)
            {
                var atual = new List<Peca>();
                int inicio = saida.Count;
                bool quebra = p.ParagraphProperties?.PageBreakBefore is { } pb && (pb.Val?.Value ?? true), espaco = false;
                var doParagrafo = DoParagrafo(p);
                // O texto de uma caixa de texto vem uma vez: a cópia do mc:Fallback fica de fora.
                foreach (var run in p.Descendants<Run>().Where(r => !r.Ancestors<AlternateContentFallback>().Any()))
                {
                    var estilo = Aplicar(doParagrafo, run.RunProperties);
                    foreach (var el in run.ChildElements)
                    {
                        if (el is Break { Type.Value: var tipo } && tipo == BreakValues.Page)
                        {
                            saida.Add(new Paragrafo(atual, quebra));
                            atual = new(); quebra = true; espaco = false;
                        }
                        else if (el is Break or CarriageReturn) { atual.Add(new Peca("\n", estilo, false)); espaco = false; }
                        else if (el is Drawing or Picture or AlternateContent && Figura(el) is { } figura)
                        {
                            if (atual.Count > 0) saida.Add(new Paragrafo(atual, quebra));
                            saida.Add(figura with { Quebra = quebra && atual.Count == 0 });
                            atual = new(); quebra = false; espaco = false;
                        }
                        else if (el is Text or TabChar)
                            foreach (var ch in el is Text tx ? tx.Text : "\t")
                            {
                                if (char.IsWhiteSpace(ch)) { espaco = true; continue; }
                                // O texto sai como está escrito: um trecho novo só depois de um espaço ou com outro estilo.
                                if (!espaco && atual.Count > 0 && atual[^1] is { Texto: not "\n" } ultimo && ultimo.Estilo == estilo)
                                    atual[^1] = ultimo with { Texto = ultimo.Texto + ch };
                                else atual.Add(new Peca(ch.ToString(), estilo, espaco));
                                espaco = false;
                            }
                    }
                }
                if (atual.Count > 0 || quebra || saida.Count == inicio) saida.Add(new Paragrafo(atual, quebra));
            }

            // Os blocos, com os de dentro dos controles de conteúdo (w:sdt: o sumário, a folha de rosto).
            IEnumerable<OpenXmlElement> Blocos(OpenXmlElement pai) => pai.ChildElements.SelectMany(b => b is SdtBlock { SdtContentBlock: { } conteudo } ? Blocos(conteudo) : [b]);
            var paragrafos = new List<Paragrafo>();
            foreach (var bloco in Blocos(corpo))
            {
                if (bloco is Paragraph p) Ler(p, paragrafos);
                else if (bloco is Table tabela)
                    foreach (var linha in tabela.Elements<TableRow>())
                    {
                        // As células de uma linha da tabela ficam numa linha só; as figuras delas vêm depois.
                        var celulas = new List<Paragrafo>();
                        foreach (var celula in linha.Elements<TableCell>()) foreach (var cp in Blocos(celula).OfType<Paragraph>()) Ler(cp, celulas);
                        var juntas = new List<Peca>();
                        foreach (var c in celulas.Where(c => c.Pecas.Count > 0))
                        {
                            if (juntas.Count > 0) juntas.Add(new Peca("|", c.Pecas[0].Estilo, true));
                            juntas.AddRange(c.Pecas.Select((pc, i) => i == 0 ? pc with { Espaco = true } : pc));
                        }
                        paragrafos.Add(new Paragrafo(juntas, false));
                        paragrafos.AddRange(celulas.Where(c => c.Imagem is not null));
                    }
            }
            if (semFigura > 0) avisos.Add($"{semFigura} imagem(ns) ou desenho(s) do documento ficaram de fora do PDF.");

            var catalogo = CatalogoFontes.Padrao;
            var faltando = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            SKFont Fonte(Estilo e)
            {
                if (fontes.TryGetValue(e, out var f)) return f;
                var tf = catalogo.Buscar(e.Familia, e.Negrito, e.Italico, out var substituida) ?? throw new InvalidOperationException("Nenhuma fonte instalada neste computador.");
                if (substituida && e.Familia is { } nome && faltando.Add(nome)) avisos.Add($"A fonte \"{nome}\" não está instalada; foi usada \"{tf.FamilyName}\" no lugar.");
                return fontes[e] = new SKFont(tf, e.Tamanho);
            }

            int paginas = 0;
            using (var fs = File.Create(saida))
            using (var pdf = SKDocument.CreatePdf(fs))
            using (var tinta = new SKPaint { Color = SKColors.Black, IsAntialias = true })
            {
                SKCanvas? tela = null;
                float y = 0;
                void NovaPagina()
                {
                    if (tela is not null) pdf.EndPage();
                    tela = pdf.BeginPage(largura, altura);
                    paginas++;
                    y = topo;
                }
                NovaPagina();
                for (int i = 0; i < paragrafos.Count; i++)
                {
                    ct.ThrowIfCancellationRequested();
                    prog?.Report((i * 100.0 / paragrafos.Count, $"Parágrafo {i + 1} de {paragrafos.Count}"));
                    var par = paragrafos[i];
                    if (par.Quebra && y > topo) NovaPagina();
                    if (par.Imagem is { } img)
                    {
                        // Reduzida para caber na largura do texto e na página; numa página nova se não cabe abaixo.
                        var f = Math.Min(1, Math.Min((largura - esq - dir) / par.Largura, (altura - topo - base_) / par.Altura));
                        if (y + par.Altura * f > altura - base_ && y > topo) NovaPagina();
                        tela!.DrawImage(img, new SKRect(esq, y, esq + par.Largura * f, y + par.Altura * f), new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
                        y += par.Altura * f + 6;
                        continue;
                    }
                    if (par.Pecas.Count == 0) { y += 11 * 1.2f; continue; }
                    // Palavras: trechos seguidos sem espaço entre eles; a linha só quebra entre palavras ou num "\n".
                    var palavras = new List<List<Peca>>();
                    foreach (var pc in par.Pecas)
                        if (palavras.Count == 0 || pc.Espaco || pc.Texto == "\n" || palavras[^1][0].Texto == "\n") palavras.Add([pc]);
                        else palavras[^1].Add(pc);
                    float LarguraEspaco(List<Peca> palavra) => Fonte(palavra[0].Estilo).MeasureText(" ");
                    for (int ini = 0; ini < palavras.Count;)
                    {
                        // Quantas palavras cabem na linha.
                        int fim = ini;
                        float x = 0;
                        while (fim < palavras.Count && palavras[fim][0].Texto != "\n")
                        {
                            var w = palavras[fim].Sum(pc => Fonte(pc.Estilo).MeasureText(pc.Texto)) + (fim > ini ? LarguraEspaco(palavras[fim]) : 0);
                            if (fim > ini && x + w > largura - esq - dir) break;
                            x += w; fim++;
                        }
                        float alturaLinha = palavras.Skip(ini).Take(Math.Max(1, fim - ini)).SelectMany(p => p).Max(p => p.Estilo.Tamanho) * 1.25f;
                        if (y + alturaLinha > altura - base_ && y > topo) NovaPagina();
                        y += alturaLinha;
                        x = esq;
                        // Trechos seguidos do mesmo estilo saem num só texto, com os espaços entre as palavras.
                        var trechos = new List<(string Texto, Estilo Estilo)>();
                        for (int k = ini; k < fim; k++)
                            for (int j = 0; j < palavras[k].Count; j++)
                            {
                                var pc = palavras[k][j];
                                var texto = (k > ini && j == 0 ? " " : "") + pc.Texto;
                                if (trechos.Count > 0 && trechos[^1].Estilo == pc.Estilo) trechos[^1] = (trechos[^1].Texto + texto, pc.Estilo);
                                else trechos.Add((texto, pc.Estilo));
                            }
                        foreach (var (texto, estilo) in trechos)
                        {
                            var f = Fonte(estilo);
                            tela!.DrawText(texto, x, y, SKTextAlign.Left, f, tinta);
                            x += f.MeasureText(texto);
                        }
                        ini = fim < palavras.Count && palavras[fim][0].Texto == "\n" ? fim + 1 : fim;
                    }
                    y += 6;
                }
                pdf.EndPage();
                pdf.Close();
            }
            return new ResultadoOperacao { Caminho = saida, Paginas = paginas, Tamanho = new FileInfo(saida).Length, Avisos = avisos };
        }
        finally
        {
            foreach (var f in fontes.Values) f.Dispose();
            foreach (var img in imagens) img.Dispose();
        }
    }

    /// <summary>Aplica ao estilo as propriedades de letra dadas (w:rPr do padrão do documento, de um estilo ou da parte).</summary>
    private static Estilo Aplicar(Estilo e, OpenXmlElement? rp) => rp is null ? e : new Estilo(
        rp.GetFirstChild<RunFonts>()?.Ascii?.Value ?? e.Familia,
        rp.GetFirstChild<Bold>() is { } b ? b.Val?.Value ?? true : e.Negrito,
        rp.GetFirstChild<Italic>() is { } i ? i.Val?.Value ?? true : e.Italico,
        float.TryParse(rp.GetFirstChild<FontSize>()?.Val?.Value, out var meios) ? meios / 2 : e.Tamanho);
}
