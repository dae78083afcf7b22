/*
 * Declares four file categories as a plain enum with no attached behavior.
 */
namespace Forja.App.Servicos;

public enum TipoArquivo
{
    /// <summary>
    /// As the first member, Pdf has value zero and is the enum's default.
    /// </summary>
    Pdf,
    Imagem,
    Documento,
    Outro,
}
