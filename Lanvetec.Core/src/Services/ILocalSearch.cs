using System.Collections.Generic;
using Lanvetec.Core.Models;

namespace Lanvetec.Core.Services;

/// <summary>
/// Interface for local search component.
/// </summary>
public interface ILocalSearch
{
    /// <summary>
    /// Search facts.
    /// </summary>
    /// <param name="query">Search query.</param>
    /// <param name="limit">Maximum results (default: 10).</param>
    /// <returns>Matching facts with evidence.</returns>
    List<(Fact fact, List<Evidence> evidence)> SearchFacts(string query, int limit = 10);

    /// <summary>
    /// Search files.
    /// </summary>
    /// <param name="query">Search query.</param>
    /// <param name="limit">Maximum results (default: 10).</param>
    /// <returns>Matching files.</returns>
    List<ArchiveFile> SearchFiles(string query, int limit = 10);
}
