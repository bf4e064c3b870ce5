namespace LorbeZo.Local.Core.Sources;

/// <summary>Whether a proposal has been put into the offer, or taken back out.</summary>
public enum ApplicationState { Pending, Applied, Undone }

/// <summary>What a proposal made from a source changes in the offer.</summary>
public enum ProposalKind { Line, Field, Content, Info }

/// <summary>The form a source came in.</summary>
public enum SourceFormat { Pdf, Image, Docx, Text, Markdown, WebPage }

/// <summary>Whether a source is a file or a link.</summary>
public enum SourceKind { File, Web }

/// <summary>Why a web page could not be read.</summary>
public enum WebCaptureFailure { Blocked, LoginRequired, Challenge, Empty, NotFound, Timeout, Network }
