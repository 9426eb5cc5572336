/*
 * Holds the verbosity setting, which Main assigns and K_Directory reads.
 */
namespace Syvabex.K_Lib
{
    public static class K_Lib
    {
        public static Verbosity Verbosity = Verbosity.Normal;
    }
}
