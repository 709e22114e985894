using Xunit;

namespace LanleRel.Tests;

[Collection("Host")]
public class PluginTests
{
    [Fact]
    public void AboutAndHelpRunFromTheCommandLine()
    {
        string output = HostSession.Run("2DNEWABOUT", "2DHELP");
        Assert.Contains("Run 2DHELP for available commands.", output);
        Assert.Contains("2DCHECKUPDATE", output);
    }
}
