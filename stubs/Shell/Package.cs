// Stand-in for Visual Studio's managed package framework (Microsoft.VisualStudio.Shell), with only
// what AlviDor calls. The served framework compiles AlviDor but can't be sited under Mono: SetSite
// goes through ThreadHelper, which loads WPF. This one does for those callers what Visual Studio's
// does: it keeps the site, answers services through it and runs menu commands.
using System;
using System.ComponentModel.Design;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using OleServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;
using OleConstants = Microsoft.VisualStudio.OLE.Interop.Constants;

namespace Microsoft.VisualStudio.Shell
{
    public abstract class Package : IVsPackage, IOleCommandTarget, System.IServiceProvider
    {
        private const int E_NOTIMPL = unchecked((int)0x80004001);
        private static OleServiceProvider _globalSite;
        private OleServiceProvider _site;
        private readonly OleMenuCommandService _menuService;

        protected Package()
        {
            _menuService = new OleMenuCommandService(this);
        }

        public int SetSite(OleServiceProvider psp)
        {
            _site = psp;
            if (_globalSite == null)
                _globalSite = psp;
            Initialize();
            return 0;
        }

        protected virtual void Initialize()
        {
        }

        /// <summary>
        /// The menu service is the package's own; any other is asked of the site by its GUID.
        /// </summary>
        protected object GetService(Type serviceType)
        {
            if (serviceType == typeof(IMenuCommandService))
                return _menuService;
            return QueryService(_site, serviceType);
        }

        object System.IServiceProvider.GetService(Type serviceType)
        {
            return GetService(serviceType);
        }

        /// <summary>
        /// Asks the first site that a package was given, as Visual Studio's global provider does.
        /// </summary>
        public static object GetGlobalService(Type serviceType)
        {
            return QueryService(_globalSite, serviceType);
        }

        private static object QueryService(OleServiceProvider site, Type serviceType)
        {
            Guid service = serviceType.GUID;
            Guid unknown = new Guid("00000000-0000-0000-C000-000000000046");
            IntPtr pointer;
            if (site == null || site.QueryService(ref service, ref unknown, out pointer) != 0 || pointer == IntPtr.Zero)
                return null;
            try {
                return Marshal.GetObjectForIUnknown(pointer);
            } finally {
                Marshal.Release(pointer);
            }
        }

        public int Exec(ref Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
        {
            return _menuService.Exec(ref pguidCmdGroup, nCmdID, nCmdexecopt, pvaIn, pvaOut);
        }

        public int QueryStatus(ref Guid pguidCmdGroup, uint cCmds, OLECMD[] prgCmds, IntPtr pCmdText)
        {
            return _menuService.QueryStatus(ref pguidCmdGroup, cCmds, prgCmds, pCmdText);
        }

        public int QueryClose(out int pfCanClose) { pfCanClose = 1; return 0; }
        public int Close() { return 0; }
        public int GetAutomationObject(string pszPropName, out object ppDisp) { ppDisp = null; return E_NOTIMPL; }
        public int CreateTool(ref Guid rguidPersistenceSlot) { return E_NOTIMPL; }
        public int ResetDefaults(uint grfFlags) { return 0; }
        public int GetPropertyPage(ref Guid rguidPage, VSPROPSHEETPAGE[] ppage) { return E_NOTIMPL; }
    }

    /// <summary>
    /// The menu service: runs the command added under a command set and id.
    /// </summary>
    public class OleMenuCommandService : MenuCommandService, IOleCommandTarget
    {
        public OleMenuCommandService(System.IServiceProvider serviceProvider) : base(serviceProvider)
        {
        }

        public int Exec(ref Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
        {
            MenuCommand command = FindCommand(pguidCmdGroup, (int)nCmdID);
            if (command == null)
                return (int)OleConstants.OLECMDERR_E_NOTSUPPORTED;
            command.Invoke();
            return 0;
        }

        public int QueryStatus(ref Guid pguidCmdGroup, uint cCmds, OLECMD[] prgCmds, IntPtr pCmdText)
        {
            for (int i = 0; i < cCmds; i++) {
                MenuCommand command = FindCommand(pguidCmdGroup, (int)prgCmds[i].cmdID);
                if (command == null)
                    return (int)OleConstants.OLECMDERR_E_NOTSUPPORTED;
                prgCmds[i].cmdf = (uint)command.OleStatus;
            }
            return 0;
        }
    }

    public static class ErrorHandler
    {
        public static int ThrowOnFailure(int hr)
        {
            Marshal.ThrowExceptionForHR(hr);
            return hr;
        }
    }

    // The registration attributes, read by Visual Studio's build when it registers the package.
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PackageRegistrationAttribute : Attribute
    {
        public bool UseManagedResourcesOnly { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class InstalledProductRegistrationAttribute : Attribute
    {
        public InstalledProductRegistrationAttribute(string productName, string productDetails, string productId) { }
        public int IconResourceID { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ProvideMenuResourceAttribute : Attribute
    {
        public ProvideMenuResourceAttribute(string resourceID, int version) { }
    }
}
