using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using EvvoTro.Ativacao;
using Forja.App.Licenca;

namespace JalroRio.Tests;

/// <summary>Licença e atualização contra o stand-in do portal, com o programa iniciado como no README.</summary>
public sealed class PortalTests : IClassFixture<Portal>
{
    private readonly Portal _portal;
    public PortalTests(Portal portal) => _portal = portal;

    /// <summary>Uma chave bem formada (o dígito de controle confere); o portal é quem decide se ela existe.</summary>
    private static string ChaveBemFormada(string prefixo)
    {
        const string crockford = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
        var corpo = "ABCDE12345FGHJK6789";
        var digito = crockford[SHA256.HashData(Encoding.ASCII.GetBytes(prefixo + "-" + corpo))[0] >> 3];
        return $"{prefixo}-{corpo[..5]}-{corpo[5..10]}-{corpo[10..15]}-{corpo[15..]}{digito}";
    }

    private static AtivacaoEvvoTro Ativacao(string url, string pasta) => new(ServicoLicenca.Software, ServicoLicenca.ChavePublicaPem, url, "1.0.0", pasta);

    [Fact]
    public async Task Ativacao_RecusadaPeloPortalOutroSoftwareESemConexao()
    {
        var r = await _portal.App.Json(HttpMethod.Post, "/api/licenca/ativar", new { chave = ChaveBemFormada("FRJ") });
        Assert.False(r.GetProperty("ok").GetBoolean());
        Assert.Equal("Chave não encontrada no portal (servidor de testes).", r.GetProperty("mensagem").GetString());
        Assert.Equal("SemLicenca", r.GetProperty("licenca").GetProperty("situacao").GetString());
        var outro = await _portal.App.Json(HttpMethod.Post, "/api/licenca/ativar", new { chave = ChaveBemFormada("ABC") });
        Assert.Equal("Esta chave é de outro software. As chaves do JalroRio começam com FRJ-.", outro.GetProperty("mensagem").GetString());

        var semPortal = await Assert.ThrowsAsync<ErroAtivacao>(() => Ativacao("http://127.0.0.1:9", Apoio.Temp()).AtivarAsync(ChaveBemFormada("FRJ")));
        Assert.Equal("Sem conexão com o servidor de ativação. Verifique a internet.", semPortal.Message);
    }

    [Fact]
    public async Task Revalidacao_ApagaARecusadaEGuardaSemConexao()
    {
        var r = await _portal.App.Json(HttpMethod.Post, "/api/licenca/revalidar");
        Assert.Equal("SemLicenca", r.GetProperty("licenca").GetProperty("situacao").GetString());
        var d = await _portal.App.Json(HttpMethod.Post, "/api/licenca/desativar");
        Assert.True(d.GetProperty("ok").GetBoolean());

        string Guardada(string pasta)
        {
            var arquivo = Path.Combine(pasta, "licenca.json");
            File.WriteAllText(arquivo, JsonSerializer.Serialize(new { chave = ChaveBemFormada("FRJ"), licenca = "abc.def", ultimo_uso = DateTime.UtcNow }));
            return arquivo;
        }
        var semConexao = Apoio.Temp();
        var mantida = Guardada(semConexao);
        Assert.True((await Ativacao("http://127.0.0.1:9", semConexao).RevalidarAsync()).Offline);
        Assert.True(File.Exists(mantida));
        var recusada = Apoio.Temp();
        var apagada = Guardada(recusada);
        Assert.Equal(SituacaoLicenca.SemLicenca, (await Ativacao(_portal.Url, recusada).RevalidarAsync()).Situacao);
        Assert.False(File.Exists(apagada));
    }

    [Fact]
    public void RegrasDaChaveEDaLicenca()
    {
        var chave = ChaveBemFormada("FRJ");
        var digitada = " " + chave.ToLowerInvariant().Replace("-", " ").Replace('0', 'o').Replace('1', 'l') + " ";
        Assert.Equal(chave, AtivacaoEvvoTro.NormalizarChave(digitada));
        Assert.Equal(chave, AtivacaoEvvoTro.NormalizarChave(chave.Replace('1', 'I')));
        var errada = chave[..^1] + (chave[^1] == '0' ? '1' : '0');
        Assert.Null(AtivacaoEvvoTro.NormalizarChave(errada));
        Assert.Null(AtivacaoEvvoTro.NormalizarChave(chave[..^6]));

        var a = Ativacao("http://127.0.0.1:9", Apoio.Temp());
        Assert.Equal(SituacaoLicenca.AssinaturaInvalida, a.Conferir("uma.duas.tres").Situacao);
        Assert.Equal("Licença inválida ou adulterada.", a.Conferir("eyJ2IjoxfQ.MEUCIQDmz2sjbmO6").Mensagem);
    }

    [Fact]
    public async Task Atualizacao_VersaoNovaIgualSemServidorEInstalar()
    {
        File.WriteAllText(Path.Combine(_portal.Pasta, "versao.txt"), "9.9.9\n");
        var nova = await _portal.App.Json(HttpMethod.Post, "/api/atualizacao/verificar");
        Assert.Equal(("9.9.9", true), (nova.GetProperty("disponivel").GetString(), nova.GetProperty("haNova").GetBoolean()));
        File.WriteAllText(Path.Combine(_portal.Pasta, "versao.txt"), "0.0.1\n");
        Assert.False((await _portal.App.Json(HttpMethod.Post, "/api/atualizacao/verificar")).GetProperty("haNova").GetBoolean());

        using var semServidor = new Programa();
        var falha = await semServidor.Json(HttpMethod.Post, "/api/atualizacao/verificar");
        Assert.Equal((false, "Não foi possível verificar agora (sem conexão com o portal)."), (falha.GetProperty("sucesso").GetBoolean(), falha.GetProperty("mensagem").GetString()));
        var instalar = await _portal.App.Json(HttpMethod.Post, "/api/atualizacao/instalar");
        Assert.False(instalar.GetProperty("ok").GetBoolean());
        Assert.StartsWith("No macOS e no Linux, atualize pelo Terminal: curl", instalar.GetProperty("mensagem").GetString());
    }
}
