// Example host: does the host terminal's part of starting the plugin, against the stand-in terminal
// and licence service in stubs/. Usage: dotnet run --project example -- SECONDS
using System.Reflection;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Exceptions;

var terminal = new InMemoryTerminal();
var pluginAssembly = Assembly.Load("Get.Front.AutomaticallyCloseDeliveries");
// The terminal has a plugin read its own config beside its DLL.
AppDomain.CurrentDomain.SetData("APP_CONFIG_FILE", pluginAssembly.Location + ".config");
var pluginType = pluginAssembly.GetTypes().Single(t => typeof(IFrontPlugin).IsAssignableFrom(t));
var licensed = LicenseService.IsLicensed(pluginType.GetCustomAttribute<PluginLicenseModuleIdAttribute>().ModuleId);
PluginContext.Log = terminal;
PluginContext.Operations = licensed ? terminal : RefusedService.Wrap<IOperationService>(terminal);
PluginContext.Notifications = licensed ? terminal : RefusedService.Wrap<INotificationService>(terminal);
var plugin = (IFrontPlugin)Activator.CreateInstance(pluginType);
Thread.Sleep(TimeSpan.FromSeconds(int.Parse(args[0])));
plugin.Dispose();

/// <summary>What an unlicensed plugin gets of a host service: every call but the messages throws.</summary>
public class RefusedService : DispatchProxy
{
    private object service;

    public static T Wrap<T>(T service) where T : class
    {
        var proxy = Create<T, RefusedService>();
        ((RefusedService)(object)proxy).service = service;
        return proxy;
    }

    protected override object Invoke(MethodInfo method, object[] args) => method.Name.EndsWith("Message")
        ? method.Invoke(service, args)
        : throw new LicenseRestrictionException("The plugin has no licence");
}
