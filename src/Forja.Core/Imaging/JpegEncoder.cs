using SkiaSharp;

namespace Forja.Core.Imaging;

/// <summary>Codifica em JPEG (Gray fica em cinza, com um só canal).</summary>
public static class JpegEncoder
{
    public static byte[] Encode(Bitmap bmp, int qualidade)
    {
        if (bmp.Format == PixelFormat.Rgba) bmp = ImageOps.FlattenAlpha(bmp, 255, 255, 255);
        using var s = Skia.ParaSkia(bmp);
        using var dados = s.Encode(SKEncodedImageFormat.Jpeg, Math.Clamp(qualidade, 1, 100));
        return dados.ToArray();
    }
}
