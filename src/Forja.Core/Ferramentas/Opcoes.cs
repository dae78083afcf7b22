namespace Forja.Core.Ferramentas;

/// <summary>Resultado das ferramentas: o arquivo gravado, suas páginas e bytes, e o que o usuário deve saber.</summary>
public sealed class ResultadoOperacao
{
    public string Caminho { get; init; } = "";
    public int Paginas { get; init; }
    public long Tamanho { get; init; }
    public List<string> Avisos { get; init; } = new();
}

public enum NivelCompressao { Recomendada, Medio }

public enum ModoCor { Manter, Automatico, Cinza }

public sealed class OpcoesCompressao
{
    public NivelCompressao Nivel { get; init; }
    public ModoCor Cor { get; init; }
    public string? Senha { get; init; }
}

public enum FormatoImagem { Png, Jpeg }

public sealed class OpcoesPdfParaImagens
{
    public FormatoImagem Formato { get; init; }
    public int Dpi { get; init; }
    public int QualidadeJpg { get; init; }
    public bool TonsDeCinza { get; init; }
    /// <summary>"" para todas; senão "1-3,5,9".</summary>
    public required string Paginas { get; init; }
    public bool Zip { get; init; }
    public string? Senha { get; init; }
}

public enum ModoPaginaImagem { TamanhoDaImagem, A4 }

public sealed class OpcoesImagensParaPdf
{
    public ModoPaginaImagem Pagina { get; init; }
    public double MargemMm { get; init; }
    public int MaxPixels { get; init; }
    public int QualidadeJpg { get; init; } = 88;
}

public enum ModoDivisao { Partes, Intervalos }

public enum ModoPdfParaWord { Fiel }
