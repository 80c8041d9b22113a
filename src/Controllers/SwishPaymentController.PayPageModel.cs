/*
 * Helpers behind the pay page. They render the page with no-cache headers, assemble its model from
 * the order, the pending Swish payment and the settings, resolve which customer a GUID refers to,
 * look up localized strings, and read a callback's raw request body up to a length cap.
 */
using MelveVo.Plugin.Payments.SwishPayment.Domain;
using MelveVo.Plugin.Payments.SwishPayment.Helpers;
using MelveVo.Plugin.Payments.SwishPayment.Models;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Data;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Web.Framework.Controllers;
using Nop.Services.Security;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Payments.SwishPayment.Controllers;

public partial class SwishPaymentController : BasePaymentController
{
	private async Task<IActionResult> PaymentInfoViewAsync(PayModel model)
	{
		// Sets no-cache headers before rendering, so each visit builds the shown status anew.
		SetNoCacheHeaders();
		return View(await ResolveViewPathHelper.GetViewPathAsync("PaymentInfo"), model);
	}

	private async Task<PayModel> PrepareModelAsync(Customer customer, Guid orderGuid, Order order, SwishPaymentSettings settings, SwishPendingPayment pending)
	{
		var customerGuid = customer.CustomerGuid;

		// The mode follows from whether the order exists: no order means AfterPayment. Every link
		// carries the customer and order GUIDs. The QR link also carries the pending id as v, so
		// its URL changes with each new request.
		var model = new PayModel
		{
			OrderGuid = orderGuid,
			CustomerGuid = customerGuid,
			Mode = order == null ? CreateOrderMode.AfterPayment : CreateOrderMode.BeforePayment,
			TestMode = settings.UseSandbox,
			ShowPhoneNumberField = settings.ShowPhoneNumberField,
			PollIntervalMs = SwishDefaults.StatusPollIntervalMs,
			Status = pending?.LastStatus ?? Services.SwishStatus.Unknown,
			StatusUrl = Url.RouteUrl(SwishDefaults.StatusRoute, new { customerGuid = customerGuid, orderGuid = orderGuid }, GetRequestProtocol()),
			UsePhoneUrl = Url.RouteUrl(SwishDefaults.UsePhoneRoute, new { customerGuid = customerGuid, orderGuid = orderGuid }, GetRequestProtocol()),
			CancelUrl = Url.RouteUrl(SwishDefaults.CancelHandlerRoute, new { customerGuid = customerGuid, orderGuid = orderGuid }, GetRequestProtocol()),
			ReturnUrl = BuildReturnUrl(customerGuid, orderGuid),
			RetryUrl = BuildPayUrl(customerGuid, orderGuid),
			QrUrl = Url.RouteUrl(SwishDefaults.QrRoute, new { customerGuid = customerGuid, orderGuid = orderGuid, v = pending?.Id }, GetRequestProtocol()),
		};

		// The back link leads to the order details when there is an order, otherwise to the home
		// page.
		if (order != null)
		{
			model.BackUrl = BuildOrderDetailsUrl(order.Id);
			model.BackText = await GetResourceAsync("MelveVo.Order.ProducInfo");
		}
		else
		{
			model.BackUrl = Url.RouteUrl("HomePage");
			model.BackText = await GetResourceAsync("Return.Home.Page");
		}

		var amount = 0m;
		if (pending != null)
		{
			model.IsECommerce = pending.IsECommerce;
			model.PayerAliasText = SwishPhoneHelper.Format(pending.PayerAlias);
			model.HasToken = !string.IsNullOrWhiteSpace(pending.Token);
			// The app link is built only when the pending request has a token. Both the token and
			// the return URL are escaped into the format.
			if (model.HasToken)
			{
				model.SwishAppUrl = string.Format(
					SwishDefaults.SwishAppUrlFormat,
					Uri.EscapeDataString(pending.Token),
					Uri.EscapeDataString(model.ReturnUrl));
			}
			// Rounded down and never negative: an expiry 90.7 s away gives 90, and a past expiry
			// gives 0.
			model.ExpiresInSeconds = Math.Max(0, (int)Math.Floor((pending.ExpiresOnUtc - DateTime.UtcNow).TotalSeconds));
			amount = SwishTextHelper.ParseAmount(pending.Amount);
		}
		// Falls back to the order total converted to SEK when the pending amount is missing, zero
		// or negative. A failed conversion is logged and leaves the amount at 0.
		if (amount <= 0 && order != null)
		{
			try { amount = await _swishPaymentManager.OrderTotalInSekAsync(order); }
			catch (Exception ex) { await _logger.ErrorAsync($"Swish pay page: the total of order {order.Id} could not be converted to SEK: {ex.Message}", ex); amount = 0m; }
		}

		var sekCurrency = await _swishPaymentManager.GetSekCurrencyAsync();
		var language = await _workContext.GetWorkingLanguageAsync();

		// Without a SEK currency record, the amount is formatted by the helper with a literal "
		// SEK" suffix.
		model.AmountText = sekCurrency != null
			? await _priceFormatter.FormatPriceAsync(amount, true, sekCurrency, language.Id, true, false)
			: SwishTextHelper.FormatAmount(amount) + " SEK";

		return model;
	}

	private async Task<(Customer Customer, bool Changed)> GetCustomerAsync(Guid customerGuid)
	{
		var currentCustomer = await _workContext.GetCurrentCustomerAsync();
		// A match with the current customer returns Changed false. An unknown GUID returns null,
		// also with Changed false.
		if (currentCustomer?.CustomerGuid == customerGuid)
			return (currentCustomer, false);

		var customer = await _customerService.GetCustomerByGuidAsync(customerGuid);
		if (customer == null)
			return (null, false);

		if (_showDebugInfo)
		{
			await LogDebugAsync($"Swish payment page switching customer from {currentCustomer?.Id} to {customer.Id}");
		}

		return (customer, true);
	}

	private async Task<string> GetResourceAsync(string resource)
	{
		return await _localizationService.GetResourceAsync(resource);
	}

	private async Task<string> ReadRawBodyAsync()
	{
		// The body is decoded as UTF-8 and read in chunks of 4096 characters.
		using var reader = new StreamReader(Request.Body, Encoding.UTF8);
		var chars = new char[4096];
		var sb = new StringBuilder();
		while (true)
		{
			var read = await reader.ReadAsync(chars, 0, chars.Length);
			if (read <= 0)
				break;
			sb.Append(chars, 0, read);
			// The cap is checked after each append, so the result can exceed the cap by up to 4095
			// characters. A shorter body is returned whole.
			if (sb.Length >= SwishDefaults.CallbackMaxBodyLength)
				break;
		}
		return sb.ToString();
	}
}
