using System.Runtime.InteropServices;
using System.Text;
using Forja.Core.Imaging;
using Forja.Core.Pdf;
using PDFtoImage;
using PDFtoImage.Exceptions;
using SkiaSharp;

namespace Forja.Core.Render;

/// <summary>O motor de renderização (PDFium, pelo PDFtoImage).</summary>
public static class Pdfium
{
    // Um PDF mínimo de uma página, só para conferir que o motor carrega e lê.
    private static readonly byte[] Teste = Encoding.ASCII.GetBytes(
        "%PDF-1.4\n1 0 obj<</Type/Catalog/Pages 2 0 R>>endobj\n2 0 obj<</Type/Pages/Kids[3 0 R]/Count 1>>endobj\n" +
        "3 0 obj<</Type/Page/Parent 2 0 R/MediaBox[0 0 72 72]>>endobj\ntrailer<</Root 1 0 R>>\n%%EOF\n");

    public static bool Disponivel(out string mensagem)
    {
        try
        {
            Conversion.GetPageCount(Teste);
            mensagem = $"PDFium carregado ({RuntimeInformation.RuntimeIdentifier}).";
            return true;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException or TypeInitializationException or PdfException)
        {
            mensagem = $"O motor PDFium não carregou neste sistema ({RuntimeInformation.RuntimeIdentifier}): {ex.Message}";
            return false;
        }
    }

    /// <summary>Traduz a recusa de senha do PDFium para <see cref="PdfPasswordException"/>.</summary>
    internal static T Chamar<T>(Func<T> acao)
    {
        try { return acao(); }
        catch (PdfPasswordProtectedException ex) { throw new PdfPasswordException(ex); }
        catch (PdfException ex) { throw new InvalidDataException("Não foi possível ler o PDF: " + ex.Message, ex); }
    }
}

/// <summary>Um PDF aberto para renderizar páginas. Guarda os bytes e os tamanhos lidos na abertura.</summary>
public sealed class DocumentoRender : IDisposable
{
    private byte[]? _bytes;
    private readonly string? _senha;
    private readonly List<System.Drawing.SizeF> _tamanhos;

    private DocumentoRender(byte[] bytes, string? senha, List<System.Drawing.SizeF> tamanhos)
    { _bytes = bytes; _senha = senha; _tamanhos = tamanhos; }

    /// <summary>Abre o PDF; senha ausente ou errada lança <see cref="PdfPasswordException"/>.</summary>
    public static DocumentoRender Abrir(string caminho, string? senha)
    {
        var bytes = File.ReadAllBytes(caminho);
        var tamanhos = Pdfium.Chamar(() => Conversion.GetPageSizes(bytes, senha).ToList());
        return new DocumentoRender(bytes, senha, tamanhos);
    }

    private byte[] Bytes => _bytes ?? throw new ObjectDisposedException(nameof(DocumentoRender));

    public int Paginas { get { _ = Bytes; return _tamanhos.Count; } }

    /// <summary>(largura, altura) da página em pontos.</summary>
    public (double, double) TamanhoPagina(int indice)
    {
        _ = Bytes;
        var t = _tamanhos[indice];
        return (t.Width, t.Height);
    }

    /// <summary>Renderiza a página a <paramref name="dpi"/> pontos por polegada. Acima de <paramref name="maxPixels"/>
    /// (largura × altura) a resolução baixa para caber.</summary>
    public Bitmap Renderizar(int indice, double dpi, bool anotacoes, bool cinza, long maxPixels, bool fundoTransparente)
    {
        var bytes = Bytes;
        var (w, h) = TamanhoPagina(indice);
        double largura = Math.Max(1, w * dpi / 72), altura = Math.Max(1, h * dpi / 72);
        if (maxPixels > 0 && largura * altura > maxPixels)
        {
            var f = Math.Sqrt(maxPixels / (largura * altura));
            largura *= f; altura *= f;
        }
        var opcoes = new RenderOptions(Width: Math.Max(1, (int)Math.Round(largura)), Height: Math.Max(1, (int)Math.Round(altura)),
            WithAnnotations: anotacoes, WithFormFill: anotacoes, WithAspectRatio: false,
            BackgroundColor: fundoTransparente ? SKColors.Transparent : SKColors.White, Grayscale: cinza);
        using var s = Pdfium.Chamar(() => Conversion.ToImage(bytes, indice, _senha, opcoes));
        return Imaging.Skia.DeSkia(s, cinza ? PixelFormat.Gray : fundoTransparente ? PixelFormat.Rgba : PixelFormat.Rgb);
    }

    public void Dispose() => _bytes = null;
}
