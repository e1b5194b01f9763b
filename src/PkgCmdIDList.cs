namespace ValsaZo.AlviDor
{
    /// <summary>
    /// Values must match the IDs in the .vsct file; each pairs with GuidList.TORTALIXGrepCmdSet to
    /// form a command.
    /// </summary>
    static class PkgCmdIDList
    {
        public const uint ToolsMenuGrepCommand = 0x100;
        public const uint SolutionItemGrepCommand = 0x102;
        public const uint SolutionMultiItemGrepCommand = 0x104;
        public const uint CodeEditorGrepCommand = 0x106;
        public const uint XamlEditorGrepCommand = 0x108;
        public const uint SolutionProjGrepCommand = 0x110;
        public const uint SolutionFolderGrepCommand = 0x112;
    };
}
