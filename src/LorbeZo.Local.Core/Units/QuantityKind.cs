namespace LorbeZo.Local.Core.Units;

/// <summary>What kind of quantity a unit measures; two units can convert only between the same kind.</summary>
public enum QuantityKind { Count, Length, Area, Volume, Mass, Time, Set, Service, Package }
