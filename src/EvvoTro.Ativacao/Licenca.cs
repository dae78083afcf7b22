using System.Text.Json.Serialization;

namespace EvvoTro.Ativacao;

/// <summary>
/// O payload da licença assinada pelo portal.
/// </summary>
public sealed class LicencaEvvoTro
{
    [JsonPropertyName("v")] public int Formato { get; set; }
    [JsonPropertyName("software")] public string Software { get; set; } = "";

    [JsonPropertyName("chave_final")] public string ChaveFinal { get; set; } = "";

    [JsonPropertyName("id")] public long Id { get; set; }
    [JsonPropertyName("cliente")] public ClienteLicenca Cliente { get; set; } = new();
    [JsonPropertyName("plano")] public string Plano { get; set; } = "";

    /// <summary>"yyyy-MM-dd" ou null (sem data de validade).</summary>
    [JsonPropertyName("validade")] public string? Validade { get; set; }

    [JsonPropertyName("estacoes")] public int Estacoes { get; set; }

    /// <summary>Módulos liberados. Vazio = todos.</summary>
    [JsonPropertyName("modulos")] public string[] Modulos { get; set; } = [];

    /// <summary>Impressão digital do computador (<see cref="AtivacaoEvvoTro.IdMaquina"/>).</summary>
    [JsonPropertyName("maquina")] public string Maquina { get; set; } = "";

    [JsonPropertyName("emissor")] public string Emissor { get; set; } = "";
    [JsonPropertyName("emitida_em")] public DateTime EmitidaEm { get; set; }

    /// <summary>Antes disto o programa roda sem pedir internet.</summary>
    [JsonPropertyName("renovar_ate")] public DateTime RenovarAte { get; set; }

    public bool TemModulo(string modulo) =>
        Modulos.Length == 0 || Modulos.Contains(modulo, StringComparer.OrdinalIgnoreCase);

    public bool Perpetua => Plano == "perpetua";

    public DateTime? ValidadeData => Validade is null
        ? null
        : DateTime.ParseExact(Validade, "yyyy-MM-dd", null);
}

/// <summary>
/// Campos do cliente na licença. CNS e documento podem ser null.
/// </summary>
public sealed class ClienteLicenca
{
    [JsonPropertyName("nome")] public string Nome { get; set; } = "";

    /// <summary>CPF/CNPJ, ou null.</summary>
    [JsonPropertyName("documento")] public string? Documento { get; set; }

    /// <summary>CNS, ou null.</summary>
    [JsonPropertyName("cns")] public string? Cns { get; set; }
}

public enum SituacaoLicenca
{
    Valida,
    SemLicenca,
    AssinaturaInvalida,
    /// <summary>Licença de outro software.</summary>
    OutroSoftware,
    OutroComputador,
    Vencida,
    RenovacaoAtrasada,
    Revogada,
    NaoAtivadaNoServidor,
    RelogioAtrasado,
    /// <summary>Formato de licença que esta versão não conhece: é preciso atualizar o programa.</summary>
    FormatoDesconhecido,
}

/// <summary>Resultado de conferir a licença guardada no computador.</summary>
public sealed class ResultadoVerificacao
{
    public SituacaoLicenca Situacao { get; init; }
    public LicencaEvvoTro? Licenca { get; init; }
    public string Mensagem { get; init; } = "";

    /// <summary>
    /// O servidor não pôde ser consultado — a licença local foi mantida e o resultado é o da conferência local.
    /// </summary>
    public bool Offline { get; init; }

    /// <summary>Libera o programa.</summary>
    public bool Valida => Situacao == SituacaoLicenca.Valida;
}

/// <summary>
/// Erro do portal (chave recusada, sem conexão...). A mensagem vai pronta para o cliente.
/// </summary>
public sealed class ErroAtivacao : Exception
{
    public string Codigo { get; }
    public ErroAtivacao(string codigo, string mensagem) : base(mensagem) => Codigo = codigo;
}
