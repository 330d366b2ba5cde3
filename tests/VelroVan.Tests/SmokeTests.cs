using Avalonia.Headless.XUnit;
namespace VelroVan.Tests;
[Collection("Kafe")]
public class SmokeTests
{
    [AvaloniaFact]
    public async Task Starts()
    {
        var services = await App.StartAsync();
        Assert.NotNull(ViewLocator.MainVm);
    }
}
