// STAND-IN do portal EvvoTro (licenças e downloads), que não pode ser alcançado daqui. Não é o portal real:
// - API de licenças: todo POST .../api/v1/{acao} recebe a recusa do portal, {ok:false, erro:{codigo, mensagem}},
//   com o código "chave_inexistente". Nunca emite licença.
// - Downloads: serve, como estão, os arquivos de uma pasta (versao.txt, SHA256SUMS, o instalador), pelo nome.
// Uso: dotnet run stubs/PortalEvvoTro.cs -- --pasta <pasta> [--porta N]   (escreve o endereço em que ouve)
#:sdk Microsoft.NET.Sdk.Web
#:property PublishAot=false

string Arg(string nome, string padrao) => Array.IndexOf(args, nome) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : padrao;
var pasta = Path.GetFullPath(Arg("--pasta", "."));
var construtor = WebApplication.CreateBuilder();
construtor.Logging.ClearProviders();
var app = construtor.Build();
app.Urls.Add($"http://127.0.0.1:{Arg("--porta", "0")}");

app.MapPost("/{**caminho}", (string caminho) => caminho.Contains("api/v1/")
    ? Results.Json(new { ok = false, erro = new { codigo = "chave_inexistente", mensagem = "Chave não encontrada no portal (servidor de testes)." } })
    : Results.NotFound());

app.MapGet("/{**caminho}", (string? caminho) =>
{
    var arquivo = Path.Combine(pasta, Path.GetFileName(caminho ?? ""));
    return File.Exists(arquivo) ? Results.File(arquivo, "application/octet-stream") : Results.NotFound();
});

app.Start();
Console.WriteLine(app.Urls.First());
app.WaitForShutdown();
