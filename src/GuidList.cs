using System;

namespace ValsaZo.AlviDor
{
    // Helper class holding the GUIDs used in the Visual Studio integration
    static class GuidList 
    {
        /// <summary>
        /// Must match the package GUID declared in the .vsct file and the Guid attribute on the
        /// package class.
        /// </summary>
        public const string AlviDorPkgString      = "18e4dc4f-013a-49fd-b7a4-e8709e9a16ad";
        public const string TORTALIXGrepCmdSetString     = "34cdd5e4-fc51-4250-a52c-53601b42b509";

        /// <summary>
        /// Command set shared by all commands in PkgCmdIDList.
        /// </summary>
        public static readonly Guid TORTALIXGrepCmdSet = new Guid(TORTALIXGrepCmdSetString);
    };
}
