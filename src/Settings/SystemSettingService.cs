/*
 * Reads, binds and saves system settings stored as key/value rows grouped by a SettingGroupKey.
 * The LoadSetting overloads use the settings type's name as the group key and bind each public
 * property to the row whose key matches the property name. Setting-value wrapper types are built
 * from their raw text first and evaluated only after every property is assigned, so all parse
 * failures are collected into one SystemSettingBindException. GetSettingByKey reads a single
 * converted value, and UpdateSetting saves rows one at a time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LorlaNor.Core;
using LorlaNor.Core.Configuration;
using EntityModel.Internal;

namespace LorlaNor.Services.Settings
{
    public class SystemSettingService : ISystemSettingService
    {
        private readonly IQueryRepository<SystemSetting> _settingRepository;

        public SystemSettingService(IQueryRepository<SystemSetting> settingRepository)
        {
            _settingRepository = settingRepository;
        }
        /// <summary>
        /// Loads the whole group, then picks one key. A missing key returns defaultValue, and a
        /// found one is converted with Convert.ChangeType, so a stored "12" requested as int gives
        /// 12.
        /// </summary>
        public async Task<T> GetSettingByKey<T>(string classKey, string key, T defaultValue = default)
        {
            var settingValues = await GetSettings(classKey);

            // Matching is case-insensitive on both sides, as when properties are bound.
            var setting = settingValues.FirstOrDefault(x => x.SettingKey.ToLowerInvariant() == key.ToLowerInvariant());
            if (setting == null) return defaultValue;

            return (T)Convert.ChangeType(setting.SettingValue, typeof(T));
        }

        public async Task<IList<SystemSetting>> GetSettings(string classKey)
        {
            // Filters on exact equality with the group key and materializes the result as a list.
            return (await _settingRepository.GetFilter(x => x.SettingGroupKey == classKey)).ToList();
        }

        public async Task<T> LoadSetting<T>(IList<SystemSetting> settingValues = null) where T : ISystemSetting, new()
        {
            return (T)await LoadSetting(typeof(T), settingValues);
        }

        public async Task<ISystemSetting> LoadSetting(Type type, IList<SystemSetting> settingValues = null)
        {
            // Needs a public parameterless constructor; the generic overload guarantees one
            // through its new() constraint.
            var settings = Activator.CreateInstance(type);

            if (settingValues == null)
            {
                // With no rows supplied, the group key is the class's simple name, so a class
                // named X reads group X.
                settingValues = await GetSettings(type.Name);
            }

            BindProperties(settings, type, settingValues);
            // The as cast yields null if type does not implement ISystemSetting.
            return settings as ISystemSetting;
        }

        public async Task<T> LoadSetting<T>(T settings)
        {
            // Uses the runtime type, so a derived instance reads the group named after the derived
            // class.
            var type = settings.GetType();
            var settingValues = await GetSettings(type.Name);
            BindProperties(settings, type, settingValues);
            // The same instance is filled in place and returned.
            return settings;
        }

        private static void BindProperties(object settings, Type type, IList<SystemSetting> settingValues)
        {
            var deferredValueTypes = new List<(System.Reflection.PropertyInfo Prop, object Value)>();

            foreach (var prop in type.GetProperties())
            {
                // Matching here is case-insensitive on both sides, as in GetSettingByKey.
                var setting = settingValues.FirstOrDefault(x => x.SettingKey.ToLowerInvariant() == prop.Name.ToLowerInvariant());

                if (SettingValueReflection.IsSettingValueType(prop.PropertyType))
                {
                    // A missing row passes a null raw value, so the wrapper is still created and
                    // assigned.
                    var svInstance = SettingValueReflection.CreateWithRaw(prop.PropertyType, setting?.SettingValue);
                    prop.SetValue(settings, svInstance);
                    // Evaluation is deferred so that every property is assigned before any
                    // wrapper's parse error is reported.
                    deferredValueTypes.Add((prop, svInstance));
                }
                else if (SettingValueReflection.IsDataGridSettingValueType(prop.PropertyType))
                {
                    var dataGridInstance = SettingValueReflection.CreateWithRaw(prop.PropertyType, setting?.SettingValue);
                    prop.SetValue(settings, dataGridInstance);
                }
                else if (SettingValueReflection.IsButtonSettingValueType(prop.PropertyType))
                {
                    // Button types always get a fresh instance, whatever is stored.
                    prop.SetValue(settings, Activator.CreateInstance(prop.PropertyType));
                }
                else
                {
                    // Plain properties with no matching row keep their current value.
                    if (setting == null) continue;
                    if (prop.CanRead && prop.CanWrite)
                    {
                        object value;

                        if (prop.PropertyType.IsGenericType && prop.PropertyType.GetGenericTypeDefinition() == typeof(Nullable<>))
                        {
                            // For Nullable<> types, null or empty text gives null. Otherwise the
                            // text is converted to the underlying type, so "5" for int? gives 5.
                            value = string.IsNullOrEmpty(setting.SettingValue) ? null : Convert.ChangeType(setting.SettingValue, prop.PropertyType.GetGenericArguments()[0]);
                        }
                        else
                        {
                            // Conversion errors here throw at once and are not collected with the
                            // wrapper failures.
                            value = Convert.ChangeType(setting.SettingValue, prop.PropertyType);
                        }

                        prop.SetValue(settings, value);
                    }
                }
            }

            var failures = new List<SystemSettingBindFailure>();

            foreach (var (prop, instance) in deferredValueTypes)
            {
                try
                {
                    // The result is discarded; the call only forces the wrapper to parse its raw
                    // text.
                    SettingValueReflection.GetValue(prop.PropertyType, instance);
                }
                catch (Exception ex)
                {
                    // Reflection wraps errors from invoked members, so the inner exception is
                    // recorded when there is one.
                    var inner = (ex is System.Reflection.TargetInvocationException ti && ti.InnerException != null)
                        ? ti.InnerException
                        : ex;
                    var raw = SettingValueReflection.GetRaw(prop.PropertyType, instance);
                    failures.Add(new SystemSettingBindFailure
                    {
                        PropertyName = prop.Name,
                        RawValue = raw,
                        Error = inner
                    });
                }
            }

            if (failures.Count > 0)
            {
                // Thrown after binding, so the instance already holds every assigned property,
                // failed wrappers included.
                throw new SystemSettingBindException(type.Name, failures);
            }
        }

        public T Resolve<T>() where T : ISystemSetting, new()
        {
            // Comes from the engine's resolver, not from this service's repository.
            return (T)Core.Infrastructure.EngineContext.Current.Resolve(typeof(T));
        }

        public async Task<int> UpdateSetting(List<SystemSetting> settings)
        {
            int result = 0;
            foreach (var setting in settings)
            {
                // Rows are saved one after another, and the counts returned by Update are summed.
                result += await _settingRepository.Update(setting);
            }
            return result;
        }
    }
}
