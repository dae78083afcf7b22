using Forja.App.Servicos;
using Forja.Core.Imaging;
using Forja.Core.Pdf;
using SkiaSharp;

namespace JalroRio.Tests;

/// <summary>Recebimento e inspeção pelo Armazem, e prévias pelo ServicoPrevia, como o Program os liga.</summary>
public sealed class ArquivosTests
{
    private readonly Armazem _armazem = new();

    [Fact]
    public async Task Recebimento_InspecionaPaginasAssinaturaSenhaEDefeito()
    {
        var comum = await Apoio.Receber(_armazem, Apoio.Pdf(3));
        Assert.Equal((TipoArquivo.Pdf, 3, false, false, null), (comum.Tipo, comum.Paginas, comum.Assinado, comum.Protegido, comum.Erro));
        Assert.True((await Apoio.Receber(_armazem, Apoio.Pdf(1, assinado: true))).Assinado);
        Assert.True((await Apoio.Receber(_armazem, Apoio.Pdf(2, senha: "s3nha"))).Protegido);
        Assert.NotNull((await Apoio.Receber(_armazem, "isto não é um PDF"u8.ToArray(), "ruim.pdf")).Erro);
        Assert.Equal(TipoArquivo.Imagem, (await Apoio.Receber(_armazem, [1], "foto.webp")).Tipo);
        Assert.Equal(TipoArquivo.Documento, Armazem.Classificar("carta.docx"));
    }

    [Fact]
    public void Previa_PaginaInfoEForaDoIntervalo()
    {
        var previa = new ServicoPrevia(_armazem);
        var pdf = Apoio.Pdf(2);
        var jpeg = previa.Pagina(pdf, 2, 300, null);
        using (var bmp = SKBitmap.Decode(jpeg)) Assert.Equal((300, 425), (bmp.Width, bmp.Height));
        var (paginas, tamanhos) = previa.Info(pdf, null);
        Assert.Equal(2, paginas);
        Assert.Equal((595.0, 842.0), tamanhos[1]);
        Assert.Throws<ArgumentOutOfRangeException>(() => previa.Pagina(pdf, 3, 300, null));
        previa.Esquecer(pdf);
        Assert.Throws<PdfPasswordException>(() => previa.Pagina(Apoio.Pdf(1, senha: "x"), 1, 300, null));
    }

    [Fact]
    public void MiniaturaImagem_TransparenciaSobreBrancoEOrientacaoExif()
    {
        var previa = new ServicoPrevia(_armazem);
        var png = Path.Combine(Apoio.Temp(), "a.png");
        File.WriteAllBytes(png, Apoio.Imagem(400, 200, SKEncodedImageFormat.Png, alfa: true));
        using (var b = SKBitmap.Decode(previa.MiniaturaImagem(png, 200)))
        {
            Assert.Equal((200, 100), (b.Width, b.Height));
            Assert.True(b.GetPixel(150, 50).Red > 240 && b.GetPixel(150, 50).Blue > 240);   // transparente virou branco
            Assert.True(b.GetPixel(20, 50).Red > 200 && b.GetPixel(20, 50).Green < 60);
        }
        // Trocada no mesmo caminho: a miniatura é a da imagem nova.
        File.WriteAllBytes(png, Apoio.Imagem(200, 400, SKEncodedImageFormat.Png));
        File.SetLastWriteTimeUtc(png, DateTime.UtcNow.AddMinutes(1));
        using (var b = SKBitmap.Decode(previa.MiniaturaImagem(png, 200))) Assert.Equal((200, 400), (b.Width, b.Height));
        // Guardada deitada (400 x 200, vermelho à esquerda) com orientação 6: em pé, 200 x 400, vermelho em cima.
        var jpg = Path.Combine(Apoio.Temp(), "b.jpg");
        File.WriteAllBytes(jpg, Apoio.ComOrientacao(Apoio.Imagem(400, 200, SKEncodedImageFormat.Jpeg), 6));
        using var e = SKBitmap.Decode(previa.MiniaturaImagem(jpg, 200));
        Assert.Equal((200, 400), (e.Width, e.Height));
        Assert.True(e.GetPixel(100, 40).Red > 200 && e.GetPixel(100, 40).Blue < 60);
        Assert.True(e.GetPixel(100, 360).Blue > 200 && e.GetPixel(100, 360).Red < 60);
    }
}
