using System.Threading;

namespace SolriNia.Services;

/// <summary>
/// Agrega progresso de vários downloads parciais e reporta em bytes absolutos (máx = total esperado).
/// Thread-safe para uso com paralelismo. Reporta a cada ~256KB para a UI atualizar em tempo real.
/// </summary>
internal sealed class DownloadProgressReporter
{
    private long _totalExpected;
    private long _totalDownloaded;
    private long _lastReported;
    private readonly Action<long, long> _onProgress;
    private const int ReportIntervalBytes = 256 * 1024; // 256 KB

    public DownloadProgressReporter(Action<long, long> onProgress)
    {
        _onProgress = onProgress;
    }

    /// <summary>Adiciona bytes esperados (soma dos tamanhos dos arquivos selecionados para download).</summary>
    public void AddExpected(long bytes)
    {
        Interlocked.Add(ref _totalExpected, bytes);
    }

    /// <summary>Adiciona bytes já baixados (chamado a cada chunk durante o download).</summary>
    public void AddDownloaded(long bytes)
    {
        // Every add updates the running total, even before any expected size is known.
        long total = Interlocked.Add(ref _totalDownloaded, bytes);
        long expected = Interlocked.Read(ref _totalExpected);
        // Nothing is reported until some expected size exists, which also avoids reporting
        // progress against a zero total.
        if (expected <= 0) return;
        long last = Interlocked.Read(ref _lastReported);
        // Reports only after at least 256 KB since the last report. With last=0 and total=300000,
        // it reports, and the next report needs total of at least 562144.
        if (total - last < ReportIntervalBytes) return;
        // Only the thread that wins the swap reports, so concurrent chunks don't fire duplicate
        // callbacks. A losing thread skips reporting.
        if (Interlocked.CompareExchange(ref _lastReported, total, last) == last)
            _onProgress?.Invoke(total, expected);
    }

    /// <summary>Envia o progresso final (100%) para garantir que a UI mostre 100% ao concluir.</summary>
    public void ReportFinal()
    {
        long downloaded = Interlocked.Read(ref _totalDownloaded);
        long expected = Interlocked.Read(ref _totalExpected);
        // Sends whatever is downloaded at that moment, which reads as 100% only when the total
        // reached expected.
        if (expected > 0)
            _onProgress?.Invoke(downloaded, expected);
    }
}
