namespace RenlaNor.App.Services;

/// <summary>
/// Identifies the input a backend validation/availability error should be
/// shown against. The mapper in <see cref="ApiErrorMessages"/> converts
/// (<see cref="AuthField"/>, server message) into the per-field UI string;
/// <see cref="None"/> means "render as a form-level footer message".
/// </summary>
public enum AuthField
{
    /// <summary>Form-level / generic error — render as a banner under the password row.</summary>
    None = 0,
    /// <summary>
    /// None = 0 makes default(AuthField) the form-level case; the later members take 1 to 4 from
    /// their order.
    /// </summary>
    Email,
    Password,
    Nickname,
    /// <summary>The "I agree to the terms and conditions" checkbox on the Create-Account page.</summary>
    Terms,
}
