// Stand-in for the nopCommerce host: the admin pages a payment plug-in needs (plug-ins, orders and refunds, system warnings, log).
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Nop.Services.Events;
using ILogger = Nop.Services.Logging.ILogger;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Models.Common;

namespace Nop.Web.Controllers;

[Route("admin")]
public class AdminController(IPermissionService permissionService, IPluginService pluginService, IOrderService orderService,
    IOrderProcessingService orderProcessingService, INotificationService notificationService, IEventPublisher eventPublisher,
    ILogger logger) : StoreControllerBase
{
    public override async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        // Only the admin-panel permission is checked here, for every action; nopCommerce's admin
        // pages also check per-area permissions such as managing orders or plug-ins.
        if (!await permissionService.AuthorizeAsync(StandardPermissionProvider.AccessAdminPanel))
            context.Result = RedirectToRoute("Login");
        else
            await base.OnActionExecutionAsync(context, next);
    }

    [HttpGet("", Name = "AdminHome")]
    public IActionResult Index() =>
        View(pluginService.GetPluginDescriptors(false)
            .Select(d => (d, d.Installed ? d.Instance<IPlugin>(HttpContext.RequestServices).GetConfigurationPageUrl() : null)).ToList());

    [HttpPost("plugin/install")]
    public async Task<IActionResult> Install(string systemName)
    {
        // The plug-in is installed at once here, whereas nopCommerce's admin only marks it for
        // installation and installs it after the application restarts.
        await pluginService.InstallPluginAsync(systemName);
        notificationService.SuccessNotification($"{systemName} installed");
        return RedirectToRoute("AdminHome");
    }

    [HttpPost("plugin/uninstall")]
    public async Task<IActionResult> Uninstall(string systemName)
    {
        await pluginService.UninstallPluginAsync(systemName);
        notificationService.SuccessNotification($"{systemName} uninstalled");
        return RedirectToRoute("AdminHome");
    }

    [HttpGet("orders", Name = "AdminOrders")]
    public async Task<IActionResult> Orders() => View(await orderService.GetAllOrdersAsync());

    [HttpPost("order/{id:int}/refund")]
    public async Task<IActionResult> Refund(int id, decimal? amount)
    {
        var order = await orderService.GetOrderByIdAsync(id);
        // only the "Refund" button sends no amount: a partial refund's amount must be a number above zero
        if (Request.Form.ContainsKey("amount") && !(amount > 0))
        {
            notificationService.ErrorNotification("The refund amount must be a number above zero.");
            return RedirectToRoute("OrderDetails", new { orderId = id });
        }
        var errors = amount > 0 ? await orderProcessingService.PartiallyRefundAsync(order, amount.Value) : await orderProcessingService.RefundAsync(order);
        Notify(errors);
        if (!errors.Any())
            notificationService.SuccessNotification("Refunded");
        return RedirectToRoute("OrderDetails", new { orderId = id });
    }

    [HttpGet("warnings", Name = "AdminWarnings")]
    public async Task<IActionResult> Warnings()
    {
        var warningEvent = new SystemWarningCreatedEvent();
        await eventPublisher.PublishAsync(warningEvent);
        return View(warningEvent.SystemWarnings);
    }

    [HttpGet("log", Name = "AdminLog")]
    public async Task<IActionResult> Log() => View(await logger.GetAllLogsAsync());

    [HttpPost("log/clear")]
    public async Task<IActionResult> ClearLog()
    {
        await logger.ClearLogAsync();
        return RedirectToRoute("AdminLog");
    }
}
