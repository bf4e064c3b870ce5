namespace LorbeZo.Local.Core.Pricing;

/// <summary>Ryzyko wyceny, które musi zatrzymać eksport/wysyłkę (decyzja użytkownika, ostrzeżenie).</summary>
public sealed class PricingException : Exception
{
    /// <summary>
    /// Takes only a message, so no inner exception can be attached.
    /// </summary>
    public PricingException(string message) : base(message)
    {
    }
}
