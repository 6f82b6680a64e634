using System.Diagnostics;
using Xunit;

namespace Tests;

public class ExampleStartTests
{
    /// <summary>The example host in a process of its own: the licence stand-in refuses the plugin.</summary>
    [Fact]
    public void Start_ShowsLicenceErrorAndTickErrors()
    {
        // The argument 3 becomes the host's wait in seconds before it disposes the plugin.
        var start = new ProcessStartInfo("dotnet", "Example.dll 3")
            { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true };
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
        Assert.Contains("Для плагина CloseDeliveriesPlugin нет лицензии с id: 21016318", output);
        Assert.Contains("Непредвиденная ошибка при попытке закрыть заказ CloseDeliveriesPlugin", output);
        Assert.DoesNotContain("успешно", output);
    }
}
