/*
 * Checks that SourceTypeFinder loads the source folder's assemblies and keeps the classes
 * assignable to the given type whose SourceType Key matches.
 */
using LorlaNor.Abstract.Shared;
using LorlaNor.Core.Configuration;
using LorlaNor.Core.Events;
using LorlaNor.Core.TypeFinder;
using Xunit;

namespace LorlaNor.Tests.Sources;

public class SourceTypeFinderTests
{
    [Theory]
    [InlineData(typeof(IAbstract), "samplesource", "SampleSource")]
    [InlineData(typeof(IAbstract), "Sample Source", "")]
    [InlineData(typeof(IAbstract), "", "SampleSource")]
    [InlineData(typeof(IConsumer<>), "", "SampleStockChangedConsumer")]
    [InlineData(typeof(ISystemSetting), "", "SampleSourceSetting")]
    public void Finder_loads_the_source_folder_and_keeps_the_classes_whose_key_matches(Type type, string key, string expected)
    {
        // An empty key keeps every match, and samplesource still finds SampleSource, while the
        // display name Sample Source finds nothing.
        var found = new SourceTypeFinder().FindClassesOfType(type, AppFixture.SourcePath, typeof(SourceType), "Key", key);

        Assert.Equal(expected, string.Join(",", found.Select(t => t.Name)));
    }
}
