using System.Diagnostics;

public class LauncherStartTests
{
    [Fact]
    public void UnknownOptionAndBadTimeoutAreRefusedWithTheirMessages()
    {
        Assert.Contains("Use --help", Assert.Throws<ArgumentException>(() => Options.Parse(["--url", "x"])).Message);
        Assert.Equal("Startup timeout must be between 1 and 3600 seconds.",
            Assert.Throws<ArgumentException>(() => Options.Parse(["--startup-timeout", "0"])).Message);
    }
}
