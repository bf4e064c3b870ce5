namespace LorbeZo.Local.Core.Pricing;

/// <summary>Whether a cost is billed by its contents or as a package.</summary>
public enum BillingBasis { Content, Package }
