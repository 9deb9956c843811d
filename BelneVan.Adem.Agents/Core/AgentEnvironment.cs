namespace BelneVan.Adem.Agents.Core;

public enum AgentEnvironmentType
{
    Production,
    Development
}

/// <summary>
///     The environment the agent runs in: Development when DOTNET_ENVIRONMENT says so, else Production.
/// </summary>
public static class AgentEnvironment
{
    public static AgentEnvironmentType Type =>
        string.Equals(Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT"), "Development", StringComparison.OrdinalIgnoreCase)
            ? AgentEnvironmentType.Development
            : AgentEnvironmentType.Production;
}
