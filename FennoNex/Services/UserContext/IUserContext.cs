using FennoNex.Services.TrebleApp;

namespace FennoNex.Services.UserContext
{
    /// <summary>
    /// The signed-in service user, shared by the panel and the services.
    /// </summary>
    public interface IUserContext
    {
        UserDto CurrentUser { get; set; }
    }
}
