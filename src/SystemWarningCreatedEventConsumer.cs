/*
 * Adds one licence warning to the admin system warnings when TestDataPlugin returns a message. An
 * empty or null message adds nothing.
 */
using System.Threading.Tasks;
using Nop.Services.Events;
using Nop.Web.Areas.Admin.Models.Common;

namespace MelveVo.Plugin.Payments.BarionPayment;

public class SystemWarningCreatedEventConsumer : IConsumer<SystemWarningCreatedEvent>
{
    private readonly TestDataPlugin _plugin;

    public SystemWarningCreatedEventConsumer(TestDataPlugin plugin)
    {
        _plugin = plugin;
    }

    public async Task HandleEventAsync(SystemWarningCreatedEvent eventMessage)
    {
        var message = await _plugin.GetMessageAboutLicenceAsync();
        if (string.IsNullOrEmpty(message))
        {
            return;
        }

        // The text joins PluginLog.SystemName, a decoded string and the message, and DontEncode
        // lets it be shown without encoding.
        eventMessage.SystemWarnings.Add(
            new SystemWarningModel
            {
                Level = SystemWarningLevel.CopyrightRemovalKey,
                Text = PluginLog.SystemName + StringDecoder.Decode("U5WT5Tq3daGcho_8", 62036) + message,
                DontEncode = true
            });
    }
}
