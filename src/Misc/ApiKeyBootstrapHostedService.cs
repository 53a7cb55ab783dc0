/*
 * Waits for host startup and then, if the loaded ApiKey is blank, polls the Settings table each
 * minute for the General/ApiKey row, opening a new DI scope for each read. A non-blank value, or
 * reaching the five-minute deadline, calls StopApplication. If a key was already loaded at
 * startup, the service exits at once and does nothing more.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EntityModel.Internal;
using LorlaNor.Core;
using LorlaNor.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace LorlaNor.Services.Misc;

/// <summary>
///	ApiKey boş başlatılabilir.
///	ApiKey bulunamazsa uygulama kısıtlı modda başlar ve bu servis devreye girer.
///
///	Management sync sırasında API'ye `PUT api/v1/Setting/ApiKey` çağrısı geldiğinde
///	Settings tablosuna yazılan ApiKey bu servis tarafından poll edilir,
///	okunduğunda uygulama yeniden başlatılır. Yeniden başlarken ApiKey okunur.
///	Süre dolarsa key olmadan da yeniden başlatılır.
/// </summary>
public sealed class ApiKeyBootstrapHostedService : BackgroundService
{
    /// <summary>
    /// The row is matched on GroupKey and Key together.
    /// </summary>
    private const string ApiKeyGroupKey = "General";
    private const string ApiKeySettingKey = "ApiKey";
    /// <summary>
    /// With a 1-minute poll and a 5-minute deadline checked after each read, the stop comes at
    /// about the fifth poll.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan RestartDeadline = TimeSpan.FromMinutes(5);

    /// <summary>
    /// A hosted service outlives any single scope, so the scoped DbContext is resolved from a new
    /// scope on each read.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IHostApplicationLifetime _lifetime;
    private readonly ILogger<ApiKeyBootstrapHostedService> _logger;

    public ApiKeyBootstrapHostedService(
        IServiceScopeFactory scopeFactory,
        IHostApplicationLifetime lifetime,
        ILogger<ApiKeyBootstrapHostedService> logger)
    {
        _scopeFactory = scopeFactory;
        _lifetime = lifetime;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // If a stop is requested during this wait, the wait also ends, and the loop below then
        // exits at once.
        await WaitForApplicationStartedAsync(stoppingToken);

        if (!string.IsNullOrWhiteSpace(LorlaNorVersion.ApiKey))
            return;

        _logger.LogWarning(
            "General / ApiKey ayarı bulunamadı. Uygulama kısıtlı modda çalışıyor; " +
            "Management'ın PUT api/v1/Setting/ApiKey ile key iletmesi bekleniyor. " +
            $"Key yazıldığında veya {RestartDeadline.TotalMinutes} dakika sonra uygulama yeniden başlatılacak.");

        // The deadline counts from the end of the startup wait, not from process start.
        var deadline = DateTime.UtcNow.Add(RestartDeadline);

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Cancellation during the delay is the normal shutdown path and ends the loop
                // without an error.
                await Task.Delay(PollInterval, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            // Exceptions from this read are not caught here and propagate out of ExecuteAsync.
            var apiKey = await TryReadApiKeyFromDbAsync(stoppingToken);
            if (!string.IsNullOrWhiteSpace(apiKey))
            {
                _logger.LogWarning(
                    "ApiKey veritabanında tespit edildi. ConfigureContainer'ın key'i yüklemesi için uygulama yeniden başlatılıyor.");
                _lifetime.StopApplication();
                return;
            }

            // The value is truncated to whole seconds and clamped at zero, so the log never shows
            // a negative value; for example, 20 seconds past the deadline logs ~0.
            var remainingSeconds = Math.Max(0, (int)(deadline - DateTime.UtcNow).TotalSeconds);
            _logger.LogWarning(
                "General / ApiKey hâlâ ayarlanmadı. PUT api/v1/Setting/ApiKey ile iletilmesi gerekiyor. " +
                $"Restart'a kalan süre: ~{remainingSeconds} sn.");


            // This check comes after the read, so a key written just before the deadline still
            // takes precedence over the timeout.
            if (DateTime.UtcNow >= deadline)
            {
                _logger.LogWarning(
                    $"ApiKey {RestartDeadline.TotalMinutes} dakika içinde ayarlanmadı; bootstrap için uygulama yeniden başlatılıyor.");
                _lifetime.StopApplication();
                return;
            }
        }
    }

    private async Task WaitForApplicationStartedAsync(CancellationToken stoppingToken)
    {
        if (_lifetime.ApplicationStarted.IsCancellationRequested)
            return;

        // RunContinuationsAsynchronously stops the code after the await from running inline inside
        // the token callback.
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Both registrations are disposed on return. TrySetResult ignores whichever callback fires
        // second.
        using var startedRegistration = _lifetime.ApplicationStarted.Register(() => tcs.TrySetResult(true));
        using var stoppingRegistration = stoppingToken.Register(() => tcs.TrySetResult(false));
        await tcs.Task;
    }

    private async Task<string?> TryReadApiKeyFromDbAsync(CancellationToken ct)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<InternalContextBase>();

        // FirstOrDefaultAsync returns null when no row matches, so a missing row gives a null
        // result.
        var setting = await db.Settings
            .AsNoTracking()
            .FirstOrDefaultAsync(
                x => x.GroupKey == ApiKeyGroupKey && x.Key == ApiKeySettingKey,
                ct);

        // A missing row and a null Value both return null, and the caller treats that the same as
        // blank.
        return setting?.Value;
    }
}
