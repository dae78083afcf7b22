namespace Forja.App;

/// <summary>
/// Estado de vida do processo: porta em uso, último ping da página e pedido de saída.
/// </summary>
public sealed class Vida
{
    public DateTime UltimoPing { get; private set; } = DateTime.UtcNow;
    public int Porta { get; set; }
    public bool JaPingou { get; private set; }
    public bool SaidaPedida { get; private set; }
    /// <summary>Indica que o processo já está se encerrando.</summary>
    public bool Encerrando { get; private set; }

    /// <summary>Chamado pela página enquanto está aberta.</summary>
    public void Ping() { UltimoPing = DateTime.UtcNow; JaPingou = true; SaidaPedida = false; }

    /// <summary>
    /// Só renova o relógio de inatividade, sem marcar JaPingou.
    /// </summary>
    public void Manter() => UltimoPing = DateTime.UtcNow;

    /// <summary>Marca o pedido de saída e renova o relógio de inatividade.</summary>
    public void Saiu() { SaidaPedida = true; UltimoPing = DateTime.UtcNow; }

    /// <summary>Marca o encerramento do processo.</summary>
    public void Encerrar() => Encerrando = true;
}
