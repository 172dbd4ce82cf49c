namespace alvivel.ai.Models
{
    /// <summary>
    /// What AI Settings saves and the completion provider needs: the server's base URL
    /// (for example http://127.0.0.1:8089, without /v1/chat/completions), the model name and
    /// the API key sent as a bearer token.
    /// </summary>
    public class AIConfiguration
    {
        public string Endpoint { get; set; } = string.Empty;
        public string Model    { get; set; } = string.Empty;
        public string ApiKey   { get; set; } = string.Empty;

        /// <summary>The key to send: ApiKey trimmed, or an empty string when none is set.</summary>
        public string ActiveApiKey() => (ApiKey ?? string.Empty).Trim();
    }

    /// <summary>One chat completion: a system prompt and a user prompt.</summary>
    public class CompletionRequest
    {
        public string SystemPrompt { get; set; } = string.Empty;
        public string UserPrompt   { get; set; } = string.Empty;
    }
}
