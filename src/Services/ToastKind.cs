/*
 * Enumeration of toast notification kinds: info, success or error.
 */
namespace BeldeRa.Services
{
    public enum ToastKind { Info, Success, Error }
}
