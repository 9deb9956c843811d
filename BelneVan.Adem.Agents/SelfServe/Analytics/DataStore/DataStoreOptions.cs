namespace BelneVan.Adem.Agents.SelfServe.Analytics.DataStore;

/// <summary>
///     Where the data store is (an SQLite connection string) and how long it keeps its rows.
/// </summary>
public sealed record Options(string ConnectionString, TimeSpan RetentionPeriod);
