/*
 * Keeps the app's working files, settings and log on disk. An upload is copied into its own folder
 * under the work directory, passed to Inspecionar and indexed by a short id. Tool results are
 * indexed by id in a second map, so either kind can be looked up or resolved to a path. Pastas
 * supplies the data, work and log folders that the other classes build on, and creates them when
 * the class is first touched. The updater reads the published version and compares it with the
 * running one; on Windows it downloads, hash-checks and launches the installer. Settings are
 * loaded and saved as JSON under a lock, and Log appends timestamped lines to a rotating file.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Text.Encodings.Web;
using System.Text.Json;
using Forja.Core.Ferramentas;

namespace Forja.App.Servicos;

/// <summary>
/// Describes one uploaded file. Id, Nome, Caminho, Tamanho and Tipo are fixed when it is received,
/// while Paginas, Protegido, Assinado and Erro stay settable so they can be filled in afterwards.
/// </summary>
public sealed class ArquivoEntrada
{
    public required string Id { get; init; }
    public required string Nome { get; init; }
    public required string Caminho { get; init; }
    public long Tamanho { get; init; }
    public TipoArquivo Tipo { get; init; }
    public int Paginas { get; set; }
    public bool Protegido { get; set; }
    public bool Assinado { get; set; }
    public string? Erro { get; set; }
    /// <summary>
    /// Stamped in UTC when the object is constructed, which is after the copy to disk has finished.
    /// </summary>
    public DateTime Criado { get; } = DateTime.UtcNow;
}

/// <summary>
/// A registered tool result; Pasta marks a directory result, whose Tamanho is the summed size of
/// every file inside it.
/// </summary>
public sealed class ArquivoSaida
{
    public required string Id { get; init; }
    public required string Nome { get; init; }
    public required string Caminho { get; init; }
    public long Tamanho { get; init; }
    public int Paginas { get; init; }
    public bool Pasta { get; init; }
}

public sealed partial class Armazem
{
    /// <summary>
    /// Upload index keyed by the id that also names the upload's own folder; concurrent
    /// dictionaries let several requests add and look up entries at once.
    /// </summary>
    private readonly ConcurrentDictionary<string, ArquivoEntrada> _entradas = new();
    /// <summary>
    /// Output index, separate from uploads; ids come from the same generator, and CaminhoPdf checks
    /// uploads first.
    /// </summary>
    private readonly ConcurrentDictionary<string, ArquivoSaida> _saidas = new();
    private readonly string _pasta;

    /// <summary>
    /// Creates the uploads root at construction, so ReceberAsync only has to create a per-upload
    /// subfolder inside it.
    /// </summary>
    public Armazem() => _pasta = Pastas.Criar(Path.Combine(Pastas.Trabalho, "entradas"));

    /// <summary>
    /// Formats a new GUID without dashes and keeps its first 16 hex characters as the id.
    /// </summary>
    public static string NovoId() => Guid.NewGuid().ToString("N")[..16];

    /// <summary>
    /// Chooses the type from the lowercased extension alone, so 'Foto.WEBP' becomes Imagem; .webp
    /// counts as an image even if the shared image list lacks it, and unknown extensions fall
    /// through to Outro.
    /// </summary>
    public static TipoArquivo Classificar(string nome)
    {
        var e = Path.GetExtension(nome).ToLowerInvariant();
        if (e == ".pdf") return TipoArquivo.Pdf;
        if (Conversoes.ExtensoesImagem.Contains(e) || e == ".webp") return TipoArquivo.Imagem;
        if (WordParaPdf.Extensoes.Contains(e)) return TipoArquivo.Documento;
        return TipoArquivo.Outro;
    }

    // Tira o caminho, troca caracteres inválidos, limita o tamanho e evita nomes reservados do Windows (CON, AUX, NUL...).
    public static string NomeSeguro(string nome)
    {
        // Backslashes become slashes first, so a Windows-style path sent from any OS is cut to its
        // last segment; 'C:\x\rel.pdf' becomes 'rel.pdf'.
        nome = Path.GetFileName(nome.Replace('\\', '/'));
        // The Windows-invalid characters are added explicitly because the platform's own list is
        // shorter on Unix.
        foreach (var c in Path.GetInvalidFileNameChars().Concat(['<', '>', ':', '"', '|', '?', '*'])) nome = nome.Replace(c, '_');
        // Leading dots are dropped, which turns '..' into an empty name; trailing dots and spaces
        // are removed because Windows strips them.
        nome = nome.Trim().TrimStart('.').TrimEnd('.', ' ');
        // A name left empty by the cleaning, such as '...', gets a fixed fallback.
        if (nome.Length == 0) nome = "arquivo";
        // Past 150 characters, the stem is cut to 120 and the extension kept unless it exceeds 20
        // characters; a 200-character name ending in '.pdf' becomes 124 characters.
        if (nome.Length > 150)
        {
            var ext = Path.GetExtension(nome);
            if (ext.Length > 20) ext = "";
            var baseNome = Path.GetFileNameWithoutExtension(nome);
            nome = baseNome[..Math.Min(baseNome.Length, 120)].TrimEnd('.', ' ') + ext;
        }
        // Checks the stem against reserved device names case-insensitively, so 'con.txt' and
        // 'COM3.pdf' gain a leading underscore, but 'COMX.pdf' does not because the fourth
        // character must be a digit.
        var semExt = Path.GetFileNameWithoutExtension(nome).TrimEnd(' ').ToUpperInvariant();
        if (semExt is "CON" or "PRN" or "AUX" or "NUL" || (semExt.Length == 4 && (semExt.StartsWith("COM") || semExt.StartsWith("LPT")) && char.IsDigit(semExt[3]))) nome = "_" + nome;
        return nome;
    }

    public async Task<ArquivoEntrada> ReceberAsync(string nome, Stream conteudo, CancellationToken ct)
    {
        // A fresh id and folder per upload means two uploads with the same name never collide, and
        // RemoverEntrada can delete the folder whole.
        var id = NovoId();
        var dir = Pastas.Criar(Path.Combine(_pasta, id));
        var seguro = NomeSeguro(nome);
        var caminho = Path.Combine(dir, seguro);
        // CreateNew fails rather than overwrite an existing path; 1 MiB buffers are used for both
        // the file and the copy.
        await using (var fs = new FileStream(caminho, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 20, useAsync: true))
            await conteudo.CopyToAsync(fs, 1 << 20, ct);

        // Size is read back from disk after the stream is closed, so it counts the bytes actually
        // written.
        var a = new ArquivoEntrada { Id = id, Nome = seguro, Caminho = caminho, Tamanho = new FileInfo(caminho).Length, Tipo = Classificar(seguro) };
        // Inspecionar runs on the record before it is indexed, so Entrada only returns it
        // afterwards.
        Inspecionar(a);
        _entradas[id] = a;
        return a;
    }

    public ArquivoEntrada? Entrada(string id) => _entradas.TryGetValue(id, out var a) ? a : null;

    public void RemoverEntrada(string id)
    {
        // The index entry goes first; deleting the folder is best-effort, and a folder that can't
        // be deleted yet is left for Limpar to remove by age.
        if (_entradas.TryRemove(id, out var a))
            try { Directory.Delete(Path.GetDirectoryName(a.Caminho)!, recursive: true); }
            catch (IOException) { /* fica para a limpeza */ }
            catch (UnauthorizedAccessException) { }
    }

    public ArquivoSaida RegistrarSaida(string caminho, int paginas = 0)
    {
        // Accepts a file or a folder path that must already exist, since its size is read at
        // registration.
        var pasta = Directory.Exists(caminho);
        var s = new ArquivoSaida
        {
            Id = NovoId(),
            Nome = Path.GetFileName(caminho),
            Caminho = caminho,
            Paginas = paginas,
            Pasta = pasta,
            Tamanho = pasta ? Directory.EnumerateFiles(caminho, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length) : new FileInfo(caminho).Length
        };
        // Each call mints a new id, so registering the same path twice gives two entries.
        _saidas[s.Id] = s;
        return s;
    }

    public ArquivoSaida? Saida(string id) => _saidas.TryGetValue(id, out var a) ? a : null;

    /// <summary>Resolve o id para o caminho do PDF, seja de entrada ou de saída.</summary>
    public string? CaminhoPdf(string id)
    {
        // Uploads win if an id is in both maps; folder outputs yield null because they have no
        // single file path.
        if (_entradas.TryGetValue(id, out var e)) return e.Caminho;
        if (_saidas.TryGetValue(id, out var s) && !s.Pasta) return s.Caminho;
        return null;
    }

    /// <summary>Apaga trabalhos com mais de <paramref name="idade"/>, entrada e saída, e devolve (apagados, bytes).</summary>
    public static (int Apagados, long Bytes) Limpar(TimeSpan idade)
    {
        var apagados = 0;
        long bytes = 0;
        // Scans both the uploads root and the tasks root, treating each direct subfolder as one
        // job judged by its own last-write time.
        foreach (var raiz in new[] { Path.Combine(Pastas.Trabalho, "entradas"), Path.Combine(Pastas.Trabalho, "tarefas") })
        {
            if (!Directory.Exists(raiz)) continue;
            foreach (var dir in Directory.GetDirectories(raiz))
            {
                try
                {
                    // Only the folder's own timestamp is checked, and it changes when entries are
                    // added or removed directly inside it; with idade of 24 hours, a folder last
                    // written 25 hours ago is deleted.
                    if (DateTime.UtcNow - Directory.GetLastWriteTimeUtc(dir) < idade) continue;
                    // Sizes are summed before the delete, since afterwards the files are gone.
                    bytes += Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length);
                    Directory.Delete(dir, recursive: true);
                    apagados++;
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
        return (apagados, bytes);
    }

    public static long UsoTrabalho()
    {
        // Total size of every file under the work folder; an IO error partway reports 0 rather
        // than a partial sum.
        try { return Directory.EnumerateFiles(Pastas.Trabalho, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length); }
        catch (IOException) { return 0; }
    }
}

/// <summary>
/// Atualização do próprio aplicativo. Windows: baixa o instalador do portal, confere o SHA-256 e o executa
/// em silêncio. Mac/Linux: devolve o comando de instalação para o Terminal.
/// A verificação só lê a versão publicada: não grava nada, o usuário decide pelo botão.
/// </summary>
public sealed class Atualizador
{
    /// <summary>
    /// When set, the environment variable replaces the default base; file names are appended to it
    /// directly, so it needs a trailing slash.
    /// </summary>
    public static readonly string UrlBase = Environment.GetEnvironmentVariable("FORJA_URL_DOWNLOADS") ?? "https://downloads.example/download/forja/";
    public const string InstaladorWindows = "JalroRio-Setup.exe";
    public const string ComandoUnix = "curl -fsSL https://downloads.example/download/forja/instalar.sh | bash";
    /// <summary>
    /// One shared client with a 20-second timeout serves the version check, the sums file and the
    /// installer download.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private readonly string _versaoAtual;

    public Atualizador(string versaoAtual) => _versaoAtual = versaoAtual;

    public string? VersaoDisponivel { get; private set; }
    public DateTime? UltimaVerificacao { get; private set; }
    public string Estado { get; private set; } = "";
    public double Progresso { get; private set; }
    /// <summary>
    /// True only when a version has been read and it compares higher than the running one.
    /// </summary>
    public bool HaNova => VersaoDisponivel is { } v && Comparar(v, _versaoAtual) > 0;

    /// <summary>
    /// Compares up to four numeric parts after stripping a leading v and splitting on '.', '-' and
    /// '+'. Each part keeps only its leading digits, and non-numeric or missing parts count as 0.
    /// Example: 'v1.2.10' against '1.2.9' gives [1,2,10] and [1,2,9], so the result is positive,
    /// while '1.2' equals '1.2.0'.
    /// </summary>
    public static int Comparar(string a, string b)
    {
        static int[] P(string v) => v.Trim().TrimStart('v', 'V').Split('.', '-', '+').Take(4)
            .Select(x => int.TryParse(new string(x.TakeWhile(char.IsDigit).ToArray()), out var n) ? n : 0).ToArray();
        var pa = P(a); var pb = P(b);
        for (var i = 0; i < Math.Max(pa.Length, pb.Length); i++)
        {
            var c = (i < pa.Length ? pa[i] : 0).CompareTo(i < pb.Length ? pb[i] : 0);
            if (c != 0) return c;
        }
        return 0;
    }

    /// <summary>Lê o arquivo de versão do portal; sem conexão, devolve uma mensagem de falha.</summary>
    public async Task<object> VerificarAsync(CancellationToken ct = default)
    {
        try
        {
            // The ticks query makes each request URL unique, so intermediate caches hand back the
            // current file.
            var texto = await Http.GetStringAsync(UrlBase + "versao.txt?t=" + DateTime.UtcNow.Ticks, ct);
            var linhas = texto.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // Only the first non-blank line is used; a first line not starting with a digit leaves
            // the previous VersaoDisponivel unchanged.
            var v = linhas.FirstOrDefault() ?? "";
            if (v.Length > 0 && char.IsDigit(v.TrimStart('v')[0])) VersaoDisponivel = v.TrimStart('v', 'V');
            // Local time, formatted for the user by Json.
            UltimaVerificacao = DateTime.Now;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IndexOutOfRangeException)
        {
            Log.Escrever("atualização: não foi possível verificar: " + e.Message);
            return new { sucesso = false, mensagem = "Não foi possível verificar agora (sem conexão com o portal)." };
        }
        return Json();
    }

    /// <summary>
    /// Snapshot of the updater state for the page; progresso is rounded to one decimal, and
    /// verificadoEm stays null until a check succeeds.
    /// </summary>
    public object Json() => new
    {
        sucesso = true,
        atual = _versaoAtual,
        disponivel = VersaoDisponivel,
        haNova = HaNova,
        verificadoEm = UltimaVerificacao?.ToString("dd/MM/yyyy HH:mm"),
        estado = Estado,
        progresso = Math.Round(Progresso, 1),
        // No Windows o aplicativo instala sozinho; nos demais sistemas devolve o comando do instalador.
        windows = OperatingSystem.IsWindows(),
        comando = OperatingSystem.IsWindows() ? null : ComandoUnix,
        instalador = "https://downloads.example/download/"
    };

    public async Task<(bool Ok, string Mensagem)> InstalarAsync(CancellationToken ct = default)
    {
        // Non-Windows systems get the terminal command back without any download.
        if (!OperatingSystem.IsWindows())
            return (false, "No macOS e no Linux, atualize pelo Terminal: " + ComandoUnix);
        // Needs a prior successful VerificarAsync, since HaNova is false while VersaoDisponivel is
        // null.
        if (!HaNova) return (false, "Você já está na versão mais recente.");
        try
        {
            Estado = "Baixando a atualização…";
            Progresso = 0;
            // A fixed folder under the system temp path, shared by every attempt.
            var pasta = Pastas.Criar(Path.Combine(Path.GetTempPath(), "JalroRio-atualizacao"));
            // Limpa instaladores antigos (de tentativas anteriores) antes de baixar o novo.
            foreach (var velho in Directory.GetFiles(pasta, "*.exe"))
                try { File.Delete(velho); }
                catch (IOException) { /* o antigo ainda pode estar em uso; o novo ganha outro nome */ }
                catch (UnauthorizedAccessException) { }

            // Nome do instalador com a hora: evita colidir com um antigo que ainda esteja preso.
            var destino = Path.Combine(pasta, $"JalroRio-Setup-{VersaoDisponivel}-{DateTime.Now:HHmmss}.exe");

            // Baixa, confere e, se o SHA-256 não bater, baixa de novo uma vez, pedindo sem cache.
            string? esperado = null;
            // Starts empty, so it can only match a non-empty published sum after a real hash is
            // computed.
            var hash = "";
            // At most two attempts, and a match breaks out early; each attempt re-reads the sums
            // file, so a sum republished between tries is picked up.
            for (var tentativa = 1; tentativa <= 2; tentativa++)
            {
                var t = DateTime.UtcNow.Ticks;
                var versoes = await SemCache(UrlBase + "SHA256SUMS?t=" + t, ct);
                // Parses 'hash  name' lines, strips a '*' binary-mode prefix from the last field
                // and matches it to the installer name ignoring case; the first field becomes the
                // expected hash.
                esperado = versoes.Split('\n')
                    .Select(l => l.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries))
                    .FirstOrDefault(p => p.Length >= 2 && p[^1].TrimStart('*').Equals(InstaladorWindows, StringComparison.OrdinalIgnoreCase))?[0];
                // A missing entry stops the update before anything is downloaded.
                if (string.IsNullOrEmpty(esperado))
                    return (false, "O portal não publicou a soma de verificação do instalador. Tente mais tarde.");

                using (var req = new HttpRequestMessage(HttpMethod.Get, UrlBase + InstaladorWindows + "?t=" + t))
                {
                    req.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
                    // ResponseHeadersRead lets the body stream to disk while progress updates,
                    // instead of buffering the whole installer in memory.
                    using var resp = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
                    resp.EnsureSuccessStatusCode();
                    // Without a Content-Length header total is 0 and Progresso stays 0 throughout;
                    // reading 5 MB of 20 MB gives 25.
                    var total = resp.Content.Headers.ContentLength ?? 0;
                    long lido = 0;
                    await using var entrada = await resp.Content.ReadAsStreamAsync(ct);
                    // File.Create truncates, so the second attempt overwrites the rejected first
                    // download at the same path.
                    await using var saida = File.Create(destino);
                    var buf = new byte[1 << 16];
                    int n;
                    while ((n = await entrada.ReadAsync(buf, ct)) > 0)
                    {
                        await saida.WriteAsync(buf.AsMemory(0, n), ct);
                        lido += n;
                        if (total > 0) Progresso = 100.0 * lido / total;
                    }
                }

                Estado = "Conferindo o instalador…";
                await using (var fs = File.OpenRead(destino))
                    hash = Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(fs, ct));
                if (hash.Equals(esperado, StringComparison.OrdinalIgnoreCase)) break;

                Log.Escrever($"atualização: SHA-256 não confere (tentativa {tentativa}): publicado {esperado}, baixado {hash}");
                Estado = "Baixando novamente…";
                Progresso = 0;
            }
            // Reached after the loop ends; a mismatch deletes the download so it cannot be run
            // later.
            if (!hash.Equals(esperado, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(destino);
                Estado = "";
                return (false, "O arquivo baixado não confere com o publicado (SHA-256). A atualização foi cancelada por segurança.");
            }

            Estado = "Instalando…";
            // Instalador Inno Setup em modo silencioso; o /CLOSEAPPLICATIONS fecha o que estiver aberto.
            Process.Start(new ProcessStartInfo(destino,
                "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS /LOG=\"" + Path.Combine(pasta, "instalacao.log") + "\"")
            { UseShellExecute = true })?.Dispose();
            return (true, "O instalador foi iniciado. O JalroRio será reaberto ao terminar.");
        }
        catch (Exception e) when (e is HttpRequestException or IOException or TaskCanceledException or System.ComponentModel.Win32Exception)
        {
            Estado = "";
            Log.Escrever("atualização falhou: " + e.Message);
            return (false, e is System.ComponentModel.Win32Exception ? "A instalação foi cancelada." : "Falha ao baixar a atualização: " + e.Message);
        }
    }

    /// <summary>GET com Cache-Control: no-cache, para ler o arquivo atual.</summary>
    private static async Task<string> SemCache(string url, CancellationToken ct)
    {
        // Sends no-cache alongside the caller's unique query, and throws on a non-success status
        // so InstalarAsync's catch handles it.
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
        using var resp = await Http.SendAsync(req, ct);
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadAsStringAsync(ct);
    }
}

/// <summary>Pastas do app. Dados ficam em %LOCALAPPDATA%\\EvvoTro\\forja para não misturar com a instalação.</summary>
public static class Pastas
{
    /// <summary>
    /// Static initializers create these folders when the class is first used; Janela is the only
    /// path here that is not created.
    /// </summary>
    public static string Dados { get; } = Criar(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        "EvvoTro", "forja"));

    public static string Trabalho { get; } = Criar(Path.Combine(Dados, "trabalho"));
    public static string Janela { get; } = Path.Combine(Dados, "janela");
    public static string Logs { get; } = Criar(Path.Combine(Dados, "logs"));

    /// <summary>
    /// Returns its argument so creation can be chained inside expressions; CreateDirectory does
    /// nothing for a folder that already exists.
    /// </summary>
    public static string Criar(string p) { Directory.CreateDirectory(p); return p; }

    /// <summary>
    /// Pasta de saída padrão, dentro dos Documentos do usuário.
    /// </summary>
    public static string SaidaPadrao()
    {
        // An empty Documents path falls back to the profile.
        var docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        if (string.IsNullOrEmpty(docs)) docs = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var perfil = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Se Documentos resolver para o próprio perfil, procura a pasta pelo nome em português ou em inglês.
        if (docs == perfil && Directory.Exists(Path.Combine(perfil, "Documentos"))) docs = Path.Combine(perfil, "Documentos");
        else if (docs == perfil && Directory.Exists(Path.Combine(perfil, "Documents"))) docs = Path.Combine(perfil, "Documents");
        // A still-empty or relative result goes to a folder under the app data.
        if (string.IsNullOrEmpty(docs) || !Path.IsPathRooted(docs))
            docs = Path.Combine(Dados, "saida"); // último caso, se nem o perfil resolver
        // The app's subfolder is appended in every case, but it is not created here.
        return Path.Combine(docs, "JalroRio");
    }
}

/// <summary>
/// Settings persisted as JSON; the property initializers are the defaults used when the file is
/// missing or unreadable, or omits a field.
/// </summary>
public sealed class Configuracoes
{
    /// <summary>Pasta onde os resultados das ferramentas são gravados.</summary>
    public string PastaSaida { get; set; } = Pastas.SaidaPadrao();
    /// <summary>Horas que os trabalhos ficam guardados antes de serem apagados.</summary>
    public int RetencaoHoras { get; set; } = 24;
    /// <summary>Tema do painel: sistema, claro ou escuro.</summary>
    public string Tema { get; set; } = "sistema";

    /// <summary>Tamanho máximo de arquivo, em MB.</summary>
    public int LimiteArquivoMb { get; set; } = 4096;
    /// <summary>Lado máximo de imagem no JPG/PNG para PDF: lado maior que isso é reduzido.</summary>
    public int Img2PdfMaxPx { get; set; } = 2600;
    /// <summary>Verifica se há versão nova do aplicativo.</summary>
    public bool VerificarAtualizacoes { get; set; } = true;
    /// <summary>Nível com que as ferramentas de PDF vêm marcadas.</summary>
    public string NivelPadrao { get; set; } = "Recomendada";
    /// <summary>Cor com que o material vem marcado.</summary>
    public string CorPadrao { get; set; } = "Automatico";
    public bool AbrirPastaAoConcluir { get; set; }

    static readonly string Arquivo = Path.Combine(Pastas.Dados, "config.json");
    static readonly object Trava = new();
    /// <summary>
    /// JsonIgnoreCondition.Never writes null values too, so every property appears in the saved
    /// file.
    /// </summary>
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true, DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.Never };

    /// <summary>
    /// Under the lock, reads and normalizes the saved file; if it is absent, unparsable, a literal
    /// null or unreadable, a default instance is written back over it and returned.
    /// </summary>
    public static Configuracoes Carregar()
    {
        lock (Trava)
        {
            try
            {
                if (File.Exists(Arquivo))
                {
                    var c = JsonSerializer.Deserialize<Configuracoes>(File.ReadAllText(Arquivo), Json);
                    if (c != null)
                    {
                        c.Normalizar();
                        return c;
                    }
                }
            }
            catch (Exception e) when (e is JsonException or IOException)
            {
                Log.Escrever("config inválida: " + e.Message);
            }
            var novo = new Configuracoes();
            novo.Salvar();
            return novo;
        }
    }

    /// <summary>Valores vêm de JSON antigo ou editado à mão; faixa inválida volta ao padrão.</summary>
    public void Normalizar()
    {
        if (string.IsNullOrWhiteSpace(PastaSaida) || !Path.IsPathRooted(PastaSaida)) PastaSaida = Pastas.SaidaPadrao();
        // Out-of-range numbers are clamped rather than reset: RetencaoHoras 0 becomes 1, and 1000
        // becomes 720, which is 30 days.
        RetencaoHoras = Math.Clamp(RetencaoHoras, 1, 24 * 30);
        Img2PdfMaxPx = Math.Clamp(Img2PdfMaxPx, 600, 12000);
        LimiteArquivoMb = Math.Clamp(LimiteArquivoMb, 10, 16384);
        // Unknown themes, including a different capitalization such as 'Claro', go back to
        // 'sistema'.
        if (Tema is not ("sistema" or "claro" or "escuro")) Tema = "sistema";
    }

    /// <summary>
    /// Writes a temp file and then moves it over the real one, so an interrupted write leaves the
    /// previous config intact; the lock is reentrant, so Carregar can call this while already
    /// holding it.
    /// </summary>
    public void Salvar()
    {
        lock (Trava)
        {
            var tmp = Arquivo + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json));
            File.Move(tmp, Arquivo, overwrite: true);
        }
    }
}

public static class Log
{
    static readonly string Arquivo = Path.Combine(Pastas.Logs, "forja.log");
    static readonly object Trava = new();

    /// <summary>
    /// Before each append, a log over 2,000,000 bytes is moved to a '.1' file that replaces the
    /// previous one, so at most two files are kept; the lock serializes writers within the process.
    /// </summary>
    public static void Escrever(string msg)
    {
        try
        {
            lock (Trava)
            {
                var info = new FileInfo(Arquivo);
                if (info.Exists && info.Length > 2_000_000) File.Move(Arquivo, Arquivo + ".1", overwrite: true);
                File.AppendAllText(Arquivo, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {msg}{Environment.NewLine}");
            }
        }
        catch (IOException) { /* log nunca derruba nada */ }
    }
}
