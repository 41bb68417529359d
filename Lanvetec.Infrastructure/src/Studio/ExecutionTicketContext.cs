/*
 * Keeps a ticket, feature code and reference id for each async flow through AsyncLocal. Begin
 * replaces the values, Clear drops them, and BeginScope replaces them until its handle is
 * disposed, which restores the earlier value.
 */
using System;
using System.Threading;

namespace Lanvetec.Infrastructure.Studio;

public static class ExecutionTicketContext
{
    private static readonly AsyncLocal<ExecutionTicketHolder> _current = new();

    /// <summary>
    /// When nothing is set, this returns a new empty holder on each read, so changes made to it are
    /// not stored.
    /// </summary>
    public static ExecutionTicketHolder Current => _current.Value ?? new ExecutionTicketHolder();

    public static void Begin(string ticket, string featureCode, string referenceId)
    {
        _current.Value = new ExecutionTicketHolder
        {
            Ticket = ticket ?? "",
            FeatureCode = featureCode ?? "",
            ReferenceId = referenceId ?? ""
        };
    }

    public static void Clear()
    {
        _current.Value = null!;
    }

    public static IDisposable BeginScope(string ticket, string featureCode, string referenceId)
    {
        // This is captured before Begin overwrites it, so nested scopes unwind in reverse order.
        var previous = _current.Value;
        Begin(ticket ?? "", featureCode ?? "", referenceId ?? "");
        return new TicketScope(previous);
    }

    private sealed class TicketScope : IDisposable
    {
        private readonly ExecutionTicketHolder _previous;

        public TicketScope(ExecutionTicketHolder previous)
        {
            _previous = previous;
        }

        public void Dispose()
        {
            _current.Value = _previous;
        }
    }
}
