/*
 * Downloads a URL to a destination path, reporting progress and returning a DownloadResult.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace EVVETEC.Shared.Interfaces;

public interface IDownloadService
{
    Task<DownloadResult> DownloadAsync(
        string url,
        string destinationPath,
        IProgress<DownloadProgress> progress,
        CancellationToken ct = default);
}
