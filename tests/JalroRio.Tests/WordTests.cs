using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using SkiaSharp;
using UglyToad.PdfPig;
using A = DocumentFormat.OpenXml.Drawing;
using Wp = DocumentFormat.OpenXml.Drawing.Wordprocessing;

namespace JalroRio.Tests;

/// <summary>word-pdf e pdf-word pelo GerenciadorTarefas.</summary>
public sealed class WordTests
{
    private readonly Bancada _b = new();

    /// <summary>Título num estilo baseado noutro (negrito, 20 pt), 60 parágrafos (mais de uma página), quebra de página,
    /// partes que cortam palavras e pontuação, quebra de linha, caixa de texto, tabela, sumário (w:sdt), uma figura PNG e um desenho sem imagem.</summary>
    private static string Docx()
    {
        var caminho = Path.Combine(Apoio.Temp(), "relatorio.docx");
        using var d = WordprocessingDocument.Create(caminho, WordprocessingDocumentType.Document);
        var principal = d.AddMainDocumentPart();
        principal.AddNewPart<StyleDefinitionsPart>().Styles = new Styles(
            new Style(new StyleRunProperties(new Bold(), new FontSize { Val = "40" })) { StyleId = "Titulo", Type = StyleValues.Paragraph },
            new Style(new BasedOn { Val = "Titulo" }) { StyleId = "Titulo1", Type = StyleValues.Paragraph });
        var png = principal.AddImagePart(ImagePartType.Png);
        png.FeedData(new MemoryStream(Apoio.Imagem(100, 100, SKEncodedImageFormat.Png)));
        // Uma caixa de texto como o Word a grava: no mc:Choice e, de novo, no mc:Fallback.
        const string caixa = "<w:pict><v:rect><v:textbox><w:txbxContent><w:p><w:r><w:t xml:space=\"preserve\"> Caixa</w:t></w:r></w:p></w:txbxContent></v:textbox></v:rect></w:pict>";
        Paragraph P(string t, RunProperties? rp = null) => new(new Run(rp ?? new RunProperties(), new Text(t)));
        var corpo = new Body(new Paragraph(new ParagraphProperties(new ParagraphStyleId { Val = "Titulo1" }), new Run(new Text("Relatorio Anual"))));
        for (int i = 1; i <= 60; i++) corpo.Append(P($"Paragrafo{i} com algumas palavras para ocupar a linha inteira do texto."));
        corpo.Append(new Paragraph(new Run(new Break { Type = BreakValues.Page })), P("Depois da quebra", new RunProperties(new RunFonts { Ascii = "Fonte Inexistente" })));
        corpo.Append(new Paragraph(new Run(new Text("Um ") { Space = SpaceProcessingModeValues.Preserve }), new Run(new RunProperties(new Bold()), new Text("negrito")),
            new Run(new Text(", e")), new Run(new Break(), new Text("Hel")), new Run(new Text("lo")), new Run(new AlternateContent(
                $"<mc:AlternateContent xmlns:mc=\"http://schemas.openxmlformats.org/markup-compatibility/2006\" xmlns:v=\"urn:schemas-microsoft-com:vml\" xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><mc:Choice Requires=\"v\">{caixa}</mc:Choice><mc:Fallback>{caixa}</mc:Fallback></mc:AlternateContent>"))));
        corpo.Append(new Table(new TableRow(new TableCell(P("CelulaA")), new TableCell(P("CelulaB")))), new SdtBlock(new SdtContentBlock(P("Sumario"))));
        corpo.Append(new Paragraph(new Run(new Drawing(new Wp.Inline(new Wp.Extent { Cx = 914400, Cy = 914400 },
            new A.Graphic(new A.GraphicData(new A.Blip { Embed = principal.GetIdOfPart(png) })))))));
        corpo.Append(new Paragraph(new Run(new Drawing())));
        principal.Document = new Document(corpo);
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
        var letras = pdf.GetPage(1).Letters;
        Assert.True(letras[0].PointSize > letras.First(l => l.Value == "P").PointSize);   // o título, pelo estilo, é maior
        var posicoes = Enumerable.Range(1, 60).Select(i => tudo.IndexOf($"Paragrafo{i} ")).ToList();
        Assert.True(posicoes.All(p => p >= 0) && posicoes.SequenceEqual(posicoes.Order()));
        Assert.Equal("Depois da quebraUm negrito, eHello CaixaCelulaA | CelulaBSumario", string.Concat(pdf.GetPage(3).Letters.Select(l => l.Value)));   // os espaços desenhados
        var palavras = pdf.GetPage(3).GetWords().ToList();
        Assert.True(palavras.Single(w => w.Text == "Hello").BoundingBox.Left < palavras.Single(w => w.Text.StartsWith("negrito")).BoundingBox.Left);   // linha nova
        Assert.Single(pdf.GetPage(3).GetImages());
        Assert.Contains(t.Avisos, a => a.StartsWith("2 imagem(ns) ou desenho(s)"));
        Assert.Contains(t.Avisos, a => a.StartsWith("A fonte \"Fonte Inexistente\" não está instalada"));
    }

    [Fact]
    public async Task PdfParaWord_LinhasEmOrdemQuebraEPaginaSemTexto()
    {
        using var fonte = new SKFont(Forja.Core.Fontes.CatalogoFontes.Padrao.Buscar("DejaVu Sans", false, false, out _), 14);
        var pdf = Apoio.Pdf(3, senha: "s3nha", desenho: (c, n) =>
        {
            if (n == 3) { c.DrawRect(50, 50, 300, 300, new SKPaint { Color = SKColors.Green }); return; }
            using var foto = SKImage.FromEncodedData(Apoio.Imagem(200, 100, SKEncodedImageFormat.Jpeg));
            if (n == 2) c.DrawImage(foto, new SKRect(72, 300, 272, 400), new SKSamplingOptions());
            c.DrawText($"Segunda linha {n}", 72, 200, SKTextAlign.Left, fonte, new SKPaint());
            c.DrawText($"Primeira linha {n}", 72, 100, SKTextAlign.Left, fonte, new SKPaint());
        });
        var t = await _b.Rodar("pdf-word", await _b.Receber(pdf), senha: "s3nha");
        Assert.True(t.Estado == "concluida", Bancada.Json(t));
        Assert.Equal("doc.docx", t.Saidas[0].Nome);
        using var d = WordprocessingDocument.Open(t.Saidas[0].Caminho, false);
        var pars = d.MainDocumentPart!.Document!.Body!.Elements<Paragraph>()
            .Select(p => p.Descendants<Break>().Any() ? "<quebra>" : p.Descendants<Drawing>().Any() ? "<imagem>" : p.InnerText).ToList();
        Assert.Equal(["Primeira linha 1", "Segunda linha 1", "<quebra>", "Primeira linha 2", "Segunda linha 2", "<imagem>", "<quebra>"], pars);
        Assert.Single(d.MainDocumentPart.ImageParts);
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
