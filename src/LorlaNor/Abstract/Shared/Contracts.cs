namespace LorlaNor.Abstract.Shared
{
    /// <summary>A source plug-in's class; found by its SourceType attribute.</summary>
    public interface IAbstract
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class SourceType : Attribute
    {
        public SourceType(string key, string name)
        {
            Key = key;
            Name = name;
        }

        public string Key { get; }
        public string Name { get; }
    }

    /// <summary>A model class of LorlaNor.Abstract.Entities.dll that mappings read or fill.</summary>
    public interface IMappingModel
    {
    }

    /// <summary>Names the source-system type a model class belongs to.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class MappedSourceType : Attribute
    {
        public MappedSourceType(string name) => Name = name;
        public string Name { get; }
    }

    /// <summary>What a project method hands to a source method it invokes.</summary>
    public class ProjectMethodInfoModel
    {
    }

    /// <summary>The answer of a source's SourceConnectTestAsync.</summary>
    public class SourceTestReponse
    {
        public bool Success { get; set; }
        public string Message { get; set; }
    }

    public class Global
    {
    }

    public enum SourceTypeEnum
    {
        Unknown,
        LorlaNor,
        Excel,
        Info
    }

    public static class SourceTypeEnumExtensions
    {
        /// <summary>A source name in any spelling ("Sample source", "sample-source") as its key ("Samplesource").</summary>
        public static string NormalizeToKey(string sourceName) =>
            new string((sourceName ?? "").Where(char.IsLetterOrDigit).ToArray());

        public static SourceTypeEnum ToSourceTypeEnum(string sourceName) =>
            Enum.TryParse(NormalizeToKey(sourceName), true, out SourceTypeEnum value) && Enum.IsDefined(value) ? value : SourceTypeEnum.Unknown;
    }
}
