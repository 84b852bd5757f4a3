using System;
using System.Text.Json.Serialization;

namespace BrabeVio.Models;

/// <summary>
/// The profile of the account the stored session signs in, as the account service reports it.
/// </summary>
public sealed record AccountInfo
{
    /// <summary>
    /// System.Text.Json binds this constructor by matching parameter names to the properties,
    /// case-insensitively. Each JSON key therefore comes from the property's JsonPropertyName.
    /// </summary>
    public AccountInfo(
        Guid Id,
        string Username,
        string DisplayName,
        string Email,
        bool EmailVerified,
        DateTimeOffset CreatedAt,
        DateTimeOffset LastSeenAt)
    {
        this.Id = Id;
        this.Username = Username;
        this.DisplayName = DisplayName;
        this.Email = Email;
        this.EmailVerified = EmailVerified;
        this.CreatedAt = CreatedAt;
        this.LastSeenAt = LastSeenAt;
    }

    /// <summary>
    /// The id must be a JSON string in a GUID format. A number or malformed text makes Parse throw
    /// JsonException.
    /// </summary>
    [JsonPropertyName("id")]
    public Guid Id { get; init; }

    [JsonPropertyName("username")]
    public string Username { get; init; }

    /// <summary>The name to show, which need not be how the account signs in.</summary>
    [JsonPropertyName("display_name")]
    public string DisplayName { get; init; }

    /// <summary>The account's email address, as the service has it.</summary>
    [JsonPropertyName("email")]
    public string Email { get; init; }

    /// <summary>Whether that address has been confirmed.</summary>
    [JsonPropertyName("email_verified")]
    public bool EmailVerified { get; init; }

    /// <summary>
    /// Both timestamps must be ISO 8601 strings. The offset is kept rather than converted to local
    /// time.
    /// </summary>
    [JsonPropertyName("created_at")]
    public DateTimeOffset CreatedAt { get; init; }

    [JsonPropertyName("last_seen_at")]
    public DateTimeOffset LastSeenAt { get; init; }

    /// <summary>
    /// Reads the service's reply to the profile request, strict about required constructor parameters
    /// and nullable annotations so a stale session does not come back as a half-empty profile.
    /// </summary>
    public static AccountInfo Parse(string json)
    {
        // A literal JSON null deserializes to null rather than throwing. It is turned into
        // JsonException so that callers catch one exception type for every unreadable reply.
        return System.Text.Json.JsonSerializer.Deserialize<AccountInfo>(json, Strict)
            ?? throw new System.Text.Json.JsonException("The account service answered null for the profile.");
    }

    public void Deconstruct(
        out Guid Id,
        out string Username,
        out string DisplayName,
        out string Email,
        out bool EmailVerified,
        out DateTimeOffset CreatedAt,
        out DateTimeOffset LastSeenAt)
    {
        Id = this.Id;
        Username = this.Username;
        DisplayName = this.DisplayName;
        Email = this.Email;
        EmailVerified = this.EmailVerified;
        CreatedAt = this.CreatedAt;
        LastSeenAt = this.LastSeenAt;
    }

    /// <summary>
    /// This is initialized once, before the first Parse call, and reused. With
    /// RespectRequiredConstructorParameters, a reply missing any of the seven keys throws instead
    /// of leaving a default value such as Guid.Empty.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Strict = new()
    {
        RespectRequiredConstructorParameters = true,
        RespectNullableAnnotations = true,
    };
}
