using Forja.App.Servicos;
using EvvoTro.Ativacao;

namespace Forja.App.Licenca;

/// <summary>
/// A licença do JalroRio — a ponte entre o programa e a biblioteca <c>EvvoTro.Ativacao</c>.
/// </summary>
public sealed class ServicoLicenca
{
    /// <summary>Software da licença.</summary>
    public const string Software = "forja";

    /// <summary>Prefixo da chave deste programa.</summary>
    public const string Prefixo = "FRJ";

    /// <summary>
    /// Endereço do portal + a chave PÚBLICA que confere as licenças assinadas por ele.
    /// </summary>
    public const string UrlPortal = "https://licencas.example/ativacao/public";

    public const string ChavePublicaPem = """
-----BEGIN PUBLIC KEY-----
MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEukxMWBDvjv2XMe4246M7My2Q6yfY
68u5yst3SzaBQgdwEk3ohyf8ioqGm7+jVQtxCjoHKmiutk3DCtKa569PWA==
-----END PUBLIC KEY-----
""";

    private readonly AtivacaoEvvoTro _ativ;
    private ResultadoVerificacao _ultimo;
    private readonly SemaphoreSlim _trava = new(1, 1);
    private DateTime _ultimaRevalidacao = DateTime.MinValue;

    public ServicoLicenca(string versaoApp)
    {
        _ativ = new AtivacaoEvvoTro(Software, ChavePublicaPem, Environment.GetEnvironmentVariable("FORJA_URL_LICENCAS") ?? UrlPortal, versaoApp, Pastas.Dados);
        _ultimo = _ativ.VerificarLocal();
    }

    /// <summary>
    /// Em <b>desenvolvimento</b> o programa roda sem licença.
    /// <para>
    /// Nas versões <b>Release</b> isto é <c>false</c>. Para testar a ativação DE VERDADE num build Debug,
    /// abra com <c>FORJA_EXIGIR_LICENCA=1</c>.
    /// </para>
    /// </summary>
    public static bool ModoDesenvolvimento =>
#if DEBUG
        Environment.GetEnvironmentVariable("FORJA_EXIGIR_LICENCA") != "1";
#else
        false;
#endif

    public bool Valida => ModoDesenvolvimento || _ultimo.Valida;

    /// <summary>Resumo serializável do estado da licença.</summary>
    public object Estado()
    {
        var l = _ultimo.Licenca;
        return new
        {
            valida = Valida,
            situacao = ModoDesenvolvimento && !_ultimo.Valida ? "Desenvolvimento" : _ultimo.Situacao.ToString(),
            mensagem = ModoDesenvolvimento && !_ultimo.Valida ? "Modo de desenvolvimento (sem licença)." : _ultimo.Mensagem,
            offline = _ultimo.Offline,
            software = Prefixo,
            cliente = l?.Cliente.Nome,
            documento = l?.Cliente.Documento,
            cns = l?.Cliente.Cns,
            plano = l?.Plano,
            validade = l?.ValidadeData?.ToString("dd/MM/yyyy"),
            estacoes = l?.Estacoes,
            chaveFinal = l?.ChaveFinal,
            renovar_ate = l?.RenovarAte.ToLocalTime().ToString("dd/MM/yyyy"),
            emitida_em = l?.EmitidaEm.ToLocalTime().ToString("dd/MM/yyyy HH:mm"),
        };
    }

    /// <summary>Revalida com o servidor.</summary>
    public async Task RevalidarAsync(CancellationToken ct = default)
    {
        await _trava.WaitAsync(ct);
        try
        {
            _ultimo = await _ativ.RevalidarAsync(ct);
            _ultimaRevalidacao = DateTime.UtcNow;
            Log.Escrever($"licença: {_ultimo.Situacao} offline={_ultimo.Offline}");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Escrever($"licença: falha ao revalidar: {ex.Message}");
            _ultimo = _ativ.VerificarLocal();
            // nova tentativa cedo: repete daqui 1 h, não daqui 24 h
            _ultimaRevalidacao = DateTime.UtcNow - TimeSpan.FromHours(23);
        }
        finally { _trava.Release(); }
    }

    /// <summary>Revalida só se fez mais de 24 h.</summary>
    public async Task RevalidarSePrecisoAsync()
    {
        if (_trava.CurrentCount == 0) return; // já há uma revalidação rodando
        if (DateTime.UtcNow - _ultimaRevalidacao > TimeSpan.FromHours(24))
            await RevalidarAsync();
        else if (_ultimo.Valida)
            _ultimo = _ativ.VerificarLocal(); // reconfere expiração/software offline
    }

    public async Task<(bool ok, string msg)> AtivarAsync(string chave)
    {
        var normal = AtivacaoEvvoTro.NormalizarChave(chave);
        if (normal is null) return (false, "A chave não está no formato correto. Confira a digitação.");
        if (!normal.StartsWith(Prefixo + "-", StringComparison.Ordinal))
            return (false, "Esta chave é de outro software. As chaves do JalroRio começam com FRJ-.");
        await _trava.WaitAsync();
        try
        {
            await _ativ.AtivarAsync(normal);
            _ultimo = _ativ.VerificarLocal();
            _ultimaRevalidacao = DateTime.UtcNow;
            Log.Escrever($"licença ativada: {_ultimo.Situacao}");
            return (_ultimo.Valida, _ultimo.Mensagem);
        }
        catch (ErroAtivacao ex)
        {
            Log.Escrever($"licença: ativação recusada ({ex.Codigo}): {ex.Message}");
            return (false, ex.Message);
        }
        finally { _trava.Release(); }
    }

    public async Task<(bool ok, string msg)> DesativarAsync()
    {
        await _trava.WaitAsync();
        try
        {
            await _ativ.DesativarAsync();
            _ultimo = _ativ.VerificarLocal();
            return (true, "Este computador foi liberado. A chave pode ser ativada em outro computador.");
        }
        catch (ErroAtivacao ex) { return (false, ex.Message); }
        finally { _trava.Release(); }
    }
}
