/*
 * Runs the PDF and document tools (compress, image and Word conversions, merge, multi-merge,
 * split) on background threads and keeps each run's progress in a `Tarefa` that the client reads
 * by id. `Iniciar` registers the task and queues it behind a semaphore that allows two runs at a
 * time; it then hands the task to `Executar`, which switches on the tool name. Input ids are
 * resolved through `Armazem`, options come from a JSON element, and each output gets a unique name
 * from `Livre`, which also reserves that name. While an output is being written its path is
 * tracked so a failure deletes only that partial result, and registering the output releases the
 * reservation. The password dictionary and the reserved-name set are static, so every instance
 * shares them.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Forja.Core.Ferramentas;
using Forja.Core.Pdf;

namespace Forja.App.Servicos;

/// <summary>
/// Executa operações pesadas (compressão, conversões) em background e expõe o progresso que o cliente consulta.
/// </summary>
public sealed class GerenciadorTarefas
{
    /// <summary>
    /// Keyed by task id; an entry leaves only through the 12-hour sweep in `Iniciar`, so finished
    /// tasks can still be read until then.
    /// </summary>
    private readonly ConcurrentDictionary<string, Tarefa> _tarefas = new();
    /// <summary>
    /// Initial and maximum count are both 2; a third started task waits inside its `Task.Run` at
    /// `WaitAsync` until a running one releases its slot in `finally`.
    /// </summary>
    private readonly SemaphoreSlim _fila = new(2, 2); // até 2 tarefas em paralelo
    private readonly Armazem _armazem;
    /// <summary>
    /// A delegate rather than a snapshot, so each run calls it once at its start and uses the
    /// settings current at that moment.
    /// </summary>
    private readonly Func<Configuracoes> _config;

    public GerenciadorTarefas(Armazem armazem, Func<Configuracoes> config)
    {
        _armazem = armazem;
        _config = config;
        // Installs a static hook that PDF operations call with a file path; it returns the
        // password stored for that path, or null when none was given. Every new instance
        // overwrites the hook, but all of them read the same static dictionary.
        PdfOperacoes.ProvedorDeSenha = caminho => Senhas.TryGetValue(caminho, out var s) ? s : null;
    }

    /// <summary>PDFs protegidos por senha, informada pelo usuário para uma tarefa concreta.</summary>
    private static readonly ConcurrentDictionary<string, string> Senhas = new(StringComparer.Ordinal);

    /// <summary>
    /// Counts by ordinal comparison of the state string, so only tasks whose state is exactly
    /// "executando" are counted.
    /// </summary>
    public int EmExecucao => _tarefas.Values.Count(t => t.Estado == "executando");

    public Tarefa? Obter(string id) => _tarefas.TryGetValue(id, out var t) ? t : null;

    public void Cancelar(string id)
    {
        // Cancellation is only requested for a running task. The work sees it at
        // `ThrowIfCancellationRequested` or inside operations that take the token, and the
        // resulting `OperationCanceledException` sets the state to "cancelada".
        if (_tarefas.TryGetValue(id, out var t) && t.Estado == "executando") t.Cts.Cancel();
    }

    public void CancelarTodas()
    {
        foreach (var t in _tarefas.Values) if (t.Estado == "executando") t.Cts.Cancel();
    }

    /// <summary>Cria a tarefa e a executa em background. Retorna a tarefa (já com Id) para o cliente consultar.</summary>
    public Tarefa Iniciar(PedidoTarefa p)
    {
        // The task is stored before the background work starts, so a client can poll the returned
        // id at once.
        var t = new Tarefa { Id = Armazem.NovoId(), Ferramenta = p.Ferramenta };
        _tarefas[t.Id] = t;
        // The returned `Task` is discarded; all exceptions from `Executar` are caught inside, and
        // the outcome is reported only through the `Tarefa` fields.
        _ = Task.Run(async () =>
        {
            // `WaitAsync` takes no token, so a queued run cannot stop waiting for a slot here.
            await _fila.WaitAsync();
            try { Executar(t, p); }
            catch (OperationCanceledException) { t.Estado = "cancelada"; t.Texto = "Cancelado"; }
            catch (PdfPasswordException ex)
            {
                // Não é falha da tarefa nem do PDF: o arquivo pede senha e o usuário escolhe o que fazer.
                t.Estado = "erro"; t.CodigoErro = "senha"; t.Erro = ex.Message;
            }
            catch (Exception ex)
            {
                // Unexpected failures get a readable message for the client, while the full
                // exception, including its stack, goes to the log.
                t.Estado = "erro";
                t.Erro = MensagemAmigavel(ex);
                Log.Escrever($"tarefa {t.Ferramenta} falhou: {ex}");
            }
            finally
            {
                // Setting `Fim` makes the task eligible for the 12-hour sweep; the slot is
                // released even after errors or cancellation, and passwords are then removed for
                // every input path the store still knows.
                t.Fim = DateTime.UtcNow;
                _fila.Release();
                foreach (var id in p.Arquivos.Concat(p.ArquivosB))
                {
                    var f = _armazem.Entrada(id);
                    if (f is not null) Senhas.TryRemove(f.Caminho, out _);
                }
            }
        });
        // Descarta as tarefas concluídas há mais de 12 horas.
        foreach (var x in _tarefas.Values.Where(x => x.Fim is { } f && DateTime.UtcNow - f > TimeSpan.FromHours(12)).ToList())
            _tarefas.TryRemove(x.Id, out _);
        // Returned before any work has necessarily begun, so most fields reflect the initial
        // state.
        return t;
    }

    /// <summary>
    /// Maps a few exception kinds to guidance for the user. An `IOException` counts as disk-full
    /// when its message contains "space" or its HResult equals the listed constant; anything else
    /// passes its own message through.
    /// </summary>
    private static string MensagemAmigavel(Exception e) => e switch
    {
        OutOfMemoryException => "Memória insuficiente para processar este arquivo. Feche outros programas ou divida o arquivo.",
        UnauthorizedAccessException => "Sem permissão para gravar na pasta de saída. Escolha outra pasta em Configurações.",
        IOException io when io.Message.Contains("space", StringComparison.OrdinalIgnoreCase) || io.HResult == -2147024784 => "Espaço em disco insuficiente.",
        _ => e.Message
    };

    // ---------------------------------------------------------------- execução

    private void Executar(Tarefa t, PedidoTarefa p)
    {
        // Registra o caminho da saída em construção para que uma exceção limpe aquele trabalho, não o anterior.
        // Pronta (ou apagada), a saída deixa de ser reservada: daí em diante vale o que há no disco.
        string? emCurso = null;
        // The callback clears the previous reservation and records the new in-progress path.
        // Registrar calls it with null after each output is registered. Example with two files: a
        // is reserved and recorded, then released once registered; b is reserved next, and if b
        // fails, only b is deleted while a stays.
        try { Executar(t, p, c => { lock (TravaNomes) Reservados.Remove(emCurso ?? ""); emCurso = c; }); }
        catch (Exception) { if (emCurso is not null) ApagarParcial(emCurso); throw; }
        finally { lock (TravaNomes) Reservados.Remove(emCurso ?? ""); }
    }

    /// <summary>
    /// Removes either a directory recursively or a file, plus any sibling ".tmp" file. Cleanup
    /// errors are only logged, so the caller's rethrow still reports the original exception.
    /// </summary>
    private static void ApagarParcial(string caminho)
    {
        try
        {
            if (Directory.Exists(caminho)) Directory.Delete(caminho, true);
            else if (File.Exists(caminho)) File.Delete(caminho);
            if (File.Exists(caminho + ".tmp")) File.Delete(caminho + ".tmp");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { Log.Escrever("parcial: " + e.Message); }
    }

    /// <summary>
    /// `gerando` must be called with each output path just before writing it, and with null once
    /// that output is registered.
    /// </summary>
    private void Executar(Tarefa t, PedidoTarefa p, Action<string> gerando)
    {
        var ct = t.Cts.Token;
        var cfg = _config();
        var pasta = cfg.PastaSaida;
        // If the configured folder cannot be created, the default folder is used and a warning is
        // added. If that also fails, the exception ends the task.
        try { Directory.CreateDirectory(pasta); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            pasta = Pastas.SaidaPadrao();
            Directory.CreateDirectory(pasta);
            t.Avisos.Add("A pasta de saída configurada não está acessível; os arquivos foram salvos em " + pasta + ".");
        }
        t.PastaSaida = pasta;
        // Every input id must still exist in the store; otherwise the task fails before any output
        // is reserved.
        var entradas = p.Arquivos.Select(id => _armazem.Entrada(id) ?? throw new InvalidOperationException("Arquivo não encontrado (envie de novo).")).ToList();
        var entradasB = p.ArquivosB.Select(id => _armazem.Entrada(id) ?? throw new InvalidOperationException("Arquivo não encontrado (envie de novo).")).ToList();
        // A non-empty password is bound to every input path for the hook installed in the
        // constructor; it is removed again in `Iniciar`'s `finally`.
        if (!string.IsNullOrEmpty(p.Senha)) foreach (var f in entradas.Concat(entradasB)) Senhas[f.Caminho] = p.Senha;
        var o = p.Opcoes;
        // Per-task scratch folder for converted inputs; it is deleted only after a successful run.
        var trabalho = Pastas.Criar(Path.Combine(Pastas.Trabalho, "tarefas", t.Id));

        // `n` is at least 1 so the progress division never divides by zero. The progress closure
        // captures `atual` and `n` as variables, so later reassignments in a case take effect.
        int atual = 0; int n = Math.Max(1, entradas.Count);
        // The fraction is on a 0–100 scale. Example: n=4, atual=2, Fracao=50 gives (200+50)/4 =
        // 62.5%. The clamp keeps the bar below 100 until the completion line sets it.
        IProgress<(double Fracao, string Texto)> Prog(string? prefixo = null) => new ProgressoSincrono<(double Fracao, string Texto)>(x =>
        {
            // Cada arquivo ocupa 1/n da barra; dentro dessa fatia, o progresso daquele arquivo.
            t.Pct = Math.Clamp((atual * 100.0 + x.Fracao) / n, 0, 99.5);
            // The file-name prefix is shown only when the bar is split across several files.
            t.Texto = prefixo is not null && n > 1 ? prefixo + ": " + x.Texto : x.Texto;
        });

        // Adding the output and then calling `gerando(null!)` ends its in-progress status, so a
        // later failure no longer deletes it.
        void Registrar(ArquivoSaida s)
        {
            t.Saidas.Add(s);
            gerando(null!);
        }

        switch (p.Ferramenta)
        {
            // --------------------------------------------------------- COMPRIMIR PDF
            case "comprimir":
            {
                // Option text is parsed case-insensitively with configured defaults. Unrecognized
                // text falls back to `Medio` and `Manter` instead of failing.
                var nivel = Enum.TryParse<NivelCompressao>(Str(o, "nivel", cfg.NivelPadrao), true, out var nv) ? nv : NivelCompressao.Medio;
                var cor = Enum.TryParse<ModoCor>(Str(o, "cor", cfg.CorPadrao), true, out var cr) ? cr : ModoCor.Manter;
                var opcoes = new OpcoesCompressao { Nivel = nivel, Cor = cor, Senha = p.Senha };
                foreach (var f in entradas)
                {
                    ct.ThrowIfCancellationRequested();
                    // The name is reserved immediately, and `gerando` then marks it as in progress
                    // before the compressor writes to it.
                    var save = Livre(pasta, Path.GetFileNameWithoutExtension(f.Nome) + "_comprimido.pdf");
                    gerando(save);
                    var r = Compressor.Comprimir(f.Caminho, save, opcoes, Prog(f.Nome), ct);
                    var saida = _armazem.RegistrarSaida(save, r.Paginas);
                    Registrar(saida);
                    t.Avisos.AddRange(r.Avisos);
                    // Per-file summary sent to the client; the reduction is rounded to one decimal
                    // place.
                    t.Detalhes.Add(new { origem = f.Id, arquivo = saida.Id, f.Nome, original = r.TamanhoOriginal, final = r.TamanhoFinal, reducao = Math.Round(r.Reducao, 1), r.Dpi, r.Qualidade, rotulo = r.Rotulo, r.Cinza, r.CinzaAutomatico, r.PretoEBranco, r.JaOtimizado, r.Paginas, r.ImagensRecomprimidas, r.Tentativas, r.ImagensEmCamadas, r.DpiTexto, r.ImagensSemPerdas });
                    // Advancing after each file moves the next file's progress into the next slice
                    // of the bar.
                    atual++;
                }
                break;
            }

            // --------------------------------------------------------- PDF → IMAGENS
            case "pdf-imagens":
            {
                // Only "jpg" (ignoring case) selects JPEG, and any other text gives PNG. Zip
                // output needs the exact text "zip".
                var im = new OpcoesPdfParaImagens
                {
                    Formato = Str(o, "formato", "png").Equals("jpg", StringComparison.OrdinalIgnoreCase) ? FormatoImagem.Jpeg : FormatoImagem.Png,
                    Dpi = Int(o, "dpi", 150),
                    QualidadeJpg = Int(o, "qualidade", 90),
                    TonsDeCinza = Bool(o, "cinza", false),
                    Paginas = Str(o, "paginas", ""),
                    Zip = Str(o, "saida", "pasta") == "zip",
                    Senha = p.Senha,
                };
                foreach (var f in entradas)
                {
                    ct.ThrowIfCancellationRequested();
                    var baseNome = Path.GetFileNameWithoutExtension(f.Nome) + "_imagens";
                    // The output is a zip file or a folder, and `Livre` checks both kinds of name
                    // for conflicts.
                    var save = im.Zip ? Livre(pasta, baseNome + ".zip") : Livre(pasta, baseNome);
                    gerando(save);
                    var r = Conversoes.PdfParaImagens(f.Caminho, save, im, Prog(f.Nome), ct);
                    Registrar(_armazem.RegistrarSaida(save, r.Paginas));
                    t.Avisos.AddRange(r.Avisos);
                    t.Detalhes.Add(new { f.Nome, r.Paginas, tamanho = r.Tamanho });
                    atual++;
                }
                break;
            }

            // --------------------------------------------------------- IMAGENS → PDF
            case "imagens-pdf":
            {
                var opcoes = new OpcoesImagensParaPdf
                {
                    Pagina = Enum.TryParse<ModoPaginaImagem>(Str(o, "pagina", "TamanhoDaImagem"), true, out var pg) ? pg : ModoPaginaImagem.TamanhoDaImagem,
                    MargemMm = Dbl(o, "margem", 0),
                    MaxPixels = Int(o, "maxPx", cfg.Img2PdfMaxPx),
                    QualidadeJpg = Int(o, "qualidade", 88),
                };
                // In separate mode the bar is split per image; combined mode uses `n = 1`, because
                // a single conversion reports progress over the whole bar.
                var separado = Bool(o, "separado", false);
                // Separadas, cada imagem vira um PDF; juntas, viram um só PDF com várias páginas.
                n = 1;
                if (separado)
                {
                    n = entradas.Count;
                    foreach (var f in entradas)
                    {
                        var save = Livre(pasta, Path.GetFileNameWithoutExtension(f.Nome) + ".pdf");
                        gerando(save);
                        var r = Conversoes.ImagensParaPdf([f.Caminho], save, opcoes, Prog(f.Nome), ct);
                        Registrar(_armazem.RegistrarSaida(save, r.Paginas));
                        t.Avisos.AddRange(r.Avisos);
                        atual++;
                    }
                }
                else
                {
                    var nome = Str(o, "nome", "").Trim();
                    // The default name comes from the first image. Example: "foto.jpg" plus others
                    // gives "foto_e_outras.pdf", while a single image gives "foto.pdf".
                    if (nome.Length == 0) nome = Path.GetFileNameWithoutExtension(entradas[0].Nome) + (entradas.Count > 1 ? "_e_outras" : "");
                    var save = Livre(pasta, Armazem.NomeSeguro(nome) + ".pdf");
                    gerando(save);
                    var r = Conversoes.ImagensParaPdf(entradas.Select(e => e.Caminho).ToList(), save, opcoes, Prog(), ct);
                    Registrar(_armazem.RegistrarSaida(save, r.Paginas));
                    t.Avisos.AddRange(r.Avisos);
                    t.Detalhes.Add(new { r.Paginas, tamanho = r.Tamanho });
                }
                break;
            }

            // --------------------------------------------------------- JUNTAR
            case "juntar":
            {
                // Merging needs at least two inputs.
                if (entradas.Count < 2) throw new InvalidOperationException("Selecione pelo menos dois arquivos para juntar.");
                var nome = Str(o, "nome", "").Trim();
                if (nome.Length == 0) nome = Path.GetFileNameWithoutExtension(entradas[0].Nome) + "_juntado";
                var save = Livre(pasta, Armazem.NomeSeguro(nome) + ".pdf");
                // Non-PDF inputs are converted before `gerando` marks the output, so a conversion
                // failure leaves no in-progress path to delete.
                var pdfs = PrepararPdfs(entradas, trabalho, t, ct, cfg);
                n = 1; gerando(save);
                // Bookmarks are on by default.
                var r = PdfOperacoes.Juntar(pdfs, save, Bool(o, "marcadores", true), Prog(), ct);
                Registrar(_armazem.RegistrarSaida(save, r.Paginas));
                t.Avisos.AddRange(r.Avisos);
                t.Detalhes.Add(new { r.Paginas, tamanho = r.Tamanho, arquivos = entradas.Count });
                break;
            }

            // --------------------------------------------------------- UNIÃO MÚLTIPLA (Lado A × Lado B)
            case "uniao-multipla":
            {
                // Both sides need at least one file.
                if (entradas.Count == 0 || entradasB.Count == 0) throw new InvalidOperationException("Selecione os arquivos do Lado A e do Lado B.");
                // Pasta que recebe todos os pares gerados.
                var pastaLote = Livre(pasta, "União múltipla " + DateTime.Now.ToString("yyyy-MM-dd HH'h'mm"));
                // The batch folder is created and marked as in progress, so a failure deletes the
                // whole folder along with every pair written so far.
                Directory.CreateDirectory(pastaLote);
                gerando(pastaLote);
                var ladoA = PrepararPdfs(entradas, trabalho, t, ct, cfg);
                var ladoB = PrepararPdfs(entradasB, trabalho, t, ct, cfg);
                n = 1;
                // Only the exact text "depois" switches the position; any other value means
                // "antes".
                var antes = Str(o, "posicao", "antes") != "depois"; // por padrão, "antes"
                var resultados = PdfOperacoes.UniaoMultiplaDetalhada(ladoA, ladoB, antes, pastaLote, Prog(), ct);
                foreach (var r in resultados) t.Avisos.AddRange(r.Avisos);
                // A pasta-lote é a saída registrada.
                Registrar(_armazem.RegistrarSaida(pastaLote, 0));
                t.Detalhes.Add(new
                {
                    pares = resultados.Count,
                    gerados = resultados.Select(r => Path.GetFileName(r.Caminho)).ToList(),
                });
                break;
            }

            // --------------------------------------------------------- DIVIDIR
            case "dividir":
            {
                // Only the first input is split; any other inputs are ignored.
                var f = entradas.FirstOrDefault() ?? throw new InvalidOperationException("Selecione um PDF.");
                var modo = Enum.TryParse<ModoDivisao>(Str(o, "modo", "Partes"), true, out var md) ? md : ModoDivisao.Partes;
                var intervalos = Str(o, "intervalos", "");
                var pastaPartes = Livre(pasta, Path.GetFileNameWithoutExtension(f.Nome) + "_partes");
                Directory.CreateDirectory(pastaPartes);
                gerando(pastaPartes); n = 1;
                // The count defaults to 2 when "valor" is missing or not an integer.
                var itens = PdfOperacoes.DividirDetalhado(f.Caminho, pastaPartes, modo, Int(o, "valor", 2), intervalos, Prog(), ct);
                foreach (var r in itens) t.Avisos.AddRange(r.Avisos);
                Registrar(_armazem.RegistrarSaida(pastaPartes, 0));
                t.Detalhes.Add(new { arquivos = itens.Count, lista = itens.Select(r => new { nome = Path.GetFileName(r.Caminho), paginas = r.Paginas }).ToList() });
                break;
            }

            // --------------------------------------------------------- WORD → PDF
            case "word-pdf":
            {
                foreach (var f in entradas)
                {
                    ct.ThrowIfCancellationRequested();
                    var save = Livre(pasta, Path.GetFileNameWithoutExtension(f.Nome) + ".pdf");
                    gerando(save);
                    var r = WordParaPdf.Converter(f.Caminho, save, Prog(f.Nome), ct);
                    Registrar(_armazem.RegistrarSaida(save, r.Paginas));
                    // Warnings are prefixed with the file name only when several documents are
                    // converted.
                    t.Avisos.AddRange(r.Avisos.Select(x => entradas.Count > 1 ? f.Nome + ": " + x : x));
                    t.Detalhes.Add(new { f.Nome, r.Paginas, tamanho = r.Tamanho });
                    atual++;
                }
                break;
            }

            // --------------------------------------------------------- PDF → WORD
            case "pdf-word":
            {
                // Unrecognized mode text falls back to `Fiel`.
                var modo = Enum.TryParse<ModoPdfParaWord>(Str(o, "modo", "Fiel"), true, out var mw) ? mw : ModoPdfParaWord.Fiel;
                foreach (var f in entradas)
                {
                    ct.ThrowIfCancellationRequested();
                    var save = Livre(pasta, Path.GetFileNameWithoutExtension(f.Nome) + ".docx");
                    gerando(save);
                    // This converter receives the password directly, besides the shared hook.
                    var r = PdfParaWord.Converter(f.Caminho, save, modo, p.Senha, Prog(f.Nome), ct);
                    Registrar(_armazem.RegistrarSaida(save, r.Paginas));
                    t.Avisos.AddRange(r.Avisos);
                    t.Detalhes.Add(new { f.Nome, r.Paginas, tamanho = r.Tamanho });
                    atual++;
                }
                break;
            }

            // Unknown tool names fail the task before any output is reserved.
            default:
                throw new InvalidOperationException("Ferramenta desconhecida: " + p.Ferramenta);
        }

        // Reaching this line is the only way to get 100% and the "concluida" state.
        t.Pct = 100; t.Texto = "Concluído";
        t.Estado = "concluida";
        // Cleanup failures are ignored, so they cannot turn a finished task into an error.
        try { Directory.Delete(trabalho, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }

        // Opens the folder at the first output; an `InvalidOperationException` from that call is
        // ignored.
        if (cfg.AbrirPastaAoConcluir && t.Saidas.Count > 0)
        {
            try { Sistema.MostrarNaPasta(t.Saidas[0].Caminho); } catch (InvalidOperationException) { }
        }
    }

    /// <summary>Converte arquivos que não são PDF em PDF (no trabalho temporário) para as operações de PDF aceitarem.</summary>
    private static List<string> PrepararPdfs(List<ArquivoEntrada> entradas, string trabalho, Tarefa t, CancellationToken ct, Configuracoes cfg)
    {
        // PDFs pass through by their stored path. Images become A4 pages capped by the configured
        // pixel limit, Word documents are converted, and any other type fails the task.
        var saida = new List<string>();
        foreach (var f in entradas)
        {
            ct.ThrowIfCancellationRequested();
            if (f.Tipo == TipoArquivo.Pdf) { saida.Add(f.Caminho); continue; }
            // The temporary name uses the input id, so two inputs with the same name don't
            // collide.
            var destino = Path.Combine(trabalho, f.Id + ".pdf");
            // A conversão pode ser lenta; mostra na barra em qual arquivo estamos.
            t.Texto = $"Convertendo '{f.Nome}' em PDF…";
            if (f.Tipo == TipoArquivo.Imagem)
                Conversoes.ImagensParaPdf([f.Caminho], destino, new OpcoesImagensParaPdf { Pagina = ModoPaginaImagem.A4, MaxPixels = cfg.Img2PdfMaxPx }, null, ct);
            else if (f.Tipo == TipoArquivo.Documento)
                WordParaPdf.Converter(f.Caminho, destino, null, ct);
            else
                throw new InvalidOperationException($"'{f.Nome}' não é PDF, imagem nem documento.");
            // Moving the file into a subfolder named by the id keeps the input's own base name on
            // the converted PDF while staying unique per input.
            var salvo = Path.Combine(Pastas.Criar(Path.Combine(trabalho, f.Id)), Path.GetFileNameWithoutExtension(f.Nome) + ".pdf");
            File.Move(destino, salvo, true);
            saida.Add(salvo);
        }
        return saida;
    }

    // ---------------------------------------------------------------- auxiliares

    private static readonly object TravaNomes = new();
    /// <summary>
    /// Case-insensitive and static: it holds paths handed out by `Livre` whose work has not been
    /// registered or cleared yet, across all instances, and is guarded by `TravaNomes`.
    /// </summary>
    private static readonly HashSet<string> Reservados = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Escolhe um nome de arquivo (ou pasta) que ainda não existe na pasta de saída nem foi reservado por outra tarefa.
    /// A trava garante que tarefas simultâneas não recebam o mesmo nome: dois arquivos de mesmo nome
    /// resultam em "nome.pdf" e "nome (2).pdf".</summary>
    public static string Livre(string pasta, string nome)
    {
        // A candidate is free only if no file, directory or ".tmp" sibling exists and no other
        // task holds it.
        bool Livre(string c) => !File.Exists(c) && !Directory.Exists(c) && !File.Exists(c + ".tmp") && !Reservados.Contains(c);

        // The folder is created outside the lock; only the name check and reservation must be
        // atomic.
        Directory.CreateDirectory(pasta);
        lock (TravaNomes)
        {
            var caminho = Path.Combine(pasta, nome);
            if (!Livre(caminho))
            {
                var b = Path.GetFileNameWithoutExtension(nome);
                var ext = Path.GetExtension(nome);
                // Último recurso: nome com guid, caso nenhum número esteja livre.
                caminho = Path.Combine(pasta, $"{b} {Guid.NewGuid():N}{ext}");
                for (int i = 2; i < 10000; i++)
                {
                    var c = Path.Combine(pasta, $"{b} ({i}){ext}");
                    if (Livre(c)) { caminho = c; break; }
                }
            }
            // The reservation lasts until the run's `gerando` callback or its `finally` removes
            // it.
            Reservados.Add(caminho);
            return caminho;
        }
    }

    /// <summary>
    /// Returns the default when the element is not an object or lacks the property. Strings are
    /// returned as-is, and other kinds such as numbers and booleans come back as their JSON text.
    /// </summary>
    private static string Str(JsonElement o, string nome, string padrao)
        => o.ValueKind == JsonValueKind.Object && o.TryGetProperty(nome, out var v)
            ? (v.ValueKind == JsonValueKind.String ? v.GetString() ?? padrao : v.ToString())
            : padrao;

    /// <summary>
    /// Missing, empty or non-integer values such as "1.5" give the default.
    /// </summary>
    private static int Int(JsonElement o, string nome, int padrao) => int.TryParse(Str(o, nome, ""), out var v) ? v : padrao;

    /// <summary>
    /// The comparison ignores case, so a JSON true or the string "TRUE" both count; any other text,
    /// including "1", is false.
    /// </summary>
    private static bool Bool(JsonElement o, string nome, bool padrao) => Str(o, nome, padrao ? "true" : "false").Equals("true", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Parsed with the invariant culture, so "2.5" means 2.5 whatever the system locale.
    /// </summary>
    private static double Dbl(JsonElement o, string nome, double padrao)
        => double.TryParse(Str(o, nome, ""), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : padrao;
}
