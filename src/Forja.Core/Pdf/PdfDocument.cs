using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using SharpDoc = PdfSharp.Pdf.PdfDocument;

namespace Forja.Core.Pdf;

/// <summary>Senha ausente ou incorreta ao abrir um PDF. A mensagem vai pronta para o usuário.</summary>
public sealed class PdfPasswordException : Exception
{
    public PdfPasswordException(Exception? causa = null)
        : base("Este PDF está protegido por senha. Informe a senha correta para continuar.", causa) { }
}

/// <summary>Um PDF aberto para consulta (páginas, assinaturas), com o PDFsharp.</summary>
public sealed class PdfDocument : IDisposable
{
    private readonly SharpDoc _doc;
    private PdfDocument(SharpDoc doc) => _doc = doc;

    public static PdfDocument Open(string caminho, string? senha) => new(LeitorPdf.Abrir(caminho, senha, PdfDocumentOpenMode.Import));

    public int PageCount => _doc.PageCount;

    /// <summary>Há um campo de assinatura (/FT /Sig) preenchido no AcroForm.</summary>
    public bool HasDigitalSignatures => LeitorPdf.Assinado(_doc);

    public void Dispose() => _doc.Dispose();
}

/// <summary>Abertura com senha e consultas comuns às ferramentas (PDFsharp).</summary>
internal static class LeitorPdf
{
    public static SharpDoc Abrir(string caminho, string? senha, PdfDocumentOpenMode modo)
    {
        // O provedor só é chamado quando a senha falta ou não confere: aborta, e Open devolve null.
        var doc = PdfReader.Open(caminho, senha ?? "", modo, a => a.Abort = true);
        return doc ?? throw new PdfPasswordException();
    }

    public static bool Assinado(SharpDoc doc)
    {
        var form = doc.Internals.Catalog.Elements.GetDictionary("/AcroForm");
        var campos = form?.Elements.GetArray("/Fields");
        return campos is not null && campos.Elements.Any(c => Assinado(Resolver(c) as PdfDictionary, null));
    }

    private static bool Assinado(PdfDictionary? campo, string? tipoHerdado)
    {
        if (campo is null) return false;
        var tipo = campo.Elements.GetName("/FT") is { Length: > 0 } ft ? ft : tipoHerdado;
        if (tipo == "/Sig" && Resolver(campo.Elements["/V"]) is PdfDictionary) return true;
        var filhos = campo.Elements.GetArray("/Kids");
        return filhos is not null && filhos.Elements.Any(k => Assinado(Resolver(k) as PdfDictionary, tipo));
    }

    public static PdfItem? Resolver(PdfItem? item) => item is PdfSharp.Pdf.Advanced.PdfReference r ? r.Value : item;
}
