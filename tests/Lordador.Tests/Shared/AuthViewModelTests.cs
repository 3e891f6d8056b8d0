/*
 * Drives AuthViewModel through an authenticator delegate. The delegate receives the AuthResult
 * that the form builds for the current mode and answers with an AuthOutcome. An Ok outcome raises
 * SignedIn. A Fail outcome fills ErrorMessage and keeps the form in place. CancelCommand cancels
 * the token handed to a pending authenticator.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Lordador.UI.Authentication;

namespace Lordador.Tests.Shared;

public sealed class AuthViewModelTests
{
    [Fact]
    public async Task Submit_hands_the_form_to_the_authenticator_and_reports_success()
    {
        var seen = new List<AuthResult>();
        var vm = new AuthViewModel();
        vm.UseAuthenticator((r, ct) => { seen.Add(r); return Task.FromResult(AuthOutcome.Ok()); });
        int signedIn = 0;
        vm.SignedIn += (_, _) => signedIn++;

        // Submit stays disabled until both email and password are filled.
        Assert.False(vm.SubmitCommand.CanExecute(null));
        // The padding is trimmed before the request, as the first recorded request shows.
        vm.Email = "  ana@example.com ";
        vm.Password = "secret";
        Assert.True(vm.SubmitCommand.CanExecute(null));
        await vm.SubmitAsync();

        // Switching to register mode makes the next submit a Register request that carries the
        // name, office and role fields.
        vm.ShowRegisterCommand.Execute(null);
        vm.FullName = "Ana Lima";
        vm.Office = "Lyon";
        vm.Role = "Architect";
        await vm.SubmitAsync();
        await vm.SignInWithSsoAsync("google");

        // Three Ok outcomes, one per request, raise SignedIn three times.
        Assert.Equal(3, signedIn);
        Assert.Equal((AuthMode.SignIn, "ana@example.com", "secret"), (seen[0].Mode, seen[0].Email, seen[0].Password));
        Assert.Equal((AuthMode.Register, "Ana Lima", "Lyon", "Architect"), (seen[1].Mode, seen[1].FullName, seen[1].Office, seen[1].Role));
        Assert.Equal((AuthMode.Sso, "google"), (seen[2].Mode, seen[2].SsoProvider));
    }

    [Fact]
    public async Task A_failed_outcome_shows_its_message_and_keeps_the_window_open()
    {
        var vm = new AuthViewModel { Email = "a@b.c", Password = "x" };
        vm.UseAuthenticator((r, ct) => Task.FromResult(AuthOutcome.Fail("Wrong password")));
        bool signedIn = false;
        vm.SignedIn += (_, _) => signedIn = true;

        await vm.SubmitAsync();

        Assert.False(signedIn);
        Assert.Equal("Wrong password", vm.ErrorMessage);
        Assert.True(vm.HasError);
        // IsBusy is cleared after a failed outcome as well.
        Assert.False(vm.IsBusy);

        vm.ShowSignInCommand.Execute(null);   // changing mode clears the message
        Assert.False(vm.HasError);
    }

    [Fact]
    public async Task Cancelling_a_pending_sign_in_returns_to_the_form_without_an_error()
    {
        var vm = new AuthViewModel();
        bool signedIn = false;
        vm.SignedIn += (_, _) => signedIn = true;
        vm.UseAuthenticator(async (r, ct) =>
        {
            // The delay ends only through cancellation, throwing on the token that CancelCommand
            // cancels.
            await Task.Delay(Timeout.Infinite, ct);   // a browser sign-in that never completes
            return AuthOutcome.Ok();
        });

        Task pending = vm.SignInWithSsoAsync("azure");
        Assert.True(vm.IsBusy);
        Assert.True(vm.CancelCommand.CanExecute(null));
        vm.CancelCommand.Execute(null);
        // The cancelled request completes without an exception escaping the view model.
        await pending;

        Assert.False(vm.IsBusy);
        Assert.False(vm.HasError);
        Assert.False(signedIn);
    }
}
