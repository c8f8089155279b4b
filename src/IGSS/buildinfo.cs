namespace IGSS 
{
	// Stores informations about the build
	internal static class BuildInfo
	{
        /// <summary>
        /// Build number kept as a compile-time constant.
        /// </summary>
        internal const ushort BuildNo = 12269;
	}
}
