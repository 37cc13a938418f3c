using Galvotec.Updater;

namespace Galvotec.Tests.Updater;

public sealed class UpdaterCliTests
{
    [Fact]
    public async Task SelfTestRunsAndPasses()
    {
        Assert.Equal(0, await UpdaterCli.RunAsync(["selftest"]));
    }
}
