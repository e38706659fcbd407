/*
 * Declares the SettingsService class in portBE.Services, with no members.
 */
namespace portBE.Services
{
    public class SettingsService
    {
    }
}
