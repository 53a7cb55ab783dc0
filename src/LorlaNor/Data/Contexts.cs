/*
 * Defines the program's EF Core context for PostgreSQL and how to reach it. InternalContextBase
 * declares the entity sets and adjusts the model in OnModelCreating. EnsureSchema then creates the
 * tables and adds, by raw SQL, an index and a table that the model cannot express. DbHelper maps
 * an entity namespace string to the context resolved from the service provider; both of its
 * namespaces resolve to the same InternalContextBase.
 */
using EntityModel.CheckList;
using EntityModel.Internal;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace LorlaNor.Data
{
    /// <summary>The program's database context type, whose name is reported to the migration server.</summary>
    public abstract class ApiContextBase : DbContext
    {
        /// <summary>
        /// Protected and taking untyped options, so each derived context can pass its own typed
        /// options down.
        /// </summary>
        protected ApiContextBase(DbContextOptions options) : base(options)
        {
        }
    }

    /// <summary>The program's PostgreSQL database.</summary>
    public class InternalContextBase : ApiContextBase
    {
        /// <summary>
        /// The typed DbContextOptions&lt;InternalContextBase&gt; lets the service container supply
        /// options meant for this context alone.
        /// </summary>
        public InternalContextBase(DbContextOptions<InternalContextBase> options) : base(options)
        {
        }

        public DbSet<Setting> Settings { get; set; }
        public DbSet<SystemSetting> SystemSettings { get; set; }
        public DbSet<SystemSettingSection> SystemSettingSections { get; set; }
        public DbSet<SystemSettingGroup> SystemSettingGroups { get; set; }
        public DbSet<GeneralTable> GeneralTables { get; set; }
        public DbSet<LocalizationResource> LocalizationResources { get; set; }
        public DbSet<DataGridSetting> DataGridSettings { get; set; }
        public DbSet<DataGridLookup> DataGridLookups { get; set; }
        public DbSet<DataGridColumn> DataGridColumns { get; set; }
        public DbSet<DataGridRow> DataGridRows { get; set; }
        public DbSet<DataGridCell> DataGridCells { get; set; }
        public DbSet<ErpCondition> ErpConditions { get; set; }
        public DbSet<Source> Sources { get; set; }
        public DbSet<Project> Projects { get; set; }
        public DbSet<ProjectMethod> ProjectMethods { get; set; }
        public DbSet<ProjectMethodType> ProjectMethodTypes { get; set; }
        public DbSet<IntegrationMethod> IntegrationMethods { get; set; }
        public DbSet<ProjectMethodBinding> ProjectMethodBindings { get; set; }
        public DbSet<ProjectMethodGroupDetail> ProjectMethodGroupDetails { get; set; }
        public DbSet<ProjectMethodGroupDetailBinding> ProjectMethodGroupDetailBindings { get; set; }
        public DbSet<JobAndObjectMapping> JobAndObjectMappings { get; set; }
        public DbSet<ProjectMapping> ProjectMappings { get; set; }
        public DbSet<ProjectMappingField> ProjectMappingFields { get; set; }
        public DbSet<License> Licenses { get; set; }
        public DbSet<LicenseCodeCatalog> LicenseCodeCatalogs { get; set; }
        public DbSet<LicenseSyncAudit> LicenseSyncAudits { get; set; }
        /// <summary>
        /// The raw SQL in EnsureSchema refers to this table as public."Notifications" and to its
        /// "UserID", "Path", "Subject" and "Message" columns by name.
        /// </summary>
        public DbSet<Notification> Notifications { get; set; }
        public DbSet<User> Users { get; set; }
        public DbSet<UserAuthorizationGroup> UserAuthorizationGroups { get; set; }
        public DbSet<UserAuthorizationGroupMatch> UserAuthorizationGroupMatches { get; set; }
        public DbSet<MigrationApplyState> MigrationApplyStates { get; set; }
        public DbSet<MigrationCurrentState> MigrationCurrentStates { get; set; }
        public DbSet<SourceQueue> SourceQueues { get; set; }
        public DbSet<TargetCursor> TargetCursors { get; set; }
        public DbSet<ExecutionResult> ExecutionResults { get; set; }
        public DbSet<CheckList> CheckLists { get; set; }
        public DbSet<CheckListLog> CheckListLogs { get; set; }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // A second binding with the same GlobalID is rejected by the database on save.
            modelBuilder.Entity<ProjectMethodBinding>().HasIndex(x => x.GlobalID).IsUnique();
            // Deleting a ProjectMapping deletes its ProjectMappingField rows in the database as
            // well.
            modelBuilder.Entity<ProjectMappingField>().HasOne<ProjectMapping>().WithMany()
                .HasForeignKey(x => x.ProjectMappingID).OnDelete(DeleteBehavior.Cascade);
            // The key is never generated, so the caller must set it before insert; an unset key
            // inserts as 0, and a second such row collides.
            modelBuilder.Entity<MigrationApplyState>().Property(x => x.MigrationApplyStateID).ValueGeneratedNever();
            // Limits the column to 2000 characters; a longer error text is rejected by the
            // database on save.
            modelBuilder.Entity<MigrationApplyState>().Property(x => x.LastApplyError).HasMaxLength(2000);
            // The queue SQL compares these columns with enum names.
            modelBuilder.Entity<SourceQueue>(e =>
            {
                e.HasKey(x => x.QueueID);
                // Stores the enum member's name as text instead of its number, so renaming a
                // member stops it matching rows already stored.
                e.Property(x => x.EntityName).HasConversion<string>();
                e.Property(x => x.ContextType).HasConversion<string>();
                e.Property(x => x.OperationType).HasConversion<string>();
            });
            modelBuilder.Entity<TargetCursor>(e =>
            {
                // Same text storage of enum names as for SourceQueue.
                e.Property(x => x.EntityName).HasConversion<string>();
                e.Property(x => x.ContextType).HasConversion<string>();
            });
            // The database fills in '{}' when an insert leaves this column out.
            modelBuilder.Entity<Notification>().Property(x => x.PreviousDates).HasDefaultValueSql("'{}'");
        }

        /// <summary>
        /// Creates the tables of the model, then what the given SQL needs that the model cannot say: the
        /// unique index the notification upsert names and the "MigrationOperations" table.
        /// </summary>
        public void EnsureSchema()
        {
            // EnsureCreated creates the whole model only when the database has no tables yet and
            // does not change an existing schema. The SQL below runs every time, and IF NOT EXISTS
            // makes that repeatable.
            Database.EnsureCreated();
            // The index is on an md5 of Path, Subject and Message joined by '|' with nulls treated
            // as '', so a user cannot have two notifications with the same three texts. A null
            // Path with Subject "a" and Message "b" hashes "|a|b", the same as an empty Path.
            Database.ExecuteSqlRaw("""
                CREATE UNIQUE INDEX IF NOT EXISTS "IX_Notifications_User_Content" ON public."Notifications"
                    ("UserID", md5(coalesce("Path",'') || '|' || coalesce("Subject",'') || '|' || coalesce("Message",'')));
                CREATE TABLE IF NOT EXISTS public."MigrationOperations" (
                    "MigrationOperationID" bigint GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY,
                    "MigrationVersion" bigint NOT NULL,
                    "Status" text NOT NULL,
                    "AppVersionParts" integer[] NOT NULL);
                """);
        }
    }

    /// <summary>Picks the database context of an entity namespace.</summary>
    public static class DbHelper
    {
        /// <summary>
        /// Delegates to the service-provider overload with the scope's provider.
        /// </summary>
        public static DbContext GetContext(IServiceScope scope, string entityNamespace) =>
            GetContext(scope.ServiceProvider, entityNamespace);

        /// <summary>
        /// Both listed namespaces map to InternalContextBase. Any other string, null included,
        /// falls through to the throw, and GetRequiredService throws if the context is not
        /// registered.
        /// </summary>
        public static DbContext GetContext(IServiceProvider serviceProvider, string entityNamespace) => entityNamespace switch
        {
            "EntityModel.Internal" or "EntityModel.CheckList" => serviceProvider.GetRequiredService<InternalContextBase>(),
            _ => throw new InvalidOperationException($"No database context is mapped for the namespace '{entityNamespace}'.")
        };
    }

    public interface IDynamicRepository
    {
    }

    public class DynamicRepository : IDynamicRepository
    {
    }

    public class MigrationOperationService : Core.Infrastructure.Migrations.IMigrationOperationService
    {
    }
}
