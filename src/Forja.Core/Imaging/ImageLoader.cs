using SkiaSharp;

namespace Forja.Core.Imaging;

/// <summary>Uma imagem lida de um arquivo: <see cref="Image"/> ou, para entrada de 1 bit, <see cref="Mono"/>.</summary>
public sealed class LoadedImage
{
    public Bitmap? Image { get; init; }
    public MonoBitmap? Mono { get; init; }
    /// <summary>Orientação EXIF (1 a 8); 1 quando ausente.</summary>
    public int Orientation { get; init; } = 1;
}

/// <summary>Decodifica JPEG, PNG, BMP, GIF e WebP (com o SkiaSharp), um item por quadro.</summary>
public static class ImageLoader
{
    public static List<LoadedImage> Load(byte[] dados)
    {
        using var codec = SKCodec.Create(new SKMemoryStream(dados)) ?? throw new InvalidDataException("Formato de imagem não reconhecido.");
        int orientacao = (int)codec.EncodedOrigin is >= 1 and <= 8 and var o ? o : 1;
        var info = codec.Info;
        var formato = info.ColorType == SKColorType.Gray8 ? PixelFormat.Gray
            : info.AlphaType == SKAlphaType.Opaque ? PixelFormat.Rgb : PixelFormat.Rgba;
        var destino = new SKImageInfo(info.Width, info.Height, SKColorType.Rgba8888, SKAlphaType.Unpremul);
        var quadros = codec.FrameInfo;
        var lista = new List<LoadedImage>();
        var decodificados = new List<SKBitmap>();
        try
        {
            for (int i = 0; i < Math.Max(1, quadros.Length); i++)
            {
                var bmp = new SKBitmap(destino);
                decodificados.Add(bmp);
                var opcoes = new SKCodecOptions(i);
                // Quadro que depende de outro (GIF/WebP animado): parte da imagem do quadro anterior.
                if (quadros.Length > 0 && quadros[i].RequiredFrame >= 0)
                {
                    var anterior = decodificados[quadros[i].RequiredFrame].Bytes;
                    System.Runtime.InteropServices.Marshal.Copy(anterior, 0, bmp.GetPixels(), anterior.Length);
                    opcoes = new SKCodecOptions(i, quadros[i].RequiredFrame);
                }
                var r = codec.GetPixels(destino, bmp.GetPixels(), opcoes);
                if (r is not (SKCodecResult.Success or SKCodecResult.IncompleteInput))
                    throw new InvalidDataException("Não foi possível decodificar a imagem (" + r + ").");
                var imagem = Skia.DeSkia(bmp, formato);
                lista.Add(EhBilevel(dados)
                    ? new LoadedImage { Mono = ParaMono(imagem), Orientation = orientacao }
                    : new LoadedImage { Image = imagem, Orientation = orientacao });
            }
        }
        finally { foreach (var b in decodificados) b.Dispose(); }
        return lista;
    }

    /// <summary>PNG de 1 bit em tons de cinza (IHDR: profundidade 1, tipo de cor 0).</summary>
    private static bool EhBilevel(byte[] d)
        => d.Length > 26 && d[0] == 0x89 && d[1] == (byte)'P' && d[2] == (byte)'N' && d[3] == (byte)'G' && d[24] == 1 && d[25] == 0;

    private static MonoBitmap ParaMono(Bitmap cinza)
    {
        var m = new MonoBitmap(cinza.Width, cinza.Height);
        for (int y = 0; y < cinza.Height; y++)
            for (int x = 0; x < cinza.Width; x++)
                if (cinza.Pixels[y * cinza.Width + x] < 128) m.Bits[y * m.Stride + (x >> 3)] |= (byte)(0x80 >> (x & 7));
        return m;
    }
}
