namespace LorbeZo.Local.Infrastructure.Data;

public enum DuplicateDecision
{
    KeepBoth,
    NotDuplicate
}
