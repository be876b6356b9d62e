namespace TelveVo.Shared;

public enum ConversationKind
{
    Direct = 0,
    Group = 1,
}

public class ConversationDto
{
    public long Id { get; set; }
    public ConversationKind Kind { get; set; }
    public string Title { get; set; } = "";
    public string? Avatar { get; set; }
    public string? Announcement { get; set; }
    public string? GroupTag { get; set; }
    public bool IsPinned { get; set; }
    public bool IsMuted { get; set; }
    public bool IsBotDirect { get; set; }
    public bool BotDirectApproved { get; set; }
    public string? MyRole { get; set; }
    public int MemberCount { get; set; }
    public List<string> MemberNames { get; set; } = new();
    public List<string> MemberAvatars { get; set; } = new();
    public MessageDto? LastMessage { get; set; }
    public DateTime? LastMessageAt { get; set; }
    public long MyLastReadMessageId { get; set; }
    public int UnreadCount { get; set; }
}

public class ConversationMemberDto
{
    public int UserId { get; set; }
    public string DisplayName { get; set; } = "";
    public string? Avatar { get; set; }
    public string Role { get; set; } = "member";
    public bool IsBot { get; set; }
    public bool CanRemove { get; set; }
}

public class CreateConversationDto
{
    public ConversationKind Kind { get; set; }
    public string Title { get; set; } = "";
    public List<string> MemberUsernames { get; set; } = new();
}

public class UpdateConversationDto
{
    public string? Title { get; set; }
    public string? Avatar { get; set; }
    public string? Announcement { get; set; }
}

public class ConversationPrefsDto
{
    public bool? IsPinned { get; set; }
    public string? GroupTag { get; set; }
    public bool? IsMuted { get; set; }
}

public class SetAdminsDto
{
    public List<int> UserIds { get; set; } = new();
}

public class TransferOwnerDto
{
    public int UserId { get; set; }
}
