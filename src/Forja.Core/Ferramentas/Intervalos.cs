namespace Forja.Core.Ferramentas;

/// <summary>Lê faixas de páginas como "1-3,5,9" (numeradas a partir de 1).</summary>
internal static class Intervalos
{
    public static List<(int Inicio, int Fim)> Ler(string texto, int total)
    {
        var faixas = new List<(int, int)>();
        foreach (var parte in texto.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var lados = parte.Split('-', StringSplitOptions.TrimEntries);
            if (lados.Length > 2 || !int.TryParse(lados[0], out var ini) || !int.TryParse(lados[^1], out var fim) || ini < 1 || fim < ini)
                throw new InvalidOperationException($"Intervalo de páginas inválido: \"{parte}\". Use, por exemplo, 1-3,5,9.");
            if (fim > total)
                throw new InvalidOperationException($"O intervalo {parte} está fora do documento, que tem {total} página(s).");
            faixas.Add((ini, fim));
        }
        if (faixas.Count == 0) throw new InvalidOperationException("Informe as páginas, por exemplo 1-3,5,9.");
        return faixas;
    }
}
