/*
 * Compile-time string constants, one GUID and three base URLs, copied into each caller's compiled
 * code.
 */
namespace Scheduler.Helper
{
    public class Constant
    {
        public const string TORTELIOServerGUID = "36E75A14-4908-439B-ACE0-1658BE480864";
        public const string OldTORTELIOServerURL = "https://legacy.example";
        public const string PartnerPortalURL = "http://reseller.example";
        public const string FFCAPIServerURL = "http://service-gateway.example";
    }
}
