/*
 * Maps the plugin's URLs to actions on the SwishPayment controller when nopCommerce builds its
 * endpoint routes. The two callback routes Swish calls are left without the language prefix. Every
 * browser-facing route gets the store's language route pattern in front. Route names and URL
 * templates come from SwishDefaults, so a route can be looked up by its name elsewhere.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Nop.Web.Framework.Mvc.Routing;
using Nop.Web.Infrastructure;

namespace MelveVo.Plugin.Payments.SwishPayment;

public class RouteProvider : BaseRouteProvider, IRouteProvider {
    /// <summary>
    /// Registers ten routes, each pairing a SwishDefaults name and template with one controller
    /// action. Only the Callback and RefundCallback templates carry an {identifier} segment.
    /// </summary>
    public void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder) {
        // The language pattern from the base provider is put before each browser-facing URL. The
        // slash added on the next line keeps it apart from the "Plugins/SwishPayment/..." template
        // that follows.
        var prefix = GetLanguageRoutePattern();
        prefix += "/";

        //callback
        endpointRouteBuilder.MapControllerRoute(
            SwishDefaults.CallbackRoute, SwishDefaults.CallbackUrl,
            new {
                controller = "SwishPayment",
                action = "Callback",
            });

        // Like the payment callback, the refund callback is registered without the language
        // prefix. The URL Swish calls stays the same whatever the visitor's language.
        endpointRouteBuilder.MapControllerRoute(
            SwishDefaults.RefundCallbackRoute, SwishDefaults.RefundCallbackUrl,
            new {
                controller = "SwishPayment",
                action = "RefundCallback",
            });

        //redirect handler (browser redirect back from Swish app)
        endpointRouteBuilder.MapControllerRoute(
            SwishDefaults.RedirectHandlerRoute, prefix + SwishDefaults.RedirectHandlerUrl,
            new {
                controller = "SwishPayment",
                action = "RedirectHandler",
            });

        //start payment
        endpointRouteBuilder.MapControllerRoute(
            SwishDefaults.StartPaymentRoute, prefix + SwishDefaults.StartPaymentUrl,
            new {
                controller = "SwishPayment",
                action = "StartPayment",
            });

        //pay
        endpointRouteBuilder.MapControllerRoute(
            SwishDefaults.PayRoute, prefix + SwishDefaults.PayUrl,
            new {
                controller = "SwishPayment",
                action = "Pay",
            });

        //status poll
        endpointRouteBuilder.MapControllerRoute(
            SwishDefaults.StatusRoute, prefix + SwishDefaults.StatusUrl,
            new {
                controller = "SwishPayment",
                action = "Status",
            });

        //switch to phone number
        endpointRouteBuilder.MapControllerRoute(
            SwishDefaults.UsePhoneRoute, prefix + SwishDefaults.UsePhoneUrl,
            new {
                controller = "SwishPayment",
                action = "UsePhone",
            });

        //qr code
        endpointRouteBuilder.MapControllerRoute(
            SwishDefaults.QrRoute, prefix + SwishDefaults.QrUrl,
            new {
                controller = "SwishPayment",
                action = "QrCode",
            });

        //return handler
        endpointRouteBuilder.MapControllerRoute(
            SwishDefaults.ReturnHandlerRoute, prefix + SwishDefaults.ReturnHandlerUrl,
            new {
                controller = "SwishPayment",
                action = "ReturnHandler",
            });

        //cancel handler
        endpointRouteBuilder.MapControllerRoute(
            SwishDefaults.CancelHandlerRoute, prefix + SwishDefaults.CancelHandlerUrl,
            new {
                controller = "SwishPayment",
                action = "CancelHandler",
            });
    }

    /// <summary>
    /// The value the route registrar uses to order this provider among the other route providers.
    /// </summary>
    public int Priority => -100;
}
