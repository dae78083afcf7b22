namespace Forja.Core.Ferramentas;

/// <summary>Documento do Word (.docx) para PDF.</summary>
public static class WordParaPdf
{
    public static readonly HashSet<string> Extensoes = [".docx"];

    public static ResultadoOperacao Converter(string entrada, string saida, IProgress<(double Fracao, string Texto)>? prog, CancellationToken ct)
        => throw new NotImplementedException("word-pdf");
}
