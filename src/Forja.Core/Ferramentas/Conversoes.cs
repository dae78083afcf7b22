using System.IO.Compression;
using Forja.Core.Imaging;
using Forja.Core.Render;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace Forja.Core.Ferramentas;

/// <summary>PDF para imagens e imagens para PDF.</summary>
public static class Conversoes
{
    /// <summary>Extensões que o ImageLoader decodifica (o .webp o Armazem acrescenta).</summary>
    public static readonly HashSet<string> ExtensoesImagem = [".jpg", ".jpeg", ".png", ".bmp", ".gif"];

    /// <summary>Uma imagem por página escolhida, na pasta <paramref name="saida"/> ou, com Zip, no arquivo zip <paramref name="saida"/>.</summary>
    public static ResultadoOperacao PdfParaImagens(string entrada, string saida, OpcoesPdfParaImagens opcoes, IProgress<(double Fracao, string Texto)>? prog, CancellationToken ct)
    {
        using var doc = DocumentoRender.Abrir(entrada, opcoes.Senha);
        var paginas = string.IsNullOrWhiteSpace(opcoes.Paginas)
            ? Enumerable.Range(1, doc.Paginas).ToList()
            : Intervalos.Ler(opcoes.Paginas, doc.Paginas).SelectMany(f => Enumerable.Range(f.Inicio, f.Fim - f.Inicio + 1)).Distinct().ToList();
        var ext = opcoes.Formato == FormatoImagem.Jpeg ? ".jpg" : ".png";
        var nome = Path.GetFileNameWithoutExtension(entrada);
        using var zip = opcoes.Zip ? ZipFile.Open(saida, ZipArchiveMode.Create) : null;
        if (zip is null) Directory.CreateDirectory(saida);
        long bytes = 0;
        for (int i = 0; i < paginas.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            prog?.Report((i * 100.0 / paginas.Count, $"Página {paginas[i]} de {doc.Paginas}"));
            var bmp = doc.Renderizar(paginas[i] - 1, opcoes.Dpi, true, opcoes.TonsDeCinza, 400_000_000, false);
            var dados = opcoes.Formato == FormatoImagem.Jpeg ? JpegEncoder.Encode(bmp, opcoes.QualidadeJpg) : Skia.Png(bmp);
            var arquivo = $"{nome}_pagina{paginas[i]}{ext}";
            if (zip is null) File.WriteAllBytes(Path.Combine(saida, arquivo), dados);
            else using (var s = zip.CreateEntry(arquivo, CompressionLevel.NoCompression).Open()) s.Write(dados);
            bytes += dados.Length;
        }
        return new ResultadoOperacao { Caminho = saida, Paginas = paginas.Count, Tamanho = bytes };
    }

    /// <summary>Uma página por imagem (por quadro), gravada em JPEG: do tamanho da imagem a 96 ppp, ou centrada numa A4.</summary>
    public static ResultadoOperacao ImagensParaPdf(List<string> caminhos, string saida, OpcoesImagensParaPdf opcoes, IProgress<(double Fracao, string Texto)>? prog, CancellationToken ct)
    {
        using var pdf = new PdfDocument();
        var margem = opcoes.MargemMm * 72 / 25.4;
        for (int i = 0; i < caminhos.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            prog?.Report((i * 100.0 / caminhos.Count, $"Imagem {i + 1} de {caminhos.Count}"));
            foreach (var quadro in ImageLoader.Load(File.ReadAllBytes(caminhos[i])))
            {
                ct.ThrowIfCancellationRequested();
                var bmp = ImageOps.ApplyOrientation(quadro.Image!, quadro.Orientation);
                double largura = bmp.Width * 72.0 / 96, altura = bmp.Height * 72.0 / 96;   // tamanho a 96 ppp, antes de reduzir
                int maior = Math.Max(bmp.Width, bmp.Height);
                if (opcoes.MaxPixels > 0 && maior > opcoes.MaxPixels)
                {
                    var f = (double)opcoes.MaxPixels / maior;
                    bmp = Resampler.Resize(bmp, Math.Max(1, (int)Math.Round(bmp.Width * f)), Math.Max(1, (int)Math.Round(bmp.Height * f)));
                }
                var pagina = pdf.AddPage();
                double pw = largura + 2 * margem, ph = altura + 2 * margem;
                if (opcoes.Pagina == ModoPaginaImagem.A4)
                {
                    (pw, ph) = largura > altura ? (842.0, 595.0) : (595.0, 842.0);
                    var escala = Math.Min((pw - 2 * margem) / largura, (ph - 2 * margem) / altura);
                    largura *= escala; altura *= escala;
                }
                pagina.Width = XUnit.FromPoint(pw);
                pagina.Height = XUnit.FromPoint(ph);
                using var g = XGraphics.FromPdfPage(pagina);
                using var img = XImage.FromStream(new MemoryStream(JpegEncoder.Encode(bmp, opcoes.QualidadeJpg)));
                g.DrawImage(img, (pw - largura) / 2, (ph - altura) / 2, largura, altura);
            }
        }
        return PdfOperacoes.Salvar(pdf, saida, []);
    }
}
