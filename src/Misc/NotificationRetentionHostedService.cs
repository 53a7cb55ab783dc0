/*
 * Runs a daily loop that deletes Notifications rows whose CreatedAt is more than three months old.
 * The first purge happens at startup, and each later pass waits RunInterval. Cancellation during
 * either the purge or the wait ends the loop, while any other failure is logged and the next pass
 * still runs after the delay.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using EntityModel.Internal;
using LorlaNor.Core;

namespace LorlaNor.Services.Misc;

/// <summary>
/// Notification retention: oluşturulma zamanı 3 aydan eski olan kayıtları toplu siler.
/// Bu servis tablonun sınırsız büyümesini önleyen bir güvence.
/// </summary>
public sealed class NotificationRetentionHostedService : BackgroundService
{
    private const int RetentionMonths = 3;
    private static readonly TimeSpan RunInterval = TimeSpan.FromHours(24);

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<NotificationRetentionHostedService> _logger;

    public NotificationRetentionHostedService(
        IServiceScopeFactory scopeFactory,
        ILogger<NotificationRetentionHostedService> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await PurgeExpiredAsync(stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                // Other errors don't stop the service; the delay below still applies before the
                // next attempt.
                _logger.LogError(ex, "Notification retention temizliği başarısız oldu.");
            }

            try
            {
                await Task.Delay(RunInterval, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private async Task PurgeExpiredAsync(CancellationToken ct)
    {
        // Saat dilimi-duyarsız RDS zamanı (CreatedAt için Scope'ta kullanılan Now politikası)
        var cutoff = DateTime.Now.AddMonths(-RetentionMonths);

        // A fresh scope for each pass, disposed when the method returns, supplies the repository,
        // since the hosted service itself outlives any scope.
        using var scope = _scopeFactory.CreateScope();
        var notificationRepository = scope.ServiceProvider.GetRequiredService<IQueryRepository<Notification>>();

        // The cutoff is local DateTime.Now minus three months, and AddMonths clamps to the month's
        // last day when that day doesn't exist. The returned count only drives the log line.
        var deleted = await notificationRepository.RunQuery(
            "DELETE FROM public.\"Notifications\" WHERE \"CreatedAt\" < {0}", cutoff);

        if (deleted > 0)
            _logger.LogInformation("Notification retention: {Count} kayıt ({Months} aydan eski) silindi.", deleted, RetentionMonths);
    }
}
