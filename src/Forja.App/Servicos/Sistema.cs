using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace Forja.App.Servicos;

/// <summary>Operações de SO portáveis (multiplataforma) para o backend: plataforma, abrir arquivo/URL com o
/// app padrão, destacar no gerenciador de arquivos.</summary>
public static class Sistema
{
    /// <summary>"windows" | "linux" | "mac".</summary>
    public static string Plataforma =>
        OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "mac" : "linux";

    /// <summary>Nome do SO para exibição, ex.: "Linux x64", "macOS arm64", "Windows x64".</summary>
    public static string NomePlataforma =>
        (OperatingSystem.IsWindows() ? "Windows" : OperatingSystem.IsMacOS() ? "macOS" : "Linux")
        + " " + RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();

    /// <summary>Abre um arquivo ou URL na aplicação padrão do SO (.txt no editor, pdf no leitor).</summary>
    public static void Abrir(string caminho)
    {
        // Any failure is logged and rethrown as InvalidOperationException carrying the original
        // message.
        try
        {
            if (OperatingSystem.IsWindows())
            {
                // Shell (ShellExecute): aceita arquivo ou URL
                var psi = new ProcessStartInfo(caminho) { UseShellExecute = true };
                // Start returns null when the shell reuses a running process; disposing frees only
                // the handle, not the opened app.
                Process.Start(psi)?.Dispose();
            }
            else if (OperatingSystem.IsMacOS())
            {
                // The array overload passes the path as one argument, so spaces need no quoting.
                Process.Start("open", new[] { caminho })?.Dispose();
            }
            else
            {
                Process.Start("xdg-open", new[] { caminho })?.Dispose();
            }
        }
        catch (Exception ex) { Log.Escrever("abrir: " + ex.Message); throw new InvalidOperationException("Não foi possível abrir: " + ex.Message); }
    }

    /// <summary>Destaca arquivo/pasta no gerenciador de arquivos do sistema (Explorer no Windows, Finder no Mac;
    /// no Linux abre a pasta com xdg-open).</summary>
    public static void MostrarNaPasta(string caminho)
    {
        try
        {
            caminho = Path.TrimEndingDirectorySeparator(caminho);   // "pasta/" quebraria a seleção no Finder/Explorer
            if (OperatingSystem.IsWindows())
            {
                // Aspas mantêm caminhos com espaço num argumento só.
                if (File.Exists(caminho)) Process.Start("explorer.exe", "/select,\"" + caminho + "\"")?.Dispose();
                else Process.Start("explorer.exe", "\"" + caminho + "\"")?.Dispose();
            }
            else if (OperatingSystem.IsMacOS())
            {
                // -R reveals a file in Finder; a folder is simply opened.
                if (File.Exists(caminho)) Process.Start("open", new[] { "-R", caminho })?.Dispose();
                else Process.Start("open", new[] { caminho })?.Dispose();
            }
            else
            {
                // xdg-open cannot select a file, so the file's containing folder is opened
                // instead.
                Process.Start("xdg-open", new[] { File.Exists(caminho) ? Path.GetDirectoryName(caminho)! : caminho })?.Dispose();
            }
        }
        catch (Exception ex) { Log.Escrever("pasta: " + ex.Message); throw new InvalidOperationException("Não foi possível abrir a pasta: " + ex.Message); }
    }
}
