/*
 * Checks the console output of MapperDiagnostics. With an empty container it should report zero
 * mappers. With one mapper registered it should list the service type against its implementation,
 * count one and report a successful trial map of a sample order.
 */
using LorlaNor.Core.Infrastructure.Mongo.Abstractions;
using LorlaNor.Services.Misc;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace LorlaNor.Tests.Mapping;

/// <summary>
/// Ignores the target it is given and returns a new document whose Code is "O-" plus the order's
/// No.
/// </summary>
public class OrderDocMapper : ISourceToMongoMapper<Order, OrderDoc>
{
    public OrderDoc Map(Order source, OrderDoc target) => new() { Code = "O-" + source.No };
}

public class MapperDiagnosticsTests
{
    [Fact]
    public void Diagnostics_list_a_registered_mapper_try_it_and_say_when_there_is_none()
    {
        var output = new StringWriter();
        var console = Console.Out;
        // Output goes into the writer so the report text can be asserted. The finally block
        // restores the console even when a call throws.
        Console.SetOut(output);
        try
        {
            MapperDiagnostics.ListRegisteredMappers(new ServiceCollection().BuildServiceProvider());
            Assert.Contains("TOPLAM 0 MAPPER KAYITLI", output.ToString());
            // Cleared so the assertions after the try block see only the second provider's output.
            output.GetStringBuilder().Clear();

            using var provider = new ServiceCollection().AddScoped<ISourceToMongoMapper<Order, OrderDoc>, OrderDocMapper>().BuildServiceProvider();
            using var scope = provider.CreateScope();
            MapperDiagnostics.ListRegisteredMappers(scope.ServiceProvider);
            MapperDiagnostics.TestMapper<Order, OrderDoc, OrderDocMapper>(scope.ServiceProvider, new Order { No = 4 });
        }
        finally
        {
            Console.SetOut(console);
        }

        Assert.Contains($"{typeof(ISourceToMongoMapper<Order, OrderDoc>)} → {typeof(OrderDocMapper).FullName}", output.ToString());
        Assert.Contains("TOPLAM 1 MAPPER KAYITLI", output.ToString());
        Assert.Contains("Mapping başarılı", output.ToString());
    }
}
