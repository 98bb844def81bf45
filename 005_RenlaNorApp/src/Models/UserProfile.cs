/*
 * Holds a user's profile and session data as observable state. The toolkit's source generator
 * turns each [ObservableProperty] field into a public property, such as _customerId into
 * CustomerId, that raises change notifications, so the class must be partial.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace RenlaNor.App.Models;

public partial class UserProfile : ObservableObject
{
    [ObservableProperty] private int _customerId;

    [ObservableProperty] private string _displayName = string.Empty;

    [ObservableProperty] private string _firstName = string.Empty;
    [ObservableProperty] private string _lastName = string.Empty;
    [ObservableProperty] private DateOnly? _dateOfBirth;
    [ObservableProperty] private string _phone = string.Empty;
    [ObservableProperty] private string _country = string.Empty;
    [ObservableProperty] private string _email = string.Empty;
    [ObservableProperty] private DateOnly? _joinedDate;
    [ObservableProperty] private string _sessionToken = string.Empty;
    [ObservableProperty] private DateTime? _sessionTokenExpiresAt;
    /// <summary>
    /// Unlike the other strings, this one starts as null rather than empty, so readers must check
    /// for null.
    /// </summary>
    [ObservableProperty] private string? _avatarUrl;
}
