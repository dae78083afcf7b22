using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Forja.App.Servicos;
using Forja.Core.Imaging;
using Forja.Core.Render;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using SkiaSharp;

namespace JalroRio.Tests;

/// <summary>comprimir pelo GerenciadorTarefas, com PDFs de uma página A4 coberta por uma imagem.</summary>
public sealed class CompressorTests
{
    private readonly Bancada _b = new();

    /// <summary>Pixels de uma "foto": gradientes com ruído; cinza quando <paramref name="cinza"/>.</summary>
    private static byte[] Foto(int w, int h, bool cinza)
    {
        var p = new byte[w * h * 3];
        var rnd = new Random(1);
        for (int y = 0, i = 0; y < h; y++)
            for (int x = 0; x < w; x++, i += 3)
            {
                int v = (x * 255 / w + rnd.Next(24)) & 255;
                p[i] = (byte)v;
                p[i + 1] = cinza ? (byte)v : (byte)(y * 255 / h);
                p[i + 2] = cinza ? (byte)v : (byte)(255 - v);
            }
        return p;
    }

    private static byte[] Zlib(byte[] d)
    {
        var m = new MemoryStream();
        using (var z = new ZLibStream(m, CompressionLevel.Fastest)) z.Write(d);
        return m.ToArray();
    }

    /// <summary>PDF cuja página mostra a imagem dada (ou nenhuma), direto ou dentro de um XObject de formulário.</summary>
    private static string Pdf(int w, int h, string espaco, int bpc, byte[]? dados, string filtro = "/FlateDecode", bool emForm = false)
    {
        var caminho = Path.Combine(Apoio.Temp(), "foto.pdf");
        using var d = new PdfDocument();
        var pagina = d.AddPage();
        var desenho = "q 595 0 0 842 0 0 cm /Im0 Do Q";
        PdfDictionary Objeto(string subtipo, byte[] conteudo, Action<PdfDictionary> campos)
        {
            var o = new PdfDictionary(d);
            o.Elements["/Type"] = new PdfName("/XObject");
            o.Elements["/Subtype"] = new PdfName(subtipo);
            campos(o);
            o.CreateStream(conteudo);
            d.Internals.AddObject(o);
            return o;
        }
        PdfDictionary Recursos(string nome, PdfDictionary x)
        {
            var r = new PdfDictionary(d);
            r.Elements["/XObject"] = new PdfDictionary(d) { Elements = { [nome] = x.Reference } };
            return r;
        }
        if (dados is not null)
        {
            var img = Objeto("/Image", dados, o =>
            {
                o.Elements["/Width"] = new PdfInteger(w); o.Elements["/Height"] = new PdfInteger(h);
                o.Elements["/ColorSpace"] = espaco == "/Indexed"
                    ? new PdfArray(d, new PdfName("/Indexed"), new PdfName("/DeviceRGB"), new PdfInteger(1), new PdfString("\0\0\0\x7f\x7f\x7f"))
                    : new PdfName(espaco);
                o.Elements["/BitsPerComponent"] = new PdfInteger(bpc);
                o.Elements["/Filter"] = new PdfName(filtro);
            });
            var x = emForm ? Objeto("/Form", Encoding.ASCII.GetBytes(desenho), o =>
            {
                o.Elements["/BBox"] = new PdfArray(d, new PdfInteger(0), new PdfInteger(0), new PdfInteger(595), new PdfInteger(842));
                o.Elements["/Resources"] = Recursos("/Im0", img);
            }) : img;
            pagina.Elements["/Resources"] = Recursos(emForm ? "/Fm0" : "/Im0", x);
            if (emForm) desenho = "/Fm0 Do";
        }
        else desenho = "BT /F1 12 Tf 72 720 Td (so texto) Tj ET";
        pagina.Contents.CreateSingleContent().Stream.Value = Encoding.ASCII.GetBytes(desenho);
        d.Save(caminho);
        return caminho;
    }

    /// <summary>Cópia do PDF só com senha de dono (a de usuário vazia).</summary>
    private static string SoComSenhaDeDono(string pdf)
    {
        var caminho = Path.Combine(Apoio.Temp(), Path.GetFileName(pdf));
        using var d = PdfReader.Open(pdf, PdfDocumentOpenMode.Modify);
        d.SecuritySettings.OwnerPassword = "dono";
        d.Save(caminho);
        return caminho;
    }

    private async Task<(Tarefa T, JsonElement D)> Comprimir(string pdf, object? opcoes = null)
    {
        var t = await _b.Rodar("comprimir", await _b.Receber(pdf), opcoes);
        var json = JsonDocument.Parse(Bancada.Json(t)).RootElement;
        return (t, json.GetProperty("detalhes").EnumerateArray().FirstOrDefault());
    }

    private static PdfDictionary PrimeiraImagem(string pdf)
    {
        using var d = PdfReader.Open(pdf, PdfDocumentOpenMode.Import);
        return d.Internals.GetAllObjects().OfType<PdfDictionary>().First(o => o.Elements.GetName("/Subtype") == "/Image");
    }

    [Fact]
    public async Task FotoGrande_FicaMenorEAindaRenderiza()
    {
        var pdf = Pdf(1500, 2000, "/DeviceRGB", 8, Zlib(Foto(1500, 2000, false)));
        var (t, d) = await Comprimir(pdf);
        Assert.True(t.Estado == "concluida", Bancada.Json(t));
        Assert.Equal("foto_comprimido.pdf", t.Saidas[0].Nome);
        Assert.True(d.GetProperty("reducao").GetDouble() > 50, d.ToString());
        Assert.Equal((1, 150, 65, "Recomendada", false, false, 1), (d.GetProperty("imagensRecomprimidas").GetInt32(), d.GetProperty("dpi").GetInt32(),
            d.GetProperty("qualidade").GetInt32(), d.GetProperty("rotulo").GetString(), d.GetProperty("cinza").GetBoolean(),
            d.GetProperty("jaOtimizado").GetBoolean(), d.GetProperty("tentativas").GetInt32()));
        Assert.Equal(1239, PrimeiraImagem(t.Saidas[0].Caminho).Elements.GetInteger("/Width"));   // 595 pt a 150 ppp
        using (var r = DocumentoRender.Abrir(t.Saidas[0].Caminho, null)) Assert.Contains(r.Renderizar(0, 30, true, false, 0, false).Pixels, p => p > 0);

        var medio = await Comprimir(pdf, new { nivel = "Medio" });
        Assert.Equal((200, "Média"), (medio.D.GetProperty("dpi").GetInt32(), medio.D.GetProperty("rotulo").GetString()));

        // Como o "Salvar como PDF" do Chromium (o backend PDF do Skia): a foto em JPEG com /ColorSpace [/ICCBased].
        var jpeg = JpegEncoder.Encode(new Bitmap(1500, 2000, PixelFormat.Rgb, Foto(1500, 2000, false)), 95);
        var navegador = Apoio.Pdf(1, desenho: (c, _) => { using var i = SKImage.FromEncodedData(jpeg); c.DrawImage(i, new SKRect(0, 0, 595, 842), new SKSamplingOptions()); });
        var (tn, dn) = await Comprimir(SoComSenhaDeDono(navegador));
        Assert.True(tn.Estado == "concluida", Bancada.Json(tn));
        Assert.True(dn.GetProperty("reducao").GetDouble() > 50, dn.ToString());
        using (var r = DocumentoRender.Abrir(tn.Saidas[0].Caminho, null)) Assert.Contains(r.Renderizar(0, 30, true, false, 0, false).Pixels, p => p > 0);
    }

    [Fact]
    public async Task Cor_CinzaEAutomatico()
    {
        var colorida = Pdf(800, 1000, "/DeviceRGB", 8, Zlib(Foto(800, 1000, false)));
        var (t, d) = await Comprimir(colorida, new { cor = "Cinza" });
        Assert.True(d.GetProperty("cinza").GetBoolean());
        Assert.Equal("/DeviceGray", PrimeiraImagem(t.Saidas[0].Caminho).Elements.GetName("/ColorSpace"));

        using var jpeg = new SKBitmap(800, 1000);
        jpeg.Erase(new SKColor(120, 120, 120));
        var quaseCinza = Pdf(800, 1000, "/DeviceRGB", 8, jpeg.Encode(SKEncodedImageFormat.Jpeg, 100).ToArray(), "/DCTDecode");
        var automatico = await Comprimir(quaseCinza, new { cor = "Automatico" });
        Assert.True(automatico.D.GetProperty("cinzaAutomatico").GetBoolean(), automatico.D.ToString());
        Assert.False((await Comprimir(colorida, new { cor = "Automatico" })).D.GetProperty("cinza").GetBoolean());
    }

    [Fact]
    public async Task ImagemDentroDeFormulario_ContadaERecomprimida()
    {
        var (_, d) = await Comprimir(Pdf(1500, 2000, "/DeviceRGB", 8, Zlib(Foto(1500, 2000, true)), emForm: true));
        Assert.Equal((1, 1), (d.GetProperty("imagensEmCamadas").GetInt32(), d.GetProperty("imagensRecomprimidas").GetInt32()));
    }

    [Fact]
    public async Task UmBit_FicaComoEstaESemGanho_JaOtimizado()
    {
        var mono = Pdf(1240, 1754, "/DeviceGray", 1, Zlib(new byte[155 * 1754]));
        var (_, d) = await Comprimir(mono);
        Assert.Equal((1, 0, true, 150), (d.GetProperty("imagensSemPerdas").GetInt32(), d.GetProperty("imagensRecomprimidas").GetInt32(),
            d.GetProperty("pretoEBranco").GetBoolean(), d.GetProperty("dpiTexto").GetInt32()));

        var indexada = await Comprimir(Pdf(400, 600, "/Indexed", 8, Zlib(new byte[400 * 600])));
        Assert.True(indexada.T.Estado == "concluida", Bancada.Json(indexada.T));
        Assert.Equal((1, 0), (indexada.D.GetProperty("imagensSemPerdas").GetInt32(), indexada.D.GetProperty("imagensRecomprimidas").GetInt32()));

        var texto = Pdf(0, 0, "", 0, null);
        var (t, s) = await Comprimir(texto);
        Assert.Equal((true, 2), (s.GetProperty("jaOtimizado").GetBoolean(), s.GetProperty("tentativas").GetInt32()));
        Assert.Equal(File.ReadAllBytes(texto), File.ReadAllBytes(t.Saidas[0].Caminho));
    }
}
