/*
 * Turns an AIConfiguration into a completion provider and sends one chat request to an
 * OpenAI-style server. The factory hands the endpoint, model and key to OpenAICompletionProvider,
 * which trims them once. CompleteAsync builds a JSON body with a system message and a user
 * message, and POSTs it through an HttpClient shared by every instance. It returns the first
 * choice's message text, or throws with the server's error or the raw answer.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using alvivel.ai.Models;
using Newtonsoft.Json.Linq;

namespace alvivel.ai.Providers
{
    public interface ICompletionProvider
    {
        /// <summary>Sends the request and returns the text of the first answer.</summary>
        Task<string> CompleteAsync(CompletionRequest request);
    }

    public static class CompletionProviderFactory
    {
        public static ICompletionProvider Create(AIConfiguration cfg)
        {
            if (cfg == null) throw new ArgumentNullException(nameof(cfg));
            // The raw ApiKey is passed rather than ActiveApiKey(); the constructor trims it the
            // same way.
            return new OpenAICompletionProvider(cfg.Endpoint, cfg.Model, cfg.ApiKey);
        }
    }

    /// <summary>
    /// OpenAI-style chat completion: POST &lt;endpoint&gt;/v1/chat/completions with a bearer key,
    /// the answer being choices[0].message.content.
    /// </summary>
    public class OpenAICompletionProvider : ICompletionProvider
    {
        /// <summary>
        /// Static, so every provider reuses one client and its pooled connections instead of
        /// creating a client per request.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient();

        private readonly string _endpoint;
        private readonly string _model;
        private readonly string _apiKey;

        public OpenAICompletionProvider(string endpoint, string model, string apiKey)
        {
            _endpoint = (endpoint ?? string.Empty).Trim().TrimEnd('/');
            _model    = (model ?? string.Empty).Trim();
            _apiKey   = (apiKey ?? string.Empty).Trim();
        }

        public async Task<string> CompleteAsync(CompletionRequest request)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            if (string.IsNullOrWhiteSpace(_endpoint))
                throw new InvalidOperationException("No AI endpoint configured. Open AI Settings from the ObdaNor ribbon first.");

            var body = new JObject
            {
                ["model"]    = _model,
                ["messages"] = new JArray
                {
                    new JObject { ["role"] = "system", ["content"] = request.SystemPrompt ?? string.Empty },
                    new JObject { ["role"] = "user",   ["content"] = request.UserPrompt   ?? string.Empty }
                }
            };

            using (var msg = new HttpRequestMessage(HttpMethod.Post, _endpoint + "/v1/chat/completions"))
            {
                msg.Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json");
                // With an empty key the Authorization header is left out entirely rather than sent
                // as a bare "Bearer".
                if (_apiKey.Length > 0)
                    msg.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);

                using (var resp = await Http.SendAsync(msg).ConfigureAwait(false))
                {
                    // The body is read before the status check so that an error response's text
                    // can go into the exception.
                    string text = resp.Content == null ? string.Empty
                                : await resp.Content.ReadAsStringAsync().ConfigureAwait(false);

                    if (!resp.IsSuccessStatusCode)
                        throw new HttpRequestException(
                            $"AI server answered {(int)resp.StatusCode} {resp.ReasonPhrase}: {ServerMessage(text)}");

                    string? content = null;
                    // A parse failure leaves content null, and so does a missing path, since
                    // SelectToken then gives null. Both cases end in the exception below, which
                    // carries the raw text.
                    try { content = (string?)JObject.Parse(text).SelectToken("choices[0].message.content"); }
                    catch (Exception) { } // not JSON, or content is not a string
                    if (content == null)
                        throw new InvalidOperationException("AI server answer has no choices[0].message.content: " + text);
                    return content;
                }
            }
        }

        /// <summary>error.message from a JSON error body, else the body as it came.</summary>
        private static string ServerMessage(string body)
        {
            // Falls back to the whole body when it is not JSON or when error.message is missing or
            // blank.
            try
            {
                var message = (string?)JObject.Parse(body).SelectToken("error.message");
                if (!string.IsNullOrWhiteSpace(message)) return message!;
            }
            catch (Exception) { } // not JSON, or no string error.message
            return body;
        }
    }
}
