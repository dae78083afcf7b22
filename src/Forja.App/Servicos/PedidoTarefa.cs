using System.Text.Json;

namespace Forja.App.Servicos;

/// <summary>Dados de uma tarefa: ferramenta, arquivos, opções livres (JsonElement) e senha opcional.</summary>
public sealed class PedidoTarefa
{
    public string Ferramenta { get; set; } = "";
    public List<string> Arquivos { get; set; } = new();
    public List<string> ArquivosB { get; set; } = new();   // 2º conjunto de arquivos
    /// <summary>
    /// Stays an Undefined JsonElement when unset; check ValueKind before reading properties.
    /// </summary>
    public JsonElement Opcoes { get; set; }                // objeto livre da ferramenta
    public string? Senha { get; set; }
}
