/*
 * Unit-tests two helper sets without the app host. The first is the Return extension, which writes
 * a JSON envelope to an HTTP response. The second is the set of setting lookup extensions, which
 * read a JSON array of label/value pairs.
 */
using LorlaNor.Core.Models;
using LorlaNor.Services;
using LorlaNor.Services.Settings;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LorlaNor.Tests.Rules;

public class EnvelopeAndLookupTests
{
    /// <summary>
    /// An empty message gives status 200, and a non-empty one gives 500. In that case "message"
    /// holds only the first line, while "detail_message" keeps the full text.
    /// </summary>
    [Theory]
    [InlineData("", "{\"id\":1}", 200, "")]
    [InlineData("A\r\nB", "{}", 500, "A")]
    public async Task Return_writes_the_json_envelope(string message, string body, int status, string firstLine)
    {
        var context = new DefaultHttpContext();
        // A MemoryStream replaces the default response body so the written envelope can be read
        // back after rewinding.
        context.Response.Body = new MemoryStream();

        await context.Return(message, body);

        context.Response.Body.Position = 0;
        var json = JObject.Parse(await new StreamReader(context.Response.Body).ReadToEndAsync());
        Assert.Equal(status, context.Response.StatusCode);
        Assert.Equal(JToken.Parse(body), json["body"]);
        Assert.Equal(firstLine, (string)json["message"]);
        Assert.Equal(message, (string)json["detail_message"]);
    }

    [Fact]
    public void Lookup_text_converts_to_items_first_value_keys_values_and_bool()
    {
        // Two lookup items; the keys come from the labels and the values from the values.
        const string text = "[{\"label\":\"Yes\",\"value\":\"True\"},{\"label\":\"No\",\"value\":\"False\"}]";

        Assert.Equal(2, text.SettingToConvLookUpFromString().Count);
        Assert.Empty("[]".SettingToConvLookUpFromString());
        Assert.Equal("True", text.SettingGetFirstItemInLookUp());
        // Null text gives an empty string rather than throwing.
        Assert.Equal("", ((string)null).SettingGetFirstItemInLookUp());
        Assert.Equal(new[] { "Yes", "No" }, text.SettingToConvLookUpFromString().GetKeysInLookUp());
        Assert.Equal(new[] { "True", "False" }, text.SettingToConvLookUpFromString().GetValuesInLookUp());
        Assert.Empty(((List<LookUpSelectedModel>)null).GetValuesInLookUp());
        // The bool reads true for this list and false for an empty one.
        Assert.True(text.SettingToConvBoolFromString());
        Assert.False("[]".SettingToConvBoolFromString());
    }
}
