using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Forja.Core.Pdf;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Exceptions;
using A = DocumentFormat.OpenXml.Drawing;
using Pic = DocumentFormat.OpenXml.Drawing.Pictures;
using Wp = DocumentFormat.OpenXml.Drawing.Wordprocessing;

namespace Forja.Core.Ferramentas;

/// <summary>PDF para documento do Word (.docx): as linhas de texto de cada página, em ordem de leitura, como
/// parágrafos com o tamanho das letras, as imagens entre elas pela posição, e uma quebra de página entre as páginas
/// (PdfPig + OpenXml).</summary>
public static class PdfParaWord
{
    /// <summary>Largura útil, em pontos, de uma página A4 com margens de 2,54 cm: o limite das figuras.</summary>
    private const double LarguraTexto = 451;

    public static ResultadoOperacao Converter(string entrada, string saida, ModoPdfParaWord modo, string? senha, IProgress<(double Fracao, string Texto)>? prog, CancellationToken ct)
    {
        UglyToad.PdfPig.PdfDocument pdf;
        try { pdf = UglyToad.PdfPig.PdfDocument.Open(entrada, new ParsingOptions { Password = senha ?? "" }); }
        catch (PdfDocumentEncryptedException ex) { throw new PdfPasswordException(ex); }
        var vazias = new List<int>();
        int figuras = 0, naoLidas = 0, total = pdf.NumberOfPages;
        using (pdf)
        using (var docx = WordprocessingDocument.Create(saida, WordprocessingDocumentType.Document))
        {
            var principal = docx.AddMainDocumentPart();
            var corpo = new Body();
            for (int n = 1; n <= total; n++)
            {
                ct.ThrowIfCancellationRequested();
                prog?.Report(((n - 1) * 100.0 / total, $"Página {n} de {total}"));
                if (n > 1) corpo.Append(new Paragraph(new Run(new Break { Type = BreakValues.Page })));
                var pagina = pdf.GetPage(n);
                var palavras = pagina.GetWords().Where(w => !string.IsNullOrWhiteSpace(w.Text)).ToList();
                // Linhas e imagens com o topo de cada uma, para irem de cima para baixo.
                var itens = new List<(double Topo, Paragraph Paragrafo)>();
                foreach (var img in pagina.GetImages())
                {
                    // JPEG (DCT) vai como está; as demais, em PNG.
                    bool jpeg = img.RawBytes is [0xFF, 0xD8, ..];
                    byte[]? dados = jpeg ? img.RawMemory.ToArray() : img.TryGetPng(out var png) ? png : null;
                    if (dados is null) { naoLidas++; continue; }
                    itens.Add((img.BoundingBox.Top, Figura(principal, dados, jpeg, img.BoundingBox.Width, img.BoundingBox.Height, ++figuras)));
                }
                // Linhas: palavras com a mesma linha de base, de cima para baixo e da esquerda para a direita.
                var linhas = new List<List<UglyToad.PdfPig.Content.Word>>();
                foreach (var w in palavras.OrderByDescending(w => w.BoundingBox.Bottom))
                {
                    var linha = linhas.LastOrDefault();
                    if (linha is not null && Math.Abs(linha[0].BoundingBox.Bottom - w.BoundingBox.Bottom) < linha[0].BoundingBox.Height * 0.5) linha.Add(w);
                    else linhas.Add([w]);
                }
                foreach (var linha in linhas)
                {
                    var tamanho = linha.SelectMany(w => w.Letters).Select(l => l.PointSize).Order().ElementAt(linha.Sum(w => w.Letters.Count) / 2);
                    var texto = string.Join(" ", linha.OrderBy(w => w.BoundingBox.Left).Select(w => w.Text));
                    var meios = Math.Max(2, (int)Math.Round(tamanho * 2)).ToString();
                    itens.Add((linha[0].BoundingBox.Top, new Paragraph(new Run(new RunProperties(new FontSize { Val = meios }), new Text(texto) { Space = SpaceProcessingModeValues.Preserve }))));
                }
                if (itens.Count == 0) vazias.Add(n);
                corpo.Append(itens.OrderByDescending(i => i.Topo).Select(i => i.Paragrafo));
            }
            principal.Document = new Document(corpo);
        }
        var avisos = new List<string>();
        if (vazias.Count > 0) avisos.Add($"Página(s) sem texto nem imagem, que ficaram em branco no Word: {string.Join(", ", vazias)}.");
        if (naoLidas > 0) avisos.Add($"{naoLidas} imagem(ns) do PDF não puderam ser lidas e ficaram de fora do Word.");
        return new ResultadoOperacao { Caminho = saida, Paginas = total, Tamanho = new FileInfo(saida).Length, Avisos = avisos };
    }

    /// <summary>Um parágrafo com a imagem em linha, do tamanho dado em pontos (até a largura do texto).</summary>
    private static Paragraph Figura(MainDocumentPart principal, byte[] dados, bool jpeg, double largura, double altura, int numero)
    {
        var parte = principal.AddImagePart(jpeg ? ImagePartType.Jpeg : ImagePartType.Png);
        using (var s = new MemoryStream(dados)) parte.FeedData(s);
        var f = Math.Min(1, LarguraTexto / Math.Max(1, largura));
        long cx = (long)(largura * f * 12700), cy = (long)(altura * f * 12700);   // pontos para EMU
        var nome = $"Imagem {numero}";
        return new Paragraph(new Run(new Drawing(new Wp.Inline(
            new Wp.Extent { Cx = cx, Cy = cy },
            new Wp.DocProperties { Id = (uint)numero, Name = nome },
            new A.Graphic(new A.GraphicData(new Pic.Picture(
                new Pic.NonVisualPictureProperties(new Pic.NonVisualDrawingProperties { Id = 0U, Name = nome }, new Pic.NonVisualPictureDrawingProperties()),
                new Pic.BlipFill(new A.Blip { Embed = principal.GetIdOfPart(parte) }, new A.Stretch(new A.FillRectangle())),
                new Pic.ShapeProperties(new A.Transform2D(new A.Offset { X = 0, Y = 0 }, new A.Extents { Cx = cx, Cy = cy }),
                    new A.PresetGeometry { Preset = A.ShapeTypeValues.Rectangle })))
            { Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture" })))));
    }
}
