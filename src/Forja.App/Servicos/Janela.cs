using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Forja.App.Servicos;

/// <summary>Abre a interface num app window do Chrome/Edge (sem abas/barra), com um perfil isolado por
/// executável. Se não achar navegador, abre no padrão.
/// No Windows também maximiza e traz para frente a janela recém-aberta.</summary>
public static class Janela
{
    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc cb, IntPtr lParam);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern bool IsZoomed(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern IntPtr GetWindow(IntPtr hWnd, uint cmd);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(IntPtr hWnd, System.Text.StringBuilder s, int max);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(IntPtr hWnd, System.Text.StringBuilder s, int max);
    private const int SW_MAXIMIZE = 3;

    public static Process? ProcessoJanela { get; private set; }
    /// <summary>Última tarefa de ajuste da janela aberta (maximizar etc.). Os testes aguardam aqui em vez
    /// de adivinhar com um <c>Task.Delay</c> fixo.</summary>
    private static Task? _ajuste;

    private static IEnumerable<string> Candidatos()
    {
        if (OperatingSystem.IsWindows())
        {
            var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Edge embutido no Windows 10/11 e Chrome/Brave/Chromium em todos os locais usuais.
            foreach (var baseDir in new[] { programFilesX86, programFiles, localAppData })
            {
                if (string.IsNullOrEmpty(baseDir)) continue;
                yield return Path.Combine(baseDir, "Microsoft", "Edge", "Application", "msedge.exe");
                yield return Path.Combine(baseDir, "Google", "Chrome", "Application", "chrome.exe");
                yield return Path.Combine(baseDir, "BraveSoftware", "Brave-Browser", "Application", "brave.exe");
                yield return Path.Combine(baseDir, "Chromium", "Application", "chrome.exe");
            }
            // Caminho registrado pelo instalador (App Paths).
            foreach (var exe in new[] { "msedge.exe", "chrome.exe" })
            {
                string? reg = null;
                try { using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + exe); reg = key?.GetValue(null) as string; }
                catch { }
                if (reg != null) yield return reg;
            }
        }
        else if (OperatingSystem.IsMacOS())
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            foreach (var apps in new[] { "/Applications", Path.Combine(home, "Applications") })
            {
                yield return Path.Combine(apps, "Google Chrome.app/Contents/MacOS/Google Chrome");
                yield return Path.Combine(apps, "Microsoft Edge.app/Contents/MacOS/Microsoft Edge");
                yield return Path.Combine(apps, "Chromium.app/Contents/MacOS/Chromium");
                yield return Path.Combine(apps, "Brave Browser.app/Contents/MacOS/Brave Browser");
            }
        }
        else
        {
            // Debian/Ubuntu/derivados: vários pacotes navegadores baseados em Chromium e seus nomes de comando,
            // procurados em cada pasta do PATH.
            foreach (var pasta in (Environment.GetEnvironmentVariable("PATH") ?? "/usr/bin:/bin").Split(':'))
                foreach (var nome in new[] { "google-chrome", "google-chrome-stable", "microsoft-edge", "microsoft-edge-stable",
                                             "chromium", "chromium-browser", "brave-browser" })
                    yield return Path.Combine(pasta, nome);
            // Flatpak/Snap.
            yield return "/var/lib/flatpak/exports/bin/com.google.Chrome";
            yield return "/var/lib/flatpak/exports/bin/org.chromium.Chromium";
            yield return "/snap/bin/chromium";
        }
    }

    /// <summary>Caminho do navegador que será usado no app window, ou null se nenhum for encontrado
    /// (nesse caso abre no navegador padrão).</summary>
    public static string? NavegadorAplicativo()
        => Candidatos().FirstOrDefault(File.Exists);

    public static bool Abrir(string url)
    {
        var exe = NavegadorAplicativo();
        if (exe is not null)
        {
            try
            {
                Directory.CreateDirectory(Pastas.Janela);
                EsquecerPosicaoSalva();                  // zera o tamanho salvo, pra ela abrir maximizada
                var psi = new ProcessStartInfo(exe) { UseShellExecute = false };
                psi.ArgumentList.Add("--app=" + url);
                psi.ArgumentList.Add("--user-data-dir=" + Pastas.Janela);   // isola perfil/cache por exe
                psi.ArgumentList.Add("--start-maximized");
                psi.ArgumentList.Add("--window-size=1280,860");
                psi.ArgumentList.Add("--no-first-run");
                psi.ArgumentList.Add("--no-default-browser-check");
                psi.ArgumentList.Add("--disable-features=Translate,TranslateUI,msEdgeSidebarV2,msHubApps");
                // sem isso o Chromium limita JS/timers nas janelas em segundo plano.
                psi.ArgumentList.Add("--disable-background-timer-throttling");
                psi.ArgumentList.Add("--disable-renderer-backgrounding");
                psi.ArgumentList.Add("--disable-backgrounding-occluded-windows");
                psi.ArgumentList.Add("--disable-sync");
                psi.ArgumentList.Add("--lang=pt-BR");
                // Janelas do navegador já abertas antes do início não são mexidas depois.
                var antes = OperatingSystem.IsWindows() ? JanelasDoNavegador() : new HashSet<IntPtr>();
                var processo = Process.Start(psi);
                if (processo is not null && OperatingSystem.IsWindows())
                    _ajuste = Task.Run(() => MaximizarQuandoAparecer(antes));
                if (processo is not null)
                {
                    if (ProcessoJanela is null || ProcessoJanela.HasExited) { ProcessoJanela?.Dispose(); ProcessoJanela = processo; }
                    else processo.Dispose();
                    return true;
                }
            }
            catch (Exception ex) { Log.Escrever("janela: " + ex.Message); }
        }
        AbrirNavegadorPadrao(url);
        return false;
    }

    /// <summary>Espera o ajuste de janela (maximizar, posição) da última <see cref="Abrir"/> terminar —
    /// para os testes de interface, que precisam da janela como o usuário a vê.</summary>
    public static void AguardarAjuste(TimeSpan limite)
    {
        try { _ajuste?.Wait(limite); } catch { }
    }

    // ---- Win32: achar a janela do app do Forja (janelas do navegador que já existiam não contam)
    private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

    /// <summary>HWNDs das janelas de topo visíveis, sem dono, da classe do Chromium (Chrome_WidgetWin_1).
    /// Usado para decidir qual janela nova maximizar.</summary>
    private static HashSet<IntPtr> JanelasDoNavegador()
    {
        var lista = new HashSet<IntPtr>();
        try
        {
            EnumWindows((h, _) =>
            {
                if (!IsWindowVisible(h) || GetWindow(h, 4 /*GW_OWNER*/) != IntPtr.Zero) return true;   // top-level não-owned
                var cls = new System.Text.StringBuilder(64); GetClassName(h, cls, cls.Capacity);
                if (cls.ToString() == "Chrome_WidgetWin_1") lista.Add(h);
                return true;
            }, IntPtr.Zero);
        }
        catch { }
        return lista;
    }

    /// <summary>Em background: aguarda até 20 s a janela da app do Forja aparecer, maximiza e traz para frente.
    /// Só mexe em janela que surgiu DEPOIS desta tentativa e cujo título contém o nome do app ou o endereço local.</summary>
    private static void MaximizarQuandoAparecer(HashSet<IntPtr> antes)
    {
        try
        {
            var limite = DateTime.UtcNow.AddSeconds(20);
            while (DateTime.UtcNow < limite)
            {
                Thread.Sleep(120);
                foreach (var h in JanelasDoNavegador())
                {
                    if (antes.Contains(h)) continue;
                    var title = new System.Text.StringBuilder(256); GetWindowText(h, title, title.Capacity);
                    var t = title.ToString();
                    if (!t.Contains("JalroRio") && !t.Contains("127.0.0.1")) continue;
                    if (!IsZoomed(h) && !IsIconic(h)) ShowWindow(h, SW_MAXIMIZE);
                    SetForegroundWindow(h);
                    return;
                }
            }
        }
        catch (Exception ex) { Log.Escrever("janela (maximizar): " + ex.Message); }
    }

    /// <summary>Apaga só o tamanho salvo da janela (app_window_placement/window_placement em
    /// Default/Preferences do perfil) — mantém todo o resto do perfil.
    /// Sem isso o Chromium reaplica o tamanho da última sessão e ATROPELA o --start-maximized.</summary>
    private static void EsquecerPosicaoSalva()
    {
        try
        {
            var dir = Pastas.Janela;
            // Se o perfil está em uso (SingletonLock aponta pra um processo vivo), a janela atual pode sobrescrever depois.
            if (PerfilEmUso(new System.IO.FileInfo(Path.Combine(dir, "SingletonLock")).LinkTarget)) return;
            // Windows: lockfile que não abre com exclusividade indica instância rodando.
            var lockFile = Path.Combine(dir, "lockfile");
            if (File.Exists(lockFile)) { try { using var _ = new FileStream(lockFile, FileMode.Open, FileAccess.ReadWrite, FileShare.None); } catch (IOException) { return; } }
            var pref = Path.Combine(dir, "Default", "Preferences");
            if (!File.Exists(pref)) return;
            // As chaves de geometria salva somem de uma vez.
            if (JsonNode.Parse(File.ReadAllText(pref)) is not JsonObject raiz) return;
            if (raiz["browser"] is not JsonObject navegador) return;
            if (!(navegador.Remove("app_window_placement") | navegador.Remove("window_placement"))) return;   // já está limpo
            var tmp = pref + ".forja";
            File.WriteAllText(tmp, raiz.ToJsonString());
            File.Move(tmp, pref, overwrite: true);
        }
        catch (Exception ex) { Log.Escrever("janela (posição salva): " + ex.Message); }
    }

    /// <summary>True se o alvo do link SingletonLock ("hostname-pid") aponta pra um processo vivo.
    /// Sem link ou processo inexistente: false. Alvo sem PID legível: true (melhor não mexer).</summary>
    private static bool PerfilEmUso(string? alvo)
    {
        if (string.IsNullOrEmpty(alvo)) return false;                       // sem link -> sem instância
        int h = alvo.LastIndexOf('-'); if (h < 0 || !int.TryParse(alvo[(h + 1)..], out int pid)) return true;
        try { using var p = Process.GetProcessById(pid); return !p.HasExited; }
        catch (ArgumentException) { return false; }                         // sem processo com esse PID
    }

    /// <summary>Abre a URL no navegador padrão do sistema.</summary>
    public static void AbrirNavegadorPadrao(string url)
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                var psi = new ProcessStartInfo(url) { UseShellExecute = true };
                Process.Start(psi)?.Dispose();
            }
            else if (OperatingSystem.IsMacOS())
            {
                Process.Start("open", new[] { url })?.Dispose();
            }
            else
            {
                Process.Start("xdg-open", new[] { url })?.Dispose();
            }
        }
        catch (Exception ex) { Log.Escrever("navegador padrão: " + ex.Message); }
    }
}
