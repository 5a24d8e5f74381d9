/*
 * Lists the three login modes a DoLogin call can take: user, admin and agent.
 */
namespace Calsafen.B2B.Features.Main
{
    public enum LoginMode
    {
        User,
        Admin,
        Agent
    }
}
