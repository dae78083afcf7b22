using SkiaSharp;

namespace Forja.Core.Imaging;

/// <summary>Uma imagem lida de um arquivo, sempre em <see cref="Image"/> (o ImageLoader não preenche <see cref="Mono"/>).</summary>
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
                lista.Add(new LoadedImage { Image = Skia.DeSkia(bmp, formato), Orientation = orientacao });
            }
        }
        finally { foreach (var b in decodificados) b.Dispose(); }
        return lista;
    }
}
