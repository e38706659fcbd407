/*
 * Declares the SchedulerService class in portBE.Services, with no members.
 */
namespace portBE.Services
{
    public class SchedulerService
    {
    }
}
