/*
 * Adds a license warning for this plugin to the admin system-warning list whenever the system
 * warning event is raised. The handler builds a TestDataPlugin, checks its expiry first and then
 * its registration, and turns the first failing check into a localized message. When neither check
 * fails, it adds nothing.
 */
using System.Threading.Tasks;
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Web.Areas.Admin.Models.Common;
using MelveVo.Plugin.Payments.SquareWebPayments;
namespace MelveVo.Plugin.Payments.SquareWebPayments
{
    /// <summary>
    /// Represents system warning creation event consumer
    /// </summary>
    public class SystemWarningCreatedEventConsumer : IConsumer<SystemWarningCreatedEvent>
    {
        #region Fields

        private readonly ILocalizationService _localizationService;

        #endregion

        #region Ctor

        public SystemWarningCreatedEventConsumer(ILocalizationService localizationService)
        {
            _localizationService = localizationService;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Handle system warning creation event
        /// </summary>
        /// <param name="eventMessage">Event message</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        public async Task HandleEventAsync(SystemWarningCreatedEvent eventMessage)
        {
            // Stays empty when neither check below sets it, which makes the handler return before
            // adding a warning.
            var warningMessage = string.Empty;

            var for_test=new MelveVo.Plugin.Payments.SquareWebPayments.TestDataPlugin();
            // Expiry is checked before registration, so an expired and unregistered plugin reports
            // only the expired message.
            if (for_test.IsExpired)
            {
                warningMessage = await _localizationService.GetResourceAsync("Plugins.Payments.SquareWebPayments.License.IsExpired");              
            }
            else if (!for_test.IsRegisted)
            {
                warningMessage = await _localizationService.GetResourceAsync("Plugins.Payments.SquareWebPayments.License.NoRegisted");
            }


            if (string.IsNullOrEmpty(warningMessage))
                return;

            // The plugin's system name goes in front of the message so the warning shows which
            // plugin it concerns.
            eventMessage.SystemWarnings.Add(new SystemWarningModel
            {
                Level = SystemWarningLevel.Warning,
                Text = PluginLog.SystemName + " " + warningMessage,
                DontEncode = true
            });
        }
        #endregion
    }
}
