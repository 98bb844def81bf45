namespace RenlaNor.App.Services;

/// <summary>
/// What to do with the UI when a guest account expires while the dialog is already open.
/// </summary>
public enum GuestExpiryOutcome
{
    /// <summary>Stay on / return to the current page (Store, Device, etc.). Picked when a
    /// device is connected.</summary>
    StayWhereYouAre,

    /// <summary>Pop the app back to the Sign Up page (or the Login page when the user is on
    /// the Sign In tab). Picked when no device is connected — there is nothing to do on the
    /// current page so the user is taken home.</summary>
    ReturnToSignUp,
}
