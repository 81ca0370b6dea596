/*
 * Application-wide state that the host sets; IsShutdowning is true while the program closes.
 */
namespace BraneTro.Utils
{
    public static class ApplicationState
    {
        public static bool IsShutdowning { get; set; }
    }
}
