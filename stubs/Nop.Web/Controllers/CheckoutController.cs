// Stand-in for the nopCommerce host: the checkout steps a payment plug-in takes part in (method, payment info, confirm, completed).
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Http.Extensions;
using Nop.Services.Common;
using Nop.Services.Orders;
using Nop.Services.Payments;

namespace Nop.Web.Controllers;

[Route("checkout")]
public class CheckoutController(IWorkContext workContext, IStoreContext storeContext, IShoppingCartService shoppingCartService,
    IOrderTotalCalculationService orderTotalCalculationService, IPaymentPluginManager paymentPluginManager, IPaymentService paymentService,
    IGenericAttributeService genericAttributeService, IOrderProcessingService orderProcessingService, IOrderService orderService) : StoreControllerBase
{
    private const string PaymentInfoSessionKey = "OrderPaymentInfo";

    private async Task<IList<ShoppingCartItem>> GetCartAsync() =>
        await shoppingCartService.GetShoppingCartAsync(await workContext.GetCurrentCustomerAsync(),
            ShoppingCartType.ShoppingCart, (await storeContext.GetCurrentStoreAsync()).Id);

    private async Task<IPaymentMethod> GetSelectedPaymentMethodAsync()
    {
        var systemName = await genericAttributeService.GetAttributeAsync<string>(await workContext.GetCurrentCustomerAsync(),
            NopCustomerDefaults.SelectedPaymentMethodAttribute, (await storeContext.GetCurrentStoreAsync()).Id);
        var paymentMethod = await paymentPluginManager.LoadPluginBySystemNameAsync(systemName);
        return paymentPluginManager.IsPluginActive(paymentMethod) ? paymentMethod : null;
    }

    [HttpGet("", Name = "Checkout")]
    public async Task<IActionResult> Index() =>
        RedirectToRoute((await GetCartAsync()).Any() ? "CheckoutPaymentMethod" : "ShoppingCart");

    [HttpGet("paymentmethod", Name = "CheckoutPaymentMethod")]
    public async Task<IActionResult> PaymentMethod()
    {
        var cart = await GetCartAsync();
        if (!cart.Any())
            return RedirectToRoute("ShoppingCart");
        var methods = new List<(IPaymentMethod Method, decimal Fee, string Description)>();
        foreach (var method in await paymentPluginManager.LoadActivePluginsAsync(await workContext.GetCurrentCustomerAsync()))
            if (!await method.HidePaymentMethodAsync(cart))
                methods.Add((method, await paymentService.GetAdditionalHandlingFeeAsync(cart, method.PluginDescriptor.SystemName),
                    await method.GetPaymentMethodDescriptionAsync()));
        return View(methods);
    }

    [HttpPost("paymentmethod")]
    public async Task<IActionResult> SelectPaymentMethod(string paymentMethod)
    {
        await genericAttributeService.SaveAttributeAsync(await workContext.GetCurrentCustomerAsync(),
            NopCustomerDefaults.SelectedPaymentMethodAttribute, paymentMethod, (await storeContext.GetCurrentStoreAsync()).Id);
        var method = await GetSelectedPaymentMethodAsync();
        if (method == null || await method.HidePaymentMethodAsync(await GetCartAsync()))
            return RedirectToRoute("CheckoutPaymentMethod");
        if (!method.SkipPaymentInfo && method.PaymentMethodType != PaymentMethodType.Button)
            return RedirectToRoute("CheckoutPaymentInfo");
        await HttpContext.Session.SetAsync(PaymentInfoSessionKey, new ProcessPaymentRequest());
        return RedirectToRoute("CheckoutConfirm");
    }

    [HttpGet("paymentinfo", Name = "CheckoutPaymentInfo")]
    public async Task<IActionResult> PaymentInfo()
    {
        var method = await GetSelectedPaymentMethodAsync();
        return method == null ? RedirectToRoute("CheckoutPaymentMethod") : View(method);
    }

    [HttpPost("paymentinfo")]
    public async Task<IActionResult> EnterPaymentInfo(IFormCollection form)
    {
        var method = await GetSelectedPaymentMethodAsync();
        if (method == null)
            return RedirectToRoute("CheckoutPaymentMethod");
        var warnings = await method.ValidatePaymentFormAsync(form);
        if (warnings.Any())
        {
            ViewBag.Warnings = warnings;
            return View("PaymentInfo", method);
        }
        await HttpContext.Session.SetAsync(PaymentInfoSessionKey, await method.GetPaymentInfoAsync(form));
        return RedirectToRoute("CheckoutConfirm");
    }

    [HttpGet("confirm", Name = "CheckoutConfirm")]
    public async Task<IActionResult> Confirm()
    {
        var cart = await GetCartAsync();
        var method = await GetSelectedPaymentMethodAsync();
        if (!cart.Any() || method == null)
            return RedirectToRoute("ShoppingCart");
        ViewBag.Total = (await orderTotalCalculationService.GetShoppingCartTotalAsync(cart)).shoppingCartTotal;
        return View(method);
    }

    [HttpPost("confirm")]
    public async Task<IActionResult> ConfirmOrder()
    {
        var method = await GetSelectedPaymentMethodAsync();
        var request = await HttpContext.Session.GetAsync<ProcessPaymentRequest>(PaymentInfoSessionKey);
        if (method == null)
            return RedirectToRoute("CheckoutPaymentMethod");
        if (request == null)
            return RedirectToRoute("CheckoutPaymentInfo");
        request.StoreId = (await storeContext.GetCurrentStoreAsync()).Id;
        request.CustomerId = (await workContext.GetCurrentCustomerAsync()).Id;
        request.PaymentMethodSystemName = method.PluginDescriptor.SystemName;
        var result = await orderProcessingService.PlaceOrderAsync(request);
        if (!result.Success)
        {
            Notify(result.Errors);
            return RedirectToRoute("CheckoutConfirm");
        }
        await HttpContext.Session.RemoveAsync(PaymentInfoSessionKey);
        // The plug-in is called directly here; nopCommerce goes through
        // IPaymentService.PostProcessPaymentAsync, which returns without calling the plug-in when
        // the order is already paid.
        await method.PostProcessPaymentAsync(new PostProcessPaymentRequest { Order = result.PlacedOrder });
        if (Response.Headers.Location.Count > 0)
            return new EmptyResult();
        return RedirectToRoute("CheckoutCompleted", new { orderId = result.PlacedOrder.Id });
    }

    [HttpGet("completed/{orderId:int?}", Name = "CheckoutCompleted")]
    public async Task<IActionResult> Completed(int? orderId)
    {
        var customer = await workContext.GetCurrentCustomerAsync();
        var order = orderId.HasValue ? await orderService.GetOrderByIdAsync(orderId.Value)
            : (await orderService.GetAllOrdersAsync(customer.Id)).FirstOrDefault();
        if (order == null || order.CustomerId != customer.Id)
            return RedirectToRoute("Homepage");
        return View(order);
    }
}
