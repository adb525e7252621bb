using System.Net.Http.Json;
using System.Text.Json;

namespace DocRelay.Client.Tests;

public class JobsRelay : Relay
{
    /// <summary>
    /// With sh as $0, the next two arguments become $1 and $2, and printf writes $1 verbatim into
    /// the file named by $2. The file therefore shows exactly what one argument held.
    /// </summary>
    private const string WriteFirstArgumentToSecond = "-c \"printf %s \\\"$1\\\" > \\\"$2\\\"\" sh";

    /// <summary>
    /// In the interpolated lines {{{{Title}}}} yields the placeholder {{Title}}. Off and Muted are
    /// configured but disabled, for the refusal tests.
    /// </summary>
    protected override string[] ClientSettings =>
    [
        "--PrintSettings:Printers:0:Name=Labels", "--PrintSettings:Printers:0:Action=SaveToSpool",
        "--PrintSettings:Printers:0:FileName={{Printer}}_{{Title}}_{{Copies}}_{{Order}}.bin",
        "--PrintSettings:Printers:0:ConvertFromB64=true",
        "--PrintSettings:Printers:1:Name=Shell", "--PrintSettings:Printers:1:Action=RunCommand",
        "--PrintSettings:Printers:1:CommandExe=/bin/sh", "--PrintSettings:Printers:1:CommandWait=0",
        $"--PrintSettings:Printers:1:CommandArgs={WriteFirstArgumentToSecond} {{{{Title}}}} {{{{Out}}}}",
        "--PrintSettings:Printers:2:Name=Off", "--PrintSettings:Printers:2:Action=SaveToSpool",
        "--PrintSettings:Printers:2:Enabled=false",
        "--MessageHandlers:Docs:SaveFile:FileName={{Title}}_{{Name[i]}}_{{Name[1]}}.txt",
        "--MessageHandlers:Docs:SaveFile:SaveMetaData=true",
        "--MessageHandlers:Note:SaveFile:FileName={{Title}}_{{Id}}.txt",
        "--MessageHandlers:Run:RunCommand:CommandExe=/bin/sh", "--MessageHandlers:Run:RunCommand:CommandWait=0",
        $"--MessageHandlers:Run:RunCommand:CommandArgs={WriteFirstArgumentToSecond} {{{{Text}}}} {{{{Out}}}}",
        "--MessageHandlers:Muted:Enabled=false", "--MessageHandlers:Muted:SaveFile:FileName=muted.txt",
    ];
}

public class ClientJobTests(JobsRelay relay) : IClassFixture<JobsRelay>
{
    private string[] SpoolFiles() => Directory.GetFiles(relay.Spool).Select(Path.GetFileName).Order().ToArray()!;

    private string InSpool(string name) => Path.Combine(relay.Spool, name);

    [Fact]
    public async Task ConnectRegistersVersionAndPrinters()
    {
        var client = (await relay.ConnectedClient())!.Value;
        Assert.Equal(typeof(Agent).Assembly.GetName().Version!.ToString(), client.GetProperty("version").GetString());
        Assert.Equal(["Labels", "Shell", "Off"], client.GetProperty("printers").EnumerateArray().Select(p => p.GetString()));
    }

    [Fact]
    public async Task HealthCheckAnswersHealthy()
    {
        var health = await relay.Http.GetFromJsonAsync<JsonElement>("client/health");
        Assert.True(health.GetProperty("healthy").GetBoolean());
    }

    [Fact]
    public async Task PrintJobSavesDecodedDataToSpool()
    {
        // ConvertFromB64 makes the client decode rawData. Printer Labels, Title Invoice, Copies 2
        // and Order 42 from dataFields fill the Labels pattern to give Labels_Invoice_2_42.bin.
        byte[] data = [0, 1, 2, 250];
        Assert.True(await relay.Send(new { printer = "Labels", title = "Invoice", copies = 2,
            dataFields = new { Order = "42" }, rawData = Convert.ToBase64String(data) }));
        Assert.Equal(data, File.ReadAllBytes(InSpool("Labels_Invoice_2_42.bin")));
    }

    [Fact]
    public async Task PrintJobRunsCommandWithTitleAsOneArgument()
    {
        // Quotes and a trailing backslash must survive quoting. The file has to equal the title,
        // which proves it reached sh as a single $1.
        const string title = "He said \"hi\" to C:\\dir\\";
        Assert.True(await relay.Send(new { printer = "Shell", title, copies = 1,
            dataFields = new { Out = InSpool("title.txt") } }));
        Assert.Equal(title, File.ReadAllText(InSpool("title.txt")));
    }

    [Theory]
    [InlineData("Nowhere")]
    [InlineData("Off")]
    public async Task PrintJobForUnknownOrDisabledPrinterIsRefused(string printer)
    {
        var before = SpoolFiles();
        Assert.False(await relay.Send(new { printer, title = "Page", copies = 1, dataFields = new { }, rawData = "x" }));
        Assert.Equal(before, SpoolFiles());
    }

    [Fact]
    public async Task TitledMessageSavesEachFileWithMetaData()
    {
        // With Name a|b and two files, the expected names show Name[i] taking the i-th part split
        // at the bar and Name[1] always giving b, so the files are Docs_a_b.txt and Docs_b_b.txt.
        // The dataFields JSON is expected once, beside the last file.
        Assert.True(await relay.Send(new { title = "Docs", dataFields = new { Name = "a|b" }, files = new[] { "one", "two" } }));
        Assert.Equal("one", File.ReadAllText(InSpool("Docs_a_b.txt")));
        Assert.Equal("two", File.ReadAllText(InSpool("Docs_b_b.txt")));
        Assert.Equal("{\"Name\":\"a|b\"}", File.ReadAllText(InSpool("Docs_b_b.json")));
    }

    [Fact]
    public async Task TitledMessageWithoutFilesSavesRawData()
    {
        Assert.True(await relay.Send(new { title = "Note", dataFields = new { Id = "7" }, rawData = "raw text" }));
        Assert.Equal("raw text", File.ReadAllText(InSpool("Note_7.txt")));
    }

    [Fact]
    public async Task TitledMessageRunsCommandWithDataField()
    {
        Assert.True(await relay.Send(new { title = "Run", dataFields = new { Text = "hello world", Out = InSpool("run.txt") } }));
        Assert.Equal("hello world", File.ReadAllText(InSpool("run.txt")));
    }

    [Fact]
    public async Task FileNamesFromTheServerStayInTheSpool()
    {
        // Without a check, Labels_x/../../Invoice_1_1.bin and Note_x/../../7.txt would resolve
        // from Spool up to the temporary root. That root's direct files must stay empty, and
        // GetFiles does not look into Spool.
        Assert.False(await relay.Send(new { printer = "Labels", title = "x/../../Invoice", copies = 1,
            dataFields = new { Order = "1" }, rawData = "AA==" }));
        Assert.False(await relay.Send(new { title = "Note", dataFields = new { Id = "x/../../7" }, rawData = "x" }));
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(relay.Spool)!));
    }

    [Theory]
    [InlineData("Nobody")]
    [InlineData("Muted")]
    public async Task TitledMessageWithoutEnabledHandlerIsRefused(string title)
    {
        var before = SpoolFiles();
        Assert.False(await relay.Send(new { title, dataFields = new { }, rawData = "x" }));
        Assert.Equal(before, SpoolFiles());
    }
}

public class ConnectionTests : Relay
{
    [Fact]
    public async Task GoodbyeDropsTheConnection()
    {
        (await Http.PostAsync("client/goodbye?reason=bye", null)).EnsureSuccessStatusCode();
        await Eventually(async () => await ConnectedClient() is null);
    }

    [Fact]
    public async Task StoppingTheHostDisconnects()
    {
        await StopClient();
        await Eventually(async () => await ConnectedClient() is null);
    }
}
