using System.Linq.Expressions;
using LorlaNor.Core.Configuration;
using LorlaNor.Core.Infrastructure;

namespace LorlaNor.Services.Misc
{
    /// <summary>
    /// Settings tablolarindaki alicilara bildirim gondermek icin notification servisi.
    /// </summary>
    public interface ISettingNotificationService : INotificationService
    {
        /// <summary>
        /// Settings tablosundaki GroupKey'e gore alicilari bul ve bildirim gonder.
        /// </summary>
        Task SendNotification<TSetting>(NotificationScope scope, Enum settingGroup,
            Expression<Func<TSetting, object>> settingSelector,
            string subject, string message, NotificationPriority priority)
            where TSetting : ISystemSetting;

        /// <summary>
        /// String form of the generic overload, for callers that have the setting group and key as
        /// text rather than as a type and selector.
        /// </summary>
        Task SendNotification(NotificationScope scope, string settingGroupUniqueId, string settingGroupKey,
            string settingKey, string subject, string message, NotificationPriority priority);
    }
}
