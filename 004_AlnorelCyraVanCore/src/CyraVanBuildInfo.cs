/*
 * Fixed version strings, with client and server versions kept separately.
 */
namespace Alnorel.CyraVan.Core
{
    public static class CyraVanBuildInfo
    {
        public const string ClientVersion = "1.7.40"; 
        public const string ServerVersion = "1.7.10";
    }
}
