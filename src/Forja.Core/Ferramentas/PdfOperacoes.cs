namespace Forja.Core.Ferramentas;

/// <summary>Juntar, união múltipla e dividir.</summary>
public static class PdfOperacoes
{
    /// <summary>Senha de um PDF de entrada, pelo caminho (definida pelo GerenciadorTarefas).</summary>
    public static Func<string, string?> ProvedorDeSenha { get; set; } = _ => null;

    public static ResultadoOperacao Juntar(List<string> pdfs, string saida, bool marcadores, IProgress<(double Fracao, string Texto)>? prog, CancellationToken ct)
        => throw new NotImplementedException("juntar");

    public static List<ResultadoOperacao> UniaoMultiplaDetalhada(List<string> ladoA, List<string> ladoB, bool antes, string pasta, IProgress<(double Fracao, string Texto)>? prog, CancellationToken ct)
        => throw new NotImplementedException("uniao-multipla");

    public static List<ResultadoOperacao> DividirDetalhado(string entrada, string pasta, ModoDivisao modo, int valor, string intervalos, IProgress<(double Fracao, string Texto)>? prog, CancellationToken ct)
        => throw new NotImplementedException("dividir");
}
