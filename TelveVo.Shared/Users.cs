namespace TelveVo.Shared;

public class UserDto
{
    public int Id { get; set; }
    public string Username { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string? Avatar { get; set; }
    public bool IsBot { get; set; }
    public bool IsBotApprover { get; set; }
    public bool IsStoreAdmin { get; set; }
    public bool Online { get; set; }
    public List<string> Roles { get; set; } = new();
    public int StoreId { get; set; }
    public string StoreName { get; set; } = "";
}

public class LoginRequestDto
{
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public int? StoreId { get; set; }
}

public class LoginResultDto
{
    public string Token { get; set; } = "";
    public UserDto User { get; set; } = new();
}

public class SetAvatarDto
{
    public string? Avatar { get; set; }
}

public class SetDisplayNameDto
{
    public string DisplayName { get; set; } = "";
}

public class StoreDto
{
}

public class StoreMemberDto
{
}

public class CreateStoreMemberDto
{
    public string Username { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Password { get; set; } = "";
    public List<string> Roles { get; set; } = new();
}

public class BotDmStatusDto
{
    public bool CanCommand { get; set; }
    public bool IsApprover { get; set; }
    public string Status { get; set; } = "";
    public string StatusText { get; set; } = "";
}

public class BotDmRequestDto
{
    public string? Note { get; set; }
}

public class BotDmDecideDto
{
    public int BotUserId { get; set; }
    public int UserId { get; set; }
    public string Action { get; set; } = "";
    public string? Note { get; set; }
}

public class BotDmGrantDto
{
    public int BotUserId { get; set; }
    public string BotName { get; set; } = "";
    public int UserId { get; set; }
    public string Username { get; set; } = "";
    public string UserDisplayName { get; set; } = "";
    public string Status { get; set; } = "";
    public string StatusText { get; set; } = "";
    public DateTime RequestedAt { get; set; }
    public DateTime? DecidedAt { get; set; }
    public string? DecidedByName { get; set; }
    public string? Note { get; set; }
}
