namespace TelveVo.Client;

// The items that SignalRChatPage's fields hold. The page has no XAML and nothing fills them, so
// they carry no members.

/// <summary>One line in the chat list.</summary>
public class ChatMessageItem
{
}

/// <summary>A project's message, keyed by project code.</summary>
public class ProjectMessage
{
}

/// <summary>A file picked to go with the next message.</summary>
public class Attachment
{
}
