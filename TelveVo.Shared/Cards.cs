namespace TelveVo.Shared;

/// <summary>A card message: title, a list of elements and a footer.</summary>
public class CardPayload
{
    public string? Title { get; set; }
    public string? Subtitle { get; set; }
    public string? Footer { get; set; }
    public string? Color { get; set; }
    public List<CardElement> Elements { get; set; } = new();
    public int? SubmitterUserId { get; set; }
    public string? SubmitterUsername { get; set; }
}

public class CardElement
{
    public string Type { get; set; } = "";
    public string? Text { get; set; }
    public List<CardField> Fields { get; set; } = new();
    public List<string> Columns { get; set; } = new();
    public List<List<string>> Rows { get; set; } = new();
    public List<double>? Widths { get; set; }
    public CardInput? Input { get; set; }
    public string? SubmitId { get; set; }
}

public class CardField
{
    public string Label { get; set; } = "";
    public string Value { get; set; } = "";
    public bool Bold { get; set; }
}

public class CardInput
{
    public string Key { get; set; } = "";
    public string Label { get; set; } = "";
    public string InputType { get; set; } = "text";
    public List<string> Options { get; set; } = new();
    public string? Value { get; set; }
    public string? Source { get; set; }
    public int MaxSelected { get; set; }
    public bool Required { get; set; }
}

public class CardSubmitDto
{
    public long CardMessageId { get; set; }
    public string? SubmitId { get; set; }
    public DateTime SubmittedAt { get; set; }
    public int SubmittedByUserId { get; set; }
    public string? OnBehalfOfName { get; set; }
    public List<CardFieldValue> Fields { get; set; } = new();
}

public class CardFieldValue
{
    public string Key { get; set; } = "";
    public string Label { get; set; } = "";
    public string Value { get; set; } = "";
    public string Status { get; set; } = "";
    public string Source { get; set; } = "";
}

public class CardResponseDto
{
}

/// <summary>The status words a filled card field can carry.</summary>
public static class CardFieldStatus
{
    // Text that only stands where a value should be: a hint left in the field, not an answer.
    private static readonly string[] Placeholders = { "（请选择）", "请选择", "（请填写）", "请填写", "待填", "待定" };

    public static bool IsPlaceholder(string? value)
        => value is not null && Placeholders.Contains(value.Trim());
}
