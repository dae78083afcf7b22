using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Forja.Core.Fontes;
using SkiaSharp;

namespace Forja.Core.Ferramentas;

/// <summary>Documento do Word (.docx) para PDF: o texto dos parágrafos (negrito, itálico, tamanho e fonte das partes),
/// quebras de página e as células de cada linha de tabela, distribuído no tamanho e nas margens da seção.</summary>
public static class WordParaPdf
{
    public static readonly HashSet<string> Extensoes = [".docx"];

    private sealed record Estilo(string? Familia, bool Negrito, bool Italico, float Tamanho);

    /// <summary>Um parágrafo: palavras com o estilo de cada uma; Quebra = começa numa página nova.</summary>
    private sealed record Paragrafo(List<(string Palavra, Estilo Estilo)> Palavras, bool Quebra);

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
        int figuras = corpo.Descendants<Drawing>().Count() + corpo.Descendants<Picture>().Count();
        if (figuras > 0) avisos.Add($"{figuras} imagem(ns) ou desenho(s) do documento ficaram de fora do PDF.");

        var paragrafos = new List<Paragrafo>();
        foreach (var bloco in corpo.ChildElements)
        {
            if (bloco is Paragraph p) Ler(p, paragrafos);
            else if (bloco is Table tabela)
                foreach (var linha in tabela.Elements<TableRow>())
                {
                    // As células de uma linha da tabela ficam numa linha só.
                    var celulas = new List<Paragrafo>();
                    foreach (var celula in linha.Elements<TableCell>()) foreach (var cp in celula.Elements<Paragraph>()) Ler(cp, celulas);
                    var juntas = new List<(string, Estilo)>();
                    foreach (var c in celulas.Where(c => c.Palavras.Count > 0))
                    {
                        if (juntas.Count > 0) juntas.Add(("|", c.Palavras[0].Estilo));
                        juntas.AddRange(c.Palavras);
                    }
                    paragrafos.Add(new Paragrafo(juntas, false));
                }
        }

        var catalogo = CatalogoFontes.Padrao;
        var faltando = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var fontes = new Dictionary<Estilo, SKFont>();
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
                var palavras = par.Palavras;
                if (palavras.Count == 0) { y += 11 * 1.2f; continue; }
                for (int ini = 0; ini < palavras.Count;)
                {
                    // Quantas palavras cabem na linha.
                    int fim = ini;
                    float x = 0;
                    while (fim < palavras.Count)
                    {
                        var f = Fonte(palavras[fim].Estilo);
                        var w = f.MeasureText(palavras[fim].Palavra) + (fim > ini ? f.MeasureText(" ") : 0);
                        if (fim > ini && x + w > largura - esq - dir) break;
                        x += w; fim++;
                    }
                    float alturaLinha = palavras.Skip(ini).Take(fim - ini).Max(p => p.Estilo.Tamanho) * 1.25f;
                    if (y + alturaLinha > altura - base_ && y > topo) NovaPagina();
                    y += alturaLinha;
                    x = esq;
                    // Palavras seguidas do mesmo estilo saem num só trecho (com os espaços).
                    for (int k = ini; k < fim;)
                    {
                        var estilo = palavras[k].Estilo;
                        int j = k;
                        while (j < fim && palavras[j].Estilo == estilo) j++;
                        var trecho = string.Join(" ", palavras.Skip(k).Take(j - k).Select(p => p.Palavra)) + (j < fim ? " " : "");
                        var f = Fonte(estilo);
                        tela!.DrawText(trecho, x, y, SKTextAlign.Left, f, tinta);
                        x += f.MeasureText(trecho);
                        k = j;
                    }
                    ini = fim;
                }
                y += 6;
            }
            pdf.EndPage();
            pdf.Close();
        }
        foreach (var f in fontes.Values) f.Dispose();
        return new ResultadoOperacao { Caminho = saida, Paginas = paginas, Tamanho = new FileInfo(saida).Length, Avisos = avisos };
    }

    /// <summary>Lê as partes (runs) do parágrafo; uma quebra de página parte o parágrafo.</summary>
    private static void Ler(Paragraph p, List<Paragrafo> saida)
    {
        var atual = new List<(string, Estilo)>();
        bool quebra = p.ParagraphProperties?.PageBreakBefore is { } pb && (pb.Val?.Value ?? true);
        foreach (var run in p.Descendants<Run>())
        {
            var rp = run.RunProperties;
            var estilo = new Estilo(rp?.RunFonts?.Ascii?.Value, rp?.Bold is { } b && (b.Val?.Value ?? true), rp?.Italic is { } it && (it.Val?.Value ?? true),
                float.TryParse(rp?.FontSize?.Val?.Value, out var meios) ? meios / 2 : 11);
            foreach (var el in run.ChildElements)
            {
                if (el is Break { Type.Value: var tipo } && tipo == BreakValues.Page)
                {
                    saida.Add(new Paragrafo(atual, quebra));
                    atual = new(); quebra = true;
                }
                else if (el is Text or TabChar)
                    atual.AddRange((el is Text tx ? tx.Text : " ").Split(' ', '\t').Where(w => w.Length > 0).Select(w => (w, estilo)));
            }
        }
        saida.Add(new Paragrafo(atual, quebra));
    }
}
