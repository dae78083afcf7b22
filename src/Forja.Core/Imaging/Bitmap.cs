namespace Forja.Core.Imaging;

/// <summary>Formato dos pixels de um <see cref="Bitmap"/>.</summary>
public enum PixelFormat { Gray, Rgb, Rgba, Cmyk }

/// <summary>Imagem em memória: pixels em linhas contíguas, sem preenchimento.</summary>
public sealed class Bitmap
{
    public int Width { get; }
    public int Height { get; }
    public PixelFormat Format { get; }
    public byte[] Pixels { get; }

    public Bitmap(int largura, int altura, PixelFormat formato, byte[]? pixels = null)
    {
        Width = largura; Height = altura; Format = formato;
        Pixels = pixels ?? new byte[largura * altura * Canais(formato)];
    }

    public static int Canais(PixelFormat f) => f switch { PixelFormat.Gray => 1, PixelFormat.Rgb => 3, _ => 4 };
}

/// <summary>Imagem de 1 bit (bilevel): 1 = preto; cada linha ocupa (Width + 7) / 8 bytes.</summary>
public sealed class MonoBitmap
{
    public int Width { get; }
    public int Height { get; }
    public byte[] Bits { get; }
    public int Stride => (Width + 7) / 8;

    public MonoBitmap(int largura, int altura)
    {
        Width = largura; Height = altura;
        Bits = new byte[(largura + 7) / 8 * altura];
    }
}
