namespace LorbeZo.Local.Core.Brand;

/// <summary>
/// Logo is the default that DocumentDesign.Header starts from.
/// </summary>
public enum HeaderLayout { Logo, Center, Band }

/// <summary>
/// What an image is for, so the logo, the cover and a section photo never have to be told apart by
/// being picked from a list twice: one part of an offer needs one kind of image, and a cover at
/// thumbnail size or a logo as the background is not what an offer is.
/// </summary>
public enum BrandAssetRole { None, Logo, Cover, SectionIllustration, ProductPhoto, SellerPhoto }

/// <summary>
/// One of the font sets the owner picks from instead of naming fonts.
/// </summary>
public enum DocumentFonts { Plex, Editorial, WarsawJournal }
