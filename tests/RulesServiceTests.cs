/*
 * Tests the plug-in's rules against a seeded RulesHost: conversion to SEK, how a fetched Swish
 * payment updates an order, the status cache, the wording of refund errors, the payment message,
 * the installed error texts, the refused operations and the trial licence. Each test builds its
 * own host and reads the results back through fresh scopes from the order and setting services, so
 * the assertions see what was saved rather than objects held in memory. Tests that reach Swish
 * pass a ScriptedSwishApi and check how many calls it received. The Payment and OrderAsync helpers
 * build a SEK payment request carrying Reference and a pending SEK order numbered 1001.
 */
using MelveVo.Plugin.Payments.SwishPayment;
using MelveVo.Plugin.Payments.SwishPayment.Domain;
using MelveVo.Plugin.Payments.SwishPayment.Domain.Api;
using MelveVo.Plugin.Payments.SwishPayment.Helpers;
using MelveVo.Plugin.Payments.SwishPayment.Services;
using MelveVo.Plugin.Payments.SwishPayment.Components;
using MelveVo.Plugin.Payments.SwishPayment.Models;
using Microsoft.AspNetCore.Mvc.ViewComponents;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Xunit;

namespace SwishPayment.Tests;

[Collection("Rules host")]
public class RulesServiceTests
{
    /// <summary>
    /// Every scripted payment carries this reference; a settled order is expected to store it as
    /// CaptureTransactionId, and the refund test sets it as the capture id.
    /// </summary>
    private const string Reference = "5D59DA1B1632424E874DDB219AD54597";

    /// <summary>
    /// With EUR as primary and SEK at 11.2, 10 becomes 112.00, and at 11.23456 it becomes 112.3456,
    /// rounded to 112.35. A SEK order at rate 11 uses its own rate (110.00), while an EUR order
    /// falls back to the store's rate (112.00). With SEK as primary, a SEK order at rate 0.5 still
    /// expects 10.00, not 5 or 20.
    /// </summary>
    [Theory]
    [InlineData("SEK", 0, null, 0, 199.995, 200.00)]
    [InlineData("EUR", 11.2, null, 0, 10, 112.00)]
    [InlineData("EUR", 11.23456, null, 0, 10, 112.35)]
    [InlineData("EUR", 11.2, "SEK", 11, 10, 110.00)]
    [InlineData("EUR", 11.2, "EUR", 1, 10, 112.00)]
    [InlineData("SEK", 0, "SEK", 0.5, 10, 10.00)]
    public async Task Amounts_convert_to_SEK_at_the_orders_rate_or_the_stores(string primary, double sekRate, string orderCurrency, double orderRate, double amount, double sek)
    {
        // The SEK rate is passed only when the primary currency is not SEK, which matches how
        // SeedAsync adds its second currency.
        await using var host = await new RulesHost().SeedAsync(primary, primary == "SEK" ? null : (decimal)sekRate);
        var manager = host.Get<ISwishPaymentManager>();

        // A row without an order currency goes through ToSekAsync; otherwise an unsaved Order
        // carries the currency and the rate.
        var converted = orderCurrency == null
            ? await manager.ToSekAsync((decimal)amount)
            : await manager.OrderAmountInSekAsync((decimal)amount, new Order { CustomerCurrencyCode = orderCurrency, CurrencyRate = (decimal)orderRate });

        Assert.Equal((decimal)sek, converted);
    }

    [Fact]
    public async Task Amounts_are_refused_without_a_SEK_currency()
    {
        await using var host = await new RulesHost().SeedAsync("EUR");

        // With EUR as primary and no rate given, no SEK currency exists to convert into.
        await Assert.ThrowsAsync<SwishException>(() => host.Get<ISwishPaymentManager>().ToSekAsync(10m));
    }

    /// <summary>
    /// An amount of 100 in SEK, or with no currency, settles silently; 100.007 settles with a
    /// tolerance note; 90 SEK or 100 EUR throws, leaves the order pending and adds a manual-review
    /// note.
    /// </summary>
    [Theory]
    [InlineData(100, 100, "SEK", true, null)]
    [InlineData(100, 100, null, true, null)]
    [InlineData(100, 100.007, "SEK", true, "within rounding tolerance")]
    [InlineData(100, 90, "SEK", false, "Manual review is required")]
    [InlineData(100, 100, "EUR", false, "Manual review is required")]
    public async Task A_paid_payment_settles_the_order_only_when_its_amount_matches(double total, double amount, string currency, bool settled, string note)
    {
        await using var host = await new RulesHost().SeedAsync();
        var order = await OrderAsync(host, (decimal)total);
        var payment = Payment(SwishStatus.Paid, null, (decimal)amount, currency);

        // The task is started once, so the same call can either be awaited or be handed to
        // ThrowsAsync.
        var check = host.Get<ISwishPaymentManager>().CheckPaymentAsync(payment, order);
        if (settled)
            await check;
        else
            await Assert.ThrowsAsync<NopException>(() => check);

        // Reloaded through a new scope so that the assertions see the saved row.
        order = await host.Get<IOrderService>().GetOrderByIdAsync(order.Id);
        Assert.Equal(settled ? PaymentStatus.Paid : PaymentStatus.Pending, order.PaymentStatus);
        Assert.Equal(settled ? Reference : null, order.CaptureTransactionId);
        var notes = await host.Get<IOrderService>().GetOrderNotesByOrderIdAsync(order.Id);
        // Without an expected note, the test asserts that no note mentions "Swish amount"; with
        // one, it asserts that some note contains it.
        Assert.Equal(note != null, notes.Any(n => n.Note.Contains(note ?? "Swish amount")));
    }

    /// <summary>
    /// A DECLINED payment adds no note and sets no result. A PAID payment whose id differs from the
    /// order's authorization adds one comparison note. ERROR RF07 on the order's own payment stores
    /// "ERROR:RF07" with one note, and DS24 adds a second note about the uncertain code.
    /// </summary>
    [Theory]
    [InlineData("DECLINED", null, "", null, 0, null)]
    [InlineData("PAID", null, "other", null, 1, "comparison failed")]
    [InlineData("ERROR", "RF07", "own", "ERROR:RF07", 1, "with status ERROR")]
    [InlineData("ERROR", "DS24", "own", "ERROR:DS24", 2, "uncertain error code")]
    public async Task Unpaid_or_foreign_payments_leave_the_order_unpaid_and_DS24_is_flagged(string status, string code, string existing, string result, int notes, string note)
    {
        await using var host = await new RulesHost().SeedAsync();
        var payment = Payment(status, code, 100m, "SEK");
        // "own" makes the payment's id the order's authorization id, "other" uses a different new
        // UUID, and an empty string leaves it null.
        var order = await OrderAsync(host, 100m, existing == "own" ? payment.Id : existing == "other" ? SwishUuid.NewInstructionUuid() : null);

        await host.Get<ISwishPaymentManager>().CheckPaymentAsync(payment, order);

        var saved = await host.Get<IOrderService>().GetOrderByIdAsync(order.Id);
        Assert.Equal(PaymentStatus.Pending, saved.PaymentStatus);
        Assert.Equal(result, saved.AuthorizationTransactionResult);
        // The authorization id has to come back unchanged in every row.
        Assert.Equal(order.AuthorizationTransactionId, saved.AuthorizationTransactionId);
        var saidNotes = await host.Get<IOrderService>().GetOrderNotesByOrderIdAsync(order.Id);
        Assert.Equal(notes, saidNotes.Count);
        // On failure, the message lists every saved note.
        Assert.True(note == null || saidNotes.Any(n => n.Note.Contains(note)), string.Join(" | ", saidNotes.Select(n => n.Note)));
    }

    /// <summary>
    /// A second read within the interval returns the cached CREATED with one call. After 2100 ms,
    /// or with bypass, it calls again and gets PAID. A bypass that meets a 429 keeps CREATED after
    /// two calls, and a PAID first read is not fetched again even with bypass.
    /// </summary>
    [Theory]
    [InlineData("CREATED", false, false, 0, 1, "CREATED")]
    [InlineData("CREATED", false, false, 2100, 2, "PAID")]
    [InlineData("CREATED", true, false, 0, 2, "PAID")]
    [InlineData("CREATED", true, true, 0, 2, "CREATED")]
    [InlineData("PAID", true, false, 0, 1, "PAID")]
    public async Task Status_reads_within_the_poll_interval_come_from_the_cache(string first, bool bypass, bool rateLimited, int waitMs, int calls, string second)
    {
        var api = new ScriptedSwishApi();
        await using var host = await new RulesHost(api).SeedAsync();
        // The pending payment is never saved; the last assertion expects the manager to write
        // LastStatus onto this same object.
        var pending = new SwishPendingPayment { Id = SwishUuid.NewInstructionUuid(), OrderGuid = Guid.NewGuid(), StoreId = 1, CreatedOnUtc = DateTime.UtcNow };
        api.Answers.Enqueue(() => new SwishPaymentRequest { Id = pending.Id, Status = first });
        api.Answers.Enqueue(rateLimited ? () => throw ScriptedSwishApi.Error(429, null) : () => new SwishPaymentRequest { Id = pending.Id, Status = SwishStatus.Paid });
        var manager = host.Get<ISwishPaymentManager>();

        Assert.Equal(first, (await manager.GetStatusAsync(pending)).Status);
        await Task.Delay(waitMs);

        // The second read comes from a new scope, so the cache has to outlive the first manager.
        Assert.Equal(second, (await host.Get<ISwishPaymentManager>().GetStatusAsync(pending, bypass)).Status);
        Assert.Equal(calls, api.Calls);
        Assert.Equal(second, pending.LastStatus);
    }

    /// <summary>
    /// Each row expects the code's sentence followed by "code: message", with additional
    /// information in parentheses; RF02 has no sentence of its own. "FF08,RF09" queues two
    /// refusals, expects two calls and reports only RF09. A refund of 0.5 is refused before any
    /// call.
    /// </summary>
    [Theory]
    [InlineData(50, "RF08", null, "The refund is larger than what remains of the payment. RF08: Refused", 1)]
    [InlineData(50, "PA02", "amount", "Swish did not accept the refund details. (amount) PA02: Refused (amount)", 1)]
    [InlineData(50, "TM01", null, "Swish timed out. TM01: Refused", 1)]
    [InlineData(50, "RF02", null, "RF02: Refused", 1)]
    [InlineData(50, "FF08,RF09", null, "RF09: Refused", 2)]
    [InlineData(0.5, "", null, "Swish supports the minimum amount 1.00 SEK per transaction", 0)]
    public async Task A_refused_refund_reports_the_Swish_code_in_words(double amount, string codes, string info, string error, int calls)
    {
        var api = new ScriptedSwishApi();
        await using var host = await new RulesHost(api).SeedAsync();
        await host.ConfigureAsync();
        // An empty code string queues no answer, so any call would fail on the empty queue.
        foreach (var code in codes.Split(',', StringSplitOptions.RemoveEmptyEntries))
            api.Answers.Enqueue(() => throw ScriptedSwishApi.Error(422, code, info));
        var order = await OrderAsync(host, 100m);
        // These changes stay in memory and reach the processor only through the request object.
        order.CaptureTransactionId = Reference;
        order.PaymentStatus = PaymentStatus.Paid;

        var refund = await host.Get<SwishPaymentProcessor>().RefundAsync(new RefundPaymentRequest { Order = order, AmountToRefund = (decimal)amount, IsPartialRefund = true });

        // Trim is applied because the expected error texts leave out surrounding whitespace.
        Assert.Equal(error, Assert.Single(refund.Errors).Trim());
        Assert.Equal(calls, api.Calls);
    }

    /// <summary>
    /// Without a template the message is "Order 1001"; the {{OrderNumber}} placeholder is replaced
    /// with the order number.
    /// </summary>
    [Theory]
    [InlineData(null, "Order 1001")]
    [InlineData("Tack för order {{OrderNumber}}!", "Tack för order 1001!")]
    public async Task The_payment_message_names_the_order_in_what_Swish_accepts(string template, string message)
    {
        await using var host = await new RulesHost().SeedAsync();

        Assert.Equal(message, host.Get<ISwishPaymentManager>().BuildMessage(new SwishPaymentSettings { Message = template }, "1001"));
    }

    [Theory]
    [InlineData("RF07")]
    [InlineData("DS24")]
    [InlineData("BANKIDCL")]
    [InlineData("ACMT03")]
    [InlineData("BE18")]
    [InlineData("TM01")]
    [InlineData("FF10")]
    public async Task Each_Swish_error_code_shows_an_installed_text(string code)
    {
        await using var host = await new RulesHost().SeedAsync();
        var key = SwishStatus.ResourceKeyForStatus(SwishStatus.Error, code);

        // If the resource were missing, the lookup would give back the key itself, so a text
        // different from the key shows that one was installed.
        Assert.NotEqual(key, await host.Get<ILocalizationService>().GetResourceAsync(key));
    }

    [Fact]
    public async Task Capture_void_and_recurring_payments_are_refused()
    {
        await using var host = await new RulesHost().SeedAsync();
        var processor = host.Get<SwishPaymentProcessor>();

        Assert.Equal("Swish does not support direct capture", Assert.Single((await processor.CaptureAsync(new CapturePaymentRequest())).Errors));
        Assert.Equal("Void not supported by Swish", Assert.Single((await processor.VoidAsync(new VoidPaymentRequest())).Errors));
        Assert.Equal("Recurring payment not supported", Assert.Single((await processor.ProcessRecurringPaymentAsync(new ProcessPaymentRequest())).Errors));
        Assert.Equal("Recurring payment not supported", Assert.Single((await processor.CancelRecurringPaymentAsync(new CancelRecurringPaymentRequest())).Errors));
        Assert.False(processor.SupportCapture || processor.SupportVoid);
        Assert.Equal(RecurringPaymentType.NotSupported, processor.RecurringPaymentType);
    }

    /// <summary>
    /// With no stored trial start, or 29.9 days in, the status is Unregistered; after 30.1 days it
    /// is TrialExpired, even after a reinstall. A serial number gives ContactToSupport within the
    /// trial and TrialExpired after 400 days.
    /// </summary>
    [Theory]
    [InlineData(null, null, false, LicenseStatus.Unregistered)]
    [InlineData(29.9, null, false, LicenseStatus.Unregistered)]
    [InlineData(30.1, null, false, LicenseStatus.TrialExpired)]
    [InlineData(30.1, null, true, LicenseStatus.TrialExpired)]
    [InlineData(29.9, "SN-1234", false, LicenseStatus.ContactToSupport)]
    [InlineData(400.0, "SN-1234", false, LicenseStatus.TrialExpired)]
    public async Task The_trial_ends_after_30_days_and_nothing_registers_or_restarts_it(double? daysAgo, string serialNumber, bool reinstall, LicenseStatus status)
    {
        await using var host = await new RulesHost().SeedAsync();
        var settingService = host.Get<ISettingService>();
        if (daysAgo is double days)
            await settingService.SetSettingAsync("swishpayment.trialstartutc", DateTime.UtcNow.AddDays(-days).ToString("o"));
        var settings = await settingService.LoadSettingAsync<SwishPaymentSettings>();
        settings.SerialNumber = serialNumber;
        await settingService.SaveSettingAsync(settings);
        if (reinstall)
        {
            // Uninstalling and then installing again must not restart the trial.
            await host.Get<IPluginService>().UninstallPluginAsync(PluginLog.SystemName);
            await host.Get<IPluginService>().InstallPluginAsync(PluginLog.SystemName);
        }

        var licence = host.Get<TestDataPlugin>();
        Assert.Equal(status, await licence.GetLicenseStatusAsync());
        Assert.Contains(licence.GetTrialPeriodEnd(), await licence.GetMessageAboutLicenceAsync());
        // Renewal is always refused, and a newly resolved instance reports the same status.
        Assert.False(await licence.RenewTrialPeriodAsync());
        Assert.Equal(status, await host.Get<TestDataPlugin>().GetLicenseStatusAsync());

        // past the trial the checkout form shows the licence message instead of the payment form
        var form = ActivatorUtilities.CreateInstance<SwishPaymentViewComponent>(host.Get<IServiceProvider>());
        // The component is created with the host's provider and invoked directly, with no request,
        // to read its model.
        var model = (PaymentInfoModel)((ViewViewComponentResult)await form.InvokeAsync()).ViewData.Model;
        Assert.Equal(status == LicenseStatus.TrialExpired, model.Warnings.Contains(await licence.GetMessageAboutLicenceAsync()));
    }

    private static SwishPaymentRequest Payment(string status, string code, decimal amount, string currency) => new()
    {
        Id = SwishUuid.NewInstructionUuid(), Status = status, ErrorCode = code, Amount = amount, Currency = currency,
        PaymentReference = Reference, DatePaid = DateTime.UtcNow
    };

    /// <summary>
    /// The order is a pending SEK order at rate 1 for store 1 and customer 1; the insert assigns
    /// the Id that later reloads use.
    /// </summary>
    private static async Task<Order> OrderAsync(RulesHost host, decimal total, string authorization = null)
    {
        var order = new Order
        {
            OrderGuid = Guid.NewGuid(), CustomOrderNumber = "1001", StoreId = 1, CustomerId = 1, PaymentMethodSystemName = PluginLog.SystemName,
            CustomerCurrencyCode = "SEK", CurrencyRate = 1, OrderTotal = total, OrderStatus = OrderStatus.Pending,
            PaymentStatus = PaymentStatus.Pending, AuthorizationTransactionId = authorization, CreatedOnUtc = DateTime.UtcNow
        };
        await host.Get<IOrderService>().InsertOrderAsync(order);
        return order;
    }
}
