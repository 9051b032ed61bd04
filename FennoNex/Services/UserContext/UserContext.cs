/*
 * Keeps the current user as a settable property behind IUserContext.
 */
using FennoNex.Services.TrebleApp;

namespace FennoNex.Services.UserContext
{
    public class UserContext : IUserContext
    {
        public UserDto CurrentUser { get; set; }
    }
}
