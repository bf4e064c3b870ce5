namespace LorbeZo.Local.Core.Catalog;

/// <summary>What a cost item is.</summary>
public enum ItemKind { Material, Labor, Equipment, Transport, Fee }

/// <summary>How a price is stated on the offer.</summary>
public enum PriceType { Fixed, From, Individual }

/// <summary>Whether a catalogue entry is goods or a service.</summary>
public enum ProductKind { Product, Service }
