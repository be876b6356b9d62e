namespace TelveVo.Shared;

/// <summary>Every server reply: a success flag, the payload and a message for people.</summary>
public class ApiEnvelope<T>
{
    public bool Success { get; set; }
    public T? Data { get; set; }
    public string? Message { get; set; }

    public static ApiEnvelope<T> Fail(string message) => new() { Success = false, Message = message };

    /// <summary>var (data, err) = envelope: err is null on success, else the message.</summary>
    public void Deconstruct(out T? data, out string? error)
    {
        data = Data;
        error = Success ? null : Message ?? "";
    }
}

/// <summary>One page of a list, with whether older items remain.</summary>
public class PageDto<T>
{
    public List<T> Items { get; set; } = new();
    public bool HasMore { get; set; }
}
