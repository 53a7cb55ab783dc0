/*
 * Starts the built service as its own process, pointed at temporary source and temp folders, and
 * checks that start-up applies the sources.json upload list. The Old folder is removed and the
 * uploaded Sample version is copied into the source folder. Every flag is cleared, Sample is
 * marked installed, and its Sources row is added back.
 */
using System.Diagnostics;
using LorlaNor.Core.Helper;
using Newtonsoft.Json;
using Xunit;
using UploadList = LorlaNor.Core.Models.Source.Sources;

namespace LorlaNor.Tests.Sources;

[Collection("App")]
public class UploadedSourcesTests
{
    private readonly AppFixture _fixture;

    public UploadedSourcesTests(AppFixture fixture) => _fixture = fixture;

    [Fact]
    public async Task Start_up_swaps_uploaded_sources_into_the_source_folder_and_installs_them()
    {
        var root = Directory.CreateTempSubdirectory("lorlanor-upload-").FullName;
        var (sourcePath, tempPath) = (Path.Combine(root, "sources"), Path.Combine(root, "temp"));
        Directory.CreateDirectory(Path.Combine(sourcePath, "Old"));
        // The uploaded copy sits under v2, the folder named by VerName in the list below.
        FileHelper.CopyDirectory(Path.Combine(AppFixture.SourcePath, "Sample"), Path.Combine(tempPath, "v2", "Sample"), true);
        var list = Path.Combine(tempPath, "sources.json");
        File.WriteAllText(list, """
            {"UploadedSources": [{"VerName": "v2", "Sources": [
              {"Name": "Old", "WillItUninstall": true, "IsInstalled": true}, {"Name": "Gone", "WillItUninstall": true},
              {"Name": "Sample", "WillItInstall": true}]}]}
            """);
        // With the row removed first, any row found afterwards was added by the started service.
        await _fixture.Sql("""DELETE FROM "Sources" WHERE "SourceType" = 'SampleSource'""");

        var program = Path.Combine(AppFixture.Root, "src", "bin", "Debug", "net10.0", "LorlaNor.Services.dll");
        // Port 0 lets the system pick a free port, and the two paths send start-up to the
        // temporary folders.
        var args = AppFixture.Args(AppFixture.Database).Concat(new[] { "--Urls=http://127.0.0.1:0", $"--ApiConfig:SourcePath={sourcePath}", $"--ApiConfig:TempPath={tempPath}" });
        using var process = Process.Start(new ProcessStartInfo("dotnet", args.Prepend(program)) { RedirectStandardOutput = true })!;
        var started = new TaskCompletionSource();
        // The wait ends on the started line or when output closes, and WaitAsync throws after 20
        // seconds. Kill(true) then stops the whole process tree.
        process.OutputDataReceived += (_, e) => { if (e.Data == null || e.Data.Contains("Application started")) started.TrySetResult(); };
        process.BeginOutputReadLine();
        await started.Task.WaitAsync(TimeSpan.FromSeconds(20));
        process.Kill(true);
        await process.WaitForExitAsync();

        Assert.False(Directory.Exists(Path.Combine(sourcePath, "Old")));
        Assert.True(File.Exists(Path.Combine(sourcePath, "Sample", "LorlaNor.Source.Sample.dll")));
        Assert.Equal(new[] { "Old False False False", "Gone False False False", "Sample False False True" }, JsonConvert.DeserializeObject<UploadList>(File.ReadAllText(list))
            .UploadedSources.Single().Sources.Select(s => $"{s.Name} {s.WillItInstall} {s.WillItUninstall} {s.IsInstalled}"));
        Assert.Equal("Sample Source", await _fixture.Scalar(
            """SELECT string_agg("SourceName", ',') FROM "Sources" WHERE "SourceType" = 'SampleSource'"""));
        Directory.Delete(root, true);
    }
}
