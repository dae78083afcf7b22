using Forja.Core.Imaging;
using Forja.Core.Pdf;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using PdfDocument = PdfSharp.Pdf.PdfDocument;

namespace Forja.Core.Ferramentas;

/// <summary>Resultado da compressão: cada campo é medido pela execução.</summary>
public sealed class ResultadoCompressao
{
    public int Paginas { get; set; }
    public long TamanhoOriginal { get; set; }
    public long TamanhoFinal { get; set; }
    /// <summary>Percentual economizado.</summary>
    public double Reducao { get; set; }
    public int Dpi { get; set; }
    public int Qualidade { get; set; }
    public string Rotulo { get; set; } = "";
    public bool Cinza { get; set; }
    public bool CinzaAutomatico { get; set; }
    public bool PretoEBranco { get; set; }
    public int DpiTexto { get; set; }
    public int ImagensRecomprimidas { get; set; }
    public int ImagensSemPerdas { get; set; }
    public int ImagensEmCamadas { get; set; }
    public int Tentativas { get; set; }
    public bool JaOtimizado { get; set; }
    public List<string> Avisos { get; } = new();
}

/// <summary>Reduz o PDF recomprimindo em JPEG as imagens das páginas e dos XObjects de formulário dentro delas.</summary>
public static class Compressor
{
    /// <summary>Resolução (ppp), qualidade JPEG e nome de cada nível.</summary>
    private static (int Dpi, int Qualidade, string Rotulo) Nivel(NivelCompressao n) => n switch
    {
        NivelCompressao.Medio => (200, 80, "Média"),
        _ => (150, 65, "Recomendada"),
    };

    public static ResultadoCompressao Comprimir(string entrada, string saida, OpcoesCompressao opcoes, IProgress<(double Fracao, string Texto)>? prog, CancellationToken ct)
    {
        var (dpi, qualidade, rotulo) = Nivel(opcoes.Nivel);
        var senha = opcoes.Senha;
        long original = new FileInfo(entrada).Length;
        var r = Passada(entrada, saida, senha, opcoes.Cor, dpi, qualidade, prog, ct);
        r.Tentativas = 1;
        if (r.TamanhoFinal >= original)
        {
            // Não ficou menor: mais uma vez, com qualidade mais baixa.
            r = Passada(entrada, saida, senha, opcoes.Cor, dpi, Math.Max(30, qualidade - 25), prog, ct);
            r.Tentativas = 2;
        }
        if (r.TamanhoFinal >= original)
        {
            File.Copy(entrada, saida, true);
            // A saída é o original: nenhuma imagem foi trocada nela.
            r.ImagensSemPerdas += r.ImagensRecomprimidas;
            r.ImagensRecomprimidas = 0;
            r.Cinza = r.CinzaAutomatico = false;
            r.JaOtimizado = true;
            r.TamanhoFinal = original;
            r.Qualidade = qualidade;
        }
        r.TamanhoOriginal = original;
        r.Reducao = original > 0 ? 100.0 * (original - r.TamanhoFinal) / original : 0;
        r.Dpi = dpi;
        r.Rotulo = rotulo;
        return r;
    }

    private static ResultadoCompressao Passada(string entrada, string saida, string? senha, ModoCor cor, int dpi, int qualidade,
        IProgress<(double Fracao, string Texto)>? prog, CancellationToken ct)
    {
        var r = new ResultadoCompressao { Qualidade = qualidade };
        using var doc = Abrir(entrada, senha, r.Avisos);
        var vistas = new HashSet<PdfDictionary>();
        int imagens = 0, monocromaticas = 0;
        for (int i = 0; i < doc.PageCount; i++)
        {
            ct.ThrowIfCancellationRequested();
            prog?.Report((i * 90.0 / doc.PageCount, $"Página {i + 1} de {doc.PageCount}"));
            var pagina = doc.Pages[i];
            double larguraPol = pagina.Width.Point / 72, alturaPol = pagina.Height.Point / 72;

            void Percorrer(PdfDictionary? recursos, bool emCamada)
            {
                var xobjs = recursos?.Elements.GetDictionary("/XObject");
                if (xobjs is null) return;
                foreach (var item in xobjs.Elements.Values)
                {
                    if (LeitorPdf.Resolver(item) is not PdfDictionary x || !vistas.Add(x)) continue;
                    if (x.Elements.GetName("/Subtype") == "/Form") { Percorrer(x.Elements.GetDictionary("/Resources"), true); continue; }
                    if (x.Elements.GetName("/Subtype") != "/Image") continue;
                    imagens++;
                    if (emCamada) r.ImagensEmCamadas++;
                    if (x.Elements.GetInteger("/BitsPerComponent") == 1 || x.Elements.GetBoolean("/ImageMask"))
                    {
                        monocromaticas++;
                        r.ImagensSemPerdas++;
                        r.DpiTexto = Math.Max(r.DpiTexto, (int)Math.Round(x.Elements.GetInteger("/Width") / larguraPol));
                        continue;
                    }
                    var resultado = Recomprimir(x, larguraPol * dpi, alturaPol * dpi, cor, qualidade);
                    if (resultado is null) { r.ImagensSemPerdas++; continue; }
                    if (resultado.Value.Trocou) r.ImagensRecomprimidas++; else r.ImagensSemPerdas++;
                    if (resultado.Value.Trocou && resultado.Value.Cinza) r.Cinza = true;
                    if (resultado.Value.Trocou && resultado.Value.Automatico) r.CinzaAutomatico = true;
                }
            }
            Percorrer(pagina.Elements.GetDictionary("/Resources"), false);
        }
        r.PretoEBranco = imagens > 0 && monocromaticas == imagens;
        r.Paginas = doc.PageCount;
        prog?.Report((95, "Gravando…"));
        doc.Options.CompressContentStreams = true;
        doc.Options.NoCompression = false;
        doc.Save(saida);
        r.TamanhoFinal = new FileInfo(saida).Length;
        return r;
    }

    /// <summary>Abre para gravar. Sem a senha do dono (PDF só com senha de dono, ou aberto com a do usuário), as páginas
    /// vão para um documento novo, sem senha, como nas outras ferramentas.</summary>
    private static PdfDocument Abrir(string entrada, string? senha, List<string> avisos)
    {
        PdfDocument? doc = null, origem;
        try { doc = origem = LeitorPdf.Abrir(entrada, senha, PdfDocumentOpenMode.Modify); }
        catch (PdfPasswordException) { origem = LeitorPdf.Abrir(entrada, senha, PdfDocumentOpenMode.Import); }
        if (PdfOperacoes.AvisoAssinatura(origem, entrada) is { } aviso) avisos.Add(aviso);
        if (doc is not null) return doc;
        using (origem)
        {
            doc = new PdfDocument();
            foreach (var p in origem.Pages) doc.AddPage(p);
        }
        return doc;
    }

    /// <summary>Decodifica a imagem (DCT, ou Flate em DeviceRGB/DeviceGray, 8 bits), reduz ao limite da página e grava
    /// em JPEG se ficar menor. Null quando a imagem não é de um tipo tratado (outro espaço de cor, cadeia de filtros).</summary>
    private static (bool Trocou, bool Cinza, bool Automatico)? Recomprimir(PdfDictionary x, double maxLargura, double maxAltura, ModoCor cor, int qualidade)
    {
        var filtro = LeitorPdf.Resolver(x.Elements["/Filter"]) switch
        {
            PdfArray { Elements.Count: 1 } a => a.Elements[0].ToString(),
            PdfName n => n.Value,
            _ => null,
        };
        var espaco = LeitorPdf.Resolver(x.Elements["/ColorSpace"]) switch
        {
            PdfName n => n.Value,
            // [/ICCBased perfil] de 3 ou 1 componentes (o que os navegadores gravam): como RGB ou cinza.
            PdfArray { Elements.Count: 2 } a when a.Elements[0].ToString() == "/ICCBased" && LeitorPdf.Resolver(a.Elements[1]) is PdfDictionary icc
                => icc.Elements.GetInteger("/N") switch { 3 => "/DeviceRGB", 1 => "/DeviceGray", _ => null },
            _ => null,
        };
        if (x.Stream is null || x.Elements.GetInteger("/BitsPerComponent") != 8 || espaco is not ("/DeviceRGB" or "/DeviceGray")
            || x.Elements.ContainsKey("/Mask") || x.Elements.ContainsKey("/Decode") || filtro is not ("/DCTDecode" or "/FlateDecode")) return null;
        int w = x.Elements.GetInteger("/Width"), h = x.Elements.GetInteger("/Height");
        Bitmap bmp;
        try
        {
            if (filtro == "/DCTDecode") bmp = ImageLoader.Load(x.Stream.Value)[0].Image ?? throw new InvalidDataException();
            else
            {
                var formato = espaco == "/DeviceGray" ? PixelFormat.Gray : PixelFormat.Rgb;
                var px = x.Stream.UnfilteredValue;
                if (px.Length < w * h * Bitmap.Canais(formato)) return null;
                bmp = new Bitmap(w, h, formato, px[..(w * h * Bitmap.Canais(formato))]);
            }
        }
        catch (Exception e) when (e is InvalidDataException or ArgumentException) { return null; }

        bool automatico = cor == ModoCor.Automatico && bmp.Format == PixelFormat.Rgb && QuaseCinza(bmp);
        if (bmp.Format == PixelFormat.Rgb && (cor == ModoCor.Cinza || automatico)) bmp = ParaCinza(bmp);
        var f = Math.Min(1, Math.Min(maxLargura / bmp.Width, maxAltura / bmp.Height));
        if (f < 1) bmp = Resampler.Resize(bmp, Math.Max(1, (int)(bmp.Width * f)), Math.Max(1, (int)(bmp.Height * f)));
        var jpeg = JpegEncoder.Encode(bmp, qualidade);
        bool cinza = bmp.Format == PixelFormat.Gray;
        if (jpeg.Length >= x.Stream.Length) return (false, cinza, automatico);
        x.Stream.Value = jpeg;
        x.Elements["/Filter"] = new PdfName("/DCTDecode");
        x.Elements.Remove("/DecodeParms");
        x.Elements["/Width"] = new PdfInteger(bmp.Width);
        x.Elements["/Height"] = new PdfInteger(bmp.Height);
        x.Elements["/ColorSpace"] = new PdfName(cinza ? "/DeviceGray" : "/DeviceRGB");
        return (true, cinza, automatico);
    }

    /// <summary>Quase nenhum pixel com diferença visível entre os canais.</summary>
    private static bool QuaseCinza(Bitmap bmp)
    {
        var p = bmp.Pixels;
        int total = 0, coloridos = 0, passo = Math.Max(1, bmp.Width * bmp.Height / 20000) * 3;
        for (int i = 0; i + 2 < p.Length; i += passo, total++)
            if (Math.Max(Math.Abs(p[i] - p[i + 1]), Math.Max(Math.Abs(p[i + 1] - p[i + 2]), Math.Abs(p[i] - p[i + 2]))) > 24) coloridos++;
        return coloridos <= total / 200;
    }

    private static Bitmap ParaCinza(Bitmap rgb)
    {
        var g = new Bitmap(rgb.Width, rgb.Height, PixelFormat.Gray);
        for (int i = 0, j = 0; j < g.Pixels.Length; i += 3, j++)
            g.Pixels[j] = (byte)((rgb.Pixels[i] * 299 + rgb.Pixels[i + 1] * 587 + rgb.Pixels[i + 2] * 114) / 1000);
        return g;
    }
}
