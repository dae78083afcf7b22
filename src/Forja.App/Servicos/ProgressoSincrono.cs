namespace Forja.App.Servicos;

/// <summary>Progress síncrono: chama a ação na própria thread de <see cref="Report"/>, diferente de Progress&lt;T&gt;,
/// que despacha para o SynchronizationContext.</summary>
public sealed class ProgressoSincrono<T> : IProgress<T>
{
    private readonly Action<T> _acao;
    public ProgressoSincrono(Action<T> acao) => _acao = acao;
    /// <summary>
    /// Runs inline, so a slow or throwing action delays or fails the caller.
    /// </summary>
    public void Report(T value) => _acao(value);
}
