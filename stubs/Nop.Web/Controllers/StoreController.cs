// Stand-in for the nopCommerce host: home page, shopping cart, admin log-in and the customer's order page.
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Orders;
using Nop.Services.Catalog;
using Nop.Services.Customers;
using Nop.Services.Orders;
using Nop.Services.Payments;

namespace Nop.Web.Controllers;

public class StoreController(IWorkContext workContext, IStoreContext storeContext, IProductService productService,
    IShoppingCartService shoppingCartService, IOrderService orderService, ICustomerService customerService,
    IPaymentService paymentService, IPaymentPluginManager paymentPluginManager) : StoreControllerBase
{
    [HttpGet("", Name = "Homepage")]
    public async Task<IActionResult> Home()
    {
        ViewBag.Orders = await orderService.GetAllOrdersAsync((await workContext.GetCurrentCustomerAsync()).Id);
        return View(await productService.GetAllProductsAsync());
    }

    [HttpPost("addproducttocart/{productId:int}", Name = "AddProductToCart")]
    public async Task<IActionResult> AddToCart(int productId, int quantity = 1)
    {
        var product = await productService.GetProductByIdAsync(productId);
        if (product == null)
            return NotFound();
        Notify(await shoppingCartService.AddToCartAsync(await workContext.GetCurrentCustomerAsync(), product,
            ShoppingCartType.ShoppingCart, (await storeContext.GetCurrentStoreAsync()).Id, quantity));
        return RedirectToRoute("ShoppingCart");
    }

    [HttpGet("cart", Name = "ShoppingCart")]
    public async Task<IActionResult> Cart()
    {
        var cart = await shoppingCartService.GetShoppingCartAsync(await workContext.GetCurrentCustomerAsync(),
            ShoppingCartType.ShoppingCart, (await storeContext.GetCurrentStoreAsync()).Id);
        var lines = new List<(ShoppingCartItem Item, Product Product)>();
        foreach (var item in cart)
            lines.Add((item, await productService.GetProductByIdAsync(item.ProductId)));
        ViewBag.Warnings = await shoppingCartService.GetShoppingCartWarningsAsync(cart, null, false);
        return View(lines);
    }

    [HttpPost("cart/remove/{itemId:int}")]
    public async Task<IActionResult> RemoveFromCart(int itemId)
    {
        var cart = await shoppingCartService.GetShoppingCartAsync(await workContext.GetCurrentCustomerAsync());
        if (cart.FirstOrDefault(i => i.Id == itemId) is { } item)
            await shoppingCartService.DeleteShoppingCartItemAsync(item);
        return RedirectToRoute("ShoppingCart");
    }

    [HttpGet("login", Name = "Login")]
    public IActionResult Login() => View();

    [HttpPost("login")]
    public async Task<IActionResult> LoginAsAdmin()
    {
        // Signs in as the seeded customer named admin with no password check, whereas
        // nopCommerce's login validates the entered credentials.
        var admin = (await customerService.GetAllCustomersAsync()).First(c => c.Username == "admin");
        await workContext.SetCurrentCustomerAsync(admin);
        return RedirectToRoute("AdminHome");
    }

    [HttpPost("logout", Name = "Logout")]
    public async Task<IActionResult> Logout()
    {
        await workContext.SetCurrentCustomerAsync();
        return RedirectToRoute("Homepage");
    }

    [HttpGet("orderdetails/{orderId:int}", Name = "OrderDetails")]
    public async Task<IActionResult> OrderDetails(int orderId)
    {
        var customer = await workContext.GetCurrentCustomerAsync();
        var order = await orderService.GetOrderByIdAsync(orderId);
        var isAdmin = await customerService.IsAdminAsync(customer);
        // An administrator may open any customer's order here, whereas nopCommerce's public order
        // page allows only the order's own customer.
        if (order == null || order.Deleted || (order.CustomerId != customer.Id && !isAdmin))
            return Challenge();
        ViewBag.Items = await orderService.GetOrderItemsAsync(order.Id);
        ViewBag.Notes = await orderService.GetOrderNotesByOrderIdAsync(order.Id, isAdmin ? null : true);
        ViewBag.CanRePostPayment = order.CustomerId == customer.Id && await paymentService.CanRePostProcessPaymentAsync(order);
        return View(order);
    }

    // "Retry payment": the order's own customer pays a pending order again through its payment method's redirect
    [HttpPost("orderdetails/{orderId:int}/repostpayment")]
    public async Task<IActionResult> RePostPayment(int orderId)
    {
        var order = await orderService.GetOrderByIdAsync(orderId);
        if (order == null || order.Deleted || order.CustomerId != (await workContext.GetCurrentCustomerAsync()).Id)
            return Challenge();
        if (!await paymentService.CanRePostProcessPaymentAsync(order))
            return RedirectToRoute("OrderDetails", new { orderId });
        var method = await paymentPluginManager.LoadPluginBySystemNameAsync(order.PaymentMethodSystemName);
        await method.PostProcessPaymentAsync(new PostProcessPaymentRequest { Order = order });
        if (Response.Headers.Location.Count > 0)
            return new EmptyResult();
        return RedirectToRoute("OrderDetails", new { orderId });
    }
}
