/*
 * Holds the view models for the Swish payment page. PayModel carries the order, URLs, countdown
 * and polling settings to the view. StatusModel is the JSON shape of a status payload, with lower
 * camel-case keys.
 */
using Newtonsoft.Json;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Payments.SwishPayment.Models
{
	public record PayModel : BaseNopModel
	{
		public Guid OrderGuid { get; set; }
		public Guid CustomerGuid { get; set; }
		public Domain.CreateOrderMode Mode { get; set; }
		public bool IsECommerce { get; set; }
		public string? PayerAliasText { get; set; }
		public bool HasToken { get; set; }
		public string? SwishAppUrl { get; set; }
		public string? QrUrl { get; set; }
		public string? StatusUrl { get; set; }
		public string? UsePhoneUrl { get; set; }
		public string? CancelUrl { get; set; }
		public string? ReturnUrl { get; set; }
		public string? RetryUrl { get; set; }
		public string? BackUrl { get; set; }
		public string? BackText { get; set; }
		public string? AmountText { get; set; }
		public int ExpiresInSeconds { get; set; }
		public bool ShowPhoneNumberField { get; set; }

		public string? Status { get; set; }
		public string? ErrorCode { get; set; }
		public string? ErrorMessage { get; set; }
		public bool IsUncertain { get; set; }
		public bool TestMode { get; set; }
		/// <summary>
		/// This value is in milliseconds, while ExpiresInSeconds is in seconds.
		/// </summary>
		public int PollIntervalMs { get; set; }

		/// <summary>
		/// This is true only when ErrorMessage has visible text. An ErrorCode alone, or a message
		/// of only spaces, leaves it false.
		/// </summary>
		public bool IsFailed => !string.IsNullOrWhiteSpace(ErrorMessage);
	}

	public class StatusModel
	{
		/// <summary>
		/// The JsonProperty names fix the JSON keys, so renaming these properties does not change
		/// the JSON.
		/// </summary>
		[JsonProperty("status")]
		public string? Status { get; set; }

		[JsonProperty("errorCode")]
		public string? ErrorCode { get; set; }

		[JsonProperty("message")]
		public string? Message { get; set; }

		[JsonProperty("redirectUrl")]
		public string? RedirectUrl { get; set; }

		[JsonProperty("expiresInSeconds")]
		public int ExpiresInSeconds { get; set; }

		[JsonProperty("uncertain")]
		public bool Uncertain { get; set; }
	}

}
