using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace JalroRio.Tests;

/// <summary>O programa iniciado como no README, com a licença em vigor.</summary>
public sealed class InicioTests : IClassFixture<Programa>
{
    private readonly Programa _app;
    public InicioTests(Programa app) => _app = app;

    [Fact]
    public async Task Inicio_EnderecoTokenHostEOrigem()
    {
        Assert.Matches(@"^http://127\.0\.0\.1:\d+/\?t=[0-9a-f]{48}$", _app.Url);
        using var semToken = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });
        var entrada = await semToken.GetAsync(_app.Url);
        Assert.Equal(HttpStatusCode.Redirect, entrada.StatusCode);
        Assert.Contains("forja_t=", entrada.Headers.GetValues("Set-Cookie").Single());
        Assert.Equal(HttpStatusCode.OK, (await semToken.GetAsync($"http://127.0.0.1:{_app.Porta}/api/vivo")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await semToken.GetAsync($"http://127.0.0.1:{_app.Porta}/api/estado")).StatusCode);

        var outroHost = new HttpRequestMessage(HttpMethod.Get, "/api/vivo");
        outroHost.Headers.Host = "exemplo.local:" + _app.Porta;
        Assert.Equal(HttpStatusCode.MisdirectedRequest, (await _app.Http.SendAsync(outroHost)).StatusCode);
        var origem = new HttpRequestMessage(HttpMethod.Post, "/api/ping");
        origem.Headers.Add("Origin", "http://malicioso.local");
        Assert.Equal(HttpStatusCode.Forbidden, (await _app.Http.SendAsync(origem)).StatusCode);

        var estado = await _app.Json(HttpMethod.Get, "/api/estado");
        Assert.True(estado.GetProperty("motor").GetProperty("disponivel").GetBoolean(), estado.GetProperty("motor").ToString());
        Assert.Equal("SemLicenca", estado.GetProperty("licenca").GetProperty("situacao").GetString());
    }

    [Fact]
    public async Task Pagina_CarregaOScript()
    {
        var pagina = await _app.Http.GetStringAsync("/");
        Assert.Contains("<script src=\"app.js\"", pagina);
        var script = await _app.Http.GetAsync("/app.js");
        Assert.Equal("text/javascript", script.Content.Headers.ContentType!.MediaType);
        Assert.Contains("/api/tarefas", await script.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Licenca_BloqueiaArquivosETarefas()
    {
        var envio = await _app.Http.PostAsync("/api/arquivos?nome=a.pdf", new ByteArrayContent([1, 2, 3]));
        Assert.Equal(HttpStatusCode.Forbidden, envio.StatusCode);
        Assert.Equal("O JalroRio precisa estar ativado para uso.", (await envio.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("mensagem").GetString());
        var tarefa = await _app.Http.PostAsJsonAsync("/api/tarefas", new { ferramenta = "juntar" });
        Assert.Equal(HttpStatusCode.Forbidden, tarefa.StatusCode);
    }

    [Fact]
    public async Task Configuracoes_SalvaNormalizadaERecusaPastaInvalida()
    {
        var pasta = Apoio.Temp();
        var r = await _app.Json(HttpMethod.Post, "/api/config", new { pastaSaida = pasta, retencaoHoras = 0, tema = "roxo" });
        Assert.True(r.GetProperty("ok").GetBoolean());
        Assert.Equal(1, r.GetProperty("config").GetProperty("retencaoHoras").GetInt32());
        Assert.Equal("sistema", r.GetProperty("config").GetProperty("tema").GetString());
        var salvo = JsonDocument.Parse(File.ReadAllText(Path.Combine(_app.Dados, "EvvoTro", "forja", "config.json"))).RootElement;
        Assert.Equal(pasta, salvo.GetProperty("PastaSaida").GetString());

        var arquivo = Path.Combine(Apoio.Temp(), "arquivo");
        File.WriteAllText(arquivo, "x");
        var ruim = await _app.Json(HttpMethod.Post, "/api/config", new { pastaSaida = Path.Combine(arquivo, "sub") });
        Assert.False(ruim.GetProperty("ok").GetBoolean());
        Assert.StartsWith("Não foi possível usar essa pasta de saída", ruim.GetProperty("mensagem").GetString());
    }

    [Fact]
    public async Task Diagnostico_ELimpeza()
    {
        var d = await _app.Json(HttpMethod.Get, "/api/diagnostico");
        Assert.True(d.GetProperty("fontes").GetProperty("faces").GetInt32() > 0);
        Assert.True(d.GetProperty("fontes").GetProperty("familias").GetInt32() > 0);

        var velho = Directory.CreateDirectory(Path.Combine(_app.Dados, "EvvoTro", "forja", "trabalho", "entradas", "velho")).FullName;
        File.WriteAllBytes(Path.Combine(velho, "a.pdf"), new byte[100]);
        var l = await _app.Json(HttpMethod.Post, "/api/limpeza");
        Assert.True(l.GetProperty("ok").GetBoolean());
        Assert.True(l.GetProperty("itens").GetInt32() >= 1);
        Assert.True(l.GetProperty("bytes").GetInt64() >= 100);
        Assert.False(Directory.Exists(velho));
    }
}
