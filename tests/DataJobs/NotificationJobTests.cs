/*
 * Exercises the notification services and the retention job against the shared app's database.
 * Each test instance opens one DI scope from the fixture's app and disposes it afterwards. UserOf
 * seeds a user whose authorization group matches one controller name, and a notification scope
 * picks its recipients by that match. Tests tag their rows with a fresh GUID in the subject or
 * scope, so they can pick their own notifications out of a shared table.
 */
using System.Reflection;
using EntityModel.Internal;
using LorlaNor.Core;
using LorlaNor.Core.Configuration;
using LorlaNor.Core.Infrastructure;
using LorlaNor.Services.Misc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace LorlaNor.Tests.DataJobs;

/// <summary>
/// Setting type passed to the generic SendNotification. Its type name is the seeded setting's
/// SettingGroupKey and its Level property is the SettingKey.
/// </summary>
public class DjAlerts : ISystemSetting
{
    public int Level { get; set; }
}

/// <summary>
/// The member name is stored as the group's UniqueID, so passing this value to SendNotification
/// points at the seeded group.
/// </summary>
public enum DjGroups
{
    DjAlertGroup
}

[Collection("App")]
public class NotificationJobTests : IDisposable
{
    private readonly AppFixture _f;
    private readonly IServiceScope _s;
    private readonly IServiceProvider _p;

    /// <summary>
    /// Keeps the fixture, creates a scope from it and keeps that scope's provider, all in one
    /// chained expression. xUnit builds a new instance per test, so every test gets its own scope.
    /// </summary>
    public NotificationJobTests(AppFixture f) => _p = (_s = (_f = f).App.Services.CreateScope()).ServiceProvider;

    public void Dispose() => _s.Dispose();

    /// <summary>
    /// Runs one statement whose CTEs insert a group, match it to the controller name and insert a
    /// user in that group. It returns the new UserID cast to int.
    /// </summary>
    private async Task<int> UserOf(string controller) => (int)await _f.Scalar($"""
        WITH g AS (INSERT INTO "UserAuthorizationGroups" DEFAULT VALUES RETURNING "UserAuthorizationGroupID" AS id),
        m AS (INSERT INTO "UserAuthorizationGroupMatches" ("UserAuthorizationGroupID", "ControllerName") SELECT id, '{controller}' FROM g)
        INSERT INTO "Users" ("UserAuthorizationGroupID") SELECT id FROM g RETURNING "UserID"
        """);

    [Fact]
    public async Task Setting_notification_reaches_scope_users_and_repeats_update_one_row()
    {
        var svc = _p.GetRequiredService<ISettingNotificationService>();
        var user = await UserOf("SystemSetting");
        // A user matched to License only, who must not receive the SystemSetting notification.
        await UserOf("License");
        var group = new SystemSettingGroup { UniqueID = nameof(DjGroups.DjAlertGroup) };
        await _p.GetRequiredService<IRepository<SystemSettingGroup>>().Add(group);
        var setting = new SystemSetting { SettingGroupKey = nameof(DjAlerts), SettingKey = "Level", SettingValue = "1" };
        await _p.GetRequiredService<IRepository<SystemSetting>>().Add(setting);
        var subject = "dj-" + Guid.NewGuid();

        // Sending the same subject twice should leave one row with RepeatCount 2, not two rows.
        for (var i = 0; i < 2; i++)
            await svc.SendNotification<DjAlerts>(NotificationScope.SystemSetting, DjGroups.DjAlertGroup, s => s.Level, subject, "high", NotificationPriority.Warning);
        // No group has the UniqueID dj-missing, so this call is expected to add no row.
        // Assert.Single below depends on that.
        await svc.SendNotification(NotificationScope.SystemSetting, "dj-missing", nameof(DjAlerts), "level", subject, "lost", NotificationPriority.Critical);

        var n = Assert.Single(await _p.GetRequiredService<IQueryRepository<Notification>>().GetFilter(x => x.Subject == subject, true));
        // Expected: only the SystemSetting user, two sends counted, and one earlier date kept from
        // the first send.
        Assert.Equal((user, "Warning", 2, 1), (n.UserID, n.Priority, n.RepeatCount, n.PreviousDates.Length));
        Assert.Equal($"{{name: 'SystemSetting', system_setting_group_id: {group.SystemSettingGroupID}, system_setting_id: {setting.SystemSettingID}}}", n.Path);
    }

    [Fact]
    public async Task Path_notifications_carry_their_priority_to_scope_users_only()
    {
        var svc = _p.GetRequiredService<INotificationService>();
        var scope = "Dj" + Guid.NewGuid();
        await UserOf(scope);
        await svc.SendCriticalNotification("/dj", scope, "c", scope);
        await svc.SendWarningNotification("/dj", scope, "w", scope);
        await svc.SendInformationNotification("/dj", scope, "i", scope);
        // No user is matched to the -nobody scope, so this Critical message should not appear
        // among the rows.
        await svc.SendNotification("/dj", scope, "n", scope + "-nobody", "Critical");

        var rows = await _p.GetRequiredService<IQueryRepository<Notification>>().GetFilter(x => x.Subject == scope, true);
        // Order() sorts the strings, so the expected array is alphabetical, not in send order.
        Assert.Equal(new[] { "c:Critical", "i:Information", "w:Warning" }, rows.Select(x => $"{x.Message}:{x.Priority}").Order());
    }

    [Fact]
    public async Task Repeats_keep_first_and_newest_dates_and_bad_scopes_or_selectors_throw()
    {
        var svc = _p.GetRequiredService<ISettingNotificationService>();
        // 99 is outside the defined NotificationScope values and is expected to be rejected.
        await Assert.ThrowsAsync<ArgumentException>(() => svc.SendNotification((NotificationScope)99, "g", "k", "s", "x", "y", NotificationPriority.Warning));
        // The selector computes a value instead of naming a property. For this call the test
        // expects an ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => svc.SendNotification<DjAlerts>(NotificationScope.License, DjGroups.DjAlertGroup, s => s.Level + 1, "x", "y", NotificationPriority.Warning));

        var scope = "Dj" + Guid.NewGuid();
        var user = await UserOf(scope);
        // Seeds a row already repeated 50 times, with 50 previous dates: first 2000-01-01, then 49
        // copies of 2019-01-01.
        await _f.Sql($"""
            INSERT INTO "Notifications" ("UserID", "Path", "Subject", "Message", "Priority", "Status", "IsRead", "CreatedAt", "RepeatCount", "PreviousDates")
            VALUES ({user}, '/dj', '{scope}', 'm', 'Warning', TRUE, TRUE, '2020-01-01', 50, ARRAY['2000-01-01'::timestamp] || array_fill('2019-01-01'::timestamp, ARRAY[49]))
            """);
        await svc.SendInformationNotification("/dj", scope, "m", scope);

        // Traced: the array stays at 50 entries and entry 1 keeps 2000-01-01. Entry 50 becomes the
        // old CreatedAt 2020-01-01 and RepeatCount goes from 50 to 51. Priority takes the new
        // Information and IsRead resets to false.
        Assert.Equal("50|2000-01-01 00:00:00|2020-01-01 00:00:00|51|Information|f", await _f.Scalar($"""
            SELECT concat_ws('|', cardinality("PreviousDates"), "PreviousDates"[1], "PreviousDates"[50], "RepeatCount", "Priority", "IsRead")
            FROM "Notifications" WHERE "Subject" = '{scope}'
            """));
    }

    [Fact]
    public async Task Retention_deletes_only_notifications_older_than_three_months()
    {
        var tag = "dj-" + Guid.NewGuid();
        // One row is 3 months and 1 day old, the other 2 months. Only the first is past the
        // three-month cut-off.
        await _f.Sql($"""
            INSERT INTO "Notifications" ("UserID", "Subject", "Status", "IsRead", "CreatedAt", "RepeatCount")
            VALUES (1, '{tag}', TRUE, TRUE, localtimestamp - interval '3 months 1 day', 1), (2, '{tag}', TRUE, TRUE, localtimestamp - interval '2 months', 1)
            """);
        // Takes the retention instance registered as a hosted service and calls its non-public
        // PurgeExpiredAsync directly, without waiting for a scheduled run.
        var retention = _f.App.Services.GetServices<IHostedService>().OfType<NotificationRetentionHostedService>().Single();
        await (Task)typeof(NotificationRetentionHostedService).GetMethod("PurgeExpiredAsync", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(retention, new object[] { CancellationToken.None })!;

        // Only the row of UserID 2 is expected to remain.
        Assert.Equal("2", await _f.Scalar($"SELECT string_agg(\"UserID\"::text, ',') FROM \"Notifications\" WHERE \"Subject\" = '{tag}'"));
    }
}
