/*
 * Entities for projects and their integration wiring. A Project has ProjectMethods, and a
 * ProjectMethodBinding joins a project method to an IntegrationMethod, which belongs to a Source
 * through SourceID. ProjectMethodGroupDetailBinding places bindings into group details with a
 * status of their own. ProjectMapping rows nest through ParentMappingID, and each has
 * ProjectMappingField rows that fill target fields.
 */
using System.ComponentModel.DataAnnotations.Schema;
using LorlaNor.Core.Enums;

namespace EntityModel.Internal
{
    public class Source
    {
        public int SourceID { get; set; }
        public string SourceName { get; set; }
        public string SourceType { get; set; }
    }

    public class Project
    {
        public int ProjectID { get; set; }
        public string ProjectName { get; set; }
    }

    public class ProjectMethod
    {
        public int ProjectMethodID { get; set; }
        public int ProjectID { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Nullable, so a project method may have no sync type at all.
        /// </summary>
        public SyncType? SyncType { get; set; }
    }

    public class ProjectMethodType
    {
        public int ProjectMethodTypeID { get; set; }
    }

    public class IntegrationMethod
    {
        public int IntegrationMethodID { get; set; }
        /// <summary>
        /// SourceType appears both here and on Source, so the text is stored twice rather than only
        /// reached through SourceID.
        /// </summary>
        public int SourceID { get; set; }
        public string MethodName { get; set; }
        public string TypeName { get; set; }
        public string Role { get; set; }
        public string SourceType { get; set; }
    }

    /// <summary>The table keeps the entity's own name: the post-apply hook matches "ProjectMethodBinding".</summary>
    [Table(nameof(ProjectMethodBinding))]
    public class ProjectMethodBinding
    {
        public int ProjectMethodBindingID { get; set; }
        public Guid GlobalID { get; set; }
        public int ProjectMethodID { get; set; }
        public int IntegrationMethodID { get; set; }
    }

    public class ProjectMethodGroupDetail
    {
        public int ProjectMethodGroupDetailID { get; set; }
        public int ProjectMethodID { get; set; }
    }

    public class ProjectMethodGroupDetailBinding
    {
        public int ProjectMethodGroupDetailBindingID { get; set; }
        public int ProjectMethodGroupDetailID { get; set; }
        /// <summary>
        /// Status lives on this link rather than on the binding, so one binding can be on in one
        /// group detail and off in another.
        /// </summary>
        public int ProjectMethodBindingID { get; set; }
        public bool Status { get; set; }
    }

    public class JobAndObjectMapping
    {
        public int JobAndObjectMappingID { get; set; }
    }

    public class ProjectMapping
    {
        public int ProjectMappingID { get; set; }
        public int ProjectMethodID { get; set; }
        public int ProjectID { get; set; }
        public string MappingKey { get; set; }
        public string SourceType { get; set; }
        public string TargetType { get; set; }
        public string SourceModel { get; set; }
        public string TargetModel { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Stored as text; the MappingMode enum offers List, Object and Template.
        /// </summary>
        public string MappingMode { get; set; }
        /// <summary>
        /// Points to another ProjectMapping, so mappings form a tree; null marks a top-level
        /// mapping.
        /// </summary>
        public int? ParentMappingID { get; set; }
        public string ParentFieldName { get; set; }
        public string SourceFieldName { get; set; }
        public string SourceAlias { get; set; }
        public string TargetAlias { get; set; }
        public string Condition { get; set; }
    }

    public class ProjectMappingField
    {
        public int ProjectMappingFieldID { get; set; }
        public int ProjectMappingID { get; set; }
        public string Formule { get; set; }
        /// <summary>3 = constant.</summary>
        public int MappingType { get; set; }
        public string TargetField { get; set; }
        public int? TemplateIndex { get; set; }
    }
}
