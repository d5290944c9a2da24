using System;
using System.Text.Json.Serialization;

/// <summary>
/// User of the REST backend (BackendManager), as auth/verify.php, auth/login.php and
/// user/profile.php return it and as user://backend_data.json keeps it. The JSON names are
/// snake_case like every other field of the backend.
/// </summary>
public class BackendUser
{
    [JsonPropertyName("user_id")]
    public long UserId { get; set; }
    [JsonPropertyName("username")]
    public string Username { get; set; }
    [JsonPropertyName("display_name")]
    public string DisplayName { get; set; }
    [JsonPropertyName("email")]
    public string Email { get; set; }
    /// <summary>ISO-8601 in the JSON.</summary>
    [JsonPropertyName("last_login")]
    public DateTime LastLogin { get; set; }
}
