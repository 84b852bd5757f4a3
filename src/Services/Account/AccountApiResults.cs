namespace BrabeVio.Services.Account;

using BrabeVio.Models;

/// <summary>A profile call's outcome: the profile when Ok, else the reason, worded by the
/// service where it said one.</summary>
public sealed record AccountApiResult(AccountApiStatus Status, AccountInfo? Profile = null, string? Error = null);

/// <summary>A progress call's outcome: the account's play when Ok, else the reason.</summary>
public sealed record ProgressResult(AccountApiStatus Status, AccountProgress? Progress = null, string? Error = null);

/// <summary>A session post's outcome, with the reason when the service did not take it.</summary>
public sealed record SessionPostResult(SessionPostStatus Status, string? Error = null);
