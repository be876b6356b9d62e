namespace TelveVo.Shared;

public class QuickCommandDto
{
    public long Id { get; set; }
    public string Label { get; set; } = "";
    public string Phrase { get; set; } = "";
    public string BotName { get; set; } = "";
    public string? Hint { get; set; }
    public string? FormJson { get; set; }
    public int OwnerUserId { get; set; }
    public bool Builtin { get; set; }
}

/// <summary>A quick command's form: the fields to fill and the text they are put into.</summary>
public class FormDef
{
    public string Title { get; set; } = "";
    public string Header { get; set; } = "";
    public string Bot { get; set; } = "";
    public List<string> Body { get; set; } = new();
    public List<FormField> Fields { get; set; } = new();

    /// <summary>The header and body lines, one a line, with each {key} replaced by its value;
    /// "" while a required field's value is blank.</summary>
    public string Build(IReadOnlyDictionary<string, string> values)
    {
        if (Fields.Any(f => f.Required && string.IsNullOrWhiteSpace(values.GetValueOrDefault(f.Key)))) return "";
        var lines = new List<string>();
        if (!string.IsNullOrEmpty(Header)) lines.Add(Header);
        lines.AddRange(Body);
        var text = string.Join("\n", lines);
        foreach (var (key, value) in values)
            text = text.Replace("{" + key + "}", value);
        return text;
    }
}

public class FormField
{
    public string Key { get; set; } = "";
    public string Label { get; set; } = "";
    public string Type { get; set; } = "text";
    public List<string> Options { get; set; } = new();
    public string? Default { get; set; }
    public bool Required { get; set; }
}
