namespace LorbeZo.Local.Infrastructure.Settings;

/// <summary>The result of moving the documents folder: the new folder, how many files were copied, whether data already there was taken over.</summary>
public sealed record DocumentsMove(string Path, int CopiedFiles, bool UsedExistingData);

/// <summary>The documents folder cannot be moved to the chosen place; the message is for the user.</summary>
public sealed class DocumentsLocationException(string message) : Exception(message);
