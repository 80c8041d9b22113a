/*
 * Defines an exception type that adds no state beyond its message and inner exception.
 */
namespace MelveVo.Plugin.Payments.SwishPayment.Services;

public class NoFoundOrderException : Exception
{
    public NoFoundOrderException() { }

    public NoFoundOrderException(string message) : base(message) { }

    /// <summary>
    /// Keeps the causing exception available through InnerException.
    /// </summary>
    public NoFoundOrderException(string message, Exception err) : base(message, err) { }
}
