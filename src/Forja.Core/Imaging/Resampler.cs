using SkiaSharp;

namespace Forja.Core.Imaging;

/// <summary>Redução de boa qualidade (filtro linear com mipmaps do SkiaSharp).</summary>
public static class Resampler
{
    public static Bitmap Resize(Bitmap bmp, int largura, int altura)
    {
        if (largura == bmp.Width && altura == bmp.Height) return bmp;
        using var origem = Skia.ParaSkia(bmp);
        using var imagem = SKImage.FromBitmap(origem);
        using var destino = new SKBitmap(new SKImageInfo(largura, altura, origem.ColorType,
            origem.AlphaType == SKAlphaType.Opaque ? SKAlphaType.Opaque : SKAlphaType.Premul));
        using (var c = new SKCanvas(destino))
        {
            c.Clear(SKColors.Transparent);
            c.DrawImage(imagem, new SKRect(0, 0, largura, altura), new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
        }
        return Skia.DeSkia(destino, bmp.Format);
    }
}
