/*
 * Raises the Requested event with a message and a kind for whatever view subscribes; if nothing is
 * subscribed, the message is dropped.
 */
using System;

namespace BeldeRa.Services
{
    public sealed class ToastEventArgs : EventArgs
    {
        public string Message { get; set; }
        public ToastKind Kind { get; set; }
    }

    /// <summary>Notificaciones dentro de la ventana. Lo escucha la vista principal.</summary>
    public sealed class ToastService
    {
        public event EventHandler<ToastEventArgs> Requested;

        public void Show(string message, ToastKind kind = ToastKind.Info)
            => Requested?.Invoke(this, new ToastEventArgs { Message = message, Kind = kind });

        /// <summary>
        /// A successful result shows as Success and a failed one as Error, keeping the result's own
        /// message.
        /// </summary>
        public void Show(OpResult r) => Show(r.Message, r.Ok ? ToastKind.Success : ToastKind.Error);
    }
}
