namespace Forja.Core.Ferramentas;

/// <summary>PDF para documento do Word (.docx).</summary>
public static class PdfParaWord
{
    public static ResultadoOperacao Converter(string entrada, string saida, ModoPdfParaWord modo, string? senha, IProgress<(double Fracao, string Texto)>? prog, CancellationToken ct)
        => throw new NotImplementedException("pdf-word");
}
