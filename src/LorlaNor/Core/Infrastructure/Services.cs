/*
 * Declares infrastructure service contracts: installing and removing plug-ins, an object-keyed
 * cache with relative or absolute expiry, notifications by level and scope, and a repository for
 * GeneralTable rows. NotificationScope's members carry NotificationScopeDisplayAttribute, which is
 * declared at the end of this file in the EntityModel.Internal.Enums namespace; that is why the
 * enum uses its fully qualified name.
 */
using System.Linq.Expressions;
using EntityModel.Internal;
using LorlaNor.Core.Domain.Internal.Enums;
using LorlaNor.Core.Domain.Mongo;
using LorlaNor.Core.Domain.Mongo.Entities;

namespace LorlaNor.Core.Infrastructure
{
    /// <summary>Installs and removes what a source plug-in needs.</summary>
    public interface ISourceInstallation
    {
        Task Install();
        /// <summary>
        /// Unlike Install, this returns a bool result.
        /// </summary>
        Task<bool> Uninstall();
    }

    public interface IRedisCacheService
    {
        bool TryGetValue<T>(object key, out T value);
        T Get<T>(object key);
        void Set<T>(object key, T value);
        /// <summary>
        /// The entry expires after the given span, counted from this call.
        /// </summary>
        void Set<T>(object key, T value, TimeSpan absoluteExpirationRelativeToNow);
        /// <summary>
        /// The entry expires at a fixed point in time, whenever the call is made.
        /// </summary>
        void Set<T>(object key, T value, DateTimeOffset absoluteExpiration);
        void Remove(object key);
        /// <summary>
        /// The factory is given the key and runs to produce the value when the key is absent.
        /// </summary>
        T GetOrCreate<T>(object key, Func<object, T> factory);
        Task<T> GetOrCreateAsync<T>(object key, Func<object, Task<T>> factory);
    }

    public interface IAdminRedisCacheService
    {
        bool TryGetValue<T>(object key, out T value);
        T Get<T>(object key);
    }

    public interface INotificationService
    {
        Task SendCriticalNotification(string path, string subject, string message, string scope);
        Task SendWarningNotification(string path, string subject, string message, string scope);
        Task SendInformationNotification(string path, string subject, string message, string scope);
        /// <summary>
        /// Priority is passed here as a string, whereas the three calls above each name one level.
        /// </summary>
        Task SendNotification(string path, string subject, string message, string scope, string priority);
    }

    /// <summary>Where a notification points to; each member names its path and the controller whose users receive it.</summary>
    public enum NotificationScope
    {
        /// <summary>
        /// The first argument is the path name and the second is the controller; Integration points
        /// to the "ProjectMethod" controller, not one named after itself.
        /// </summary>
        [EntityModel.Internal.Enums.NotificationScopeDisplay("Integration", "ProjectMethod")]
        Integration,
        [EntityModel.Internal.Enums.NotificationScopeDisplay("License", "License")]
        License,
        [EntityModel.Internal.Enums.NotificationScopeDisplay("SystemSetting", "SystemSetting")]
        SystemSetting
    }

    public enum NotificationPriority
    {
        Critical,
        Warning,
        Information
    }

    public interface IGeneralService
    {
        Task<int> AddData(GeneralTable generalTable);
        Task<List<GeneralTable>> All(Expression<Func<GeneralTable, bool>> expression);
        Task<bool> Any(Expression<Func<GeneralTable, bool>> expression);
        Task<int> Count(Expression<Func<GeneralTable, bool>> expression);
        Task<int> DeleteData(GeneralTable generalTable);
        Task<GeneralTable> First(Expression<Func<GeneralTable, bool>> expression = null);
        /// <summary>
        /// This overload pages the filtered rows by page and limit; the one below returns every
        /// match.
        /// </summary>
        Task<List<GeneralTable>> GetFilter(Expression<Func<GeneralTable, bool>> expression, int page, int limit);
        Task<List<GeneralTable>> GetFilter(Expression<Func<GeneralTable, bool>> expression);
        Task<int> UpdateData(GeneralTable generalTable);
        Task<List<GeneralTable>> GetAll();
        IQueryable<GeneralTable> Table { get; }
    }
}

namespace EntityModel.Internal.Enums
{
    /// <summary>Names a notification scope's path and the controller whose users receive it.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class NotificationScopeDisplayAttribute : Attribute
    {
        /// <summary>
        /// AttributeUsage allows only fields, so this attribute fits enum members such as those of
        /// NotificationScope.
        /// </summary>
        public NotificationScopeDisplayAttribute(string pathName, string controllerName)
        {
            PathName = pathName;
            ControllerName = controllerName;
        }

        public string PathName { get; }
        public string ControllerName { get; }
    }
}
