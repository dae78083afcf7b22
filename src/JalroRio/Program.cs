using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Forja.App;
using Forja.App.Licenca;
using Forja.App.Servicos;
using Forja.Core.Fontes;
using Forja.Core.Pdf;
using Forja.Core.Render;
using Microsoft.AspNetCore.Http.Features;

// Forja local — **um só executável**.
// Modo app (padrão): sobe a API e abre a janela do aplicativo. O aplicativo detecta a
//   janela fechada e se encerra.
// Modo --sem-janela: sobe a API e apenas escreve o endereço de acesso no console.
internal class Program
{
    private static async Task Main(string[] args)
    {
        var versao = typeof(Program).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                         ?.InformationalVersion?.Split('+')[0] ?? "1.0.0";
        bool semJanela = args.Contains("--sem-janela");
        int portaPedida = 0;
        for (int i = 0; i < args.Length - 1; i++)
            if (args[i] == "--porta") int.TryParse(args[i + 1], out portaPedida);

        if (!semJanela)
        {
            var ja = Instancia.Existente();
            if (ja.HasValue)
            {
                Janela.Abrir($"http://127.0.0.1:{ja.Value.porta}/?t={ja.Value.token}");
                Janela.AguardarAjuste(TimeSpan.FromSeconds(20));
                return;
            }
        }
        Log.Escrever($"JalroRio {versao} iniciando ({Sistema.NomePlataforma})");

        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        var config = Configuracoes.Carregar();
        var armazem = new Armazem();
        var tarefas = new GerenciadorTarefas(armazem, () => config);
        var previa = new ServicoPrevia(armazem);
        var licenca = new ServicoLicenca(versao);
        var atualizador = new Atualizador(versao);
        var vida = new Vida();

        _ = Task.Run(() => Armazem.Limpar(TimeSpan.FromHours(config.RetencaoHoras)));
        _ = Task.Run(() => { try { _ = CatalogoFontes.Padrao.TotalFaces; } catch (Exception ex) { Log.Escrever("fontes: " + ex.Message); } });

        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { Args = [], ContentRootPath = AppContext.BaseDirectory });
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k =>
        {
            k.Listen(IPAddress.Loopback, portaPedida);
            k.Limits.MaxRequestBodySize = null;          // uploads grandes
            k.Limits.MinRequestBodyDataRate = null;      // conexões lentas não caem
            k.AddServerHeader = false;
        });
        builder.Services.Configure<FormOptions>(o => o.MultipartBodyLengthLimit = long.MaxValue);
        builder.Services.ConfigureHttpJsonOptions(o =>
            o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.CamelCase);
        var app = builder.Build();

        // só aceita exatamente 127.0.0.1 ou localhost na porta real.
        static string hostEsperado(Vida vida) => $"127.0.0.1:{vida.Porta}";

        app.Use(async (ctx, next) =>
        {
            string host = ctx.Request.Host.Value ?? "";
            if (host != hostEsperado(vida) && host != $"localhost:{vida.Porta}") { ctx.Response.StatusCode = 421; return; }
            ctx.Response.Headers["X-Content-Type-Options"] = "nosniff";
            ctx.Response.Headers["Referrer-Policy"] = "no-referrer";

            string caminho = ctx.Request.Path.Value ?? "/";
            if (caminho == "/" && ctx.Request.Query.TryGetValue("t", out var tq)
                && CryptographicOperations.FixedTimeEquals(System.Text.Encoding.ASCII.GetBytes(tq.ToString()), System.Text.Encoding.ASCII.GetBytes(token)))
            {
                ctx.Response.Cookies.Append("forja_t", token, new CookieOptions { HttpOnly = true, SameSite = SameSiteMode.Strict, Path = "/", IsEssential = true });
                ctx.Response.Redirect("/");
                return;
            }
            bool logado = (ctx.Request.Cookies.TryGetValue("forja_t", out var ct) && ct == token)
                       || (ctx.Request.Headers.TryGetValue("X-Forja-Token", out var ht) && ht == token);

            if (caminho.StartsWith("/api/", StringComparison.Ordinal))
            {
                if (caminho == "/api/vivo") { await next(); return; }
                if (!logado) { ctx.Response.StatusCode = 401; return; }
                string origem = ctx.Request.Headers.Origin.ToString();
                if (!HttpMethods.IsGet(ctx.Request.Method) && origem.Length > 0
                    && origem != ("http://" + hostEsperado(vida)) && origem != $"http://localhost:{vida.Porta}")
                { ctx.Response.StatusCode = 403; return; }
            }
            else if (caminho == "/" || caminho == "/index.html")
            {
                if (!logado)
                {
                    ctx.Response.ContentType = "text/html; charset=utf-8";
                    await ctx.Response.WriteAsync("<!doctype html><meta charset=utf-8><title>JalroRio</title>" +
                        "<body style=\"font-family:sans-serif;padding:40px\">Abra o JalroRio pelo atalho do programa.</body>");
                    return;
                }
            }
            await next();
        });

        var asm = typeof(Program).Assembly;
        var recursos = asm.GetManifestResourceNames().Where(n => n.StartsWith("ui/", StringComparison.Ordinal)).ToHashSet();
        app.MapGet("/{**arquivo}", (string? arquivo, HttpContext ctx) =>
        {
            string rel = string.IsNullOrEmpty(arquivo) ? "index.html" : arquivo.Replace('\\', '/');
            string recurso = "ui/" + rel;
            if (!recursos.Contains(recurso)) { recurso = "ui/index.html"; rel = "index.html"; }
            ctx.Response.Headers.CacheControl = rel == "index.html" ? "no-store" : "public, max-age=3600";
            if (rel == "index.html")
                ctx.Response.Headers["Content-Security-Policy"] = "default-src 'self'; img-src 'self' blob: data:; " +
                    "style-src 'self' 'unsafe-inline'; script-src 'self'; connect-src 'self'; font-src 'self'; " +
                    "frame-ancestors 'none'";
            string ext = Path.GetExtension(rel).ToLowerInvariant();
            string mime = ext switch
            {
                ".html" => "text/html; charset=utf-8",
                ".css" => "text/css; charset=utf-8",
                ".js" => "text/javascript; charset=utf-8",
                ".svg" => "image/svg+xml",
                ".png" => "image/png",
                ".ico" => "image/x-icon",
                ".woff2" => "font/woff2",
                ".json" or ".webmanifest" => "application/manifest+json",
                _ => "application/octet-stream"
            };
            return Results.Stream(asm.GetManifestResourceStream(recurso)!, mime);
        });

        // ---------- rotas ---------
        bool motorOk = Pdfium.Disponivel(out string motorMsg);
        app.MapGet("/api/vivo", () => Results.Ok(new { vivo = true }));
        app.MapGet("/api/estado", () => Results.Ok(new
        {
            versao,
            plataforma = Sistema.Plataforma,
            nomePlataforma = Sistema.NomePlataforma,
            licenca = licenca.Estado(),
            config,
            motor = new { disponivel = motorOk, mensagem = motorMsg },
            atualizacao = atualizador.Json(),
            tarefasAtivas = tarefas.EmExecucao
        }));
        app.MapPost("/api/ping", () => { vida.Ping(); return Results.Ok(new { ok = true, tarefasAtivas = tarefas.EmExecucao }); });
        app.MapPost("/api/sair", () => { vida.Saiu(); return Results.Ok(); });

        // ---------- licença ---------
        app.MapPost("/api/licenca/ativar", async (HttpContext ctx) =>
        {
            var pedido = await JsonSerializer.DeserializeAsync<JsonElement>(ctx.Request.Body);
            string chave = pedido.TryGetProperty("chave", out var c) ? c.GetString() ?? "" : "";
            var (ok, msg) = await licenca.AtivarAsync(chave);
            return Results.Ok(new { ok, mensagem = msg, licenca = licenca.Estado() });
        });
        app.MapPost("/api/licenca/revalidar", async () =>
        {
            await licenca.RevalidarAsync();
            return Results.Ok(new { ok = licenca.Valida, licenca = licenca.Estado() });
        });
        app.MapPost("/api/licenca/desativar", async () =>
        {
            var r = await licenca.DesativarAsync();
            return Results.Ok(new { ok = r.ok, mensagem = r.msg, licenca = licenca.Estado() });
        });

        // ---------- configuração ---------
        IResult? RequerLicenca()
            => licenca.Valida ? null : Results.Json(new { ok = false, licenca = false, mensagem = "O JalroRio precisa estar ativado para uso." }, statusCode: 403);

        app.MapPost("/api/config", async (HttpContext ctx) =>
        {
            var novo = await JsonSerializer.DeserializeAsync<Configuracoes>(ctx.Request.Body,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (novo == null) return Results.BadRequest();
            novo.Normalizar();
            try { Directory.CreateDirectory(novo.PastaSaida); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            { return Results.Ok(new { ok = false, mensagem = "Não foi possível usar essa pasta de saída: " + ex.Message }); }
            config = novo;
            config.Salvar();
            return Results.Ok(new { ok = true, config });
        });

        // ---------- arquivos de entrada ---------
        static object ArquivoJson(ArquivoEntrada a) => new
        {
            id = a.Id, nome = a.Nome, tamanho = a.Tamanho, tipo = a.Tipo.ToString().ToLowerInvariant(),
            paginas = a.Paginas, protegido = a.Protegido, assinado = a.Assinado, erro = a.Erro
        };

        app.MapPost("/api/arquivos", async (HttpContext ctx) =>
        {
            if (RequerLicenca() is { } bloqueio) return bloqueio;
            var nome = ctx.Request.Query["nome"].ToString();
            if (string.IsNullOrWhiteSpace(nome)) return Results.BadRequest(new { mensagem = "Nome do arquivo ausente." });
            long? corpo = ctx.Request.ContentLength;
            long limite = (long)config.LimiteArquivoMb << 20;
            if (corpo > limite)
                return Results.Json(new { ok = false, mensagem = $"Arquivo acima do limite de {config.LimiteArquivoMb} MB (ajuste em Configurações)." },
                    statusCode: StatusCodes.Status413RequestEntityTooLarge);
            try
            {
                var a = await armazem.ReceberAsync(nome, ctx.Request.Body, ctx.RequestAborted);
                return Results.Ok(new { ok = true, arquivo = ArquivoJson(a) });
            }
            catch (IOException ex)
            {
                return Results.Json(new { ok = false, mensagem = "Falha ao receber o arquivo: " + ex.Message },
                    statusCode: StatusCodes.Status500InternalServerError);
            }
        });

        app.MapDelete("/api/arquivos/{id}", (string id) =>
        {
            var a = armazem.Entrada(id);
            if (a != null) previa.Esquecer(a.Caminho);
            armazem.RemoverEntrada(id);
            return Results.Ok(new { ok = true });
        });

        app.MapPost("/api/arquivos/{id}/senha", async (string id, HttpContext ctx) =>
        {
            var a = armazem.Entrada(id);
            if (a == null) return Results.NotFound();
            var pedido = await JsonSerializer.DeserializeAsync<JsonElement>(ctx.Request.Body);
            string? senha = pedido.TryGetProperty("senha", out var s) ? s.GetString() : null;
            try
            {
                using var doc = PdfDocument.Open(a.Caminho, senha);
                a.Paginas = doc.PageCount; a.Protegido = false; a.Assinado = doc.HasDigitalSignatures;
                return Results.Ok(new { ok = true, arquivo = ArquivoJson(a) });
            }
            catch (PdfPasswordException)
            {
                return Results.Ok(new { ok = false, mensagem = "Senha incorreta." });
            }
        });

        app.MapGet("/api/previa/{id}", (string id, int? pag, int? largura, string? senha) =>
        {
            try
            {
                var a = armazem.Entrada(id);
                if (a is { Tipo: TipoArquivo.Imagem })
                    return Results.File(previa.MiniaturaImagem(a.Caminho, largura ?? 240), "image/jpeg");
                string? caminho = armazem.CaminhoPdf(id);
                if (caminho == null || !caminho.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) return Results.NotFound();
                return Results.File(previa.Pagina(caminho, pag ?? 1, largura ?? 240, senha), "image/jpeg");
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                return Results.Json(new { ok = false, mensagem = ex.Message }, statusCode: 422);
            }
        });

        // pontos clicáveis da página (para posicionar o texto pelo clique): em pontos PDF
        app.MapGet("/api/previa/{id}/info", (string id, string? senha) =>
        {
            string? caminho = armazem.CaminhoPdf(id);
            if (caminho == null) return Results.NotFound();
            try
            {
                var (paginas, pts) = previa.Info(caminho, senha);
                return Results.Ok(new { ok = true, paginas, pontos = pts.Select(p => new[] { Math.Round(p.Item1, 1), Math.Round(p.Item2, 1) }) });
            }
            catch (Exception ex) { return Results.Ok(new { ok = false, mensagem = ex.Message }); }
        });

        // ---------- tarefas ---------
        app.MapPost("/api/tarefas", async (HttpContext ctx) =>
        {
            if (RequerLicenca() is { } bloqueio) return bloqueio;
            var pedido = await JsonSerializer.DeserializeAsync<PedidoTarefa>(ctx.Request.Body,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (pedido == null || string.IsNullOrEmpty(pedido.Ferramenta)) return Results.BadRequest();
            var t = tarefas.Iniciar(pedido);
            return Results.Ok(new { ok = true, tarefa = t.Id });
        });

        app.MapGet("/api/tarefas/{id}", (string id) =>
        {
            var t = tarefas.Obter(id);
            return t == null ? Results.NotFound() : Results.Ok(t.Json());
        });

        app.MapPost("/api/tarefas/{id}/cancelar", (string id) => { tarefas.Cancelar(id); return Results.Ok(new { ok = true }); });

        // ---------- saídas ---------
        var travaZip = new object();
        app.MapGet("/api/saidas/{id}/baixar", (string id) =>
        {
            var s = armazem.Saida(id);
            if (s == null) return Results.NotFound();
            if (!s.Pasta) return Results.File(s.Caminho, MimeDe(s.Caminho), s.Nome, enableRangeProcessing: true);
            // pasta vira ZIP (gerado uma vez por id, num .tmp que só vira .zip quando completo)
            string zip = Path.Combine(Pastas.Criar(Path.Combine(Pastas.Trabalho, "zips")), s.Id + ".zip");
            lock (travaZip)
                if (!File.Exists(zip))
                {
                    File.Delete(zip + ".tmp");   // sobra de uma tentativa que falhou
                    ZipFile.CreateFromDirectory(s.Caminho, zip + ".tmp", CompressionLevel.Fastest, false);
                    File.Move(zip + ".tmp", zip);
                }
            return Results.File(zip, "application/zip", s.Nome + ".zip");
        });

        app.MapPost("/api/saidas/{id}/abrir", (string id) =>
        {
            var s = armazem.Saida(id);
            if (s == null) return Results.NotFound();
            try { Sistema.Abrir(s.Caminho); return Results.Ok(new { ok = true }); }
            catch (InvalidOperationException ex) { return Results.Ok(new { ok = false, mensagem = ex.Message }); }
        });
        app.MapPost("/api/saidas/{id}/pasta", (string id) =>
        {
            var s = armazem.Saida(id);
            if (s == null) return Results.NotFound();
            try { Sistema.MostrarNaPasta(s.Caminho); return Results.Ok(new { ok = true }); }
            catch (InvalidOperationException ex) { return Results.Ok(new { ok = false, mensagem = ex.Message }); }
        });
        app.MapPost("/api/sistema/abrir-portal", () => { Janela.AbrirNavegadorPadrao("https://portal.example/download/"); return Results.Ok(new { ok = true }); });
        app.MapPost("/api/sistema/pasta-saida", () =>
        {
            try { Directory.CreateDirectory(config.PastaSaida); Sistema.MostrarNaPasta(config.PastaSaida); return Results.Ok(new { ok = true }); }
            catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
            { return Results.Ok(new { ok = false, mensagem = ex.Message }); }
        });

        // ---------- diagnóstico e manutenção ---------
        app.MapGet("/api/diagnostico", () =>
        {
            var cat = CatalogoFontes.Padrao;
            return Results.Ok(new
            {
                aplicativo = versao,
                sistema = Sistema.NomePlataforma,
                dotnet = Environment.Version.ToString(),
                motor = new { disponivel = motorOk, mensagem = motorMsg },
                fontes = new { faces = cat.TotalFaces, familias = cat.Familias().Count, indexacaoMs = Math.Round(cat.TempoIndiceMs) },
                janela = Janela.NavegadorAplicativo() ?? "navegador padrão",
                pastaDados = Pastas.Dados,
                usoTemporarios = Armazem.UsoTrabalho(),
                pastaSaida = config.PastaSaida,
                memoriaMb = Environment.WorkingSet >> 20
            });
        });
        app.MapPost("/api/limpeza", () =>
        {
            if (tarefas.EmExecucao > 0) return Results.Ok(new
            { ok = false, mensagem = "Aguarde as tarefas em andamento terminarem para limpar os temporários." });
            previa.FecharOciosos(TimeSpan.Zero);
            var (itens, bytes) = Armazem.Limpar(TimeSpan.Zero);
            return Results.Ok(new { ok = true, itens, bytes });
        });

        // ---------- atualização ---------
        app.MapPost("/api/atualizacao/verificar", async () => Results.Ok(await atualizador.VerificarAsync()));
        app.MapPost("/api/atualizacao/instalar", async () =>
        {
            var (ok, msg) = await atualizador.InstalarAsync();
            if (ok) // o instalador já foi iniciado e sobrescreve os binários: encerra para ele concluir
                _ = Task.Run(async () => { await Task.Delay(1500); vida.Encerrar(); });
            return Results.Ok(new { ok, mensagem = msg });
        });
        app.MapGet("/api/atualizacao", () => Results.Ok(atualizador.Json()));

        app.Lifetime.ApplicationStopping.Register(vida.Encerrar);

        await app.StartAsync();

        string url = app.Urls.First();
        vida.Porta = new Uri(url).Port;
        Instancia.Registrar(vida.Porta, token);
        string urlAbrir = $"http://127.0.0.1:{vida.Porta}/?t={token}";
        Log.Escrever($"ouvindo em http://127.0.0.1:{vida.Porta}");
        if (semJanela) Console.WriteLine(urlAbrir);
        else Janela.Abrir(urlAbrir);

        _ = Task.Run(async () =>
        {
            await licenca.RevalidarAsync();          // verifica a licença no start
            if (config.VerificarAtualizacoes) await atualizador.VerificarAsync();
        });

        DateTime vivoEm = DateTime.UtcNow, limpou = DateTime.UtcNow;
        bool notificouWeb = false;
        while (!vida.Encerrando)
        {
            await Task.Delay(2000);
            try { await licenca.RevalidarSePrecisoAsync(); } catch { }
            if (DateTime.UtcNow - limpou > TimeSpan.FromHours(1) && tarefas.EmExecucao == 0)
            { limpou = DateTime.UtcNow; _ = Task.Run(() => Armazem.Limpar(TimeSpan.FromHours(config.RetencaoHoras))); }
            previa.FecharOciosos(TimeSpan.FromSeconds(90));
            if (semJanela) continue;
            if (tarefas.EmExecucao > 0) { vida.Manter(); continue; }
            var semAba = DateTime.UtcNow - vida.UltimoPing;
            bool janelaAberta = Janela.ProcessoJanela is { HasExited: false };
            bool janelaFechou = Janela.ProcessoJanela is { HasExited: true };
            if (vida.SaidaPedida && semAba > TimeSpan.FromSeconds(8))
            {
                if (janelaAberta && OperatingSystem.IsMacOS())
                    try { Janela.ProcessoJanela!.Kill(entireProcessTree: true); } catch { }
                break;
            }
            if (janelaFechou && !vida.JaPingou && !notificouWeb && semAba > TimeSpan.FromSeconds(12))
            {
                notificouWeb = true;
                Log.Escrever("janela do aplicativo não abriu; usando o navegador padrão");
                Janela.AbrirNavegadorPadrao(urlAbrir);
                vida.Manter();
                continue;
            }
            if ((janelaFechou && semAba > TimeSpan.FromSeconds(15)) || (!janelaAberta && semAba > TimeSpan.FromMinutes(vida.JaPingou ? 3 : 2) && DateTime.UtcNow - vivoEm > TimeSpan.FromMinutes(2)))
                break;
        }

        Log.Escrever("encerrando");
        tarefas.CancelarTodas();
        Instancia.Remover();
        await app.StopAsync(TimeSpan.FromSeconds(3));
    }

    private static string MimeDe(string caminho)
    {
        return Path.GetExtension(caminho).ToLowerInvariant() switch
        {
            ".pdf" => "application/pdf",
            ".zip" => "application/zip",
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
            _ => "application/octet-stream"
        };
    }
}
