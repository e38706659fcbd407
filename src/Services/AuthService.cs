/*
 * Declares the AuthService class in portBE.Services, with no members.
 */
namespace portBE.Services
{
    public class AuthService
    {
    }
}
