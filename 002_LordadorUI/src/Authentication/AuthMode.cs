namespace Lordador.UI.Authentication
{
    /// <summary>
    /// What the sign-in window submits. The modules name the same modes differently
    /// (SignIn/Login, Register/SignUp), so each pair shares one value.
    /// </summary>
    public enum AuthMode
    {
        SignIn = 0,
        Login = SignIn,
        Register = 1,
        SignUp = Register,
        Sso = 2
    }
}
