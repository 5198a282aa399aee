using System.Text.Json;

namespace DorleVik.Engine.AI;

/// <summary>
/// Model-agnostic provider configuration. Supports any API endpoint.
/// </summary>
public class AIProviderConfig
{
    /// <summary>API base URL. Anthropic: "https://api.anthropic.com/v1/", OpenAI-compat: any base URL</summary>
    public string BaseUrl { get; set; } = "";

    /// <summary>API key</summary>
    public string ApiKey { get; set; } = "";

    /// <summary>Model identifier. Format varies by provider (e.g., "claude-sonnet-4-20250514", "llama3-8b-8192")</summary>
    public string ModelName { get; set; } = "gpt-4";

    /// <summary>Model family prefix (e.g., "claude", "llama", "gpt", "gemini")</summary>
    public string ModelFamily { get; set; } = "claude";

    /// <summary>Whether this model supports tool_use / function calling</summary>
    public bool SupportsTools { get; set; } = true;

    /// <summary>Whether this model supports streaming</summary>
    public bool SupportsStream { get; set; } = true;

    /// <summary>Request timeout in seconds</summary>
    public int TimeoutSeconds { get; set; } = 60;

    /// <summary>Maximum retries on 429 rate limit</summary>
    public int MaxRetries { get; set; } = 3;

    /// <summary>
    /// True if this is an Anthropic/Claude provider.
    /// </summary>
    public bool IsClaude => ModelFamily.Equals("claude", StringComparison.OrdinalIgnoreCase)
                           || ModelName.StartsWith("claude", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Any model that is not recognized as Claude is treated as OpenAI-compatible.
    /// </summary>
    public bool IsOpenAiCompatible => !IsClaude;

    /// <summary>
    /// Resolve full model name with family prefix for non-standard providers.
    /// </summary>
    public string FullModelName => IsClaude
        ? ModelName
        : $"{ModelFamily}/{ModelName}";

    /// <summary>
    /// Load from environment variables + appsettings.json, in configDir when given, else in the
    /// working directory.
    /// </summary>
    public static AIProviderConfig Load(string? configDir = null)
    {
        var config = new AIProviderConfig();

        // 1. Load from appsettings.json
        var configPaths = new[] { "appsettings.json", "appsettings.local.json", "../appsettings.json" };
        // Files are read in order and each later file overwrites the earlier values, so
        // "../appsettings.json" wins when present.
        foreach (var path in configPaths.Select(p => Path.Combine(configDir ?? "", p)))
        {
            if (File.Exists(path))
            {
                try
                {
                    var json = File.ReadAllText(path);
                    using var doc = JsonDocument.Parse(json);
                    // Only the "Claude" entry under "AIProviders" is read; timeouts and flags keep
                    // their defaults.
                    if (doc.RootElement.TryGetProperty("AIProviders", out var providers))
                    {
                        if (providers.TryGetProperty("Claude", out var claude))
                        {
                            // GetProperty throws when a key is missing; the catch below then skips
                            // the rest of that file, keeping values already set.
                            config.BaseUrl = claude.GetProperty("BaseUrl").GetString() ?? config.BaseUrl;
                            config.ApiKey = claude.GetProperty("ApiKey").GetString() ?? config.ApiKey;
                            config.ModelName = claude.GetProperty("ModelName").GetString() ?? config.ModelName;
                        }
                    }
                }
                catch { }
            }
        }

        // 2. Override with environment variables (Env takes precedence)
        var envBase = Environment.GetEnvironmentVariable("AI_BASE_URL");
        var envKey = Environment.GetEnvironmentVariable("AI_API_KEY");
        var envModel = Environment.GetEnvironmentVariable("AI_MODEL_NAME");

        // Blank or whitespace-only variables are ignored, so they cannot clear a value loaded from
        // a file.
        if (!string.IsNullOrWhiteSpace(envBase)) config.BaseUrl = envBase;
        if (!string.IsNullOrWhiteSpace(envKey)) config.ApiKey = envKey;
        if (!string.IsNullOrWhiteSpace(envModel)) config.ModelName = envModel;

        // The family is the model name's leading letters: "claude" for "claude-sonnet-4-6",
        // "llama" for "llama3-8b-8192".
        config.ModelFamily = new string(config.ModelName.TakeWhile(char.IsLetter).ToArray());

        return config;
    }

    /// <summary>
    /// Validate config — throws if required fields are missing.
    /// </summary>
    public void Validate()
    {
        if (string.IsNullOrEmpty(BaseUrl))
            throw new InvalidOperationException("AI_BASE_URL not configured. Set AI_BASE_URL environment variable.");

        if (string.IsNullOrEmpty(ApiKey))
            throw new InvalidOperationException("AI_API_KEY not configured. Set AI_API_KEY environment variable.");

        if (string.IsNullOrEmpty(ModelName))
            throw new InvalidOperationException("AI_MODEL_NAME not configured. Set AI_MODEL_NAME environment variable.");
    }

    public override string ToString()
    {
        return $"Provider: [{FullModelName}] @ {BaseUrl} (Tools: {SupportsTools}, Stream: {SupportsStream})";
    }
}
