using System.Reflection;

namespace LorlaNor.Core.Configuration
{
    /// <summary>Addresses and folders of the program ("ApiConfig" in the settings).</summary>
    public class ApiConfig
    {
        public string ManagementAddress { get; set; }
        public string WorkerAddress { get; set; }
        public string IdentityAddress { get; set; }
        /// <summary>Ends with "/": "api/" is appended to it.</summary>
        public string LegacyAuthAddress { get; set; }
        /// <summary>The migration server.</summary>
        public string BaseAddress { get; set; }
        /// <summary>The folder that holds one folder per installed source plug-in.</summary>
        public string SourcePath { get; set; }
        /// <summary>The upload folder: sources.json and &lt;VerName&gt;/&lt;SourceName&gt; folders.</summary>
        public string TempPath { get; set; }
    }

    /// <summary>Database settings ("DbConfig" in the settings).</summary>
    public class DbConfig
    {
        public string ConnectionStringInternal { get; set; }
    }

    /// <summary>A settings class whose values are stored in the database; registered as a singleton.</summary>
    public interface ISystemSetting
    {
    }

    public class SystemSettingBindFailure
    {
        public string PropertyName { get; set; }
        public string RawValue { get; set; }
        public Exception Error { get; set; }
    }

    /// <summary>Every value of one settings class that could not be parsed.</summary>
    public class SystemSettingBindException : Exception
    {
        public IReadOnlyList<SystemSettingBindFailure> Failures { get; }

        public SystemSettingBindException(string settingTypeName, List<SystemSettingBindFailure> failures)
            : base($"{settingTypeName}: {failures.Count} setting value(s) could not be read: " +
                   string.Join("; ", failures.Select(f => $"{f.PropertyName}='{f.RawValue}' ({f.Error.Message})")))
        {
            Failures = failures;
        }
    }

    /// <summary>A setting value kept as its stored text and parsed to T when first read.</summary>
    public class SettingValue<T>
    {
        private bool _parsed;
        private T _value;

        public SettingValue() { }
        public SettingValue(string raw) { Raw = raw; }

        public string Raw { get; }

        public T Value
        {
            get
            {
                if (!_parsed)
                {
                    var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
                    _value = string.IsNullOrEmpty(Raw) ? default
                        : type.IsEnum ? (T)Enum.Parse(type, Raw, true)
                        : (T)Convert.ChangeType(Raw, type, System.Globalization.CultureInfo.InvariantCulture);
                    _parsed = true;
                }
                return _value;
            }
        }
    }

    /// <summary>A setting whose stored text is the JSON rows of a data grid.</summary>
    public class DataGridSettingValue<T>
    {
        private List<T> _rows;

        public DataGridSettingValue() { }
        public DataGridSettingValue(string raw) { Raw = raw; }

        public string Raw { get; }

        public List<T> Value => _rows ??= string.IsNullOrEmpty(Raw)
            ? new List<T>()
            : Newtonsoft.Json.JsonConvert.DeserializeObject<List<T>>(Raw);
    }

    /// <summary>A setting shown as a button; it holds no stored value.</summary>
    public class ButtonSettingValue
    {
    }

    /// <summary>Reflection over the setting-value wrappers, for binding them by their property type.</summary>
    public static class SettingValueReflection
    {
        public static bool IsSettingValueType(Type t) => IsGeneric(t, typeof(SettingValue<>));

        public static bool IsDataGridSettingValueType(Type t) => IsGeneric(t, typeof(DataGridSettingValue<>));

        public static bool IsButtonSettingValueType(Type t) => t == typeof(ButtonSettingValue);

        public static object CreateWithRaw(Type t, string raw) => Activator.CreateInstance(t, raw);

        /// <summary>Parses the stored text; an invalid value throws (wrapped by reflection).</summary>
        public static object GetValue(Type t, object instance) => t.GetProperty("Value")!.GetValue(instance);

        public static string GetRaw(Type t, object instance) => (string)t.GetProperty("Raw")!.GetValue(instance);

        private static bool IsGeneric(Type t, Type definition) => t.IsGenericType && t.GetGenericTypeDefinition() == definition;
    }
}

namespace LorlaNor.Core.Configuration.AppConfigs
{
    /// <summary>The settings classes whose values live in the "Settings" table (GroupKey = class name).</summary>
    public static class AppSettingGroups
    {
        public const string General = "General";

        private static readonly HashSet<string> Groups = new(StringComparer.Ordinal) { General };

        public static bool Contains(string settingClassName) => Groups.Contains(settingClassName);
    }

    /// <summary>Redis settings ("RedisConfig" in the settings), bound at start.</summary>
    public static class RedisConfig
    {
        public static string Host { get; set; }
        public static int Port { get; set; } = 6379;
        public static string Pass { get; set; }
    }

    /// <summary>MongoDB settings ("MongoDbConfig" in the settings), bound at start.</summary>
    public static class MongoDbConfig
    {
        public static string User { get; set; }
        public static string Pass { get; set; }
        public static string Host { get; set; }
        public static int Port { get; set; }
        public static string AuthSource { get; set; }
        public static string AuthMechanism { get; set; }
        public static int ServerSelectionTimeoutMS { get; set; }
        public static int ConnectTimeoutMS { get; set; }
        public static bool RetryWrites { get; set; }
        public static bool LoadBalanced { get; set; }
        public static string Database { get; set; }
    }
}

namespace LorlaNor.Abstract.Shared.Config.Options
{
    /// <summary>The client's identity towards the migration server ("TInfo" in the settings).</summary>
    public static class TInfo
    {
        public static string ProjCode { get; set; }
        public static string InitialLastCaptureId { get; set; }
    }
}
