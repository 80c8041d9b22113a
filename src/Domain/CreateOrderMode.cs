/*
 * Order-creation modes; the view component adds a start-payment URL only in AfterPayment.
 */
namespace MelveVo.Plugin.Payments.SwishPayment.Domain;

public enum CreateOrderMode
{
    BeforePayment = 0,
    AfterPayment = 2
}
