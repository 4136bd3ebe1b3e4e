/*
 * Emits the chatbot script tag into a storefront widget zone for the current store, or emits empty
 * content. Per-store settings decide whether anything renders: the widget needs to be enabled and
 * have an API key and a chatbot slug. When the plugin option and the store's cookie-law warning
 * are both on, it also needs the current customer's cookie-consent attribute for this store to be
 * true. Any exception becomes empty output, with logging throttled through SyncState, so a failure
 * here never breaks the page.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ViewComponents;
using Nop.Core;
using Nop.Core.Domain;
using Nop.Core.Domain.Customers;
using Nop.Plugin.Misc.BrariNor.Services;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Logging;
using Nop.Web.Framework.Components;

namespace Nop.Plugin.Misc.BrariNor.Components
{
    public class BrariNorWidgetViewComponent : NopViewComponent
    {
        private readonly ISettingService _settingService;
        private readonly IStoreContext _storeContext;
        private readonly IWorkContext _workContext;
        private readonly IGenericAttributeService _genericAttributeService;
        private readonly StoreInformationSettings _storeInformationSettings;
        private readonly ILogger _logger;

        public BrariNorWidgetViewComponent(ISettingService settingService, IStoreContext storeContext,
            IWorkContext workContext, IGenericAttributeService genericAttributeService,
            StoreInformationSettings storeInformationSettings, ILogger logger)
        {
            _settingService = settingService;
            _storeContext = storeContext;
            _workContext = workContext;
            _genericAttributeService = genericAttributeService;
            _storeInformationSettings = storeInformationSettings;
            _logger = logger;
        }

        /// <summary>
        /// Settings are loaded per store on every call, so each store in a multi-store install gets
        /// its own key, slug and enable flag.
        /// </summary>
        public async Task<IViewComponentResult> InvokeAsync(string widgetZone, object additionalData)
        {
            try
            {
                var store = await _storeContext.GetCurrentStoreAsync();
                var settings = await _settingService.LoadSettingAsync<BrariNorSettings>(store.Id);
                // A missing key or slug disables the widget exactly like the enable flag, and
                // returns blank content rather than an error.
                if (!settings.Enabled || string.IsNullOrWhiteSpace(settings.ApiKey) || string.IsNullOrWhiteSpace(settings.ChatbotSlug))
                    return Empty();

                // Consent is only consulted when both flags are set; with either off, every
                // visitor gets the script.
                if (settings.DisableForUsersNotAcceptingCookieConsent && _storeInformationSettings.DisplayEuCookieLawWarning)
                {
                    var customer = await _workContext.GetCurrentCustomerAsync();
                    var consented = await _genericAttributeService.GetAttributeAsync<bool>(customer,
                        NopCustomerDefaults.EuCookieLawAcceptedAttribute, store.Id);
                    if (!consented) return Empty();
                }

                var baseUrl = string.IsNullOrWhiteSpace(settings.ApiBaseUrl)
                    ? BrariNorDefaults.DefaultApiBaseUrl
                    : settings.ApiBaseUrl;
                // Trimming trailing slashes makes a configured URL with or without a final slash
                // join the script path the same way.
                baseUrl = baseUrl.TrimEnd('/');

                // Each attribute value is HTML-encoded so quotes or angle brackets in settings
                // cannot end the attribute early; data-key carries the value WebhookClient.SiteId
                // derives from the API key.
                var encoder = System.Text.Encodings.Web.HtmlEncoder.Default;
                var tag = "<script src=\"" + encoder.Encode(baseUrl + BrariNorDefaults.WidgetScriptPath)
                    + "\" data-key=\"" + encoder.Encode(WebhookClient.SiteId(settings.ApiKey))
                    + "\" data-chatbot=\"" + encoder.Encode(settings.ChatbotSlug)
                    + "\" data-platform=\"nopcommerce\" defer></script>";

                return new HtmlContentViewComponentResult(new HtmlString(tag));
            }
            catch (Exception ex)
            {
                // At most one error is logged per ten-minute window under the "widget-render" key,
                // so a broken setting does not write a log entry on every page view.
                if (SyncState.ShouldLog("widget-render", TimeSpan.FromMinutes(10)))
                {
                    // The nested try keeps a failing logger from escaping the catch block, which
                    // would turn the blank widget into a page error.
                    try { await _logger.ErrorAsync("BrariNor: widget render failed (suppressed on storefront)", ex); }
                    catch { }
                }
                return Empty();
            }
        }

        private static IViewComponentResult Empty() => new HtmlContentViewComponentResult(HtmlString.Empty);
    }
}
