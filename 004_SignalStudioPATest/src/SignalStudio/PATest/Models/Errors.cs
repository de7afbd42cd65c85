/*
 * Holds shared error message text used to report an invalid file.
 */
namespace SignalStudio.PATest.Models
{
    public class Errors
    {
        public const string InvalidFile = "Invalid file.";
    }
}
