/*
 * Answers a user message, given earlier conversation strings and optional tools, and offers a
 * default tool list.
 */
using DorleVik.Engine.AI;

namespace DorleVik.Engine.Contracts;

public interface IAgentOrchestrator
{
    Task<string> ChatAsync(
        string userMessage,
        IReadOnlyList<string> conversationHistory,
        IReadOnlyList<ToolDefinition>? availableTools = null,
        CancellationToken ct = default);

    IReadOnlyList<ToolDefinition> GetDefaultTools();
}
