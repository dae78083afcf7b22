using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using SkiaSharp;
using UglyToad.PdfPig;

namespace JalroRio.Tests;

/// <summary>word-pdf e pdf-word pelo GerenciadorTarefas.</summary>
public sealed class WordTests
{
    private readonly Bancada _b = new();

    /// <summary>Título em negrito de 20 pt, 60 parágrafos (mais de uma página), quebra de página, tabela e figura.</summary>
    private static string Docx()
    {
        var caminho = Path.Combine(Apoio.Temp(), "relatorio.docx");
        using var d = WordprocessingDocument.Create(caminho, WordprocessingDocumentType.Document);
        Paragraph P(string t, RunProperties? rp = null) => new(new Run(rp ?? new RunProperties(), new Text(t)));
        var corpo = new Body(P("Relatorio Anual", new RunProperties(new Bold(), new FontSize { Val = "40" })));
        for (int i = 1; i <= 60; i++) corpo.Append(P($"Paragrafo{i} com algumas palavras para ocupar a linha inteira do texto."));
        corpo.Append(new Paragraph(new Run(new Break { Type = BreakValues.Page })), P("Depois da quebra", new RunProperties(new RunFonts { Ascii = "Fonte Inexistente" })));
        corpo.Append(new Table(new TableRow(new TableCell(P("CelulaA")), new TableCell(P("CelulaB")))));
        corpo.Append(new Paragraph(new Run(new Drawing())));
        d.AddMainDocumentPart().Document = new Document(corpo);
        return caminho;
    }

    [Fact]
    public async Task WordParaPdf_TextoEmOrdemQuebraTabelaEAvisos()
    {
        var t = await _b.Rodar("word-pdf", await _b.Receber(Docx()));
        Assert.True(t.Estado == "concluida", Bancada.Json(t));
        Assert.Equal("relatorio.pdf", t.Saidas[0].Nome);
        using var pdf = PdfDocument.Open(t.Saidas[0].Caminho);
        Assert.Equal(3, pdf.NumberOfPages);
        var textos = pdf.GetPages().Select(p => string.Join(" ", p.GetWords().Select(w => w.Text))).ToList();
        var tudo = string.Join(" ", textos.Take(2));
        Assert.StartsWith("Relatorio Anual Paragrafo1 com", tudo);
        var posicoes = Enumerable.Range(1, 60).Select(i => tudo.IndexOf($"Paragrafo{i} ")).ToList();
        Assert.True(posicoes.All(p => p >= 0) && posicoes.SequenceEqual(posicoes.Order()));
        Assert.Equal("Depois da quebra CelulaA | CelulaB", textos[2]);
        Assert.Contains(t.Avisos, a => a.Contains("imagem(ns) ou desenho(s)"));
        Assert.Contains(t.Avisos, a => a.StartsWith("A fonte \"Fonte Inexistente\" não está instalada"));
    }

    [Fact]
    public async Task PdfParaWord_LinhasEmOrdemQuebraEPaginaSemTexto()
    {
        using var fonte = new SKFont(Forja.Core.Fontes.CatalogoFontes.Padrao.Buscar("DejaVu Sans", false, false, out _), 14);
        var pdf = Apoio.Pdf(3, senha: "s3nha", desenho: (c, n) =>
        {
            if (n == 3) { c.DrawRect(50, 50, 300, 300, new SKPaint { Color = SKColors.Green }); return; }
            c.DrawText($"Segunda linha {n}", 72, 200, SKTextAlign.Left, fonte, new SKPaint());
            c.DrawText($"Primeira linha {n}", 72, 100, SKTextAlign.Left, fonte, new SKPaint());
        });
        var t = await _b.Rodar("pdf-word", await _b.Receber(pdf), senha: "s3nha");
        Assert.True(t.Estado == "concluida", Bancada.Json(t));
        Assert.Equal("doc.docx", t.Saidas[0].Nome);
        using var d = WordprocessingDocument.Open(t.Saidas[0].Caminho, false);
        var pars = d.MainDocumentPart!.Document!.Body!.Elements<Paragraph>()
            .Select(p => p.Descendants<Break>().Any() ? "<quebra>" : p.InnerText).ToList();
        Assert.Equal(["Primeira linha 1", "Segunda linha 1", "<quebra>", "Primeira linha 2", "Segunda linha 2", "<quebra>"], pars);
        Assert.Equal("28", d.MainDocumentPart.Document.Body.Descendants<FontSize>().First().Val!.Value);
        Assert.Contains(t.Avisos, a => a.EndsWith(": 3."));
    }

    [Fact]
    public async Task Juntar_ComUmDocumentoEntreOsPdfs()
    {
        var t = await _b.Rodar("juntar", await _b.Receber(Apoio.Pdf(2), Docx()));
        Assert.True(t.Estado == "concluida", Bancada.Json(t));
        Assert.Equal(5, t.Saidas[0].Paginas);
    }
}
