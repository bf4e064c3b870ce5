namespace LorbeZo.Local.Core.Clients;

/// <summary>Whether a client is a private person or a company.</summary>
public enum ClientKind { Person, Company }
