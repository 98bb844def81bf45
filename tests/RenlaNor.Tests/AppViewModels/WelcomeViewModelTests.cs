/*
 * Exercises the Welcome view model's sign-in, sign-up and forgot-password commands against the
 * cloud fixture over real HTTP clients. Each test first creates an account through the fixture,
 * then sets the view model's bound properties and awaits its commands. It checks the error flags,
 * the localized messages and the events the view model raises. The account's password is
 * "Passw0rd", as the successful sign-in shows.
 */
using RenlaNor.App.Models;
using RenlaNor.App.Services;
using RenlaNor.App.ViewModels;
using RenlaNor.Common.Localization;
using RenlaNor.Tests.Cloud;

namespace RenlaNor.Tests.AppViewModels;

/// <summary>The Welcome screen's sign-in and first sign-up step against the cloud stand-in.</summary>
public sealed class WelcomeViewModelTests(CloudStandIn cloud)
{
    [Fact]
    public async Task SignInCountsFailedAttemptsAndFillsTheProfileOnSuccess()
    {
        using var http = cloud.NewClient();
        var auth = new AuthApiService(http);
        // Only the created account's email is used; the token and customer id are ignored.
        var (email, _, _) = await cloud.SignedInAsync(auth);
        var user = new UserProfile();
        using var welcome = new WelcomeViewModel(auth, user);
        var signedIn = 0;
        welcome.SignInSucceeded += () => signedIn++;

        welcome.SignInEmail = email;
        welcome.SignInPassword = "Wrong0ne";
        await welcome.SignInCommand.ExecuteAsync(null);
        // A wrong password counts one attempt, shows the attempts block, and flags the credentials
        // rather than the email.
        Assert.Equal((1, true, true, false), (welcome.UsedAttempts, welcome.AttemptsBlockVisible, welcome.SignInCredentialsError, welcome.SignInEmailError));
        Assert.Equal(LocalizationManager.GetString("Auth_Error_INVALID_PASSWORD"), welcome.ErrorMessage);

        welcome.SignInPassword = "Passw0rd";
        await welcome.SignInCommand.ExecuteAsync(null);
        // Success raises SignInSucceeded once and resets the attempt count to 0.
        Assert.Equal((1, 0), (signedIn, welcome.UsedAttempts));
        Assert.Equal(email, user.Email);
        Assert.True(user.CustomerId > 0);
        Assert.NotEmpty(user.SessionToken);
    }

    [Fact]
    public async Task SignUpStepRejectsATakenEmailAndOffersNicknamesForANewOne()
    {
        using var http = cloud.NewClient();
        var auth = new AuthApiService(http);
        var (taken, _, _) = await cloud.SignedInAsync(auth);
        using var welcome = new WelcomeViewModel(auth, new UserProfile());
        IReadOnlyList<string>? offered = null;
        welcome.SignUpSucceeded += nicknames => offered = nicknames;
        // Switches the form to sign-up before its fields are filled.
        welcome.SignUpTabCommand.Execute(null);

        welcome.SignUpEmail = taken;
        welcome.SignUpPassword = "Passw0rd";
        await welcome.SignUpCommand.ExecuteAsync(null);
        Assert.True(welcome.SignUpEmailError);
        // A taken email is flagged on the email field with the server's localized reason, and
        // SignUpSucceeded is not raised.
        Assert.Equal(LocalizationManager.GetString("Auth_Error_EMAIL_ALREADY_EXISTS"), welcome.ErrorMessage);
        Assert.Null(offered);

        // Rules checked before the server is asked: no upper-case letter, a space.
        welcome.SignUpEmail = "new.player@example.test";
        welcome.SignUpPassword = "passw0rd ";
        await welcome.SignUpCommand.ExecuteAsync(null);
        Assert.True(welcome.SignUpPasswordError);

        welcome.SignUpPassword = "Passw0rd";
        await welcome.SignUpCommand.ExecuteAsync(null);
        // A valid new email leaves sign-in mode and hands three nickname suggestions to
        // SignUpSucceeded.
        Assert.False(welcome.IsSignIn);
        Assert.Equal(3, offered!.Count);
        Assert.All(offered, n => Assert.StartsWith("newplayer", n));
    }

    [Fact]
    public async Task ForgotPasswordSendsForAKnownEmailAndSaysWhenItIsUnknown()
    {
        using var http = cloud.NewClient();
        var auth = new AuthApiService(http);
        var (email, _, _) = await cloud.SignedInAsync(auth);
        using var welcome = new WelcomeViewModel(auth, new UserProfile());

        welcome.SignInEmail = "not-an-address";
        await welcome.ForgotPasswordCommand.ExecuteAsync(null);
        // A malformed address is flagged, with neither an error nor an info message.
        Assert.Equal((true, null, null), (welcome.SignInEmailError, welcome.ErrorMessage, welcome.InfoMessage));

        welcome.SignInEmail = email;
        await welcome.ForgotPasswordCommand.ExecuteAsync(null);
        // A known address shows the sent message and clears the error.
        Assert.Equal((null, LocalizationManager.GetString("WelcomeView_Forgot_Sent")), (welcome.ErrorMessage, welcome.InfoMessage));

        welcome.SignInEmail = "nobody@example.test";
        await welcome.ForgotPasswordCommand.ExecuteAsync(null);
        // An unknown address shows the not-found error and clears the info left from the step
        // before.
        Assert.Equal((LocalizationManager.GetString("WelcomeView_Forgot_Error_NotFound"), null), (welcome.ErrorMessage, welcome.InfoMessage));
    }
}
