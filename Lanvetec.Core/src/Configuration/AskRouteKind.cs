namespace Lanvetec.Core.Configuration;

/// <summary>v1.7.5：Ask 路由判定结果。</summary>
public enum AskRouteKind
{
    /// <summary>
    /// Complex is the one route that is not answered locally.
    /// </summary>
    Complex,
    LocalImageInventory,
    LocalPortrait,
    LocalFileLocation,
    LocalSimpleFact,
    LocalIntelligenceStatus,
    // The names ArchiveService.ClassifyAskRoute uses for the same routes.
    General = Complex,
    Portrait = LocalPortrait,
    FileKind = LocalFileLocation,
    Structured = LocalSimpleFact,
    IntelligenceStatus = LocalIntelligenceStatus
}
