namespace lorneNix.Tests;

public class SmokeTests
{
    [Fact]
    public void Window_is_created()
    {
        using var w = new MainWindow(Path.GetTempPath(), null);
        Assert.Equal("lorneNix", w.Text);
    }
}
