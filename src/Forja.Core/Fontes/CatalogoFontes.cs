using System.Collections.Concurrent;
using System.Diagnostics;
using SkiaSharp;

namespace Forja.Core.Fontes;

/// <summary>
/// Índice das fontes instaladas (pastas de fontes do Windows, macOS e Linux, inclusive as do usuário), lidas
/// arquivo a arquivo com o SkiaSharp, cuja build sem dependências não traz gerenciador de fontes.
/// </summary>
public sealed class CatalogoFontes
{
    private sealed record Face(string Familia, bool Negrito, bool Italico, string Arquivo, int Indice);

    private static readonly Lazy<CatalogoFontes> _padrao = new(() => new CatalogoFontes(PastasDoSistema()), LazyThreadSafetyMode.ExecutionAndPublication);
    public static CatalogoFontes Padrao => _padrao.Value;

    /// <summary>Famílias tentadas, nesta ordem, quando a pedida não está instalada.</summary>
    private static readonly string[] Reservas = ["Arial", "Liberation Sans", "DejaVu Sans", "Helvetica", "Noto Sans", "Segoe UI"];

    private readonly List<Face> _faces = new();
    private readonly ConcurrentDictionary<Face, SKTypeface> _abertas = new();

    public int TotalFaces => _faces.Count;
    public double TempoIndiceMs { get; }

    public List<string> Familias() => _faces.Select(f => f.Familia).Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase).ToList();

    public CatalogoFontes(IEnumerable<string> pastas)
    {
        var relogio = Stopwatch.StartNew();
        var extensoes = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".ttf", ".otf", ".ttc", ".otc" };
        foreach (var pasta in pastas.Where(Directory.Exists))
        {
            IEnumerable<string> arquivos;
            try { arquivos = Directory.EnumerateFiles(pasta, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true }).ToList(); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { continue; }
            foreach (var arquivo in arquivos.Where(a => extensoes.Contains(Path.GetExtension(a))))
                for (int i = 0; i < 64; i++)   // cada face de uma coleção (.ttc)
                {
                    using var tf = SKTypeface.FromFile(arquivo, i);
                    if (tf is null) break;
                    _faces.Add(new Face(tf.FamilyName, tf.FontStyle.Weight >= (int)SKFontStyleWeight.SemiBold,
                        tf.FontStyle.Slant != SKFontStyleSlant.Upright, arquivo, i));
                }
        }
        TempoIndiceMs = relogio.Elapsed.TotalMilliseconds;
    }

    private static IEnumerable<string> PastasDoSistema()
    {
        var casa = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (OperatingSystem.IsWindows())
            return [Environment.GetFolderPath(Environment.SpecialFolder.Fonts),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Windows", "Fonts")];
        if (OperatingSystem.IsMacOS())
            return ["/System/Library/Fonts", "/Library/Fonts", Path.Combine(casa, "Library", "Fonts")];
        return ["/usr/share/fonts", "/usr/local/share/fonts", Path.Combine(casa, ".fonts"), Path.Combine(casa, ".local", "share", "fonts")];
    }

    /// <summary>A face da família com o estilo pedido (ou a mais próxima); família ausente cai numa reserva.
    /// <paramref name="substituida"/> diz se a família pedida faltou. Null só sem nenhuma fonte.</summary>
    public SKTypeface? Buscar(string? familia, bool negrito, bool italico, out bool substituida)
    {
        var daFamilia = _faces.Where(f => f.Familia.Equals(familia, StringComparison.OrdinalIgnoreCase)).ToList();
        substituida = daFamilia.Count == 0;
        foreach (var reserva in Reservas)
        {
            if (daFamilia.Count > 0) break;
            daFamilia = _faces.Where(f => f.Familia.Equals(reserva, StringComparison.OrdinalIgnoreCase)).ToList();
        }
        if (daFamilia.Count == 0) daFamilia = _faces;
        var face = daFamilia.OrderBy(f => (f.Negrito != negrito ? 2 : 0) + (f.Italico != italico ? 1 : 0)).FirstOrDefault();
        return face is null ? null : _abertas.GetOrAdd(face, f => SKTypeface.FromFile(f.Arquivo, f.Indice));
    }
}
