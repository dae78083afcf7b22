using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;

namespace Forja.App.Servicos;

/// <summary>Aviso de instância do app Forja em execução (porta, token e PID nos dados do app). Uma segunda execução lê o aviso
/// e, se a instância ainda responde, reabre a interface dela em vez de abrir outro servidor.</summary>
public static class Instancia
{
    private static readonly string Arquivo = System.IO.Path.Combine(Pastas.Dados, "instancia.json");
    private sealed record Info(int Porta, string Token, int Pid);

    /// <summary>(porta, token) de um Forja.App já rodando, ou null. Só acredita no aviso se o PID ainda está vivo E
    /// a porta responde em /api/vivo; qualquer falha devolve null.</summary>
    public static (int porta, string token)? Existente()
    {
        try
        {
            if (!File.Exists(Arquivo)) return null;
            if (JsonSerializer.Deserialize<Info>(File.ReadAllText(Arquivo)) is not { } i) return null;
            try { using var p = Process.GetProcessById(i.Pid); if (p.HasExited) return null; }
            catch (ArgumentException) { return null; }
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
            return http.GetAsync($"http://127.0.0.1:{i.Porta}/api/vivo").GetAwaiter().GetResult().IsSuccessStatusCode
                ? (i.Porta, i.Token) : null;
        }
        catch { return null; }
    }

    /// <summary>Grava o aviso desta instância (porta, token e PID do processo atual).</summary>
    public static void Registrar(int porta, string token)
    {
        try
        {
            File.WriteAllText(Arquivo, JsonSerializer.Serialize(new Info(porta, token, Environment.ProcessId)));
            // macOS/Linux: acessível só pelo próprio usuário.
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(Arquivo, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }   // só isso; outra exceção é bug de verdade
    }

    /// <summary>Saída do Forja.App. Se o aviso é de outra instância (PID diferente), o arquivo é mantido.</summary>
    public static void Remover()
    {
        try
        {
            if (!File.Exists(Arquivo)) return;
            if (JsonSerializer.Deserialize<Info>(File.ReadAllText(Arquivo))?.Pid == Environment.ProcessId)
                File.Delete(Arquivo);
        }
        catch { }
    }
}
