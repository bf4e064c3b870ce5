/*
 * Turns SVG text into an inert SVG string and counts what it removed. The text is parsed with DTDs
 * skipped and no resolver, and the root must be an svg element. Processing instructions are then
 * dropped and a snapshot of the element tree is walked. The walk removes forbidden elements, SMIL
 * animations that target handlers or references, on* attributes, non-local href/src values, remote
 * CSS url() and @import, and javascript: values. The three counters are returned with the root
 * element serialized again.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace LorbeZo.Local.Infrastructure.Brand;

/// <summary>Removes scripting and external resources from an SVG before it enters the app.</summary>
public static partial class SvgSanitizer
{
    /// <summary>
    /// Matched by local name, ignoring case and namespace; removing one also removes its whole
    /// subtree.
    /// </summary>
    private static readonly HashSet<string> ForbiddenElements = new(StringComparer.OrdinalIgnoreCase)
    {
        "script", "foreignObject", "iframe", "embed", "object", "audio", "video", "handler", "listener"
    };

    private static readonly HashSet<string> ReferenceAttributes = new(StringComparer.OrdinalIgnoreCase)
    {
        "href", "src"
    };

    /// <summary>Produces an inert image: no scripting, no network fetches.</summary>
    public static SvgSanitizeResult Sanitize(string text)
    {
        XDocument document;
        try
        {
            // With DTDs ignored and no resolver, parsing does not load external DTDs or entities.
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Ignore,
                XmlResolver = null,
                MaxCharactersFromEntities = 0,
            };
            using var reader = XmlReader.Create(new StringReader(text), settings);
            document = XDocument.Load(reader, LoadOptions.None);
        }
        catch (XmlException exception)
        {
            // Parser failures reach callers as InvalidDataException, the same type as the non-SVG
            // case below.
            throw new InvalidDataException($"Plik SVG jest uszkodzony ({exception.Message}).", exception);
        }

        // Only the local name is checked, so an svg root in any namespace passes.
        if (document.Root is not { Name.LocalName: "svg" } root)
        {
            throw new InvalidDataException("Plik nie jest obrazem SVG.");
        }

        var removedElements = 0;
        var removedAttributes = 0;
        // An external DOCTYPE counts as one removed reference because only the root element is
        // written back out.
        var removedReferences = text.Contains("<!DOCTYPE", StringComparison.OrdinalIgnoreCase)
            && ExternalDtd().IsMatch(text)
            ? 1
            : 0;

        foreach (var instruction in document.DescendantNodes().OfType<XProcessingInstruction>().ToList())
        {
            instruction.Remove(); // <?xml … stylesheet?> can reference remote CSS
        }

        foreach (var element in root.DescendantsAndSelf().ToList())
        {
            // ToList snapshotted the tree, so descendants of an element removed earlier still come
            // up here; they no longer have root as an ancestor.
            if (element != root && !element.Ancestors().Contains(root))
            {
                continue; // removed together with a forbidden parent
            }

            if (ForbiddenElements.Contains(element.Name.LocalName))
            {
                removedElements++;
                element.Remove();
                continue;
            }

            // SMIL animation can write event handlers or external targets (`<animate attributeName="onload">`).
            if (element.Name.LocalName is "animate" or "set" or "animateTransform" or "animateMotion")
            {
                // Example: animate with attributeName="xlink:href" is removed because StripPrefix
                // yields href, while attributeName="fill" is kept.
                var attributeName = (string?)element.Attribute("attributeName");
                if (attributeName is not null
                    && (attributeName.StartsWith("on", StringComparison.OrdinalIgnoreCase)
                        || ReferenceAttributes.Contains(StripPrefix(attributeName))))
                {
                    removedElements++;
                    element.Remove();
                    continue;
                }
            }

            foreach (var attribute in element.Attributes().ToList())
            {
                var name = attribute.Name.LocalName;
                if (name.StartsWith("on", StringComparison.OrdinalIgnoreCase))
                {
                    removedAttributes++;
                    attribute.Remove();
                    continue;
                }

                // href="#grad" and a data:image/png;base64 value stay; any other target, including
                // a relative file name, is removed.
                if (ReferenceAttributes.Contains(name) && !IsLocalReference(attribute.Value))
                {
                    removedReferences++;
                    attribute.Remove();
                    continue;
                }

                // Any attribute containing url( is cleaned too; fill="url(#g)" is left unchanged
                // and falls through to the javascript: check.
                if (name == "style" || CssUrl().IsMatch(attribute.Value))
                {
                    var cleaned = CleanCss(attribute.Value, out var cleanedText);
                    if (cleaned > 0)
                    {
                        removedReferences += cleaned;
                        attribute.Value = cleanedText;
                        continue;
                    }
                }

                if (attribute.Value.Contains("javascript:", StringComparison.OrdinalIgnoreCase))
                {
                    removedAttributes++;
                    attribute.Remove();
                }
            }

            // Assigning Value replaces the style element's content with the cleaned text.
            if (element.Name.LocalName == "style")
            {
                var cleaned = CleanCss(element.Value, out var cleanedText);
                if (cleaned > 0)
                {
                    removedReferences += cleaned;
                    element.Value = cleanedText;
                }
            }
        }

        var output = new StringBuilder();
        var settingsOut = new XmlWriterSettings { OmitXmlDeclaration = true, Indent = false };
        using (var writer = XmlWriter.Create(output, settingsOut))
        {
            // Writing only the root drops the XML declaration, the DOCTYPE and anything outside
            // the root element.
            root.WriteTo(writer);
        }

        return new SvgSanitizeResult(output.ToString(), removedElements, removedAttributes, removedReferences);
    }

    private static string StripPrefix(string name) =>
        name.Contains(':', StringComparison.Ordinal)
            ? name[(name.IndexOf(':', StringComparison.Ordinal) + 1)..]
            : name;

    private static bool IsLocalReference(string value)
    {
        var reference = value.Trim();
        // `#id` is fine; a bare image must be embedded (data:URI), never fetched.
        return reference.StartsWith('#') || EmbeddedRaster().IsMatch(reference);
    }

    /// <summary>Strips <c>@import</c> statements and remote <c>url()</c>s; reports each one.</summary>
    private static int CleanCss(string css, out string cleaned)
    {
        var removed = 0;
        cleaned = CssImport().Replace(css, _ =>
        {
            removed++;
            return "";
        });
        cleaned = CssUrl().Replace(cleaned, match =>
        {
            var target = match.Groups["target"].Value.Trim('\'', '"', ' ');
            if (IsLocalReference(target))
            {
                return match.Value;
            }

            removed++;
            return "none";
        });
        return removed;
    }

    /// <summary>
    /// Only these four raster types count as embedded, so data:image/svg+xml is treated as remote.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("^data:image/(png|jpeg|gif|webp);base64,", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
    private static partial Regex EmbeddedRaster();

    [System.Text.RegularExpressions.GeneratedRegex(@"@import[^;]*;?", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
    private static partial Regex CssImport();

    /// <summary>
    /// The target runs up to the first closing parenthesis.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"url\((?<target>[^)]*)\)", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
    private static partial Regex CssUrl();

    [System.Text.RegularExpressions.GeneratedRegex(@"<!DOCTYPE[^>]*(SYSTEM|PUBLIC)", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
    private static partial Regex ExternalDtd();
}
