using Calsafen.B2B.Features.Main;

namespace Calsafen.B2B.Model
{
    /// <summary>
    /// Immutable login details, fixed in the constructor: user name, password and the LoginMode
    /// that picks the page's login function.
    /// </summary>
    public class User
    {
        public User(string userName, string password, LoginMode mode)
        {
            Username = userName;
            Password = password;
            Mode = mode;
        }

        public string Username { get; }

        public string Password { get; }

        public LoginMode Mode { get; }
    }
}
