/*
 * Holds one processing task's mutable progress, error and output state, and Json projects it into
 * an anonymous object with snake_case keys, copying each list to an array before reading it.
 */
namespace Forja.App.Servicos;

/// <summary>Uma tarefa de processamento.</summary>
public sealed class Tarefa
{
    public required string Id { get; init; }
    public required string Ferramenta { get; init; }
    public string Estado { get; set; } = "executando";
    public double Pct { get; set; }
    public string Texto { get; set; } = "Preparando…";
    public string? Erro { get; set; }
    public string? CodigoErro { get; set; }
    public List<ArquivoSaida> Saidas { get; } = new();
    public List<string> Avisos { get; } = new();
    public List<object> Detalhes { get; } = new();
    /// <summary>
    /// Set once at construction in UTC; with Fim still null, Json measures elapsed time against the
    /// current time, so tempo_s keeps growing.
    /// </summary>
    public DateTime Inicio { get; } = DateTime.UtcNow;
    public DateTime? Fim { get; set; }
    public string? PastaSaida { get; set; }
    internal CancellationTokenSource Cts { get; } = new();

    /// <summary>
    /// Pct and elapsed seconds round to one decimal (42.37 becomes 42.4), and repeated warnings
    /// appear once because of Distinct.
    /// </summary>
    public object Json() => new
    {
        id = Id,
        ferramenta = Ferramenta,
        estado = Estado,
        pct = Math.Round(Pct, 1),
        texto = Texto,
        erro = Erro,
        codigo_erro = CodigoErro,
        avisos = Avisos.ToArray().Distinct().ToList(),
        detalhes = Detalhes.ToArray(),
        pasta_saida = PastaSaida,
        tempo_s = Math.Round(((Fim ?? DateTime.UtcNow) - Inicio).TotalSeconds, 1),
        saidas = Saidas.ToArray().Select(s => new { id = s.Id, nome = s.Nome, caminho = s.Caminho,
            tamanho = s.Tamanho, paginas = s.Paginas, pasta = s.Pasta }).ToList()
    };
}
