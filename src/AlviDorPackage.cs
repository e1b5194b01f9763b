/*
 * Adds grep commands to the Visual Studio menus and, when one is picked, starts an external grep
 * program whose path is read from the registry. Initialize registers each command with the shell's
 * command service. Each callback then turns the current selection into a -SearchDir or -SearchFile
 * argument and passes it to RunGrep. The automation object stored in Initialize is read by the
 * folder and file paths, so Initialize must run before those callbacks.
 */
using System;
using System.ComponentModel.Design;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.Win32;
using EnvDTE;
using EnvDTE80;

namespace ValsaZo.AlviDor
{
    [PackageRegistration(UseManagedResourcesOnly = true)]
    [InstalledProductRegistration("#110", "#112", "1.0", IconResourceID = 400)]
    [ProvideMenuResource("Menus.ctmenu", 1)]
    [Guid(GuidList.AlviDorPkgString)]    // Package guid
    public sealed class AlviDorPackage : Package 
    {
        /// <summary>
        /// Automation root, set in Initialize and read by GrepFolderDir and GrepFiles to reach the
        /// first selected item; those calls need it to be non-null.
        /// </summary>
        private DTE2 _applicationObject;

        public AlviDorPackage()
        {
        }

        protected override void Initialize()
        {
            base.Initialize();
            
            _applicationObject = (DTE2)GetService(typeof(SDTE));
            
            // Add our command handlers for menu (commands must exist in the .vsct file)
            OleMenuCommandService mcs = GetService(typeof(IMenuCommandService)) as OleMenuCommandService;
            // Without the command service no handler is registered, and none of the callbacks
            // below is wired up.
            if (null != mcs)
            {
                // CommandID for the Tools menu command
                CommandID menuID = new CommandID(GuidList.TORTALIXGrepCmdSet, (int)PkgCmdIDList.ToolsMenuGrepCommand);
                // Each MenuCommand pairs a callback with the command set GUID and an ID from
                // PkgCmdIDList; AddCommand makes the shell route that command to the callback.
                MenuCommand menuItem = new MenuCommand(ToolsMenuGrepCommandCallback, menuID);
                mcs.AddCommand( menuItem );

                // CommandID for the SolutionProj menu command
                CommandID menuID1 = new CommandID(GuidList.TORTALIXGrepCmdSet, (int)PkgCmdIDList.SolutionProjGrepCommand);
                MenuCommand menuItem1 = new MenuCommand(SolutionProjGrepCommandCallback, menuID1);
                mcs.AddCommand(menuItem1);

                // CommandID for the SolutionFolder menu command
                CommandID menuID4 = new CommandID(GuidList.TORTALIXGrepCmdSet, (int)PkgCmdIDList.SolutionFolderGrepCommand);
                MenuCommand menuItem4 = new MenuCommand(SolutionFolderGrepCommandCallback, menuID4);
                mcs.AddCommand(menuItem4);

                // CommandID for the SolutionItem menu command
                CommandID menuID2 = new CommandID(GuidList.TORTALIXGrepCmdSet, (int)PkgCmdIDList.SolutionItemGrepCommand);
                MenuCommand menuItem2 = new MenuCommand(SolutionItemGrepCommandCallback, menuID2);
                mcs.AddCommand(menuItem2);

                // CommandID for the SolutionMultiItem menu command
                CommandID menuID3 = new CommandID(GuidList.TORTALIXGrepCmdSet, (int)PkgCmdIDList.SolutionMultiItemGrepCommand);
                MenuCommand menuItem3 = new MenuCommand(SolutionMultiItemGrepCommandCallback, menuID3);
                mcs.AddCommand(menuItem3);
                
                // CommandID for the CodeEditor menu command
                CommandID menuID5 = new CommandID(GuidList.TORTALIXGrepCmdSet, (int)PkgCmdIDList.CodeEditorGrepCommand);
                MenuCommand menuItem5 = new MenuCommand(CodeEditorGrepCommandCallback, menuID5);
                mcs.AddCommand(menuItem5);
                
                // CommandID for the XamlEditor menu command
                CommandID menuID6 = new CommandID(GuidList.TORTALIXGrepCmdSet, (int)PkgCmdIDList.XamlEditorGrepCommand);
                MenuCommand menuItem6 = new MenuCommand(XamlEditorGrepCommandCallback, menuID6);
                mcs.AddCommand(menuItem6);
            }
        }
        
        #region Menu Handlers
        void ToolsMenuGrepCommandCallback(object sender, EventArgs e)
        {
            RunGrep("");
        }

        void SolutionProjGrepCommandCallback(object sender, EventArgs e)
        {
            GrepProjectDir();
        }

        void SolutionFolderGrepCommandCallback(object sender, EventArgs e)
        {
            GrepFolderDir();
        }

        void SolutionItemGrepCommandCallback(object sender, EventArgs e)
        {
            GrepFiles();
        }

        /// <summary>
        /// Shares GrepFiles with the single-item handler, so when several items are selected only
        /// the first one is searched.
        /// </summary>
        void SolutionMultiItemGrepCommandCallback(object sender, EventArgs e)
        {
            GrepFiles();
        }
        
        void CodeEditorGrepCommandCallback(object sender, EventArgs e)
        {
            CodeEditorGrep();
        }
        
        void XamlEditorGrepCommandCallback(object sender, EventArgs e)
        {
            CodeEditorGrep();
        }
        #endregion
        
        #region Grep functions
        /// <summary>
        /// The code and XAML editor commands take the same path as a selected solution item: the
        /// first entry of SelectedItems is passed as -SearchFile.
        /// </summary>
        private void CodeEditorGrep()
        {
            GrepFiles();
        }

        private void GrepProjectDir()
        {
            IntPtr hierarchyPtr = IntPtr.Zero;
            IntPtr selectionContainerPtr = IntPtr.Zero;
            object selectedObject = null;
            IVsMultiItemSelect multiItemSelect;
            uint itemid;

            // GetCurrentSelection returns COM pointers that each hold a reference the caller must
            // release; the selection container is unused, so it is released at once.
            IVsMonitorSelection monitorSelection = (IVsMonitorSelection)(GetGlobalService(typeof(SVsShellMonitorSelection)));
            monitorSelection.GetCurrentSelection(out hierarchyPtr, out itemid, out multiItemSelect, out selectionContainerPtr);
            if (selectionContainerPtr != IntPtr.Zero) {
                Marshal.Release(selectionContainerPtr);
            }

            IVsHierarchy selectedHierarchy = null;
            if (hierarchyPtr != IntPtr.Zero) {
                // The runtime callable wrapper keeps its own reference, so releasing the raw
                // pointer right afterwards leaves the hierarchy usable.
                selectedHierarchy = Marshal.GetTypedObjectForIUnknown(hierarchyPtr, typeof(IVsHierarchy)) as IVsHierarchy;
                Marshal.Release(hierarchyPtr);
            }
            // With no single hierarchy selected the selected object stays null, and so does prj
            // below: then there is no project folder to search.
            if (selectedHierarchy != null) {
                // ExtObject returns the automation object for the selected node; a failed HRESULT
                // throws here instead of leaving selectedObject unset.
                ErrorHandler.ThrowOnFailure(selectedHierarchy.GetProperty(itemid, (int)__VSHPROPID.VSHPROPID_ExtObject, out selectedObject));
            }

            // Only a project node yields an EnvDTE Project; any other node makes the cast null,
            // and the command does nothing.
            var prj = selectedObject as Project;
            if (prj == null) {
                return;
            }
            // Example: a project file C:\src\App\App.csproj gives the argument
            // -SearchDir="C:\src\App".
            string cmdLine = "-SearchDir=\"" + FileTools.GetFilePath(prj.FullName) + "\"";
            RunGrep(cmdLine);
        }

        private void GrepFolderDir()
        {
            // Uses the first file name of the first selected item as the folder to search; index 1
            // is used because these automation collections are one-based.
            var cmdLine = "-SearchDir=\"" + _applicationObject.SelectedItems.Item(1).ProjectItem.get_FileNames(1) + "\"";
            RunGrep(cmdLine);
        }

        private void GrepFiles()
        {
            // Same lookup as GrepFolderDir, but passed as -SearchFile so that only that one file
            // is searched.
            var cmdLine = "-SearchFile=\"" + _applicationObject.SelectedItems.Item(1).ProjectItem.get_FileNames(1) + "\"";
            RunGrep(cmdLine);
        }

        private void RunGrep(string CmdLine = "")
        {
            var grepPath = TORTALIXGrepPath();
            if (grepPath == null) {
                // A missing path is treated as not installed; Yes opens the download page through
                // the shell, and No does nothing.
                if (MessageBox.Show("TORTALIX Grep does not appear to be installed.  Do you want do download it now?", "Error", MessageBoxButtons.YesNo) == DialogResult.Yes) {
                    FileTools.RunFile("http://www.tool-vendor.example/grep-search-download.htm");
                }
            } else {
                // The two-argument RunProgram does not wait, so the callback returns once the
                // process starts; an empty CmdLine starts it with no arguments.
                FileTools.RunProgram(grepPath, CmdLine);
            }
        }

        private string TORTALIXGrepPath()
        {
            // GetValue returns null when the key or the value is absent, and RunGrep treats null
            // as not installed.
            return (string)Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\Software\TORTALIX Software\Installed", "TORTALIXGrep", null);
        }
        #endregion
    }
}
