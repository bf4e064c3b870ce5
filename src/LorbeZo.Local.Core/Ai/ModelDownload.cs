namespace LorbeZo.Local.Core.Ai;

/// <summary>The parts that keep models on this computer.</summary>
public enum ComponentKind { Engine, Model, OcrData, NativeLibrary }

/// <summary>The state the settings screen shows for a model file.</summary>
public enum ComponentState { NotInstalled, Downloading, Paused, Installed, Unverified, Corrupted }
