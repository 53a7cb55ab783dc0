/*
 * Delivers a notification to every user whose authorization group is matched to a given controller
 * name, keeping one row per user and repeated content. The typed overloads turn a setting class, a
 * group enum and a property selector into setting IDs, build a path string from them and the
 * scope's display attribute, and pass it to the five-argument overload. The priority shortcuts
 * pass a fixed priority string. The five-argument overload resolves users through the group
 * matches and upserts into Notifications, so resending the same path, subject and message updates
 * the existing row instead of adding another.
 */
using System.Linq.Expressions;
using System.Reflection;
using EntityModel.Internal.Enums;
using LorlaNor.Core;
using LorlaNor.Core.Misc;
using LorlaNor.Core.Infrastructure;
using LorlaNor.Core.Configuration;
using Serilog;
using EntityModel.Internal;

namespace LorlaNor.Services.Misc
{
    public class NotificationService : ISettingNotificationService, INotificationService
    {
        private readonly IQueryRepository<Notification>                  _notificationRepository;
        private readonly IQueryRepository<User>                          _userRepository;
        private readonly IQueryRepository<UserAuthorizationGroup>        _userAuthorizationGroupRepository;
        private readonly IQueryRepository<UserAuthorizationGroupMatch>   _userAuthorizationGroupMatchRepository;
        private readonly IQueryRepository<SystemSettingGroup>            _systemSettingGroupRepository;
        private readonly IQueryRepository<SystemSetting>                 _systemSettingRepository;
        private readonly ILogger                                         _logger;

        // Aynı uyarı upsert ile satır tekrarı üretmez; tekrarlar bu diziye biriktirilir.
        // Bütün mesajlar zaten 3 ay retention'ı olduğu için bu diziyi buna göre dizayn ettim.
        private const int PreviousDatesMaxCount = 50;

        public NotificationService(IQueryRepository<Notification>              notificationRepository,
                                   IQueryRepository<User>                      userRepository,
                                   IQueryRepository<UserAuthorizationGroup>    userAuthorizationGroupRepository,
                                   IQueryRepository<UserAuthorizationGroupMatch> userAuthorizationGroupMatchRepository,
                                   IQueryRepository<SystemSettingGroup>        systemSettingGroupRepository,
                                   IQueryRepository<SystemSetting>             systemSettingRepository,
                                   ILogger                                     logger)
        {
            _notificationRepository                = notificationRepository;
            _userRepository                        = userRepository;
            _userAuthorizationGroupRepository      = userAuthorizationGroupRepository;
            _userAuthorizationGroupMatchRepository = userAuthorizationGroupMatchRepository;
            _systemSettingGroupRepository          = systemSettingGroupRepository;
            _systemSettingRepository               = systemSettingRepository;
            _logger                                = logger;
        }

        /// <summary>
        /// Shortcuts that fix the priority text; scope here is the controller name compared against
        /// UserAuthorizationGroupMatch.ControllerName.
        /// </summary>
        public async Task SendCriticalNotification(string path, string subject, string message, string scope)
        {
            await  SendNotification(path, subject, message, scope, "Critical");
        }
        public async Task SendWarningNotification(string path, string subject, string message, string scope)
        {
            await  SendNotification(path, subject, message, scope, "Warning");
        }
        public async Task SendInformationNotification(string path, string subject, string message, string scope)
        {
            await  SendNotification(path, subject, message, scope, "Information");
        }

        /// <summary>
        /// Derives the three lookup keys from types: the enum value's name becomes the group
        /// UniqueID, the TSetting class name becomes SettingGroupKey, and the selected property
        /// name becomes SettingKey, so s =&gt; s.CategoryHierarchy gives "CategoryHierarchy".
        /// </summary>
        public async Task SendNotification<TSetting>(
            NotificationScope scope,
            Enum settingGroup,
            Expression<Func<TSetting,object>> settingSelector,
            string subject, string message,
            NotificationPriority priority) where TSetting : ISystemSetting
        {
            await SendNotification(
                scope,
                settingGroup.ToString(),
                typeof(TSetting).Name,
                GetPropertyName(settingSelector),
                subject, message,
                priority);
        }

        public async Task SendNotification(
            NotificationScope scope,
            string settingGroupUniqueId,
            string settingGroupKey,
            string settingKey,
            string subject,
            string message,
            NotificationPriority priority)
        {
            // Reads NotificationScopeDisplay from the enum field for this scope value. A value
            // without the attribute, or one not declared on the enum, gives null and throws below.
            var scopeDisplay = typeof(NotificationScope)
                .GetField(scope.ToString())
                ?.GetCustomAttribute<NotificationScopeDisplayAttribute>();

            if (scopeDisplay is null)
                throw new ArgumentException(
                    $"NotificationScope.{scope} için [NotificationScopeDisplay] tanımlı değil.",
                    nameof(scope));

            var groupId = (await _systemSettingGroupRepository
                .GetFilter(x => x.UniqueID == settingGroupUniqueId))
                .FirstOrDefault()?.SystemSettingGroupID;

            // The setting key is matched case-insensitively by lowering both sides, so
            // "CategoryHierarchy" and "categoryhierarchy" find the same row.
            var normalizedSettingKey = settingKey.ToLowerInvariant();
            var settingId = (await _systemSettingRepository
                .GetFilter(x => x.SettingGroupKey == settingGroupKey && x.SettingKey.ToLower() == normalizedSettingKey))
                .FirstOrDefault()?.SystemSettingID;

            // A missing group or setting is logged and the notification is dropped rather than
            // thrown, so callers see no failure.
            if (!groupId.HasValue || !settingId.HasValue)
            {
                _logger.ForContext(new PropertyBagEnricher("Bildirim Servisi", "SendNotification", "")).Error(
                    "Bildirim gönderilemedi: system_setting_group_id/system_setting_id çözülemedi. " +
                    "SettingGroupKey={SettingGroupKey}, SettingClass={SettingClass}, SettingKey={SettingKey}, " +
                    "GroupIdResolved={GroupId}, SettingIdResolved={SettingId}, Subject={Subject}",
                    settingGroupUniqueId, settingGroupKey, normalizedSettingKey, groupId, settingId, subject);
                return;
            }

            // The path is brace-delimited text such as {name: 'X', system_setting_group_id: 4,
            // system_setting_id: 17}. It is part of the upsert's uniqueness key, so changing its
            // format stops old rows from matching new sends.
            var path = $"{{name: '{scopeDisplay.PathName}', system_setting_group_id: {groupId}, system_setting_id: {settingId}}}";

            // ControllerName from the attribute becomes the scope used to pick recipient groups.
            await SendNotification(path, subject, message, scopeDisplay.ControllerName, priority.ToString());
        }

        public async Task SendNotification(string path, string subject, string message, string scope, string priority)
        {
            // Recipients are users whose own UserAuthorizationGroupID is among the groups matched
            // to this controller name; no match means no users and nothing is written.
            List<UserAuthorizationGroupMatch> groupMatches = await _userAuthorizationGroupMatchRepository.GetFilter(x => x.ControllerName == scope);
            var matchedGroupIDs = groupMatches.Select(x => x.UserAuthorizationGroupID).Distinct();

            var userIds = _userRepository.Table
                      .Join(_userAuthorizationGroupRepository.Table,
                            usr => usr.UserAuthorizationGroupID,
                            grp => grp.UserAuthorizationGroupID,
                            (usr, grp) => new { usr, grp })
                      .Where(x => matchedGroupIDs.Contains(x.grp.UserAuthorizationGroupID))
                      .Select(x => x.usr.UserID)
                      .ToList();

            // One timestamp is shared by all rows written in this call.
            var createdAt = DateTime.Now;

            // Each user gets an INSERT with ON CONFLICT on UserID plus the md5 of
            // Path|Subject|Message, with nulls treated as empty text. A new row starts unread with
            // RepeatCount 1 and an empty PreviousDates array ('{{}}' is the escaped '{}'). On
            // conflict, the old CreatedAt is appended to PreviousDates, CreatedAt and Priority
            // take the new values, the row turns unread and RepeatCount grows by one. Once
            // PreviousDates holds 50 entries, the first entry is kept and the newest 49 of the 51
            // after appending fill the rest: the slice [50+3-50 : 51] = [3:51] has 49 items, and
            // [1:1] adds one to make 50.
            foreach (var userId in userIds)
            {
                // Idempotent upsert: aynı (UserID, Path, Subject, Message) bir kullanıcı için tek satır.
                // Conflict statüsünde önceki CreatedAt'i PreviousDates'e biriktirip, sayacı +1 ve CreatedAt'i tazeliyoruz.
                // Unique index: UserID + md5(Path|Subject|Message).
                await _notificationRepository.RunQuery(@"
                    INSERT INTO public.""Notifications""
                        (""UserID"", ""Path"", ""Subject"", ""Message"", ""Priority"", ""Status"", ""IsRead"", ""CreatedAt"", ""RepeatCount"", ""PreviousDates"")
                    VALUES ({0}, {1}, {2}, {3}, {4}, TRUE, FALSE, {5}, 1, '{{}}')
                    ON CONFLICT (""UserID"", md5(coalesce(""Path"", '') || '|' || coalesce(""Subject"", '') || '|' || coalesce(""Message"", '')))
                    DO UPDATE SET
                        ""PreviousDates"" = CASE
                            WHEN cardinality(""Notifications"".""PreviousDates"") < {6}
                                THEN array_append(""Notifications"".""PreviousDates"", ""Notifications"".""CreatedAt"")
                            ELSE (""Notifications"".""PreviousDates"")[1:1]
                                 || (array_append(""Notifications"".""PreviousDates"", ""Notifications"".""CreatedAt""))[cardinality(""Notifications"".""PreviousDates"") + 3 - {6} : cardinality(""Notifications"".""PreviousDates"") + 1]
                        END,
                        ""CreatedAt""     = EXCLUDED.""CreatedAt"",
                        ""RepeatCount""   = ""Notifications"".""RepeatCount"" + 1,
                        ""IsRead""        = FALSE,
                        ""Status""        = TRUE,
                        ""Priority""      = EXCLUDED.""Priority""",
                    userId, path, subject, message, priority, createdAt, PreviousDatesMaxCount);
            }
        }

        /// <summary>
        /// Lambda ifadesinden property adını çıkarır: s => s.CategoryHierarchy → "CategoryHierarchy"
        /// </summary>
        private static string GetPropertyName<TSetting>(Expression<Func<TSetting, object>> settingSelector)
        {
            // Value-type properties arrive wrapped in a Convert to object, as in s => s.Count with
            // an int Count, so one unary layer is removed first.
            Expression body = settingSelector.Body;

            // object dönüşüm değerler UnaryExpression olarak geliyor, unwrap et
            if (body is UnaryExpression unary)
                body = unary.Operand;

            // Only the last member's name is returned: s => s.A.B yields "B".
            if (body is MemberExpression member)
                return member.Member.Name;

            // Method calls, constants and other bodies are rejected.
            throw new ArgumentException(
                "settingSelector bir property erişimi olmalıdır (ör. s => s.CategoryHierarchy).",
                nameof(settingSelector));
        }
    }
}
