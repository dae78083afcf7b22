using System.Diagnostics;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace EvvoTro.Ativacao;

/// <summary>
/// Cliente da ativação: grava a licença assinada no computador e a confere LOCALMENTE depois.
/// <para>
/// O portal assina com a chave privada (ECDSA P-256), que NUNCA vem para o computador do cliente.
/// Aqui só há a chave PÚBLICA.
/// </para>
/// </summary>
public sealed class AtivacaoEvvoTro
{
    /// <summary>Produção. Para testar localmente, um endereço local (http://localhost) também é aceito.</summary>
    public const string UrlPadrao = "https://licencas.example";

    private const string Crockford = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    private readonly string _software;
    private readonly string _chavePublicaPem;
    private readonly string _urlBase;
    private readonly string _versaoApp;
    private readonly string _arquivo;
    private readonly HttpClient _http;

    /// <param name="software">Identificador do produto (ex.: "forja") — é o campo <c>software</c> da licença.</param>
    /// <param name="chavePublicaPem">Certificado público ECDSA P-256 (BEGIN/END PUBLIC KEY).</param>
    /// <param name="urlBase">Raiz do portal (sem barra no fim). HTTPS é obrigatório fora do computador local.</param>
    /// <param name="versaoApp">Versão do programa — vai no User-Agent.</param>
    /// <param name="pastaDados">Onde guardar licenca.json. Padrão: %LOCALAPPDATA%\TCloud\&lt;software&gt;.</param>
    /// <param name="http">HttpClient compartilhado. Se nulo, a biblioteca cria um com timeout de 15 s.</param>
    public AtivacaoEvvoTro(string software, string chavePublicaPem,
        string urlBase = UrlPadrao, string versaoApp = "", string? pastaDados = null, HttpClient? http = null)
    {
        _software = software.Trim().ToLowerInvariant();
        _chavePublicaPem = chavePublicaPem;
        _urlBase = urlBase.TrimEnd('/');
        _versaoApp = versaoApp;

        // GUARDA-CORPO: obriga HTTPS; só um endereço local pode usar HTTP.
        var uri = new Uri(_urlBase);
        if (uri.Scheme != Uri.UriSchemeHttps && !uri.IsLoopback)
            throw new ArgumentException("O portal de ativação precisa ser acessado por HTTPS.", nameof(urlBase));

        var pasta = pastaDados ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvvoTro", _software);
        Directory.CreateDirectory(pasta);
        _arquivo = Path.Combine(pasta, "licenca.json");

        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
    }

    /// <summary>
    /// Impressão digital ESTÁVEL do computador, por produto.
    /// <para>
    /// HASH do ID do computador, nunca o ID bruto; o <c>software</c> entra no material para o mesmo
    /// computador produzir impressões distintas por produto.
    /// </para>
    /// </summary>
    public static string IdMaquina(string software)
    {
        var baseChave = IdBrutoDaMaquina().Trim().ToLowerInvariant();
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{baseChave}:{software.Trim().ToLowerInvariant()}"))).ToLowerInvariant();
    }

    /// <summary>MachineGuid no Windows, IOPlatformUUID no macOS, machine-id no Linux.</summary>
    private static string IdBrutoDaMaquina()
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var chave = hive.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                if (chave?.GetValue("MachineGuid") is string guid && guid.Length > 0) return guid;
            }
            else if (OperatingSystem.IsMacOS())
            {
                using var p = Process.Start(new ProcessStartInfo("/usr/sbin/ioreg", "-rd1 -c IOPlatformExpertDevice")
                    { RedirectStandardOutput = true, UseShellExecute = false })!;
                var saida = p.StandardOutput.ReadToEnd();
                p.WaitForExit(5000);
                var linha = saida.Split('\n').FirstOrDefault(l => l.Contains("IOPlatformUUID"));
                if (linha != null) return linha.Split('"').Reverse().Skip(1).First();
            }
            else // Linux
            {
                foreach (var f in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
                    if (File.Exists(f) && File.ReadAllText(f).Trim() is { Length: > 0 } m) return m;
            }
        }
        catch { /* cai no fallback abaixo */ }

        // Reserva quando a leitura falha.
        return "reserva:" + Environment.MachineName;
    }

    /// <summary>Estrutura + dígito de controle, ANTES do POST — erro de digitação é rejeitado aqui, sem rede.</summary>
    public static string? NormalizarChave(string entrada)
    {
        if (string.IsNullOrWhiteSpace(entrada)) return null;
        var s = new string(entrada.Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();
        if (s.Length < 4 || !s.Take(3).All(c => c >= 'A' && c <= 'Z')) return null;
        var prefixo = s[..3];
        var corpo = s[3..].Replace("-", "").Replace('O', '0').Replace('I', '1').Replace('L', '1');
        if (corpo.Length != 20 || corpo.Any(c => Crockford.IndexOf(c) < 0)) return null;

        var base19 = prefixo + "-" + corpo[..19];
        var hash = SHA256.HashData(Encoding.ASCII.GetBytes(base19));
        if (Crockford[hash[0] >> 3] != corpo[19]) return null;
        return prefixo + "-" + string.Join("-", Enumerable.Range(0, 4).Select(i => corpo.Substring(i * 5, 5)));
    }

    /// <summary>Chave guardada no computador.</summary>
    public string? ChaveGuardada => LerArquivo()?.Chave;

    /// <summary>Envia a chave e guarda a licença.</summary>
    public async Task<LicencaEvvoTro> AtivarAsync(string chaveDigitada, string? nomeComputador = null, CancellationToken ct = default)
    {
        var chave = NormalizarChave(chaveDigitada)
            ?? throw new ErroAtivacao("chave_invalida", "A chave não está no formato correto. Confira a digitação.");

        var corpo = await ChamarAsync("ativar", new
        {
            chave,
            software = _software,
            maquina = IdMaquina(_software),
            computador = nomeComputador ?? Environment.MachineName,
            so = RuntimeInformation.OSDescription,
            versao = _versaoApp,
        }, ct);

        var licencaAssinada = corpo.GetProperty("licenca").GetString()!;
        var verif = Conferir(licencaAssinada);
        if (!verif.Valida)
            throw new ErroAtivacao("licenca_invalida", verif.Mensagem);

        // SÓ aqui a licença é gravada
        Guardar(new ArquivoLicenca { Chave = chave, Licenca = licencaAssinada, UltimoUso = DateTime.UtcNow });
        return verif.Licenca!;
    }

    /// <summary>
    /// Revalidação: recusas definitivas do portal apagam a licença local; sem conexão ou erro do servidor
    /// a licença é mantida e conferida localmente.
    /// </summary>
    public async Task<ResultadoVerificacao> RevalidarAsync(CancellationToken ct = default)
    {
        var arq = LerArquivo();
        if (arq is null)
            return Resultado(SituacaoLicenca.SemLicenca, null, "Este computador ainda não foi ativado.");

        try
        {
            var corpo = await ChamarAsync("validar", new
            {
                chave = arq.Chave,
                software = _software,
                maquina = IdMaquina(_software),
                versao = _versaoApp,
            }, ct);

            var licencaAssinada = corpo.GetProperty("licenca").GetString()!;
            var verif = Conferir(licencaAssinada);
            if (verif.Valida)
                Guardar(new ArquivoLicenca { Chave = arq.Chave, Licenca = licencaAssinada, UltimoUso = DateTime.UtcNow });
            return verif;
        }
        catch (ErroAtivacao ex) when (ex.Codigo is "licenca_revogada" or "licenca_expirada" or "nao_ativada" or "chave_inexistente" or "software_divergente")
        {
            Apagar(); // as recusas definitivas removem a licença local
            var situacao = ex.Codigo switch
            {
                "licenca_revogada" => SituacaoLicenca.Revogada,
                "licenca_expirada" => SituacaoLicenca.Vencida,
                "nao_ativada" => SituacaoLicenca.NaoAtivadaNoServidor,
                _ => SituacaoLicenca.SemLicenca, // chave_inexistente · software_divergente
            };
            return Resultado(situacao, null, ex.Message);
        }
        catch (ErroAtivacao ex) when (ex.Codigo is "sem_conexao" or "erro_interno" or "muitas_requisicoes")
        {
            // A licença NÃO é apagada; vale a conferência local
            var local = VerificarLocal();
            return new ResultadoVerificacao { Situacao = local.Situacao, Licenca = local.Licenca,
                Mensagem = local.Mensagem, Offline = true };
        }
    }

    /// <summary>Desativar só remove a licença local depois que o servidor confirma a liberação.</summary>
    public async Task DesativarAsync(CancellationToken ct = default)
    {
        var arq = LerArquivo();
        if (arq is null) return;
        try
        {
            await ChamarAsync("desativar", new { chave = arq.Chave, software = _software, maquina = IdMaquina(_software) }, ct);
        }
        catch (ErroAtivacao ex) when (ex.Codigo == "nao_ativada") { /* já estava liberado — segue */ }
        // sem_conexao e recusas propagam: a licença fica até o servidor confirmar a liberação

        Apagar();
    }

    // ---- cliente HTTP -------------------------------------------------------

    /// <summary>Sucesso = JSON <c>{ok:true, ...}</c>; toda falha vem como <c>{ok:false, erro:{codigo,
    /// mensagem}}</c>. Mensagens em português saem prontas para o cliente.</summary>
    private async Task<JsonElement> ChamarAsync(string acao, object corpo, CancellationToken ct)
    {
        HttpResponseMessage r;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, $"{_urlBase}/api/v1/{acao}");
            req.Content = new StringContent(JsonSerializer.Serialize(corpo), Encoding.UTF8, "application/json");
            req.Headers.UserAgent.ParseAdd($"EvvoTro-{_software}/{(_versaoApp.Length > 0 ? _versaoApp : "0")}");
            r = await _http.SendAsync(req, ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            throw new ErroAtivacao("sem_conexao", "Sem conexão com o servidor de ativação. Verifique a internet.");
        }

        using (r)
        {
            var texto = await r.Content.ReadAsStringAsync(ct);
            JsonElement json;
            try { json = JsonDocument.Parse(texto).RootElement.Clone(); }
            catch (JsonException) { throw new ErroAtivacao("erro_interno", "Resposta inesperada do servidor de ativação."); }

            if (json.TryGetProperty("ok", out var ok) && ok.GetBoolean())
                return json;

            var erro = json.GetProperty("erro");
            throw new ErroAtivacao(erro.GetProperty("codigo").GetString() ?? "erro",
                erro.GetProperty("mensagem").GetString() ?? "Erro.");
        }
    }

    // ---- conferência local da licença assinada ------------------------------

    /// <summary>
    /// Re-confere a assinatura e as regras LOCAIS de uma licença já assinada pelo portal — é o que
    /// faz o programa abrir offline e detecta alterações feitas no arquivo.
    /// </summary>
    public ResultadoVerificacao Conferir(string token)
    {
        var partes = token.Split('.');
        if (partes.Length != 2)
            return Resultado(SituacaoLicenca.AssinaturaInvalida, null, "Licença inválida.");

        try
        {
            using var ec = ECDsa.Create();
            ec.ImportFromPem(_chavePublicaPem);
            // se a assinatura não bate com a chave pública, é licença adulterada/forjada
            if (!ec.VerifyData(Encoding.ASCII.GetBytes(partes[0]), B64Url(partes[1]),
                    HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
                return Resultado(SituacaoLicenca.AssinaturaInvalida, null, "Licença inválida ou adulterada.");
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            return Resultado(SituacaoLicenca.AssinaturaInvalida, null, "Licença inválida.");
        }

        LicencaEvvoTro? lic;
        try { lic = JsonSerializer.Deserialize<LicencaEvvoTro>(B64Url(partes[0])); }
        catch (JsonException) { lic = null; }

        if (lic is null || lic.Formato != 1)
            return Resultado(SituacaoLicenca.FormatoDesconhecido, null,
                "Licença de um formato que esta versão não conhece. Atualize o programa.");

        if (lic.Software != _software)
            return Resultado(SituacaoLicenca.OutroSoftware, lic, "Esta licença é de outro software.");

        if (!string.Equals(lic.Maquina, IdMaquina(_software), StringComparison.OrdinalIgnoreCase))
            return Resultado(SituacaoLicenca.OutroComputador, lic, "Esta licença foi ativada em outro computador. Ative a chave neste.");

        if (lic.ValidadeData is { } validade && DateTime.Now.Date > validade.Date)
            return Resultado(SituacaoLicenca.Vencida, lic, $"A licença venceu em {validade:dd/MM/yyyy}. Fale com a EvvoTro para renovar.");

        if (DateTime.UtcNow > lic.RenovarAte.ToUniversalTime())
            return Resultado(SituacaoLicenca.RenovacaoAtrasada, lic, "Conecte o computador à internet para confirmar a licença.");

        return Resultado(SituacaoLicenca.Valida, lic, "Licença válida.");
    }

    /// <summary>Confere a licença guardada SEM rede.</summary>
    public ResultadoVerificacao VerificarLocal()
    {
        var arq = LerArquivo();
        if (arq is null)
            return Resultado(SituacaoLicenca.SemLicenca, null, "Este computador ainda não foi ativado.");

        if (DateTime.UtcNow < arq.UltimoUso.AddDays(-1))
            return Resultado(SituacaoLicenca.RelogioAtrasado, null, "A data do computador está atrasada. Acerte o relógio e abra de novo.");

        var verif = Conferir(arq.Licenca);
        if (verif.Valida && DateTime.UtcNow > arq.UltimoUso) // relógio avança → rola o último uso
        {
            arq.UltimoUso = DateTime.UtcNow;
            Guardar(arq);
        }
        return verif;
    }

    // ---- arquivo guardado ---------------------------------------------------

    private sealed class ArquivoLicenca
    {
        [JsonPropertyName("chave")] public string Chave { get; set; } = "";
        [JsonPropertyName("licenca")] public string Licenca { get; set; } = "";
        [JsonPropertyName("ultimo_uso")] public DateTime UltimoUso { get; set; }
    }

    private ArquivoLicenca? LerArquivo()
    {
        try { return File.Exists(_arquivo) ? JsonSerializer.Deserialize<ArquivoLicenca>(File.ReadAllText(_arquivo)) : null; }
        catch { return null; }
    }

    private void Guardar(ArquivoLicenca a)
    {
        // gravação atômica: nunca se fica sem licença no meio da escrita
        var tmp = _arquivo + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(a));
        File.Move(tmp, _arquivo, overwrite: true);
    }

    private void Apagar() { try { File.Delete(_arquivo); } catch { } }

    private static ResultadoVerificacao Resultado(SituacaoLicenca s, LicencaEvvoTro? l, string m)
        => new() { Situacao = s, Licenca = l, Mensagem = m };

    private static byte[] B64Url(string t)
    {
        var s = t.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s + new string('=', (4 - s.Length % 4) % 4));
    }
}
