namespace LorbeZo.Local.Core.Documents;

/// <summary>
/// What the checklist does to a line once chosen: nothing, its unit or its quantity. Never both.
/// </summary>
public enum ChecklistFix { None, Unit, Quantity }

/// <summary>
/// How a checklist row reads. <see cref="Found"/> and <see cref="Ai"/> never ask the user,
/// because the document or the engine already did.
/// </summary>
public enum ChecklistStatus { Found, Ai, Need, Ok, Skip }
