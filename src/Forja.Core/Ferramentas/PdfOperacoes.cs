using Forja.Core.Pdf;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfDocument = PdfSharp.Pdf.PdfDocument;

namespace Forja.Core.Ferramentas;

/// <summary>Juntar, união múltipla e dividir (PDFsharp).</summary>
public static class PdfOperacoes
{
    /// <summary>Senha de um PDF de entrada, pelo caminho (definida pelo GerenciadorTarefas).</summary>
    public static Func<string, string?> ProvedorDeSenha { get; set; } = _ => null;

    public static ResultadoOperacao Juntar(List<string> pdfs, string saida, bool marcadores, IProgress<(double Fracao, string Texto)>? prog, CancellationToken ct)
        => Combinar(pdfs, saida, marcadores, prog, ct);

    /// <summary>Pareia os arquivos dos dois lados pela posição (um lado com um só arquivo vai com todos do outro);
    /// cada par vira um PDF na pasta.</summary>
    public static List<ResultadoOperacao> UniaoMultiplaDetalhada(List<string> ladoA, List<string> ladoB, bool antes, string pasta, IProgress<(double Fracao, string Texto)>? prog, CancellationToken ct)
    {
        int n = Math.Max(ladoA.Count, ladoB.Count);
        if (ladoA.Count != ladoB.Count && ladoA.Count != 1 && ladoB.Count != 1)
            throw new InvalidOperationException($"O Lado A tem {ladoA.Count} arquivos e o Lado B tem {ladoB.Count}. Use o mesmo número nos dois lados, ou um só arquivo em um deles.");
        var resultados = new List<ResultadoOperacao>();
        for (int i = 0; i < n; i++)
        {
            ct.ThrowIfCancellationRequested();
            string a = ladoA[ladoA.Count == 1 ? 0 : i], b = ladoB[ladoB.Count == 1 ? 0 : i];
            var nome = Path.GetFileNameWithoutExtension(a) + " + " + Path.GetFileNameWithoutExtension(b);
            var destino = Path.Combine(pasta, nome + ".pdf");
            for (int k = 2; File.Exists(destino); k++) destino = Path.Combine(pasta, $"{nome} ({k}).pdf");
            prog?.Report((i * 100.0 / n, $"Par {i + 1} de {n}"));
            resultados.Add(Combinar(antes ? [a, b] : [b, a], destino, false, null, ct));
        }
        return resultados;
    }

    /// <summary>Partes: <paramref name="valor"/> arquivos de tamanhos quase iguais. Intervalos: um arquivo por faixa.</summary>
    public static List<ResultadoOperacao> DividirDetalhado(string entrada, string pasta, ModoDivisao modo, int valor, string intervalos, IProgress<(double Fracao, string Texto)>? prog, CancellationToken ct)
    {
        using var doc = Abrir(entrada);
        int total = doc.PageCount;
        var faixas = new List<(int Inicio, int Fim)>();
        if (modo == ModoDivisao.Intervalos) faixas = Intervalos.Ler(intervalos, total);
        else
        {
            int partes = Math.Clamp(valor, 1, total), inicio = 1;
            for (int i = 0; i < partes; i++)
            {
                int tam = total / partes + (i < total % partes ? 1 : 0);
                faixas.Add((inicio, inicio + tam - 1));
                inicio += tam;
            }
        }
        var aviso = AvisoAssinatura(doc, entrada);
        var nome = Path.GetFileNameWithoutExtension(entrada);
        var resultados = new List<ResultadoOperacao>();
        foreach (var (ini, fim) in faixas)
        {
            ct.ThrowIfCancellationRequested();
            prog?.Report((resultados.Count * 100.0 / faixas.Count, $"Parte {resultados.Count + 1} de {faixas.Count}"));
            using var parte = new PdfDocument();
            for (int p = ini; p <= fim; p++) parte.AddPage(doc.Pages[p - 1]);
            var sufixo = modo == ModoDivisao.Partes ? $"parte{resultados.Count + 1}" : ini == fim ? $"pag{ini}" : $"pag{ini}-{fim}";
            resultados.Add(Salvar(parte, Path.Combine(pasta, $"{nome}_{sufixo}.pdf"), aviso is null ? [] : [aviso]));
        }
        return resultados;
    }

    /// <summary>Todas as páginas dos PDFs, em ordem; com marcadores, um por arquivo na sua primeira página.</summary>
    private static ResultadoOperacao Combinar(List<string> pdfs, string saida, bool marcadores, IProgress<(double Fracao, string Texto)>? prog, CancellationToken ct)
    {
        using var destino = new PdfDocument();
        var avisos = new List<string>();
        for (int i = 0; i < pdfs.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            prog?.Report((i * 100.0 / pdfs.Count, $"Arquivo {i + 1} de {pdfs.Count}"));
            using var doc = Abrir(pdfs[i]);
            if (AvisoAssinatura(doc, pdfs[i]) is { } aviso) avisos.Add(aviso);
            PdfPage? primeira = null;
            for (int p = 0; p < doc.PageCount; p++)
            {
                ct.ThrowIfCancellationRequested();
                var nova = destino.AddPage(doc.Pages[p]);
                primeira ??= nova;
            }
            if (marcadores && primeira is not null) destino.Outlines.Add(Path.GetFileNameWithoutExtension(pdfs[i]), primeira);
        }
        return Salvar(destino, saida, avisos);
    }

    internal static PdfDocument Abrir(string caminho) => LeitorPdf.Abrir(caminho, ProvedorDeSenha(caminho), PdfDocumentOpenMode.Import);

    internal static string? AvisoAssinatura(PdfDocument doc, string caminho)
        => LeitorPdf.Assinado(doc) ? $"\"{Path.GetFileName(caminho)}\" tem assinatura digital, que não passa para o novo arquivo." : null;

    internal static ResultadoOperacao Salvar(PdfDocument doc, string saida, List<string> avisos)
    {
        int paginas = doc.PageCount;   // depois de Save o documento não pode mais ser lido
        doc.Save(saida);
        return new ResultadoOperacao { Caminho = saida, Paginas = paginas, Tamanho = new FileInfo(saida).Length, Avisos = avisos };
    }
}
