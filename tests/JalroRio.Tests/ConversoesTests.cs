using System.IO.Compression;
using Forja.Core.Render;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using SkiaSharp;

namespace JalroRio.Tests;

/// <summary>pdf-imagens e imagens-pdf pelo GerenciadorTarefas.</summary>
public sealed class ConversoesTests
{
    private readonly Bancada _b = new();

    private string Arquivo(byte[] dados, string nome)
    {
        var c = Path.Combine(Apoio.Temp(), nome);
        File.WriteAllBytes(c, dados);
        return c;
    }

    private static PdfDocument Ler(string caminho) => PdfReader.Open(caminho, PdfDocumentOpenMode.Import);

    [Fact]
    public async Task PdfParaImagens_PngJpegPaginasZipECinza()
    {
        var e = await _b.Receber(Apoio.Pdf(3));
        var png = await _b.Rodar("pdf-imagens", e);
        Assert.True(png.Estado == "concluida", Bancada.Json(png));
        Assert.Equal("doc_imagens", png.Saidas[0].Nome);
        var arquivos = Directory.GetFiles(png.Saidas[0].Caminho).Order().ToList();
        Assert.Equal(["doc_pagina1.png", "doc_pagina2.png", "doc_pagina3.png"], arquivos.Select(Path.GetFileName));
        using (var b = SKBitmap.Decode(arquivos[0])) Assert.Equal(1240, b.Width);   // 595 pt = 8,26 pol × 150 dpi

        var jpg = await _b.Rodar("pdf-imagens", e, new { formato = "jpg", qualidade = 60, paginas = "2-3", dpi = 72 });
        var jpgs = Directory.GetFiles(jpg.Saidas[0].Caminho).Order().ToList();
        Assert.Equal(["doc_pagina2.jpg", "doc_pagina3.jpg"], jpgs.Select(Path.GetFileName));
        using (var codec = SKCodec.Create(jpgs[0])) Assert.Equal((SKEncodedImageFormat.Jpeg, 595), (codec.EncodedFormat, codec.Info.Width));

        var zip = await _b.Rodar("pdf-imagens", e, new { saida = "zip", cinza = true });
        Assert.Equal("doc_imagens.zip", zip.Saidas[0].Nome);
        using var z = ZipFile.OpenRead(zip.Saidas[0].Caminho);
        Assert.Equal(3, z.Entries.Count);
        using var s = new MemoryStream();
        using (var entrada = z.Entries[0].Open()) entrada.CopyTo(s);
        using (var codec = SKCodec.Create(new MemoryStream(s.ToArray()))) Assert.Equal(SKColorType.Gray8, codec.Info.ColorType);
    }

    [Fact]
    public async Task ImagensParaPdf_UmPdfSeparadoA4EReducao()
    {
        var e = await _b.Receber(Arquivo(Apoio.Imagem(192, 96, SKEncodedImageFormat.Png, alfa: true), "a.png"),
            Arquivo(Apoio.Imagem(96, 192, SKEncodedImageFormat.Jpeg), "b.jpg"));
        var t = await _b.Rodar("imagens-pdf", e);
        Assert.True(t.Estado == "concluida", Bancada.Json(t));
        Assert.Equal("a_e_outras.pdf", t.Saidas[0].Nome);
        using (var d = Ler(t.Saidas[0].Caminho))
            Assert.Equal([(144.0, 72.0), (72.0, 144.0)], d.Pages.Cast<PdfPage>().Select(p => (Math.Round(p.Width.Point), Math.Round(p.Height.Point))));

        var separado = await _b.Rodar("imagens-pdf", e, new { separado = true });
        Assert.Equal(["a.pdf", "b.pdf"], separado.Saidas.Select(s => s.Nome));

        var a4 = await _b.Rodar("imagens-pdf", e.Take(1), new { pagina = "A4", margem = 10, maxPx = 600, nome = "folha" });
        Assert.Equal("folha.pdf", a4.Saidas[0].Nome);
        using (var d = Ler(a4.Saidas[0].Caminho)) Assert.Equal((842.0, 595.0), (Math.Round(d.Pages[0].Width.Point), Math.Round(d.Pages[0].Height.Point)));
        using (var r = DocumentoRender.Abrir(a4.Saidas[0].Caminho, null))
        {
            var bmp = r.Renderizar(0, 72, true, false, 0, false);
            Assert.Equal(255, bmp.Pixels[(300 * bmp.Width + 20) * 3]);              // dentro da margem de 10 mm: branco
            Assert.True(bmp.Pixels[(300 * bmp.Width + 60) * 3 + 2] < 60);           // logo depois: a imagem (vermelho)
        }

        var grande = await _b.Receber(Arquivo(Apoio.Imagem(1600, 800, SKEncodedImageFormat.Jpeg), "grande.jpg"));
        var reduzida = await _b.Rodar("imagens-pdf", grande, new { maxPx = 800 });
        using var g = Ler(reduzida.Saidas[0].Caminho);
        var xobj = g.Pages[0].Resources.Elements.GetDictionary("/XObject")!;
        var imagem = (PdfDictionary)((PdfSharp.Pdf.Advanced.PdfReference)xobj.Elements.Values.First()!).Value;
        Assert.Equal(800, imagem.Elements.GetInteger("/Width"));
    }

    [Fact]
    public async Task Juntar_ComUmaImagemEntreOsPdfs()
    {
        var e = await _b.Receber(Apoio.Pdf(2), Arquivo(Apoio.Imagem(300, 200, SKEncodedImageFormat.Jpeg), "foto.jpg"));
        var t = await _b.Rodar("juntar", e);
        Assert.True(t.Estado == "concluida", Bancada.Json(t));
        using var d = Ler(t.Saidas[0].Caminho);
        Assert.Equal(3, d.PageCount);
        Assert.Equal(842, Math.Round(d.Pages[2].Width.Point));   // a imagem deitada vira uma A4 deitada
    }
}
