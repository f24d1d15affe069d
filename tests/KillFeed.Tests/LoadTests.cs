using Xunit;

namespace KillFeed.Tests;

public sealed class LoadTests : GameTest
{
    public LoadTests(GameFixture fixture) : base(fixture) { }

    [Fact]
    public void F9PreviewDrawsCardsAndNumbers()
    {
        Play("key F9", "wait 2");
        Assert.Contains(Labels, l => l.Contains("大壮"));
        Assert.Contains(Labels, l => l.Contains("小白"));
    }
}
