/*
 * Runs MappingTreeOrchestrator on the database with a type finder that returns only the definition
 * types each test passes. The tests check the validation codes reported for a key repeated in a
 * tree, for two children on one parent field and for two definitions sharing a full type name.
 * They also check that nothing is created once one of these fires.
 */
using System.Reflection;
using LorlaNor.Core.Enums;
using LorlaNor.Core.Mapping.Orchestration;
using LorlaNor.Core.TypeFinder;
using LorlaNor.Services.Misc;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace LorlaNor.Source.Sample
{
    /// <summary>Bears the sample plug-in's definition name in another assembly.</summary>
    public class SampleProductMappingDefinition : IMappingDefinition
    {
        /// <summary>
        /// The empty body does not matter: the class shares its full type name with the sample
        /// plug-in type loaded by assembly name below, so passing both makes a name clash.
        /// </summary>
        public void Build(MappingBuilder builder)
        {
        }
    }
}

namespace LorlaNor.Tests.Sources
{
    public class DuplicateKeyDefinition : IMappingDefinition
    {
        /// <summary>
        /// The child reuses its parent's key, which is reported both as DUPLICATE_MAPPING_KEY and
        /// as DUPLICATE_MAPPING_KEY_ACROSS_DEFINITIONS.
        /// </summary>
        public void Build(MappingBuilder builder) => builder.Add(new MappingDefinitionNode
        {
            Key = "W6Dup", SyncType = SyncType.Stock, TargetType = typeof(string),
            Children = { new() { Key = "W6Dup", ParentFieldName = "Lines", TargetType = typeof(string) } }
        });
    }

    public class DuplicateFieldDefinition : IMappingDefinition
    {
        /// <summary>
        /// Two children under one ParentFieldName, Lines, give DUPLICATE_PARENT_FIELD_NAME even
        /// though their keys differ.
        /// </summary>
        public void Build(MappingBuilder builder) => builder.Add(new MappingDefinitionNode
        {
            Key = "W6Field", SyncType = SyncType.Order, TargetType = typeof(string),
            Children =
            {
                new() { Key = "W6FieldA", ParentFieldName = "Lines", TargetType = typeof(string) },
                new() { Key = "W6FieldB", ParentFieldName = "Lines", TargetType = typeof(string) }
            }
        });
    }

    [Collection("App")]
    public class MappingTreeRuleTests
    {
        private readonly AppFixture _fixture;

        public MappingTreeRuleTests(AppFixture fixture) => _fixture = fixture;

        /// <summary>
        /// Adds a ProjectMethods row for the sync type so the run has a method to work on, and
        /// builds the orchestrator with Definitions as its type finder, taking the other
        /// constructor arguments from the scope. The method row is removed afterwards. Each test
        /// uses its own project id so their rows stay apart.
        /// </summary>
        private async Task<MappingOrchestrationResult> Run(int projectId, SyncType syncType, bool testMode, params Type[] definitions)
        {
            await _fixture.Sql($"""INSERT INTO "ProjectMethods" ("ProjectID", "Name", "SyncType") VALUES ({projectId}, 'w6', {(int)syncType})""");
            using var scope = _fixture.App.Services.CreateScope();
            var result = await ActivatorUtilities.CreateInstance<MappingTreeOrchestrator>(scope.ServiceProvider, new Definitions(definitions))
                .RunAsync(testMode, false, projectId);
            await _fixture.Sql($"""DELETE FROM "ProjectMethods" WHERE "ProjectID" = {projectId}""");
            return result;
        }

        [Fact]
        public async Task A_real_run_with_an_error_rolls_back_every_row_it_wrote()
        {
            var result = await Run(62, SyncType.Order, false, typeof(DuplicateFieldDefinition));

            Assert.Equal("DUPLICATE_PARENT_FIELD_NAME", Assert.Single(result.ValidationErrors).Code);
            Assert.Empty(result.Created);
            // testMode is false here, so the zero row count shows that the error left no mapping
            // row behind.
            Assert.Equal(0L, await _fixture.Scalar("""SELECT count(*) FROM "ProjectMappings" WHERE "ProjectID" = 62"""));
        }

        [Fact]
        public async Task A_key_repeated_in_a_tree_is_reported_and_skips_its_method()
        {
            var result = await Run(63, SyncType.Stock, true, typeof(DuplicateKeyDefinition));

            Assert.Equal(new[] { "DUPLICATE_MAPPING_KEY", "DUPLICATE_MAPPING_KEY_ACROSS_DEFINITIONS" }, result.ValidationErrors.Select(e => e.Code));
            Assert.Single(result.Skipped);
            Assert.Empty(result.Created);
        }

        [Fact]
        public async Task Same_named_definitions_are_one_from_one_assembly_and_dropped_from_two()
        {
            var sample = Type.GetType("LorlaNor.Source.Sample.SampleProductMappingDefinition, LorlaNor.Source.Sample", true);

            // The same Type passed twice is not a clash, and both sample mappings are created.
            var copies = await Run(64, SyncType.Product, true, sample, sample);
            Assert.Empty(copies.Errors);
            Assert.Equal(new[] { "SampleProduct", "SampleProductVariants" }, copies.Created.Select(c => c.MappingKey));

            var clash = await Run(64, SyncType.Product, true, sample, typeof(LorlaNor.Source.Sample.SampleProductMappingDefinition));
            Assert.Equal("DEFINITION_NAME_CONFLICT", Assert.Single(clash.ValidationErrors).Code);
            Assert.Empty(clash.Created);
        }

        /// <summary>
        /// Both overloads ignore their arguments and return the fixed list, so the orchestrator
        /// sees exactly the given types.
        /// </summary>
        private sealed class Definitions(Type[] types) : ISourceTypeFinder
        {
            public IEnumerable<Type> FindClassesOfType(Type assignTypeFrom, string sourcePath, Type attributeType = null,
                string attributePropertyName = "", string attributeValue = "") => types;

            public IEnumerable<Type> FindClassesOfType(Type assignTypeFrom, IEnumerable<Assembly> assemblies) => types;
        }
    }
}
