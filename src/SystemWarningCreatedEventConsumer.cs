using Nop.Services.Events;
using Nop.Web.Areas.Admin.Models.Common;

namespace MelveVo.Plugin.Payments.SwishPayment;

public class SystemWarningCreatedEventConsumer : IConsumer<SystemWarningCreatedEvent>
{
    private readonly TestDataPlugin _pluginTest;

    public SystemWarningCreatedEventConsumer(TestDataPlugin pluginTest)
    {
        _pluginTest = pluginTest;
    }

    /// <summary>
    /// Check whether to show license warnings on dashboard
    /// </summary>
    /// <param name="eventMessage">Event message</param>
    /// <returns>A task that represents the asynchronous operation</returns>
    public async Task HandleEventAsync(SystemWarningCreatedEvent eventMessage)
    {
        var message = await _pluginTest.GetMessageAboutLicenceAsync();
        if (string.IsNullOrEmpty(message))
            return;

        //add warning message
        eventMessage.SystemWarnings.Add(new SystemWarningModel
        {
            Level = SystemWarningLevel.CopyrightRemovalKey,
            Text = PluginLog.SystemName + TokenApp.asd() + message,
            DontEncode = true
        });
    }
}
