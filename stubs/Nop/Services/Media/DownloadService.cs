// Stand-in of nopCommerce's download service (Nop.Services.Media): only the members the plug-in calls.
using Nop.Core.Domain.Media;
using Nop.Data;

namespace Nop.Services.Media;

/// <summary>Downloadable files (or links to them).</summary>
public interface IDownloadService
{
    Task<Download> GetDownloadByIdAsync(int downloadId);

    Task InsertDownloadAsync(Download download);

    Task DeleteDownloadAsync(Download download);
}

public class DownloadService : IDownloadService
{
    protected readonly IRepository<Download> _downloadRepository;

    public DownloadService(IRepository<Download> downloadRepository)
    {
        _downloadRepository = downloadRepository;
    }

    public virtual Task<Download> GetDownloadByIdAsync(int downloadId) => _downloadRepository.GetByIdAsync(downloadId);

    public virtual Task InsertDownloadAsync(Download download) => _downloadRepository.InsertAsync(download);

    public virtual Task DeleteDownloadAsync(Download download) => _downloadRepository.DeleteAsync(download);
}
