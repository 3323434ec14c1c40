namespace BeldeRa.Services;

/// <summary>Resultado de una operación del sistema, para mostrarle éxito o error al usuario.</summary>
public sealed class OpResult
{
    public bool Ok { get; private set; }
    public string Message { get; private set; } = "";

    /// <summary>
    /// The setters are private: a result is only created through Success or Fail and never changes
    /// afterwards.
    /// </summary>
    public static OpResult Success(string message) => new() { Ok = true, Message = message };
    public static OpResult Fail(string message) => new() { Ok = false, Message = message };
}
