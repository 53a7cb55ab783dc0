/*
 * Declares two service contracts. One reads system settings by class key and key with a default,
 * loads them into setting objects and updates them in lists. The other fetches a data grid by id
 * as typed rows or as dictionaries.
 */
using EntityModel.Internal;
using LorlaNor.Core.Configuration;

namespace LorlaNor.Services.Settings
{
    public interface ISystemSettingService
    {
        Task<T> GetSettingByKey<T>(string classKey, string key, T defaultValue = default);
        Task<IList<SystemSetting>> GetSettings(string classKey);
        Task<ISystemSetting> LoadSetting(Type type, IList<SystemSetting> settingValues = null);
        Task<T> LoadSetting<T>(T settings);
        T Resolve<T>() where T : ISystemSetting, new();
        Task<int> UpdateSetting(List<SystemSetting> settings);
    }

    public interface IDataGridService
    {
        Task<List<Dictionary<string, object>>> GetDataGridByIdAsDictionary<T>(int datagridId);
        Task<List<T>> GetDataGridById<T>(int datagridId);
    }
}
