// Stand-in for the nopCommerce host: base of the host's page controllers (each visitor is a customer with a Swedish address).
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Messages;

namespace Nop.Web.Controllers;

[AutoValidateAntiforgeryToken]
public abstract class StoreControllerBase : Controller
{
    protected T Service<T>() => HttpContext.RequestServices.GetRequiredService<T>();

    protected void Notify(IEnumerable<string> errors)
    {
        foreach (var error in errors)
            Service<INotificationService>().ErrorNotification(error);
    }

    public override async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        var customer = await Service<IWorkContext>().GetCurrentCustomerAsync();
        // Each visitor without a billing address gets a fixed Swedish address here, whereas
        // nopCommerce leaves a guest's addresses empty until checkout.
        if (customer.BillingAddressId == null)
            await EnsureAddressAsync(HttpContext.RequestServices, customer, $"customer{customer.Id}@example.se");
        await base.OnActionExecutionAsync(context, next);
    }

    public static async Task EnsureAddressAsync(IServiceProvider provider, Customer customer, string email)
    {
        var sweden = await provider.GetRequiredService<ICountryService>().GetCountryByTwoLetterIsoCodeAsync("SE");
        var address = new Address
        {
            FirstName = "Sven", LastName = "Svensson", Email = email, CountryId = sweden.Id, City = "Stockholm",
            Address1 = "Drottninggatan 1", ZipPostalCode = "111 51", PhoneNumber = "070-123 45 67"
        };
        await provider.GetRequiredService<IAddressService>().InsertAddressAsync(address);
        customer.Email = email;
        customer.BillingAddressId = customer.ShippingAddressId = address.Id;
        await provider.GetRequiredService<ICustomerService>().UpdateCustomerAsync(customer);
    }
}
