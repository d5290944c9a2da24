using System.Text.Json.Serialization;

/// <summary>
/// Envelope of every REST backend reply: {"success": bool, "message": string, "data": ...}.
/// Read with System.Text.Json; with T = object, Data arrives as a JsonElement.
/// </summary>
public class BackendResponse<T>
{
    [JsonPropertyName("success")]
    public bool Success { get; set; }
    [JsonPropertyName("message")]
    public string Message { get; set; }
    [JsonPropertyName("data")]
    public T Data { get; set; }
}
