// Stand-in of nopCommerce's logger (Nop.Services.Logging): writes lines of the Log table.
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Logging;
using Nop.Data;

namespace Nop.Services.Logging;

/// <summary>Writes the host's system log.</summary>
public interface ILogger
{
    Task WarningAsync(string message, Exception exception = null, Customer customer = null);

    Task ErrorAsync(string message, Exception exception = null, Customer customer = null);
}

/// <summary>Logger over the Log table.</summary>
public class Logger : ILogger
{
    /// <summary>Log level ids of the Log table.</summary>
    public const int WarningLevelId = 30;

    public const int ErrorLevelId = 40;

    protected readonly IRepository<Log> _logRepository;

    public Logger(IRepository<Log> logRepository)
    {
        _logRepository = logRepository;
    }

    /// <summary>
    /// Unlike nopCommerce's logger, which also records the client's IP address, page URL and
    /// referrer on each row, this row holds only the level, the two messages, the customer id and
    /// the time.
    /// </summary>
    protected virtual async Task InsertLogAsync(int logLevelId, string shortMessage, string fullMessage, Customer customer) =>
        await _logRepository.InsertAsync(new Log
        {
            LogLevelId = logLevelId,
            ShortMessage = shortMessage,
            FullMessage = fullMessage ?? string.Empty,
            CustomerId = customer?.Id,
            CreatedOnUtc = DateTime.UtcNow
        }, false);

    public virtual Task WarningAsync(string message, Exception exception = null, Customer customer = null) =>
        InsertLogAsync(WarningLevelId, message, exception?.ToString(), customer);

    public virtual Task ErrorAsync(string message, Exception exception = null, Customer customer = null) =>
        InsertLogAsync(ErrorLevelId, message, exception?.ToString(), customer);
}
