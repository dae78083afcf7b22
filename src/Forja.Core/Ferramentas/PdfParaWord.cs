using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Forja.Core.Pdf;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Exceptions;

namespace Forja.Core.Ferramentas;

/// <summary>PDF para documento do Word (.docx): as linhas de texto de cada página, em ordem de leitura, como
/// parágrafos com o tamanho das letras, e uma quebra de página entre as páginas (PdfPig + OpenXml).</summary>
public static class PdfParaWord
{
    public static ResultadoOperacao Converter(string entrada, string saida, ModoPdfParaWord modo, string? senha, IProgress<(double Fracao, string Texto)>? prog, CancellationToken ct)
    {
        UglyToad.PdfPig.PdfDocument pdf;
        try { pdf = UglyToad.PdfPig.PdfDocument.Open(entrada, new ParsingOptions { Password = senha ?? "" }); }
        catch (PdfDocumentEncryptedException ex) { throw new PdfPasswordException(ex); }
        using (pdf)
        {
            var corpo = new Body();
            var semTexto = new List<int>();
            int total = pdf.NumberOfPages;
            for (int n = 1; n <= total; n++)
            {
                ct.ThrowIfCancellationRequested();
                prog?.Report(((n - 1) * 100.0 / total, $"Página {n} de {total}"));
                if (n > 1) corpo.Append(new Paragraph(new Run(new Break { Type = BreakValues.Page })));
                var palavras = pdf.GetPage(n).GetWords().Where(w => !string.IsNullOrWhiteSpace(w.Text)).ToList();
                if (palavras.Count == 0) { semTexto.Add(n); continue; }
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
                    corpo.Append(new Paragraph(new Run(new RunProperties(new FontSize { Val = meios }), new Text(texto) { Space = SpaceProcessingModeValues.Preserve })));
                }
            }
            using (var docx = WordprocessingDocument.Create(saida, WordprocessingDocumentType.Document))
                docx.AddMainDocumentPart().Document = new Document(corpo);
            var avisos = semTexto.Count == 0 ? new List<string>()
                : [$"Página(s) sem texto (imagem ou digitalização), que ficaram em branco no Word: {string.Join(", ", semTexto)}."];
            return new ResultadoOperacao { Caminho = saida, Paginas = total, Tamanho = new FileInfo(saida).Length, Avisos = avisos };
        }
    }
}
