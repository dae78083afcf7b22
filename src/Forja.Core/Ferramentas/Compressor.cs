namespace Forja.Core.Ferramentas;

/// <summary>Resultado da compressão: cada campo é medido pela execução.</summary>
public sealed class ResultadoCompressao
{
    public int Paginas { get; set; }
    public long TamanhoOriginal { get; set; }
    public long TamanhoFinal { get; set; }
    /// <summary>Percentual economizado.</summary>
    public double Reducao { get; set; }
    public int Dpi { get; set; }
    public int Qualidade { get; set; }
    public string Rotulo { get; set; } = "";
    public bool Cinza { get; set; }
    public bool CinzaAutomatico { get; set; }
    public bool PretoEBranco { get; set; }
    public int DpiTexto { get; set; }
    public int ImagensRecomprimidas { get; set; }
    public int ImagensSemPerdas { get; set; }
    public int ImagensEmCamadas { get; set; }
    public int Tentativas { get; set; }
    public bool JaOtimizado { get; set; }
    public List<string> Avisos { get; } = new();
}

/// <summary>Reduz o PDF recomprimindo as imagens das páginas.</summary>
public static class Compressor
{
    public static ResultadoCompressao Comprimir(string entrada, string saida, OpcoesCompressao opcoes, IProgress<(double Fracao, string Texto)>? prog, CancellationToken ct)
        => throw new NotImplementedException("comprimir");
}
