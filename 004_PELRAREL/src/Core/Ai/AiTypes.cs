using System.Collections.Generic;
using System.Runtime.Serialization;

namespace PelraRel.Core.Ai
{
    /// <summary>One key/value argument of an action or read; values are strings the actions parse.</summary>
    [DataContract]
    public sealed class AiArg
    {
        [DataMember(Name = "key")] public string Key { get; set; }
        [DataMember(Name = "value")] public string Value { get; set; }
    }

    /// <summary>One model action of a plan (see AiActions).</summary>
    [DataContract]
    public sealed class AiAction
    {
        [DataMember(Name = "name")] public string Name { get; set; }
        [DataMember(Name = "args")] public List<AiArg> Args { get; set; } = new List<AiArg>();
    }

    /// <summary>A read the assistant asks for (see AiReads).</summary>
    [DataContract]
    public sealed class AiRead
    {
        [DataMember(Name = "id")] public string Id { get; set; }
        [DataMember(Name = "name")] public string Name { get; set; }
        [DataMember(Name = "args")] public List<AiArg> Args { get; set; } = new List<AiArg>();
    }

    [DataContract]
    public sealed class AiToolResult
    {
        [DataMember(Name = "id")] public string Id { get; set; }
        [DataMember(Name = "name")] public string Name { get; set; }
        [DataMember(Name = "content")] public string Content { get; set; }
    }

    /// <summary>One chat turn; Role is "user" or "assistant".</summary>
    [DataContract]
    public sealed class AiMessage
    {
        [DataMember(Name = "role")] public string Role { get; set; }
        [DataMember(Name = "text")] public string Text { get; set; }
    }

    /// <summary>
    /// The chat server's answer: a reply and/or a plan of actions, or reads it needs first (with the
    /// State to continue from), or Ok false with a Message.
    /// </summary>
    [DataContract]
    public sealed class AiChatResponse
    {
        [DataMember(Name = "ok")] public bool Ok { get; set; }
        [DataMember(Name = "reply")] public string? Reply { get; set; }
        [DataMember(Name = "actions")] public List<AiAction>? Actions { get; set; }
        [DataMember(Name = "reads")] public List<AiRead>? Reads { get; set; }
        [DataMember(Name = "state")] public string? State { get; set; }
        [DataMember(Name = "interim")] public string? Interim { get; set; }
        [DataMember(Name = "remaining")] public int? Remaining { get; set; }
        [DataMember(Name = "message")] public string? Message { get; set; }
    }
}
