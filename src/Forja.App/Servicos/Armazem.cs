using Forja.Core.Pdf;

namespace Forja.App.Servicos;

public sealed partial class Armazem
{
    /// <summary>Lê do arquivo recebido o que a lista mostra: páginas, assinatura, senha ou defeito.</summary>
    private static void Inspecionar(ArquivoEntrada a)
    {
        if (a.Tipo != TipoArquivo.Pdf) return;
        try
        {
            using var doc = PdfDocument.Open(a.Caminho, null);
            a.Paginas = doc.PageCount;
            a.Assinado = doc.HasDigitalSignatures;
        }
        catch (PdfPasswordException) { a.Protegido = true; }
        catch (Exception ex)
        {
            Log.Escrever($"inspeção de {a.Nome}: {ex.Message}");
            a.Erro = "Não foi possível ler este PDF: o arquivo parece danificado ou não é um PDF válido.";
        }
    }
}
