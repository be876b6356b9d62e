namespace TelveVo.Shared;

public enum MessageKind
{
    Text = 0,
    File = 1,
    Card = 4,
    Image = 3,
    CardSubmit = 5,
}

public class MessageDto
{
    public long Id { get; set; }
    public long ConversationId { get; set; }
    public int SenderUserId { get; set; }
    public string SenderName { get; set; } = "";
    public string? SenderAccount { get; set; }
    public bool SenderIsBot { get; set; }
    public MessageKind Kind { get; set; }
    public string Content { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public bool IsRecalled { get; set; }
    public List<int> Mentions { get; set; } = new();
    public List<MessageReactionDto> Reactions { get; set; } = new();
    public long? ReplyToId { get; set; }
    public string? ReplyToName { get; set; }
    public string? ReplyToSummary { get; set; }
    public string? CommandPrefix { get; set; }
}

public class SendMessageDto
{
    public string ClientMessageId { get; set; } = "";
    public MessageKind Kind { get; set; }
    public string Content { get; set; } = "";
    public List<int> Mentions { get; set; } = new();
    public long? ReplyToId { get; set; }
}

public class MessageReactionDto
{
    public string Emoji { get; set; } = "";
    public int Count { get; set; }
    public bool Mine { get; set; }
    public bool ByBot { get; set; }
    public List<string> Names { get; set; } = new();
    public List<int> UserIds { get; set; } = new();
}

public class ReactDto
{
    public string Emoji { get; set; } = "";
    public string Op { get; set; } = "add";
}

public class ReactionChangedDto
{
    public long MessageId { get; set; }
    public List<MessageReactionDto> Reactions { get; set; } = new();
}

public class SearchGroupDto
{
    public long ConversationId { get; set; }
    public string Title { get; set; } = "";
    public int Count { get; set; }
    public List<MessageDto> Items { get; set; } = new();
}

/// <summary>An uploaded file as the server keeps it.</summary>
public class FileDto
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public long Size { get; set; }
    public string Url { get; set; } = "";
}

/// <summary>The content of a file or image message.</summary>
public class FileRefPayload
{
    public long FileId { get; set; }
    public string Name { get; set; } = "";
    public long Size { get; set; }
    public string Url { get; set; } = "";
    public long ThumbId { get; set; }
}
