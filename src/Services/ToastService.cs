/*
 * Raises Requested with a message and kind, leaving display to subscribers; the OpResult overload
 * maps Ok to Success and failure to Error.
 */
using System;

namespace BeldeRa.Services
{
    public sealed class ToastEventArgs : EventArgs
    {
        public string Message { get; set; }
        public ToastKind Kind { get; set; }
    }

    public sealed class ToastService
    {
        public event EventHandler<ToastEventArgs> Requested;

        public void Show(string message, ToastKind kind = ToastKind.Info)
        {
            // With no subscribers the call does nothing.
            Requested?.Invoke(this, new ToastEventArgs { Message = message, Kind = kind });
        }

        public void Show(OpResult r)
        {
            Show(r.Message, r.Ok ? ToastKind.Success : ToastKind.Error);
        }
    }
}
