/*
 * Holds an envelope with an optional Detail of status, reason and message strings, plus two
 * exceptions that store a reason or a code next to the message.
 */
namespace Lanvetec.Infrastructure.Payment;

public sealed class BlockedEnvelope
{
    public BlockedDetail? Detail { get; set; }
}

public sealed class BlockedDetail
{
    /// <summary>
    /// Each string defaults to "", so an unset value reads as empty rather than null.
    /// </summary>
    public string Status { get; set; } = "";

    public string Reason { get; set; } = "";

    public string Message { get; set; } = "";
}

public sealed class PaymentBlockedException : Exception
{
    public string Reason { get; }

    /// <summary>
    /// Reason is stored in its own property, separate from the base exception message.
    /// </summary>
    public PaymentBlockedException(string reason, string message) : base(message)
    {
        Reason = reason;
    }
}

public sealed class PaymentApiException : Exception
{
    public string Code { get; }

    public PaymentApiException(string code, string message) : base(message)
    {
        Code = code;
    }
}
