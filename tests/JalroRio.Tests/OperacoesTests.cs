using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace JalroRio.Tests;

/// <summary>juntar, uniao-multipla e dividir pelo GerenciadorTarefas.</summary>
public sealed class OperacoesTests
{
    private readonly Bancada _b = new();

    private static PdfDocument Ler(string caminho) => PdfReader.Open(caminho, PdfDocumentOpenMode.Import);
    private static double[] Larguras(string caminho) { using var d = Ler(caminho); return d.Pages.Cast<PdfPage>().Select(p => Math.Round(p.Width.Point)).ToArray(); }

    [Fact]
    public async Task Juntar_PaginasEmOrdemComMarcadores()
    {
        var e = await _b.Receber(Apoio.Pdf(3, nome: "capa.pdf"), Apoio.Pdf(2, nome: "anexo.pdf", largura: 300));
        var t = await _b.Rodar("juntar", e);
        Assert.True(t.Estado == "concluida", Bancada.Json(t));
        Assert.Equal("capa_juntado.pdf", t.Saidas[0].Nome);
        Assert.Equal([595, 595, 595, 300, 300], Larguras(t.Saidas[0].Caminho));
        using (var d = Ler(t.Saidas[0].Caminho)) Assert.Equal(["capa", "anexo"], d.Outlines.Select(o => o.Title));

        var semMarcadores = await _b.Rodar("juntar", e, new { marcadores = false, nome = "tudo" });
        Assert.Equal("tudo.pdf", semMarcadores.Saidas[0].Nome);
        using (var d = Ler(semMarcadores.Saidas[0].Caminho)) Assert.Empty(d.Outlines);
        // Apagada a saída, o mesmo nome volta a servir.
        File.Delete(semMarcadores.Saidas[0].Caminho);
        Assert.Equal("tudo.pdf", (await _b.Rodar("juntar", e, new { nome = "tudo" })).Saidas[0].Nome);

        var um = await _b.Rodar("juntar", e.Take(1));
        Assert.Equal(("erro", "Selecione pelo menos dois arquivos para juntar."), (um.Estado, um.Erro));
    }

    [Fact]
    public async Task UniaoMultipla_ParesPorPosicaoAntesEDepois()
    {
        var a = await _b.Receber(Apoio.Pdf(2, nome: "a1.pdf"), Apoio.Pdf(1, nome: "a2.pdf"));
        var b = await _b.Receber(Apoio.Pdf(1, nome: "b.pdf", largura: 300));
        var t = await _b.Rodar("uniao-multipla", a, b: b);
        Assert.True(t.Estado == "concluida", Bancada.Json(t));
        var gerados = Directory.GetFiles(t.Saidas[0].Caminho).Order().ToList();
        Assert.Equal(["a1 + b.pdf", "a2 + b.pdf"], gerados.Select(Path.GetFileName));
        Assert.Equal([595, 595, 300], Larguras(gerados[0]));

        var depois = await _b.Rodar("uniao-multipla", a.Take(1), new { posicao = "depois" }, b: b);
        Assert.Equal([300, 595, 595], Larguras(Directory.GetFiles(depois.Saidas[0].Caminho).Single()));

        var tres = await _b.Receber(Apoio.Pdf(1), Apoio.Pdf(1), Apoio.Pdf(1));
        var desigual = await _b.Rodar("uniao-multipla", a, b: tres);
        Assert.Equal("erro", desigual.Estado);
        Assert.Contains("Lado A tem 2 arquivos e o Lado B tem 3", desigual.Erro);
    }

    [Fact]
    public async Task Dividir_PartesIntervalosEFaixaForaDoDocumento()
    {
        var e = await _b.Receber(Apoio.Pdf(5));
        var partes = await _b.Rodar("dividir", e, new { modo = "Partes", valor = 2 });
        Assert.True(partes.Estado == "concluida", Bancada.Json(partes));
        Assert.Equal([3, 2], Directory.GetFiles(partes.Saidas[0].Caminho).Order().Select(f => Ler(f).PageCount));

        var faixas = await _b.Rodar("dividir", e, new { modo = "Intervalos", intervalos = "1-2,5" });
        Assert.Contains("\"paginas\":2", Bancada.Json(faixas));
        Assert.Equal([2, 1], Directory.GetFiles(faixas.Saidas[0].Caminho).Order().Select(f => Ler(f).PageCount));

        var fora = await _b.Rodar("dividir", e, new { modo = "Intervalos", intervalos = "7-9" });
        Assert.Equal("erro", fora.Estado);
        Assert.Contains("7-9 está fora do documento", fora.Erro);
        Assert.DoesNotContain(Directory.GetDirectories(_b.Config.PastaSaida), d => d.EndsWith("_partes (3)"));   // a pasta da tentativa falha foi apagada
    }

    [Fact]
    public async Task SenhaEAssinatura()
    {
        var protegido = await _b.Receber(Apoio.Pdf(2, senha: "s3nha"));
        var comum = await _b.Receber(Apoio.Pdf(1));
        var sem = await _b.Rodar("juntar", [protegido[0], comum[0]]);
        Assert.Equal(("erro", "senha"), (sem.Estado, sem.CodigoErro));
        var com = await _b.Rodar("juntar", [protegido[0], comum[0]], senha: "s3nha");
        Assert.Equal(3, com.Saidas.Single().Paginas);

        var assinado = await _b.Receber(Apoio.Pdf(2, assinado: true, nome: "contrato.pdf"));
        var t = await _b.Rodar("dividir", assinado, new { valor = 2 });
        Assert.Contains(t.Avisos, a => a.Contains("\"contrato.pdf\" tem assinatura digital"));
    }

    [Fact]
    public async Task Cancelar_TerminaCanceladaSemSaidaParcial()
    {
        var e = await _b.Receber(Apoio.Pdf(150));
        var t = _b.Iniciar("dividir", e, new { valor = 150 });
        _b.Tarefas.Cancelar(t.Id);
        for (int i = 0; i < 300 && t.Estado == "executando"; i++) await Task.Delay(100);
        Assert.Equal("cancelada", t.Estado);
        Assert.Empty(Directory.GetFileSystemEntries(_b.Config.PastaSaida));
    }
}
