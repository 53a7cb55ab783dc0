/*
 * Checks how MappingErrorCollector folds repeated adds into one entry with a count and a few
 * sample rows, and that MappingException builds its message from errors alone, leaving warnings
 * out.
 */
using LorlaNor.Services.Misc;
using Xunit;

namespace LorlaNor.Tests.Rules;

public class MappingErrorTests
{
    [Fact]
    public void Repeats_are_counted_once_with_at_most_three_sample_rows()
    {
        var collector = new MappingErrorCollector();
        // All six adds share a mapping, field and message, so all six are counted, but the samples
        // stop at three distinct rows, 0, 1 and 2.
        foreach (var row in new int?[] { 0, 1, 1, 2, 3, null })
            collector.Add(4, "Orders", "Total", "bad cast", "script", false, row);
        collector.Add(4, "Orders", "Total", "other", null, true, null);

        var error = collector.Errors.Single(e => e.Message == "bad cast");
        Assert.Equal(6, error.Count);
        Assert.Equal(new[] { 0, 1, 2 }, error.SampleRowIndexes);
        Assert.Equal(2, collector.Errors.Count);
        Assert.True(collector.HasErrors);
    }

    [Fact]
    public void Warnings_alone_are_no_errors_and_stay_out_of_the_message()
    {
        var collector = new MappingErrorCollector();
        collector.Add(1, "Items", "Code", "rule broken", null, false, null, isWarning: true);
        Assert.False(collector.HasErrors);

        // The two identical adds become one entry reported as 2 kez, and the null field is printed
        // as a dash.
        collector.Add(2, "Items", null, "does not compile", "var x = ;", true, null);
        collector.Add(2, "Items", null, "does not compile", "var x = ;", true, null);
        var message = new MappingException(collector).Message;

        Assert.Contains("1 farklı hata", message);
        Assert.Contains("[MappingID 2] Items :: Alan: - :: DERLEME :: 2 kez", message);
        Assert.Contains("var x = ;", message);
        Assert.DoesNotContain("rule broken", message);
    }
}
