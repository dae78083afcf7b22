namespace Forja.Core.Imaging;

/// <summary>Operações de pixel: 1 bit para cinza, orientação EXIF, transparência e conversão para RGB.</summary>
public static class ImageOps
{
    public static Bitmap? BitonalToGray(MonoBitmap? mono)
    {
        if (mono is null) return null;
        var g = new Bitmap(mono.Width, mono.Height, PixelFormat.Gray);
        for (int y = 0; y < mono.Height; y++)
            for (int x = 0; x < mono.Width; x++)
                g.Pixels[y * mono.Width + x] = (mono.Bits[y * mono.Stride + (x >> 3)] & (0x80 >> (x & 7))) != 0 ? (byte)0 : (byte)255;
        return g;
    }

    /// <summary>Gira/espelha conforme a orientação EXIF (1 a 8) para a imagem ficar em pé.</summary>
    public static Bitmap ApplyOrientation(Bitmap bmp, int orientacao)
    {
        if (orientacao is < 2 or > 8) return bmp;
        int w = bmp.Width, h = bmp.Height, c = Bitmap.Canais(bmp.Format);
        bool troca = orientacao >= 5;
        var r = new Bitmap(troca ? h : w, troca ? w : h, bmp.Format);
        for (int y2 = 0; y2 < r.Height; y2++)
            for (int x2 = 0; x2 < r.Width; x2++)
            {
                var (x, y) = orientacao switch
                {
                    2 => (w - 1 - x2, y2),
                    3 => (w - 1 - x2, h - 1 - y2),
                    4 => (x2, h - 1 - y2),
                    5 => (y2, x2),
                    6 => (y2, h - 1 - x2),
                    7 => (w - 1 - y2, h - 1 - x2),
                    _ => (w - 1 - y2, x2),
                };
                Buffer.BlockCopy(bmp.Pixels, (y * w + x) * c, r.Pixels, (y2 * r.Width + x2) * c, c);
            }
        return r;
    }

    /// <summary>RGBA vira RGB sobre a cor dada.</summary>
    public static Bitmap FlattenAlpha(Bitmap bmp, byte r, byte g, byte b)
    {
        var fundo = new[] { r, g, b };
        var o = new Bitmap(bmp.Width, bmp.Height, PixelFormat.Rgb);
        for (int i = 0, j = 0; j < o.Pixels.Length; i += 4, j += 3)
        {
            int a = bmp.Pixels[i + 3];
            for (int k = 0; k < 3; k++) o.Pixels[j + k] = (byte)((bmp.Pixels[i + k] * a + fundo[k] * (255 - a) + 127) / 255);
        }
        return o;
    }

    /// <summary>CMYK para RGB.</summary>
    public static Bitmap ToRgb(Bitmap bmp)
    {
        var o = new Bitmap(bmp.Width, bmp.Height, PixelFormat.Rgb);
        var p = bmp.Pixels;
        for (int i = 0, j = 0; j < o.Pixels.Length; j += 3, i += 4)
        {
            int k = 255 - p[i + 3];
            for (int n = 0; n < 3; n++) o.Pixels[j + n] = (byte)((255 - p[i + n]) * k / 255);
        }
        return o;
    }
}
