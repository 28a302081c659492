/*
 * Immutable records for dated news entries, the feed that lists them, and a client attestation
 * with verification and repair count.
 */
namespace Fenviria.Launcher;

/// <summary>Uma noticia do feed.</summary>
public sealed record NewsItem(string Date, string Title, string Text);

public sealed record NewsFeed(List<NewsItem> Items);

public sealed record ClientAttestation(string version, string launcher, bool verified,
                                       int repaired, string dll = "", string ambiente = "");
