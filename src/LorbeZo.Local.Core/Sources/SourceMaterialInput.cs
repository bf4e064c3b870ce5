using LorbeZo.Local.Core.Documents;

namespace LorbeZo.Local.Core.Sources;

/// <summary>Materiał razem z treścią bieżącej wersji i osobno policzoną analizą (oddzielony wynik).</summary>
public sealed record SourceMaterialInput(SourceMaterial Material, SourceVersion Version, DocumentText Text, SourceAnalysis Analysis);
