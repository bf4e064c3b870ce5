/*
 * Exception type that only passes a message string to its base.
 */
namespace LorbeZo.Local.Infrastructure.Documents;

public sealed class OfferFormatException : Exception
{
    public OfferFormatException(string message) : base(message)
    {
    }
}
