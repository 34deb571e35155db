/*
 * Posts chat, continuation and feedback bodies as JSON to the PelraRel server and turns any reply
 * into an AiChatResponse. The three public methods fill only the fields their endpoint needs. Post
 * then adds the device id, license key and language and sends the request synchronously. It folds
 * both network failures and unreadable replies into Ok = false with a message.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Text;
using PelraRel.Core.Licensing;

namespace PelraRel.Core.Ai
{
    /// <summary>
    /// The AI pane's chat back end on the PelraRel server (LicenseConfig.ServerUrl). Every call is
    /// synchronous; when the server can't be reached the answer is Ok = false with the reason.
    /// </summary>
    public static class AiClient
    {
        /// <summary>
        /// One body type serves all three endpoints. With EmitDefaultValue = false, unset fields
        /// are left out of the JSON, so an Ask body carries no state or results.
        /// </summary>
        [DataContract]
        private sealed class AskBody
        {
            [DataMember(Name = "deviceId")] public string DeviceId { get; set; }
            [DataMember(Name = "licenseKey", EmitDefaultValue = false)] public string LicenseKey { get; set; }
            [DataMember(Name = "lang")] public string Lang { get; set; }
            [DataMember(Name = "messages", EmitDefaultValue = false)] public List<AiMessage> Messages { get; set; }
            [DataMember(Name = "context", EmitDefaultValue = false)] public string Context { get; set; }
            [DataMember(Name = "state", EmitDefaultValue = false)] public string State { get; set; }
            [DataMember(Name = "results", EmitDefaultValue = false)] public List<AiToolResult> Results { get; set; }
            /// <summary>
            /// Rating is an int, so 0 counts as its default and is omitted: Ask and Continue bodies
            /// never send a rating, and a feedback rating of 0 is not sent either.
            /// </summary>
            [DataMember(Name = "rating", EmitDefaultValue = false)] public int Rating { get; set; }
            [DataMember(Name = "question", EmitDefaultValue = false)] public string Question { get; set; }
            [DataMember(Name = "answer", EmitDefaultValue = false)] public string Answer { get; set; }
            [DataMember(Name = "comment", EmitDefaultValue = false)] public string Comment { get; set; }
        }

        /// <summary>
        /// One shared client serves all calls; hitting the 120-second timeout throws, and Post
        /// catches it.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(120) };

        public static AiChatResponse Ask(List<AiMessage> messages, string ctx) => Post("/api/ai/ask", new AskBody { Messages = messages, Context = ctx });

        public static AiChatResponse Continue(string state, List<AiToolResult> results) => Post("/api/ai/continue", new AskBody { State = state, Results = results });

        public static AiChatResponse SendFeedback(int rating, string question, string answer, string comment) =>
            Post("/api/ai/feedback", new AskBody { Rating = rating, Question = question, Answer = answer, Comment = comment });

        private static AiChatResponse Post(string path, AskBody body)
        {
            try
            {
                // Post mutates the body passed in and fills the identity fields on every call;
                // LicenseKey is null, and so omitted, when there is no current license.
                body.DeviceId = MachineId.Get();
                body.LicenseKey = LicenseManager.Current?.LicenseKey;
                body.Lang = Localization.Lang.Code;
                var content = new StringContent(Json.Serialize(body), Encoding.UTF8, "application/json");
                // TrimEnd avoids a double slash: a server URL ending in / plus /api/ai/ask still
                // joins with one slash.
                using (var resp = Http.PostAsync(LicenseConfig.ServerUrl.TrimEnd('/') + path, content).GetAwaiter().GetResult())
                {
                    string json = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    AiChatResponse r = null;
                    // The body is parsed whatever the status code, so an error status with a
                    // readable body returns that body. Only an unreadable one yields the fallback,
                    // which carries the numeric code, e.g. 502.
                    try { r = Json.Deserialize<AiChatResponse>(json); } catch { }
                    return r ?? new AiChatResponse { Ok = false, Message = "Сервер жавоби ўқилмади (" + (int)resp.StatusCode + ")." };
                }
            }
            catch (Exception ex)
            {
                // GetBaseException reaches the innermost cause, e.g. the socket error beneath the
                // HttpRequestException.
                return new AiChatResponse { Ok = false, Message = "PelraRel серверига уланиб бўлмади: " + ex.GetBaseException().Message };
            }
        }
    }
}
