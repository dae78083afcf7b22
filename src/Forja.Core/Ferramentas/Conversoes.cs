namespace Forja.Core.Ferramentas;

/// <summary>PDF para imagens e imagens para PDF.</summary>
public static class Conversoes
{
    /// <summary>Extensões que o ImageLoader decodifica (o .webp o Armazem acrescenta).</summary>
    public static readonly HashSet<string> ExtensoesImagem = [".jpg", ".jpeg", ".png", ".bmp", ".gif"];

    public static ResultadoOperacao PdfParaImagens(string entrada, string saida, OpcoesPdfParaImagens opcoes, IProgress<(double Fracao, string Texto)>? prog, CancellationToken ct)
        => throw new NotImplementedException("pdf-imagens");

    public static ResultadoOperacao ImagensParaPdf(List<string> caminhos, string saida, OpcoesImagensParaPdf opcoes, IProgress<(double Fracao, string Texto)>? prog, CancellationToken ct)
        => throw new NotImplementedException("imagens-pdf");
}
