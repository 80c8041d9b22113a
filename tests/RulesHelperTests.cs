/*
 * Tests the plug-in's helper rules directly, without a store. They cover how shopper input and
 * amounts become what Swish accepts, how Swish statuses and error answers are read, and how the
 * per-order lock queues its callers. Each theory row pairs an input with the exact expected
 * result, so a row is a worked example of the rule, and null as the expected value means the input
 * is refused. The lock tests use Finishes, which races a task against a delay, to tell a lock that
 * is still waiting from one that has been granted.
 */
using MelveVo.Plugin.Payments.SwishPayment.Domain.Api;
using MelveVo.Plugin.Payments.SwishPayment.Helpers;
using MelveVo.Plugin.Payments.SwishPayment.Services;
using Xunit;

namespace SwishPayment.Tests;

public class RulesHelperTests
{
    /// <summary>
    /// Prefix that ResourceKeyForStatus puts before every key it returns.
    /// </summary>
    private const string Key = "MelveVo.Plugin.Payments.SwishPayment.";

    [Theory]
    [InlineData("070-123 45 67", null, "46701234567")]
    [InlineData("+46 70 123 45 67", null, "46701234567")]
    [InlineData("0046701234567", "SE", "46701234567")]
    [InlineData("+46 (0)70 123 45 67", null, "46701234567")]
    [InlineData("46701234567", null, "46701234567")]
    [InlineData("701234567", null, "46701234567")]
    [InlineData(" 0701234567 ", "se", "46701234567")]
    [InlineData("12345", null, null)]
    [InlineData("+46 70 123", null, null)]
    [InlineData("0701234567012345", null, null)]
    [InlineData("phone", null, null)]
    [InlineData("", null, null)]
    public void Phone_numbers_become_the_payer_alias_or_are_refused(string input, string country, string alias)
    {
        // Every accepted form ends up as 46 followed by the nine digits. For example, "+46 (0)70
        // 123 45 67" loses the (0) and the spaces, and "701234567" gets 46 put in front. Too few
        // digits, 16 digits, letters or an empty string give null.
        Assert.Equal(alias, SwishPhoneHelper.Normalize(input, country));
    }

    [Theory]
    [InlineData("Order #123", "Order 123")]
    [InlineData("Café & Crème", "Cafe Creme")]
    [InlineData("a_b/c\\d–e", "a-b-c-d-e")]
    [InlineData("Blåbär: 2 st!", "Blåbär: 2 st!")]
    [InlineData("line1\n\tline2", "line1 line2")]
    [InlineData("Tack för ordern 😊", "Tack för ordern")]
    [InlineData("###", null)]
    [InlineData(" \t ", null)]
    [InlineData("aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa bbbb", "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa")]
    [InlineData("xxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxx", "xxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxx")]
    public void Messages_keep_only_what_Swish_accepts_within_50_characters(string text, string message)
    {
        // "Café & Crème" becomes "Cafe Creme": accents are folded and the & is dropped without
        // leaving two spaces. Swedish å, ä and ö, the colon and ! are kept, while _, / and \
        // become hyphens. An emoji is dropped along with the space before it. Text left empty
        // gives null, and longer text is cut to 50 characters with no space left at the end.
        Assert.Equal(message, SwishTextHelper.SanitizeMessage(text));
    }

    [Theory]
    [InlineData("Order 12/3", "Order123")]
    [InlineData(" ABC-123_x ", "ABC-123x")]
    [InlineData("ÅÄÖ", null)]
    [InlineData("1234567890123456789012345678901234567890", "12345678901234567890123456789012345")]
    public void References_keep_letters_digits_and_hyphens_within_35_characters(string text, string reference)
    {
        // References are stricter than messages: "Order 12/3" becomes "Order123", the underscore
        // is dropped rather than turned into a hyphen, ÅÄÖ leaves nothing and gives null, and 40
        // digits are cut to 35.
        Assert.Equal(reference, SwishTextHelper.SanitizeReference(text));
    }

    [Theory]
    [InlineData("10.005", "10.01")]
    [InlineData("-10.005", "-10.01")]
    [InlineData("199", "199.00")]
    [InlineData("0.004", "0.00")]
    public void Amounts_go_to_Swish_with_two_decimals_rounded_half_away_from_zero(string amount, string text)
    {
        var value = decimal.Parse(amount, System.Globalization.CultureInfo.InvariantCulture);
        Assert.Equal(text, SwishTextHelper.FormatAmount(value));
        // Midpoints round away from zero: 10.005 gives 10.01 and -10.005 gives -10.01, while 0.004
        // gives 0.00. ParseAmount reads the formatted text back to the same rounded value.
        Assert.Equal(Math.Round(value, 2, MidpointRounding.AwayFromZero), SwishTextHelper.ParseAmount(text));
    }

    [Theory]
    [InlineData("PAID", null, true, true, false, "Status.Paid")]
    [InlineData(" paid ", null, true, true, false, "Status.Paid")]
    [InlineData("DECLINED", null, true, false, true, "Status.Declined")]
    [InlineData("ERROR", "RF07", true, false, true, "Error.Code.RF07")]
    [InlineData("error", "bankidcl", true, false, true, "Error.Code.BANKIDCL")]
    [InlineData("ERROR", "DS24", true, false, true, "Error.Code.DS24")]
    [InlineData("ERROR", "TM01", true, false, true, "Error.Unknown")]
    [InlineData("ERROR", null, true, false, true, "Error.Unknown")]
    [InlineData("CREATED", null, false, false, false, "Status.Pending")]
    [InlineData(null, null, false, false, false, "Status.Pending")]
    public void Statuses_are_final_paid_or_failed_and_name_their_message(string status, string code, bool final, bool paid, bool failure, string key)
    {
        // Status text is matched ignoring case and surrounding spaces. PAID, DECLINED and ERROR
        // are final, while CREATED and null are still pending.
        Assert.Equal(final, SwishStatus.IsFinal(status));
        Assert.Equal(paid, SwishStatus.IsPaid(status));
        Assert.Equal(failure, SwishStatus.IsFailure(status));
        // Only the code DS24, in any case, is uncertain, even though its ERROR status still counts
        // as a final failure.
        Assert.Equal(code?.ToUpperInvariant() == "DS24", SwishStatus.IsUncertain(code));
        // A known code names its own key in upper case (bankidcl gives Error.Code.BANKIDCL), an
        // unknown code such as TM01 or no code gives Error.Unknown, and a status that is not final
        // gives Status.Pending.
        Assert.Equal(Key + key, SwishStatus.ResourceKeyForStatus(status, code));
    }

    [Theory]
    [InlineData(422, new[] { "", "RF07" }, "rf07", "RF07", "Refused (info) RF07: Refused (info)")]
    [InlineData(422, new[] { "FF08", "RP03" }, "RP03", "FF08", "FF08: Refused (info) RP03: Refused (info)")]
    [InlineData(429, new string[0], "RF07", null, "Too many requests to Swish. Please wait a moment and try again.")]
    [InlineData(418, new string[0], "RF07", null, "Swish returned an unexpected error (HTTP 418).")]
    public void Swish_errors_give_their_first_code_and_a_text(int status, string[] codes, string asked, string first, string message)
    {
        // A null entry is put at the front of every error list, and the first row also carries an
        // empty code, so FirstErrorCode and Message must get past both.
        var errors = codes.Select(c => new SwishError { ErrorCode = c, ErrorMessage = "Refused", AdditionalInformation = "info" }).Prepend(null).ToList();
        var exception = new SwishException(status, errors);

        Assert.Equal(first, exception.FirstErrorCode);
        // HasCode matches any code in the list ignoring case, such as "rf07" against RF07 or the
        // second code RP03, and is false when there are none.
        Assert.Equal(codes.Length > 0, exception.HasCode(asked));
        // Row two joins every error as "code: text (info)". A 429 or another status with no errors
        // gets a fixed text, and the latter names the HTTP status, e.g. 418.
        Assert.Equal(message, exception.Message);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Order_lock_serialises_holders_of_one_order_only(bool sameOrder)
    {
        var order = Guid.NewGuid();
        var first = await SwishOrderLock.LockAsync(order);
        var second = SwishOrderLock.LockAsync(sameOrder ? order : Guid.NewGuid());

        // A lock on the same order must still be waiting after 300 ms, while a lock on another
        // order must be granted within 5 s.
        Assert.Equal(!sameOrder, await Finishes(second, sameOrder ? 300 : 5000));
        first.Dispose();
        Assert.True(await Finishes(second, 5000));
        (await second).Dispose();
    }

    [Fact]
    public async Task Order_lock_survives_a_timed_out_waiter_and_a_second_dispose()
    {
        var order = Guid.NewGuid();
        var first = await SwishOrderLock.LockAsync(order);
        // A 50 ms wait while the order is held ends in TimeoutException rather than a grant.
        await Assert.ThrowsAsync<TimeoutException>(() => SwishOrderLock.LockAsync(order, 50));

        first.Dispose();
        // The waiter that timed out holds no place in the queue, so the next caller gets the lock
        // as soon as first is released.
        var second = await SwishOrderLock.LockAsync(order, 1000);
        // Disposing first a second time must not release the hold that second now has, so third
        // keeps waiting below.
        first.Dispose();
        var third = SwishOrderLock.LockAsync(order);

        Assert.False(await Finishes(third, 300));
        second.Dispose();
        Assert.True(await Finishes(third, 5000));
        (await third).Dispose();
    }

    /// <summary>
    /// True when the task completes before the delay. The task is not cancelled, so a later
    /// Finishes on it can still see it complete.
    /// </summary>
    private static async Task<bool> Finishes(Task task, int ms) => await Task.WhenAny(task, Task.Delay(ms)) == task;
}
