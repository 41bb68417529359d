/*
 * An exception for service failures that records whether the service was unreachable and which
 * HTTP status it returned. FriendlyMessage picks the user-facing text: a network message when
 * Offline, fixed texts for 401 and 429, otherwise the original Message. Because a 401 always shows
 * the wrong-credentials text, the "session expired" message thrown by the billing adapter is
 * replaced when read through FriendlyMessage.
 */
using System;

namespace Lanvetec.Infrastructure.Studio;

public sealed class StudioException : Exception
{
    public bool Offline { get; }
    public int StatusCode { get; }

    public StudioException(string message, bool offline = false, int statusCode = 0)
        : base(message)
    {
        Offline = offline;
        StatusCode = statusCode;
    }

    public string FriendlyMessage => Offline
        ? "暂时无法连接氡辰工作室服务，请检查网络后重试。"
        : StatusCode switch
        {
            401 => "账号或密码错误。",
            429 => "尝试次数过多，请稍后再试。",
            _ => Message,
        };
}
