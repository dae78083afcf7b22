using System.Diagnostics;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Forja.App.Servicos;
using Forja.Core.Fontes;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using SkiaSharp;

namespace JalroRio.Tests;

internal static class Apoio
{
    /// <summary>Dados do app (Pastas.Dados) numa pasta temporária, antes de qualquer teste.</summary>
    [ModuleInitializer]
    internal static void IsolarDados() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Temp());

    public static string Temp() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "jalrorio-testes", Guid.NewGuid().ToString("N")[..12])).FullName;

    /// <summary>PDF de <paramref name="paginas"/> páginas A4 com uma linha de texto em cada; opcionalmente com senha ou assinado.</summary>
    public static string Pdf(int paginas, string? senha = null, bool assinado = false, Action<SKCanvas, int>? desenho = null, string nome = "doc.pdf", int largura = 595)
    {
        var caminho = Path.Combine(Temp(), nome);
        using (var fs = File.Create(caminho))
        using (var doc = SKDocument.CreatePdf(fs))
        using (var fonte = new SKFont(CatalogoFontes.Padrao.Buscar("DejaVu Sans", false, false, out _), 18))
            for (int i = 1; i <= paginas; i++)
            {
                var c = doc.BeginPage(largura, 842);
                if (desenho is null) c.DrawText($"Linha da pagina {i}", 72, 100, SKTextAlign.Left, fonte, new SKPaint { Color = SKColors.Black });
                else desenho(c, i);
                doc.EndPage();
            }
        if (senha is null && !assinado) return caminho;
        using var d = PdfReader.Open(caminho, PdfDocumentOpenMode.Modify);
        if (assinado)
        {
            var sig = new PdfDictionary(d);
            sig.Elements["/Type"] = new PdfName("/Sig");
            d.Internals.AddObject(sig);
            var campo = new PdfDictionary(d);
            campo.Elements["/FT"] = new PdfName("/Sig");
            campo.Elements["/T"] = new PdfString("Assinatura");
            campo.Elements["/V"] = sig.Reference;
            d.Internals.AddObject(campo);
            var form = new PdfDictionary(d);
            form.Elements["/Fields"] = new PdfArray(d, campo.Reference!);
            d.Internals.Catalog.Elements["/AcroForm"] = form;
        }
        if (senha is not null) { d.SecuritySettings.UserPassword = senha; d.SecuritySettings.OwnerPassword = senha; }
        d.Save(caminho);
        return caminho;
    }

    /// <summary>Imagem codificada: metade esquerda vermelha, metade direita azul (transparente se <paramref name="alfa"/>).</summary>
    public static byte[] Imagem(int w, int h, SKEncodedImageFormat formato, bool alfa = false)
    {
        using var bmp = new SKBitmap(w, h);
        using (var c = new SKCanvas(bmp))
        {
            c.Clear(alfa ? SKColors.Transparent : SKColors.Blue);
            c.DrawRect(0, 0, w / 2, h, new SKPaint { Color = SKColors.Red });
        }
        return bmp.Encode(formato, 90).ToArray();
    }

    /// <summary>Acrescenta ao JPEG um bloco EXIF com a orientação dada.</summary>
    public static byte[] ComOrientacao(byte[] jpeg, byte orientacao)
    {
        byte[] exif = [0xFF, 0xE1, 0, 34, (byte)'E', (byte)'x', (byte)'i', (byte)'f', 0, 0,
            (byte)'M', (byte)'M', 0, 42, 0, 0, 0, 8, 0, 1, 0x01, 0x12, 0, 3, 0, 0, 0, 1, 0, orientacao, 0, 0, 0, 0, 0, 0];
        return [.. jpeg[..2], .. exif, .. jpeg[2..]];
    }

    public static async Task<ArquivoEntrada> Receber(Armazem armazem, string caminho, string? nome = null)
    {
        await using var fs = File.OpenRead(caminho);
        return await armazem.ReceberAsync(nome ?? Path.GetFileName(caminho), fs, CancellationToken.None);
    }

    public static async Task<ArquivoEntrada> Receber(Armazem armazem, byte[] dados, string nome)
        => await armazem.ReceberAsync(nome, new MemoryStream(dados), CancellationToken.None);
}

/// <summary>Armazem e GerenciadorTarefas ligados como no Program, com a saída numa pasta temporária.</summary>
public sealed class Bancada
{
    public Armazem Armazem { get; } = new();
    public Configuracoes Config { get; } = new() { PastaSaida = Apoio.Temp() };
    public GerenciadorTarefas Tarefas { get; }
    public Bancada() => Tarefas = new GerenciadorTarefas(Armazem, () => Config);

    public async Task<List<ArquivoEntrada>> Receber(params string[] caminhos)
    {
        var lista = new List<ArquivoEntrada>();
        foreach (var c in caminhos) lista.Add(await Apoio.Receber(Armazem, c));
        return lista;
    }

    public Tarefa Iniciar(string ferramenta, IEnumerable<ArquivoEntrada> a, object? opcoes = null, string? senha = null, IEnumerable<ArquivoEntrada>? b = null)
        => Tarefas.Iniciar(new PedidoTarefa
        {
            Ferramenta = ferramenta, Arquivos = a.Select(x => x.Id).ToList(), ArquivosB = (b ?? []).Select(x => x.Id).ToList(),
            Opcoes = JsonSerializer.SerializeToElement(opcoes ?? new { }), Senha = senha,
        });

    /// <summary>Inicia e consulta a tarefa até o fim.</summary>
    public async Task<Tarefa> Rodar(string ferramenta, IEnumerable<ArquivoEntrada> a, object? opcoes = null, string? senha = null, IEnumerable<ArquivoEntrada>? b = null)
    {
        var t = Iniciar(ferramenta, a, opcoes, senha, b);
        for (int i = 0; i < 1200 && t.Estado == "executando"; i++) await Task.Delay(100);
        return t;
    }

    /// <summary>Resumo para as mensagens de falha.</summary>
    public static string Json(Tarefa t) => JsonSerializer.Serialize(t.Json(), JsonSerializerOptions.Web);
}

/// <summary>O stand-in do portal (stubs/PortalEvvoTro.cs), servindo os arquivos de <see cref="Pasta"/>,
/// e o programa apontado para ele.</summary>
public sealed class Portal : IDisposable
{
    private readonly Process _p;
    public string Pasta { get; } = Apoio.Temp();
    public string Url { get; }
    public Programa App { get; }

    public Portal()
    {
        var raiz = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(raiz, "stubs"))) raiz = Path.GetDirectoryName(raiz)!;
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, WorkingDirectory = raiz };
        foreach (var a in new[] { "run", "stubs/PortalEvvoTro.cs", "--", "--pasta", Pasta }) psi.ArgumentList.Add(a);
        _p = Process.Start(psi)!;
        Url = _p.StandardOutput.ReadLine() ?? throw new InvalidOperationException("o stand-in do portal não iniciou");
        App = new Programa(Url);
    }

    public void Dispose() { App.Dispose(); try { _p.Kill(true); } catch (InvalidOperationException) { } _p.Dispose(); }
}

/// <summary>O programa como o README o inicia (--sem-janela), com a licença exigida e os dados numa pasta temporária.</summary>
public sealed class Programa : IDisposable
{
    private readonly Process _p;
    public string Dados { get; } = Apoio.Temp();
    public string Url { get; }
    public int Porta { get; }
    public HttpClient Http { get; }

    /// <summary>Portal num endereço local sem servidor: o início não sai desta máquina.</summary>
    public Programa() : this("http://127.0.0.1:9") { }

    internal Programa(string portal)
    {
        var pasta = Directory.CreateDirectory(Path.Combine(Dados, "EvvoTro", "forja")).FullName;
        File.WriteAllText(Path.Combine(pasta, "config.json"), JsonSerializer.Serialize(new { PastaSaida = Apoio.Temp() }));
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "JalroRio.dll"));
        psi.ArgumentList.Add("--sem-janela");
        psi.Environment["XDG_DATA_HOME"] = Dados;
        psi.Environment["FORJA_EXIGIR_LICENCA"] = "1";
        psi.Environment["FORJA_URL_LICENCAS"] = portal + "/ativacao/public";
        psi.Environment["FORJA_URL_DOWNLOADS"] = portal + "/download/forja/";
        _p = Process.Start(psi)!;
        Url = _p.StandardOutput.ReadLine() ?? throw new InvalidOperationException("o programa não escreveu o endereço");
        Porta = new Uri(Url).Port;
        Http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{Porta}") };
        Http.DefaultRequestHeaders.Add("X-Forja-Token", Url[(Url.IndexOf("?t=") + 3)..]);
    }

    public async Task<JsonElement> Json(HttpMethod metodo, string rota, object? corpo = null)
    {
        using var r = await Http.SendAsync(new HttpRequestMessage(metodo, rota) { Content = corpo is null ? null : JsonContent.Create(corpo) });
        return await r.Content.ReadFromJsonAsync<JsonElement>();
    }

    public void Dispose() { try { _p.Kill(true); } catch (InvalidOperationException) { } _p.Dispose(); }
}
