using Xunit;

namespace LorvoTix.Tests;

public class HostTests
{
    [Fact]
    public void Start_LoadsHostAndModules()
    {
        string output = Game.Run("state");
        Assert.Contains("FarmHouse", output);
    }
}
