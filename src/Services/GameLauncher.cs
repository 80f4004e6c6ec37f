using System.Diagnostics;
using System.IO;
using System.Linq;
using SolriNia.Models;

namespace SolriNia.Services;

/// <summary>
/// Lança o cliente (Lineage). Executa o exe como processo desvinculado para que a janela seja visível.
/// Usa cmd /c start para abrir o .bin (como "clique duplo"), em vez de UseShellExecute com caminho relativo,
/// que gera "Arquivo não encontrado" em WorkingDirectory quando o path é relativo.
/// </summary>
public static class GameLauncher
{
    public static void StartGame(string baseDir, GameConfig? config = null)
    {
        config ??= new GameConfig();
        string exeRelative = config.ExePath?.Trim() ?? "";
        // A null, empty or whitespace ExePath falls back to l2.exe under baseDir.
        if (string.IsNullOrEmpty(exeRelative)) exeRelative = "l2.exe";
        string exePath = Path.IsPathRooted(exeRelative)
            ? exeRelative
            : Path.Combine(baseDir, exeRelative);
        if (!File.Exists(exePath))
            throw new FileNotFoundException("Executável não encontrado: " + exePath + "\n\nO l2.bin deve estar na pasta System. Adicione-o em editor_path/PATH/System/ e gere novamente o config no servidor (Selecionar Pasta + Gerar Compactado).");

        // Argumentos: pelo menos IP=127.0.0.1 para o cliente Renralin conectar ao host certo
        string argsString = string.IsNullOrWhiteSpace(config.Args) ? "IP=127.0.0.1" : config.Args.Trim();
        // Remove metacaracteres do cmd para que os argumentos não encadeiem outros comandos
        argsString = new string(argsString.Where(c => "&|<>^%\r\n".IndexOf(c) < 0).ToArray());
        // cmd /c start "" "caminho" args — abre/executa o arquivo da mesma forma que um duplo clique
        string arguments = "/c start \"\" \"" + exePath + "\" " + argsString;
        // Diretório de trabalho = pasta do .bin quando o caminho é absoluto; senão a raiz do jogo
        string workingDir = Path.IsPathRooted(exeRelative)
            ? (Path.GetDirectoryName(exePath) ?? baseDir)
            : baseDir;

        // Executa via cmd sem janela de console
        Process.Start(new ProcessStartInfo
        {
            FileName = "cmd.exe",
            Arguments = arguments,
            WorkingDirectory = workingDir,
            UseShellExecute = false,
            CreateNoWindow = true
        });
    }

    /// <summary>
    /// Encerra processos do cliente que estejam abertos (ex.: l2.exe iniciado manualmente pelo jogador).
    /// Nunca fecha o launcher. Usa os nomes fixos do jogo para não fechar outro software do usuário.
    /// </summary>
    public static void TerminateGameProcesses()
    {
        // A failure while listing or killing stops the rest and is swallowed, so some client
        // processes may stay open.
        try
        {
            // Both names are listed because the client can run as l2.bin or l2.
            foreach (var p in Process.GetProcessesByName("l2.bin"))
                p.Kill();
            foreach (var p in Process.GetProcessesByName("l2"))
                p.Kill();
        }
        catch { }
    }
}
