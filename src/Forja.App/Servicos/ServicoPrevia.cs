using System.Collections.Concurrent;
using System.IO;
using Forja.Core.Imaging;
using Forja.Core.Render;

namespace Forja.App.Servicos;

/// <summary>
/// Serviço real (usa Forja.Core). Abre o documento uma vez para várias páginas (com cache LRU de documentos
/// e de miniaturas já renderizadas). Thread-safe.
/// </summary>
public sealed class ServicoPrevia
{
    private readonly Armazem _armazem;
    public ServicoPrevia(Armazem a) => _armazem = a;

    private readonly ConcurrentDictionary<string, (DocumentoRender doc, DateTime ultimoUso)> _docs = new();
    private readonly ConcurrentDictionary<string, byte[]> _cache = new();   // pagina|largura -> jpeg
    private long _bytesCache;
    private readonly object _trava = new();

    /// <summary>Abre (ou reutiliza) o documento para consultas/miniaturas.</summary>
    private DocumentoRender Documento(string caminho, string? senha)
    {
        // Caminho comum: documento já aberto - atualiza o último uso e sai, SEM lock
        // (várias miniaturas paralelas não disputam a trava da abertura).
        if (_docs.TryGetValue(caminho, out var referencia) && _docs.TryUpdate(caminho, (referencia.doc, DateTime.UtcNow), referencia))
            return referencia.doc;
        lock (_trava)
        {
            if (_docs.TryGetValue(caminho, out referencia)) return referencia.doc;     // abriu enquanto esperava
            var d = DocumentoRender.Abrir(caminho, senha);
            _docs[caminho] = (d, DateTime.UtcNow);
            foreach (var antigo in _docs.OrderBy(x => x.Value.ultimoUso).Take(Math.Max(0, _docs.Count - 8)).ToList())
                if (_docs.TryRemove(antigo.Key, out var fecha)) fecha.doc.Dispose();
            return d;
        }
    }

    private T Usar<T>(string caminho, string? senha, Func<DocumentoRender, T> acao)
    {
        var doc = Documento(caminho, senha);
        try { return acao(doc); }
        catch (ObjectDisposedException)
        {
            // No meio do uso o documento foi fechado (saiu do cache dos 8 ou foi esquecido): reabre UMA VEZ.
            // Só remove se ainda é o MESMO documento, senão apagaria um doc que outros leitores já usam.
            if (_docs.TryGetValue(caminho, out var cur) && ReferenceEquals(cur.doc, doc))
                _docs.TryRemove(new KeyValuePair<string, (DocumentoRender doc, DateTime ultimoUso)>(caminho, cur));
            return acao(Documento(caminho, senha));
        }
    }

    /// <summary>Fecha o documento e o tira do cache (libera o arquivo para o SO).</summary>
    public void Esquecer(string caminho)
    {
        if (_docs.TryRemove(caminho, out var antiga)) antiga.doc.Dispose();
    }

    /// <summary>Fecha os documentos sem uso há pelo menos <paramref name="ocioso"/>.</summary>
    public void FecharOciosos(TimeSpan ocioso)
    {
        var limite = DateTime.UtcNow - ocioso;
        foreach (var velho in _docs.Where(x => x.Value.ultimoUso <= limite).ToList())
            if (_docs.TryRemove(velho)) velho.Value.doc.Dispose();
    }

    /// <summary>Lista de (largura, altura) em pontos de cada página — para o frontend montar a grade antes de renderizar.</summary>
    public (int Paginas, List<(double, double)> Tamanhos) Info(string caminho, string? senha)
        => Usar(caminho, senha, d =>
        {
            var t = new List<(double, double)>();
            for (int i = 0; i < d.Paginas; i++) t.Add(d.TamanhoPagina(i));
            return (d.Paginas, t);
        });

    /// <summary>Miniatura JPEG da página.</summary>
    public byte[] Pagina(string caminho, int pagina, int largura, string? senha)
    {
        largura = Math.Clamp(largura, 60, 3000);
        var chave = $"{caminho}|{pagina}|{largura}|{File.GetLastWriteTimeUtc(caminho).Ticks}";
        if (_cache.TryGetValue(chave, out var c)) return c;

        var bmp = Usar(caminho, senha, d =>
        {
            if (pagina < 1 || pagina > d.Paginas) throw new ArgumentOutOfRangeException(nameof(pagina), "Página inexistente.");
            var tam = d.TamanhoPagina(pagina - 1);      // pontos
            var escala = largura * 72.0 / Math.Max(1, tam.Item1);
            return d.Renderizar(pagina - 1, escala, true, false, 16_000_000, false);
        });
        c = JpegEncoder.Encode(bmp, largura <= 400 ? 78 : 88);
        Guardar(chave, c);
        return c;
    }

    /// <summary>Miniatura JPEG de uma imagem (lida em qualquer formato que o Forja.Core decodifica),
    /// encolhida para a largura pedida. Em arquivo com várias imagens: miniatura da primeira.</summary>
    public byte[] MiniaturaImagem(string caminho, int largura)
    {
        var chave = $"img|{caminho}|{largura}|{File.GetLastWriteTimeUtc(caminho).Ticks}";
        if (_cache.TryGetValue(chave, out var c)) return c;

        var li = ImageLoader.Load(File.ReadAllBytes(caminho))[0];
        Bitmap bmp = li.Mono is not null ? ImageOps.BitonalToGray(li.Mono)! : li.Image!;   // um dos dois é não nulo
        bmp = ImageOps.ApplyOrientation(bmp, li.Orientation);
        if (bmp.Format == PixelFormat.Rgba) bmp = ImageOps.FlattenAlpha(bmp, 255, 255, 255);   // fundo branco, miniatura não guarda transparência
        if (bmp.Format == PixelFormat.Cmyk) bmp = ImageOps.ToRgb(bmp);   // JPEG-CMYK aparece errado em alguns visualizadores
        if (bmp.Width > largura)
            bmp = Resampler.Resize(bmp, largura, Math.Max(1, (int)Math.Round(bmp.Height * (double)largura / bmp.Width)));
        c = JpegEncoder.Encode(bmp, 82);
        Guardar(chave, c);
        return c;
    }

    private void Guardar(string chave, byte[] b)
    {
        _cache[chave] = b;
        if (Interlocked.Add(ref _bytesCache, b.Length) > 100_663_296) { _cache.Clear(); Interlocked.Exchange(ref _bytesCache, 0); }   // ~96 MB
    }
}
