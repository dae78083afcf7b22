using SkiaSharp;

namespace Forja.Core.Imaging;

/// <summary>Ponte entre <see cref="Bitmap"/> e o SkiaSharp, que decodifica, redimensiona e codifica.</summary>
internal static class Skia
{
    /// <summary>Gray vira Gray8; os demais viram RGBA 8888 sem pré-multiplicar.</summary>
    public static SKBitmap ParaSkia(Bitmap bmp)
    {
        if (bmp.Format == PixelFormat.Gray)
        {
            var g = new SKBitmap(new SKImageInfo(bmp.Width, bmp.Height, SKColorType.Gray8, SKAlphaType.Opaque));
            System.Runtime.InteropServices.Marshal.Copy(bmp.Pixels, 0, g.GetPixels(), bmp.Pixels.Length);
            return g;
        }
        var rgba = bmp.Format == PixelFormat.Rgba ? bmp.Pixels : new byte[bmp.Width * bmp.Height * 4];
        if (bmp.Format == PixelFormat.Rgb)
            for (int i = 0, j = 0; i < bmp.Pixels.Length; i += 3, j += 4)
            { rgba[j] = bmp.Pixels[i]; rgba[j + 1] = bmp.Pixels[i + 1]; rgba[j + 2] = bmp.Pixels[i + 2]; rgba[j + 3] = 255; }
        var alfa = bmp.Format == PixelFormat.Rgba ? SKAlphaType.Unpremul : SKAlphaType.Opaque;
        var s = new SKBitmap(new SKImageInfo(bmp.Width, bmp.Height, SKColorType.Rgba8888, alfa));
        System.Runtime.InteropServices.Marshal.Copy(rgba, 0, s.GetPixels(), rgba.Length);
        return s;
    }

    /// <summary>PNG (Gray fica em cinza).</summary>
    public static byte[] Png(Bitmap bmp)
    {
        using var s = ParaSkia(bmp);
        using var dados = s.Encode(SKEncodedImageFormat.Png, 100);
        return dados.ToArray();
    }

    /// <summary>Converte para o formato pedido (Gray, Rgb ou Rgba); sem alfa, a transparência vai sobre branco.</summary>
    public static Bitmap DeSkia(SKBitmap s, PixelFormat formato)
    {
        using var plano = formato != PixelFormat.Rgba && s.AlphaType != SKAlphaType.Opaque
            ? new SKBitmap(new SKImageInfo(s.Width, s.Height, SKColorType.Rgba8888, SKAlphaType.Premul)) : null;
        if (plano is not null)
        {
            using var c = new SKCanvas(plano);
            c.Clear(SKColors.White);
            using var imagem = SKImage.FromBitmap(s);
            c.DrawImage(imagem, 0, 0, new SKSamplingOptions(SKFilterMode.Nearest));
        }
        var info = new SKImageInfo(s.Width, s.Height, formato == PixelFormat.Gray ? SKColorType.Gray8 : SKColorType.Rgba8888,
            formato == PixelFormat.Rgba ? SKAlphaType.Unpremul : SKAlphaType.Opaque);
        var bruto = new byte[info.BytesSize];
        var h = System.Runtime.InteropServices.GCHandle.Alloc(bruto, System.Runtime.InteropServices.GCHandleType.Pinned);
        try
        {
            using var pm = (plano ?? s).PeekPixels();
            if (!pm.ReadPixels(info, h.AddrOfPinnedObject(), info.RowBytes)) throw new InvalidOperationException("Conversão de pixels falhou.");
        }
        finally { h.Free(); }
        if (formato != PixelFormat.Rgb) return new Bitmap(s.Width, s.Height, formato, bruto);
        var rgb = new byte[s.Width * s.Height * 3];
        for (int i = 0, j = 0; j < rgb.Length; i += 4, j += 3)
        { rgb[j] = bruto[i]; rgb[j + 1] = bruto[i + 1]; rgb[j + 2] = bruto[i + 2]; }
        return new Bitmap(s.Width, s.Height, PixelFormat.Rgb, rgb);
    }
}
