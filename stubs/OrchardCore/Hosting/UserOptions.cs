// Stand-in for Orchard Core's user options (OrchardCore.Users): the sign-in and sign-out paths.
namespace OrchardCore.Users;

public class UserOptions
{
    public string LoginPath { get; set; } = "Login";

    public string LogoffPath { get; set; } = "Users/LogOff";
}
