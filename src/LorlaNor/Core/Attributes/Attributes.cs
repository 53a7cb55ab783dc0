/*
 * Attributes placed on source methods to describe them: the name the method is called by, whether
 * users are offered it, its request verb, and the role and entity kinds of integration, callback
 * and lookup methods. CallbackMethodAttribute alone may be applied several times to the same
 * method.
 */
using LorlaNor.Core.Domain.Internal.Enums;

namespace LorlaNor.Core.Attributes
{
    /// <summary>The name a source method is called by.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class DisplayName : Attribute
    {
        public DisplayName(string name) => Name = name;
        public string Name { get; }
    }

    /// <summary>Marks a source method as offered to users.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class Show : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class RequestType : Attribute
    {
        public RequestType(RequestTypeName name) => Name = name;
        public RequestTypeName Name { get; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class IntegrationMethodAttribute : Attribute
    {
        public string DisplayName { get; set; }
        public OperationKind OperationKind { get; set; }
        /// <summary>
        /// EntityType and SubEntityType are plain ints rather than enums, and read 0 when left
        /// unset.
        /// </summary>
        public int EntityType { get; set; }
        public int SubEntityType { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class CallbackMethodAttribute : Attribute
    {
        public string DisplayName { get; set; }
        public int EntityType { get; set; }
        public int SubEntityType { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class LookupMethodAttribute : Attribute
    {
        public string DisplayName { get; set; }
    }
}
